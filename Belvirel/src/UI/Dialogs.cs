/*
 * Holds the add/edit dialog for catalog tests, a window that manages the tests belonging to one
 * reporting panel, and an editor for custom parameter definitions. TestDialog also exposes static
 * helpers: the result-type list, range text boxes, limit formatting and limit parsing.
 * ParameterEditDialog reuses them, so both forms accept and show reference limits the same way.
 * PanelParametersDialog reads and changes tests through the Store, opens TestDialog for edits and
 * reloads its grid after each change. A test is written to the Store only from TestDialog's Save;
 * ParameterEditDialog changes its definition object in memory.
 */
using Microsoft.Data.Sqlite;
using Belvirel.Data;

namespace Belvirel.UI;

// ===== Test dialog ================================================================

// The full test record: reference range (general plus female), options for dropdown
// results, a default or prefilled value and a method.
internal sealed class TestDialog : DialogBase
{
    /// <summary>
    /// The Key is what gets stored as the result type, and the Label is what the user sees. The
    /// array order is the order shown in both result-type combos.
    /// </summary>
    internal static readonly ResultTypeItem[] ResultTypeItems =
    [
        new("text", "Text (Free text / qualitative)"),
        new("numeric", "Numeric (with reference range)"),
        new("posneg", "Positive / Negative"),
        new("dropdown", "Dropdown / Select Options"),
        new("titer", "Titer (+ / -)"),
        new("checkbox", "Checkbox (Yes / No)")
    ];

    internal sealed record ResultTypeItem(string Key, string Label)
    {
        /// <summary>
        /// Returning Label makes list controls show the readable text rather than the record's
        /// default text.
        /// </summary>
        public override string ToString() => Label;
    }

    // A blank box means the ends are open, so a value above or below the limit still matches.
    internal static TextBox RangeBox() => new()
    {
        Width = 90,
        MaxLength = 15,
        Margin = new Padding(0)
    };

    /// <summary>
    /// Places the low box, a muted "to" label and the high box in one non-wrapping row, so a range
    /// reads as "low to high" on a single line.
    /// </summary>
    internal static FlowLayoutPanel RangeRow(TextBox low, TextBox high)
    {
        FlowLayoutPanel row = new() { AutoSize = true, WrapContents = false };
        row.Controls.Add(low);
        row.Controls.Add(new Label
        {
            Text = "to",
            AutoSize = true,
            ForeColor = Theme.Muted,
            Margin = new Padding(8, 4, 8, 0)
        });
        row.Controls.Add(high);
        return row;
    }

    /// <summary>
    /// A missing limit becomes an empty box, which Read turns back into null, so an open end
    /// survives an edit unchanged.
    /// </summary>
    internal static string LimitText(decimal? value) => value is null ? "" : Ranges.Num(value.Value);

    // Empty means open, anything else has to be a plain number.
    internal static bool Read(TextBox box, out decimal? value)
    {
        // Null is set first so that both the empty case and the failure case leave value null.
        value = null;
        string text = box.Text.Trim();
        if (text.Length == 0)
        {
            return true;
        }

        // Only a leading sign and a decimal point are allowed, and the invariant culture is used.
        // So "-3.5" and "11000" parse, but "1,000", "1e3" and "3,5" fail. Surrounding spaces were
        // already trimmed.
        if (!decimal.TryParse(text, System.Globalization.NumberStyles.AllowLeadingSign
            | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out decimal number))
        {
            return false;
        }

        value = number;
        return true;
    }

    private readonly TextBox _code;
    private readonly TextBox _name;
    private readonly ComboBox _category;
    private readonly ComboBox _specimen;
    private readonly TextBox _section;
    private readonly ComboBox _resultType;
    private readonly TextBox _method;
    private readonly TextBox _unit;
    /// <summary>
    /// _low and _high hold the general range. The female pair below is read and stored separately
    /// as RefLowFemale and RefHighFemale.
    /// </summary>
    private readonly TextBox _low;
    private readonly TextBox _high;
    private readonly TextBox _lowFemale;
    private readonly TextBox _highFemale;
    private readonly TextBox _refText;
    private readonly TextBox _defaultResult;
    private readonly TextBox _resultOptions;
    private readonly NumericUpDown _price;
    private readonly CheckBox _active;

