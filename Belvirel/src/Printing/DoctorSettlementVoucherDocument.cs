/*
 * Lays out the printable payout voucher for one doctor settlement. The constructor only stores the
 * settlement, the doctor and the allocation rows. DrawPageTop draws the title, two info boxes and
 * the column heads above the content. Build returns the content as blocks, each a height function
 * paired with a draw action: the allocation rows (or a placeholder when there are none), then the
 * totals, the notes when not blank, and the signature lines. The fraction constants place both the
 * heads and the row cells, so the two stay lined up.
 */
using System.Globalization;
using Belvirel.Data;

namespace Belvirel.Printing;

/// <summary>
/// A payout voucher for one doctor settlement (A4): the settlement and the doctor, one row per
/// allocation it settles, the totals, any notes, then the signature lines.
/// </summary>
internal sealed class DoctorSettlementVoucherDocument : LabDocument
{
    // Column bounds as fractions of the content width.
    private const float NoTo = 0.05f, TxnTo = 0.25f, OrderTo = 0.43f, TestTo = 0.71f, PayableTo = 0.85f;

    /// <summary>
    /// From and To are fractions of the content width, so the test column spans 0.43 to 0.71, which
    /// is 28% of it. Right marks the two money columns, whose values Build draws with Far.
    /// </summary>
    private static readonly (string Title, float From, float To, bool Right)[] Columns =
    {
        ("#", 0f, NoTo, false),
        ("TRANSACTION", NoTo, TxnTo, false),
        ("ORDER", TxnTo, OrderTo, false),
        ("TEST / CATEGORY", OrderTo, TestTo, false),
        ("PAYABLE", TestTo, PayableTo, true),
        ("ALLOCATED", PayableTo, 1f, true),
    };

    /// <summary>
    /// Text drawn with this format does not wrap and is cut with an ellipsis, so a long transaction
    /// number or test name stays on its 14-high line inside its own column.
    /// </summary>
    private static readonly StringFormat OneLine = new() { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };

    private readonly DoctorSettlement _settlement;
    private readonly Doctor _doctor;
    /// <summary>
    /// These rows are passed separately because DoctorSettlement.Allocations is empty in listings
    /// and holds only ids and amounts on a new settlement, while this voucher needs the ledger
    /// details.
    /// </summary>
    private readonly List<DoctorSettlementAllocation> _allocs;

    public DoctorSettlementVoucherDocument(LabInfo lab, DoctorSettlement settlement, Doctor doctor, List<DoctorSettlementAllocation> allocs)
        : base(lab, "Settlement Voucher " + settlement.SettlementNo)
    {
        _settlement = settlement;
        _doctor = doctor;
        _allocs = allocs;
    }

    protected override string FooterNote =>
        $"Settlement Voucher {_settlement.SettlementNo} • {_doctor.Name} • Printed: {Formats.Stamp(DateTime.Now)}";

    protected override float DrawPageTop(Graphics g, RectangleF area, float y)
    {
        y = DrawTitle(g, area, y, "DOCTOR SETTLEMENT VOUCHER");
        y = DrawInfoBox(g, area, y,
            new[]
            {
                ("Paid To", _doctor.Name),
                ("Code", Formats.OrDash(_doctor.Code)),
                ("Clinic", Formats.OrDash(_doctor.ClinicHospital)),
                ("Phone", Formats.OrDash(_doctor.Phone)),
                ("Reg No", Formats.OrDash(_doctor.RegistrationNo)),
            },
            new[]
            {
                ("Voucher No", _settlement.SettlementNo),
                ("Date", Formats.Stamp(_settlement.SettlementDate)),
                ("Method", Formats.OrDash(_settlement.PaymentMethod)),
                ("Reference", Formats.OrDash(_settlement.ReferenceNo)),
                ("Amount", Lab.Money(_settlement.TotalAmount)),
            });
        return DrawColumnHeads(g, area, y, Columns);
    }

