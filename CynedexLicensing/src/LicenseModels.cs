/*
 * Defines the string constants for licence plans, product edition and claim status, along with the
 * calendar arithmetic that turns a plan and a start time into an expiry and a remaining-time text.
 * It also holds the data classes for claims, signed licences and check results. The calendar
 * helpers work on UTC dates with the time of day dropped, and the LicenseClaims defaults match the
 * values LicenseCodec fills in when fields are missing.
 */
using System;

namespace Cynedex.Licensing;

/// <summary>License durations.</summary>
public static class LicenseType
{
    public const string Trial = "trial";
    public const string Monthly = "monthly";
    public const string Months3 = "months_3";
    public const string Months6 = "months_6";
    public const string Annual = "annual";
    public const string Lifetime = "lifetime";

    public static readonly string[] All = { Trial, Monthly, Months3, Months6, Annual, Lifetime };

    /// <summary>
    /// Exact, case-sensitive comparison; null and anything other than the six constants is unknown.
    /// </summary>
    public static bool IsKnown(string? type) =>
        type == Trial || type == Monthly || type == Months3 || type == Months6 || type == Annual ||
        type == Lifetime;

    /// <summary>
    /// Unrecognised types are returned unchanged for display.
    /// </summary>
    public static string Display(string type) => type switch
    {
        Trial => "Trial",
        Monthly => "Monthly",
        Months3 => "Three Months",
        Months6 => "Six Months",
        Annual => "Annual",
        Lifetime => "Lifetime",
        _ => type
    };
}

/// <summary>
/// Maps a plan to a calendar expiry (UTC). Same calendar date as the start, advanced by the term.
/// </summary>
public static class LicenseCalendar
{
    /// <summary>
    /// The start is cut to its UTC date, so the expiry falls at midnight UTC. AddMonths clamps to
    /// the month end, e.g. a monthly plan starting March 31 expires April 30. Lifetime has no
    /// expiry, and an unrecognised plan gets one month.
    /// </summary>
    public static DateTime? ExpiryUtc(string planType, DateTime startUtc)
    {
        var start = startUtc.ToUniversalTime().Date;
        return planType.Trim().ToLowerInvariant() switch
        {
            LicenseType.Trial => DateTime.SpecifyKind(start.AddDays(1), DateTimeKind.Utc),
            LicenseType.Monthly => DateTime.SpecifyKind(start.AddMonths(1), DateTimeKind.Utc),
            LicenseType.Months3 => DateTime.SpecifyKind(start.AddMonths(3), DateTimeKind.Utc),
            LicenseType.Months6 => DateTime.SpecifyKind(start.AddMonths(6), DateTimeKind.Utc),
            LicenseType.Annual => DateTime.SpecifyKind(start.AddMonths(12), DateTimeKind.Utc),
            LicenseType.Lifetime => null,
            _ => DateTime.SpecifyKind(start.AddMonths(1), DateTimeKind.Utc)
        };
    }

    /// <summary>Custom calendar day-count from activation date (License Manager).</summary>
    public static DateTime ExpiryAfterCalendarDays(DateTime startUtc, int calendarDays)
    {
        // Zero or negative counts become one day, so the result is always later than the start
        // date.
        if (calendarDays < 1)
            calendarDays = 1;
        var start = startUtc.ToUniversalTime().Date;
        return DateTime.SpecifyKind(start.AddDays(calendarDays), DateTimeKind.Utc);
    }

    /// <summary>Suggested term length in calendar days (tool may override).</summary>
    public static int SuggestedCalendarDays(string planType) => planType.Trim().ToLowerInvariant() switch
    {
        LicenseType.Trial => 1,
        LicenseType.Monthly => 30,
        LicenseType.Months3 => 90,
        LicenseType.Months6 => 180,
        LicenseType.Annual => 365,
        LicenseType.Lifetime => 0,
        _ => 30
    };

    /// <summary>
    /// Trial, lifetime and unknown plans report 0 months.
    /// </summary>
    public static int TermMonths(string planType) => planType.Trim().ToLowerInvariant() switch
    {
        LicenseType.Monthly => 1,
        LicenseType.Months3 => 3,
        LicenseType.Months6 => 6,
        LicenseType.Annual => 12,
        _ => 0
    };

