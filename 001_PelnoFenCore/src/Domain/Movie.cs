namespace PelnoFen.Core.Domain;

/// <summary>VOD film. <see cref="Url"/> je gotova adresa iz M3U liste; za Xtream se gradi iz računa.</summary>
public sealed record Movie(
    long StreamId,
    string Name,
    string? Poster,
    string? CategoryId,
    string? ContainerExt,
    string? Url = null,
    long Added = 0,
    double? Rating = null,
    string? Year = null);