    /// <summary>
    /// A null test means a new record. Then the fields start empty, Price starts at 0, Active
    /// starts checked and the saved Id is 0.
    /// </summary>
    public TestDialog(Store store, LabTest? test)
        : base(test is null ? "Add New Test" : "Edit Test", 700, 560)
    {
        FormGrid grid = new(140);
        _code = grid.Text("Test Code", test?.Code ?? "", 8, true);
        _name = grid.Text("Test Name", test?.Name ?? "", 80, true);

        // The internal category is left out of the choices. When nothing is selected, Save stores
        // a CategoryId of 0.
        _category = grid.Combo("Category", store.ListCategories().Where(c => c.Id != Store.InternalCategoryId), c => c.Name,
            selected: c => c.Id == test?.CategoryId);
        _specimen = grid.Combo("Sample Type", store.ListSpecimens(), s => s.Name, true);
        // The stored sample type is written into the combo's Text rather than picked from the
        // list. Save reads it back from Text, trimmed.
        _specimen.Text = test?.Specimen ?? "";
        _section = grid.Text("Section / Department", test?.Section ?? "", 60);

        _resultType = grid.Combo("Result Type", ResultTypeItems, i => i.Label, selected: i => i.Key == test?.ResultType);
        _unit = grid.Text("Units", test?.Unit ?? "", 30);
        // The boxes are assigned inside the call, so the readonly fields are set in the
        // constructor as the row is built.
        grid.AddRow("Reference Range", RangeRow(_low = RangeBox(), _high = RangeBox()));
        _lowFemale = new TextBox { Width = 90, MaxLength = 15, Margin = new Padding(0) };
        _highFemale = new TextBox { Width = 90, MaxLength = 15, Margin = new Padding(0) };
        grid.AddRow("Female Reference Range", RangeRow(_lowFemale, _highFemale));
        _low.Text = LimitText(test?.RefLow);
        _high.Text = LimitText(test?.RefHigh);
        _lowFemale.Text = LimitText(test?.RefLowFemale);
        _highFemale.Text = LimitText(test?.RefHighFemale);
        _method = grid.Text("Method", test?.Method ?? "", 100);

        _refText = grid.Multi("Reference Text", test?.RefText ?? "", 900, "Typed as written on the report. Leave empty for a general test.", 46, Theme.Muted);
        _defaultResult = grid.Text("Default / Prefilled Result", test?.DefaultResult ?? "", 900,
            "Written on a result sheet for the analyst to read or edit. Leave empty for no text.", Theme.Muted);
        _resultOptions = grid.Text("Result Options", test?.ResultOptions ?? "", 4000,
            "One choice per line, or separated by commas. These become dropdown options or checkboxes.", Theme.Muted);
        // AddToggle returns the money box through _price. That out assignment is what sets the
        // readonly field.
        grid.AddToggle(Ui.MoneyBox(160, test?.Price ?? 0), out _price);
        grid.AddCheck("Active (shown on result sheets)", test?.Active ?? true, out _active);
        Body.Controls.Add(grid);

        // Enables the options box only while the dropdown key is selected. The handler runs only
        // when the selection changes.
        _resultType.SelectedIndexChanged += (_, _) =>
        {
            string? kind = (_resultType.SelectedItem as ResultTypeItem)?.Key;
            _resultOptions.Enabled = kind == "dropdown";
        };

        bool dirty = false;
        bool saving = false;

        // Starts as null because Save is declared before the button exists, so Save checks for
        // null before touching it.
        Button? saveBtn = null;

        // Returns true only when the Store call succeeded. In that case it also shows a message
        // and sets DialogResult to OK.
        bool Save()
        {
            // A second press while a save is in progress returns at once. The flag is cleared
            // again in finally.
            if (saving)
            {
                return false;
            }

            saving = true;
            if (saveBtn is not null)
            {
                saveBtn.Enabled = false;
            }

            try
            {
                // The four limits are read in order and stop at the first bad box. No record is
                // built unless all four parse.
                if (!Read(_low, out decimal? low) || !Read(_high, out decimal? high)
                    || !Read(_lowFemale, out decimal? lowFemale) || !Read(_highFemale, out decimal? highFemale))
                {
                    Ui.Warn(this, "Reference range values must be plain numbers, for example 3.5 or 11000.");
                    return false;
                }

                // Fields fall back to defaults when nothing is chosen: Id 0 for a new test,
                // category 0, and result type "text".
                LabTest edited = new()
                {
                    Id = test?.Id ?? 0,
                    Code = _code.Text,
                    Name = _name.Text,
                    CategoryId = (_category.SelectedItem as Category)?.Id ?? 0,
                    Specimen = _specimen.Text.Trim(),
                    Section = _section.Text,
                    ResultType = (_resultType.SelectedItem as ResultTypeItem)?.Key ?? "text",
                    Method = _method.Text,
                    Unit = _unit.Text,
                    RefLow = low,
                    RefHigh = high,
                    RefLowFemale = lowFemale,
                    RefHighFemale = highFemale,
                    RefText = _refText.Text,
                    DefaultResult = _defaultResult.Text.Trim(),
                    ResultOptions = _resultOptions.Text.Trim(),
                    Price = _price.Value,
                    Active = _active.Checked
                };
                // The dialog closes with OK only after SaveTest succeeds inside Ui.Try. On any
                // other result it stays open with the input intact.
                if (Ui.Try(this, () => store.SaveTest(edited)))
                {
                    dirty = false;
                    Ui.Info(this, test is null ? "Test added successfully." : "Test changes saved successfully.");
                    DialogResult = DialogResult.OK;
                    return true;
                }

                return false;
            }
            finally
            {
                saving = false;
                // The button is re-enabled only while the form is not disposed.
                if (saveBtn is not null && !this.IsDisposed)
                {
                    saveBtn.Enabled = true;
                }
            }
        }

        saveBtn = AddButton("Save Test", Kind.Primary, () => Save());

        void MarkDirty(object? s, EventArgs e) => dirty = true;
        foreach (Control c in new Control[] { _code, _name, _category, _specimen, _section,
            _resultType, _method, _unit, _low, _high, _lowFemale, _highFemale, _refText,
            _defaultResult, _resultOptions, _price, _active })
        {
            if (c is TextBox tb) tb.TextChanged += MarkDirty;
            else if (c is NumericUpDown nud) nud.ValueChanged += MarkDirty;
            else if (c is ComboBox cb) cb.SelectedIndexChanged += MarkDirty;
            else if (c is CheckBox cbx) cbx.CheckedChanged += MarkDirty;
        }

        AddCancel();
    }
}

