namespace Belvirel.UI;

/// <summary>
/// A tab control drawn in the theme: tabs on the page tint, the selected one on the card colour
/// with an accent underline. It fills its parent, and pages added without a colour of their own
/// get the card colour.
/// </summary>
internal sealed class ThemedTabs : TabControl
{
    private int _hoverIndex = -1;

    public ThemedTabs()
    {
        Dock = DockStyle.Fill;
        DrawMode = TabDrawMode.OwnerDrawFixed;
        SizeMode = TabSizeMode.Normal;
        ItemSize = new Size(0, 32);
        Padding = new Point(16, 4);
        Font = Theme.Bold;
        BackColor = Theme.Page;
    }

    /// <summary>Whether the tab under the mouse is tinted with the accent colour.</summary>
    public bool AccentHover { get; set; }

    protected override void OnControlAdded(ControlEventArgs e)
    {
        if (e.Control is TabPage page && page.BackColor == SystemColors.Control)
            page.BackColor = Theme.Card;
        base.OnControlAdded(e);
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= TabPages.Count)
            return;
        var p = Theme.Current;
        var g = e.Graphics;
        var rect = GetTabRect(e.Index);
        var selected = e.Index == SelectedIndex;
        var hover = AccentHover && !selected && e.Index == _hoverIndex;

        using (var back = new SolidBrush(selected ? p.Card : hover ? p.Hover : p.Page))
            g.FillRectangle(back, rect);
        if (selected || hover)
        {
            using var bar = new SolidBrush(selected ? p.Accent : p.AccentSoft);
            g.FillRectangle(bar, rect.X, rect.Bottom - 3, rect.Width, 3);
        }
        var color = selected ? p.Text : hover ? p.AccentReadable : p.Muted;
        TextRenderer.DrawText(g, TabPages[e.Index].Text, Font, rect, color,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        base.OnDrawItem(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!AccentHover)
            return;
        var index = -1;
        for (var i = 0; i < TabCount; i++)
        {
            if (GetTabRect(i).Contains(e.Location))
            {
                index = i;
                break;
            }
        }
        SetHover(index);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        SetHover(-1);
    }

    private void SetHover(int index)
    {
        if (index == _hoverIndex)
            return;
        var old = _hoverIndex;
        _hoverIndex = index;
        if (old >= 0 && old < TabCount)
            Invalidate(GetTabRect(old));
        if (index >= 0)
            Invalidate(GetTabRect(index));
    }
}
