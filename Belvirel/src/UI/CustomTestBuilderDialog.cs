/*
 * Edits one custom test or health package together with its ordered list of result parameters,
 * then saves them through the store in a single call. The constructor loads an existing package's
 * linked tests into _parameters, builds the header fields and the grid, and wires field changes to
 * a dirty flag. The parameter buttons change _parameters in memory and then call ReloadParamGrid,
 * which renumbers sort orders and refills the grid in list order, so grid row i is used as list
 * index i. TrySave validates and sends everything to SaveCustomTest, and closing with unsaved
 * changes offers to save first.
 */
using System.Globalization;
using System.Windows.Forms;
using Belvirel.Data;

namespace Belvirel.UI;

internal sealed class CustomTestBuilderDialog : DialogBase
{
    /// <summary>
    /// Chooses the default report format. A package counts as titration when its code is P-WIDAL or
    /// P-BRUC, or its name contains Widal or Brucella, all compared case-insensitively. A null
    /// package gives false, so new records start on the tabular format.
    /// </summary>
    private static bool IsTitrationPackage(Package pkg)
        => pkg != null && (pkg.Code.Equals("P-WIDAL", StringComparison.OrdinalIgnoreCase)
           || pkg.Code.Equals("P-BRUC", StringComparison.OrdinalIgnoreCase)
           || pkg.Name.Contains("Widal", StringComparison.OrdinalIgnoreCase)
           || pkg.Name.Contains("Brucella", StringComparison.OrdinalIgnoreCase));

    private readonly Store _store;
    /// <summary>
    /// Zero for a new record, otherwise the package id; both the saved definition and the success
    /// message use it to tell an insert from an update.
    /// </summary>
    private readonly long _editingPackageId;
    private readonly bool _isSingleTest;
    private readonly TextBox _name;
    private readonly TextBox _code;
    private readonly ComboBox _category;
    private readonly ComboBox _specimen;
    private readonly TextBox _department;
    private readonly ComboBox _reportFormat;
    private readonly NumericUpDown _price;
    private readonly CheckBox _active;
    private readonly DataGridView _grid;
    private readonly List<CustomParameterDefinition> _parameters;
    /// <summary>
    /// Set by field edits and parameter changes and cleared only after a successful save; it
    /// decides whether closing asks about unsaved changes.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Keeps TrySave from running twice at once, for example when the save button is clicked while
    /// a save is already in progress.
    /// </summary>
    private bool _saving;
    private Button _saveButton;

