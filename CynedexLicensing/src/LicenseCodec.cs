/*
 * Turns licence claims into signed, paste-able text blocks and back, and also encodes and decodes
 * the two smaller messages a device produces: an activation request carrying its fingerprint and a
 * deactivation code carrying an HMAC proof. Signing and verifying both go through CanonicalBytes,
 * which renders claims as fixed newline-separated key=value text in a layout chosen by claim
 * version. The encoder, TryDecodeJson and NormalizeClaims must keep producing the same normalized
 * values, or signatures made earlier stop verifying. A licence block is a header line, a Base64
 * JSON body holding claims and signature, and the signature again on a third line.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Cynedex.Licensing;

/// <summary>
/// Compact, offline-friendly text format for licences and activation requests.
/// </summary>
public static class LicenseCodec
{
    /// <summary>
    /// Header written by EncodeLicense; IsLicenceHeader also accepts two other spellings, all
    /// compared case-insensitively.
    /// </summary>
    public const string LicenceHeader = "CyneDex-licence-1";
    public const string RequestHeader = "SOLLEFEN-REQUEST-1";
    public const string DeactivateHeader = "SOLLEFEN-DEACTIVATE-1";
    public const string FileExtension = ".apmdxlic";
    /// <summary>
    /// Claims with a Version below this value are signed in the version-1 layout; this value and
    /// anything above use the version-2 layout.
    /// </summary>
    public const int CurrentClaimsVersion = 2;

    static bool IsLicenceHeader(string line) =>
        line.Equals(LicenceHeader, StringComparison.OrdinalIgnoreCase)
        || line.Equals("SOLLEFEN-LICENCE-1", StringComparison.OrdinalIgnoreCase)
        || line.Equals("SolleFen-licence-1", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lets a block whose header line was lost still be recognised: the first line must be valid
    /// Base64 whose UTF-8 text mentions a licenceId or fingerprint key, case-insensitively. Only
    /// the FormatException from bad Base64 is mapped to false.
    /// </summary>
    static bool LooksLikeLicenceBody(string line)
    {
        try
        {
            var raw = Convert.FromBase64String(line.Trim());
            var json = Encoding.UTF8.GetString(raw);
            return json.Contains("licenceId", StringComparison.OrdinalIgnoreCase)
                || json.Contains("fingerprint", StringComparison.OrdinalIgnoreCase);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>Canonical UTF-8 bytes that are signed and verified.</summary>
    public static byte[] CanonicalBytes(LicenseClaims claims)
    {
        // Any version below 2, including 0 or negative values, picks the version-1 layout; 2 and
        // anything higher use version 2.
        if (claims.Version < CurrentClaimsVersion)
            return CanonicalBytesV1(claims);
        return CanonicalBytesV2(claims);
    }

    /// <summary>
    /// Version-1 layout. Customer, product, activation time, status and transaction reference are
    /// not part of these bytes, so for such claims those fields do not affect signing or
    /// verification. Field order, key names and the newline after each line are fixed; changing any
    /// of them changes the bytes and invalidates existing signatures.
    /// </summary>
    static byte[] CanonicalBytesV1(LicenseClaims claims)
    {
        // Times are rendered to whole seconds in UTC, so the full-precision round-trip strings
        // EncodeLicense writes still yield the same bytes after decoding; an absent expiry becomes
        // an empty value.
        var expiresUtc = FormatOptionalUtc(claims.ExpiresUtc);
        var issuedUtc = FormatUtc(claims.IssuedUtc);

        var line =
            $"v={claims.Version}\n" +
            $"id={claims.LicenceId.Trim()}\n" +
            $"lab={Normalize(claims.LabName)}\n" +
            $"addr={Normalize(claims.LabAddress)}\n" +
            $"type={claims.Type.Trim().ToLowerInvariant()}\n" +
            $"edition={claims.Edition.Trim().ToLowerInvariant()}\n" +
            $"issued={issuedUtc}\n" +
            $"expires={expiresUtc}\n" +
            $"devices={claims.DeviceLimit}\n" +
            $"labs={claims.LaboratoryLimit}\n" +
            $"fp={DeviceFingerprint.Normalize(claims.Fingerprint)}\n";

        return Encoding.UTF8.GetBytes(line);
    }

    /// <summary>
    /// Version-2 layout covers every claim field. Free-text fields have whitespace runs collapsed,
    /// type and edition are lowercased, an empty product becomes professional and any status other
    /// than revoked is written as active, so cosmetic differences in the JSON do not change the
    /// signed bytes.
    /// </summary>
    static byte[] CanonicalBytesV2(LicenseClaims claims)
    {
        var line =
            $"v={claims.Version}\n" +
            $"id={claims.LicenceId.Trim()}\n" +
            $"customer={Normalize(claims.CustomerName)}\n" +
            $"lab={Normalize(claims.LabName)}\n" +
            $"addr={Normalize(claims.LabAddress)}\n" +
            $"type={claims.Type.Trim().ToLowerInvariant()}\n" +
            $"edition={claims.Edition.Trim().ToLowerInvariant()}\n" +
            $"product={NormalizeProduct(claims.ProductEdition)}\n" +
            $"issued={FormatUtc(claims.IssuedUtc)}\n" +
            $"activated={FormatOptionalUtc(claims.ActivatedUtc)}\n" +
            $"expires={FormatOptionalUtc(claims.ExpiresUtc)}\n" +
            $"status={LicenseClaimStatus.Normalize(claims.Status)}\n" +
            $"txn={Normalize(claims.TransactionReference)}\n" +
            $"devices={claims.DeviceLimit}\n" +
            $"labs={claims.LaboratoryLimit}\n" +
            $"fp={DeviceFingerprint.Normalize(claims.Fingerprint)}\n";

        return Encoding.UTF8.GetBytes(line);
    }

    public static SignedLicense Sign(LicenseClaims claims, byte[] privateKey)
    {
        // Normalizing before signing makes the returned claims equal to what a decoder rebuilds,
        // e.g. Version 0 becomes 2 and DeviceLimit 0 becomes 1, so the licence still verifies
        // after an encode and decode round trip.
        var normalized = NormalizeClaims(claims);
        var bytes = CanonicalBytes(normalized);
        var sig = Ed25519Keys.Sign(privateKey, bytes);
        return new SignedLicense { Claims = normalized, SignatureBase64 = Convert.ToBase64String(sig) };
    }

    public static bool VerifySignature(SignedLicense license, byte[] publicKey)
    {
        try
        {
            // Only malformed Base64 in the signature is turned into false here; the check
            // recomputes CanonicalBytes from the claims, so it uses the same version-selected
            // layout that Sign used.
            var sig = Convert.FromBase64String(license.SignatureBase64.Trim());
            return Ed25519Keys.Verify(publicKey, CanonicalBytes(license.Claims), sig);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>Produce a paste-friendly licence block (returned to laboratory).</summary>
    public static string EncodeLicense(SignedLicense license)
    {
        var c = license.Claims;
        // Times are written as round-trip ISO 8601 strings in UTC, and status and fingerprint in
        // normalized form; the signature is embedded in the JSON, so the body line alone is enough
        // for TryDecodeJson.
        var wire = new WireLicense
        {
            V = c.Version,
            LicenceId = c.LicenceId,
            CustomerName = c.CustomerName,
            LabName = c.LabName,
            LabAddress = c.LabAddress,
            Type = c.Type,
            Edition = c.Edition,
            ProductEdition = c.ProductEdition,
            IssuedUtc = c.IssuedUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
            ActivatedUtc = c.ActivatedUtc?.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
            ExpiresUtc = c.ExpiresUtc?.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
            Status = LicenseClaimStatus.Normalize(c.Status),
            TransactionReference = c.TransactionReference,
            DeviceLimit = c.DeviceLimit,
            LaboratoryLimit = c.LaboratoryLimit,
            Fingerprint = DeviceFingerprint.Normalize(c.Fingerprint),
            Signature = license.SignatureBase64
        };

        var json = JsonSerializer.Serialize(wire, JsonOptions);
        var b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
        // Three lines: header, Base64 of compact camelCase JSON, and the signature again, which
        // TryDecodeLicense compares with the embedded copy when the line is present.
        return $"{LicenceHeader}\n{b64}\n{license.SignatureBase64.Trim()}";
    }

    public static bool TryDecodeLicense(string text, out SignedLicense license, out string error)
    {
        license = new SignedLicense();
        error = "";
        if (string.IsNullOrWhiteSpace(text))
        {
            error = "Paste or open a licence file.";
            return false;
        }

        // Line endings are unified, each line is trimmed and empty lines are dropped, so pasted
        // text with CRLF, stray blank lines or indentation yields the same array.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // Non-whitespace input always gives at least one line, so this branch handles any text
        // whose first line is not a recognised header.
        if (lines.Length >= 1 && !IsLicenceHeader(lines[0]))
        {
            // Raw JSON is decoded directly; this path has no separate signature line to compare.
            if (text.TrimStart().StartsWith('{'))
                return TryDecodeJson(text, out license, out error);

            // A headerless paste needs at least a body and a signature line; prepending the header
            // shifts them to indexes 1 and 2, so the code below treats it like a full block.
            if (lines.Length >= 2 && LooksLikeLicenceBody(lines[0]))
            {
                lines = [LicenceHeader, .. lines];
            }
            else
            {
                error = "This is not an CyneDex licence (missing header CyneDex-licence-1).\n\n" +
                        "Paste the full signed licence from License Manager (3 lines: header, body, signature).";
                return false;
            }
        }

        // Reached when a header is present but no body line follows it, e.g. only the header was
        // pasted.
        if (lines.Length < 2)
        {
            error = "This is not an CyneDex licence (incomplete text).";
            return false;
        }

        try
        {
            // Bad Base64 throws FormatException, which the catch below handles together with JSON
            // errors.
            var json = Encoding.UTF8.GetString(Convert.FromBase64String(lines[1]));
            if (!TryDecodeJson(json, out license, out error))
                return false;

            // The third line is optional; when present it must equal the signature stored inside
            // the JSON.
            if (lines.Length >= 3 && !string.IsNullOrWhiteSpace(lines[2]))
            {
                var embedded = Encoding.UTF8.GetBytes(lines[2].Trim());
                var expected = Encoding.UTF8.GetBytes(license.SignatureBase64.Trim());
                // FixedTimeEquals also returns false when the lengths differ, so a truncated
                // signature line fails here.
                if (!CryptographicOperations.FixedTimeEquals(embedded, expected))
                {
                    error = "The licence signature line does not match the enclosed payload.";
                    return false;
                }
            }

            // Success means the text parsed and its two signature copies agree; the signature
            // itself is checked only by VerifySignature.
            return true;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or InvalidDataException)
        {
            error = "The licence text is damaged or incomplete.";
            return false;
        }
    }

    /// <summary>Client request: fingerprint only (and optional hints for the admin UI).</summary>
    public static string EncodeRequest(string fingerprint, string machineName, string labNameHint = "")
    {
        // The fingerprint is normalized for the JSON but shown on its own line through
        // DeviceFingerprint.Format; TryDecodeRequest normalizes that line again.
        var fp = DeviceFingerprint.Normalize(fingerprint);
        // The JSON hints and UTC creation time are informational: the decoder reads only machine
        // and labHint from them and ignores any failure.
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            fp,
            machine = machineName.Trim(),
            labHint = labNameHint.Trim(),
            at = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
        }, JsonOptions)));

        return $"{RequestHeader}\n{DeviceFingerprint.Format(fp)}\n{payload}";
    }

    public static bool TryDecodeRequest(
        string text,
        out string fingerprint,
        out string machineName,
        out string labHint,
        out string error)
    {
        fingerprint = machineName = labHint = error = "";
        if (string.IsNullOrWhiteSpace(text))
        {
            error = "Paste the activation request from the laboratory PC.";
            return false;
        }

        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // Plain fingerprint line only
        if (lines.Length == 1)
        {
            // A single line is accepted whenever it normalizes to a non-empty value; unlike the
            // other paths, no length of 32 is required.
            fingerprint = DeviceFingerprint.Normalize(lines[0]);
            if (fingerprint.Length == 0)
            {
                error = "That does not look like a device fingerprint.";
                return false;
            }
            return true;
        }

        // The request header is matched case-insensitively, unlike the deactivation header.
        if (!lines[0].Equals(RequestHeader, StringComparison.OrdinalIgnoreCase))
        {
            // Maybe pasted entire request without header
            fingerprint = DeviceFingerprint.Normalize(string.Join("", lines));
            // Joining all lines is accepted only when the result normalizes to exactly 32
            // characters; otherwise the text is rejected.
            if (fingerprint.Length == 32)
                return true;
            error = "This is not an CyneDex activation request.";
            return false;
        }

        fingerprint = DeviceFingerprint.Normalize(lines[1]);
        if (fingerprint.Length != 32)
        {
            error = "The fingerprint in the request is incomplete.";
            return false;
        }

        if (lines.Length >= 3)
        {
            // Any failure while decoding the metadata leaves machineName and labHint empty, and
            // the request still succeeds on the fingerprint alone.
            try
            {
                var json = Encoding.UTF8.GetString(Convert.FromBase64String(lines[2]));
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("machine", out var m))
                    machineName = m.GetString() ?? "";
                if (doc.RootElement.TryGetProperty("labHint", out var h))
                    labHint = h.GetString() ?? "";
            }
            catch
            {
                /* optional metadata */
            }
        }

        return true;
    }

    /// <summary>Device sends proof that it holds the licence (HMAC with the supplied key material).</summary>
    public static string EncodeDeactivation(string licenceId, string fingerprint, byte[] privateOrPublicMaterial, bool signWithPrivate)
    {
        // The proof is an HMAC-SHA256 over a fixed text of licence ID, normalized fingerprint and
        // UTC timestamp, keyed by the supplied bytes.
        var fp = DeviceFingerprint.Normalize(fingerprint);
        var at = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        // Reproducing the proof needs this exact text, including each trailing newline and the
        // same at string that goes into the payload.
        var canonical = $"deactivate\nid={licenceId.Trim()}\nfp={fp}\nat={at}\n";
        var proof = Convert.ToHexString(HMACSHA256.HashData(privateOrPublicMaterial, Encoding.UTF8.GetBytes(canonical)));

        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            licenceId,
            fingerprint = fp,
            at,
            proof
        }, JsonOptions)));

        // The hex proof appears both in the JSON and on the last line; TryDecodeDeactivation reads
        // it from the JSON.
        return $"{DeactivateHeader}\n{payload}\n{proof}";
    }

    public static bool TryDecodeDeactivation(
        string text,
        out string licenceId,
        out string fingerprint,
        out string proof,
        out string error)
    {
        licenceId = fingerprint = proof = error = "";
        if (string.IsNullOrWhiteSpace(text))
        {
            error = "Paste the deactivation code from the old PC.";
            return false;
        }

        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The header is compared case-sensitively, and at least a payload line must follow it.
        if (lines.Length < 2 || !lines[0].Equals(DeactivateHeader, StringComparison.Ordinal))
        {
            error = "This is not an CyneDex deactivation code.";
            return false;
        }

        try
        {
            var json = Encoding.UTF8.GetString(Convert.FromBase64String(lines[1]));
            using var doc = JsonDocument.Parse(json);
            // GetProperty throws when a key is missing, and the bare catch turns that and any
            // other failure into the damaged-code error.
            licenceId = doc.RootElement.GetProperty("licenceId").GetString() ?? "";
            fingerprint = DeviceFingerprint.Normalize(doc.RootElement.GetProperty("fingerprint").GetString());
            proof = doc.RootElement.GetProperty("proof").GetString() ?? "";
            // All three values must be present, and the fingerprint must normalize to 32
            // characters.
            if (licenceId.Length == 0 || fingerprint.Length != 32 || proof.Length == 0)
            {
                error = "The deactivation code is incomplete.";
                return false;
            }
            return true;
        }
        catch
        {
            error = "The deactivation code is damaged.";
            return false;
        }
    }

    /// <summary>
    /// Used by TryDecodeLicense both for the Base64 body and for raw JSON pastes. It builds claims
    /// with the same defaults NormalizeClaims applies, so the decoded values reproduce the bytes
    /// that were signed.
    /// </summary>
    static bool TryDecodeJson(string json, out SignedLicense license, out string error)
    {
        license = new SignedLicense();
        error = "";
        try
        {
            // A JSON null literal deserializes to null; it is turned into InvalidDataException so
            // it reaches the same error path.
            var wire = JsonSerializer.Deserialize<WireLicense>(json, JsonOptions)
                       ?? throw new InvalidDataException("empty");

            if (string.IsNullOrWhiteSpace(wire.LicenceId) || string.IsNullOrWhiteSpace(wire.Signature))
            {
                error = "The licence is missing an ID or signature.";
                return false;
            }

            // IsKnown is an exact match, so a type with different case or surrounding spaces is
            // rejected here, even though the type is lowercased below.
            if (!LicenseType.IsKnown(wire.Type))
            {
                error = "Unknown licence type.";
                return false;
            }

            var fp = DeviceFingerprint.Normalize(wire.Fingerprint);
            if (fp.Length != 32)
            {
                error = "The licence fingerprint is incomplete.";
                return false;
            }

            var claims = new LicenseClaims
            {
                Version = wire.V <= 0 ? 1 : wire.V,
                LicenceId = wire.LicenceId.Trim(),
                CustomerName = wire.CustomerName?.Trim() ?? "",
                LabName = wire.LabName?.Trim() ?? "",
                LabAddress = wire.LabAddress?.Trim() ?? "",
                Type = wire.Type.Trim().ToLowerInvariant(),
                Edition = string.IsNullOrWhiteSpace(wire.Edition) ? "single-pc" : wire.Edition.Trim().ToLowerInvariant(),
                ProductEdition = string.IsNullOrWhiteSpace(wire.ProductEdition)
                    ? ProductEdition.Professional
                    : wire.ProductEdition.Trim().ToLowerInvariant(),
                IssuedUtc = ParseUtc(wire.IssuedUtc),
                ActivatedUtc = ParseOptionalUtc(wire.ActivatedUtc),
                ExpiresUtc = ParseOptionalUtc(wire.ExpiresUtc),
                Status = LicenseClaimStatus.Normalize(wire.Status),
                TransactionReference = wire.TransactionReference?.Trim() ?? "",
                DeviceLimit = wire.DeviceLimit <= 0 ? 1 : wire.DeviceLimit,
                LaboratoryLimit = wire.LaboratoryLimit <= 0 ? 1 : wire.LaboratoryLimit,
                Fingerprint = fp
            };

            license = new SignedLicense { Claims = claims, SignatureBase64 = wire.Signature.Trim() };
            return true;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidDataException or ArgumentException)
        {
            error = "The licence JSON could not be read.";
            return false;
        }
    }

    /// <summary>
    /// Prepares claims for signing: it trims and lowercases the same fields TryDecodeJson does,
    /// converts times to UTC and raises non-positive limits to 1. A non-positive version becomes
    /// the current one, e.g. 0 becomes 2. The string fields must be non-null because they are
    /// trimmed directly.
    /// </summary>
    static LicenseClaims NormalizeClaims(LicenseClaims c)
    {
        var version = c.Version <= 0 ? CurrentClaimsVersion : c.Version;
        return new LicenseClaims
        {
            Version = version,
            LicenceId = c.LicenceId.Trim(),
            CustomerName = c.CustomerName.Trim(),
            LabName = c.LabName.Trim(),
            LabAddress = c.LabAddress.Trim(),
            Type = c.Type.Trim().ToLowerInvariant(),
            Edition = string.IsNullOrWhiteSpace(c.Edition) ? "single-pc" : c.Edition.Trim().ToLowerInvariant(),
            ProductEdition = string.IsNullOrWhiteSpace(c.ProductEdition)
                ? ProductEdition.Professional
                : c.ProductEdition.Trim().ToLowerInvariant(),
            IssuedUtc = c.IssuedUtc.ToUniversalTime(),
            ActivatedUtc = c.ActivatedUtc?.ToUniversalTime(),
            ExpiresUtc = c.ExpiresUtc?.ToUniversalTime(),
            Status = LicenseClaimStatus.Normalize(c.Status),
            TransactionReference = c.TransactionReference.Trim(),
            DeviceLimit = c.DeviceLimit <= 0 ? 1 : c.DeviceLimit,
            LaboratoryLimit = c.LaboratoryLimit <= 0 ? 1 : c.LaboratoryLimit,
            Fingerprint = DeviceFingerprint.Normalize(c.Fingerprint)
        };
    }

    /// <summary>
    /// Second precision with a literal Z; sub-second parts are dropped, e.g. 10:15:30.75 becomes
    /// 10:15:30Z.
    /// </summary>
    static string FormatUtc(DateTime utc) =>
        utc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
    static string FormatOptionalUtc(DateTime? utc) => utc is { } value ? FormatUtc(value) : "";

    /// <summary>
    /// RoundtripKind keeps the Z or offset from the string, so the conversion to UTC is exact; a
    /// string with no zone is unspecified, and ToUniversalTime treats it as local.
    /// </summary>
    static DateTime ParseUtc(string value) =>
        DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime();

    static DateTime? ParseOptionalUtc(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : ParseUtc(value);

    /// <summary>
    /// A null separator array splits on any whitespace, so '  Main   Lab' followed by a tab and
    /// 'North ' becomes 'Main Lab North'.
    /// </summary>
    static string Normalize(string value) =>
        string.Join(' ', value.Trim().Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));

    static string NormalizeProduct(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return ProductEdition.Professional;
        return value.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Compact camelCase JSON; the same options are used for writing and reading, so the wire
    /// property names must stay stable.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// JSON shape of the licence body. The defaults apply when a key is absent, e.g. a missing v
    /// reads as 2 and missing limits read as 1.
    /// </summary>
    sealed class WireLicense
    {
        public int V { get; set; } = 2;
        public string LicenceId { get; set; } = "";
        public string? CustomerName { get; set; }
        public string? LabName { get; set; }
        public string? LabAddress { get; set; }
        public string Type { get; set; } = LicenseType.Annual;
        public string? Edition { get; set; }
        public string? ProductEdition { get; set; }
        public string IssuedUtc { get; set; } = "";
        public string? ActivatedUtc { get; set; }
        public string? ExpiresUtc { get; set; }
        public string? Status { get; set; }
        public string? TransactionReference { get; set; }
        public int DeviceLimit { get; set; } = 1;
        public int LaboratoryLimit { get; set; } = 1;
        public string Fingerprint { get; set; } = "";
        public string Signature { get; set; } = "";
    }
}
