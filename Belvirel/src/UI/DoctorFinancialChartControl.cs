/*
 * A WinForms control that paints its own two-panel chart of doctor payable amounts. SetData swaps
 * in the daily and category lists and invalidates the control, and OnPaint then redraws
 * everything. When both lists are empty, one centred message replaces both charts. Otherwise the
 * width is split in half: DrawTrendChart draws vertical daily bars on the left, DrawCategoryChart
 * draws horizontal category bars on the right, and a divider line separates them. Each draw method
 * creates and disposes its own fonts and brushes on every paint, and both take their colours from
 * Palette.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Belvirel.UI;

/// <summary>Self-painted chart: left = daily payable accrual trend; right = category payable share.</summary>
internal sealed class DoctorFinancialChartControl : Control
{
    /// <summary>
    /// Turning on these three styles together makes the control do all of its painting in OnPaint
    /// into an off-screen buffer, which avoids the flicker of a separate background erase.
    /// </summary>
    public DoctorFinancialChartControl()
    {
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
    }

    /// <summary>
    /// Holds ten colours. Daily bars use only the first one. Category row i uses Palette[i % 10],
    /// so colours never repeat because at most eight rows are drawn.
    /// </summary>
    public static readonly Color[] Palette =
    {
        Color.FromArgb(24, 90, 188), Color.FromArgb(16, 150, 120), Color.FromArgb(235, 125, 20), Color.FromArgb(135, 55, 190),
        Color.FromArgb(220, 50, 85), Color.FromArgb(20, 160, 210), Color.FromArgb(90, 175, 45), Color.FromArgb(225, 90, 150),
        Color.FromArgb(240, 175, 25), Color.FromArgb(115, 125, 140)
    };

    public sealed record DailyAccrual(DateTime Date, decimal Amount, int OrderCount);
    public sealed record CategoryAccrual(string CategoryName, decimal Amount, int OrderCount);

    private List<DailyAccrual> _daily = new();
    private List<CategoryAccrual> _categories = new();

    /// <summary>
    /// The lists are stored as passed, not copied. Both must be non-null, because OnPaint reads
    /// their Count.
    /// </summary>
    public void SetData(List<DailyAccrual> daily, List<CategoryAccrual> categories)
    {
        _daily = daily;
        _categories = categories;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        g.Clear(BackColor);

        // The shared message appears only when both lists are empty. If just one is empty, that
        // half shows its own placeholder text instead.
        if (_daily.Count == 0 && _categories.Count == 0)
        {
            using var fontEmpty = new Font(Font.FontFamily, 11f, FontStyle.Italic);
            using var emptyBrush = new SolidBrush(Color.FromArgb(120, 130, 145));
            var text = "No doctor payable transactions recorded for the selected period.";
            var size = g.MeasureString(text, fontEmpty);
            g.DrawString(text, fontEmpty, emptyBrush, (Width - size.Width) / 2, (Height - size.Height) / 2);
            return;
        }

        // For example, Width 800 gives midX 400, a left area of (10, 10, 380, H-20), a divider at
        // x=400 and a right area starting at x=410 that is 380 wide.
        int midX = Width / 2;
        int heightAvailable = Height;

        // Draw daily trend chart on the left half
        DrawTrendChart(g, new Rectangle(10, 10, midX - 20, heightAvailable - 20));

        // Draw vertical divider line
        using (var divPen = new Pen(Color.FromArgb(220, 225, 235), 1f))
            g.DrawLine(divPen, midX, 10, midX, heightAvailable - 10);

        // Draw category distribution chart on the right half
        DrawCategoryChart(g, new Rectangle(midX + 10, 10, midX - 20, heightAvailable - 20));
    }

    private void DrawTrendChart(Graphics g, Rectangle bounds)
    {
        using var fontTitle = new Font(Font.FontFamily, 10f, FontStyle.Bold);
        using var fontLabel = new Font(Font.FontFamily, 8f, FontStyle.Regular);
        using var titleBrush = new SolidBrush(Color.FromArgb(40, 50, 70));
        using var textBrush = new SolidBrush(Color.FromArgb(120, 130, 145));

        g.DrawString("DAILY PAYABLE ACCRUAL TREND", fontTitle, titleBrush, bounds.X, bounds.Y);

        // Leaves 45 px on the left for axis values, 30 px at the top for the title and room below
        // for date labels. If the plot area is no larger than 10 px either way, nothing more is
        // drawn.
        var graphRect = new Rectangle(bounds.X + 45, bounds.Y + 30, bounds.Width - 55, bounds.Height - 65);
        if (graphRect.Width <= 10 || graphRect.Height <= 10) return;

        using var gridPen = new Pen(Color.FromArgb(240, 242, 246), 1f);
        // Draws five horizontal gridlines at 0, ¼, ½, ¾ and the full plot height.
        for (int i = 0; i <= 4; i++)
        {
            int y = graphRect.Y + (graphRect.Height * i) / 4;
            g.DrawLine(gridPen, graphRect.X, y, graphRect.Right, y);
        }

        if (_daily.Count == 0)
        {
            g.DrawString("No daily trend data available", fontLabel, textBrush, graphRect.X + 20, graphRect.Y + 40);
            return;
        }

        // The axis scale never goes below 100. Small totals therefore don't fill the full height,
        // and an all-zero list avoids division by zero. For example, a top amount of 40 gives
        // labels 100, 75, 50, 25 and 0.
        var maxVal = Math.Max(100m, _daily.Max(d => d.Amount));
        for (int i = 0; i <= 4; i++)
        {
            decimal val = maxVal * (4 - i) / 4m;
            int y = graphRect.Y + (graphRect.Height * i) / 4;
            // Values of 1000 or more are shortened, so 2500 shows as "2.5k" and 750 shows as
            // "750".
            string valStr = val >= 1000 ? $"{val / 1000:0.#}k" : $"{val:0}";
            g.DrawString(valStr, fontLabel, textBrush, bounds.X, y - 6);
        }

        int dayCount = _daily.Count;
        // Bar width is the per-day slot minus 4, clamped to 4–32 px. With a 400 px plot and 10
        // days the slot is 40 and the bar is 32. With 200 days the slot is 2 and the bar is 4, so
        // bars overlap.
        int barWidth = Math.Max(4, Math.Min(32, graphRect.Width / Math.Max(1, dayCount) - 4));
        float barStep = (float)graphRect.Width / Math.Max(1, dayCount);

        using var barBrush = new SolidBrush(Palette[0]);
        for (int i = 0; i < dayCount; i++)
        {
            var d = _daily[i];
            float barHeight = (float)(d.Amount / maxVal * graphRect.Height);
            // Centres each bar inside its slot of width barStep.
            float x = graphRect.X + i * barStep + (barStep - barWidth) / 2f;
            float y = graphRect.Bottom - barHeight;
            g.FillRectangle(barBrush, x, y, barWidth, barHeight);

            // Labels every day when there are up to 14 days. Otherwise it labels every (dayCount /
            // 7)th day, so 30 days label days 0, 4, 8 … 28.
            if (dayCount <= 14 || i % Math.Max(1, dayCount / 7) == 0)
            {
                var label = d.Date.ToString("MM/dd", System.Globalization.CultureInfo.InvariantCulture);
                g.DrawString(label, fontLabel, textBrush, x - 4, graphRect.Bottom + 6);
            }
        }
    }

    private void DrawCategoryChart(Graphics g, Rectangle bounds)
    {
        using var fontTitle = new Font(Font.FontFamily, 10f, FontStyle.Bold);
        using var fontLabel = new Font(Font.FontFamily, 8f, FontStyle.Regular);
        using var titleBrush = new SolidBrush(Color.FromArgb(40, 50, 70));
        using var textBrush = new SolidBrush(Color.FromArgb(120, 130, 145));

        g.DrawString("CATEGORY-WISE DOCTOR SHARE", fontTitle, titleBrush, bounds.X, bounds.Y);

        // Only the eight largest categories are kept.
        var topCategories = _categories.OrderByDescending(c => c.Amount).Take(8).ToList();
        if (topCategories.Count == 0)
        {
            g.DrawString("No category accrual data available", fontLabel, textBrush, bounds.X + 20, bounds.Y + 40);
            return;
        }

        // Percentages are shares of the eight shown categories, not of all categories. The floor
        // of 1 prevents division by zero when every amount is zero.
        decimal total = Math.Max(1m, topCategories.Sum(c => c.Amount));
        int y0 = bounds.Y + 35;
        // Row height is clamped to 16–24 px. For example, a 300 px area with 8 rows gives 250 / 8
        // − 6 = 25, which is capped at 24.
        int rowH = Math.Min(24, Math.Max(16, (bounds.Height - 50) / topCategories.Count - 6));

        for (int i = 0; i < topCategories.Count; i++)
        {
            var cat = topCategories[i];
            using var barBrush = new SolidBrush(Palette[i % Palette.Length]);
            var pct = cat.Amount / total;
            var lbl = $"{cat.CategoryName} ({pct:P0})";
            var lblSize = g.MeasureString(lbl, fontLabel);

            g.DrawString(lbl, fontLabel, titleBrush, bounds.X, y0);
            // Label text gets a fixed 150 px column. The bar may use the width minus 220, which
            // leaves about 70 px after the bar for the amount text.
            int barX = bounds.X + 150;
            int maxBarW = bounds.Width - 220;
            // A bar is always at least 4 px wide, so zero-share categories stay visible.
            float w = Math.Max(4f, (float)(pct * maxBarW));
            g.FillRectangle(barBrush, barX, y0 + 2, w, rowH - 4);
            g.DrawString($"Rs. {cat.Amount:N0}", fontLabel, textBrush, barX + w + 8, y0);
            y0 += rowH + 6;

            // Stops once the next row would extend past the bottom of the area.
            if (y0 + rowH > bounds.Bottom) break;
        }
    }
}
