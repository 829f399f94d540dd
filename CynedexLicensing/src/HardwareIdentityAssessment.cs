/*
 * Carries the result of DeviceFingerprint.Assess: a validity flag per signal, the count of valid
 * primary signals, the acceptability verdict, the inspected signals and readable notes.
 */
namespace Cynedex.Licensing;

/// <summary>Quality report for the collected hardware signals.</summary>
public sealed class HardwareIdentityAssessment
{
    public bool UuidValid { get; init; }

    public bool BoardSerialValid { get; init; }

    public bool BoardManufacturerPresent { get; init; }

    public bool BoardProductPresent { get; init; }

    public bool CpuPresent { get; init; }

    public bool TpmPresent { get; init; }

    /// <summary>
    /// Counts UUID, board serial, manufacturer and product only, giving 0 to 4.
    /// </summary>
    public int PrimaryValidCount { get; init; }

    public bool IsAcceptable { get; init; }

    public HardwareSignals Signals { get; init; } = new HardwareSignals();

    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
}
