/*
 * Wraps BouncyCastle Ed25519 to generate key pairs and to sign and verify messages with raw
 * 32-byte keys and 64-byte signatures. It also converts keys to and from Base64 and wipes key
 * buffers. A wrongly sized private key makes Sign throw. A wrongly sized key or signature makes
 * Verify return false instead.
 */
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Cynedex.Licensing;

/// <summary>
/// Ed25519 key handling on top of BouncyCastle. Keys are exchanged as raw 32-byte values in Base64.
/// </summary>
public static class Ed25519Keys
{
    public const int PublicKeyBytes = 32;
    public const int PrivateKeyBytes = 32;
    public const int SignatureBytes = 64;

    /// <summary>Returns raw (publicKey, privateKey) pairs.</summary>
    public static (byte[] PublicKey, byte[] PrivateKey) Generate()
    {
        // SecureRandom seeds the generator, and GetEncoded yields the raw 32-byte forms that Sign
        // and Verify expect.
        var gen = new Ed25519KeyPairGenerator();
        gen.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = gen.GenerateKeyPair();
        var publicKey = ((Ed25519PublicKeyParameters)pair.Public).GetEncoded();
        var privateKey = ((Ed25519PrivateKeyParameters)pair.Private).GetEncoded();
        return (publicKey, privateKey);
    }

    public static byte[] Sign(byte[] privateKey, byte[] message)
    {
        if (privateKey.Length != PrivateKeyBytes)
        {
            throw new ArgumentException($"Ed25519 private key must be {PrivateKeyBytes} bytes.");
        }

        var signer = new Ed25519Signer();
        // Offset 0 reads the key from the start of the array.
        signer.Init(true, new Ed25519PrivateKeyParameters(privateKey, 0));
        signer.BlockUpdate(message, 0, message.Length);
        return signer.GenerateSignature();
    }

    public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
    {
        // The size checks run first, so malformed input returns false instead of reaching the
        // library.
        if (publicKey.Length != PublicKeyBytes || signature.Length != SignatureBytes)
        {
            return false;
        }

        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
        verifier.BlockUpdate(message, 0, message.Length);
        return verifier.VerifySignature(signature);
    }

    public static string ToBase64(byte[] key) => Convert.ToBase64String(key);

    public static byte[] FromBase64(string text)
    {
        try
        {
            // Surrounding whitespace is trimmed first. The decoded length is not checked here, so
            // callers still rely on the size checks in Sign and Verify.
            return Convert.FromBase64String(text.Trim());
        }
        catch (FormatException ex)
        {
            throw new InvalidDataException("The key is not valid Base64.", ex);
        }
    }

    /// <summary>Best-effort zeroing of a private key held in memory.</summary>
    public static void Zero(byte[]? data)
    {
        if (data != null)
        {
            // Overwrites this array in place; null is ignored.
            CryptographicOperations.ZeroMemory(data);
        }
    }
}
