/*
 * Shows a dashboard of five metric cards, a search and date-range bar, and a grid of orders. The
 * constructor lays out the controls and wires their events, and Reload fills them from the store.
 * Typing in the search box and changing the date range both call Reload, which queries the store
 * again. Grid actions, opening a row and the header buttons all hand off to the workspace, passing
 * the selected order's Id where one is needed.
 */
using System.Windows.Forms;
using Belvirel.Data;
using Belvirel.Printing;

namespace Belvirel.UI;

/// <summary>
/// Dashboard overview: today's order count and revenue, plus the active orders,
/// pending tests and ready reports for the selected date range, above a
/// searchable list of orders in that range.
/// </summary>
internal sealed class DashboardView : ViewBase
{
    private readonly MetricCard _orders = new("Today's Orders", Theme.Teal, "\uE8A5", true);
    private readonly MetricCard _revenue = new("Today's Revenue", Theme.Amber, "\uE8C7", true);
    private readonly MetricCard _active = new("Active Orders", Theme.Blue, "\uE9D9", true);
    private readonly MetricCard _pending = new("Pending Tests", Theme.Bronze, "\uE823", true);
    private readonly MetricCard _ready = new("Reports Ready", Theme.Green, "\uE930", true);
    private readonly TextBox _search = Ui.SearchBox("Order no / patient name / phone...", 260);
    private readonly DateRange _range = new("This Month");
    private readonly DataGridView _grid = Ui.Grid();

    public DashboardView(Workspace workspace) : base(workspace)
    {
        // Single-row table that holds the metric cards side by side across the top of the view.
        TableLayoutPanel metrics = new()
        {
            Dock = DockStyle.Top, Height = 128, ColumnCount = 5, RowCount = 1,
            BackColor = Theme.Page, Padding = new Padding(6, 8, 6, 4),
        };
        metrics.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // Each card adds its own 20% column, so the five cards fill 100% of the width equally.
        foreach (MetricCard card in new[] { _orders, _revenue, _active, _pending, _ready })
        {
            metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            metrics.Controls.Add(card);
        }

        Ui.Col(_grid, "date", "DATE", 96, false, false);
        Ui.Col(_grid, "order", "ORDER NO", 118, false, false);
        Ui.Col(_grid, "patient", "PATIENT", 206, true, false);
        Ui.Col(_grid, "doctor", "DOCTOR", 110, true, false);
        Ui.Col(_grid, "billed", "BILLED", 100, false, true);
        Ui.Col(_grid, "paid", "PAID / BALANCE", 200, false, false);
        Ui.Col(_grid, "tests", "TESTS", 76, false, false);
        Ui.Col(_grid, "status", "STATUS", 100, false, false);
        Ui.ActStrip(_grid, "ACTIONS", 220, new Ui.ActItem("results", "Results"),
            new Ui.ActItem("bill", "Bill"), new Ui.ActItem("report", "Report"));
        _grid.RowTemplate.Height = 38;
        Ui.ColorStatus(_grid, "status");
        // Any action other than "results" or "bill" falls through to PrintReport, so a new strip
        // item also needs its own branch here.
        Ui.OnAction(_grid, (action, row) =>
        {
            OrderSummary o = Ui.Item<OrderSummary>(row);
            if (action == "results")
            {
                W.EnterResults(o.Id);
            }
            else if (action == "bill")
            {
                W.PrintBill(o.Id);
            }
            else
            {
                W.PrintReport(o.Id);
            }
        });
        // Opening a row goes to result entry, just like the Results action.
        Ui.OnOpen(_grid, row => W.EnterResults(Ui.Item<OrderSummary>(row).Id));
        Ui.OnTyped(_search, Reload);
        _range.Changed += Reload;
        _revenue.Cursor = Cursors.Hand;
        // The revenue card opens the report with "Today", while the header button passes null.
        _revenue.Click += (_, _) => W.OpenRevenueReport("Today");

        Ui.Stack(this,
            Ui.Header("Dashboard – Overview",
                Ui.Btn("+  Create Order", Kind.Accent, () => W.NewOrder(0)),
                Ui.Btn("📊 Test Revenue Report", Kind.Secondary, () => W.OpenRevenueReport(null)),
                Ui.Btn("Doctor Commission", Kind.Secondary, W.OpenDoctorCommission)),
            metrics,
            Ui.Bar([Ui.BarLabel("Search:"), _search, .. _range.Controls]),
            _grid);
    }

    public override void Reload()
    {
        // The range is refreshed first, so the Start and EndExclusive values read below are
        // current.
        _range.Refresh();
        DateTime today = DateTime.Today;
        // The bounds are today and the following midnight, so this list feeds only the two "today"
        // cards.
        List<OrderSummary> todays = Store.ListOrders(today, today.AddDays(1), "", 0, false);
        List<OrderSummary> range = Store.ListOrders(_range.Start, _range.EndExclusive, "", 0, false);
        // A blank or whitespace-only search reuses the range list instead of querying again.
        // Otherwise the untrimmed search text is passed to the store.
        List<OrderSummary> rows = _search.Text.Trim().Length == 0
            ? range
            : Store.ListOrders(_range.Start, _range.EndExclusive, _search.Text, 0, false);

        _orders.Set(todays.Count.ToString(), "Registered today, " + Formats.Day(today));
        // Users without billing.view see a dash in place of money values, here and in the grid's
        // billed and paid columns.
        if (Store.Can("billing.view"))
        {
            _revenue.Set(Store.Money(todays.Sum(o => o.Net)),
                "Collected: " + Store.Money(todays.Sum(o => o.Paid)));
        }
        else
        {
            _revenue.Set("—", "Hidden for your role");
        }
        // These three cards count from the unfiltered range list, so the search narrows only the
        // grid, not the cards.
        _active.Set(range.Count(o => o.Status != "Completed").ToString(),
            "Not yet completed, " + _range.Description);
        _pending.Set(range.Sum(o => o.PendingCount).ToString(), "Awaiting results, " + _range.Description);
        _ready.Set(range.Count(o => o.Status == "Completed").ToString(), "Ready to print, " + _range.Description);

        // The tests column reads as done over total, for example "2/5" when two of five tests are
        // done.
        Ui.Fill(_grid, rows, o => new object[]
        {
            Formats.Day(o.Date), o.OrderNo, o.PatientCode + " - " + o.PatientName, o.DoctorDisplay,
            Store.Can("billing.view") ? Store.Money(o.Net) : "—",
            Store.Can("billing.view") ? "Paid: " + Store.Money(o.Paid) + "   Bal: " + Store.Money(o.Balance) : "—",
            $"{o.DoneCount}/{o.TestCount}", o.Status,
        });
    }
}
