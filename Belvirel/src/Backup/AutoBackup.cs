/*
 * Decides whether an encrypted backup is due, writes it through DataProtection into the chosen
 * folder, reads it back to verify it, and saves the outcome in the backup settings. RunIfDue is
 * the scheduled path. It writes a daily file named for the date, and a weekly file named for the
 * ISO week that is copied from the daily file when it is absent or unreadable. It then prunes each
 * slot separately. RunNow is RunIfDue with the enabled and due checks bypassed. RunVerifiedBackup
 * writes one timestamped file, falling back to a local folder when the destination is unset or
 * absent.
 */
using Belvirel.Data;
using Belvirel.Security;

namespace Belvirel.Backup;

/// <summary>Result of a backup run.</summary>
internal sealed record AutoBackupResult(
    AutoBackupStatus Status,
    string Message,
    string? DailyPath = null,
    string? WeeklyPath = null,
    IReadOnlyList<string>? Pruned = null);

/// <summary>
/// Writes verified encrypted backups when they are due. A weekly copy is written on the first run of
/// that week and then only replaced if missing or corrupt.
/// </summary>
internal static class AutoBackup
{
    /// <summary>
    /// Skip cases come back as a status, not an exception. Only LabException, IOException and
    /// UnauthorizedAccessException raised in the backup block become Failed; any other exception
    /// propagates. localNow lets a caller fix the clock.
    /// </summary>
    public static AutoBackupResult RunIfDue(Store store, DataProtection protection,
        DateTime? localNow = null, bool force = false)
    {
        var dataFolder = protection.DataDirectory;
        var settings = BackupSettings.Load(store, dataFolder);
        // force overrides a disabled setting, which is how RunNow still writes a backup.
        if (!settings.Enabled && !force)
        {
            return new AutoBackupResult(AutoBackupStatus.SkippedDisabled, "Automatic backups are turned off.");
        }

        var now = localNow ?? DateTime.Now;
        if (!force && !settings.DueToday(now))
        {
            return new AutoBackupResult(AutoBackupStatus.SkippedNotDue, "Today's automatic backup is already done.");
        }

        // Trimming makes a whitespace-only destination count as unset. This case saves no run
        // result, unlike the missing-folder case below.
        var folder = settings.Destination.Trim();
        if (folder.Length == 0)
        {
            return new AutoBackupResult(AutoBackupStatus.SkippedNoDestination,
                "Choose a backup folder (USB drive or another disk) under Settings → Backup.");
        }

        if (!Directory.Exists(folder))
        {
            var missingFolderMessage = "The backup folder is not available:\n" + folder +
                "\n\nPlug in the drive or correct the path, then save settings. CyneDex did not skip this silently.";
            // The absent folder is saved as a failed run, so the missing drive shows up in the
            // stored result.
            settings.SaveRunResult(dataFolder, false, missingFolderMessage, now);
            return new AutoBackupResult(AutoBackupStatus.DestinationMissing, missingFolderMessage);
        }

        try
        {
            // Both names come from the same now. For example, 2024-12-30 gives daily
            // 20240312-style name 20241230 and weekly 2025W01.
            var dailyPath = Path.Combine(folder, BackupRotation.DailyFileName(now));
            var weeklyPath = Path.Combine(folder, BackupRotation.WeeklyFileName(now));

            protection.BackupTo(dailyPath);
            if (!BackupRotation.IsIntact(dailyPath))
            {
                throw new LabException("The daily backup file could not be verified after creation.");
            }

            string? copiedWeekly = null;
            // An intact weekly file is left untouched, so it keeps the first backup of that ISO
            // week. Only a missing or unreadable one is rewritten.
            if (!File.Exists(weeklyPath) || !BackupRotation.IsIntact(weeklyPath))
            {
                // Copying to a .partial file and then moving it over the target means a failed
                // copy leaves only the .partial file, never a truncated weekly file.
                File.Copy(dailyPath, weeklyPath + ".partial", overwrite: true);
                File.Move(weeklyPath + ".partial", weeklyPath, overwrite: true);
                if (!BackupRotation.IsIntact(weeklyPath))
                {
                    throw new LabException("The weekly backup copy could not be verified after writing.");
                }
                copiedWeekly = weeklyPath;
            }

            // Pruning runs only after both files have been verified. Each slot uses its own keep
            // count, so daily files never push out weekly ones.
            var pruned = new List<string>();
            pruned.AddRange(BackupRotation.Prune(folder, BackupSlot.Daily, settings.KeepDaily));
            pruned.AddRange(BackupRotation.Prune(folder, BackupSlot.Weekly, settings.KeepWeekly));

            settings.SaveRunResult(dataFolder, true, null, now);
            // Only LabException from the audit is swallowed. The backup, already written and saved
            // as successful, still reports success.
            try
            {
                store.Audit("backup.create", "backup", "", Path.GetFileName(dailyPath) + " (automatic)");
            }
            catch (LabException)
            {
            }

            var message = "Automatic backup saved and checked:\n" + dailyPath;
            // copiedWeekly stays null when an intact weekly file already existed.
            if (copiedWeekly != null)
            {
                message += "\nWeekly copy:\n" + copiedWeekly;
            }

            return new AutoBackupResult(AutoBackupStatus.Succeeded, message, dailyPath, copiedWeekly, pruned);
        }
        catch (Exception ex) when (ex is LabException or IOException or UnauthorizedAccessException)
        {
            // Files written before the failure, such as a verified daily file, are not removed
            // here.
            settings.SaveRunResult(dataFolder, false, ex.Message, now);
            return new AutoBackupResult(AutoBackupStatus.Failed, "Automatic backup failed:\n\n" + ex.Message);
        }
    }

