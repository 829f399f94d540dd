using System.Security.Cryptography;
using System.Text;

namespace Belvirel.Security;

/// <summary>
/// A key made to be written down by a person, and to be written again exactly.
/// </summary>
/// <remarks>
/// Thirty-two characters of upper-case letters and digits: the Crockford alphabet
/// (no I, L, O or U, which are the ones people misread), grouped for the eye and ended
/// with a four-character check so that a slip in typing it is caught before it is tried.
/// </remarks>
internal static class RecoveryKey
{
    /// <summary>Crockford base32: no I, L, O or U, which people read as each other.</summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    private const int BodyLength = 32;
    private const int CheckLength = 4;
    /// <summary>
    /// That is 36 characters, which Format writes as nine groups of four.
    /// </summary>
    public const int Length = BodyLength + CheckLength;

    /// <summary>A new Recovery Key, grouped for writing down.</summary>
    public static string Generate()
    {
        // 20 bytes is 160 bits, which is exactly 32 characters of 5 bits, so Encode never reads
        // past the array.
        var random = Crypto.Random(20); // 160 bits, which is how Base32 comes out to 32 of them
        var body = Encode(random, BodyLength);
        Crypto.Zero(random);
        return Format(body + Check(body));
    }

    /// <summary>
    /// The canonical form of what was typed — upper case, no separators, and only the
    /// characters that were actually meant. <c>false</c> if it cannot be one.
    /// </summary>
    /// <remarks>
    /// Forgiving where a person typing from a printout cannot help being: spaces, dashes,
    /// either case, and the letters read as the digits they are taken for.
    /// </remarks>
    public static bool TryNormalize(string? typed, out string canonical)
    {
        canonical = "";
        if (typed is null) return false;

        var sb = new StringBuilder(Length);
        foreach (var ch in typed)
        {
            if (char.IsWhiteSpace(ch) || ch is '-' or '_') continue;
            var upper = char.ToUpperInvariant(ch);
            // None of I, L or O is in the alphabet, so reading them as digits cannot collide with
            // a real character. U stays invalid.
            var deconfused = upper switch { 'I' or 'L' => '1', 'O' => '0', _ => upper };
            // Rejecting input as soon as a 37th character arrives stops long input from being read
            // in full.
            if (!Alphabet.Contains(deconfused) || sb.Length == Length) return false;
            sb.Append(deconfused);
        }
        if (sb.Length != Length) return false;

        var text = sb.ToString();
        // The check is a hash of the body, so a mistyped key passes only by chance, about 1 in
        // 32^4 = 1,048,576.
        if (!Crypto.SameText(Check(text[..BodyLength]), text[BodyLength..])) return false;

        canonical = text;
        return true;
    }

    /// <summary>How a canonical key is written down — and how the one on the screen is read.</summary>
    public static string Format(string canonical) => string.Join("-",
        Enumerable.Range(0, canonical.Length / 4).Select(i => canonical.Substring(i * 4, 4)));

    /// <summary>What the key is made of, for Argon2id to be run over.</summary>
    public static byte[] Secret(string canonical) => Encoding.ASCII.GetBytes(canonical[..BodyLength]);

    private static string Check(string body) =>
        Encode(SHA256.HashData(Encoding.ASCII.GetBytes("CyneDex recovery key check:" + body)), CheckLength);

    /// <summary>
    /// Five bits a character, taken most significant first.
    /// </summary>
    private static string Encode(byte[] data, int characters)
    {
        var chars = new char[characters];
        for (var c = 0; c < characters; c++)
        {
            var value = 0;
            for (var bit = c * 5; bit < c * 5 + 5; bit++)
                value = (value << 1) | (data[bit / 8] >> (7 - bit % 8) & 1);
            chars[c] = Alphabet[value];
        }
        return new string(chars);
    }
}
