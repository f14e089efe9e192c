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
}
