/*
 * Builds three modal dialogs: an About and licence screen, a re-entry prompt after an inactivity
 * lock, and first-administrator creation. The About dialog takes a snapshot of licence, trial and
 * integrity state when it is constructed, and writes the licence check into the shared
 * LicenceRuntime.Current. Its sub-dialog buttons refresh that shared status and close About with
 * Retry, or with Abort when a licence import asks for a new launch. The other two dialogs close
 * with OK only after the store confirms the password or both creates the account and signs in.
 */
using Cynedex.Licensing;
using Belvirel.Data;
using Belvirel.Licensing;
using Belvirel.Update;

namespace Belvirel.UI;

/// <summary>Product information and licence status.</summary>
internal sealed class AboutLicenceDialog : DialogBase
{
    /// <summary>
    /// Each row is filled from values read once here, so the dialog never updates itself; a changed
    /// licence needs a new instance.
    /// </summary>
    public AboutLicenceDialog(LicenseStore store) : base("CyneDex — About & Licence", 560, 520)
    {
        var status = store.Check();
        // Storing the fresh check keeps the session-wide status in step with what this window
        // shows.
        LicenceRuntime.Current = status;
        var integrity = IntegrityGuard.Check();
        var c = status.License?.Claims;
        // TryLoad may return null, and the expiry row below falls back to the claim's own date in
        // that case.
        var trial = TrialLedger.TryLoad();
        var grid = new FormGrid();
        grid.Add("Product", Lbl("CyneDex Laboratory Management Software", true));
        grid.Add("Edition", Lbl("Single-PC Edition"));
        grid.Add("Version", Lbl(Brand.Version));
        grid.Add("Licence", Lbl(status.Message, true, status.IsUsable ? Theme.Green : Theme.Red));
        // Claims are null when no licence is present; the dialog then shows only the general,
        // trial, device and integrity rows.
        if (c is not null)
        {
            // Commercial edition names. Raw claims are never displayed in place
            // of human text.
            grid.Add("Product edition", Lbl(ProductEdition.Display(c.ProductEdition)));
            grid.Add("Type", Lbl(LicenseType.Display(c.Type)));
            if (!string.IsNullOrWhiteSpace(c.CustomerName)) grid.Add("Customer", Lbl(c.CustomerName));
            grid.Add("Laboratory", Lbl(c.LabName));
            grid.Add("Licence ID", Lbl(c.LicenceId));
            grid.Add("Status", Lbl(LicenseClaimStatus.Normalize(c.Status)));
            grid.Add("Issued (UTC)", Lbl(c.IssuedUtc.ToString("yyyy-MM-dd")));
            var activated = store.ActivatedUtc();
            grid.Add("Activated (UTC)", Lbl(activated?.ToString("yyyy-MM-dd") ?? "—"));
            // A "trial" licence with a ledger shows the ledger's expiry, which can move after a
            // check-in. Any other case shows the claim's expiry, and a null claim expiry reads
            // "Never".
            var expiresText = (c.Type == "trial" && trial is not null)
                ? trial.ExpiresUtc.ToString("yyyy-MM-dd")
                : c.ExpiresUtc?.ToString("yyyy-MM-dd") ?? "Never";
            grid.Add("Expires (UTC)", Lbl(expiresText));
            if (!string.IsNullOrWhiteSpace(c.TransactionReference))
                grid.Add("Transaction", Lbl(c.TransactionReference!));
        }
        var trialStatus = LicenceRuntime.DescribeTrialStatus();
        // The trial row is added only when a description exists, in amber rather than the licence
        // colour.
        if (trialStatus is not null) grid.Add("Trial", Lbl(trialStatus, false, Theme.AmberText));
        grid.Add("Device", Lbl(DeviceFingerprint.Format(store.Fingerprint)));
        // Skipped is shown green like Ok. Every other integrity status is red.
        grid.Add("Integrity", Lbl(integrity.Message, false,
            integrity.Status is IntegrityStatus.Ok or IntegrityStatus.Skipped
                ? Theme.Green : Theme.Red));
        grid.Add("", Lbl("Purchase or upgrade at https://vendor.example/laboratory — then import the signed licence they return.", false, Theme.Muted));
        var actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, Margin = new Padding(0, 8, 0, 0) };
        // Assigning DialogResult in a handler closes this modal form and hands that result to
        // whoever showed it.
        actions.Controls.Add(Ui.Btn("Trial Status…", Kind.Secondary, () =>
        {
            using var dialog = new TrialStatusDialog(store);
            dialog.ShowDialog(this);
            // A completed check-in may have extended the trial: refresh the
            // shared session status and reopen About so the new expiry shows.
            LicenceRuntime.Current = store.Check();
            DialogResult = DialogResult.Retry;
        }));
        actions.Controls.Add(Ui.Btn("Manage Licence…", Kind.Primary, () =>
        {
            using var dialog = new LicenseManageDialog(store);
            // Import Now requests a new launch so the updater/migration run before sign-in.
            if (dialog.ShowDialog(this) == DialogResult.Abort) { DialogResult = DialogResult.Abort; return; }
            // An import or removal changed the licence: refresh the session
            // status instead of the window's stale snapshot, and reopen About.
            LicenceRuntime.Current = store.Check();
            DialogResult = DialogResult.Retry;
        }));
        actions.Controls.Add(Ui.Btn("Copy Activation Request", Kind.Secondary, () =>
        {
            // The bare catch covers failures from building the request as well as from the
            // clipboard, and both show the same warning.
            try { Clipboard.SetText(store.ActivationRequest()); Ui.Info(this, "Activation request copied."); }
            catch { Ui.Warn(this, "Could not copy to the clipboard."); }
        }));
        Ui.Stack(Body, grid, actions);
        AddCancel("Close");
    }

    /// <summary>User-visible text: never a truncation hazard.</summary>
    internal static Label Lbl(string text, bool bold = false, Color? color = null) => new()
    {
        Text = text, AutoSize = true, MaximumSize = new Size(500, 0),
        UseMnemonic = false,
        Font = bold ? Theme.Bold : Theme.Regular,
        ForeColor = color ?? Theme.Text, Margin = new Padding(0, 4, 0, 4)
    };
}

