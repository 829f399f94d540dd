/*
 * Builds, reads and unpacks backup archives holding a JSON manifest, a recovery record and the
 * encrypted database, and tells them apart from older plaintext databases. Write first assembles
 * the manifest from the database's size and SHA-256 hash and attaches a MAC keyed by the data key.
 * It then writes the archive to a side file and confirms it through the same Read and
 * VerifyDatabase paths a restore uses, and only then moves it into place. A restore calls Read for
 * the manifest and recovery record, then ExtractDatabase, which checks the copied bytes against
 * that manifest.
 */
using Belvirel.Data;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace Belvirel.Security;

/// <summary>
/// A backup archive: a manifest, the recovery information and the encrypted database, each read
/// back and checked against the manifest after writing.
/// </summary>
internal static class BackupFile
{
    public const int CurrentFormat = 1;
    public const string Extension = ".apmdxbak";

    private const string ManifestEntry = "manifest.json";
    private const string DatabaseEntry = "belvirel.db";
    private const string RecoveryEntry = "recovery.json";
    /// <summary>
    /// Upper limit in bytes, 64 KiB, for the manifest and recovery entries read by ReadText.
    /// </summary>
    private const int MaxSmallEntry = 65536;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static BackupKind Detect(string path)
    {
        // The plaintext check runs first, so a readable database file is never opened as an
        // archive.
        if (Db.IsPlaintext(path))
        {
            return BackupKind.LegacyPlain;
        }

        try
        {
            using ZipArchive zip = ZipFile.OpenRead(path);
            // Both the manifest and the database entries must be present, but the recovery entry
            // is not checked here.
            return zip.GetEntry(ManifestEntry) == null || zip.GetEntry(DatabaseEntry) == null
                ? BackupKind.Unknown
                : BackupKind.Encrypted;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException or NotSupportedException)
        {
            return BackupKind.Unknown;
        }
    }

