/*
 * Paints a three-panel revenue dashboard from a RevenueReportData snapshot that SetData stores
 * before it invalidates the control. OnPaint builds a local DPI scaler S and shows a centred
 * message when there is nothing to plot. Otherwise it splits the client area into a full-width
 * trend panel on top and two equal panels below. It passes each rectangle and S to the panel's
 * drawing method. Every panel method reads _data directly and creates and disposes its own fonts,
 * brushes and pens on each paint, so nothing is cached between repaints.
 */
using Belvirel.Data;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Belvirel.UI;

/// <summary>
/// Owner-drawn revenue dashboard with three panels:
///   • revenue &amp; collection trend — grouped bars over time
///   • top tests — ranked horizontal bar chart of test revenue
///   • category share — category revenue composition donut
/// </summary>
internal sealed class RevenueChartControl : Control
{
    /// <summary>
    /// Shared by the donut slices and the legend swatches, both indexed by slice position modulo
    /// the array length, so each legend row matches its slice colour.
    /// </summary>
    public static readonly System.Drawing.Color[] PiePalette =
    [
        System.Drawing.Color.FromArgb(24, 90, 188),
        System.Drawing.Color.FromArgb(16, 150, 120),
        System.Drawing.Color.FromArgb(235, 125, 20),
        System.Drawing.Color.FromArgb(135, 55, 190),
        System.Drawing.Color.FromArgb(220, 50, 85),
        System.Drawing.Color.FromArgb(20, 160, 210),
        System.Drawing.Color.FromArgb(90, 175, 45),
        System.Drawing.Color.FromArgb(225, 90, 150),
        System.Drawing.Color.FromArgb(240, 175, 25),
        System.Drawing.Color.FromArgb(115, 125, 140),
    ];

    /// <summary>
    /// Null until SetData is first called; OnPaint tests for null before any panel method
    /// dereferences it.
    /// </summary>
    private RevenueReportData _data = null!;
    private readonly ToolTip _tip = new();

