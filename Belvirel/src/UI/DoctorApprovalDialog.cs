/*
 * Approves or revokes one doctor's category rate agreement after the user enters mandatory notes
 * and confirms. The same dialog serves both actions, switched by the approve flag.
 */
using System.Windows.Forms;
using Belvirel.Data;
using Belvirel.Printing;

namespace Belvirel.UI;

internal sealed class DoctorApprovalDialog : DialogBase
{
    private readonly Store _store;
    private readonly DoctorCategoryRate _rate;
    private readonly bool _isApproval;
    private readonly TextBox _notes;

    /// <summary>
    /// <paramref name="approve"/> true approves the rate agreement, false revokes it.
    /// </summary>
    public DoctorApprovalDialog(Store store, DoctorCategoryRate rate, bool approve)
        : base(approve ? "Approve Rate Agreement" : "Revoke Rate Agreement", 540, 270)
    {
        _store = store;
        _rate = rate;
        _isApproval = approve;

        var info = Ui.InfoBlock(64);
        // Rates print with up to two decimals, so 12.50 shows as 12.5%; a missing end date shows
        // as Ongoing.
        info.Text =
            $"{rate.DoctorName}   |   {rate.CategoryName}   |   Rate: {rate.RatePercent:0.##}%\n" +
            $"Effective {Formats.Day(rate.EffectiveFrom)} to {(rate.EffectiveTo.HasValue ? Formats.Day(rate.EffectiveTo.Value) : "Ongoing")}   |   Status: {rate.ApprovalStatus}";

        _notes = Ui.Multi("");
        _notes.MaxLength = 500;
        _notes.Height = 88;

        var g = new FormGrid(150);
        g.Add(approve ? "Compliance Notes *" : "Revocation Reason *", _notes, full: true);

        Body.Controls.Add(g);
        Body.Controls.Add(info);
        AddCancel();
        AddButton(approve ? "Approve Agreement" : "Revoke Agreement", approve ? Kind.Primary : Kind.Danger, Submit);
        ActiveControl = _notes;
    }

    private void Submit()
    {
        var notes = _notes.Text.Trim();
        // Notes are required for both approval and revocation and are passed to the store trimmed.
        if (string.IsNullOrWhiteSpace(notes))
        {
            Ui.Warn(this, "Please enter compliance justification or review notes before proceeding.");
            _notes.Focus();
            return;
        }

        var message = _isApproval
            ? $"Approve {_rate.RatePercent:0.##}% rate for {_rate.DoctorName} on {_rate.CategoryName}?"
            : $"Revoke rate agreement for {_rate.DoctorName} on {_rate.CategoryName}?";
        if (!Ui.Confirm(this, message)) return;

        // OK is set only when the store call succeeds. After a failure or a declined confirmation,
        // the dialog stays open for another try.
        if (!Ui.Try(this, () =>
        {
            if (_isApproval) _store.ApproveDoctorCategoryRate(_rate.Id, notes);
            else _store.RevokeDoctorCategoryRate(_rate.Id, notes);
        })) return;
        DialogResult = DialogResult.OK;
    }
}
