/*
 * Manages the payments against one order. The header shows the order's totals, paid amount and
 * balance; the grid lists its payments; and a bottom bar adds a new payment, capped at the
 * balance. Users allowed "billing.refund" get Refund and Remove on each row, and everyone else
 * gets only Remove. Each successful change sets Changed and reloads the order from the store, so
 * the header, grid and cap reflect the result.
 */
using Belvirel.Data;
using Belvirel.Printing;
using System.Windows.Forms;

namespace Belvirel.UI;

/// <summary>The payments received against one order: adding, removing
/// and refunding them.</summary>
internal sealed class PaymentDialog : DialogBase
{
    private readonly Store _store;
    private readonly long _orderId;
    private readonly Label _info = Ui.InfoBlock(62);
    private readonly DataGridView _grid = Ui.Grid();
    private readonly NumericUpDown _amount = Ui.MoneyBox(120);
    /// <summary>
    /// Methods is static, so it is already filled when this instance initializer runs, even though
    /// it is declared further down.
    /// </summary>
    private readonly ComboBox _method = Ui.Combo(120, Methods);
    private readonly TextBox _note = new()
    {
        Width = 170,
        MaxLength = 120,
        PlaceholderText = "Note (optional)",
        Margin = new Padding(2, 5, 4, 0),
    };
    private readonly Button _add;
    public static readonly string[] Methods = { "Cash", "Card", "Bank Transfer", "Online", "Other" };

    public PaymentDialog(Store store, long orderId) : base("Payments", 700, 470)
    {
        _store = store;
        _orderId = orderId;
        _amount.Margin = new Padding(2, 5, 4, 0);
        Ui.Col(_grid, "date", "DATE", 140);
        Ui.Col(_grid, "method", "METHOD", 90);
        Ui.Col(_grid, "amount", "AMOUNT", 100, right: true);
        Ui.Col(_grid, "note", "NOTE", 130, fill: true);
        // The permission is checked once, at construction, and decides which row actions exist for
        // the life of the window.
        if (store.Can("billing.refund"))
        {
            Ui.ActStrip(_grid, "ACTIONS", 150,
                new Ui.ActItem("refund", "Refund...", false),
                new Ui.ActItem("remove", "Remove", false));
            Ui.OnAction(_grid, (act, row) =>
            {
                var payment = Ui.Item<Payment>(row);
                if (act == "refund")
                {
                    // The refund dialog receives the payment, the order number and how much of
                    // that payment can still be refunded.
                    using var dialog = new RefundDialog(_store, payment, _store.GetOrder(_orderId).Summary.OrderNo, _store.RefundableBalance(payment.Id));
                    if (dialog.ShowDialog(this) == DialogResult.OK) { Changed = true; Reload(); }
                    return;
                }
                if (!Ui.ConfirmDelete(this, "the " + store.Money(payment.Amount) + " payment of " + Formats.Stamp(payment.PaidAt))) return;
                store.DeletePayment(payment.Id);
                Changed = true;
                Reload();
            });
        }
        else
        {
            // Without the refund right, each row gets only a single Remove button.
            Ui.Act(_grid, "remove", "Remove", 70, true);
            Ui.OnAction(_grid, (_, row) =>
            {
                var payment = Ui.Item<Payment>(row);
                if (!Ui.ConfirmDelete(this, "the " + store.Money(payment.Amount) + " payment of " + Formats.Stamp(payment.PaidAt))) return;
                store.DeletePayment(payment.Id);
                Changed = true;
                Reload();
            });
        }
        _add = Ui.Btn("Add Payment", Kind.Primary, Add);
        var bar = Ui.Bar(Ui.BarLabel("Amount:"), _amount, Ui.BarLabel("Method:"), _method, _note, _add);
        // Docked to the bottom, so the grid added after it fills the space between the header and
        // this bar.
        bar.Dock = DockStyle.Bottom;
        bar.Height = 44;
        Ui.Stack(Body, _info, bar, _grid);
        AddCancel("Close");
        // Pressing Enter adds a payment with the current entry values.
        AcceptButton = _add;
        Reload();
        ActiveControl = _amount;
    }

    /// <summary>Whether any payment was added, removed or refunded.</summary>
    public bool Changed { get; private set; }

    private void Reload()
    {
        var d = _store.GetOrder(_orderId);
        var o = d.Summary;
        Text = "Payments - " + o.OrderNo;
        _info.Text = $"{d.Patient.Name}   ({d.Patient.Code})   |   Order {o.OrderNo}   |   {Formats.Day(o.Date)}\n" +
                     $"Subtotal: {_store.Money(o.Subtotal)}      Discount: {_store.Money(o.Discount)}      Net Total: {_store.Money(o.Net)}\n" +
                     $"Paid: {_store.Money(o.Paid)}      Balance Due: {_store.Money(o.Balance)}      ({o.PaymentStatus})";
        Ui.Fill(_grid, d.Payments, p => new object[] { Formats.Stamp(p.PaidAt), p.Method, _store.Money(p.Amount), p.Note });
        // The whole balance is suggested and is also the ceiling; once
        // settled, the entry controls are disabled.
        _amount.Maximum = o.Balance;
        // Maximum is set before Value so that the new value is never above the cap: with a balance
        // of 250, both become 250.
        _amount.Value = o.Balance;
        _amount.Enabled = _method.Enabled = _note.Enabled = _add.Enabled = o.Balance > 0;
        // The note is cleared after each reload, so a note is never reused for the next payment.
        _note.Clear();
    }

    private void Add()
    {
        // On failure, Ui.Try returns false and the entered amount, method and note stay in place
        // for correction.
        if (!Ui.Try(this, () => _store.AddPayment(_orderId, _amount.Value, (string)_method.SelectedItem!, _note.Text))) return;
        Changed = true;
        Reload();
    }
}
