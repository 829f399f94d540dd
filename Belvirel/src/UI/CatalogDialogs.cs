using Belvirel.Data;

namespace Belvirel.UI;

// Picks the tests of a package from a searchable checklist and shows the sum of
// their individual prices next to it.
internal sealed class PackageDialog : DialogBase
{
    private readonly Store _store;
    private readonly List<LabTest> _allTests;
    /// <summary>
    /// Checked ids live here rather than in the list, so a test hidden by the search stays
    /// selected.
    /// </summary>
    private readonly HashSet<long> _checked;

    private readonly TextBox _code;
    private readonly TextBox _name;
    private readonly NumericUpDown _price;
    private readonly CheckBox _active;
    private readonly TextBox _search;
    private readonly CheckedListBox _list;
    private readonly Label _summary;

    private bool _loading;

    // One selectable test inside the package picker.
    // ToString shows the list text so the CheckedListBox needs no custom drawing.
    private sealed record TestItem(LabTest Test)
    {
        public override string ToString() => $"{Test.Name}   [{Test.Category}]";
    }

    private void ShowTests()
    {
        string filter = _search.Text.Trim();
        // True only while items are being re-added with their stored check state, which is not a
        // user edit.
        _loading = true;
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (LabTest t in _allTests)
        {
            // An empty filter shows everything. Otherwise a case-insensitive match on name, code
            // or category keeps the test.
            if (filter.Length > 0 && !t.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
                && !t.Code.Contains(filter, StringComparison.OrdinalIgnoreCase)
                && !t.Category.Contains(filter, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            _list.Items.Add(new TestItem(t), _checked.Contains(t.Id));
        }
        _list.EndUpdate();
        _loading = false;
        ShowSummary();
    }

    // Recomputes the label next to the list from the tests checked now.
    private void ShowSummary()
    {
        // Sums over all tests rather than the visible rows, so checked tests hidden by the search
        // are still counted.
        decimal sum = _allTests.Where(t => _checked.Contains(t.Id)).Sum(t => t.Price);
        _summary.Text = $"{_checked.Count} test(s) selected.  Sum of their individual prices: {_store.Money(sum)}";
    }
}

// A narrow dialog that does one thing: set the sale price of an existing package.
// The name and code are shown read only.
internal sealed class PackagePriceDialog : DialogBase
{
    public decimal Price => _price.Value;

    private readonly NumericUpDown _price = Ui.MoneyBox(160);

    public PackagePriceDialog(Package package) : base($"Edit Price — {package.Name}", 460, 240, false)
    {
        // Setting Value above Maximum throws, so a stored price larger than the box allows is
        // shown at the maximum.
        _price.Value = Math.Min(package.Price, _price.Maximum);

        FormGrid grid = new(140);
        grid.Add("Package Name", new Label { Text = package.Name, AutoSize = true, Font = Theme.Bold, ForeColor = Theme.Primary }, true);
        grid.Add("Package Code", new Label { Text = package.Code, AutoSize = true, ForeColor = Theme.Muted }, true);
        grid.Add("Package Price (PKR) *", _price);
        Body.Controls.Add(grid);

        AddCancel("Cancel");
        AcceptButton = AddButton("Update Price", Kind.Primary, () =>
        {
            if (_price.Value < 0) { Ui.Warn(this, "Price cannot be negative."); return; }
            DialogResult = DialogResult.OK;
        });
    }
}
