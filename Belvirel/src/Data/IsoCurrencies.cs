/*
 * Holds a fixed ISO 4217 currency catalogue in memory and answers lookups by alphabetic code. The
 * list is built once when the type first initializes. A case-insensitive dictionary is then built
 * from that list, and both lookup methods read only that dictionary. FindByCode trims its input
 * and returns null for null, blank or unknown codes. GetRequired wraps FindByCode so it never
 * returns null: an unmatched "abc" yields a placeholder whose Code, Name and Symbol are "ABC",
 * with an empty NumCode and 2 decimal places.
 */
namespace Belvirel.Data;

/// <summary>One ISO 4217 currency entry. Immutable value record.</summary>
public sealed record CurrencyDefinition(
    string Code,            // e.g. "PKR", "AED", "KWD"
    string NumCode,         // e.g. "586", "784", "414"
    string Name,            // e.g. "Pakistani Rupee"
    string Symbol,          // e.g. "Rs.", "AED", "KD"
    int DecimalPrecision = 2,
    bool IsActive = true);

/// <summary>Standard ISO 4217 currency catalogue, held as a static, read-only in-memory list
/// compiled into the binary rather than a database table.</summary>
public static class IsoCurrencies
{
    /// <summary>
    /// Entries keep the order written here, so anything that lists All shows the regional groups in
    /// this sequence. DecimalPrecision is the number of minor-unit digits. KWD and OMR use 3, so an
    /// amount of 1.5 shown to that precision reads 1.500. JPY, KRW and the CFA francs use 0.
    /// Entries that omit the last two arguments take the defaults: 2 decimals and active. NumCode
    /// is a string so that leading zeros such as "048" or "008" are kept. Each Code must stay
    /// unique ignoring case, because ByCodeMap is built from this list.
    /// </summary>
    public static readonly IReadOnlyList<CurrencyDefinition> All =
    [
        // South Asia & Middle East (priority markets, listed first)
        new CurrencyDefinition("PKR", "586", "Pakistani Rupee", "Rs.", 2),
        new CurrencyDefinition("AED", "784", "United Arab Emirates Dirham", "AED", 2),
        new CurrencyDefinition("SAR", "682", "Saudi Riyal", "SAR", 2),
        new CurrencyDefinition("QAR", "634", "Qatari Rial", "QR", 2),
        new CurrencyDefinition("OMR", "512", "Omani Rial", "OMR", 3),
        new CurrencyDefinition("KWD", "414", "Kuwaiti Dinar", "KD", 3),
        new CurrencyDefinition("BHD", "048", "Bahraini Dinar", "BD", 3),
        new CurrencyDefinition("JOD", "400", "Jordanian Dinar", "JD", 3),
        new CurrencyDefinition("IQD", "368", "Iraqi Dinar", "IQD", 3),
        new CurrencyDefinition("INR", "356", "Indian Rupee", "₹", 2),
        new CurrencyDefinition("BDT", "050", "Bangladeshi Taka", "৳", 2),
        new CurrencyDefinition("LKR", "144", "Sri Lankan Rupee", "SLRs", 2),
        new CurrencyDefinition("NPR", "524", "Nepalese Rupee", "NRs", 2),
        new CurrencyDefinition("AFN", "971", "Afghan Afghani", "؋", 2),
        new CurrencyDefinition("IRR", "364", "Iranian Rial", "IRR", 2),
        new CurrencyDefinition("YER", "886", "Yemeni Rial", "YR", 2),
        new CurrencyDefinition("SYP", "760", "Syrian Pound", "SYP", 2),
        new CurrencyDefinition("LBP", "422", "Lebanese Pound", "LL", 2),
        new CurrencyDefinition("ILS", "376", "Israeli New Shekel", "₪", 2),

        // Americas
        new CurrencyDefinition("USD", "840", "US Dollar", "$", 2),
        new CurrencyDefinition("CAD", "124", "Canadian Dollar", "CA$", 2),
        new CurrencyDefinition("MXN", "484", "Mexican Peso", "Mex$", 2),
        new CurrencyDefinition("BRL", "986", "Brazilian Real", "R$", 2),
        new CurrencyDefinition("ARS", "032", "Argentine Peso", "ARS$", 2),
        new CurrencyDefinition("CLP", "152", "Chilean Peso", "CLP$", 0),
        new CurrencyDefinition("COP", "170", "Colombian Peso", "COL$", 2),
        new CurrencyDefinition("PEN", "604", "Peruvian Sol", "S/.", 2),
        new CurrencyDefinition("UYU", "858", "Uruguayan Peso", "$U", 2),
        new CurrencyDefinition("BOB", "068", "Bolivian Boliviano", "Bs.", 2),
        new CurrencyDefinition("PYG", "600", "Paraguayan Guarani", "₲", 0),
        new CurrencyDefinition("VES", "928", "Venezuelan Bolívar Soberano", "Bs.S", 2),
        new CurrencyDefinition("CRC", "188", "Costa Rican Colón", "₡", 2),
        new CurrencyDefinition("GTQ", "320", "Guatemalan Quetzal", "Q", 2),
        new CurrencyDefinition("HNL", "340", "Honduran Lempira", "L", 2),
        new CurrencyDefinition("NIO", "558", "Nicaraguan Córdoba", "C$", 2),
        new CurrencyDefinition("PAB", "590", "Panamanian Balboa", "B/.", 2),
        new CurrencyDefinition("DOP", "214", "Dominican Peso", "RD$", 2),
        new CurrencyDefinition("JMD", "388", "Jamaican Dollar", "J$", 2),
        new CurrencyDefinition("TTD", "780", "Trinidad and Tobago Dollar", "TT$", 2),
        new CurrencyDefinition("BBD", "052", "Barbadian Dollar", "Bds$", 2),
        new CurrencyDefinition("BSD", "044", "Bahamian Dollar", "B$", 2),
        new CurrencyDefinition("BZD", "084", "Belize Dollar", "BZ$", 2),
        new CurrencyDefinition("XCD", "951", "East Caribbean Dollar", "EC$", 2),
        new CurrencyDefinition("GYD", "328", "Guyanese Dollar", "G$", 2),
        new CurrencyDefinition("SRD", "968", "Surinamese Dollar", "Sr$", 2),
        new CurrencyDefinition("HTG", "332", "Haitian Gourde", "G", 2),
        new CurrencyDefinition("CUP", "192", "Cuban Peso", "₱", 2),

        // Europe
        new CurrencyDefinition("EUR", "978", "Euro", "€", 2),
        new CurrencyDefinition("GBP", "826", "Pound Sterling", "£", 2),
        new CurrencyDefinition("CHF", "756", "Swiss Franc", "CHF", 2),
        new CurrencyDefinition("SEK", "752", "Swedish Krona", "kr", 2),
        new CurrencyDefinition("NOK", "578", "Norwegian Krone", "kr", 2),
        new CurrencyDefinition("DKK", "208", "Danish Krone", "kr", 2),
        new CurrencyDefinition("PLN", "985", "Polish Zloty", "zł", 2),
        new CurrencyDefinition("CZK", "203", "Czech Koruna", "Kč", 2),
        new CurrencyDefinition("HUF", "348", "Hungarian Forint", "Ft", 2),
        new CurrencyDefinition("RON", "946", "Romanian Leu", "lei", 2),
        new CurrencyDefinition("BGN", "975", "Bulgarian Lev", "лв", 2),
        new CurrencyDefinition("RSD", "941", "Serbian Dinar", "DIN", 2),
        new CurrencyDefinition("BAM", "977", "Bosnia and Herzegovina Convertible Mark", "KM", 2),
        new CurrencyDefinition("MKD", "807", "Macedonian Denar", "den", 2),
        new CurrencyDefinition("ALL", "008", "Albanian Lek", "L", 2),
        new CurrencyDefinition("UAH", "980", "Ukrainian Hryvnia", "₴", 2),
        new CurrencyDefinition("MDL", "498", "Moldovan Leu", "MDL", 2),
        new CurrencyDefinition("ISK", "352", "Icelandic Króna", "kr", 0),
        new CurrencyDefinition("TRY", "949", "Turkish Lira", "₺", 2),
        new CurrencyDefinition("RUB", "643", "Russian Ruble", "₽", 2),
        new CurrencyDefinition("BYN", "933", "Belarusian Ruble", "Br", 2),

        // Asia-Pacific
        new CurrencyDefinition("JPY", "392", "Japanese Yen", "¥", 0),
        new CurrencyDefinition("CNY", "156", "Chinese Yuan", "¥", 2),
        new CurrencyDefinition("AUD", "036", "Australian Dollar", "A$", 2),
        new CurrencyDefinition("NZD", "554", "New Zealand Dollar", "NZ$", 2),
        new CurrencyDefinition("SGD", "702", "Singapore Dollar", "S$", 2),
        new CurrencyDefinition("HKD", "344", "Hong Kong Dollar", "HK$", 2),
        new CurrencyDefinition("KRW", "410", "South Korean Won", "₩", 0),
        new CurrencyDefinition("MYR", "458", "Malaysian Ringgit", "RM", 2),
        new CurrencyDefinition("THB", "764", "Thai Baht", "฿", 2),
        new CurrencyDefinition("IDR", "360", "Indonesian Rupiah", "Rp", 2),
        new CurrencyDefinition("PHP", "608", "Philippine Peso", "₱", 2),
        new CurrencyDefinition("VND", "704", "Vietnamese Dong", "₫", 0),
        new CurrencyDefinition("TWD", "901", "New Taiwan Dollar", "NT$", 2),
        new CurrencyDefinition("BND", "096", "Brunei Dollar", "B$", 2),
        new CurrencyDefinition("KHR", "116", "Cambodian Riel", "៛", 2),
        new CurrencyDefinition("LAK", "418", "Lao Kip", "₭", 2),
        new CurrencyDefinition("MMK", "104", "Myanmar Kyat", "K", 2),
        new CurrencyDefinition("MNT", "496", "Mongolian Tugrik", "₮", 2),
        new CurrencyDefinition("FJD", "242", "Fijian Dollar", "FJ$", 2),
        new CurrencyDefinition("PGK", "598", "Papua New Guinean Kina", "K", 2),
        new CurrencyDefinition("SBD", "090", "Solomon Islands Dollar", "SI$", 2),
        new CurrencyDefinition("WST", "882", "Samoan Tala", "WS$", 2),
        new CurrencyDefinition("TOP", "776", "Tongan Paʻanga", "T$", 2),
        new CurrencyDefinition("VUV", "548", "Vanuatu Vatu", "VT", 0),
        new CurrencyDefinition("XPF", "953", "CFP Franc", "₣", 0),

        // Central & West Asia
        new CurrencyDefinition("KZT", "398", "Kazakhstani Tenge", "₸", 2),
        new CurrencyDefinition("UZS", "860", "Uzbekistani Som", "soʻm", 2),
        new CurrencyDefinition("TJS", "972", "Tajikistani Somoni", "SM", 2),
        new CurrencyDefinition("TMT", "934", "Turkmenistani Manat", "TMT", 2),
        new CurrencyDefinition("KGS", "417", "Kyrgyzstani Som", "с", 2),
        new CurrencyDefinition("AZN", "944", "Azerbaijani Manat", "₼", 2),
        new CurrencyDefinition("GEL", "981", "Georgian Lari", "₾", 2),
        new CurrencyDefinition("AMD", "051", "Armenian Dram", "֏", 2),
        new CurrencyDefinition("MVR", "462", "Maldivian Rufiyaa", "Rf", 2),
        new CurrencyDefinition("BTN", "064", "Bhutanese Ngultrum", "Nu.", 2),

        // Africa
        new CurrencyDefinition("ZAR", "710", "South African Rand", "R", 2),
        new CurrencyDefinition("EGP", "818", "Egyptian Pound", "E£", 2),
        new CurrencyDefinition("NGN", "566", "Nigerian Naira", "₦", 2),
        new CurrencyDefinition("KES", "404", "Kenyan Shilling", "KSh", 2),
        new CurrencyDefinition("GHS", "936", "Ghanaian Cedi", "GH₵", 2),
        new CurrencyDefinition("ETB", "230", "Ethiopian Birr", "Br", 2),
        new CurrencyDefinition("TZS", "834", "Tanzanian Shilling", "TSh", 2),
        new CurrencyDefinition("UGX", "800", "Ugandan Shilling", "USh", 0),
        new CurrencyDefinition("ZMW", "967", "Zambian Kwacha", "ZMW", 2),
        new CurrencyDefinition("MWK", "454", "Malawian Kwacha", "MK", 2),
        new CurrencyDefinition("MZN", "943", "Mozambican Metical", "MT", 2),
        new CurrencyDefinition("AOA", "982", "Angolan Kwanza", "Kz", 2),
        new CurrencyDefinition("BWP", "072", "Botswana Pula", "P", 2),
        new CurrencyDefinition("NAD", "516", "Namibian Dollar", "N$", 2),
        new CurrencyDefinition("SZL", "748", "Swazi Lilangeni", "E", 2),
        new CurrencyDefinition("LSL", "426", "Lesotho Loti", "L", 2),
        new CurrencyDefinition("MUR", "480", "Mauritian Rupee", "Re", 2),
        new CurrencyDefinition("SCR", "690", "Seychellois Rupee", "SR", 2),
        new CurrencyDefinition("MGA", "969", "Malagasy Ariary", "Ar", 2),
        new CurrencyDefinition("SOS", "706", "Somali Shilling", "Ssh", 2),
        new CurrencyDefinition("SSP", "728", "South Sudanese Pound", "SSP", 2),
        new CurrencyDefinition("ERN", "232", "Eritrean Nakfa", "Nfk", 2),
        new CurrencyDefinition("SDG", "938", "Sudanese Pound", "SDG", 2),
        new CurrencyDefinition("LYD", "434", "Libyan Dinar", "LD", 3),
        new CurrencyDefinition("TND", "788", "Tunisian Dinar", "DT", 3),
        new CurrencyDefinition("DZD", "012", "Algerian Dinar", "DA", 2),
        new CurrencyDefinition("MAD", "504", "Moroccan Dirham", "DH", 2),
        new CurrencyDefinition("GMD", "270", "Gambian Dalasi", "D", 2),
        new CurrencyDefinition("SLL", "694", "Sierra Leonean Leone", "Le", 2),
        new CurrencyDefinition("LRD", "430", "Liberian Dollar", "L$", 2),
        new CurrencyDefinition("CVE", "132", "Cape Verdean Escudo", "Esc", 2),
        new CurrencyDefinition("STN", "930", "São Tomé and Príncipe Dobra", "Db", 2),
        new CurrencyDefinition("MRU", "929", "Mauritanian Ouguiya", "UM", 2),
        new CurrencyDefinition("RWF", "646", "Rwandan Franc", "RF", 0),
        new CurrencyDefinition("BIF", "108", "Burundian Franc", "FBu", 0),
        new CurrencyDefinition("DJF", "262", "Djiboutian Franc", "Fdj", 0),
        new CurrencyDefinition("GNF", "324", "Guinean Franc", "FG", 0),
        new CurrencyDefinition("KMF", "174", "Comorian Franc", "CF", 0),
        new CurrencyDefinition("XAF", "950", "Central African CFA Franc", "FCFA", 0),
        new CurrencyDefinition("XOF", "952", "West African CFA Franc", "CFA", 0),
    ];

