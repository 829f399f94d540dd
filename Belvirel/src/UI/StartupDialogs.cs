/*
 * Builds the dialogs that startup code shows one after another until the data protection layer is
 * ready, plus the Recovery Key display, entry prompt, print/save sheet, and the administrator PIN
 * and order archiving dialogs. Welcome, encrypt and unlock dialogs each finish with
 * DialogResult.OK after changing the protection state, and the caller then picks the next dialog
 * from that new state. Every path that issues a new key ends in RecoveryKeyDialog, which cannot be
 * dismissed until the user ticks the confirmation. Failures on disk are routed through SecureUi so
 * the user sees a message instead of an exception.
 */
using System.Drawing.Printing;
using Belvirel.Data;
using Belvirel.Security;
using Microsoft.Data.Sqlite;

namespace Belvirel.UI;

/// <summary>
/// Base for the first-run dialogs: centred on screen and shown in the taskbar because they appear
/// before any main window exists to own them.
/// </summary>
internal abstract class StartupDialog : DialogBase
{
    protected StartupDialog(string title, int width, int height)
        : base("CyneDex - " + title, width, height, showButtonBar: false)
    {
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
    }

    /// <summary>
    /// Returns true only when a backup was chosen and actually restored. Cancelling the file
    /// picker, a failed restore or a declined key prompt all return false, which leaves the calling
    /// dialog open so the user can try another route.
    /// </summary>
    protected bool RestoreFromBackup(DataProtection protection)
    {
        var file = SecureUi.ChooseBackupToRestore(this);
        if (file is null)
            return false;

        var report = SecureUi.Restore(this, protection, file);
        if (report is null)
            return false;

        // A backup of an encrypted laboratory needs the Recovery Key that was in use when it was
        // made - which, after a key change or across computers, is not this computer's key.
        //
        // And a backup of a plain laboratory is brought in *as* an encrypted one, with a new
        // Recovery Key of its own.

        if (report.NewRecoveryKey is { } newKey)
        {
            // The report carries a new key only when a plain backup was encrypted on the way in;
            // that key must be shown and confirmed like any other freshly issued key.
            SecureUi.ShowRecoveryKey(this, protection, newKey,
                "That backup was not encrypted. Its data is now encrypted on this computer, and this is " +
                "the Recovery Key for it.");
        }
        else
        {
            Ui.Info(this, "The backup has been restored.");
        }
        return true;
    }
}

internal sealed class WelcomeDialog : StartupDialog
{
    /// <summary>
    /// Both buttons set DialogResult.OK only after the protection state has changed, so the startup
    /// loop moves on to the next state instead of showing this dialog again.
    /// </summary>
    public WelcomeDialog(DataProtection protection) : base("Welcome", 560, 250)
    {
        Ui.Stack(Body,
            SecureUi.Text("Welcome to CyneDex", 34, Theme.Title, Theme.Nav),
            SecureUi.Text("No laboratory data was found on this computer.\n\n" +
                "Start a new laboratory, or restore your data from a backup if you are moving to this " +
                "computer or have reinstalled Windows.\n\n" +
                "All data is stored on this computer only, in an encrypted database.", 130));

        AddCancel("Exit");
        AddButton("Restore from a Backup...", Kind.Secondary, () =>
        {
            if (RestoreFromBackup(protection))
                DialogResult = DialogResult.OK;
        });
        AcceptButton = AddButton("Start a New Laboratory", Kind.Primary, () =>
        {
            // The key is captured by the lambda below. SecureUi.Run returns true only when the
            // action finished, and finishing means CreateNew returned and the assignment ran, so
            // key is set whenever execution reaches ShowRecoveryKey.
            string? key = null;
            if (!SecureUi.Run(this, "The new database could not be created:", () => key = protection.CreateNew()))
                return;

            SecureUi.ShowRecoveryKey(this, protection, key!,
                "Your new laboratory database is encrypted. This is its Recovery Key.");
            DialogResult = DialogResult.OK;
        });
    }
}

/// <summary>
/// The upgrade of an existing installation: its plain database becomes encrypted.
/// </summary>
internal sealed class EncryptDataDialog : StartupDialog
{
    private readonly DataProtection _protection;
    private readonly Button _encrypt;
    private readonly Button _exit;
    private readonly Label _progress = SecureUi.Text("", 24, Theme.Bold, Theme.Teal);
    private bool _busy;

