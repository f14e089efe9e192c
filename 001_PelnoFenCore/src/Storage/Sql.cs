/*
 * Runs parameterised SQLite statements on a connection the caller has already opened. Command
 * binds each argument positionally and sends null as DBNull. Exec returns ExecuteNonQuery's
 * affected-row count. Query maps every row through the caller's delegate into a list. Str and Dbl
 * read NULL columns as null.
 */
using Microsoft.Data.Sqlite;

namespace PelnoFen.Core.Storage;

/// <summary>
/// Parametrizirani SQL na otvorenoj vezi: parametri se imenuju $0, $1 … redom kojim su dani.
/// </summary>
public static class Sql
{
    public static int Exec(SqliteConnection c, string sql, params object?[] args)
    {
        using var cmd = Command(c, sql, args);
        return cmd.ExecuteNonQuery();
    }

    public static List<T> Query<T>(SqliteConnection c, string sql, Func<SqliteDataReader, T> row, params object?[] args)
    {
        using var cmd = Command(c, sql, args);
        using var reader = cmd.ExecuteReader();
        var list = new List<T>();
        while (reader.Read()) list.Add(row(reader));
        return list;
    }

    public static string? Str(this SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);
    public static double? Dbl(this SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetDouble(i);

    private static SqliteCommand Command(SqliteConnection c, string sql, object?[] args)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        for (var i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("$" + i, args[i] ?? DBNull.Value);
        return cmd;
    }
}
