/*
 * Thin wrappers over BouncyCastle's Argon2 and .NET's AES-GCM, HKDF, HMAC, SHA-256 and random
 * generator, used by the backup and key code. Seal and Open share one byte layout and must be
 * given the same key and associated data. Hashes and MACs are returned as uppercase hex strings,
 * which makes them plain strings that callers compare.
 */
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using System.Security.Cryptography;
using System.Text;

namespace Belvirel.Security;

/// <summary>The cryptographic primitives: Argon2id, AES-GCM, HKDF, HMAC and SHA-256.</summary>
internal static class Crypto
{
    private const int NonceBytes = 12;
    private const int TagBytes = 16;

    public static byte[] Random(int count) => RandomNumberGenerator.GetBytes(count);

    /// <summary>
    /// Produces a 32-byte Argon2id (version 1.3) key; cost.MemoryKiB is given in KiB, so the
    /// standard 65536 means 64 MiB.
    /// </summary>
    public static byte[] Argon2id(byte[] secret, byte[] salt, KdfCost cost)
    {
        var generator = new Argon2BytesGenerator();
        generator.Init(new Argon2Parameters.Builder(Argon2Parameters.Argon2id)
            .WithVersion(Argon2Parameters.Version13)
            .WithSalt(salt)
            .WithMemoryAsKB(cost.MemoryKiB)
            .WithIterations(cost.Iterations)
            .WithParallelism(cost.Parallelism)
            .Build());
        byte[] key = new byte[32];
        generator.GenerateBytes(secret, key);
        return key;
    }

    public static byte[] Seal(byte[] key, byte[] plaintext, byte[] associatedData)
    {
        // The layout is a 12-byte nonce, then ciphertext of the same length as the plaintext, then
        // a 16-byte tag; for 100 bytes of plaintext the result is 128 bytes.
        byte[] sealedData = new byte[NonceBytes + plaintext.Length + TagBytes];
        Span<byte> nonce = sealedData.AsSpan(0, NonceBytes);
        // Each call draws a fresh random nonce, so sealing the same plaintext twice gives
        // different output.
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagBytes);
        aes.Encrypt(nonce, plaintext,
            sealedData.AsSpan(NonceBytes, plaintext.Length),
            sealedData.AsSpan(NonceBytes + plaintext.Length),
            associatedData);
        return sealedData;
    }

    public static byte[] Open(byte[] key, byte[] sealedData, byte[] associatedData)
    {
        // Anything shorter than 28 bytes cannot hold a nonce and a tag; exactly 28 bytes opens to
        // an empty plaintext.
        if (sealedData.Length < NonceBytes + TagBytes)
        {
            throw new CryptographicException("The protected data is incomplete.");
        }
        int length = sealedData.Length - NonceBytes - TagBytes;
        byte[] plaintext = new byte[length];
        using var aes = new AesGcm(key, TagBytes);
        // Decrypt throws a CryptographicException if the key, the data or the associated data does
        // not match.
        aes.Decrypt(sealedData.AsSpan(0, NonceBytes),
            sealedData.AsSpan(NonceBytes, length),
            sealedData.AsSpan(NonceBytes + length),
            plaintext,
            associatedData);
        return plaintext;
    }

    /// <summary>
    /// Uses HKDF-SHA256 with no salt and the UTF-8 purpose string as info, giving a separate
    /// 32-byte key for each purpose.
    /// </summary>
    public static byte[] Subkey(byte[] key, string purpose) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, key, 32, null, Encoding.UTF8.GetBytes(purpose));

    public static string Mac(byte[] key, string text) =>
        Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// Returns false when the lengths differ; for equal lengths the comparison takes the same time
    /// wherever the texts differ.
    /// </summary>
    public static bool SameText(string a, string b) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    /// <summary>
    /// Hashes from the stream's current position to its end and returns 64 uppercase hex
    /// characters.
    /// </summary>
    public static string Sha256(Stream stream) => Convert.ToHexString(SHA256.HashData(stream));

    public static string Sha256File(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Sha256(stream);
    }

    /// <summary>
    /// Null is accepted and ignored, so callers can zero buffers that may never have been assigned.
    /// </summary>
    public static void Zero(byte[]? data)
    {
        if (data != null)
        {
            CryptographicOperations.ZeroMemory(data);
        }
    }
}
