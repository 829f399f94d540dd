/*
 * Maps the report and bill print layouts to long and short display labels, and to and from the
 * lowercase strings kept in the settings store. It also supplies the fixed thermal roll paper
 * size, margins and spec banner. LoadReport and LoadBill read a setting and parse it. Save writes
 * both Persist strings in one SetMany call, and each string Persist writes parses back to the same
 * layout.
 */
namespace Belvirel.Printing;

/// <summary>Available print layouts and how they are (de)persisted.</summary>
internal static class ReportTemplates
{
    /// <summary>
    /// Display searches these value and label pairs; a layout absent from this array is shown by
    /// its enum name.
    /// </summary>
    public static readonly (ReportTemplate Value, string Text)[] ReportOptions =
    {
        (ReportTemplate.A4Modern,  "A4 Modern Clean (Ultra Clean, Clear Clinical Layout)"),
        (ReportTemplate.A4Standard, "A4 Standard (Classic Pathology Report with Details)"),
        (ReportTemplate.Thermal80,  "Thermal 80mm (70mm Print Width - Compact Test & Result Receipt)"),
    };

    public static readonly (BillTemplate Value, string Text)[] BillOptions =
    {
        (BillTemplate.NormalA4,  "Normal (A4 / Clean Healthcare Invoice Receipt)"),
        (BillTemplate.Thermal80, "Thermal 80mm (70mm Printable Width - Takeout Slip)"),
    };

    /// <summary>
    /// When nothing matches, FirstOrDefault returns a default tuple whose Text is null, which lets
    /// the ?? fall back to the enum name.
    /// </summary>
    public static string Display(ReportTemplate template) => ReportOptions.FirstOrDefault(o => o.Value == template).Text ?? template.ToString();
    public static string Display(BillTemplate template)   => BillOptions.FirstOrDefault(o => o.Value == template).Text ?? template.ToString();

    /// <summary>Short display name for the right-click print submenu.</summary>
    public static string ShortName(ReportTemplate template) => template switch
    {
        ReportTemplate.A4Modern   => "A4 Modern Clean",
        ReportTemplate.A4Standard => "A4 Standard",
        ReportTemplate.Thermal80  => "Thermal 80mm",
        _                         => template.ToString(),
    };

    /// <summary>
    /// Input is trimmed and lowercased first, so " Thermal " gives Thermal80. Null, empty,
    /// "a4_standard" and any unrecognised text all give A4Standard, so a missing setting still
    /// yields a layout.
    /// </summary>
    public static ReportTemplate ParseReport(string value) => (value ?? "").Trim().ToLowerInvariant() switch
    {
        "a4_modern" or "modern" or "a4modern" => ReportTemplate.A4Modern,
        "thermal80" or "thermal_80" or "thermal" => ReportTemplate.Thermal80,
        _ => ReportTemplate.A4Standard,
    };

    public static BillTemplate ParseBill(string value) => (value ?? "").Trim().ToLowerInvariant() switch
    {
        "thermal80" or "thermal_80" or "thermal" => BillTemplate.Thermal80,
        _                                        => BillTemplate.NormalA4,
    };

    /// <summary>
    /// Every value not matched above, A4Standard included, is written as "a4_standard", which
    /// ParseReport's default branch reads back as A4Standard.
    /// </summary>
    public static string Persist(ReportTemplate template) => template switch
    {
        ReportTemplate.A4Modern   => "a4_modern",
        ReportTemplate.Thermal80  => "thermal80",
        _                         => "a4_standard",
    };

    /// <summary>
    /// "normal_a4" is not listed in ParseBill; it reaches NormalA4 through the default branch.
    /// </summary>
    public static string Persist(BillTemplate template) => template switch
    {
        BillTemplate.Thermal80 => "thermal80",
        _                      => "normal_a4",
    };

    public static ReportTemplate LoadReport(Data.Store store) => ParseReport(store.Get("report_template", ""));
    public static BillTemplate   LoadBill(Data.Store store)   => ParseBill(store.Get("bill_template", ""));

    /// <summary>Save both selections as settings, shared by Sample Printing and Reports.</summary>
    public static void Save(Data.Store store, ReportTemplate report, BillTemplate bill)
        => store.SetMany(new Dictionary<string, string> { ["report_template"] = Persist(report), ["bill_template"] = Persist(bill) });

    /// <summary>80mm thermal roll with a fixed 280mm page height.</summary>
    public static System.Drawing.Printing.PaperSize ThermalPaperSize()
        => new("Thermal 80mm", MmToHundredths(ThermalWidthMm), MmToHundredths(ThermalHeightMm));

    /// <summary>Fixed thermal roll dimensions in millimetres.</summary>
    internal const int ThermalWidthMm = 80;
    /// <summary>
    /// With ThermalMargins' 5mm left and right, the 80mm width leaves the 70mm printable width
    /// stated in ThermalSpecText.
    /// </summary>
    internal const int ThermalHeightMm = 280;

    /// <summary>Thermal roll margins: 4mm top/bottom, 5mm left/right.</summary>
    public static PrintLayoutSettings ThermalMargins() => new()
    {
        Mode = ReportPaperMode.SoftwareLetterhead,
        TopMm = 4, BottomMm = 4, LeftMm = 5, RightMm = 5,
    };

    /// <summary>Technical summary of the thermal print specs for the UI banner.</summary>
    public static string ThermalSpecText
        => "Paper Size: 80mm thermal roll (70mm printable width ≈ 198 pt).\nLayout: Lab Header, Order No, Patient Demographics, Test Name & Result Value.\nAbnormal High/Low Rule: results outside reference ranges are automatically bolded (e.g. 14.2 ▲).";

    /// <summary>
    /// PaperSize takes hundredths of an inch: 80mm gives 80*100/25.4 = 314.96, rounded to 315, and
    /// 280mm gives 1102.36, rounded to 1102.
    /// </summary>
    private static int MmToHundredths(int mm) => (int)Math.Round(mm * 100.0 / 25.4, MidpointRounding.AwayFromZero);
}
