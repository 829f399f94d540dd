/*
 * Sorts catalog items into report order by chaining integer ranks: category, section, antigen
 * prefix, dilution number, explicit or built-in line position, code text, then optional id. Known
 * labels and codes map to small numbers, and unknown ones map to a default (50 or 100) that sorts
 * after most known values. CategoryRank reuses SectionRank and IsUrinePart, so their label words
 * must stay in step.
 */
namespace Belvirel.Data;

/// <summary>
/// Catalog ordering — category → panel/section → antigen → line.
/// </summary>
internal static class CatalogOrder
{
    /// <summary>
    /// Selectors run only when the result is enumerated. The IOrderedEnumerable return lets callers
    /// append more ThenBy keys, and id breaks ties between equal codes.
    /// </summary>
    public static IOrderedEnumerable<T> Sort<T>(
        IEnumerable<T> items,
        Func<T, string> category,
        Func<T, string> section,
        Func<T, string> code,
        Func<T, long>? id = null,
        Func<T, int>? sortOrder = null)
    {
        var ordered = items
            .OrderBy(t => CategoryRank(category(t)))
            .ThenBy(t => SectionRank(section(t), category(t)))
            .ThenBy(t => AntigenRank(code(t)))
            .ThenBy(t => DilutionRank(code(t)))
            .ThenBy(t =>
            {
                // A positive sortOrder overrides LineRank; a null selector, zero or a negative
                // value falls back to it. They share one key, so sortOrder 3 ties with LineRank 3.
                var o = sortOrder?.Invoke(t) ?? 0;
                return o <= 0 ? LineRank(code(t)) : o;
            })
            .ThenBy(t => code(t), StringComparer.OrdinalIgnoreCase);
        return id is null ? ordered : ordered.ThenBy(t => id(t));
    }

    public static int CategoryRank(string category)
    {
        var c = (category ?? "").Trim();
        if (c.Contains("Hematology", StringComparison.OrdinalIgnoreCase)
            || c.Contains("Complete Blood Count", StringComparison.OrdinalIgnoreCase)
            || c.Contains("(CBC)", StringComparison.OrdinalIgnoreCase))
            return 5;
        // Urine parts rank 10 plus their section rank: "Physical Examination" gives 11 and
        // "Microscopic Examination" 13. "Urine Physical Examination" fails SectionRank's
        // StartsWith checks and gives 60.
        if (IsUrinePart(c))
            return 10 + SectionRank(c, c);
        if (c.Contains("Widal", StringComparison.OrdinalIgnoreCase)) return 20;
        if (c.Contains("Brucella", StringComparison.OrdinalIgnoreCase)) return 21;
        if (c.Contains("Stool", StringComparison.OrdinalIgnoreCase)) return 30;
        if (c.Contains("Semen", StringComparison.OrdinalIgnoreCase)) return 31;
        if (c.Contains("Blood Bank", StringComparison.OrdinalIgnoreCase)) return 15;
        return 100;
    }

    /// <summary>
    /// A blank section falls back to the category. Ranks overlap across panels (Physical and CBC
    /// Main both give 1), which works because CategoryRank has already separated them; Remarks at
    /// 90 follows unrecognised sections at 50.
    /// </summary>
    public static int SectionRank(string section, string category)
    {
        var label = string.IsNullOrWhiteSpace(section) ? category : section;
        label = (label ?? "").Trim();

        if (label.StartsWith("Physical", StringComparison.OrdinalIgnoreCase)
            || label.StartsWith("Macroscopic", StringComparison.OrdinalIgnoreCase))
            return 1;
        if (label.StartsWith("Chemical", StringComparison.OrdinalIgnoreCase)) return 2;
        if (label.StartsWith("Microscopic", StringComparison.OrdinalIgnoreCase)) return 3;
        if (label.Equals("CBC Main", StringComparison.OrdinalIgnoreCase)
            || label.Equals("Complete Blood Count", StringComparison.OrdinalIgnoreCase))
            return 1;
        if (label.StartsWith("Differential", StringComparison.OrdinalIgnoreCase)) return 2;
        if (label.Equals("CBC Indices", StringComparison.OrdinalIgnoreCase)) return 3;
        if (label.Equals("Remarks", StringComparison.OrdinalIgnoreCase)) return 90;
        return 50;
    }

    public static int AntigenRank(string code)
    {
        if (code.StartsWith("W-TO-", StringComparison.OrdinalIgnoreCase)) return 1;
        if (code.StartsWith("W-TH-", StringComparison.OrdinalIgnoreCase)) return 2;
        if (code.StartsWith("B-BA-", StringComparison.OrdinalIgnoreCase)) return 3;
        if (code.StartsWith("B-BM-", StringComparison.OrdinalIgnoreCase)) return 4;
        return 100;
    }

    /// <summary>
    /// Parses the text after the last hyphen, so "W-TO-160" gives 160 and sorts after "W-TO-80"
    /// numerically. "T-TLC", "T-RDW-SD", a trailing hyphen or no hyphen give 0.
    /// </summary>
    public static int DilutionRank(string code)
    {
        var lastHyphen = code.LastIndexOf('-');
        if (lastHyphen < 0 || lastHyphen == code.Length - 1) return 0;
        return int.TryParse(code[(lastHyphen + 1)..], out var n) ? n : 0;
    }

    public static int LineRank(string code)
    {
        // Numbers restart per group (CBC main, differential, indices, urine, semen) and rely on
        // earlier keys to keep groups apart. Unknown codes get 100, and SE-REM gets 900 so it
        // stays after them.
        return code.ToUpperInvariant() switch
        {
            "T-TLC" => 1,
            "T-RBC" => 2,
            "T-HB" => 3,
            "T-HCT" => 4,
            "T-MCV" => 5,
            "T-MCH" => 6,
            "T-MCHC" => 7,
            "T-PLT" => 8,
            "T-ABS-L" => 1,
            "T-LYMPH" => 2,
            "T-ABS-M" => 3,
            "T-MONO" => 4,
            "T-ABS-N" => 5,
            "T-NEUT" => 6,
            "T-ABS-E" => 7,
            "T-EOS" => 8,
            "T-ABS-B" => 9,
            "T-BASO" => 10,
            "T-RDW" => 1,
            "T-RDW-SD" => 2,
            "T-PCT" => 3,
            "T-MPV" => 4,
            "T-PDW" => 5,
            "U-WBC" => 1,
            "U-RBC" => 2,
            "U-EPI" => 3,
            "U-CAST" => 4,
            "U-CRY" => 5,
            "U-BAC" => 6,
            "U-AMO" => 7,
            "U-MISC" => 8,
            "U-MUC" => 9,
            "SE-COUNT" => 1,
            "SE-TMOT" => 2,
            "SE-PMOT" => 3,
            "SE-MORPH" => 4,
            "SE-VITAL" => 5,
            "SE-WBC" => 6,
            "SE-AGGL" => 7,
            "SE-REM" => 900,
            _ => 100
        };
    }

    /// <summary>
    /// Uses Contains, unlike SectionRank's StartsWith, so labels with text before the phrase also
    /// count as urine parts.
    /// </summary>
    public static bool IsUrinePart(string category)
        => category.Contains("Physical Examination", StringComparison.OrdinalIgnoreCase)
           || category.Contains("Macroscopic", StringComparison.OrdinalIgnoreCase)
           || category.Contains("Chemical Examination", StringComparison.OrdinalIgnoreCase)
           || category.Contains("Microscopic Examination", StringComparison.OrdinalIgnoreCase);
}
