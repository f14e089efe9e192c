/*
 * Parses M3U playlists one line at a time. ParseAsync cleans each line and holds the latest
 * #EXTINF line and #EXTGRP group as pending state until a non-comment line, taken as the stream
 * URL, arrives. It then builds an Entry from them, passes it to the caller and clears that state.
 * The header callback fires once: with the EPG URL when #EXTM3U precedes any #EXTINF or URL line,
 * otherwise without one. ReadHeader runs a bounded synchronous peek with the same cleaning and
 * prefix checks.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace PelnoFen.Core.M3u;

/// <summary>
/// Streaming M3U parser. Reads `#EXTINF` attributes (tvg-id, tvg-logo,
/// group-title, tvg-chno, radio), derives a stable 63-bit channel id from
/// the URL so the same channel keeps the same id between refreshes,
/// and sniffs the playlist URL kind from the URL path.
/// </summary>
public static partial class M3uParser
{
    public sealed record Header(string? EpgUrl);

    /// <summary>
    /// When ParseAsync builds an entry, attribute keys are already lowercased and values trimmed,
    /// so the properties below look up lowercase keys.
    /// </summary>
    public sealed record Entry(
        string Name,
        string Url,
        string? Group,
        IReadOnlyDictionary<string, string> Attributes)
    {
        public string? Logo =>
            Attributes.TryGetValue("tvg-logo", out var v) && !string.IsNullOrWhiteSpace(v) ? v : null;
        public string? EpgId =>
            Attributes.TryGetValue("tvg-id", out var v) && !string.IsNullOrWhiteSpace(v) ? v : null;
        /// <summary>
        /// Zero, negative or non-numeric values give null, so "0" means no channel number.
        /// </summary>
        public int? Number =>
            Attributes.TryGetValue("tvg-chno", out var v) && int.TryParse(v.Trim(), out var n) && n > 0
                ? n
                : null;
        /// <summary>
        /// Only "true" in any letter case counts; "1" or "yes" give false.
        /// </summary>
        public bool IsRadio =>
            Attributes.TryGetValue("radio", out var v) && v.Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    private const string Bom = "\uFEFF";
    private const string ExtM3u = "#EXTM3U";
    /// <summary>
    /// Checked in this order; the first key present decides, even when its value yields no URL.
    /// </summary>
    private static readonly string[] EpgAttributes = { "url-tvg", "x-tvg-url", "tvg-url" };

    /// <summary>
    /// Keys are letters, digits, underscore or hyphen; a value is either double-quoted, allowing
    /// spaces and commas, or an unquoted run up to whitespace or a quote. A bare token like "-1"
    /// has no '=' and is skipped.
    /// </summary>
    [GeneratedRegex(@"([A-Za-z0-9_-]+)=(?:""([^""]*)""|([^\s""]+))")]
    private static partial Regex Attribute();

    private static string? EpgFrom(string attributesText)
    {
        var a = Attributes(attributesText);
        foreach (var key in EpgAttributes)
        {
            if (a.TryGetValue(key, out var v))
            {
                // A value may list several guide URLs; url-tvg="a.xml, b.xml" gives "a.xml", and
                // an all-empty list gives null without trying later keys.
                return v.Split(',').Select(s => s.Trim()).FirstOrDefault(s => s.Length > 0);
            }
        }
        return null;
    }

    /// <summary>
    /// Classifies a playlist entry from its URL shape: VOD segments
    /// (`/movie/`, `/series/`) or a video-file extension mean <see cref="Kind.Movie"/>;
    /// everything else is <see cref="Kind.Live"/>.
    /// </summary>
    public static Kind KindOf(Entry entry)
    {
        var path = entry.Url;
        var query = path.IndexOf('?');
        if (query >= 0) path = path[..query];
        var fragment = path.IndexOf('#');
        if (fragment >= 0) path = path[..fragment];
        path = path.ToLowerInvariant();
        if (path.Contains("/movie/", StringComparison.Ordinal)
            || path.Contains("/series/", StringComparison.Ordinal))
        {
            return Kind.Movie;
        }
        return VideoExtensions.Any(e => path.EndsWith(e, StringComparison.Ordinal))
            ? Kind.Movie
            : Kind.Live;
    }

    private static readonly string[] VideoExtensions =
        { ".mp4", ".mkv", ".avi", ".mov", ".m4v", ".webm", ".wmv", ".flv", ".mpg", ".mpeg", ".3gp" };

    public enum Kind { Live, Movie }

    /// <summary>
    /// Parses the playlist line by line, reporting the header and every entry.
    /// </summary>
    /// <param name="onHeader">Invoked exactly once: with the `#EXTM3U` EPG URL when that
    /// header comes first, otherwise without one, always before the first entry
    /// (or at the end of input when there are no entries).</param>
    /// <returns>Number of entries parsed.</returns>
    public static async Task<int> ParseAsync(
        TextReader reader,
        Func<Header, Task> onHeader,
        Func<Entry, Task> onEntry,
        CancellationToken ct = default)
    {
        // Shared by every call site below through the local function, so onHeader runs at most
        // once.
        var headerSent = false;
        async Task SendHeaderOnce(string? epgUrl)
        {
            if (headerSent) return;
            headerSent = true;
            await onHeader(new Header(epgUrl));
        }

        // A second #EXTINF before any URL replaces the first.
        string? pendingInfo = null;
        string? pendingGroup = null; // `#EXTGRP:` preamble for the next URL
        var count = 0;

        while (await reader.ReadLineAsync(ct) is { } raw)
        {
            var line = Clean(raw);
            // Blank lines and unknown directives leave pending state intact, so they may sit
            // between #EXTINF and its URL.
            if (line.Length == 0) continue;

            // A later #EXTM3U, after the header was already sent, is dropped.
            if (line.StartsWith(ExtM3u, StringComparison.OrdinalIgnoreCase))
            {
                await SendHeaderOnce(EpgFrom(line[ExtM3u.Length..]));
                continue;
            }
            if (line.StartsWith("#EXTINF", StringComparison.OrdinalIgnoreCase))
            {
                await SendHeaderOnce(null);
                pendingInfo = line;
                continue;
            }
            if (line.StartsWith("#EXTGRP:", StringComparison.OrdinalIgnoreCase))
            {
                // Takes the text after the first colon, so "#EXTGRP: News " gives "News"; an empty
                // group becomes null.
                var grp = line[(line.IndexOf(':') + 1)..].Trim();
                pendingGroup = grp.Length == 0 ? null : grp;
                continue;
            }
            if (line.StartsWith('#')) continue;

            // Any other line is the stream URL; without a preceding #EXTINF it gets no attributes
            // and an empty title.
            await SendHeaderOnce(null);
            var (attrs, title) = pendingInfo is not null
                ? SplitInfo(pendingInfo)
                : (new Dictionary<string, string>(), "");
            // Name falls back from the title to tvg-name to the file name in the URL.
            var name = !string.IsNullOrWhiteSpace(title)
                ? title
                : attrs.TryGetValue("tvg-name", out var n) && !string.IsNullOrWhiteSpace(n)
                    ? n
                    : NameFromUrl(line);
            // group-title wins over a pending #EXTGRP value.
            var group = attrs.TryGetValue("group-title", out var g) && g.Trim().Length > 0
                ? g.Trim()
                : pendingGroup;
            await onEntry(new Entry(name.Trim(), line, group, attrs));
            count++;
            // Reset so this info and group cannot attach to the next URL.
            pendingInfo = null;
            pendingGroup = null;
        }

        await SendHeaderOnce(null); // playlists with no #EXTM3U header still get a header
        return count;
    }

    // -- file-type sniffing ------------------------------------------------

    /// <summary>
    /// Peeks at the start of a playlist: skips blank lines and `#` comments
    /// (so a leading comment can't fool the sniffer), then returns the `#EXTM3U`
    /// header if found, a header without EPG URL when an `#EXTINF` line comes
    /// first, or null for anything else (Xtream JSON, random HTML) —
    /// within the look-ahead budget.
    /// </summary>
    public static Header? ReadHeader(TextReader reader, int maxLines = 50)
    {
        // Blank and comment lines count against maxLines; running past the budget or the input
        // gives null.
        for (var i = 0; i < maxLines; i++)
        {
            var raw = reader.ReadLine();
            if (raw is null) return null;
            var line = Clean(raw);
            if (line.Length == 0) continue;
            if (line.StartsWith(ExtM3u, StringComparison.OrdinalIgnoreCase))
                return new Header(EpgFrom(line[ExtM3u.Length..]));
            if (line.StartsWith("#EXTINF", StringComparison.OrdinalIgnoreCase))
                return new Header(null);
            if (line.StartsWith('#')) continue; // tolerate comments before the real content
            return null;
        }
        return null;
    }

    // -- helpers -----------------------------------------------------------

    private static string Clean(string raw)
    {
        var line = raw.Trim();
        // The second trim removes whitespace that followed a leading BOM.
        if (line.StartsWith(Bom, StringComparison.Ordinal)) line = line[Bom.Length..];
        return line.Trim();
    }

    /// <summary>63-bit id so it stays a positive SQLite INTEGER; stable across refreshes per URL.</summary>
    public static long IdOf(string url)
    {
        // Hashes the trimmed URL, so surrounding whitespace keeps the same id; the first eight
        // digest bytes are read big-endian and the mask clears the sign bit, giving 0 to 2^63-1.
        var digest = SHA1.HashData(Encoding.UTF8.GetBytes(url.Trim()));
        return (long)System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(digest)
            & 0x7FFFFFFFFFFFFFFF;
    }

    /// <summary>Splits `#EXTINF:-1 a="1",Title` into attributes and display title; quotes protect commas.</summary>
    internal static (Dictionary<string, string> Attrs, string Title) SplitInfo(string line)
    {
        // "#EXTINF:-1 tvg-id="a",News" yields body "-1 tvg-id="a",News", attributes from the part
        // before the first unquoted comma and title "News". With no colon, the body is empty.
        var colon = line.IndexOf(':');
        var body = colon >= 0 ? line[(colon + 1)..] : "";
        var inQuotes = false;
        for (var i = 0; i < body.Length; i++)
        {
            var c = body[i];
            // An unbalanced quote hides every later comma, so the whole body becomes attributes
            // and the title is empty.
            if (c == '"') inQuotes = !inQuotes;
            else if (c == ',' && !inQuotes)
                return (Attributes(body[..i]), body[(i + 1)..].Trim());
        }
        return (Attributes(body), "");
    }

    internal static Dictionary<string, string> Attributes(string text)
    {
        var dict = new Dictionary<string, string>();
        foreach (Match m in Attribute().Matches(text))
        {
            var key = m.Groups[1].Value.ToLowerInvariant();
            var value = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
            // TryAdd keeps the first occurrence when a key repeats, matched after lowercasing.
            dict.TryAdd(key, value.Trim());
        }
        return dict;
    }

    private static string NameFromUrl(string url)
    {
        var original = url;
        var q = url.IndexOf('?');
        if (q >= 0) url = url[..q];
        url = url.TrimEnd('/');
        var slash = url.LastIndexOf('/');
        if (slash >= 0) url = url[(slash + 1)..];
        var dot = url.LastIndexOf('.');
        if (dot >= 0) url = url[..dot];
        return string.IsNullOrWhiteSpace(url) ? original : url;
    }
}
