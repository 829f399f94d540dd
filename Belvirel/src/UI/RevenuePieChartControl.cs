/*
 * Draws a revenue breakdown by category as a donut chart beside a table, and tracks which slice
 * the mouse is over. SetData stores the report and repaints. OnPaint lays out a card, sorts the
 * categories by revenue descending, and passes the same list, total and DPI scaler to
 * DrawMainPieChart and DrawCategoryDetailList. DrawMainPieChart records each drawn slice's
 * geometry in _slices. OnMouseMove hit-tests that geometry to set _hoveredSlice, show a tooltip
 * and invalidate. The next paint reads _hoveredSlice to push out and brighten a slice and to
 * highlight the table row at that index.
 */
using Belvirel.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace Belvirel.UI;

/// <summary>
/// Professional pie chart visualization of revenue contributions by department/category.
/// Features custom drawn slices, percentages, tooltips on hover, and category detail metrics.
/// </summary>
internal sealed class RevenuePieChartControl : Control
{
    /// <summary>
    /// Null until SetData is called; OnPaint then shows the empty-state message.
    /// </summary>
    private RevenueReportData? _data;
    private readonly ToolTip _tip = new();
    /// <summary>
    /// -1 means nothing is hovered; otherwise it is an index into _slices set by OnMouseMove, which
    /// both draw methods compare against their loop index.
    /// </summary>
    private int _hoveredSlice = -1;
    /// <summary>
    /// Geometry of the slices from the last paint: the rectangle actually drawn (offset if
    /// hovered), the GDI+ start angle and sweep in degrees, and the category, so hit testing and
    /// the tooltip need no recomputation.
    /// </summary>
    private readonly List<(RectangleF Rect, float StartAngle, float Sweep, CategoryRevenueItem Item)> _slices = new();

    public RevenuePieChartControl()
    {
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        // Owner-drawn with double buffering to avoid flicker on hover repaints; ResizeRedraw makes
        // a resize repaint everything so the proportional layout is recomputed.
        SetStyle(
            ControlStyles.UserPaint |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.ResizeRedraw, true);

        MouseMove += OnMouseMove;
        // Clears hover when the pointer leaves, since MouseMove no longer fires to reset it;
        // repaints only if something was hovered.
        MouseLeave += (_, _) =>
        {
            if (_hoveredSlice != -1)
            {
                _hoveredSlice = -1;
                _tip.Hide(this);
                Invalidate();
            }
        };
    }

