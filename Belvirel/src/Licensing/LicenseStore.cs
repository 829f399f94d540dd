/*
 * Keeps the installed licence, a per-user protected state file and a revocation list in a
 * "license" folder under the data directory, and turns them into LicenseCheck results. Check is
 * the hub. With no licence file it lets the trial ledger decide. Otherwise it has LicenseAuthority
 * evaluate the licence against the device fingerprint, the stored last-seen time and the
 * revocation list, and passes trial licences through TrialLedger. It calls Touch after a usable
 * result. Touch keeps last-seen from moving backwards and restarts activation when the licence id
 * changes. A successful Install or trial start ends in a fresh Check.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Cynedex.Licensing;

namespace Belvirel.Licensing
{
    internal sealed class LicenseStore
    {
        private readonly string _directory;
        private readonly string _licensePath;
        private readonly string _statePath;
        private readonly string _revokedPath;
        private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
        /// <summary>
        /// Prefix written before the protected bytes; ReadStateJson uses it to tell the protected
        /// format from readable JSON.
        /// </summary>
        private static readonly byte[] StateMagic = Encoding.ASCII.GetBytes("APMDXST1");
        /// <summary>
        /// Passed as the optional entropy to ProtectedData on both Protect and Unprotect; the two
        /// must match for Unprotect to succeed.
        /// </summary>
        private static readonly byte[] StatePurpose = Encoding.ASCII.GetBytes("APMDx licence state v1");

        /// <summary>
        /// Computed once at construction and reused for the activation request, every check and
        /// deactivation codes from this instance.
        /// </summary>
        public string Fingerprint { get; } = DeviceFingerprint.Current();

        public LicenseStore(string dataDirectory)
        {
            _directory = Path.Combine(dataDirectory, "license");
            _licensePath = Path.Combine(_directory, "current.apmdxlic");
            _statePath = Path.Combine(_directory, "state.json");
            _revokedPath = Path.Combine(_directory, "revoked.txt");
            // Created up front so the state and revocation files can be written without a
            // missing-folder failure.
            Directory.CreateDirectory(_directory);
        }

        public string LicensePath => _licensePath;

        /// <summary>
        /// Reassessed on every read, unlike Fingerprint.
        /// </summary>
        public HardwareIdentityAssessment HardwareIdentity => DeviceFingerprint.AssessCurrent();

        public string ActivationRequest(string labNameHint = "") =>
            LicenseCodec.EncodeRequest(fingerprint: Fingerprint, machineName: Environment.MachineName, labNameHint: labNameHint);

        public SignedLicense? Load()
        {
            if (!File.Exists(_licensePath)) return null;
            // A missing file and undecodable text both give null; the decode error is discarded,
            // so callers cannot tell them apart.
            return LicenseCodec.TryDecodeLicense(File.ReadAllText(_licensePath), out var lic, out _) ? lic : null;
        }

        public void Save(SignedLicense license)
        {
            // Recreated in case the folder was removed after construction.
            Directory.CreateDirectory(_directory);
            File.WriteAllText(_licensePath, LicenseCodec.EncodeLicense(license), Encoding.UTF8);

            var licenceId = license.Claims.LicenceId;
            // If this id differs from the one in the state file, Touch restarts the stored
            // activation time at now.
            Touch(licenceId: licenceId);
        }

        public void Clear()
        {
            // The revocation list is left in place as well, so a removed licence id stays revoked.
            if (File.Exists(_licensePath)) File.Delete(_licensePath);
            // Keep clock-monotonic state across renewals.
        }

        public DateTime? LastSeenUtc() => ReadState().LastSeenUtc;
        public DateTime? ActivatedUtc()
        {
            var lic = Load();
            // An activation time in the signed claims takes priority over local state.
            if (lic?.Claims.ActivatedUtc is { } activated)
                return activated.ToUniversalTime();
            var state = ReadState();
            // Stored activation is withheld when it belongs to another licence id
            // (case-insensitive); it is returned when ids match, the state has no id, or nothing
            // is installed.
            if (lic is not null && !string.IsNullOrWhiteSpace(state.LicenceId)
                && !string.Equals(state.LicenceId, lic.Claims.LicenceId, StringComparison.OrdinalIgnoreCase))
                return null;
            return state.ActivatedUtc;
        }

        public void Touch(DateTime? utcNow = null, string? licenceId = null)
        {
            var now = (utcNow ?? DateTime.UtcNow).ToUniversalTime();
            var state = ReadState();
            // Last-seen time never moves backwards, so a clock set back can be detected.
            var last = state.LastSeenUtc;
            // Example: stored 10:00 and now 09:30 → 10:00 is kept; now 10:30 → 10:30 is written.
            var lastSeen = last.HasValue && now < last.Value ? last.Value : now;
            // An explicit id wins, then the stored id, then an empty string.
            var id = licenceId ?? state.LicenceId ?? "";
            var activated = state.ActivatedUtc;
            // A new non-blank id restarts activation at now, as does a known id with no activation
            // yet; a blank id keeps the stored value. E.g. stored id A activated at t0, Touch with
            // B at t1 → id B, activated t1.
            if (!string.IsNullOrWhiteSpace(id) && !string.Equals(state.LicenceId, id, StringComparison.OrdinalIgnoreCase))
                activated = now;
            else if (activated is null && !string.IsNullOrWhiteSpace(id))
                activated = now;
            // Round-trip "o" format with invariant culture matches the RoundtripKind parse in
            // ReadState.
            var payload = new
            {
                lastSeenUtc = lastSeen.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                activatedUtc = activated?.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                licenceId = id
            };
            var json = JsonSerializer.Serialize(payload, JsonOptions);
            WriteProtectedState(json);
        }

        private void WriteProtectedState(string json)
        {
            var plain = Encoding.UTF8.GetBytes(json);
            try
            {
                // CurrentUser scope means only the same user account can unprotect the file; for
                // anyone else Unprotect throws and ReadState falls back to empty state.
                var protectedBytes = ProtectedData.Protect(plain, StatePurpose, DataProtectionScope.CurrentUser);
                // File layout is the magic prefix immediately followed by the protected bytes.
                File.WriteAllBytes(_statePath, StateMagic.Concat(protectedBytes).ToArray());
            }
            finally
            {
                // Clears the plaintext even when Protect or the write throws.
                CryptographicOperations.ZeroMemory(plain);
            }
        }

        private string? ReadStateJson()
        {
            if (!File.Exists(_statePath)) return null;
            var bytes = File.ReadAllBytes(_statePath);
            // The length must exceed the prefix so there is a payload; a file holding only the
            // prefix falls through to the readable path.
            if (bytes.Length > StateMagic.Length && bytes.AsSpan(0, StateMagic.Length).SequenceEqual(StateMagic))
            {
                // A failed Unprotect throws here and is caught in ReadState.
                var plain = ProtectedData.Unprotect(bytes[StateMagic.Length..], StatePurpose, DataProtectionScope.CurrentUser);
                try { return Encoding.UTF8.GetString(plain); }
                finally { CryptographicOperations.ZeroMemory(plain); }
            }
            // Legacy migration: accept prior readable state once, then the next Touch stores protected format.
            return Encoding.UTF8.GetString(bytes);
        }

        private LocalState ReadState()
        {
            try
            {
                var json = ReadStateJson();
                // A missing or blank file gives a state with every field null.
                if (string.IsNullOrWhiteSpace(json)) return new LocalState();
                using var doc = JsonDocument.Parse(json);
                DateTime? lastSeen = null;
                DateTime? activated = null;
                string? licenceId = null;
                // Each field is parsed on its own; a missing or unparsable value leaves only that
                // field null, and parsed times are normalised to UTC.
                if (doc.RootElement.TryGetProperty("lastSeenUtc", out var ls)
                    && DateTime.TryParse(ls.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.RoundtripKind, out var lastDt))
                    lastSeen = lastDt.ToUniversalTime();
                if (doc.RootElement.TryGetProperty("activatedUtc", out var a)
                    && DateTime.TryParse(a.GetString(), System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.RoundtripKind, out var actDt))
                    activated = actDt.ToUniversalTime();
                if (doc.RootElement.TryGetProperty("licenceId", out var lid))
                    licenceId = lid.GetString();
                return new LocalState { LastSeenUtc = lastSeen, ActivatedUtc = activated, LicenceId = licenceId };
            }
            catch
            {
                // Any failure, such as an unreadable file, an Unprotect error or malformed JSON,
                // yields empty state, so last-seen becomes null and the next Touch rewrites the
                // file from now.
                return new LocalState();
            }
        }

        public bool IsRevoked(string licenceId)
        {
            // Blank ids and a missing list are never revoked.
            if (!File.Exists(_revokedPath) || string.IsNullOrWhiteSpace(licenceId)) return false;
            foreach (var line in File.ReadAllLines(_revokedPath))
            {
                // One id per line; both sides are trimmed and compared case-insensitively.
                if (string.Equals(line.Trim(), licenceId.Trim(), StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        public void MarkRevoked(string licenceId)
        {
            if (string.IsNullOrWhiteSpace(licenceId)) return;
            // Skips ids already listed, so this method adds each id at most once.
            if (IsRevoked(licenceId)) return;
            File.AppendAllText(_revokedPath, licenceId.Trim() + Environment.NewLine);
        }

        public string DeactivationCode(SignedLicense license)
        {
            // Bind to the licence signature and this device.
            var bytes = Encoding.UTF8.GetBytes(license.SignatureBase64 + "|" + Fingerprint);
            return LicenseCodec.EncodeDeactivation(license.Claims.LicenceId, Fingerprint, bytes, signWithPrivate: false);
        }

        public LicenseCheck Check(DateTime? utcNow = null)
        {
            var now = (utcNow ?? DateTime.UtcNow).ToUniversalTime();
            var license = Load();
            if (license is null)
            {
                // With no installed licence the ledger alone decides, and a usable ledger trial is
                // touched under its own licence id.
                var noLicenseCheck = TrialLedger.EvaluateLedgerOnly(Fingerprint, now);
                if (noLicenseCheck.IsUsable && noLicenseCheck.License is not null)
                    Touch(utcNow: now, licenceId: noLicenseCheck.License.Claims.LicenceId);
                return noLicenseCheck;
            }

            // Revocation and last-seen are read before evaluation, so the Touch below only affects
            // the next Check.
            var revoked = IsRevoked(license.Claims.LicenceId);
            var check = LicenseAuthority.Evaluate(license, Fingerprint, now, LastSeenUtc(), revoked);
            // Trial licences get a second pass through the ledger, whose result replaces the first
            // check.
            if (license.Claims.Type == "trial")
                check = TrialLedger.Apply(check, Fingerprint, now);
            // Unusable results leave the state file unchanged.
            if (check.IsUsable)
                Touch(utcNow: now, licenceId: license.Claims.LicenceId);
            return check;
        }

        /// <summary>
        /// Starts or resumes the local trial when no usable licence is present. Re-launch within the trial period resumes
        /// the same trial — no fresh countdown.
        /// </summary>
        public LicenseCheck StartLocalTrial(string labName = "", DateTime? utcNow = null)
        {
            var now = (utcNow ?? DateTime.UtcNow).ToUniversalTime();
            var check = Check(now);
            // A usable licence or running trial is returned as is, without touching the ledger.
            if (check.IsUsable)
                return check;

            var started = TrialLedger.TryStartOrResumeLocal(Fingerprint, labName, now);
            // A refusal is forced to Expired; when the ledger has a record, a shell licence built
            // from it is attached, which is what lets LicenceRuntime.IsReadOnlyMode see a License.
            if (!started.Ok)
                return new LicenseCheck
                {
                    Status = LicenseStatus.Expired,
                    License = started.Record is null
                        ? null
                        : TrialLedger.CreateLocalTrialShell(started.Record, Fingerprint),
                    Message = started.Message
                };

            // Re-checked so the new ledger entry is evaluated and touched like any other trial.
            return Check(now);
        }

        public LicenseCheck Install(string licenseText, DateTime? utcNow = null)
        {
            // A decode failure reports Unlicensed with the decoder's message, and nothing is
            // written.
            if (!LicenseCodec.TryDecodeLicense(licenseText, out var license, out var error))
                return new LicenseCheck { Status = LicenseStatus.Unlicensed, Message = error };

            var now = (utcNow ?? DateTime.UtcNow).ToUniversalTime();
            // Evaluated before saving, so an unusable key never replaces the installed licence.
            var check = LicenseAuthority.Evaluate(license!, Fingerprint, now, LastSeenUtc(), IsRevoked(license!.Claims.LicenceId));
            if (!check.IsUsable) return check;

            if (license.Claims.Type == "trial")
            {
                // Single-use trial: same signature already bound to another device or already used here.
                var trial = TrialLedger.CanAcceptTrial(license.Claims.LicenceId, Fingerprint, now);
                // A refused trial returns Expired with the licence attached, still unsaved.
                if (!trial.Ok)
                    return new LicenseCheck { Status = LicenseStatus.Expired, License = license, Message = trial.Message };
            }

            // Save touches the state under the new id, the ledger then records trial activation,
            // and the final Check evaluates what is now on disk.
            Save(license);
            if (license.Claims.Type == "trial")
                TrialLedger.ActivateOrResume(license.Claims, Fingerprint, now);
            return Check(now);
        }

        /// <summary>
        /// Immutable snapshot of the state file; any field may be null when the file is missing,
        /// partial or unreadable.
        /// </summary>
        private sealed class LocalState
        {
            public DateTime? LastSeenUtc { get; init; }
            public DateTime? ActivatedUtc { get; init; }
            public string? LicenceId { get; init; }
        }
    }
}
