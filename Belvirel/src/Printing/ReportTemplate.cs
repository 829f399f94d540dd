namespace Belvirel.Printing;

/// <summary>
/// Report layout.
/// </summary>
internal enum ReportTemplate
{
    /// <summary>
    /// A4Modern is 0, the default for an unset ReportTemplate.
    /// </summary>
    A4Modern,
    A4Standard,
    Thermal80
}
