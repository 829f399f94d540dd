using System.IO;
using Cynedex.Licensing;

namespace Belvirel.Update;

/// <summary>Verifies program files against CyneDex.integrity (written at install time).</summary>
internal static class IntegrityGuard
{
    /// <summary>Test hook: use a temporary directory instead of the real install folder.</summary>
    internal static string? InstallDirectoryOverride { get; set; }

    /// <summary>
    /// The override wins whenever it is set. AppContext.BaseDirectory is used only when the
    /// program's path gives no directory. The program's own file is asked for, since under Mono the
    /// process is Mono's binary.
    /// </summary>
    public static string InstallDirectory =>
        InstallDirectoryOverride
        ?? Path.GetDirectoryName(typeof(IntegrityGuard).Assembly.Location)
        ?? AppContext.BaseDirectory;

    /// <summary>
    /// Verifies integrity and detects tampering.
    /// Returns a status rather than throwing so the UI can alert the user.
    /// </summary>
    public static IntegrityReport Check(string? directory = null, bool allowMissingInDev = true)
    {
        var dir = directory ?? InstallDirectory;
        var update = UpdatePackage.TryReadIntegrityFile(dir, out var readError);
        if (update is null)
        {
            // A manifest that is absent is treated as a development build and the check is
            // skipped. A manifest that exists but cannot be read still reports MissingManifest.
            // Passing false for allowMissingInDev makes absence an error too.
            if (allowMissingInDev && !File.Exists(Path.Combine(dir, "CyneDex.integrity")))
                return new IntegrityReport(IntegrityStatus.Skipped,
                    "Integrity check skipped (no signed manifest beside the program).",
                    Array.Empty<string>());
            return new IntegrityReport(IntegrityStatus.MissingManifest, readError!, Array.Empty<string>());
        }

        // The signature is checked before any entry is used, because the listed sizes and hashes
        // prove nothing unless the signature is valid.
        if (!UpdatePackage.VerifySignature(update, UpdateAuthority.PublicKey))
            return new IntegrityReport(IntegrityStatus.InvalidSignature,
                "The integrity manifest signature is not valid. The program files may have been altered.",
                Array.Empty<string>());

        var issues = new List<string>();
        foreach (var entry in update.Claims.Files)
        {
            // Manifest paths use '/' separators and are converted for the local file system.
            var full = Path.Combine(dir, entry.Path.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(full))
            {
                issues.Add("Missing: " + entry.Path);
                continue;
            }
            var info = new FileInfo(full);
            // Size is compared first so that a file whose length differs is reported without being
            // hashed.
            if (info.Length != entry.Bytes)
            {
                issues.Add("Size changed: " + entry.Path);
                continue;
            }
            // Hex digests are compared ignoring case.
            if (!string.Equals(UpdatePackage.Sha256File(full), entry.Sha256, StringComparison.OrdinalIgnoreCase))
                issues.Add("Contents changed: " + entry.Path);
        }

        if (issues.Count == 0)
            return new IntegrityReport(IntegrityStatus.Ok,
                "Program files match the signed integrity manifest (v" + update.Claims.AppVersion + ").",
                Array.Empty<string>());

        // A single missing file makes the whole status FileMissing, even if other entries only
        // changed. This depends on the "Missing" prefix used above.
        return new IntegrityReport(
            issues.Any(p => p.StartsWith("Missing", StringComparison.Ordinal))
                ? IntegrityStatus.FileMissing
                : IntegrityStatus.HashMismatch,
            "One or more program files do not match the signed integrity manifest.",
            issues);
    }

    /// <summary>Dev/installer tool: builds and signs a manifest for every program file in a folder.</summary>
    public static void WriteForFolder(string directory, string appVersion, byte[] privateKey)
    {
        // The manifest leaves itself out, since writing it changes its own contents.
        var files = UpdatePackage.DefaultPayloadFiles(directory)
            .Where(f => !f.Equals("CyneDex.integrity", StringComparison.OrdinalIgnoreCase))
            .Select(relative =>
            {
                var full = Path.Combine(directory, relative.Replace('/', Path.DirectorySeparatorChar));
                return new UpdateFileEntry
                {
                    Path = relative,
                    Bytes = new FileInfo(full).Length,
                    Sha256 = UpdatePackage.Sha256File(full),
                };
            })
            .ToList();

        var claims = new UpdateClaims
        {
            AppVersion = appVersion,
            MinVersion = appVersion,
            Notes = "install integrity",
            IssuedUtc = DateTime.UtcNow,
            Files = files,
        };
        // The signature is made with the private key and verified in Check with
        // UpdateAuthority.PublicKey, so the two must form a pair.
        var update = UpdatePackage.Sign(claims, privateKey);
        UpdatePackage.WriteIntegrityFile(directory, update);
    }
}
