using System.Security.Cryptography;
using System.Text;
using Belvirel.Data;
using Belvirel.Security;

namespace Belvirel.Backup;

/// <summary>
/// A transport-export is a protected backup that can leave the machine
/// (USB, cloud drive, email). It uses its OWN password. The inner bytes are
/// the already-encrypted backup, so the transport layer adds a second
/// envelope and is checked (tag + round-trip) before the file gets its
/// final name — no export ever exists in a broken form.
/// </summary>
internal static class TransportExport
{
    public const string Extension = ".apmdxexport";
    /// <summary>
    /// Written as the ASCII header and also passed as GCM associated data (UTF-8 gives the same
    /// bytes), so an altered header fails the tag check.
    /// </summary>
    private const string Magic = "APMDXEXP1";
    private const int SaltBytes = 16;
    private const int NonceBytes = 12;
    private const int TagBytes = 16;

    public static void Write(string destination, string encryptedBackupPath, string password)
    {
        // Length counts UTF-16 chars, not bytes.
        if (password.Length < 8)
        {
            throw new LabException("Choose an export password of at least 8 characters.");
        }
        if (BackupFile.Detect(encryptedBackupPath) != BackupKind.Encrypted)
        {
            throw new LabException("Only a verified encrypted backup can be packed for transport.");
        }

        var inner = File.ReadAllBytes(encryptedBackupPath);
        var salt = Crypto.Random(SaltBytes);
        var key = Derive(password, salt);
        try
        {
            // Each export gets a fresh nonce, and a fresh salt gives a fresh key too.
            var nonce = new byte[NonceBytes];
            RandomNumberGenerator.Fill(nonce);
            using var gcm = new AesGcm(key, TagBytes);
            var cipher = new byte[inner.Length];
            var tag = new byte[TagBytes];
            gcm.Encrypt(nonce, inner, cipher, tag, Encoding.UTF8.GetBytes(Magic));

            // File layout is magic(9) | salt(16) | nonce(12) | cipher | tag(16). For example, a
            // 1000-byte backup gives a 1053-byte export.
            var blob = new byte[NonceBytes + cipher.Length + TagBytes];
            Array.Copy(nonce, 0, blob, 0, NonceBytes);
            Array.Copy(cipher, 0, blob, NonceBytes, cipher.Length);
            Array.Copy(tag, 0, blob, NonceBytes + cipher.Length, TagBytes);

            // Build completely at a sibling temp path, prove it decrypts,
            // then move it to the user-visible name.
            var temp = destination + ".partial";
            try
            {
                using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    stream.Write(Encoding.ASCII.GetBytes(Magic));
                    stream.Write(salt);
                    stream.Write(blob);
                    // Forces the bytes to storage before the read-back and the rename.
                    stream.Flush(flushToDisk: true);
                }
                // Decrypting the written temp file with the same password proves it authenticates.
                // A failure throws into the catch, which deletes the temp file.
                Crypto.Zero(Unlock(temp, password));   // checked read-back
                // An existing export at the destination is replaced only after the new one has
                // passed the check.
                File.Move(temp, destination, overwrite: true);
            }
            catch
            {
                // A failed cleanup is swallowed so the original exception still propagates.
                try { File.Delete(temp); } catch { }
                throw;
            }
        }
        finally
        {
            Crypto.Zero(key);
            CryptographicOperations.ZeroMemory(inner);
        }
    }

    /// <summary>The inner encrypted backup bytes. GCM-checked.</summary>
    public static byte[] Unlock(string exportPath, string password)
    {
        var data = File.ReadAllBytes(exportPath);
        var magic = Encoding.ASCII.GetBytes(Magic);
        // The minimum is the header plus at least one ciphertext byte: 9+16+12+16+1 = 54 bytes.
        // This rejects an empty payload.
        if (data.Length < magic.Length + SaltBytes + NonceBytes + TagBytes + 1)
        {
            throw new LabException("That export file is incomplete.");
        }
        if (!CryptographicOperations.FixedTimeEquals(data.AsSpan(0, magic.Length), magic))
        {
            throw new LabException("That file is not an CyneDex password-protected export.");
        }

        var salt = data.AsSpan(magic.Length, SaltBytes).ToArray();
        var blob = data.AsSpan(magic.Length + SaltBytes).ToArray();
        var key = Derive(password, salt);
        try
        {
            // The blob is everything after the salt, so the cipher length is the blob length minus
            // 28.
            var cipherLength = blob.Length - NonceBytes - TagBytes;
            var plain = new byte[cipherLength];
            using var gcm = new AesGcm(key, TagBytes);
            gcm.Decrypt(
                blob.AsSpan(0, NonceBytes),
                blob.AsSpan(NonceBytes, cipherLength),
                blob.AsSpan(NonceBytes + cipherLength),
                plain,
                Encoding.UTF8.GetBytes(Magic));
            return plain;
        }
        catch (CryptographicException)
        {
            // GCM cannot tell a wrong key from altered bytes, so both cases get one message.
            throw new LabException("Wrong export password, or the export file is damaged.");
        }
        finally
        {
            // The returned plaintext is the caller's to zero.
            Crypto.Zero(key);
        }
    }

    /// <summary>Unlock to a temp .apmdxbak the normal restore/verify path reads.</summary>
    public static string UnlockToTempBackup(string exportPath, string password)
    {
        // On success the caller owns the returned temp path and must delete it.
        var inner = Unlock(exportPath, password);
        var temp = Path.Combine(
            Path.GetTempPath(),
            "CyneDex-export-" + Guid.NewGuid().ToString("N") + ".apmdxbak");
        try
        {
            File.WriteAllBytes(temp, inner);
            if (BackupFile.Detect(temp) != BackupKind.Encrypted)
            {
                // Deleted before throwing so unusable content is not left in the temp folder.
                File.Delete(temp);
                throw new LabException("The export unlocked, but its contents are not a valid backup.");
            }
            // Full verify through the normal backup read path.
            BackupFile.Read(temp);
            return temp;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(inner);
        }
    }

    /// <summary>Argon2id, 64 MiB / 3 iterations / 1 lane.</summary>
    private static byte[] Derive(string password, byte[] salt)
    {
        var pw = Encoding.UTF8.GetBytes(password);
        try
        {
            var generator = new Org.BouncyCastle.Crypto.Generators.Argon2BytesGenerator();
            generator.Init(new Org.BouncyCastle.Crypto.Parameters.Argon2Parameters.Builder(
                Org.BouncyCastle.Crypto.Parameters.Argon2Parameters.Argon2id)
                .WithVersion(Org.BouncyCastle.Crypto.Parameters.Argon2Parameters.Version13)
                .WithSalt(salt)
                .WithMemoryAsKB(64 * 1024)
                .WithIterations(3)
                .WithParallelism(1)
                .Build());
            // A 32-byte key selects AES-256 for AesGcm.
            var key = new byte[32];
            generator.GenerateBytes(pw, key);
            return key;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pw);
        }
    }
}
