using PelnoFen.Core.Catalog;
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;

namespace PelnoFen.Core.Data;

/// <summary>What one search found in the stored catalog, per kind.</summary>
public sealed record SearchResults(
    IReadOnlyList<Channel> Channels,
    IReadOnlyList<Channel> Radio,
    IReadOnlyList<Movie> Movies,
    IReadOnlyList<Series> Series)
{
    public bool IsEmpty => Channels.Count == 0 && Radio.Count == 0 && Movies.Count == 0 && Series.Count == 0;
}

/// <summary>Searches channels, stations, movies and series by name, matched as the catalog stores names for search.</summary>
public sealed class CatalogSearch(CatalogDao dao)
{
    public async Task<SearchResults> Search(string query, int limit)
    {
        var q = TextUtil.NormalizeForSearch(query.Trim());
        if (q.Length == 0) return new SearchResults([], [], [], []);
        return new SearchResults(
            await dao.SearchChannels(q, false, limit).ConfigureAwait(false),
            await dao.SearchChannels(q, true, limit).ConfigureAwait(false),
            await dao.SearchMovies(q, limit).ConfigureAwait(false),
            await dao.SearchSeries(q, limit).ConfigureAwait(false));
    }
}
