namespace Belvirel.Printing;

/// <summary>Bill (receipt) layout.</summary>
internal enum BillTemplate
{
    /// <summary>
    /// Thermal80 also exists in ReportTemplate, but the two are unrelated enum types.
    /// </summary>
    NormalA4,
    Thermal80
}
