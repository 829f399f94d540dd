/*
 * Holds three patient dialogs. The edit form builds a Patient from its fields and passes it to
 * Store.SavePatient, and it tracks unsaved edits so that closing the window asks what to do with
 * them. The picker lists patients that match the typed search text and returns the chosen row's
 * Patient. The history view lists one patient's orders; for whichever order is current it loads
 * that order's tests, and it refreshes whenever the workspace raises Changed until the window
 * closes.
 */
using System;
using Belvirel.Data;
using System.Windows.Forms;

namespace Belvirel.UI;

/// <summary>
/// Patient registration and editing. A successful save closes the window
/// with the stored patient in <see cref="Saved"/>.
/// </summary>
internal sealed class PatientDialog : DialogBase
{
    private readonly TextBox _name, _mrNo, _phone, _email, _address, _history;
    private readonly NumericUpDown _age;
    private readonly ComboBox _ageUnit, _gender;
    private readonly Store _store;
    private readonly Patient? _patient;
    /// <summary>
    /// _dirty is set by any field edit made after loading and is cleared only by a successful save.
    /// _saving stops Save from running a second time while one is already in progress.
    /// </summary>
    private bool _dirty, _saving;
    private Button? _saveBtn;

    public static readonly string[] Genders = { "Male", "Female", "Other" };
    public static readonly string[] AgeUnits = { "Years", "Months", "Days" };

    public Patient? Saved { get; private set; }

    /// <summary>
    /// Matches the item by equality, and falls back to the first item when the value is not listed:
    /// picking "Unknown" from Genders selects "Male".
    /// </summary>
    public static void Pick(ComboBox combo, string value)
    {
        int i = combo.Items.IndexOf(value);
        combo.SelectedIndex = i >= 0 ? i : 0;
    }

    /// <summary>
    /// When editing, the title carries the patient's code; a null patient means registering a new
    /// one.
    /// </summary>
    public PatientDialog(Store store, Patient? patient)
        : base(patient is null ? "Register Patient" : "Edit Patient - " + patient.Code, 580, 450)
    {
        _store = store;
        _patient = patient;

        _name = Ui.Box(patient?.Name ?? "", 120);
        _mrNo = Ui.Box(patient?.MrNo ?? "", 40);
        _age = new NumericUpDown { Minimum = 0, Maximum = Store.MaxPatientAge, Width = 80, Font = Theme.Regular };
        // The stored age is clamped, because setting Value above Maximum throws.
        _age.Value = Math.Clamp(patient?.Age ?? 0, 0, Store.MaxPatientAge);
        _ageUnit = Ui.Combo(AgeUnits, patient?.AgeUnit, 110);
        _gender = Ui.Combo(Genders, patient?.Gender, 130);
        _phone = Ui.Box(patient?.Phone ?? "", 30);
        _email = Ui.Box(patient?.Email ?? "", 120);
        _address = Ui.Multi(patient?.Address ?? "");
        // The address and history boxes get their own length caps because they are created without
        // one, unlike the single-line boxes.
        _address.MaxLength = 250;
        _history = Ui.Multi(patient?.History ?? "");
        _history.MaxLength = 1000;
        _history.Height = 88;

        // Puts the age number and its unit side by side without wrapping, so the grid shows them
        // as one "Age" row.
        var ageRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 3, 0, 3) };
        _age.Margin = new Padding(0, 0, 6, 0);
        _ageUnit.Margin = new Padding(0);
        ageRow.Controls.Add(_age);
        ageRow.Controls.Add(_ageUnit);

        var grid = new FormGrid(140);
        grid.Add("Full Name", _name, true, required: true);
        grid.Add("MR No.", _mrNo);
        grid.AddRow("Age", ageRow);
        grid.Add("Gender", _gender);
        grid.Add("Phone", _phone);
        grid.Add("Email", _email, true);
        grid.Add("Address", _address, true);
        grid.Add("Medical History", _history, true);
        Ui.Stack(Body, grid);

        AddCancel();
        // The button discards Save's result. A failed save leaves DialogResult unset, so the
        // window stays open.
        _saveBtn = AddButton(patient is null ? "Register Patient" : "Save Changes", Kind.Primary, () => Save());
        AcceptButton = _saveBtn;
        ActiveControl = _name;

        // Hooked after the fields are filled, so loading a patient does not count as a change.
        foreach (var box in new[] { _name, _mrNo, _phone, _email, _address, _history })
            box.TextChanged += (_, _) => _dirty = true;
        _age.ValueChanged += (_, _) => _dirty = true;
        _ageUnit.SelectedIndexChanged += (_, _) => _dirty = true;
        _gender.SelectedIndexChanged += (_, _) => _dirty = true;
        FormClosing += (_, e) =>
        {
            // A successful Save clears _dirty before it sets OK, so closing after it asks nothing.
            if (!_dirty) return;
            switch (Ui.AskUnsavedChanges(this, "Save the changes to this patient before closing?"))
            {
                case UnsavedChoice.Save:
                    // A failed save keeps the window open with the entered data.
                    if (!Save()) e.Cancel = true;
                    break;
                case UnsavedChoice.Discard:
                    break;
                // Any other answer, such as cancelling the prompt, keeps the window open.
                default:
                    e.Cancel = true;
                    break;
            }
        };
    }

    private bool Save()
    {
        // Returning false here makes a re-entrant call count as a failure, so the closing handler
        // keeps the window open.
        if (_saving) return false;
        _saving = true;
        if (_saveBtn != null) _saveBtn.Enabled = false;
        try
        {
            // Id, Code and CreatedAt carry over from the patient being edited; when registering
            // they are 0, empty and default. Only the MR No. is trimmed here, and the other text
            // goes as typed.
            var edited = new Patient
            {
                Id = _patient?.Id ?? 0, Code = _patient?.Code ?? "", CreatedAt = _patient?.CreatedAt ?? default,
                MrNo = _mrNo.Text.Trim(),
                Name = _name.Text, Age = (int)_age.Value, AgeUnit = (string)_ageUnit.SelectedItem!,
                Gender = (string)_gender.SelectedItem!, Phone = _phone.Text, Email = _email.Text,
                Address = _address.Text, History = _history.Text,
            };
            // Saved is assigned only inside the Ui.Try callback. When Ui.Try returns false, the
            // window stays open with the typed values.
            if (!Ui.Try(this, () => Saved = _store.SavePatient(edited)))
                return false;
            // This must come before DialogResult, because setting DialogResult closes the modal
            // form and raises FormClosing, which checks _dirty.
            _dirty = false;
            DialogResult = DialogResult.OK;
            return true;
        }
        finally
        {
            _saving = false;
            // The button is re-enabled unless the form was disposed during the save.
            if (_saveBtn != null && !IsDisposed) _saveBtn.Enabled = true;
        }
    }
}

