using System.Globalization;
using Belvirel.Data;
using Belvirel.Security;

namespace Belvirel.Backup;

/// <summary>
/// Strict rotation: daily and weekly slots are separate. FIFO applies only inside a slot, so enough new daily backups cannot
/// delete the weekly archive. Only files with the expected kind (.apmdxbak, checksum-valid header) are removed.
/// </summary>
internal static class BackupRotation
{
    public const string DailyPrefix = "CyneDex-daily-";
    public const string WeeklyPrefix = "CyneDex-weekly-";

    public static string DailyFileName(DateTime localDate)
    {
        // The invariant culture and the fixed-width yyyyMMdd format make names sort by date, e.g.
        // 2024-03-05 gives CyneDex-daily-20240305.apmdxbak.
        return DailyPrefix + localDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".apmdxbak";
    }

    public static string WeeklyFileName(DateTime localDate)
    {
        // Uses the ISO week-year, not the calendar year. For example, 2024-12-30 gives
        // CyneDex-weekly-2025W01.apmdxbak rather than a second 2024 name.
        var isoWeek = ISOWeek.GetWeekOfYear(localDate);
        var isoYear = ISOWeek.GetYear(localDate);
        return WeeklyPrefix + isoYear.ToString("0000", CultureInfo.InvariantCulture) + "W" +
            isoWeek.ToString("00", CultureInfo.InvariantCulture) + ".apmdxbak";
    }

    public static IReadOnlyList<string> ListSlotFiles(string directory, BackupSlot slot)
    {
        if (!Directory.Exists(directory))
        {
            return Array.Empty<string>();
        }

        var prefix = slot == BackupSlot.Daily ? DailyPrefix : WeeklyPrefix;
        // Newest first, because the date part is fixed-width and comes right after the prefix.
        return Directory.GetFiles(directory, prefix + "*.apmdxbak")
            .OrderByDescending(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    // This slot's newest intact copies are kept; corrupt files neither count nor are removed here.
    public static IReadOnlyList<string> Prune(string directory, BackupSlot slot, int keep)
    {
        // A keep value of zero or below still keeps one copy, so a bad setting cannot empty a
        // slot.
        keep = Math.Max(1, keep);
        var files = ListSlotFiles(directory, slot);
        var kept = new List<string>();
        var pruned = new List<string>();
        foreach (var file in files)
        {
            if (!IsIntact(file))
            {
                continue;
            }

            if (kept.Count < keep)
            {
                kept.Add(file);
            }
            else
            {
                TryDelete(file);
                // The file is listed even when TryDelete left it in place.
                pruned.Add(file);
            }
        }

        return pruned;
    }

    public static bool IsIntact(string path)
    {
        try
        {
            // Only the encrypted kind counts, and the whole file must read without throwing; any
            // exception means not intact.
            if (BackupFile.Detect(path) != BackupKind.Encrypted)
            {
                return false;
            }

            BackupFile.Read(path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks only the name prefix, ignoring case; the extension is not checked.
    /// </summary>
    public static bool LooksLikeManagedName(string fileName)
    {
        var name = Path.GetFileName(fileName);
        return name.StartsWith(DailyPrefix, StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith(WeeklyPrefix, StringComparison.OrdinalIgnoreCase);
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Leave it; the next scheduled run will try again rather than interrupting the user.
        }
    }
}
