/*
 * Windows Forms dialogs for closing the app, handling an expired licence, entering an export
 * password, and editing inventory items and stock receipts and issues. Each dialog reports its
 * outcome through DialogResult. The inventory dialogs collect field values and pass them to a
 * Store method wrapped in Ui.Try, closing with OK only when that call reports success.
 * ExitConfirmationDialog runs a verified backup on a worker thread, and a shared busy flag blocks
 * every way of closing it until the backup ends. InventoryItemDialog.QtyBox builds the quantity
 * spinners that the receive and issue dialogs also use.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using Belvirel.Backup;
using Belvirel.Data;
using Belvirel.Licensing;
using Belvirel.Security;

namespace Belvirel.UI;

/// <summary>
/// The caller reads ShouldExit after the dialog closes. Only YES – EXIT sets it to true, and BACKUP
/// NOW leaves the application open whether the backup succeeds or fails.
/// </summary>
sealed class ExitConfirmationDialog : Form
{
    readonly Store _store;
    readonly DataProtection _protection;
    readonly Label _message, _status;
    readonly ProgressBar _progress;
    readonly Button _btnYesExit, _btnBackupNow, _btnCancel;
    /// <summary>
    /// Set for the whole length of a backup. The button handlers and the FormClosing guard check
    /// it, so nothing can close the dialog mid-backup.
    /// </summary>
    bool _busy;

    public bool ShouldExit { get; private set; }

    public ExitConfirmationDialog (Store store, DataProtection protection)
    {
        _store = store;
        _protection = protection;
        Text = "Close CyneDex";
        Font = Theme.Regular;
        BackColor = Color.White;
        ForeColor = Color.FromArgb (15, 23, 42);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size (540, 215);
        Icon = AppIcon.Current;
        WindowChrome.ApplyDialog (this, false);

        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding (24, 20, 24, 12), BackColor = Color.White };
        _message = new Label
        {
            Text = "Are you sure you want to close CyneDex?",
            Font = new Font ("Segoe UI Semibold", 12.5f),
            ForeColor = Color.FromArgb (15, 23, 42),
            Dock = DockStyle.Top, Height = 32,
            TextAlign = ContentAlignment.MiddleLeft
        };
        var detail = new Label
        {
            Text = "You can exit immediately, run a verified encrypted backup now while keeping CyneDex open, or cancel.",
            Font = Theme.Small,
            ForeColor = Color.FromArgb (71, 85, 105),
            Dock = DockStyle.Top, Height = 42,
            TextAlign = ContentAlignment.TopLeft
        };
        _status = new Label
        {
            Text = "Creating and verifying encrypted database backup...",
            Font = Theme.SmallBold,
            ForeColor = Color.FromArgb (22, 140, 145),
            Dock = DockStyle.Top, Height = 22, Visible = false,
            TextAlign = ContentAlignment.MiddleLeft
        };
        _progress = new ProgressBar
        {
            Dock = DockStyle.Top, Height = 14,
            Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 25, Visible = false
        };
        // Controls docked to the top are laid out from the last one added, so adding in reverse
        // gives the visual order message, detail, status, then the progress bar.
        body.Controls.Add (_progress);
        body.Controls.Add (_status);
        body.Controls.Add (detail);
        body.Controls.Add (_message);

        // With right-to-left flow the first control added sits rightmost, so the buttons read YES
        // – EXIT, BACKUP NOW, NO – CANCEL from left to right.
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 64,
            FlowDirection = FlowDirection.RightToLeft, WrapContents = false,
            Padding = new Padding (16, 12, 16, 12),
            BackColor = Color.FromArgb (248, 250, 252)
        };
        _btnCancel = MakeButton ("NO – CANCEL", Color.FromArgb (226, 232, 240), Color.FromArgb (15, 23, 42), 140, () =>
        {
            if (_busy) return;
            ShouldExit = false;
            DialogResult = DialogResult.Cancel;
            Close ();
        });
        _btnBackupNow = MakeButton ("BACKUP NOW", Color.FromArgb (15, 157, 88), Color.White, 150, () => RunBackupNowAsync ());
        _btnYesExit = MakeButton ("YES – EXIT", Color.FromArgb (220, 38, 38), Color.White, 145, () =>
        {
            if (_busy) return;
            ShouldExit = true;
            DialogResult = DialogResult.OK;
            Close ();
        });
        buttons.Controls.AddRange (new Control[] { _btnCancel, _btnBackupNow, _btnYesExit });

        // The bottom-docked button strip is added last, so it claims its height first and the
        // fill-docked body takes the space that is left.
        Controls.Add (body);
        Controls.Add (buttons);
        // Esc runs the cancel handler, which does nothing while a backup is running.
        CancelButton = _btnCancel;
        // Cancels user-initiated closes, such as the title-bar button, while busy. Close() called
        // from code is also treated as a user close, which is why the success path clears _busy
        // before it closes the dialog.
        FormClosing += (_, e) =>
        {
            if (_busy && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
        };
    }

    /// <summary>
    /// Builds a borderless flat button of the given width. With UseMnemonic off, an ampersand in
    /// the text is drawn as written instead of marking an access key.
    /// </summary>
    static Button MakeButton (string text, Color back, Color fore, int width, Action click)
    {
        var button = new Button
        {
            Text = text,
            UseMnemonic = false,
            BackColor = back,
            ForeColor = fore,
            FlatStyle = FlatStyle.Flat,
            Font = Theme.SmallBold,
            Width = width,
            Height = 38,
            Margin = new Padding (10, 0, 0, 0),
            Cursor = Cursors.Hand
        };
        button.FlatAppearance.BorderSize = 0;
        button.Click += (_, _) => click ();
        return button;
    }

    /// <summary>
    /// Locks the dialog, shows the status label and the marquee bar, then runs RunVerifiedBackup on
    /// the thread pool under the "manual" label. The code after the await runs back on the UI
    /// thread.
    /// </summary>
    async void RunBackupNowAsync ()
    {
        if (_busy) return;
        _busy = true;
        _btnYesExit.Enabled = false;
        _btnBackupNow.Enabled = false;
        _btnCancel.Enabled = false;
        _status.Visible = true;
        _progress.Visible = true;
        UseWaitCursor = true;
        try
        {
            var result = await Task.Run (() => AutoBackup.RunVerifiedBackup (_store, _protection, "manual"));
            // The form may have been disposed while the backup was running. Returning here avoids
            // touching disposed controls.
            if (IsDisposed) return;
            // On failure the warning is shown and the method returns. The finally block then
            // re-enables all three buttons so the user can retry or cancel.
            if (result.Status != AutoBackupStatus.Succeeded)
            {
                Ui.Warn (this, result.Message + "\n\nYou can retry the backup or click NO – CANCEL to return.");
                return;
            }
            Ui.Info (this, "Backup completed successfully!\n\nBackup location:\n" + result.DailyPath);
            // A successful backup keeps the application open, as the detail text promises. Only
            // YES – EXIT sets ShouldExit to true. The backup is over, so the closing guard lets go.
            ShouldExit = false;
            _busy = false;
            DialogResult = DialogResult.Cancel;
            Close ();
        }
        finally
        {
            // Runs on every exit path, including the failure return and after the success Close.
            // It restores the buttons, hides the progress controls and clears the busy flag, but
            // only while the form still exists.
            if (!IsDisposed)
            {
                _busy = false;
                _btnYesExit.Enabled = true;
                _btnBackupNow.Enabled = true;
                _btnCancel.Enabled = true;
                _status.Visible = false;
                _progress.Visible = false;
                UseWaitCursor = false;
            }
        }
    }
}

/// <summary>
/// Possible outcomes are OK once a licence is usable, Retry to continue in read-only mode, or the
/// Exit button added by AddCancel.
/// </summary>
sealed class ExpiredLicenseDialog : DialogBase
{
    readonly LicenseStore _store;

    public ExpiredLicenseDialog (LicenseStore store, Cynedex.Licensing.LicenseCheck check)
        : base ("CyneDex — Licence Expired", 560, 360)
    {
        _store = store;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        WindowChrome.ApplyDialog (this);
        // Claims are absent when the check carries no licence. The plan, laboratory and expiry
        // rows are then left out, and only the message rows remain.
        var claims = check.License?.Claims;
        var grid = new FormGrid (labelWidth: 140);
        grid.Add ("", InfoLabel ("Your CyneDex licence needs attention", bold: true, color: Theme.Red));
        grid.Add ("Detail", InfoLabel (check.Message, color: Theme.Muted));
        if (claims != null)
        {
            grid.Add ("Plan", InfoLabel (Cynedex.Licensing.LicenseType.Display (claims.Type)));
            grid.Add ("Laboratory", InfoLabel (claims.LabName));
            // A licence with no expiry shows a dash. Otherwise the date is shown as year-month-day
            // with a UTC suffix.
            grid.Add ("Expires", InfoLabel (claims.ExpiresUtc is { } expires ? expires.ToString ("yyyy-MM-dd") + " UTC" : "—"));
        }
        grid.Add ("", InfoLabel ("Patient history, results and reports stay on this computer. " +
            "You can continue in read-only mode, run encrypted backups, and renew without creating a new database.",
            color: Theme.Muted));
        Ui.Stack (Body, grid);

        AddCancel ("Exit");
        AddButton ("View Plans…", Kind.Primary, () =>
        {
            // Only OK or Retry from the plans dialog is passed on as this dialog's result. Any
            // other result keeps this dialog open.
            using var plans = new ProfessionalUpgradeDialog (_store, null, null);
            var result = plans.ShowDialog (this);
            if (result == DialogResult.OK) DialogResult = DialogResult.OK;
            else if (result == DialogResult.Retry) DialogResult = DialogResult.Retry;
        });
        AddButton ("Renew / Import Licence…", Kind.Secondary, () =>
        {
            using var dlg = new ActivationDialog (_store, check.Message);
            if (dlg.ShowDialog (this) != DialogResult.OK) return;
            // A successful activation is checked again before closing. If the licence is still
            // unusable, the new message is shown and the dialog stays open.
            var recheck = _store.Check ();
            if (recheck.IsUsable) DialogResult = DialogResult.OK;
            else Ui.Warn (this, recheck.Message);
        });
        // Enter chooses read-only mode, which closes with Retry.
        AcceptButton = AddButton ("Continue Read-Only", Kind.Secondary, () => DialogResult = DialogResult.Retry);
    }

    /// <summary>
    /// A maximum width of 500 with height 0 makes long text wrap at 500 pixels while the label
    /// grows downward.
    /// </summary>
    internal static Label InfoLabel (string text, bool bold = false, Color? color = null) => new()
    {
        Text = text, AutoSize = true, MaximumSize = new Size (500, 0),
        UseMnemonic = false,
        Font = bold ? Theme.Bold : Theme.Regular,
        ForeColor = color ?? Theme.Text,
        Margin = new Padding (0,4,0,4)
    };
}

/// <summary>
/// After the dialog closes with OK, the caller reads the typed text through Password.
/// </summary>
sealed class ExportPasswordDialog : DialogBase
{
    readonly TextBox _password, _confirm;
    readonly bool _unlock;
    public string Password => _password.Text;

    /// <summary>
    /// Asks for the password of a transport export: a new one, typed twice, when writing an
    /// export, or with <paramref name="unlock"/> the one an existing export was protected with.
    /// </summary>
    public ExportPasswordDialog (bool unlock = false)
        : base (unlock ? "Open Password-Protected Export" : "Export Password", 460, unlock ? 190 : 230, false)
    {
        _unlock = unlock;
        _password = new TextBox { UseSystemPasswordChar = true, MaxLength = 128 };
        _confirm = new TextBox { UseSystemPasswordChar = true, MaxLength = 128 };
        var grid = new FormGrid (140);
        grid.Add ("Export password *", _password, true);
        // In unlock mode the confirm box is never shown, so Ok skips the match check.
        if (!unlock) grid.Add ("Confirm password *", _confirm, true);
        Ui.Stack (Body,
            new Label
            {
                Text = unlock
                    ? "Enter the password this export was protected with."
                    : "Choose a password of at least 8 characters. It is needed to open the export; keep it apart from the file.",
                Dock = DockStyle.Top, Height = 40, UseMnemonic = false, ForeColor = Theme.Muted
            },
            grid);
        AddCancel ();
        AcceptButton = AddButton (unlock ? "Open" : "Export", Kind.Primary, Ok);
        // Focus is set in Shown because the box can only take focus once the form is visible.
        Shown += (_, _) => _password.Focus ();
    }

    /// <summary>
    /// The 8-character minimum applies in both modes, so a 7-character password is rejected even
    /// when opening an existing export.
    /// </summary>
    void Ok ()
    {
        if (_password.Text.Length < 8) { Ui.Warn (this, "Use a password of at least 8 characters."); return; }
        if (!_unlock && _password.Text != _confirm.Text) { Ui.Warn (this, "Password confirmation does not match."); return; }
        DialogResult = DialogResult.OK;
    }
}

/// Inventory item add/edit. Quantity / lots / expiry / batch numbers are not
/// editable here — they move only via Receive / Issue.
sealed class InventoryItemDialog : DialogBase
{
    readonly TextBox _code, _name, _unit, _manufacturer, _storage, _notes;
    readonly ComboBox _category;
    readonly NumericUpDown _reorder;
    readonly CheckBox _active;

    /// <summary>
    /// A null item builds an add form with defaults: unit "pcs", active checked, reorder level 0. A
    /// given item fills the boxes with its stored values.
    /// </summary>
    public InventoryItemDialog (Store store, InventoryItem? item = null) : base (item is null ? "Add Inventory Item" : "Edit Inventory Item")
    {
        var grid = new FormGrid (140);
        grid.Add ("Code", _code = Ui.Box (item?.Code ?? "", max: 40));
        grid.Add ("Name *", _name = Ui.Box (item?.Name ?? "", max: 120));
        // The stored category is normalized before it is selected among InventoryCategory.All.
        grid.Add ("Category", _category = Ui.Combo (InventoryCategory.All, InventoryCategory.Normalize (item?.Category)));
        grid.Add ("Unit", _unit = Ui.Box (item?.Unit ?? "pcs", max: 20));
        grid.Add ("Manufacturer", _manufacturer = Ui.Box (item?.Manufacturer ?? "", max: 80));
        grid.Add ("Storage", _storage = Ui.Box (item?.Storage ?? "", max: 80));
        grid.Add ("Reorder level", _reorder = QtyBox ());
        // The spinner comes from QtyBox, so the reorder level must lie between 0 and 1,000,000
        // with two decimals.
        _reorder.Value = item?.ReorderLevel ?? 0;
        grid.Add ("Active", _active = new CheckBox { Checked = item?.Active ?? true, AutoSize = true }, labelText: false);
        grid.Add ("Notes", _notes = Ui.Box (item?.Notes ?? "", max: 240), labelText: true);
        Ui.Stack (Body, grid);

        AddCancel ();
        AcceptButton = AddButton ("Save", Kind.Primary, () =>
        {
            // Builds a new item from the fields, using Id 0 when adding. No quantity or lot data
            // is copied into it. If no category is selected, it falls back to "Reagent".
            var edited = new InventoryItem
            {
                Id = item?.Id ?? 0,
                Code = _code.Text,
                Name = _name.Text,
                Category = _category.SelectedItem as string ?? "Reagent",
                Unit = _unit.Text,
                Manufacturer = _manufacturer.Text,
                Storage = _storage.Text,
                ReorderLevel = _reorder.Value,
                Active = _active.Checked,
                Notes = _notes.Text
            };
            // If the save fails, the dialog stays open so the entry can be corrected.
            if (Ui.Try (this, () => store.SaveInventoryItem (edited))) DialogResult = DialogResult.OK;
        });
    }

    /// <summary>
    /// Spinner with two decimal places, ranging from 0 to max, which defaults to 1,000,000.
    /// </summary>
    internal static NumericUpDown QtyBox (decimal max = 1000000) => new ()
    {
        DecimalPlaces = 2,
        Maximum = max,
        Minimum = 0,
        ThousandsSeparator = true,
        Width = 120,
        TextAlign = HorizontalAlignment.Right
    };
}

/// Receive stock: add a lot against an existing item.
sealed class ReceiveStockDialog : DialogBase
{
    readonly ComboBox _item;
    readonly TextBox _lot, _supplier, _invoice, _note;
    readonly DateTimePicker _expiry;
    readonly NumericUpDown _qty, _cost;

    public ReceiveStockDialog (Store store, long? preferItemId = null) : base ("Receive Stock", 560, 430)
    {
        // Only active items are offered for receiving.
        var items = store.ListInventoryItems (activeOnly: true);
        _item = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        _item.Items.AddRange (items.Cast<object> ().ToArray ());
        // If the preferred id is not in the list, FirstOrDefault returns null and nothing is
        // selected. The next line then falls back to the first item.
        if (preferItemId is { } id) _item.SelectedItem = items.FirstOrDefault (i => i.Id == id);
        if (_item.SelectedIndex < 0 && _item.Items.Count > 0) _item.SelectedIndex = 0;

        _lot = new TextBox { MaxLength = 40 };
        // The check box lets the user record a lot with no expiry. When unchecked, it becomes a
        // null expiry on save.
        _expiry = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "dd-MMM-yyyy", ShowCheckBox = true, Checked = true };
        _qty = InventoryItemDialog.QtyBox (1000000);
        _qty.Value = 1;
        _cost = Ui.MoneyBox ();
        _supplier = new TextBox { MaxLength = 80 };
        _invoice = new TextBox { MaxLength = 40 };
        _note = new TextBox { MaxLength = 160 };
        // The default expiry is twelve months from today.
        _expiry.Value = DateTime.Today.AddMonths (12);

        var grid = new FormGrid (140);
        grid.Add ("Item *", _item, true);
        grid.Add ("Lot / batch no.", _lot, true);
        grid.Add ("Expiry date", _expiry);
        grid.Add ("Quantity *", _qty);
        grid.Add ("Unit cost", _cost);
        grid.Add ("Supplier", _supplier, true);
        grid.Add ("Invoice / bill no.", _invoice, true);
        grid.Add ("Note", _note, true);
        Body.Controls.Add (grid);

        AddCancel ("Cancel");
        AcceptButton = AddButton ("Receive", Kind.Primary, () =>
        {
            if (_item.SelectedItem is not InventoryItem selected)
            {
                Ui.Warn (this, "Select an inventory item first."); return;
            }
            // Keeps only the date part of the picker value, dropping the time of day.
            DateTime? expiry = _expiry.Checked ? _expiry.Value.Date : null;
            if (Ui.Try (this, () => store.ReceiveStock (selected.Id, _lot.Text, expiry, _qty.Value, _cost.Value,
                _supplier.Text, _invoice.Text, _note.Text))) DialogResult = DialogResult.OK;
        });
    }
}

/// Stock issue from a specific lot (default: the first listed usable lot, with lots listed
/// earliest-expiry first).
sealed class IssueStockDialog : DialogBase
{
    readonly ComboBox _lot;
    readonly NumericUpDown _qty;
    readonly TextBox _note;
    readonly Label _hint;

    public IssueStockDialog (Store store, long? preferItemId = null, long? preferLotId = null) : base ("Issue Stock", 560, 300)
    {
        // An item id of 0 is passed when no item is preferred. Lots without stock are excluded,
        // and so are lots whose status is "Expired".
        var lots = store.ListInventoryLots (itemId: preferItemId ?? 0, withStockOnly: true)
            .Where (l => l.ExpiryStatus != "Expired").ToList ();
        _lot = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        _lot.Items.AddRange (lots.Cast<object> ().ToArray ());
        if (preferLotId is { } lid) _lot.SelectedItem = lots.FirstOrDefault (l => l.Id == lid);
        if (_lot.SelectedIndex < 0 && _lot.Items.Count > 0) _lot.SelectedIndex = 0;
        // The handler is attached after the initial selection and called directly further down.
        // The quantity box and hint label do not exist yet at this point.
        _lot.SelectedIndexChanged += (_, _) => SyncQty ();
        _qty = InventoryItemDialog.QtyBox ();
        _note = new TextBox { MaxLength = 160 };
        _note.PlaceholderText = "e.g. Issued to Biochemistry";
        _hint = new Label { AutoSize = true, ForeColor = Theme.Muted, Font = Theme.Small, MaximumSize = new Size (360, 0) };
        SyncQty ();

        var grid = new FormGrid (120);
        grid.Add ("Lot *", _lot, true);
        grid.Add ("Quantity *", _qty);
        grid.Add ("Note", _note, true);
        grid.Add ("", _hint, labelText: true);
        Body.Controls.Add (grid);

        AddCancel ("Cancel");
        AcceptButton = AddButton ("Issue", Kind.Primary, () =>
        {
            if (_lot.SelectedItem is not InventoryLot lot) { Ui.Warn (this, "No usable stock lot is available."); return; }
            if (Ui.Try (this, () => store.IssueStock (lot.Id, _qty.Value, _note.Text))) DialogResult = DialogResult.OK;
        });
    }

    /// <summary>
    /// Caps the quantity at the selected lot's stock. For example, with 5 on hand the maximum is 5
    /// and a quantity of 0 becomes 1. With 0.5 on hand the quantity is cut to 0.5. With nothing on
    /// hand the maximum is 0.01.
    /// </summary>
    void SyncQty ()
    {
        if (_lot.SelectedItem is not InventoryLot lot)
        {
            _hint.Text = "Lots are listed earliest-expiry first."; return;
        }
        _qty.Maximum = Math.Max (lot.QtyOnHand, 0.01m);
        _qty.Value = Math.Min (_qty.Value <= 0 ? 1 : _qty.Value, _qty.Maximum);
        // The 0.## format drops trailing zeros, so 12.50 is shown as 12.5. The expiry part is
        // added only when the lot has an expiry date.
        _hint.Text = $"{lot.ItemName} · available {lot.QtyOnHand:0.##} {lot.Unit}" +
                     (lot.ExpiryDate is { } e ? $" · expiry {e:dd-MMM-yyyy}" : "");
    }
}
