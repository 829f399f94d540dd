/*
 * These tests run the backup feature end to end against the lab's Store and Protection. A helper
 * points the backup settings at a fresh folder under the test directory. The cases check a
 * verified backup and its restore, daily and weekly rotation across a year boundary, restoring on
 * a separate DataProtection only with the recovery key, and a password-protected transport export
 * round trip.
 */
using Belvirel.Backup;
using Belvirel.Data;
using Belvirel.Security;

namespace Belvirel.Tests;

public sealed class BackupTests : Lab
{
    /// <summary>
    /// Saves the destination and retention through SavePreferences, because AutoBackup receives
    /// only Store and Protection and must read them from there.
    /// </summary>
    string BackupFolder(int keepDaily = BackupSettings.DefaultKeepDaily)
    {
        var settings = BackupSettings.Load(Store, Protection.DataDirectory);
        settings.Destination = Directory.CreateDirectory(Path.Combine(Dir, "usb")).FullName;
        settings.KeepDaily = keepDaily;
        settings.SavePreferences(Store);
        return settings.Destination;
    }

    [Fact]
    public void BackupIsWrittenVerifiedAndRestored()
    {
        var folder = BackupFolder();
        // A table without rowid is fingerprinted by its columns; this one has a single column.
        using (var s = Store.Db.Begin()) { s.Exec("CREATE TABLE tags(name TEXT PRIMARY KEY) WITHOUT ROWID; INSERT INTO tags VALUES ('b'), ('a')"); s.Commit(); }
        var run = AutoBackup.RunVerifiedBackup(Store, Protection);
        // Status and the daily file's folder are compared as one tuple, so a failure shows both
        // values.
        Assert.Equal((AutoBackupStatus.Succeeded, folder), (run.Status, Path.GetDirectoryName(run.DailyPath)));
        Assert.True(BackupRotation.IsIntact(run.DailyPath!));

        // The patient is added after the backup, so the restore must remove it again.
        var added = Patient();
        var report = Protection.Restore(run.DailyPath!);
        Assert.True(BackupRotation.IsIntact(report.SafetyCopy));
        Assert.DoesNotContain(Store.ListPatients(), p => p.Id == added);
    }

    [Fact]
    public void AutomaticBackupsRotateDailyFilesAndKeepOneWeeklyCopyPerIsoWeek()
    {
        var folder = BackupFolder(keepDaily: 2);
        // Runs happen at 10:00 on 30 Dec, 31 Dec and 1 Jan, and all three days fall in ISO week 1
        // of 2025.
        var runs = new[] { 30, 31 }.Select(d => new DateTime(2024, 12, d, 10, 0, 0)).Append(new DateTime(2025, 1, 1, 10, 0, 0))
            .Select(day => AutoBackup.RunIfDue(Store, Protection, day)).ToList();
        // 30 Dec 2024 falls in ISO week 1 of 2025; the week's first copy is kept.
        Assert.Equal(("CyneDex-daily-20241230.apmdxbak", "CyneDex-weekly-2025W01.apmdxbak"), (Path.GetFileName(runs[0].DailyPath), Path.GetFileName(runs[0].WeeklyPath)));
        Assert.Equal([null, null], runs.Skip(1).Select(r => r.WeeklyPath));
        // With keepDaily 2, the first two runs prune nothing and give empty strings, while the
        // third removes the oldest daily file.
        Assert.Equal(["", "", "CyneDex-daily-20241230.apmdxbak"], runs.Select(r => string.Join(",", r.Pruned!.Select(Path.GetFileName))));
        // Files are listed newest first.
        Assert.Equal(["CyneDex-daily-20250101.apmdxbak", "CyneDex-daily-20241231.apmdxbak"], BackupRotation.ListSlotFiles(folder, BackupSlot.Daily).Select(Path.GetFileName));
        // A later run on the same day as the last backup is not due.
        Assert.Equal(AutoBackupStatus.SkippedNotDue, AutoBackup.RunIfDue(Store, Protection, new DateTime(2025, 1, 1, 18, 0, 0)).Status);
    }

    [Fact]
    public void BackupRestoresOnAnotherComputerOnlyWithItsRecoveryKey()
    {
        var backup = Path.Combine(Dir, "lab" + BackupFile.Extension);
        Protection.BackupTo(backup);
        // A second DataProtection with its own directory acts as another computer.
        var other = new DataProtection(Path.Combine(Dir, "other"), Cheap);
        // Rejected is false when no key is given and true for a freshly generated key that does
        // not match.
        Assert.False(Assert.Throws<RecoveryKeyRequiredException>(() => other.Restore(backup)).Rejected);
        Assert.True(Assert.Throws<RecoveryKeyRequiredException>(() => other.Restore(backup, Security.RecoveryKey.Generate())).Rejected);

        other.Restore(backup, RecoveryKey);
        Assert.Equal(ProtectionState.Ready, other.State);
        // Signing in with the lab's admin credentials shows that the lab's database arrived
        // intact.
        Assert.NotNull(new Store(other.OpenDatabase(), Cheap).TrySignIn("admin", "1234"));
    }

    [Fact]
    public void TransportExportReadsBackOnlyWithItsPassword()
    {
        var backup = Path.Combine(Dir, "lab" + BackupFile.Extension);
        Protection.BackupTo(backup);
        var export = Path.Combine(Dir, "lab" + TransportExport.Extension);
        Assert.Equal("Choose an export password of at least 8 characters.", Assert.Throws<LabException>(() => TransportExport.Write(export, backup, "short")).Message);
        TransportExport.Write(export, backup, "correct horse");

        var inner = TransportExport.UnlockToTempBackup(export, "correct horse");
        // The unlocked copy must match the backup byte for byte, and the temporary file is deleted
        // even if the check fails.
        try { Assert.Equal(File.ReadAllBytes(backup), File.ReadAllBytes(inner)); }
        finally { File.Delete(inner); }
        // A wrong password and a damaged file give the same message.
        Assert.Equal("Wrong export password, or the export file is damaged.", Assert.Throws<LabException>(() => TransportExport.Unlock(export, "wrong horse")).Message);
    }
}
