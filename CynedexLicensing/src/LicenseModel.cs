namespace Cynedex.Licensing;

public static class LicenseEdition
{
    /// <summary>
    /// Edition identifier for a license bound to one computer.
    /// </summary>
    public const string SinglePc = "single-pc";
}

/// <summary>What the app finds when it looks for a license.</summary>
public enum LicenseStatus
{
    Missing,
    InvalidSignature,
    WrongDevice,
    Expired,
    ClockRollback,
    Revoked,
    Valid,
    ClockTampered,
    Unlicensed,
    NotLicensed,
    NoLicence,
    Invalid
}
