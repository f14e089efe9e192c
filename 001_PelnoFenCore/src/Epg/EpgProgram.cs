namespace PelnoFen.Core.Epg;

/// <summary>
/// Jedna emisija u programu kanala. <see cref="Start"/> i <see cref="End"/> su Unix ms;
/// <see cref="ChannelKey"/> je <c>Channel.EpgKey</c>.
/// </summary>
public sealed record EpgProgram(
    string ChannelKey,
    long Start,
    long End,
    string Title,
    string? Description,
    bool HasArchive)
{
    public int DurationMinutes => (int)((End - Start) / 60_000);

    public bool IsLive(long now) => Start <= now && now < End;

    public bool IsPast(long now) => End <= now;

    /// <summary>The share already aired at <paramref name="now"/>, 0‥1.</summary>
    public float Progress(long now) => End > Start ? Math.Clamp((float)(now - Start) / (End - Start), 0f, 1f) : 0f;
}