/// <summary>
/// Find a patient by name, MR No., patient code or phone.
/// </summary>
internal sealed class PatientPicker : DialogBase
{
    private readonly Store _store;
    private readonly TextBox _search = Ui.SearchBox("Search by name, MR No., patient code or phone...", 320);
    private readonly DataGridView _grid = Ui.Grid();

    public PatientPicker(Store store) : base("Find Patient", 720, 480, resizable: true)
    {
        _store = store;
        Ui.Col(_grid, "code", "CODE", 90);
        Ui.Col(_grid, "mr_no", "MR NO.", 100);
        Ui.Col(_grid, "name", "FULL NAME", 210, fill: true);
        Ui.Col(_grid, "age", "AGE / GENDER", 130);
        Ui.Col(_grid, "phone", "PHONE", 130);
        // Opening a row picks it, the same way the Select Patient button does.
        Ui.OnOpen(_grid, _ => Choose());
        // The list is re-queried from the store as the search text is typed.
        Ui.OnTyped(_search, Reload);
        _search.KeyDown += (_, e) =>
        {
            // Enter with exactly one matching row picks it right away. Enter with zero or several
            // rows, or Down, moves focus into the grid. Suppressing the key press keeps the key
            // from reaching the text box.
            if (e.KeyCode is Keys.Enter or Keys.Down)
            {
                e.SuppressKeyPress = true;
                if (e.KeyCode == Keys.Enter && _grid.Rows.Count == 1) Choose();
                else _grid.Focus();
            }
        };
        Ui.Stack(Body, Ui.Bar(Ui.BarLabel("Search:"), _search), _grid);
        AddCancel();
        AddButton("Select Patient", Kind.Primary, Choose);
        Reload();
        ActiveControl = _search;
    }

    public Patient? Selected { get; private set; }

    /// <summary>
    /// An empty MR No. is shown as "-". Choose reads the row's Patient back through Ui.Item.
    /// </summary>
    private void Reload() => Ui.Fill(_grid, _store.ListPatients(_search.Text), p =>
        new object[] { p.Code, p.MrNo.Length == 0 ? "-" : p.MrNo, p.Name, p.AgeGender, p.Phone });

    private void Choose()
    {
        // With no current row, for example when the search matches nothing, nothing is chosen and
        // the dialog stays open.
        if (_grid.CurrentRow == null) return;
        Selected = Ui.Item<Patient>(_grid.CurrentRow);
        DialogResult = DialogResult.OK;
    }
}

/// <summary>
/// Everything on file for one patient: every order with what was billed,
/// what has been paid and how the work is going, and the laboratory
/// results of the order selected above.
/// </summary>
internal sealed class PatientHistoryDialog : DialogBase
{
    private readonly Workspace _workspace;
    private readonly long _patientId;
    private readonly DataGridView _orders = Ui.Grid();
    private readonly DataGridView _results = Ui.Grid();
    private readonly Label _resultsCaption = Ui.Caption("", 24);

