namespace PelnoFen.Core.Domain;

/// <summary>Serija iz kataloga (get_series).</summary>
public sealed record Series(
    long SeriesId,
    string Name,
    string? Cover,
    string? Plot,
    string? CategoryId,
    long LastModified = 0,
    string? Backdrop = null,
    string? Cast = null,
    string? Director = null,
    string? Genre = null,
    string? ReleaseDate = null,
    double? Rating = null,
    string? Trailer = null);
