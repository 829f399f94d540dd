using System.Windows.Forms;
using Belvirel.Data;

namespace Belvirel.UI;

/// <summary>
/// Asks for the lab PIN before a protected action.
/// </summary>
internal sealed class PinDialog : DialogBase
{
    /// <summary>
    /// A wrong PIN keeps the dialog open with a cleared, refocused box. Setting DialogResult closes
    /// a modal form.
    /// </summary>
    private void AcceptPin(Store store, TextBox box)
    {
        if (store.CheckPin(box.Text))
        {
            DialogResult = DialogResult.OK;
            return;
        }
        Ui.Warn(this, "Incorrect PIN.");
        box.Clear();
        box.Focus();
    }
}
