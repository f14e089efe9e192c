namespace PelnoFen.Core.Playback;

/// <summary>
/// Politika nastavka posle pauze — čist izvor odluke (testabilan bez playera).
/// </summary>
public static class PauseResume
{
    /// <summary>Pauza od bar ovoliko na VOD-u -> na play se stream otvara iznova.</summary>
    public const long ReopenAfterMs = 45_000;

    public const long QuietReconnectAfterMs = 10_000;
    public const long QuietReconnectWindowMs = 600_000;

    public static bool ReopenOnResume(bool isLive, bool seekable, long? pausedForMs)
        => !isLive && seekable && pausedForMs is { } ms && ms >= ReopenAfterMs;

    public static bool QuietReconnectAfter(long? pausedForMs)
        => pausedForMs is { } ms && ms >= QuietReconnectAfterMs;
}
