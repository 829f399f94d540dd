using System.Globalization;

namespace Belvirel.Data;

/// <summary>Reference ranges: showing the limits, picking the range for a patient, flagging a result.</summary>
internal static class Ranges
{
    /// <summary>
    /// A limit as plain invariant text without trailing zeros or group separators, so 4.50 shows
    /// as "4.5" and 11000 as "11000".
    /// </summary>
    public static string Num(decimal value) =>
        value.ToString("0.############################", CultureInfo.InvariantCulture);

    /// <summary>
    /// "4 - 10" with both limits, "&gt; 40" with only a low one, "&lt; 200" with only a high one,
    /// and "" with neither.
    /// </summary>
    public static string Text(decimal? low, decimal? high) => (low, high) switch
    {
        ({ } l, { } h) => Num(l) + " - " + Num(h),
        ({ } l, null) => "> " + Num(l),
        (null, { } h) => "< " + Num(h),
        _ => "",
    };

    /// <summary>
    /// The range copied onto an order test: the female limits when the patient is female and the
    /// test has a female range, else the male ones. Free reference text wins over the limits.
    /// </summary>
    public static (decimal? Low, decimal? High, string Text) For(LabTest test, string gender)
    {
        var female = test.HasFemaleRange && string.Equals(gender?.Trim(), "Female", StringComparison.OrdinalIgnoreCase);
        var low = female ? test.RefLowFemale : test.RefLow;
        var high = female ? test.RefHighFemale : test.RefHigh;
        var text = !string.IsNullOrWhiteSpace(test.RefText) ? test.RefText.Trim() : Text(low, high);
        return (low, high, text);
    }

    /// <summary>
    /// "H" above the high limit, "L" below the low limit, else "". A result that is not a plain
    /// number, or a test without limits, is never flagged. The limits themselves count as normal.
    /// </summary>
    public static string Flag(string? result, decimal? low, decimal? high)
    {
        if (string.IsNullOrWhiteSpace(result)) return "";
        if (!decimal.TryParse(result.Trim(),
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands,
                CultureInfo.InvariantCulture, out var value))
            return "";
        if (high is { } h && value > h) return "H";
        if (low is { } l && value < l) return "L";
        return "";
    }
}
