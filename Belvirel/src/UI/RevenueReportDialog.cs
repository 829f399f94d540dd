/*
 * Shows revenue for a selectable date range as five metric cards, a trend chart, a category pie
 * chart and three grids, all filled from one RevenueReportData. Reload fetches that data from the
 * store for the current range and repopulates every view. It runs once during construction, from
 * the Refresh button, and whenever the range raises Changed. The last fetched report stays in
 * _currentReport, and printing and CSV export read it instead of querying again, so they match the
 * views as last loaded. Opening a row in the orders grid passes that order's id to
 * Workspace.EnterResults.
 */
using Belvirel.Data;
using Belvirel.Printing;
using System.Text;

namespace Belvirel.UI;

/// <summary>
/// A lab-specific, graphical revenue & income analytics dialog. Tabs for Analytics graph,
/// category pie chart, detailed per-test breakdown, department/category grouping, and order listing,
/// with CSV export and printing/PDF.
/// </summary>
internal sealed class RevenueReportDialog : DialogBase
{
    private readonly Workspace _workspace;
    /// <summary>
    /// Starts at initialPeriod, or "This Month" when none is given; its controls are placed in the
    /// toolbar.
    /// </summary>
    private readonly DateRange _range;

    private readonly MetricCard _gross = new("Gross Billed", Theme.Teal, "\uE8A5", big: true);
    private readonly MetricCard _net = new("Net Revenue", Theme.Blue, "\uE8C7", big: true);
    private readonly MetricCard _collected = new("Collected", Theme.Green, "\uE930", big: true);
    private readonly MetricCard _balance = new("Balance Due", Theme.Amber, "\uE823", big: true);
    private readonly MetricCard _activity = new("Orders / Tests", Theme.Bronze, "\uE9D9", big: true);

    private readonly RevenueChartControl _chart = new();
    private readonly RevenuePieChartControl _pieChart = new();
    private readonly DataGridView _testGrid = Ui.Grid();
    private readonly DataGridView _catGrid = Ui.Grid();
    private readonly DataGridView _ordersGrid = Ui.Grid();

    /// <summary>
    /// Replaced as a whole on each Reload and read by PrintReport and ExportCsv.
    /// </summary>
    private RevenueReportData _currentReport = new();

    public RevenueReportDialog(Workspace workspace, string? initialPeriod = null)
        : base("CyneDex – Laboratory Test Revenue & Income Analytics", 1120, 750, maximize: true)
    {
        _workspace = workspace;
        _range = new DateRange(initialPeriod ?? "This Month");

        // ── Top Summary Metric Cards ──
        var cards = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 104,
            ColumnCount = 5,
            RowCount = 1,
            BackColor = Theme.Page,
            Padding = new Padding(2, 4, 2, 4)
        };
        cards.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // Each of the five cards gets a 20% column, so together they span the full width.
        foreach (var card in new[] { _gross, _net, _collected, _balance, _activity })
        {
            cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            cards.Controls.Add(card);
        }

        // ── Configure DataGridViews ──
        // Detailed Test Breakdown Grid
        Ui.Col(_testGrid, "num", "#", 45);
        Ui.Col(_testGrid, "code", "CODE", 95);
        Ui.Col(_testGrid, "name", "TEST / SERVICE NAME", 260, fill: true);
        Ui.Col(_testGrid, "cat", "CATEGORY", 140);
        Ui.Col(_testGrid, "qty", "TESTS RUN", 90, right: true);
        Ui.Col(_testGrid, "avg_price", "AVG PRICE", 100, right: true);
        Ui.Col(_testGrid, "total", "TOTAL BILLED", 120, right: true);
        Ui.Col(_testGrid, "share", "% SHARE", 85, right: true);
        _testGrid.RowTemplate.Height = 32;

        // Category Summary Grid
        Ui.Col(_catGrid, "cat", "DEPARTMENT / CATEGORY", 280, fill: true);
        Ui.Col(_catGrid, "tests", "TOTAL TESTS RUN", 140, right: true);
        Ui.Col(_catGrid, "rev", "TOTAL REVENUE", 160, right: true);
        Ui.Col(_catGrid, "share", "% OF TOTAL REVENUE", 140, right: true);
        _catGrid.RowTemplate.Height = 32;