    public CustomTestBuilderDialog(Store store, Package? package, bool isSingleTest)
        : base(package is null
                ? (isSingleTest ? "Add New Test" : "Add Health Package / Profile")
                : $"{(isSingleTest ? "Edit Test" : "Edit Package")} — {package.Name}",
            1000, 720, resizable: true)
    {
        _store = store;
        _editingPackageId = package?.Id ?? 0;
        _isSingleTest = isSingleTest;
        // An existing test or package brings its linked tests as parameters, in package order and
        // with their ids, so saving updates those rows instead of adding new ones.
        _parameters = package is null
            ? []
            : store.GetPackageTests(package.Id).Select(t => new CustomParameterDefinition
            {
                Id = t.Id,
                Code = t.Code,
                Name = t.Name,
                Section = t.Section,
                Method = t.Method,
                Unit = t.Unit,
                RefLow = t.RefLow,
                RefHigh = t.RefHigh,
                RefLowFemale = t.RefLowFemale,
                RefHighFemale = t.RefHighFemale,
                RefText = t.RefText,
                Price = t.Price,
                Active = t.Active,
                SortOrder = t.SortOrder,
                ResultType = t.ResultType,
                DefaultResult = t.DefaultResult,
                ResultOptions = t.ResultOptions
            }).ToList();

        FormGrid form = new(150);
        _name = form.Text(isSingleTest ? "Test Name" : "Package Name", package?.Name ?? "", 80, true);
        _code = form.Text("Code", package?.Code ?? "", 20, "Leave empty to make one from the name.", Theme.Muted);
        _category = form.Combo("Category", store.ListCategories(), c => c.Name, selected: c => c.Id == package?.CategoryId);
        _specimen = form.Combo("Sample Type", store.ListSpecimens(), s => s.Name, true);
        _specimen.Text = package?.Specimen ?? "";
        // The department is the section given to parameters that have none of their own.
        _department = form.Text("Department / Section", _parameters.FirstOrDefault()?.Section ?? "", 60);
        // The second entry is selected when IsTitrationPackage matches. Whichever text is selected
        // is passed on as ReportFormat when saving.
        string[] formats = ["Standard Tabular", "Titration Matrix (Widal / Brucella)"];
        _reportFormat = form.Combo("Report Format", formats, f => f,
            selected: f => f == formats[IsTitrationPackage(package) ? 1 : 0]);
        form.AddToggle(Ui.MoneyBox(160, package?.Price ?? 0), out _price);
        form.AddCheck("Active", package?.Active ?? true, out _active);

        _grid = Ui.Grid();
        Ui.Col(_grid, "no", "#", 44, false, true);
        Ui.Col(_grid, "name", "PARAMETER", 200, true);
        Ui.Col(_grid, "type", "RESULT TYPE", 130);
        Ui.Col(_grid, "range", "REFERENCE RANGE", 160, true);
        Ui.Col(_grid, "unit", "UNIT", 90);
        Ui.Col(_grid, "default", "DEFAULT", 120);
        Ui.Col(_grid, "options", "OPTIONS", 150, true);
        Ui.OnOpen(_grid, _ => EditSelectedParameter());

        FlowLayoutPanel bar = Ui.Bar(
            Ui.Caption("Parameters"),
            Ui.Btn("+ Add Parameter", Kind.Primary, AddParameter),
            Ui.Btn("Edit", Kind.Secondary, EditSelectedParameter),
            Ui.Btn("Move Up", Kind.Secondary, () => MoveParameter(-1)),
            Ui.Btn("Move Down", Kind.Secondary, () => MoveParameter(1)),
            Ui.Btn("Delete", Kind.Danger, DeleteSelectedParameter));
        Ui.Stack(Body, form, bar, _grid);

        _saveButton = AddButton(isSingleTest ? "Save Test" : "Save Package", Kind.Primary, () => TrySave());
        AddCancel();

        // Attached only after every field has its starting value, so loading an existing package
        // does not mark the dialog dirty.
        void MarkDirty(object? s, EventArgs e) => _dirty = true;
        foreach (Control c in new Control[] { _name, _code, _category, _specimen, _department, _reportFormat, _price, _active })
        {
            if (c is TextBox tb) tb.TextChanged += MarkDirty;
            else if (c is NumericUpDown nud) nud.ValueChanged += MarkDirty;
            else if (c is ComboBox cb) cb.SelectedIndexChanged += MarkDirty;
            else if (c is CheckBox cbx) cbx.CheckedChanged += MarkDirty;
        }

        // Closing with unsaved edits offers to save them first; a failed save keeps the dialog open.
        FormClosing += (_, e) =>
        {
            // A successful save sets OK before the close, and a clean form has nothing to lose, so
            // both cases close without asking. Any choice other than Save or Cancel lets the close
            // go ahead and drops the edits.
            if (DialogResult is DialogResult.OK || !_dirty) return;
            switch (Ui.AskUnsavedChanges(this, "You have unsaved changes to this test. Save them before closing?"))
            {
                case UnsavedChoice.Save:
                    if (!TrySave()) e.Cancel = true;
                    break;
                case UnsavedChoice.Cancel:
                    e.Cancel = true;
                    break;
            }
        };

        ReloadParamGrid();
    }

    /// <summary>
    /// Renumbers every parameter by its list position (first 10, second 20, and so on), so after a
    /// move or a delete the stored order follows the grid. It then refills the grid with a running
    /// row number that starts at 1.
    /// </summary>
    private void ReloadParamGrid()
    {
        // Auto-assign SortOrder intervals (10, 20, 30)
        for (var i = 0; i < _parameters.Count; i++)
            _parameters[i].SortOrder = (i + 1) * 10;

        var rowNumber = 0;
        Ui.Fill(_grid, _parameters, p => new object[]
        {
            (++rowNumber).ToString(CultureInfo.InvariantCulture),
            p.Name,
            FormatType(p.ResultType),
            FormatRange(p),
            p.Unit,
            p.DefaultResult,
            p.ResultOptions
        });
    }

    /// <summary>
    /// Maps the normalized result type to its grid label; any value not listed shows as Text.
    /// </summary>
    private static string FormatType(string type) => ResultTypes.Normalize(type) switch
    {
        "numeric" => "Numeric",
        "posneg" => "Positive / Negative",
        "dropdown" => "Dropdown",
        "titer" => "Titer (+ / -)",
        "checkbox" => "Checkbox",
        _ => "Text"
    };

    /// <summary>
    /// Free-text reference wins over numeric bounds. One bound alone is enough to format a range,
    /// and with neither the cell is left empty.
    /// </summary>
    private static string FormatRange(CustomParameterDefinition p)
    {
        if (!string.IsNullOrWhiteSpace(p.RefText)) return p.RefText;
        if (p.RefLow.HasValue || p.RefHigh.HasValue) return Ranges.Text(p.RefLow, p.RefHigh);
        return "";
    }

