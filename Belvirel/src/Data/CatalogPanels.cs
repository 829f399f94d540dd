/*
 * Defines fixed combined panels that group lab tests by code, and the row model for a catalog
 * list. Each panel pairs display labels with a code predicate; Match tries panels in the order of
 * All and returns the first hit or null. CatalogRow wraps a single test, a multi-test package or a
 * panel with its member tests, deriving each display column from whichever it holds.
 */
namespace Belvirel.Data;

/// <summary>
/// Combined catalog panels.
/// </summary>
internal sealed class CatalogPanelDef
{
    public CatalogPanelDef(string key, string code, string name, string categoryLabel, Func<LabTest, bool> matches)
    {
        Key = key;
        Code = code;
        Name = name;
        CategoryLabel = categoryLabel;
        _matches = matches;
    }

    public string Key { get; }
    public string Code { get; }
    public string Name { get; }
    public string CategoryLabel { get; }
    private readonly Func<LabTest, bool> _matches;

    public bool Matches(LabTest test) => _matches(test);
}

internal static class CatalogPanels
{
    /// <summary>
    /// Holds the same 23 codes that LineRank orders; a code added here without a LineRank entry
    /// sorts at 100.
    /// </summary>
    public static readonly HashSet<string> CbcCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "T-TLC", "T-RBC", "T-HB", "T-HCT", "T-MCV", "T-MCH", "T-MCHC", "T-PLT",
        "T-ABS-L", "T-LYMPH", "T-ABS-M", "T-MONO", "T-ABS-N", "T-NEUT", "T-ABS-E", "T-EOS", "T-ABS-B", "T-BASO",
        "T-RDW", "T-RDW-SD", "T-PCT", "T-MPV", "T-PDW",
    };

    public static readonly CatalogPanelDef Cbc = new(
        "cbc", "CBC", "CBC Test", "Complete Blood Count (CBC)",
        t => CbcCodes.Contains(t.Code));

    public static readonly CatalogPanelDef Urine = new(
        "urine", "UA", "Urine Analysis", "Urine R/E",
        t => t.Code.StartsWith("U-", StringComparison.OrdinalIgnoreCase));

    public static readonly CatalogPanelDef Semen = new(
        "semen", "SEMEN", "Semen Analysis", "Semen Analysis",
        t => t.Code.StartsWith("SE-", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// SE- codes also start with S-, so this exclusion keeps semen tests out of the stool panel.
    /// </summary>
    public static readonly CatalogPanelDef Stool = new(
        "stool", "STOOL", "Stool Analysis", "Stool Routine Examination",
        t => t.Code.StartsWith("S-", StringComparison.OrdinalIgnoreCase)
             && !t.Code.StartsWith("SE-", StringComparison.OrdinalIgnoreCase));

    public static readonly CatalogPanelDef Widal = new(
        "widal", "WIDAL", "Widal Test", "Widal Test",
        t => t.Code.StartsWith("W-", StringComparison.OrdinalIgnoreCase));

    public static readonly CatalogPanelDef Brucella = new(
        "brucella", "BRUC", "Brucella Test", "Brucella Test",
        t => t.Code.StartsWith("B-BA", StringComparison.OrdinalIgnoreCase)
             || t.Code.StartsWith("B-BM", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The prefixes and CBC codes are disjoint, so at most one panel matches; this order decides
    /// the winner only if predicates come to overlap.
    /// </summary>
    public static IReadOnlyList<CatalogPanelDef> All { get; } = [Cbc, Urine, Semen, Stool, Widal, Brucella];

    public static CatalogPanelDef? Match(LabTest test)
        => All.FirstOrDefault(p => p.Matches(test));

    /// <summary>
    /// A blank search matches every panel; otherwise it needs a case-insensitive substring of the
    /// name, code or category label, so "cbc" finds the CBC panel.
    /// </summary>
    public static bool MatchesSearch(CatalogPanelDef def, string search)
    {
        if (string.IsNullOrWhiteSpace(search)) return true;
        return def.Name.Contains(search, StringComparison.OrdinalIgnoreCase)
               || def.Code.Contains(search, StringComparison.OrdinalIgnoreCase)
               || def.CategoryLabel.Contains(search, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Factories set exactly one source and the private init setters keep it fixed; Display properties
/// check multi-test, then panel, then fall back to the test.
/// </summary>
internal sealed class CatalogRow
{
    public LabTest? Test { get; private init; }
    public CatalogPanelDef? Panel { get; private init; }
    public Package? MultiTest { get; private init; }
    public IReadOnlyList<LabTest> Parameters { get; private init; } = Array.Empty<LabTest>();

    public bool IsPanel => Panel is not null;
    public bool IsMultiTest => MultiTest is not null;

    public static CatalogRow FromTest(LabTest test) => new() { Test = test };

    public static CatalogRow FromMultiTest(Package multiTest) => new() { MultiTest = multiTest };

    public static CatalogRow FromPanel(CatalogPanelDef panel, IReadOnlyList<LabTest> parameters)
        => new() { Panel = panel, Parameters = parameters };

    public string DisplayCode => IsMultiTest ? MultiTest!.Code : IsPanel ? Panel!.Code : Test!.Code;
    public string DisplayName => IsMultiTest ? MultiTest!.Name : IsPanel ? Panel!.Name : Test!.Name;
    public string DisplayCategory => IsMultiTest ? MultiTest!.CategoryName : IsPanel ? Panel!.CategoryLabel : Test!.Category;
    /// <summary>
    /// Aggregates show a member count, e.g. a panel holding all 23 CBC tests reads "23 parameters".
    /// </summary>
    public string DisplaySection => IsMultiTest
        ? $"{MultiTest!.TestIds.Count} parameters"
        : IsPanel
            ? $"{Parameters.Count} parameters"
            : Test!.Section;
    public string DisplayMethod => IsMultiTest || IsPanel ? "—" : Test!.Method;
    public string DisplayUnit => IsMultiTest || IsPanel ? "—" : Test!.Unit;
    public string DisplayRange => IsMultiTest || IsPanel ? "Open to manage" : Test!.RangeDisplay;
    /// <summary>
    /// A panel's price sums its parameters (100, 150 and 250 give 500; none give 0); a package uses
    /// its own price.
    /// </summary>
    public decimal DisplayPrice => IsMultiTest ? MultiTest!.Price : IsPanel ? Parameters.Sum(p => p.Price) : Test!.Price;
    /// <summary>
    /// An empty panel is inactive since Any finds no parameter.
    /// </summary>
    public bool DisplayActive => IsMultiTest ? MultiTest!.Active : IsPanel ? Parameters.Any(p => p.Active) : Test!.Active;
}
