namespace PelnoFen.Core.Domain;

/// <summary>What one search found in the stored catalog, per kind.</summary>
public sealed record SearchResults(
    IReadOnlyList<Channel> Channels,
    IReadOnlyList<Channel> Radio,
    IReadOnlyList<Movie> Movies,
    IReadOnlyList<Series> Series)
{
    public bool IsEmpty => Channels.Count == 0 && Radio.Count == 0 && Movies.Count == 0 && Series.Count == 0;
}
