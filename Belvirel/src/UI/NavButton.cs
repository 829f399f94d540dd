using System.Drawing.Drawing2D;

namespace Belvirel.UI;

/// <summary>
/// One entry of the navigation rail: its shortcut key (for example "F1") and the page name. The
/// active page is drawn as a light pill, hover and press tint the entry, and otherwise the rail's
/// gradient shows through. It fills its cell of the rail.
/// </summary>
internal sealed class NavButton : Control
{
    private readonly string _shortcut;
    private bool _active;
    private bool _hover;
    private bool _pressed;

    public NavButton(string shortcut, string label)
    {
        _shortcut = shortcut;
        Text = label;
        SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        SetStyle(ControlStyles.Selectable, false);
        BackColor = Color.Transparent;
        Dock = DockStyle.Fill;
        Margin = new Padding(0, 3, 0, 3);
        Cursor = Cursors.Hand;
        Font = Theme.Bold;
        TabStop = false;
    }

    /// <summary>Whether this entry is the page on show.</summary>
    public bool Active
    {
        get => _active;
        set
        {
            if (_active == value)
                return;
            _active = value;
            Invalidate();
        }
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        _hover = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hover = _pressed = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            _pressed = true;
            Invalidate();
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        _pressed = false;
        Invalidate();
        base.OnMouseUp(e);
    }

    protected override void OnTextChanged(EventArgs e)
    {
        Invalidate();
        base.OnTextChanged(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var p = Theme.Current;
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        if (rect.Width < 8 || rect.Height < 8)
            return;

        Color? back = _active ? p.NavActive : _pressed ? p.NavPressed : _hover ? p.NavHover : null;
        if (back is { } fill)
        {
            using var path = Ui.Rounded(rect, 6);
            using var brush = new SolidBrush(fill);
            g.FillPath(brush, path);
        }

        var text = _active ? p.NavActiveText : p.NavMutedText;
        var key = _active ? p.NavActiveText : p.NavShortcut;
        // The key sits in a small outlined badge at the left, the page name after it.
        var badge = new Rectangle(10, (Height - 20) / 2, 28, 20);
        using (var path = Ui.Rounded(badge, 4))
        using (var pen = new Pen(Color.FromArgb(_active ? 120 : 90, key)))
            g.DrawPath(pen, path);
        TextRenderer.DrawText(g, _shortcut, Theme.SmallBold, badge, key,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        TextRenderer.DrawText(g, Text, Font, new Rectangle(badge.Right + 10, 0, Math.Max(0, Width - badge.Right - 14), Height), text,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
            | TextFormatFlags.SingleLine);
    }
}
