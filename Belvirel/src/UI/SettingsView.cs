/*
 * A settings screen that loads laboratory, regional, theme, print, security, backup, audit and
 * licence values from the Store into its controls, and writes them back through one save action
 * per tab. The constructor builds every tab and wires the handlers. Reload fills all controls from
 * the Store and is called again after actions that change stored state. The dictionaries keyed by
 * setting name link each text box or picture to the key it is saved under, and the mutable custom
 * palette is shared by the colour swatches and the theme save. Most actions first check a
 * permission through Allowed, then run the work and report success or failure.
 */
using Belvirel.Backup;
using Belvirel.Data;
using Belvirel.Licensing;
using Belvirel.Printing;
using Belvirel.Update;

namespace Belvirel.UI;

/// <summary>
/// Settings (F7): laboratory details, regional settings, theme, print layouts, users, security,
/// backups, the audit log and the licence. Each action checks its permission when it runs and
/// leaves the rest to the dialog it opens.
/// </summary>
internal sealed class SettingsView : ViewBase
{
    /// <summary>
    /// Setting key to text box, filled by Field while the Laboratory tab is built; SaveLab writes
    /// every entry back under its key.
    /// </summary>
    private readonly Dictionary<string, TextBox> _fields = new();
    /// <summary>
    /// Setting key to picture picker, filled by AddImage; Reload loads each picker and SaveLab
    /// compares it with _savedImages.
    /// </summary>
    private readonly Dictionary<string, ImagePicker> _images = new();
    /// <summary>The pictures as last loaded: Save writes only those that changed.</summary>
    private readonly Dictionary<string, byte[]?> _savedImages = new();

    /// <summary>
    /// Assigned in the constructor by the regional FormGrid, which creates and adds these combos
    /// itself.
    /// </summary>
    private readonly ComboBox _country, _currency;
    private readonly TextBox _symbol = Ui.Box("", 10), _dateFormat = Ui.Box("", 20), _decimalSep = Ui.Box("", 3),
        _thousandsSep = Ui.Box("", 3), _timeZone = Ui.Box("", 60), _taxName = Ui.Box("", 40), _taxType = Ui.Box("", 40),
        _taxReg = Ui.Box("", 60);
    /// <summary>
    /// Precision runs 0 to 4 and the tax rate 0 to 100 with two decimals; Reload clamps stored
    /// values into these ranges before assigning them.
    /// </summary>
    private readonly NumericUpDown _precision = Num(0, 4), _taxRate = Num(0, 100, 2);

    /// <summary>
    /// The preset names come first and "Custom" last, so the index of "Custom" always equals the
    /// number of presets; SaveTheme and Reload both rely on this.
    /// </summary>
    private readonly ComboBox _theme = Ui.Combo([.. AppThemes.Presets.Select(p => p.Name), "Custom"], null, 220);
    private readonly FlowLayoutPanel _colors = new() { AutoSize = true, MaximumSize = new Size(640, 0), Margin = new Padding(0) };
    /// <summary>
    /// The editable custom palette. The swatches change its properties in place, Reload replaces it
    /// with the stored one, and SaveTheme serializes it.
    /// </summary>
    private AppThemePalette _custom = AppThemes.Resolve(AppThemes.CustomId, null);

    private readonly ComboBox _report = Ui.Combo(ReportTemplates.ReportOptions.Select(o => o.Text), null, 420);
    private readonly ComboBox _bill = Ui.Combo(ReportTemplates.BillOptions.Select(o => o.Text), null, 420);
    private readonly ComboBox _paper = Ui.Combo(260, "Software letterhead", "Pre-printed stationery");
    /// <summary>
    /// Four boxes in the fixed order top, bottom, left, right; PrintLayout and SetMargins index
    /// them by that order.
    /// </summary>
    private readonly NumericUpDown[] _margins = [.. Enumerable.Range(0, 4).Select(_ => Num(PrintLayoutSettings.MinMm, PrintLayoutSettings.MaxMm))];
    private readonly PrintLayoutPreview _layoutPreview = new();

    private readonly DataGridView _users = Ui.Grid(), _audit = Ui.Grid();
    /// <summary>
    /// The audit log's date filter, starting on "This Month"; LoadAudit reads its bounds.
    /// </summary>
    private readonly DateRange _auditRange = new("This Month");

    private readonly Label _pinStatus = Status(), _keyStatus = Status(), _copiesStatus = Status(), _backupStatus = Status(),
        _licence = Status();
    /// <summary>
    /// Idle lock 1 to 240 minutes, daily backups kept 1 to 60, weekly backups 1 to 52.
    /// </summary>
    private readonly NumericUpDown _idle = Num(1, 240), _keepDaily = Num(1, 60), _keepWeekly = Num(1, 52);
    /// <summary>
    /// Enabled by Reload only while unencrypted copies exist.
    /// </summary>
    private readonly Button _deleteCopies;
    private readonly CheckBox _backupEnabled = new() { Text = "Back up automatically once a day", AutoSize = true };
    private readonly TextBox _backupFolder = new() { Width = 360 };

