/*
 * Derives a 32-character installation fingerprint by hashing a domain-tagged block of machine
 * signals with SHA-256, then encoding the first 160 bits of the digest in a 32-symbol alphabet.
 * Two probes supply the material. The v2 path reads SMBIOS, baseboard, processor and TPM values
 * through WMI and keeps only the values that pass the validity filters. The v1 path joins machine
 * name, user, OS version, registry MachineGuid, system-volume serial and processor count. The
 * match helpers normalise their input first and accept a value that equals this machine's live v1
 * or v2 result. Assess grades the same v2 signals without hashing them, and static override
 * delegates can replace either probe.
 */
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Cynedex.Licensing;

/// <summary>
/// Stable installation fingerprint for licence binding (spec §6).
/// v2 (current): Windows SMBIOS/motherboard hardware identity (ASD-00007)
/// v1 (legacy):  machine/user/OS/MachineGuid diagnostics — upgrade/recovery only
/// </summary>
public static class DeviceFingerprint
{
    // 32-char Crockford-style alphabet, display groups of 4 (32 chars total)
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    /// <summary>
    /// Output length in characters: 32 characters of 5 bits each use 160 of the digest's 256 bits.
    /// Normalize, the match helpers and IsValidUuid all test against this same count.
    /// </summary>
    private const int Length = 32;

    /// <summary>Domain tag v2 — hardware-backed (current hash algorithm).</summary>
    public const string DomainV2 = "CyneDex device v2";

    /// <summary>Domain tag v1 — legacy software signals (recovery/upgrade only).</summary>
    public const string DomainV1 = "CyneDex device v1";

    /// <summary>
    /// Selectors for FromMaterial. Any number other than AlgorithmV2 is hashed under the v1 domain
    /// tag.
    /// </summary>
    public const int AlgorithmV1 = 1;
    public const int AlgorithmV2 = 2;

    /// <summary>Test seam — inject hardware signals without live WMI.</summary>
    public static Func<HardwareSignals>? CollectV2Override { get; set; }

    /// <summary>Test seam — inject v1 material.</summary>
    public static Func<string>? CollectV1Override { get; set; }

    /// <summary>This computer's current fingerprint (v2 hardware identity).</summary>
    public static string Current() => CurrentV2();

    /// <summary>Legacy v1 fingerprint (diagnostics, migration, and recovery verification).</summary>
    public static string CurrentV1() => FromMaterial(CollectV1(), AlgorithmV1);

    /// <summary>Hardware fingerprint v2 (silent production identity).</summary>
    public static string CurrentV2() => FromMaterial(CollectV2Material(), AlgorithmV2);

    /// <summary>Compute fingerprint from probe output (used by tests and tooling).</summary>
    public static string FromMaterial(string material) => FromMaterial(material, AlgorithmV1);

