/*
 * Handles the order, result and payment operations of the laboratory store. Each public method
 * checks a permission with Require, then does its writes in one Db.Begin() transaction that
 * records an audit entry and commits last. AddLine snapshots catalog tests into order_tests and
 * shares one set of test ids across calls so that an order never holds the same test twice.
 * Balances are recomputed from the order_lines and payments tables rather than taken from the
 * caller. Accrued doctor financial transactions block deleting the payment or order they belong
 * to.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Belvirel.Data;

public sealed partial class Store
{
    // ── Orders ──────────────────────────────────────────────────────────────────

    /// <summary>Permanently deletes an order and its tests, results and payments. Used from the order editor.</summary>
    public void DeleteOrder(long orderId, string? adminPin = null, string? reason = null)
    {
        // The permission check comes before any database access, so a denied user learns nothing
        // about whether the order exists.
        Require("orders.delete");

        OrderSummary? order;
        // The order is read in its own read session before the write transaction opens, and the
        // protection checks below use this read.
        using (Session r = Db.Read())
            order = r.Query("""
                SELECT o.id, o.order_no, o.order_date, o.doctor, o.doctor_id, o.discount,
                       COALESCE(o.record_state, '') AS record_state,
                       COALESCE(o.archive_reason, '') AS archive_reason,
                       COALESCE(o.archived_by, '') AS archived_by,
                       o.archived_at,
                       p.id AS patient_id, p.code AS patient_code, p.name AS patient_name,
                       (SELECT COALESCE(SUM(price), 0) FROM order_lines WHERE order_id = o.id) AS subtotal,
                       (SELECT COALESCE(SUM(amount), 0) FROM payments WHERE order_id = o.id) AS paid,
                       (SELECT COUNT(*) FROM order_tests WHERE order_id = o.id) AS test_count,
                       (SELECT COUNT(*) FROM order_tests WHERE order_id = o.id AND result IS NOT NULL) AS done_count
                FROM orders o JOIN patients p ON p.id = o.patient_id
                WHERE o.id = $id
                """, MapSummary, ("$id", orderId)).FirstOrDefault();
        if (order is null)
            throw new LabException("This order no longer exists.");
        // A completed, archived or voided order needs the Administrator role only while
        // authentication is enabled.
        if ((order.IsCompleted || order.IsArchivedOrVoided) && AuthEnabled && !IsAdminRole)
            throw new LabException("Only an Administrator can delete a completed or archived laboratory record.");
        // The PIN is checked even when authentication is off, so a protected record always needs a
        // verified Administrator PIN.
        if ((order.IsCompleted || order.IsArchivedOrVoided) && (string.IsNullOrWhiteSpace(adminPin) || !VerifyAdminDeletePin(adminPin)))
            throw new LabException("Valid Administrator Security PIN verification is required to delete a protected laboratory record.");

        using Session s = Db.Begin();
        // This check runs inside the write transaction, so an accrual and the delete are seen in
        // the same transaction.
        if (s.Scalar<long>(
            "SELECT COUNT(*) FROM doctor_financial_transactions WHERE order_id = $id AND status = 'Accrued'",
            ("$id", orderId)) > 0)
            throw new LabException("This order has accrued doctor financial transactions. Reverse or refund the associated payments before deleting this order.");
        // For example, order "A12", patient "P1001" and reason " typo " give "A12 | patient=P1001
        // (name) | reason=typo". A protected order also appends authorizedBy with the current
        // username, or "admin" when there is no user.
        string summary = $"{order.OrderNo} | patient={order.PatientCode} ({order.PatientName})" +
            (string.IsNullOrWhiteSpace(reason) ? "" : " | reason=" + reason.Trim()) +
            ((order.IsCompleted || order.IsArchivedOrVoided) ? " | authorizedBy=" + (_user?.Username ?? "admin") : "");
        s.Exec("DELETE FROM orders WHERE id = $id", ("$id", orderId));
        // The audit row is written in the same transaction as the delete, so both commit together
        // or neither does.
        WriteAudit(s, "order.delete", "order", orderId.ToString(System.Globalization.CultureInfo.InvariantCulture), summary);
        s.Commit();
    }

    /// <summary>
    /// Adds one order line and returns its price. A Kind of "T" is a single test, and any other
    /// Kind is read as a package. The caller's includedTests set is updated with every test added,
    /// so later calls for the same order can see them.
    /// </summary>
    private static decimal AddLine(Session s, long orderId, LineInput line, string gender, HashSet<long> includedTests)
    {
        string code;
        string name;
        decimal price;
        List<LabTest> tests;

        if (line.Kind == "T")
        {
            LabTest test = s.Query("SELECT t.*, c.name AS category FROM tests t JOIN categories c ON c.id = t.category_id WHERE t.id = $id", MapTest,
                ("$id", line.RefId)).FirstOrDefault() ?? throw new LabException("A selected test no longer exists in the catalog.");

            // A single test that is already on the order is rejected. A package handles the same
            // case by dropping the duplicate tests instead.
            if (includedTests.Contains(test.Id))
                throw new LabException($"'{test.Name}' is already included in this order.");

            code = test.Code;
            name = test.Name;
            price = test.Price;
            tests = new List<LabTest> { test };
        }
        else
        {
            var package = s.Query("SELECT code, name, price FROM packages WHERE id = $id", r => (code: r.Str("code"), name: r.Str("name"), price: r.Money("price")),
                ("$id", line.RefId));
            if (package.Count == 0)
                throw new LabException("A selected package no longer exists in the catalog.");

            (code, name, price) = package[0];

            // The package's own sort order wins and the test's sort order is the fallback.
            // Sort order 0 means an unordered test, which goes after the ordered ones.
            tests = s.Query("""
                SELECT t.*, c.name AS category, pt.sort_order AS pt_sort_order FROM tests t JOIN categories c ON c.id = t.category_id JOIN package_tests pt ON pt.test_id = t.id
                WHERE pt.package_id = $id
                ORDER BY CASE WHEN pt.sort_order > 0 THEN 0 ELSE 1 END,
                         pt.sort_order,
                         CASE WHEN t.sort_order > 0 THEN 0 ELSE 1 END,
                         t.sort_order,
                         pt.rowid, t.id
                """, r => { LabTest x = MapTest(r); int o = r.Int("pt_sort_order"); if (o > 0) x.SortOrder = o; return x; },
                ("$id", line.RefId)).Where(t => !includedTests.Contains(t.Id)).ToList();

            // If the package has tests left after filtering, it is still added at its full catalog
            // price.
            if (tests.Count == 0)
                throw new LabException($"Every test in '{name}' is already included in this order.");
        }

        // The code, name and price are copied from the catalog at ordering time, so the line keeps
        // these values if the catalog changes later.
        s.Exec("INSERT INTO order_lines(order_id, kind, ref_id, code, name, price) VALUES($o, $k, $r, $c, $n, $p)",
            ("$o", orderId), ("$k", line.Kind), ("$r", line.RefId), ("$c", code), ("$n", name), ("$p", price));
        // The id is read right after the insert, because each order_tests row below links to this
        // line.
        long lineId = s.LastId();

        foreach (LabTest t in tests)
        {
            // The gender-specific reference range is stored on the row, and SaveResults later
            // flags results against these stored limits.
            var (low, high, refText) = Ranges.For(t, gender);
            s.Exec("""
                INSERT INTO order_tests(order_id, line_id, test_id, code, name, category, section, method, unit, ref_low, ref_high, ref_text, sort_order, specimen)
                VALUES($o, $l, $t, $code, $name, $cat, $section, $method, $unit, $low, $high, $text, $sort, $specimen)
                """,
                ("$o", orderId), ("$l", lineId), ("$t", t.Id), ("$code", t.Code),
                ("$name", t.Name), ("$cat", t.Category), ("$section", t.Section),
                ("$method", t.Method), ("$unit", t.Unit), ("$low", low), ("$high", high),
                ("$text", refText), ("$sort", t.SortOrder), ("$specimen", t.Specimen.Trim()));
            // Recording the id here lets a later line in the same order reject this test or skip
            // it.
            includedTests.Add(t.Id);
        }

        // For a package, this is the package price even when some of its tests were skipped as
        // duplicates.
        return price;
    }

    /// <summary>Checks that the discount and the amount paid fit within the order subtotal.</summary>
    static void CheckTotals(decimal subtotal, decimal discount, decimal paid)
    {
        if (discount < 0)
            throw new LabException("Discount cannot be negative.");
        if (discount > subtotal)
            throw new LabException("Discount cannot be more than the order subtotal.");
        if (paid < 0)
            throw new LabException("Payment cannot be negative.");
        // For example, subtotal 100 and discount 20 allow up to 80 paid, and a payment of 80.01
        // throws.
        if (paid > subtotal - discount)
            throw new LabException("The amount paid is more than the order's net total. Adjust the payment, discount or tests.");
    }

    /// <summary>Recomputes an order's subtotal from its lines — the single source of truth for what is owed.</summary>
    static decimal Subtotal(Session s, long orderId) =>
        Math.Round((decimal)s.Scalar<double>("SELECT COALESCE(SUM(price), 0) FROM order_lines WHERE order_id = $id", ("$id", orderId)), 2);

    /// <summary>Recomputes what has been paid — the single source of truth, so a stale UI can never overpay.</summary>
    static decimal Paid(Session s, long orderId) =>
        Math.Round((decimal)s.Scalar<double>("SELECT COALESCE(SUM(amount), 0) FROM payments WHERE order_id = $id", ("$id", orderId)), 2);

    // ── Results ─────────────────────────────────────────────────────────────────

    /// <summary>
    /// Saves entered results. Only the test ids passed in are touched; a blank result
    /// clears the one already recorded.
    /// </summary>
    public void SaveResults(long orderId, IEnumerable<ResultInput> results)
    {
        // The permission is checked before the transaction is opened.
        Require("results.edit");
        using Session s = Db.Begin();
        // Skips a row whose id doesn't belong to this order, so a stale id can't edit a different order's result.
        var known = s.Query<(long Id, string? Result, decimal? Low, decimal? High)>(
            "SELECT id, result, ref_low, ref_high FROM order_tests WHERE order_id = $id",
            r => (r.Long("id"), r.NStr("result"), r.NDec("ref_low"), r.NDec("ref_high")),
            ("$id", orderId)).ToDictionary(t => t.Id);

        // One timestamp is taken for the whole call, so every result saved together gets the same
        // result_at.
        var now = DateTime.Now;
        int changed = 0;
        foreach (ResultInput r in results)
        {
            // An id that does not belong to this order is skipped without any error.
            if (!known.TryGetValue(r.OrderTestId, out var hit))
                continue;
            // A result that is only whitespace counts as blank and clears the stored result.
            string? value = string.IsNullOrWhiteSpace(r.Result) ? null : r.Result.Trim();
            string remarks = r.Remarks.Trim();

            // Clearing a result also clears its flag and result_at, and it counts as a change.
            if (value is null)
            {
                s.Exec("UPDATE order_tests SET result = NULL, flag = '', remarks = $m, result_at = NULL WHERE id = $id",
                    ("$m", remarks), ("$id", hit.Id));
                changed++;
            }
            else if (value == hit.Result)
            {
                // Unchanged value — don't restamp result_at, just keep any new remark.
                s.Exec("UPDATE order_tests SET remarks = $m WHERE id = $id", ("$m", remarks), ("$id", hit.Id));
            }
            else
            {
                // The flag is computed from the reference limits stored on the order test, not
                // from the current catalog.
                s.Exec("UPDATE order_tests SET result = $r, flag = $f, remarks = $m, result_at = $at WHERE id = $id",
                    ("$r", value), ("$f", Ranges.Flag(value, hit.Low, hit.High)), ("$m", remarks), ("$at", now), ("$id", hit.Id));
                changed++;
            }
        }

        // The audit entry is written even when nothing changed. The count includes cleared and new
        // values but not remark-only edits.
        WriteAudit(s, "result.edit", "order", orderId.ToString(System.Globalization.CultureInfo.InvariantCulture), $"{changed} test(s)");
        s.Commit();
    }

    // ── Payments ────────────────────────────────────────────────────────────────

    static List<Payment> ListPayments(Session s, long orderId) =>
        s.Query("SELECT * FROM payments WHERE order_id = $id ORDER BY paid_at, id", r => new Payment
        {
            Id = r.Long("id"), OrderId = r.Long("order_id"), Amount = r.Money("amount"),
            Method = r.Str("method"), PaidAt = r.Date("paid_at"), Note = r.Str("note")
        }, ("$id", orderId));

    /// <summary>Records a payment. The amount must be positive and no more than the balance due.</summary>
    public void AddPayment(long orderId, decimal amount, string method, string note = "")
    {
        Require("billing.edit");
        // A zero or negative amount is rejected before any transaction is opened.
        if (amount <= 0)
            throw new LabException("Enter a payment amount greater than zero.");

        using Session s = Db.Begin();
        // The stored discount is read as a double and rounded to two places, the same way Subtotal
        // and Paid treat their sums.
        decimal discount = Math.Round((decimal)s.Scalar<double>("SELECT discount FROM orders WHERE id = $id", ("$id", orderId)), 2);
        // For example, subtotal 150, discount 10 and paid 100 leave 40 due. A payment of 40 is
        // accepted and 40.01 throws.
        decimal due = Subtotal(s, orderId) - discount - Paid(s, orderId);
        if (amount > due)
            throw new LabException($"The payment is more than the balance due ({Money(Math.Max(0, due))}).");
        var at = DateTime.Now;
        InsertPayment(s, orderId, amount, method, at, note.Trim());
        // The payment id must be read right after the insert, before any later statement could
        // change the last inserted id.
        long paymentId = s.LastId();
        // Doctor financials are processed inside the same transaction, so the payment and its
        // accruals commit together.
        ProcessPaymentForDoctorFinancials(s, orderId, paymentId, at);
        WriteAudit(s, "payment.add", "order", orderId.ToString(System.Globalization.CultureInfo.InvariantCulture), method);
        s.Commit();
    }

    /// <summary>
    /// Deletes a payment. A payment that has accrued doctor financial transactions can't be
    /// deleted; a patient refund is processed instead.
    /// </summary>
    public void DeletePayment(long paymentId)
    {
        Require("billing.edit");
        using Session s = Db.Begin();
        // A payment with accruals is refused before anything is deleted, and the message points
        // the user to a refund instead.
        if (s.Scalar<long>("SELECT COUNT(*) FROM doctor_financial_transactions WHERE payment_id = $id AND status = 'Accrued'", ("$id", paymentId)) > 0)
            throw new LabException("This payment has generated doctor financial accruals and cannot be deleted directly. Process a patient refund to preserve financial history.");
        // The order id is read before the delete because the audit message needs it and the row is
        // gone afterwards.
        long orderId = s.Scalar<long>("SELECT order_id FROM payments WHERE id = $id", ("$id", paymentId));
        s.Exec("DELETE FROM payments WHERE id = $id", ("$id", paymentId));
        WriteAudit(s, "payment.delete", "payment", paymentId.ToString(System.Globalization.CultureInfo.InvariantCulture), "order " + orderId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        s.Commit();
    }

    /// <summary>
    /// This insert does no validation of its own, and AddPayment checks the amount before calling
    /// it.
    /// </summary>
    static void InsertPayment(Session s, long orderId, decimal amount, string method, DateTime at, string note) =>
        s.Exec("INSERT INTO payments(order_id, amount, method, paid_at, note) VALUES($o, $a, $m, $at, $n)",
            ("$o", orderId), ("$a", amount), ("$m", method), ("$at", at), ("$n", note));

    // ── Settings & sequences ───────────────────────────────────────────────────

    static string Setting(Session s, string key, string fallback) =>
        s.Scalar<string>("SELECT value FROM settings WHERE key = $k", ("$k", key)) is { } value && !string.IsNullOrWhiteSpace(value)
            ? value : fallback;

    /// <summary>
    /// Allocates the next code from the stored sequence, skipping any number already taken,
    /// so a sequence rolled back by restoring an older backup can't hand a new patient an
    /// identity an existing patient already holds.
    /// </summary>
    static string NextCode(Session s, string sequenceKey, Func<long, string> format, string table, string column)
    {
        // NumberStyles.None rejects signs, spaces and separators, so any stored value that is not
        // plain digits falls back to 1001, as a missing setting does.
        long n = long.TryParse(Setting(s, sequenceKey, "1001"), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long h) ? h : 1001;
        string code;
        // For example, a stored 1005 where the codes for 1005 and 1006 are already taken returns
        // the code for 1007.
        do
            code = format(n++);
        while (s.Scalar<long>($"SELECT COUNT(*) FROM {table} WHERE {column} = $c", ("$c", code)) > 0);
        // The stored sequence becomes the number after the returned one, which is 1008 in that
        // example.
        Upsert(s, sequenceKey, n.ToString(System.Globalization.CultureInfo.InvariantCulture));
        return code;
    }

    /// <summary>LIKE pattern for a free-text search, with the wildcards escaped.</summary>
    static string Like(string search) =>
        $"%{search.Trim().Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_")}%";
}
