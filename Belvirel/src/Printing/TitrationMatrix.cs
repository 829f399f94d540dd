using Belvirel.Data;

namespace Belvirel.Printing;

/// <summary>
/// Detection rule for the 6-dilution × 2-antigen result grid used by the Widal and
/// Brucella test families, independent of any single UI or report.
/// </summary>
internal static class TitrationMatrix
{
    /// <summary>Standard serial-dilution column order shared by every Widal/Brucella test.</summary>
    public static readonly int[] Dilutions = { 20, 40, 80, 160, 320, 640 };

    /// <summary>
    /// Widal and Brucella category match. Returning false sends a category through
    /// the normal result table unchanged.
    /// </summary>
    public static bool IsMatrixCategory(string category)
        => category.Contains("Widal", StringComparison.OrdinalIgnoreCase)
        || category.Contains("Brucella", StringComparison.OrdinalIgnoreCase);

    /// <summary>True for the four test code prefixes this grid knows how to lay out: Widal's
    /// S.Typhi O/H antigens and Brucella's BA/BM antigens.</summary>
    public static bool IsMatrixCode(string code)
        => code.StartsWith("W-TO-", StringComparison.OrdinalIgnoreCase)
        || code.StartsWith("W-TH-", StringComparison.OrdinalIgnoreCase)
        || code.StartsWith("B-BA-", StringComparison.OrdinalIgnoreCase)
        || code.StartsWith("B-BM-", StringComparison.OrdinalIgnoreCase);

    /// <summary>Row label for a matrix test.</summary>
    public static string AntigenLabel(string code)
    {
        // The four prefixes cannot overlap, so check order does not matter. Any other code is
        // returned as its own label.
        if (code.StartsWith("W-TO-", StringComparison.OrdinalIgnoreCase)) return "S.Typhi O";
        if (code.StartsWith("W-TH-", StringComparison.OrdinalIgnoreCase)) return "S.Typhi H";
        if (code.StartsWith("B-BA-", StringComparison.OrdinalIgnoreCase)) return "BA";
        if (code.StartsWith("B-BM-", StringComparison.OrdinalIgnoreCase)) return "BM";
        return code;
    }

    /// <summary>Dilution number parsed off the end of the code (e.g. "-80" -> 80), or null if none.</summary>
    public static int? DilutionOf(string code)
    {
        // Only the text after the last dash is parsed. "W-TO-80" gives 80. "W-TO-" and "W-TO-1:80"
        // both give null.
        var dash = code.LastIndexOf('-');
        if (dash < 0 || dash == code.Length - 1) return null;
        return int.TryParse(code[(dash + 1)..], out var d) ? d : null;
    }

    /// <summary>Normalise agglutination mark: "+ / ++ / +++ / ++++" -> "+", "- / negative / non-reactive" -> "-", other text left as-is (max 3 chars).</summary>
    public static string NormalizeMark(string result)
    {
        // A null result is treated as empty.
        var t = (result ?? "").Trim();
        if (t.Length == 0) return "";
        // Every plus grade collapses to "+", so the strength of agglutination is not kept.
        if (t is "+" or "++" or "+++" or "++++") return "+";
        if (string.Equals(t, "positive", StringComparison.OrdinalIgnoreCase)
            || string.Equals(t, "pos", StringComparison.OrdinalIgnoreCase)
            || string.Equals(t, "reactive", StringComparison.OrdinalIgnoreCase)) return "+";
        // En and em dashes count as a minus as well.
        if (t is "-" or "–" or "—") return "-";
        if (string.Equals(t, "negative", StringComparison.OrdinalIgnoreCase)
            || string.Equals(t, "neg", StringComparison.OrdinalIgnoreCase)
            || string.Equals(t, "non reactive", StringComparison.OrdinalIgnoreCase)
            || string.Equals(t, "non-reactive", StringComparison.OrdinalIgnoreCase)) return "-";
        // Any other text keeps only its first 3 characters, for example "weak" becomes "wea".
        return t.Length > 3 ? t[..3] : t;
    }

    /// <summary>
    /// Builds antigen rows (ordered O-H-BA-BM) of dilution→mark from whatever matrix
    /// tests this group actually contains. Missing dilution cells are simply absent
    /// from the dictionary.
    /// Returns empty when no matrix tests are present in the group.
    /// </summary>
    public static IReadOnlyList<(string Antigen, Dictionary<int, string> ByDilution)>
        Rows(IEnumerable<OrderTest> tests)
    {
        var order = new List<string>();
        var map = new Dictionary<string, Dictionary<int, string>>(StringComparer.OrdinalIgnoreCase);
        // Non-matrix tests in the group are ignored.
        foreach (var t in tests.Where(t => IsMatrixCode(t.Code)))
        {
            var antigen = AntigenLabel(t.Code);
            var dil = DilutionOf(t.Code);
            // A matrix code with no trailing number is dropped and creates no row.
            if (dil is null) continue;
            // A row is created on the first test of an antigen even if it has no result, so it can
            // appear with an empty dictionary.
            if (!map.TryGetValue(antigen, out var byDil)) { byDil = new Dictionary<int, string>(); map[antigen] = byDil; order.Add(antigen); }
            // If two tests share an antigen and dilution, the later one wins. Dilutions outside
            // the Dilutions list are stored too.
            if (t.HasResult) byDil[dil.Value] = NormalizeMark(t.Result);
        }
        // The fixed O, H, BA, BM order replaces first-seen order.
        return order.OrderBy(a => a switch { "S.Typhi O" => 1, "S.Typhi H" => 2, "BA" => 3, "BM" => 4, _ => 50 })
            .Select(a => (a, map[a])).ToList();
    }
}