/// <summary>Re-entry after an inactivity lock: the used-session password.</summary>
internal sealed class UnlockSessionDialog : DialogBase
{
    private readonly Store _store;
    /// <summary>
    /// This length limit is fixed here, unlike CreateAdminDialog, which takes its limit from
    /// Store.MaxPasswordLength.
    /// </summary>
    private readonly TextBox _password = new() { UseSystemPasswordChar = true, MaxLength = 128 };

    public UnlockSessionDialog(Store store) : base("CyneDex - Locked", 400, 180, false)
    {
        _store = store;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = true;
        // This falls back from display name to username, then to an empty string. With no user the
        // intro simply starts with a blank line.
        var who = store.User?.DisplayName ?? store.User?.Username ?? "";
        var intro = new Label { Text = who + "\nThe application was locked after inactivity. Enter your password to continue.",
                                Dock = DockStyle.Top, Height = 44, UseMnemonic = false, ForeColor = Theme.Muted };
        var grid = new FormGrid(100);
        grid.Add("Password", _password, true);
        Ui.Stack(Body, intro, grid);
        // Sign Out is the cancel path, so any result other than OK means the session is not
        // resumed.
        AddCancel("Sign Out");
        // As the AcceptButton, Unlock runs TryUnlock when Enter is pressed in the password box.
        AcceptButton = AddButton("Unlock", Kind.Primary, TryUnlock);
    }

    private void TryUnlock()
    {
        // On a wrong password the dialog stays open with the field cleared and focused, so the
        // user can retry as often as needed.
        if (_store.ConfirmPassword(_password.Text)) { DialogResult = DialogResult.OK; return; }
        Ui.Warn(this, "Incorrect password.");
        _password.Clear();
        _password.Focus();
    }
}

/// <summary>First administrator creation (fresh laboratories).</summary>
internal sealed class CreateAdminDialog : DialogBase
{
    private readonly Store _store;
    private readonly TextBox _username = new() { MaxLength = 32 };
    private readonly TextBox _display = new() { MaxLength = 80 };
    private readonly TextBox _password = new() { UseSystemPasswordChar = true, MaxLength = Store.MaxPasswordLength };
    private readonly TextBox _confirm = new() { UseSystemPasswordChar = true, MaxLength = Store.MaxPasswordLength };

    public CreateAdminDialog(Store store) : base("CyneDex - Create Administrator", 480, 340, false)
    {
        _store = store;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = true;
        var grid = new FormGrid(140);
        grid.Add("Username *", _username, true);
        grid.Add("Display name *", _display, true);
        grid.Add("Password *", _password, true);
        grid.Add("Confirm password *", _confirm, true);
        var intro = new Label
        {
            Text = "Create the first Super Admin account for this laboratory.\n" +
                   "Password must be exactly 4 digits. Later openings ask for password only.",
            Dock = DockStyle.Top, Height = 48, UseMnemonic = false, ForeColor = Theme.Muted
        };
        Ui.Stack(Body, intro, grid);
        AddCancel("Exit");
        AcceptButton = AddButton("Create and Sign In", Kind.Primary, Save);
    }

    private void Save()
    {
        // Checking for a mismatch first means the store is never called and no account is created.
        if (_password.Text != _confirm.Text)
        {
            Ui.Warn(this, "The password and confirmation do not match.");
            return;
        }
        // When Ui.Try reports failure, the method returns early and the dialog stays open for
        // correction.
        if (!Ui.Try(this, () =>
        {
            // The account is created before sign-in is attempted. If sign-in then fails, the
            // account remains and the exception explains that.
            var admin = _store.CreateFirstAdmin(_username.Text, _display.Text, _password.Text);
            // Completing first setup starts one normal used session.
            if (_store.TrySignIn(admin.Username, _password.Text) is null)
                throw new LabException("The account was created but sign-in failed. Try signing in again.");
        })) { return; }
        // OK is reached only after both creation and sign-in have succeeded.
        DialogResult = DialogResult.OK;
    }
}