    public PatientHistoryDialog(Workspace workspace, long patientId) : base("Patient History", 1040, 640, resizable: true)
    {
        _workspace = workspace;
        _patientId = patientId;
        // The patient is read once here for the title and the facts header; Reload refreshes only
        // the two grids.
        var p = workspace.Store.GetPatient(patientId);
        Text = "Patient History - " + p.Code + " - " + p.Name;

        var facts = Ui.InfoBlock(44);
        facts.Text = $"{p.Name}   ({p.Code})   |   {p.AgeGender}   |   Phone: {(p.Phone.Length == 0 ? "-" : p.Phone)}\n" +
                     $"Medical history: {(p.History.Length == 0 ? "None" : p.History)}";

        Ui.Col(_orders, "date", "DATE", 100);
        Ui.Col(_orders, "order", "ORDER NO", 130);
        Ui.Col(_orders, "doctor", "DOCTOR", 150, fill: true);
        Ui.Col(_orders, "tests", "TESTS", 60);
        Ui.Col(_orders, "billed", "BILLED", 100, right: true);
        Ui.Col(_orders, "paid", "PAID", 100, right: true);
        Ui.Col(_orders, "payment", "PAYMENT", 84);
        Ui.Col(_orders, "status", "STATUS", 100);
        Ui.ActStrip(_orders, "ACTIONS", 220,
            new Ui.ActItem("results", "Results", false),
            new Ui.ActItem("bill", "Bill", false),
            new Ui.ActItem("report", "Report", false));
        _orders.RowTemplate.Height = 38;
        Ui.ColorStatus(_orders, "payment", "status");
        // Every action works on the row's OrderSummary id, and any action other than "results" or
        // "bill" prints the report.
        Ui.OnAction(_orders, (action, row) =>
        {
            var o = Ui.Item<OrderSummary>(row);
            if (action == "results") workspace.EnterResults(o.Id);
            else if (action == "bill") workspace.PrintBill(o.Id);
            else workspace.PrintReport(o.Id);
        });
        // Moving the selection in the orders grid reloads the results grid for the newly current
        // order.
        _orders.SelectionChanged += (_, _) => LoadResults();

        Ui.Col(_results, "test", "TEST", 240, fill: true);
        Ui.Col(_results, "result", "RESULT", 130);
        Ui.Col(_results, "flag", "FLAG", 50);
        Ui.Col(_results, "unit", "UNIT", 100);
        Ui.Col(_results, "range", "REFERENCE RANGE", 190);
        Ui.Col(_results, "reported", "REPORTED", 150);

        var split = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Padding = Padding.Empty, Margin = Padding.Empty };
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // The orders take 45% of the height and the results take the remaining 55%.
        split.RowStyles.Add(new RowStyle(SizeType.Percent, 45F));
        split.RowStyles.Add(new RowStyle(SizeType.Percent, 55F));
        var top = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
        Ui.Stack(top, Ui.Caption("Orders (newest first)", 24), _orders);
        var bottom = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
        Ui.Stack(bottom, _resultsCaption, _results);
        split.Controls.Add(top, 0, 0);
        split.Controls.Add(bottom, 0, 1);
        Ui.Stack(Body, facts, split);

        AddCancel("Close");
        AddButton("+ New Order for This Patient", Kind.Primary, () => workspace.NewOrder(patientId));
        // Results entered or new orders created through the workspace raise Changed, which
        // refreshes this view. The handler is removed on close so that a closed dialog does not
        // keep reloading its grids.
        workspace.Changed += Reload;
        FormClosed += (_, _) => workspace.Changed -= Reload;
        Reload();
    }

    private void Reload()
    {
        var store = _workspace.Store;
        // Asks for this patient's orders from 1 Jan 2000 up to tomorrow's date, with no text
        // filter, so today's orders lie inside the range. The tests column reads done/total, for
        // example "2/5".
        Ui.Fill(_orders, store.ListOrders(new DateTime(2000, 1, 1), DateTime.Today.AddDays(1), "", _patientId), o =>
            new object[] { Belvirel.Printing.Formats.Day(o.Date), o.OrderNo, o.DoctorDisplay, $"{o.DoneCount}/{o.TestCount}",
                store.Money(o.Net), store.Money(o.Paid), o.PaymentStatus, o.Status });
        // Called explicitly so the results match whichever order is current after the refill, even
        // if filling the grid raised no SelectionChanged.
        LoadResults();
    }

    private void LoadResults()
    {
        // Each row's Tag holds its OrderSummary; having no current row means the patient has no
        // orders.
        var order = (_orders.CurrentRow?.Tag) as OrderSummary;
        if (order == null) { _resultsCaption.Text = "This patient has no orders yet."; _results.Rows.Clear(); return; }
        _resultsCaption.Text = "Results for " + order.OrderNo;
        // The full order is fetched again to get its tests. A test without a result shows
        // "(pending)", and one with no report time shows an empty cell.
        Ui.Fill(_results, _workspace.Store.GetOrder(order.Id).Tests, t =>
            new object[] { t.Name, t.HasResult ? t.Result : "(pending)", t.Flag, t.Unit, t.RefText,
                t.ResultAt == null ? "" : Belvirel.Printing.Formats.Stamp(t.ResultAt.Value) });
    }
}
