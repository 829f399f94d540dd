using System.Globalization;

namespace Belvirel.Data;

/// <summary>
/// Currency formatting, conversion, and rounding utilities.
/// </summary>
public static class CurrencyService
{
    /// <summary>
    /// Format an amount using the configured currency settings.
    /// </summary>
    public static string Format(
        decimal amount,
        string? currencyCode = null,
        string? symbol = null,
        int? decimals = null,
        string decimalSeparator = ".",
        string thousandsSeparator = ",")
    {
        // Only null falls back to "PKR". A blank code trims to empty, and if no definition is
        // found and no symbol is given, the result has no prefix.
        var code = currencyCode?.Trim().ToUpperInvariant() ?? "PKR";
        var definition = IsoCurrencies.FindByCode(code);

        var resolvedSymbol = string.IsNullOrWhiteSpace(symbol)
            ? (definition?.Symbol ?? code)
            : symbol.Trim();

        // Precision is clamped to 0–4, so asking for 6 decimals gives 4.
        var precision = decimals ?? (definition?.DecimalPrecision ?? 2);
        if (precision < 0) precision = 0;
        if (precision > 4) precision = 4;

        // An empty decimal separator falls back to "." and a null group separator to ",". An empty
        // group separator is kept, which turns grouping off.
        var nfi = new NumberFormatInfo
        {
            NumberDecimalSeparator = string.IsNullOrEmpty(decimalSeparator) ? "." : decimalSeparator,
            NumberGroupSeparator = thousandsSeparator ?? ",",
            NumberDecimalDigits = precision
        };

        // 1234.5 at precision 2 gives "1,234.50", and with symbol "Rs." it becomes "Rs. 1,234.50".
        var formattedNumber = amount.ToString("N" + precision.ToString(CultureInfo.InvariantCulture), nfi);

        if (!string.IsNullOrWhiteSpace(resolvedSymbol))
            return (resolvedSymbol + " " + formattedNumber).Trim();

        return formattedNumber;
    }

    /// <summary>
    /// Format an amount with the ISO 4217 code as suffix (e.g. "123.45 PKR").
    /// </summary>
    public static string FormatWithCode(decimal amount, string currencyCode, int? decimals = null)
    {
        // Unlike Format, a blank code becomes "PKR", precision is not clamped, and the separators
        // are always invariant: 1234.5 gives "1,234.50 PKR".
        var code = string.IsNullOrWhiteSpace(currencyCode) ? "PKR" : currencyCode.Trim().ToUpperInvariant();
        var definition = IsoCurrencies.FindByCode(code);
        var precision = decimals ?? (definition?.DecimalPrecision ?? 2);

        return amount.ToString("N" + precision.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture)
               + " " + code;
    }

    /// <summary>
    /// Round an amount to the minor-unit storage value.
    /// </summary>
    public static long ToMinorUnits(decimal amount, int precision)
    {
        // Midpoints round away from zero: 12.345 at precision 2 becomes 1234.5, then 1235, and
        // -12.345 becomes -1235. Results beyond the long range throw OverflowException.
        if (precision < 0) precision = 0;
        var multiplier = GetMultiplier(precision);
        return (long)Math.Round(amount * multiplier, 0, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Convert a stored minor-unit value back to a natural decimal amount.
    /// </summary>
    public static decimal FromMinorUnits(long minorUnits, int precision)
    {
        // The inverse of ToMinorUnits: 1235 at precision 2 gives 12.35. Precision of zero or less
        // returns the value unchanged.
        if (precision <= 0) return minorUnits;
        var multiplier = GetMultiplier(precision);
        return minorUnits / multiplier;
    }

    /// <summary>
    /// Round a decimal amount to the given precision.
    /// </summary>
    public static decimal Round(decimal amount, int precision, MidpointRounding mode = MidpointRounding.AwayFromZero)
    {
        if (precision < 0) precision = 0;
        return Math.Round(amount, precision, mode);
    }

    /// <summary>
    /// Get the decimal precision for an ISO 4217 code. Falls back to 2 when unknown.
    /// </summary>
    public static int GetPrecision(string currencyCode)
    {
        if (string.IsNullOrWhiteSpace(currencyCode)) return 2;
        return IsoCurrencies.FindByCode(currencyCode)?.DecimalPrecision ?? 2;
    }

    /// <summary>
    /// Resolve the display symbol for an ISO 4217 code, or the code itself when unknown.
    /// </summary>
    public static string GetSymbol(string currencyCode)
    {
        // With no code this returns "Rs.", but Format with no code uses the PKR definition.
        if (string.IsNullOrWhiteSpace(currencyCode)) return "Rs.";
        var definition = IsoCurrencies.FindByCode(currencyCode);
        return definition?.Symbol ?? currencyCode.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Parse a localized currency string back to a decimal (tolerant of symbols/commas/spaces).
    /// </summary>
    public static bool TryParse(string input, out decimal result, CultureInfo? culture = null)
    {
        // result is 0 whenever this returns false.
        result = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;

        // Symbols are removed anywhere in the text, not only at the start, so "Rs. 1,234.50"
        // becomes "1,234.50".
        var cleaned = input.Trim();
        // Strip common currency symbols
        cleaned = cleaned.Replace("Rs.", "", StringComparison.OrdinalIgnoreCase)
                         .Replace("₹", "")
                         .Replace("$", "")
                         .Replace("£", "")
                         .Replace("€", "")
                         .Replace("¥", "")
                         .Replace("KD", "", StringComparison.OrdinalIgnoreCase)
                         .Replace("BD", "", StringComparison.OrdinalIgnoreCase)
                         .Replace("AED", "", StringComparison.OrdinalIgnoreCase)
                         .Replace("SAR", "", StringComparison.OrdinalIgnoreCase)
                         .Trim();

        // Tries the given culture (invariant by default) first, then the current culture. The same
        // text can therefore parse differently on machines with different regional settings.
        var ci = culture ?? CultureInfo.InvariantCulture;

        if (decimal.TryParse(
                cleaned,
                NumberStyles.AllowLeadingWhite
                | NumberStyles.AllowTrailingWhite
                | NumberStyles.AllowLeadingSign
                | NumberStyles.AllowTrailingSign
                | NumberStyles.AllowDecimalPoint
                | NumberStyles.AllowThousands
                | NumberStyles.AllowCurrencySymbol,
                ci,
                out result))
        {
            return true;
        }

        // Fallback: try as number only
        if (decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.CurrentCulture, out result))
            return true;

        return false;
    }

    /// <summary>
    /// Precisions 0–4 use exact constants. Larger ones go through double, and 10^29 and above
    /// exceed decimal and throw OverflowException.
    /// </summary>
    private static decimal GetMultiplier(int precision) => precision switch
    {
        0 => 1m,
        1 => 10m,
        2 => 100m,
        3 => 1000m,
        4 => 10000m,
        _ => (decimal)Math.Pow(10, precision)
    };
}
