/*
 * Holds a fixed, ordered catalogue of countries, each pairing a two-letter code with a display
 * name, default currency code, date format pattern, time-zone identifier and decimal and thousands
 * separators. The list is grouped by region, and its order is the order in which entries are
 * listed. A case-insensitive dictionary built from that list at type initialization serves every
 * lookup. FindByIso trims its input and returns null for blank or unknown codes, so "gb " finds
 * the United Kingdom entry. GetRequired never returns null: for an unknown code such as "zz" it
 * builds a fresh entry with code and name both "ZZ", currency USD, pattern dd/MM/yyyy, time zone
 * UTC, "." as the decimal separator and "," for thousands.
 */
namespace Belvirel.Data;

/// <summary>Describes one selectable country (ISO 3166 code) and its locale defaults.</summary>
public sealed record CountryDefinition(
    string IsoCode,
    string Name,
    string DefaultCurrencyCode,
    string SuggestedDateFormat = "dd/MM/yyyy",
    string SuggestedTimeZone = "UTC",
    string DecimalSeparator = ".",
    string ThousandsSeparator = ",",
    bool IsActive = true);

/// <summary>Static list of selectable countries and their locale defaults.</summary>
public static class IsoCountries
{
    /// <summary>All selectable countries, in the order they should appear in a list.</summary>
    public static readonly IReadOnlyList<CountryDefinition> All =
    [
        // Asia
        new("PK", "Pakistan",                 "PKR", "dd/MM/yyyy", "Pakistan Standard Time",      ".", ","),
        new("AE", "United Arab Emirates",     "AED", "dd/MM/yyyy", "Arabian Standard Time",        ".", ","),
        new("SA", "Saudi Arabia",             "SAR", "dd/MM/yyyy", "Arab Standard Time",           ".", ","),
        new("QA", "Qatar",                    "QAR", "dd/MM/yyyy", "Arab Standard Time",           ".", ","),
        new("OM", "Oman",                     "OMR", "dd/MM/yyyy", "Arabian Standard Time",        ".", ","),
        new("KW", "Kuwait",                   "KWD", "dd/MM/yyyy", "Arab Standard Time",           ".", ","),
        new("BH", "Bahrain",                  "BHD", "dd/MM/yyyy", "Arab Standard Time",           ".", ","),
        new("IN", "India",                    "INR", "dd/MM/yyyy", "India Standard Time",          ".", ","),
        new("BD", "Bangladesh",               "BDT", "dd/MM/yyyy", "Bangladesh Standard Time",     ".", ","),
        new("LK", "Sri Lanka",                "LKR", "dd/MM/yyyy", "Sri Lanka Standard Time",      ".", ","),
        new("NP", "Nepal",                    "NPR", "dd/MM/yyyy", "Nepal Standard Time",          ".", ","),
        new("AF", "Afghanistan",              "AFN", "dd/MM/yyyy", "Afghanistan Standard Time",    ".", ","),
        new("JO", "Jordan",                   "JOD", "dd/MM/yyyy", "Jordan Standard Time",         ".", ","),
        new("IQ", "Iraq",                     "IQD", "dd/MM/yyyy", "Arabic Standard Time",         ".", ","),
        new("LB", "Lebanon",                  "LBP", "dd/MM/yyyy", "Middle East Standard Time",    ".", ","),
        new("YE", "Yemen",                    "YER", "dd/MM/yyyy", "Arab Standard Time",           ".", ","),
        // Europe
        new("GB", "United Kingdom",           "GBP", "dd/MM/yyyy", "GMT Standard Time",            ".", ","),
        new("IE", "Ireland",                  "EUR", "dd/MM/yyyy", "GMT Standard Time",            ".", ","),
        new("DE", "Germany",                  "EUR", "dd.MM.yyyy", "W. Europe Standard Time",      ",", "."),
        new("FR", "France",                   "EUR", "dd/MM/yyyy", "Romance Standard Time",        ",", " "),
        new("IT", "Italy",                    "EUR", "dd/MM/yyyy", "W. Europe Standard Time",      ",", "."),
        new("ES", "Spain",                    "EUR", "dd/MM/yyyy", "Romance Standard Time",        ",", "."),
        new("NL", "Netherlands",              "EUR", "dd-MM-yyyy", "W. Europe Standard Time",      ",", "."),
        new("BE", "Belgium",                  "EUR", "dd/MM/yyyy", "Romance Standard Time",        ",", " "),
        new("CH", "Switzerland",              "CHF", "dd.MM.yyyy", "W. Europe Standard Time",      ".", "'"),
        new("SE", "Sweden",                   "SEK", "yyyy-MM-dd", "W. Europe Standard Time",      ",", " "),
        new("NO", "Norway",                   "NOK", "dd.MM.yyyy", "W. Europe Standard Time",      ",", " "),
        new("DK", "Denmark",                  "DKK", "dd.MM.yyyy", "Romance Standard Time",        ",", "."),
        new("PL", "Poland",                   "PLN", "dd.MM.yyyy", "Central European Standard Time", ",", " "),
        new("CZ", "Czech Republic",           "CZK", "dd.MM.yyyy", "Central Europe Standard Time", ",", " "),
        new("AT", "Austria",                  "EUR", "dd.MM.yyyy", "W. Europe Standard Time",      ",", "."),
        new("PT", "Portugal",                 "EUR", "dd/MM/yyyy", "GMT Standard Time",            ",", " "),
        new("GR", "Greece",                   "EUR", "dd/MM/yyyy", "GTB Standard Time",            ",", "."),
        new("TR", "Turkey",                   "TRY", "dd.MM.yyyy", "Turkey Standard Time",         ",", "."),
        new("UA", "Ukraine",                  "UAH", "dd.MM.yyyy", "FLE Standard Time",            ",", " "),
        new("RO", "Romania",                  "RON", "dd.MM.yyyy", "GTB Standard Time",            ",", "."),
        // North America
        new("US", "United States",            "USD", "MM/dd/yyyy", "Eastern Standard Time",        ".", ","),
        new("CA", "Canada",                   "CAD", "yyyy-MM-dd", "Eastern Standard Time",        ".", ","),
        new("MX", "Mexico",                   "MXN", "dd/MM/yyyy", "Central Standard Time (Mexico)", ".", ","),
        // Pacific
        new("AU", "Australia",                "AUD", "dd/MM/yyyy", "AUS Eastern Standard Time",    ".", ","),
        new("NZ", "New Zealand",              "NZD", "dd/MM/yyyy", "New Zealand Standard Time",    ".", ","),
        // Southeast Asia
        new("SG", "Singapore",                "SGD", "dd/MM/yyyy", "Singapore Standard Time",      ".", ","),
        new("MY", "Malaysia",                 "MYR", "dd/MM/yyyy", "Singapore Standard Time",      ".", ","),
        new("TH", "Thailand",                 "THB", "dd/MM/yyyy", "SE Asia Standard Time",        ".", ","),
        new("ID", "Indonesia",                "IDR", "dd/MM/yyyy", "SE Asia Standard Time",        ",", "."),
        new("PH", "Philippines",              "PHP", "MM/dd/yyyy", "Singapore Standard Time",      ".", ","),
        new("VN", "Vietnam",                  "VND", "dd/MM/yyyy", "SE Asia Standard Time",        ",", "."),
        // East Asia
        new("JP", "Japan",                    "JPY", "yyyy/MM/dd", "Tokyo Standard Time",          ".", ","),
        new("KR", "South Korea",              "KRW", "yyyy-MM-dd", "Korea Standard Time",          ".", ","),
        new("CN", "China",                    "CNY", "yyyy-MM-dd", "China Standard Time",          ".", ","),
        new("HK", "Hong Kong",                "HKD", "dd/MM/yyyy", "China Standard Time",          ".", ","),
        new("TW", "Taiwan",                   "TWD", "yyyy/MM/dd", "Taipei Standard Time",         ".", ","),
        new("BN", "Brunei",                   "BND", "dd/MM/yyyy", "Singapore Standard Time",      ".", ","),
        new("FJ", "Fiji",                     "FJD", "dd/MM/yyyy", "Fiji Standard Time",           ".", ","),
        // Africa
        new("ZA", "South Africa",             "ZAR", "yyyy/MM/dd", "South Africa Standard Time",   ".", ","),
        new("EG", "Egypt",                    "EGP", "dd/MM/yyyy", "Egypt Standard Time",          ".", ","),
        new("NG", "Nigeria",                  "NGN", "dd/MM/yyyy", "W. Central Africa Standard Time", ".", ","),
        new("KE", "Kenya",                    "KES", "dd/MM/yyyy", "E. Africa Standard Time",      ".", ","),
        new("GH", "Ghana",                    "GHS", "dd/MM/yyyy", "Greenwich Standard Time",      ".", ","),
        new("ET", "Ethiopia",                 "ETB", "dd/MM/yyyy", "E. Africa Standard Time",      ".", ","),
        new("TZ", "Tanzania",                 "TZS", "dd/MM/yyyy", "E. Africa Standard Time",      ".", ","),
        new("UG", "Uganda",                   "UGX", "dd/MM/yyyy", "E. Africa Standard Time",      ".", ","),
        new("ZM", "Zambia",                   "ZMW", "dd/MM/yyyy", "South Africa Standard Time",   ".", ","),
        new("ZW", "Zimbabwe",                 "USD", "dd/MM/yyyy", "South Africa Standard Time",   ".", ","),
        new("MA", "Morocco",                  "MAD", "dd/MM/yyyy", "Morocco Standard Time",        ".", ","),
        new("DZ", "Algeria",                  "DZD", "dd/MM/yyyy", "W. Central Africa Standard Time", ".", ","),
        new("TN", "Tunisia",                  "TND", "dd/MM/yyyy", "W. Central Africa Standard Time", ".", ","),
        new("MU", "Mauritius",                "MUR", "dd/MM/yyyy", "Mauritius Standard Time",      ".", ","),
        // Latin America
        new("BR", "Brazil",                   "BRL", "dd/MM/yyyy", "E. South America Standard Time", ",", "."),
        new("AR", "Argentina",                "ARS", "dd/MM/yyyy", "Argentina Standard Time",      ",", "."),
        new("CL", "Chile",                    "CLP", "dd-MM-yyyy", "Pacific SA Standard Time",     ",", "."),
        new("CO", "Colombia",                 "COP", "dd/MM/yyyy", "SA Pacific Standard Time",     ",", "."),
        new("PE", "Peru",                     "PEN", "dd/MM/yyyy", "SA Pacific Standard Time",     ",", "."),
        new("UY", "Uruguay",                  "UYU", "dd/MM/yyyy", "Montevideo Standard Time",     ",", "."),
        new("CR", "Costa Rica",               "CRC", "dd/MM/yyyy", "Central America Standard Time", ".", ","),
        new("PA", "Panama",                   "PAB", "MM/dd/yyyy", "SA Pacific Standard Time",     ".", ","),
        new("DO", "Dominican Republic",       "DOP", "dd/MM/yyyy", "SA Western Standard Time",     ".", ","),
        new("JM", "Jamaica",                  "JMD", "dd/MM/yyyy", "SA Pacific Standard Time",     ".", ","),
        new("TT", "Trinidad and Tobago",      "TTD", "dd/MM/yyyy", "SA Western Standard Time",     ".", ","),
        // Central Asia / Caucasus
        new("KZ", "Kazakhstan",               "KZT", "dd.MM.yyyy", "Central Asia Standard Time",   ",", " "),
        new("UZ", "Uzbekistan",               "UZS", "dd.MM.yyyy", "West Asia Standard Time",      ",", " "),
        new("AZ", "Azerbaijan",               "AZN", "dd.MM.yyyy", "Azerbaijan Standard Time",     ",", " "),
    ];

    /// <summary>
    /// Static field initializers run in textual order, so this must stay below All, or All would
    /// still be null when ToDictionary runs. ToDictionary throws on a repeated key, and with
    /// OrdinalIgnoreCase "pk" and "PK" count as the same key. Either failure would surface as a
    /// type-initialization exception on the first use of IsoCountries.
    /// </summary>
    private static readonly Dictionary<string, CountryDefinition> ByIsoMap =
        All.ToDictionary(c => c.IsoCode, StringComparer.OrdinalIgnoreCase);

    /// <summary>Returns the definition for <paramref name="isoCode"/>, or <see langword="null"/> if not found.</summary>
    public static CountryDefinition? FindByIso(string? isoCode) =>
        string.IsNullOrWhiteSpace(isoCode) ? null : ByIsoMap.GetValueOrDefault(isoCode.Trim());

    /// <summary>Returns the definition for <paramref name="isoCode"/>, or a USD/UTC fallback definition if not found.</summary>
    public static CountryDefinition GetRequired(string isoCode) =>
        FindByIso(isoCode)
            ?? new CountryDefinition(isoCode.ToUpperInvariant(), isoCode.ToUpperInvariant(),
                                     "USD", "dd/MM/yyyy", "UTC", ".", ",", true);
}
