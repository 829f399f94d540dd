/*
 * Builds a five-tab screen for referring-doctor payables: balances with a chart, rate agreements,
 * a transaction ledger, settlements and adjustments. Each tab has its own doctor combo holding
 * DocItem entries, where Id 0 stands for all doctors. Reload refills every combo from one shared
 * doctor list and then refreshes each tab. Filter changes call the matching Refresh method, which
 * reads from Store and refills its grid. Dialogs that move money or edit a doctor trigger a full
 * Reload, while rate dialogs refresh only the rates grid.
 */
using System.Linq;
using System.Text;
using Belvirel.Data;
using Belvirel.Printing;

namespace Belvirel.UI;

internal sealed class DoctorFinancialView : UserControl
{
    private readonly Store _store;
    private readonly Workspace _workspace;

    private readonly ThemedTabs _tabs = new() { AccentHover = true };

    // Dashboard Filters & Cards
    private readonly ComboBox _dashDoctorFilter = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    /// <summary>
    /// The dashboard dates feed only the chart queries in RefreshDashboard; the KPI cards and the
    /// balances grid ignore them.
    /// </summary>
    private readonly DateTimePicker _dashFrom = new() { Format = DateTimePickerFormat.Short, Width = 110 };
    private readonly DateTimePicker _dashTo = new() { Format = DateTimePickerFormat.Short, Width = 110 };
    /// <summary>
    /// Each card shows this fixed placeholder until the first RefreshDashboard overwrites it with
    /// Store.Money output. The colour stays fixed per card and does not follow the sign of the
    /// value.
    /// </summary>
    private readonly Label _cardAccrued = MetricLabel("Rs. 0.00", Theme.Text);
    private readonly Label _cardSettled = MetricLabel("Rs. 0.00", Theme.Green);
    private readonly Label _cardAdjusted = MetricLabel("Rs. 0.00", Theme.AmberText);
    private readonly Label _cardOutstanding = MetricLabel("Rs. 0.00", Theme.Red);

    private readonly DataGridView _balancesGrid = Ui.Grid();
    private readonly DoctorFinancialChartControl _chart = new() { Height = 220, Dock = DockStyle.Bottom };

