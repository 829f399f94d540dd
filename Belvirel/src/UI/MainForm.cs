/*
 * Hosts the main window: a left navigation bar, a licence banner, a status bar and a content panel
 * that shows one page view at a time, each view created on its first visit. One page table
 * supplies key, label, function-key shortcut and permission, and it drives the nav buttons,
 * keyboard shortcuts, permission checks and the start page. A one-second timer refreshes the clock
 * and locks the session once the store's idle minutes pass with no noted activity, and an hourly
 * timer attempts automatic backups. Workspace changes refresh labels, permissions and the current
 * view, while theme changes rebuild every view. A user's close request passes catalog,
 * exit-handler and confirmation-dialog checks in turn.
 */
using Belvirel.Data;
using Belvirel.Licensing;
using Belvirel.Security;

namespace Belvirel.UI;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Entry order sets each nav button's table row, and the first entry the user may open becomes
    /// the start page. An entry with a null Permission would count as always allowed and its button
    /// would never be hidden.
    /// </summary>
    private static readonly (string Key, string Label, Keys Shortcut, string? Permission)[] Pages =
    [
        ("dashboard", "Dashboard", Keys.F1, "orders.view"),
        ("orders", "Orders", Keys.F2, "orders.view"),
        ("results", "Results", Keys.F3, "results.view"),
        ("catalog", "Catalog", Keys.F4, "catalog.view"),
        ("patients", "Patients", Keys.F5, "patients.view"),
        ("inventory", "Inventory", Keys.F6, "inventory.view"),
        ("settings", "Settings", Keys.F7, "settings.view")
    ];

    private readonly Workspace _workspace;
    private readonly Panel _content = new() { Dock = DockStyle.Fill, BackColor = Theme.Page };
    /// <summary>
    /// Views are kept by page key after their first visit and reused. They are disposed and cleared
    /// when the theme changes and when the form is disposed.
    /// </summary>
    private readonly Dictionary<string, ViewBase> _views = new();
    private readonly Dictionary<string, NavButton> _navButtons = new();
    private Panel? _navBar;
    private Panel? _statusBar;
    private readonly Label _labName = new()
    {
        AutoSize = false,
        AutoEllipsis = true,
        UseMnemonic = false,
        ForeColor = Theme.NavMutedText,
        BackColor = Color.Transparent,
        Font = Theme.Small,
        TextAlign = ContentAlignment.MiddleLeft,
        Height = 36,
        Width = 152,
        Margin = new Padding(0, 0, 0, 10)
    };
    private readonly Label _clock = new()
    {
        Dock = DockStyle.Fill,
        ForeColor = Color.White,
        BackColor = Color.Transparent,
        Font = Theme.Small,
        TextAlign = ContentAlignment.MiddleLeft,
        UseMnemonic = false,
        AutoEllipsis = true,
        Padding = new Padding(8, 0, 0, 0)
    };
    private readonly Label _statusUser = new()
    {
        Dock = DockStyle.Right,
        AutoSize = true,
        ForeColor = Color.White,
        BackColor = Color.Transparent,
        Font = Theme.Small,
        TextAlign = ContentAlignment.MiddleRight,
        UseMnemonic = false,
        Padding = new Padding(0, 6, 8, 0)
    };
    /// <summary>
    /// Ticks every second on the UI thread to update the clock and test the idle lock.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    /// <summary>
    /// 3,600,000 ms is one hour between automatic backup attempts; these report failures, unlike
    /// the attempt queued at load.
    /// </summary>
    private readonly System.Windows.Forms.Timer _backupTimer = new() { Interval = 3_600_000 };
    private readonly ToolTip _tips = new();
    private readonly Button _newOrder;
    private readonly Label _trialBanner = new()
    {
        Dock = DockStyle.Top,
        Height = 28,
        TextAlign = ContentAlignment.MiddleLeft,
        Padding = new Padding(12, 0, 12, 0),
        BackColor = Theme.BannerBack,
        ForeColor = Theme.BannerText,
        Font = Theme.SmallBold,
        UseMnemonic = false,
        Visible = false
    };
    /// <summary>
    /// Last noted activity, set by the message filter, ProcessCmdKey, Navigate and a successful
    /// unlock; CheckIdleLock measures idle time from it.
    /// </summary>
    private DateTime _lastActivity = DateTime.Now;
    /// <summary>
    /// True while the unlock dialog is up, because the timer keeps ticking inside the modal loop
    /// and would otherwise open a second dialog; the licence alert is also skipped meanwhile.
    /// </summary>
    private bool _locking;
    private bool _backupNoticeShown;
    private string _current = "";
    /// <summary>
    /// Set only when an idle lock ends in sign-out, so OnFormClosing returns before any
    /// confirmation step.
    /// </summary>
    private bool _allowImmediateClose;
    private bool _exitDialogOpen;

    public MainForm(Store store, DataProtection protection,
        Belvirel.Licensing.LicenseStore? licenses = null)
    {
        _workspace = new Workspace(store, this, protection, licenses);
        _newOrder = Ui.Btn("+  New Order", Kind.Accent, () => _workspace.NewOrder(0));
        Text = Brand.FullTitle;
        Font = Theme.Regular;
        BackColor = Theme.Page;
        Icon = AppIcon.Current;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(1280, 760);
        MinimumSize = new Size(1100, 640);
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        KeyPreview = true;
        WindowChrome.ApplyMainWindow(this);

        HandleCreated += (_, _) => WindowChrome.TryApplyDarkTitleBar(this);

        // Docking runs from the last-added control to the first, so the status bar takes the
        // bottom edge at full width, then the nav bar takes the left, then the banner takes the
        // top of what remains, and the content fills the rest.
        Controls.Add(_content);
        Controls.Add(_trialBanner);
        Controls.Add(BuildNavigation());
        Controls.Add(BuildStatusBar());
        RefreshTrialBanner();
        ApplyChromeTheme();
        Theme.Changed += OnThemeChanged;
        // Once the window handle exists, the refresh is queued on the UI thread with BeginInvoke;
        // before that BeginInvoke cannot be used, so the refresh runs directly.
        _workspace.Changed += () =>
        {
            if (IsHandleCreated)
                BeginInvoke(new Action(RefreshCurrent));
            else
                RefreshCurrent();
        };
        _timer.Tick += (_, _) =>
        {
            UpdateClock();
            CheckIdleLock();
        };
        _timer.Start();
        _backupTimer.Tick += (_, _) => TryAutomaticBackup(notifyFailures: true);
        _backupTimer.Start();
        Application.AddMessageFilter(new ActivityFilter(this));
        UpdateLabName();
        UpdateUserStatus();
        ApplyPermissions();
        UpdateClock();
        // If no page is allowed, FirstAllowedPage falls back to "dashboard", and Navigate then
        // only shows the permission warning.
        Navigate(FirstAllowedPage());
    }

    public string CurrentPage => _current;

    public void NoteActivity() => _lastActivity = DateTime.Now;

    public void Navigate(string key)
    {
        // For a key missing from Pages, FirstOrDefault returns the default tuple, whose Permission
        // is null, so no permission check is made for it.
        var permission = Pages.FirstOrDefault(p => p.Key == key).Permission;
        if (permission != null && !_workspace.Store.Can(permission))
        {
            Ui.Warn(this, "You do not have permission to open that screen.");
            return;
        }

        if (!_views.TryGetValue(key, out var view))
        {
            // Any key that is not one of the six named ones gets a SettingsView.
            view = key switch
            {
                "dashboard" => new DashboardView(_workspace),
                "orders" => new OrdersView(_workspace),
                "results" => new ResultsView(_workspace),
                "catalog" => new CatalogView(_workspace),
                "patients" => new PatientsView(_workspace),
                "inventory" => new InventoryView(_workspace),
                _ => new SettingsView(_workspace)
            };
            _views[key] = view;
        }
        _current = key;
        foreach (var (name, button) in _navButtons)
            button.Active = name == key;
        // Reload runs on every call, including a call for the page already on screen.
        view.Reload();
        // When the view is already the only child, the swap, focus and activity note are all
        // skipped.
        if (_content.Controls.Count == 1 && ReferenceEquals(_content.Controls[0], view))
            return;
        // Suspending layout lets the clear and the add share a single layout pass.
        _content.SuspendLayout();
        _content.Controls.Clear();
        _content.Controls.Add(view);
        _content.ResumeLayout();
        view.Focus();
        NoteActivity();
    }

    /// <summary>
    /// Finds only views that have already been created, so it returns null for a page not yet
    /// visited or rebuilt since the last theme change.
    /// </summary>
    public T? GetView<T>() where T : ViewBase => _views.Values.OfType<T>().FirstOrDefault();

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            WindowChrome.EnsureSystemMenu(cp, minimize: true, maximize: true);
            return cp;
        }
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        WindowChrome.TryApplyDarkTitleBar(this);
        UpdateLabName();
        // BeginInvoke posts both calls to the message queue, so they run after OnLoad returns, in
        // this order.
        BeginInvoke(new Action(() => TryAutomaticBackup(notifyFailures: false)));
        BeginInvoke(new Action(MaybeShowLicenceEndingAlert));
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        // Only a close the user started is checked; sign-out after an idle lock and system closes
        // go straight through.
        if (e.Cancel || _allowImmediateClose || e.CloseReason != CloseReason.UserClosing)
            return;
        // The catalog view is asked only if it exists; if it refuses, the close is cancelled.
        if (_views.TryGetValue("catalog", out var catalogView)
            && catalogView is CatalogView catalog
            && !catalog.ConfirmLeaveOrSave())
        {
            e.Cancel = true;
            return;
        }
        // When an exit handler is installed, its answer alone decides, and no dialog or
        // Db.ReleaseFiles call follows here.
        if (Ui.ExitConfirmHandler is { } exitHandler)
        {
            if (!exitHandler())
                e.Cancel = true;
            return;
        }
        // When a confirm handler is installed but no exit handler, the close goes ahead without
        // the dialog.
        if (Ui.ConfirmHandler is not null)
            return;
        // A second close request while the dialog is open is cancelled.
        if (_exitDialogOpen)
        {
            e.Cancel = true;
            return;
        }
        _exitDialogOpen = true;
        try
        {
            using var dialog = new ExitConfirmationDialog(_workspace.Store, _workspace.Protection);
            dialog.ShowDialog(this);
            if (!dialog.ShouldExit)
            {
                e.Cancel = true;
                return;
            }
            // Runs only after the user confirms in the dialog.
            Db.ReleaseFiles();
        }
        finally
        {
            _exitDialogOpen = false;
        }
    }

    private void MaybeShowLicenceEndingAlert()
    {
        if (_locking)
            return;
        // The paid-licence alert takes priority; when it is shown, the trial alert is not
        // considered on this call.
        var paidDays = LicenceRuntime.PaidDaysLeft();
        var paidAlert = LicenceRuntime.PaidEndingAlertText();
        if (paidAlert != null && paidDays is not null
            && TrialLedger.ShouldShowPaidEndingAlert(paidDays.Value))
        {
            TrialLedger.MarkPaidEndingAlertShown(paidDays.Value);
            Ui.Warn(this, paidAlert);
            return;
        }
        var trialDays = LicenceRuntime.TrialDaysLeft();
        if (trialDays is null)
            return;
        // TrialLedger decides from the remaining day count whether this alert is due, and it is
        // marked before Warn shows it.
        if (!TrialLedger.ShouldShowEndingAlert(trialDays.Value))
            return;
        var message = LicenceRuntime.TrialEndingAlertText();
        if (message is null)
            return;
        TrialLedger.MarkEndingAlertShown(trialDays.Value);
        Ui.Warn(this, message);
    }

    private void RefreshCurrent()
    {
        UpdateLabName();
        UpdateUserStatus();
        ApplyPermissions();
        // Only the current view reloads; other cached views reload when they are next visited.
        if (_views.TryGetValue(_current, out var view)) view.Reload();
    }

    private void UpdateLabName()
    {
        var lab = _workspace.Store.Get("lab_name", "My Laboratory");
        _labName.Text = lab;
        // Resets the width to 152 logical pixels, scaled to the current DPI, after BuildNavigation
        // set it to 156.
        _labName.Width = LogicalToDeviceUnits(152);
    }

    private void UpdateUserStatus()
    {
        var user = _workspace.Store.User;
        // With no signed-in user, the operating-system account name is shown in its place.
        var who = user == null ? System.Environment.UserName : $"{user.DisplayName} ({user.RoleName})";
        _statusUser.Text = $"User: {who}   |   {LicenceRuntime.EditionLabel()}   |   Offline   |   Encrypted   |   v{Brand.Version}";
        RefreshTrialBanner();
    }

    private void RefreshTrialBanner()
    {
        var text = LicenceRuntime.LicenceBannerText();
        _trialBanner.Visible = text is not null;
        _trialBanner.Text = text ?? "";
        // A red banner with white text marks read-only mode or a trial or paid licence ending
        // soon.
        var urgent = LicenceRuntime.IsReadOnlyMode
            || LicenceRuntime.IsTrialEndingSoon()
            || LicenceRuntime.IsPaidEndingSoon();
        _trialBanner.BackColor = urgent ? Theme.Red : Theme.BannerBack;
        _trialBanner.ForeColor = urgent ? Color.White : Theme.BannerText;
    }

    private void ApplyPermissions()
    {
        var store = _workspace.Store;
        // This only hides buttons; Navigate makes its own permission check, so shortcuts are also
        // covered.
        foreach (var page in Pages)
            if (_navButtons.TryGetValue(page.Key, out var button) && page.Permission != null)
                button.Visible = store.Can(page.Permission);
        _newOrder.Visible = store.Can("orders.create");
    }

    private string FirstAllowedPage() =>
        Pages.FirstOrDefault(p => p.Permission == null || _workspace.Store.Can(p.Permission)).Key ?? "dashboard";

    private void UpdateClock()
    {
        // Invariant culture keeps the abbreviated month names the same on every machine; "hh" with
        // "tt" gives 12-hour time with an AM/PM marker.
        _clock.Text = System.DateTime.Now.ToString("dd-MMM-yyyy   |   hh:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture)
            + "   |   F1 - F7  Navigate   |   Ctrl+N  New Order";
    }

    private void CheckIdleLock()
    {
        // No lock happens while one is already in progress, when authentication is off, or when
        // nobody is signed in.
        if (_locking || !_workspace.Store.AuthEnabled || _workspace.Store.User == null)
            return;
        // With IdleMinutes at 10, the lock begins on the first tick once 10 minutes have passed
        // since _lastActivity, so at most about a second late.
        if (DateTime.Now - _lastActivity < TimeSpan.FromMinutes(_workspace.Store.IdleMinutes))
            return;
        _locking = true;
        try
        {
            using var unlock = new UnlockSessionDialog(_workspace.Store);
            // OK resets the idle clock; any other result signs the user out and closes the form.
            if (unlock.ShowDialog(this) == DialogResult.OK)
                NoteActivity();
            else
            {
                _workspace.Store.SignOut();
                _allowImmediateClose = true;
                Close();
            }
        }
        finally
        {
            // Cleared even if the dialog throws, so later ticks can still lock.
            _locking = false;
        }
    }

    private Panel BuildNavigation()
    {
        var bar = new Panel
        {
            Dock = DockStyle.Left,
            Width = LogicalToDeviceUnits(180),
            MinimumSize = new Size(LogicalToDeviceUnits(180), 0),
            BackColor = Theme.Nav,
            Padding = new Padding()
        };
        _navBar = bar;
        bar.Paint += (_, e) => Theme.FillDichromatic(
            e.Graphics, bar.ClientRectangle, Theme.Nav, Theme.NavEnd, 90);

        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = LogicalToDeviceUnits(96),
            BackColor = Color.Transparent,
            Padding = new Padding(12, 14, 12, 8)
        };
        // Header, footer and menu each paint the bar's gradient themselves, offset so the three
        // match the bar's own fill behind them.
        header.Paint += (_, e) => PaintNavAligned(header, e);
        var brand = new BrandMark { Location = new Point(12, 14) };
        _labName.Location = new Point(12, 52);
        _labName.Width = LogicalToDeviceUnits(156);
        header.Controls.Add(brand);
        header.Controls.Add(_labName);

        _newOrder.Dock = DockStyle.Fill;
        _newOrder.TabStop = false;
        _tips.SetToolTip(_newOrder, "Start a new order (Ctrl+N)");
        StyleAccentButton(_newOrder);
        var footer = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = LogicalToDeviceUnits(56),
            BackColor = Color.Transparent,
            Padding = new Padding(12, 8, 12, 14)
        };
        footer.Paint += (_, e) => PaintNavAligned(footer, e);
        footer.Controls.Add(_newOrder);

        // The table has fixed size: one row per page plus a spare last row, so rows are never
        // added past that count.
        var menu = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = Pages.Length + 1,
            BackColor = Color.Transparent,
            Padding = new Padding(12, 6, 12, 6),
            GrowStyle = TableLayoutPanelGrowStyle.FixedSize
        };
        menu.Paint += (_, e) => PaintNavAligned(menu, e);
        menu.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Each of the fixed rows is 48 logical pixels high, one per page; an empty last row takes
        // the height left, which the table would otherwise give to the last page's row.
        for (var i = 0; i < Pages.Length; i++)
            menu.RowStyles.Add(new RowStyle(SizeType.Absolute, LogicalToDeviceUnits(48)));
        menu.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        for (var i = 0; i < Pages.Length; i++)
        {
            // page is declared inside the loop body, so each click handler captures its own entry
            // rather than the last one.
            var page = Pages[i];
            var button = new NavButton(page.Shortcut.ToString(), page.Label);
            button.Click += (_, _) => Navigate(page.Key);
            _navButtons[page.Key] = button;
            menu.Controls.Add(button, 0, i);
        }
        // Added last, the header docks first and takes the top; the footer then takes the bottom,
        // and the menu fills the middle.
        bar.Controls.Add(menu);
        bar.Controls.Add(footer);
        bar.Controls.Add(header);
        return bar;
    }

    private void PaintNavAligned(Control child, PaintEventArgs e)
    {
        if (_navBar is null) return;
        // Maps the nav bar's top-left corner into the child's coordinates; for a child placed 96
        // pixels down the bar, origin is (0, -96), so the gradient starts above the child and
        // lines up with the bar.
        var origin = child.PointToClient(_navBar.PointToScreen(Point.Empty));
        var area = new Rectangle(origin.X, origin.Y, _navBar.Width, _navBar.Height);
        Theme.FillDichromatic(e.Graphics, area, Theme.Nav, Theme.NavEnd, 90);
    }

    private Panel BuildStatusBar()
    {
        var bar = new Panel { Dock = DockStyle.Bottom, Height = 28, BackColor = Theme.StatusBar };
        _statusBar = bar;
        bar.Paint += (_, e) => Theme.FillDichromatic(
            e.Graphics, bar.ClientRectangle, Theme.StatusBar, Theme.StatusBarEnd, 0);
        bar.Controls.Add(_clock);
        bar.Controls.Add(_statusUser);
        return bar;
    }

    private void OnThemeChanged()
    {
        if (IsDisposed) return;
        // Theme.Changed may fire off the UI thread, so the handler re-posts itself to the UI
        // thread and returns.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(OnThemeChanged));
            return;
        }
        ApplyChromeTheme();
        var current = _current;
        // Existing views keep the colours they were built with, so all are disposed and the
        // current page is rebuilt by Navigate, which also re-checks permission.
        foreach (var view in _views.Values)
            view.Dispose();
        _views.Clear();
        _content.Controls.Clear();
        if (!string.IsNullOrEmpty(current))
            Navigate(current);
    }

    private void ApplyChromeTheme()
    {
        BackColor = Theme.Page;
        _content.BackColor = Theme.Page;
        _labName.ForeColor = Theme.NavMutedText;
        // These are null only until BuildNavigation and BuildStatusBar have run.
        if (_navBar is not null)
        {
            _navBar.BackColor = Theme.Nav;
            // Only the bar's direct children, the header, footer and menu, are made transparent so
            // their own gradient painting shows.
            foreach (Control c in _navBar.Controls)
                c.BackColor = Color.Transparent;
            _navBar.Invalidate(true);
        }
        if (_statusBar is not null)
        {
            _statusBar.BackColor = Theme.StatusBar;
            _statusBar.Invalidate(true);
        }
        StyleAccentButton(_newOrder);
        RefreshTrialBanner();
        foreach (var button in _navButtons.Values)
            button.Invalidate();
        Invalidate(true);
    }

    private static void StyleAccentButton(Button button)
    {
        button.BackColor = Theme.Amber;
        button.ForeColor = Theme.AccentText;
        button.FlatAppearance.BorderColor = Theme.Amber;
        button.FlatAppearance.MouseOverBackColor = Theme.AccentHover;
        button.FlatAppearance.MouseDownBackColor = Theme.AccentPressed;
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        NoteActivity();
        // Ctrl+N is consumed even when the user cannot create orders, so it does nothing at all in
        // that case.
        if (keyData == (Keys.Control | Keys.N))
        {
            if (_workspace.Store.Can("orders.create")) _workspace.NewOrder(0);
            return true;
        }
        // Each page's function key navigates to that page; an unmatched key goes on to normal
        // handling.
        foreach (var page in Pages)
            if (keyData == page.Shortcut)
            {
                Navigate(page.Key);
                return true;
            }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Installed application-wide, so it sees input meant for any window, not just this form.
    /// </summary>
    private sealed class ActivityFilter(MainForm form) : IMessageFilter
    {
        public bool PreFilterMessage(ref Message m)
        {
            // Any of the listed message ids counts as activity and refreshes the idle clock.
            switch (m.Msg)
            {
                case 0x0100:
                case 0x0104:
                case 0x0200:
                case 0x0201:
                case 0x0204:
                case 0x020A:
                    form.NoteActivity();
                    break;
            }
            // Returning false lets every message reach its target unchanged.
            return false;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Theme.Changed holds a reference to this form, so unsubscribing stops later theme
            // changes from calling into the disposed form.
            Theme.Changed -= OnThemeChanged;
            _timer.Dispose();
            _tips.Dispose();
            foreach (var view in _views.Values)
                view.Dispose();
        }
        base.Dispose(disposing);
    }
}