    public EncryptDataDialog(DataProtection protection) : base("Protect Your Data", 640, 430)
    {
        _protection = protection;
        // Size in KB for display only; for example 5,242,880 bytes / 1024.0 = 5120, shown as
        // "5,120 KB" by the N0 format. FileInfo.Length throws if the database file is absent when
        // the dialog is built.
        var size = new FileInfo(protection.DatabasePath).Length / 1024.0;

        Ui.Stack(Body,
            SecureUi.Text("Your laboratory data needs to be encrypted", 34, Theme.Title, Theme.Nav),
            SecureUi.Text("This version of CyneDex keeps the database encrypted, so that nobody can read " +
                "patient records by copying the database file or taking the computer.\n\n" +
                "When you press Encrypt My Data:\n\n" +
                "  1.  An encrypted copy of your database is built. Your existing database is only read, " +
                "not changed.\n" +
                "  2.  The copy is compared with the original, record by record.\n" +
                "  3.  Only if everything matches does the encrypted copy take the place of the original.\n" +
                "  4.  Your original database is NOT deleted. It is moved, unchanged, to the " +
                "\"pre-encryption\" folder.\n" +
                "  5.  You are given a Recovery Key to print and keep safe.\n\n" +
                "If anything goes wrong, nothing is replaced and your data stays exactly as it is now.", 250),
            SecureUi.Text($"Database:  {protection.DatabasePath}   ({size:N0} KB)",
                24, Theme.Small, Theme.Muted),
            _progress);

        _exit = AddCancel("Exit");
        _encrypt = AddButton("Encrypt My Data", Kind.Primary, Encrypt);
        AcceptButton = _encrypt;
    }

    /// <summary>
    /// Runs the conversion on a pool thread so the window keeps painting; the await resumes on the
    /// UI thread, where the results are shown and the dialog is closed.
    /// </summary>
    private async void Encrypt()
    {
        SetBusy(true);

        EncryptionReport? report = null;
        Exception? failure = null;
        try
        {
            // Any exception thrown inside the task is rethrown at this await and lands in the
            // catch, so success and failure both continue on the UI thread below.
            report = await Task.Run(_protection.EncryptExisting);
        }
        catch (Exception ex)
        {
            failure = ex;
        }

        // The report dialog and the key are shown on the UI thread, never from the task: marking
        // the key as confirmed, and closing this dialog, are UI operations.
        SetBusy(false);

        // Explain returns null for exception types it does not recognise; the fallback then builds
        // the same heading plus the raw message, so every failure is reported and the dialog stays
        // open for another attempt or Exit.
        if (failure is not null)
        {
            Ui.Warn(this, SecureUi.Explain(failure,
                "Your data could not be encrypted, and it has been left exactly as it was:") ??
                "Your data could not be encrypted, and it has been left exactly as it was:\n\n" + failure.Message);
            return;
        }

        // The report is non-null here because failure is null only when the awaited call returned
        // normally.
        var verified = report!.Verified;
        Ui.Info(this,
            "Your laboratory data is now encrypted.\n\n" +
            $"Checked against the original: {verified.TotalRows:N0} records in {verified.Tables.Count} tables match exactly.\n\n" +
            "Your original, unencrypted database has been kept here:\n" + report.KeptOriginal + "\n\n" +
            "Once you are satisfied everything is in order, delete it from Settings > Security.");

        SecureUi.ShowRecoveryKey(this, _protection, report.RecoveryKey,
            "Your data is now encrypted. This is the Recovery Key for it.");
        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// While the task runs, every close request is refused, including the title bar button, since
    /// the Exit button alone would not stop the window from closing.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (_busy)
            e.Cancel = true;                  // never leave a half-converted database behind
        base.OnFormClosing(e);
    }

    /// <summary>
    /// One switch for the whole busy state: both buttons, the wait cursor, the progress line and
    /// the flag checked in OnFormClosing change together.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        _encrypt.Enabled = _exit.Enabled = !busy;
        UseWaitCursor = busy;
        _progress.Text = busy ? "Encrypting and checking your data. Please wait and do not switch off the computer..." : "";
    }
}