    public SettingsView(Workspace workspace) : base(workspace)
    {
        // The regional grid is built before the tabs because the country and currency handlers
        // below refer to its combos.
        var regional = new FormGrid(190);
        _country = regional.Combo("Country", Store.GetAllCountries(), c => $"{c.Name} ({c.IsoCode})");
        _currency = regional.Combo("Billing currency", Store.GetAllCurrencies(), c => $"{c.Code} - {c.Name}");
        // The array order is the row order of the Regional tab.
        foreach (var (label, field) in new (string, Control)[]
        {
            ("Currency symbol", _symbol), ("Decimal places", _precision), ("Date format", _dateFormat),
            ("Decimal separator", _decimalSep), ("Thousands separator", _thousandsSep), ("Time zone", _timeZone),
            ("Tax name", _taxName), ("Tax type", _taxType), ("Tax rate (%)", _taxRate), ("Tax registration no.", _taxReg),
        })
            regional.Add(label, field);
        // A country picked by hand (not on reload) brings its usual currency and formats.
        _country.SelectionChangeCommitted += (_, _) =>
        {
            // The item can be missing when the combo has no selection, in which case nothing
            // changes.
            if (_country.SelectedItem is not CountryRecord c) return;
            // A country whose default currency is not in the list finds no match, which clears the
            // currency selection; CurrencyPicked then returns without touching the symbol or
            // precision.
            _currency.SelectedItem = _currency.Items.Cast<CurrencyRecord>().FirstOrDefault(x => x.Code == c.DefaultCurrencyCode);
            (_dateFormat.Text, _timeZone.Text, _decimalSep.Text, _thousandsSep.Text) =
                (c.SuggestedDateFormat, c.SuggestedTimeZone, c.DecimalSeparator, c.ThousandsSeparator);
            // Setting SelectedItem in code does not raise SelectionChangeCommitted, so the
            // currency's symbol and precision are applied here by an explicit call.
            CurrencyPicked();
        };
        _currency.SelectionChangeCommitted += (_, _) => CurrencyPicked();

        // One button per palette colour. Its Tag holds the PropertyInfo so that PaintSwatches can
        // read the colour back later.
        foreach (var (label, name) in ThemeColors)
        {
            // The property names in ThemeColors must exist on AppThemePalette; the null-forgiving
            // operator assumes each one does.
            var property = typeof(AppThemePalette).GetProperty(name)!;
            var swatch = Ui.Btn(label, Kind.Secondary, () =>
            {
                // The picker opens on the colour the custom palette holds now.
                using var pick = new ColorDialog { Color = (Color)property.GetValue(_custom)!, FullOpen = true };
                if (pick.ShowDialog(FindForm()) != DialogResult.OK) return;
                // The change goes only into _custom in memory; it is stored only when Save Theme
                // runs.
                property.SetValue(_custom, pick.Color);
                // Editing any colour switches the theme combo to its last entry, "Custom", so a
                // later save keeps the edited palette.
                _theme.SelectedIndex = _theme.Items.Count - 1;
                PaintSwatches();
            });
            swatch.Width = 150;
            swatch.Tag = property;
            _colors.Controls.Add(swatch);
        }

        // The rows of the Printing tab, with the thermal layout note placed between the layout
        // choices and the paper choice.
        var printing = Grid(("Report layout", _report), ("Bill layout", _bill),
            ("", AboutLicenceDialog.Lbl(ReportTemplates.ThermalSpecText, false, Theme.Muted)), ("Report paper", _paper),
            ("Top margin (mm)", _margins[0]), ("Bottom margin (mm)", _margins[1]),
            ("Left margin (mm)", _margins[2]), ("Right margin (mm)", _margins[3]), ("Layout preview", _layoutPreview));
        // Each margin change redraws the preview from the current values of all four boxes.
        foreach (var box in _margins) box.ValueChanged += (_, _) => _layoutPreview.Show(PrintLayout());
        // Changing the paper mode replaces all four margins with that mode's defaults.
        _paper.SelectedIndexChanged += (_, _) =>
        {
            var d = PrintLayoutSettings.DefaultsFor(PrintLayout().Mode);
            SetMargins(d.TopMm, d.BottomMm, d.LeftMm, d.RightMm);
        };

        // Tabs are added in display order; Users and Audit Log appear only when the signed-in user
        // holds their permission at construction.
        var tabs = new ThemedTabs { AccentHover = true };
        tabs.TabPages.Add(Page("Laboratory", Ui.Bar(Ui.Btn("Save Laboratory Details", Kind.Primary, SaveLab)), LabDetails()));
        tabs.TabPages.Add(Page("Regional", Ui.Bar(Ui.Btn("Save Regional Settings", Kind.Primary, SaveRegional)), regional));
        tabs.TabPages.Add(Page("Appearance", Ui.Bar(Ui.Btn("Save Theme", Kind.Primary, SaveTheme)),
            Grid(("Theme", _theme), ("Custom theme colours", _colors))));
        tabs.TabPages.Add(Page("Printing", Ui.Bar(
            Ui.Btn("Save Print Settings", Kind.Primary, SavePrinting),
            Ui.Btn("Preview Sample Report", Kind.Secondary, () => W.PreviewSampleReport(ReportTemplates.ReportOptions[Math.Max(0, _report.SelectedIndex)].Value)),
            Ui.Btn("Preview Sample Bill", Kind.Secondary, () => W.PreviewSampleBill(ReportTemplates.BillOptions[Math.Max(0, _bill.SelectedIndex)].Value))),
            printing));

        // The Users grid gets its columns only inside this branch, and Reload uses a non-empty
        // column list as the sign that this tab exists.
        if (Store.Can("users.manage"))
        {
            Ui.Col(_users, "user", "USERNAME", 140);
            Ui.Col(_users, "name", "DISPLAY NAME", 200, grow: true);
            Ui.Col(_users, "role", "ROLE", 200);
            Ui.Col(_users, "status", "STATUS", 100);
            Ui.Col(_users, "password", "PASSWORD", 170);
            Ui.Act(_users, "edit", "Edit", 80);
            _users.RowTemplate.Height = 38;
            Ui.ColorStatus(_users, "status");
            // The row's action button and opening a row both lead to the same edit dialog.
            Ui.OnAction(_users, (_, row) => EditUser(Ui.Item<UserAccount>(row)));
            Ui.OnOpen(_users, row => EditUser(Ui.Item<UserAccount>(row)));
            tabs.TabPages.Add(GridPage("Users", _users, Ui.Btn("+ Add User", Kind.Primary, () => EditUser(null))));
        }

        // Assigned here rather than at the field because it needs the instance method as its
        // handler.
        _deleteCopies = Ui.Btn("Delete Unencrypted Copies…", Kind.Danger, DeletePlaintextCopies);
        tabs.TabPages.Add(Page("Security", null,
            Heading("Administrator Security PIN"),
            Grid(("Status", _pinStatus), ("", Row(Ui.Btn("Set / Change PIN…", Kind.Secondary, SetAdminPin)))),
            Heading("Sign-in"),
            Grid(("Lock after idle (minutes)", Row(_idle, Ui.Btn("Save", Kind.Secondary, SaveIdle))),
                ("", Row(Ui.Btn("Change My Password…", Kind.Secondary, ChangeOwnPassword)))),
            Heading("Recovery Key and encryption"),
            Grid(("Recovery Key", _keyStatus), ("", Row(Ui.Btn("Issue a New Recovery Key…", Kind.Secondary, NewRecoveryKey))),
                ("Unencrypted copies", _copiesStatus), ("", Row(_deleteCopies)))));

        tabs.TabPages.Add(Page("Backup", null,
            Grid(("", _backupEnabled),
                ("Backup folder", Row(_backupFolder, Ui.Btn("Browse…", Kind.Secondary, BrowseBackupFolder))),
                ("Keep daily backups", _keepDaily), ("Keep weekly backups", _keepWeekly),
                ("", Row(Ui.Btn("Save Backup Settings", Kind.Primary, SaveBackup))),
                ("Status", _backupStatus),
                ("", Row(Ui.Btn("Back Up Now", Kind.Accent, BackupNow),
                    Ui.Btn("Export for Transport…", Kind.Secondary, ExportForTransport),
                    Ui.Btn("Restore from a Backup…", Kind.Danger, RestoreBackup))))));

        if (Store.Can("audit.view"))
        {
            Ui.Col(_audit, "at", "WHEN", 170);
            Ui.Col(_audit, "user", "USER", 110);
            Ui.Col(_audit, "action", "ACTION", 150);
            Ui.Col(_audit, "entity", "ENTITY", 110);
            Ui.Col(_audit, "id", "ID", 80);
            Ui.Col(_audit, "detail", "DETAIL", 300, grow: true);
            _auditRange.Changed += LoadAudit;
            // The tool bar holds the date range controls followed by the chain check button.
            tabs.TabPages.Add(GridPage("Audit Log", _audit, [.. _auditRange.Controls, Ui.Btn("Verify Chain", Kind.Secondary, VerifyAudit)]));
        }

        // The licence tab is shown to everyone; its buttons carry their own checks.
        tabs.TabPages.Add(Page("License & Subscription", null,
            Grid(("Licence", _licence), ("Version", AboutLicenceDialog.Lbl(Brand.Version)),
                ("", Row(Ui.Btn("About && Licence…", Kind.Primary, AboutLicence),
                    Ui.Btn("Manage Licence…", Kind.Secondary, ManageLicence),
                    Ui.Btn("Install Update…", Kind.Secondary, InstallUpdate))))));

        Ui.Stack(this, Ui.Header("Settings"), tabs);
    }

