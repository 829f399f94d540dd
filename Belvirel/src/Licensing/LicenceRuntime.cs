/*
 * Derives licence answers for the UI from one shared LicenseCheck held in Current, which callers
 * must assign before the gates mean anything. While Current is null, writes are allowed,
 * IsLicensed is false and EditionLabel returns "Unlicensed". The boolean gates feed the day
 * counters. Trial expiry is read from TrialLedger before the signed claims, and paid expiry comes
 * from the claims. The alert, banner, remaining-time and edition texts each pick a case by testing
 * those gates in a fixed order, so moving a test changes which message wins. AllowsPermission
 * combines AllowsWrites with the RestrictedPermissions set.
 */
using System;
using System.Collections.Generic;
using Cynedex.Licensing;

namespace Belvirel.Licensing
{
    /// <summary>Global licence state for UI / feature gates.</summary>
    internal static partial class LicenceRuntime
    {
        /// <summary>Industry-standard limited trial: one calendar day from activation / install.</summary>
        public const int TrialEndingAlertDays = 1;

        /// <summary>Maximum patient orders allowed on an active trial (all labs) — included in the 1-day trial.</summary>
        public const int TrialMaxOrders = 20;

        /// <summary>Paid package plans: show in-app alert when this many days or fewer remain.</summary>
        public const int PaidEndingAlertDays = 10;
        /// <summary>Global licence state.</summary>
        public static LicenseCheck? Current { get; set; }

        /// <summary>
        /// True only when a check has been assigned and reports IsUsable; a null Current counts as
        /// not licensed, and IsTrial and IsLifetime build on this.
        /// </summary>
        public static bool IsLicensed => Current?.IsUsable == true;

        /// <summary>Licence/trial ended — read-only (view data, no new registrations or reports).</summary>
        public static bool IsReadOnlyMode =>
            Current?.License != null && Current.Status is LicenseStatus.Expired or LicenseStatus.ClockTampered;

        /// <summary>
        /// Writes stay open while no check is assigned, while the licence is usable, and in the
        /// Unlicensed status; every other unusable status closes them, including an unusable check
        /// with no License, for which IsReadOnlyMode is still false.
        /// </summary>
        public static bool AllowsWrites => Current == null || Current.IsUsable || Current.Status == LicenseStatus.Unlicensed;

        /// <summary>
        /// With writes closed, only names outside RestrictedPermissions pass; its comparer is
        /// ordinal and so case-sensitive, e.g. "orders.create" is refused while "orders.view" or
        /// "Orders.Create" passes.
        /// </summary>
        public static bool AllowsPermission(string permission) =>
            AllowsWrites || !RestrictedPermissions.Contains(permission);

        /// <summary>
        /// The ! operators depend on IsLicensed short-circuiting the &amp;&amp; when Current is
        /// null, and assume a usable check carries a License; the type match is exact and
        /// case-sensitive.
        /// </summary>
        public static bool IsTrial =>
            IsLicensed && Current!.License!.Claims.Type == "trial";

        /// <summary>
        /// A "lifetime" claim that still carries an expiry is not lifetime here, so it falls
        /// through to the later branches of the banner, remaining-time and edition methods.
        /// </summary>
        public static bool IsLifetime =>
            IsLicensed && Current!.License!.Claims.Type == "lifetime"
            && Current!.License!.Claims.ExpiresUtc is null;

        public static int? TrialDaysLeft()
        {
            // Null unless a trial is active and the check holds a License.
            if (!IsTrial || Current?.License is not { } lic)
                return null;
            var ledger = TrialLedger.TryLoad();
            // A loaded ledger's expiry wins over the signed claim; the claim expiry is used only
            // when no ledger loads.
            var post = ledger?.ExpiresUtc ?? lic.Claims.ExpiresUtc;
            // With no date from either source the result is null, not zero.
            return post is null ? null : TrialLedger.DaysRemaining(post.Value);
        }

        /// <summary>Days remaining on a paid package plan (Monthly/Yearly/Lifetime with expiry).</summary>
        public static int? PaidDaysLeft()
        {
            // Null when IsPaidTerm is false or the claims have no expiry, so an open-ended plan
            // has no day count.
            if (!IsPaidTerm || Current?.License?.Claims.ExpiresUtc is not { } until)
                return null;
            return TrialLedger.DaysRemaining(until);
        }

