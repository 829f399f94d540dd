/*
 * Asks for a quantity and a reason to remove from one lot, then calls the store's DiscardStock
 * with the lot id. The dialog closes with OK only when Ui.Try reports that the call succeeded;
 * otherwise it stays open.
 */
using Belvirel.Data;

namespace Belvirel.UI;

/// <summary>Permanently remove a quantity from a lot (spoiled / unusable).</summary>
internal sealed class DiscardStockDialog : DialogBase
{
    private readonly InventoryLot _lot;
    private readonly NumericUpDown _qty;
    private readonly TextBox _note;

    public DiscardStockDialog(Store store, InventoryLot lot) : base("Discard Stock", 520, 260)
    {
        _lot = lot;
        _qty = InventoryItemDialog.QtyBox(1_000_000);
        // The cap is the lot's current quantity, so no more than is on hand can be entered; a lot
        // at zero or below still gets a positive cap of 0.01.
        _qty.Maximum = Math.Max(lot.QtyOnHand, 0.01m);
        // The default is to discard the whole lot, raised to the minimum when the lot is empty or
        // negative.
        _qty.Value = Math.Max(lot.QtyOnHand, _qty.Minimum);
        _note = new TextBox { MaxLength = 160, PlaceholderText = "e.g. Expired / damaged" };

        var g = new FormGrid(120);
        g.Add("", new Label
        { Text = $"{lot.ItemName}  ·  Lot {(lot.LotNo.Length == 0 ? "-" : lot.LotNo)}  ·  {lot.ExpiryStatus}", AutoSize = true, MaximumSize = new Size(360, 0), Font = Theme.Bold }, true);
        g.Add("Quantity *", _qty);
        g.Add("Reason", _note, true);
        Body.Controls.Add(g);

        AddCancel();
        AcceptButton = AddButton("Discard", Kind.Danger, () =>
        {
            if (Ui.Try(this, () => store.DiscardStock(_lot.Id, _qty.Value, _note.Text)))
                DialogResult = DialogResult.OK;
        });
    }
}
