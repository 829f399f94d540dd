using Belvirel.Data;

namespace Belvirel.UI;

/// <summary>Correct a lot's quantity to match the shelf count.</summary>
internal sealed class AdjustStockDialog : DialogBase
{
    private readonly InventoryLot _lot;
    private readonly NumericUpDown _qty;
    private readonly TextBox _note;

    public AdjustStockDialog(Store store, InventoryLot lot) : base("Adjust Stock Count", 520, 260)
    {
        _lot = lot;
        // Not capped to the current quantity, because a count correction can raise stock as well
        // as lower it.
        _qty = InventoryItemDialog.QtyBox(1_000_000);
        // NumericUpDown throws when Value lies outside Minimum to Maximum. A lot holding more than
        // the box allows therefore opens showing the cap, and a negative lot opens at 0.
        _qty.Value = Math.Max(Math.Min(lot.QtyOnHand, _qty.Maximum), _qty.Minimum);
        _note = new TextBox { MaxLength = 160, PlaceholderText = "Physical count correction" };

        var g = new FormGrid(140);
        g.Add("", new Label
        { Text = $"{lot.ItemName}  ·  Lot {(lot.LotNo.Length == 0 ? "-" : lot.LotNo)}  ·  current {lot.QtyOnHand:0.##}", AutoSize = true, MaximumSize = new Size(360, 0), Font = Theme.Bold }, true);
        g.Add("New quantity *", _qty);
        g.Add("Note", _note, true);
        Body.Controls.Add(g);

        AddCancel();
        AcceptButton = AddButton("Save Changes", Kind.Primary, () =>
        {
            // The dialog closes with OK only when Ui.Try reports success. Otherwise the entered
            // count stays for another try.
            if (Ui.Try(this, () => store.AdjustStock(_lot.Id, _qty.Value, _note.Text)))
                DialogResult = DialogResult.OK;
        });
    }
}