    /// <summary>
    /// Resets the hover index because it refers to slices of the previous data; the invalidate
    /// rebuilds _slices on the next paint.
    /// </summary>
    public void SetData(RevenueReportData data)
    {
        _data = data;
        _hoveredSlice = -1;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Scales a length given at 96 DPI to the device; at 144 DPI, S(16) = round(16 * 1.5) = 24.
        int S(int value) => (int)Math.Round(value * e.Graphics.DpiX / 96f);
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        g.Clear(BackColor);
        // The slice list is rebuilt on every paint, so hit testing always uses the geometry last
        // drawn, including the hover offset; a paint that draws no pie leaves none.
        _slices.Clear();

        // The message appears only with no data, or with zero orders and no category items
        // together; zero orders with some categories still draws the chart.
        if (_data == null || (_data.TotalOrders == 0 && _data.CategoryItems.Count == 0))
        {
            using var emptyFont = new Font(Font.FontFamily, 11f, FontStyle.Italic);
            using var emptyBrush = new SolidBrush(Color.FromArgb(120, 130, 145));
            var emptyMsg = "No category or revenue activity recorded for the selected period.";
            var sz = g.MeasureString(emptyMsg, emptyFont);
            g.DrawString(emptyMsg, emptyFont, emptyBrush, (Width - sz.Width) / 2, (Height - sz.Height) / 2);
            return;
        }

        int margin = S(16);
        int cw = Width - (margin * 2);
        int ch = Height - (margin * 2);

        // Below the minimum size only the cleared background is drawn, and _slices stays empty, so
        // hover does nothing.
        if (cw < S(200) || ch < S(150))
        {
            return;
        }

        var panel = new Rectangle(margin, margin, cw, ch);
        using var cardBg = new SolidBrush(Color.FromArgb(250, 252, 255));
        using var cardBorder = new Pen(Color.FromArgb(220, 226, 236), 1f);
        g.FillRectangle(cardBg, panel);
        g.DrawRectangle(cardBorder, panel);

        using var titleFont = new Font(Font.FontFamily, 11f, FontStyle.Bold);
        using var detailFont = new Font(Font.FontFamily, 8.5f);
        using var titleBrush = new SolidBrush(Color.FromArgb(22, 48, 122));
        using var textBrush = new SolidBrush(Color.FromArgb(30, 36, 48));
        using var mutedBrush = new SolidBrush(Color.FromArgb(100, 110, 125));

        int titleX = panel.Left + S(16);
        int titleY = panel.Top + S(14);
        g.DrawString("LABORATORY REVENUE SHARE BY DEPARTMENT / CATEGORY", titleFont, titleBrush, titleX, titleY);

        // Descending order puts the largest slice first, clockwise from the top, and the same
        // order in the table; both views pick colours by this index.
        var categories = _data.CategoryItems
            .OrderByDescending(c => c.TotalRevenue)
            .ToList();

        // The total is summed from the category items themselves, so the slice sweeps add up to
        // 360 degrees.
        decimal totalRev = categories.Sum(c => c.TotalRevenue);
        int totalTests = categories.Sum(c => c.TestCount);

        string summary = $"Total Billed: Rs. {totalRev:N2}  •  {totalTests} Tests Performed  •  {categories.Count} Active Departments";
        g.DrawString(summary, detailFont, mutedBrush, titleX, titleY + S(22));

        int chartTop = titleY + S(46);
        using var dividerPen = new Pen(Color.FromArgb(228, 232, 240), 1);
        g.DrawLine(dividerPen, panel.Left + S(16), chartTop, panel.Right - S(16), chartTop);

        int innerTop = chartTop + S(12);
        int innerHeight = panel.Bottom - innerTop - S(12);
        // Skips both the pie and the table when less than S(60) remains below the header.
        if (innerHeight < S(60))
        {
            return;
        }

        // The pie takes 46% of the card width and the table the rest; with cw = 800, pieZoneW =
        // 368.
        int pieZoneW = (int)(cw * 0.46f);
        int detailX = panel.Left + pieZoneW + S(16);
        int detailW = panel.Right - detailX - S(16);

        // Left: pie chart
        DrawMainPieChart(g, new Rectangle(panel.Left + S(16), innerTop, pieZoneW - S(16), innerHeight), categories, totalRev, S);

        // Right: category detail list
        DrawCategoryDetailList(g, new Rectangle(detailX, innerTop, detailW, innerHeight), categories, totalRev, S);
    }

