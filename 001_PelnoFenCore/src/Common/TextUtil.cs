/*
 * Provides string helpers for search normalisation, blank-to-null conversion, initials, episode
 * codes, truncation by text element and hex digests. NormalizeForSearch and InitialsOf use the
 * source-generated regexes declared at the end. InitialsOf cuts words with Take, so it never
 * splits a character made of several code units.
 */
using System.Text.RegularExpressions;

namespace PelnoFen.Core.Common
{
    /// Text helpers used across the app.
    public static partial class TextUtil
    {
        #region Public API

        /// Search based normalisation: lower case, diacritics stripped, whitespace collapsed.
        public static string NormalizeForSearch(string input)
        {
            // Null, empty and whitespace-only input all give the empty string.
            if (string.IsNullOrWhiteSpace(input)) return "";
            // đ and ß do not split into a base letter plus a mark under FormD, so they are spelled
            // out first. For example, "Straße" becomes "strasse".
            var prepared = input.ToLowerInvariant().Replace("đ", "dj").Replace("ß", "ss");
            // FormD splits "č" into "c" plus a combining caron, and the Mn regex then removes the
            // caron. For example, "čaša" becomes "casa".
            var noDiacritics = CombiningMarks().Replace(prepared.Normalize(System.Text.NormalizationForm.FormD), "");
            // Any run of whitespace becomes one space and the ends are trimmed. For example, "  a
            // \t b " becomes "a b".
            return Whitespace().Replace(noDiacritics, " ").Trim();
        }

        /// Null out the whitespace
        public static string? NullIfBlank(this string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        /// Up to two initial letters from the first two words
        public static string InitialsOf(string name)
        {
            // Punctuation becomes spaces, so "AC/DC" splits into "AC" and "DC" and gives "AD". A
            // single word gives its first two elements, so "Madonna" gives "MA". A null or
            // symbol-only name gives "?".
            var parts = NonWordChars().Replace(name ?? "", " ")
                .Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return parts switch
            {
                { Length: 0 } => "?",
                { Length: 1 } => Take(parts[0], 2).ToUpper(System.Globalization.CultureInfo.InvariantCulture),
                _ => (Take(parts[0], 1) + Take(parts[1], 1)).ToUpper(System.Globalization.CultureInfo.InvariantCulture),
            };
        }

        /// S01E03-like code from season/episode (no lead zero on 100+ episodes).
        public static string EpisodeCode(int season, int episode)
            => $"S{season.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(2, '0')}" +
               $"E{episode.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(2, '0')}";

        /// Up to `count` text elements (emoji/combined characters intact).
        public static string Take(string value, int count)
        {
            // Counts text elements, not chars, so a letter followed by a combining accent counts
            // as one. Input that is already short enough is returned unchanged.
            var info = new System.Globalization.StringInfo(value);
            return info.LengthInTextElements > count ? info.SubstringByTextElements(0, count) : value;
        }

        /// SHA-1, 40 characters
        public static string Sha1Hex(string value)
            => Convert.ToHexStringLower(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(value)));

        /// SHA-256, 64 characters
        public static string Sha256Hex(string value)
            => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));

        #endregion
        #region Private Helpers

        /// Combining marks removed after decomposition (Mn category).
        [GeneratedRegex(@"\p{Mn}+")]
        private static partial Regex CombiningMarks();

        /// <summary>
        /// Matches tabs and newlines as well as spaces.
        /// </summary>
        [GeneratedRegex(@"\s+")]
        private static partial Regex Whitespace();

        /// <summary>
        /// Keeps letters, digits and the plain space. Every other character, tabs included, is
        /// replaced with a space in InitialsOf.
        /// </summary>
        [GeneratedRegex(@"[^\p{L}\p{N} ]")]
        private static partial Regex NonWordChars();

        #endregion
    }
}
