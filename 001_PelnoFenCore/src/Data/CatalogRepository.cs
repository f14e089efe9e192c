/*
 * Fills the catalog database from the account's source (Xtream API or M3U playlist) one section
 * at a time and records each finished section in sync_state under the account's catalog key. The
 * clearing calls let the session drop or age the cache when the account or server changes.
 */
using PelnoFen.Core.Catalog;
using PelnoFen.Core.Common;
using System.Text.Json;
using PelnoFen.Core.Domain;
using PelnoFen.Core.Settings;
using PelnoFen.Core.Xtream;

namespace PelnoFen.Core.Data;

public sealed class CatalogRepository(CatalogDatabase db, XtreamClient xtream, CurrentAccount current)
{
    const long DetailsMaxAgeMs = 43_200_000L;
    readonly MutableState<ValueSet<CatalogSection>> _syncing = new(ValueSet<CatalogSection>.Empty);

    /// <summary>The sections whose sync is running now.</summary>
    public IState<ValueSet<CatalogSection>> Syncing => _syncing;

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

    /// <summary>What the cache holds for a section of the current account's catalog.</summary>
    public async Task<SectionCacheState> CacheState(CatalogSection section)
    {
        var key = current.Value?.CatalogKey;
        var state = (await db.Catalog.SyncStates().ConfigureAwait(false))
            .FirstOrDefault(s => s.Key == section.Key() && s.CatalogKey == key);
        return state is null ? new SectionCacheState(false, null, 0) : new SectionCacheState(true, state.UpdatedAt, state.ItemCount);
    }

    /// <summary>Fetches a section for the current account, marking it as syncing meanwhile.</summary>
    public async Task<Outcome<int>> Sync(CatalogSection section, CancellationToken ct = default)
    {
        if (current.Value is not { } account) return Outcome.Fail<int>(AppError.WrongCredentialsError);
        _syncing.Update(s => s.Add(section));
        try { return await Refresh(account, section, ct).ConfigureAwait(false); }
        finally { _syncing.Update(s => s.Remove(section)); }
    }

    /// <summary>Syncs the section when its cache is missing or older than <paramref name="maxAgeMs"/>; true when it synced.</summary>
    public async Task<Outcome<bool>> EnsureFresh(CatalogSection section, long maxAgeMs)
    {
        var state = await CacheState(section).ConfigureAwait(false);
        if (state.HasData && Clock.Now - state.UpdatedAt < maxAgeMs) return Outcome.Ok(false);
        return (await Sync(section).ConfigureAwait(false)).Map(_ => true);
    }

    public IObservable<IReadOnlyList<Category>> Categories(ContentType type) => db.Catalog.ObserveCategories(type);
    public IObservable<IReadOnlyList<Channel>> LiveChannels(string? categoryId = null) => db.Catalog.ObserveChannels(categoryId, false);
    public IObservable<IReadOnlyList<Channel>> RadioChannels(string? categoryId = null) => db.Catalog.ObserveChannels(categoryId, true);
    public IObservable<IReadOnlyList<Channel>> ArchiveChannels() => db.Catalog.ObserveChannels(null, false, archiveOnly: true);
    public Task<List<Channel>> LiveChannelsOnce(string? categoryId) => db.Catalog.ChannelsOnce(categoryId, false);
    public Task<List<Channel>> Channels(IEnumerable<long> ids) => db.Catalog.ChannelsByIds(ids);
    public Task<Channel?> Channel(long streamId) => db.Catalog.Channel(streamId);
    public Task<Channel?> ChannelByNumber(int number) => db.Catalog.ChannelByNumber(number);
    public Task<Movie?> Movie(long streamId) => db.Catalog.Movie(streamId);
    public IObservable<IReadOnlyList<Movie>> LatestMovies(int limit, IReadOnlyCollection<string> except) => db.Catalog.ObserveLatestMovies(limit, except);
    public IObservable<IReadOnlyList<Series>> LatestSeries(int limit, IReadOnlyCollection<string> except) => db.Catalog.ObserveLatestSeries(limit, except);
    public Task<List<Movie>> MoviesPage(string? categoryId, int offset, int limit, VodSort sort) => db.Catalog.MoviesPage(categoryId, offset, limit, sort);
    public Task<List<Series>> SeriesPage(string? categoryId, int offset, int limit, VodSort sort) => db.Catalog.SeriesPage(categoryId, offset, limit, sort);