/// <summary>
/// The return visit after a Windows reinstall, or the first run after the data has been moved
/// from another computer or Windows account: an encrypted database that this Windows account
/// does not hold the key of.
///
/// With the recovery information it can be brought back on this account using the Recovery Key;
/// without it, the only way forward is to restore from a backup.
/// </summary>
internal sealed class UnlockDialog : StartupDialog
{
    /// <summary>
    /// When CanUnlock is false, the key box and Unlock button are disabled, so the only ways
    /// forward are restoring from a backup or exiting.
    /// </summary>
    public UnlockDialog(DataProtection protection) : base("Recovery Key Needed", 600, 290)
    {
        var box = SecureUi.KeyBox(readOnly: false);

        Ui.Stack(Body,
            SecureUi.Text("Enter your Recovery Key", 34, Theme.Title, Theme.Nav),
            SecureUi.Text("The laboratory data on this computer is encrypted, and this Windows account " +
                "does not hold its key. This is expected after Windows has been reinstalled, or when the " +
                "data has been moved from another computer or Windows account.\n\n" +
                (protection.CanUnlock
                    ? "Type the Recovery Key from your printed copy (9 groups of 4 characters):"
                    : "The recovery information is also missing from this computer, so the Recovery Key cannot be used here. Restore your data from a backup instead."), 112),
            box);
        box.Enabled = protection.CanUnlock;

        AddCancel("Exit");
        AddButton("Restore from a Backup...", Kind.Secondary, () =>
        {
            // Asks first because restoring here replaces encrypted data that is already on this
            // computer, unlike the same button in the welcome dialog.
            if (!Ui.Confirm(this, "Restore from a backup instead?\n\n" +
                "The encrypted data now on this computer will be set aside (not deleted) in the " +
                "\"unreadable\" folder, and the backup will take its place."))
                return;

            if (RestoreFromBackup(protection))
                DialogResult = DialogResult.OK;
        });

        var unlock = AddButton("Unlock", Kind.Primary, () =>
        {
            // On failure SecureUi.Run has already shown the reason; focus goes back to the box so
            // the user can correct the key and press Unlock again.
            if (!SecureUi.Run(this, "The data could not be unlocked:",
                () => protection.Unlock(box.Text)))
            {
                box.Focus();
                return;
            }

            Ui.Info(this, "The data has been unlocked for this Windows account. You will not be asked for the Recovery Key again on this computer.");
            DialogResult = DialogResult.OK;
        });
        unlock.Enabled = protection.CanUnlock;
        AcceptButton = unlock;
    }
}

/// <summary>
/// Shows a newly issued Recovery Key once, so that it can be printed, saved or copied, and
/// closes only after it is confirmed as recorded.
/// </summary>
internal sealed class RecoveryKeyDialog : DialogBase
{
    /// <summary>
    /// The key has to be recorded before this window lets go: no control box, Continue disabled
    /// until the checkbox is ticked, and user closes refused in OnFormClosing.
    /// </summary>
    public RecoveryKeyDialog(string recoveryKey, string keyId, string intro)
        : base("CyneDex - Recovery Key", 640, 400, showButtonBar: false)
    {
        StartPosition = FormStartPosition.CenterScreen;
        ControlBox = false;

        // The sheet text is built once, so printing and saving in the same session carry the same
        // issue time.
        var sheet = RecoveryKeySheet.Text(recoveryKey, keyId);

        var box = SecureUi.KeyBox(readOnly: true);
        box.Text = recoveryKey;

        var actions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, Padding = new Padding(0, 4, 0, 0) };
        actions.Controls.Add(Ui.Btn("Print...", Kind.Secondary, () => RecoveryKeySheet.Print(this, sheet)));
        actions.Controls.Add(Ui.Btn("Save to a USB Drive...", Kind.Secondary, () => RecoveryKeySheet.Save(this, sheet)));
        // Clipboard.SetText throws on an empty string, so this button assumes a non-empty key.
        actions.Controls.Add(Ui.Btn("Copy", Kind.Secondary, () => Clipboard.SetText(recoveryKey)));

        var confirm = new CheckBox
        {
            Text = "I have printed or written down this Recovery Key and will keep it in a safe place.",
            Dock = DockStyle.Top, Height = 30, Font = Theme.Bold,
        };

