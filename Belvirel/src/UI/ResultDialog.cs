/*
 * Shows one order's tests in a grid where only the result and remarks columns are editable, and
 * saves them through Store.SaveResults. When an edit in a result cell ends, NormalizeQuickEntry
 * expands shorthand for the test's result type, and ShowFlag recomputes the H/L flag and its
 * colouring. Any later cell value change sets _dirty, and the closing handler checks it before
 * discarding input. Save commits the open edit, builds one ResultInput per row and closes with OK.
 * PrintRequested tells the caller whether a report was asked for, and ProcessCmdKey maps Ctrl+S to
 * a plain save.
 */
using Belvirel.Data;
using Belvirel.Printing;

namespace Belvirel.UI;

/// <summary>
/// Enters results for one order. High/low flags are live, and Ctrl+S saves from anywhere.
/// </summary>
internal sealed class ResultDialog : DialogBase
{
    private static readonly System.Drawing.Color Editable = System.Drawing.Color.FromArgb(0xFF, 0xFC, 0xE8);

    private readonly Store _store;
    private readonly OrderDetail _order;
    private readonly DataGridView _grid = Ui.Grid();
    /// <summary>
    /// The CellValueChanged handler is attached after the initial fill and flag pass, so only edits
    /// made after construction set this.
    /// </summary>
    private bool _dirty;

    /// <summary>
    /// True only after a successful save from the Save &amp; Print button.
    /// </summary>
    public bool PrintRequested { get; private set; }

    public ResultDialog(Store store, OrderDetail order) : base($"Enter Results - {order.Summary.OrderNo}", 1040, 640, true)
    {
        _store = store;
        _order = order;

        var p = order.Patient;
        var who = Ui.InfoBlock(46);
        who.Text = $"{p.Name}   ({p.Code})   |   {p.AgeGender}\n" +
                   $"Order {order.Summary.OrderNo}   |   {Formats.Stamp(order.Summary.Date)}   |   Referred by: {order.Summary.DoctorDisplay}";

        var hint = new Label
        {
            Dock = DockStyle.Bottom, Height = 40, ForeColor = Theme.Muted, Font = Theme.Small, TextAlign = ContentAlignment.MiddleLeft,
            Text = "Type a result and press Enter to move to the next test. Leave a result blank to keep that test pending.\n" +
                   "A plain numeric result outside the reference range is flagged H (high) or L (low) automatically.",
        };

        // The editable result cell is tinted so it stands out.
        _grid.ReadOnly = false;
        _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
        // Editing starts as soon as a cell gains focus, so typing goes straight into the cell.
        _grid.EditMode = DataGridViewEditMode.EditOnEnter;
        _grid.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle(); // keep the page-tint stripe out of result reading

        Ui.Col(_grid, "category", "CATEGORY", 140);
        Ui.Col(_grid, "section", "SECTION", 110);
        Ui.Col(_grid, "test", "TEST", 220, fill: true);
        EditableCol("result", "RESULT", 120);
        Ui.Col(_grid, "flag", "FLAG", 56);
        Ui.Col(_grid, "unit", "UNIT", 80);
        Ui.Col(_grid, "range", "REFERENCE RANGE", 150);
        EditableCol("remarks", "REMARKS (OPTIONAL)", 160);

        // When no result is stored, the result cell shows the test's non-blank DefaultResult
        // instead. For example, Result "" with DefaultResult "Negative" shows "Negative", and Save
        // submits it as the result unless it is changed.
        Ui.Fill(_grid, order.Tests, t => new object?[] { t.Category, t.Section, t.Name, string.IsNullOrEmpty(t.Result) ? (string.IsNullOrWhiteSpace(t.DefaultResult) ? "" : t.DefaultResult) : t.Result, t.Flag, t.Unit, t.RefText, t.Remarks });
        // Flags and colours are set for prefilled values before the dialog is shown.
        foreach (DataGridViewRow row in _grid.Rows)
            ShowFlag(row);

        // When a test defines result options, they are offered as autocomplete suggestions in the result cell.
        _grid.EditingControlShowing += (_, e) =>
        {
            // The grid reuses one TextBox editing control across cells. Autocomplete is therefore
            // switched off explicitly for other columns and for tests without options, otherwise
            // one test's suggestions would carry over to the next.
            if (e.Control is TextBox box)
            {
                var colIdx = _grid.CurrentCell?.ColumnIndex ?? -1;
                if (colIdx >= 0 && _grid.Columns[colIdx].Name == "result")
                {
                    var row = _grid.CurrentRow;
                    var test = row != null ? Ui.Item<OrderTest>(row) : null;
                    if (test != null && !string.IsNullOrWhiteSpace(test.ResultOptions))
                    {
                        // Options are comma-separated, trimmed, and empty entries are dropped: "A,
                        // B,,C" gives A, B and C.
                        var list = test.ResultOptions.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                        var ac = new AutoCompleteStringCollection();
                        ac.AddRange(list);
                        box.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
                        box.AutoCompleteSource = AutoCompleteSource.CustomSource;
                        box.AutoCompleteCustomSource = ac;
                    }
                    else
                    {
                        box.AutoCompleteMode = AutoCompleteMode.None;
                    }
                }
                else
                {
                    box.AutoCompleteMode = AutoCompleteMode.None;
                }
            }
        };

        _grid.CellEndEdit += (_, e) =>
        {
            if (_grid.Columns[e.ColumnIndex].Name == "result")
            {
                var row = _grid.Rows[e.RowIndex];
                var test = Ui.Item<OrderTest>(row);
                var inputRaw = row.Cells["result"].Value as string ?? "";
                var normalized = NormalizeQuickEntry(inputRaw, test);
                // The value is written back only when normalization changed it, so unchanged text
                // does not raise another value change.
                if (!string.Equals(normalized, inputRaw, StringComparison.Ordinal))
                {
                    row.Cells["result"].Value = normalized;
                }
                ShowFlag(row);
            }
        };

        _grid.CellValueChanged += (_, e) =>
        {
            // Negative row indexes are header cells and do not count as edits.
            if (e.RowIndex >= 0)
                _dirty = true;
        };
        Ui.Stack(Body, who, hint, _grid);

        AddCancel("Cancel");
        AddButton("Save Results  [Ctrl+S]", Kind.Primary, () => Save(false));
        AddButton("Save && Print Report", Kind.Secondary, () => Save(true));

        // Open straight on the first pending test so the clerk can start typing immediately.
        Shown += (_, _) => FocusFirstPending();
        FormClosing += (_, e) =>
        {
            // An OK result means Save already persisted the results, so no prompt is needed.
            if (DialogResult is DialogResult.OK) return;
            // Committing a pending edit first makes text that was typed but not yet committed
            // count toward _dirty.
            _grid.EndEdit();
            if (_dirty && !Ui.Confirm(this, "Close without saving the results you entered?"))
                e.Cancel = true;
        };
        _dirty = false;
    }

