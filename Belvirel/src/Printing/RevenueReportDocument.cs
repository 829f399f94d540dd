/*
 * Lays out a revenue report for one period. The page top holds a title, a two-column info box of
 * counts and money figures, and the table column headings. Build then returns blocks in print
 * order: one row per test item, a totals block, and optionally a category summary with a donut
 * chart and a daily breakdown. Each block pairs a height function with a draw callback that
 * receives its rectangle. The column fraction constants feed both the Columns headings and the row
 * cells, which keeps values aligned under their headings.
 */
using System.Drawing;

namespace Belvirel.Printing;

/// <summary>
/// Laboratory revenue & income report (A4, repeats headers across pages).
/// </summary>
internal sealed class RevenueReportDocument : LabDocument
{
    // Table bounds as a fraction of content width
    private const float NoTo = 0.05f, CodeTo = 0.17f, NameTo = 0.53f, CatTo = 0.71f, QtyTo = 0.78f, PriceTo = 0.88f;

    private readonly Data.RevenueReportData _data;

    public RevenueReportDocument(LabInfo lab, Data.RevenueReportData data)
        : base(lab, $"Revenue Report - {data.PeriodDescription}")
    {
        _data = data;
    }

    /// <summary>
    /// DateTime.Now is read each time this property is read; the info box reads the clock
    /// separately.
    /// </summary>
    protected override string? FooterNote =>
        $"CyneDex BELVIREL Laboratory Revenue & Income Report • Period: {_data.PeriodDescription} • Generated: {DateTime.Now:dd-MMM-yyyy HH:mm}";

