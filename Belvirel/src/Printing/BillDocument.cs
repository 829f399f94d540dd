/*
 * Lays out a printed bill for one order on a lab document page. DrawPageTop draws the title, a
 * two-column patient and bill box with the bill number as barcode, and the column header. Build
 * then returns one Block per order line, a totals block, and a payments block only when payments
 * exist. Each Block pairs a height function with a draw function that receives the rectangle it
 * was given. Row cells and header use the same fractional column edges, so they line up.
 */
using System.Drawing.Drawing2D;
using Belvirel.Data;

namespace Belvirel.Printing;

/// Layout of the bill: patient and bill detail, the column header, one row per line, then the totals
/// and the payments received.
internal sealed class BillDocument : LabDocument
{
    public BillDocument(LabInfo lab, OrderDetail order)
        : base(lab, "Bill " + order.Summary.OrderNo, thermal: lab.BillTemplate == BillTemplate.Thermal80)
    {
        _order = order;
    }

    private readonly OrderDetail _order;

    protected override bool IsBillDocument => true;
    protected override string FooterNote => Lab.BillFooter;

    // Column edges; the thermal roll gives the description less room and the amount more.
    private float NoTo => Lab.IsThermalDocument ? 0.07f : 0.07f;
    private float CodeTo => Lab.IsThermalDocument ? 0.31f : 0.25f;
    private float NameTo => Lab.IsThermalDocument ? 0.72f : 0.76f;

    /// <summary>
    /// Each column spans From to To as fractions of the row width; Right marks AMOUNT for right
    /// alignment.
    /// </summary>
    private (string Name, float From, float To, bool Right)[] Columns => new[]
    {
        ("#", 0f, NoTo, false),
        ("CODE", NoTo, CodeTo, false),
        ("DESCRIPTION", CodeTo, NameTo, false),
        ("AMOUNT", NameTo, 1f, true)
    };

    protected override float DrawPageTop(Graphics g, RectangleF area, float y)
    {
        var patient = _order.Patient;
        var summary = _order.Summary;
        y = DrawTitle(g, area, y, "BILL / RECEIPT");
        y = DrawInfoBox(g, area, y, new (string, string)[]
        {
            ("Patient Name", patient.Name),
            ("Age / Gender", patient.AgeGender),
            ("Patient ID", patient.Code),
            ("Phone", Formats.OrDash(patient.Phone))
        }, new (string, string)[]
        {
            ("Bill No", summary.OrderNo),
            ("Date", Formats.Stamp(summary.Date)),
            ("Referred By", summary.DoctorDisplay),
            ("Payment", summary.PaymentStatus)
        }, barcode: summary.OrderNo);
        // The returned y is the position below the column header.
        return DrawColumnHeads(g, area, y, Columns);
    }

