namespace PelnoFen.Core.Domain;

/// <summary>Serija iz kataloga (get_series).</summary>
public sealed record Series(
    long SeriesId,
    string Name,
    string? Cover,
    string? Plot,
    string? CategoryId,
    long LastModified = 0);
