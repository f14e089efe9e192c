namespace PelnoFen.Core.Portal;

/// <summary>Layout and colors the screen layer is rendered with, resolved from a look's background, colors and
/// style. Colors are sRGB ARGB, normalized fully opaque. Immutable, so one value can be shared by every palette
/// that draws from it.</summary>
public sealed record LayoutLook {
    /// <summary>The backdrop a parse resolved.</summary>
    public BrandBackdrop Backdrop { get; init; }

    public uint ColorFrom { get; init; }

    public uint ColorTo { get; init; }

    public double Angle { get; init; } = 180;

    public string? ImageUrl { get; init; }

    public uint? BaseColor { get; init; }

    public uint? Accent { get; init; }

    public uint? Focus { get; init; }

    public uint? Text { get; init; }

    public uint? TextMuted { get; init; }

    public uint? Surface { get; init; }

    public uint? SurfaceText { get; init; }

    public uint? Selection { get; init; }

    public uint? SelectionText { get; init; }

    public uint? TopBar { get; init; }

    public uint? Menu { get; init; }

    public uint? MenuText { get; init; }

    public uint? MenuActive { get; init; }

    public uint? MenuActiveText { get; init; }

    public uint? Button { get; init; }

    public uint? ButtonText { get; init; }

    public uint? Live { get; init; }

    public uint? Progress { get; init; }

    public uint? EpgNow { get; init; }

    public uint? PlayerBar { get; init; }

    /// <summary>Surface opacity 0..1, from a percentage.</summary>
    public double? SurfaceOpacity { get; init; }

    public double? Radius { get; init; }

    public double Scrim { get; init; } = 0.35;

    /// <summary>The image that will actually be drawn: the resolved one, only under <see cref="BrandBackdrop.Image"/>.</summary>
    public string? BackgroundImage => Backdrop == BrandBackdrop.Image ? ImageUrl : null;

    /// <summary>The look described by a transfer object, or null when there is none.</summary>
    internal static LayoutLook? From(LayoutLookDto? dto)
    {
        if (dto is null) return null;
        LookColors? colors = dto.Colors;
        LookStyle? style = dto.Style;
        var (backdrop, from, to, angle, imageUrl) = BrandLook.ReadBackdrop(dto.Background, null);
        return new LayoutLook
        {
            Backdrop = backdrop,
            ColorFrom = from,
            ColorTo = to,
            Angle = angle,
            ImageUrl = imageUrl ?? BrandLook.HttpUrl(dto.Background?.ImageUrl),
            BaseColor = ParseHexColor(dto.Background?.Color),
            Accent = ParseHexColor(colors?.Accent),
            Focus = ParseHexColor(colors?.Focus),
            Text = ParseHexColor(colors?.Text),
            TextMuted = ParseHexColor(colors?.TextMuted),
            Surface = ParseHexColor(colors?.Surface),
            SurfaceText = ParseHexColor(colors?.SurfaceText),
            Selection = ParseHexColor(colors?.Selection),
            SelectionText = ParseHexColor(colors?.SelectionText),
            TopBar = ParseHexColor(colors?.TopBar),
            Menu = ParseHexColor(colors?.Menu),
            MenuText = ParseHexColor(colors?.MenuText),
            MenuActive = ParseHexColor(colors?.MenuActive),
            MenuActiveText = ParseHexColor(colors?.MenuActiveText),
            Button = ParseHexColor(colors?.Button),
            ButtonText = ParseHexColor(colors?.ButtonText),
            Live = ParseHexColor(colors?.Live),
            Progress = ParseHexColor(colors?.Progress),
            EpgNow = ParseHexColor(colors?.EpgNow),
            PlayerBar = ParseHexColor(colors?.PlayerBar),
            SurfaceOpacity = style?.SurfaceOpacity is { } o && double.IsFinite(o) ? Math.Clamp(o, 0, 100) / 100 : null,
            Radius = style?.Radius is { } r && double.IsFinite(r) ? Math.Clamp(r, 0, 32) : null,
            Scrim = style?.Scrim is { } s && double.IsFinite(s) ? Math.Clamp(s, 0, 90) / 100 : 0.35,
        };
    }

    internal static uint? ParseHexColor(string? hex) => BrandColors.Parse(hex);
}
