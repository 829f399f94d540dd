/*
 * A modal dialog, built entirely in its constructor, that summarises the current licence and trial
 * state. It runs a licence check through the store, publishes the result to LicenceRuntime.Current
 * and loads any saved trial record. It then fills a FormGrid with one of three row sets: a running
 * trial, an ended trial, or the check message. Three buttons can follow: start a trial, upgrade,
 * and activate a paid key. Each successful path sets DialogResult and closes, so the caller can
 * re-read the licence state.
 */
#nullable disable
using System;
using System.Windows.Forms;
using Belvirel.Licensing;
using Cynedex.Licensing;

namespace Belvirel.UI;

/// <summary>
/// Read-only trial / activation summary.
/// </summary>
internal sealed class TrialStatusDialog : DialogBase
{
    /// <summary>
    /// Kept so the button handlers can start a trial or open the upgrade and activation dialogs
    /// against the same store.
    /// </summary>
    private readonly LicenseStore _store;

    public TrialStatusDialog(LicenseStore store)
        : base("CyneDex Laboratory Management Software", 560, 480, allowResize: false)
    {
        _store = store;
        StartPosition = FormStartPosition.CenterParent;

        // The check runs each time the dialog is built, and the result becomes the shared current
        // licence state.
        var check = store.Check();
        LicenceRuntime.Current = check;
        var claims = check.License?.Claims;
        var trial = TrialLedger.TryLoad();
        // This is false when there is no licence or its claims are null.
        var isTrial = claims?.Type == "trial";

        var grid = new FormGrid(160);
        grid.Add("", ValueLabel("CyneDex Laboratory Management Software", bold: true));
        grid.Add("", ValueLabel("1-day free trial", bold: true, color: Theme.AmberText));

        // The running-trial rows need both a trial-type licence and a saved trial record. The
        // status text still comes from check.IsUsable, so an expired trial licence shows the check
        // message in red.
        if (isTrial && trial != null)
        {
            var days = TrialLedger.DaysRemaining(trial.ExpiresUtc);
            var statusColor = check.IsUsable ? Theme.Green : Theme.Red;
            grid.Add("Status", ValueLabel(check.IsUsable ? "Active — full Professional features" : check.Message, bold: true, color: statusColor));
            grid.Add("Trial Start Date", ValueLabel(trial.ActivatedUtc.ToString("yyyy-MM-dd") + " UTC"));
            grid.Add("Expiration Date", ValueLabel(trial.ExpiresUtc.ToString("yyyy-MM-dd") + " UTC"));
            grid.Add("Days Remaining", ValueLabel(days.ToString(), bold: true));
            // The lab name comes from the trial record first, then from the licence claims, then a
            // dash.
            grid.Add("Laboratory Name", ValueLabel(string.IsNullOrWhiteSpace(trial.LabName) ? (claims?.LabName ?? "—") : trial.LabName));
            grid.Add("Computer Registration", ValueLabel(DeviceFingerprint.Format(store.Fingerprint)));
            if (claims != null) grid.Add("Licence ID", ValueLabel(claims.LicenceId));
        }
        else if (trial != null && !check.IsUsable)
        {
            grid.Add("Status", ValueLabel("Trial ended", bold: true, color: Theme.Red));
            grid.Add("Trial Start Date", ValueLabel(trial.ActivatedUtc.ToString("yyyy-MM-dd") + " UTC"));
            grid.Add("Expiration Date", ValueLabel(trial.ExpiresUtc.ToString("yyyy-MM-dd") + " UTC"));
            grid.Add("Days Remaining", ValueLabel("0"));
            grid.Add("Laboratory Name", ValueLabel(string.IsNullOrWhiteSpace(trial.LabName) ? "—" : trial.LabName));
            grid.Add("Computer Registration", ValueLabel(DeviceFingerprint.Format(store.Fingerprint)));
        }
        else
        {
            grid.Add("Status", ValueLabel(check.Message, color: Theme.Muted));
            grid.Add("Computer Registration", ValueLabel(DeviceFingerprint.Format(store.Fingerprint)));
            grid.Add("", ValueLabel("Start a free 1-day trial with one click — no activation key. Paid Professional plans still require a supplier licence key. No patient information is collected for activation.",
                color: Theme.Muted));
        }

        grid.Add("", ValueLabel("Purchase or upgrade at https://lab-vendor.example/laboratory — then import the signed licence they return.", color: Theme.Muted));
        var buttons = new FlowLayoutPanel { AutoSize = true, Margin = new System.Windows.Forms.Padding(0, 8, 0, 0) };
        // The trial button appears only while nothing is usable and either no trial record exists
        // or the check found no licence at all.
        if (!check.IsUsable && (trial == null || check.Status == LicenseStatus.NoLicence))
            buttons.Controls.Add(Ui.Btn("Start 1-day free trial", Kind.Primary, StartLocalTrial));
        buttons.Controls.Add(Ui.Btn("Upgrade to Professional", Kind.Primary, Upgrade));
        buttons.Controls.Add(Ui.Btn("Activate paid licence…", Kind.Secondary, () =>
        {
            using var activation = new ActivationDialog(_store, "Paste a Professional licence key from your supplier.");
            // A successful activation also closes this dialog with OK.
            if (activation.ShowDialog(this) == DialogResult.OK) { DialogResult = DialogResult.OK; Close(); }
        }));

        Ui.Stack(Body, grid, buttons);
        AddCancel("Close");
    }

    /// <summary>
    /// MaximumSize (500, 0) wraps text at 500 px with unlimited height. Turning off UseMnemonic
    /// makes an "&amp;" display literally.
    /// </summary>
    internal static Label ValueLabel(string text, bool bold = false, System.Drawing.Color? color = null) =>
        new()
        {
            Text = text,
            AutoSize = true,
            MaximumSize = new System.Drawing.Size(500, 0),
            Font = bold ? Theme.Bold : Theme.Regular,
            ForeColor = color ?? Theme.Text,
            UseMnemonic = false,
            Margin = new System.Windows.Forms.Padding(0, 4, 0, 4),
        };

    /// <summary>
    /// On failure it warns and keeps the dialog open. On success it confirms and closes with OK.
    /// </summary>
    private void StartLocalTrial()
    {
        var result = _store.StartLocalTrial();
        if (!result.IsUsable)
        {
            Ui.Warn(this, result.Message);
            return;
        }

        Ui.Info(this, "1-day free trial started.\n\n" + result.Message);
        DialogResult = DialogResult.OK;
        Close();
    }

    private void Upgrade()
    {
        using var dialog = new ProfessionalUpgradeDialog(_store);
        var result = dialog.ShowDialog(this);
        // Only OK or Yes from the upgrade dialog is passed on as this dialog's result. Any other
        // answer leaves this dialog open.
        if (result is DialogResult.OK or DialogResult.Yes)
        {
            DialogResult = result;
            Close();
        }
    }
}
