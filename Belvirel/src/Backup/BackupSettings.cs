using System.Globalization;
using System.Text.Json;
using Belvirel.Data;

namespace Belvirel.Backup;

/// <summary>
/// Daily/weekly automatic backup preferences (stored in the settings
/// table) plus a tiny state file recording when the last successful backup
/// happened.
/// </summary>
internal sealed class BackupSettings
{
    /// <summary>
    /// Load treats any stored value other than "0" as enabled, so a missing key means automatic
    /// backups are on.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Empty means "use the default".</summary>
    public string Destination { get; set; } = "";

    /// <summary>
    /// Same numbers as DefaultKeepDaily and DefaultKeepWeekly. Load always overwrites both with a
    /// stored or default value.
    /// </summary>
    public int KeepDaily { get; set; } = DefaultKeepDaily;
    public int KeepWeekly { get; set; } = DefaultKeepWeekly;

    /// <summary>
    /// These three come from backup/state.json, not the settings table. The times are local clock
    /// values, not UTC.
    /// </summary>
    public DateTime? LastSuccessLocal { get; set; }
    public DateTime? LastAttemptLocal { get; set; }
    public string LastError { get; set; } = "";

    public const int DefaultKeepDaily = 7;
    public const int DefaultKeepWeekly = 4;

    public static BackupSettings Load(Store store, string dataDirectory)
    {
        var settings = new BackupSettings
        {
            Enabled = store.Get(SettingKey.BackupEnabled, "1") != "0",
            Destination = store.Get(SettingKey.BackupDestination, ""),
            KeepDaily = ParseInt(store.Get(SettingKey.BackupKeepDaily, ""), DefaultKeepDaily, 1, 60),
            KeepWeekly = ParseInt(store.Get(SettingKey.BackupKeepWeekly, ""), DefaultKeepWeekly, 1, 52)
        };
        ApplyState(settings, dataDirectory);
        return settings;
    }

    public void SavePreferences(Store store)
    {
        // Uses the same clamp ranges as Load, so saving and reloading gives back the same numbers.
        store.SetMany(new Dictionary<string, string>
        {
            [SettingKey.BackupEnabled] = Enabled ? "1" : "0",
            [SettingKey.BackupDestination] = Destination.Trim(),
            [SettingKey.BackupKeepDaily] = Math.Clamp(KeepDaily, 1, 60).ToString(CultureInfo.InvariantCulture),
            [SettingKey.BackupKeepWeekly] = Math.Clamp(KeepWeekly, 1, 52).ToString(CultureInfo.InvariantCulture)
        });
    }

    public void SaveRunResult(string dataDirectory, bool ok, string error, DateTime localNow)
    {
        // The attempt is stamped even on failure. A failure keeps the earlier LastSuccessLocal, so
        // DueToday stays true.
        LastAttemptLocal = localNow;
        if (ok)
        {
            LastSuccessLocal = localNow;
            LastError = "";
        }
        else
        {
            // A null error becomes a generic message. An empty string is kept as it is.
            LastError = error ?? "Backup failed.";
        }
        var path = StatePath(dataDirectory);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var state = new StateFile
        {
            LastSuccess = LastSuccessLocal?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            LastAttempt = localNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            LastError = LastError
        };
        File.WriteAllText(path, JsonSerializer.Serialize(state, Json));
    }

    /// <summary>True when a daily backup is due: nothing succeeded today yet.</summary>
    public bool DueToday(DateTime localNow) => LastSuccessLocal is not { } last || last.Date < localNow.Date;

    private static void ApplyState(BackupSettings settings, string dataDirectory)
    {
        var path = StatePath(dataDirectory);
        if (!File.Exists(path))
        {
            return;
        }
        try
        {
            var state = JsonSerializer.Deserialize<StateFile>(File.ReadAllText(path), Json);
            // A JSON "null" document deserializes to null and leaves the loaded defaults in place.
            if (state is null)
            {
                return;
            }
            settings.LastSuccessLocal = ParseStamp(state.LastSuccess);
            settings.LastAttemptLocal = ParseStamp(state.LastAttempt);
            settings.LastError = state.LastError ?? "";
        }
        catch
        {
            // A corrupt state file just means "unknown" — backups still run.
        }
    }

    private static string StatePath(string dataDirectory)
        => Path.Combine(dataDirectory, "backup", "state.json");

    /// <summary>
    /// Empty text (a missing key) fails TryParse and returns the fallback unclamped.
    /// </summary>
    private static int ParseInt(string text, int fallback, int min, int max)
        => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? Math.Clamp(value, min, max)
            : fallback;

    private static DateTime? ParseStamp(string? text)
        => DateTime.TryParseExact(text, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var value)
            ? value
            : null;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private sealed class StateFile
    {
        public string? LastSuccess { get; set; }
        public string? LastAttempt { get; set; }
        public string? LastError { get; set; }
    }
}
