/*
 * Holds the resume and watched rules as pure functions over millisecond positions and durations.
 * ResumePosition and IsInProgress both build on IsWatched, and ShouldPersist saves only from the
 * same 30 s threshold that ResumePosition uses.
 */
namespace PelnoFen.Core.Domain;

/// <summary>
/// Pure resume / watched-mark policy shared by the player (skip blank credits, mark
/// finished titles) and the catalog UI (position bars, "watched" badges). Kept free
/// of platform and storage concerns so it is unit-testable.
/// </summary>
public static class PlaybackProgress
{
    /// <summary>Below this we never bother saving — the user barely started.</summary>
    public const long MinResumeMs = 30_000;

    /// <summary>On resume, step back this far so context is not lost.</summary>
    public const long RewindOnResumeMs = 5_000;

    // Near the end when the remainder is small, in either relative (92%) or absolute
    // (last 3 min of a 20+ min title) terms — main recap/credits window.
    private const float WatchedFraction = 0.92f;
    private const long WatchedTailMs = 3L * 60 * 1000;

    public static bool IsWatched(long positionMs, long durationMs)
    {
        // No title with a zero or negative duration counts as watched, however large the position.
        if (durationMs <= 0)
        {
            return false;
        }

        if (positionMs >= durationMs)
        {
            return true;
        }

        var fraction = (float)positionMs / durationMs;
        // The tail rule applies only past 20 min: a 25 min title at 22 min has 3 min left, so it
        // counts as watched though its fraction is 0.88.
        var inTail = durationMs > 20L * 60 * 1000 && durationMs - positionMs <= WatchedTailMs;
        return fraction >= WatchedFraction || inTail;
    }

    /// <summary>Actual playback position to resume from given the saved one; 0 to start fresh.</summary>
    public static long ResumePosition(long savedPositionMs, long durationMs)
    {
        if (savedPositionMs < MinResumeMs)
        {
            return 0;
        }

        // An unknown duration skips the watched check, so a saved 40 s still resumes at 35 s.
        if (durationMs > 0 && IsWatched(savedPositionMs, durationMs))
        {
            return 0;
        }

        return Math.Max(0, savedPositionMs - RewindOnResumeMs);
    }

    /// <summary>Whether a position is worth persisting at all.</summary>
    public static bool ShouldPersist(long positionMs, long durationMs) =>
        durationMs > 0 && positionMs >= MinResumeMs;

    /// <summary>Partially watched — something to show as in-progress, not done.</summary>
    public static bool IsInProgress(long positionMs, long durationMs) =>
        ShouldPersist(positionMs, durationMs) && !IsWatched(positionMs, durationMs);
}
