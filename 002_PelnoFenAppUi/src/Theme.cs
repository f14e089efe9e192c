/*
 * Holds the app-wide look as static state: the UI style, palette, corner dimensions and brand.
 * Apply rebuilds all four together and raises Changed only when at least one differs. Brushes for
 * colors are cached by color value, so repeated lookups return the same SolidColorBrush instance.
 * Gradient helpers build linear brushes and give fully transparent stops the hue of a nearby
 * opaque stop. Text maps a TextKind to size, weight, family, line height and tracking for the
 * current Style, so callers should re-query it after Changed.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using PelnoFen.Core.Portal;
using PelnoFen.Core.Settings;
using Windows.Foundation;
using Windows.UI;
using FontWeight = Windows.UI.Text.FontWeight;

namespace PelnoFen.App.Ui;

/// <summary>
/// The resolved look in play – the skin's <see cref="Palette" />, the corner dimensions and the
/// active <see cref="AppliedBrand" />. Surfaces fetch fills, corner radii and type from here and
/// re-read on <see cref="Changed" />.
/// </summary>
public static class Theme
{
    /// <summary>
    /// Keyed by Color value and never cleared, so every distinct color stays cached for the life of
    /// the process, including each alpha variant made by Brush(color, alpha).
    /// </summary>
    private static readonly Dictionary<Color, SolidColorBrush> Brushes = [];

    /// <summary>
    /// The part after '#' names the family inside the file; the Inter faces share one family name
    /// and differ only by file.
    /// </summary>
    public static readonly FontFamily Inter = new("ms-appx:///Assets/Fonts/inter_regular.ttf#Inter");

    public static readonly FontFamily InterMedium = new("ms-appx:///Assets/Fonts/inter_medium.ttf#Inter");

    public static readonly FontFamily InterSemiBold = new("ms-appx:///Assets/Fonts/inter_semibold.ttf#Inter");

    public static readonly FontFamily InterBold = new("ms-appx:///Assets/Fonts/inter_bold.ttf#Inter");

    public static readonly FontFamily ManropeSemiBold = new("ms-appx:///Assets/Fonts/manrope_semibold.ttf#Manrope");

    public static readonly FontFamily ManropeBold = new("ms-appx:///Assets/Fonts/manrope_bold.ttf#Manrope");

    public static readonly FontFamily ManropeExtraBold = new("ms-appx:///Assets/Fonts/manrope_extrabold.ttf#Manrope");

    /// <summary>
    /// The comma-separated list is a fallback chain: the second family is used when the first is
    /// not installed.
    /// </summary>
    public static readonly FontFamily SystemFont = new("Segoe UI Variable Text, Segoe UI");

    public static readonly FontFamily CondensedFont = new("Bahnschrift SemiCondensed, Segoe UI");

    public static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>Raised after <see cref="Apply" /> changes anything.</summary>
    public static event Action? Changed;

    /// <summary>
    /// These defaults are in effect until the first Apply call.
    /// </summary>
    public static UiStyle Style { get; private set; } = UiStyle.Modern;

    public static Palette Colors { get; private set; } = new();

    public static Dimens Dimens { get; private set; } = new();

    public static AppliedBrand Brand { get; private set; } = AppliedBrand.Standard;

    /// <param name="accent">
    /// <c>null</c> keeps the shipped accent. A skin (<paramref name="brand" />.Layout) supplies
    /// its own palette, which is why the two do not mix here.
    /// </param>
    public static void Apply(UiStyle style, Color? accent, AppliedBrand? brand = null)
    {
        // A null brand keeps the current one, so Apply(style, accent) re-resolves the look without
        // dropping an active skin.
        brand ??= Brand;
        LayoutLook? look = brand.Layout;
        // When the brand has a layout look, its palette wins and accent is ignored.
        Palette palette = look is not null ? Palette.ForLook(look) : new Palette().WithAccent(accent);

        // Classic and Mag get fixed radii; any other style, Modern included, uses Dimens defaults.
        Dimens dimens = style switch
        {
            UiStyle.Classic => new Dimens
            {
                Radius = 6,
                RadiusSmall = 4,
                RadiusLarge = 10
            },
            UiStyle.Mag => new Dimens
            {
                Radius = 3,
                RadiusSmall = 2,
                RadiusLarge = 4
            },
            _ => new Dimens()
        };

        // The skin's own shape, believed over the style.
        if (look?.Radius is { } radius)
        {
            // The skin's radius drives every corner. For example, radius 10 gives RadiusSmall 7
            // and RadiusLarge 13, while radius 30 gives RadiusLarge min(32, 39) = 32.
            dimens = dimens with
            {
                Radius = radius,
                RadiusSmall = Math.Round(radius * 0.7),
                RadiusLarge = Math.Round(Math.Min(32, radius * 1.3)),
                ButtonRadius = radius
            };
        }

        // Returning early keeps subscribers from rebuilding surfaces when nothing differs.
        if (style == Style && palette == Colors && dimens == Dimens && brand == Brand)
        {
            return;
        }

        // All four values are stored before Changed fires, so handlers read a consistent new
        // state.
        Style = style;
        Colors = palette;
        Dimens = dimens;
        Brand = brand;

        Changed?.Invoke();
    }

    /// <summary>Cached – the same theme color is reused on every rebuild.</summary>
    public static SolidColorBrush Brush(Color color)
    {
        // A first call for a color creates and stores the brush; later calls with an equal color
        // return that same instance.
        if (!Brushes.TryGetValue(color, out SolidColorBrush? brush))
        {
            Brushes[color] = brush = new SolidColorBrush(color);
        }

        return brush;
    }

    /// <summary>A theme color at a glassy opacity – the translucent fills over the backdrop.</summary>
    public static SolidColorBrush Brush(Color color, float alpha)
    {
        // Each distinct alpha produces a different Color key and therefore its own cached brush.
        return Brush(Palette.WithAlpha(color, alpha));
    }

    public static Color White(float alpha)
    {
        return Palette.WithAlpha(Microsoft.UI.Colors.White, alpha);
    }

    /// <summary>The palette's ink (text on the backdrop) at an opacity.</summary>
    public static Color Ink(float alpha)
    {
        return Palette.WithAlpha(Colors.Ink, alpha);
    }

    public const string GlyphUpdate = "\uE896";
    /// <summary>
    /// Two glyphs reuse the shared Icons constants instead of repeating their code points.
    /// </summary>
    public const string GlyphReactivate = Icons.Refresh;
    public const string GlyphMaintenance = "\uE90F";
    public const string GlyphPlaylists = Icons.List;

    public static Color Black(float alpha)
    {
        return Palette.WithAlpha(Microsoft.UI.Colors.Black, alpha);
    }

    /// <summary>A top-to-bottom gradient; <c>0</c> stops are transparent of their neighbour's hue.</summary>
    public static LinearGradientBrush Vertical(params (double Offset, Color Color)[] stops)
    {
        // Points are relative to the element's bounds: from top-center (0.5, 0) to bottom-center
        // (0.5, 1).
        return Gradient(new Point(0.5, 0), new Point(0.5, 1), stops);
    }

    public static LinearGradientBrush Horizontal(params (double Offset, Color Color)[] stops)
    {
        return Gradient(new Point(0, 0.5), new Point(1, 0.5), stops);
    }

    public static LinearGradientBrush Gradient(Point start, Point end,
        params (double Offset, Color Color)[] stops)
    {
        var brush = new LinearGradientBrush { StartPoint = start, EndPoint = end };
        // Stops are added in the given order; offsets are neither sorted nor clamped.
        for (int i = 0; i < stops.Length; i++)
        {
            (double offset, Color color) = stops[i];
            // Only fully transparent stops are rewritten; partly transparent ones keep their own
            // RGB.
            if (color.A == 0)
            {
                // Transparent black reads as a grey muddy wash in the middle of a light gradient.
                color = Neighbour(stops, i) is { } near ? Palette.WithAlpha(near, 0) : color;
            }

            brush.GradientStops.Add(new GradientStop { Offset = offset, Color = color });
        }

        return brush;
    }

    private static Color? Neighbour((double Offset, Color Color)[] stops, int index)
    {
        // Earlier stops are searched first, nearest first. An opaque stop before the index is
        // chosen even when a later one is closer.
        for (int i = index - 1; i >= 0; i--)
        {
            if (stops[i].Color.A > 0)
            {
                return stops[i].Color;
            }
        }

        for (int i = index + 1; i < stops.Length; i++)
        {
            if (stops[i].Color.A > 0)
            {
                return stops[i].Color;
            }
        }

        return null;
    }

    /// <summary>Size, weight, family, leading and tracking of a kind <see cref="Style" /> resolved.</summary>
    public static (double Size, FontWeight Weight, FontFamily Family, double Line, double Tracking) Text(
        TextKind kind)
    {
        // Modern uses the bundled Manrope faces with negative tracking for the large kinds and
        // Inter for the rest.
        if (Style == UiStyle.Modern)
        {
            (double size, FontWeight weight, FontFamily family, double line, double tracking) = kind switch
            {
                TextKind.DisplaySmall => (36d, FontWeights.ExtraBold, ManropeExtraBold, 42d, -25d),
                TextKind.HeadlineMedium => (30d, FontWeights.ExtraBold, ManropeExtraBold, 36d, -25d),
                TextKind.HeadlineSmall => (24d, FontWeights.Bold, ManropeBold, 30d, -20d),
                TextKind.TitleLarge => (20d, FontWeights.Bold, ManropeBold, 26d, -15d),
                TextKind.TitleMedium => (17d, FontWeights.SemiBold, InterSemiBold, 22d, 0d),
                TextKind.TitleSmall => (15d, FontWeights.SemiBold, InterSemiBold, 20d, 0d),
                TextKind.BodyLarge => (16d, FontWeights.Normal, Inter, 24d, 0d),
                TextKind.BodyMedium => (15d, FontWeights.Normal, Inter, 22d, 0d),
                TextKind.BodySmall => (13d, FontWeights.Normal, Inter, 18d, 0d),
                TextKind.LabelLarge => (15d, FontWeights.SemiBold, InterSemiBold, 20d, 0d),
                TextKind.LabelMedium => (13d, FontWeights.Medium, InterMedium, 17d, 0d),
                _ => (12d, FontWeights.SemiBold, InterSemiBold, 15d, 20d)
            };

            return (size, weight, family, line, tracking);
        }
        else
        {
            // The square theme scales type down and sets body copy in the condensed face.
            double scale = Style == UiStyle.Mag ? 0.96 : 1;
            // Every kind in this branch shares one family; only size, weight and line height vary.
            FontFamily body = Style == UiStyle.Mag ? CondensedFont : SystemFont;

            (double size, FontWeight weight, double line) = kind switch
            {
                TextKind.DisplaySmall => (34d, FontWeights.Bold, 40d),
                TextKind.HeadlineMedium => (28d, FontWeights.Bold, 34d),
                TextKind.HeadlineSmall => (24d, FontWeights.Medium, 30d),
                TextKind.TitleLarge => (21d, FontWeights.Medium, 27d),
                TextKind.TitleMedium => (18d, FontWeights.Medium, 23d),
                TextKind.TitleSmall => (16d, FontWeights.Medium, 21d),
                TextKind.BodyLarge => (17d, FontWeights.Normal, 24d),
                TextKind.BodyMedium => (15d, FontWeights.Normal, 22d),
                TextKind.BodySmall => (13d, FontWeights.Normal, 18d),
                TextKind.LabelLarge => (16d, FontWeights.Medium, 21d),
                TextKind.LabelMedium => (14d, FontWeights.Normal, 18d),
                _ => (12d, FontWeights.Medium, 15d)
            };

            // Tracking is always 0 outside Modern.
            return (size * scale, weight, body, line * scale, 0);
        }
    }

    /// <summary>
    /// Applies the same radius to all four corners.
    /// </summary>
    public static CornerRadius Round(double r)
    {
        return new CornerRadius(r);
    }

}