    /// <summary>
    /// Both the normal and the selection back colour use the tint, so a selected editable cell
    /// keeps it.
    /// </summary>
    private void EditableCol(string name, string header, int width)
    {
        var col = Ui.Col(_grid, name, header, width);
        col.ReadOnly = false;
        col.DefaultCellStyle.BackColor = Editable;
        col.DefaultCellStyle.SelectionBackColor = Editable;
    }

    private void ShowFlag(DataGridViewRow row)
    {
        var test = Ui.Item<OrderTest>(row);
        // Ranges.Flag gets the result text together with the test's RefLow and RefHigh; any
        // non-empty flag counts as abnormal for the colouring below.
        var flag = Ranges.Flag(row.Cells["result"].Value as string, test.RefLow, test.RefHigh);
        // The flag cell is written only when its value differs, which avoids a needless
        // CellValueChanged that would set _dirty.
        if (!Equals(row.Cells["flag"].Value, flag)) row.Cells["flag"].Value = flag;
        // Abnormal results are shown in red so they jump out while entering a batch.
        foreach (var name in new[] { "result", "flag" })
        {
            var cell = row.Cells[name];
            cell.Style.ForeColor = cell.Style.SelectionForeColor = flag.Length > 0 ? Theme.Red : Theme.Text;
            cell.Style.Font = flag.Length > 0 ? Theme.Bold : Theme.Regular;
        }
    }

