namespace PelnoFen.Core.Domain;

/// <summary>Epizoda serije (get_series_info); <see cref="Id"/> je id streama epizode.</summary>
public sealed record Episode(
    long Id,
    int Season,
    int EpisodeNum,
    string Title,
    string? ContainerExt,
    string? Image = null,
    string? Plot = null,
    int? DurationSecs = null,
    string? ReleaseDate = null);
