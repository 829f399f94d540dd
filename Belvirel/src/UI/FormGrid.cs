namespace Belvirel.UI;

/// <summary>
/// A two-column form: captions on the left, <c>labelWidth</c> pixels wide, and fields on the
/// right. Rows go top to bottom through Add and the typed helpers, or to a given row through Put.
/// It docks to the top and grows with its rows.
/// </summary>
internal sealed class FormGrid : TableLayoutPanel
{
    private readonly int _labelWidth;
    private int _nextRow;

    /// <summary>
    /// Wrapping labels in the field column, with the widest they asked for (0 for none). Their
    /// width is capped to the room the column has, so long text wraps instead of being cut off.
    /// </summary>
    private readonly Dictionary<Label, int> _wrapLabels = new();

    public FormGrid(int labelWidth = 130)
    {
        _labelWidth = labelWidth;
        Dock = DockStyle.Top;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        GrowStyle = TableLayoutPanelGrowStyle.AddRows;
        ColumnCount = 2;
        RowCount = 0;
        ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, labelWidth));
        ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Padding = new Padding(0, 4, 0, 4);
        Font = Theme.Regular;
        ForeColor = Theme.Text;
    }

    /// <summary>
    /// Adds a row. <paramref name="full"/> (or <paramref name="wide"/>) stretches the field across
    /// the column, as does leaving a single-line text box at its default width.
    /// <paramref name="required"/> marks the caption with " *". With <paramref name="labelText"/>
    /// false the caption becomes the text of a caption-less check box or radio button instead.
    /// </summary>
    public void Add(string label, Control control, bool full = false, bool required = false, bool wide = false,
        bool labelText = true)
    {
        if (required && !label.TrimEnd().EndsWith("*", StringComparison.Ordinal))
            label += " *";
        Put(_nextRow, label, control, full || wide, labelText);
    }

    /// <summary>Adds a row whose field is a composite control (for example a range of two boxes).</summary>
    public void AddRow(string label, Control control) => Add(label, control);

    /// <summary>Adds a caption-less check box under the fields.</summary>
    public void AddCheck(string text, bool isChecked, out CheckBox box)
    {
        box = new CheckBox { Text = text, Checked = isChecked, AutoSize = true, UseMnemonic = false };
        Add("", box);
    }

    /// <summary>Adds the price field of a catalog entry, captioned "Price".</summary>
    public void AddToggle<T>(T control, out T field, string label = "Price") where T : Control
    {
        field = control;
        Add(label, control);
    }

    /// <summary>Adds a single-line text field holding <paramref name="value"/>.</summary>
    public new TextBox Text(string label, string value, int maxLength, bool full = false)
    {
        var box = NewBox(value, maxLength);
        Add(label, box, full);
        return box;
    }

    /// <summary>Adds a single-line text field with a hint line under it.</summary>
    public new TextBox Text(string label, string value, int maxLength, string hint, Color hintColor)
    {
        var box = NewBox(value, maxLength);
        Add(label, WithHint(box, hint, hintColor), full: true);
        return box;
    }

    /// <summary>Adds a multi-line text field of the given height with a hint line under it.</summary>
    public TextBox Multi(string label, string value, int maxLength, string hint, int height, Color hintColor)
    {
        var box = new TextBox
        {
            Multiline = true,
            AcceptsReturn = true,
            ScrollBars = ScrollBars.Vertical,
            Height = height,
            MaxLength = maxLength,
            Text = value,
        };
        Add(label, WithHint(box, hint, hintColor), full: true);
        return box;
    }

    /// <summary>
    /// Adds a pick list of the items, shown through <paramref name="display"/>. An
    /// <paramref name="editable"/> list also accepts typed text. The first item matching
    /// <paramref name="selected"/> is chosen; with none, nothing is selected.
    /// </summary>
    public ComboBox Combo<T>(string label, IEnumerable<T> items, Func<T, string> display, bool editable = false,
        Func<T, bool>? selected = null)
    {
        var combo = new ComboBox
        {
            DropDownStyle = editable ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList,
            Width = 260,
            FormattingEnabled = true,
        };
        combo.Format += (_, e) =>
        {
            if (e.ListItem is T item)
                e.Value = display(item);
        };
        var list = items.ToList();
        foreach (var item in list)
            combo.Items.Add(item!);
        if (selected is not null)
            combo.SelectedIndex = list.FindIndex(item => selected(item));
        Add(label, combo);
        return combo;
    }

    /// <summary>
    /// Puts a captioned field on the given row, adding rows as needed; later Add calls continue
    /// below the lowest row used.
    /// </summary>
    internal void Put(int row, string label, Control control, bool full, bool labelText = true)
    {
        while (RowCount <= row)
        {
            RowCount++;
            RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }
        _nextRow = Math.Max(_nextRow, row + 1);

        var caption = new Label
        {
            Text = label,
            AutoSize = true,
            MaximumSize = new Size(Math.Max(20, _labelWidth - 8), 0),
            UseMnemonic = false,
            ForeColor = Theme.Text,
            Anchor = AnchorStyles.Left | AnchorStyles.Top,
            Margin = new Padding(0, 7, 8, 3),
        };
        if (!labelText && control is CheckBox or RadioButton && string.IsNullOrEmpty(control.Text))
        {
            control.Text = label;
            caption.Text = "";
        }

        if (!full && control is TextBox { Multiline: false } box && box.Width <= 100)
            full = true;
        if (control.Margin == new Padding(3))
            control.Margin = new Padding(0, 3, 0, 3);
        control.Anchor = full
            ? AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top
            : AnchorStyles.Left | AnchorStyles.Top;
        if (control is Label { AutoSize: true } wrap)
        {
            _wrapLabels[wrap] = wrap.MaximumSize.Width;
            FitLabels();
        }

        Controls.Add(caption, 0, row);
        Controls.Add(control, 1, row);
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        FitLabels();
    }

    private void FitLabels()
    {
        if (ClientSize.Width <= _labelWidth)
            return;
        var room = Math.Max(80, ClientSize.Width - _labelWidth - Padding.Horizontal - 8);
        foreach (var pair in _wrapLabels)
        {
            var width = pair.Value > 0 ? Math.Min(pair.Value, room) : room;
            if (pair.Key.MaximumSize.Width != width)
                pair.Key.MaximumSize = new Size(width, 0);
        }
    }

    private static TextBox NewBox(string value, int maxLength) => new()
    {
        MaxLength = maxLength,
        Width = Math.Min(320, Math.Max(90, maxLength * 8 + 16)),
        Text = value,
    };

    /// <summary>A field with a small hint line under it, stretched across the column.</summary>
    private TableLayoutPanel WithHint(Control field, string hint, Color hintColor)
    {
        var panel = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            RowCount = 2,
            Margin = new Padding(0, 3, 0, 3),
            Padding = new Padding(0),
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        field.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
        field.Margin = new Padding(0);
        var note = new Label
        {
            Text = hint,
            AutoSize = true,
            UseMnemonic = false,
            ForeColor = hintColor,
            Font = Theme.Small,
            Margin = new Padding(0, 2, 0, 0),
            Anchor = AnchorStyles.Left | AnchorStyles.Top,
        };
        panel.Controls.Add(field, 0, 0);
        panel.Controls.Add(note, 0, 1);
        _wrapLabels[note] = 0;
        FitLabels();
        return panel;
    }
}
