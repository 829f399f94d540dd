/*
 * Prints one doctor's commission statement as a sequence of blocks. The constructor stores the
 * doctor, the all-time balance, the period's ledger entries and a period label. DrawPageTop draws
 * the title, the two-column info box and the column heads, and returns the y below them. Build
 * then lays out one fixed-height row per entry (or a placeholder when there are none), followed by
 * a period totals band and the all-time balance box. Every cell is placed with the same column
 * fractions, so the heads, rows and totals stay aligned.
 */
using System.Globalization;
using Belvirel.Data;

namespace Belvirel.Printing;

/// <summary>
/// A referring doctor's statement of account (A4): the doctor, the period, one row per commission
/// ledger entry of the period, the period's totals, then the doctor's all-time balance.
/// </summary>
internal sealed class DoctorStatementDocument : LabDocument
{
    // Column bounds as fractions of the content width.
    private const float DateTo = 0.14f, RefTo = 0.34f, TestTo = 0.56f, GrossTo = 0.71f, EligTo = 0.86f;
    private const float RowHeight = 32f;

    /// <summary>
    /// Header positions come from these tuples, and Build and PeriodTotalsBlock reuse the same
    /// constants, so moving a bound moves the head and its cells together. Right marks the amount
    /// columns.
    /// </summary>
    private static readonly (string Title, float From, float To, bool Right)[] Columns =
    {
        ("DATE", 0f, DateTo, false),
        ("TXN / ORDER", DateTo, RefTo, false),
        ("TEST / CATEGORY", RefTo, TestTo, false),
        ("GROSS", TestTo, GrossTo, true),
        ("ELIGIBLE", GrossTo, EligTo, true),
        ("PAYABLE", EligTo, 1f, true),
    };

    /// <summary>
    /// Cells never wrap; text too long for its column is cut with an ellipsis so it cannot spill
    /// into the next column.
    /// </summary>
    private static readonly StringFormat OneLine = new() { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };

    private readonly Doctor _doctor;
    private readonly DoctorBalanceOverview _balance;
    private readonly List<DoctorFinancialTransaction> _txns;
    private readonly string _period;

    public DoctorStatementDocument(LabInfo lab, Doctor doctor, DoctorBalanceOverview balance, List<DoctorFinancialTransaction> txns, string period)
        : base(lab, "Doctor Statement - " + doctor.Name)
    {
        _doctor = doctor;
        _balance = balance;
        _txns = txns;
        _period = period;
    }

    protected override string FooterNote =>
        $"Statement of Account • {_doctor.Name} • Period: {_period}";

    protected override float DrawPageTop(Graphics g, RectangleF area, float y)
    {
        y = DrawTitle(g, area, y, "DOCTOR STATEMENT OF ACCOUNT");
        y = DrawInfoBox(g, area, y,
            new[]
            {
                ("Doctor", _doctor.Name),
                ("Code", Formats.OrDash(_doctor.Code)),
                ("Qualification", Formats.OrDash(Join(", ", _doctor.Qualification, _doctor.Specialization))),
                ("Clinic", Formats.OrDash(_doctor.ClinicHospital)),
                ("Phone", Formats.OrDash(Join(" / ", _doctor.Phone, _doctor.Email))),
            },
            new[]
            {
                ("Period", _period),
                ("Generated", Formats.Stamp(DateTime.Now)),
                ("Reg No", Formats.OrDash(_doctor.RegistrationNo)),
                ("Entries", _txns.Count.ToString(CultureInfo.InvariantCulture)),
                ("Outstanding", Lab.Money(_balance.OutstandingBalance)),
            });
        // The y returned here is where the page body starts.
        return DrawColumnHeads(g, area, y, Columns);
    }

