/*
 * Fills the catalog database from the account's source (Xtream API or M3U playlist) one section
 * at a time and records each finished section in sync_state under the account's catalog key. The
 * clearing calls let the session drop or age the cache when the account or server changes.
 */
using PelnoFen.Core.Catalog;
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;
using PelnoFen.Core.Xtream;

namespace PelnoFen.Core.Data;

public sealed class CatalogRepository(CatalogDatabase db, XtreamClient xtream)
{
    public CatalogDao Dao => db.Catalog;

    /// <summary>
    /// Fetches one section and replaces its rows; returns the item count. On failure the cached
    /// rows stay as they were.
    /// </summary>
    public async Task<Outcome<int>> Refresh(XtreamAccount account, CatalogSection section, CancellationToken ct = default)
    {
        int count;
        if (account.IsM3u)
        {
            // An M3U playlist has no series; its groups serve as categories of both other sections.
            if (section == CatalogSection.Series) return Outcome.Ok(0);
            var outcome = await xtream.PlaylistAsync(account.ServerUrl, ct).ConfigureAwait(false);
            if (outcome is not Outcome<M3uCatalog>.Success { Value: var list }) return Outcome.Fail<int>(outcome.ErrorOrNull);
            var groups = (section == CatalogSection.Live
                    ? list.Channels.Select(c => c.CategoryId)
                    : list.Movies.Select(m => m.CategoryId))
                .OfType<string>().Distinct().Select(g => (g, g)).ToList();
            await db.Catalog.ReplaceCategories(section.CategoryType(), groups).ConfigureAwait(false);
            if (section == CatalogSection.Live) await db.Catalog.ReplaceChannels(list.Channels).ConfigureAwait(false);
            else await db.Catalog.ReplaceMovies(list.Movies).ConfigureAwait(false);
            count = section == CatalogSection.Live ? list.Channels.Count : list.Movies.Count;
        }
        else
        {
            var categories = await xtream.CategoriesAsync(account, section, ct).ConfigureAwait(false);
            if (categories is not Outcome<IReadOnlyList<XtreamCategory>>.Success { Value: var cats })
                return Outcome.Fail<int>(categories.ErrorOrNull);
            var items = section switch
            {
                CatalogSection.Movies => await Store(await xtream.VodStreamsAsync(account, ct).ConfigureAwait(false),
                    db.Catalog.ReplaceMovies).ConfigureAwait(false),
                CatalogSection.Series => await Store(await xtream.SeriesAsync(account, ct).ConfigureAwait(false),
                    db.Catalog.ReplaceSeries).ConfigureAwait(false),
                _ => await Store(await xtream.LiveStreamsAsync(account, ct).ConfigureAwait(false),
                    db.Catalog.ReplaceChannels).ConfigureAwait(false),
            };
            if (items is not Outcome<int>.Success { Value: var n }) return items;
            await db.Catalog.ReplaceCategories(section.CategoryType(), cats.Select(c => (c.Id, c.Name)).ToList())
                .ConfigureAwait(false);
            count = n;
        }

        await db.Catalog.PutSyncState(new SyncStateEntity(section.Key(), account.CatalogKey, Clock.Now, count))
            .ConfigureAwait(false);
        return Outcome.Ok(count);
    }

    static async Task<Outcome<int>> Store<T>(Outcome<IReadOnlyList<T>> fetched, Func<IReadOnlyList<T>, Task> write)
    {
        if (fetched is not Outcome<IReadOnlyList<T>>.Success { Value: var items }) return Outcome.Fail<int>(fetched.ErrorOrNull);
        await write(items).ConfigureAwait(false);
        return Outcome.Ok(items.Count);
    }

    /// <summary>Empties every catalog table, then runs <paramref name="afterClear"/>.</summary>
    public async Task ClearAll(Action afterClear)
    {
        await db.ClearAllTablesAsync().ConfigureAwait(false);
        afterClear();
    }

    /// <summary>Drops the cache when it was filled for another catalog.</summary>
    public async Task ClearIfForeign(string catalogKey)
    {
        var states = await db.Catalog.SyncStates().ConfigureAwait(false);
        if (states.Any(s => s.CatalogKey != catalogKey)) await db.ClearAllTablesAsync().ConfigureAwait(false);
    }

    public Task MarkAllStale() => db.Catalog.MarkAllStale();

    public Task ClearDetails() => db.Catalog.ClearDetails();
}
