using Microsoft.Data.Sqlite;
using PelnoFen.Core.Common;
using System.IO;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace PelnoFen.Core.Storage;

/// <summary>
/// One SQLite database with write-triggered invalidation:
/// writers name the tables they touch; observers re-run their query when that set intersects
/// their own tables. Reads never block on writes (WAL), and each write — one transaction —
/// lands exactly once no matter how many tables it carries.
/// </summary>
public sealed class SqliteDb : IDisposable
{
    /// <param name="path">database file (parent directory created on demand)</param>
    /// <param name="version">expected user_version; a mismatch that <paramref name="migrate"/> does not handle rebuilds the file</param>
    /// <param name="create">DDL for a fresh database</param>
    /// <param name="migrate">incremental upgrade from an older version; returning false rebuilds</param>
    public SqliteDb(string path, int version, Action<SqliteConnection> create,
        Func<SqliteConnection, int, bool>? migrate = null)
    {
        Path = path;
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            Pooling = true,
            DefaultTimeout = 30,              // writers queue behind writers instead of erroring
        }.ToString();
        using var conn = Open();
        Execute(conn, "PRAGMA journal_mode=WAL");
        var onDisk = Convert.ToInt32(Scalar(conn, "PRAGMA user_version"));
        if (onDisk == version) return;
        var hasTables = Convert.ToInt64(Scalar(conn,
            "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table'")) > 0;
        using var tx = conn.BeginTransaction();
        if (hasTables && onDisk != 0 && migrate?.Invoke(conn, onDisk) == true)
        {
            Execute(conn, $"PRAGMA user_version = {version}");
            tx.Commit();
            return;
        }
        if (hasTables)
        {
            DropAll(conn);
        }
        create(conn);
        Execute(conn, $"PRAGMA user_version = {version}");
        tx.Commit();
    }

    /// <summary>Set of table names each committed write touched.</summary>
    public IObservable<IReadOnlySet<string>> Changes => _changes;

    public SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        Execute(conn, "PRAGMA synchronous=NORMAL");   // durable enough for a cache; much faster than FULL
        return conn;
    }

    /// <summary>Run a query off the calling thread; the connection closes when the delegate returns.</summary>
    public Task<T> ReadAsync<T>(Func<SqliteConnection, T> query, CancellationToken ct = default)
        => Task.Run(() => { using var conn = Open(); return query(conn); }, ct);

    /// <summary>
    /// Run a write transaction against the given tables (one commit, one notification);
    /// serialized against other writes so concurrent producers never hit the busy timeout.
    /// </summary>
    public async Task<T> WriteAsync<T>(IReadOnlyCollection<string> tables,
        Func<SqliteConnection, T> work, CancellationToken ct = default)
    {
        await _writeGate.WaitAsync(ct).ConfigureAwait(false);
        T result;
        try
        {
            result = await Task.Run(() =>
            {
                using var conn = Open();
                using var tx = conn.BeginTransaction();
                var value = work(conn);
                tx.Commit();
                return value;
            }, ct).ConfigureAwait(false);
        }
        finally { _writeGate.Release(); }
        Notify(tables);
        return result;
    }

    /// <summary>Writes that report nothing; they still count as one commit.</summary>
    public Task WriteAsync(IReadOnlyCollection<string> tables,
        Action<SqliteConnection> work, CancellationToken ct = default)
        => WriteAsync(tables, c => { work(c); return 0; }, ct);

    private void Notify(IReadOnlyCollection<string> tables)
    {
        if (tables.Count == 0) return;
        var set = tables as IReadOnlySet<string> ?? new HashSet<string>(tables, StringComparer.Ordinal);
        using (_changesGate.EnterScope()) _changes.OnNext(set);
    }

    /// <summary>
    /// Query observable: fires on subscribe, then after every write touching a table in
    /// <paramref name="tables"/> (coalesced through <see cref="ObserveWindow"/>; the latest query always wins).
    /// Observers never see a write before its commit.
    /// </summary>
    public IObservable<T> Observe<T>(IReadOnlyCollection<string> tables,
        Func<SqliteConnection, T> query)
        => Observable.Defer(() => _changes
            .Where(changed => tables.Any(changed.Contains))
            .Select(_ => Unit.Default)
            .StartWith(Unit.Default)
            .Coalesce(ObserveWindow)
            .SelectLatestAsync((_, ct) => ReadAsync(query, ct)));

    private static void DropAll(SqliteConnection connection)
    {
        var names = new List<string>();
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText =
                "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'";
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) names.Add(reader.GetString(0));
        }
        foreach (var name in names)
            Execute(connection, $"DROP TABLE IF EXISTS \"{name}\"");
    }

    public static void Execute(SqliteConnection connection, string sql)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    public static object? Scalar(SqliteConnection connection, string sql)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteScalar();
    }

    public string Path { get; }

    public void Dispose()
    {
        _changes.OnCompleted();
        SqliteConnection.ClearPool(new SqliteConnection(_connectionString));
    }

    private readonly string _connectionString;
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private readonly Subject<IReadOnlySet<string>> _changes = new();
    private readonly Lock _changesGate = new();

    /// <summary>Short on purpose: repeated small writes collapse but observers stay live.</summary>
    private static readonly TimeSpan ObserveWindow = TimeSpan.FromMilliseconds(150);
}