        Ui.Stack(Body,
            SecureUi.Text("Keep this Recovery Key safe", 34, Theme.Title, Theme.Nav),
            SecureUi.Text(intro, 26),
            box,
            actions,
            SecureUi.Text("You will need it to open your data after Windows is reinstalled, on a replacement " +
                "computer, or when restoring a backup on another computer.\n\n" +
                "Keep it away from this computer, and keep it private: together with a backup it opens all of " +
                "your patient records. It is not stored anywhere else and is never sent to anyone, so if it is " +
                "lost, nobody - including the software vendor - can recover data that needs it.",
                124, null, Theme.Muted),
            confirm);

        // The only path to DialogResult.OK; the checkbox handler keeps it enabled only while the
        // box is ticked, so unticking disables it again.
        var done = AddButton("Continue", Kind.Primary, () => DialogResult = DialogResult.OK);
        done.Enabled = false;
        confirm.CheckedChanged += (_, _) => done.Enabled = confirm.Checked;
    }

    /// <summary>
    /// Only UserClosing is refused, for example Alt+F4. Closes with other reasons, such as Windows
    /// shutting down, are let through.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The key is shown exactly once. There is no way out of this window that leaves it without
        // having been confirmed as recorded.
        if (e.CloseReason == CloseReason.UserClosing && DialogResult != DialogResult.OK)
            e.Cancel = true;

        base.OnFormClosing(e);
    }
}

/// <summary>Enter a Recovery Key the program did not issue this time - a restore, or a mistake.</summary>
internal sealed class RecoveryKeyPrompt : DialogBase
{
    private readonly TextBox _box = SecureUi.KeyBox(readOnly: false);

    /// <summary>
    /// Used for keys typed in during a restore, where the caller needs a key other than the one
    /// this computer holds.
    /// </summary>
    public RecoveryKeyPrompt(string message) : base("CyneDex - Recovery Key", 600, 220, showButtonBar: false)
    {
        Ui.Stack(Body, SecureUi.Text(message, 84), _box);

        AddCancel("Cancel");
        AcceptButton = AddButton("Continue", Kind.Primary, () =>
        {
            // Only the shape of the key is checked here; whether it actually opens the backup is
            // decided later by the restore, which may bring this prompt back with a rejection
            // message.
            if (!RecoveryKey.TryNormalize(_box.Text, out _))
            {
                Ui.Warn(this, "That is not a complete Recovery Key. Please check it against your printed copy; " +
                    "it has 9 groups of 4 characters.");
                _box.Focus();
                return;
            }
            DialogResult = DialogResult.OK;
        });
    }

    /// <summary>
    /// Returns the text exactly as typed, in upper case because of the key box; it is not replaced
    /// by the normalised form.
    /// </summary>
    public string Key => _box.Text;
}

/// <summary>Printing and saving the Recovery Key, so that it exists somewhere other than this computer.</summary>
internal static class RecoveryKeySheet
{
    /// <summary>
    /// Plain text used both for printing and for the saved file, laid out for a fixed-width font so
    /// the labelled lines align. The issue time comes from the local clock at the moment the sheet
    /// is built.
    /// </summary>
    public static string Text(string recoveryKey, string keyId) =>
        "CyneDex Laboratory Management Software\n" +
        "RECOVERY KEY\n\n" +
        recoveryKey + "\n\n" +
        $"Key ID:     {keyId}\n" +
        $"Issued:     {DateTime.Now:dd-MMM-yyyy HH:mm}\n" +
        "Laboratory: ______________________________\n\n" +
        "This key opens the laboratory's encrypted data:\n" +
        "  - after Windows has been reinstalled,\n" +
        "  - on a replacement computer,\n" +
        "  - when restoring a backup on another computer.\n\n" +
        "Keep this page in a safe place, away from the computer,\n" +
        "and do not share it. Anyone who has this key and a backup\n" +
        "of the data can read the patient records.\n\n" +
        "If this key is lost, nobody - including the software\n" +
        "vendor - can recover data that needs it.";