    public override void Reload()
    {
        // A missing setting shows as an empty box.
        foreach (var (key, box) in _fields) box.Text = Store.Get(key, "");
        foreach (var (key, picker) in _images)
        {
            // The reference held by the picker right after loading is recorded, so SaveLab can
            // tell a replaced picture by reference rather than by content.
            picker.Set(Store.GetAsset(key));
            _savedImages[key] = picker.Data;
        }

        var rs = Store.GetRegionalSettings();
        // Codes are matched ignoring case; a stored code with no match leaves the combo with no
        // selection, and SaveRegional then asks for a choice.
        _country.SelectedItem = _country.Items.Cast<CountryRecord>().FirstOrDefault(c => Same(c.IsoCode, rs.CountryCode));
        _currency.SelectedItem = _currency.Items.Cast<CurrencyRecord>().FirstOrDefault(c => Same(c.Code, rs.CurrencyCode));
        (_symbol.Text, _dateFormat.Text, _decimalSep.Text, _thousandsSep.Text, _timeZone.Text, _taxName.Text, _taxType.Text, _taxReg.Text) =
            (rs.CurrencySymbol, rs.DateFormat, rs.DecimalSeparator, rs.ThousandsSeparator, rs.TimeZone, rs.TaxName, rs.TaxType, rs.TaxRegistrationNo);
        // NumericUpDown throws when given a value outside its Minimum and Maximum, so stored
        // values are clamped first.
        _precision.Value = Math.Clamp(rs.DecimalPrecision, 0, 4);
        _taxRate.Value = Math.Clamp(rs.TaxRate, 0m, 100m);

        // An unknown saved id shows as the default theme, which is what Theme.Load applies for it.
        var themeId = Store.Get(SettingKey.UiThemeId, AppThemes.DefaultId);
        _custom = AppThemes.Resolve(AppThemes.CustomId, Store.Get(SettingKey.UiThemeCustom, ""));
        var presets = AppThemes.Presets.ToList();
        // For example, with four presets a stored custom id selects index 4 ("Custom"); an unknown
        // id falls back to the index of the default preset.
        _theme.SelectedIndex = Same(themeId, AppThemes.CustomId) ? presets.Count
            : presets.FindIndex(p => Same(p.Id, themeId)) is var i and >= 0 ? i : presets.FindIndex(p => p.Id == AppThemes.DefaultId);
        PaintSwatches();

        // A stored template value that matches no option gives index -1, which leaves the combo
        // empty; the save and preview actions then use option 0.
        _report.SelectedIndex = Array.FindIndex(ReportTemplates.ReportOptions, o => o.Value == ReportTemplates.LoadReport(Store));
        _bill.SelectedIndex = Array.FindIndex(ReportTemplates.BillOptions, o => o.Value == ReportTemplates.LoadBill(Store));
        // The paper mode first (it puts its default margins in), then the saved margins.
        var layout = PrintLayoutSettings.Load(Store);
        // Only pre-printed stationery maps to index 1; every other mode shows as the software
        // letterhead.
        _paper.SelectedIndex = layout.Mode == ReportPaperMode.PrePrintedStationery ? 1 : 0;
        SetMargins(layout.TopMm, layout.BottomMm, layout.LeftMm, layout.RightMm);

        // Rows are filled only when the grid was built and the permission still holds. A locked
        // account shows "Locked" whatever its active flag says.
        if (_users.Columns.Count > 0 && Store.Can("users.manage"))
            Ui.Fill(_users, Store.ListUsers(), u => new object[]
            {
                u.Username, u.DisplayName, u.RoleName, u.IsLocked ? "Locked" : u.Active ? "Active" : "Inactive",
                u.MustChangePassword ? "Must change at sign-in" : "Set",
            });
        // The audit grid is filled under the same two conditions as the users grid.
        if (_audit.Columns.Count > 0 && Store.Can("audit.view")) LoadAudit();

        _pinStatus.Text = Store.HasAdminDeletePin ? "Configured" : "Not set - completed orders cannot be deleted until one is set.";
        _idle.Value = Store.IdleMinutes;
        var p = W.Protection;
        // Three states: no current key, a key issued and confirmed, or a key issued but not yet
        // confirmed.
        _keyStatus.Text = !p.RecoveryKeyIsCurrent ? "No up-to-date Recovery Key on this computer - issue a new one."
            : p.RecoveryKeyConfirmed ? "Issued and confirmed as recorded." : "Issued, but not yet confirmed as recorded.";
        var copies = p.PlaintextCopies();
        // For example, two copies give "2 kept:" followed by each path on its own line.
        _copiesStatus.Text = copies.Count == 0 ? "None" : $"{copies.Count} kept:\n" + string.Join("\n", copies);
        _deleteCopies.Enabled = copies.Count > 0;

        var backup = BackupSettings.Load(Store, p.DataDirectory);
        (_backupEnabled.Checked, _backupFolder.Text, _keepDaily.Value, _keepWeekly.Value) =
            (backup.Enabled, backup.Destination, backup.KeepDaily, backup.KeepWeekly);
        // The status has one line for the last success ("never" when there is none), plus lines
        // for the last attempt and the last error only when they exist.
        _backupStatus.Text = "Last successful backup: " + (backup.LastSuccessLocal is { } ok ? Formats.Stamp(ok) : "never") +
            (backup.LastAttemptLocal is { } at ? "\nLast attempt: " + Formats.Stamp(at) : "") +
            (backup.LastError.Length > 0 ? "\nLast error: " + backup.LastError : "");

        // When no licence check is held, the message part of the first line is empty.
        _licence.Text = $"{LicenceRuntime.EditionLabel()} - {LicenceRuntime.Current?.Message}\nRemaining: {LicenceRuntime.RemainingDisplay()}";
        _licence.ForeColor = LicenceRuntime.IsLicensed ? Theme.Green : Theme.Red;
    }

