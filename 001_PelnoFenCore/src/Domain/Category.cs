namespace PelnoFen.Core.Domain;

/// <summary>Категория контента (Live/VOD/Series).</summary>
public sealed record Category(
    string Id,
    string Name,
    ContentType Type,
    int ItemCount = 0,
    bool Locked = false);
