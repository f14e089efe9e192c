/*
 * Builds the TV-style controls: focusable buttons, chips and rows as configured TvSurface
 * instances, and static badges as rounded Border boxes, all assembled from Dsl helpers and Theme
 * colors. Each builder reads Theme.Colors once and bakes the idle and focused fills, borders,
 * scale and content into the surface. Button and IconButton also subscribe to VisualFocusChanged
 * so their text or icon color flips with focus. Badge text is uppercased with the UI culture from
 * Strings.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using PelnoFen.Core.I18n;
using PelnoFen.Core.Settings;
using Windows.UI;

namespace PelnoFen.App.Ui.Controls;

/// <summary>Buttons, chips, rows and badges.</summary>
public static class Buttons
{
    /// <summary>
    /// The style picks the idle and focused fills. The enabled flag is captured once: a disabled
    /// button ignores clicks and draws its text in Subtle.
    /// </summary>
    public static TvSurface Button(string text, Action onClick, string? icon = null, TvButtonStyle style = TvButtonStyle.Primary, bool enabled = true)
    {
        var p = Theme.Colors;
        // The discard arm covers Danger and any other value, giving a danger fill at 18% alpha
        // that turns solid danger when focused.
        var (color, focused) = style switch
        {
            TvButtonStyle.Primary => (p.Cta, p.CtaFocused),
            // Translucent hairlines, not opaque blacks.
            TvButtonStyle.Secondary => (Theme.White(0.06f), Theme.White(0.13f)),
            TvButtonStyle.Ghost => (Colors.Transparent, Theme.White(0.09f)),
            _ => (Palette.WithAlpha(p.Danger, 0.18f), p.Danger),
        };
        var label = Dsl.Text(text, TextKind.LabelLarge);
        var glyph = icon is null ? null : Dsl.Icon(icon, 18);
        // The checks run in priority order: disabled wins over style, then Danger, Primary, and
        // unfocused Ghost. A Ghost button is therefore MutedStrong when idle and Foreground when
        // focused.
        void Sync(bool f)
        {
            var fg = !enabled ? p.Subtle
                : style == TvButtonStyle.Danger ? Colors.White
                : style == TvButtonStyle.Primary ? p.ButtonText
                : style == TvButtonStyle.Ghost && !f ? p.MutedStrong
                : p.Foreground;
            label.Foreground = Theme.Brush(fg);
            if (glyph != null) glyph.Foreground = Theme.Brush(fg);
        }
        // Only Danger and Primary get a white focus border, and only Secondary draws a border
        // while idle. The glyph is null when no icon was given.
        var s = new TvSurface
        {
            Click = () => { if (enabled) onClick(); },
            Color = color,
            FocusedColor = focused,
            FocusedBorderColor = style == TvButtonStyle.Danger || style == TvButtonStyle.Primary ? Colors.White : null,
            IdleBorderColor = Theme.White(0.12f),
            FocusedScale = 1.05f,
            IdleBorder = style == TvButtonStyle.Secondary,
            IdleGradient = false,
            Radius = Theme.Dimens.ButtonRadius,
            MinHeight = 46,
            IsEnabledSurface = enabled,
            Content = Dsl.Margin(Dsl.Center(Dsl.HStack(9, [glyph, label])), 22, 11),
        };
        // Sets the idle colors before any focus event arrives, so the label and glyph start with
        // the correct tint.
        Sync(false);
        s.VisualFocusChanged += Sync;
        AutomationProperties.SetName(s, text);
        return s;
    }

    /// <summary>A round icon button (back, close, step).</summary>
    public static TvSurface IconButton(string glyph, string description, Action onClick, double size = 52, Color? tint = null)
    {
        var p = Theme.Colors;
        // The icon is 42% of the diameter, so the default 52 gives 21.84.
        var icon = Dsl.Center(Dsl.Icon(glyph, size * 0.42, tint ?? p.Foreground));
        var s = new TvSurface
        {
            Click = onClick,
            Width = size,
            Height = size,
            Radius = size / 2,
            Color = Theme.White(0.10f),
            FocusedColor = p.Foreground,
            FocusedBorderColor = p.Foreground,
            FocusedScale = 1.10f,
            IdleBorder = false,
            IdleGradient = false,
            Content = icon,
        };
        // The focused fill becomes Foreground, so the icon switches to Background for contrast and
        // returns to the tint, or Foreground, when focus leaves.
        s.VisualFocusChanged += f => icon.Foreground = Theme.Brush(f ? p.Background : (tint ?? p.Foreground));
        // The accessible name and tooltip are set only when a description is passed.
        if (description is not null)
        {
            AutomationProperties.SetName(s, description);
            ToolTipService.SetToolTip(s, description);
        }
        return s;
    }

    /// <summary>
    /// A selected chip uses SelectionText for its label, drops the idle border and is marked
    /// through SetSelected. An explicit focusedBorder wins; otherwise Highlight is used only in
    /// Classic style, and no focus border is drawn otherwise.
    /// </summary>
    public static TvSurface Chip(string text, bool selected, Action onClick, Color? focusedBorder = null)
    {
        var p = Theme.Colors;
        var label = Dsl.Margin(Dsl.Text(text, TextKind.LabelLarge, selected ? p.SelectionText : p.Foreground), 18, 9);
        var s = new TvSurface
        {
            Click = onClick,
            Radius = Theme.Dimens.ButtonRadius,
            Color = Theme.White(0.06f),
            FocusedColor = Theme.White(0.13f),
            FocusedBorderColor = focusedBorder ?? (Theme.Style == UiStyle.Classic ? p.Highlight : null),
            IdleBorderColor = Theme.White(0.12f),
            FocusedScale = 1.06f,
            IdleBorder = !selected,
            IdleGradient = false,
            Glow = false,
            Content = label,
        };
        s.VerticalAlignment = VerticalAlignment.Center;
        s.SetSelected(selected);
        AutomationProperties.SetName(s, text);
        return s;
    }

    /// <summary>
    /// The idle and focused fills are both Card, and the scale stays at 1.0, so focus shows only as
    /// a 2-wide Highlight border.
    /// </summary>
    public static TvSurface ClassicRow(Action onClick, UIElement content, Action? onLongClick = null)
    {
        var p = Theme.Colors;
        return new TvSurface
        {
            Click = onClick,
            LongClick = onLongClick,
            Radius = Theme.Dimens.RadiusSmall,
            Color = p.Card,
            FocusedColor = p.Card,
            FocusedBorderColor = p.Highlight,
            FocusedBorderWidth = 2,
            FocusedScale = 1.0f,
            IdleBorder = false,
            IdleGradient = false,
            Glow = false,
            Content = content,
        };
    }

    /// <summary>Row text tint.</summary>
    public static Color ClassicRowText(bool selected) => selected ? Theme.Colors.Highlight : Theme.Colors.SurfaceText;

    /// <summary>
    /// A radius of 999 rounds the ends fully, and the background is the text color at 16% alpha.
    /// </summary>
    public static Border Pill(string text, Color color) =>
        Dsl.Box(Dsl.Text(text, TextKind.LabelSmall, color),
            Palette.WithAlpha(color, 0.16f), 999, Dsl.Pad(10, 3));

    /// <summary>
    /// Left and center alignment keep the box at its content size instead of stretching it across
    /// the parent.
    /// </summary>
    public static Border Eyebrow(string text, Color? color = null)
    {
        var p = Theme.Colors;
        var c = color ?? p.PrimaryBright;
        var label = Dsl.Text(text.ToUpper(Strings()), TextKind.LabelSmall, c);
        label.CharacterSpacing = 130;
        label.FontWeight = FontWeights.SemiBold;
        var b = Dsl.Box(Dsl.HStack(8, [Dsl.Center(Dsl.Dot(6, c)), label]), Palette.WithAlpha(p.Primary, 0.10f), 999, Dsl.Pad(12, 5),
            Palette.WithAlpha(p.Primary, 0.25f));
        b.HorizontalAlignment = HorizontalAlignment.Left;
        b.VerticalAlignment = VerticalAlignment.Center;
        return b;
    }

    /// <summary>
    /// Without text, the badge falls back to the localized "player_live" string.
    /// </summary>
    public static Border LiveBadge(string? text = null)
    {
        var c = Theme.Colors.LiveText;
        var label = Dsl.Bold(Dsl.Text((text ?? Dsl.S("player_live")).ToUpper(Strings()), TextKind.LabelSmall, c));
        label.CharacterSpacing = 100;
        var b = Dsl.Box(Dsl.HStack(6, [Dsl.Center(Dsl.Dot(6, c)), label]), Theme.Colors.Live, 999, Dsl.Pad(9, 3));
        b.HorizontalAlignment = HorizontalAlignment.Left;
        b.VerticalAlignment = VerticalAlignment.Center;
        return b;
    }

    /// <summary>
    /// The corner radius is 28% of the size and the icon is 42%, so 56 gives a radius of 15.68 and
    /// a 23.52 icon.
    /// </summary>
    public static Border IconTile(string glyph, double size = 56)
    {
        var p = Theme.Colors;
        return Dsl.Size(Dsl.Box(Dsl.Center(Dsl.Icon(glyph, size * 0.42, p.PrimaryBright)),
            Palette.WithAlpha(p.Primary, 0.12f), size * 0.28, null, Palette.WithAlpha(p.Primary, 0.25f)), size, size);
    }

    /// <summary>
    /// Culture passed to ToUpper, so the case mapping follows the UI language.
    /// </summary>
    private static System.Globalization.CultureInfo Strings() => PelnoFen.Core.I18n.Strings.Culture;
}
