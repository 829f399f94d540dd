namespace Belvirel.Printing;

internal enum ReportPaperMode
{
    /// <summary>
    /// SoftwareLetterhead is 0, the default for an unset value.
    /// </summary>
    SoftwareLetterhead,
    PrePrintedStationery
}
