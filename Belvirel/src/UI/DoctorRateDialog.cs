/*
 * Lets the user pick a doctor and a test category and record an agreed percentage rate with a
 * start date, an optional end date and notes. The constructor loads both lists once and fills each
 * combo box in list order. Save reads the selections back by index, so each list and its combo
 * items must stay aligned. On a successful save the returned id is kept in SavedRateId and the
 * dialog closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Belvirel.Data;

namespace Belvirel.UI;

/// <summary>Configure or update category-wise rate agreements for a referring doctor.</summary>
internal sealed class DoctorRateDialog : DialogBase
{
    readonly Store _store;
    readonly List<Doctor> _doctors;
    readonly List<Category> _categories;
    readonly ComboBox _doctor, _category;
    readonly NumericUpDown _ratePercent;
    readonly DateTimePicker _effectiveFrom;
    readonly CheckBox _hasEffectiveTo;
    readonly DateTimePicker _effectiveTo;
    readonly TextBox _notes;

    /// <summary>
    /// Holds the id returned by the store; it stays 0 unless Save succeeds.
    /// </summary>
    public long SavedRateId { get; private set; }

    public DoctorRateDialog(Store store, long defaultDoctorId = 0) : base("Configure Category Rate Agreement", 520, 420)
    {
        _store = store;
        _doctors = store.ListDoctorsDetailed(true);
        _doctor = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
        foreach (var d in _doctors) _doctor.Items.Add($"{d.Name} ({d.Code})");
        if (_doctors.Count > 0)
        {
            // FindIndex returns -1 when no doctor has the requested id, which includes the default
            // of 0, and the first doctor is then selected instead. The box is locked only when a
            // positive id was requested and found.
            var idx = _doctors.FindIndex(d => d.Id == defaultDoctorId);
            _doctor.SelectedIndex = idx >= 0 ? idx : 0;
            if (defaultDoctorId > 0 && idx >= 0) _doctor.Enabled = false;
        }

        _categories = store.ListCategories();
        // A category named Overall Tests, matched without regard to case, is moved to the front so
        // it becomes the default selection; the rest keep their order.
        var overall = _categories.FirstOrDefault(c => string.Equals(c.Name, "Overall Tests", StringComparison.OrdinalIgnoreCase));
        if (overall is not null)
        {
            _categories.Remove(overall);
            _categories.Insert(0, overall);
        }

        _category = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
        foreach (var c in _categories) _category.Items.Add(c.Name);
        if (_categories.Count > 0) _category.SelectedIndex = 0;

        _ratePercent = new NumericUpDown
        {
            Width = 100,
            DecimalPlaces = 2,
            Minimum = 0m,
            Maximum = 100m,
            Increment = 1m,
            Value = 15m
        };

        _effectiveFrom = new DateTimePicker
        {
            Width = 140,
            Format = DateTimePickerFormat.Short,
            Value = DateTime.Today
        };

        _hasEffectiveTo = new CheckBox { Text = "Set expiration date", AutoSize = true, Margin = new Padding(0, 6, 0, 0) };
        _effectiveTo = new DateTimePicker
        {
            Width = 140,
            Format = DateTimePickerFormat.Short,
            Value = DateTime.Today.AddYears(1),
            Enabled = false
        };
        // The end date is editable only while the box is ticked, and Save ignores it otherwise.
        _hasEffectiveTo.CheckedChanged += (_, _) => _effectiveTo.Enabled = _hasEffectiveTo.Checked;

        var pnlTo = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0) };
        pnlTo.Controls.AddRange(new Control[] { _effectiveTo, _hasEffectiveTo });

        _notes = new TextBox { Width = 280, MaxLength = 500, PlaceholderText = "Justification / rate agreement details" };

        var g = new FormGrid();
        g.Add("Referring Doctor *", _doctor);
        g.Add("Test Category *", _category);
        g.Add("Agreed Rate (%) *", _ratePercent);
        g.Add("Effective From *", _effectiveFrom);
        g.Add("Effective To", pnlTo);
        g.Add("Notes / Basis", _notes, full: true);

        Body.Controls.Add(g);
        AddCancel();
        AcceptButton = AddButton("Save Agreement (Draft)", Kind.Primary, Save);
    }

    void Save()
    {
        // With an empty list the combo box has no selection (index -1), so these checks must run
        // before the lists are indexed below.
        if (_doctors.Count == 0) { Ui.Warn(this, "No active registered doctors found. Register a doctor first."); return; }
        if (_categories.Count == 0) { Ui.Warn(this, "No active test categories found in the system catalog."); return; }

        var doc = _doctors[_doctor.SelectedIndex];
        var cat = _categories[_category.SelectedIndex];
        decimal rate = _ratePercent.Value;
        // Dropping the time part makes the check below compare whole days.
        DateTime from = _effectiveFrom.Value.Date;
        DateTime? to = _hasEffectiveTo.Checked ? _effectiveTo.Value.Date : null;

        // Equal dates pass, so an agreement can cover a single day.
        if (to.HasValue && to.Value < from)
        {
            Ui.Warn(this, "Effective To date cannot be earlier than Effective From date.");
            return;
        }

        string notes = _notes.Text.Trim();

        // Ui.Try reports whether the save went through; only then is the dialog closed with OK and
        // SavedRateId filled.
        if (!Ui.Try(this, () =>
        {
            SavedRateId = _store.SaveDoctorCategoryRate(doc.Id, cat.Id, rate, from, to, notes);
        })) return;

        DialogResult = DialogResult.OK;
    }
}
