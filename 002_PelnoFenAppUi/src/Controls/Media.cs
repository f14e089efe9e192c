/*
 * Builds the focusable media cards (poster, landscape, channel tile) as `TvSurface` controls, plus
 * a thin progress bar, a channel logo and a dot-separated metadata row. Each card stacks overlays
 * on a `NetImage` inside a Grid. Every card also gets an automation name from its title or channel
 * name. Theme colors, style and sizes are read once when a card is built. `ResizePosterCard`
 * depends on the exact layout `PosterCard` builds: the image Grid must be the first child of the
 * card's StackPanel content.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using static PelnoFen.App.Ui.Dsl;

namespace PelnoFen.App.Ui.Controls;

/// <summary>Medijske komponente: poster, tajl, trake napretka.</summary>
public static class Media
{
    /// <summary>Tanka crta napretka gledanja — zaokružena, da se ne mrvi na krajevima.</summary>
    public static Grid ProgressLine(double progress, Windows.UI.Color? color = null, double height = 3, Windows.UI.Color? background = null)
    {
        // Corner radius is half the height, so both ends of the track are round; a 3-unit bar gets
        // a radius of 1.5.
        var track = new Grid
        {
            Height = height,
            CornerRadius = new CornerRadius(height / 2),
            Background = Theme.Brush(background ?? Theme.White(0.18f)),
        };
        // Progress is split into two star columns. For example, 0.3 gives 0.3* and 0.7*, so the
        // filled part covers 30% of the track. Clamping keeps both widths in 0..1, so 1.4 fills
        // the whole track and -0.2 leaves it empty.
        track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Clamp(progress, 0, 1), GridUnitType.Star) });
        track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - Math.Clamp(progress, 0, 1), GridUnitType.Star) });
        // The fill has no column set, so it sits in column 0, which is the filled share.
        track.Children.Add(new Border
        {
            Background = Theme.Brush(color ?? Theme.Colors.Progress),
            CornerRadius = new CornerRadius(height / 2),
        });
        return track;
    }

    /// <summary>
    /// Builds a poster card with a 2:3 image area and a title strip below it. Overlays on the image
    /// are added in order: an optional badge top-left, a favorite icon top-right and a progress
    /// line at the bottom.
    /// </summary>
    public static TvSurface PosterCard(string title, string? imageUrl, Action onClick, double? width = null,
        string? subtitle = null, double? progress = null, bool isFavorite = false, string? badge = null,
        Action? onLongClick = null)
    {
        var palette = Theme.Colors;
        // The classic style swaps the focus look: focus uses the plain card color, the focused
        // border is transparent, and there is no idle border.
        var classic = Theme.Style == Core.Settings.UiStyle.Classic;
        var w = width ?? Theme.Dimens.PosterWidth;
        var radius = Theme.Dimens.Radius;
        var surface = new TvSurface
        {
            Click = onClick,
            LongClick = onLongClick,
            Width = w,
            Radius = radius,
            IdleGradient = false,
            FocusedColor = classic ? palette.Card : palette.CardFocused,
            FocusedBorderColor = classic ? Microsoft.UI.Colors.Transparent : null,
            IdleBorder = !classic,
        };
        // The height is 1.5 times the width, so a 150-wide poster gets a 225-tall image.
        var image = new Grid { Height = w * 1.5 };
        image.Children.Add(new NetImage(imageUrl, fallbackText: title, corners: new CornerRadius(radius, radius, 0, 0)));
        if (badge != null)
            image.Children.Add(Dsl.Margin(Buttons.Pill(badge, palette.Warning).Align(HorizontalAlignment.Left, VerticalAlignment.Top), 6));
        if (isFavorite)
            image.Children.Add(Dsl.Margin(Icon("\uEB51", 16, palette.PrimaryBright).Align(HorizontalAlignment.Right, VerticalAlignment.Top), 8));
        // A null, zero or negative progress shows no bar.
        if (progress is > 0)
            image.Children.Add(Dsl.Margin(ProgressLine(progress.Value).Align(HorizontalAlignment.Stretch, VerticalAlignment.Bottom), 6));

        // Naslov izlazi na zasebnu traku ispod slike, da se čita i bez fokusa. U klasičnoj temi
        // traka se pri fokusu oboji, a sadržaj na njoj prelazi u tamnu boju.
        var titleText = Text(title, TextKind.LabelMedium, Palette.WithAlpha(palette.SurfaceText, 0.9f), maxLines: 1, trim: false);
        // This stays null when there is no subtitle, and the focus handler checks for that before
        // recoloring.
        var subtitleText = subtitle == null ? null : Text(subtitle, TextKind.LabelSmall, palette.Muted, maxLines: 1, trim: false);
        var strip = new Border
        {
            Padding = Pad(8, 7),
            Child = VStack(1, titleText, subtitleText),
            CornerRadius = new CornerRadius(0, 0, radius, radius),
        };
        // This is the text color on the highlighted strip: `OnPrimary` when the palette comes from
        // a look, otherwise the background color.
        var onStrip = palette.FromLook ? palette.OnPrimary : palette.Background;
        // Every focus change sets all colors again, so losing focus restores the idle state. The
        // strip is filled only when classic and focused; outside classic, focus just raises the
        // title to full opacity.
        surface.VisualFocusChanged += focused =>
        {
            var on = classic && focused;
            strip.Background = on ? Theme.Brush(palette.Highlight) : null;
            titleText.Foreground = Theme.Brush(on ? onStrip : focused ? palette.SurfaceText : Palette.WithAlpha(palette.SurfaceText, 0.9f));
            if (subtitleText != null) subtitleText.Foreground = Theme.Brush(on ? Palette.WithAlpha(onStrip, 0.75f) : palette.Muted);
        };
        // `ResizePosterCard` looks for the image as the first child here. Reordering this stack
        // stops its pattern from matching, so later resizes would change only the width.
        surface.Content = VStack(0, image, strip);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(surface, title);
        return surface;
    }

    /// <summary>Gives a card from <see cref="PosterCard"/> a new width; its image keeps the 2:3 shape.</summary>
    public static void ResizePosterCard(TvSurface card, double width)
    {
        card.Width = width;
        // If the content does not have the expected shape, only the card width changes and the
        // image keeps its old height.
        if (card.Content is StackPanel { Children: [Grid image, ..] }) image.Height = width * 1.5;
    }

    /// <summary>
    /// Builds a 16:9 card with the title, subtitle and optional progress laid over the bottom of
    /// the image.
    /// </summary>
    public static TvSurface LandscapeCard(string title, string? imageUrl, Action onClick, double? width = null,
        string? subtitle = null, double? progress = null, bool cover = true, Action? onLongClick = null)
    {
        var w = width ?? Theme.Dimens.LandscapeWidth;
        var radius = Theme.Dimens.Radius;
        // A 320-wide card gets a 180-tall image.
        var image = new Grid { Height = w * 9 / 16 };
        image.Children.Add(new NetImage(imageUrl, fallbackText: title, background: null, cover: cover, radius: radius));
        // The gradient stays clear down to 45% of the height, then darkens to 85% black at the
        // bottom so the white text stays readable.
        image.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(radius),
            Background = Theme.Vertical((0.45, Microsoft.UI.Colors.Transparent), (1, Theme.Black(0.85f))),
        });
        var text = VStack(0,
            Text(title, TextKind.LabelLarge, Microsoft.UI.Colors.White, maxLines: 1),
            subtitle == null ? null : Text(subtitle, TextKind.LabelSmall, Theme.White(0.75f), maxLines: 1));
        // The progress line goes under the text inside the same bottom-aligned stack.
        if (progress is > 0)
            text.Children.Add(Dsl.Margin(ProgressLine(progress.Value), top: 6));
        image.Children.Add(Dsl.Margin(text.Align(HorizontalAlignment.Stretch, VerticalAlignment.Bottom), 10));
        var surface = new TvSurface { Click = onClick, LongClick = onLongClick, Width = w, Radius = radius, IdleGradient = false, Content = image };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(surface, title);
        return surface;
    }

    /// <summary>
    /// Builds a fixed 192-wide tile with a 104-tall logo area and a centered name below it. The
    /// channel number appears in the top-left corner only when it is above zero.
    /// </summary>
    public static TvSurface ChannelTile(string name, string? logoUrl, Action onClick, int? number = null,
        Action? onLongClick = null)
    {
        var palette = Theme.Colors;
        var radius = Theme.Dimens.Radius;
        var top = new Grid { Height = 104, Background = Theme.Brush(palette.Surface), CornerRadius = new CornerRadius(radius, radius, 0, 0) };
        top.Children.Add(Dsl.Margin(new NetImage(logoUrl, name, cover: false, background: Microsoft.UI.Colors.Transparent), 16));
        if (number is > 0)
            top.Children.Add(Dsl.Margin(Text(number.Value.ToString(), TextKind.LabelSmall, palette.Muted).Align(HorizontalAlignment.Left, VerticalAlignment.Top), 7));
        var label = Dsl.Margin(Text(name, TextKind.LabelMedium), 8);
        label.TextAlignment = TextAlignment.Center;
        label.HorizontalAlignment = HorizontalAlignment.Stretch;
        var tile = new TvSurface
        {
            Click = onClick,
            LongClick = onLongClick,
            Width = 192,
            Radius = radius,
            Content = VStack(0, top, label),
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(tile, name);
        return tile;
    }

    /// <summary>Logotip TV kanala.</summary>
    public static NetImage ChannelLogo(string? url, string name, double size = 44)
        => new NetImage(url, fallbackText: name, cover: false, background: Theme.Colors.Surface, radius: Theme.Dimens.RadiusSmall).Size(size, size);

    /// <summary>Žanr · godina · kvalitet — u detaljima, tačka između stavki.</summary>
    public static StackPanel MetaRow(params string?[] items)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var first = true;
        // Null and blank items are dropped. A dot goes before every kept item except the first, so
        // ("Drama", null, "HD") shows "Drama • HD".
        foreach (var item in items.OfType<string>().Where(i => !string.IsNullOrWhiteSpace(i)))
        {
            if (!first) row.Children.Add(Dsl.Dot(4, Theme.Colors.Subtle).Center());
            row.Children.Add(Text(item, TextKind.BodyMedium, Theme.Colors.Muted).Center());
            first = false;
        }
        return row;
    }
}