    // Rates Filters & Grid
    private readonly ComboBox _ratesDoctorFilter = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 250 };
    private readonly DataGridView _ratesGrid = Ui.Grid();

    // Ledger Filters & Grid
    private readonly ComboBox _ledgerDoctorFilter = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    private readonly ComboBox _ledgerCategoryFilter = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
    /// <summary>
    /// The item texts double as filter values. RefreshLedger maps "All Statuses" to an empty string
    /// and passes the others through verbatim, so they must match the stored status values exactly.
    /// </summary>
    private readonly ComboBox _ledgerStatusFilter = Ui.Combo(110, "All Statuses", "Accrued", "Reversed");
    /// <summary>
    /// The ledger pickers have no change handler. A new range takes effect only when Filter is
    /// pressed or another ledger filter changes.
    /// </summary>
    private readonly DateTimePicker _ledgerFrom = new() { Format = DateTimePickerFormat.Short, Width = 110 };
    private readonly DateTimePicker _ledgerTo = new() { Format = DateTimePickerFormat.Short, Width = 110 };
    private readonly DataGridView _ledgerGrid = Ui.Grid();
    private readonly Label _ledgerSummary = Ui.BarLabel("Showing 0 transaction(s)");

    // Settlements Grid
    private readonly ComboBox _settleDoctorFilter = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 250 };
    private readonly DataGridView _settlementsGrid = Ui.Grid();

    // Adjustments Grid
    private readonly ComboBox _adjDoctorFilter = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 250 };
    private readonly DataGridView _adjustmentsGrid = Ui.Grid();

    /// <summary>
    /// Every doctor combo reads this list, and so do the all-doctors branches of RefreshSettlements
    /// and RefreshAdjustments. A doctor absent from it shows no settlements or adjustments under
    /// the all entry.
    /// </summary>
    private List<Doctor> _activeDoctors = new();

    public DoctorFinancialView(Store store, Workspace workspace)
    {
        _store = store;
        _workspace = workspace;
        Dock = DockStyle.Fill;
        BackColor = Theme.Card;

        // The dates are set before the tab builders subscribe their ValueChanged handlers, so
        // these assignments trigger no refresh.
        _dashFrom.Value = DateTime.Today.AddDays(-30);
        _dashTo.Value = DateTime.Today;
        _ledgerFrom.Value = DateTime.Today.AddDays(-30);
        _ledgerTo.Value = DateTime.Today;

        // Without the view permission no tab is built and no filter handler is attached, yet
        // Reload below still fills the grids.
        if (store.Can("doctor_financial.view"))
        {
            _tabs.TabPages.Add(DashboardTab());
            _tabs.TabPages.Add(RatesTab());
            _tabs.TabPages.Add(LedgerTab());
            _tabs.TabPages.Add(SettlementsTab());
            _tabs.TabPages.Add(AdjustmentsTab());
        }

        Controls.Add(_tabs);
        Reload();
    }

    public void Reload()
    {
        // The shared list is refreshed first because PopulateDoctorCombo reads it. Each
        // repopulation resets a combo's selection, which fires that tab's SelectedIndexChanged
        // handler when one is attached. A tab can therefore refresh more than once per Reload,
        // besides the explicit calls at the end.
        _activeDoctors = _store.ListDoctorsDetailed(false, "");

        PopulateDoctorCombo(_dashDoctorFilter, includeAll: true);
        PopulateDoctorCombo(_ratesDoctorFilter, includeAll: false);
        PopulateDoctorCombo(_ledgerDoctorFilter, includeAll: true);
        PopulateDoctorCombo(_settleDoctorFilter, includeAll: true);
        PopulateDoctorCombo(_adjDoctorFilter, includeAll: true);

        // Categories
        _ledgerCategoryFilter.Items.Clear();
        // Index 0 is the catch-all entry, and RefreshLedger recognises it by its exact text, so it
        // must stay first and keep this wording.
        _ledgerCategoryFilter.Items.Add("All Categories");
        foreach (Category c in _store.ListCategories()) _ledgerCategoryFilter.Items.Add(c.Name);
        _ledgerCategoryFilter.SelectedIndex = 0;

        RefreshDashboard();
        RefreshRates();
        RefreshLedger();
        RefreshSettlements();
        RefreshAdjustments();
    }

    /// <summary>
    /// Rebuilds the items while keeping the previous doctor selected by Id, and falls back to index
    /// 0 otherwise. Example: doctor 7 is selected and the items become [All, A(3), B(7)], so sel
    /// becomes 2. If doctor 7 has left the list, sel stays 0. A prior selection of the all entry
    /// has Id 0 and skips the search.
    /// </summary>
    private void PopulateDoctorCombo(ComboBox combo, bool includeAll)
    {
        long selectedId = (combo.SelectedItem as DocItem)?.Id ?? 0;
        combo.Items.Clear();
        if (includeAll) combo.Items.Add(new DocItem(0, "All Referring Doctors"));
        foreach (Doctor d in _activeDoctors)
        {
            combo.Items.Add(new DocItem(d.Id, $"{d.Name} ({d.Code})"));
        }

        int sel = 0;
        if (selectedId > 0)
        {
            for (int i = 0; i < combo.Items.Count; i++)
            {
                if (combo.Items[i] is DocItem di && di.Id == selectedId)
                {
                    sel = i;
                    break;
                }
            }
        }
        // If the doctor list is empty and includeAll is false, the combo has no items and no
        // selection. RefreshRates treats that as nothing chosen.
        if (combo.Items.Count > 0) combo.SelectedIndex = sel;
    }

    private TabPage DashboardTab()
    {
        TabPage p = new("Overview & Balances") { BackColor = Theme.Card, Padding = new Padding(0) };

        // Grid Cols
        Ui.Col(_balancesGrid, "code", "CODE", 90);
        Ui.Col(_balancesGrid, "name", "DOCTOR NAME", 190, true);
        Ui.Col(_balancesGrid, "rates", "APPROVED RATES", 110, right: true);
        Ui.Col(_balancesGrid, "accrued", "TOTAL ACCRUED", 120, right: true);
        Ui.Col(_balancesGrid, "settled", "TOTAL SETTLED", 120, right: true);
        Ui.Col(_balancesGrid, "adj", "ADJUSTMENTS", 110, right: true);
        Ui.Col(_balancesGrid, "outstanding", "NET OUTSTANDING", 130, right: true);
        Ui.ActStrip(_balancesGrid, "ACTIONS", 220, new Ui.ActItem("ledger", "Ledger"), new Ui.ActItem("settle", "Settle Payout"), new Ui.ActItem("edit", "Edit"));
        // Every action reads the row's bound DoctorBalanceOverview. The handler therefore depends
        // on RefreshDashboard filling the grid with those objects.
        Ui.OnAction(_balancesGrid, (act, row) =>
        {
            DoctorBalanceOverview bal = Ui.Item<DoctorBalanceOverview>(row);
            if (act == "ledger")
            {
                SelectDoctorInLedger(bal.DoctorId);
            }
            else if (act == "edit")
            {
                EditDoctor(_store.GetDoctor(bal.DoctorId));
            }
            else if (act == "settle")
            {
                using DoctorSettlementDialog dlg = new DoctorSettlementDialog(_store, bal.DoctorId);
                // Reload runs before the voucher prompt, so the balances already reflect the
                // payout even if printing is declined.
                if (dlg.ShowDialog(FindForm()) == DialogResult.OK)
                {
                    Reload();
                    DoctorSettlement? savedSettlement = dlg.SavedSettlement;
                    // SavedSettlement can still be null after an OK result, and the print prompt
                    // is then skipped.
                    if (savedSettlement != null && Ui.Confirm(FindForm(), "Settlement disbursed successfully.\n\nPrint the settlement voucher receipt now?"))
                    {
                        PrintSettlementVoucher(savedSettlement);
                    }
                }
            }
        });

        // KPI Cards top
        TableLayoutPanel kpiStrip = new() { Dock = DockStyle.Top, Height = 72, ColumnCount = 4, RowCount = 1, Padding = new Padding(8, 4, 8, 4) };
        // Four equal 25% columns, one per KPI card, in a single row that takes the full strip
        // height.
        for (int i = 0; i < 4; i++) kpiStrip.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        kpiStrip.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        kpiStrip.Controls.Add(KpiCard("TOTAL ACCRUED PAYABLE", _cardAccrued), 0, 0);
        kpiStrip.Controls.Add(KpiCard("TOTAL SETTLED PAYOUTS", _cardSettled), 1, 0);
        kpiStrip.Controls.Add(KpiCard("NET ADJUSTMENTS", _cardAdjusted), 2, 0);
        kpiStrip.Controls.Add(KpiCard("NET OUTSTANDING PAYABLE", _cardOutstanding), 3, 0);

        FlowLayoutPanel bar = Ui.Bar(
            Ui.BarLabel("Doctor:"), _dashDoctorFilter,
            Ui.BarLabel("From:"), _dashFrom,
            Ui.BarLabel("To:"), _dashTo,
            Ui.Btn("Refresh", Kind.Secondary, RefreshDashboard),
            Ui.Btn("+ Add Doctor", Kind.Primary, () => EditDoctor(null)));

        // These handlers make the dashboard filters live. Reload's reset of this combo also
        // reaches RefreshDashboard through the first one.
        _dashDoctorFilter.SelectedIndexChanged += (_, _) => RefreshDashboard();
        _dashFrom.ValueChanged += (_, _) => RefreshDashboard();
        _dashTo.ValueChanged += (_, _) => RefreshDashboard();

        Panel gridPanel = new() { Dock = DockStyle.Fill };
        gridPanel.Controls.Add(_balancesGrid);
        gridPanel.Controls.Add(_chart);

        Ui.Stack(p, kpiStrip, bar, gridPanel);
        return p;
    }

    /// <summary>
    /// A null doctor opens the dialog for a new record. OK reloads every tab, because the doctor
    /// list feeds all the combos.
    /// </summary>
    private void EditDoctor(Doctor? doctor)
    {
        using DoctorDialog dlg = new(_store, doctor);
        if (dlg.ShowDialog(FindForm()) == DialogResult.OK) Reload();
    }

    /// <summary>
    /// The cards and grid come from ListDoctorBalances, filtered in memory to the chosen doctor,
    /// and are not bounded by the date pickers. Only the chart queries below use From and To.
    /// </summary>
    private void RefreshDashboard()
    {
        List<DoctorBalanceOverview> all = _store.ListDoctorBalances();
        long selectedDocId = (_dashDoctorFilter.SelectedItem as DocItem)?.Id ?? 0;
        // An Id of 0, from the all entry or from no selection, keeps the full list.
        List<DoctorBalanceOverview> rows = selectedDocId > 0 ? all.Where(b => b.DoctorId == selectedDocId).ToList() : all;

        // Metric Labels
        decimal totalAcc = rows.Sum(b => b.TotalAccrued);
        decimal totalSet = rows.Sum(b => b.TotalSettled);
        decimal totalAdj = rows.Sum(b => b.TotalAdjustments);
        decimal totalOut = rows.Sum(b => b.OutstandingBalance);

        // The totals are summed over the filtered rows. With one doctor selected, each card
        // therefore equals that doctor's single grid row.
        _cardAccrued.Text = _store.Money(totalAcc);
        _cardSettled.Text = _store.Money(totalSet);
        _cardAdjusted.Text = _store.Money(totalAdj);
        _cardOutstanding.Text = _store.Money(totalOut);

        Ui.Fill(_balancesGrid, rows,
            b => [
                b.DoctorCode, b.DoctorName, b.ApprovedCategoriesCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                _store.Money(b.TotalAccrued), _store.Money(b.TotalSettled), _store.Money(b.TotalAdjustments),
                _store.Money(b.OutstandingBalance)
            ]);

        // Chart Data
        using (Session s = _store.Db.Read())
        {
            // The end date becomes the next midnight and is compared with <, which makes the
            // chosen To day inclusive. Example: To = 10 Mar gives to = 11 Mar 00:00, so a payment
            // at 10 Mar 23:59 is counted.
            DateTime from = _dashFrom.Value.Date;
            DateTime to = _dashTo.Value.Date.AddDays(1);

            // $doc = 0 switches off the doctor condition in SQL, matching the all entry's Id. Only
            // Accrued rows are charted. orders counts distinct order ids, so three lines from one
            // order count as 1. DATE() returns text, which is parsed back with the invariant
            // culture.
            var daily = s.Query(
                "SELECT DATE(payment_date) AS dt, COALESCE(SUM(calculated_payable), 0) AS total, COUNT(DISTINCT order_id) AS orders\n" +
                "FROM doctor_financial_transactions\n" +
                "WHERE ($doc = 0 OR doctor_id = $doc) AND payment_date >= $from AND payment_date < $to AND status = 'Accrued'\n" +
                "GROUP BY DATE(payment_date)\n" +
                "ORDER BY dt ASC",
                r => new DoctorFinancialChartControl.DailyAccrual(
                    DateTime.Parse(r.Str("dt"), System.Globalization.CultureInfo.InvariantCulture),
                    r.Money("total"),
                    r.Int("orders")),
                ("$doc", selectedDocId), ("$from", from), ("$to", to));

            // The LEFT JOIN keeps transactions whose category has no matching row. Grouping by
            // c.name collects them into one Uncategorized bucket, sorted by total descending with
            // the rest.
            var cats = s.Query(
                "SELECT COALESCE(c.name, 'Uncategorized') AS category_name, COALESCE(SUM(t.calculated_payable), 0) AS total, COUNT(DISTINCT t.order_id) AS orders\n" +
                "FROM doctor_financial_transactions t\n" +
                "LEFT JOIN categories c ON c.id = t.category_id\n" +
                "WHERE ($doc = 0 OR t.doctor_id = $doc) AND t.payment_date >= $from AND t.payment_date < $to AND t.status = 'Accrued'\n" +
                "GROUP BY c.name\n" +
                "ORDER BY total DESC",
                r => new DoctorFinancialChartControl.CategoryAccrual(
                    r.Str("category_name"),
                    r.Money("total"),
                    r.Int("orders")),
                ("$doc", selectedDocId), ("$from", from), ("$to", to));

            _chart.SetData(daily, cats);
        }
    }

    private TabPage RatesTab()
    {
        TabPage p = new("Rate Agreements") { BackColor = Theme.Card, Padding = new Padding(0) };

        Ui.Col(_ratesGrid, "category", "TEST CATEGORY", 180, true);
        Ui.Col(_ratesGrid, "rate", "AGREED RATE %", 110, right: true);
        Ui.Col(_ratesGrid, "from", "EFFECTIVE FROM", 120);
        Ui.Col(_ratesGrid, "to", "EFFECTIVE TO", 120);
        Ui.Col(_ratesGrid, "status", "STATUS", 100);
        Ui.Col(_ratesGrid, "approver", "APPROVED BY", 120);
        Ui.Col(_ratesGrid, "notes", "NOTES / JUSTIFICATION", 180);

        // The row actions are wired only with the rates permission; without it the grid offers no
        // approve, revoke or history actions.
        if (_store.Can("doctor_financial.rates"))
        {
            Ui.ActStrip(_ratesGrid, "ACTIONS", 230, new Ui.ActItem("approve", "Approve"), new Ui.ActItem("revoke", "Revoke"), new Ui.ActItem("history", "History"));
            Ui.OnAction(_ratesGrid, (act, row) =>
            {
                DoctorCategoryRate rate = Ui.Item<DoctorCategoryRate>(row);
                if (act == "approve")
                {
                    using DoctorApprovalDialog dlg = new DoctorApprovalDialog(_store, rate, approve: true);
                    if (dlg.ShowDialog(FindForm()) == DialogResult.OK) RefreshRates();
                }
                else if (act == "revoke")
                {
                    using DoctorApprovalDialog dlg = new DoctorApprovalDialog(_store, rate, approve: false);
                    if (dlg.ShowDialog(FindForm()) == DialogResult.OK) RefreshRates();
                }
                else if (act == "history")
                {
                    using DoctorApprovalHistoryDialog dlg = new DoctorApprovalHistoryDialog(_store, rate.DoctorId, rate.CategoryId, rate.DoctorName);
                    dlg.ShowDialog(FindForm());
                }
            });
        }

        Button addRateBtn = Ui.Btn("+ Add Rate Agreement", Kind.Primary, () =>
        {
            // The selected doctor's Id goes to the dialog, or 0 when the combo has no selection.
            long selectedId = (_ratesDoctorFilter.SelectedItem as DocItem)?.Id ?? 0;
            using DoctorRateDialog dlg = new DoctorRateDialog(_store, selectedId);
            if (dlg.ShowDialog(FindForm()) == DialogResult.OK) RefreshRates();
        });
        addRateBtn.Visible = _store.Can("doctor_financial.rates");

        Button historyBtn = Ui.Btn("Doctor Rate History", Kind.Secondary, () =>
        {
            DocItem? item = _ratesDoctorFilter.SelectedItem as DocItem;
            // The rates combo has no all entry, so this check only guards against an empty or
            // unselected combo. Here the history dialog gets a null category, whereas the row
            // action passes the row's own category.
            if (item != null && item.Id > 0)
            {
                using DoctorApprovalHistoryDialog dlg = new DoctorApprovalHistoryDialog(_store, item.Id, null, item.Name);
                dlg.ShowDialog(FindForm());
            }
            else
            {
                Ui.Warn(FindForm(), "Select a doctor first to view history.");
            }
        });

        _ratesDoctorFilter.SelectedIndexChanged += (_, _) => RefreshRates();

        FlowLayoutPanel bar = Ui.Bar(
            addRateBtn,
            Ui.BarLabel("Doctor:"),
            _ratesDoctorFilter,
            historyBtn,
            Ui.BarLabel("Approval required before accruals are authorized for each category."));

        Ui.Stack(p, bar, _ratesGrid);
        return p;
    }

    private void RefreshRates()
    {
        long selectedId = (_ratesDoctorFilter.SelectedItem as DocItem)?.Id ?? 0;
        // With no selection but doctors available, this selects the first doctor and returns. The
        // SelectedIndexChanged handler, once attached, then re-enters RefreshRates with that
        // doctor. Id 0 arises here only when SelectedIndex is -1, so the assignment changes the
        // index.
        if (selectedId == 0 && _ratesDoctorFilter.Items.Count > 0)
        {
            _ratesDoctorFilter.SelectedIndex = 0;
            return;
        }

        // With no doctors at all, the grid is filled with an empty list.
        List<DoctorCategoryRate> rates = selectedId > 0 ? _store.ListDoctorCategoryRates(selectedId) : new List<DoctorCategoryRate>();
        Ui.Fill(_ratesGrid, rates,
            r => [
                r.CategoryName, $"{r.RatePercent:0.##}%", Formats.Day(r.EffectiveFrom),
                r.EffectiveTo.HasValue ? Formats.Day(r.EffectiveTo.Value) : "Ongoing", r.ApprovalStatus,
                string.IsNullOrWhiteSpace(r.ApprovedByUser) ? "-" : r.ApprovedByUser, r.ApprovalNotes
            ]);
    }

    private TabPage LedgerTab()
    {
        TabPage p = new("Financial Ledger") { BackColor = Theme.Card, Padding = new Padding(0) };

        Ui.Col(_ledgerGrid, "date", "DATE", 130);
        Ui.Col(_ledgerGrid, "tx", "TRANSACTION NO", 115);
        Ui.Col(_ledgerGrid, "doc", "DOCTOR", 140);
        Ui.Col(_ledgerGrid, "order", "ORDER NO", 95);
        Ui.Col(_ledgerGrid, "category", "CATEGORY", 110);
        Ui.Col(_ledgerGrid, "test", "TEST / SERVICE", 150);
        Ui.Col(_ledgerGrid, "gross", "GROSS", 85, right: true);
        Ui.Col(_ledgerGrid, "disc", "DISC", 75, right: true);
        Ui.Col(_ledgerGrid, "cash", "CASH PAID", 85, right: true);
        Ui.Col(_ledgerGrid, "rate", "RATE %", 75, right: true);
        Ui.Col(_ledgerGrid, "payable", "PAYABLE", 90, right: true);
        Ui.Col(_ledgerGrid, "status", "STATUS", 85);
        Ui.Col(_ledgerGrid, "ref", "REFUND REF", 110);

        Button btnFilter = Ui.Btn("Filter", Kind.Secondary, RefreshLedger);
        Button btnExport = Ui.Btn("Export CSV", Kind.Secondary, ExportLedgerCsv);
        Button btnPrintStmt = Ui.Btn("Print Statement", Kind.Primary, PrintDoctorStatementFromLedger);

        _ledgerDoctorFilter.SelectedIndexChanged += (_, _) => RefreshLedger();
        _ledgerCategoryFilter.SelectedIndexChanged += (_, _) => RefreshLedger();
        _ledgerStatusFilter.SelectedIndexChanged += (_, _) => RefreshLedger();

        FlowLayoutPanel bar = Ui.Bar(
            Ui.BarLabel("Doctor:"), _ledgerDoctorFilter,
            Ui.BarLabel("Category:"), _ledgerCategoryFilter,
            Ui.BarLabel("Status:"), _ledgerStatusFilter,
            Ui.BarLabel("From:"), _ledgerFrom,
            Ui.BarLabel("To:"), _ledgerTo,
            btnFilter, btnExport, btnPrintStmt);

        FlowLayoutPanel sumBar = Ui.Bar(_ledgerSummary);
        Ui.Stack(p, bar, sumBar, _ledgerGrid);
        return p;
    }

    private void RefreshLedger()
    {
        long selectedId = (_ledgerDoctorFilter.SelectedItem as DocItem)?.Id ?? 0;
        // The null-forgiving cast relies on the status combo having a selected item. "All
        // Statuses" becomes the empty filter string for ListDoctorTransactions.
        string statusItem = (string)_ledgerStatusFilter.SelectedItem!;
        string statusFilter = statusItem == "All Statuses" ? "" : statusItem;

        // From is cut to midnight and To is pushed to the next midnight, the same inclusive-day
        // rule the chart uses.
        DateTime from = _ledgerFrom.Value.Date;
        DateTime to = _ledgerTo.Value.Date.AddDays(1);

        using Session s = _store.Db.Read();
        // The category combo holds names only, so the id is looked up by exact name within the
        // open read session. The all entry leaves catId null.
        string catName = (string)_ledgerCategoryFilter.SelectedItem!;
        long? catId = null;
        if (catName != "All Categories")
        {
            catId = s.Scalar<long?>("SELECT id FROM categories WHERE name = $name", ("$name", catName));
        }

        List<DoctorFinancialTransaction> txns = _store.ListDoctorTransactions(selectedId, from, to, catId, statusFilter);

        // Reversed rows get a forced minus sign in front of the absolute payable, so they always
        // read negative on screen. A refund reference is shown as PRFD- followed by the refund id.
        Ui.Fill(_ledgerGrid, txns,
            t => [
                Formats.Stamp(t.PaymentDate), t.TransactionNo, t.DoctorName, t.OrderNo, t.CategoryName,
                t.TestName, _store.Money(t.GrossLineAmount), _store.Money(t.AllocatedDiscount),
                _store.Money(t.EligibleCollected), $"{t.AppliedRatePercent:0.##}%", (t.Status == "Reversed" ? "-" : "") + _store.Money(Math.Abs(t.CalculatedPayable)), t.Status,
                t.RefundId.HasValue ? $"PRFD-{t.RefundId.Value}" : "-"
            ]);

        // The net adds the Accrued and Reversed payables as stored and leaves out any other
        // status. The sign of a reversal in the net therefore comes from the data, not from the
        // display rule above. Example: Accrued 500 plus a reversal stored as -200 gives 300.
        decimal netTotal = txns.Where(t => t.Status == "Accrued").Sum(t => t.CalculatedPayable) + txns.Where(t => t.Status == "Reversed").Sum(t => t.CalculatedPayable);
        _ledgerSummary.Text = $"Showing {txns.Count} transaction(s) | Net Period Accrual: {_store.Money(netTotal)}";
    }

    /// <summary>
    /// Setting SelectedIndex fires RefreshLedger through its handler. The tab is found by its
    /// caption, so renaming "Financial Ledger" in LedgerTab stops the switch without an error. An
    /// unknown doctor leaves the filter unchanged but still switches tabs.
    /// </summary>
    private void SelectDoctorInLedger(long doctorId)
    {
        for (int i = 0; i < _ledgerDoctorFilter.Items.Count; i++)
        {
            if (_ledgerDoctorFilter.Items[i] is DocItem item && item.Id == doctorId)
            {
                _ledgerDoctorFilter.SelectedIndex = i;
                break;
            }
        }
        TabPage? tab = _tabs.TabPages.Cast<TabPage>().FirstOrDefault(t => t.Text == "Financial Ledger");
        if (tab != null) _tabs.SelectedTab = tab;
    }

    private void ExportLedgerCsv()
    {
        using SaveFileDialog dlg = new()
        {
            Filter = "CSV Spreadsheet (*.csv)|*.csv",
            FileName = $"Doctor_Financial_Ledger_{DateTime.Now:yyyyMMdd_HHmm}.csv"
        };
        // Cancelling returns before any query runs or any file is written.
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;

        long selectedId = (_ledgerDoctorFilter.SelectedItem as DocItem)?.Id ?? 0;
        DateTime from = _ledgerFrom.Value.Date;
        DateTime to = _ledgerTo.Value.Date.AddDays(1);
        // The export passes the same null category and empty status that the grid uses for its all
        // entries. The category and status filters on screen are therefore not applied; only the
        // doctor and date range are.
        List<DoctorFinancialTransaction> txns = _store.ListDoctorTransactions(selectedId, from, to, null, "");

        StringBuilder sb = new StringBuilder();
        sb.AppendLine("Timestamp,Transaction No,Doctor,Order No,Category,Test Name,Gross,Discount,Eligible Cash,Rate %,Calculated Payable,Status,Refund Ref");
        foreach (DoctorFinancialTransaction t in txns)
        {
            string refund = t.RefundId.HasValue ? $"PRFD-{t.RefundId.Value}" : "-";
            // FormattableString.Invariant fixes '.' as the decimal separator, so amounts never
            // split into extra columns. Quotes inside category and test names are doubled per CSV
            // convention. The numeric fields are written unquoted.
            sb.AppendLine(FormattableString.Invariant($"\"{t.PaymentDate:yyyy-MM-dd HH:mm}\",\"{t.TransactionNo}\",\"{t.DoctorName}\",\"{t.OrderNo}\",\"{t.CategoryName.Replace("\"", "\"\"")}\",\"{t.TestName.Replace("\"", "\"\"")}\",{t.GrossLineAmount},{t.AllocatedDiscount},{t.EligibleCollected},{t.AppliedRatePercent},{t.CalculatedPayable},\"{t.Status}\",\"{refund}\""));
        }

        // File.WriteAllText with Encoding.UTF8 writes a byte-order mark ahead of the header row.
        File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
        Ui.Info(FindForm(), "Ledger exported successfully to:\n" + dlg.FileName);
    }

    private void PrintDoctorStatementFromLedger()
    {
        long selectedId = (_ledgerDoctorFilter.SelectedItem as DocItem)?.Id ?? 0;
        // A statement covers one doctor, so the all entry (Id 0) is turned away with a warning.
        if (selectedId == 0)
        {
            Ui.Warn(FindForm(), "Select a specific referring doctor to print their statement of account.");
            return;
        }

        Doctor doc = _store.GetDoctor(selectedId);
        // GetDoctorBalance receives no date range, while the transaction list below is limited to
        // the chosen period.
        DoctorBalanceOverview bal = _store.GetDoctorBalance(selectedId);
        DateTime from = _ledgerFrom.Value.Date;
        DateTime to = _ledgerTo.Value.Date.AddDays(1);
        List<DoctorFinancialTransaction> txns = _store.ListDoctorTransactions(selectedId, from, to, null, "");
        // The period label shows the picker dates as chosen, not the exclusive next-midnight bound
        // used in the query.
        string period = $"{_ledgerFrom.Value:dd-MMM-yyyy} to {_ledgerTo.Value:dd-MMM-yyyy}";

        using PreviewForm preview = new PreviewForm("Doctor Statement - " + doc.Name,
            () => new DoctorStatementDocument(LabInfo.Load(_store), doc, bal, txns, period));
        // PreviewForm gets a factory rather than a built document. The doctor, balance and
        // transactions it uses were already fetched above.
        preview.ShowDialog(FindForm());
    }

    private TabPage SettlementsTab()
    {
        TabPage p = new("Settlements & Payouts") { BackColor = Theme.Card, Padding = new Padding(0) };

        Ui.Col(_settlementsGrid, "date", "DATE", 130);
        Ui.Col(_settlementsGrid, "no", "SETTLEMENT NO", 130);
        Ui.Col(_settlementsGrid, "doc", "DOCTOR", 180);
        Ui.Col(_settlementsGrid, "amount", "AMOUNT", 110, right: true);
        Ui.Col(_settlementsGrid, "method", "METHOD", 110);
        Ui.Col(_settlementsGrid, "ref", "REF / CHEQUE #", 130);
        Ui.Col(_settlementsGrid, "user", "DISBURSED BY", 110);
        Ui.Col(_settlementsGrid, "notes", "NOTES", 180, true);

        Ui.ActStrip(_settlementsGrid, "ACTIONS", 200, new Ui.ActItem("print", "Print Voucher"), new Ui.ActItem("alloc", "Allocations"));
        Ui.OnAction(_settlementsGrid, (act, row) =>
        {
            // Print loads the allocations fresh from Store. Allocations lists them in an info box,
            // one line per allocation under a 55-dash rule.
            DoctorSettlement s = Ui.Item<DoctorSettlement>(row);
            if (act == "print")
            {
                PrintSettlementVoucher(s);
            }
            else if (act == "alloc")
            {
                List<DoctorSettlementAllocation> allocs = _store.ListSettlementAllocations(s.Id);
                StringBuilder sb = new StringBuilder();
                sb.AppendLine($"Settlement {s.SettlementNo} ({_store.Money(s.TotalAmount)}):");
                sb.AppendLine(new string('-', 55));
                foreach (DoctorSettlementAllocation a in allocs)
                {
                    sb.AppendLine($"• Txn {a.TransactionNo} | Order {a.OrderNo} | {a.CategoryName} | Allocated: {_store.Money(a.AllocatedAmount)}");
                }
                Ui.Info(FindForm(), sb.ToString());
            }
        });

        // The selected Id, or 0 for the all entry, goes to the dialog. OK reloads every tab before
        // offering the voucher.
        Button btnSettle = Ui.Btn("+ Disburse Settlement", Kind.Primary, () =>
        {
            long selectedId = (_settleDoctorFilter.SelectedItem as DocItem)?.Id ?? 0;
            using DoctorSettlementDialog dlg = new DoctorSettlementDialog(_store, selectedId);
            if (dlg.ShowDialog(FindForm()) == DialogResult.OK)
            {
                Reload();
                DoctorSettlement? savedSettlement = dlg.SavedSettlement;
                if (savedSettlement != null && Ui.Confirm(FindForm(), "Print disbursement voucher now?")) PrintSettlementVoucher(savedSettlement);
            }
        });
        // The button is hidden unless the user holds the settle permission.
        btnSettle.Visible = _store.Can("doctor_financial.settle");

        _settleDoctorFilter.SelectedIndexChanged += (_, _) => RefreshSettlements();

        FlowLayoutPanel bar = Ui.Bar(btnSettle, Ui.BarLabel("Doctor:"), _settleDoctorFilter,
            Ui.Btn("Refresh", Kind.Secondary, RefreshSettlements));
        Ui.Stack(p, bar, _settlementsGrid);
        return p;
    }

    private void RefreshSettlements()
    {
        long selectedId = (_settleDoctorFilter.SelectedItem as DocItem)?.Id ?? 0;
        // For the all entry, this makes one ListDoctorSettlements call per doctor in the shared
        // list and merges the results newest first. A single doctor's list keeps the order Store
        // returns.
        List<DoctorSettlement> settlements = selectedId > 0
            ? _store.ListDoctorSettlements(selectedId)
            : _activeDoctors.SelectMany(d => _store.ListDoctorSettlements(d.Id)).OrderByDescending(s => s.SettlementDate).ToList();

        Ui.Fill(_settlementsGrid, settlements,
            s => [
                Formats.Stamp(s.SettlementDate), s.SettlementNo, s.DoctorName, _store.Money(s.TotalAmount),
                s.PaymentMethod, string.IsNullOrWhiteSpace(s.ReferenceNo) ? "-" : s.ReferenceNo, s.UserName, s.Notes
            ]);
    }

    /// <summary>
    /// Loads the doctor and allocations fresh each time, so a voucher printed right after
    /// disbursing reflects the stored record. Both the dashboard action and the settlements tab
    /// call it.
    /// </summary>
    private void PrintSettlementVoucher(DoctorSettlement settlement)
    {
        Doctor doc = _store.GetDoctor(settlement.DoctorId);
        List<DoctorSettlementAllocation> allocs = _store.ListSettlementAllocations(settlement.Id);
        using PreviewForm preview = new PreviewForm("Settlement - " + settlement.SettlementNo,
            () => new DoctorSettlementVoucherDocument(LabInfo.Load(_store), settlement, doc, allocs));
        preview.ShowDialog(FindForm());
    }

    private TabPage AdjustmentsTab()
    {
        TabPage p = new("Adjustments") { BackColor = Theme.Card, Padding = new Padding(0) };

        Ui.Col(_adjustmentsGrid, "at", "DATE", 130);
        Ui.Col(_adjustmentsGrid, "no", "ADJUSTMENT NO", 130);
        Ui.Col(_adjustmentsGrid, "doc", "DOCTOR", 180);
        Ui.Col(_adjustmentsGrid, "amount", "AMOUNT", 110, right: true);
        Ui.Col(_adjustmentsGrid, "kind", "KIND", 110);
        Ui.Col(_adjustmentsGrid, "reason", "JUSTIFICATION / REASON", 240, true);
        Ui.Col(_adjustmentsGrid, "user", "APPROVED BY", 110);

        Button btnAdjust = Ui.Btn("+ Record Adjustment", Kind.Primary, () =>
        {
            long selectedId = (_adjDoctorFilter.SelectedItem as DocItem)?.Id ?? 0;
            using DoctorAdjustmentDialog dlg = new DoctorAdjustmentDialog(_store, selectedId);
            // OK reloads every tab, because adjustments feed the dashboard's adjustment and
            // outstanding figures.
            if (dlg.ShowDialog(FindForm()) == DialogResult.OK) Reload();
        });
        // The button is hidden unless the user holds the adjust permission.
        btnAdjust.Visible = _store.Can("doctor_financial.adjust");

        _adjDoctorFilter.SelectedIndexChanged += (_, _) => RefreshAdjustments();

        FlowLayoutPanel bar = Ui.Bar(btnAdjust, Ui.BarLabel("Doctor:"), _adjDoctorFilter, Ui.Btn("Refresh", Kind.Secondary, RefreshAdjustments),
            Ui.BarLabel("Automatic DebitRecovery from patient refunds and manual credit/debit adjustments."));
        Ui.Stack(p, bar, _adjustmentsGrid);
        return p;
    }

    private void RefreshAdjustments()
    {
        long selectedId = (_adjDoctorFilter.SelectedItem as DocItem)?.Id ?? 0;
        // Uses the same merging rule as settlements: per-doctor calls for the all entry, ordered
        // by At, newest first.
        List<DoctorAdjustment> adjustments = selectedId > 0
            ? _store.ListDoctorAdjustments(selectedId)
            : _activeDoctors.SelectMany(d => _store.ListDoctorAdjustments(d.Id)).OrderByDescending(a => a.At).ToList();

        Ui.Fill(_adjustmentsGrid, adjustments,
            a => [
                Formats.Stamp(a.At), a.AdjustmentNo, a.DoctorName, _store.Money(a.Amount), a.Kind, a.Reason, a.ApprovedByUser
            ]);
    }

    private static Label MetricLabel(string text, System.Drawing.Color color)
        => new() { Text = text, Font = Theme.Title, ForeColor = color, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };

    /// <summary>
    /// The value label is added before the caption because WinForms docks the last-added control
    /// first. The caption claims its 22-pixel top strip, and a Fill-docked value label takes what
    /// remains. Swapping the Add calls changes which control takes space first.
    /// </summary>
    private static Panel KpiCard(string caption, Label valueLabel)
    {
        Panel card = new() { Dock = DockStyle.Fill, BackColor = Theme.Card, Margin = new Padding(4), Padding = new Padding(6) };
        Label head = new() { Text = caption, Font = Theme.Bold, ForeColor = Theme.Muted, Dock = DockStyle.Top, Height = 22, TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
        card.Controls.Add(valueLabel);
        card.Controls.Add(head);
        return card;
    }

    /// <summary>
    /// Id 0 marks the all-doctors entry. ToString supplies the text the combo displays, and as a
    /// record, two items with equal Id and Name compare equal.
    /// </summary>
    private sealed record DocItem(long Id, string Name)
    {
        public override string ToString() => Name;
    }
}