    /// <summary>The first <paramref name="limit"/> items of each category, in the chosen order.</summary>
    public Task<Dictionary<string, IReadOnlyList<Movie>>> MovieRows(IReadOnlyList<string> categoryIds, int limit, VodSort sort) =>
        Rows(categoryIds, id => MoviesPage(id, 0, limit, sort));

    public Task<Dictionary<string, IReadOnlyList<Series>>> SeriesRows(IReadOnlyList<string> categoryIds, int limit, VodSort sort) =>
        Rows(categoryIds, id => SeriesPage(id, 0, limit, sort));

    static async Task<Dictionary<string, IReadOnlyList<T>>> Rows<T>(IReadOnlyList<string> categoryIds, Func<string, Task<List<T>>> page)
    {
        var rows = new Dictionary<string, IReadOnlyList<T>>();
        foreach (var id in categoryIds) rows[id] = await page(id).ConfigureAwait(false);
        return rows;
    }

    /// <summary>Other items of the same category, in catalog order.</summary>
    public async Task<IReadOnlyList<Movie>> SimilarMovies(Movie movie, int limit = 20) => movie.CategoryId is null ? []
        : (await MoviesPage(movie.CategoryId, 0, limit + 1, VodSort.Provider).ConfigureAwait(false))
            .Where(m => m.StreamId != movie.StreamId).Take(limit).ToList();

    public async Task<IReadOnlyList<Series>> SimilarSeries(Series series, int limit = 20) => series.CategoryId is null ? []
        : (await SeriesPage(series.CategoryId, 0, limit + 1, VodSort.Provider).ConfigureAwait(false))
            .Where(s => s.SeriesId != series.SeriesId).Take(limit).ToList();

    /// <summary>The movie with its details, from the details cache when it is younger than 12 hours.</summary>
    public async Task<Outcome<MovieDetails>> MovieDetails(long streamId, CancellationToken ct = default)
    {
        if (await Movie(streamId).ConfigureAwait(false) is not { } movie) return Outcome.Fail<MovieDetails>(AppError.Malformed);
        // An M3U list has no details call: the stored movie, with its own address, is all there is.
        if (current.Value is { IsM3u: true }) return Outcome.Ok(new MovieDetails(movie, null, null, null, null, null, null, null, null, null));
        return await Cached("movie:" + streamId, false, account => xtream.VodInfoAsync(account, movie, ct)).ConfigureAwait(false);
    }

    /// <summary>The series with its seasons and episodes; <paramref name="force"/> skips the cache.</summary>
    public async Task<Outcome<SeriesDetails>> SeriesDetails(long seriesId, bool force = false, CancellationToken ct = default)
    {
        if (await db.Catalog.Series(seriesId).ConfigureAwait(false) is not { } series) return Outcome.Fail<SeriesDetails>(AppError.Malformed);
        return await Cached("series:" + seriesId, force, account => xtream.SeriesInfoAsync(account, series, ct)).ConfigureAwait(false);
    }

    async Task<Outcome<T>> Cached<T>(string key, bool force, Func<XtreamAccount, Task<Outcome<T>>> fetch)
    {
        if (!force && await db.Catalog.Details(key, Clock.Now - DetailsMaxAgeMs).ConfigureAwait(false) is { } json
            && JsonSerializer.Deserialize<T>(json) is { } cached)
            return Outcome.Ok(cached);
        if (current.Value is not { } account) return Outcome.Fail<T>(AppError.WrongCredentialsError);
        var fetched = await fetch(account).ConfigureAwait(false);
        if (fetched is Outcome<T>.Success { Value: var value })
            await db.Catalog.PutDetails(key, JsonSerializer.Serialize(value)).ConfigureAwait(false);
        return fetched;
    }
}