    public static BackupManifest Write(string destination, string encryptedDatabase, DataKey key,
        RecoveryRecord recovery, long schemaVersion)
    {
        var manifest = new BackupManifest
        {
            Product = "CyneDex",
            AppVersion = Brand.Version,
            Created = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            SchemaVersion = schemaVersion,
            KeyId = key.Id,
            DatabaseBytes = new FileInfo(encryptedDatabase).Length,
            DatabaseSha256 = Crypto.Sha256File(encryptedDatabase)
        };
        // The MAC is computed over the filled-in manifest, and the returned copy carries it.
        manifest = manifest with { Mac = manifest.ComputeMac(key) };

        // The archive is built beside the destination, so an existing backup there is left
        // untouched until the new one has passed every check.
        string partial = destination + ".partial";
        try
        {
            using (var file = new FileStream(partial, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                // leaveOpen keeps the file stream alive, so the archive's central directory is
                // written when the zip is disposed and Flush(true) can push everything to disk
                // before the file closes.
                using (var zip = new ZipArchive(file, ZipArchiveMode.Create, leaveOpen: true))
                {
                    AddText(zip, ManifestEntry, JsonSerializer.Serialize(manifest, Json));
                    AddText(zip, RecoveryEntry, recovery.ToJson());
                    zip.CreateEntryFromFile(encryptedDatabase, DatabaseEntry, CompressionLevel.NoCompression);
                }
                file.Flush(true);
            }

            // The manifest is a record, so this compares values: the manifest parsed back from the
            // file, MAC included, must equal the one written.
            if (Read(partial).Manifest != manifest)
            {
                throw new LabException("The backup could not be read back correctly after writing it.");
            }
            using (ZipArchive zip = ZipFile.OpenRead(partial))
            {
                // The database entry is hashed straight from the archive without extracting it.
                VerifyDatabase(zip, manifest);
            }

            // The overwrite flag replaces an older backup of the same name.
            File.Move(partial, destination, true);
            return manifest;
        }
        catch
        {
            // On any failure the partial file is removed and the original exception is rethrown.
            TryDelete(partial);
            throw;
        }
    }

    public static (BackupManifest Manifest, RecoveryRecord Recovery) Read(string path)
    {
        try
        {
            using ZipArchive zip = ZipFile.OpenRead(path);
            BackupManifest? manifest = JsonSerializer.Deserialize<BackupManifest>(ReadText(zip, ManifestEntry), Json);
            // A missing key id or database hash counts as an incomplete backup.
            if (manifest is null || manifest.KeyId.Length == 0 || manifest.DatabaseSha256.Length == 0)
            {
                throw new LabException("That file is not a complete CyneDex backup.");
            }
            // Older or equal format numbers are accepted; only a newer format is refused.
            if (manifest.Format > CurrentFormat)
            {
                throw new LabException("That backup was made by a newer version of CyneDex and cannot be restored by this version.");
            }
            RecoveryRecord recovery = RecoveryRecord.Parse(ReadText(zip, RecoveryEntry))
                ?? throw new LabException("That backup's recovery information is missing or damaged.");
            return (manifest, recovery);
        }
        catch (Exception e) when (e is InvalidDataException or JsonException)
        {
            throw new LabException("That backup file is damaged and cannot be read.");
        }
    }

    public static void ExtractDatabase(string path, BackupManifest manifest, string destination)
    {
        try
        {
            using ZipArchive zip = ZipFile.OpenRead(path);
            ZipArchiveEntry entry = zip.GetEntry(DatabaseEntry)
                ?? throw new LabException("That backup does not contain a database.");
            // Checking the declared length first refuses a mismatched entry before anything is
            // copied to disk.
            if (entry.Length != manifest.DatabaseBytes)
            {
                throw Damaged();
            }

            using (Stream source = entry.Open())
            using (var target = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                source.CopyTo(target);
            }

            // The extracted file is hashed again, and on a mismatch it is deleted so that no
            // unverified database is left at the destination.
            if (Crypto.Sha256File(destination) != manifest.DatabaseSha256)
            {
                TryDelete(destination);
                throw Damaged();
            }
        }
        catch (InvalidDataException)
        {
            TryDelete(destination);
            throw Damaged();
        }
    }

    private static void VerifyDatabase(ZipArchive zip, BackupManifest manifest)
    {
        ZipArchiveEntry entry = zip.GetEntry(DatabaseEntry) ?? throw Damaged();
        using Stream stream = entry.Open();
        // Both hashes come from Crypto.Sha256 as uppercase hex, so a plain string comparison is
        // enough.
        if (entry.Length != manifest.DatabaseBytes || Crypto.Sha256(stream) != manifest.DatabaseSha256)
        {
            throw Damaged();
        }
    }

    /// <summary>
    /// Returns the exception instead of throwing it, so callers can use it in throw expressions and
    /// after ??.
    /// </summary>
    private static LabException Damaged() =>
        new("That backup is damaged: its contents do not match its own checksum.");

    private static void AddText(ZipArchive zip, string name, string text)
    {
        using Stream stream = zip.CreateEntry(name, CompressionLevel.NoCompression).Open();
        // Encoding.GetBytes writes no byte-order mark, so the entry holds only the UTF-8 text.
        stream.Write(Encoding.UTF8.GetBytes(text));
    }

    private static string ReadText(ZipArchive zip, string name)
    {
        ZipArchiveEntry? entry = zip.GetEntry(name);
        // The size limit is applied before reading, so an oversized entry is refused without being
        // loaded.
        if (entry == null || entry.Length > MaxSmallEntry)
        {
            throw new LabException("That file is not a complete CyneDex backup.");
        }
        using var reader = new StreamReader(entry.Open(), Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private static void TryDelete(string path)
    {
        try
        {
            // Deleting a file that does not exist does not throw, so a partial file that was never
            // created is harmless.
            File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }
}
