namespace PelnoFen.Core.Portal;

/// <summary>sRGB color math behind the skin: hex parsing plus the WCAG contrast that keeps standard text readable
/// whatever background a look supplies. Luminance and Contrast are the W3C definitions.</summary>
public static class BrandColors {
    /// <summary>A #RRGGBB hex color as sRGB ARGB, or null for absent or malformed input.</summary>
    public static uint? Parse(string? hex)
    {
        string? h = hex?.Trim();
        if (h is null) return null;
        if (h.StartsWith('#')) h = h[1..];
        if (h.Length != 6 || !uint.TryParse(h, System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out uint rgb))
            return null;
        return 0xFF000000u | rgb;
    }

    /// <summary>Canonical uppercase "#RRGGBB" form of a packed ARGB color.</summary>
    public static string Hex(uint argb) => $"#{argb & 0xFFFFFF:X6}";

    /// <summary>WCAG relative luminance of a packed ARGB sRGB color, 0 (black) to 1 (white).</summary>
    public static double Luminance(uint argb) {
        static double Channel(uint c) {
            double v = c / 255.0;
            return v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Channel(argb >> 16 & 0xFF) + 0.7152 * Channel(argb >> 8 & 0xFF) + 0.0722 * Channel(argb & 0xFF);
    }

    /// <summary>WCAG contrast ratio of two packed ARGB colors, 1 (none) to 21 (black on white).</summary>
    public static double Contrast(uint a, uint b) {
        double la = Luminance(a), lb = Luminance(b);
        (double hi, double lo) = la >= lb ? (la, lb) : (lb, la);
        return (hi + 0.05) / (lo + 0.05);
    }

    /// <summary>Dark text reads better on the color than light when its contrast with black beats that with white.</summary>
    public static bool DarkTextOn(uint argb) => Contrast(argb, 0xFF000000u) > Contrast(argb, 0xFFFFFFFFu);

    /// <summary>Nudged toward white until it contrasts at least <paramref name="min"/> with background; bounded at 10
    /// steps (up to pure white), so a color that cannot get there is returned as far-adjusted as the bound allows.</summary>
    public static uint Readable(uint argb, uint background, double min) {
        uint c = argb;
        for (int step = 1; step <= 10 && Contrast(c, background) < min; step++)
            c = Mix(argb, 0xFFFFFFFFu, step / 10.0);
        return c;
    }

    /// <summary>Linear interpolation of two packed ARGB colors, <paramref name="t"/> 0..1, channel by channel.</summary>
    public static uint Mix(uint a, uint b, double t) {
        static uint Lerp(uint x, uint y, double t) => (uint)Math.Round(x + (y - (double)x) * t);
        return Lerp(a >> 24, b >> 24, t) << 24 | Lerp(a >> 16 & 0xFF, b >> 16 & 0xFF, t) << 16
            | Lerp(a >> 8 & 0xFF, b >> 8 & 0xFF, t) << 8 | Lerp(a & 0xFF, b & 0xFF, t);
    }
}
