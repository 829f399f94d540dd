namespace Belvirel.Printing;

/// Small shared formatters for the printed documents.
internal static class Formats
{
    /// "22-May-2026" — the date used on the report and the bill.
    public static string Day(DateTime value) => value.ToString("dd-MMM-yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// "22-May-2026 10:54 AM" — date and time.
    public static string Stamp(DateTime value) => value.ToString("dd-MMM-yyyy hh:mm tt", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// An empty value prints as a dash so the info box shows no blank cell; value must not be null.
    /// </summary>
    public static string OrDash(string value) => value.Length == 0 ? "-" : value;
}
