/*
 * Builds, signs, opens, checks and unpacks zip-based update packages whose manifest lists each
 * payload file's relative path, size and SHA-256 hash. The Ed25519 signature covers the line-based
 * text from CanonicalBytes, not the JSON, so signer and verifier agree however the JSON is laid
 * out. BuildPackage hashes the payload, signs the claims and writes a ".partial" zip. It then
 * reopens that zip through TryOpenPackage, VerifySignature and ValidatePackageContents, and moves
 * it into place only when all three pass. ExtractPayload re-reads the manifest and copies out the
 * listed files, and the same signed claims can be written beside the program as an integrity file
 * and read back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Cynedex.Licensing;

/// <summary>
/// Pinned authority that signs update packages.
/// </summary>
public static class UpdateAuthority
{
    public const string EmbeddedPublicKeyBase64 = "xhmHhCyjpMLiB27ktLeBOWaLNtvOiiQnh3bSvl0JzY4=";

    /// <summary>When set, used instead of the embedded key.</summary>
    public static byte[]? PublicKeyOverride { get; set; }

    /// <summary>
    /// Passes the embedded string to Ed25519Keys.FromBase64 on every read. A non-null override
    /// replaces it for every caller in the process, since the property is static.
    /// </summary>
    public static byte[] PublicKey => PublicKeyOverride ?? Ed25519Keys.FromBase64(EmbeddedPublicKeyBase64);
}

/// <summary>One payload file covered by a signed update.</summary>
public sealed class UpdateFileEntry
{
    /// <summary>
    /// Stored relative to the payload root; NormalizePath turns backslashes into forward slashes
    /// and strips leading slashes before the path is signed or looked up in the zip.
    /// </summary>
    public string Path { get; init; } = "";
    public long Bytes { get; init; }
    /// <summary>
    /// Normalize and FromWire store this as uppercase hex, matching Convert.ToHexString output, so
    /// "ab12" and "AB12" sign identically.
    /// </summary>
    public string Sha256 { get; init; } = "";
}

/// <summary>What a signed update says about itself.</summary>
public sealed class UpdateClaims
{
    /// <summary>
    /// Normalize and FromWire turn zero or negative values into 1.
    /// </summary>
    public int Version { get; init; } = 1;
    public string Product { get; init; } = "CyneDex";
    public string AppVersion { get; init; } = "";
    public string MinVersion { get; init; } = "0.0.0";
    public string Channel { get; init; } = "stable";
    public string Notes { get; init; } = "";
    /// <summary>
    /// CanonicalBytes formats this to whole seconds, so sub-second parts are carried in the JSON
    /// but are not covered by the signature.
    /// </summary>
    public DateTime IssuedUtc { get; init; }
    public IReadOnlyList<UpdateFileEntry> Files { get; init; } = Array.Empty<UpdateFileEntry>();
}

/// <summary>
/// Pairs claims with a base64 signature computed over CanonicalBytes(Claims).
/// </summary>
public sealed class SignedUpdate
{
    public UpdateClaims Claims { get; init; } = new UpdateClaims();
    public string SignatureBase64 { get; init; } = "";
}

public static class UpdatePackage
{
    public const string PackageExtension = ".apmdxupd";
    public const string IntegrityFileName = "CyneDex.integrity";
    public const string ManifestEntry = "manifest.json";
    public const string SignatureEntry = "signature.b64";
    public const string PayloadPrefix = "payload/";

    /// <summary>
    /// Shared by the package manifest and the integrity file; camelCase turns WireUpdate.V into "v"
    /// and AppVersion into "appVersion".
    /// </summary>
    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Produces the exact bytes that are signed and verified, so changing anything here invalidates
    /// every existing signature. Files are sorted case-insensitively, one "path|bytes|HASH" line
    /// each: an entry "\bin\a.dll", 1024, "ab12" becomes "bin/a.dll|1024|AB12". Channel is
    /// lowercased and runs of whitespace in notes collapse to one space, so "a  b\n c" signs as "a
    /// b c".
    /// </summary>
    public static byte[] CanonicalBytes(UpdateClaims claims)
    {
        string files = string.Join("\n", claims.Files.OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
            .Select(f => $"{NormalizePath(f.Path)}|{f.Bytes}|{f.Sha256.Trim().ToUpperInvariant()}"));
        string text =
            $"v={claims.Version}\n" +
            $"product={claims.Product.Trim()}\n" +
            $"app={claims.AppVersion.Trim()}\n" +
            $"min={claims.MinVersion.Trim()}\n" +
            $"channel={claims.Channel.Trim().ToLowerInvariant()}\n" +
            $"notes={NormalizeNotes(claims.Notes)}\n" +
            $"issued={claims.IssuedUtc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)}\n" +
            $"files=\n{files}\n";
        return Encoding.UTF8.GetBytes(text);
    }

    /// <summary>
    /// Normalizes first so the returned claims are exactly the ones whose canonical bytes were
    /// signed.
    /// </summary>
    public static SignedUpdate Sign(UpdateClaims claims, byte[] privateKey)
    {
        UpdateClaims normalized = Normalize(claims);
        byte[] signature = Ed25519Keys.Sign(privateKey, CanonicalBytes(normalized));
        return new SignedUpdate { Claims = normalized, SignatureBase64 = Convert.ToBase64String(signature) };
    }

    /// <summary>
    /// Recomputes the canonical bytes from the claims as held, so any edit to a signed field makes
    /// this return false. A signature string that is not valid base64 also returns false instead of
    /// throwing.
    /// </summary>
    public static bool VerifySignature(SignedUpdate update, byte[] publicKey)
    {
        try
        {
            byte[] sig = Convert.FromBase64String(update.SignatureBase64.Trim());
            return Ed25519Keys.Verify(publicKey, CanonicalBytes(update.Claims), sig);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>Writes CyneDex.integrity in [directory].</summary>
    public static void WriteIntegrityFile(string directory, SignedUpdate update)
    {
        // File.WriteAllText replaces any existing file; the JSON has the same shape as a package
        // manifest, with the signature inside.
        string path = Path.Combine(directory, IntegrityFileName);
        File.WriteAllText(path, JsonSerializer.Serialize(ToWire(update), Json), Encoding.UTF8);
    }

    /// <summary>
    /// Only parses the file; checking its signature is left to VerifySignature. Every failure
    /// returns null with a readable message in error.
    /// </summary>
    public static SignedUpdate? TryReadIntegrityFile(string directory, out string error)
    {
        error = "";
        string path = Path.Combine(directory, IntegrityFileName);
        if (!File.Exists(path))
        {
            error = "No integrity file is present beside the program.";
            return null;
        }
        try
        {
            string json = File.ReadAllText(path);
            // Deserialize returns null when the file holds the JSON literal null.
            WireUpdate? wire = JsonSerializer.Deserialize<WireUpdate>(json, Json);
            if (wire == null)
            {
                error = "The integrity file is empty.";
                return null;
            }
            return FromWire(wire);
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or FormatException)
        {
            error = "The integrity file is damaged.";
            return null;
        }
    }

    /// <summary>Builds a signed package. [payloadDirectory] holds the new application files.</summary>
    public static void BuildPackage(
        string payloadDirectory,
        string destinationPackage,
        string appVersion,
        string minVersion,
        string notes,
        byte[] privateKey,
        IEnumerable<string>? relativePaths = null)
    {
        // Resolving the root once lets every relative path be combined against the same absolute
        // directory.
        string root = Path.GetFullPath(payloadDirectory);
        // Normalizing before Distinct merges spellings that differ only in slashes or case:
        // "Bin\a.dll" and "bin/a.dll" yield one entry.
        var paths = (relativePaths ?? DefaultPayloadFiles(root)).Select(NormalizePath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var entries = new List<UpdateFileEntry>();
        foreach (string rel in paths)
        {
            string abs = Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));
            // Fails before any zip is created, so a missing file leaves no partial output.
            if (!File.Exists(abs))
            {
                throw new InvalidDataException("Missing payload file: " + rel);
            }
            var info = new FileInfo(abs);
            entries.Add(new UpdateFileEntry { Path = rel, Bytes = info.Length, Sha256 = Sha256File(abs) });
        }

        // Product, Channel and Version keep their defaults here; Sign fills in the normalized
        // values.
        var claims = new UpdateClaims
        {
            AppVersion = appVersion,
            MinVersion = minVersion,
            Notes = notes,
            IssuedUtc = DateTime.UtcNow,
            Files = entries
        };
        SignedUpdate signed = Sign(claims, privateKey);

        // Writing to a side file means the destination is replaced only after every check passes.
        // A stale partial is deleted first because ZipFile.Open in Create mode does not open an
        // existing file.
        string partial = destinationPackage + ".partial";
        try
        {
            if (File.Exists(partial))
            {
                File.Delete(partial);
            }

            using (var zip = ZipFile.Open(partial, ZipArchiveMode.Create))
            {
                // Manifest and signature are stored without compression.
                AddText(zip, ManifestEntry, JsonSerializer.Serialize(ToWire(signed), Json));
                // Also stored on its own; TryOpenPackage compares this copy with the signature in
                // the manifest.
                AddText(zip, SignatureEntry, signed.SignatureBase64);
                foreach (UpdateFileEntry entry in entries)
                {
                    string abs = Path.Combine(root, entry.Path.Replace('/', Path.DirectorySeparatorChar));
                    // Entries go under "payload/" with forward slashes, the first spelling
                    // FindPayloadEntry tries.
                    zip.CreateEntryFromFile(abs, PayloadPrefix + entry.Path.Replace('\\', '/'), CompressionLevel.Optimal);
                }
            }

            // Re-read the written package and verify it against the public half of the signing key.
            byte[] expectedPublic = new Org.BouncyCastle.Crypto.Parameters.Ed25519PrivateKeyParameters(privateKey, 0)
                .GeneratePublicKey().GetEncoded();
            // The check uses the public key derived from privateKey rather than
            // UpdateAuthority.PublicKey, so it proves the written zip round-trips under the
            // signing key itself.
            if (!TryOpenPackage(partial, out SignedUpdate? reread, out string openError) || reread == null)
            {
                throw new InvalidDataException(openError);
            }
            if (!VerifySignature(reread, expectedPublic))
            {
                throw new InvalidDataException("The package signature could not be verified after writing.");
            }
            string? contentError = ValidatePackageContents(partial, reread, expectedPublic);
            if (contentError != null)
            {
                throw new InvalidDataException(contentError);
            }

            // Replaces any existing package only after all three checks above have passed.
            File.Move(partial, destinationPackage, overwrite: true);
        }
        catch
        {
            // Any failure, including a failed check, removes the partial file. Errors from that
            // delete are swallowed so the original exception is the one rethrown.
            try { File.Delete(partial); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Parses the manifest and compares the separate signature entry, but checks neither the
    /// signature nor the hashes. If the signature entry disagrees, update is already set while the
    /// method returns false, so callers must trust the return value.
    /// </summary>
    public static bool TryOpenPackage(string path, out SignedUpdate? update, out string error)
    {
        update = null;
        error = "";
        try
        {
            using var zip = ZipFile.OpenRead(path);
            ZipArchiveEntry? manifestEntry = zip.GetEntry(ManifestEntry);
            if (manifestEntry == null)
            {
                error = "That file is not an CyneDex update package (missing manifest).";
                return false;
            }
            using var stream = new StreamReader(manifestEntry.Open(), Encoding.UTF8);
            WireUpdate? wire = JsonSerializer.Deserialize<WireUpdate>(stream.ReadToEnd(), Json);
            if (wire == null)
            {
                error = "The update manifest is empty.";
                return false;
            }
            update = FromWire(wire);

            ZipArchiveEntry? sigEntry = zip.GetEntry(SignatureEntry);
            if (sigEntry != null)
            {
                using var sigStream = new StreamReader(sigEntry.Open(), Encoding.UTF8);
                string sig = sigStream.ReadToEnd().Trim();
                // FixedTimeEquals compares the UTF-8 bytes and returns false for different
                // lengths. An absent or empty signature entry skips the comparison.
                if (!string.IsNullOrEmpty(sig) && !CryptographicOperations.FixedTimeEquals(
                        Encoding.UTF8.GetBytes(sig), Encoding.UTF8.GetBytes(update.SignatureBase64.Trim())))
                {
                    error = "The package signature file does not match the manifest.";
                    return false;
                }
            }
            return true;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or JsonException or UnauthorizedAccessException or FormatException)
        {
            error = "The update package could not be read.";
            return false;
        }
    }

    /// <summary>Checks the signature, then confirms every file in the claims is present in the zip at expected size and hash.</summary>
    public static string? ValidatePackageContents(string path, SignedUpdate update, byte[] publicKey)
    {
        // The signature is checked first, so the per-file loop only trusts sizes and hashes from
        // verified claims; the first problem found is returned as the message.
        if (!VerifySignature(update, publicKey))
        {
            return "This update is not valid (signature check failed). It may be damaged or forged.";
        }
        try
        {
            using var zip = ZipFile.OpenRead(path);
            foreach (UpdateFileEntry entry in update.Claims.Files)
            {
                ZipArchiveEntry? zipEntry = FindPayloadEntry(zip, entry.Path);
                if (zipEntry == null)
                {
                    return "The update package is missing file: " + entry.Path;
                }
                // ZipArchiveEntry.Length is the uncompressed size, so a size mismatch fails
                // without reading the data.
                if (zipEntry.Length != entry.Bytes)
                {
                    return "The update package file size does not match for: " + entry.Path;
                }
                using Stream stream = zipEntry.Open();
                // Hashes the decompressed stream; the comparison ignores case, so either hex case
                // matches.
                string got = Sha256(stream);
                if (!string.Equals(got, entry.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    return "The update package checksum does not match for: " + entry.Path;
                }
            }
            return null;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        {
            return "The update package is damaged.";
        }
    }

    /// <summary>Extracts the payload files listed in the package manifest to [destinationDirectory].</summary>
    public static void ExtractPayload(string packagePath, string destinationDirectory)
    {
        // The file list comes from the manifest, so zip entries that the manifest does not name
        // are never extracted.
        if (!TryOpenPackage(packagePath, out SignedUpdate? update, out string openError) || update == null)
        {
            throw new InvalidDataException(openError);
        }
        Directory.CreateDirectory(destinationDirectory);
        using var zip = ZipFile.OpenRead(packagePath);
        foreach (UpdateFileEntry file in update.Claims.Files)
        {
            ZipArchiveEntry? entry = FindPayloadEntry(zip, file.Path);
            if (entry == null)
            {
                throw new InvalidDataException("The update package is missing file: " + file.Path);
            }
            // An empty Name means the entry is a directory entry (its name ends in a slash), which
            // has nothing to extract.
            if (string.IsNullOrEmpty(entry.Name))
            {
                continue;
            }
            string rel = NormalizePath(file.Path).Replace('/', Path.DirectorySeparatorChar);
            string target = Path.GetFullPath(Path.Combine(destinationDirectory, rel));
            // The trailing separator keeps a sibling such as "C:\app2\x" from matching the base
            // "C:\app". With base "C:\app", the relative path "..\x.dll" resolves to "C:\x.dll",
            // fails the prefix test and throws.
            string baseFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destinationDirectory)) + Path.DirectorySeparatorChar;
            if (!target.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The update package contains an unsafe path.");
            }
            // Parent folders are created on demand, and existing files are overwritten.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target, overwrite: true);
        }
    }

    /// <summary>Compares dotted versions numerically; returns negative if a is older, positive if newer.</summary>
    public static int CompareVersions(string a, string b)
    {
        int[] Parts(string v) => v.Split(new[] { '.', '-' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => int.TryParse(w, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : 0)
            .ToArray();
        int[] pa = Parts(a);
        int[] pb = Parts(b);
        int n = Math.Max(pa.Length, pb.Length);
        for (int i = 0; i < n; i++)
        {
            int x = i < pa.Length ? pa[i] : 0;
            int y = i < pb.Length ? pb[i] : 0;
            if (x != y)
            {
                return x.CompareTo(y);
            }
        }
        return 0;
    }

    /// <summary>
    /// Skips earlier packages, debug symbols, partial files and the integrity file. The
    /// integrity-file test compares the whole relative path, so that name is excluded only at the
    /// root.
    /// </summary>
    public static IEnumerable<string> DefaultPayloadFiles(string root)
    {
        return Directory.GetFiles(root, "*", SearchOption.AllDirectories)
            .Select(f => NormalizePath(Path.GetRelativePath(root, f)))
            .Where(f => !f.EndsWith(PackageExtension, StringComparison.OrdinalIgnoreCase))
            .Where(f => !f.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase))
            .Where(f => !f.Equals(IntegrityFileName, StringComparison.OrdinalIgnoreCase))
            .Where(f => !f.EndsWith(".partial", StringComparison.OrdinalIgnoreCase));
    }

    public static string Sha256File(string path)
    {
        using FileStream stream = File.OpenRead(path);
        return Sha256(stream);
    }

    /// <summary>
    /// Reads the stream from its current position to the end and returns 64 uppercase hex
    /// characters.
    /// </summary>
    public static string Sha256(Stream stream)
    {
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// "\bin\a.dll" becomes "bin/a.dll"; ".." segments are left as they are.
    /// </summary>
    public static string NormalizePath(string path) => path.Replace('\\', '/').TrimStart('/');

    /// <summary>
    /// Splitting on a null separator array splits on any whitespace.
    /// </summary>
    private static string NormalizeNotes(string notes) =>
        string.Join(" ", notes.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Fills defaults and sorts files. Notes are only trimmed here, so stored notes keep inner line
    /// breaks while CanonicalBytes signs the collapsed form.
    /// </summary>
    private static UpdateClaims Normalize(UpdateClaims c) => new UpdateClaims
    {
        Version = c.Version <= 0 ? 1 : c.Version,
        Product = string.IsNullOrWhiteSpace(c.Product) ? "CyneDex" : c.Product.Trim(),
        AppVersion = c.AppVersion.Trim(),
        MinVersion = string.IsNullOrWhiteSpace(c.MinVersion) ? "0.0.0" : c.MinVersion.Trim(),
        Channel = string.IsNullOrWhiteSpace(c.Channel) ? "stable" : c.Channel.Trim().ToLowerInvariant(),
        Notes = c.Notes.Trim(),
        IssuedUtc = c.IssuedUtc.ToUniversalTime(),
        Files = c.Files.Select(f => new UpdateFileEntry
        {
            Path = NormalizePath(f.Path),
            Bytes = f.Bytes,
            Sha256 = f.Sha256.Trim().ToUpperInvariant()
        }).OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToList()
    };

    /// <summary>
    /// The round-trip "o" format keeps full tick precision in the JSON, beyond the seconds that are
    /// signed.
    /// </summary>
    private static WireUpdate ToWire(SignedUpdate u) => new WireUpdate
    {
        V = u.Claims.Version,
        Product = u.Claims.Product,
        AppVersion = u.Claims.AppVersion,
        MinVersion = u.Claims.MinVersion,
        Channel = u.Claims.Channel,
        Notes = u.Claims.Notes,
        IssuedUtc = u.Claims.IssuedUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
        Files = u.Claims.Files.Select(f => new WireFile { Path = f.Path, Bytes = f.Bytes, Sha256 = f.Sha256 }).ToList(),
        Signature = u.SignatureBase64
    };

    /// <summary>
    /// Throws InvalidDataException on a blank AppVersion or Signature, and DateTime.Parse throws
    /// FormatException on a bad or empty date; both are caught by the readers. Channel is not
    /// lowercased here, which does not matter because CanonicalBytes lowercases it.
    /// </summary>
    private static SignedUpdate FromWire(WireUpdate w)
    {
        if (string.IsNullOrWhiteSpace(w.AppVersion) || string.IsNullOrWhiteSpace(w.Signature))
        {
            throw new InvalidDataException("Incomplete update manifest.");
        }
        return new SignedUpdate
        {
            Claims = new UpdateClaims
            {
                Version = w.V <= 0 ? 1 : w.V,
                Product = w.Product ?? "CyneDex",
                AppVersion = w.AppVersion.Trim(),
                MinVersion = string.IsNullOrWhiteSpace(w.MinVersion) ? "0.0.0" : w.MinVersion.Trim(),
                Channel = string.IsNullOrWhiteSpace(w.Channel) ? "stable" : w.Channel.Trim(),
                Notes = w.Notes ?? "",
                IssuedUtc = DateTime.Parse(w.IssuedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                    .ToUniversalTime(),
                Files = (w.Files ?? new List<WireFile>()).Select(f => new UpdateFileEntry
                {
                    Path = NormalizePath(f.Path),
                    Bytes = f.Bytes,
                    Sha256 = f.Sha256.Trim().ToUpperInvariant()
                }).ToList()
            },
            SignatureBase64 = w.Signature.Trim()
        };
    }

    /// <summary>
    /// GetEntry matches stored names exactly, so forward-slash, backslash and normalized spellings
    /// are tried in turn.
    /// </summary>
    private static ZipArchiveEntry? FindPayloadEntry(ZipArchive zip, string path) =>
        zip.GetEntry(PayloadPrefix + path.Replace('\\', '/')) ??
        zip.GetEntry(PayloadPrefix + path.Replace('/', '\\')) ??
        zip.GetEntry(PayloadPrefix + NormalizePath(path));

    /// <summary>
    /// Encoding.UTF8.GetBytes adds no byte-order mark, so the entry holds only the text.
    /// </summary>
    private static void AddText(ZipArchive zip, string name, string text)
    {
        ZipArchiveEntry entry = zip.CreateEntry(name, CompressionLevel.NoCompression);
        using Stream stream = entry.Open();
        stream.Write(Encoding.UTF8.GetBytes(text));
    }

    /// <summary>
    /// The JSON shape of the manifest and integrity file, with the signature embedded beside the
    /// claims.
    /// </summary>
    private sealed class WireUpdate
    {
        public int V { get; set; } = 1;
        public string? Product { get; set; }
        public string AppVersion { get; set; } = "";
        public string? MinVersion { get; set; }
        public string? Channel { get; set; }
        public string? Notes { get; set; }
        public string IssuedUtc { get; set; } = "";
        public List<WireFile>? Files { get; set; }
        public string Signature { get; set; } = "";
    }

    /// <summary>
    /// One file line in the JSON manifest, mapped to UpdateFileEntry with a normalized path and an
    /// uppercase hash.
    /// </summary>
    private sealed class WireFile
    {
        public string Path { get; set; } = "";
        public long Bytes { get; set; }
        public string Sha256 { get; set; } = "";
    }
}
