/*
 * Holds report page margins in millimetres with a paper mode, reads and writes them as text
 * settings in a Store, and converts them to printer margins in hundredths of an inch. Load picks
 * the mode first, then falls back to that mode's defaults for each margin that is missing or not
 * an integer. Clamp changes the instance and returns it, so it can be chained straight into
 * ToPrinterMargins.
 */
using System.Drawing.Printing;
using System.Globalization;
using Belvirel.Data;

namespace Belvirel.Printing;

/// <summary>Margins applied to printed report pages, typically entered in millimetres in Settings.</summary>
internal sealed class PrintLayoutSettings
{
    public const int MinMm = 5;
    public const int MaxMm = 80;

    public ReportPaperMode Mode { get; set; }
    public int TopMm { get; set; } = 12;
    public int BottomMm { get; set; } = 12;
    public int LeftMm { get; set; } = 12;
    public int RightMm { get; set; } = 12;

    public static PrintLayoutSettings DefaultsFor(ReportPaperMode mode)
    {
        // Any mode other than PrePrintedStationery gets the software letterhead defaults, so the
        // returned Mode can differ from the argument.
        return mode == ReportPaperMode.PrePrintedStationery
            ? new PrintLayoutSettings
            {
                Mode = mode,
                TopMm = 45,
                BottomMm = 35,
                LeftMm = 15,
                RightMm = 15,
            }
            : new PrintLayoutSettings
            {
                Mode = ReportPaperMode.SoftwareLetterhead,
                TopMm = 12,
                BottomMm = 12,
                LeftMm = 12,
                RightMm = 12,
            };
    }

    public static PrintLayoutSettings Load(Store store)
    {
        string modeValue = store.Get("report_paper_mode", "");
        // Only "preprinted", in any case, selects stationery; an empty, missing or unknown value
        // means software letterhead.
        ReportPaperMode mode = string.Equals(modeValue, "preprinted", StringComparison.OrdinalIgnoreCase)
            ? ReportPaperMode.PrePrintedStationery
            : ReportPaperMode.SoftwareLetterhead;
        PrintLayoutSettings defaults = DefaultsFor(mode);
        return new PrintLayoutSettings
        {
            Mode = mode,
            TopMm = ReadMm(store, "report_margin_top_mm", defaults.TopMm),
            BottomMm = ReadMm(store, "report_margin_bottom_mm", defaults.BottomMm),
            LeftMm = ReadMm(store, "report_margin_left_mm", defaults.LeftMm),
            RightMm = ReadMm(store, "report_margin_right_mm", defaults.RightMm),
        };
    }

    public void Save(Store store)
    {
        // All five keys go in one SetMany call, written with the invariant culture so that
        // ReadMm's invariant parse reads them back.
        store.SetMany(new Dictionary<string, string>
        {
            ["report_paper_mode"] = Mode == ReportPaperMode.PrePrintedStationery ? "preprinted" : "software",
            ["report_margin_top_mm"] = TopMm.ToString(CultureInfo.InvariantCulture),
            ["report_margin_bottom_mm"] = BottomMm.ToString(CultureInfo.InvariantCulture),
            ["report_margin_left_mm"] = LeftMm.ToString(CultureInfo.InvariantCulture),
            ["report_margin_right_mm"] = RightMm.ToString(CultureInfo.InvariantCulture),
        });
    }

    /// <summary>
    /// Margins takes left, right, top, bottom in that order.
    /// </summary>
    public Margins ToPrinterMargins()
    {
        // Report margins live in the framework's own unit: hundredths of an inch.
        return new Margins(
            MmToHundredths(LeftMm),
            MmToHundredths(RightMm),
            MmToHundredths(TopMm),
            MmToHundredths(BottomMm));
    }

    /// <summary>Clamps all margins, in place, to the supported range and returns this instance.</summary>
    public PrintLayoutSettings Clamp()
    {
        // Properties set directly can hold any int until this runs; Mode is left unchanged.
        int minimum = MinMm;
        TopMm = Math.Clamp(TopMm, minimum, MaxMm);
        BottomMm = Math.Clamp(BottomMm, minimum, MaxMm);
        LeftMm = Math.Clamp(LeftMm, minimum, MaxMm);
        RightMm = Math.Clamp(RightMm, minimum, MaxMm);
        return this;
    }

    private static int ReadMm(Store store, string key, int fallback)
    {
        string raw = store.Get(key, "");
        // Unparsable or empty text returns the fallback unclamped; the defaults already lie within
        // 5 to 80.
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
        {
            return fallback;
        }
        // For example, a stored "3" becomes 5 and "120" becomes 80.
        return Math.Clamp(value, MinMm, MaxMm);
    }

    private static int MmToHundredths(int mm)
    {
        // For example, 12 mm gives 47.24, rounded to 47, and 45 mm gives 177.17, rounded to 177.
        return (int)Math.Round(mm * 100d / 25.4, MidpointRounding.AwayFromZero);
    }
}
