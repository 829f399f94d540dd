using Belvirel.Data;
using System.Security.Cryptography;

namespace Belvirel.Security;

/// <summary>The key a database is encrypted with, and the id that names it.</summary>
internal sealed class DataKey(string id, byte[] bytes)
{
    public string Id { get; } = id;
    /// <summary>
    /// The array passed in is kept as it is, not copied, so a caller that later zeroes its own
    /// array also zeroes this key.
    /// </summary>
    public byte[] Bytes { get; } = bytes;

    /// <summary>A new random key with a new random id.</summary>
    public static DataKey Generate() => new(Convert.ToHexString(Crypto.Random(8)), Crypto.Random(Db.KeyBytes));

    /// <summary>Whether <paramref name="other"/> is the same key, compared in constant time.</summary>
    public bool Matches(DataKey other) => Id == other.Id && CryptographicOperations.FixedTimeEquals(Bytes, other.Bytes);
}