    protected override List<Block> Build()
    {
        var blocks = new List<Block>();
        foreach (var t in _txns)
        {
            // Amounts are printed as stored: reversals carry their negative values.
            var reversed = t.Status == DoctorTransactionStatus.Reversed;
            // The refund part gets the "PRFD-" prefix only when a refund id exists; otherwise an
            // empty string is passed.
            var detail = Join(" • ", t.CategoryName, t.RefundId.HasValue ? $"Refund PRFD-{t.RefundId.Value}" : "", t.ReversalReason);
            // Each foreach iteration has its own t, so every row's draw lambda prints its own
            // entry.
            blocks.Add(new Block((_, _) => RowHeight, (g, r) =>
            {
                // line selects the text line: 0 draws at r.Top+2 and 1 at r.Top+16, each 14 high,
                // between the from and to fractions.
                void Put(string text, Font f, Brush b, int line, float from, float to, StringFormat fmt) =>
                    g.DrawString(text, f, b, Cell(r, r.Top + 2f + line * 14f, 14f, from, to), fmt);
                Put(Formats.Day(t.PaymentDate), FSmall, TextBrush, 0, 0f, DateTo, OneLine);
                Put(t.Status, FSmall, reversed ? AlertBrush : MutedBrush, 1, 0f, DateTo, OneLine);
                Put(t.TransactionNo, FSmallBold, TextBrush, 0, DateTo, RefTo, OneLine);
                Put(Formats.OrDash(t.OrderNo), FSmall, MutedBrush, 1, DateTo, RefTo, OneLine);
                Put(Formats.OrDash(t.TestName), FSmall, TextBrush, 0, RefTo, TestTo, OneLine);
                Put(detail, FSmall, MutedBrush, 1, RefTo, TestTo, OneLine);
                Put(Lab.Money(t.GrossLineAmount), FSmall, TextBrush, 0, TestTo, GrossTo, Far);
                // The discount sub-line is drawn only for a non-zero discount, so most rows leave
                // that slot blank.
                if (t.AllocatedDiscount != 0m)
                    Put("Disc " + Lab.Money(t.AllocatedDiscount), FSmall, MutedBrush, 1, TestTo, GrossTo, Far);
                Put(Lab.Money(t.EligibleCollected), FSmall, TextBrush, 0, GrossTo, EligTo, Far);
                // "0.##" drops trailing zeros: 12.5 prints "@ 12.5%" and 10 prints "@ 10%".
                Put("@ " + t.AppliedRatePercent.ToString("0.##", CultureInfo.InvariantCulture) + "%", FSmall, MutedBrush, 1, GrossTo, EligTo, Far);
                Put(Lab.Money(t.CalculatedPayable), FSmallBold, reversed ? AlertBrush : TextBrush, 0, EligTo, 1f, Far);
                g.DrawLine(HairPen, r.Left, r.Bottom - 0.5f, r.Right, r.Bottom - 0.5f);
            }));
        }
        // Without this placeholder an empty period would show only the column heads and zero
        // totals.
        if (_txns.Count == 0)
        {
            blocks.Add(new Block((_, _) => 26f, (g, r) =>
                g.DrawString("No ledger entries in this period.", FItalic, MutedBrush, new RectangleF(r.Left, r.Top + 6f, r.Width, 16f), Center)));
        }
        // Both closing blocks are added even with no entries; the totals then read zero.
        blocks.Add(PeriodTotalsBlock());
        blocks.Add(BalanceBlock());
        return blocks;
    }

    /// <summary>The period's sums, set under their columns.</summary>
    private Block PeriodTotalsBlock()
    {
        // Reversed entries are summed with their stored negative amounts, so each reversal cancels
        // the entry it reverses.
        var sums = new (decimal Sum, float From, float To)[]
        {
            (_txns.Sum(t => t.GrossLineAmount), TestTo, GrossTo),
            (_txns.Sum(t => t.EligibleCollected), GrossTo, EligTo),
            (_txns.Sum(t => t.CalculatedPayable), EligTo, 1f),
        };
        return new Block((_, _) => 26f, (g, r) =>
        {
            // The band starts 3 pixels down and is 20 high, leaving a small gap inside the
            // 26-pixel block.
            g.FillRectangle(BandBrush, r.Left, r.Top + 3f, r.Width, 20f);
            g.DrawString("PERIOD TOTALS", FSmallBold, NavyBrush, Cell(r, r.Top + 6f, 18f, 0f, TestTo));
            foreach (var (sum, from, to) in sums)
                g.DrawString(Lab.Money(sum), FSmallBold, NavyBrush, Cell(r, r.Top + 6f, 18f, from, to), Far);
        });
    }

    /// <summary>The doctor's all-time figures, in the right half like the other documents' totals.</summary>
    private Block BalanceBlock()
    {
        var rows = new (string Label, string Value, bool Bold)[]
        {
            ("Total Accrued", Lab.Money(_balance.TotalAccrued), false),
            ("Adjustments", Lab.Money(_balance.TotalAdjustments), false),
            ("Total Settled", Lab.Money(_balance.TotalSettled), false),
            ("Outstanding Balance", Lab.Money(_balance.OutstandingBalance), true),
        };
        // Fits the heading (12 + 20) and the rows, plus margin: with 4 rows, 34 + 76 + 8 = 118.
        var h = 34f + rows.Length * 19f + 8f;
        return new Block((_, _) => h, (g, r) =>
        {
            // The box starts at 52% of the width and runs to the right edge.
            var x = r.Left + r.Width * 0.52f;
            var y = r.Top + 12f;
            g.DrawString("ACCOUNT BALANCE (ALL PERIODS)", FSmallBold, NavyBrush, x + 6f, y);
            y += 20f;
            foreach (var (label, value, bold) in rows)
            {
                var rr = new RectangleF(x, y, r.Right - x, 19f);
                if (bold) g.FillRectangle(BandBrush, rr);
                var inner = new RectangleF(rr.Left + 6, rr.Top + 2.5f, rr.Width - 12, 19f);
                var brush = bold ? NavyBrush : TextBrush;
                g.DrawString(label, bold ? FBold : FBody, brush, inner);
                // Only the bold Outstanding row can turn to the alert colour, and only when that
                // balance is below zero.
                g.DrawString(value, bold ? FBold : FBody, bold && _balance.OutstandingBalance < 0m ? AlertBrush : brush, inner, Far);
                y += 19f;
            }
        });
    }
}
