namespace Belvirel.Data;

/// <summary>The laboratory's single regional settings row (laboratory_regional_settings, id 1):
/// country, billing currency, number/date formatting and the default tax.</summary>
public sealed class LaboratoryRegionalSettings
{
    /// <summary>ISO 3166 country code, e.g. "PK".</summary>
    public string CountryCode { get; set; } = "";
    /// <summary>ISO 4217 currency code, e.g. "PKR".</summary>
    public string CurrencyCode { get; set; } = "";
    public string CurrencySymbol { get; set; } = "";
    public int DecimalPrecision { get; set; }
    public string DateFormat { get; set; } = "";
    public string DecimalSeparator { get; set; } = "";
    public string ThousandsSeparator { get; set; } = "";
    public string TimeZone { get; set; } = "";
    public decimal TaxRate { get; set; }
    public string TaxName { get; set; } = "";
    public string TaxType { get; set; } = "";
    public string TaxRegistrationNo { get; set; } = "";
    /// <summary>UTC timestamp of the last save, in round-trip "o" format.</summary>
    public string UpdatedAt { get; set; } = "";
    public string UpdatedBy { get; set; } = "";
}

/// <summary>A row of the currencies table (ISO 4217 currency).</summary>
public sealed class CurrencyRecord
{
    public long Id { get; set; }
    public string Code { get; set; } = "";
    /// <summary>ISO 4217 numeric code, kept as text so leading zeros survive.</summary>
    public string NumCode { get; set; } = "";
    public string Name { get; set; } = "";
    public string Symbol { get; set; } = "";
    public int DecimalPrecision { get; set; }
    public bool IsActive { get; set; } = true;
}

/// <summary>A row of the countries table (ISO 3166 country) with its locale defaults.</summary>
public sealed class CountryRecord
{
    public long Id { get; set; }
    public string IsoCode { get; set; } = "";
    public string Name { get; set; } = "";
    public string DefaultCurrencyCode { get; set; } = "";
    public string SuggestedDateFormat { get; set; } = "";
    public string SuggestedTimeZone { get; set; } = "";
    public string DecimalSeparator { get; set; } = "";
    public string ThousandsSeparator { get; set; } = "";
    public bool IsActive { get; set; } = true;
}

/// <summary>One logged change of the laboratory's billing currency (currency_change_history).</summary>
public sealed class CurrencyChangeRecord
{
    public long Id { get; set; }
    public string FromCurrencyCode { get; set; } = "";
    public string ToCurrencyCode { get; set; } = "";
    public string FromSymbol { get; set; } = "";
    public string ToSymbol { get; set; } = "";
    public int FromPrecision { get; set; }
    public int ToPrecision { get; set; }
    /// <summary>UTC timestamp in round-trip "o" format.</summary>
    public string ChangedAt { get; set; } = "";
    public string ChangedBy { get; set; } = "";
    /// <summary>Path of the safety backup taken before the change; empty when none.</summary>
    public string BackupPath { get; set; } = "";
    public string Reason { get; set; } = "";
}

/// <summary>A named tax rate (tax_configurations). An <see cref="Id"/> of 0 means not yet saved.</summary>
public sealed class TaxConfiguration
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>Rate in percent, 0 to 100.</summary>
    public decimal RatePercent { get; set; }
    /// <summary>True when prices already include the tax.</summary>
    public bool IsInclusive { get; set; }
    public string TaxNumber { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public string CreatedAt { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
}
