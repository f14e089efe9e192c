/*
 * Reads and writes catalog rows on the shared SqliteDb with parameterised SQL. A section write
 * stamps every row with a fresh sync generation and then deletes rows left from older
 * generations, so one write transaction swaps a whole section and observers see one change.
 */
using Microsoft.Data.Sqlite;
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;
using PelnoFen.Core.Settings;
using PelnoFen.Core.Storage;

namespace PelnoFen.Core.Catalog;

/// <summary>
/// Catalog rows: categories, channels, movies, series, the details cache and sync state.
/// </summary>
public sealed class CatalogDao(SqliteDb db)
{
    /// <summary>Replaces the categories of one type ("live", "movie", "series"), keeping their order.</summary>
    public Task ReplaceCategories(string type, IReadOnlyList<(string Id, string Name)> categories)
        => db.WriteAsync([CatalogDatabase.Categories], c =>
        {
            Sql.Exec(c, "DELETE FROM categories WHERE type = $0", type);
            for (var i = 0; i < categories.Count; i++)
                Sql.Exec(c, "INSERT OR REPLACE INTO categories (type, id, name, position) VALUES ($0, $1, $2, $3)",
                    type, categories[i].Id, categories[i].Name, i);
        });

    public Task ReplaceChannels(IReadOnlyList<Channel> channels) => db.WriteAsync([CatalogDatabase.Channels], c =>
    {
        var gen = NextGeneration();
        for (var i = 0; i < channels.Count; i++)
        {
            var ch = channels[i];
            Sql.Exec(c, """
                INSERT OR REPLACE INTO channels (streamId, num, name, searchName, logo, epgChannelId, categoryId, isRadio,
                  tvArchive, archiveDays, added, position, syncGen, url)
                VALUES ($0, $1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12, $13)
                """, ch.StreamId, ch.Num, ch.Name, TextUtil.NormalizeForSearch(ch.Name), ch.Logo, ch.EpgChannelId,
                ch.CategoryId, ch.IsRadio, ch.HasArchive, ch.ArchiveDays, 0, i, gen, ch.Url);
        }
        Sql.Exec(c, "DELETE FROM channels WHERE syncGen <> $0", gen);
    });

    public Task ReplaceMovies(IReadOnlyList<Movie> movies) => db.WriteAsync([CatalogDatabase.Movies], c =>
    {
        var gen = NextGeneration();
        for (var i = 0; i < movies.Count; i++)
        {
            var m = movies[i];
            Sql.Exec(c, """
                INSERT OR REPLACE INTO movies (streamId, name, searchName, poster, categoryId, containerExt, added,
                  position, syncGen, url, rating, year)
                VALUES ($0, $1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11)
                """, m.StreamId, m.Name, TextUtil.NormalizeForSearch(m.Name), m.Poster, m.CategoryId, m.ContainerExt,
                m.Added, i, gen, m.Url, m.Rating, m.Year);
        }
        Sql.Exec(c, "DELETE FROM movies WHERE syncGen <> $0", gen);
    });

    public Task ReplaceSeries(IReadOnlyList<Series> series) => db.WriteAsync([CatalogDatabase.Series], c =>
    {
        var gen = NextGeneration();
        for (var i = 0; i < series.Count; i++)
        {
            var s = series[i];
            Sql.Exec(c, """
                INSERT OR REPLACE INTO series (seriesId, name, searchName, cover, plot, categoryId, lastModified,
                  position, syncGen, backdrop, "cast", director, genre, releaseDate, rating, trailer)
                VALUES ($0, $1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12, $13, $14, $15)
                """, s.SeriesId, s.Name, TextUtil.NormalizeForSearch(s.Name), s.Cover, s.Plot, s.CategoryId,
                s.LastModified, i, gen, s.Backdrop, s.Cast, s.Director, s.Genre, s.ReleaseDate, s.Rating, s.Trailer);
        }
        Sql.Exec(c, "DELETE FROM series WHERE syncGen <> $0", gen);
    });

    /// <summary>Channels in catalog order; a null category gives all of them.</summary>
    public Task<List<Channel>> Channels(string? categoryId = null) => db.ReadAsync(c => Sql.Query(c, """
        SELECT streamId, num, name, logo, epgChannelId, categoryId, isRadio, tvArchive, archiveDays, url
        FROM channels WHERE $0 IS NULL OR categoryId = $0 ORDER BY position
        """, ReadChannel, categoryId));

    public Task<List<Movie>> Movies(string? categoryId = null) => db.ReadAsync(c => Sql.Query(c, """
        SELECT streamId, name, poster, categoryId, containerExt, url, added, rating, year
        FROM movies WHERE $0 IS NULL OR categoryId = $0 ORDER BY position
        """, ReadMovie, categoryId));

    public Task<List<Series>> SeriesList(string? categoryId = null) => db.ReadAsync(c => Sql.Query(c, """
        SELECT seriesId, name, cover, plot, categoryId, lastModified, backdrop, "cast", director, genre, releaseDate, rating, trailer
        FROM series WHERE $0 IS NULL OR categoryId = $0 ORDER BY position
        """, ReadSeries, categoryId));

