/*
 * Reads and changes lab orders for the Store: listing, a revenue report, order detail, doctor
 * names, refundable payment balance, the orderable catalog, and creating, editing and archiving
 * orders. Each public method first calls Require with a permission, then opens either a read
 * session (Db.Read) or a transaction (Db.Begin) whose changes are committed only on the last step,
 * so a LabException thrown earlier never reaches Commit. ListOrders, GetRevenueReport, GetOrder
 * and ArchiveOrder repeat one order-summary SELECT mapped by MapSummary. An empty record_state
 * marks a live order; Archived or Voided orders are left out of the report and, unless asked for,
 * out of the list.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using static Belvirel.Data.ReaderExtensions;

namespace Belvirel.Data;

public sealed partial class Store
{
    /// <summary>
    /// The date range is half-open, from inclusive and toExclusive exclusive, so consecutive ranges
    /// never count an order twice. A patientId of 0 matches every patient, and includeArchived is
    /// sent as 1 or 0 for the $inc test.
    /// </summary>
    public List<OrderSummary> ListOrders(
        DateTime from,
        DateTime toExclusive,
        string search = "",
        long patientId = 0,
        bool includeArchived = false)
    {
        // Permission is checked before any session is opened.
        Require("orders.view");
        using var session = Db.Read();
        // The correlated subqueries total each order's lines and payments and count its tests and
        // finished results; COALESCE turns an order with no lines or payments into 0 instead of
        // NULL. The search text goes through Like and is matched with backslash as the escape
        // character against order number, patient name, code, phone and doctor. Newest orders come
        // first, with id descending breaking ties on equal dates.
        return session.Query(
            @"SELECT o.id, o.order_no, o.order_date, o.doctor, o.doctor_id, o.discount,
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
WHERE o.order_date >= $from AND o.order_date < $to AND ($pid = 0 OR o.patient_id = $pid)
  AND ($inc = 1 OR COALESCE(o.record_state, '') = '')
  AND (o.order_no LIKE $q ESCAPE '\' OR p.name LIKE $q ESCAPE '\' OR p.code LIKE $q ESCAPE '\'
       OR p.phone LIKE $q ESCAPE '\' OR o.doctor LIKE $q ESCAPE '\')
ORDER BY o.order_date DESC, o.id DESC",
            MapSummary,
            ("$from", from), ("$to", toExclusive), ("$pid", patientId),
            ("$inc", includeArchived ? 1 : 0), ("$q", Like(search)));
    }

    /// <summary>
    /// Builds every figure from one read session: the active orders in range, per-item revenue from
    /// their lines, and then category and daily groupings computed in memory from those two
    /// results.
    /// </summary>
    public RevenueReportData GetRevenueReport(
        DateTime from,
        DateTime toExclusive,
        string periodDescription = "")
    {
        Require("billing.view");
        using var s = Db.Read();

        // Only live orders are taken, with no patient or search filter, oldest first.
        var allOrders = s.Query(
            @"SELECT o.id, o.order_no, o.order_date, o.doctor, o.doctor_id, o.discount,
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
WHERE o.order_date >= $from AND o.order_date < $to
  AND COALESCE(o.record_state, '') = ''
ORDER BY o.order_date ASC",
            MapSummary,
            ("$from", from), ("$to", toExclusive));

        // These totals are sums of the per-order summary values, so they cover exactly the orders
        // the list above returned.
        var totalOrders = allOrders.Count;
        var totalGross  = allOrders.Sum(o => o.Subtotal);
        var totalDisc   = allOrders.Sum(o => o.Discount);
        var totalNet    = allOrders.Sum(o => o.Net);
        var totalPaid   = allOrders.Sum(o => o.Paid);
        var totalBalance = allOrders.Sum(o => o.Balance);

        // Groups order lines by code, name and kind. Category comes from the test's category, else
        // the package's category, else 'Other'. UnitPrice is the average price, since the same
        // item can be billed at different prices on different orders. PercentOfTotal is measured
        // against gross billing before discount, e.g. 250 of a 1000 gross gives 25.0; a zero gross
        // gives 0 rather than dividing by zero.
        var testItems = s.Query(
            @"SELECT ol.code, ol.name, ol.kind,
       COALESCE(c.name, cp.name, 'Other') AS category,
       COUNT(*) AS qty,
       AVG(ol.price) AS avg_price,
       SUM(ol.price) AS total_rev
FROM order_lines ol
JOIN orders o ON o.id = ol.order_id
LEFT JOIN tests t ON t.code = ol.code
LEFT JOIN categories c ON c.id = t.category_id
LEFT JOIN packages p ON p.code = ol.code
LEFT JOIN categories cp ON cp.id = p.category_id
WHERE o.order_date >= $from AND o.order_date < $to
  AND COALESCE(o.record_state, '') = ''
GROUP BY ol.code, ol.name, ol.kind
ORDER BY total_rev DESC, qty DESC",
            r => new TestRevenueItem
            {
                Code     = Str(r, "code"),
                Name     = Str(r, "name"),
                Kind     = Str(r, "kind"),
                Category = Str(r, "category"),
                Count    = Int(r, "qty"),
                UnitPrice = Money(r, "avg_price"),
                TotalRevenue = Money(r, "total_rev"),
                PercentOfTotal = totalGross > 0
                    ? (double)(Money(r, "total_rev") / totalGross * 100)
                    : 0
            },
            ("$from", from), ("$to", toExclusive));

        // Counts order lines, so a package counts once however many tests it contains.
        var totalTests = testItems.Sum(t => t.Count);

        // Regroups the item rows by category; a blank category name is folded into "Other" along
        // with the rows COALESCE already named so. Percent follows the same gross base, e.g. two
        // items of 150 and 100 out of 1000 give one category at 25.0.
        var categoryItems = testItems
            .GroupBy(t => string.IsNullOrWhiteSpace(t.Category) ? "Other" : t.Category)
            .Select(g => new CategoryRevenueItem
            {
                Category      = g.Key,
                TestCount     = g.Sum(x => x.Count),
                TotalRevenue  = g.Sum(x => x.TotalRevenue),
                PercentOfTotal = totalGross > 0
                    ? (double)(g.Sum(x => x.TotalRevenue) / totalGross * 100)
                    : 0
            })
            .OrderByDescending(c => c.TotalRevenue)
            .ToList();

        // One entry per calendar day that has at least one order; days without orders are absent
        // rather than zero. Billed uses net (after discount) while Collected uses payments, and
        // the label is a two-digit day and abbreviated month in the invariant culture.
        var dailyTrends = allOrders
            .GroupBy(o => o.Date.Date)
            .Select(g => new DailyRevenueTrend
            {
                Date       = g.Key,
                Label      = g.Key.ToString("dd-MMM", CultureInfo.InvariantCulture),
                OrderCount = g.Count(),
                Billed     = g.Sum(o => o.Net),
                Collected  = g.Sum(o => o.Paid)
            })
            .OrderBy(d => d.Date)
            .ToList();

        // The default description shows the last included day, toExclusive less one day, so a
        // range ending at the start of a month reads as ending on the previous month's last day.
        // This interpolation uses the current culture.
        return new RevenueReportData
        {
            From              = from,
            ToExclusive       = toExclusive,
            PeriodDescription = string.IsNullOrWhiteSpace(periodDescription)
                                    ? $"{from:dd-MMM-yyyy} to {toExclusive.AddDays(-1):dd-MMM-yyyy}"
                                    : periodDescription,
            TotalOrders       = totalOrders,
            TotalTests        = totalTests,
            GrossBilled       = totalGross,
            TotalDiscount     = totalDisc,
            NetBilled         = totalNet,
            TotalCollected    = totalPaid,
            BalanceDue        = totalBalance,
            TestItems         = testItems,
            CategoryItems     = categoryItems,
            DailyTrends       = dailyTrends,
            Orders            = allOrders
        };
    }

    /// <summary>
    /// Loads one order with its patient, lines, tests and, for users who may see billing, its
    /// payments, all in one read session. A missing order raises LabException before any other
    /// query runs.
    /// </summary>
    public OrderDetail GetOrder(long id)
    {
        Require("orders.view");
        using var session = Db.Read();
        var summary = session.Query(
            @"SELECT o.id, o.order_no, o.order_date, o.doctor, o.doctor_id, o.discount,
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
WHERE o.id = $id",
            MapSummary,
            ("$id", id)).FirstOrDefault()
            ?? throw new LabException("This order no longer exists.");
        // First() on the patient query can rely on a row, because the summary query's inner join
        // already matched that patient.
        return new OrderDetail
        {
            Summary  = summary,
            Patient  = session.Query("SELECT * FROM patients WHERE id = $id", MapPatient,
                            ("$id", summary.PatientId)).First(),
            Lines    = session.Query(
                            "SELECT * FROM order_lines WHERE order_id = $id ORDER BY id",
                            r => new OrderLine
                            {
                                Id     = Long(r, "id"),
                                Kind   = Str(r, "kind"),
                                RefId  = Long(r, "ref_id"),
                                Code   = Str(r, "code"),
                                Name   = Str(r, "name"),
                                Price  = Money(r, "price")
                            },
                            ("$id", id)),
            Tests    = session.Query(
                            """
                            SELECT ot.*, COALESCE(t.result_type, 'text') AS catalog_result_type,
                                   COALESCE(t.default_result, '') AS catalog_default_result,
                                   COALESCE(t.result_options, '') AS catalog_result_options
                            FROM order_tests ot
                            LEFT JOIN tests t ON t.id = ot.test_id
                            WHERE ot.order_id = $id
                            ORDER BY ot.line_id,
                                     CASE WHEN ot.sort_order > 0 THEN 0 ELSE 1 END,
                                     ot.sort_order,
                                     ot.id
                            """,
                            r => new OrderTest
                            {
                                Id        = Long(r, "id"),
                                LineId    = Long(r, "line_id"),
                                TestId    = Long(r, "test_id"),
                                Code      = Str(r, "code"),
                                Name      = Str(r, "name"),
                                Category  = Str(r, "category"),
                                Section   = Str(r, "section"),
                                Method    = Str(r, "method"),
                                Unit      = Str(r, "unit"),
                                RefLow    = NDec(r, "ref_low"),
                                RefHigh   = NDec(r, "ref_high"),
                                RefText   = Str(r, "ref_text"),
                                Result    = NStr(r, "result"),
                                Flag      = Str(r, "flag"),
                                Remarks   = Str(r, "remarks"),
                                ResultAt  = NDate(r, "result_at"),
                                SortOrder = Int(r, "sort_order"),
                                Specimen  = Str(r, "specimen"),
                                ResultType = ResultTypes.Normalize(Str(r, "catalog_result_type")),
                                DefaultResult = Str(r, "catalog_default_result"),
                                ResultOptions = Str(r, "catalog_result_options")
                            },
                            ("$id", id)),
            Payments = Can("billing.view") ? ListPayments(session, id) : []
        };
    }

    /// <summary>
    /// Returns the free-text doctor names typed on orders, blanks excluded and sorted
    /// case-insensitively. DISTINCT in SQLite compares case-sensitively, so names differing only in
    /// case appear separately.
    /// </summary>
    public List<string> ListDoctors()
    {
        Require("orders.view");
        using var session = Db.Read();
        return session.Query(
            "SELECT DISTINCT doctor FROM orders WHERE doctor <> '' ORDER BY doctor COLLATE NOCASE",
            r => r.GetString(0));
    }

    /// <summary>
    /// What is left to refund on a payment: its amount less the refunds already recorded against
    /// it, rounded the way ProcessPatientRefund checks it. A missing payment gives 0.
    /// </summary>
    public decimal RefundableBalance(long paymentId)
    {
        Require("billing.view");
        using var session = Db.Read();
        // FirstOrDefault gives 0 for a missing payment, which makes the result 0 minus any refunds
        // recorded against that id.
        var amount = session.Query("SELECT amount FROM payments WHERE id = $id",
            r => r.Money("amount"), ("$id", paymentId)).FirstOrDefault();
        // The refund sum is read as a double, converted to decimal and rounded to 2 places, so
        // floating error such as 0.1 + 0.2 summing to 0.30000000000000004 becomes 0.30.
        var refunded = Math.Round((decimal)session.Scalar<double>(
            "SELECT COALESCE(SUM(amount), 0) FROM patient_refunds WHERE payment_id = $id", ("$id", paymentId)), 2);
        return amount - refunded;
    }

    /// <summary>
    /// What can be put on an order: every active test (panel parameters excluded) and every active
    /// package, sorted by name case-insensitively. Kind is "T" for a test and "P" for a package.
    /// </summary>
    public List<(string Kind, long Id, string Code, string Name, decimal Price)> Catalog()
    {
        Require("catalog.view");
        using var session = Db.Read();
        // The kind letters are passed as parameters from LineKind, and the ORDER BY sorts the
        // whole UNION ALL, mixing tests and packages by name.
        return session.Query<(string Kind, long Id, string Code, string Name, decimal Price)>(
            @"SELECT $test AS kind, id, code, name, price FROM tests WHERE active = 1 AND is_panel_param = 0
UNION ALL
SELECT $package AS kind, id, code, name, price FROM packages WHERE active = 1
ORDER BY name COLLATE NOCASE",
            r => (r.Str("kind"), r.Long("id"), r.Str("code"), r.Str("name"), r.Money("price")),
            ("$test", LineKind.Test), ("$package", LineKind.Package));
    }

    /// <summary>Creates an order from the given lines, with an optional discount and upfront payment.</summary>
    public long CreateOrder(OrderInput input)
    {
        // An upfront payment needs billing.edit in addition to orders.create.
        Require("orders.create");
        if (input.PaidNow > 0) Require("billing.edit");
        // Rejected before any transaction is opened.
        if (input.Lines.Count == 0) throw new LabException("Add at least one test or package to the order.");
        using var session = Db.Begin();
        // Under a trial licence the cap counts every order, archived and voided included, so once
        // 20 exist the next create fails.
        if (Licensing.LicenceRuntime.IsTrial && session.Scalar<long>("SELECT COUNT(*) FROM orders") >= 20)
            throw new LabException("1-Day Trial limit reached (20 orders). Activate a full licence to continue creating orders.");
        // The gender lookup doubles as the patient existence check; a missing patient gives null
        // and a LabException. Gender is handed on to AddLine for each line.
        var gender = session.Scalar<string>("SELECT gender FROM patients WHERE id = $id",
            ("$id", input.PatientId)) ?? throw new LabException("Select a patient for the order.");
        // The same date stamps the order, forms the year in its number and dates any upfront
        // payment.
        var date = input.Date ?? DateTime.Now;
        var prefix = Setting(session, "order_prefix", "ORD");
        // The sequence value is formatted into prefix, year and number, e.g. the default prefix
        // with value 15 gives ORD-<year>-15.
        var orderNo = NextCode(session, "seq_order",
            n => $"{prefix}-{date:yyyy}-{n}", "orders", "order_no");
        // Only a positive doctor id is checked; null or 0 skips the check and is stored as NULL
        // below. A null from the active lookup means no such doctor row.
        if (input.DoctorId is { } docId && docId > 0)
        {
            var active = session.Scalar<bool?>("SELECT active FROM doctors WHERE id = $did", ("$did", docId));
            if (active is null)
                throw new LabException("Selected doctor does not exist.");
            if (!active.Value)
                throw new LabException("Inactive doctors cannot be selected for new orders.");
        }
        session.Exec(@"INSERT INTO orders(order_no, order_date, patient_id, doctor, discount, doctor_id) VALUES($no, $date, $pid, $doc, $disc, $did)",
            ("$no", orderNo), ("$date", date), ("$pid", input.PatientId),
            ("$doc", input.Doctor.Trim()), ("$disc", input.Discount),
            ("$did", input.DoctorId is > 0 ? input.DoctorId : null));
        // Read straight after the orders insert, before AddLine inserts anything else, so it is
        // the new order's id.
        var orderId = session.LastId();
        // The set is shared by every AddLine call of this order; UpdateOrder seeds the same set
        // with test ids already on the order.
        var included = new HashSet<long>();
        decimal subtotal = 0;
        foreach (var line in input.Lines)
            subtotal += AddLine(session, orderId, line, gender, included);
        // Totals are checked after all lines are priced and before any payment row is written.
        CheckTotals(subtotal, input.Discount, input.PaidNow);
        if (input.PaidNow > 0)
        {
            InsertPayment(session, orderId, input.PaidNow, input.PayMethod, date, "");
            // Read straight after InsertPayment so the doctor financial processing gets that
            // payment's id.
            var paymentId = session.LastId();
            ProcessPaymentForDoctorFinancials(session, orderId, paymentId, date);
        }
        WriteAudit(session, "order.create", "order", orderId.ToString(CultureInfo.InvariantCulture), orderNo);
        // The audit row commits in the same transaction as the order.
        session.Commit();
        return orderId;
    }

    public void UpdateOrder(
        long orderId,
        string doctor,
        decimal discount,
        IReadOnlyCollection<long> keepLineIds,
        IReadOnlyCollection<LineInput> newLines,
        long? doctorId = null,
        bool updateDoctorId = false)
    {
        Require("orders.edit");
        using var session = Db.Begin();
        // Reading the patient's gender through the order also proves the order exists.
        var gender = session.Scalar<string>(
            "SELECT p.gender FROM orders o JOIN patients p ON p.id = o.patient_id WHERE o.id = $id",
            ("$id", orderId)) ?? throw new LabException("This order no longer exists.");

        // Doctor rules apply only when the caller asks to change doctor_id; otherwise doctor_id is
        // left as stored.
        if (updateDoctorId)
        {
            var current = session.Scalar<long?>(
                "SELECT doctor_id FROM orders WHERE id = $id", ("$id", orderId));
            // A stored NULL and a requested 0 count as different, so the accrual check still runs,
            // but 0 skips doctor validation and is saved as NULL.
            if (current != doctorId)
            {
                // Any accrued doctor transaction blocks a change of doctor, whatever the new
                // value.
                if (session.Scalar<long>("SELECT COUNT(*) FROM doctor_financial_transactions WHERE order_id = $id AND status = 'Accrued'", ("$id", orderId)) > 0)
                    throw new LabException("Cannot change the referring doctor of an order that already has accrued doctor financial transactions. Reverse or refund the associated payments first.");

                if (doctorId is > 0)
                {
                    var active = session.Scalar<bool?>("SELECT active FROM doctors WHERE id = $did", ("$did", doctorId));
                    if (active is null)
                        throw new LabException("Selected doctor does not exist.");
                    if (!active.Value)
                        throw new LabException("Inactive doctors cannot be selected for orders.");
                }
            }
        }

        // Lines not listed in keepLineIds are deleted; ids in keepLineIds that do not belong to
        // this order are ignored.
        var stored = session.Query(
            "SELECT id FROM order_lines WHERE order_id = $id", r => r.GetInt64(0), ("$id", orderId));
        foreach (var lineId in stored.Where(lineId => !keepLineIds.Contains(lineId)))
            session.Exec("DELETE FROM order_lines WHERE id = $id", ("$id", lineId));

        // Seeded after the deletions with the test ids still on the order, then passed to AddLine
        // for each new line.
        var included = session.Query(
            "SELECT test_id FROM order_tests WHERE order_id = $id",
            r => r.GetInt64(0),
            ("$id", orderId)).ToHashSet();
        foreach (var line in newLines) AddLine(session, orderId, line, gender, included);
        // Checked after new lines are added, so an edit may replace every line as long as it adds
        // at least one.
        if (session.Scalar<long>("SELECT COUNT(*) FROM order_lines WHERE order_id = $id", ("$id", orderId)) == 0)
            throw new LabException("An order must keep at least one test or package.");
        // Subtotal and paid are recomputed from the database, so the check covers kept lines, new
        // lines and every payment already recorded.
        CheckTotals(Subtotal(session, orderId), discount, Paid(session, orderId));

        // Two UPDATE forms keep doctor_id untouched unless updateDoctorId is set; a non-positive
        // id clears it to NULL.
        if (updateDoctorId)
        {
            session.Exec("UPDATE orders SET doctor = $doc, discount = $disc, doctor_id = $did WHERE id = $id",
                ("$doc", doctor.Trim()), ("$disc", discount),
                ("$did", doctorId is > 0 ? doctorId : null),
                ("$id", orderId));
        }
        else
        {
            session.Exec("UPDATE orders SET doctor = $doc, discount = $disc WHERE id = $id",
                ("$doc", doctor.Trim()), ("$disc", discount), ("$id", orderId));
        }

        WriteAudit(session, "order.update", "order",
            orderId.ToString(CultureInfo.InvariantCulture), "");
        session.Commit();
    }

    public void ArchiveOrder(long orderId, string targetState, string reason)
    {
        Require("orders.edit");
        // Only these two exact, case-sensitive states are accepted.
        if (targetState is not ("Archived" or "Voided"))
            throw new LabException("Invalid archive state. Choose Archived or Voided.");

        // A null reason becomes empty and whitespace is trimmed, so a reason of only spaces is
        // rejected.
        reason = (reason ?? "").Trim();
        if (reason.Length == 0)
            throw new LabException("A reason is required to archive or void an order.");

        using var session = Db.Begin();
        // The summary is loaded to confirm the order exists and to supply the order number and
        // patient for the audit detail.
        var order = session.Query(
            @"SELECT o.id, o.order_no, o.order_date, o.doctor, o.doctor_id, o.discount,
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
WHERE o.id = $id",
            MapSummary,
            ("$id", orderId)).FirstOrDefault()
            ?? throw new LabException("This order no longer exists.");

        // With no signed-in user the change is recorded as "system".
        var byUser = _user?.Username ?? "system";
        session.Exec(@"UPDATE orders
SET record_state = $state, archive_reason = $reason, archived_by = $by, archived_at = $at
WHERE id = $id",
            ("$state", targetState), ("$reason", reason), ("$by", byUser),
            ("$at", DateTime.Now), ("$id", orderId));

        // Voiding and archiving get separate audit actions; the detail joins order number, patient
        // code and name, and the reason.
        var action = targetState == "Voided" ? "order.void" : "order.archive";
        WriteAudit(session, action, "order",
            orderId.ToString(CultureInfo.InvariantCulture),
            $"{order.OrderNo} | patient={order.PatientCode} ({order.PatientName}) | reason={reason}");
        session.Commit();
    }

    // The mappers above call the ReaderExtensions as plain functions, which a using static does
    // not allow for extension methods; these pass them on.
    private static string Str(SqliteDataReader r, string column) => r.Str(column);
    /// <summary>
    /// The N-prefixed forms return nullable values; GetOrder uses them for the result, reference
    /// limits and result time, which a test may not yet have.
    /// </summary>
    private static string? NStr(SqliteDataReader r, string column) => r.NStr(column);
    private static long Long(SqliteDataReader r, string column) => r.Long(column);
    private static int Int(SqliteDataReader r, string column) => r.Int(column);
    private static decimal Money(SqliteDataReader r, string column) => r.Money(column);
    private static decimal? NDec(SqliteDataReader r, string column) => r.NDec(column);
    private static DateTime? NDate(SqliteDataReader r, string column) => r.NDate(column);
}