    /// <summary>Whole calendar months and remaining days from <paramref name="utcNow"/> until expiry (UTC dates).</summary>
    public static (int Months, int Days) RemainingMonthsAndDays(DateTime expiresUtc, DateTime? utcNow = null)
    {
        // Both sides are compared as UTC dates, so the time of day is ignored and an expiry of
        // today or earlier gives (0, 0).
        var now = (utcNow ?? DateTime.UtcNow).ToUniversalTime().Date;
        var expiry = expiresUtc.ToUniversalTime().Date;
        if (expiry <= now)
            return (0, 0);

        var months = 0;
        // Counts whole months by stepping forward from now. E.g. with now March 31 and expiry May
        // 15, April 30 fits but May 31 does not, so months is 1 and days are counted from April
        // 30, giving (1, 15).
        while (now.AddMonths(months + 1) <= expiry)
            months++;

        var afterMonths = now.AddMonths(months);
        var days = (expiry - afterMonths).Days;
        return (months, days);
    }

    public static string FormatRemaining(DateTime expiresUtc, DateTime? utcNow = null)
    {
        var (months, days) = RemainingMonthsAndDays(expiresUtc, utcNow);
        // Zero parts are left out and singular words are used, so (1, 15) prints 1 month 15 days
        // and (0, 1) prints 1 day.
        if (months <= 0 && days <= 0)
            return "0 days";
        if (months <= 0)
            return days == 1 ? "1 day" : $"{days} days";
        if (days <= 0)
            return months == 1 ? "1 month" : $"{months} months";
        var mo = months == 1 ? "1 month" : $"{months} months";
        var d = days == 1 ? "1 day" : $"{days} days";
        return $"{mo} {d}";
    }
}

public static class ProductEdition
{
    public const string Professional = "professional";

    /// <summary>
    /// Null, blank or any casing of professional shows as Professional; other values are shown as
    /// given.
    /// </summary>
    public static string Display(string? value) => string.Equals(value, Professional, StringComparison.OrdinalIgnoreCase)
        ? "Professional"
        : string.IsNullOrWhiteSpace(value)
            ? "Professional"
            : value;
}

public static class LicenseClaimStatus
{
    public const string Active = "active";
    public const string Revoked = "revoked";

    public static bool IsRevoked(string? status) =>
        string.Equals(status, Revoked, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only a case-insensitive match on revoked stays revoked; null, blank or any other text
    /// becomes active.
    /// </summary>
    public static string Normalize(string? status) => IsRevoked(status) ? Revoked : Active;
}

/// <summary>Claims that are signed and verified by the client. Version 1 = legacy installs.</summary>
public sealed class LicenseClaims
{
    public int Version { get; init; } = LicenseCodec.CurrentClaimsVersion;
    public string LicenceId { get; init; } = "";
    public string CustomerName { get; init; } = "";
    public string LabName { get; init; } = "";
    public string LabAddress { get; init; } = "";
    public string Type { get; init; } = LicenseType.Annual;
    public string Edition { get; init; } = "single-pc";
    public string ProductEdition { get; init; } = "professional";
    public DateTime IssuedUtc { get; init; }
    public DateTime? ActivatedUtc { get; init; }
    public DateTime? ExpiresUtc { get; init; }
    public string Status { get; init; } = LicenseClaimStatus.Active;
    public string TransactionReference { get; init; } = "";
    public int DeviceLimit { get; init; } = 1;
    public int LaboratoryLimit { get; init; } = 1;
    public string Fingerprint { get; init; } = "";
}

/// <summary>Full licence: claims plus Ed25519 signature.</summary>
public sealed class SignedLicense
{
    public LicenseClaims Claims { get; init; } = new();
    public string SignatureBase64 { get; init; } = "";
}

public sealed class LicenseCheck
{
    public LicenseStatus Status { get; init; }
    public string Message { get; init; } = "";
    public SignedLicense? License { get; init; }
    /// <summary>
    /// Only a Valid status counts as usable.
    /// </summary>
    public bool IsUsable => Status == LicenseStatus.Valid;
}
