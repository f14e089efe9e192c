/*
 * Stores EPG programmes per channel key. The unique (channelKey, start) index makes a repeated
 * programme replace the stored one instead of adding a second row.
 */
using PelnoFen.Core.Epg;
using PelnoFen.Core.Storage;

namespace PelnoFen.Core.Catalog;

public sealed class EpgDao(SqliteDb db)
{
    public Task Insert(IReadOnlyList<EpgProgram> programs) => db.WriteAsync([CatalogDatabase.Epg], c =>
    {
        foreach (var p in programs)
            Sql.Exec(c, """
                INSERT OR REPLACE INTO epg (channelKey, start, "end", title, description, hasArchive)
                VALUES ($0, $1, $2, $3, $4, $5)
                """, p.ChannelKey, p.Start, p.End, p.Title, p.Description, p.HasArchive);
    });

    /// <summary>Programmes of one channel that overlap [from, to), by start time.</summary>
    public Task<List<EpgProgram>> Programs(string channelKey, long from, long to, CancellationToken ct = default)
        => db.ReadAsync(c => Sql.Query(c, """
            SELECT channelKey, start, "end", title, description, hasArchive FROM epg
            WHERE channelKey = $0 AND "end" > $1 AND start < $2 ORDER BY start
            """, r => new EpgProgram(r.GetString(0), r.GetInt64(1), r.GetInt64(2), r.GetString(3), r.Str(4),
                r.GetBoolean(5)), channelKey, from, to), ct);

    /// <summary>Drops programmes that ended before <paramref name="before"/>.</summary>
    public Task DeleteEndedBefore(long before) => db.WriteAsync([CatalogDatabase.Epg], c =>
        Sql.Exec(c, "DELETE FROM epg WHERE \"end\" < $0", before));

    /// <summary>When the full guide was last imported (the sync_state row "epg"), or null.</summary>
    public Task<long?> ImportedAt(string catalogKey) => db.ReadAsync(c => Sql.Query(c,
        "SELECT updatedAt FROM sync_state WHERE \"key\" = 'epg' AND catalogKey = $0", r => (long?)r.GetInt64(0), catalogKey).FirstOrDefault());

    public Task SetImportedAt(string catalogKey, long at, int count) => db.WriteAsync([CatalogDatabase.SyncState], c =>
        Sql.Exec(c, "INSERT OR REPLACE INTO sync_state (\"key\", catalogKey, updatedAt, itemCount) VALUES ('epg', $0, $1, $2)",
            catalogKey, at, count));

    public Task Clear() => db.WriteAsync([CatalogDatabase.Epg], c => Sql.Exec(c, "DELETE FROM epg"));
}