    private void DrawMainPieChart(Graphics g, Rectangle rect, List<CategoryRevenueItem> categories, decimal totalRev, Func<int, int> S)
    {
        // Guards the division below; a zero or negative total draws a message and records no
        // slices.
        if (categories.Count == 0 || totalRev <= 0)
        {
            using var font = new Font(Font.FontFamily, 9f, FontStyle.Italic);
            using var brush = new SolidBrush(Color.FromArgb(120, 130, 145));
            g.DrawString("No revenue for category distribution.", font, brush, rect.Left + S(20), rect.Top + S(40));
            return;
        }

        // The square side fits the zone with S(10) padding on each side; the S(60) floor can let
        // the pie overflow a very small zone.
        int pieSize = Math.Min(rect.Width - S(20), rect.Height - S(20));
        if (pieSize < S(60))
        {
            pieSize = S(60);
        }

        float pieX = rect.Left + (rect.Width - pieSize) / 2f;
        float pieY = rect.Top + (rect.Height - pieSize) / 2f;
        var pieRect = new RectangleF(pieX, pieY, pieSize, pieSize);

        // GDI+ angles run clockwise from the positive x axis, so -90 starts the first slice at
        // twelve o'clock.
        float currentAngle = -90f;
        using var sliceBorderPen = new Pen(Color.White, S(2));

        for (int i = 0; i < categories.Count; i++)
        {
            var cat = categories[i];
            // Example: 250 of 1000 in revenue gives percent 0.25 and a sweep of 90 degrees.
            float percent = (float)(cat.TotalRevenue / totalRev);
            float sweepAngle = percent * 360f;

            // Slices too thin to see are neither drawn nor added to _slices, and currentAngle is
            // not advanced for them.
            if (sweepAngle <= 0.05f)
            {
                continue;
            }

            bool isHovered = _hoveredSlice == i;
            Color sliceColor = RevenueChartControl.PiePalette[i % RevenueChartControl.PiePalette.Length];
            if (isHovered)
            {
                // Brightens the hovered slice by 25 per channel, clamped to 255; the
                // three-argument FromArgb makes it fully opaque.
                sliceColor = Color.FromArgb(
                    Math.Min(255, sliceColor.R + 25),
                    Math.Min(255, sliceColor.G + 25),
                    Math.Min(255, sliceColor.B + 25));
            }

            using (var sliceBrush = new SolidBrush(sliceColor))
            {
                var drawRect = pieRect;
                // Pushes the hovered slice S(6) outward along its bisector; a near-full slice is
                // left in place, since the whole disc would shift.
                if (isHovered && sweepAngle < 350f)
                {
                    double midAngleRad = (currentAngle + sweepAngle / 2f) * (Math.PI / 180.0);
                    int push = S(6);
                    float dx = (float)(Math.Cos(midAngleRad) * push);
                    float dy = (float)(Math.Sin(midAngleRad) * push);
                    drawRect.Offset(dx, dy);
                }

                // A slice covering essentially the whole total is drawn as a full circle rather
                // than as a pie segment.
                if (sweepAngle >= 359.8f)
                {
                    g.FillEllipse(sliceBrush, drawRect);
                    g.DrawEllipse(sliceBorderPen, drawRect);
                }
                else
                {
                    g.FillPie(sliceBrush, drawRect.X, drawRect.Y, drawRect.Width, drawRect.Height, currentAngle, sweepAngle);
                    g.DrawPie(sliceBorderPen, drawRect.X, drawRect.Y, drawRect.Width, drawRect.Height, currentAngle, sweepAngle);
                }

                // Labels go only on slices of at least 6%; the threshold uses the computed share,
                // while the text shows the item's PercentOfTotal. A radius of 0.36 of pieSize is
                // 72% of the outer radius, inside the ring between the hole edge at 50% and the
                // rim.
                if (percent >= 0.06f && sweepAngle < 350f)
                {
                    double midAngle = (currentAngle + sweepAngle / 2f) * (Math.PI / 180.0);
                    float radius = pieSize * 0.36f;
                    float labelX = drawRect.X + drawRect.Width / 2f + (float)(Math.Cos(midAngle) * radius);
                    float labelY = drawRect.Y + drawRect.Height / 2f + (float)(Math.Sin(midAngle) * radius);

                    using var pctFont = new Font(Font.FontFamily, 7.8f, FontStyle.Bold);
                    using var pctBrush = new SolidBrush(Color.White);
                    using var pctFormat = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    g.DrawString($"{cat.PercentOfTotal:0.#}%", pctFont, pctBrush, labelX, labelY, pctFormat);
                }

                // Stores the possibly offset rectangle, so hit testing follows the slice where it
                // is actually drawn.
                _slices.Add((drawRect, currentAngle, sweepAngle, cat));
                currentAngle += sweepAngle;
            }
        }

        // Covering the centre turns the pie into a donut. The hole uses the unshifted pieRect and
        // the card background colour, and OnMouseMove's inner radius of half the outer radius
        // matches it.
        float holeFrac = 0.5f;
        float holeSize = pieSize * holeFrac;
        var holeRect = new RectangleF(
            pieRect.X + (pieSize - holeSize) / 2f,
            pieRect.Y + (pieSize - holeSize) / 2f,
            holeSize,
            holeSize);

        using var holeFill = new SolidBrush(Color.FromArgb(250, 252, 255));
        using var holeBorderPen = new Pen(Color.FromArgb(220, 226, 236), 1.5f);
        g.FillEllipse(holeFill, holeRect);
        g.DrawEllipse(holeBorderPen, holeRect);

        using var centerFormat = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        using var centerLabelFont = new Font(Font.FontFamily, 7.5f, FontStyle.Bold);
        using var centerValueFont = new Font(Font.FontFamily, 10.5f, FontStyle.Bold);
        using var centerSubFont = new Font(Font.FontFamily, 7.2f);
        using var centerValueBrush = new SolidBrush(Color.FromArgb(22, 48, 122));
        using var mutedBrush = new SolidBrush(Color.FromArgb(100, 110, 125));

        var labelRect = new RectangleF(holeRect.Left, holeRect.Top + (holeSize * 0.16f), holeRect.Width, holeSize * 0.22f);
        var valueRect = new RectangleF(holeRect.Left, holeRect.Top + (holeSize * 0.38f), holeRect.Width, holeSize * 0.34f);
        var subRect = new RectangleF(holeRect.Left, holeRect.Top + (holeSize * 0.70f), holeRect.Width, holeSize * 0.20f);

        g.DrawString("TOTAL REVENUE", centerLabelFont, mutedBrush, labelRect, centerFormat);
        // Large totals are shortened: 123456 shows as 123.5k, while 98765 shows as Rs. 98765.
        string displayVal = totalRev >= 100000m
            ? $"{totalRev / 1000m:0.#}k"
            : $"Rs. {totalRev:0}";
        g.DrawString(displayVal, centerValueFont, centerValueBrush, valueRect, centerFormat);
        g.DrawString("100% Share", centerSubFont, mutedBrush, subRect, centerFormat);
    }

