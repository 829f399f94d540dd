/*
 * Lists orders for a date range and search text, then narrows them in memory by the status and
 * payment combos. Each row's action strip hands the order to the workspace, which handles editing,
 * results, payment, printing, archiving and deletion. Every filter control triggers Reload, which
 * queries the store again from scratch.
 */
using Belvirel.Data;
using Belvirel.Printing;

namespace Belvirel.UI;

/// <summary>The orders & billing module: search, filter, and act on any order.</summary>
internal sealed class OrdersView : ViewBase
{
    /// <summary>
    /// These are both the first combo entries and the values Reload compares against to mean "no
    /// filter", so one constant serves both uses.
    /// </summary>
    private const string AllStatuses = "All Statuses";
    private const string AllPayments = "All Payments";

    private readonly TextBox _search = Ui.SearchBox("Order no / patient / doctor...", 200);
    private readonly DateRange _range = new("This Month");
    private readonly ComboBox _status = Ui.Combo(112, AllStatuses, "Pending", "In Progress", "Completed", "Archived", "Voided");
    private readonly ComboBox _payment = Ui.Combo(112, AllPayments, "Unpaid", "Partial", "Paid");
    private readonly DataGridView _grid = Ui.Grid();

    public OrdersView(Workspace workspace) : base(workspace)
    {
        Ui.Col(_grid, "date", "DATE", 92);
        Ui.Col(_grid, "order", "ORDER NO", 112);
        Ui.Col(_grid, "patient", "PATIENT", 170, grow: true);
        Ui.Col(_grid, "doctor", "DOCTOR", 100, grow: true);
        Ui.Col(_grid, "billed", "BILLED", 92, right: true);
        Ui.Col(_grid, "paid", "PAID / DUE", 170);
        Ui.Col(_grid, "payment", "PAYMENT", 78);
        Ui.Col(_grid, "status", "STATUS", 90);
        Ui.ActStrip(_grid, "ACTIONS", 460,
            new Ui.ActItem("edit", "Edit"), new Ui.ActItem("results", "Results"), new Ui.ActItem("pay", "Pay"),
            new Ui.ActItem("bill", "Bill"), new Ui.ActItem("report", "Report"), new Ui.ActItem("archive", "Archive"),
            new Ui.ActItem("delete", "Delete", true));
        _grid.RowTemplate.Height = 38;
        Ui.ColorStatus(_grid, "payment", "status");

        // Archive and delete receive the whole summary; the other actions pass only its Id.
        Ui.OnAction(_grid, (action, row) =>
        {
            var o = Ui.Item<OrderSummary>(row);
            switch (action)
            {
                case "edit": W.EditOrder(o.Id); break;
                case "results": W.EnterResults(o.Id); break;
                case "pay": W.TakePayment(o.Id); break;
                case "bill": W.PrintBill(o.Id); break;
                case "report": W.PrintReport(o.Id); break;
                case "archive": W.ArchiveOrder(o); break;
                case "delete": W.DeleteOrder(o); break;
            }
        });
        Ui.OnOpen(_grid, row => W.EditOrder(Ui.Item<OrderSummary>(row).Id));
        Ui.OnTyped(_search, Reload);
        _range.Changed += Reload;
        _status.SelectedIndexChanged += (_, _) => Reload();
        _payment.SelectedIndexChanged += (_, _) => Reload();

        var toolbar = Ui.Bar([Ui.BarLabel("Search:"), _search, .. _range.Controls, Ui.BarLabel("Status:"), _status,
            Ui.BarLabel("Payment:"), _payment]);
        Ui.Stack(this, Ui.Header("Orders & Billing Management", Ui.Btn("+  New Order", Kind.Accent, () => W.NewOrder(0))), toolbar, _grid);
    }

    public override void Reload()
    {
        // Refreshed before Start and EndExclusive are read, so the query uses the range's current
        // bounds.
        _range.Refresh();
        // If nothing is selected, status is null: it never equals the sentinel, so only orders
        // with a null Status would pass and the grid is normally left empty.
        var status = (string?)_status.SelectedItem;
        var payment = (string?)_payment.SelectedItem;
        // includeArchived is true only for the Archived and Voided filters; under All Statuses it
        // stays false. Status and payment are filtered in memory after the store query.
        var orders = Store.ListOrders(_range.Start, _range.EndExclusive, _search.Text, includeArchived: status is "Archived" or "Voided")
            .Where(o => status == AllStatuses || o.Status == status)
            .Where(o => payment == AllPayments || o.PaymentStatus == payment);
        // The paid column has the form "<paid>  (Due: <balance>)", with billed, paid and balance
        // all formatted by Store.Money.
        Ui.Fill(_grid, orders, (OrderSummary o) => new object[] { Formats.Day(o.Date), o.OrderNo, o.PatientName + " (" + o.PatientCode + ")", o.DoctorDisplay, Store.Money(o.Net),
            Store.Money(o.Paid) + "  (Due: " + Store.Money(o.Balance) + ")", o.PaymentStatus, o.Status });
    }
}