    // ------------------------------------------------------------------ Layout

    /// <summary>The colours a custom theme stores (see AppThemes), by palette property.</summary>
    private static readonly (string Label, string Property)[] ThemeColors =
    [
        ("Navigation", "Nav"), ("Navigation buttons", "NavButton"), ("Menu text", "NavMutedText"), ("Status bar", "StatusBar"),
        ("Page", "Page"), ("Primary", "Primary"), ("Accent", "Accent"), ("Accent text", "AccentText"),
        ("Banner", "BannerBack"), ("Banner text", "BannerText"),
    ];

    /// <summary>Laboratory identity and footers on the left; logos and signatories on the right.</summary>
    private Control LabDetails()
    {
        // Fields with a maximum of 250 or more become multi-line boxes in Field; for example,
        // Address (250) and Report footer (600) are multi-line and Phone (40) is not.
        var left = new FormGrid(170);
        foreach (var (key, label, max) in new[]
        {
            (SettingKey.LabName, "Laboratory name", 120), (SettingKey.LabTagline, "Tagline", 120), (SettingKey.LabAddress, "Address", 250),
            (SettingKey.LabPhone, "Phone", 40), (SettingKey.LabPhone2, "Phone 2", 40), (SettingKey.LabEmail, "Email", 120),
            (SettingKey.LabWebsite, "Website", 120), (SettingKey.LabLicense, "Licence / reg. no.", 60), (SettingKey.LabTaxId, "Tax ID", 40),
            (SettingKey.PatientPrefix, "Patient code prefix", 10), (SettingKey.OrderPrefix, "Order number prefix", 10),
            (SettingKey.BillFooter, "Bill footer", 250), (SettingKey.ReportFooter, "Report footer", 600),
            (SettingKey.ReportFooterLegal, "Report legal line", 120), (SettingKey.ReportFooterTimings, "Report timings line", 120),
        })
            Field(left, key, label, max);

        var right = new FormGrid(130);
        AddImage(right, SettingKey.LogoAsset, "Logo");
        AddImage(right, SettingKey.LogoRightAsset, "Right logo");
        // The two signatories share the same block of rows, with different keys and numbered
        // labels.
        foreach (var (n, name, role, qualification, regNo, signature) in new[]
        {
            ("1", SettingKey.SignName, SettingKey.SignRole, SettingKey.SignQualification, SettingKey.SignRegNo, SettingKey.SignatureAsset),
            ("2", SettingKey.Sign2Name, SettingKey.Sign2Role, SettingKey.Sign2Qualification, SettingKey.Sign2RegNo, SettingKey.Signature2Asset),
        })
        {
            Field(right, name, $"Signatory {n} name", 80);
            Field(right, role, $"Signatory {n} role", 80);
            Field(right, qualification, "Qualification", 120);
            Field(right, regNo, "Registration no.", 60);
            AddImage(right, signature, "Signature " + n);
        }

        // The left column takes 45 percent of the width and the right 55; both grids fill their
        // cells.
        var columns = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, RowCount = 1 };
        columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
        columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
        left.Dock = right.Dock = DockStyle.Fill;
        columns.Controls.Add(left, 0, 0);
        columns.Controls.Add(right, 1, 0);
        return columns;
    }

    /// <summary>A text field for a setting; the long ones (addresses, footers) take several lines.</summary>
    private void Field(FormGrid grid, string key, string label, int max)
    {
        // 250 is the threshold between single-line and multi-line fields.
        var box = max >= 250 ? Ui.Multi("") : new TextBox();
        box.MaxLength = max;
        grid.Add(label, box, full: true);
        // Registering the same key twice would keep only the last box.
        _fields[key] = box;
    }

    private void AddImage(FormGrid grid, string key, string label)
    {
        var picker = new ImagePicker();
        grid.Add(label, picker, full: true);
        _images[key] = picker;
    }

    /// <summary>A tab with an optional tool bar over content that scrolls, stacked from the top.</summary>
    private static TabPage Page(string title, Control? bar, params Control[] content)
    {
        // Only the content scrolls; the tool bar stays above it.
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(12, 6, 12, 12) };
        Ui.Stack(scroll, content);
        var page = new TabPage(title);
        // Pages without a tool bar stack the scrolling panel alone.
        if (bar is null) Ui.Stack(page, scroll); else Ui.Stack(page, bar, scroll);
        return page;
    }

    private static TabPage GridPage(string title, DataGridView grid, params Control[] bar)
    {
        var page = new TabPage(title);
        Ui.Stack(page, Ui.Bar(bar), grid);
        return page;
    }

    private static FormGrid Grid(params (string Label, Control Field)[] rows)
    {
        var grid = new FormGrid(190);
        foreach (var (label, field) in rows) grid.Add(label, field);
        return grid;
    }

    private static FlowLayoutPanel Row(params Control[] items)
    {
        // The controls stay on one line and the panel sizes itself to them.
        var row = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(0) };
        row.Controls.AddRange(items);
        return row;
    }

    private static Label Heading(string text) => new()
    {
        Text = text, Dock = DockStyle.Top, Height = 34, UseMnemonic = false, Font = Theme.Bold, ForeColor = Theme.Nav,
        TextAlign = ContentAlignment.BottomLeft,
    };

    private static Label Status() => AboutLicenceDialog.Lbl("");

    private static NumericUpDown Num(int min, int max, int decimals = 0) =>
        new() { Minimum = min, Maximum = max, DecimalPlaces = decimals, Width = 80 };

    /// <summary>
    /// Codes and ids are compared ordinally, ignoring case.
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private void PaintSwatches()
    {
        foreach (Button swatch in _colors.Controls)
        {
            // The Tag was set to the palette PropertyInfo when the swatch was created.
            var color = (Color)((System.Reflection.PropertyInfo)swatch.Tag!).GetValue(_custom)!;
            swatch.BackColor = swatch.FlatAppearance.MouseOverBackColor = color;
            // Light colours (brightness above 0.55) get black text and darker ones white, so the
            // label stays readable.
            swatch.ForeColor = color.GetBrightness() > 0.55f ? Color.Black : Color.White;
        }
    }

    /// <summary>
    /// Index 1 is pre-printed stationery; any other index, including none, means the software
    /// letterhead.
    /// </summary>
    private PrintLayoutSettings PrintLayout() => new()
    {
        Mode = _paper.SelectedIndex == 1 ? ReportPaperMode.PrePrintedStationery : ReportPaperMode.SoftwareLetterhead,
        TopMm = (int)_margins[0].Value, BottomMm = (int)_margins[1].Value,
        LeftMm = (int)_margins[2].Value, RightMm = (int)_margins[3].Value,
    };

    /// <summary>
    /// Expects at least four values in the order top, bottom, left, right.
    /// </summary>
    private void SetMargins(params int[] mm)
    {
        // Each value is clamped to the allowed millimetre range before assignment, because an
        // out-of-range value would throw. Each assignment also raises ValueChanged, which redraws
        // the preview.
        for (var i = 0; i < 4; i++) _margins[i].Value = Math.Clamp(mm[i], PrintLayoutSettings.MinMm, PrintLayoutSettings.MaxMm);
        _layoutPreview.Show(PrintLayout());
    }

    private void CurrencyPicked()
    {
        // With no currency selected, the symbol and precision are left as they are.
        if (_currency.SelectedItem is not CurrencyRecord c) return;
        _symbol.Text = c.Symbol;
        _precision.Value = Math.Clamp(c.DecimalPrecision, 0, 4);
    }

    private void LoadAudit()
    {
        // The range is refreshed before its Start and exclusive End are read, so the query matches
        // the controls.
        _auditRange.Refresh();
        Ui.Fill(_audit, Store.ListAudit(_auditRange.Start, _auditRange.EndExclusive), a => new object[]
            { Formats.Stamp(a.At), a.Username, a.Action, a.Entity, a.EntityId, a.Detail });
    }

    // ------------------------------------------------------------------ Actions

    /// <summary>Store.Require's own message tells a missing permission from a read-only licence.</summary>
    private bool Allowed(string permission) => Ui.Try(this, () => Store.Require(permission));

    /// <summary>
    /// The form hosting this view, used as the owner of every dialog opened here.
    /// </summary>
    private Form Owner => FindForm()!;

    /// <summary>Runs a save that needs the permission, then tells the user and refreshes the window.</summary>
    private void Save(string permission, string what, Action save)
    {
        // The save runs only after the permission check passes. The confirmation and window
        // refresh follow only when Ui.Try reports the save went through.
        if (!Allowed(permission) || !Ui.Try(this, save)) return;
        Ui.Info(this, what + " saved.");
        W.NotifyChanged();
    }

    private void SaveLab() => Save("settings.edit", "Laboratory details", () =>
    {
        // Every text field is trimmed and written in a single call.
        Store.SetMany(_fields.ToDictionary(f => f.Key, f => f.Value.Text.Trim()));
        foreach (var (key, picker) in _images)
            if (!ReferenceEquals(picker.Data, _savedImages.GetValueOrDefault(key))) Store.SetAsset(key, picker.Data);
    });

    private void SaveRegional()
    {
        // The permission is checked before any dialog is shown; Save checks it again when it runs.
        if (!Allowed("settings.edit")) return;
        if (_country.SelectedItem is not CountryRecord country || _currency.SelectedItem is not CurrencyRecord currency)
        {
            Ui.Warn(this, "Choose a country and a billing currency.");
            return;
        }
        // The stored settings are read so the currency codes can be compared before anything is
        // written.
        var current = Store.GetRegionalSettings();
        var next = new LaboratoryRegionalSettings
        {
            CountryCode = country.IsoCode, CurrencyCode = currency.Code, CurrencySymbol = _symbol.Text,
            DecimalPrecision = (int)_precision.Value, DateFormat = _dateFormat.Text.Trim(), DecimalSeparator = _decimalSep.Text,
            ThousandsSeparator = _thousandsSep.Text, TimeZone = _timeZone.Text.Trim(), TaxName = _taxName.Text.Trim(),
            TaxType = _taxType.Text.Trim(), TaxRate = _taxRate.Value, TaxRegistrationNo = _taxReg.Text.Trim(),
        };
        // Both values stay empty unless the currency code changes.
        string reason = "", backupPath = "";
        if (!Same(current.CurrencyCode, next.CurrencyCode))
        {
            // The unpaid orders and their balance are shown in the confirmation of a currency
            // change.
            var (count, balance) = Store.GetUnpaidOrdersSummary();
            using var change = new CurrencyChangeDialog($"{current.CurrencyCode} ({current.CurrencySymbol})",
                $"{next.CurrencyCode} ({next.CurrencySymbol})", count, balance, current.CurrencySymbol);
            // Cancelling the currency change dialog leaves every regional setting unsaved.
            if (change.ShowDialog(Owner) != DialogResult.OK) return;
            reason = change.Reason;
            if (change.CreateBackup)
            {
                // The backup requested by the dialog must succeed before the new currency is
                // saved; any other status stops the save.
                var backup = Busy(() => AutoBackup.RunVerifiedBackup(Store, W.Protection, "currency change"));
                if (backup.Status != AutoBackupStatus.Succeeded)
                {
                    Ui.Warn(this, backup.Message + "\n\nThe currency has not been changed.");
                    return;
                }
                backupPath = backup.DailyPath ?? "";
            }
        }
        // The reason and backup path go to the Store with the new settings.
        Save("settings.edit", "Regional settings", () => Store.SaveRegionalSettings(next, reason, backupPath));
    }

    private void SaveTheme()
    {
        if (!Allowed("settings.edit")) return;
        var index = _theme.SelectedIndex;
        // Any index outside the preset range, including -1 and the "Custom" entry, saves the
        // custom id.
        var id = index >= 0 && index < AppThemes.Presets.Count ? AppThemes.Presets[index].Id : AppThemes.CustomId;
        if (!Ui.Try(this, () => Store.SaveUiTheme(id, AppThemes.SerializeCustom(_custom)))) return;
        // Theme.Changed rebuilds every view, this one included, so it is raised after this click.
        var store = Store;
        // Queuing with BeginInvoke lets this click handler finish before Theme.Load runs.
        Owner.BeginInvoke(new Action(() => Theme.Load(store)));
    }

    private void SavePrinting() => Save("settings.edit", "Print settings", () =>
    {
        ReportTemplates.Save(Store, ReportTemplates.ReportOptions[Math.Max(0, _report.SelectedIndex)].Value,
            ReportTemplates.BillOptions[Math.Max(0, _bill.SelectedIndex)].Value);
        // Margins are clamped to the allowed range before they are stored.
        PrintLayout().Clamp().Save(Store);
    });

    private void EditUser(UserAccount? user)
    {
        // Both adding and editing need the users.manage permission.
        if (!Allowed("users.manage")) return;
        using var dialog = new UserDialog(Store, user);
        if (dialog.ShowDialog(Owner) == DialogResult.OK) W.NotifyChanged();
    }

    private void ChangeOwnPassword()
    {
        // Changing one's own password needs a signed-in user but no permission.
        if (Store.User is null)
        {
            Ui.Warn(this, "Sign in is required.");
            return;
        }
        // Save completes inside the dialog; OK only triggers the confirmation message here.
        using var dialog = new ChangePasswordDialog(Store);
        if (dialog.ShowDialog(Owner) == DialogResult.OK) Ui.Info(this, "Your password has been changed.");
    }

    private void SetAdminPin()
    {
        if (!Allowed("settings.edit")) return;
        using var dialog = new SetAdminPinDialog(Store);
        // The dialog stores the PIN itself; Reload then refreshes the PIN status line.
        if (dialog.ShowDialog(Owner) == DialogResult.OK) Reload();
    }

    private void SaveIdle() => Save("settings.edit", "Idle lock", () => Store.IdleMinutes = (int)_idle.Value);

    private void NewRecoveryKey()
    {
        if (!Allowed("security.keys") || !Ui.Confirm(this, "Issue a new Recovery Key?\n\nThe current Recovery Key stops working " +
            "for the data on this computer. Backups made earlier still need the key that was in use when they were made."))
            return;
        string? key = null;
        // The key is set inside the delegate and shown only when SecureUi.Run reports success.
        if (SecureUi.Run(Owner, "A new Recovery Key could not be issued:", () => key = W.Protection.NewRecoveryKey()))
            SecureUi.ShowRecoveryKey(Owner, W.Protection, key!, "This is the new Recovery Key for your laboratory data. The previous one no longer works.");
        // Reload runs whether or not the key was issued, so the status reflects the current state.
        Reload();
    }

    private void DeletePlaintextCopies()
    {
        if (!Allowed("security.keys") || !Ui.ConfirmDelete(this, null, "Permanently delete the unencrypted copies of the " +
            "database listed here?\n\nYour encrypted data is not affected. This cannot be undone."))
            return;
        // The count stays 0 when the deletion fails.
        var count = 0;
        if (SecureUi.Run(Owner, "The unencrypted copies could not all be deleted:", () => count = W.Protection.DeletePlaintextCopies()))
            Ui.Info(this, $"{count} unencrypted copy(ies) deleted.");
        // Reload refreshes the list of copies and whether the delete button is enabled.
        Reload();
    }

    private void BrowseBackupFolder()
    {
        // The browser opens on the folder typed in the box; the choice is stored only by Save
        // Backup Settings.
        using var dialog = new FolderBrowserDialog { Description = "Choose the backup folder (a USB drive or another disk)", SelectedPath = _backupFolder.Text };
        if (dialog.ShowDialog(Owner) == DialogResult.OK) _backupFolder.Text = dialog.SelectedPath;
    }

    private void SaveBackup() => Save("backup.manage", "Backup settings", () => new BackupSettings
    {
        Enabled = _backupEnabled.Checked, Destination = _backupFolder.Text,
        KeepDaily = (int)_keepDaily.Value, KeepWeekly = (int)_keepWeekly.Value,
    }.SavePreferences(Store));

    /// <summary>Backs up to the chosen folder, or without one to Documents\CyneDex Backups.</summary>
    private void BackupNow()
    {
        if (!Allowed("backup.manage")) return;
        // The folder test reads the saved settings, not the text box, so a folder typed but not
        // saved is not used.
        var hasFolder = BackupSettings.Load(Store, W.Protection.DataDirectory).Destination.Trim().Length > 0;
        var result = Busy(() => hasFolder ? AutoBackup.RunNow(Store, W.Protection) : AutoBackup.RunVerifiedBackup(Store, W.Protection));
        // The file path is added to the message only when no folder was set, since the user did
        // not choose where it went.
        if (result.Status == AutoBackupStatus.Succeeded) Ui.Info(this, result.Message + (hasFolder ? "" : "\n\n" + result.DailyPath));
        else Ui.Warn(this, result.Message);
        Reload();
    }

    /// <summary>A verified encrypted backup, written to a temporary file, packed under its own password.</summary>
    private void ExportForTransport()
    {
        if (!Allowed("backup.manage")) return;
        // The password is chosen before the target file is picked.
        using var password = new ExportPasswordDialog();
        if (password.ShowDialog(Owner) != DialogResult.OK) return;
        using var save = new SaveFileDialog
        {
            Title = "Save a password-protected export",
            Filter = $"CyneDex export (*{TransportExport.Extension})|*{TransportExport.Extension}",
            FileName = $"CyneDex-Export-{DateTime.Now:yyyy-MM-dd}{TransportExport.Extension}",
        };
        if (save.ShowDialog(Owner) != DialogResult.OK) return;
        // A unique temporary name, from a new GUID, keeps concurrent exports from sharing a file.
        var temp = Path.Combine(Path.GetTempPath(), "CyneDex-export-" + Guid.NewGuid().ToString("N") + ".apmdxbak");
        try
        {
            // The backup is written to the temporary file first and then packed under the password
            // into the chosen file.
            if (SecureUi.Run(Owner, "The export could not be written:", () =>
                {
                    W.Protection.BackupTo(temp);
                    TransportExport.Write(save.FileName, temp, password.Password);
                }))
                Ui.Info(this, "Export saved and checked:\n" + save.FileName + "\n\nIt opens only with its password; keep the two apart.");
        }
        finally
        {
            // The temporary backup is deleted whether or not the export succeeded.
            TryDelete(temp);
        }
    }

    /// <summary>
    /// Replaces the data with a backup or a transport export (the data it replaces is backed up to
    /// the safety folder first), then closes: the session and every screen belong to the old data.
    /// </summary>
    private void RestoreBackup()
    {
        if (!Allowed("backup.manage") || !Ui.ConfirmAction(this, "Restore from a Backup",
            "Replace the laboratory data on this computer with a backup?\n\nA safety copy of the current data is written " +
            "first. CyneDex closes after the restore; open it again to sign in.", "Choose a Backup…", "Cancel", true))
            return;
        // Nothing is restored unless a file is chosen.
        var file = SecureUi.ChooseBackupToRestore(Owner);
        if (file is null) return;
        string? temp = null;
        try
        {
            // A transport export is recognized by its extension, ignoring case, and unlocked to a
            // temporary backup file.
            if (file.EndsWith(TransportExport.Extension, StringComparison.OrdinalIgnoreCase))
            {
                using var password = new ExportPasswordDialog(unlock: true);
                // Cancelling the password or failing to unlock returns before any restore; finally
                // removes any temporary file.
                if (password.ShowDialog(Owner) != DialogResult.OK
                    || !SecureUi.Run(Owner, "The export could not be opened:", () => temp = TransportExport.UnlockToTempBackup(file, password.Password)))
                    return;
            }
            // The unlocked temporary file is restored when there is one, otherwise the chosen file
            // itself. A null report means the restore did not complete.
            var report = SecureUi.Restore(Owner, W.Protection, temp ?? file);
            if (report is null) return;
            if (report.NewRecoveryKey is { } key)
                SecureUi.ShowRecoveryKey(Owner, W.Protection, key, "That backup was not encrypted. Its data is now encrypted on this computer, and this is the Recovery Key for it.");
            // Only the file name is recorded. A failed audit write is reported through Ui.Try but
            // does not stop the exit.
            Ui.Try(this, () => Store.Audit(AuditAction.Restore, "backup", "", Path.GetFileName(file)));
            Ui.Info(this, "The backup has been restored. CyneDex will now close; open it again to continue.");
            // The application exits after every completed restore.
            Application.Exit();
        }
        finally
        {
            if (temp is not null) TryDelete(temp);
        }
    }

    private void VerifyAudit()
    {
        if (!Allowed("audit.view")) return;
        // The check runs under the wait cursor; its report decides between an info and a warning
        // message.
        var report = Busy(() => Store.VerifyAuditChain());
        if (report.Ok) Ui.Info(this, report.Message); else Ui.Warn(this, report.Message);
    }

    private void AboutLicence()
    {
        // Retry asks for the dialog again, to show what a check-in or an import changed.
        DialogResult result;
        // A new dialog is built on each pass, so every reopen shows freshly read licence data.
        do
        {
            using var dialog = new AboutLicenceDialog(W.Licenses);
            result = dialog.ShowDialog(Owner);
        } while (result == DialogResult.Retry);
        // The last result, not Retry, decides what happens next.
        LicenceChanged(result);
    }

    private void ManageLicence()
    {
        // Any result of this dialog goes through LicenceChanged.
        using var dialog = new LicenseManageDialog(W.Licenses);
        LicenceChanged(dialog.ShowDialog(Owner));
    }

    /// <summary>Abort: the licence was released for a transfer, so CyneDex closes.</summary>
    private void LicenceChanged(DialogResult result)
    {
        // Abort from either licence dialog exits at once.
        if (result == DialogResult.Abort)
        {
            Application.Exit();
            return;
        }
        // Any other result re-reads the licence and refreshes the window.
        LicenceRuntime.Current = W.Licenses.Check();
        W.NotifyChanged();
    }

    private void InstallUpdate()
    {
        // Installing an update needs the security.keys permission.
        if (!Allowed("security.keys")) return;
        var extension = Cynedex.Licensing.UpdatePackage.PackageExtension;
        using var open = new OpenFileDialog { Title = "Install an update package", Filter = $"CyneDex update (*{extension})|*{extension}" };
        if (open.ShowDialog(Owner) != DialogResult.OK) return;
        UpdatePlan? plan = null;
        // The plan is set inside the delegate. The confirmation reads it only when preparation
        // succeeded, because || stops at the first true test.
        if (!SecureUi.Run(Owner, "The update could not be prepared:", () => plan = UpdateInstaller.Prepare(open.FileName, W.Protection, Brand.Version))
            || !Ui.Confirm(this, plan!.Message + "\n\nInstall the update now?"))
            return;
        // The application exits only when the update starts.
        if (SecureUi.Run(Owner, "The update could not be started:", () => UpdateInstaller.ApplyAndRelaunch(plan)))
            Application.Exit();
    }

    private static T Busy<T>(Func<T> work)
    {
        // The previous cursor is restored in finally, even when the work throws; the exception
        // still reaches the caller.
        var previous = Cursor.Current;
        Cursor.Current = Cursors.WaitCursor;
        try { return work(); }
        finally { Cursor.Current = previous; }
    }

    private static void TryDelete(string path)
    {
        // Only I/O and access errors are ignored; any other exception reaches the caller.
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
