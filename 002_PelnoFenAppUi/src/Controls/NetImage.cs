/*
 * Shows a network image inside a Grid, with an optional fallback (an icon or the title's initials)
 * underneath. The image Border on top gets an `ImageBrush` once `App.Services.Images.Get` returns
 * a file path. Loading starts when the control is loaded, when its width first becomes non-zero,
 * and when `Url` changes on a loaded control. Unloading cancels it. Each load cancels the previous
 * one, and results for a URL that is no longer current are discarded.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using PelnoFen.Core.Common;
using System.Collections.Concurrent;

namespace PelnoFen.App.Ui.Controls;

/// <summary>
/// Async slika sa keširanjem na disk — primjenjuje se svugdje umjesto direktnog vezivanja
/// URL-a u ImageSource (bez memorijskog i diskovnog keša, ista slika se skida svaki put).
/// </summary>
public sealed class NetImage : Grid
{
    private readonly Border _image;
    private readonly UIElement? _fallback;
    private readonly bool _cover;
    private readonly Windows.UI.Color _background;
    private string? _url;
    /// <summary>
    /// This holds the token of the latest load, which the next load or unloading cancels.
    /// </summary>
    private CancellationTokenSource? _load;

    public NetImage(string? url, string? fallbackText = null, string? fallbackIcon = null,
        bool cover = true, Windows.UI.Color? background = null, double radius = 0,
        CornerRadius? corners = null)
    {
        _image = new Border();
        _cover = cover;
        _background = background ?? Theme.Colors.SurfaceVariant;
        Background = Theme.Brush(_background);
        CornerRadius = corners ?? new CornerRadius(radius);
        _image.CornerRadius = CornerRadius;
        // An icon takes precedence over the text; with neither, no fallback is shown.
        if (fallbackIcon != null)
            _fallback = Dsl.Center(Dsl.Icon(fallbackIcon, 32, Theme.Colors.Subtle));
        else if (fallbackText != null)
            _fallback = Dsl.Center(Dsl.Bold(Dsl.Text(TextUtil.InitialsOf(fallbackText), TextKind.HeadlineSmall, Theme.Colors.Subtle)));
        if (_fallback != null) Children.Add(_fallback);
        // The image goes in after the fallback so it draws on top of it.
        Children.Add(_image);
        Loaded += (_, _) => Load();
        Unloaded += (_, _) => _load?.Cancel();
        // Širinu dobija tek u Arrange-u — bez ovoga bi se slika u Loaded učitala prerano,
        // na nultoj širini.
        SizeChanged += (_, e) =>
        {
            // This reloads only on the first layout from zero width, while a URL is set and no
            // image is shown yet, so later resizes do not reload.
            if (e.PreviousSize.Width == 0 && _url != null && _image.Background == null) Load();
        };
        // Because this is set last, the handlers already exist. The control is not loaded yet, so
        // the load itself waits for `Loaded`.
        Url = url;
    }

    public string? Url
    {
        get => _url;
        set
        {
            // Setting the same URL does nothing, which avoids clearing a shown image.
            if (_url == value) return;
            _url = value;
            // The old image is cleared and the fallback and background come back until the new
            // image opens.
            _image.Background = null;
            if (_fallback != null) _fallback.Visibility = Visibility.Visible;
            Background = Theme.Brush(_background);
            if (IsLoaded) Load();
        }
    }

    private async void Load()
    {
        // The earlier load is cancelled even when this call returns early for an empty URL or
        // missing services.
        _load?.Cancel();
        var url = _url;
        if (string.IsNullOrWhiteSpace(url) || App.Services == null)
            return;
        var cts = new CancellationTokenSource();
        _load = cts;
        try
        {
            var file = await App.Services.Images.Get(url, cts.Token);
            // The result is dropped if nothing came back, if this load was cancelled, or if `Url`
            // changed while waiting.
            if (file == null || cts.IsCancellationRequested || url != _url) return;
            var image = new BitmapImage();
            // Dekodira se samo koliko prikazuje (sa faktorom skaliranja ekrana), ne u punoj rezoluciji.
            var scale = XamlRoot?.RasterizationScale ?? 1;
            // Cover mode decodes by width and contain mode by height. A 150-wide cover at scale
            // 1.5 decodes 225 pixels wide.
            if (ActualWidth > 0 && _cover) image.DecodePixelWidth = (int)Math.Ceiling(ActualWidth * scale);
            else if (ActualHeight > 0 && !_cover) image.DecodePixelHeight = (int)Math.Ceiling(ActualHeight * scale);
            // The fallback is hidden only once the image has actually opened and its URL is still
            // current. In contain mode the background stays, filling the space around the image.
            image.ImageOpened += (_, _) =>
            {
                if (url != _url) return;
                if (_fallback != null) _fallback.Visibility = Visibility.Collapsed;
                if (_cover) Background = null;
            };
            image.UriSource = new Uri(file);
            _image.Background = new ImageBrush
            {
                ImageSource = image,
                Stretch = _cover ? Stretch.UniformToFill : Stretch.Uniform,
                AlignmentX = AlignmentX.Center,
                AlignmentY = _cover ? AlignmentY.Top : AlignmentY.Center,
            };
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            // Other failures are logged by exception type only, and the fallback stays visible.
            AppLog.D("Images", "Slika nije prikazana: " + e.GetType().Name);
        }
    }
}