    protected override List<Block> Build()
    {
        var blocks = new List<Block>();
        for (var i = 0; i < _allocs.Count; i++)
        {
            var a = _allocs[i];
            var no = (i + 1).ToString(CultureInfo.InvariantCulture);
            // An adjustment allocation has no ledger details, only its adjustment id.
            var isTxn = a.TransactionId.HasValue;
            var reference = isTxn ? a.TransactionNo : $"Adjustment #{a.AdjustmentId}";
            blocks.Add(new Block((_, _) => 32f, (g, r) =>
            {
                void Put(string text, Font f, Brush b, int line, float from, float to, StringFormat fmt) =>
                    g.DrawString(text, f, b, Cell(r, r.Top + 2f + line * 14f, 14f, from, to), fmt);
                Put(no, FSmall, TextBrush, 0, 0f, NoTo, OneLine);
                Put(reference, FSmallBold, TextBrush, 0, NoTo, TxnTo, OneLine);
                // For an adjustment row the payable column stays blank, so only the allocated
                // amount appears among the money columns.
                if (isTxn)
                {
                    Put(Formats.Day(a.PaymentDate), FSmall, MutedBrush, 1, NoTo, TxnTo, OneLine);
                    Put(Formats.OrDash(a.OrderNo), FSmall, TextBrush, 0, TxnTo, OrderTo, OneLine);
                    Put(Formats.OrDash(a.TestName), FSmall, TextBrush, 0, OrderTo, TestTo, OneLine);
                    Put(a.CategoryName, FSmall, MutedBrush, 1, OrderTo, TestTo, OneLine);
                    Put(Lab.Money(a.CalculatedPayable), FSmall, TextBrush, 0, TestTo, PayableTo, Far);
                }
                Put(Lab.Money(a.AllocatedAmount), FSmallBold, TextBrush, 0, PayableTo, 1f, Far);
                g.DrawLine(HairPen, r.Left, r.Bottom - 0.5f, r.Right, r.Bottom - 0.5f);
            }));
        }
        // When there are no allocations, a single placeholder line stands in for the rows, and the
        // totals below still print with a count of 0.
        if (_allocs.Count == 0)
        {
            blocks.Add(new Block((_, _) => 26f, (g, r) =>
                g.DrawString("No allocations recorded for this settlement.", FItalic, MutedBrush, new RectangleF(r.Left, r.Top + 6f, r.Width, 16f), Center)));
        }
        blocks.Add(TotalsBlock());
        // Notes that are blank or only whitespace count as none, so no empty notes box is printed.
        if (_settlement.Notes.Trim().Length > 0) blocks.Add(NotesBlock());
        blocks.Add(SignatureBlock());
        return blocks;
    }

    private Block TotalsBlock()
    {
        // Total Allocated sums the rows passed in, while Amount Paid is the settlement's own
        // total, so both figures appear for comparison.
        var rows = new (string Label, string Value, bool Bold)[]
        {
            ("Allocations", _allocs.Count.ToString(CultureInfo.InvariantCulture), false),
            ("Total Allocated", Lab.Money(_allocs.Sum(a => a.AllocatedAmount)), false),
            ("Amount Paid", Lab.Money(_settlement.TotalAmount), true),
        };
        return TotalsBlock(rows);
    }

    private Block NotesBlock()
    {
        var text = _settlement.Notes.Trim();
        // The height is 30 plus the text measured 12 narrower than the block. The text starts 28
        // down, below the 20-high heading band, with 6 of margin on each side.
        return new Block(
            (g, w) => 30f + g.MeasureString(text, FSmall, (int)w - 12).Height,
            (g, r) =>
            {
                g.FillRectangle(BoxBrush, r.Left, r.Top + 6f, r.Width, 20f);
                g.DrawString("NOTES", FSmallBold, NavyBrush, r.Left + 6f, r.Top + 9.5f);
                DrawWrapped(g, text, FSmall, TextBrush, r.Left + 6f, r.Top + 28f, r.Width - 12f);
            });
    }

    /// <summary>Disbursed-by and received-by lines; the disbursing user's name goes under the first.</summary>
    private Block SignatureBlock() => new((_, _) => 84f, (g, r) =>
    {
        // Each signature line takes 38% of the width, one at each edge. The lines sit 30 above the
        // bottom of the 84-high block, and their labels start 4 below them.
        var w = r.Width * 0.38f;
        var lineY = r.Bottom - 30f;
        var left = new RectangleF(r.Left, lineY + 4f, w, 14f);
        var right = new RectangleF(r.Right - w, lineY + 4f, w, 14f);
        g.DrawLine(Pens.DimGray, left.Left, lineY, left.Right, lineY);
        g.DrawLine(Pens.DimGray, right.Left, lineY, right.Right, lineY);
        // With an empty user name the label reads just "Disbursed By", without a colon.
        g.DrawString("Disbursed By" + (_settlement.UserName.Length > 0 ? ": " + _settlement.UserName : ""), FSmallBold, TextBrush, left, Center);
        g.DrawString("Received By: " + _doctor.Name, FSmallBold, TextBrush, right, Center);
    });
}