        /// <summary>Trial expires within <see cref="TrialEndingAlertDays"/> (default 1).</summary>
        public static bool IsTrialEndingSoon()
        {
            var left = TrialDaysLeft();
            // Only counts from 0 up to TrialEndingAlertDays qualify; null and negative counts
            // (past expiry) give false. With the value 1: left 1 → true, left 2 → false, left -1 →
            // false.
            return left is >= 0 and <= TrialEndingAlertDays;
        }

        /// <summary>Paid plan expires within <see cref="PaidEndingAlertDays"/> (default 10).</summary>
        public static bool IsPaidEndingSoon()
        {
            var left = PaidDaysLeft();
            // Same window test with PaidEndingAlertDays: 10 left → true, 11 → false, null or
            // negative → false.
            return left is >= 0 and <= PaidEndingAlertDays;
        }

        public static string? TrialEndingAlertText()
        {
            if (!IsTrialEndingSoon()) return null;
            // TrialDaysLeft runs a second time here and reloads the ledger; a null then maps to
            // the "ends today" wording.
            var left = TrialDaysLeft() ?? 0;
            var when = left switch
            {
                1 => "ends tomorrow (1 day left)",
                0 => "ends today",
                _ => $"has only {left} days left"
            };
            return $"Your CyneDex free trial {when}.\n\n" +
                   "Upgrade to a paid Professional plan to keep full laboratory features without interruption.\n\n" +
                   "Open Settings → License & Subscription, or use View Plans to purchase and activate.";
        }

        public static string? PaidEndingAlertText()
        {
            if (!IsPaidEndingSoon()) return null;
            var lic = Current?.License;
            // The guard above does not by itself ensure a License, so its absence yields no text.
            if (lic is null) return null;
            var left = PaidDaysLeft() ?? 0;
            var plan = LicenseType.Display(lic.Claims.Type);
            var when = left switch
            {
                1 => "expires tomorrow (1 day left)",
                0 => "expires today",
                _ => $"has only {left} days left until expiry"
            };
            return $"Your CyneDex {plan} package plan {when}.\n\n" +
                   "Renew your package plan now to keep full laboratory features without interruption.\n\n" +
                   "Open Settings → License & Subscription, or use Renew License / View Plans.";
        }

        /// <summary>
        /// Exactly one banner by precedence: read-only first, then lifetime (no banner), then paid
        /// term, then trial; any other state returns null.
        /// </summary>
        public static string? LicenceBannerText()
        {
            if (IsReadOnlyMode)
            {
                // ClockTampered gets the clock wording; Expired, the only other status
                // IsReadOnlyMode accepts, gets the lock-out wording.
                if (Current!.Status != LicenseStatus.ClockTampered)
                    return "Licence / trial expired — READ-ONLY. You can view older data and renew under Settings. " +
                           "New patients, orders, results and report printing are locked until a valid licence key is activated.";
                return "Licence issue: system clock appears incorrect. Correct the date/time or renew. " +
                       "Patient history stays available (read-only).";
            }

            if (IsLifetime)
                return null;

            if (IsPaidTerm && Current?.License is { } paidLic)
            {
                var paidDays = PaidDaysLeft();
                var plan = LicenseType.Display(paidLic.Claims.Type);
                var lab = paidLic.Claims.LabName;
                var remaining = RemainingDisplay();
                // Shown in local time as day, short month name and four-digit year; with no expiry
                // the empty string drops the "(expires …)" part below.
                var exp = paidLic.Claims.ExpiresUtc?.ToLocalTime().ToString("dd MMM yyyy") ?? "";
                var labTail = string.IsNullOrWhiteSpace(lab) ? "" : " · " + lab;

                if (IsPaidEndingSoon()) // <= 10 days
                {
                    // Inside the alert window the renew wording replaces the normal active line;
                    // paidDays is 0 or more here because IsPaidEndingSoon rejects negatives.
                    var when = paidDays switch
                    {
                        1 => $"{plan} plan — 1 day left until expiry",
                        0 => $"{plan} plan expires today",
                        _ => $"{plan} plan — {paidDays} days left until expiry"
                    };
                    return $"{when}{labTail}. Renew your package plan now — Settings → License & Subscription.";
                }

                return $"{plan} plan active — {remaining} left" +
                       (string.IsNullOrWhiteSpace(exp) ? "" : $" (expires {exp})") +
                       $"{labTail}. Settings → License & Subscription for renew / plans.";
            }

            // Last case is an active trial; ledger values again win over the claims, for both the
            // expiry and the lab name.
            if (!IsTrial || Current?.License is not { } lic)
                return null;

            var ledger = TrialLedger.TryLoad();
            DateTime? expires = ledger?.ExpiresUtc
                          ?? lic.Claims.ExpiresUtc;
            // A missing expiry counts as 0 days, so the banner then reads "Trial ends today".
            var days = expires is null ? 0 : TrialLedger.DaysRemaining(expires.Value);
            var labName = !string.IsNullOrWhiteSpace(ledger?.LabName)
                ? ledger!.LabName
                : lic.Claims.LabName;

            // Counts of 1 or less, negatives included, take the short urgent wording instead of
            // the normal trial line.
            if (days <= 1)
            {
                var when = days switch
                {
                    1 => "Trial ends tomorrow — 1 day remaining",
                    0 => "Trial ends today",
                    _ => $"Trial ends soon — {days} days remaining"
                };
                return $"{when}{(string.IsNullOrWhiteSpace(labName) ? "" : " · " + labName)}. " +
                       "Upgrade now to keep full Professional features.";
            }

            var daysText = days == 1 ? "day" : "days";
            return $"Free trial — {days} {daysText} remaining" +
                   (string.IsNullOrWhiteSpace(labName) ? "" : " · " + labName) +
                   ". 1-day trial · Full Professional features. Activate a paid licence anytime.";
        }

