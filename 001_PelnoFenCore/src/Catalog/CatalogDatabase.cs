/*
 * Opens the catalog's SQLite store through SqliteDb, handing it a schema version and a callback
 * that builds every table and index, then builds two data-access objects on that same SqliteDb.
 * The table-name constants feed both the schema and AllTables, which the clearing routine walks to
 * empty each table within one write call. Disposing the instance disposes the shared SqliteDb.
 */
using Microsoft.Data.Sqlite;

using PelnoFen.Core.Storage;

namespace PelnoFen.Core.Catalog;

/// <summary>
/// SQLite database holding fetched IPTV metadata.
/// </summary>
public sealed class CatalogDatabase : IDisposable {
    /// <summary>
    /// Handed to SqliteDb together with Create, so this number and the schema below belong
    /// together.
    /// </summary>
    private const int Version = 3;

    public const string Categories = "categories";
    public const string Channels = "channels";
    public const string Movies = "movies";
    public const string Series = "series";
    public const string Epg = "epg";
    public const string Details = "details_cache";
    public const string SyncState = "sync_state";
    /// <summary>
    /// ClearAllTablesAsync empties only the tables listed here, so a table added to Create but not
    /// to this array keeps its rows.
    /// </summary>
    public static readonly string[] AllTables = [Categories, Channels, Movies, Series, Epg, Details, SyncState];

    public SqliteDb Db { get; }
    public CatalogDao Catalog { get; }
    public EpgDao EpgDao { get; }

    public CatalogDatabase(string path) {
        // Db is built first because both DAOs take it, so all three share one database.
        Db = new SqliteDb(path, Version, Create);
        Catalog = new CatalogDao(Db);
        EpgDao = new EpgDao(Db);
    }

    /// <summary>
    /// Runs on a connection supplied by SqliteDb and issues all schema statements in a single
    /// Execute call.
    /// </summary>
    static void Create(SqliteConnection c) {
        // The column names cast, end and key are quoted because they are SQL keywords; the unique
        // epg index rejects a second entry with the same channelKey and start.
        SqliteDb.Execute(c, """
            CREATE TABLE categories (type TEXT NOT NULL, id TEXT NOT NULL, name TEXT NOT NULL, position INTEGER NOT NULL,
              PRIMARY KEY(type, id));
            CREATE TABLE channels (streamId INTEGER NOT NULL PRIMARY KEY, num INTEGER NOT NULL, name TEXT NOT NULL,
              searchName TEXT NOT NULL, logo TEXT, epgChannelId TEXT, categoryId TEXT, isRadio INTEGER NOT NULL,
              tvArchive INTEGER NOT NULL, archiveDays INTEGER NOT NULL, added INTEGER NOT NULL, position INTEGER NOT NULL,
              syncGen INTEGER NOT NULL, url TEXT);
            CREATE INDEX index_channels_categoryId_position ON channels(categoryId, position);
            CREATE INDEX index_channels_isRadio_position ON channels(isRadio, position);
            CREATE INDEX index_channels_tvArchive ON channels(tvArchive);
            CREATE INDEX index_channels_syncGen ON channels(syncGen);
            CREATE INDEX index_channels_num ON channels(num);
            CREATE TABLE movies (streamId INTEGER NOT NULL PRIMARY KEY, name TEXT NOT NULL, searchName TEXT NOT NULL,
              poster TEXT, rating REAL, year TEXT, categoryId TEXT, containerExt TEXT, added INTEGER NOT NULL,
              position INTEGER NOT NULL, syncGen INTEGER NOT NULL, url TEXT);
            CREATE INDEX index_movies_categoryId_position ON movies(categoryId, position);
            CREATE INDEX index_movies_position ON movies(position);
            CREATE INDEX index_movies_added ON movies(added);
            CREATE INDEX index_movies_syncGen ON movies(syncGen);
            CREATE TABLE series (seriesId INTEGER NOT NULL PRIMARY KEY, name TEXT NOT NULL, searchName TEXT NOT NULL,
              cover TEXT, backdrop TEXT, plot TEXT, "cast" TEXT, director TEXT, genre TEXT, releaseDate TEXT, rating REAL,
              categoryId TEXT, trailer TEXT, lastModified INTEGER NOT NULL, position INTEGER NOT NULL, syncGen INTEGER NOT NULL);
            CREATE INDEX index_series_categoryId_position ON series(categoryId, position);
            CREATE INDEX index_series_position ON series(position);
            CREATE INDEX index_series_lastModified ON series(lastModified);
            CREATE INDEX index_series_syncGen ON series(syncGen);
            CREATE TABLE epg (id INTEGER PRIMARY KEY AUTOINCREMENT, channelKey TEXT NOT NULL, start INTEGER NOT NULL,
              "end" INTEGER NOT NULL, title TEXT NOT NULL, description TEXT, hasArchive INTEGER NOT NULL);
            CREATE UNIQUE INDEX index_epg_channelKey_start ON epg(channelKey, start);
            CREATE INDEX index_epg_end ON epg("end");
            CREATE TABLE details_cache ("key" TEXT NOT NULL PRIMARY KEY, json TEXT NOT NULL, updatedAt INTEGER NOT NULL);
            CREATE TABLE sync_state ("key" TEXT NOT NULL PRIMARY KEY, catalogKey TEXT NOT NULL, updatedAt INTEGER NOT NULL,
              itemCount INTEGER NOT NULL);
            """);
    }

    /// <summary>
    /// DELETE removes rows but keeps tables and indexes, and the epg AUTOINCREMENT counter is not
    /// reset, so new epg ids continue past the old ones.
    /// </summary>
    public Task ClearAllTablesAsync() => Db.WriteAsync(AllTables, c => {
        foreach (var t in AllTables) Sql.Exec(c, "DELETE FROM " + t);
    });

    /// <summary>
    /// The DAOs hold this same Db, so they are unusable after disposal.
    /// </summary>
    public void Dispose() => Db.Dispose();
}