    /// <summary>
    /// The domain tag and a newline go in front of the material, so the same material gives
    /// different fingerprints under v1 and v2.
    /// </summary>
    public static string FromMaterial(string material, int algorithm)
    {
        // Unknown algorithm numbers fall back to the v1 tag rather than failing.
        var domain = algorithm == AlgorithmV2 ? DomainV2 : DomainV1;
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(domain + "\n" + material));
        return Encode(digest, Length);
    }

    /// <summary>Compute v2 fingerprint from structured hardware signals.</summary>
    public static string FromSignals(HardwareSignals signals) =>
        FromMaterial(FormatV2Material(signals), AlgorithmV2);

    /// <summary>Canonical material string for v2 (no WMI).</summary>
    public static string FormatV2MaterialForTests(HardwareSignals signals) => FormatV2Material(signals);

    /// <summary>True when the licensed fingerprint matches this PC in any installed form (v1 or v2).</summary>
    public static bool MatchesThisDevice(string? licensedFingerprint)
    {
        // Normalize returns empty for null, short or malformed input, so the length check rejects
        // those before any hardware probe runs.
        var licensed = Normalize(licensedFingerprint);
        if (licensed.Length != Length)
        {
            return false;
        }

        // The v2 fingerprint is computed first, and the v1 probe only runs when v2 does not match,
        // because || short-circuits. Both are recomputed on every call.
        return string.Equals(licensed, CurrentV2(), StringComparison.Ordinal)
            || string.Equals(licensed, CurrentV1(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Same PC if either fingerprint matches this machine — pre-v2 activations must not read as
    /// "different device" when Live Hardware and Stored show mixed v1/v2 forms.
    /// </summary>
    public static bool IsSamePhysicalDevice(string? a, string? b)
    {
        var left = Normalize(a);
        var right = Normalize(b);
        if (left.Length != Length || right.Length != Length)
        {
            return false;
        }

        // Identical normalised values count as the same device without probing this machine.
        if (string.Equals(left, right, StringComparison.Ordinal))
        {
            return true;
        }

        // Different values match only when both belong to this machine, for example the stored v1
        // form and the live v2 form of this PC. If only one of them is local, the result is false.
        var v1 = CurrentV1();
        var v2 = CurrentV2();
        var leftLocal = string.Equals(left, v1, StringComparison.Ordinal)
            || string.Equals(left, v2, StringComparison.Ordinal);
        var rightLocal = string.Equals(right, v1, StringComparison.Ordinal)
            || string.Equals(right, v2, StringComparison.Ordinal);
        return leftLocal && rightLocal;
    }

    /// <summary>Display form: ABCD-EFGH-... (32 chars in 8 groups of 4).</summary>
    public static string Format(string fingerprint) =>
        string.Join("-", Enumerable.Range(0, fingerprint.Length / 4).Select(i => fingerprint.Substring(i * 4, 4)));

    /// <summary>Strip dashes/spaces and case for comparison; keep only known Crockford characters.</summary>
    public static string Normalize(string? typed)
    {
        // Null yields the empty string, which every caller rejects through its length check.
        if (typed == null)
        {
            return "";
        }

        var sb = new StringBuilder(Length);
        // Upper-casing first lets lower-case input match the alphabet. Spaces, dashes and
        // underscores are dropped as separators.
        foreach (var raw in typed.ToUpperInvariant())
        {
            if (raw is ' ' or '-' or '_')
            {
                continue;
            }

            // Characters outside the alphabet, such as I, L, O or U, invalidate the whole input
            // instead of being mapped.
            if (Alphabet.Contains(raw))
            {
                sb.Append(raw);
                // Stops at 32 accepted characters, so anything after a complete fingerprint is
                // ignored. For example, a full fingerprint followed by '!' still normalises.
                if (sb.Length == Length)
                {
                    break;
                }
            }
            else
            {
                // Unknown character — treat as invalid format
                return "";
            }
        }

        // Fewer than 32 accepted characters yields empty.
        return sb.Length == Length ? sb.ToString() : "";
    }

    /// <summary>Evaluate current hardware signal quality (warnings, no fatal in v2 report).</summary>
    public static HardwareIdentityAssessment AssessCurrent()
    {
        var signals = CollectV2Signals();
        return Assess(signals);
    }

    /// <summary>
    /// Counts four primary signals: UUID, board serial, manufacturer and product. CPU and TPM are
    /// reported but never counted.
    /// </summary>
    public static HardwareIdentityAssessment Assess(HardwareSignals s)
    {
        var uuidOk = IsValidUuid(s.SystemUuid);
        var serialOk = IsValidBoardSerial(s.BoardSerial);
        var makerOk = IsMeaningful(s.BoardManufacturer);
        var productOk = IsMeaningful(s.BoardProduct);
        var cpuOk = IsMeaningful(s.CpuId);
        var primaryValid = 0;
        if (uuidOk)
        {
            primaryValid++;
        }

        if (serialOk)
        {
            primaryValid++;
        }

        if (makerOk)
        {
            primaryValid++;
        }

        if (productOk)
        {
            primaryValid++;
        }

        // Requires at least one unique identifier (UUID or serial) plus at least one other primary
        // signal. Manufacturer plus product gives a count of 2 but fails; UUID plus product
        // passes.
        var acceptable = (uuidOk || serialOk) && primaryValid >= 2;

        var notes = new List<string>();
        if (!uuidOk)
        {
            notes.Add("SMBIOS system UUID missing or generic.");
        }

        if (!serialOk)
        {
            notes.Add("Motherboard serial missing or placeholder.");
        }

        if (!makerOk)
        {
            notes.Add("Motherboard manufacturer missing.");
        }

        if (!productOk)
        {
            notes.Add("Motherboard product missing.");
        }

        // A missing TPM only adds a note and does not affect IsAcceptable.
        if (string.IsNullOrEmpty(s.TpmIdentity))
        {
            notes.Add("TPM supporting identity not available (optional).");
        }

        if (!acceptable)
        {
            notes.Add("Hardware identity quality is insufficient for silent activation — vendor review required.");
        }

        return new HardwareIdentityAssessment
        {
            Signals = s,
            UuidValid = uuidOk,
            BoardSerialValid = serialOk,
            BoardManufacturerPresent = makerOk,
            BoardProductPresent = productOk,
            CpuPresent = cpuOk,
            TpmPresent = !string.IsNullOrEmpty(s.TpmIdentity),
            PrimaryValidCount = primaryValid,
            IsAcceptable = acceptable,
            Notes = notes
        };
    }

    /// <summary>Collect v2 signals (Win32_* WMI). Test hook: <see cref="CollectV2Override"/>.</summary>
    public static HardwareSignals CollectV2Signals()
    {
        // An installed override replaces the live WMI probe here, and so also for Current,
        // CurrentV2, AssessCurrent and the match helpers.
        if (CollectV2Override != null)
        {
            return CollectV2Override();
        }

        return CollectV2Live();
    }

    private static string CollectV2Material() => FormatV2Material(CollectV2Signals());

    /// <summary>
    /// Builds the v2 hash input as key=value lines in a fixed order. Only signals that pass the
    /// validity tests are included, so placeholder firmware text never enters the fingerprint.
    /// </summary>
    internal static string FormatV2Material(HardwareSignals s)
    {
        var lines = new List<string>();
        if (IsValidUuid(s.SystemUuid))
        {
            lines.Add("uuid=" + NormalizeUuid(s.SystemUuid));
        }

        if (IsMeaningful(s.BoardManufacturer))
        {
            lines.Add("board_mfr=" + NormalizeToken(s.BoardManufacturer));
        }

        if (IsMeaningful(s.BoardProduct))
        {
            lines.Add("board_prod=" + NormalizeToken(s.BoardProduct));
        }

        if (IsValidBoardSerial(s.BoardSerial))
        {
            lines.Add("board_sn=" + NormalizeToken(s.BoardSerial));
        }

        if (IsMeaningful(s.CpuId))
        {
            lines.Add("cpu=" + NormalizeToken(s.CpuId));
        }

        if (!string.IsNullOrWhiteSpace(s.TpmIdentity))
        {
            lines.Add("tpm=" + NormalizeToken(s.TpmIdentity));
        }

        // When no signal passes, a fixed marker line is hashed instead, so every machine without
        // usable signals gets the same v2 fingerprint.
        if (lines.Count == 0)
        {
            lines.Add("hardware=unreliable");
        }

        // Lines are joined with \n and have no trailing newline. Changing the order, keys or
        // normalisation changes every v2 fingerprint already issued.
        return string.Join("\n", lines);
    }

    /// <summary>v1 probe — legacy software markers (also used in recovery verification).</summary>
    private static string CollectV1()
    {
        // An installed override replaces the whole v1 probe.
        if (CollectV1Override != null)
        {
            return CollectV1Override();
        }

        // The material includes user name and OS version string, so the v1 fingerprint changes
        // when either changes. Registry and volume lookups return marker text on failure instead
        // of throwing.
        return string.Join("\n",
            "machine=" + Environment.MachineName,
            "user=" + Environment.UserName,
            "os=" + Environment.OSVersion.VersionString,
            "guid=" + MachineGuid(),
            "vol=" + SystemDriveSerial(),
            "proc=" + Environment.ProcessorCount);
    }

    /// <summary>
    /// Each WmiFirst call runs its own query and returns empty on failure or off Windows, so a
    /// missing signal arrives as an empty string.
    /// </summary>
    private static HardwareSignals CollectV2Live()
    {
        var uuid = WmiFirst("Win32_ComputerSystemProduct", "UUID");
        var boardMaker = WmiFirst("Win32_BaseBoard", "Manufacturer");
        var boardProduct = WmiFirst("Win32_BaseBoard", "Product");
        var boardSerial = WmiFirst("Win32_BaseBoard", "SerialNumber");
        var cpu = WmiFirst("Win32_Processor", "ProcessorId");
        // When ProcessorId is blank, the processor name is used instead, and that value can be the
        // same on machines with the same CPU model.
        if (string.IsNullOrWhiteSpace(cpu))
        {
            cpu = WmiFirst("Win32_Processor", "Name");
        }

        var tpm = TryTpmSupportingIdentity();

        return new HardwareSignals
        {
            SystemUuid = uuid,
            BoardManufacturer = boardMaker,
            BoardProduct = boardProduct,
            BoardSerial = boardSerial,
            CpuId = cpu,
            TpmIdentity = tpm
        };
    }

    /// <summary>
    /// Combines the TPM manufacturer (text id, else numeric id) with the spec version, hashes them
    /// under a separate tag and returns the first 8 bytes as 16 upper-case hex characters. Returns
    /// empty when both values are blank or when anything throws.
    /// </summary>
    private static string TryTpmSupportingIdentity()
    {
        try
        {
            var man = WmiFirst("Win32_Tpm", "ManufacturerIdTxt");
            if (string.IsNullOrWhiteSpace(man))
            {
                man = WmiFirst("Win32_Tpm", "ManufacturerId");
            }

            var spec = WmiFirst("Win32_Tpm", "SpecVersion");
            if (string.IsNullOrWhiteSpace(man) && string.IsNullOrWhiteSpace(spec))
            {
                return "";
            }

            var raw = man + "|" + spec;
            return Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes("CyneDex tpm support v1\n" + raw)).AsSpan(0, 8));
        }
        catch
        {
            return "";
        }
    }

#pragma warning disable CA1416 // WMI queries run only on Windows at runtime
    /// <summary>
    /// Returns the trimmed value of the first instance whose property is non-blank, skipping blank
    /// instances. Returns empty off Windows, on any exception, or when no instance has a value.
    /// </summary>
    private static string WmiFirst(string className, string property)
    {
        if (!OperatingSystem.IsWindows())
        {
            return "";
        }

        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {className}");
            foreach (ManagementBaseObject item in searcher.Get())
            {
                // Each result object is disposed, including the one returned from early.
                using (item)
                {
                    var value = item[property]?.ToString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value.Trim();
                    }
                }
            }
        }
        catch
        {
            // WMI unavailable — assessment will mark invalid
        }

        return "";
    }