    /// <summary>
    /// Static field initializers run in textual order, so this must stay below All. If it were
    /// placed above, All would still be null here and ToDictionary would throw. OrdinalIgnoreCase
    /// lets "pkr", "Pkr" and "PKR" all resolve to the same entry. A second entry whose Code differs
    /// only in case, or repeats one exactly, makes ToDictionary throw during type initialization,
    /// and then every member of IsoCurrencies fails. The dictionary is private and only read
    /// through TryGetValue in FindByCode.
    /// </summary>
    private static readonly Dictionary<string, CurrencyDefinition> ByCodeMap = All
        .ToDictionary(c => c.Code, StringComparer.OrdinalIgnoreCase);

    /// <summary>Case-insensitive lookup by ISO 4217 code (for example <c>"PKR"</c>, <c>"AED"</c>,
    /// <c>"KWD"</c>). Returns <c>null</c> when the requested code is not in the bundled
    /// catalogue so the caller can fall back to a sane default rather than throwing.</summary>
    public static CurrencyDefinition? FindByCode(string? code) =>
        string.IsNullOrWhiteSpace(code) ? null :
        ByCodeMap.TryGetValue(code.Trim(), out var c) ? c : null;

    /// <summary>Returns the matching entry for <paramref name="code"/> or a synthesized
    /// placeholder (code, name and symbol = the upper-cased input, 2 decimal places) when the
    /// value does not match any bundled ISO 4217 entry.</summary>
    public static CurrencyDefinition GetRequired(string code) =>
        FindByCode(code) ?? new CurrencyDefinition(
            Code: code.ToUpperInvariant(),
            NumCode: "",
            Name: code.ToUpperInvariant(),
            Symbol: code.ToUpperInvariant(),
            DecimalPrecision: 2,
            IsActive: true);
}
