namespace Cynedex.Licensing;

/// <summary>
/// Local licence evaluation. The client embeds the Ed25519 PUBLIC key only; the matching
/// private key never leaves the supplier's machine.
/// </summary>
public static class LicenseAuthority
{
    /// <summary>
    /// Production public key matching tools/LicenseManager/licence-signing-private.key
    /// (Version 1.17.4). Re-issue old licences if they still show InvalidSignature.
    /// </summary>
    public const string EmbeddedPublicKeyBase64 = "iw9gLCtQI9gk/qN5Ez4vxauHTCXwZNdccgpNXJX4/LM=";

    /// <summary>Test-only override (set before Evaluate). Null means use the embedded key.</summary>
    public static byte[]? PublicKeyOverride { get; set; }

    /// <summary>
    /// The override wins whenever set. It is static and applies to every caller. The embedded key
    /// is decoded again on each access.
    /// </summary>
    public static byte[] PublicKey => PublicKeyOverride ?? Ed25519Keys.FromBase64(EmbeddedPublicKeyBase64);

    /// <summary>
    /// Verifies a licence against this device. Pure function of its inputs — the caller supplies
    /// the clock, the stored high-water mark and revocation state, and persists the result.
    /// </summary>
    public static LicenseCheck Evaluate(
        SignedLicense? license,
        string deviceFingerprint,
        DateTime utcNow,
        DateTime? lastSeenUtc,
        bool revoked = false)
    {
        // Checks run in a fixed order and the first failure wins. The signature is checked before
        // any claim is read, and the device before revocation, so a revoked licence from another
        // PC reports WrongDevice.
        if (license == null)
        {
            return new LicenseCheck { Status = LicenseStatus.Missing, Message = "No licence is installed on this computer." };
        }

        if (!LicenseCodec.VerifySignature(license, PublicKey))
        {
            return new LicenseCheck
            {
                Status = LicenseStatus.InvalidSignature,
                License = license,
                Message = "This licence is not valid (signature check failed). It may be damaged, incomplete, or signed with an older License Manager key. Re-issue the licence with the current CyneDex License Manager (public key must match this build), then paste the full 3-line text starting with CyneDex-licence-1."
            };
        }

        // Accept the licence when its fingerprint matches this PC (v1 or v2 form)
        // or equals the supplied device fingerprint.
        var licensed = DeviceFingerprint.Normalize(license.Claims.Fingerprint);
        // A supplied fingerprint that does not normalise to 32 characters is ignored. The licence
        // can still match this PC's live v1 or v2 form.
        var computed = DeviceFingerprint.Normalize(deviceFingerprint);
        var matches = DeviceFingerprint.MatchesThisDevice(licensed);
        var storedMatch = computed.Length == 32
            && string.Equals(computed, licensed, StringComparison.Ordinal);
        if (licensed.Length != 32 || (!matches && !storedMatch))
        {
            return new LicenseCheck
            {
                Status = LicenseStatus.WrongDevice,
                License = license,
                Message = "This licence belongs to a different computer. Ask your supplier for a transfer or motherboard-replacement recovery."
            };
        }

        if (revoked || LicenseClaimStatus.IsRevoked(license.Claims.Status))
        {
            return new LicenseCheck
            {
                Status = LicenseStatus.Revoked,
                License = license,
                Message = "This licence has been deactivated and can no longer be used on this computer."
            };
        }

        // Allows 12 hours of clock drift. With lastSeen at 10:00, a current time of 21:59 the day
        // before is rollback, while 22:00 is not.
        if (lastSeenUtc.HasValue && utcNow < lastSeenUtc.Value.AddHours(-12))
        {
            return new LicenseCheck
            {
                Status = LicenseStatus.ClockRollback,
                License = license,
                Message = "The system clock appears to have been set backwards. Correct the date and time, then reopen CyneDex."
            };
        }

        if (license.Claims.ExpiresUtc is { } expiry)
        {
            // The comparison is strictly later than expiry, so a licence is still valid at the
            // exact expiry instant.
            if (utcNow > expiry)
            {
                return new LicenseCheck
                {
                    Status = LicenseStatus.Expired,
                    License = license,
                    Message = $"This {LicenseType.Display(license.Claims.Type).ToLowerInvariant()} licence expired on {expiry:yyyy-MM-dd} UTC. Contact your supplier to renew."
                };
            }

            // Clock set back before the expiry: the high-water mark shows the licence was
            // already seen after it expired.
            if (lastSeenUtc is { } lastSeen && lastSeen > expiry && utcNow <= expiry)
            {
                return new LicenseCheck
                {
                    Status = LicenseStatus.ClockRollback,
                    License = license,
                    Message = "This licence has already expired. Setting the clock back does not extend it."
                };
            }
        }

        // Runs after the signature check, so even signed limits below 1 are rejected. They are
        // reported with the InvalidSignature status.
        if (license.Claims.DeviceLimit < 1 || license.Claims.LaboratoryLimit < 1)
        {
            return new LicenseCheck
            {
                Status = LicenseStatus.InvalidSignature,
                License = license,
                Message = "This licence has invalid limits."
            };
        }

        return new LicenseCheck
        {
            Status = LicenseStatus.Valid,
            License = license,
            Message = Describe(license, utcNow)
        };
    }

    public static string Describe(SignedLicense license, DateTime utcNow)
    {
        var claims = license.Claims;
        var typeName = LicenseType.Display(claims.Type);
        var editionName = ProductEdition.Display(claims.ProductEdition);
        // A blank customer name shows the lab name alone.
        var who = string.IsNullOrWhiteSpace(claims.CustomerName) ? claims.LabName : $"{claims.CustomerName} / {claims.LabName}";
        if (claims.ExpiresUtc is { } expiry)
        {
            // Rounds up and never goes below zero: 1.2 days left shows 2, and an expiry in the
            // past shows 0.
            var daysLeft = Math.Max(0, (int)Math.Ceiling((expiry - utcNow).TotalDays));
            return $"{editionName} {typeName} licence for {who}. Expires {expiry:yyyy-MM-dd} UTC ({daysLeft} day(s) left).";
        }

        return $"{editionName} {typeName} licence for {who}. No expiry.";
    }
}