    /// <summary>Rows whose search name contains the normalized query, in catalog order.</summary>
    public Task<List<Channel>> SearchChannels(string query, bool radio, int limit) => db.ReadAsync(c => Sql.Query(c,
        $"SELECT {ChannelCols} FROM channels WHERE isRadio = $1 AND instr(searchName, $0) > 0 ORDER BY position LIMIT $2",
        ReadChannel, query, radio, limit));

    public Task<List<Movie>> SearchMovies(string query, int limit) => db.ReadAsync(c => Sql.Query(c,
        $"SELECT {MovieCols} FROM movies WHERE instr(searchName, $0) > 0 ORDER BY position LIMIT $1",
        ReadMovie, query, limit));

    public Task<List<Series>> SearchSeries(string query, int limit) => db.ReadAsync(c => Sql.Query(c,
        $"SELECT {SeriesCols} FROM series WHERE instr(searchName, $0) > 0 ORDER BY position LIMIT $1",
        ReadSeries, query, limit));

    long _generation;

    /// <summary>A generation newer than any before, even for two writes within one millisecond (writes run one at a time).</summary>
    long NextGeneration() => _generation = Math.Max(Clock.Now, _generation + 1);

    const string ChannelCols = "streamId, num, name, logo, epgChannelId, categoryId, isRadio, tvArchive, archiveDays, url";
    const string MovieCols = "streamId, name, poster, categoryId, containerExt, url, added, rating, year";
    const string SeriesCols = "seriesId, name, cover, plot, categoryId, lastModified, backdrop, \"cast\", director, genre, releaseDate, rating, trailer";

    /// <summary>Categories of one type with the number of their items; radio counts only stations, live only TV.</summary>
    public IObservable<IReadOnlyList<Category>> ObserveCategories(ContentType type)
    {
        var (key, countSql) = type switch
        {
            ContentType.Movie => ("movie", "SELECT COUNT(*) FROM movies WHERE categoryId = c.id"),
            ContentType.Series => ("series", "SELECT COUNT(*) FROM series WHERE categoryId = c.id"),
            _ => ("live", "SELECT COUNT(*) FROM channels WHERE categoryId = c.id AND isRadio = $1"),
        };
        return db.Observe([CatalogDatabase.Categories, CatalogDatabase.Channels, CatalogDatabase.Movies, CatalogDatabase.Series],
            // Stations share the live categories, so radio lists only those that hold one.
            c => (IReadOnlyList<Category>)Sql.Query(c, $"SELECT c.id, c.name, ({countSql}) AS n FROM categories c WHERE c.type = $0 AND (NOT $1 OR n > 0) ORDER BY c.position",
                r => new Category(r.GetString(0), r.GetString(1), type, r.GetInt32(2)), key, type == ContentType.Radio));
    }

    /// <summary>Stations or TV channels of a category (all when null), or only those with an archive.</summary>
    public IObservable<IReadOnlyList<Channel>> ObserveChannels(string? categoryId, bool radio, bool archiveOnly = false)
        => db.Observe([CatalogDatabase.Channels], c => (IReadOnlyList<Channel>)ChannelsOf(c, categoryId, radio, archiveOnly));

    public Task<List<Channel>> ChannelsOnce(string? categoryId, bool radio)
        => db.ReadAsync(c => ChannelsOf(c, categoryId, radio, false));

    static List<Channel> ChannelsOf(SqliteConnection c, string? categoryId, bool radio, bool archiveOnly) => Sql.Query(c,
        $"SELECT {ChannelCols} FROM channels WHERE ($0 IS NULL OR categoryId = $0) AND isRadio = $1 AND (NOT $2 OR tvArchive = 1) ORDER BY position",
        ReadChannel, categoryId, radio, archiveOnly);

    /// <summary>Channels with the given ids, in catalog order.</summary>
    public Task<List<Channel>> ChannelsByIds(IEnumerable<long> ids) => db.ReadAsync(c => Sql.Query(c,
        $"SELECT {ChannelCols} FROM channels WHERE streamId IN (SELECT value FROM json_each($0)) ORDER BY position",
        ReadChannel, "[" + string.Join(",", ids) + "]"));

    public Task<Channel?> Channel(long streamId) => db.ReadAsync(c => Sql.Query(c,
        $"SELECT {ChannelCols} FROM channels WHERE streamId = $0", ReadChannel, streamId).FirstOrDefault());

    public Task<Channel?> ChannelByNumber(int num) => db.ReadAsync(c => Sql.Query(c,
        $"SELECT {ChannelCols} FROM channels WHERE num = $0 AND isRadio = 0 ORDER BY position LIMIT 1", ReadChannel, num).FirstOrDefault());

    public Task<Movie?> Movie(long streamId) => db.ReadAsync(c => Sql.Query(c,
        $"SELECT {MovieCols} FROM movies WHERE streamId = $0", ReadMovie, streamId).FirstOrDefault());

    public Task<Series?> Series(long seriesId) => db.ReadAsync(c => Sql.Query(c,
        $"SELECT {SeriesCols} FROM series WHERE seriesId = $0", ReadSeries, seriesId).FirstOrDefault());

