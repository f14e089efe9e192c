/*
 * Reads and writes catalog rows on the shared SqliteDb with parameterised SQL. A section write
 * stamps every row with a fresh sync generation and then deletes rows left from older
 * generations, so one write transaction swaps a whole section and observers see one change.
 */
using Microsoft.Data.Sqlite;
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;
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
        var gen = Clock.Now;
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
        var gen = Clock.Now;
        for (var i = 0; i < movies.Count; i++)
        {
            var m = movies[i];
            Sql.Exec(c, """
                INSERT OR REPLACE INTO movies (streamId, name, searchName, poster, categoryId, containerExt, added,
                  position, syncGen, url)
                VALUES ($0, $1, $2, $3, $4, $5, $6, $7, $8, $9)
                """, m.StreamId, m.Name, TextUtil.NormalizeForSearch(m.Name), m.Poster, m.CategoryId, m.ContainerExt,
                m.Added, i, gen, m.Url);
        }
        Sql.Exec(c, "DELETE FROM movies WHERE syncGen <> $0", gen);
    });

    public Task ReplaceSeries(IReadOnlyList<Series> series) => db.WriteAsync([CatalogDatabase.Series], c =>
    {
        var gen = Clock.Now;
        for (var i = 0; i < series.Count; i++)
        {
            var s = series[i];
            Sql.Exec(c, """
                INSERT OR REPLACE INTO series (seriesId, name, searchName, cover, plot, categoryId, lastModified,
                  position, syncGen)
                VALUES ($0, $1, $2, $3, $4, $5, $6, $7, $8)
                """, s.SeriesId, s.Name, TextUtil.NormalizeForSearch(s.Name), s.Cover, s.Plot, s.CategoryId,
                s.LastModified, i, gen);
        }
        Sql.Exec(c, "DELETE FROM series WHERE syncGen <> $0", gen);
    });

    /// <summary>Channels in catalog order; a null category gives all of them.</summary>
    public Task<List<Channel>> Channels(string? categoryId = null) => db.ReadAsync(c => Sql.Query(c, """
        SELECT streamId, num, name, logo, epgChannelId, categoryId, isRadio, tvArchive, archiveDays, url
        FROM channels WHERE $0 IS NULL OR categoryId = $0 ORDER BY position
        """, ReadChannel, categoryId));

    public Task<List<Movie>> Movies(string? categoryId = null) => db.ReadAsync(c => Sql.Query(c, """
        SELECT streamId, name, poster, categoryId, containerExt, url, added
        FROM movies WHERE $0 IS NULL OR categoryId = $0 ORDER BY position
        """, ReadMovie, categoryId));

    public Task<List<Series>> SeriesList(string? categoryId = null) => db.ReadAsync(c => Sql.Query(c, """
        SELECT seriesId, name, cover, plot, categoryId, lastModified
        FROM series WHERE $0 IS NULL OR categoryId = $0 ORDER BY position
        """, ReadSeries, categoryId));

    /// <summary>Rows whose search name contains the normalized query, in catalog order.</summary>
    public Task<List<Channel>> SearchChannels(string query, bool radio, int limit) => db.ReadAsync(c => Sql.Query(c, """
        SELECT streamId, num, name, logo, epgChannelId, categoryId, isRadio, tvArchive, archiveDays, url
        FROM channels WHERE isRadio = $1 AND instr(searchName, $0) > 0 ORDER BY position LIMIT $2
        """, ReadChannel, query, radio, limit));

    public Task<List<Movie>> SearchMovies(string query, int limit) => db.ReadAsync(c => Sql.Query(c, """
        SELECT streamId, name, poster, categoryId, containerExt, url, added
        FROM movies WHERE instr(searchName, $0) > 0 ORDER BY position LIMIT $1
        """, ReadMovie, query, limit));

    public Task<List<Series>> SearchSeries(string query, int limit) => db.ReadAsync(c => Sql.Query(c, """
        SELECT seriesId, name, cover, plot, categoryId, lastModified
        FROM series WHERE instr(searchName, $0) > 0 ORDER BY position LIMIT $1
        """, ReadSeries, query, limit));

    static Channel ReadChannel(SqliteDataReader r) => new(r.GetInt64(0), r.GetInt32(1), r.GetString(2), r.Str(3), r.Str(4),
        r.Str(5), r.GetBoolean(6), r.GetBoolean(7), r.GetInt32(8), r.Str(9));

    static Movie ReadMovie(SqliteDataReader r) => new(r.GetInt64(0), r.GetString(1), r.Str(2), r.Str(3), r.Str(4), r.Str(5),
        r.GetInt64(6));

    static Series ReadSeries(SqliteDataReader r) => new(r.GetInt64(0), r.GetString(1), r.Str(2), r.Str(3), r.Str(4), r.GetInt64(5));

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
