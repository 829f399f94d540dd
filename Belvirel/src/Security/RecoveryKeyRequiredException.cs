namespace Belvirel.Security;

/// <summary>Raised when a protected laboratory can only be opened with its recovery key.</summary>
internal sealed class RecoveryKeyRequiredException(bool rejected) : Exception
{
    /// <summary>
    /// This is get-only, so it can be set only during construction.
    /// </summary>
    public bool Rejected { get; } = rejected;
}
