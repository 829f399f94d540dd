namespace Belvirel.Backup;

/// <summary>What the automatic-backup check decided.</summary>
internal enum AutoBackupStatus
{
    /// <summary>
    /// The implicit ordinals start at 0, so reordering members changes their numeric values.
    /// </summary>
    SkippedDisabled,
    SkippedNotDue,
    SkippedNoDestination,
    DestinationMissing,
    Failed,
    Succeeded
}
