/*
 * Builds themed text fields, password fields and QR code images for forms. Text and password boxes
 * share one Style step. It writes a per-state brush set into the control's own resource dictionary
 * and fixes size, font and padding. Optional callbacks attach change and Enter handlers. A QR code
 * is rendered to PNG bytes, decoded from memory into a bitmap, and framed in a white box; a
 * failure is logged and leaves an empty image.
 */
using System;
using Windows.System;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace PelnoFen.App.Ui.Controls;

/// <summary>
/// Form primitives themed to match the rest of the UI. Every field is
/// assembled explicitly: plain background, plain border, accent border on
/// focus, and the control's own internal resources set to the same palette.
/// </summary>
public static class Inputs
{
    private static void Style(Control box)
    {
        Palette colors = Theme.Colors;

        // Set the full per-state palette on the control's own resources.
        var local = box.Resources;
        // Brushes go into the control's local Resources, so the theme overrides apply only to this
        // box.
        void Set(string key, Windows.UI.Color color) => local[key] = Theme.Brush(color);
        // The empty state yields the base keys. For example, "Focused" produces
        // TextControlBackgroundFocused with CardFocused, and the border uses PrimaryBright when
        // focused, Muted on pointer-over, and BorderStrong otherwise.
        foreach (string state in new[] { "", "PointerOver", "Focused", "Disabled" })
        {
            Set("TextControlBackground" + state, state == "Focused" ? colors.CardFocused : colors.Card);
            Set("TextControlForeground" + state, state == "Disabled" ? colors.Subtle : colors.Foreground);
            Set("TextControlPlaceholderForeground" + state, colors.Muted);
            Set("TextControlBorderBrush" + state,
                state == "Focused" ? colors.PrimaryBright : state == "PointerOver" ? colors.Muted : colors.BorderStrong);
        }
        Set("TextControlHeaderForeground", colors.Muted);
        Set("TextControlButtonForeground", colors.Muted);
        Set("TextControlButtonForegroundPointerOver", colors.Foreground);
        // The focused border thickness of 2 pairs with the bright accent border, so focus stands
        // out.
        local["TextControlBorderThemeThicknessFocused"] = new Thickness(2);

        box.CornerRadius = new CornerRadius(Theme.Dimens.RadiusSmall);
        box.MinHeight = 46;
        // Size comes from the first element and font family from the third element of the
        // BodyLarge text tuple.
        box.FontSize = Theme.Text(TextKind.BodyLarge).Item1;
        box.FontFamily = Theme.Text(TextKind.BodyLarge).Item3;
        box.Padding = Dsl.Pad(14, 11, 10, 9);
    }

    public static TextBox TextField(string label, string value = "", Action<string> onChanged = null,
        Action onEnter = null, string placeholder = null,
        Microsoft.UI.Xaml.Input.InputScopeNameValue scope = Microsoft.UI.Xaml.Input.InputScopeNameValue.Default)
    {
        TextBox box = new()
        {
            Header = label,
            Text = value,
            PlaceholderText = placeholder ?? "",
            IsSpellCheckEnabled = false,
            IsTextPredictionEnabled = false
        };
        // Typed scopes steer the platform's on-screen keyboard.
        box.InputScope = new Microsoft.UI.Xaml.Input.InputScope
        {
            Names = { new Microsoft.UI.Xaml.Input.InputScopeName(scope) }
        };
        Style(box);
        if (onChanged is not null) box.TextChanged += (_, _) => onChanged(box.Text);
        // Enter is marked handled before onEnter runs, so the key does not also reach ancestors.
        if (onEnter is not null) box.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter) { e.Handled = true; onEnter(); } };
        return box;
    }

    public static PasswordBox PasswordField(string label, Action<string> onChanged = null, Action onEnter = null)
    {
        PasswordBox box = new() { Header = label, PasswordRevealMode = PasswordRevealMode.Peek };
        Style(box);
        if (onChanged is not null) box.PasswordChanged += (_, _) => onChanged(box.Password);
        // Same Enter handling as TextField; the password itself is only passed through onChanged.
        if (onEnter is not null) box.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) { e.Handled = true; onEnter(); } };
        return box;
    }

    /// <summary>
    /// White-backed QR code: phone scanners need the dark-on-light contrast
    /// that the themed Card surface doesn't give them.
    /// </summary>
    public static Border QrCode(string content, double size = 200)
    {
        Image image = new()
        {
            Width = size,
            Height = size,
            Stretch = Stretch.Uniform
        };
        image.SetValue(Image.NineGridProperty, new Thickness(0));
        try
        {
            using QRCoder.QRCodeGenerator generator = new();
            using QRCoder.QRCodeData data = generator.CreateQrCode(content, QRCoder.QRCodeGenerator.ECCLevel.M);
            // QRCoder renders 12 pixels per module with the given dark and light module colours;
            // the final argument includes quiet zones.
            var png = new QRCoder.PngByteQRCode(data).GetGraphic(12,
                [0x0B, 0x12, 0x24],
                [0xFF, 0xFF, 0xFF],
                true);
            // Decode the PNG synchronously from an in-memory stream.
            Microsoft.UI.Xaml.Media.Imaging.BitmapImage qr = new();
            using (var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream())
            {
                using (Windows.Storage.Streams.DataWriter writer =
                       new(stream.GetOutputStreamAt(0)))
                {
                    writer.WriteBytes(png);
                    // The async calls are blocked on, so the bitmap has its source before the
                    // method returns.
                    writer.StoreAsync().GetAwaiter().GetResult();
                    writer.FlushAsync().GetAwaiter().GetResult();
                    // Detaching keeps the writer's disposal from closing the stream that SetSource
                    // still needs.
                    writer.DetachStream();
                }
                // Rewinds so the decoder reads the PNG from its first byte.
                stream.Seek(0);
                qr.SetSource(stream);
                image.Source = qr;
            }
        }
        catch (Exception ex)
        {
            // Any failure in encoding or decoding is logged, and the framed image is still
            // returned without a source.
            Core.Common.AppLog.W("Qr", "QR kod nije napravljen", ex);
        }
        return Dsl.Box(image, Colors.White, 16, Dsl.Pad(12), null, 1);
    }
}