    private void AddParameter()
    {
        // Matches the value ReloadParamGrid will assign: with three parameters the new one gets
        // 40, the fourth slot.
        var nextOrder = (_parameters.Count + 1) * 10;
        using var dlg = new ParameterEditDialog(null, nextOrder);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _parameters.Add(dlg.Parameter);
        _dirty = true;
        ReloadParamGrid();
    }

    private void EditSelectedParameter()
    {
        // The grid row index is used directly as the list index, which holds because
        // ReloadParamGrid fills the rows in list order.
        if (_grid.CurrentRow == null || _grid.CurrentRow.Index < 0 || _grid.CurrentRow.Index >= _parameters.Count)
        {
            Ui.Warn(this, "Select a parameter to edit.");
            return;
        }
        var existing = _parameters[_grid.CurrentRow.Index];
        // Nothing from the dialog is copied back here; on OK only the dirty flag is set and the
        // grid is redrawn from _parameters.
        using var dlg = new ParameterEditDialog(existing, 10);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _dirty = true;
        ReloadParamGrid();
    }

    /// <summary>
    /// A delta of -1 moves the selected parameter up and 1 moves it down. At either end of the
    /// list, or with no selection, nothing changes.
    /// </summary>
    private void MoveParameter(int delta)
    {
        if (_grid.CurrentRow == null) return;
        var idx = _grid.CurrentRow.Index;
        var target = idx + delta;
        if (target < 0 || target >= _parameters.Count) return;
        (_parameters[idx], _parameters[target]) = (_parameters[target], _parameters[idx]);
        _dirty = true;
        // After the refill, the current cell is put on the moved row's second column, so repeated
        // Move clicks keep moving the same parameter.
        ReloadParamGrid();
        // Maintain row selection after swap
        if (_grid.Rows.Count > target)
            _grid.CurrentCell = _grid.Rows[target].Cells[1];
    }

    private void DeleteSelectedParameter()
    {
        if (_grid.CurrentRow == null || _grid.CurrentRow.Index < 0 || _grid.CurrentRow.Index >= _parameters.Count)
        {
            Ui.Warn(this, "Select a parameter to delete.");
            return;
        }
        // The name is read before removal so the confirmation can show it; declining leaves the
        // list untouched.
        var target = _parameters[_grid.CurrentRow.Index];
        if (!Ui.ConfirmDelete(this, $"the test parameter '{target.Name}'")) return;
        _parameters.RemoveAt(_grid.CurrentRow.Index);
        _dirty = true;
        ReloadParamGrid();
    }

    private bool TrySave()
    {
        // Prevent duplicate save clicks
        if (_saving) return false;
        // The flag and button are set before validation and reset in finally, so every return
        // path, failed checks included, re-enables the button.
        _saving = true;
        if (_saveButton != null) _saveButton.Enabled = false;
        try
        {
            var name = _name.Text.Trim();
            // The checks run in order and stop at the first failure: a non-empty name, a selected
            // Category object, then at least one parameter. The code may be left empty.
            if (name.Length == 0) { Ui.Warn(this, "Test name is required."); return false; }
            if (_category.SelectedItem is not Category cat) { Ui.Warn(this, "Select a category for the test."); return false; }
            if (_parameters.Count == 0) { Ui.Warn(this, "Add at least one parameter for this test."); return false; }

            // The live parameter list goes with the definition, with its sort orders already set
            // by the last ReloadParamGrid.
            var def = new CustomTestDefinition
            {
                Id = _editingPackageId,
                Code = _code.Text.Trim(),
                Name = name,
                CategoryId = cat.Id,
                CategoryName = cat.Name,
                Department = _department.Text.Trim(),
                Specimen = _specimen.Text.Trim(),
                ReportFormat = _reportFormat.SelectedItem as string ?? "Standard Tabular",
                Price = _price.Value,
                Active = _active.Checked,
                IsSingleTest = _isSingleTest,
                Parameters = _parameters
            };
            // When Ui.Try reports failure, the dialog stays open with its edits and the dirty flag
            // unchanged.
            if (!Ui.Try(this, () => _store.SaveCustomTest(def))) return false;
            _dirty = false;
            Ui.Info(this, _editingPackageId == 0 ? "Test & parameters saved successfully." : "Test & package changes saved successfully.");
            // Setting OK here also lets the closing handler pass without asking, since that
            // handler checks DialogResult first.
            DialogResult = DialogResult.OK;
            return true;
        }
        finally
        {
            _saving = false;
            // The button is touched only while the dialog is not disposed, since a successful save
            // may already have closed it.
            if (_saveButton != null && !IsDisposed) _saveButton.Enabled = true;
        }
    }
}
