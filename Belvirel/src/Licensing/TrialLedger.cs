/*
 * Tracks a free trial on this computer in an encrypted ledger file and uses it to rate a trial as
 * valid, expired, bound to another device or affected by a clock set backwards. Each record is
 * JSON, encrypted with Windows DPAPI through ProtectedData in current-user scope and prefixed with
 * a fixed header. TryLoad reads every candidate folder, keeps the record with the earliest
 * activation and clamps its expiry to the one-calendar-day policy. Local trials go through
 * TryStartOrResumeLocal and EvaluateLedgerOnly, and signed trial keys go through Apply, which may
 * call ActivateOrResume. Both evaluation paths run the same checks in the same order and move
 * LastSeenUtc forward only on a valid result. Small stamp files record the last time an ending
 * alert was shown.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Cynedex.Licensing;

namespace Belvirel.Licensing;

/// <summary>
/// Device-bound 1-day free trial (tamper-evident file + DPAPI).
/// Trial length is fixed at 1 calendar day in code (supplier policy).
/// Reinstalling the app / app updates do not extend it. Copying the file to another PC won't work.
/// </summary>
internal static class TrialLedger
{
    /// <summary>Product policy — always 1 day from first activation for this computer.</summary>
    public const int TrialCalendarDays = 1;

    public const string FileName = "trial.ledger";
    /// <summary>
    /// The stamp files hold "yyyy-MM-dd|days" text written by the Mark methods and read by the
    /// ShouldShow methods.
    /// </summary>
    public const string WarnStampFileName = "trial-warn.day";
    public const string PaidWarnStampFileName = "paid-warn.day";

    /// <summary>
    /// Licence id prefix for locally issued 1-day trials (not from the supplier's signed licence key).
    /// </summary>
    public const string LocalTrialIdPrefix = "LOCAL-TRIAL-";

    /// <summary>Test hook: isolate ledger under a temp folder.</summary>
    public static string? RootOverride { get; set; }

    /// <summary>
    /// Uses the first candidate folder that already holds a ledger, else the primary per-user
    /// CyneDex folder. The warning stamp paths follow the same choice.
    /// </summary>
    public static string RootDirectory
    {
        get
        {
            // An override skips all probing, so tests only ever see their temp folder.
            if (RootOverride != null) return RootOverride;
            foreach (var candidate in CandidateRoots())
            {
                if (File.Exists(Path.Combine(candidate, FileName))) return candidate;
            }
            // With no ledger anywhere, the first candidate (per-user local app data) is used. The
            // getter runs again on every access, so the stamp paths can move once a ledger appears
            // in another folder.
            return CandidateRoots()[0];
        }
    }

    public static string FilePath => Path.Combine(RootDirectory, FileName);

    public static string WarnStampPath => Path.Combine(RootDirectory, WarnStampFileName);

    public static string PaidWarnStampPath => Path.Combine(RootDirectory, PaidWarnStampFileName);

    /// <summary>Primary folder is CyneDex; the legacy APMDx folder is still read.</summary>
    private static string[] CandidateRoots()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        // RootDirectory takes the first folder in this order that holds a ledger. TryLoad reads
        // all four folders whatever their order.
        return new[]
        {
            Path.Combine(localAppData, "CyneDex", "licence"),
            Path.Combine(localAppData, "APMDx", "licence"),
            Path.Combine(common, "CyneDex", "licence"),
            Path.Combine(common, "APMDx", "licence"),
        };
    }

    public static bool ShouldShowEndingAlert(int daysRemaining)
    {
        // With TrialCalendarDays at 1, only 0 or 1 day left can trigger the alert. Values outside
        // that range return false without reading the stamp.
        if (daysRemaining < 0 || daysRemaining > TrialCalendarDays)
            return false;
        try
        {
            if (!File.Exists(WarnStampPath))
                return true;
            var raw = File.ReadAllText(WarnStampPath).Trim();
            var today = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var pipe = raw.IndexOf('|');
            // A pipe index of -1 (none) or 0 means the older date-only form: show the alert unless
            // the text starts with today's UTC date.
            if (pipe <= 0)
                return !raw.StartsWith(today, StringComparison.Ordinal);
            if (!raw[..pipe].Equals(today, StringComparison.Ordinal))
                return true;
            if (!int.TryParse(raw[(pipe + 1)..], NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var lowest))
                return true;
            // On the same UTC day, show again only if the days left have dropped. For example, a
            // stamp of "today|1" suppresses a call with 1 but allows a call with 0.
            return daysRemaining < lowest;
        }
        catch (IOException)
        {
            // An unreadable stamp leads to showing the alert rather than hiding it.
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }

    /// <summary>
    /// Overwrites the stamp with today's UTC date and the days shown, and should follow each
    /// display. Write failures are ignored, so the alert may appear again.
    /// </summary>
    public static void MarkEndingAlertShown(int daysRemaining)
    {
        try
        {
            Directory.CreateDirectory(RootDirectory);
            var today = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            File.WriteAllText(WarnStampPath,
                today + "|" + daysRemaining.ToString(CultureInfo.InvariantCulture));
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Paid-licence expiry alert, used when the customer's licence has ≤10 days left. Mirrors
    /// <see cref="ShouldShowEndingAlert"/> so the same modal pops up again only when
    /// the days left drop by at least one day, or on the next calendar day.
    /// </summary>
    public static bool ShouldShowPaidEndingAlert(int daysRemaining)
    {
        // Same logic as ShouldShowEndingAlert, but over a 0 to 10 day window and using its own
        // stamp file.
        if (daysRemaining < 0 || daysRemaining > 10)
            return false;
        try
        {
            if (!File.Exists(PaidWarnStampPath))
                return true;
            var raw = File.ReadAllText(PaidWarnStampPath).Trim();
            var today = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var pipe = raw.IndexOf('|');
            if (pipe <= 0)
                return !raw.StartsWith(today, StringComparison.Ordinal);
            if (!raw[..pipe].Equals(today, StringComparison.Ordinal))
                return true;
            if (!int.TryParse(raw[(pipe + 1)..], NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var lowest))
                return true;
            return daysRemaining < lowest;
        }
        catch (IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }

    /// <summary>
    /// Counterpart of MarkEndingAlertShown for the paid-licence stamp.
    /// </summary>
    public static void MarkPaidEndingAlertShown(int daysRemaining)
    {
        try
        {
            Directory.CreateDirectory(RootDirectory);
            var today = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            File.WriteAllText(PaidWarnStampPath,
                today + "|" + daysRemaining.ToString(CultureInfo.InvariantCulture));
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// TryLoadFrom checks these header bytes before it attempts decryption.
    /// </summary>
    private static readonly byte[] Magic = "APMDXTRL1"u8.ToArray();
    /// <summary>
    /// Passed as DPAPI optional entropy on both Protect and Unprotect. Changing it would make
    /// existing ledgers fail to decrypt, and TryLoadFrom would then treat them as absent.
    /// </summary>
    private static readonly byte[] Purpose = "APMDx trial ledger v1"u8.ToArray();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    /// <summary>
    /// The payload serialized as JSON. TryLoadFrom rejects a record whose Version is not 1 or whose
    /// LicenceId is blank.
    /// </summary>
    public sealed class Record
    {
        public int Version { get; set; } = 1;
        public string LicenceId { get; set; } = "";
        public string Fingerprint { get; set; } = "";
        public string LabName { get; set; } = "";
        public DateTime ActivatedUtc { get; set; }
        public DateTime ExpiresUtc { get; set; }
        /// <summary>
        /// The latest UTC time accepted on a valid check. It only moves forward and is the baseline
        /// for the clock-rollback tests.
        /// </summary>
        public DateTime LastSeenUtc { get; set; }
    }

    /// <summary>Midnight UTC after the given number of calendar days counted from the activation date.</summary>
    public static DateTime CalendarEndUtc(DateTime activatedUtc, int calendarDays = TrialCalendarDays)
    {
        // Drops the time of day, so the trial ends at UTC midnight after the activation date. For
        // example, activating at 23:30 UTC with 1 day gives only 30 minutes of use.
        var d0 = activatedUtc.ToUniversalTime().Date;
        return DateTime.SpecifyKind(d0.AddDays(calendarDays), DateTimeKind.Utc);
    }

    public static int DaysRemaining(DateTime expiresUtc, DateTime? utcNow = null)
    {
        var today = (utcNow ?? DateTime.UtcNow).ToUniversalTime().Date;
        // Counts whole UTC calendar days, never below zero. With expiry at next midnight and now
        // at 10:00 UTC today, the result is 1; on or after the expiry date it is 0.
        return Math.Max(0, (expiresUtc.ToUniversalTime().Date - today).Days);
    }

    /// <summary>
    /// 1-day trial from first run on this PC (supplier policy).
    /// </summary>
    public static Record ClampToPolicy(Record record, bool persist = true)
    {
        var policyEnd = CalendarEndUtc(record.ActivatedUtc, TrialCalendarDays);
        // Only ever shortens the expiry. A record already within the policy is returned untouched
        // and not saved.
        if (record.ExpiresUtc <= policyEnd) return record;

        record.ExpiresUtc = policyEnd;
        // With persist on (the default TryLoad uses), loading a record that is over the limit
        // rewrites it to the save folders.
        if (persist) Save(record);
        return record;
    }

    public static Record? TryLoad()
    {
        if (RootOverride != null)
        {
            // An override loads one file only, with no earliest-activation merge.
            var single = TryLoadFrom(Path.Combine(RootOverride, FileName));
            return single == null ? null : ClampToPolicy(single);
        }

        Record? best = null;
        foreach (var root in CandidateRoots())
        {
            var r = TryLoadFrom(Path.Combine(root, FileName));
            if (r == null) continue;
            // Keep the earliest activation so clock tricks / multiple files cannot restart the trial.
            if (best == null || r.ActivatedUtc < best.ActivatedUtc)
                best = r;
        }

        return best == null ? null : ClampToPolicy(best);
    }

    private static Record? TryLoadFrom(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var all = File.ReadAllBytes(path);
            // The file must be longer than the header, so a header with no payload is rejected,
            // and it must start with the header bytes.
            if (all.Length <= Magic.Length || !all.AsSpan(0, Magic.Length).SequenceEqual(Magic))
                return null;
            var protectedBytes = all[Magic.Length..];
            // Current-user scope means a copy of the file under another Windows account or on
            // another PC fails here with a CryptographicException.
            var plain = ProtectedData.Unprotect(protectedBytes, Purpose, DataProtectionScope.CurrentUser);
            var rec = JsonSerializer.Deserialize<Record>(plain);
            // Both a null deserialization result and a wrong version fall through to null.
            return rec is { Version: 1 } && !string.IsNullOrWhiteSpace(rec.LicenceId) ? rec : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            // Any of these failures counts as "no ledger in this folder", so TryLoad moves on to
            // the next candidate.
            return null;
        }
    }

    public static void Save(Record record)
    {
        var plain = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(record, JsonOptions));
        try
        {
            var secret = ProtectedData.Protect(plain, Purpose, DataProtectionScope.CurrentUser);
            // The on-disk layout is the header followed directly by the DPAPI ciphertext.
            var blob = Magic.Concat(secret).ToArray();
            // New ledgers are written only to the CyneDex folders.
            var roots = RootOverride != null
                ? new[] { RootOverride }
                : new[]
                {
                    Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "CyneDex", "licence"),
                    Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "CyneDex", "licence"),
                };

            // Each folder is tried independently, so a failure in one does not stop the write to
            // the other.
            foreach (var dir in roots)
            {
                try
                {
                    Directory.CreateDirectory(dir);
                    var dest = Path.Combine(dir, FileName);
                    var tmp = dest + ".tmp";
                    // Writing to a temp file and then moving it over the destination means dest is
                    // replaced in one step rather than being left partly written.
                    File.WriteAllBytes(tmp, blob);
                    File.Move(tmp, dest, overwrite: true);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Try the next directory; best effort.
                }
            }
        }
        finally
        {
            // Runs even if Protect throws, so the UTF-8 plaintext bytes are always wiped.
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    /// <summary>Call only for signed trial keys.</summary>
    public static DateTime EffectiveExpiry(DateTime activatedUtc, DateTime? signedExpiresUtc)
    {
        var policyEnd = CalendarEndUtc(activatedUtc, TrialCalendarDays);
        if (signedExpiresUtc is not { } signed) return policyEnd;
        // Takes the earlier of the signed expiry and the policy end; with no signed expiry, the
        // policy end applies. For example, a signed expiry a week away is cut down to the next UTC
        // midnight.
        return signed.ToUniversalTime() < policyEnd ? signed.ToUniversalTime() : policyEnd;
    }

    /// <summary>Whether this computer may start or resume a trial for <paramref name="licenceId"/>.</summary>
    public static (bool Ok, string Message) CanAcceptTrial(string? licenceId, string? fingerprint, DateTime utcNow)
    {
        var now = utcNow.ToUniversalTime();
        var fp = DeviceFingerprint.Normalize(fingerprint);
        var existing = TryLoad();
        // Checked in order: no ledger, a different device, the same licence id, and then whether
        // the stored trial is still running, which only picks the refusal message.
        if (existing == null)
            return (true, "");

        if (!DeviceFingerprint.IsSamePhysicalDevice(existing.Fingerprint, fp))
            return (true, ""); // Different computer — may start its own trial.

        // The stored id is compared case-insensitively with the trimmed incoming id.
        if (string.Equals(existing.LicenceId, licenceId.Trim(), StringComparison.OrdinalIgnoreCase))
            return (true, ""); // Resuming the same trial.

        if (now < existing.ExpiresUtc)
        {
            return (false,
                $"A free trial is already active on this computer until " +
                $"{existing.ExpiresUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)} UTC. Reopen CyneDex to continue the trial, " +
                "or activate a Professional licence.");
        }

        return (false,
            $"The 1-day free trial for this computer has already been used " +
            $"(ended {existing.ExpiresUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)} UTC). Activate a Professional licence key to continue. " +
            "Reinstalling CyneDex does not restart the trial.");
    }

    /// <summary>
    /// Case-insensitive prefix test; null or whitespace gives false.
    /// </summary>
    public static bool IsLocalTrialId(string? licenceId) =>
        !string.IsNullOrWhiteSpace(licenceId)
        && licenceId.StartsWith(LocalTrialIdPrefix, StringComparison.OrdinalIgnoreCase);

    public static SignedLicense CreateLocalTrialShell(Record record, string? fingerprint)
    {
        // Builds an unsigned licence object from the ledger so callers that expect a SignedLicense
        // can display it. SignatureBase64 is a fixed marker and Type is "trial".
        return new SignedLicense
        {
            Claims = new LicenseClaims
            {
                Version = 2,
                LicenceId = record.LicenceId,
                CustomerName = "Local trial",
                LabName = string.IsNullOrWhiteSpace(record.LabName) ? "Trial laboratory" : record.LabName,
                Type = "trial",
                Edition = "single-pc",
                ProductEdition = "professional",
                IssuedUtc = record.ActivatedUtc,
                ActivatedUtc = record.ActivatedUtc,
                ExpiresUtc = record.ExpiresUtc,
                Status = "active",
                DeviceLimit = 1,
                LaboratoryLimit = 1,
                Fingerprint = DeviceFingerprint.Normalize(fingerprint),
            },
            SignatureBase64 = "LOCAL-TRIAL",
        };
    }

    /// <summary>
    /// Starts or resumes a free 1-day trial without software serial numbers — activation starts the clock.
    /// </summary>
    public static (bool Ok, string Message, Record? Record) TryStartOrResumeLocal(
        string? fingerprint,
        string? labName,
        DateTime utcNow)
    {
        var now = utcNow.ToUniversalTime();
        var fp = DeviceFingerprint.Normalize(fingerprint);
        var existing = TryLoad();

        // Resuming requires the stored ledger to match this device. It moves LastSeenUtc forward
        // only, replaces the stored fingerprint with DeviceFingerprint.Current() and updates the
        // lab name if one is given.
        if (existing != null && DeviceFingerprint.IsSamePhysicalDevice(existing.Fingerprint, fp))
        {
            if (now < existing.ExpiresUtc)
            {
                existing.LastSeenUtc = now > existing.LastSeenUtc ? now : existing.LastSeenUtc;
                existing.Fingerprint = DeviceFingerprint.Current();
                if (!string.IsNullOrWhiteSpace(labName))
                    existing.LabName = labName.Trim();
                Save(existing);
                return (true, "Trial resumed.", existing);
            }

            // An expired trial on the same device is refused, and the old record is returned with
            // the refusal.
            return (false,
                "The 1-day free trial for this computer has already been used " +
                $"(ended {existing.ExpiresUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)} UTC). Activate a Professional licence key to continue. " +
                "Reinstalling does not restart the trial.",
                existing);
        }

        if (existing != null)
        {
            // Reached only when the stored ledger is for another device. The synthetic id keeps
            // CanAcceptTrial's same-id branch from matching, so its device and expiry checks
            // decide.
            var (allowed, reason) = CanAcceptTrial(LocalTrialIdPrefix + "NEW", fp, now);
            if (!allowed)
                return (false, reason, existing);
        }

        // The GUID "N" format gives 32 hex digits with no dashes after the prefix.
        var licenceId = LocalTrialIdPrefix + Guid.NewGuid().ToString("N");
        var activated = now;
        var record = new Record
        {
            Version = 1,
            LicenceId = licenceId,
            Fingerprint = fp,
            LabName = string.IsNullOrWhiteSpace(labName) ? "Trial laboratory" : labName.Trim(),
            ActivatedUtc = activated,
            ExpiresUtc = CalendarEndUtc(activated, TrialCalendarDays),
            LastSeenUtc = activated,
        };
        // This overwrites any ledger already in the CyneDex folders.
        Save(record);
        // The returned record's expiry is the next UTC midnight after now.
        return (true, "1-day free trial started.", record);
    }

    /// <summary>Evaluate using ledger only — no software serial numbers.</summary>
    public static LicenseCheck EvaluateLedgerOnly(string? fingerprint, DateTime utcNow)
    {
        var now = utcNow.ToUniversalTime();
        var ledger = TryLoad();
        // Checks run in a set order: no ledger, wrong device, the two clock-rollback tests,
        // expiry, then valid. The rollback tests come before expiry so that a clock moved back
        // reports ClockTampered instead of passing.
        if (ledger == null)
        {
            return new LicenseCheck
            {
                Status = LicenseStatus.NotLicensed,
                Message = "No licence is installed. Start a free 1-day trial, or activate a Professional licence key.",
            };
        }

        var fp = DeviceFingerprint.Normalize(fingerprint);
        if (!DeviceFingerprint.IsSamePhysicalDevice(ledger.Fingerprint, fp))
        {
            return new LicenseCheck
            {
                Status = LicenseStatus.WrongDevice,
                License = CreateLocalTrialShell(ledger, fingerprint),
                Message = "This trial was started on a different computer registration.",
            };
        }

        var shell = CreateLocalTrialShell(ledger, fingerprint);
        // LastSeenUtc after expiry shows the trial was already seen past its end. If now is back
        // at or before expiry, the clock has been moved back.
        if (ledger.LastSeenUtc > ledger.ExpiresUtc && now <= ledger.ExpiresUtc)
        {
            return new LicenseCheck
            {
                Status = LicenseStatus.ClockTampered,
                License = shell,
                Message = "This trial has already ended. Setting the clock back does not extend it.",
            };
        }

        // Allows up to 12 hours of backward drift. If LastSeenUtc is 20:00, a clock at 09:00 the
        // same day passes (11 hours) but 07:00 fails (13 hours).
        if (now < ledger.LastSeenUtc.AddHours(-12))
        {
            return new LicenseCheck
            {
                Status = LicenseStatus.ClockTampered,
                License = shell,
                Message = "The system clock appears to have been set backwards. " +
                          "Correct the date and time, then reopen CyneDex.",
            };
        }

        if (now >= ledger.ExpiresUtc)
        {
            return new LicenseCheck
            {
                Status = LicenseStatus.Expired,
                License = shell,
                Message = $"Your 1-day free trial ended on {ledger.ExpiresUtc:yyyy-MM-dd} UTC. " +
                          "Activate a Professional licence key to continue full use. " +
                          "You can still open the app to view older data (read-only). Reinstalling does not restart the trial.",
            };
        }

        ledger.LastSeenUtc = now > ledger.LastSeenUtc ? now : ledger.LastSeenUtc;
        // LastSeenUtc is advanced and saved only on this valid path; the tampered and expired
        // paths leave the ledger unsaved.
        Save(ledger);
        var daysLeft = DaysRemaining(ledger.ExpiresUtc, now);
        return new LicenseCheck
        {
            Status = LicenseStatus.Valid,
            License = shell,
            Message = $"1-day free trial for {ledger.LabName}. " +
                      $"Activated {ledger.ActivatedUtc:yyyy-MM-dd} UTC, expires {ledger.ExpiresUtc:yyyy-MM-dd} UTC ({daysLeft} day(s) left).",
        };
    }

    /// <summary>Start or resume a 1-day trial from a signed trial key.</summary>
    public static Record ActivateOrResume(LicenseClaims claims, string? fingerprint, DateTime utcNow)
    {
        var now = utcNow.ToUniversalTime();
        var fp = DeviceFingerprint.Normalize(fingerprint);
        var existing = TryLoad();

        // Resuming needs both the same licence id, compared case-insensitively after trimming, and
        // the same device.
        if (existing != null
            && string.Equals(existing.LicenceId, claims.LicenceId.Trim(), StringComparison.OrdinalIgnoreCase)
            && DeviceFingerprint.IsSamePhysicalDevice(existing.Fingerprint, fp))
        {
            existing.LastSeenUtc = now > existing.LastSeenUtc ? now : existing.LastSeenUtc;
            existing.Fingerprint = DeviceFingerprint.Current();
            if (!string.IsNullOrWhiteSpace(claims.LabName))
                existing.LabName = claims.LabName.Trim();
            Save(existing);
            return existing;
        }

        // Any other case writes a new record that replaces the ledger in the save folders, with
        // the clock starting now rather than at any date in the key.
        var activated = now;
        var expires = EffectiveExpiry(activated, claims.ExpiresUtc);
        var record = new Record
        {
            Version = 1,
            LicenceId = claims.LicenceId.Trim(),
            Fingerprint = fp,
            LabName = (claims.LabName ?? "").Trim(),
            ActivatedUtc = activated,
            ExpiresUtc = expires,
            LastSeenUtc = activated,
        };
        Save(record);
        return record;
    }

    /// <summary>Enforce trial rules — once the 1 day is used it stays used (reinstalls do not extend).</summary>
    public static LicenseCheck Apply(LicenseCheck check, string? fingerprint, DateTime utcNow)
    {
        // Non-trial licences and statuses that are already terminal pass through untouched.
        if (check.License?.Claims.Type != "trial") return check;
        if (check.Status is LicenseStatus.NotLicensed or LicenseStatus.WrongDevice
            or LicenseStatus.Revoked or LicenseStatus.Invalid)
            return check;

        var now = utcNow.ToUniversalTime();
        var claims = check.License.Claims;
        var ledger = TryLoad();
        if (ledger == null)
        {
            // A first check that is not valid does not create a ledger.
            if (check.Status != LicenseStatus.Valid) return check;
            // The first valid check creates the ledger, or resumes it.
            ledger = ActivateOrResume(claims, fingerprint, now);
        }
        else if (!string.Equals(ledger.LicenceId, claims.LicenceId, StringComparison.OrdinalIgnoreCase))
        {
            // A stored ledger with a different licence id is accepted or refused by
            // CanAcceptTrial, and a refusal is reported as Expired with its message.
            var (allowed, reason) = CanAcceptTrial(claims.LicenceId, fingerprint, now);
            if (!allowed)
            {
                return new LicenseCheck
                {
                    Status = LicenseStatus.Expired,
                    License = check.License,
                    Message = reason,
                };
            }
        }

        // Same rollback and expiry checks, in the same order, as EvaluateLedgerOnly.
        if (ledger.LastSeenUtc > ledger.ExpiresUtc && now <= ledger.ExpiresUtc)
        {
            return new LicenseCheck
            {
                Status = LicenseStatus.ClockTampered,
                License = check.License,
                Message = "This trial has already ended. Setting the clock back does not extend it.",
            };
        }

        if (now < ledger.LastSeenUtc.AddHours(-12))
        {
            return new LicenseCheck
            {
                Status = LicenseStatus.ClockTampered,
                License = check.License,
                Message = "The system clock appears to have been set backwards. " +
                          "Correct the date and time, then reopen CyneDex.",
            };
        }

        if (now >= ledger.ExpiresUtc)
        {
            return new LicenseCheck
            {
                Status = LicenseStatus.Expired,
                License = check.License,
                Message = $"Your 1-day free trial ended on {ledger.ExpiresUtc:yyyy-MM-dd} UTC. " +
                          "Activate a Professional licence key to continue full use. " +
                          "You can still open the app to view older data (read-only). Reinstalling does not restart the trial.",
            };
        }

        // Runs after the ledger expiry check. Because the comparison is strict, a check at exactly
        // the signed expiry still passes this test.
        if (claims.ExpiresUtc is { } signedExp && now > signedExp.ToUniversalTime())
        {
            return new LicenseCheck
            {
                Status = LicenseStatus.Expired,
                License = check.License,
                Message = $"This trial licence expired on {signedExp:yyyy-MM-dd} UTC. Contact your supplier to renew.",
            };
        }

        ledger.LastSeenUtc = now > ledger.LastSeenUtc ? now : ledger.LastSeenUtc;
        Save(ledger);

        // The days-left figure comes from the ledger expiry, not the signed one.
        var daysLeft = DaysRemaining(ledger.ExpiresUtc, now);
        return new LicenseCheck
        {
            Status = LicenseStatus.Valid,
            License = check.License,
            Message = $"1-day free trial for {ledger.LabName}. " +
                      $"Activated {ledger.ActivatedUtc:yyyy-MM-dd} UTC, expires {ledger.ExpiresUtc:yyyy-MM-dd} UTC ({daysLeft} day(s) left).",
        };
    }

    /// <summary>
    /// Deletes the ledger and both stamp files from the override folder, or from all four candidate
    /// folders, ignoring any errors.
    /// </summary>
    public static void ClearForTests()
    {
        foreach (var root in RootOverride != null ? new[] { RootOverride } : CandidateRoots())
        {
            foreach (var name in new[] { FileName, WarnStampFileName, PaidWarnStampFileName })
            {
                try
                {
                    var path = Path.Combine(root, name);
                    if (File.Exists(path)) File.Delete(path);
                }
                catch
                {
                    // best effort
                }
            }
        }
    }
}
