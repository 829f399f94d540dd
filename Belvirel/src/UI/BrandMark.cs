using System.Drawing.Drawing2D;
using Belvirel.Data;

namespace Belvirel.UI;

/// <summary>
/// The product mark at the top of the navigation rail: a rounded accent tile holding a drop, and
/// the product name beside it. Its background is transparent, so the rail's gradient shows
/// around it.
/// </summary>
internal sealed class BrandMark : Control
{
    private readonly Font _nameFont = new(Theme.Title.FontFamily, 13f, FontStyle.Bold);

    public BrandMark()
    {
        SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        SetStyle(ControlStyles.Selectable, false);
        BackColor = Color.Transparent;
        Size = new Size(156, 34);
        TabStop = false;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var p = Theme.Current;
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        var tile = new Rectangle(0, (Height - 30) / 2, 30, 30);
        using (var path = Ui.Rounded(tile, 7))
        using (var brush = new SolidBrush(p.Accent))
            g.FillPath(brush, path);

        // A drop: a circle with a point on top, in the accent's text colour.
        using (var drop = new GraphicsPath())
        {
            float cx = tile.X + 15f, cy = tile.Y + 18f, r = 6.5f;
            drop.AddArc(cx - r, cy - r, r * 2, r * 2, -30, 240);
            drop.AddLine(cx - r * 0.87f, cy - r * 0.5f, cx, tile.Y + 5f);
            drop.CloseFigure();
            using var accentTextBrush = new SolidBrush(p.AccentText);
            g.FillPath(accentTextBrush, drop);
        }

        TextRenderer.DrawText(g, Brand.Name, _nameFont, new Rectangle(tile.Right + 8, 0, Math.Max(0, Width - tile.Right - 8), Height),
            p.NavMutedText, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _nameFont.Dispose();
        base.Dispose(disposing);
    }
}
