namespace Belvirel.Security;

internal enum BackupKind
{
    /// <summary>
    /// Unknown is 0, the default. TransportExport accepts only Encrypted.
    /// </summary>
    Unknown,
    Encrypted,
    LegacyPlain
}