// One management window for the parameters of a reporting panel. Lists every test
// assigned to that panel with a 1-based serial, tests with a set serial first. Edit
// opens the shared TestDialog, Move Up / Move Down change the stored order used by the
// panel printout, and Delete removes the parameter through the store.
internal sealed class PanelParametersDialog : DialogBase
{
    /// <summary>
    /// Only the tests that _panel.Matches accepts are listed and moved.
    /// </summary>
    private readonly Store _store;
    private readonly CatalogPanelDef _panel;
    private readonly DataGridView _grid;
    /// <summary>
    /// Set after any successful move, edit or delete. FormClosing turns it into the dialog result.
    /// </summary>
    private bool _changed;

    public PanelParametersDialog(Store store, CatalogPanelDef panel)
        : base($"Manage Parameters — {panel.Name}", 1180, 620, resizable: true)
    {
        _store = store;
        _panel = panel;
        _grid = Ui.Grid();

        Ui.Col(_grid, "serial", "#", 44, false, true);
        Ui.Col(_grid, "code", "CODE", 90);
        Ui.Col(_grid, "name", "PARAMETER", 200, true);
        Ui.Col(_grid, "category", "CATEGORY", 130);
        Ui.Col(_grid, "section", "SECTION", 110);
        Ui.Col(_grid, "unit", "UNIT", 80);
        Ui.Col(_grid, "range", "REF RANGE", 160, true);
        Ui.Col(_grid, "price", "PRICE", 90, false, true);
        Ui.Col(_grid, "status", "STATUS", 76);
        Ui.ActStrip(_grid, "ACTIONS", 220,
            new Ui.ActItem("up", "Up", false),
            new Ui.ActItem("down", "Down", false),
            new Ui.ActItem("edit", "Edit", false),
            new Ui.ActItem("delete", "Delete", true));
        _grid.RowTemplate.Height = 38;
        Ui.ColorStatus(_grid, "status");

        Ui.OnAction(_grid, (action, row) =>
        {
            LabTest test = Ui.Item<LabTest>(row);
            if (action is "up" or "down")
            {
                // Only the panel's own parameters take part in the move, so Up and Down swap
                // neighbours of this list. MoveTest returns false at either end.
                if (Ui.Try(this, () =>
                {
                    // The direction is -1 for up and +1 for down. The panel's Matches predicate
                    // limits the neighbours to this panel's tests.
                    if (!_store.MoveTest(test.Id, action == "up" ? -1 : 1, _panel.Matches))
                        throw new LabException(action == "up"
                            ? "This parameter is already at the top."
                            : "This parameter is already at the bottom.");
                }))
                {
                    _changed = true;
                    ReloadGrid();
                }
            }
            else if (action == "edit")
            {
                EditParameter(test);
            }
            else if (Ui.ConfirmDelete(this, null,
                         $"Are you sure you want to delete the parameter '{test.Name}' from {_panel.Name}? This action may not be reversible.\n\nPast orders and reports are not affected.")
                     && Ui.Try(this, () => _store.DeleteTest(test.Id)))
            {
                _changed = true;
                ReloadGrid();
            }
        });
        Ui.OnOpen(_grid, row => EditParameter(Ui.Item<LabTest>(row)));

        FlowLayoutPanel bar = Ui.Bar(Ui.BarLabel(
            $"{_panel.CategoryLabel}: Up / Down set the order of the parameters on the printed report."));
        Ui.Stack(Body, bar, _grid);

        // The catalog reloads when the dialog returns OK, so any edit, move or delete closes it
        // with OK, however it is closed.
        CancelButton = AddButton("Close", Kind.Secondary, () => Close());
        FormClosing += (_, _) => DialogResult = _changed ? DialogResult.OK : DialogResult.Cancel;

        ReloadGrid();
    }

