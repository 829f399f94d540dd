using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Belvirel.Data;

/// <summary>The single gateway to the laboratory engine's SQLite database.</summary>
/// <remarks>
/// Encryption (SQLCipher flavour) is selected by passing a 32-byte raw key; the same class
/// otherwise.
/// </remarks>
public sealed class Db
{
    public const string DateFormat = "yyyy-MM-dd HH:mm:ss";
    public const int KeyBytes = 32;
    /// <summary>
    /// Added to every file URI, so every open and every VACUUM INTO target uses the same cipher
    /// settings.
    /// </summary>
    private const string CipherQuery = "cipher=sqlcipher&legacy=4";

    private readonly string _connectionString;

    public string FilePath { get; }
    public bool IsEncrypted { get; }

    /// <summary>
    /// The connection string is built once and shared by every pooled session. IsEncrypted only
    /// records whether a key was passed.
    /// </summary>
    public Db(string filePath, byte[]? key = null)
    {
        FilePath = filePath;
        IsEncrypted = key is not null;
        _connectionString = ConnectionString(filePath, key, readOnly: false, pooling: true);
        Schema.Apply(this);
    }

    public Session Read() => new(Open(), transactional: false);
    public Session Begin() => new(Open(), transactional: true);

    /// <summary>A connection with every cross-client setting applied.</summary>
    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        try
        {
            connection.Open();
            Harden(connection);
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>Copies the live database atomically with <c>VACUUM INTO</c>.</summary>
    public void BackupTo(string destination)
    {
        // VACUUM INTO fails when the target exists and is not empty, so any old copy is deleted
        // first.
        if (File.Exists(destination)) File.Delete(destination);
        using var session = Read();
        session.Exec("VACUUM INTO $dest", ("$dest", FileUri(destination)));
    }

    /// <summary>Drops every pooled OS handle — required before the files can be replaced.</summary>
    public static void ReleaseFiles() => SqliteConnection.ClearAllPools();

    /// <summary>True when the file starts with the plain SQLite 3 magic header.</summary>
    /// <remarks>
    /// An encrypted database has no usable header, so this tells a plain file from an
    /// encrypted one.
    /// </remarks>
    public static bool IsPlaintext(string path)
    {
        // Files shorter than the 16-byte header, or ones that cannot be read, count as not
        // plaintext. FileShare.ReadWrite lets the check run while the database is open elsewhere.
        try
        {
            var header = new byte[PlainHeader.Length];
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) != header.Length)
            {
                return false;
            }

            return header.AsSpan().SequenceEqual(PlainHeader);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>True when the file opens and decrypts with this key.</summary>
    public static bool Opens(string path, byte[] key)
    {
        // A wrong key only shows up when a page is read, so the query forces a read. Only
        // SqliteException maps to false; a key that is not 32 bytes still throws
        // ArgumentException.
        if (!File.Exists(path)) return false;
        try
        {
            using var connection = OpenDirect(path, key, readOnly: true);
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM sqlite_master";
            command.ExecuteScalar();
            return true;
        }
        catch (SqliteException) { return false; }
    }

    public static long ReadUserVersion(string path, byte[]? key)
    {
        // A missing file reports version 0. Open or key failures propagate, unlike in IsUsable.
        if (!File.Exists(path))
        {
            return 0;
        }

        using var connection = OpenDirect(path, key, readOnly: true);
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA user_version";
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// True when the file opens with this key, has a known schema version and holds the
    /// core tables; a wrong key or a corrupt or foreign image yields false.
    /// </summary>
    public static bool IsUsable(string path, byte[]? key)
    {
        if (!File.Exists(path)) return false;
        try
        {
            using var connection = OpenDirect(path, key, readOnly: true);
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA user_version";
            var version = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            // Only schema versions 1 to 17 are accepted; 0 means the file was never initialised.
            if (version is < 1 or > Schema.Version) return false;

            command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table'"
                                  + " AND name IN ('settings', 'patients', 'orders', 'order_tests')";
            // All four core tables must be present.
            return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) == 4;
        }
        catch (SqliteException)
        {
            return false;
        }
    }

    /// <summary>
    /// Writes a new file at <paramref name="destination"/>, keyed with
    /// <paramref name="destinationKey"/>, reading the source with
    /// <paramref name="sourceKey"/> — which may be null for a plain file.
    /// </summary>
    internal static void CopyEncrypted(string source, byte[]? sourceKey, string destination, byte[] destinationKey)
    {
        if (File.Exists(destination)) File.Delete(destination);
        using var connection = OpenDirect(source, sourceKey, readOnly: true);
        using var command = connection.CreateCommand();
        command.CommandText = "VACUUM INTO $dest";
        // The destination key goes into the URI as hex of the ASCII text "x'…'", the same raw form
        // ConnectionString uses. 32 bytes give 67 characters, which give 134 hex digits.
        var hex = Convert.ToHexString(System.Text.Encoding.ASCII.GetBytes(RawKey(destinationKey)));
        command.Parameters.AddWithValue("$dest", FileUri(destination) + "&hexkey=" + hex);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Pooling is off so that disposing closes the OS handle, letting callers replace or delete the
    /// file afterwards.
    /// </summary>
    internal static SqliteConnection OpenDirect(string path, byte[]? key, bool readOnly)
    {
        var connection = new SqliteConnection(ConnectionString(path, key, readOnly, pooling: false));
        try
        {
            connection.Open();
            Harden(connection);
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    private static void Harden(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        // Temporary tables and indices stay in memory instead of temp files, and freed content is
        // overwritten rather than left on disk.
        command.CommandText = "PRAGMA temp_store = MEMORY; PRAGMA secure_delete = ON;";
        command.ExecuteNonQuery();
    }

    private static string ConnectionString(string path, byte[]? key, bool readOnly, bool pooling)
    {
        // Foreign keys are enforced on every connection. ReadWriteCreate creates a missing file.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = FileUri(path),
            ForeignKeys = true,
            Pooling = pooling,
            Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate,
        };
        if (key is not null)
        {
            // The key travels in the URI, as in CopyEncrypted: a Password makes the provider run a
            // statement before its PRAGMA key, which an existing encrypted file refuses.
            builder.DataSource += "&hexkey=" + Convert.ToHexString(System.Text.Encoding.ASCII.GetBytes(RawKey(key)));
        }
        return builder.ToString();
    }

    private static string RawKey(byte[] key)
    {
        if (key.Length != KeyBytes)
        {
            throw new ArgumentException("A database key must be 32 bytes.", nameof(key));
        }

        // The x'…' form makes SQLCipher use the 64 hex digits as the raw key and skip passphrase
        // derivation.
        return "x'" + Convert.ToHexString(key) + "'";
    }

    /// <summary>
    /// A file URI that carries the cipher parameters as URI parameters.
    /// </summary>
    private static string FileUri(string path)
    {
        var normalized = Path.GetFullPath(path).Replace('\\', '/');
        // Percent-encode each component but keep the separators and drive letter.
        var encoded = string.Join("/", normalized.Split('/').Select((part, i) =>
            i == 0 ? part : Uri.EscapeDataString(part)));
        return (normalized.StartsWith("//", StringComparison.Ordinal) ? "file://" : "file:///") + encoded
               + "?" + CipherQuery;
    }

    /// <summary>
    /// 16 bytes, including the trailing NUL.
    /// </summary>
    private static readonly byte[] PlainHeader = "SQLite format 3\0"u8.ToArray();
}