        [Obsolete("Use LicenceBannerText")]
        public static string? TrialBannerText() => LicenceBannerText();

        public static string? DescribeTrialStatus()
        {
            if (!IsTrial || Current?.License is not { } lic)
                return null;
            var ledger = TrialLedger.TryLoad();
            // Without a stored ledger only a generic line is returned; with one, start, expiry and
            // remaining days all come from the ledger, not the claims.
            if (ledger is null)
                return "1-day free trial — full Professional features.";

            return $"Trial start {ledger.ActivatedUtc:yyyy-MM-dd} UTC · " +
                   $"expires {ledger.ExpiresUtc:yyyy-MM-dd} UTC · {TrialLedger.DaysRemaining(ledger.ExpiresUtc)} day(s) remaining. " +
                   $"Full Professional features.";
        }

        public static string RemainingDisplay()
        {
            // Tests run in order lifetime, trial, paid term, then any licensed state with an
            // expiry; the dash covers unlicensed, unusable and open-ended cases.
            if (IsLifetime)
                return "Lifetime";
            if (IsTrial)
            {
                var d = TrialDaysLeft();
                return d is not null ? $"{d} day(s)" : "—";
            }
            if (IsPaidTerm && Current?.License?.Claims.ExpiresUtc is { } exp)
                return LicenseCalendar.FormatRemaining(exp);
            if (IsLicensed && Current?.License?.Claims.ExpiresUtc is { } until)
                return LicenseCalendar.FormatRemaining(until);
            return "—";
        }

        public static string EditionLabel()
        {
            // A usable lifetime or trial licence is labelled before the read-only test; any other
            // usable licence falls back to the display name of its claim type.
            if (IsLifetime)
                return "Lifetime License – Active";
            if (IsTrial)
                return "Trial";
            if (IsReadOnlyMode)
                return "Expired (read-only)";
            if (IsLicensed && Current?.License is { } lic)
                return LicenseType.Display(lic.Claims.Type);
            return "Unlicensed";
        }

        /// <summary>Actions blocked when licence is not usable (allow login and view only).</summary>
        public static readonly HashSet<string> RestrictedPermissions = new(StringComparer.Ordinal)
        {
            "patients.edit",
            "patients.delete",
            "orders.create",
            "orders.edit",
            "orders.delete",
            "results.edit",
            "catalog.edit",
            "inventory.edit",
            "billing.edit",
            "settings.edit",
            "users.manage",
            "reports.print",
            "bills.print"
        };
    }
}
