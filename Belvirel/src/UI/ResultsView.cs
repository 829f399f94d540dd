/*
 * Lists orders for the results desk, filtered by date range, search text and a three-way status
 * combo, with progress shown as finished tests out of the total. Every filter change reloads from
 * the store, and double-click or the Results action opens result entry through the workspace.
 */
using Belvirel.Data;
using Belvirel.Printing;

namespace Belvirel.UI;

/// <summary>The lab technologist's desk: open orders awaiting entry.</summary>
internal sealed class ResultsView : ViewBase
{
    /// <summary>
    /// Both constants are combo entries and also switch patterns in Reload, which is possible only
    /// because they are const.
    /// </summary>
    private const string Open = "Pending & In Progress";
    private const string All = "All";

    private readonly TextBox _search = Ui.SearchBox("Search by order no / patient...", 230);
    private readonly DateRange _range = new("All Time");
    private readonly ComboBox _status = Ui.Combo(160, Open, "Completed", All);
    private readonly DataGridView _grid = Ui.Grid();

    public ResultsView(Workspace workspace) : base(workspace)
    {
        Ui.Col(_grid, "order", "ORDER NO", 130);
        Ui.Col(_grid, "date", "DATE", 100);
        Ui.Col(_grid, "patient", "PATIENT", 160, grow: true);
        Ui.Col(_grid, "doctor", "DOCTOR", 120, grow: true);
        Ui.Col(_grid, "progress", "TESTS PROGRESS", 130);
        Ui.Col(_grid, "status", "STATUS", 100);
        Ui.Col(_grid, "payment", "PAYMENT", 84);
        Ui.ActStrip(_grid, "ACTIONS", 160, new Ui.ActItem("results", "Results"), new Ui.ActItem("report", "Report"));
        _grid.RowTemplate.Height = 38;
        Ui.ColorStatus(_grid, "status", "payment");

        Ui.OnAction(_grid, (action, row) =>
        {
            var o = Ui.Item<OrderSummary>(row);
            // Any action other than "results" prints the report; the strip offers only those two.
            if (action == "results") W.EnterResults(o.Id); else W.PrintReport(o.Id);
        });
        Ui.OnOpen(_grid, row => W.EnterResults(Ui.Item<OrderSummary>(row).Id));
        Ui.OnTyped(_search, Reload);
        _range.Changed += Reload;
        _status.SelectedIndexChanged += (_, _) => Reload();

        var toolbar = Ui.Bar([Ui.BarLabel("Search:"), _search, .. _range.Controls, Ui.BarLabel("Status Filter:"), _status]);
        Ui.Stack(this, Ui.Header("Diagnostic Results Desk"), toolbar, _grid);
    }

    public override void Reload()
    {
        _range.Refresh();
        // Open keeps every order whose status is not "Completed", so any other status the store
        // returns stays in; All keeps everything; "Completed" falls to the last arm and must match
        // exactly.
        var status = (string?)_status.SelectedItem;
        var orders = Store.ListOrders(_range.Start, _range.EndExclusive, _search.Text)
            .Where(o => status switch { Open => o.Status != "Completed", All => true, _ => o.Status == status });
        // Progress is built from two counts, so DoneCount 2 and TestCount 5 show "2 of 5 done".
        Ui.Fill(_grid, orders, (OrderSummary o) => new object[] { o.OrderNo, Formats.Day(o.Date), o.PatientName + " (" + o.PatientCode + ")", o.DoctorDisplay,
            $"{o.DoneCount} of {o.TestCount} done", o.Status, o.PaymentStatus });
    }
}