    protected override float DrawPageTop(Graphics g, RectangleF area, float y)
    {
        y = DrawTitle(g, area, y, "LABORATORY REVENUE & INCOME REPORT");

        // The left column holds counts and the generation time, and the right column holds money;
        // the Collected line also carries the balance due in brackets.
        y = DrawInfoBox(g, area, y,
            new[] {
                ("Period", _data.PeriodDescription),
                ("Generated", DateTime.Now.ToString("dd-MMM-yyyy hh:mm tt", System.Globalization.CultureInfo.InvariantCulture)),
                ("Orders", _data.TotalOrders.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                ("Tests Count", _data.TotalTests.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            },
            new[] {
                ("Gross Billed", Lab.Money(_data.GrossBilled)),
                ("Discount", Lab.Money(_data.TotalDiscount)),
                ("Net Revenue", Lab.Money(_data.NetBilled)),
                ("Collected", Lab.Money(_data.TotalCollected) + "  (Due: " + Lab.Money(_data.BalanceDue) + ")"),
            });

        return DrawColumnHeads(g, area, y, Columns);
    }

    protected override List<Block> Build()
    {
        var blocks = new List<Block>();

        // 1. Tests Table Rows
        for (var i = 0; i < _data.TestItems.Count; i++)
        {
            var item = _data.TestItems[i];
            // The serial number counts from 1 in list order and uses invariant culture, so its
            // digits do not vary with the system locale.
            var sno = (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Each row has a fixed 18.5 height whatever graphics or width are passed in; the draw
            // callback captures item and sno from this iteration.
            blocks.Add(new Block(
                (_, _) => 18.5f,
                (g, r) =>
                {
                    // Text starts 2 units below the row top, and each Cell call uses the same
                    // fraction pair as its matching Columns heading.
                    var h = r.Height; var ty = r.Top + 2;
                    g.DrawString(sno, FBody, TextBrush, Cell(r, ty, h, 0f, NoTo));
                    g.DrawString(item.Code, FSmallBold, TextBrush, Cell(r, ty, h, NoTo, CodeTo));
                    g.DrawString(item.Name, FBody, TextBrush, Cell(r, ty, h, CodeTo, NameTo));
                    g.DrawString(item.Category, FSmall, MutedBrush, Cell(r, ty, h, NameTo, CatTo));
                    // Count, unit price and total are right-aligned with Far, matching the Right
                    // flag on their headings.
                    g.DrawString(item.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), FBody, TextBrush, Cell(r, ty, h, CatTo, QtyTo), Far);
                    g.DrawString(Lab.Money(item.UnitPrice), FSmall, MutedBrush, Cell(r, ty, h, QtyTo, PriceTo), Far);
                    g.DrawString(Lab.Money(item.TotalRevenue), FBold, TextBrush, Cell(r, ty, h, PriceTo, 1f), Far);
                    // The hairline sits half a unit above the bottom edge, so it stays inside this
                    // row's rectangle.
                    g.DrawLine(HairPen, r.Left, r.Bottom - 0.5f, r.Right, r.Bottom - 0.5f);
                }));
        }

        // 2. Totals row block
        blocks.Add(TotalsBlock());

        // 3. Summary by Category (Pie chart breakdown)
        if (_data.CategoryItems.Count > 0)
        {
            // The block is skipped when there are no categories, so no empty heading is printed.
            blocks.Add(CategorySummaryBlock());
        }

        // 4. Daily Trends breakdown
        if (_data.DailyTrends.Count > 1)
        {
            // The block is added only with two or more days, so a single-day period prints no
            // daily breakdown.
            blocks.Add(DailyTrendsBlock());
        }

        return blocks;
    }

    private Block TotalsBlock()
    {
        var rows = new List<(string Label, string Value, bool Bold)>
        {
            ("Total Tests Performed", _data.TotalTests.ToString(System.Globalization.CultureInfo.InvariantCulture), false),
            ("Gross Billed", Lab.Money(_data.GrossBilled), false),
        };
        // The discount line appears only for a positive discount and is shown with a leading
        // minus.
        if (_data.TotalDiscount > 0m) rows.Add(("Total Discounts", "- " + Lab.Money(_data.TotalDiscount), false));
        rows.Add(("Net Revenue", Lab.Money(_data.NetBilled), true));
        rows.Add(("Amount Collected", Lab.Money(_data.TotalCollected), false));
        rows.Add(("Outstanding Balance Due", Lab.Money(_data.BalanceDue), true));

        return TotalsBlock(rows);
    }

    private Block CategorySummaryBlock()
    {
        var categories = _data.CategoryItems;
        const float pieSquareSize = 95f;
        float pieHeight = pieSquareSize;
        // Height is a 28 heading, 17 per category and 10 padding, but never less than the 95
        // reserved for the pie. For example, 2 categories give 72, so 95 is used; 5 categories
        // give 123.
        float rowsHeight = 28f + categories.Count * 17f + 10f;
        var h = Math.Max(rowsHeight, pieHeight);

        return new Block((_, _) => h, (g, r) =>
        {
            var y = r.Top + 8f;
            g.FillRectangle(BoxBrush, r.Left, y, r.Width, 20f);
            g.DrawString("DEPARTMENT / CATEGORY REVENUE SUMMARY", FSmallBold, NavyBrush, r.Left + 6f, y + 3.5f);
            y += 23f;

            // The table takes 72% of the width and the pie gets the rest minus an 8 gap; a
            // 500-wide area gives 360 and 132.
            float table_w = r.Width * 0.72f;
            float pie_w = r.Width - table_w - 8f;

            // Draw category rows
            float startY = y;
            // Long category names are cut with an ellipsis on one line, so they do not run into
            // the tests column at 48% of the table width.
            using var ellipsis = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
            const float colName = 0.46f, colTests = 0.48f, colPct = 0.68f; // fractions of table_w
            foreach (var cat in categories)
            {
                var rowR = new RectangleF(r.Left + 10, startY, table_w - 20, 17f);
                var nameCell = new RectangleF(rowR.Left, startY + 1f, table_w * colName, 17f);
                g.DrawString(cat.Category, FBody, TextBrush, nameCell, ellipsis);
                g.DrawString(cat.TestCount + " tests", FSmall, MutedBrush, rowR.Left + table_w * colTests, startY + 2);
                g.DrawString($"{cat.PercentOfTotal:F1}%", FSmall, MutedBrush, rowR.Left + table_w * colPct, startY + 2);
                g.DrawString(Lab.Money(cat.TotalRevenue), FBold, TextBrush, new RectangleF(rowR.Right - 90f, startY + 1f, 90f, 17f), Far);
                g.DrawLine(HairPen, rowR.Left, startY + 17 - 1f, rowR.Right, startY + 17 - 1f);
                startY += 17f;
            }

            // Draw simple pie chart
            var total = categories.Sum(c => c.TotalRevenue);
            // A zero total would divide by zero in the sweep calculation, and a pie column
            // narrower than 50 is not drawn.
            if (total > 0 && pie_w > 50)
            {
                // Size is bounded by the pie width less 16 and the block height less 36. With
                // pie_w 132 and h 95 this is min(116, 59) = 59, which passes the 40 minimum.
                float pieSize = Math.Min(pie_w - 16f, h - 36f);
                if (pieSize > 40f)
                {
                    float px = r.Left + table_w + 8f + (pie_w - pieSize) / 2f;
                    // This centres the pie horizontally in its column and vertically in the space
                    // below the 28-unit heading area.
                    float py = y + (h - 28f - pieSize) / 2f;
                    var rect = new RectangleF(px, py, pieSize, pieSize);

                    Color[] colors = {
                        Color.FromArgb(24, 90, 188),
                        Color.FromArgb(16, 150, 120),
                        Color.FromArgb(235, 125, 20),
                        Color.FromArgb(135, 55, 190),
                        Color.FromArgb(220, 50, 85),
                        Color.FromArgb(20, 160, 210),
                        Color.FromArgb(90, 175, 45),
                        Color.FromArgb(120, 130, 145)
                    };

                    // At -90 degrees the first slice begins at the top of the circle, and each
                    // later slice continues clockwise from where the previous one ended.
                    float startAngle = -90f;
                    using var delimPen = new Pen(Color.White, 1f);
                    for (int i = 0; i < categories.Count; i++)
                    {
                        // A sweep is the category's share of the summed revenue; 250 of 1000 gives
                        // 90 degrees.
                        float sweep = (float)(categories[i].TotalRevenue / total) * 360f;
                        if (sweep <= 0.2f) continue;
                        // Colour follows the category index modulo 8, so the ninth category reuses
                        // the first colour.
                        using var brush = new SolidBrush(colors[i % colors.Length]);

                        // A near-full sweep is filled as a whole ellipse instead of a pie slice
                        // and gets no white edge.
                        if (sweep >= 359.8f) g.FillEllipse(brush, rect);
                        else
                        {
                            g.FillPie(brush, rect.X, rect.Y, rect.Width, rect.Height, startAngle, sweep);
                            g.DrawPie(delimPen, rect.X, rect.Y, rect.Width, rect.Height, startAngle, sweep);
                        }
                        startAngle += sweep;
                    }

                    // Donut hole
                    float holeSize = pieSize * 0.48f;
                    // The hole is 48% of the pie diameter and is centred in it; a 59 pie gets a
                    // hole of about 28.3, inset about 15.3 on each side.
                    var holeRect = new RectangleF(px + (pieSize - holeSize) / 2f, py + (pieSize - holeSize) / 2f, holeSize, holeSize);
                    g.FillEllipse(Brushes.White, holeRect);
                    g.DrawEllipse(HairPen, holeRect);
                }
            }
        });
    }

    private Block DailyTrendsBlock()
    {
        const float rowHeight = 16f;
        // At most 31 days are listed, and the height uses the same capped list, so the drawing
        // fits the reserved space; 31 days give 28 + 31*16 + 8 = 532.
        var trends = _data.DailyTrends.Take(31).ToList();
        var h = 28f + trends.Count * rowHeight + 8f;

        return new Block((_, _) => h, (g, r) =>
        {
            var y = r.Top + 8f;
            g.FillRectangle(BoxBrush, r.Left, y, r.Width, 20f);
            g.DrawString("DAILY REVENUE BREAKDOWN", FSmallBold, NavyBrush, r.Left + 6f, y + 3.5f);
            y += 23f;

            foreach (var day in trends)
            {
                var rowR = new RectangleF(r.Left + 10, y, r.Width - 20, rowHeight);
                g.DrawString(day.Date.ToString("dd-MMM-yyyy (ddd)", System.Globalization.CultureInfo.InvariantCulture), FSmall, TextBrush, rowR.Left, y + 1);
                // These columns sit at fixed offsets of 160 and 260 from the row's left edge
                // rather than width fractions; Collected is right-aligned in the last 150.
                g.DrawString($"{day.OrderCount} orders", FSmall, MutedBrush, rowR.Left + 160, y + 1);
                g.DrawString("Billed: " + Lab.Money(day.Billed), FSmallBold, TextBrush, new RectangleF(rowR.Left + 260, y + 1, 140, rowHeight));
                g.DrawString("Collected: " + Lab.Money(day.Collected), FSmallBold, TextBrush, new RectangleF(rowR.Right - 150, y + 1, 150, rowHeight), Far);
                g.DrawLine(HairPen, rowR.Left, y + rowHeight - 1f, rowR.Right, y + rowHeight - 1f);
                y += rowHeight;
            }
        });
    }

    // Columns: header text, left fraction, right fraction, right-aligned
    private static readonly (string Header, float From, float To, bool Right)[]
        Columns =
        {
            ("#", 0f, NoTo, false),
            ("CODE", NoTo, CodeTo, false),
            ("TEST / SERVICE NAME", CodeTo, NameTo, false),
            ("CATEGORY", NameTo, CatTo, false),
            ("QTY", CatTo, QtyTo, true),
            ("PRICE", QtyTo, PriceTo, true),
            ("TOTAL BILLED", PriceTo, 1f, true),
        };
}
