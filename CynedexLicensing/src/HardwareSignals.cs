namespace Cynedex.Licensing;

/// <summary>Raw hardware identity values used for the v2 fingerprint.</summary>
public sealed class HardwareSignals
{
    /// <summary>
    /// All properties default to "", so absent values are empty strings rather than null.
    /// </summary>
    public string SystemUuid { get; init; } = "";

    public string BoardManufacturer { get; init; } = "";

    public string BoardProduct { get; init; } = "";

    public string BoardSerial { get; init; } = "";

    public string CpuId { get; init; } = "";

    public string TpmIdentity { get; init; } = "";
}