    /// <summary>
    /// Prints a single page: DrawString wraps the sheet inside the page margins, and HasMorePages
    /// is never set, so anything that does not fit is cut off.
    /// </summary>
    public static void Print(IWin32Window owner, string sheet)
    {
        using var document = new PrintDocument { DocumentName = "CyneDex Recovery Key" };
        document.PrintPage += (_, e) =>
        {
            using var body = new Font("Consolas", 12f);
            Printing.LabDocument.MatchPrinterUnits(e.Graphics);
            e.Graphics.DrawString(sheet, body, Brushes.Black, e.MarginBounds);
        };

        using var dialog = new PrintDialog { Document = document, UseEXDialog = true };
        if (dialog.ShowDialog(owner) != DialogResult.OK)
            return;

        // Only printer and Win32 errors are turned into a warning; a cancelled print dialog
        // returns earlier without printing.
        try
        {
            document.Print();
        }
        catch (Exception ex) when (ex is InvalidPrinterException or System.ComponentModel.Win32Exception)
        {
            Ui.Warn(owner, "The Recovery Key could not be printed:\n\n" + ex.Message);
        }
    }

    /// <summary>
    /// WriteAllText replaces a file of the same name; the save dialog's overwrite prompt, on by
    /// default, asks before that happens.
    /// </summary>
    public static void Save(IWin32Window owner, string sheet)
    {
        using var dialog = new SaveFileDialog
        {
            Title = "Save the Recovery Key to a USB drive",
            Filter = "Text file (*.txt)|*.txt",
            FileName = "CyneDex-recovery-key.txt",
        };
        if (dialog.ShowDialog(owner) != DialogResult.OK)
            return;

        try
        {
            File.WriteAllText(dialog.FileName, sheet);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Ui.Warn(owner, "The Recovery Key could not be saved:\n\n" + ex.Message);
            return;
        }

        Ui.Info(owner, "Recovery Key saved.\n\n" +
            "Keep that drive somewhere safe, away from this computer. Do not keep the file on this computer or on the drive that holds your backups.");
    }
}

/// <summary>
/// Asks for the Administrator Security PIN and checks it against the store.
/// </summary>
internal sealed class AdminPinDialog : DialogBase
{
    private readonly Store _store;
    private readonly TextBox _pin;
    /// <summary>
    /// Set only after the store has accepted the PIN, so a caller reading it after DialogResult.OK
    /// gets the verified, trimmed value.
    /// </summary>
    public string? VerifiedPin { get; private set; }

    public AdminPinDialog(Store store) : base("Administrator Security PIN", 420, 200, false)
    {
        _store = store;
        // The box holds at most 8 characters, the longest PIN SetAdminPinDialog accepts.
        _pin = new TextBox { UseSystemPasswordChar = true, MaxLength = 8 };
        var grid = new FormGrid(130);
        grid.Add("Security PIN *", _pin, true);
        Ui.Stack(Body,
            new Label { Text = "Enter the Administrator Security PIN to authorise this protected action.", Dock = DockStyle.Top, Height = 40, ForeColor = Theme.Muted },
            grid);
        AddCancel("Cancel");
        AcceptButton = AddButton("Verify PIN", Kind.Primary, Verify);
        Load += Form_Load;
    }

    /// <summary>
    /// Leading and trailing spaces are trimmed before checking, so " 1234 " is checked as "1234". A
    /// wrong PIN and a LabException both clear the box so the next attempt starts empty.
    /// </summary>
    private void Verify()
    {
        string pin = _pin.Text.Trim();
        if (pin.Length == 0) { Ui.Warn(this, "Enter the Administrator Security PIN."); _pin.Focus(); return; }
        try
        {
            if (!_store.VerifyAdminDeletePin(pin))
            {
                _pin.Clear(); _pin.Focus();
                Ui.Warn(this, "Incorrect Administrator Security PIN."); return;
            }
            VerifiedPin = pin;
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (LabException ex) { _pin.Clear(); Ui.Warn(this, ex.Message); }
    }

    /// <summary>
    /// Focusing in Load lets the user type the PIN straight away.
    /// </summary>
    private void Form_Load(object? s, EventArgs e) => _pin.Focus();
}

internal sealed class SetAdminPinDialog : DialogBase
{
    private readonly Store _store;
    private readonly TextBox _currentPassword;
    private readonly TextBox _newPin;
    private readonly TextBox _confirmPin;

