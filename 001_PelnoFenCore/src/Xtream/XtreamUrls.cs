/*
 * Builds the HTTP addresses of one Xtream account: the player_api and XMLTV endpoints, direct
 * live, movie and episode streams, and two catch-up forms. Username and password are escaped by E
 * wherever they appear. ServerUrl is prefixed as given, with no slash added or removed, so it is
 * expected in the form NormalizeServer returns.
 */
using PelnoFen.Core.Domain;
using System.Globalization;

namespace PelnoFen.Core.Xtream;

/// <summary>Adrese Xtream Codes API-ja i streamova jednog računa.</summary>
public static class XtreamUrls
{
    /// <summary>Bez sheme dodaje http://, bez kose crte na kraju.</summary>
    public static string NormalizeServer(string url)
    {
        // Trimming comes first so leading spaces cannot hide an existing scheme; every trailing
        // slash is then removed, because the builders below add their own.
        var s = url.Trim();
        if (!s.Contains("://", StringComparison.Ordinal)) s = "http://" + s;
        return s.TrimEnd('/');
    }

    /// <summary>
    /// action is not escaped and extra is appended raw, so extra must bring its own leading
    /// ampersand, as in "&amp;vod_id=12".
    /// </summary>
    public static string Api(XtreamAccount a, string? action = null, string? extra = null)
        => $"{a.ServerUrl}/player_api.php?username={E(a.Username)}&password={E(a.Password)}"
           + (action is null ? "" : "&action=" + action) + (extra ?? "");

    /// <summary>The provider's full programme guide (XMLTV).</summary>
    public static string Xmltv(XtreamAccount a) => $"{a.ServerUrl}/xmltv.php?username={E(a.Username)}&password={E(a.Password)}";

    /// <summary>
    /// Live streams take the caller's extension, while Movie and Episode fall back to mp4 when the
    /// extension is null.
    /// </summary>
    public static string Live(XtreamAccount a, long streamId, string ext)
        => $"{a.ServerUrl}/live/{E(a.Username)}/{E(a.Password)}/{streamId}.{ext}";

    public static string Movie(XtreamAccount a, long streamId, string? ext)
        => $"{a.ServerUrl}/movie/{E(a.Username)}/{E(a.Password)}/{streamId}.{ext ?? "mp4"}";

    public static string Episode(XtreamAccount a, long episodeId, string? ext)
        => $"{a.ServerUrl}/series/{E(a.Username)}/{E(a.Password)}/{episodeId}.{ext ?? "mp4"}";

    /// <param name="startMs">početak emisije (Unix ms), piše se u vremenskoj zoni servera</param>
    public static string Timeshift(XtreamAccount a, long streamId, long startMs, int durationMinutes, string serverTimeZone)
        => $"{a.ServerUrl}/timeshift/{E(a.Username)}/{E(a.Password)}/{durationMinutes}/{ServerTime(startMs, serverTimeZone)}/{streamId}.ts";

    /// <summary>
    /// Query-string form of the same catch-up request, with the same start format and the duration
    /// in minutes.
    /// </summary>
    public static string TimeshiftPhp(XtreamAccount a, long streamId, long startMs, int durationMinutes, string serverTimeZone)
        => $"{a.ServerUrl}/streaming/timeshift.php?username={E(a.Username)}&password={E(a.Password)}"
           + $"&stream={streamId}&start={ServerTime(startMs, serverTimeZone)}&duration={durationMinutes}";

    /// <summary>yyyy-MM-dd:HH-mm u zoni servera; nepoznata zona znači UTC.</summary>
    private static string ServerTime(long ms, string zone)
    {
        // UTC is kept unless the given zone is found.
        var tz = TimeZoneInfo.Utc;
        if (!string.IsNullOrWhiteSpace(zone))
        {
            // An unknown or invalid zone id leaves UTC in place rather than failing the URL.
            try { tz = TimeZoneInfo.FindSystemTimeZoneById(zone); }
            catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) { }
        }
        // The instant is converted to the server's clock, so the start is written as the
        // provider's local time.
        var local = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), tz);
        // A colon separates date and time and a hyphen separates hour and minute; the invariant
        // culture keeps the digits fixed.
        return local.ToString("yyyy-MM-dd:HH-mm", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reserved characters such as slash, ampersand and at sign are percent-encoded, so credentials
    /// cannot split the path or query.
    /// </summary>
    private static string E(string s) => Uri.EscapeDataString(s);
}
