/*
 * Installs a signed program update in two steps. Prepare checks the package signature and
 * contents, the product, the minimum version and that the package is newer. It then saves a data
 * backup, extracts the payload to a temp staging folder, re-checks each file's size and SHA-256
 * and writes the manifest there; any failure throws LabException. ApplyAndRelaunch writes a batch
 * script that waits for this process to exit, copies the staged files over the install folder and
 * restarts the program, so the caller must end the process after it returns.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Cynedex.Licensing;
using Belvirel.Data;
using Belvirel.Security;

namespace Belvirel.Update;

/// <summary>
/// Result of Prepare that is handed to ApplyAndRelaunch; Message is the text shown to the user,
/// including the safety backup path.
/// </summary>
internal sealed record UpdatePlan(
    SignedUpdate Update,
    string PackagePath,
    string StagingDirectory,
    string SafetyBackupPath,
    string Message);

internal static class UpdateInstaller
{
    public static UpdatePlan Prepare(string packagePath, DataProtection protection, string currentVersion)
    {
        if (!UpdatePackage.TryOpenPackage(packagePath, out var update, out var error) || update is null)
            throw new LabException(error!);

        var contentError = UpdatePackage.ValidatePackageContents(packagePath, update, UpdateAuthority.PublicKey);
        if (contentError is not null)
            throw new LabException(contentError);

        if (!IsApmdxProduct(update.Claims.Product))
            throw new LabException("That update package is not for CyneDex.");

        if (UpdatePackage.CompareVersions(currentVersion, update.Claims.MinVersion) < 0)
            throw new LabException(
                $"This installation is {currentVersion}, but the update requires at least {update.Claims.MinVersion}.");

        if (UpdatePackage.CompareVersions(update.Claims.AppVersion, currentVersion) <= 0)
            throw new LabException(
                $"That package is version {update.Claims.AppVersion}, which is not newer than the installed {currentVersion}.");

        // The backup is taken only after every package check has passed and before anything is
        // extracted; its name carries the local time to the second.
        var safetyDir = Path.Combine(protection.DataDirectory, "safety");
        Directory.CreateDirectory(safetyDir);
        var safety = Path.Combine(safetyDir, $"before-update-{DateTime.Now:yyyyMMdd-HHmmss}.apmdxbak");
        protection.BackupTo(safety);

        // The fixed staging path is cleared first, so leftovers from an earlier attempt cannot be
        // copied into the install folder.
        var staging = Path.Combine(Path.GetTempPath(), "CyneDex-update-staging");
        if (Directory.Exists(staging))
            Directory.Delete(staging, recursive: true);

        UpdatePackage.ExtractPayload(packagePath, staging);

        // Re-checks the extracted files against the signed list, so a payload altered or truncated
        // during extraction is refused before anything is installed.
        foreach (var entry in update.Claims.Files)
        {
            var full = Path.Combine(staging, entry.Path.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(full))
                throw new LabException("Staged update is missing: " + entry.Path);
            var info = new FileInfo(full);
            if (info.Length != entry.Bytes || !string.Equals(UpdatePackage.Sha256File(full), entry.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new LabException("Staged update checksum failed for: " + entry.Path);
        }

        // The manifest is copied into the install folder along with the staged files, and
        // IntegrityGuard.Check reads it there.
        UpdatePackage.WriteIntegrityFile(staging, update);

        return new UpdatePlan(
            update,
            packagePath,
            staging,
            safety,
            $"Update to {update.Claims.AppVersion} is verified.\n" +
            $"A safety backup of your data was saved to:\n{safety}\n\n" +
            (string.IsNullOrWhiteSpace(update.Claims.Notes) ? "" : "Notes: " + update.Claims.Notes + "\n\n") +
            "CyneDex will close and replace program files, then reopen. Your laboratory data folder is not moved.");
    }

    private static bool IsApmdxProduct(string product) =>
        string.Equals(product, "APMDx", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(product, "CyneDex", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(product, "CyneDex", StringComparison.OrdinalIgnoreCase);

    /// <summary>Closes this process, copies staged files over the program folder, and relaunches.</summary>
    public static void ApplyAndRelaunch(UpdatePlan plan)
    {
        var install = IntegrityGuard.InstallDirectory;
        // The fallback name is used only when the program's path yields no file name (under Mono the
        // process is Mono's binary, so the program's own file is asked for).
        var exeName = Path.GetFileName(typeof(IntegrityGuard).Assembly.Location) ?? "CyneDex.exe";
        var newExe = Path.Combine(install, exeName);
        var script = Path.Combine(Path.GetTempPath(), "CyneDex-apply-update-" + Guid.NewGuid().ToString("N") + ".cmd");
        // The script polls this id and starts copying only after the process is gone; tasklist
        // piped into find leaves errorlevel 0 while the id is still listed.
        var currentPid = Environment.ProcessId;

        // xcopy overwrites without asking, includes subfolders, hidden files and read-only files.
        // The script then removes the staging folder, starts the program and deletes itself.
        var lines = new[]
        {
            "@echo off",
            "setlocal",
            ":wait",
            $"tasklist /FI \"PID eq {currentPid}\" 2>nul | find \"{currentPid}\" >nul",
            "if not errorlevel 1 (",
            "  timeout /t 1 /nobreak >nul",
            "  goto wait",
            ")",
            $"xcopy /Y /E /Q /I /H /R \"{plan.StagingDirectory}\\*\" \"{install}\\\"",
            $"if exist \"{plan.StagingDirectory}\" rmdir /S /Q \"{plan.StagingDirectory}\"",
            "start \"\" \"" + newExe + "\"",
            "del \"%~f0\"",
        };
        File.WriteAllLines(script, lines);

        var psi = new ProcessStartInfo
        {
            FileName = script,
            UseShellExecute = true,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = install,
        };
        // The runas verb requests elevation and needs UseShellExecute, which is set above.
        if (RequiresElevation(install))
            psi.Verb = "runas";

        try
        {
            Process.Start(psi);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // 1223 is the Win32 cancelled code returned when the user declines the elevation
            // prompt; other start failures propagate.
            throw new LabException("Administrator permission was denied. The update could not be applied.");
        }
    }

    /// <summary>
    /// Probes write access by creating and deleting a uniquely named file; any failure, not only
    /// access denied, leads to an elevation request.
    /// </summary>
    private static bool RequiresElevation(string directory)
    {
        try
        {
            var test = Path.Combine(directory, ".write-test-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(test, "test");
            File.Delete(test);
            return false;
        }
        catch
        {
            return true;
        }
    }
}
