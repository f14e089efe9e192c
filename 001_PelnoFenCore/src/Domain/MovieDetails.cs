namespace PelnoFen.Core.Domain;

/// <summary>Film s podacima iz get_vod_info.</summary>
public sealed record MovieDetails(
    Movie Movie,
    string? Plot,
    string? Cast,
    string? Director,
    string? Genre,
    string? ReleaseDate,
    int? DurationSecs,
    string? Country,
    string? Trailer,
    string? Backdrop);
