/*
 * Shows a confirmation dialog for switching the billing currency. It states that only new orders
 * use the new currency, reports any unpaid balance left in the old one, reminds the user to
 * reprice tests, and collects a reason and a backup choice. The confirm button stays disabled
 * until the acknowledgement box is ticked, and Confirm checks that box again before closing with
 * OK. The caller reads CreateBackup and Reason once the dialog returns OK; nothing here acts on
 * either value.
 */
using System.Drawing;
using System.Windows.Forms;
using Belvirel.Data;

namespace Belvirel.UI;

internal sealed class CurrencyChangeDialog : DialogBase
{
    private readonly CheckBox _backupCheckbox;
    private readonly CheckBox _acknowledgeCheckbox;
    private readonly TextBox _reasonBox;
    private readonly Button _confirmButton;

    /// <summary>
    /// Starts ticked, so a backup is chosen unless the user clears the box.
    /// </summary>
    public bool CreateBackup => _backupCheckbox.Checked;
    /// <summary>
    /// Trimmed on read, so a reason of only spaces comes back as an empty string; the dialog never
    /// requires a reason.
    /// </summary>
    public string Reason => _reasonBox.Text.Trim();

    public CurrencyChangeDialog(string currentCurrencyDisplay, string requestedCurrencyDisplay, int unpaidOrdersCount, decimal unpaidOrdersBalance, string currentSymbol)
        : base("Currency Transition Warning & Protection", 620, 520, resizable: false)
    {
        _backupCheckbox = new CheckBox
        {
            Text = "Create an encrypted safety database backup before applying this change (Recommended)",
            AutoSize = true,
            Checked = true,
            Font = new Font(DefaultFont, FontStyle.Bold),
            Margin = new Padding(0, 8, 0, 8)
        };

        // Starts unticked; its CheckedChanged handler at the end of the constructor is the only
        // place that enables the confirm button.
        _acknowledgeCheckbox = new CheckBox
        {
            Text = "I confirm that historical invoices remain unchanged and test prices must be reviewed.",
            AutoSize = true,
            Checked = false,
            Margin = new Padding(0, 8, 0, 8)
        };

        _reasonBox = new TextBox { Width = 440, MaxLength = 200, PlaceholderText = "Reason for currency transition (e.g. International expansion, relocation)" };

        var flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(12)
        };

        // Header & Impact
        var header = new Label
        {
            Text = $"Transitioning Billing Currency: {currentCurrencyDisplay}  ➔  {requestedCurrencyDisplay}",
            Font = new Font(DefaultFont.FontFamily, 10.5f, FontStyle.Bold),
            ForeColor = Theme.Primary,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 10)
        };
        flow.Controls.Add(header);

        var description = new Label
        {
            Text = "IMPORTANT ARCHITECTURAL & LEGAL GUARANTEES:\n" +
                   "• The new currency applies ONLY to newly created orders and financial transactions.\n" +
                   "• Historical invoices, patient receipts, and doctor commission ledgers will NOT be converted.\n" +
                   "• Past records permanently preserve their original currency snapshot and exchange integrity.",
            AutoSize = true,
            MaximumSize = new Size(570, 0),
            ForeColor = Theme.Text,
            Margin = new Padding(0, 0, 0, 12)
        };
        flow.Controls.Add(description);

        // Metrics Panel
        var metricsPanel = new Panel
        {
            Width = 570,
            Padding = new Padding(10),
            Margin = new Padding(0, 0, 0, 12),
            BackColor = unpaidOrdersCount > 0 ? Color.FromArgb(254, 243, 199) : Color.FromArgb(236, 253, 245)
        };
        // Only the count decides which case is shown. The balance appears only when the count is
        // positive and uses N2 in the current culture, so 3 orders owing 1234.5 with symbol "Rs."
        // read "Rs. 1,234.50" under an English culture.
        var metricsLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(550, 0),
            ForeColor = unpaidOrdersCount > 0 ? Color.FromArgb(146, 64, 14) : Color.FromArgb(6, 95, 70),
            Font = new Font(DefaultFont, FontStyle.Bold),
            Text = unpaidOrdersCount > 0
                ? $"⚠️ OUTSTANDING BALANCES DETECTED:\nFound {unpaidOrdersCount} unpaid or partially paid orders with a combined balance of {currentSymbol} {unpaidOrdersBalance:N2}.\nThese balances will remain in {currentCurrencyDisplay}. Collections against them must be settled in original currency."
                : "✓ NO OUTSTANDING BALANCES:\nAll existing historical orders are fully settled. Safe for billing currency transition."
        };
        metricsPanel.Controls.Add(metricsLabel);
        // The label wraps at 550 pixels, so the panel height comes from the label's preferred
        // height plus 20 for the panel's 10-pixel padding above and below.
        metricsPanel.Height = metricsLabel.PreferredHeight + 20;
        flow.Controls.Add(metricsPanel);

        // Test Catalogue Price Reminder Panel
        var reminderPanel = new Panel
        {
            Width = 570,
            Padding = new Padding(10),
            Margin = new Padding(0, 0, 0, 12),
            BackColor = Color.FromArgb(239, 246, 255)
        };
        var reminderLabel = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(550, 0),
            ForeColor = Color.FromArgb(30, 64, 175),
            Text = $"ℹ️ TEST CATALOGUE PRICING REMINDER:\nExisting test prices were configured in {currentCurrencyDisplay}. Please review and update test prices under Catalog to reflect genuine local prices for {requestedCurrencyDisplay} (e.g. CBC = $15.00 vs Rs. 1,000)."
        };
        reminderPanel.Controls.Add(reminderLabel);
        // Sized the same way as the metrics panel, so the wrapped reminder text fits inside its
        // padding.
        reminderPanel.Height = reminderLabel.PreferredHeight + 20;
        flow.Controls.Add(reminderPanel);

        // Reason Note Entry
        var grid = new FormGrid(140);
        // Only the reason box goes into the form grid; the two checkboxes follow it directly in
        // the top-down flow.
        grid.Add("Reason / Note", _reasonBox);
        flow.Controls.Add(grid);

        flow.Controls.Add(_backupCheckbox);
        flow.Controls.Add(_acknowledgeCheckbox);

        Body.Controls.Add(flow);

        AddCancel();
        // Added after Cancel and created disabled, so Confirm can only be reached once the
        // acknowledgement is ticked.
        _confirmButton = AddButton("Confirm & Change Currency", Kind.Danger, () => Confirm());
        _confirmButton.Enabled = false;

        // Ticking and unticking the acknowledgement switches the button on and off, so its state
        // follows the checkbox.
        _acknowledgeCheckbox.CheckedChanged += (_, _) =>
        {
            _confirmButton.Enabled = _acknowledgeCheckbox.Checked;
        };
    }

    private void Confirm()
    {
        // A second check on the acknowledgement, so Confirm never sets OK unless the box is ticked
        // at that moment.
        if (!_acknowledgeCheckbox.Checked)
        {
            Ui.Warn(this, "Please acknowledge the confirmation checkbox to proceed.");
            return;
        }
        // OK is set before Close so the caller can tell a confirmation from a cancel.
        DialogResult = DialogResult.OK;
        Close();
    }
}
