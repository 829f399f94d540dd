namespace Belvirel.Backup;

/// <summary>The two automatic-backup slots.</summary>
internal enum BackupSlot
{
    /// <summary>
    /// Daily is 0, the default for an unset BackupSlot.
    /// </summary>
    Daily,
    Weekly
}
