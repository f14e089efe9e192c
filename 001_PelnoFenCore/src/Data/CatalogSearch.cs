using PelnoFen.Core.Catalog;
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;

namespace PelnoFen.Core.Data;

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
