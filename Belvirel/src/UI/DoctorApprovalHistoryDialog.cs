/*
 * Lists the rate approval history for one doctor in a grid, narrowed to one category when
 * categoryId is not null, with a record count above it. It only reads from the store and offers a
 * single Close button.
 */
using System.Windows.Forms;
using Belvirel.Data;
using Belvirel.Printing;

namespace Belvirel.UI;

internal sealed class DoctorApprovalHistoryDialog : DialogBase
{
    private readonly DataGridView _grid = Ui.Grid();

    public DoctorApprovalHistoryDialog(Store store, long doctorId, long? categoryId, string doctorName)
        : base($"Rate Approval History - {doctorName}", 760, 480)
    {
        Ui.Col(_grid, "at", "TIMESTAMP", 140);
        Ui.Col(_grid, "action", "ACTION", 100);
        Ui.Col(_grid, "user", "USER", 110);
        Ui.Col(_grid, "category", "CATEGORY", 130);
        Ui.Col(_grid, "rate", "RATE %", 80, right: true);
        Ui.Col(_grid, "notes", "JUSTIFICATION / NOTES", 200, fill: true);

        var history = store.ListRateApprovalHistory(doctorId, categoryId);
        Ui.Fill(_grid, history, h => new object[]
        {
            Formats.Stamp(h.ActionAt),
            h.Action,
            h.ActionByUser,
            h.CategoryName,
            $"{h.RatePercent:0.##}%",
            h.Notes
        });

        // The count is taken from the whole list the store returned, so it reads 0 when nothing
        // matches.
        var bar = Ui.Bar(Ui.BarLabel($"{history.Count} approval history record(s) logged."));
        Ui.Stack(Body, bar, _grid);
        AddCancel("Close");
    }
}
