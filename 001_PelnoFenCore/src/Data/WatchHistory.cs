using System.Reactive.Linq;
using System.Reactive.Subjects;
using Microsoft.Data.Sqlite;
using PelnoFen.Core.Domain;
using PelnoFen.Core.Storage;
using PelnoFen.Core.Sync;
using PelnoFen.Core.Xtream;

namespace PelnoFen.Core.Data;

/// <summary>
/// What the user watched and how far, per account (its catalog key). Local edits are reported
/// through <see cref="Changes"/> so sync can queue them; entries from other devices come in
/// through <see cref="ApplyRemote"/> and are not reported back.
/// </summary>
public sealed class WatchHistory(SqliteDb db, CurrentAccount current)
{
    public const string Table = "history";
    static readonly string[] Tables = [Table];
    const string Columns =
        "type, itemId, name, image, positionMs, durationMs, updatedAt, seriesId, season, episodeNum, containerExt, categoryId";

    readonly Subject<HistoryChange> _changes = new();

    public static void Create(SqliteConnection c) => SqliteDb.Execute(c, """
        CREATE TABLE history (acc TEXT NOT NULL, type TEXT NOT NULL, itemId INTEGER NOT NULL, name TEXT NOT NULL,
          image TEXT, positionMs INTEGER NOT NULL, durationMs INTEGER NOT NULL, updatedAt INTEGER NOT NULL,
          seriesId INTEGER, season INTEGER, episodeNum INTEGER, containerExt TEXT, categoryId TEXT,
          PRIMARY KEY(acc, type, itemId));
        CREATE INDEX index_history_acc_updatedAt ON history(acc, updatedAt);
        """);

    /// <summary>Local edits, for the sync queue.</summary>
    public IObservable<HistoryChange> Changes => _changes;

    string? Acc => current.Value?.CatalogKey;

    public async Task Record(WatchEntry entry, string? categoryId = null)
    {
        if (Acc is not { } acc) return;
        await Write(acc, categoryId is null ? entry : entry with { CategoryId = categoryId }).ConfigureAwait(false);
        _changes.OnNext(new HistoryChange(acc, ContentTypes.Key(entry.Type), entry.ItemId));
    }

    public async Task Remove(ContentType type, long itemId)
    {
        if (Acc is not { } acc) return;
        await Delete(acc, ContentTypes.Key(type), itemId).ConfigureAwait(false);
        _changes.OnNext(new HistoryChange(acc, ContentTypes.Key(type), itemId, Common.Clock.Now));
    }

    public Task<WatchEntry?> Get(ContentType type, long itemId) =>
        Acc is { } acc ? Row(acc, ContentTypes.Key(type), itemId) : Task.FromResult<WatchEntry?>(null);

    public Task Clear() => db.WriteAsync(Tables, c => Sql.Exec(c, "DELETE FROM history"));

    /// <summary>The entry of one item, kept current; null when there is none.</summary>
    public IObservable<WatchEntry?> Observe(ContentType type, long itemId) => Query((c, acc) => RowOf(c, acc, ContentTypes.Key(type), itemId));

    /// <summary>Movies and episodes started and not finished, newest first, one episode per series.</summary>
    public IObservable<IReadOnlyList<WatchEntry>> ContinueWatching(int limit) => Query((c, acc) =>
        (IReadOnlyList<WatchEntry>)Sql.Query(c, $"SELECT {Columns} FROM history WHERE acc = $0 AND type IN ('movie', 'episode') ORDER BY updatedAt DESC",
            Read, acc)
        .DistinctBy(e => e.SeriesId is { } s ? (object)("series", s) : (e.Type, e.ItemId))
        .Where(e => PlaybackProgress.IsInProgress(e.PositionMs, e.DurationMs)).Take(limit).ToList());