    public RevenueChartControl()
    {
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        // Double buffering with AllPaintingInWmPaint avoids flicker from the full redraw.
        // ResizeRedraw is needed because every panel size is derived from the current Width and
        // Height.
        SetStyle(
            ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
            ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    /// <summary>
    /// Keeps the given reference and only schedules a repaint; drawing happens later in OnPaint.
    /// </summary>
    public void SetData(RevenueReportData data)
    {
        _data = data;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Converts a size in 96-DPI units to device pixels, e.g. at 144 DPI S(16) = round(16 ×
        // 1.5) = 24.
        int S(int v) => (int)Math.Round(v * e.Graphics.DpiX / 96f);

        base.OnPaint(e);
        var gfx = e.Graphics;
        gfx.SmoothingMode = SmoothingMode.AntiAlias;
        gfx.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        gfx.Clear(BackColor);

        // && binds tighter than ||, so the message shows when there is no data, or when there are
        // both zero orders and no test items. Zero orders with some test items still draws the
        // panels.
        if (_data == null || _data.TotalOrders == 0 && _data.TestItems.Count == 0)
        {
            using var fNoData = new Font(Font.FontFamily, 11f, FontStyle.Italic);
            using var bNoData = new SolidBrush(Color.FromArgb(120, 130, 145));
            string msg = "No revenue or order activity recorded for the selected period.";
            var sz = gfx.MeasureString(msg, fNoData);
            gfx.DrawString(msg, fNoData, bNoData,
                (Width - sz.Width) / 2f, (Height - sz.Height) / 2f);
            return;
        }

        int margin = S(16);
        int cw = Width - margin * 2;
        int ch = Height - margin * 2;
        // Example at 96 DPI: a width of 230 gives cw = 230 − 32 = 198 < 200, so only the cleared
        // background remains.
        if (cw < S(200) || ch < S(150)) return; // panel too small

        // The vertical gap also uses S(14), the same value as gapX below. With ch = 500, topH =
        // 260 and botH = 226.
        int topH = (int)(ch * 0.52f);
        int botH = ch - topH - S(14);

        var trendRect = new Rectangle(margin, margin, cw, topH);
        int gapX = S(14);
        int halfW = (cw - gapX) / 2;
        // The right width is taken as the remainder so no pixel is lost to integer division, e.g.
        // cw = 601 gives halfW = 293 and rightW = 294.
        int rightW = cw - gapX - halfW;
        var topTestsRect = new Rectangle(margin, margin + topH + gapX, halfW, botH);
        var pieRect = new Rectangle(margin + halfW + gapX, margin + topH + gapX, rightW, botH);

        DrawTrendChart(gfx, trendRect, S);
        DrawTopTestsChart(gfx, topTestsRect, S);
        DrawCategoryPieChart(gfx, pieRect, S);
    }

    // ── Panel: revenue & collection trend ──────────────────────────────────

    private void DrawTrendChart(Graphics g, Rectangle rect, Func<int, int> S)
    {
        using var panelBrush = new SolidBrush(Color.FromArgb(250, 252, 255));
        using var panelPen = new Pen(Color.FromArgb(220, 226, 236), 1f);
        g.FillRectangle(panelBrush, rect);
        g.DrawRectangle(panelPen, rect);

        using var headingFont = new Font(Font.FontFamily, 9.5f, FontStyle.Bold);
        using var labelFont = new Font(Font.FontFamily, 8f);
        using var headingBrush = new SolidBrush(Color.FromArgb(22, 48, 122));
        using var textBrush = new SolidBrush(Color.FromArgb(30, 36, 48));
        using var mutedBrush = new SolidBrush(Color.FromArgb(100, 110, 125));
        using var gridPen = new Pen(Color.FromArgb(232, 236, 244), 1f) { DashStyle = DashStyle.Dash };

        int headerY = rect.Top + S(8);
        g.DrawString("REVENUE & COLLECTION TREND", headingFont, headingBrush, rect.Left + S(12), headerY);

        // The legend is anchored 260 scaled pixels left of the panel's right edge, independent of
        // the heading's length.
        int legendX = rect.Right - S(260);
        using var billedBrush = new SolidBrush(Color.FromArgb(22, 70, 160));
        using var collectedBrush = new SolidBrush(Color.FromArgb(24, 138, 90));
        g.FillRectangle(billedBrush, legendX, headerY + S(2), S(12), S(12));
        g.DrawString("Billed Revenue", labelFont, textBrush, legendX + S(16), headerY + S(1));
        int collectedLegendX = legendX + S(110);
        g.FillRectangle(collectedBrush, collectedLegendX, headerY + S(2), S(12), S(12));
        g.DrawString("Collected", labelFont, textBrush, collectedLegendX + S(16), headerY + S(1));

        // The 55-pixel left inset leaves room for the tick labels, which are right-aligned in a
        // 46-pixel box starting 4 pixels inside the panel.
        int plotLeft = rect.Left + S(55);
        int plotRight = rect.Right - S(16);
        int plotTop = rect.Top + S(34);
        int plotBottom = rect.Bottom - S(26);
        int plotW = plotRight - plotLeft;
        int plotH = plotBottom - plotTop;
        if (plotW <= 0 || plotH <= 0) return;

        var trends = _data.DailyTrends;
        // With no daily rows, one synthetic bar for the whole period is built from the report
        // totals, so the panel still shows billed against collected.
        if (trends.Count == 0)
        {
            trends = new List<DailyRevenueTrend>
            {
                new DailyRevenueTrend
                {
                    Date = _data.From,
                    Label = _data.PeriodDescription,
                    OrderCount = _data.TotalOrders,
                    Billed = _data.NetBilled,
                    Collected = _data.TotalCollected,
                },
            };
        }

        // A floor of 100 keeps a usable axis when every value is zero. Max cannot throw here
        // because trends holds at least one entry.
        decimal maxVal = Math.Max(100m, trends.Max(t => Math.Max(t.Billed, t.Collected)));
        maxVal = NiceCeiling(maxVal);

        // Five gridlines at 0, 25, 50, 75 and 100% of maxVal. For maxVal = 1000 the labels are 0,
        // 250, 500, 750 and 1k.
        for (int step = 0; step <= 4; step++)
        {
            float frac = step / 4f;
            int gridY = plotBottom - (int)(frac * plotH);
            decimal tickVal = maxVal * (decimal)frac;
            g.DrawLine(gridPen, plotLeft, gridY, plotRight, gridY);
            string tickText = tickVal >= 1000m ? $"{tickVal / 1000m:0.#}k" : $"{tickVal:0}";
            using var tickFormat = new StringFormat
            {
                Alignment = StringAlignment.Far,
                LineAlignment = StringAlignment.Center,
            };
            g.DrawString(tickText, labelFont, mutedBrush,
                new RectangleF(rect.Left + S(4), gridY - S(8), S(46), S(16)), tickFormat);
        }

        int count = trends.Count;
        // Each entry gets an equal slot. The bar width is capped at 22 and otherwise is half the
        // slot minus 8, e.g. plotW 700 with 7 entries gives slotW 100 and barW 22; with 31 entries
        // slotW ≈ 22.6 and barW ≈ 7.3.
        float slotW = (float)plotW / count;
        float barW = Math.Min(S(22), (slotW - S(8)) / 2f);
        if (barW < 2f) barW = 2f;

        using var valueFont = new Font(Font.FontFamily, 7f);
        using var centerFormat = new StringFormat { Alignment = StringAlignment.Center };

        for (int idx = 0; idx < count; idx++)
        {
            var day = trends[idx];
            float centerX = plotLeft + idx * slotW + slotW / 2f;
            // Heights are proportional to the rounded-up axis maximum. Zero or negative amounts
            // yield a non-positive height, and the > 0 checks below skip drawing them.
            float billedH = maxVal > 0m ? (float)(day.Billed / maxVal) * plotH : 0f;
            float collectedH = maxVal > 0m ? (float)(day.Collected / maxVal) * plotH : 0f;
            // The billed bar sits left of the slot centre and the collected bar right of it, with
            // a 2-pixel gap between them.
            float billedX = centerX - barW - S(1);
            float billedY = plotBottom - billedH;
            float collectedX = centerX + S(1);
            float collectedY = plotBottom - collectedH;

            if (billedH > 0f)
            {
                g.FillRectangle(billedBrush, billedX, billedY, barW, billedH);
                // Value labels sit just above the bar. They are drawn only with at most 12 entries
                // and when the bar is taller than 14 scaled pixels, to avoid crowding.
                if (count <= 12 && billedH > S(14))
                {
                    string billedText = day.Billed >= 1000m ? $"{day.Billed / 1000m:0.#}k" : $"{day.Billed:0}";
                    g.DrawString(billedText, valueFont, billedBrush,
                        new RectangleF(billedX - S(10), billedY - S(12), barW + S(20), S(12)), centerFormat);
                }
            }

            if (collectedH > 0f)
            {
                g.FillRectangle(collectedBrush, collectedX, collectedY, barW, collectedH);
                if (count <= 12 && collectedH > S(14))
                {
                    string collectedText = day.Collected >= 1000m ? $"{day.Collected / 1000m:0.#}k" : $"{day.Collected:0}";
                    g.DrawString(collectedText, valueFont, collectedBrush,
                        new RectangleF(collectedX - S(10), collectedY - S(12), barW + S(20), S(12)), centerFormat);
                }
            }

            string dayLabel = day.Label;
            // With more than 14 entries only even-indexed labels (0, 2, 4, …) are drawn, so the
            // x-axis text does not overlap.
            if (count <= 14 || idx % 2 != 1)
            {
                g.DrawString(dayLabel, labelFont, textBrush,
                    new RectangleF(centerX - slotW / 2f, plotBottom + S(4), slotW, S(18)), centerFormat);
            }
        }

        using var axisPen = new Pen(Color.FromArgb(180, 190, 205), 1.5f);
        g.DrawLine(axisPen, plotLeft, plotBottom, plotRight, plotBottom);
    }

    // ── Panel: top tests by revenue ────────────────────────────────────────

    private void DrawTopTestsChart(Graphics g, Rectangle rect, Func<int, int> S)
    {
        using var panelBrush = new SolidBrush(Color.FromArgb(250, 252, 255));
        using var panelPen = new Pen(Color.FromArgb(220, 226, 236), 1f);
        g.FillRectangle(panelBrush, rect);
        g.DrawRectangle(panelPen, rect);

        using var headingFont = new Font(Font.FontFamily, 9.5f, FontStyle.Bold);
        using var labelFont = new Font(Font.FontFamily, 8f);
        using var valueFont = new Font(Font.FontFamily, 8f, FontStyle.Bold);
        using var headingBrush = new SolidBrush(Color.FromArgb(22, 48, 122));
        using var textBrush = new SolidBrush(Color.FromArgb(30, 36, 48));
        using var mutedBrush = new SolidBrush(Color.FromArgb(100, 110, 125));

        int headerY = rect.Top + S(8);
        g.DrawString("TOP TESTS / SERVICES BY REVENUE", headingFont, headingBrush, rect.Left + S(12), headerY);

        // Uses the first six items in whatever order TestItems supplies; no sorting is done here.
        var tests = _data.TestItems.Take(6).ToList();
        if (tests.Count == 0)
        {
            g.DrawString("No test line revenue recorded for this period.", labelFont, mutedBrush,
                rect.Left + S(12), headerY + S(26));
            return;
        }

        int rowsTop = headerY + S(26);
        // The rows share the available height evenly, capped at 28 scaled pixels, so a few items
        // do not stretch into tall bars.
        float rowH = (float)(rect.Bottom - rowsTop - S(8)) / Math.Max(1, tests.Count);
        if (rowH > S(28)) rowH = S(28);

        // A floor of 1 prevents division by zero. The largest revenue among the six gets the full
        // barMaxW.
        decimal maxRev = Math.Max(1m, tests.Max(t => t.TotalRevenue));

        // Example at 96 DPI with a 400-pixel panel: labelW = min(170, 152) = 152, valueW =
        // min(135, 128) = 128, barMaxW = 400 − 152 − 128 − 24 = 96.
        int labelW = Math.Min(S(170), (int)(rect.Width * 0.38f));
        int valueW = Math.Min(S(135), (int)(rect.Width * 0.32f));
        int barMaxW = rect.Width - labelW - valueW - S(24);
        if (barMaxW < S(40)) barMaxW = S(40);

        Color[] barColors =
        [
            Color.FromArgb(22, 70, 160),
            Color.FromArgb(13, 122, 117),
            Color.FromArgb(24, 138, 90),
            Color.FromArgb(190, 120, 10),
            Color.FromArgb(100, 60, 170),
            Color.FromArgb(170, 40, 80),
        ];

        for (int i = 0; i < tests.Count; i++)
        {
            var t = tests[i];
            float rowY = rowsTop + i * rowH;
            float share = (float)(t.TotalRevenue / maxRev);
            // A 4-pixel minimum keeps a visible stub for zero or tiny revenue.
            float barW = Math.Max(S(4), share * barMaxW);

            using var nameFormat = new StringFormat
            {
                Trimming = StringTrimming.EllipsisCharacter,
                FormatFlags = StringFormatFlags.NoWrap,
            };
            g.DrawString($"{i + 1}. {t.Name}", labelFont, textBrush,
                new RectangleF(rect.Left + S(12), rowY + S(2), labelW - S(8), rowH - S(4)), nameFormat);

            int barX = rect.Left + S(12) + labelW;
            var barRect = new RectangleF(barX, rowY + S(4), barW, rowH - S(8));
            using var barBrush = new SolidBrush(barColors[i % barColors.Length]);
            g.FillRectangle(barBrush, barRect);

            // The percentage comes from the item's PercentOfTotal as supplied, not from maxRev, so
            // it is a share of the whole period.
            string resultStr = $"Rs. {t.TotalRevenue:N0} ({t.PercentOfTotal:0.#}%)";
            g.DrawString(resultStr, valueFont, textBrush, barX + barW + S(6), rowY + S(3));
        }
    }

    // ── Panel: category revenue share ──────────────────────────────────────

    private void DrawCategoryPieChart(Graphics g, Rectangle rect, Func<int, int> S)
    {
        using var panelBrush = new SolidBrush(Color.FromArgb(250, 252, 255));
        using var panelPen = new Pen(Color.FromArgb(220, 226, 236), 1f);
        g.FillRectangle(panelBrush, rect);
        g.DrawRectangle(panelPen, rect);

        using var headingFont = new Font(Font.FontFamily, 9.5f, FontStyle.Bold);
        using var labelFont = new Font(Font.FontFamily, 8f);
        using var valueFont = new Font(Font.FontFamily, 8f, FontStyle.Bold);
        using var headingBrush = new SolidBrush(Color.FromArgb(22, 48, 122));
        using var textBrush = new SolidBrush(Color.FromArgb(30, 36, 48));
        using var mutedBrush = new SolidBrush(Color.FromArgb(100, 110, 125));

        int headerY = rect.Top + S(8);
        g.DrawString("REVENUE SHARE BY CATEGORY", headingFont, headingBrush, rect.Left + S(12), headerY);

        var cats = _data.CategoryItems;
        // A non-positive NetBilled also suppresses the donut, even when category rows exist.
        if (cats.Count == 0 || _data.NetBilled <= 0m)
        {
            g.DrawString("No category revenue recorded for this period.", labelFont, mutedBrush,
                rect.Left + S(12), headerY + S(26));
            return;
        }

        int bodyTop = headerY + S(26);
        int bodyH = rect.Bottom - bodyTop - S(8);
        if (bodyH <= S(30)) return;

        // Sorted descending by revenue. With more than six categories the top five are kept and
        // the rest merge into one "Other Categories" slice that sums revenue, test count and
        // percent; e.g. nine categories give five slices plus one of four.
        var ordered = cats.OrderByDescending(c => c.TotalRevenue).ToList();
        var slices = new List<CategoryRevenueItem>();
        const int maxSlices = 6;
        if (ordered.Count <= maxSlices)
        {
            slices.AddRange(ordered);
        }
        else
        {
            slices.AddRange(ordered.Take(maxSlices - 1));
            var tail = ordered.Skip(maxSlices - 1);
            decimal otherRev = tail.Sum(c => c.TotalRevenue);
            int otherCount = tail.Sum(c => c.TestCount);
            double otherPct = tail.Sum(c => c.PercentOfTotal);
            slices.Add(new CategoryRevenueItem
            {
                Category = "Other Categories",
                TotalRevenue = otherRev,
                TestCount = otherCount,
                PercentOfTotal = otherPct,
            });
        }

        // The total is taken over the slices themselves, so the sweeps add up to 360°. It is
        // forced to 1 when everything is zero, to avoid division by zero.
        decimal total = slices.Sum(c => c.TotalRevenue);
        if (total <= 0m) total = 1m;

        // ── Donut geometry ─────────────────────────────────────────────────
        int pieSize = Math.Min(bodyH, (int)(rect.Width * 0.42f)) - S(8);
        // The diameter is the smaller of the body height and 42% of the panel width, less 8, never
        // below 50 scaled pixels.
        if (pieSize < S(50)) pieSize = S(50);
        int pieX = rect.Left + S(12);
        int pieY = bodyTop + (bodyH - pieSize) / 2;
        var pieRect = new RectangleF(pieX, pieY, pieSize, pieSize);

        // -90° is twelve o'clock; GDI+ sweeps clockwise, so slices run clockwise from the top in
        // descending revenue order.
        float startAngle = -90f;
        using var slicePen = new Pen(Color.White, 1.5f);
        for (int i = 0; i < slices.Count; i++)
        {
            float sweep = (float)(slices[i].TotalRevenue / total) * 360f;
            if (sweep <= 0.1f) continue;

            using var sliceBrush = new SolidBrush(PiePalette[i % PiePalette.Length]);
            // A single slice covering almost the whole circle is drawn as a full ellipse rather
            // than as a wedge.
            if (sweep >= 359.8f)
            {
                g.FillEllipse(sliceBrush, pieRect);
                g.DrawEllipse(slicePen, pieRect);
            }
            else
            {
                g.FillPie(sliceBrush, pieRect.X, pieRect.Y, pieRect.Width, pieRect.Height, startAngle, sweep);
                g.DrawPie(slicePen, pieRect.X, pieRect.Y, pieRect.Width, pieRect.Height, startAngle, sweep);
            }
            startAngle += sweep;
        }

        // Center donut hole
        float holeRatio = 0.52f;
        // The hole is 52% of the diameter and painted in the panel colour after the slices, which
        // turns the pie into a donut; painting it earlier would let the slices cover it.
        float holeSize = pieSize * holeRatio;
        var holeRect = new RectangleF(
            pieRect.X + (pieSize - holeSize) / 2f,
            pieRect.Y + (pieSize - holeSize) / 2f,
            holeSize, holeSize);
        using var holeBrush = new SolidBrush(Color.FromArgb(250, 252, 255));
        using var holePen = new Pen(Color.FromArgb(220, 226, 236), 1f);
        g.FillEllipse(holeBrush, holeRect);
        g.DrawEllipse(holePen, holeRect);

        using var centerFormat = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
        };
        using var kickerFont = new Font(Font.FontFamily, 6.8f, FontStyle.Bold);
        using var totalFont = new Font(Font.FontFamily, 8f, FontStyle.Bold);
        // Totals of 100000 or more are shortened to thousands without the currency prefix, e.g.
        // 250000 shows "250k" while 45000 shows "Rs.45000".
        string totalStr = total >= 100000m ? $"{total / 1000m:0.#}k" : $"Rs.{total:0}";
        var kickerRect = new RectangleF(holeRect.Left, holeRect.Top + holeSize * 0.18f, holeRect.Width, holeSize * 0.32f);
        var totalRect = new RectangleF(holeRect.Left, holeRect.Top + holeSize * 0.46f, holeRect.Width, holeSize * 0.38f);
        g.DrawString("TOTAL", kickerFont, mutedBrush, kickerRect, centerFormat);
        g.DrawString(totalStr, totalFont, headingBrush, totalRect, centerFormat);

        // ── Legend geometry ────────────────────────────────────────────────
        int legendX = pieX + pieSize + S(12);
        int legendW = rect.Right - legendX - S(10);
        // The legend is skipped entirely when fewer than 80 scaled pixels remain to the right of
        // the donut.
        if (legendW < S(80)) return;

        int rowCount = slices.Count;
        // Rows divide the body height evenly, capped at 26 scaled pixels.
        float rowH = (float)bodyH / Math.Max(1, rowCount);
        if (rowH > S(26)) rowH = S(26);
        int swatchSize = S(10);

        for (int i = 0; i < slices.Count; i++)
        {
            var item = slices[i];
            // Vertically centres an 18-pixel line inside each row.
            float rowY = bodyTop + i * rowH + (rowH - S(18)) / 2f;

            using var swatchBrush = new SolidBrush(PiePalette[i % PiePalette.Length]);
            using var swatchPen = new Pen(Color.FromArgb(40, 0, 0, 0), 1f);
            var swatch = new RectangleF(legendX, rowY + S(3), swatchSize, swatchSize);
            g.FillRectangle(swatchBrush, swatch);
            g.DrawRectangle(swatchPen, swatch.X, swatch.Y, swatch.Width, swatch.Height);

            int nameX = legendX + swatchSize + S(6);
            // The value column takes up to 46% of the legend width (at most 120). The name column
            // gets the rest but never less than 40, even if that overruns the panel.
            int valueW = Math.Min(S(120), (int)(legendW * 0.46f));
            int nameW = legendW - swatchSize - S(6) - valueW - S(4);
            if (nameW < S(40)) nameW = S(40);

            using var nameFormat = new StringFormat
            {
                Trimming = StringTrimming.EllipsisCharacter,
                FormatFlags = StringFormatFlags.NoWrap,
            };
            g.DrawString(item.Category, labelFont, textBrush,
                new RectangleF(nameX, rowY + S(1), nameW, S(16)), nameFormat);

            int valueX = nameX + nameW + S(4);
            using var valueFormat = new StringFormat
            {
                Alignment = StringAlignment.Far,
                FormatFlags = StringFormatFlags.NoWrap,
            };
            // Unlike the top-tests panel, the percentage is recomputed from the slice total, so
            // the merged "Other" row's summed PercentOfTotal is not shown here.
            double pct = total > 0m ? (double)(item.TotalRevenue / total * 100m) : 0d;
            string valueStr = $"Rs. {item.TotalRevenue:N0} ({pct:0.#}%)";
            g.DrawString(valueStr, valueFont, headingBrush,
                new RectangleF(valueX, rowY + S(1), valueW, S(16)), valueFormat);
        }
    }

    /// <summary>
    /// Snaps the axis maximum to a fixed ladder up to 100000. Above that it rounds up to the next
    /// multiple of the value's leading power of ten, e.g. 123456 gives magnitude 100000,
    /// ceiling(1.23456) = 2, result 200000.
    /// </summary>
    private static decimal NiceCeiling(decimal val)
    {
        if (val <= 100m) return 100m;
        if (val <= 500m) return 500m;
        if (val <= 1000m) return 1000m;
        if (val <= 5000m) return 5000m;
        if (val <= 10000m) return 10000m;
        if (val <= 25000m) return 25000m;
        if (val <= 50000m) return 50000m;
        if (val <= 100000m) return 100000m;

        decimal magnitude = (decimal)Math.Pow(10d, Math.Floor(Math.Log10((double)val)));
        return Math.Ceiling(val / magnitude) * magnitude;
    }
}