    protected override List<Block> Build()
    {
        var blocks = new List<Block>();
        for (var i = 0; i < _order.Lines.Count; i++)
        {
            var line = _order.Lines[i];
            var number = (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Kind "P" lines get a " (Package)" suffix before measuring, so the row height allows
            // for the longer text.
            var name = line.Kind == "P" ? line.Name + " (Package)" : line.Name;
            // Height is the description wrapped to its column width less 10, never below one line
            // of text, plus 8. For example, a 500-wide non-thermal row wraps at 0.51 × 500 − 10 =
            // 245.
            blocks.Add(new Block(
                (g, width) => Math.Max(g.MeasureString(name, FBody, (int)(width * (NameTo - CodeTo) - 10)).Height,
                                       g.MeasureString("X", FBody).Height) + 8,
                (g, r) =>
                {
                    // Text starts 4 below the row top, so the cell height shrinks by 4 to stay
                    // inside the row.
                    var cellHeight = r.Height - 4;
                    g.DrawString(number, FBody, TextBrush, Cell(r, r.Top + 4, cellHeight, 0, NoTo));
                    g.DrawString(line.Code, FBody, TextBrush, Cell(r, r.Top + 4, cellHeight, NoTo, CodeTo));
                    g.DrawString(name, FBody, TextBrush, Cell(r, r.Top + 4, cellHeight, CodeTo, NameTo));
                    g.DrawString(Lab.Money(line.Price), FBody, TextBrush, Cell(r, r.Top + 4, cellHeight, NameTo, 1), Far);
                    // The rule sits half a unit above the bottom edge so it is drawn inside this
                    // row.
                    g.DrawLine(HairPen, r.Left, r.Bottom - 0.5f, r.Right, r.Bottom - 0.5f);
                }));
        }
        blocks.Add(TotalsBlock());
        if (_order.Payments.Count > 0)
        {
            blocks.Add(PaymentsBlock());
        }
        return blocks;
    }

    private Block TotalsBlock()
    {
        var summary = _order.Summary;
        var rows = new List<(string Label, string Value, bool Strong)>
        {
            ("Subtotal", Lab.Money(summary.Subtotal), false)
        };
        // The discount row appears only when the discount is positive.
        if (summary.Discount > 0)
        {
            rows.Add(("Discount", "- " + Lab.Money(summary.Discount), false));
        }
        rows.Add(("Net Total", Lab.Money(summary.Net), true));
        rows.Add(("Paid", Lab.Money(summary.Paid), false));
        rows.Add(("Balance Due", Lab.Money(summary.Balance), true));

        // Thermal prints on plain paper, so the rows carry a rule above and below instead of shading.
        var rowHeight = Lab.IsThermalDocument ? 18f : 19f;
        // Height is rows times row height plus padding. Five non-thermal rows give 5 × 19 + 16 =
        // 111.
        return new Block(
            (_, _) => rows.Count * rowHeight + (Lab.IsThermalDocument ? 14 : 16),
            (g, r) =>
            {
                // Non-thermal totals take the right half of the row; thermal uses the full width.
                var boxLeft = Lab.IsThermalDocument ? r.Left : r.Left + r.Width * 0.5f;
                var boxWidth = r.Right - boxLeft;
                var yPos = r.Top + (Lab.IsThermalDocument ? 6 : 8);
                if (Lab.IsThermalDocument)
                {
                    g.DrawLine(HairPen, r.Left, yPos - 3, r.Right, yPos - 3);
                }
                foreach (var row in rows)
                {
                    var rowRect = new RectangleF(boxLeft, yPos, boxWidth, rowHeight);
                    // Only strong rows on non-thermal paper are shaded.
                    if (row.Strong && !Lab.IsThermalDocument)
                    {
                        g.FillRectangle(BandBrush, rowRect);
                    }
                    var font = FBody;
                    var brush = row.Strong ? NavyBrush : TextBrush;
                    var inset = Lab.IsThermalDocument ? 2f : 6f;
                    var textRect = new RectangleF(rowRect.Left + inset, rowRect.Top + (Lab.IsThermalDocument ? 1.5f : 2.5f), boxWidth - inset * 2, rowHeight);
                    g.DrawString(row.Label, font, brush, textRect);
                    // Label and value share one rectangle; Far pushes the value to the right edge.
                    g.DrawString(row.Value, font, brush, textRect, Far);
                    yPos += rowHeight;
                }
                if (Lab.IsThermalDocument)
                {
                    g.DrawLine(HairPen, r.Left, yPos + 2, r.Right, yPos + 2);
                }
            });
    }

    private Block PaymentsBlock()
    {
        // The 22 units for the heading and 14 per payment match the draw offsets below. Two
        // payments need 22 + 28 + 6 = 56.
        return new Block(
            (_, _) => 22f + _order.Payments.Count * 14f + 6,
            (g, r) =>
            {
                g.DrawString("Payments received", FSmall, NavyBrush, r.Left + 5, r.Top + 4);
                var yPos = r.Top + 22f;
                foreach (var payment in _order.Payments)
                {
                    // Time, method, amount and note go on one line, separated by a spaced dot.
                    var line = Join("   ·   ", Formats.Stamp(payment.PaidAt), payment.Method, Lab.Money(payment.Amount), payment.Note);
                    g.DrawString(line, FSmall, TextBrush, r.Left + 5, yPos);
                    yPos += 14;
                }
            });
    }
}
