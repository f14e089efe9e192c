using System.Globalization;
using LibVLCSharp.Shared;
using PelnoFen.Core.I18n;

namespace PelnoFen.App.Ui.Player;

/// <summary>Human-readable labels for media tracks — the track's description, or else its
/// ISO-639 code as a language name, or else an ordinal; audio rows get their channel layout.
/// </summary>
public static class TrackLabels
{
    public static string Label(MediaTrack? track, int index, bool audio)
    {
        string? description = track?.Description?.Trim();
        string? language = LanguageName(track?.Language);
        string? name = string.IsNullOrWhiteSpace(description) ? language ?? $"#{index + 1}" : description;

        string? layout = audio && track is { } t && t.TrackType == TrackType.Audio
            ? t.Data.Audio.Channels switch { 6 => "5.1", 8 => "7.1", _ => null }
            : null;
        return layout is null ? name : $"{name} · {layout}";
    }

    /// <summary>ISO-639 code → display name of the language. Null when the code is
    /// absent or und/zxx; the tag itself when the code is unknown.</summary>
    public static string? LanguageName(string? tag)
    {
        string? code = tag?.Trim();
        if (string.IsNullOrEmpty(code)
            || code.Equals("und", StringComparison.OrdinalIgnoreCase)
            || code.Equals("zxx", StringComparison.OrdinalIgnoreCase)) return null;

        CultureInfo? culture = null;
        try
        {
            if (code.Length == 3)
            {
                // Bibliographic ISO 639-2/B → the terminologic 639-2/T that .NET knows.
                if (Bibliographic.TryGetValue(code, out string? canonical)) code = canonical;
                // .NET's own three-letter table of neutral cultures after that
                ByThreeLetter.Value.TryGetValue(code, out culture);
            }
            culture ??= CultureInfo.GetCultureInfo(code); // ISO-639-1 ("da", "en") and tags
        }
        catch (CultureNotFoundException) { return tag; } // unknown code — keep the tag

        // DisplayName is in the UI culture's words, so switch to the app's culture for it.
        CultureInfo previous = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = Strings.Culture;
            string? name = culture.DisplayName;
            // Unresolved codes come back as "Unknown ..." — keep the tag then.
            return string.IsNullOrWhiteSpace(name) || name.StartsWith("Unknown", StringComparison.Ordinal)
                ? tag : Capitalize(name);
        }
        finally { CultureInfo.CurrentUICulture = previous; }
    }

    /// <summary>ISO-639-2/B (bibliographic) → /T (terminologic) codes.</summary>
    private static readonly Dictionary<string, string> Bibliographic = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ger"] = "deu", ["fre"] = "fra", ["dut"] = "nld", ["chi"] = "zho", ["cze"] = "ces",
        ["gre"] = "ell", ["per"] = "fas", ["rum"] = "ron", ["slo"] = "slk", ["alb"] = "sqi",
        ["arm"] = "hye", ["baq"] = "eus", ["bur"] = "mya", ["geo"] = "kat", ["ice"] = "isl",
        ["mac"] = "mkd", ["may"] = "msa", ["wel"] = "cym", ["tib"] = "bod", ["scc"] = "srp",
        ["scr"] = "hrv",
    };

    private static readonly Lazy<Dictionary<string, CultureInfo>> ByThreeLetter = new(() =>
    {
        var map = new Dictionary<string, CultureInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (CultureInfo c in CultureInfo.GetCultures(CultureTypes.NeutralCultures))
            if (!string.IsNullOrEmpty(c.ThreeLetterISOLanguageName))
                map.TryAdd(c.ThreeLetterISOLanguageName, c);
        return map;
    });

    private static string Capitalize(string s) => s.Length == 0 ? s : char.ToUpper(s[0], Strings.Culture) + s[1..];

    /// <summary>Tracks that share a label get a " (1)", " (2)", … ordinal — tracks with a
    /// unique label stay untouched.</summary>
    public static IReadOnlyList<EngineTrack> NumberDuplicates(IReadOnlyList<EngineTrack> tracks)
    {
        var counts = tracks.GroupBy(t => t.Label).ToDictionary(g => g.Key, g => g.Count());
        var seen = new Dictionary<string, int>();
        return tracks.Select(t =>
        {
            if (counts[t.Label] < 2) return t;
            int number = seen.GetValueOrDefault(t.Label) + 1;
            seen[t.Label] = number;
            return t with { Label = $"{t.Label} ({number})" };
        }).ToList();
    }
}
