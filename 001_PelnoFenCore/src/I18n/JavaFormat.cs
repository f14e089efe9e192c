/*
 * Fills Java-style format specifiers in a template and compares the specifier sets of two
 * templates. Format replaces each regex match with a converted argument, taking unnumbered
 * specifiers in order and numbered ones by 1-based position. Compatible builds a
 * position-to-conversion map for each text through Signature and requires the two maps to be
 * equal. Strings relies on this before it takes a remote translation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace PelnoFen.Core.I18n;

/// <summary>
/// Java format specifikatori (%s, %1$s, %1$,d, %1$.2f, %6.2f, %x, %n, %%) — pozicija,
/// zarezni separator, decimale, širina i punjenje.
/// </summary>
public static partial class JavaFormat
{
    /// <summary>Java format specifikator: poz$ flegovi širina .preciznost slovo</summary>
    [GeneratedRegex(@"%(?:(\d+)\$)?([-#+ 0,(<]*)(\d*)(?:\.(\d+))?([a-zA-Z%])")]
    private static partial Regex Spec();

    /// <summary>
    /// Java Formatter.format — nepozicioni specifikatori uzimaju argumente redom, pozicioni
    /// %N$ argument N, %n je prelom reda, %% je znak %.
    /// </summary>
    public static string Format(string format, CultureInfo culture, params object[] args)
    {
        // Only unnumbered specifiers advance this counter; %% and %n return before consuming it.
        int next = 0;
        return Spec().Replace(format, m =>
        {
            char conversion = m.Groups[5].Value[0];
            if (conversion == '%')
            {
                return "%";
            }
            if (conversion == 'n')
            {
                return "\n";
            }
            // %2$s picks args[1]; %0$s gives -1 and, like a specifier past the end of args, stays
            // in the output unchanged.
            int index = m.Groups[1].Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) - 1 : next++;
            if (index < 0 || index >= args.Length)
            {
                return m.Value; // nedostaje argument: specifikator ostaje kakav jeste
            }
            object arg = args[index];
            string flags = m.Groups[2].Value;
            int width = m.Groups[3].Value.Length > 0 ? int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) : 0;
            int? precision = m.Groups[4].Success ? int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture) : null;

            string converted = char.ToLowerInvariant(conversion) switch
            {
                'd' => Convert.ToInt64(arg, CultureInfo.InvariantCulture)
                    .ToString(flags.Contains(',') ? "#,0" : "0", culture),
                'f' => Convert.ToDouble(arg, CultureInfo.InvariantCulture)
                    .ToString((flags.Contains(',') ? "#,0." : "0.") + new string('0', precision ?? 6), culture).TrimEnd('.'),
                's' => Convert.ToString(arg, culture) ?? "null",
                'x' => Convert.ToInt64(arg, CultureInfo.InvariantCulture).ToString("x", CultureInfo.InvariantCulture),
                _ => Convert.ToString(arg, culture) ?? "",
            };
            // For s, precision truncates: %.3s of "abcdef" gives "abc".
            if (precision is { } p && char.ToLowerInvariant(conversion) == 's' && converted.Length > p)
            {
                converted = converted[..p];
            }
            // Upper-case conversions such as %S or %X upper-case the result in the given culture.
            if (char.IsUpper(conversion))
            {
                converted = converted.ToUpper(culture);
            }
            // %6.2f of 3.14159 gives "  3.14", %05d of 42 gives "00042", and the '-' flag pads on
            // the right instead.
            if (converted.Length < width)
            {
                converted = flags.Contains('-') ? converted.PadRight(width)
                    : flags.Contains('0') && conversion != 's' ? ZeroPad(converted, width, culture.NumberFormat.NegativeSign)
                    : converted.PadLeft(width);
            }
            return converted;
        });
    }

    private static string ZeroPad(string value, int width, string negativeSign)
    {
        if (negativeSign.Length > 0 && value.StartsWith(negativeSign, StringComparison.Ordinal))
        {
            return negativeSign + value[negativeSign.Length..].PadLeft(width - negativeSign.Length, '0');
        }
        return value.PadLeft(width, '0');
    }

    /// <summary>
    /// Signatura konverzija jednog teksta: pozicija (eksplicitna ili po redoslijedu) → slovo
    /// konverzije. Ponovljena ista konverzija na istoj poziciji se sažme u jednu, a različite
    /// konverzije na istoj poziciji daju <c>null</c>.
    /// </summary>
    public static Dictionary<int, char>? Signature(string text)
    {
        var signature = new Dictionary<int, char>();
        int next = 1;
        foreach (Match m in Spec().Matches(text))
        {
            char conversion = m.Groups[5].Value[0];
            if (conversion == '%' || conversion == 'n')
            {
                continue;
            }
            // Numbered positions are kept as written and unnumbered ones count from 1, so "%d %s"
            // and "%2$s %1$d" both give {1:d, 2:s}.
            int position = m.Groups[1].Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : next++;
            char lower = char.ToLowerInvariant(conversion);
            // Case is ignored, so %s and %S on one position merge, while %1$s together with %1$d
            // makes Signature return null.
            if (signature.TryGetValue(position, out char existing) && existing != lower)
            {
                return null;
            }
            signature[position] = lower;
        }
        return signature;
    }

    /// <summary>
    /// Da li udaljeni prevod ima iste argumente kao ugrađeni: iste pozicije sa istim
    /// konverzijama, npr. <c>%1$s</c> umjesto <c>%1$d</c> ili <c>%2$d</c> umjesto <c>%1$d</c>
    /// se ne prihvataju.
    /// </summary>
    public static bool Compatible(string overrideText, string builtIn)
    {
        Dictionary<int, char>? a = Signature(overrideText), b = Signature(builtIn);
        // Both texts must yield a signature with exactly the same positions and conversions, so
        // reordered placeholders pass but a dropped or added one fails.
        return a is not null && b is not null && a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out char c) && c == kv.Value);
    }
}
