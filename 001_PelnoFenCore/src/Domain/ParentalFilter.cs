/*
 * Decides whether a catalog category is locked by parental control, by testing its normalized name
 * against keywords that are normalized once in the constructor. Disabled is a shared instance that
 * locks nothing, and AdultKeywords is a ready-made list a caller can pass in.
 */
using System.Text.RegularExpressions;
using PelnoFen.Core.Common;

namespace PelnoFen.Core.Domain;

/// <summary>
/// Parental-control filter over catalog category names. Lock matching normalizes
/// the name and splits it on non-alphanumeric chars. Short keywords then match
/// whole words only. Long keywords, and keywords that contain non-alphanumeric
/// chars, match as substrings.
/// </summary>
public sealed partial class ParentalFilter
{
    /// <summary>A filter that never locks anything (nothing configured).</summary>
    public static readonly ParentalFilter Disabled = new(Array.Empty<string>(), false);

    /// <summary>The default lock-word list.</summary>
    public static readonly IReadOnlyList<string> AdultKeywords = ["xxx", "adult", "18+", "+18", "porn", "erot"];

    private readonly List<string> _normalized;

    public ParentalFilter(IEnumerable<string> keywords, bool enabled)
    {
        Keywords = keywords.ToList();
        Enabled = enabled;
        // Blank keywords are dropped here so none reaches IsLocked, where a keyword without
        // alphanumeric chars is tested as a substring.
        _normalized = Keywords.Select(TextUtil.NormalizeForSearch).Where(k => !string.IsNullOrWhiteSpace(k)).ToList();
    }

    [GeneratedRegex(@"[^\p{L}\p{N}+]+")]
    private static partial Regex WordSeparators();

    public IReadOnlyList<string> Keywords { get; }

    public bool Enabled { get; }

    /// <summary>True when the category is locked; always false while disabled.</summary>
    public bool IsLocked(string? categoryName)
    {
        if (!Enabled || string.IsNullOrWhiteSpace(categoryName))
        {
            return false;
        }

        var name = TextUtil.NormalizeForSearch(categoryName);
        // '+' stays inside words, so for the normalized name "xxxl movies" the set is {xxxl,
        // movies}, and the short keyword "xxx" does not match it.
        var words = WordSeparators().Split(name).Where(w => w.Length > 0).ToHashSet();
        return _normalized.Any(kw =>
            kw.Any(c => !char.IsLetterOrDigit(c))
                ? name.Contains(kw, StringComparison.Ordinal)
                : kw.Length > 3 ? name.Contains(kw, StringComparison.Ordinal) : words.Contains(kw));
    }
}