#pragma warning restore CA1416

    /// <summary>
    /// Strips braces, dashes and spaces and upper-cases the rest. It then requires exactly 32
    /// characters that parse as an N-format GUID.
    /// </summary>
    public static bool IsValidUuid(string? uuid)
    {
        if (string.IsNullOrWhiteSpace(uuid))
        {
            return false;
        }

        var norm = NormalizeUuid(uuid);
        if (norm.Length != Length)
        {
            return false;
        }

        // All-zero and all-F values are firmware placeholders, not identities.
        if (norm == "00000000000000000000000000000000"
            || norm == "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF")
        {
            return false;
        }

        // Degenerate "all same nibble" patterns
        if (norm.Distinct().Count() <= 2 && norm.All(c => c == '0' || c == 'F' || c == 'f'))
        {
            if (norm.All(c => c == '0') || norm.All(c => c == 'F' || c == 'f'))
            {
                return false;
            }
        }

        // The parse rejects non-hex characters, for example a 32-character value containing 'G'.
        return Guid.TryParseExact(norm, "N", out _);
    }

    /// <summary>
    /// Applies IsMeaningful first, then rejects further placeholders: short words, a lone 0 or 1,
    /// OEM fill-in phrases, values made only of zeros or only of F, and anything shorter than 4
    /// characters after trimming.
    /// </summary>
    public static bool IsValidBoardSerial(string? serial)
    {
        if (!IsMeaningful(serial))
        {
            return false;
        }

        var s = serial!.Trim();
        var lower = s.ToLowerInvariant();
        if (lower is "none" or "null" or "n/a" or "na" or "unknown" or "0" or "1")
        {
            return false;
        }

        // OEM placeholders
        if (lower.Contains("o.e.m", StringComparison.Ordinal)
            || lower.Contains("oem", StringComparison.Ordinal))
        {
            // A mention of OEM alone is allowed. It is rejected only together with 'filled' or 'to
            // be'.
            if (lower.Contains("filled", StringComparison.Ordinal)
                || lower.Contains("to be", StringComparison.Ordinal))
            {
                return false;
            }
        }

        if (s.All(c => c == '0')
            || s.All(c => c == 'F' || c == 'f'))
        {
            return false;
        }

        // For example, 'A1B' fails on length while 'A1B2' passes.
        return s.Length >= 4;
    }

    /// <summary>
    /// Comparison is case-insensitive after trimming. Blank values, common firmware placeholders
    /// and anything starting with 'to be filled' are rejected.
    /// </summary>
    public static bool IsMeaningful(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }
        var t = value.Trim().ToLowerInvariant();
        if (t is "none" or "null" or "n/a" or "na" or "unknown"
            or "default string" or "system serial number"
            or "system manufacturer" or "system product name"
            or "to be filled by o.e.m.")
        {
            return false;
        }

        return !t.StartsWith("to be filled", StringComparison.Ordinal);
    }

    /// <summary>
    /// Does not check characters; IsValidUuid does that after the length test.
    /// </summary>
    private static string NormalizeUuid(string uuid)
    {
        var sb = new StringBuilder(Length);
        foreach (char c in uuid)
        {
            if (c is ' ' or '-' or '{' or '}')
            {
                continue;
            }

            sb.Append(char.ToUpperInvariant(c));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Collapses every run of whitespace to one space and upper-cases the result, so ' abc  Def '
    /// and 'ABC DEF' give the same material.
    /// </summary>
    private static string NormalizeToken(string value) =>
        string.Join(' ', value.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            .ToUpperInvariant();

    /// <summary>
    /// Reads MachineGuid from HKLM. Returns distinct marker strings off Windows, when the key or
    /// value is absent, and on exceptions.
    /// </summary>
    private static string MachineGuid()
    {
        if (!OperatingSystem.IsWindows())
        {
            return "n/a";
        }

        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid")?.ToString() ?? "missing";
        }
        catch
        {
            return "unavailable";
        }
    }

    /// <summary>
    /// Returns the serial of the volume that holds the system directory as 8 upper-case hex digits.
    /// Uses C:\ when no root is found and returns 'unknown' on failure.
    /// </summary>
    private static string SystemDriveSerial()
    {
        try
        {
            if (GetVolumeInformation(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\",
                null, 0, out var serial, out _, out _, null, 0))
            {
                return serial.ToString("X8");
            }
        }
        catch
        {
        }

        return "unknown";
    }

    /// <summary>
    /// Only the volume serial output is used; the null name buffers with size 0 skip the name
    /// fields.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformation(
        string rootPathName,
        StringBuilder? volumeNameBuffer,
        int volumeNameSize,
        out uint volumeSerialNumber,
        out uint maximumComponentLength,
        out uint fileSystemFlags,
        StringBuilder? fileSystemNameBuffer,
        int fileSystemNameSize);

    /// <summary>
    /// Reads the digest as a bit stream, most significant bit first, taking 5 bits per character.
    /// Character 1, for example, uses bits 5 to 9: the low 3 bits of byte 0 and the top 2 bits of
    /// byte 1. The data must hold at least characters×5/8 bytes, which is 20 bytes for 32
    /// characters.
    /// </summary>
    private static string Encode(byte[] data, int characters)
    {
        var sb = new char[characters];
        for (var i = 0; i < characters; i++)
        {
            // 5 bits of hash per output character
            var bits = 0;
            for (var b = i * 5; b < i * 5 + 5; b++)
            {
                // b/8 selects the byte and 7 - b%8 selects the bit within it, counting from the
                // most significant end.
                bits = (bits << 1) | ((data[b / 8] >> (7 - (b % 8))) & 1);
            }

            // Five bits are always below 32, so the mask only guards the index.
            sb[i] = Alphabet[bits & 31];
        }

        return new string(sb);
    }
}
