
/*
 * Turns one payment on an order into accrued payable rows for the order's doctor. It reads the
 * order, its lines and the payment, then splits the order discount across lines by price. It
 * splits the payment across lines by net amount, and then splits each line's share into category
 * slices. Every split rounds each part to cents and adds the leftover to the largest part, so the
 * parts sum exactly. Each slice with a positive amount gets the approved rate in force on the
 * payment date and is inserted as one 'Accrued' transaction. A reader mapper for patient refund
 * rows sits alongside.
 */
namespace Belvirel.Data;

public sealed partial class Store
{
    /// <summary>
    /// At several checks the method returns without writing anything and without telling the caller
    /// why. On a full run it inserts one row per positive category slice across all lines.
    /// </summary>
    public void ProcessPaymentForDoctorFinancials(Session s, long orderId, long paymentId, DateTime paymentDate)
    {
        // An order with a NULL doctor_id reads as 0 and ends the method here.
        long doctorId = s.Scalar<long?>("SELECT doctor_id FROM orders WHERE id = $id",
            ("$id", orderId)) ?? 0L;
        if (doctorId == 0L) return;
        var doc = s.Query<(long Id, string Name)>("SELECT id, name FROM doctors WHERE id = $id AND active = 1",
            r => (r.Long("id"), r.Str("name")), ("$id", doctorId)).FirstOrDefault();
        // The default tuple has Id 0, so a missing or inactive doctor stops processing.
        if (doc.Id == 0L) return;
        var ord = s.Query<(string No, DateTime Date, decimal Disc)>(
            "SELECT order_no, order_date, discount FROM orders WHERE id = $id",
            r => (r.Str("order_no"), r.Date("order_date"), r.Money("discount")), ("$id", orderId)).FirstOrDefault();
        if (ord.No.Length == 0) return;
        var lines = s.Query<(long Id, string Kind, long RefId, string Code, string Name, decimal Price)>(
            "SELECT id, kind, ref_id, code, name, price FROM order_lines WHERE order_id = $id",
            r => (r.Long("id"), r.Str("kind"), r.Long("ref_id"), r.Str("code"), r.Str("name"), r.Money("price")),
            ("$id", orderId)).ToList();
        if (lines.Count == 0) return;
        decimal orderGross = lines.Sum(l => l.Price);
        decimal orderDiscount = ord.Disc;
        // Net is clamped at zero, so a discount at or above gross stops processing instead of
        // giving negative amounts.
        decimal orderNet = Math.Max(0m, orderGross - orderDiscount);
        if (orderNet <= 0m) return;
        // The stored amount is read as a double and rounded to cents, for example 33.333 becomes
        // 33.33.
        decimal pmtAmount = Math.Round((decimal)s.Scalar<double>("SELECT amount FROM payments WHERE id = $id",
            ("$id", paymentId)), 2);
        if (pmtAmount <= 0m) return;
        // Per-line discount allocation: proportional to gross, largest-remainder rounding for cent exactness.
        var discAlloc = new Dictionary<long, decimal>();
        var lineNets = new Dictionary<long, decimal>();
        decimal allocatedSoFar = 0m;
        foreach (var l in lines)
        {
            // Example: three lines of 100 with a discount of 10 give 3.33 each, which totals 9.99.
            // The 0.01 left over is handled below.
            decimal share = orderGross > 0m ? Math.Round(orderDiscount * (l.Price / orderGross), 2) : 0m;
            discAlloc[l.Id] = share;
            allocatedSoFar += share;
        }
        decimal rem = orderDiscount - allocatedSoFar;
        if (rem != 0m)
        {
            // OrderByDescending is stable, so among lines with equal prices the first one returned
            // by the query takes the remainder.
            var biggest = lines.OrderByDescending(l => l.Price).First();
            discAlloc[biggest.Id] += rem;
        }
        // These nets sum to gross minus discount, which equals orderNet whenever the discount does
        // not exceed gross.
        foreach (var l in lines) lineNets[l.Id] = l.Price - discAlloc[l.Id];
        // Per-line collected-amount allocation, proportional to each line's net over the order net.
        var eligPayAlloc = new Dictionary<long, decimal>();
        decimal eligAllocSoFar = 0m;
        foreach (var l in lines)
        {
            // Example: nets 60 and 30 (orderNet 90) with a payment of 50 give 33.33 and 16.67,
            // which sum to 50.00. The payment is not capped at orderNet.
            decimal pay = orderNet > 0m ? Math.Round(pmtAmount * (lineNets[l.Id] / orderNet), 2) : 0m;
            eligPayAlloc[l.Id] = pay;
            eligAllocSoFar += pay;
        }
        decimal eligRem = pmtAmount - eligAllocSoFar;
        if (eligRem != 0m)
        {
            // The leftover can be negative, and then it lowers the share of the line with the
            // largest net.
            var biggest = lines.OrderByDescending(l => lineNets[l.Id]).First();
            eligPayAlloc[biggest.Id] += eligRem;
        }
        // One timestamp is taken so that all rows written by this call share the same created_at.
        var now = DateTime.Now;
        foreach (var l in lines)
        {
            decimal eligForLine = eligPayAlloc[l.Id];
            // A line whose share is zero or negative produces no transaction.
            if (eligForLine <= 0m) continue;
            // Resolve the effective category (and code/name to record) for this accrual slice.
            var categorySlices = new List<(long CatId, string CatName, string Code, string Name, decimal EligibleAmount)>();
            // Kind "T" means RefId is a test id. Any other kind is read as a package id.
            if (l.Kind == "T")
            {
                var t = s.Query<(long CatId, string CatName, string Code, string Name)>(
                    @"SELECT t.category_id, c.name AS cat_name, t.code, t.name
FROM tests t
JOIN categories c ON c.id = t.category_id
WHERE t.id = $id",
                    r => (r.Long("category_id"), r.Str("cat_name"), r.Str("code"), r.Str("name")),
                    ("$id", l.RefId)).FirstOrDefault();
                // If the test has no matching category row, the line gets no slice and its share
                // is not accrued.
                if (t.CatId > 0)
                    categorySlices.Add((t.CatId, t.CatName, t.Code, t.Name, eligForLine));
            }
            else
            {
                var comps = s.Query<(long TestId, long CatId, string CatName, string Code, string Name, decimal Price)>(
                    @"SELECT t.id, t.category_id, c.name AS cat_name, t.code, t.name, t.price
FROM package_tests pt
JOIN tests t ON t.id = pt.test_id
JOIN categories c ON c.id = t.category_id
WHERE pt.package_id = $id",
                    r => (r.Long("id"), r.Long("category_id"), r.Str("cat_name"), r.Str("code"), r.Str("name"), r.Money("price")),
                    ("$id", l.RefId)).ToList();
                // Component list prices weight the split, not the package line price.
                decimal compSum = comps.Sum(t => t.Price);
                if (compSum > 0m)
                {
                    // Largest-remainder pro-rate of the eligible amount across components, then group by category.
                    var compPays = new Dictionary<long, decimal>();
                    decimal cSoFar = 0m;
                    foreach (var c in comps)
                    {
                        // Example: 16.67 over components priced 40 and 20 gives 11.11 and 5.56,
                        // which sum to 16.67 with no leftover.
                        decimal p = Math.Round(eligForLine * (c.Price / compSum), 2);
                        compPays[c.TestId] = p;
                        cSoFar += p;
                    }
                    decimal cRem = eligForLine - cSoFar;
                    if (cRem != 0m)
                    {
                        var biggest = comps.OrderByDescending(c => c.Price).First();
                        compPays[biggest.TestId] += cRem;
                    }
                    // Component shares are summed per category. Each slice keeps the package code
                    // and appends the category name to the package name.
                    foreach (var g in comps.GroupBy(c => (c.CatId, c.CatName)))
                    {
                        decimal catAmt = g.Sum(c => compPays[c.TestId]);
                        categorySlices.Add((g.Key.CatId, g.Key.CatName, l.Code, l.Name + " [" + g.Key.CatName + "]", catAmt));
                    }
                }
                else
                {
                    // No components (package with zero-priced/no tests or a zero-sum edge): fall back to the package's
                    // own category with the package code/name. Never produces a zero-amount transaction.
                    var pk = s.Query<(long CatId, string CatName)>(
                        @"SELECT p.category_id, c.name AS cat_name
FROM packages p
LEFT JOIN categories c ON c.id = p.category_id
WHERE p.id = $id",
                        r => (r.Long("category_id"), r.Str("cat_name")),
                        ("$id", l.RefId)).FirstOrDefault();
                    // The LEFT JOIN keeps the package row even without a category. A missing
                    // package or category falls back to InternalCategoryId and the name "General".
                    categorySlices.Add((pk.CatId > 0 ? pk.CatId : InternalCategoryId, string.IsNullOrWhiteSpace(pk.CatName) ? "General" : pk.CatName,
                        l.Code, l.Name, eligForLine));
                }
            }
            foreach (var cat in categorySlices)
            {
                // Rounding can leave a category slice at zero, and such a slice is skipped.
                if (cat.EligibleAmount <= 0m) continue;
                // Resolve the rate effective at the payment date.
                var rateRow = s.Query<(long Id, decimal Pct)>(
                    @"SELECT id, rate_percent FROM doctor_category_rates
WHERE doctor_id = $docId AND category_id = $catId AND active = 1 AND approval_status = 'Approved'
  AND date($pdate) >= date(effective_from)
  AND (effective_to IS NULL OR effective_to = '' OR date($pdate) <= date(effective_to))
ORDER BY effective_from DESC LIMIT 1",
                    r => (r.Long("id"), Math.Round((decimal)r.GetDouble(1), 2)),
                    ("$docId", doctorId), ("$catId", cat.CatId), ("$pdate", paymentDate)).FirstOrDefault();
                // If no category-specific rate exists, the doctor's rate under the category named
                // 'Overall Tests' (matched case-insensitively) is tried. The same date window
                // applies, and the latest effective_from wins.
                if (rateRow.Id == 0L)
                {
                    // Overall Tests category row is the per-doctor fallback.
                    rateRow = s.Query<(long Id, decimal Pct)>(
                        @"SELECT r.id, r.rate_percent FROM doctor_category_rates r
JOIN categories c ON c.id = r.category_id
WHERE r.doctor_id = $docId AND c.name = 'Overall Tests' COLLATE NOCASE AND r.active = 1 AND r.approval_status = 'Approved'
  AND date($pdate) >= date(r.effective_from)
  AND (r.effective_to IS NULL OR r.effective_to = '' OR date($pdate) <= date(r.effective_to))
ORDER BY r.effective_from DESC LIMIT 1",
                        r => (r.Long("id"), Math.Round((decimal)r.GetDouble(1), 2)),
                        ("$docId", doctorId), ("$pdate", paymentDate)).FirstOrDefault();
                }
                // If both lookups fail, rateRow stays default and the rate is 0.
                decimal ratePct = rateRow.Pct;
                long? rateId = rateRow.Id > 0 ? rateRow.Id : null;
                // Example: 11.11 at 12.5% gives 1.38875, which rounds to 1.39. When no rate is
                // found the row is still inserted, with payable 0 and a NULL rate_id, so the
                // collected amount stays on record.
                decimal calculated = rateRow.Id > 0 ? Math.Round(cat.EligibleAmount * (ratePct / 100m), 2) : 0m;
                // The transaction number is built from the seq_dftx counter, formatted with the
                // payment date's four-digit year and a five-digit zero-padded number.
                string txnNo = NextCode(s, "seq_dftx", n => $"DFTX-{paymentDate:yyyy}-{n:D5}",
                    "doctor_financial_transactions", "transaction_no");
                // Money values are cast from decimal to double for storage. The refund columns are
                // left empty because these rows come from a payment, not a refund.
                s.Exec(@"INSERT INTO doctor_financial_transactions(
    transaction_no, doctor_id, order_id, order_line_id, payment_id, refund_id, category_id,
    test_code, test_name, order_date, payment_date, gross_line_amount, allocated_discount,
    net_line_amount, eligible_collected, applied_rate_percent, rate_id, calculated_payable,
    status, reversal_ref_id, reversal_reason, created_at
) VALUES(
    $txn, $doc, $ord, $line, $pmt, NULL, $cat,
    $code, $name, $odate, $pdate, $gross, $disc,
    $net, $elig, $rate, $rateId, $pay,
    'Accrued', NULL, '', $now
)",
                    ("$txn", txnNo), ("$doc", doctorId), ("$ord", orderId), ("$line", l.Id),
                    ("$pmt", paymentId), ("$cat", cat.CatId),
                    ("$code", cat.Code), ("$name", cat.Name), ("$odate", ord.Date),
                    ("$pdate", paymentDate), ("$gross", (double)l.Price),
                    ("$disc", (double)discAlloc[l.Id]), ("$net", (double)lineNets[l.Id]),
                    ("$elig", (double)cat.EligibleAmount), ("$rate", (double)ratePct),
                    ("$rateId", rateId), ("$pay", (double)calculated),
                    ("$now", now));
            }
        }
    }

    /// <summary>
    /// HasColumn lets queries that don't select order_no or idempotency_key still map, and those
    /// fields become empty strings.
    /// </summary>
    private static PatientRefund MapPatientRefund(Microsoft.Data.Sqlite.SqliteDataReader r)
        => new()
        {
            Id = r.Long("id"),
            RefundNo = r.Str("refund_no"),
            OrderId = r.Long("order_id"),
            OrderNo = HasColumn(r, "order_no") ? r.Str("order_no") : "",
            PaymentId = r.Long("payment_id"),
            IdempotencyKey = HasColumn(r, "idempotency_key") ? r.Str("idempotency_key") : "",
            RefundDate = r.Date("refund_date"),
            Amount = r.Money("amount"),
            Method = r.Str("method"),
            Reason = r.Str("reason"),
            UserName = r.Str("user_name"),
            CreatedAt = r.Date("created_at"),
        };
}