        // Orders Grid
        Ui.Col(_ordersGrid, "date", "DATE", 96);
        Ui.Col(_ordersGrid, "order", "ORDER NO", 118);
        Ui.Col(_ordersGrid, "patient", "PATIENT", 200, fill: true);
        Ui.Col(_ordersGrid, "doctor", "DOCTOR", 120);
        Ui.Col(_ordersGrid, "tests", "TESTS", 55);
        Ui.Col(_ordersGrid, "billed", "BILLED", 95, right: true);
        Ui.Col(_ordersGrid, "paid", "PAID", 95, right: true);
        Ui.Col(_ordersGrid, "balance", "BALANCE", 95, right: true);
        Ui.Col(_ordersGrid, "status", "STATUS", 100);
        _ordersGrid.RowTemplate.Height = 34;
        Ui.ColorStatus(_ordersGrid, "status");
        // Reads the OrderSummary bound to the row to get the order id.
        Ui.OnOpen(_ordersGrid, row => _workspace.EnterResults(Ui.Item<OrderSummary>(row).Id));

        // ── Tabs ──
        var tabs = new ThemedTabs();

        // Tab 1: Graphical Analytics Chart
        var chartTab = new TabPage("  📈 Graphical Analytics & Trends  ") { BackColor = System.Drawing.Color.White };
        chartTab.Controls.Add(_chart);

        // Tab 2: Category Revenue Pie Chart
        var pieTab = new TabPage("  🥧 Category Revenue (Pie Chart)  ") { BackColor = System.Drawing.Color.White };
        pieTab.Controls.Add(_pieChart);

        // Tab 3: Test Revenue Breakdown
        var testTab = new TabPage("  📋 Test Revenue Breakdown  ") { BackColor = Theme.Page };
        testTab.Controls.Add(_testGrid);

        // Tab 4: Category Summary
        var catTab = new TabPage("  🏷️ Category Summary  ") { BackColor = Theme.Page };
        catTab.Controls.Add(_catGrid);

        // Tab 5: Orders List
        var orderTab = new TabPage("  📑 Orders List  ") { BackColor = Theme.Page };
        orderTab.Controls.Add(_ordersGrid);

        tabs.TabPages.AddRange(new TabPage[] { chartTab, pieTab, testTab, catTab, orderTab });

        // ── Toolbar ──
        var bar = Ui.Bar([
            Ui.BarLabel("📅 Period:"),
            .. _range.Controls,
            Ui.Btn("Refresh", Kind.Secondary, Reload)
        ]);

        var host = new Panel { Dock = DockStyle.Fill };
        Ui.Stack(host, bar, cards, tabs);
        Body.Controls.Add(host);

        // ── Dialog Bottom Action Buttons ──
        AddCancel("Close");
        AddButton("💾 Export CSV", Kind.Secondary, ExportCsv);
        AddButton("🖨️ Print Report / PDF", Kind.Primary, PrintReport);

