/*
 * Shows the licence state for this computer and offers three actions: copying the activation
 * request, installing a replacement through ActivationDialog, and deactivating the licence for
 * transfer. RefreshSummary re-checks the store and publishes the result to LicenceRuntime.Current,
 * so a successful replacement updates both the label and that shared state. Deactivation builds a
 * code, shows it in DeactivationCodeDialog, and then ends this dialog with Abort.
 */
using System.Drawing;
using System.Windows.Forms;
using Cynedex.Licensing;
using Belvirel.Data;
using Belvirel.Licensing;

namespace Belvirel.UI;

/// <summary>Licence management for an operational installation.</summary>
internal sealed class LicenseManageDialog : DialogBase
{
    private readonly LicenseStore _store;
    private readonly Label _summary = new()
    {
        AutoSize = false,
        Height = 72,
        UseMnemonic = false,
        Dock = DockStyle.Top
    };

    public LicenseManageDialog(LicenseStore store) : base("CyneDex - Licence", 520, 360)
    {
        _store = store;
        // This runs before the layout is built, so the summary label already holds its text and
        // colour when first shown.
        RefreshSummary();

        var buttonRow = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0) };
        buttonRow.Controls.Add(Ui.Btn("Copy Activation Request", Kind.Secondary, () =>
        {
            try { Clipboard.SetText(_store.ActivationRequest()); Ui.Info(this, "Activation request copied."); }
            catch { Ui.Warn(this, "Could not copy to the clipboard."); }
        }));
        buttonRow.Controls.Add(Ui.Btn("Install / Replace Licence…", Kind.Primary, Replace));
        buttonRow.Controls.Add(Ui.Btn("Deactivate for Transfer…", Kind.Danger, BeginTransfer));

        Ui.Stack(
            Body,
            _summary,
            new Label
            {
                Text = "Purchase or upgrade at https://vendor.example/laboratory — then import the signed licence they return.",
                Dock = DockStyle.Top,
                Height = 40,
                UseMnemonic = false,
                ForeColor = Theme.Muted
            },
            buttonRow);
        AddCancel("Close");
    }

    private void RefreshSummary()
    {
        var check = _store.Check();
        // Every refresh overwrites the shared LicenceRuntime.Current with the fresh check result,
        // not just this dialog's label.
        LicenceRuntime.Current = check;
        string device = DeviceFingerprint.Format(_store.Fingerprint);
        _summary.Text = check.Message + "\nDevice: " + device;
        // The colour depends only on IsUsable; the message text carries the detail.
        _summary.ForeColor = check.IsUsable ? Theme.Green : Theme.Red;
    }

    private void Replace()
    {
        using var d = new ActivationDialog(_store, "Install or replace the licence for this computer.");
        // Cancelling the activation dialog leaves both the summary and the runtime licence state
        // untouched.
        if (d.ShowDialog(this) == DialogResult.OK) RefreshSummary();
    }

    private void BeginTransfer()
    {
        var license = _store.Load();
        if (license is null)
        {
            Ui.Warn(this, "There is no Professional licence file to deactivate. Local trials are not transferred.");
            return;
        }

        // Either marker is enough to treat the licence as a trial: a claims type of trial, or the
        // local trial signature value.
        if (license.Claims.Type == "trial"
            || string.Equals(license.SignatureBase64, "LOCAL-TRIAL", StringComparison.Ordinal))
        {
            Ui.Warn(this, "Trial licences are not transferred. Activate a Professional licence first.");
            return;
        }

        if (!Ui.Confirm(this,
            "Deactivate this licence on this PC?\n\n"
            + "You will receive a deactivation code to send to your supplier. "
            + "CyneDex will not open again until a replacement licence is installed."))
            return;

        // The code is built from the loaded licence before the revoke and clear calls run, so it
        // is produced while the licence data is still in hand.
        string code = _store.DeactivationCode(license);
        _store.MarkRevoked(license.Claims.LicenceId);
        _store.Clear();
        using var display = new DeactivationCodeDialog(code);
        display.ShowDialog(this);
        // Abort, rather than OK or Cancel, tells the caller the licence was released; it is set
        // only after the code dialog has closed.
        DialogResult = DialogResult.Abort;
    }
}

/// <summary>Displays the one-use deactivation code after an old PC releases its licence.</summary>
internal sealed class DeactivationCodeDialog : DialogBase
{
    public DeactivationCodeDialog(string code) : base("CyneDex - Deactivation Code", 520, 320)
    {
        // The code sits in a read-only box that fills the dialog, so it can be selected by hand;
        // the Copy button places the same string on the clipboard.
        var box = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Font = new Font("Consolas", 9F),
            Dock = DockStyle.Fill,
            Text = code
        };
        Ui.Stack(
            Body,
            new Label
            {
                Text = "Send this code to your supplier, then keep a copy until the replacement licence arrives.",
                Dock = DockStyle.Top,
                Height = 40,
                UseMnemonic = false,
                ForeColor = Theme.Muted
            },
            box);
        AddButton("Copy", Kind.Secondary, () =>
        {
            try { Clipboard.SetText(code); Ui.Info(this, "Copied."); }
            catch { Ui.Warn(this, "Could not copy."); }
        });
        // Done only closes the dialog; this dialog does not store the code anywhere.
        AcceptButton = AddButton("Done", Kind.Primary, () => DialogResult = DialogResult.OK);
    }
}
