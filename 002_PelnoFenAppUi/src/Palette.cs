/*
 * The colours, corner sizes and brand the UI paints with. A new Palette holds the shipped blue
 * look; Palettes derives the others from it with object initializers, and a portal layout look
 * (ForLook) or an accent (WithAccent) overrides only the colours it names.
 */
using Microsoft.UI;
using PelnoFen.Core.Portal;
using Windows.UI;

namespace PelnoFen.App.Ui;

/// <summary>
/// Immutable set of UI colours; a variant is a copy made with a with expression, so changing one
/// palette never alters another. The defaults together form the shipped dark blue look.
/// </summary>
public sealed record Palette
{
    /// <summary>
    /// False by default, matching the dark shipped colours.
    /// </summary>
    public bool IsLight { get; init; }
    /// <summary>True when a portal layout look painted this palette.</summary>
    public bool FromLook { get; init; }
    public Color Ink { get; init; } = C(0xFFFFFFFF);
    public Color Background { get; init; } = C(0xFF0A1020);
    public Color Sidebar { get; init; } = C(0xFF0D1528);
    public Color Surface { get; init; } = C(0xFF111A30);
    public Color Card { get; init; } = C(0xFF111A30);
    public Color CardTop { get; init; } = C(0xFF18233D);
    public Color CardFocused { get; init; } = C(0xFF23304F);
    public Color SurfaceVariant { get; init; } = C(0xFF18233D);
    public Color Border { get; init; } = C(0xFF222E4A);
    public Color BorderStrong { get; init; } = C(0xFF2F3D5E);
    public Color Foreground { get; init; } = C(0xFFF3F6FC);
    public Color MutedStrong { get; init; } = C(0xFFC3CBDD);
    public Color Muted { get; init; } = C(0xFF97A2BB);
    public Color Subtle { get; init; } = C(0xFF76819B);
    public Color Primary { get; init; } = C(0xFF3A7BD5);
    public Color PrimaryBright { get; init; } = C(0xFF5C9BF0);
    public Color PrimaryDeep { get; init; } = C(0xFF255BAA);
    public Color Cta { get; init; } = C(0xFFF3F6FC);
    public Color CtaFocused { get; init; } = C(0xFFFFFFFF);
    public Color Violet { get; init; } = C(0xFF8A8DFF);
    public Color OnPrimary { get; init; } = C(0xFFFFFFFF);
    public Color Success { get; init; } = C(0xFF32D583);
    public Color Warning { get; init; } = C(0xFFFDB022);
    public Color Danger { get; init; } = C(0xFFF97066);
    /// <summary>
    /// Scrim shares its red, green and blue with Background but carries its own alpha in the top
    /// byte; ForLook recomputes it from the look's base colour.
    /// </summary>
    public Color Scrim { get; init; } = C(0xE60A1020);
    public Color Highlight { get; init; } = C(0xFF5C9BF0);
    /// <summary>
    /// Tile has Card's red, green and blue with a lower alpha in the top byte.
    /// </summary>
    public Color Tile { get; init; } = C(0xB3111A30);
    public Color Bar { get; init; } = C(0xFF18233D);
    public Color BarDeep { get; init; } = C(0xFF0D1528);
    public Color TopBar { get; init; } = C(0xFF18233D);
    public Color PlayerBar { get; init; } = C(0xFF0D1528);
    public Color SurfaceText { get; init; } = C(0xFFF3F6FC);
    public Color Selection { get; init; } = C(0xFF3A7BD5);
    public Color SelectionText { get; init; } = C(0xFFFFFFFF);
    public Color MenuPanel { get; init; } = C(0xF20D1528);
    public Color MenuText { get; init; } = C(0xFFC3CBDD);
    public Color MenuActive { get; init; } = C(0xFF18233D);
    public Color MenuActiveText { get; init; } = C(0xFF5C9BF0);
    public Color MenuActiveLabel { get; init; } = C(0xFFF3F6FC);
    public Color MenuFocus { get; init; } = C(0xFF3A7BD5);
    public Color MenuFocusText { get; init; } = C(0xFFFFFFFF);
    public Color ButtonText { get; init; } = C(0xFF0A1020);
    public Color Live { get; init; } = C(0xFFE5484D);
    public Color LiveText { get; init; } = C(0xFFFFFFFF);
    public Color Progress { get; init; } = C(0xFF3A7BD5);
    public Color EpgNow { get; init; } = C(0xFF18233D);
    public Color EpgNowText { get; init; } = C(0xFFF3F6FC);
    public Color HeroFrom { get; init; } = C(0xFF1B2F57);
    public Color HeroMid { get; init; } = C(0xFF111A30);
    public Color HeroTo { get; init; } = C(0xFF0A1020);
    /// <summary>The focus ring a layout look sets; null keeps each surface's own choice.</summary>
    public Color? Focus { get; init; }

    /// <summary>
    /// Unpacks 0xAARRGGBB: 0xFF3A7BD5 gives alpha 255, red 0x3A, green 0x7B, blue 0xD5.
    /// </summary>
    public static Color C(uint argb) =>
        Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    /// <summary>
    /// Alpha is clamped to 0 to 1 and rounded, so 0.6 gives 153 and 1.5 gives 255; the colour's own
    /// alpha is replaced, not multiplied.
    /// </summary>
    public static Color WithAlpha(Color color, float alpha) =>
        Color.FromArgb((byte)Math.Round(Math.Clamp(alpha, 0f, 1f) * 255), color.R, color.G, color.B);