    public static AutoBackupResult RunNow(Store store, DataProtection protection) => RunIfDue(store, protection, force: true);

    /// <summary>
    /// Creates a verified backup right away.
    /// </summary>
    public static AutoBackupResult RunVerifiedBackup(Store store, DataProtection protection, string reason = "manual")
    {
        // Ignores the Enabled and DueToday settings and always attempts a backup.
        var dataFolder = protection.DataDirectory;
        var settings = BackupSettings.Load(store, dataFolder);
        var now = DateTime.Now;

        var folder = settings.Destination.Trim();
        // If the destination is unset or absent, uses a fixed subfolder of the user's Documents
        // folder. If that path is empty, it uses backups under the data folder. CreateDirectory
        // sits outside the try, so its exceptions propagate to the caller.
        if (folder.Length == 0 || !Directory.Exists(folder))
        {
            var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            folder = !string.IsNullOrWhiteSpace(documents)
                ? Path.Combine(documents, "CyneDex Backups")
                : Path.Combine(dataFolder, "backups");
            Directory.CreateDirectory(folder);
        }

        try
        {
            // The name carries neither the daily nor the weekly prefix, so rotation never lists or
            // prunes it. Two runs within the same second produce the same name.
            var fileName = $"CyneDex-Backup-{now:yyyy-MM-dd_HH-mm-ss}.apmedxbak";
            var path = Path.Combine(folder, fileName);
            protection.BackupTo(path);
            if (!BackupRotation.IsIntact(path))
            {
                throw new LabException("The backup file could not be verified after creation.");
            }

            settings.SaveRunResult(dataFolder, true, null, now);
            try
            {
                // The reason is appended to the audit detail; the default "manual" gives a detail
                // ending in "(manual)".
                store.Audit("backup.create", "backup", "", fileName + " (" + reason + ")");
            }
            catch (LabException)
            {
            }

            return new AutoBackupResult(AutoBackupStatus.Succeeded, "Backup completed successfully!", path);
        }
        catch (Exception ex) when (ex is LabException or IOException or UnauthorizedAccessException)
        {
            settings.SaveRunResult(dataFolder, false, ex.Message, now);
            return new AutoBackupResult(AutoBackupStatus.Failed, "Backup failed:\n\n" + ex.Message);
        }
    }
}
