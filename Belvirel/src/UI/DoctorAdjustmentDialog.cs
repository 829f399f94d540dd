/*
 * Records one manual adjustment to a referring doctor's payable. The user picks a doctor, a type
 * and an amount, gives a reason and confirms, and the store then creates the entry with a signed
 * amount. On success the created record is kept in SavedAdjustment and its id in SavedAdjustmentId
 * for the caller.
 */
using System.Windows.Forms;
using Belvirel.Data;

namespace Belvirel.UI;

internal sealed class DoctorAdjustmentDialog : DialogBase
{
    private readonly Store _store;
    private readonly List<Doctor> _doctors;
    private readonly ComboBox _doctor;
    private readonly ComboBox _kind;
    private readonly NumericUpDown _amount;
    private readonly TextBox _reason;

    public long SavedAdjustmentId { get; private set; }
    public DoctorAdjustment SavedAdjustment { get; private set; }

    public DoctorAdjustmentDialog(Store store, long defaultDoctorId = 0)
        : base("Record Doctor Adjustment", 500, 340)
    {
        _doctor = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
        _kind = Ui.Combo(140, "Credit", "Debit", "Correction");
        _amount = Ui.MoneyBox(140);
        _reason = new TextBox { Width = 300, MaxLength = 250, PlaceholderText = "Mandatory explanation and authorization reference" };

        _store = store;
        _doctors = store.ListDoctorsDetailed(true);

        // Items are added in _doctors order, so the combo's SelectedIndex is used as an index into
        // _doctors when saving.
        foreach (var d in _doctors)
            _doctor.Items.Add($"{d.Name} ({d.Code})");

        if (_doctors.Count > 0)
        {
            // An id that is 0 or not found selects the first doctor; only a positive id that
            // matches a doctor locks the choice.
            var defaultIdx = _doctors.FindIndex(d => d.Id == defaultDoctorId);
            _doctor.SelectedIndex = defaultIdx >= 0 ? defaultIdx : 0;
            if (defaultDoctorId > 0 && defaultIdx >= 0)
            {
                _doctor.Enabled = false;
            }
        }
        _amount.Value = 100;

        var hint = new Label
        {
            AutoSize = true,
            Font = Theme.Regular,
            ForeColor = Theme.Muted,
            Text = "Credit increases doctor payable. Debit decreases payable.",
            Margin = new Padding(0, 0, 0, 8)
        };

        var g = new FormGrid(140);
        g.Add("Referring Doctor *", _doctor);
        g.Add("Adjustment Type *", _kind);
        g.Add("Amount *", _amount);
        g.Add("Reason *", _reason, wide: true);
        g.Add("", hint);
        Body.Controls.Add(g);
        AddCancel();
        AcceptButton = AddButton("Record Adjustment", Kind.Primary, Save);
    }

    private void Save()
    {
        // With no doctors the combo has no selection, so this check has to come before
        // SelectedIndex is used as an index.
        if (_doctors.Count == 0)
        {
            Ui.Warn(this, "No active registered doctors found.");
            return;
        }
        if (_amount.Value <= 0)
        {
            Ui.Warn(this, "Adjustment amount must be greater than zero.");
            _amount.Focus();
            return;
        }
        var reason = _reason.Text.Trim();
        if (string.IsNullOrWhiteSpace(reason))
        {
            Ui.Warn(this, "Please provide an explanation or reason for this adjustment.");
            _reason.Focus();
            return;
        }

        var doc = _doctors[_doctor.SelectedIndex];
        var kind = (string)_kind.SelectedItem!;
        if (!Ui.Confirm(this, $"Record {kind} adjustment of {_store.Money(_amount.Value)} for {doc.Name}?")) return;

        // Only Debit is stored as a negative amount; Credit and Correction stay positive. A Debit
        // of 250 is sent as -250, and a Correction of 250 as 250.
        var signedAmount = kind == "Debit" ? -Math.Abs(_amount.Value) : Math.Abs(_amount.Value);

        if (!Ui.Try(this, () =>
        {
            // The saved properties are set only inside a successful call; a failure leaves them
            // unset and the dialog open.
            var added = _store.CreateDoctorAdjustment(doc.Id, signedAmount, kind, reason);
            SavedAdjustmentId = added.Id;
            SavedAdjustment = added;
        })) return;
        DialogResult = DialogResult.OK;
    }
}
