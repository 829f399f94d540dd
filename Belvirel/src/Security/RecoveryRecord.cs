using Belvirel.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belvirel.Security;

/// <summary>
/// A Recovery Key and the record kept of it: which database it belongs to, the key that
/// unlocks it, and the key that unlocks that — derived from the Recovery Key alone.
/// </summary>
internal sealed record RecoveryRecord
{
    /// <summary>
    /// TryUnwrap refuses any record whose Format is not this value.
    /// </summary>
    private const int CurrentFormat = 1;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public int Format { get; init; } = CurrentFormat;
    public string KeyId { get; init; } = "";
    /// <summary>
    /// A record whose JSON lacks these properties keeps these defaults when it is read. The cost
    /// fields are then zero and must pass IsAcceptable in TryUnwrap.
    /// </summary>
    public string Kdf { get; init; } = "argon2id";
    public int MemoryKiB { get; init; }
    public int Iterations { get; init; }
    public int Parallelism { get; init; }
    /// <summary>Base64.</summary>
    public string Salt { get; init; } = "";
    /// <summary>The database key, sealed (Base64).</summary>
    public string WrappedKey { get; init; } = "";
    public string Created { get; init; } = "";

    /// <summary>Makes a recovery record for <paramref name="key"/>, protected by <paramref name="recoveryKey"/>.</summary>
    public static RecoveryRecord Wrap(DataKey key, string recoveryKey, KdfCost cost)
    {
        if (!RecoveryKey.TryNormalize(recoveryKey, out var canonical))
            throw new ArgumentException("Not a Recovery Key.", nameof(recoveryKey));

        // A fresh salt for each record means two records made with the same Recovery Key derive
        // different keys.
        var salt = Crypto.Random(16);
        // Only the 32 body characters are fed to Argon2id. The check characters add nothing
        // secret.
        var secret = RecoveryKey.Secret(canonical);
        var kek = Crypto.Argon2id(secret, salt, cost);
        try
        {
            return new RecoveryRecord
            {
                KeyId       = key.Id,
                MemoryKiB   = cost.MemoryKiB,
                Iterations  = cost.Iterations,
                Parallelism = cost.Parallelism,
                Salt        = Convert.ToBase64String(salt),
                WrappedKey  = Convert.ToBase64String(Crypto.Seal(kek, key.Bytes, Associated(key.Id))),
                Created     = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            };
        }
        finally
        {
            Crypto.Zero(secret);
            Crypto.Zero(kek);
        }
    }

    /// <summary>Opens the record with a Recovery Key; <c>null</c> if it does not open it.</summary>
    public DataKey? TryUnwrap(string recoveryKey)
    {
        if (!RecoveryKey.TryNormalize(recoveryKey, out var canonical)) return null;

        // A record only ever names the algorithm used to make it, but it is read from a file
        // rather than produced in a session — and what is in one has to be true before anything
        // is done with it.
        var cost = new KdfCost(MemoryKiB, Iterations, Parallelism);
        // Every field is checked before Argon2id is run with the file's own cost values.
        if (Format != CurrentFormat || Kdf != "argon2id" || !cost.IsAcceptable) return null;

        byte[]? secret = null, kek = null;
        try
        {
            secret = RecoveryKey.Secret(canonical);
            kek = Crypto.Argon2id(secret, Convert.FromBase64String(Salt), cost);
            var key = Crypto.Open(kek, Convert.FromBase64String(WrappedKey), Associated(KeyId));
            // Any length other than 32 bytes is refused, matching the keys DataKey.Generate makes.
            return key.Length == Db.KeyBytes ? new DataKey(KeyId, key) : null;
        }
        catch (Exception e) when (e is CryptographicException or FormatException)
        {
            return null;
        }
        finally
        {
            Crypto.Zero(secret);
            Crypto.Zero(kek);
        }
    }

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <returns>The record, or <c>null</c> if the text is not one.</returns>
    public static RecoveryRecord? Parse(string json)
    {
        // A JSON "null" literal, or any of the three required fields left empty, gives null rather
        // than a half-filled record.
        try { return JsonSerializer.Deserialize<RecoveryRecord>(json, Json) is { KeyId.Length: > 0, Salt.Length: > 0, WrappedKey.Length: > 0 } record ? record : null; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// What ties a wrapped key to its key id, so that a sealed key cannot be passed off as
    /// belonging to another.
    /// </summary>
    private static byte[] Associated(string keyId) => Encoding.UTF8.GetBytes("CyneDex recovery record v1:" + keyId);
}