    private void FocusFirstPending()
    {
        // The target is the first row with a blank result, or the first row when every result is
        // filled; an empty grid leaves focus untouched.
        var target = _grid.Rows.Cast<DataGridViewRow>()
                         .FirstOrDefault(r => string.IsNullOrWhiteSpace(r.Cells["result"].Value as string))
                     ?? (_grid.Rows.Count > 0 ? _grid.Rows[0] : null);
        if (target == null) return;
        _grid.Focus();
        _grid.CurrentCell = target.Cells["result"];
        // Passing true selects the existing cell text so typing replaces it.
        _grid.BeginEdit(true);
    }

    private void Save(bool print)
    {
        // Ending the edit first commits the active cell, which also runs the CellEndEdit
        // normalization, so the typed value is included.
        _grid.EndEdit();
        // A null remark becomes "", while a null result is passed through; the sequence is lazy
        // and is built only when SaveResults enumerates it.
        var results = _grid.Rows.Cast<DataGridViewRow>().Select(row =>
            new ResultInput(Ui.Item<OrderTest>(row).Id, row.Cells["result"].Value as string, row.Cells["remarks"].Value as string ?? ""));

        // On failure the dialog stays open and PrintRequested keeps its previous value.
        if (!Ui.Try(this, () => _store.SaveResults(_order.Summary.Id, results)))
            return;
        PrintRequested = print;
        DialogResult = DialogResult.OK;
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Caught at form level so Ctrl+S saves even while a cell's editing control has focus;
        // returning true marks the key as handled.
        if (keyData == (Keys.Control | Keys.S))
        {
            Save(false);
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private static string NormalizeQuickEntry(string input, OrderTest test)
    {
        // Blank input is returned unchanged (null becomes ""), so the test stays pending.
        if (string.IsNullOrWhiteSpace(input)) return input ?? "";
        var trimmed = input.Trim();
        var type = ResultTypes.Normalize(test.ResultType);

        if (type == "posneg")
        {
            // Shorthand for posneg: "p", "+" and "pos" become "Positive"; "n", "-" and "neg"
            // become "Negative", ignoring case except for the symbols.
            if (trimmed.Equals("p", StringComparison.OrdinalIgnoreCase) || trimmed.Equals("+") || trimmed.Equals("pos", StringComparison.OrdinalIgnoreCase))
                return "Positive";
            if (trimmed.Equals("n", StringComparison.OrdinalIgnoreCase) || trimmed.Equals("-") || trimmed.Equals("neg", StringComparison.OrdinalIgnoreCase))
                return "Negative";
        }
        else if (type == "titer")
        {
            // Only commas and spaces at the ends are removed. For example, "1:80," becomes "1:80",
            // "p," becomes "+", and interior commas as in "1,280" are kept.
            var trimmedComma = trimmed.Trim(',', ' ');
            if (trimmedComma.Equals("p", StringComparison.OrdinalIgnoreCase) || trimmedComma.Equals("+"))
                return "+";
            if (trimmedComma.Equals("n", StringComparison.OrdinalIgnoreCase) || trimmedComma.Equals("-"))
                return "-";
            if (trimmed.Contains(','))
                return trimmedComma;
        }
        else if (type == "checkbox")
        {
            // Shorthand for checkbox: "y", "+" and "yes" become "Yes"; "n", "-" and "no" become
            // "No".
            if (trimmed.Equals("y", StringComparison.OrdinalIgnoreCase) || trimmed.Equals("+") || trimmed.Equals("yes", StringComparison.OrdinalIgnoreCase))
                return "Yes";
            if (trimmed.Equals("n", StringComparison.OrdinalIgnoreCase) || trimmed.Equals("-") || trimmed.Equals("no", StringComparison.OrdinalIgnoreCase))
                return "No";
        }
        else if (type == "dropdown")
        {
            if (!string.IsNullOrWhiteSpace(test.ResultOptions))
            {
                var options = test.ResultOptions.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                // An exact match wins over a prefix match. With options "Pos,Positive", input
                // "pos" gives "Pos" and "posi" gives "Positive"; among prefix matches the first
                // option listed wins.
                var match = options.FirstOrDefault(o => o.Equals(trimmed, StringComparison.OrdinalIgnoreCase))
                         ?? options.FirstOrDefault(o => o.StartsWith(trimmed, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                    return match;
            }
        }

        // Input that matches no rule is kept as typed, minus surrounding whitespace.
        return trimmed;
    }
}