    private void DrawCategoryDetailList(Graphics g, Rectangle rect, List<CategoryRevenueItem> categories, decimal totalRev, Func<int, int> S)
    {
        using var headerFont = new Font(Font.FontFamily, 8f, FontStyle.Bold);
        using var itemTitleFont = new Font(Font.FontFamily, 8.5f, FontStyle.Bold);
        using var itemDescFont = new Font(Font.FontFamily, 8f);
        using var boldFont = new Font(Font.FontFamily, 8.5f, FontStyle.Bold);
        using var valFont = new Font(Font.FontFamily, 7.5f);
        using var accentBrush = new SolidBrush(Color.FromArgb(22, 48, 122));
        using var textBrush = new SolidBrush(Color.FromArgb(30, 36, 48));
        using var mutedBrush = new SolidBrush(Color.FromArgb(100, 110, 125));
        using var fillBg = new SolidBrush(Color.FromArgb(235, 239, 246));

        int currentY = rect.Top + S(4);
        // Right-aligned column anchors: TESTS ends at colName + colTests, REVENUE ends colRev
        // further right, and % SHARE ends at the right edge.
        int colName = (int)(rect.Width * 0.38f);
        int colTests = S(65);
        int colRev = S(110);
        using var farFormat = new StringFormat { Alignment = StringAlignment.Far };

        g.DrawString("DEPARTMENT / CATEGORY", headerFont, mutedBrush, rect.Left, currentY);
        g.DrawString("TESTS", headerFont, mutedBrush, rect.Left + colName + colTests, currentY, farFormat);
        g.DrawString("REVENUE", headerFont, mutedBrush, rect.Left + colName + colTests + colRev, currentY, farFormat);
        g.DrawString("% SHARE", headerFont, mutedBrush, rect.Right, currentY, farFormat);

        currentY += S(22);
        int availableH = rect.Bottom - currentY - S(4);
        if (categories.Count > 0)
        {
            // Row height shares the space evenly, clamped to S(24)..S(34); at 96 DPI, 300 pixels
            // for 5 rows gives 60, reduced to 34, and for 20 rows gives 15, raised to 24.
            float itemH = (float)availableH / Math.Max(1, categories.Count);
            if (itemH > S(34))
            {
                itemH = S(34);
            }
            if (itemH < S(24))
            {
                itemH = S(24);
            }

            int swatchSize = S(12);

            for (int i = 0; i < categories.Count; i++)
            {
                var cat = categories[i];
                float rowY = currentY + (i * itemH);
                // Rows past the bottom, allowing S(4) of overflow, are dropped, so long lists are
                // cut off rather than scrolled.
                if (rowY + itemH > rect.Bottom + S(4))
                {
                    break;
                }

                // Highlights the row whose index equals the hover index, pairing the table with
                // the pie.
                bool isHovered = _hoveredSlice == i;
                if (isHovered)
                {
                    using var highlightBg = new SolidBrush(Color.FromArgb(240, 245, 255));
                    g.FillRectangle(highlightBg, rect.Left - S(4), rowY, rect.Width + S(8), itemH);
                }

                Color swatchColor = RevenueChartControl.PiePalette[i % RevenueChartControl.PiePalette.Length];
                // Swatch, text and bar are centred vertically in the row; the text assumes a line
                // height of S(16).
                float centerY = rowY + ((itemH - swatchSize) / 2f);
                using (var swatchBrush = new SolidBrush(swatchColor))
                using (var swatchBorder = new Pen(Color.FromArgb(40, 0, 0, 0), 1))
                {
                    var swatchRect = new RectangleF(rect.Left, centerY, swatchSize, swatchSize);
                    g.FillRectangle(swatchBrush, swatchRect);
                    g.DrawRectangle(swatchBorder, swatchRect.X, swatchRect.Y, swatchRect.Width, swatchRect.Height);
                }

                int nameX = rect.Left + swatchSize + S(8);
                int maxNameW = colName - swatchSize - S(10);
                using var nameFormat = new StringFormat
                {
                    Trimming = StringTrimming.EllipsisCharacter,
                    FormatFlags = StringFormatFlags.NoWrap
                };
                g.DrawString(cat.Category, isHovered ? boldFont : itemTitleFont,
                    isHovered ? accentBrush : textBrush,
                    new RectangleF(nameX, rowY + (itemH - S(16)) / 2f, maxNameW, S(16)), nameFormat);

                int testsX = rect.Left + colName + colTests;
                g.DrawString(cat.TestCount.ToString(System.Globalization.CultureInfo.InvariantCulture), itemDescFont, textBrush, testsX, rowY + (itemH - S(16)) / 2f, farFormat);

                int revX = rect.Left + colName + colTests + colRev;
                g.DrawString($"Rs. {cat.TotalRevenue:N0}", boldFont, accentBrush, revX, rowY + (itemH - S(16)) / 2f, farFormat);

                // The bar sits between the revenue column and S(50) reserved at the right edge for
                // the percent text, with a width of at least S(20).
                int barX = rect.Left + colName + colTests + colRev + S(12);
                int barW = rect.Right - barX - S(50);
                if (barW < S(20))
                {
                    barW = S(20);
                }
                float pct = totalRev > 0m ? (float)(cat.TotalRevenue / totalRev) : 0f;
                int barH = S(8);
                float barY = rowY + (itemH - barH) / 2f;
                g.FillRectangle(fillBg, barX, barY, barW, barH);
                // A minimum of 2 pixels keeps a tiny or zero share visible as a stub.
                float activeW = Math.Max(2f, pct * barW);
                using (var activeBar = new SolidBrush(swatchColor))
                {
                    g.FillRectangle(activeBar, barX, barY, activeW, barH);
                }

                g.DrawString($"{cat.PercentOfTotal:0.#}%", itemDescFont, textBrush, rect.Right, rowY + (itemH - S(16)) / 2f, farFormat);

                using var rowDividerPen = new Pen(Color.FromArgb(240, 243, 248), 1);
                g.DrawLine(rowDividerPen, rect.Left, rowY + itemH - 1, rect.Right, rowY + itemH - 1);
            }
        }
    }

