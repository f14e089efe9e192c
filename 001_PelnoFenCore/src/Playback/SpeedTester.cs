using System.Diagnostics;
using PelnoFen.Core.Catalog;
using PelnoFen.Core.Common;
using PelnoFen.Core.Xtream;

namespace PelnoFen.Core.Playback;

/// <summary>How well a measured download rate carries video.</summary>
public enum SpeedRating { Sd, Hd, FullHd, Uhd }

/// <param name="Paced">The source was a live stream, which the server sends at its own bitrate: the line may be faster.</param>
public sealed record SpeedResult(double Mbps, long ResponseMs, bool Paced)
{
    public static SpeedRating RatingOf(double mbps) => mbps switch
    {
        >= 25 => SpeedRating.Uhd,
        >= 10 => SpeedRating.FullHd,
        >= 5 => SpeedRating.Hd,
        _ => SpeedRating.Sd,
    };
}

/// <summary>Measures the download rate from the provider by reading one of its streams for a few seconds.</summary>
public sealed class SpeedTester(CurrentAccount current, CatalogDao catalog, HttpClient http)
{
    public const long DurationMs = 8_000;

    public abstract record Outcome
    {
        private Outcome() { }

        public sealed record Done(SpeedResult Result) : Outcome;
        public sealed record NoContent : Outcome;
        public sealed record Failed : Outcome;
    }

    /// <summary>A movie is read when the catalog has one, else a live channel.</summary>
    /// <param name="progress">Elapsed milliseconds and the rate so far, in Mbit/s.</param>
    public async Task<Outcome> Run(Action<long, double> progress, CancellationToken ct)
    {
        if (current.Value is not { } account) return new Outcome.NoContent();
        var movie = (await catalog.Movies().ConfigureAwait(false)).FirstOrDefault();
        var channel = movie is null ? (await catalog.Channels().ConfigureAwait(false)).FirstOrDefault() : null;
        var url = movie is not null ? movie.Url ?? XtreamUrls.Movie(account, movie.StreamId, movie.ContainerExt)
            : channel is not null ? channel.Url ?? XtreamUrls.Live(account, channel.StreamId, "ts")
            : null;
        if (url is null) return new Outcome.NoContent();

        var clock = Stopwatch.StartNew();
        try
        {
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return new Outcome.Failed();
            var responseMs = clock.ElapsedMilliseconds;
            await using var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var window = CancellationTokenSource.CreateLinkedTokenSource(ct);
            window.CancelAfter(TimeSpan.FromMilliseconds(DurationMs));
            var buffer = new byte[64 * 1024];
            long bytes = 0;
            var reading = Stopwatch.StartNew();
            try
            {
                int read;
                while ((read = await body.ReadAsync(buffer, window.Token).ConfigureAwait(false)) > 0)
                {
                    bytes += read;
                    progress(reading.ElapsedMilliseconds, Mbps(bytes, reading.ElapsedMilliseconds));
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // The measuring window ended.
            }
            return bytes == 0 ? new Outcome.Failed()
                : new Outcome.Done(new SpeedResult(Mbps(bytes, reading.ElapsedMilliseconds), responseMs, movie is null));
        }
        catch (HttpRequestException e)
        {
            AppLog.W("SpeedTest", e.Message, e);
            return new Outcome.Failed();
        }
    }

    static double Mbps(long bytes, long ms) => ms <= 0 ? 0 : bytes * 8d / (ms / 1000d) / 1_000_000d;
}
