namespace PelnoFen.Core.Domain;

/// <summary>Канал прямого эфира (Live Stream).</summary>
public sealed record Channel(
    long StreamId,
    int Num,
    string Name,
    string? Logo,
    string? EpgChannelId,
    string? CategoryId,
    bool IsRadio,
    bool HasArchive,
    int ArchiveDays,
    string? Url = null)
{
    /// <summary>EPG-ключ канала: EpgChannelId в нижнем регистре или <c>sid:{StreamId}</c>.</summary>
    public string EpgKey =>
        !string.IsNullOrWhiteSpace(EpgChannelId) ? EpgChannelId.ToLowerInvariant() : $"sid:{StreamId}";
}
