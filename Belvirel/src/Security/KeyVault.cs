using Belvirel.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Belvirel.Security;

/// <summary>
/// The database key, kept on this computer, and the record of the Recovery Key that can
/// open it again.
/// </summary>
/// <remarks>
/// The key is kept protected by Windows for the current user, so the program can read it on
/// every start. The Recovery Key (<see cref="RecoveryRecord"/>) holds the same key wrapped by
/// a key derived from the Recovery Key alone.
/// </remarks>
internal sealed class KeyVault(string directory)
{
    /// <summary>The vault on this computer, and the Recovery Key that goes with it.</summary>
    public const string VaultFile = "vault.bin";
    public const string RecoveryFile = "recovery.json";
    /// <summary>
    /// The key and Recovery Key that have not been committed to the database yet. Only ever
    /// transient: <see cref="Promote"/> or <see cref="DiscardPending"/> leaves neither behind.
    /// </summary>
    public const string PendingVaultFile = "vault.new";
    public const string PendingRecoveryFile = "recovery.new";

    // Along with the name, so that no other program reads a file with none of this in it.
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("APMDXKV1");
    /// <summary>What Windows is told the key is for, so that it cannot serve anything else.</summary>
    private static readonly byte[] Purpose = Encoding.ASCII.GetBytes("APMDx key vault v1");

    public string Directory { get; } = directory;

    /// <summary>The key on this computer, exactly as it was saved; <c>null</c> if there is none.</summary>
    public DataKey? LoadKey(string file = VaultFile)
    {
        try
        {
            var stored = File.ReadAllBytes(PathOf(file));
            // A file without the prefix, or with nothing after it, is treated as holding no key,
            // and Windows is never asked to unprotect it.
            if (stored.Length <= Magic.Length || !stored.AsSpan(0, Magic.Length).SequenceEqual(Magic)) return null;

            // The entropy and scope must match SaveKey. Another user's file or a changed Purpose
            // throws CryptographicException, which is caught and gives null.
            var inner = ProtectedData.Unprotect(stored[Magic.Length..], Purpose, DataProtectionScope.CurrentUser);
            // The layout is [id length][ASCII id][32 key bytes]. A 16-character hex id gives 1 +
            // 16 + 32 = 49 bytes. An empty payload throws IndexOutOfRangeException here, which is
            // caught.
            var length = inner[0];
            if (inner.Length != 1 + length + Db.KeyBytes) return null;

            return new DataKey(Encoding.ASCII.GetString(inner, 1, length), inner[(1 + length)..]);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException
            or IndexOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Keeps the key on this computer. Written to a file of its own first, so that it is never
    /// replaced in a second where the computer stops — the old one is kept until the new is
    /// safely there. <paramref name="file"/> may name the pending file of a key that has
    /// not been committed to the database yet (see <see cref="PendingVaultFile"/>).
    /// </summary>
    public void SaveKey(DataKey key, string file = VaultFile)
    {
        var idBytes = Encoding.ASCII.GetBytes(key.Id);
        var inner = new byte[1 + idBytes.Length + key.Bytes.Length];
        // checked makes an id longer than 255 bytes throw OverflowException instead of wrapping
        // into a wrong length byte.
        inner[0] = checked((byte)idBytes.Length);
        idBytes.CopyTo(inner, 1);
        key.Bytes.CopyTo(inner, 1 + idBytes.Length);

        try
        {
            var protectedBytes = ProtectedData.Protect(inner, Purpose, DataProtectionScope.CurrentUser);
            WriteAtomically(PathOf(file), [.. Magic, .. protectedBytes]);
        }
        finally
        {
            // The plaintext copy is cleared even when Protect or the write fails.
            Crypto.Zero(inner);
        }
    }

    public RecoveryRecord? LoadRecovery(string file = RecoveryFile)
    {
        try
        {
            var info = new FileInfo(PathOf(file));
            // A missing file, or one over 64 KiB, gives null without being read.
            return info.Exists && info.Length <= 64 * 1024 ? RecoveryRecord.Parse(File.ReadAllText(info.FullName)) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void SaveRecovery(RecoveryRecord record, string file = RecoveryFile)
        => WriteAtomically(PathOf(file), Encoding.UTF8.GetBytes(record.ToJson()));

    /// <summary>Makes a pending key (and Recovery Key) the one this computer keeps.</summary>
    public void Promote()
    {
        // Recovery moves before vault. If this stops between the two moves, recovery.json already
        // belongs to the new key while vault.bin still holds the old one. A missing pending file
        // is skipped, so running this again only completes what was left.
        if (File.Exists(PathOf(PendingRecoveryFile)))
            File.Move(PathOf(PendingRecoveryFile), PathOf(RecoveryFile), overwrite: true);
        if (File.Exists(PathOf(PendingVaultFile)))
            File.Move(PathOf(PendingVaultFile), PathOf(VaultFile), overwrite: true);
    }

    /// <summary>Removes a pending key that will not be kept after all.</summary>
    public void DiscardPending()
    {
        // File.Delete does not throw when the file is absent, so this is harmless when nothing is
        // pending.
        File.Delete(PathOf(PendingVaultFile));
        File.Delete(PathOf(PendingRecoveryFile));
    }

    public string PathOf(string file) => Path.Combine(Directory, file);

    private void WriteAtomically(string path, byte[] data)
    {
        System.IO.Directory.CreateDirectory(Directory);
        // The temporary file sits beside the target, so the final move is a rename on the same
        // volume.
        var tmp = path + ".tmp";
        using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(data);
            // The data must reach the disk before the rename. Otherwise a crash could leave the
            // new name pointing at an empty or partial file.
            stream.Flush(flushToDisk: true);
        }
        File.Move(tmp, path, overwrite: true);
    }
}
