/*
 * Records a lump-sum payment to a referring doctor and previews the unpaid accruals it would meet,
 * oldest first. RefreshDoctor runs once at the end of the constructor and again on every change of
 * doctor selection. Each run reloads the balance summary, resets the amount to the outstanding
 * balance and refills the preview grid. Save checks and confirms the amount, then passes doctor,
 * amount, method, reference and notes to the store, and the returned settlement is kept in
 * SavedSettlement.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Belvirel.Data;
using Belvirel.Printing;

namespace Belvirel.UI;

/// <summary>Record a bulk payment/settlement to a referring doctor, automatically allocating via FIFO.</summary>
internal sealed class DoctorSettlementDialog : DialogBase
{
    readonly Store _store;
    readonly List<Doctor> _doctors;
    readonly ComboBox _doctor, _method;
    readonly Label _balanceInfo;
    readonly NumericUpDown _amount;
    readonly TextBox _referenceNo, _notes;
    readonly DataGridView _fifoPreview;

    decimal _outstandingBalance;

    public DoctorSettlement? SavedSettlement { get; private set; }

    public DoctorSettlementDialog(Store store, long defaultDoctorId = 0) : base("Disburse Doctor Settlement", 740, 560)
    {
        _store = store;
        _doctors = store.ListDoctorsDetailed(true);

        _doctor = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
        foreach (var d in _doctors) _doctor.Items.Add($"{d.Name} ({d.Code})");
        if (_doctors.Count > 0)
        {
            var idx = _doctors.FindIndex(d => d.Id == defaultDoctorId);
            _doctor.SelectedIndex = idx >= 0 ? idx : 0;
            if (defaultDoctorId > 0 && idx >= 0) _doctor.Enabled = false;
        }

        _balanceInfo = new Label { AutoSize = true, Font = Theme.Bold, ForeColor = Theme.Green, Margin = new Padding(0,0,0,8) };
        _amount = Ui.MoneyBox(140);
        _method = Ui.Combo(140, "Cash", "Bank Transfer", "Cheque", "Online", "Other");
        _referenceNo = new TextBox { Width = 200, MaxLength = 80, PlaceholderText = "Cheque # or Transfer Ref" };
        _notes = new TextBox { Width = 280, MaxLength = 250, PlaceholderText = "Settlement / disbursement notes" };

        _fifoPreview = Ui.Grid();
        Ui.Col(_fifoPreview, "date", "DATE", 130);
        Ui.Col(_fifoPreview, "tx", "TX NO", 110);
        Ui.Col(_fifoPreview, "order", "ORDER NO", 100);
        Ui.Col(_fifoPreview, "category", "CATEGORY", 120);
        Ui.Col(_fifoPreview, "payable", "PAYABLE", 90, false, true);
        Ui.Col(_fifoPreview, "unpaid", "UNPAID", 90, false, true);

        // The selection above is set before this handler is attached, so it does not fire for the
        // initial doctor; the explicit call at the end of the constructor covers that.
        _doctor.SelectedIndexChanged += (_, _) => RefreshDoctor();

        var g = new FormGrid();
        g.Add("Referring Doctor *", _doctor);
        g.Add("Balance Status", _balanceInfo);
        g.Add("Settlement Amount *", _amount);
        g.Add("Payment Method", _method);
        g.Add("Reference / Cheque", _referenceNo);
        g.Add("Notes", _notes, full: true);

        var pnlTop = new Panel { Dock = DockStyle.Top, Height = 210, AutoScroll = true };
        pnlTop.Controls.Add(g);

        var gbPreview = new GroupBox
        {
            Text = "FIFO Allocation Preview (Eligible Unpaid Accruals)",
            Dock = DockStyle.Fill,
            Font = Theme.Bold,
            ForeColor = Theme.Nav,
            Padding = new Padding(6, 4, 6, 4)
        };
        gbPreview.Controls.Add(_fifoPreview);

        // WinForms docks controls from the end of the collection backwards. The Top panel, added
        // last, therefore takes its 210-pixel strip first, and the Fill group box takes what
        // remains.
        Body.Controls.AddRange(new Control[] { gbPreview, pnlTop });

        AddCancel();
        AcceptButton = AddButton("Disburse Settlement", Kind.Primary, Save);

        RefreshDoctor();
    }

    void RefreshDoctor()
    {
        if (_doctors.Count == 0 || _doctor.SelectedIndex < 0) return;
        var doc = _doctors[_doctor.SelectedIndex];

        var overview = _store.GetDoctorBalance(doc.Id);
        _outstandingBalance = overview.OutstandingBalance;
        _balanceInfo.Text = $"Accrued: {_store.Money(overview.TotalAccrued)}   |   Adjustments: {_store.Money(overview.TotalAdjustments)}   |   Settled: {_store.Money(overview.TotalSettled)}\n" +
                            $"Net Outstanding Payable: {_store.Money(_outstandingBalance)}";
        // A zero or negative balance is shown muted. The next step then sets the amount to 0
        // instead of the balance, so a balance of -50 gives 0.
        _balanceInfo.ForeColor = _outstandingBalance > 0 ? Theme.Green : Theme.Muted;

        // Default settlement amount to the entire outstanding balance
        _amount.Value = _outstandingBalance > 0 ? _outstandingBalance : 0m;

        // The read session is disposed when the method returns, after the grid is filled.
        using var s = _store.Db.Read();
        // Lists each accrued transaction with a positive payable, together with the sum of its
        // allocations, which is 0 when it has none. The inner join drops transactions that have no
        // matching order. The left join keeps uncategorised ones under an empty name. Sorting by
        // payment date and then id gives same-day rows a fixed order.
        var rows = s.Query("SELECT t.id, t.transaction_no, t.payment_date, t.calculated_payable, COALESCE(c.name, '') AS category_name, o.order_no,\n" +
                           "       (SELECT COALESCE(SUM(dsa.allocated_amount), 0) FROM doctor_settlement_allocations dsa WHERE dsa.transaction_id = t.id) AS settled\n" +
                           "FROM doctor_financial_transactions t\n" +
                           "JOIN orders o ON o.id = t.order_id\n" +
                           "LEFT JOIN categories c ON c.id = t.category_id\n" +
                           "WHERE t.doctor_id = $doc AND t.status = 'Accrued' AND t.calculated_payable > 0\n" +
                           "ORDER BY t.payment_date ASC, t.id ASC",
            r => {
                decimal payable = r.Money("calculated_payable");
                decimal settled = r.Money("settled");
                // Unpaid is payable minus allocations, never below zero. Payable 300 with 120
                // allocated gives 180; with 300 or more allocated it gives 0, and the filter below
                // drops that row.
                return new SettleItem(r.Date("payment_date"), r.Str("transaction_no"), r.Str("order_no"), r.Str("category_name"), payable, Math.Max(0m, payable - settled));
            },
            ("$doc", doc.Id)).Where(x => x.Unpaid > 0).ToList();

        Ui.Fill(_fifoPreview, rows, x => new object[] {
            Formats.Stamp(x.Date),
            x.TxNo,
            x.OrderNo,
            x.Category,
            _store.Money(x.Payable),
            _store.Money(x.Unpaid)
        });
    }

    void Save()
    {
        if (_doctors.Count == 0 || _doctor.SelectedIndex < 0) return;
        var doc = _doctors[_doctor.SelectedIndex];

        // Zero is rejected along with negative amounts, and focus returns to the amount box.
        if (_amount.Value <= 0m)
        {
            Ui.Warn(this, "Settlement amount must be greater than zero.");
            _amount.Focus();
            return;
        }

        if (!Ui.Confirm(this, $"Disburse settlement payment of {_store.Money(_amount.Value)} to {doc.Name} via {_method.SelectedItem}?")) return;

        string methodStr = (string)_method.SelectedItem!;
        string refNo = _referenceNo.Text.Trim();
        string notes = _notes.Text.Trim();

        // SavedSettlement is set and the dialog closed with OK only when Ui.Try reports success;
        // otherwise the dialog stays open.
        if (!Ui.Try(this, () =>
        {
            SavedSettlement = _store.CreateDoctorSettlement(doc.Id, _amount.Value, methodStr, refNo, notes);
        })) return;

        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// One preview row, whose Unpaid is the part of Payable not yet covered by allocations.
    /// </summary>
    private sealed record SettleItem(DateTime Date, string TxNo, string OrderNo, string Category, decimal Payable, decimal Unpaid);
}
