using PelnoFen.Core.Common;
using PelnoFen.Core.Settings;

namespace PelnoFen.Core.Portal;

/// <summary>What a branding background resolves to.</summary>
public enum BrandBackdrop { Standard, Solid, Gradient, Image }

/// <summary>
/// The skin a portal branding resolves to: names, logos, accent, the backdrop and one
/// <see cref="LayoutLook"/> per layout. Colors are sRGB ARGB. <see cref="Standard"/> is the
/// app's own look, used when no branding is sent.
/// </summary>
public sealed record BrandLook
{
    private const uint StandardFrom = 0xFF0B1220u;
    private const uint StandardTo = 0xFF1B2A44u;

    public static readonly BrandLook Standard = new();

    public string? AppName { get; init; }
    public string? LogoUrl { get; init; }
    public string? IconUrl { get; init; }
    public uint? Accent { get; init; }
    public string? Layout { get; init; }
    public BrandBackdrop Backdrop { get; init; }
    public uint ColorFrom { get; init; } = StandardFrom;
    public uint ColorTo { get; init; } = StandardTo;
    public double Angle { get; init; } = 180;
    public string? ImageUrl { get; init; }
    public LayoutLook? Modern { get; init; }
    public LayoutLook? Classic { get; init; }
    public LayoutLook? Mag { get; init; }

    /// <summary>The layout look for a UI style, Modern for any other; null when the branding has none.</summary>
    public LayoutLook? For(UiStyle style) => style switch
    {
        UiStyle.Classic => Classic,
        UiStyle.Mag => Mag,
        _ => Modern,
    };

    /// <summary>Every image the look shows: logo, icon, backdrop and the layouts' backgrounds.</summary>
    public IReadOnlyList<string> ImageUrls => new[] { LogoUrl, IconUrl, ImageUrl, Modern?.BackgroundImage, Classic?.BackgroundImage, Mag?.BackgroundImage }
        .OfType<string>().Distinct().ToList();

    /// <summary>The look a branding describes; <see cref="Standard"/> for none.</summary>
    public static BrandLook From(Branding? branding)
    {
        if (branding is null) return Standard;
        var (backdrop, from, to, angle, imageUrl) = ReadBackdrop(branding.Background, branding.BackgroundUrl);
        return new BrandLook
        {
            AppName = branding.AppName.NullIfBlank(),
            LogoUrl = HttpUrl(branding.LogoUrl),
            IconUrl = HttpUrl(branding.IconUrl),
            Accent = BrandColors.Parse(branding.AccentColor),
            Layout = branding.Layout.NullIfBlank()?.ToLowerInvariant(),
            Backdrop = backdrop,
            ColorFrom = from,
            ColorTo = to,
            Angle = angle,
            ImageUrl = imageUrl,
            Modern = LayoutLook.From(branding.Looks?.Modern),
            Classic = LayoutLook.From(branding.Looks?.Classic),
            Mag = LayoutLook.From(branding.Looks?.Mag),
        };
    }

    /// <summary>Reads a background: an image (http(s) only), a gradient of two colors, one solid color, or
    /// the standard backdrop; <paramref name="fallbackImage"/> is the older separate image field.</summary>
    internal static (BrandBackdrop, uint, uint, double, string?) ReadBackdrop(BrandBackground? background, string? fallbackImage)
    {
        var angle = background?.Angle is { } a && double.IsFinite(a) ? a : 180;
        var colors = (background?.Colors ?? []).Select(BrandColors.Parse).OfType<uint>().ToList();
        var color = BrandColors.Parse(background?.Color);
        switch (background?.Type.Trim().ToLowerInvariant())
        {
            case "image" when HttpUrl(background.ImageUrl) is { } image:
                return (BrandBackdrop.Image, StandardFrom, StandardTo, angle, image);
            case "gradient" when colors.Count >= 2:
                return (BrandBackdrop.Gradient, colors[0], colors[^1], angle, null);
            case "color" or "solid" when (color ?? colors.FirstOrDefault()) is { } solid and not 0:
                return (BrandBackdrop.Solid, solid, solid, angle, null);
        }
        return HttpUrl(fallbackImage) is { } url
            ? (BrandBackdrop.Image, StandardFrom, StandardTo, angle, url)
            : (BrandBackdrop.Standard, StandardFrom, StandardTo, angle, null);
    }

    /// <summary>The address when it is an absolute http(s) URL, else null.</summary>
    internal static string? HttpUrl(string? url) =>
        Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? uri.AbsoluteUri
            : null;
}