    private void ReloadGrid()
    {
        // Tests with a positive SortOrder come first, then those with zero or less, each group
        // ordered by SortOrder and then Id. For example, SortOrder 20, 0, 10 and -1 list as 10,
        // 20, -1, 0.
        List<LabTest> rows = _store.ListTests("")
            .Where(_panel.Matches)
            .OrderBy(t => t.SortOrder <= 0 ? 1 : 0)   // set serials first, unset after
            .ThenBy(t => t.SortOrder)
            .ThenBy(t => t.Id)
            .ToList();
        // The serial counts up as rows are built, so the first row shows 1. It reflects display
        // order, not the stored SortOrder.
        int i = 0;
        Ui.Fill(_grid, rows, t => new object[]
        {
            (++i).ToString(System.Globalization.CultureInfo.InvariantCulture),
            t.Code,
            t.Name,
            t.Category,
            t.Section,
            t.Unit,
            t.RangeDisplay,
            _store.Money(t.Price),
            t.Active ? "Active" : "Inactive"
        });
    }

    /// <summary>
    /// Gets the grid's test from both the Edit action and a row open. An OK from TestDialog marks
    /// the panel as changed and refreshes the list.
    /// </summary>
    private void EditParameter(LabTest? test)
    {
        using TestDialog dialog = new(_store, test);
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _changed = true;
            ReloadGrid();
        }
    }
}

// Edits one custom parameter definition: name, code, result type, units, reference
// range, reference text, default result, options, method, price and sort order.
internal sealed class ParameterEditDialog : DialogBase
{
    /// <summary>
    /// Either the object passed in or a new one. The caller reads it back after OK.
    /// </summary>
    public CustomParameterDefinition Parameter { get; }