    /// <summary>The latest entries of one type, newest first.</summary>
    public IObservable<IReadOnlyList<WatchEntry>> Recent(ContentType type, int limit) => Query((c, acc) =>
        (IReadOnlyList<WatchEntry>)Sql.Query(c, $"SELECT {Columns} FROM history WHERE acc = $0 AND type = $1 ORDER BY updatedAt DESC LIMIT $2",
            Read, acc, ContentTypes.Key(type), limit));

    /// <summary>The watched episodes of a series by episode id.</summary>
    public IObservable<IReadOnlyDictionary<long, WatchEntry>> EpisodesOfSeries(long seriesId) => Query((c, acc) =>
        (IReadOnlyDictionary<long, WatchEntry>)Sql.Query(c, $"SELECT {Columns} FROM history WHERE acc = $0 AND type = 'episode' AND seriesId = $1",
            Read, acc, seriesId).ToDictionary(e => e.ItemId));

    /// <summary>The episode of the series watched last.</summary>
    public Task<WatchEntry?> LastEpisodeOfSeries(long seriesId) => Acc is not { } acc ? Task.FromResult<WatchEntry?>(null)
        : db.ReadAsync(c => Sql.Query(c, $"SELECT {Columns} FROM history WHERE acc = $0 AND type = 'episode' AND seriesId = $1 ORDER BY updatedAt DESC LIMIT 1",
            Read, acc, seriesId).FirstOrDefault());

    /// <summary>A query on the current account's rows, run again after each write and on account change.</summary>
    IObservable<T> Query<T>(Func<SqliteConnection, string?, T> query) => current.Flow.Select(a => a?.CatalogKey)
        .DistinctUntilChanged().Select(acc => db.Observe(Tables, c => query(c, acc))).Switch();

    // --- sync side ---

    /// <summary>Every stored entry as a change, so a device that joins a group sends what it has.</summary>
    public Task<List<HistoryChange>> AllChanges() => db.ReadAsync(c => Sql.Query(c,
        "SELECT acc, type, itemId FROM history", r => new HistoryChange(r.GetString(0), r.GetString(1), r.GetInt64(2))));

    public Task<WatchEntry?> Row(string acc, string type, long itemId) => db.ReadAsync(c => RowOf(c, acc, type, itemId));

    static WatchEntry? RowOf(SqliteConnection c, string? acc, string type, long itemId) => Sql.Query(c,
        $"SELECT {Columns} FROM history WHERE acc = $0 AND type = $1 AND itemId = $2", Read, acc, type, itemId)
        .FirstOrDefault();

    /// <summary>Stores (or, for null, deletes) an entry another device sent.</summary>
    public Task ApplyRemote(string acc, string type, long itemId, WatchEntry? entry) =>
        entry is null ? Delete(acc, type, itemId) : Write(acc, entry);

    Task Write(string acc, WatchEntry e) => db.WriteAsync(Tables, c => Sql.Exec(c,
        $"INSERT OR REPLACE INTO history (acc, {Columns}) VALUES ($0, $1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12)",
        acc, ContentTypes.Key(e.Type), e.ItemId, e.Name, e.Image, e.PositionMs, e.DurationMs, e.UpdatedAt, e.SeriesId,
        e.Season, e.EpisodeNum, e.ContainerExt, e.CategoryId));

    Task Delete(string acc, string type, long itemId) => db.WriteAsync(Tables, c => Sql.Exec(c,
        "DELETE FROM history WHERE acc = $0 AND type = $1 AND itemId = $2", acc, type, itemId));

    static WatchEntry Read(SqliteDataReader r) => new(
        Enum.Parse<ContentType>(r.GetString(0), ignoreCase: true), r.GetInt64(1), r.GetString(2), r.Str(3),
        r.GetInt64(4), r.GetInt64(5), r.GetInt64(6), r.IsDBNull(7) ? null : r.GetInt64(7),
        r.IsDBNull(8) ? null : r.GetInt32(8), r.IsDBNull(9) ? null : r.GetInt32(9), r.Str(10), r.Str(11));
}