        // Subscribed before the explicit Reload so later changes to the range reload the views;
        // the explicit call fills them when the dialog opens.
        _range.Changed += Reload;
        Reload();
    }

    private void Reload()
    {
        _range.Refresh();

        // Start, EndExclusive and Description are read only after _range.Refresh has run.
        _currentReport = _workspace.Store.GetRevenueReport(_range.Start, _range.EndExclusive, _range.Description);
        var s = _workspace.Store;

        // Update Cards
        _gross.Set(s.Money(_currentReport.GrossBilled), $"Discount: {s.Money(_currentReport.TotalDiscount)}");
        _net.Set(s.Money(_currentReport.NetBilled), _range.Description);
        _collected.Set(s.Money(_currentReport.TotalCollected), $"Due: {s.Money(_currentReport.BalanceDue)}");
        // The collection rate is Collected / Net × 100 to one decimal, so 750 collected of 1000
        // net shows "75.0% Collected". A net of zero or less shows "100% Cleared" and skips the
        // division.
        _balance.Set(s.Money(_currentReport.BalanceDue), _currentReport.NetBilled > 0 
            ? $"{(_currentReport.TotalCollected / _currentReport.NetBilled) * 100:0.0}% Collected" 
            : "100% Cleared");
        _activity.Set($"{_currentReport.TotalOrders} Orders", $"{_currentReport.TotalTests} Tests performed");

        // Update Chart
        _chart.SetData(_currentReport);
        _pieChart.SetData(_currentReport);

        // Update Test Grid
        int num = 1;
        Ui.Fill(_testGrid, _currentReport.TestItems, t => new object?[]
        {
            (num++).ToString(System.Globalization.CultureInfo.InvariantCulture),
            t.Code,
            t.Name,
            t.Category,
            t.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
            s.Money(t.UnitPrice),
            s.Money(t.TotalRevenue),
            $"{t.PercentOfTotal:0.0}%"
        });

        // Update Category Grid
        Ui.Fill(_catGrid, _currentReport.CategoryItems, c => new object?[]
        {
            c.Category,
            c.TestCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
            s.Money(c.TotalRevenue),
            $"{c.PercentOfTotal:0.0}%"
        });

        // Update Orders Grid
        Ui.Fill(_ordersGrid, _currentReport.Orders, o => new object?[]
        {
            Formats.Day(o.Date),
            o.OrderNo,
            o.PatientName,
            o.DoctorDisplay,
            o.TestCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
            s.Money(o.Net),
            s.Money(o.Paid),
            s.Money(o.Balance),
            o.Status
        });
    }

    private void PrintReport()
    {
        // Printing is refused only when there are no orders and no test items.
        if (_currentReport.TotalOrders == 0 && _currentReport.TestItems.Count == 0)
        {
            Ui.Warn(this, "There is no revenue data to print for the selected period.");
            return;
        }
        _workspace.PrintRevenueReport(_currentReport);
    }

    private void ExportCsv()
    {
        // The suggested file name carries today's date in yyyyMMdd form.
        using var dialog = new SaveFileDialog
        {
            Title = "Export Revenue Report to CSV",
            Filter = "CSV file (*.csv)|*.csv",
            FileName = $"Revenue_Report_{DateTime.Today:yyyyMMdd}.csv"
        };

        // Cancelling the file dialog returns before any content is built.
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        try
        {
            // Writes four blocks separated by blank lines: title, summary metrics, test breakdown
            // and category summary.
            var sb = new StringBuilder();

            // Header summary
            sb.AppendLine($"\"CyneDex Laboratory Revenue Report - {_currentReport.PeriodDescription}\"");
            sb.AppendLine($"\"Generated\",\"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\"");
            sb.AppendLine();

            // Summary Metrics
            sb.AppendLine("\"SUMMARY METRICS\"");
            sb.AppendLine($"\"Total Orders\",{_currentReport.TotalOrders}");
            sb.AppendLine($"\"Total Tests\",{_currentReport.TotalTests}");
            // FormattableString.Invariant with F2 always writes '.' as the decimal point, so
            // commas stay unambiguous as separators; 1234.5 is written as 1234.50.
            sb.AppendLine(FormattableString.Invariant($"\"Gross Billed\",{_currentReport.GrossBilled:F2}"));
            sb.AppendLine(FormattableString.Invariant($"\"Total Discounts\",{_currentReport.TotalDiscount:F2}"));
            sb.AppendLine(FormattableString.Invariant($"\"Net Revenue\",{_currentReport.NetBilled:F2}"));
            sb.AppendLine(FormattableString.Invariant($"\"Total Collected\",{_currentReport.TotalCollected:F2}"));
            sb.AppendLine(FormattableString.Invariant($"\"Balance Due\",{_currentReport.BalanceDue:F2}"));
            sb.AppendLine();

            // Test Breakdown
            sb.AppendLine("\"TEST CATALOG REVENUE BREAKDOWN\"");
            sb.AppendLine("\"#\",\"Code\",\"Test Name\",\"Category\",\"Kind\",\"Tests Run\",\"Unit Price\",\"Total Revenue\",\"% Share\"");
            for (int i = 0; i < _currentReport.TestItems.Count; i++)
            {
                var t = _currentReport.TestItems[i];
                // Embedded quotes in text fields are doubled, so My "A" test becomes "My ""A""
                // test". Percentages carry a % suffix with two decimals, for example 12.35%.
                sb.AppendLine(FormattableString.Invariant($"\"{i + 1}\",\"{t.Code.Replace("\"", "\"\"")}\",\"{t.Name.Replace("\"", "\"\"")}\",\"{t.Category.Replace("\"", "\"\"")}\",\"{t.Kind}\",{t.Count},{t.UnitPrice:F2},{t.TotalRevenue:F2},{t.PercentOfTotal:F2}%"));
            }
            sb.AppendLine();

            // Category Summary
            sb.AppendLine("\"DEPARTMENT / CATEGORY SUMMARY\"");
            sb.AppendLine("\"Category\",\"Total Tests\",\"Total Revenue\",\"% Share\"");
            foreach (var c in _currentReport.CategoryItems)
            {
                sb.AppendLine(FormattableString.Invariant($"\"{c.Category.Replace("\"", "\"\"")}\",{c.TestCount},{c.TotalRevenue:F2},{c.PercentOfTotal:F2}%"));
            }

            // Encoding.UTF8 writes a byte-order mark, which lets spreadsheet programs detect
            // UTF-8.
            File.WriteAllText(dialog.FileName, sb.ToString(), System.Text.Encoding.UTF8);
            Ui.Info(this, $"Revenue report exported successfully to:\n{dialog.FileName}");
        }
        catch (Exception ex)
        {
            // Any exception while building or writing the file is shown with its message and is
            // not rethrown.
            Ui.Warn(this, $"Failed to export CSV: {ex.Message}");
        }
    }
}