    private readonly TextBox _name;
    private readonly TextBox _code;
    private readonly ComboBox _resultType;
    private readonly TextBox _unit;
    private readonly TextBox _low;
    private readonly TextBox _high;
    private readonly TextBox _refText;
    private readonly TextBox _defaultResult;
    private readonly TextBox _resultOptions;
    private readonly TextBox _method;
    private readonly NumericUpDown _price;
    private readonly NumericUpDown _sortOrder;

    public ParameterEditDialog(CustomParameterDefinition? parameter, int sortOrder)
        : base(parameter is null ? "Add Parameter" : "Edit Parameter", 640, 600)
    {
        // An existing parameter is edited in place, so the builder's list already holds the
        // changes when OK returns.
        Parameter = parameter ?? new CustomParameterDefinition();

        FormGrid grid = new(150);
        _name = grid.Text("Parameter Name", Parameter.Name, 80, true);
        _code = grid.Text("Code", Parameter.Code, 20);
        // The stored type goes through ResultTypes.Normalize before matching, so the combo can
        // select a key even when the stored text is written differently.
        _resultType = grid.Combo("Result Type", TestDialog.ResultTypeItems, i => i.Label,
            selected: i => i.Key == ResultTypes.Normalize(Parameter.ResultType));
        _unit = grid.Text("Units", Parameter.Unit, 30);
        grid.AddRow("Reference Range", TestDialog.RangeRow(_low = TestDialog.RangeBox(), _high = TestDialog.RangeBox()));
        _low.Text = TestDialog.LimitText(Parameter.RefLow);
        _high.Text = TestDialog.LimitText(Parameter.RefHigh);
        _refText = grid.Multi("Reference Text", Parameter.RefText, 900, "Typed as written on the report. It is shown instead of the range.", 46, Theme.Muted);
        _defaultResult = grid.Text("Default / Prefilled Result", Parameter.DefaultResult, 900,
            "Written on a result sheet for the analyst to read or edit. Leave empty for no text.", Theme.Muted);
        _resultOptions = grid.Text("Result Options", Parameter.ResultOptions, 4000,
            "One choice per line, or separated by commas. These become dropdown options or checkboxes.", Theme.Muted);
        _method = grid.Text("Method", Parameter.Method, 100);
        grid.AddToggle(Ui.MoneyBox(160, Parameter.Price), out _price);
        // The range is 0 to 100000 and steps by 10.
        _sortOrder = new NumericUpDown { Minimum = 0, Maximum = 100_000, Increment = 10, Width = 100 };
        // An existing parameter keeps its own SortOrder, and a new one takes the suggested value.
        // Either is clamped into range, so -5 shows as 0 and 250000 shows as 100000.
        _sortOrder.Value = Math.Min(Math.Max(parameter?.SortOrder ?? sortOrder, 0), 100_000);
        grid.Add("Sort Order", _sortOrder);
        Body.Controls.Add(grid);

        AddButton(parameter is null ? "Add Parameter" : "Save Parameter", Kind.Primary, () =>
        {
            // If either limit fails to parse, nothing is written to Parameter. Because of that, a
            // rejected or cancelled dialog leaves an existing definition as it was.
            if (!TestDialog.Read(_low, out decimal? low) || !TestDialog.Read(_high, out decimal? high))
            {
                Ui.Warn(this, "Reference range values must be plain numbers, for example 3.5 or 11000.");
                return;
            }

            // Every text field is trimmed before it is written back, except that ResultType takes
            // the selected key or "text".
            Parameter.Name = _name.Text.Trim();
            Parameter.Code = _code.Text.Trim();
            Parameter.ResultType = (_resultType.SelectedItem as TestDialog.ResultTypeItem)?.Key ?? "text";
            Parameter.Unit = _unit.Text.Trim();
            Parameter.RefLow = low;
            Parameter.RefHigh = high;
            Parameter.RefText = _refText.Text.Trim();
            Parameter.DefaultResult = _defaultResult.Text.Trim();
            Parameter.ResultOptions = _resultOptions.Text.Trim();
            Parameter.Method = _method.Text.Trim();
            Parameter.Price = _price.Value;
            // The value is a whole number between 0 and 100000, so the cast to int cannot
            // overflow.
            Parameter.SortOrder = (int)_sortOrder.Value;
            DialogResult = DialogResult.OK;
        });
        AddCancel();
    }
}
