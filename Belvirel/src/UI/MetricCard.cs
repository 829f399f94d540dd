using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace Belvirel.UI;

/// <summary>
/// A dashboard figure: a white card with a coloured edge, a title, a large value and a caption
/// line, and the glyph in a tinted circle on the right. It is drawn in one piece, so a click
/// anywhere on it raises its Click event.
/// </summary>
internal sealed class MetricCard : Control
{
    /// <summary>The icon font of the glyph codes (Segoe MDL2 Assets); cards draw no glyph without it.</summary>
    private const string GlyphFontName = "Segoe MDL2 Assets";

    private static readonly bool GlyphFontInstalled = new InstalledFontCollection().Families
        .Any(f => string.Equals(f.Name, GlyphFontName, StringComparison.OrdinalIgnoreCase));

    private readonly string _title;
    private readonly Color _accent;
    private readonly string _glyph;
    private readonly Font _valueFont;
    private readonly Font? _glyphFont;
    private string _value = "—";
    private string _caption = "";

    /// <summary>
    /// <paramref name="glyph"/> is a Segoe MDL2 Assets character; <paramref name="big"/> gives the
    /// value a larger font.
    /// </summary>
    public MetricCard(string title, Color accent, string glyph, bool big = false)
    {
        _title = title;
        _accent = accent;
        _glyph = glyph;
        _valueFont = new Font(Theme.Title.FontFamily, big ? 17f : 14f, FontStyle.Bold);
        _glyphFont = GlyphFontInstalled ? new Font(GlyphFontName, 14f) : null;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw, true);
        Dock = DockStyle.Fill;
        Margin = new Padding(6);
        MinimumSize = new Size(150, 84);
        BackColor = Theme.Page;
        Font = Theme.Regular;
    }

    /// <summary>Shows a new value and caption.</summary>
    public void Set(string value, string caption)
    {
        _value = value;
        _caption = caption;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(BackColor);
        var card = new Rectangle(0, 0, Width - 1, Height - 1);
        if (card.Width < 10 || card.Height < 10)
            return;

        using (var path = Ui.Rounded(card, 8))
        {
            using var back = new SolidBrush(Theme.Card);
            using var border = new Pen(Theme.Border);
            g.FillPath(back, path);
            g.DrawPath(border, path);
            // The coloured edge is the card's left strip, clipped to its rounded outline.
            var clip = g.Clip;
            g.SetClip(path);
            using (var edge = new SolidBrush(_accent))
                g.FillRectangle(edge, 0, 0, 5, Height);
            g.Clip = clip;
        }

        const int left = 16;
        var circle = Math.Min(36, Height - 24);
        var textRight = Width - 12 - (circle > 0 ? circle + 8 : 0);
        var flags = TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
        TextRenderer.DrawText(g, _title.ToUpperInvariant(), Theme.SmallBold,
            new Rectangle(left, 10, Math.Max(0, textRight - left), 18), Theme.Muted, flags);
        var valueHeight = _valueFont.Height + 4;
        TextRenderer.DrawText(g, _value, _valueFont,
            new Rectangle(left, 28, Math.Max(0, Width - left - 12), valueHeight), Theme.Text, flags);
        TextRenderer.DrawText(g, _caption, Theme.Small,
            new Rectangle(left, 28 + valueHeight, Math.Max(0, Width - left - 12), 18), Theme.Muted, flags);

        if (circle > 0)
        {
            var round = new Rectangle(Width - 12 - circle, 10, circle, circle);
            using (var tint = new SolidBrush(Theme.Blend(_accent, Color.White, 0.85f)))
                g.FillEllipse(tint, round);
            if (_glyphFont is not null)
            {
                TextRenderer.DrawText(g, _glyph, _glyphFont, round, _accent,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            }
            else
            {
                using var dot = new SolidBrush(_accent);
                var inner = Math.Max(4, circle / 3);
                g.FillEllipse(dot, round.X + (circle - inner) / 2, round.Y + (circle - inner) / 2, inner, inner);
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _valueFont.Dispose();
            _glyphFont?.Dispose();
        }
        base.Dispose(disposing);
    }
}
