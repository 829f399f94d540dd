using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Belvirel.Data;

namespace Belvirel.Security;

/// <summary>
/// A canonical fingerprint of a database file: everything a user would notice if the
/// two files differed — schema, records, which table is which — and nothing that differs
/// on its own (page layout, free space, the file's name).
/// </summary>
internal sealed record DbSnapshot(long UserVersion, string SchemaHash, int SchemaObjects, IReadOnlyList<TableSnapshot> Tables)
{
    /// <summary>How many records the database holds in all.</summary>
    public long TotalRows => Tables.Sum(t => t.Rows);

    /// <summary>Fingerprints the database at <paramref name="path"/>, decrypting it with <paramref name="key"/>.</summary>
    /// <exception cref="LabException">The file is not a readable, intact database.</exception>
    public static DbSnapshot Take(string path, byte[] key)
    {
        using var connection = Db.OpenDirect(path, key, true);

        var integrity = Rows(connection, "PRAGMA integrity_check", r => r.GetString(0));
        if (integrity is not ["ok"])
            throw new LabException("The database failed its integrity check:\n\n" + string.Join("\n", integrity.Take(5)));

        // foreign_key_check returns one row per dangling reference, and column 0 names the table
        // that holds it. Distinct keeps each table to one mention.
        var dangling = Rows(connection, "PRAGMA foreign_key_check", r => r.GetString(0));
        if (dangling is not null && dangling.Count > 0)
            throw new LabException("The database has records that point to missing records in: "
                + string.Join(", ", dangling.Distinct()));

        var version = Convert.ToInt64(Scalar(connection, "PRAGMA user_version"), CultureInfo.InvariantCulture);

        using var schema = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var objects = 0;
        var tables = new List<string>();
        using (var command = connection.CreateCommand())
        {
            // Sorting by type and name makes the hash independent of the order objects were
            // created in. The sql text is included, so any change to a definition changes the
            // hash. rootpage is left out because it moves with page layout.
            command.CommandText = "SELECT type, name, tbl_name, sql FROM sqlite_master ORDER BY type, name";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                objects++;
                for (var i = 0; i < reader.FieldCount; i++) Append(schema, reader.GetValue(i));
                // Internal sqlite_ tables count toward the schema hash through their sqlite_master
                // rows, but their own rows are not fingerprinted.
                if (reader.GetString(0) == "table" && !reader.GetString(1).StartsWith("sqlite_", StringComparison.Ordinal))
                    tables.Add(reader.GetString(1));
            }
        }

        // The table list stays in name order from the query above. DifferenceFrom depends on that
        // order to pair tables by position.
        var contents = tables.Select(table => Table(connection, table)).ToList();
        return new DbSnapshot(version, Convert.ToHexString(schema.GetHashAndReset()), objects, contents);
    }

    /// <summary>What differs between this database and <paramref name="other"/>; <c>null</c> if nothing does.</summary>
    public string? DifferenceFrom(DbSnapshot other)
    {
        if (UserVersion != other.UserVersion) return "the schema version differs";
        if (SchemaHash != other.SchemaHash || SchemaObjects != other.SchemaObjects) return "the tables or indexes differ";
        // Zip stops at the shorter list, so without this count check extra tables on either side
        // would go unnoticed.
        if (Tables.Count != other.Tables.Count) return "the number of tables differs";
        foreach (var (mine, theirs) in Tables.Zip(other.Tables))
        {
            if (mine.Name != theirs.Name) return "the tables differ";
            if (mine.Rows != theirs.Rows) return $"table '{mine.Name}' has {mine.Rows} records in one file and {theirs.Rows} in the other";
            if (mine.Hash != theirs.Hash) return $"the contents of table '{mine.Name}' differ";
        }
        return null;
    }

    /// <summary>
    /// One table's records, hashed in rowid order, or ordered by all their columns where the
    /// table has no rowid.
    /// </summary>
    private static TableSnapshot Table(SqliteConnection connection, string table)
    {
        // Doubling embedded double quotes keeps a table name containing one a single identifier.
        var quoted = "\"" + table.Replace("\"", "\"\"") + "\"";

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long rows = 0;
        using var command = connection.CreateCommand();
        // Ordering by rowid makes the hash independent of the query plan and of where rows sit in
        // the file.
        command.CommandText = "SELECT * FROM " + quoted + " ORDER BY rowid";
        SqliteDataReader reader;
        try
        {
            reader = command.ExecuteReader();
        }
        catch (SqliteException)
        {
            // A WITHOUT ROWID table has no rowid to order by; every column in turn gives each row
            // one place.
            var columns = Rows(connection, "PRAGMA table_info(" + quoted + ")", r => r.GetInt32(0)).Count;
            command.CommandText = "SELECT * FROM " + quoted + " ORDER BY " + string.Join(", ", Enumerable.Range(1, columns));
            reader = command.ExecuteReader();
        }
        // This disposes whichever reader succeeded, from the first query or from the fallback.
        using (reader)
        {
            while (reader.Read())
            {
                rows++;
                for (var i = 0; i < reader.FieldCount; i++) Append(hash, reader.GetValue(i));
            }
        }
        return new TableSnapshot(table, rows, Convert.ToHexString(hash.GetHashAndReset()));
    }

    /// <summary>What each value is, and what it is, in an unambiguous and unchanging form.</summary>
    private static void Append(IncrementalHash hash, object? value)
    {
        // The tag keeps types apart, so integer 1, real 1.0 and text "1" hash differently. Numbers
        // go in the machine's byte order.
        var (tag, bytes) = value switch
        {
            DBNull            => ((byte)0, Array.Empty<byte>()),
            long number       => ((byte)1, BitConverter.GetBytes(number)),
            double real       => ((byte)2, BitConverter.GetBytes(real)),
            string text       => ((byte)3, Encoding.UTF8.GetBytes(text)),
            byte[] blob       => ((byte)4, blob),
            _                 => ((byte)5, Encoding.UTF8.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "")),
        };
        // The length goes in too, so that no two different sets of the columns can hash alike.
        hash.AppendData(stackalloc byte[] { tag });
        // The length is a 4-byte int. Text "ab" then "c" hashes as 3,2,"ab",3,1,"c", and "a" then
        // "bc" as 3,1,"a",3,2,"bc", so the two differ.
        hash.AppendData(BitConverter.GetBytes(bytes.Length));
        hash.AppendData(bytes);
    }

    private static object? Scalar(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar();
    }

    private static List<T> Rows<T>(SqliteConnection connection, string sql, Func<SqliteDataReader, T> map)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var rows = new List<T>();
        while (reader.Read()) rows.Add(map(reader));
        return rows;
    }
}