    private void OnMouseMove(object? sender, MouseEventArgs e)
    {
        // Before any pie has been painted there is nothing to hit-test.
        if (_slices.Count == 0)
        {
            return;
        }

        int newHovered = -1;
        for (int i = 0; i < _slices.Count; i++)
        {
            var slice = _slices[i];
            var r = slice.Rect;
            float startAngle = slice.StartAngle;
            float sweep = slice.Sweep;

            // Each slice is tested against its own rectangle's centre, so the pushed-out hovered
            // slice is tested where it is drawn.
            float cx = r.X + r.Width / 2f;
            float cy = r.Y + r.Height / 2f;
            float radius = r.Width / 2f;

            float dx = e.X - cx;
            float dy = e.Y - cy;
            double dist = Math.Sqrt(dx * dx + dy * dy);

            float innerRadius = radius * 0.5f;
            // The ring test excludes the donut hole and allows 8 unscaled pixels beyond the rim.
            if (dist >= innerRadius && dist <= radius + 8f)
            {
                // With y growing downward, Atan2 gives clockwise degrees in -180..180, the same
                // convention as the stored angles; adding 360 maps this to 0..360.
                double angle = Math.Atan2(dy, dx) * 180.0 / Math.PI;
                if (angle < 0)
                {
                    angle += 360;
                }

                float sStart = startAngle;
                while (sStart < 0)
                {
                    sStart += 360;
                }
                sStart %= 360;

                // A slice crossing the 0/360 boundary is tested in two parts: a start of -90
                // normalizes to 270, and a sweep of 120 gives an end of 390, so angles of 270 or
                // more, or of 30 or less, match.
                float sEnd = sStart + sweep;
                if (sEnd <= 360)
                {
                    if (angle >= sStart && angle <= sEnd)
                    {
                        newHovered = i;
                        break;
                    }
                }
                else
                {
                    if (angle >= sStart || angle <= sEnd - 360)
                    {
                        newHovered = i;
                        break;
                    }
                }
            }
        }

        // Only a change of hover updates the tooltip and repaints, so moving within one slice
        // causes no redraw.
        if (newHovered != _hoveredSlice)
        {
            _hoveredSlice = newHovered;
            if (_hoveredSlice >= 0 && _hoveredSlice < _slices.Count)
            {
                var cat = _slices[_hoveredSlice].Item;
                // Average revenue per test falls back to 0 when there are no tests, avoiding a
                // division by zero.
                decimal avgTestRev = cat.TestCount > 0 ? cat.TotalRevenue / cat.TestCount : 0m;
                _tip.SetToolTip(this,
                    $"{cat.Category}\n" +
                    $"• Revenue: Rs. {cat.TotalRevenue:N2} ({cat.PercentOfTotal:0.#}%)\n" +
                    $"• Tests Run: {cat.TestCount}\n" +
                    $"• Avg per Test: Rs. {avgTestRev:N0}");
            }
            else
            {
                _tip.Hide(this);
            }
            // The repaint applies the new offset and row highlight, and it rebuilds _slices with
            // the shifted geometry.
            Invalidate();
        }
    }
}