    /// <summary>The newest items outside the excluded categories.</summary>
    public IObservable<IReadOnlyList<Movie>> ObserveLatestMovies(int limit, IReadOnlyCollection<string> except)
        => db.Observe([CatalogDatabase.Movies], c => (IReadOnlyList<Movie>)Sql.Query(c,
            $"SELECT {MovieCols} FROM movies WHERE categoryId IS NULL OR categoryId NOT IN (SELECT value FROM json_each($0)) ORDER BY added DESC LIMIT $1",
            ReadMovie, JsonList(except), limit));

    public IObservable<IReadOnlyList<Series>> ObserveLatestSeries(int limit, IReadOnlyCollection<string> except)
        => db.Observe([CatalogDatabase.Series], c => (IReadOnlyList<Series>)Sql.Query(c,
            $"SELECT {SeriesCols} FROM series WHERE categoryId IS NULL OR categoryId NOT IN (SELECT value FROM json_each($0)) ORDER BY lastModified DESC LIMIT $1",
            ReadSeries, JsonList(except), limit));

    /// <summary>A page of a category (all when null) in the chosen order.</summary>
    public Task<List<Movie>> MoviesPage(string? categoryId, int offset, int limit, VodSort sort) => db.ReadAsync(c => Sql.Query(c,
        $"SELECT {MovieCols} FROM movies WHERE $0 IS NULL OR categoryId = $0 ORDER BY {Order(sort, "added", "year")} LIMIT $1 OFFSET $2",
        ReadMovie, categoryId, limit, offset));

    public Task<List<Series>> SeriesPage(string? categoryId, int offset, int limit, VodSort sort) => db.ReadAsync(c => Sql.Query(c,
        $"SELECT {SeriesCols} FROM series WHERE $0 IS NULL OR categoryId = $0 ORDER BY {Order(sort, "lastModified", "releaseDate")} LIMIT $1 OFFSET $2",
        ReadSeries, categoryId, limit, offset));

    static string Order(VodSort sort, string added, string year) => sort switch
    {
        VodSort.Added => added + " DESC, position",
        VodSort.Title => "name COLLATE NOCASE",
        VodSort.TitleReverse => "name COLLATE NOCASE DESC",
        VodSort.Year => year + " DESC, position",
        VodSort.Rating => "rating DESC, position",
        _ => "position",
    };

    static string JsonList(IEnumerable<string> items) => System.Text.Json.JsonSerializer.Serialize(items);

    public Task<string?> Details(string key, long notBefore) => db.ReadAsync(c => Sql.Query(c,
        "SELECT json FROM details_cache WHERE \"key\" = $0 AND updatedAt >= $1", r => r.GetString(0), key, notBefore).FirstOrDefault());

    public Task PutDetails(string key, string json) => db.WriteAsync([CatalogDatabase.Details], c =>
        Sql.Exec(c, "INSERT OR REPLACE INTO details_cache (\"key\", json, updatedAt) VALUES ($0, $1, $2)", key, json, Clock.Now));

    static Channel ReadChannel(SqliteDataReader r) => new(r.GetInt64(0), r.GetInt32(1), r.GetString(2), r.Str(3), r.Str(4),
        r.Str(5), r.GetBoolean(6), r.GetBoolean(7), r.GetInt32(8), r.Str(9));

    static Movie ReadMovie(SqliteDataReader r) => new(r.GetInt64(0), r.GetString(1), r.Str(2), r.Str(3), r.Str(4), r.Str(5),
        r.GetInt64(6), r.Dbl(7), r.Str(8));

    static Series ReadSeries(SqliteDataReader r) => new(r.GetInt64(0), r.GetString(1), r.Str(2), r.Str(3), r.Str(4), r.GetInt64(5),
        r.Str(6), r.Str(7), r.Str(8), r.Str(9), r.Str(10), r.Dbl(11), r.Str(12));

    public Task<List<SyncStateEntity>> SyncStates() => db.ReadAsync(c => Sql.Query(c,
        "SELECT \"key\", catalogKey, updatedAt, itemCount FROM sync_state",
        r => new SyncStateEntity(r.GetString(0), r.GetString(1), r.GetInt64(2), r.GetInt32(3))));

    public Task PutSyncState(SyncStateEntity state) => db.WriteAsync([CatalogDatabase.SyncState], c =>
        Sql.Exec(c, "INSERT OR REPLACE INTO sync_state (\"key\", catalogKey, updatedAt, itemCount) VALUES ($0, $1, $2, $3)",
            state.Key, state.CatalogKey, state.UpdatedAt, state.ItemCount));

    /// <summary>Keeps the cached rows but makes every section look old, so the next load refetches.</summary>
    public Task MarkAllStale() => db.WriteAsync([CatalogDatabase.SyncState], c =>
        Sql.Exec(c, "UPDATE sync_state SET updatedAt = 0"));

    public Task ClearDetails() => db.WriteAsync([CatalogDatabase.Details], c =>
        Sql.Exec(c, "DELETE FROM details_cache"));
}
