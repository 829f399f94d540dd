/*
 * Encrypts and decrypts a byte payload with a key stretched from a passphrase, so key material can
 * be kept in a file. Seal and Open share one layout (salt, then nonce, then ciphertext, then tag)
 * and bind a purpose string as associated data, so Open needs the same passphrase and purpose that
 * Seal used. Each call derives its own key with Argon2id and wipes it afterwards.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;

namespace Cynedex.Licensing;

/// <summary>AES-GCM sealed storage for the licence master key material on disk.</summary>
public static class SecretBox
{
    const int NonceBytes = 12;
    const int TagBytes = 16;
    const int SaltBytes = 16;

    public static byte[] Seal(string passphrase, byte[] plaintext, string purpose)
    {
        // A fresh random salt and nonce are drawn on every call, so sealing the same input twice
        // gives different blobs; e.g. 32 plaintext bytes produce 16 + 12 + 32 + 16 = 76 bytes.
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var key = Derive(passphrase, salt);
        try
        {
            var output = new byte[NonceBytes + plaintext.Length + TagBytes];
            var nonce = output.AsSpan(0, NonceBytes);
            RandomNumberGenerator.Fill(nonce);

            using var gcm = new AesGcm(key, TagBytes);
            // The purpose bytes are authenticated but not stored, so opening with a different
            // purpose fails the tag check.
            gcm.Encrypt(nonce, plaintext, output.AsSpan(NonceBytes, plaintext.Length), output.AsSpan(NonceBytes + plaintext.Length), Encoding.UTF8.GetBytes(purpose));

            var blob = new byte[SaltBytes + output.Length];
            Buffer.BlockCopy(salt, 0, blob, 0, SaltBytes);
            Buffer.BlockCopy(output, 0, blob, SaltBytes, output.Length);
            return blob;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    public static byte[] Open(string passphrase, byte[] sealedWithSalt, string purpose)
    {
        // The minimum is 44 bytes, which holds an empty plaintext; shorter input would make the
        // ciphertext length negative.
        if (sealedWithSalt.Length < SaltBytes + NonceBytes + TagBytes)
            throw new CryptographicException("The protected key file is incomplete.");

        var salt = sealedWithSalt.AsSpan(0, SaltBytes).ToArray();
        var payload = sealedWithSalt.AsSpan(SaltBytes).ToArray();
        var key = Derive(passphrase, salt);
        try
        {
            var cipherAndTag = payload.Length - NonceBytes - TagBytes;
            var plain = new byte[cipherAndTag];
            using var gcm = new AesGcm(key, TagBytes);
            // A wrong passphrase, a wrong purpose or any altered byte makes Decrypt throw a
            // CryptographicException-derived error, and no plaintext is returned.
            gcm.Decrypt(
                payload.AsSpan(0, NonceBytes),
                payload.AsSpan(NonceBytes, cipherAndTag),
                payload.AsSpan(NonceBytes + cipherAndTag),
                plain,
                Encoding.UTF8.GetBytes(purpose));
            return plain;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    static byte[] Derive(string passphrase, byte[] salt)
    {
        // Password and salt bytes only — never log or copy elsewhere.
        var pass = Encoding.UTF8.GetBytes(passphrase);
        try
        {
            // Argon2id with 64 MiB of memory, 3 passes and one lane yields a 32-byte key for
            // AES-256; changing any parameter makes existing blobs impossible to open.
            var generator = new Argon2BytesGenerator();
            generator.Init(new Argon2Parameters.Builder(Argon2Parameters.Argon2id)
                .WithVersion(Argon2Parameters.Version13)
                .WithSalt(salt)
                .WithMemoryAsKB(64 * 1024)
                .WithIterations(3)
                .WithParallelism(1)
                .Build());
            var key = new byte[32];
            generator.GenerateBytes(pass, key);
            return key;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pass);
        }
    }
}
