/*
 * Records patient refunds against a payment and winds back the doctor commission accruals tied to
 * it. It also reports doctor ledgers and balances, and pays doctors through settlements. A refund
 * reads how much of each accrual settlements have already paid, which is stored in
 * doctor_settlement_allocations. It reverses the unpaid share with a negative 'Reversed'
 * transaction row. It claws back the paid share with a negative 'DebitRecovery' adjustment.
 * Settlements write those allocation rows oldest-first, so whether a later refund reverses or
 * recovers depends on how much has been settled.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Belvirel.Data;

public sealed partial class Store
{
    /// <summary>Processes a patient cash/bank/card refund safely against reversal guards and ledger allocations.</summary>
    public PatientRefund ProcessPatientRefund(long paymentId, decimal refundAmount, string reason, string refundMethod = "Cash", string idempotencyKey = "")
    {
        // The refund amount is rounded to cents before any check, so 0.004 becomes 0 and is
        // rejected. The trimmed reason and key are the values stored and compared for idempotency.
        Require("billing.refund");
        refundAmount = Math.Round(refundAmount, 2);
        if (refundAmount <= 0) throw new LabException("Refund amount must be greater than zero.");
        reason = reason.Trim();
        if (string.IsNullOrWhiteSpace(reason)) throw new LabException("A reason is required to process a refund.");
        idempotencyKey = idempotencyKey.Trim();
        if (string.IsNullOrWhiteSpace(idempotencyKey)) throw new LabException("An idempotency key is required to process a refund.");

        // Every read and write below shares this transaction, so the refund, its reversals, its
        // debit recoveries and its audit entry commit together.
        using var s = Db.Begin();
        var pmt = s.Query("SELECT order_id, amount, method, paid_at FROM payments WHERE id = $id", r => (
            OrderId: r.Long("order_id"),
            Amount: r.Money("amount"),
            Method: r.Str("method"),
            PaidAt: r.Date("paid_at")), ("$id", paymentId)).FirstOrDefault();
        // A missing payment yields a default tuple, so OrderId 0 means "not found".
        if (pmt.OrderId == 0) throw new LabException("Payment record not found.");

        // Check idempotency
        var existing = s.Query(
            "SELECT pr.*, o.order_no\nFROM patient_refunds pr\nJOIN orders o ON o.id = pr.order_id\nWHERE pr.payment_id = $pmt AND pr.idempotency_key = $key",
            MapPatientRefund, ("$pmt", paymentId), ("$key", idempotencyKey)).FirstOrDefault();
        // A replay with the same key must match the stored amount exactly, the method ignoring
        // case and the reason ordinally. Only then is the stored refund returned, with no new rows
        // written. This check runs before the balance check, so a replay still succeeds after the
        // payment has been fully refunded.
        if (existing != null)
        {
            if (existing.Amount != refundAmount) throw new LabException($"Idempotency conflict: A refund with key '{idempotencyKey}' already exists for this payment with amount {Money(existing.Amount)}.");
            if (!string.Equals(existing.Method, refundMethod, StringComparison.OrdinalIgnoreCase)) throw new LabException($"Idempotency conflict: A refund with key '{idempotencyKey}' already exists for this payment with method '{existing.Method}'.");
            if (!string.Equals(existing.Reason, reason, StringComparison.Ordinal)) throw new LabException($"Idempotency conflict: A refund with key '{idempotencyKey}' already exists for this payment with a different reason.");
            return existing;
        }

        // Sums every earlier refund on this payment. For example, a 1000 payment with 600 already
        // refunded leaves 400 refundable.
        var existingRefunded = Math.Round((decimal)s.Scalar<double>("SELECT COALESCE(SUM(amount), 0) FROM patient_refunds WHERE payment_id = $id", ("$id", paymentId)), 2);
        var maxRefundable = pmt.Amount - existingRefunded;
        if (refundAmount > maxRefundable)
            throw new LabException($"The maximum refundable balance for this payment is {Money(maxRefundable)}.");

        // First() throws if the order row is absent. The order number is used only in the audit
        // text and the returned refund.
        var ord = s.Query("SELECT order_no, order_date FROM orders WHERE id = $id", r => (OrderNo: r.Str("order_no"), Date: r.Date("order_date")), ("$id", pmt.OrderId)).First();

        var now = DateTime.Now;
        var user = _user?.Username ?? "admin";

        // Generate sequence number
        var refundNo = NextCode(s, "seq_prfd", n => $"PRFD-{now:yyyy}-{n:D5}", "patient_refunds", "refund_no");

        // Insert patient refund
        long refundId;
        // A unique-constraint failure (SQLite code 19) on the idempotency key means another caller
        // inserted the same key first.
        try
        {
            s.Exec("INSERT INTO patient_refunds(refund_no, order_id, payment_id, idempotency_key, refund_date, amount, method, reason, user_name, created_at)\nVALUES($no, $ord, $pmt, $key, $rdate, $amt, $mth, $rsn, $usr, $now)",
                ("$no", refundNo), ("$ord", pmt.OrderId), ("$pmt", paymentId), ("$key", idempotencyKey), ("$rdate", now), ("$amt", (double)refundAmount), ("$mth", refundMethod), ("$rsn", reason), ("$usr", user), ("$now", now));
            refundId = s.LastId();
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 19 && (ex.Message.Contains("uq_refund_idempotency") || ex.Message.Contains("idempotency_key")))
        {
            // Concurrent race: check inserted key in a separate connection snapshot
            using var rs = Db.Read();
            // The lookup uses a separate read connection so it can see the row committed by the
            // other caller. If that row matches, it is returned like a normal replay. If no row is
            // found, the original exception is rethrown.
            var raceExisting = rs.Query("SELECT pr.*, o.order_no\nFROM patient_refunds pr\nJOIN orders o ON o.id = pr.order_id\nWHERE pr.payment_id = $pmt AND pr.idempotency_key = $key",
                MapPatientRefund, ("$pmt", paymentId), ("$key", idempotencyKey)).FirstOrDefault();
            if (raceExisting != null)
            {
                if (raceExisting.Amount != refundAmount) throw new LabException($"Idempotency conflict: A refund with key '{idempotencyKey}' already exists for this payment with amount {Money(raceExisting.Amount)}.");
                if (!string.Equals(raceExisting.Method, refundMethod, StringComparison.OrdinalIgnoreCase)) throw new LabException($"Idempotency conflict: A refund with key '{idempotencyKey}' already exists for this payment with method '{raceExisting.Method}'.");
                if (!string.Equals(raceExisting.Reason, reason, StringComparison.Ordinal)) throw new LabException($"Idempotency conflict: A refund with key '{idempotencyKey}' already exists for this payment with a different reason.");
                return raceExisting;
            }
            throw;
        }

        // Process proportional accrual reversals and debit recoveries for settled accruals
        var activeAccruals = s.Query(
            "SELECT t.*, d.name AS doctor_name, o.order_no, c.name AS category_name,\n       (SELECT COALESCE(SUM(dsa.allocated_amount), 0) FROM doctor_settlement_allocations dsa WHERE dsa.transaction_id = t.id) AS settled_amount\nFROM doctor_financial_transactions t\nJOIN doctors d ON d.id = t.doctor_id\nJOIN orders o ON o.id = t.order_id\nJOIN categories c ON c.id = t.category_id\nWHERE t.payment_id = $pmt AND t.status = 'Accrued' AND t.reversal_ref_id IS NULL",
            MapTransaction, ("$pmt", paymentId));

        // Only original accruals are selected: reversal rows carry status 'Reversed' and a
        // reversal_ref_id. The original keeps status 'Accrued', so every later partial refund
        // finds it again.
        if (activeAccruals.Count > 0)
        {
            // The ratio is taken against the original payment, not the remaining balance. A refund
            // of 250 on a 1000 payment reverses 25% of each accrual. A refund that takes the whole
            // remaining balance is treated as full.
            bool isFullRefund = (refundAmount == maxRefundable);
            decimal ratio = refundAmount / pmt.Amount;

            // All running totals are re-read per accrual inside the transaction, so earlier
            // refunds and settlements on the same line are accounted for.
            foreach (var tRow in activeAccruals)
            {
                // Calculate completely dynamic multi-refund queries
                var settledAmt = Math.Round((decimal)s.Scalar<double>("SELECT COALESCE(SUM(allocated_amount), 0) FROM doctor_settlement_allocations WHERE transaction_id = $id", ("$id", tRow.Id)), 2);
                // Reversal rows store negative amounts, so the sums are turned positive with
                // Math.Abs.
                var refundedElig = Math.Abs(Math.Round((decimal)s.Scalar<double>("SELECT COALESCE(SUM(eligible_collected), 0) FROM doctor_financial_transactions WHERE reversal_ref_id = $id", ("$id", tRow.Id)), 2));
                var refundedPayable = Math.Abs(Math.Round((decimal)s.Scalar<double>("SELECT COALESCE(SUM(calculated_payable), 0) FROM doctor_financial_transactions WHERE reversal_ref_id = $id", ("$id", tRow.Id)), 2));
                // Recoveries are linked to this accrual only through its transaction number
                // appearing in the adjustment reason text.
                var recoveredDebit = Math.Abs(Math.Round((decimal)s.Scalar<double>("SELECT COALESCE(SUM(amount), 0) FROM doctor_adjustments WHERE kind = 'DebitRecovery' AND reason LIKE $pat", ("$pat", $"%{tRow.TransactionNo}%")), 2));

                // A full refund reverses whatever is left, which absorbs earlier rounding residue.
                // With 100 eligible and two 1/3 refunds reversing 33.33 each, the last refund
                // reverses 33.34. Payable leftovers also subtract debit already recovered, because
                // recovered amounts never appear in reversal rows.
                decimal allocEligToReverse = isFullRefund ? Math.Max(0, tRow.EligibleCollected - refundedElig) : Math.Round(tRow.EligibleCollected * ratio, 2);
                decimal allocPayableToReverse = isFullRefund ? Math.Max(0, tRow.CalculatedPayable - (refundedPayable + recoveredDebit)) : Math.Round(tRow.CalculatedPayable * ratio, 2);

                // Nothing remains to reverse on this accrual, so no zero-value rows are written.
                if (allocEligToReverse <= 0 && allocPayableToReverse <= 0) continue;

                // Compute safe reversal split (unsettled accrual balance vs debit recovery)
                decimal unsettledAvailable = Math.Max(0, tRow.CalculatedPayable - settledAmt - refundedPayable);
                // The reversal can take only the part of the payable that is neither settled nor
                // already reversed. Example for a full refund: payable 200, settled 150, nothing
                // reversed gives unsettled 50. That yields toReverse 50, toRecover 150 and
                // recoverable min(150, 150) = 150.
                decimal toReverse = Math.Min(allocPayableToReverse, unsettledAvailable);
                decimal toRecover = Math.Max(0, settledAmt - recoveredDebit);
                // Recovery covers only the portion the unsettled balance could not absorb, capped
                // at settled money not yet recovered.
                decimal recoverable = Math.Min(allocPayableToReverse - toReverse, toRecover);

                // The reversal copies the original line's descriptive fields. It stores negative
                // eligible and payable amounts and points back through reversal_ref_id, so later
                // refunds can sum it.
                var revTxnNo = NextCode(s, "seq_dftx", n => $"DFTX-{now:yyyy}-{n:D5}", "doctor_financial_transactions", "transaction_no");

                // Insert reversed doctor_financial_transactions record
                s.Exec("INSERT INTO doctor_financial_transactions(\n    transaction_no, doctor_id, order_id, order_line_id, payment_id, refund_id, category_id,\n    test_code, test_name, order_date, payment_date, gross_line_amount, allocated_discount,\n    net_line_amount, eligible_collected, applied_rate_percent, rate_id, calculated_payable,\n    status, reversal_ref_id, reversal_reason, created_at\n) VALUES(\n    $txn, $doc, $ord, $line, $pmt, $rfId, $cat,\n    $code, $name, $odate, $pdate, $gross, $disc,\n    $net, $elig, $rate, $rateId, $pay,\n    'Reversed', $origId, $rsn, $now\n)",
                    ("$txn", revTxnNo), ("$doc", tRow.DoctorId), ("$ord", tRow.OrderId), ("$line", tRow.OrderLineId), ("$pmt", paymentId), ("$rfId", refundId), ("$cat", tRow.CategoryId),
                    ("$code", tRow.TestCode), ("$name", tRow.TestName), ("$odate", tRow.OrderDate), ("$pdate", now),
                    ("$gross", (double)tRow.GrossLineAmount), ("$disc", (double)tRow.AllocatedDiscount), ("$net", (double)tRow.NetLineAmount),
                    ("$elig", -(double)allocEligToReverse), ("$rate", (double)tRow.AppliedRatePercent), ("$rateId", tRow.RateId),
                    ("$pay", -(double)toReverse), ("$origId", tRow.Id), ("$rsn", $"Refund {refundNo}: {reason}"), ("$now", now));

                // Generate debit adjustment if recovering settled balance
                if (recoverable > 0)
                {
                    // The debit is stored as a negative adjustment for the doctor, so it lowers
                    // the adjustment total in the balance queries. The reason embeds the original
                    // transaction number, which is what the recovered-debit lookup matches on.
                    var adjNo = NextCode(s, "seq_dadj", n => $"DADJ-{now:yyyy}-{n:D5}", "doctor_adjustments", "adjustment_no");
                    s.Exec("INSERT INTO doctor_adjustments(adjustment_no, doctor_id, at, amount, kind, reason, approved_by_user, created_at)\nVALUES($no, $doc, $at, $amt, 'DebitRecovery', $rsn, $usr, $now)",
                        ("$no", adjNo), ("$doc", tRow.DoctorId), ("$at", now), ("$amt", -(double)recoverable), ("$rsn", $"Recoverable debit: Patient refund {refundNo} on settled {tRow.TransactionNo}"), ("$usr", user), ("$now", now));
                }
            }
        }

        // The audit entry is written inside the transaction before commit. The returned refund is
        // built from local values rather than re-read.
        WriteAudit(s, "payment.refund", "payment", paymentId.ToString(CultureInfo.InvariantCulture), $"Refund {refundNo} {Money(refundAmount)} for Order {ord.OrderNo}: {reason}");
        s.Commit();
        return new PatientRefund { Id = refundId, RefundNo = refundNo, OrderId = pmt.OrderId, OrderNo = ord.OrderNo, PaymentId = paymentId, IdempotencyKey = idempotencyKey, RefundDate = now, Amount = refundAmount, Method = refundMethod, Reason = reason, UserName = user, CreatedAt = now };
    }

    /// <summary>
    /// Lets one mapper serve queries that do or do not join the doctor, order and category names.
    /// Names are compared case-insensitively, and columns are found by a linear scan.
    /// </summary>
    private static bool HasColumn(SqliteDataReader r, string name)
    {
        for (int i = 0; i < r.FieldCount; i++)
        {
            if (string.Equals(r.GetName(i), name, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Zero values for refund_id, rate_id and reversal_ref_id map to null. The joined name columns
    /// and settled_amount fall back to an empty string or 0 when the query does not select them.
    /// </summary>
    private static DoctorFinancialTransaction MapTransaction(SqliteDataReader r) => new()
    {
        Id = r.Long("id"),
        TransactionNo = r.Str("transaction_no"),
        DoctorId = r.Long("doctor_id"),
        DoctorName = HasColumn(r, "doctor_name") ? r.Str("doctor_name") : "",
        OrderId = r.Long("order_id"),
        OrderNo = HasColumn(r, "order_no") ? r.Str("order_no") : "",
        OrderLineId = r.Long("order_line_id"),
        PaymentId = r.Long("payment_id"),
        RefundId = r.Long("refund_id") == 0 ? null : r.Long("refund_id"),
        CategoryId = r.Long("category_id"),
        CategoryName = HasColumn(r, "category_name") ? r.Str("category_name") : "",
        TestCode = r.Str("test_code"),
        TestName = r.Str("test_name"),
        OrderDate = r.Date("order_date"),
        PaymentDate = r.Date("payment_date"),
        GrossLineAmount = r.Money("gross_line_amount"),
        AllocatedDiscount = r.Money("allocated_discount"),
        NetLineAmount = r.Money("net_line_amount"),
        EligibleCollected = r.Money("eligible_collected"),
        AppliedRatePercent = Math.Round((decimal)r.GetDouble(r.GetOrdinal("applied_rate_percent")), 2),
        RateId = r.Long("rate_id") == 0 ? null : r.Long("rate_id"),
        CalculatedPayable = r.Money("calculated_payable"),
        Status = r.Str("status"),
        ReversalRefId = r.Long("reversal_ref_id") == 0 ? null : r.Long("reversal_ref_id"),
        ReversalReason = r.Str("reversal_reason"),
        CreatedAt = r.Date("created_at"),
        SettledAmount = HasColumn(r, "settled_amount") ? r.Money("settled_amount") : 0m
    };

    /// <summary>Retrieves all doctor-specific financial transactions with optional filter scoping.
    /// Doctor id 0 ("All Referring Doctors") lists every doctor's, newest first.</summary>
    public List<DoctorFinancialTransaction> ListDoctorTransactions(long doctorId, DateTime? from = null, DateTime? toExclusive = null, long? categoryId = null, string status = "")
    {
        // The permission is checked on every call, including each recursive per-doctor call below.
        Require("doctor_financial.view");
        // Doctor id 0 runs the single-doctor query once per doctor from the balance list. It then
        // merges the results and re-sorts them by payment date and id, newest first.
        if (doctorId == 0)
            return [.. ListDoctorBalances().SelectMany(d => ListDoctorTransactions(d.DoctorId, from, toExclusive, categoryId, status))
                .OrderByDescending(t => t.PaymentDate).ThenByDescending(t => t.Id)];
        // A null date, a null category or an empty status disables that filter. The dates compare
        // only the calendar day, so toExclusive drops that whole day.
        using var s = Db.Read();
        return s.Query(
            "SELECT t.*, d.name AS doctor_name, o.order_no, c.name AS category_name,\n       (SELECT COALESCE(SUM(dsa.allocated_amount), 0) FROM doctor_settlement_allocations dsa WHERE dsa.transaction_id = t.id) AS settled_amount\nFROM doctor_financial_transactions t\nJOIN doctors d ON d.id = t.doctor_id\nJOIN orders o ON o.id = t.order_id\nJOIN categories c ON c.id = t.category_id\nWHERE t.doctor_id = $docId\n  AND ($from IS NULL OR date(t.payment_date) >= date($from))\n  AND ($to IS NULL OR date(t.payment_date) < date($to))\n  AND ($catId IS NULL OR t.category_id = $catId)\n  AND ($status = '' OR t.status = $status)\nORDER BY t.payment_date DESC, t.id DESC",
            MapTransaction,
            ("$docId", doctorId), ("$from", from), ("$to", toExclusive), ("$catId", categoryId), ("$status", status));
    }

    /// <summary>Retrieves an agile balance summary for a targeted doctor.</summary>
    public DoctorBalanceOverview GetDoctorBalance(long doctorId)
    {
        // A missing doctor throws rather than returning an empty overview.
        Require("doctor_financial.view");
        using var s = Db.Read();
        var overview = s.Query(
            "SELECT id, code, name, specialization, phone, active FROM doctors WHERE id = $id",
            r => new DoctorBalanceOverview
            {
                DoctorId = r.Long("id"),
                DoctorCode = r.Str("code"),
                DoctorName = r.Str("name"),
                Specialization = r.Str("specialization"),
                Phone = r.Str("phone"),
                Active = r.Bool("active")
            }, ("$id", doctorId)).FirstOrDefault() ?? throw new LabException("Doctor not found.");

        // The category count includes only rates that are both active and approved.
        overview.ApprovedCategoriesCount = s.Scalar<int>("SELECT COUNT(*) FROM doctor_category_rates WHERE doctor_id = $id AND active = 1 AND approval_status = 'Approved'", ("$id", doctorId));
        // No status filter is applied, so the negative payables on reversal rows already reduce
        // the accrued total.
        overview.TotalAccrued = Math.Round((decimal)s.Scalar<double>("SELECT COALESCE(SUM(calculated_payable), 0) FROM doctor_financial_transactions WHERE doctor_id = $id", ("$id", doctorId)), 2);
        // DebitRecovery adjustments are negative, so they reduce this total.
        overview.TotalAdjustments = Math.Round((decimal)s.Scalar<double>("SELECT COALESCE(SUM(amount), 0) FROM doctor_adjustments WHERE doctor_id = $id", ("$id", doctorId)), 2);
        overview.TotalSettled = Math.Round((decimal)s.Scalar<double>("SELECT COALESCE(SUM(total_amount), 0) FROM doctor_settlements WHERE doctor_id = $id", ("$id", doctorId)), 2);
        return overview;
    }

    /// <summary>Retrieves an agile balance summary for all directory entries.</summary>
    public List<DoctorBalanceOverview> ListDoctorBalances()
    {
        // Runs the same four aggregates as GetDoctorBalance as correlated subqueries, one row per
        // doctor, ordered by name ignoring case.
        Require("doctor_financial.view");
        using var s = Db.Read();
        return s.Query(
            "SELECT d.id, d.code, d.name, d.specialization, d.phone, d.active,\n       (SELECT COUNT(*) FROM doctor_category_rates r WHERE r.doctor_id = d.id AND r.active = 1 AND r.approval_status = 'Approved') AS approved_count,\n       (SELECT COALESCE(SUM(t.calculated_payable), 0) FROM doctor_financial_transactions t WHERE t.doctor_id = d.id) AS total_accrued,\n       (SELECT COALESCE(SUM(a.amount), 0) FROM doctor_adjustments a WHERE a.doctor_id = d.id) AS total_adj,\n       (SELECT COALESCE(SUM(s.total_amount), 0) FROM doctor_settlements s WHERE s.doctor_id = d.id) AS total_settled\nFROM doctors d\nORDER BY d.name COLLATE NOCASE",
            r => new DoctorBalanceOverview
            {
                DoctorId = r.Long("id"),
                DoctorCode = r.Str("code"),
                DoctorName = r.Str("name"),
                Specialization = r.Str("specialization"),
                Phone = r.Str("phone"),
                Active = r.Bool("active"),
                ApprovedCategoriesCount = r.Int("approved_count"),
                TotalAccrued = r.Money("total_accrued"),
                TotalAdjustments = r.Money("total_adj"),
                TotalSettled = r.Money("total_settled")
            });
    }

    /// <summary>Creates a FIFO loop targeted settlement against oldest accrued commission ledgers.</summary>
    public DoctorSettlement CreateDoctorSettlement(long doctorId, decimal amount, string paymentMethod = "Cash", string referenceNo = "", string notes = "")
    {
        // The amount is rounded to cents before the positive check.
        Require("doctor_financial.settle");
        amount = Math.Round(amount, 2);
        if (amount <= 0) throw new LabException("Settlement amount must be greater than zero.");

        using var s = Db.Begin();
        // The outstanding balance comes from GetDoctorBalance, which opens its own read connection
        // and repeats the view permission check.
        var overview = GetDoctorBalance(doctorId);
        if (amount > overview.OutstandingBalance)
            throw new LabException($"Settlement amount ({Money(amount)}) cannot exceed outstanding balance ({Money(overview.OutstandingBalance)}).");

        var now = DateTime.Now;
        var user = _user?.Username ?? "admin";
        // The settlement header is inserted before allocations, because each allocation row needs
        // its id.
        var no = NextCode(s, "seq_dset", n => $"DSET-{now:yyyy}-{n:D5}", "doctor_settlements", "settlement_no");

        s.Exec("INSERT INTO doctor_settlements(settlement_no, doctor_id, settlement_date, total_amount, payment_method, reference_no, notes, user_name, created_at)\nVALUES($no, $doc, $date, $amt, $mth, $ref, $notes, $user, $now)",
            ("$no", no), ("$doc", doctorId), ("$date", now), ("$amt", (double)amount), ("$mth", paymentMethod), ("$ref", referenceNo.Trim()), ("$notes", notes.Trim()), ("$user", user), ("$now", now));

        var settlementId = s.LastId();

        // FIFO drill down elimination of pending Accrued lines
        var accrued = s.Query(
            "SELECT t.id, t.calculated_payable,\n       (SELECT COALESCE(SUM(dsa.allocated_amount), 0) FROM doctor_settlement_allocations dsa WHERE dsa.transaction_id = t.id) AS settled\nFROM doctor_financial_transactions t\nWHERE t.doctor_id = $doc AND t.status = 'Accrued' AND t.calculated_payable > 0\nORDER BY t.payment_date ASC, t.id ASC",
            r => (Id: r.Long("id"), Payable: r.Money("calculated_payable"), Settled: r.Money("settled")),
            ("$doc", doctorId));

        decimal remainingToAlloc = amount;
        var allocations = new List<DoctorSettlementAllocation>();

        // Example: settling 300 against lines with outstanding 150 (payable 200, settled 50) then
        // 400 allocates 150 and then 150. Lines with nothing outstanding are skipped. Any amount
        // the lines cannot absorb stays unallocated while the header keeps the full total.
        foreach (var t in accrued)
        {
            if (remainingToAlloc <= 0) break;
            var outstanding = t.Payable - t.Settled;
            if (outstanding <= 0) continue;

            var alloc = Math.Min(remainingToAlloc, outstanding);
            // These allocation rows are what later refunds read as "settled". They decide whether
            // a refund reverses an accrual or raises a debit recovery.
            s.Exec("INSERT INTO doctor_settlement_allocations(settlement_id, transaction_id, adjustment_id, allocated_amount)\nVALUES($sid, $tid, NULL, $amt)",
                ("$sid", settlementId), ("$tid", t.Id), ("$amt", (double)alloc));

            allocations.Add(new DoctorSettlementAllocation
            {
                SettlementId = settlementId,
                TransactionId = t.Id,
                AllocatedAmount = alloc
            });

            remainingToAlloc -= alloc;
        }

        // The audit entry and all allocations commit with the header as one transaction.
        WriteAudit(s, "doctor_settle.create", "doctor_settlement", settlementId.ToString(CultureInfo.InvariantCulture), $"Settlement {no} {Money(amount)} for Doctor {overview.DoctorName}");
        s.Commit();

        // The returned allocations come from the in-memory list, so their ids are not set.
        return new DoctorSettlement
        {
            Id = settlementId,
            SettlementNo = no,
            DoctorId = doctorId,
            DoctorName = overview.DoctorName,
            SettlementDate = now,
            TotalAmount = amount,
            PaymentMethod = paymentMethod,
            ReferenceNo = referenceNo,
            Notes = notes,
            UserName = user,
            CreatedAt = now,
            Allocations = allocations
        };
    }

    /// <summary>Lists historical settlements targeting a verified doctor, newest first.</summary>
    public List<DoctorSettlement> ListDoctorSettlements(long doctorId)
    {
        // Returns headers only, without their allocations, ordered newest first by date and then
        // id.
        Require("doctor_financial.view");
        using var s = Db.Read();
        return s.Query(
            "SELECT s.*, d.name AS doctor_name\nFROM doctor_settlements s\nJOIN doctors d ON d.id = s.doctor_id\nWHERE s.doctor_id = $docId\nORDER BY s.settlement_date DESC, s.id DESC",
            r => new DoctorSettlement
            {
                Id = r.Long("id"),
                SettlementNo = r.Str("settlement_no"),
                DoctorId = r.Long("doctor_id"),
                DoctorName = r.Str("doctor_name"),
                SettlementDate = r.Date("settlement_date"),
                TotalAmount = r.Money("total_amount"),
                PaymentMethod = r.Str("payment_method"),
                ReferenceNo = r.Str("reference_no"),
                Notes = r.Str("notes"),
                UserName = r.Str("user_name"),
                CreatedAt = r.Date("created_at")
            },
            ("$docId", doctorId));
    }
}