    /// <summary>
    /// Sets the top byte, forcing full opacity, so 0x003A7BD5 gives the same colour as 0xFF3A7BD5;
    /// null stays null.
    /// </summary>
    public static Color? ParseAccent(uint? argb) => argb is { } value ? C(value | 0xFF000000) : null;

    /// <summary>The accent colours follow the brand's accent; null keeps this palette.</summary>
    public Palette WithAccent(Color? accent) => accent is not { } a ? this : this with
    {
        Primary = a, PrimaryBright = Lerp(a, Colors.White, 0.2), PrimaryDeep = Lerp(a, Colors.Black, 0.3),
        Highlight = Lerp(a, Colors.White, 0.2), Selection = a, MenuFocus = a, Progress = a,
        MenuActiveText = Lerp(a, Colors.White, 0.2),
    };

    /// <summary>A portal layout look's own colours over the shipped palette.</summary>
    public static Palette ForLook(LayoutLook look)
    {
        // A colour the look leaves null keeps the base palette's value.
        Color Or(uint? argb, Color fallback) => ParseAccent(argb) ?? fallback;
        // The accent goes on first, so look colours such as Selection, Progress and MenuActiveText
        // replace the accent-derived ones whenever the look sets them.
        var p = new Palette().WithAccent(ParseAccent(look.Accent));
        // Opacity is applied after the fallback, so a look can make even the default surface
        // translucent; Card receives the same value.
        var surface = Or(look.Surface, p.Surface);
        if (look.SurfaceOpacity is { } opacity) surface = WithAlpha(surface, (float)opacity);
        // The look's TopBar fills both Bar and TopBar, and its PlayerBar fills both PlayerBar and
        // BarDeep. Scrim is always recomputed from the base colour at the look's Scrim alpha.
        // Focus stays null when the look sets none.
        return p with
        {
            Background = Or(look.BaseColor, p.Background),
            Foreground = Or(look.Text, p.Foreground),
            Muted = Or(look.TextMuted, p.Muted),
            Surface = surface,
            Card = surface,
            SurfaceText = Or(look.SurfaceText, p.SurfaceText),
            Selection = Or(look.Selection, p.Selection),
            SelectionText = Or(look.SelectionText, p.SelectionText),
            FromLook = true,
            Bar = Or(look.TopBar, p.Bar),
            TopBar = Or(look.TopBar, p.TopBar),
            PlayerBar = Or(look.PlayerBar, p.PlayerBar),
            MenuPanel = Or(look.Menu, p.MenuPanel),
            MenuText = Or(look.MenuText, p.MenuText),
            MenuActive = Or(look.MenuActive, p.MenuActive),
            MenuActiveText = Or(look.MenuActiveText, p.MenuActiveText),
            Cta = Or(look.Button, p.Cta),
            ButtonText = Or(look.ButtonText, p.ButtonText),
            Live = Or(look.Live, p.Live),
            Progress = Or(look.Progress, p.Progress),
            EpgNow = Or(look.EpgNow, p.EpgNow),
            BarDeep = Or(look.PlayerBar, p.BarDeep),
            Scrim = WithAlpha(Or(look.BaseColor, p.Background), (float)look.Scrim),
            Focus = ParseAccent(look.Focus),
        };
    }

    /// <summary>
    /// Inverse of C: Argb(C(x)) returns x.
    /// </summary>
    public static uint Argb(Color c) => (uint)c.A << 24 | (uint)c.R << 16 | (uint)c.G << 8 | c.B;

    /// <summary>
    /// Moves each colour channel a fraction t from a toward b and keeps a's alpha, and the cast
    /// truncates. With t 0.2 toward white, red 0x3A (58) becomes 58 + 197 × 0.2 = 97.4, stored as
    /// 97.
    /// </summary>
    public static Color Lerp(Color a, Color b, double t) => Color.FromArgb(a.A,
        (byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));
}

/// <summary>Corner radii and the recurring sizes of a style.</summary>
public sealed record Dimens
{
    /// <summary>
    /// Defaults of the shipped style, in XAML's effective pixels; as a record with init properties,
    /// another style is a copy that overrides only the sizes it names.
    /// </summary>
    public double Radius { get; init; } = 12;
    public double RadiusSmall { get; init; } = 8;
    public double RadiusLarge { get; init; } = 16;
    public double ButtonRadius { get; init; } = 12;
    public double ScreenPaddingH { get; init; } = 48;
    public double RowSpacing { get; init; } = 24;
    public double PosterWidth { get; init; } = 160;
    public double LandscapeWidth { get; init; } = 280;
    /// <summary>
    /// The sidebar's width when collapsed and when expanded; the expanded one is 188 wider.
    /// </summary>
    public double SidebarCollapsed { get; init; } = 72;
    public double SidebarExpanded { get; init; } = 260;
    public double TopBarHeight { get; init; } = 64;
}

/// <summary>The brand as painted: its name, cached image files and look.</summary>
public sealed record AppliedBrand(string AppName, string? LogoFile, string? IconFile, BrandLook Look,
    string? BackdropFile, bool WideLogo)
{
    /// <summary>
    /// The unbranded default: the app's own name, no cached logo, icon or backdrop, a narrow logo,
    /// and no layout look, since Layout stays null.
    /// </summary>
    public static readonly AppliedBrand Standard = new("PelnoFen", null, null, BrandLook.Standard, null, false);

    /// <summary>The layout look of the style in use, if the brand has one.</summary>
    public LayoutLook? Layout { get; init; }

    /// <summary>The brand names itself, rather than carrying the app's name.</summary>
    public bool HasOwnName => Look.AppName is not null;
}
