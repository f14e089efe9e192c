using PelnoFen.Core.Domain;
using PelnoFen.Core.Xtream;

namespace PelnoFen.Core.Playback;

public sealed record StreamSource(string Url, string? MimeType, bool IsLive)
{
    public bool IsHls => MimeType == StreamResolver.Hls;

    public override string ToString() => $"StreamSource(mime={MimeType}, live={IsLive})";
}

/// <summary>
/// Od stavke za reprodukciju do uređenog niza kandidata izvora.
/// Live nudi dve varijante (.ts i HLS) redom po podešenom formatu, jer su IPTV izvori
/// često objavljeni samo u jednom obliku.
/// </summary>
public static class StreamResolver
{
    public const string Hls = "application/x-mpegURL";
    public const string Ts = "video/mp2t";

    public static IReadOnlyList<StreamSource> Sources(
        PlaybackItem item,
        XtreamAccount account,
        string liveFormat,
        string serverTimeZone) => item switch
    {
        // M3U kanal dolazi sa gotovim stream URL-om — ne gradimo ga iz Xtream URL šablona.
        PlaybackItem.Live { Channel.Url: { } url } => [new StreamSource(url, MimeFor(url), true)],
        PlaybackItem.Live l => LiveSources(account, l.Channel.StreamId, liveFormat),
        PlaybackItem.Vod v => [Single(v.Movie.Url ?? XtreamUrls.Movie(account, v.Movie.StreamId, v.Movie.ContainerExt))],
        PlaybackItem.SeriesEpisode e => [Single(XtreamUrls.Episode(account, e.Episode.Id, e.Episode.ContainerExt))],
        PlaybackItem.Catchup c =>
        [
            new StreamSource(XtreamUrls.Timeshift(account, c.Channel.StreamId, c.Program.Start, c.Program.DurationMinutes, serverTimeZone), Ts, false),
            new StreamSource(XtreamUrls.TimeshiftPhp(account, c.Channel.StreamId, c.Program.Start, c.Program.DurationMinutes, serverTimeZone), Ts, false),
        ],
        _ => [],
    };

    private static IReadOnlyList<StreamSource> LiveSources(XtreamAccount account, long streamId, string liveFormat)
    {
        var first = liveFormat == "m3u8" ? "m3u8" : "ts";
        var alternate = first == "ts" ? "m3u8" : "ts";
        return new[] { first, alternate }
            .Select(ext => XtreamUrls.Live(account, streamId, ext))
            .Select(url => new StreamSource(url, MimeFor(url), true))
            .ToList();
    }

    private static StreamSource Single(string url) => new(url, MimeFor(url), false);

    /// <summary>MIME po ekstenziji, ignorišući query.</summary>
    public static string? MimeFor(string url)
    {
        var cut = url.IndexOf('?');
        var path = (cut >= 0 ? url[..cut] : url).ToLowerInvariant();
        return path switch
        {
            _ when path.EndsWith(".m3u8") || path.EndsWith(".m3u") => Hls,
            _ when path.EndsWith(".mpd") => "application/dash+xml",
            _ when path.EndsWith(".ts") => Ts,
            _ when path.EndsWith(".mp4") || path.EndsWith(".m4v") => "video/mp4",
            _ when path.EndsWith(".mkv") => "video/x-matroska",
            _ when path.EndsWith(".webm") => "video/webm",
            _ when path.EndsWith(".avi") => "video/x-msvideo",
            _ when path.EndsWith(".mp3") => "audio/mpeg",
            _ when path.EndsWith(".aac") => "audio/aac",
            _ => null,
        };
    }
}
