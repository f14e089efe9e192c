using System.Text.RegularExpressions;
using PelnoFen.Core.Common;

namespace PelnoFen.Core.Playback;

/// <summary>
/// Odluka šta da se radi posle reprodukcione greške — čista logika, odvojena od playera da bi bila testabilna.
/// </summary>
public static class PlaybackErrorPolicy
{
    /// <summary>Posle ovoliko pokušaja kažemo korisniku šta je puklo umesto da ponavljamo bez smisla.</summary>
    public const int MaxLiveAttempts = 7;
    public const int MaxVodAttempts = 4;

    /// <summary>Posle ovoliko ispravne reprodukcije brojač pokušaja kreće iz početka.</summary>
    public const long StablePlaybackMs = 20_000;

    /// <summary>Koliko dugo zastoj sme da traje za live i VOD.</summary>
    public const long LiveStallMs = 25_000;
    public const long VodStallMs = 45_000;

    /// <summary>Prekid posle dovoljno duge ispravne reprodukcije ne broji se kao nastavak prethodnih neuspeha.</summary>
    public static int AttemptsAfterPlayback(int attempt, long? playingForMs)
        => playingForMs is { } ms && ms >= StablePlaybackMs ? 0 : attempt;

    /// <summary>
    /// Kategorija greške po HTTP statusu, a kad njega nema, po porukama playera.
    /// </summary>
    public static PlaybackErrorKind Classify(int? httpStatus, IReadOnlyCollection<string> messages)
    {
        bool Has(string text) => messages.Any(m => m.Contains(text, StringComparison.OrdinalIgnoreCase));

        if (httpStatus is { } status)
        {
            return status switch
            {
                >= 500 => PlaybackErrorKind.HttpServer,
                400 or 402 => PlaybackErrorKind.HttpNotFound,
                401 or 403 => PlaybackErrorKind.HttpAuth,
                404 or 410 => PlaybackErrorKind.HttpNotFound,
                >= 400 => PlaybackErrorKind.HttpNotFound,
                _ => PlaybackErrorKind.Network,
            };
        }
        if (Has("codec not supported") || Has("could not find decoder") || Has("no suitable decoder") || Has("decoder error"))
            return PlaybackErrorKind.Decoder;
        if (Has("cannot parse") || Has("unsupported") || Has("invalid playlist") || Has("no data in")
            || (Has("demux") && Has("error")))
            return PlaybackErrorKind.SourceFormat;
        if (Has("timed out") || Has("timeout") || Has("connection") || Has("cannot resolve")
            || Has("network") || Has("read error") || Has("socket"))
            return PlaybackErrorKind.Network;
        return PlaybackErrorKind.Network; // sve ostalo se tretira kao mrežni problem.
    }

    /// <summary>Izvlači HTTP status (400 i više) iz poruke greške player-a, npr. "HTTP/1.1 404 Not Found".</summary>
    public static int? HttpStatusOf(string message)
    {
        var match = Regex.Match(message, @"(?i)(?:http(?:/\d(?:\.\d)?)?[ :]+|status[ :]+|error[ :]+)([1-5]\d\d)\b");
        return match.Success && int.TryParse(match.Groups[1].Value, out var status) && status >= 400 ? status : null;
    }

    public static RetryDecision Decide(PlaybackErrorKind kind, int attempt, bool isLive, bool hasAlternative)
    {
        int maxAttempts = isLive ? MaxLiveAttempts : MaxVodAttempts;
        long delay = BackoffMs[Math.Clamp(attempt, 0, BackoffMs.Length - 1)];

        switch (kind)
        {
            case PlaybackErrorKind.BehindLiveWindow:
                return attempt < maxAttempts ? new RetryDecision(true) : Fail(AppError.StreamUnavailableError);
            case PlaybackErrorKind.Network or PlaybackErrorKind.HttpServer:
                return attempt >= maxAttempts ? Fail(AppError.ServerUnavailableError)
                    : isLive && hasAlternative && attempt == 2 ? new RetryDecision(true, delay, SwitchSource: true)
                    : new RetryDecision(true, delay);
            case PlaybackErrorKind.HttpAuth:
                // Jedan kratak ponovni pokušaj, pa greška pristupa.
                return attempt == 0 ? new RetryDecision(true, 1500) : Fail(AppError.StreamForbiddenError);
            case PlaybackErrorKind.HttpNotFound or PlaybackErrorKind.SourceFormat:
                return hasAlternative && attempt < 2 ? new RetryDecision(true, 300, SwitchSource: true) : Fail(AppError.StreamUnavailableError);
            case PlaybackErrorKind.Decoder:
                return Fail(AppError.DecoderUnsupportedError);
            default:
                return attempt < 1 ? new RetryDecision(true, delay) : Fail(AppError.StreamUnavailableError);
        }
    }

    private static RetryDecision Fail(AppError error) => new(false, Error: error);

    private static readonly long[] BackoffMs = [1_000, 2_000, 4_000, 6_000, 10_000, 10_000, 15_000];
}
