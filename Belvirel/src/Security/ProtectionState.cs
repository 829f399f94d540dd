namespace Belvirel.Security;

internal enum ProtectionState
{
    /// <summary>
    /// Fresh is 0, the default for an unset ProtectionState.
    /// </summary>
    Fresh,
    PlainDatabase,
    Ready,
    Locked
}
