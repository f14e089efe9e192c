namespace PelnoFen.Core.Domain;

/// <summary>
/// Continue-watching entry for a movie / episode with its saved position.
/// </summary>
public sealed record WatchEntry(
    ContentType Type,
    long ItemId,
    string Name,
    string? Image,
    long PositionMs,
    long DurationMs,
    long UpdatedAt,
    long? SeriesId = null,
    int? Season = null,
    int? EpisodeNum = null,
    string? ContainerExt = null,
    string? CategoryId = null)
{
    /// <summary>0‥1 fraction of the runtime already watched.</summary>
    public float Progress => DurationMs > 0
        ? Math.Clamp((float)PositionMs / DurationMs, 0f, 1f)
        : 0f;
}
