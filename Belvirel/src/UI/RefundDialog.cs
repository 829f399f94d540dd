/*
 * Builds a modal form that collects a refund amount, method, reason and receipt key for one
 * payment and passes them to Store.ProcessPatientRefund. The constructor sets the refundable
 * ceiling and prefills every control. ProcessRefund checks the amount and the reason, asks for
 * confirmation, then submits with the button disabled. After a successful call the returned
 * PatientRefund is stored in ProcessedRefund and the dialog closes with OK, so callers should read
 * ProcessedRefund only after an OK result.
 */
using Belvirel.Data;
using Belvirel.Printing;

namespace Belvirel.UI;

/// <summary>
/// Processes a traceable patient refund against an existing payment.
/// </summary>
internal sealed class RefundDialog : DialogBase
{
    private readonly Store _store;
    private readonly Payment _payment;
    private readonly string _orderNo;
    /// <summary>
    /// Ceiling supplied by the caller: the amount control is capped at it, and ProcessRefund checks
    /// against it again.
    /// </summary>
    private readonly decimal _maxRefundable;
    private readonly Label _paymentDetails;
    private readonly NumericUpDown _amount;
    private readonly ComboBox _method;
    private readonly TextBox _reason;
    private readonly TextBox _idempotencyKey;
    private readonly Button _submit;

    /// <summary>
    /// Assigned only inside the store call in ProcessRefund, so it stays null after a cancel or a
    /// failed call.
    /// </summary>
    public PatientRefund? ProcessedRefund { get; private set; }

    public RefundDialog(Store store, Payment payment, string orderNo, decimal maxRefundable)
        : base($"Process Patient Refund - {orderNo}", 620, 560, true)
    {
        _store = store;
        _payment = payment;
        _orderNo = orderNo;
        _maxRefundable = maxRefundable;

        var info = Ui.InfoBlock(64);
        info.Text =
            $"Order {orderNo}   |   Payment date {Formats.Stamp(payment.PaidAt)}   |   Method: {payment.Method}\n" +
            $"Payment amount: {store.Money(payment.Amount)}   |   Refundable balance: {store.Money(maxRefundable)}";

        _paymentDetails = Ui.Muted("");

        int r = 0;
        var grid = Ui.Form();
        Ui.FormRow(grid, r, "Payment date", _paymentDetails, true); r++;
        // Minimum and Maximum both floor at 0.01 so the control stays valid when the balance is
        // zero; with maxRefundable 0 the range is 0.01–0.01, and ProcessRefund's ceiling check
        // then rejects that 0.01.
        _amount = new NumericUpDown { Minimum = 0.01m, Maximum = Math.Max(0.01m, maxRefundable), DecimalPlaces = 2, Value = Math.Max(0.01m, maxRefundable), Increment = 10, ThousandsSeparator = true, Width = 180 };
        Ui.FormRow(grid, r, "Refund amount", _amount); r++;
        _method = Ui.Combo(200, "Cash", "Transfer", "Card", "Cheque", "Online", "Insurance");
        _method.Text = payment.Method; // prefill with the original method; still editable if policy differs
        Ui.FormRow(grid, r, "Refund method", _method); r++;
        _reason = Ui.Multi("");
        _reason.MinimumSize = new System.Drawing.Size(0, 88);
        Ui.FormRow(grid, r, "Reason *", _reason); r++;
        _idempotencyKey = Ui.Data();
        // The payment id plus a new GUID in N format (32 hex digits, no hyphens) gives each
        // opening of the dialog its own key; the user may edit it, and it is trimmed before
        // submission.
        _idempotencyKey.Text = $"REFUND-{payment.Id}-{Guid.NewGuid():N}";
        Ui.FormRow(grid, r, "Device Sync / receipt key", _idempotencyKey);

        Body.Controls.Add(grid);
        Body.Controls.Add(info);
        _paymentDetails.Text =
            $"#{payment.Id} · {store.Money(payment.Amount)} via {payment.Method}" +
            (string.IsNullOrWhiteSpace(payment.Note) ? "" : $" · {payment.Note}");

        AddCancel();
        _submit = AddButton("Process Refund", Kind.Primary, ProcessRefund);

        // Pressing Enter on the form runs ProcessRefund, the same as clicking the button.
        AcceptButton = _submit;
    }

    private void ProcessRefund()
    {
        // The checks run in the order amount, ceiling, reason; each failure focuses the offending
        // control and returns without calling the store.
        if (_amount.Value <= 0)
        {
            Ui.Warn(this, "Refund amount must be greater than zero.");
            _amount.Focus();
            return;
        }
        if (_amount.Value > _maxRefundable)
        {
            Ui.Warn(this, $"Refund amount cannot exceed the remaining refundable balance of {_store.Money(_maxRefundable)}.");
            _amount.Focus();
            return;
        }

        // Trimming first means a whitespace-only reason is rejected and only the trimmed text is
        // submitted.
        var reason = _reason.Text.Trim();
        if (string.IsNullOrWhiteSpace(reason))
        {
            Ui.Warn(this, "Please provide a reason for the refund.");
            _reason.Focus();
            return;
        }

        if (!Ui.Confirm(this, $"Process a patient refund of {_store.Money(_amount.Value)}?\n\nThis will record a traceable refund and reverse associated doctor financials where applicable."))
            return;

        // Disabled for the duration of the call so a second click cannot submit the refund twice.
        _submit.Enabled = false;
        try
        {
            var method = (string)_method.SelectedItem!;
            var key = _idempotencyKey.Text.Trim();
            // When Ui.Try returns false the button is re-enabled and the dialog stays open for
            // another attempt.
            if (!Ui.Try(this, () => ProcessedRefund = _store.ProcessPatientRefund(_payment.Id, _amount.Value, reason, method, key)))
            {
                _submit.Enabled = true;
                return;
            }
            DialogResult = DialogResult.OK;
        }
        catch
        {
            // An exception that escapes still re-enables the button before it propagates.
            _submit.Enabled = true;
            throw;
        }
    }
}