    /// <summary>
    /// The PIN boxes are limited to 8 characters to match the label; the 4–8 digit rule itself is
    /// not checked in this dialog.
    /// </summary>
    public SetAdminPinDialog(Store store) : base("Administrator Security PIN", 460, 285, false)
    {
        _store = store;
        _currentPassword = new TextBox { UseSystemPasswordChar = true, MaxLength = 32 };
        _newPin = new TextBox { UseSystemPasswordChar = true, MaxLength = 8 };
        _confirmPin = new TextBox { UseSystemPasswordChar = true, MaxLength = 8 };
        var grid = new FormGrid(170);
        grid.Add("Current Admin Password *", _currentPassword, true);
        grid.Add("New Security PIN (4–8 digits) *", _newPin, true);
        grid.Add("Confirm Security PIN *", _confirmPin, true);
        Ui.Stack(Body,
            new Label { Text = "Set or change the Administrator Security PIN required to permanently delete completed F2 / Order records.", Dock = DockStyle.Top, Height = 40, ForeColor = Theme.Muted },
            grid);
        AddCancel("Cancel");
        AcceptButton = AddButton("Save PIN", Kind.Primary, Save);
        Shown += (_, _) => _currentPassword.Focus();
    }

    /// <summary>
    /// The new PIN and its confirmation are compared after trimming, while the current password is
    /// passed as typed. The success message and closing happen only when Ui.Try reports that the
    /// store call succeeded.
    /// </summary>
    private void Save()
    {
        if (_newPin.Text.Trim() != _confirmPin.Text.Trim()) { Ui.Warn(this, "New Security PIN and confirmation do not match."); _confirmPin.Focus(); return; }
        if (!Ui.Try(this, () => _store.SetAdminDeletePin(_newPin.Text.Trim(), _currentPassword.Text))) return;
        Ui.Info(this, "Administrator Security PIN saved securely.");
        DialogResult = DialogResult.OK;
        Close();
    }
}

internal sealed class ArchiveOrderDialog : DialogBase
{
    private readonly Store _store;
    private readonly OrderSummary _order;
    private readonly ComboBox _state;
    private readonly TextBox _reason;

    /// <summary>
    /// Lets the user mark an order as archived or voided with a reason; the store change happens
    /// only after a second confirmation.
    /// </summary>
    public ArchiveOrderDialog(Store store, OrderSummary order) : base("Archive / Void Order - " + order.OrderNo, 500, 280, false)
    {
        _store = store;
        _order = order;
        // The combo offers exactly these two states, and the selected one is passed to the store
        // as the new order status.
        _state = Ui.Combo(200, OrderStatus.Archived, OrderStatus.Voided);
        _reason = Ui.Multi("");
        _reason.MaxLength = 500;
        var grid = new FormGrid(170);
        grid.Add("Mark order as *", _state);
        grid.Add("Reason *", _reason, true);
        Ui.Stack(Body,
            new Label { Text = $"Order {order.OrderNo} - {order.PatientName} ({order.PatientCode}). An archived or voided order is hidden from the order list unless its filter is chosen.", Dock = DockStyle.Top, Height = 56, ForeColor = Theme.Muted },
            grid);
        AddCancel("Cancel");
        AddButton("Save", Kind.Primary, Save);
        Load += Form_Load;
    }

    /// <summary>
    /// The cast assumes the combo has a selected string item. An empty reason is refused before any
    /// confirmation appears, and the store is called only after the user confirms the exact state
    /// and reason.
    /// </summary>
    private void Save()
    {
        string state = (string)_state.SelectedItem!;
        string reason = _reason.Text.Trim();
        if (reason.Length == 0) { Ui.Warn(this, "Enter a reason for archiving or voiding this order."); _reason.Focus(); return; }
        if (!Ui.ConfirmAction(this, "Confirm " + state, $"Mark order {_order.OrderNo} ({_order.PatientName}) as {state}?\n\nReason: {reason}\n\nHistorical results and financial records will remain intact.", "Yes – " + state, "Cancel")) return;
        if (!Ui.Try(this, () => _store.ArchiveOrder(_order.Id, state, reason))) return;
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Focus starts in the reason box because that is the only field the user has to type in.
    /// </summary>
    private void Form_Load(object? s, EventArgs e) => _reason.Focus();
}
