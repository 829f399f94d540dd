/*
 * Wraps one SQLite connection, optionally with a transaction begun when the session is built.
 * Exec, Scalar and Query each create and dispose their own command through one helper. That helper
 * attaches the current transaction and converts arguments: null becomes DBNull, decimal becomes
 * double, DateTime becomes "yyyy-MM-dd HH:mm:ss" text and bool becomes 1 or 0. Writes persist only
 * if Commit runs before Dispose, because disposing an uncommitted SqliteTransaction rolls it back.
 * The reader extensions read values back in these same forms, mapping SQL NULL to "", 0, false or
 * null.
 */
using Microsoft.Data.Sqlite;
using System.Data;
using System.Globalization;

namespace Belvirel.Data;

/// <summary>A short-lived database session. Owns the connection and the transaction.</summary>
public sealed class Session : IDisposable
{
    private readonly SqliteConnection _connection;
    private SqliteTransaction? _transaction;

    /// <summary>
    /// If BeginTransaction throws, no Session exists to dispose the connection, so it is disposed
    /// here before rethrowing.
    /// </summary>
    internal Session(SqliteConnection connection, bool transactional)
    {
        _connection = connection;
        if (!transactional) return;
        try { _transaction = connection.BeginTransaction(); }
        catch { connection.Dispose(); throw; }
    }

    private SqliteCommand Command(string sql, params (string Name, object? Value)[] args)
    {
        var command = _connection.CreateCommand();
        command.CommandText = sql;
        command.Transaction = _transaction;
        foreach (var (name, value) in args)
            command.Parameters.AddWithValue(name, ToDb(value));
        return command;
    }

    /// <summary>
    /// Decimals are stored as doubles, so 19.99m may read back as a nearby double. Money rounds it
    /// back to 19.99. DateTime text uses the exact pattern that Date and NDate parse.
    /// </summary>
    private static object ToDb(object? value) => value switch
    {
        null => DBNull.Value,
        decimal m => (double)m,
        DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        bool b => b ? 1 : 0,
        _ => value,
    };

    /// <summary>Executes a statement and returns the number of affected rows.</summary>
    public int Exec(string sql, params (string Name, object? Value)[] args)
    {
        using var cmd = Command(sql, args);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>Returns a single scalar value, or the default value when the result is null.</summary>
    public T? Scalar<T>(string sql, params (string Name, object? Value)[] args)
    {
        using var cmd = Command(sql, args);
        var value = cmd.ExecuteScalar();
        if (value is null || value is DBNull) return default;
        // Convert.ChangeType cannot target Nullable<T>, so for T = long? it converts to long.
        // SQLite returns integers as Int64, and Scalar<int> narrows them here.
        var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        return (T?)Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
    }

    /// <summary>Returns every row mapped through <paramref name="map"/>.</summary>
    public List<T> Query<T>(string sql, Func<SqliteDataReader, T> map, params (string Name, object? Value)[] args)
    {
        using var cmd = Command(sql, args);
        using var reader = cmd.ExecuteReader();
        var results = new List<T>();
        while (reader.Read()) results.Add(map(reader));
        return results;
    }

    /// <summary>The row id of the last inserted record.</summary>
    public long LastId() => Scalar<long>("SELECT last_insert_rowid()");

    /// <summary>Commits the active transaction (no-op for read sessions).</summary>
    public void Commit()
    {
        // Clearing the field makes a later Commit or Dispose a no-op for the transaction.
        _transaction?.Commit();
        _transaction?.Dispose();
        _transaction = null;
    }

    public void Dispose()
    {
        _transaction?.Dispose();
        _connection.Dispose();
    }
}

internal static class ReaderExtensions
{
    public static string Str(this SqliteDataReader r, string column)
    {
        var i = r.GetOrdinal(column);
        return r.IsDBNull(i) ? "" : r.GetString(i);
    }

    public static string? NStr(this SqliteDataReader r, string column)
    {
        var i = r.GetOrdinal(column);
        return r.IsDBNull(i) ? null : r.GetString(i);
    }

    public static long Long(this SqliteDataReader r, string column)
    {
        var i = r.GetOrdinal(column);
        return r.IsDBNull(i) ? 0 : r.GetInt64(i);
    }

    public static int Int(this SqliteDataReader r, string column) => (int)r.Long(column);

    public static bool Bool(this SqliteDataReader r, string column) => r.Long(column) != 0;

    public static decimal Money(this SqliteDataReader r, string column)
    {
        var i = r.GetOrdinal(column);
        // Rounding to two places absorbs the double error introduced by ToDb. NULL gives 0m here,
        // while NDec keeps null and does not round.
        return r.IsDBNull(i) ? 0m : Math.Round((decimal)r.GetDouble(i), 2);
    }

    public static decimal? NDec(this SqliteDataReader r, string column)
    {
        var i = r.GetOrdinal(column);
        return r.IsDBNull(i) ? null : (decimal)r.GetDouble(i);
    }

    /// <summary>
    /// A NULL column comes back from Str as "", and ParseExact throws FormatException on it, so
    /// nullable columns need NDate.
    /// </summary>
    public static DateTime Date(this SqliteDataReader r, string column) =>
        DateTime.ParseExact(r.Str(column), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    public static DateTime? NDate(this SqliteDataReader r, string column) =>
        r.NStr(column) is { } s ? DateTime.ParseExact(s, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : null;
}
