/*
 * Keeps per-account favourites in a SQLite table keyed by account, type key and item id, so each
 * item is saved at most once per account. Toggle flips an item with one delete-then-insert write.
 * IsFavorite and the observers read by the same key, and queries registered with the table name
 * are read again after writes to it.
 */
using Microsoft.Data.Sqlite;
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;
using PelnoFen.Core.Storage;
using PelnoFen.Core.Xtream;

namespace PelnoFen.Core.Data;

/// <summary>The user's saved channels, movies, series and stations, per account (its catalog key).</summary>
public sealed class FavoriteStore(SqliteDb db, CurrentAccount current)
{
    public const string Table = "favorites";
    static readonly string[] Tables = [Table];

    public static void Create(SqliteConnection c) => SqliteDb.Execute(c, """
        CREATE TABLE favorites (acc TEXT NOT NULL, type TEXT NOT NULL, itemId INTEGER NOT NULL, name TEXT NOT NULL,
          image TEXT, categoryId TEXT, addedAt INTEGER NOT NULL, PRIMARY KEY(acc, type, itemId));
        """);

    /// <summary>
    /// With no current account, rows are read and written under an empty key.
    /// </summary>
    string Acc => current.Value?.CatalogKey ?? "";

    /// <summary>Adds the item, or removes it when it is saved already; true when it is saved now.</summary>
    public Task<bool> Toggle(Favorite favorite)
    {
        // Read before the write is queued, so the account current at call time is the one used.
        var acc = Acc;
        return db.WriteAsync(Tables, c =>
        {
            var type = ContentTypes.Key(favorite.Type);
            // A deleted row means the item was saved, so the toggle ends as removed without
            // inserting.
            if (Sql.Exec(c, "DELETE FROM favorites WHERE acc = $0 AND type = $1 AND itemId = $2", acc, type, favorite.ItemId) > 0)
                return false;
            // A zero or negative AddedAt takes the current time, which sets the item's place in
            // Observe's newest-first list.
            Sql.Exec(c, "INSERT INTO favorites (acc, type, itemId, name, image, categoryId, addedAt) VALUES ($0, $1, $2, $3, $4, $5, $6)",
                acc, type, favorite.ItemId, favorite.Name, favorite.Image, favorite.CategoryId,
                favorite.AddedAt > 0 ? favorite.AddedAt : Clock.Now);
            return true;
        });
    }

    public Task<bool> IsFavorite(ContentType type, long itemId)
    {
        var acc = Acc;
        return db.ReadAsync(c => Sql.Query(c, "SELECT 1 FROM favorites WHERE acc = $0 AND type = $1 AND itemId = $2",
            _ => true, acc, ContentTypes.Key(type), itemId).Count > 0);
    }

    /// <summary>Saved items of one type, the latest first.</summary>
    public IObservable<IReadOnlyList<Favorite>> Observe(ContentType type) => db.Observe<IReadOnlyList<Favorite>>(Tables,
        c => Sql.Query(c, "SELECT itemId, name, image, categoryId, addedAt FROM favorites WHERE acc = $0 AND type = $1 ORDER BY addedAt DESC",
            r => new Favorite(type, r.GetInt64(0), r.GetString(1), r.Str(2), r.Str(3), r.GetInt64(4)), Acc, ContentTypes.Key(type)));

    /// <summary>
    /// Acc is read inside the query, so each rerun uses the account current at that moment.
    /// </summary>
    public IObservable<ValueSet<long>> ObserveIds(ContentType type) => db.Observe(Tables,
        c => ValueSet<long>.Of(Sql.Query(c, "SELECT itemId FROM favorites WHERE acc = $0 AND type = $1", r => r.GetInt64(0), Acc,
            ContentTypes.Key(type))));

    /// <summary>
    /// Removes the rows of every account, not only the current one.
    /// </summary>
    public Task Clear() => db.WriteAsync(Tables, c => Sql.Exec(c, "DELETE FROM favorites"));
}
