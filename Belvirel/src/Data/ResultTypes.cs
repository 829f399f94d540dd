namespace Belvirel.Data;

/// <summary>
/// The shapes a test result can take, as controlled codes, so that each result
/// resolves to one canonical type.
/// </summary>
internal static class ResultTypes
{
    public const string Text = "text";          // free text
    public const string Numeric = "numeric";    // a number
    public const string PosNeg = "posneg";      // Positive / Negative
    public const string Dropdown = "dropdown";  // lab-defined options (result_options)
    public const string Titer = "titer";        // + / -
    public const string Checkbox = "checkbox"; // Yes / No

    public static readonly (string Code, string Label)[] All =
    [
        (Text, "Text"),
        (Numeric, "Numeric"),
        (PosNeg, "Positive / Negative"),
        (Dropdown, "Dropdown / Select"),
        (Titer, "Titer (+ / -)"),
        (Checkbox, "Checkbox"),
    ];

    /// Accepts the old 'select' spelling as well, so nothing has to be migrated.
    public static string Normalize(string? value) => (value ?? "").Trim().ToLowerInvariant() switch
    {
        Numeric or "number" => Numeric,
        PosNeg or "pos_neg" or "positive_negative" => PosNeg,
        Dropdown or "select" or "list" => Dropdown,
        Titer or "titre" => Titer,
        Checkbox or "check" => Checkbox,
        _ => Text,
    };

    /// <summary>
    /// Normalize maps null, blank and unknown values to Text, so every input resolves to a code
    /// listed in All. An unmatched lookup would give the default tuple, whose Label is null.
    /// </summary>
    public static string Display(string? value) =>
        All.FirstOrDefault(a => a.Code == Normalize(value)).Label ?? "Text";

    /// <summary>
    /// The fixed choices for a result type. Dropdown is the catch-all for anything
    /// the lab defines itself; every other controlled type has an intrinsic set.
    /// </summary>
    public static IReadOnlyList<string> OptionsFor(LabTest test) => Normalize(test.ResultType) switch
    {
        PosNeg => ["Positive", "Negative"],
        Titer => ["+", "-"],
        Checkbox => ["Yes", "No"],
        Dropdown => ParseOptions(test.ResultOptions),
        _ => [],
    };

    public static IReadOnlyList<string> ParseOptions(string? raw)
    {
        // Null, empty or whitespace-only text yields no options.
        if (string.IsNullOrWhiteSpace(raw)) return [];
        // Any of '|', ';' or a line break separates options. Of duplicates differing only in case,
        // the first spelling is kept: "Pos | neg;POS" gives ["Pos", "neg"].
        return raw.Split(['|', ';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// ParseOptions splits this output back into the same list, unless an option contains ';' or a
    /// line break.
    /// </summary>
    public static string JoinOptions(IEnumerable<string> options) =>
        string.Join(" | ", options.Select(o => o.Trim()).Where(o => o.Length > 0));
}
