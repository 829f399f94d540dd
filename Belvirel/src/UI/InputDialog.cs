/*
 * Shows a modal prompt with one labelled text box, limited to 80 characters and prefilled with the
 * given value. Save closes it with OK, and Value then returns the text with surrounding spaces
 * trimmed.
 */
using System.Windows.Forms;

namespace Belvirel.UI;

/// <summary>Single-line text prompt.</summary>
internal sealed class InputDialog : DialogBase
{
    private readonly TextBox _box;

    public InputDialog(string title, string label, string value) : base(title, 420, 120)
    {
        _box = new TextBox { MaxLength = 80 };
        var grid = new FormGrid(110);
        grid.Add(label, _box);
        _box.Text = value;
        Body.Controls.Add(grid);
        AddCancel();
        AcceptButton = AddButton("Save", Kind.Primary, () => DialogResult = DialogResult.OK);
    }

    public string Value => _box.Text.Trim();
}
