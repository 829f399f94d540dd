/*
 * Keeps two record sets in a SQLite store: the approval history of doctor category rate
 * agreements, and a lot-based inventory of catalog items. Every write opens a transaction with
 * Db.Begin and makes its changes, a movement row where stock changes, and an audit entry before
 * Commit, so they are committed together. Stock is held per lot. Receive, issue, discard and
 * adjust each change one lot's qty_on_hand and log a signed movement through InsertMovement. Item
 * totals, lot counts and expiry counts are computed in SQL when items are listed, and
 * ListInventoryAlerts builds its low-stock and expiry warnings from those listings.
 */
using System.Data;
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Belvirel.Data;

public sealed partial class Store
{
    /// <summary>
    /// Revokes or deactivates a specific doctor category rate agreement.
    /// </summary>
    public void RevokeDoctorCategoryRate(long rateId, string reason)
    {
        Require("doctor_financial.rates");
        // The reason is trimmed before the blank check, so a reason of only spaces is rejected.
        reason = reason.Trim();
        if (string.IsNullOrWhiteSpace(reason))
        {
            throw new LabException("A reason is required to revoke an agreement.");
        }

        using var s = Db.Begin();
        
        // Find the rate details first
        var rate = s.Query(
            "SELECT id, doctor_id, category_id, rate_percent, approval_status\n" +
            "FROM doctor_category_rates WHERE id = $id",
            r => (
                Id: r.Long("id"),
                DoctorId: r.Long("doctor_id"),
                CategoryId: r.Long("category_id"),
                RatePercent: (decimal)r.GetDouble(3),
                ApprovalStatus: r.Str("approval_status")
            ),
            ("$id", rateId)).FirstOrDefault();

        // FirstOrDefault on a value tuple yields a tuple with Id 0 when no row matches, which is
        // how a missing agreement is detected.
        if (rate.Id == 0L)
        {
            throw new LabException("Rate agreement record not found.");
        }

        var now = DateTime.Now;
        // The name falls back to "admin" when there is no current user, and it is used in both the
        // history row and the audit text.
        var actor = _user?.Username ?? "admin";

        // Revoke in doctor_category_rates
        s.Exec(
            "UPDATE doctor_category_rates\n" +
            "SET approval_status = 'Revoked', updated_at = $now\n" +
            "WHERE id = $id",
            ("$now", now), ("$id", rateId));

        // Record in history
        s.Exec(
            "INSERT INTO doctor_category_rate_approvals(rate_id, doctor_id, category_id, rate_percent, action, action_by_user, action_at, notes)\n" +
            "VALUES($rid, $doc, $cat, $rate, 'Revoked', $user, $now, $notes)",
            ("$rid", rateId),
            ("$doc", rate.DoctorId),
            ("$cat", rate.CategoryId),
            ("$rate", (double)rate.RatePercent),
            ("$user", actor),
            ("$now", now),
            ("$notes", reason));

        WriteAudit(s, "doctor_rate.revoke", "doctor_rate", rateId.ToString(CultureInfo.InvariantCulture), 
            $"Revoked by {actor}: {reason}");
        s.Commit();
    }

    /// <summary>
    /// Returns the rate approval history log for a given rate record.
    /// </summary>
    public List<DoctorCategoryRateApproval> ListRateApprovalHistory(long rateId)
    {
        Require("doctor_financial.view");
        using var s = Db.Read();
        // The inner join on categories leaves out history rows whose category_id has no matching
        // category. Ties on action_at are ordered by id, newest first.
        return s.Query(
            "SELECT a.*, c.name AS category_name\n" +
            "FROM doctor_category_rate_approvals a\n" +
            "JOIN categories c ON c.id = a.category_id\n" +
            "WHERE a.rate_id = $rid\n" +
            "ORDER BY a.action_at DESC, a.id DESC",
            r => new DoctorCategoryRateApproval
            {
                Id = r.Long("id"),
                RateId = r.Long("rate_id"),
                DoctorId = r.Long("doctor_id"),
                CategoryId = r.Long("category_id"),
                CategoryName = r.Str("category_name"),
                RatePercent = Math.Round((decimal)r.GetDouble(r.GetOrdinal("rate_percent")), 2),
                Action = r.Str("action"),
                ActionByUser = r.Str("action_by_user"),
                ActionAt = r.Date("action_at"),
                Notes = r.Str("notes")
            },
            ("$rid", rateId));
    }

    /// <summary>
    /// Returns the full rate approval history for a doctor (optionally for a specific category).
    /// </summary>
    public List<DoctorCategoryRateApproval> ListRateApprovalHistory(long doctorId, long? categoryId)
    {
        Require("doctor_financial.view");
        using var s = Db.Read();
        var sql = new StringBuilder(
            "SELECT a.*, c.name AS category_name\n" +
            "FROM doctor_category_rate_approvals a\n" +
            "JOIN categories c ON c.id = a.category_id\n" +
            "WHERE a.doctor_id = $docId");

        var parameters = new List<(string, object?)> { ("$docId", doctorId) };
        // A null, zero or negative categoryId adds no category filter and returns the doctor's
        // history for every category.
        if (categoryId.HasValue && categoryId.Value > 0L)
        {
            sql.Append(" AND a.category_id = $catId");
            parameters.Add(("$catId", categoryId.Value));
        }
        sql.Append(" ORDER BY a.action_at DESC, a.id DESC");

        return s.Query(
            sql.ToString(),
            r => new DoctorCategoryRateApproval
            {
                Id = r.Long("id"),
                RateId = r.Long("rate_id"),
                DoctorId = r.Long("doctor_id"),
                CategoryId = r.Long("category_id"),
                CategoryName = r.Str("category_name"),
                RatePercent = Math.Round((decimal)r.GetDouble(r.GetOrdinal("rate_percent")), 2),
                Action = r.Str("action"),
                ActionByUser = r.Str("action_by_user"),
                ActionAt = r.Date("action_at"),
                Notes = r.Str("notes")
            },
            parameters.ToArray());
    }
    // ---------- inventory ----------

    public List<InventoryItem> ListInventoryItems(string search = "", bool activeOnly = false)
    {
        Require("inventory.view");
        using var s = Db.Read();
        var today = DateTime.Today;
        var near = today.AddDays(InventoryNearExpiryDays);
        // Each item carries four subquery totals over its active lots only. qty_on_hand sums all
        // of them. lot_count counts lots with stock. expired_lots counts lots with stock whose
        // expiry is before today. near_lots counts lots with stock expiring from today through
        // today plus InventoryNearExpiryDays, both ends included, so a lot expiring today is
        // near-expiry, not expired.
        return s.Query(
            "SELECT i.*,\n" +
            "       COALESCE((SELECT SUM(l.qty_on_hand) FROM inventory_lots l\n" +
            "                 WHERE l.item_id = i.id AND l.active = 1), 0) AS qty_on_hand,\n" +
            "       COALESCE((SELECT COUNT(*) FROM inventory_lots l\n" +
            "                 WHERE l.item_id = i.id AND l.active = 1 AND l.qty_on_hand > 0), 0) AS lot_count,\n" +
            "       COALESCE((SELECT COUNT(*) FROM inventory_lots l\n" +
            "                 WHERE l.item_id = i.id AND l.active = 1 AND l.qty_on_hand > 0\n" +
            "                   AND l.expiry_date IS NOT NULL AND l.expiry_date < $today), 0) AS expired_lots,\n" +
            "       COALESCE((SELECT COUNT(*) FROM inventory_lots l\n" +
            "                 WHERE l.item_id = i.id AND l.active = 1 AND l.qty_on_hand > 0\n" +
            "                   AND l.expiry_date IS NOT NULL\n" +
            "                   AND l.expiry_date >= $today AND l.expiry_date <= $near), 0) AS near_lots\n" +
            "FROM inventory_items i\n" +
            "WHERE ($active = 0 OR i.active = 1)\n" +
            "  AND (i.code LIKE $q ESCAPE '\\' OR i.name LIKE $q ESCAPE '\\' OR i.category LIKE $q ESCAPE '\\'\n" +
            "       OR i.manufacturer LIKE $q ESCAPE '\\')\n" +
            "ORDER BY i.name COLLATE NOCASE",
            MapItem,
            ("$active", activeOnly), ("$q", Like(search)), ("$today", today), ("$near", near));
    }

    /// <summary>
    /// Runs the full item listing with default arguments, inactive items included, and picks the
    /// item by Id in memory. Returns null when no listed item has that Id.
    /// </summary>
    public InventoryItem? GetInventoryItem(long id)
    {
        Require("inventory.view");
        return ListInventoryItems().FirstOrDefault(i => i.Id == id);
    }

    public void SaveInventoryItem(InventoryItem item)
    {
        Require("inventory.edit");
        // Codes are trimmed and upper-cased before the duplicate check, so " abc" and "ABC" count
        // as the same code.
        item.Code = item.Code.Trim().ToUpperInvariant();
        item.Name = item.Name.Trim();
        // A blank category defaults to "Reagent" and a blank unit to "pcs".
        item.Category = string.IsNullOrWhiteSpace(item.Category) ? "Reagent" : item.Category.Trim();
        item.Unit = string.IsNullOrWhiteSpace(item.Unit) ? "pcs" : item.Unit.Trim();
        if (item.Code.Length == 0 || item.Name.Length == 0)
        {
            throw new LabException("Item code and name are required.");
        }
        if (item.ReorderLevel < 0)
        {
            throw new LabException("Reorder level cannot be negative.");
        }

        using var s = Db.Begin();
        // The row being saved is excluded by id, so re-saving an item under its own code is not a
        // duplicate. The check runs inside the same transaction as the write that follows.
        var dupe = s.Scalar<long>("SELECT COUNT(*) FROM inventory_items WHERE code = $c AND id <> $id",
            ("$c", item.Code), ("$id", item.Id));
        if (dupe > 0L)
        {
            throw new LabException($"Item code '{item.Code}' is already in use.");
        }

        // An Id of 0 marks a new item. After the insert, the generated key is written back into
        // item.Id, so the caller's object and the audit entry both carry the real id.
        if (item.Id == 0L)
        {
            s.Exec(
                "INSERT INTO inventory_items(code, name, category, unit, manufacturer, storage, reorder_level, active, notes)\n" +
                "VALUES($code, $name, $cat, $unit, $mfr, $store, $reorder, $active, $notes)",
                ("$code", item.Code), ("$name", item.Name), ("$cat", item.Category), ("$unit", item.Unit),
                ("$mfr", item.Manufacturer.Trim()), ("$store", item.Storage.Trim()),
                ("$reorder", item.ReorderLevel), ("$active", item.Active), ("$notes", item.Notes.Trim()));
            item.Id = s.LastId();
        }
        else
        {
            s.Exec(
                "UPDATE inventory_items SET code = $code, name = $name, category = $cat, unit = $unit,\n" +
                "    manufacturer = $mfr, storage = $store, reorder_level = $reorder, active = $active, notes = $notes\n" +
                "WHERE id = $id",
                ("$code", item.Code), ("$name", item.Name), ("$cat", item.Category), ("$unit", item.Unit),
                ("$mfr", item.Manufacturer.Trim()), ("$store", item.Storage.Trim()),
                ("$reorder", item.ReorderLevel), ("$active", item.Active), ("$notes", item.Notes.Trim()),
                ("$id", item.Id));
        }

        WriteAudit(s, "inventory.edit", "inventory_item", item.Id.ToString(CultureInfo.InvariantCulture), item.Code);
        s.Commit();
    }

    public void DeleteInventoryItem(long id)
    {
        Require("inventory.edit");
        using var s = Db.Begin();
        // Falls back to an empty string when the item is not found, so the audit text reads
        // "deleted:" with no code.
        var code = s.Scalar<string>("SELECT code FROM inventory_items WHERE id = $id", ("$id", id)) ?? "";
        // Stock is summed over every lot of the item, inactive lots included, so any remaining
        // quantity blocks the delete.
        var onHand = s.Scalar<double>("SELECT COALESCE(SUM(qty_on_hand),0) FROM inventory_lots WHERE item_id = $id", ("$id", id));
        if (onHand > 0d)
        {
            throw new LabException("This item still has stock on hand. Issue or discard the stock first.");
        }
        s.Exec("DELETE FROM inventory_items WHERE id = $id", ("$id", id));
        WriteAudit(s, "inventory.edit", "inventory_item", id.ToString(CultureInfo.InvariantCulture), "deleted:" + code);
        s.Commit();
    }

    public List<InventoryLot> ListInventoryLots(long itemId = 0, bool withStockOnly = false)
    {
        Require("inventory.view");
        using var s = Db.Read();
        // An itemId of 0 lists lots for all items. withStockOnly drops lots with zero quantity,
        // and inactive lots are never returned. Lots with an expiry date come first, earliest date
        // first, then undated lots, with lot id as the tie-breaker.
        return s.Query(
            "SELECT l.*, i.code AS item_code, i.name AS item_name, i.unit\n" +
            "FROM inventory_lots l\n" +
            "JOIN inventory_items i ON i.id = l.item_id\n" +
            "WHERE ($item = 0 OR l.item_id = $item)\n" +
            "  AND ($stock = 0 OR l.qty_on_hand > 0)\n" +
            "  AND l.active = 1\n" +
            "ORDER BY CASE WHEN l.expiry_date IS NULL THEN 1 ELSE 0 END, l.expiry_date, l.id",
            MapLot, ("$item", itemId), ("$stock", withStockOnly));
    }

    public void ReceiveStock(long itemId, string lotNo, DateTime? expiry, decimal qty,
        decimal unitCost, string supplier, string invoiceNo, string note)
    {
        Require("inventory.edit");
        // Quantity and cost are checked before any transaction is opened.
        if (qty <= 0)
        {
            throw new LabException("Received quantity must be greater than zero.");
        }
        if (unitCost < 0)
        {
            throw new LabException("Unit cost cannot be negative.");
        }

        using var s = Db.Begin();
        var item = s.Query("SELECT id, code FROM inventory_items WHERE id = $id",
            r => (Id: r.Long("id"), Code: r.Str("code")), ("$id", itemId)).FirstOrDefault();
        // A missing item yields the default tuple with Id 0.
        if (item.Id == 0)
        {
            throw new LabException("Select a catalog item to receive stock against.");
        }

        var at = DateTime.Now;
        s.Exec(
            "INSERT INTO inventory_lots(item_id, lot_no, expiry_date, qty_on_hand, unit_cost, supplier, invoice_no, received_at, notes, active)\n" +
            "VALUES($item, $lot, $exp, $qty, $cost, $sup, $inv, $at, $notes, 1)",
            ("$item", itemId), ("$lot", lotNo.Trim()), ("$exp", expiry?.Date),
            ("$qty", qty), ("$cost", unitCost), ("$sup", supplier.Trim()), ("$inv", invoiceNo.Trim()),
            ("$at", at), ("$notes", note.Trim()));
        var lotId = s.LastId();
        // The movement is logged with a positive quantity, equal to the new lot's starting stock.
        InsertMovement(s, lotId, itemId, "receive", qty, at, note);

        WriteAudit(s, "inventory.edit", "inventory_lot", lotId.ToString(CultureInfo.InvariantCulture),
            $"receive:{item.Code}:{qty.ToString(CultureInfo.InvariantCulture)}");
        s.Commit();
    }

    public void IssueStock(long lotId, decimal qty, string note)
    {
        Require("inventory.edit");
        if (qty <= 0)
        {
            throw new LabException("Issue quantity must be greater than zero.");
        }

        using var s = Db.Begin();
        var lot = s.Query(
            "SELECT l.id, l.item_id, l.qty_on_hand, l.expiry_date, i.code\n" +
            "FROM inventory_lots l JOIN inventory_items i ON i.id = l.item_id\n" +
            "WHERE l.id = $id AND l.active = 1",
            r => (Id: r.Long("id"), ItemId: r.Long("item_id"),
                Qty: r.Money("qty_on_hand"), Expiry: r.NDate("expiry_date"),
                Code: r.Str("code")),
            ("$id", lotId)).FirstOrDefault();
        // Inactive lots are filtered out by the query, so they count as missing here.
        if (lot.Id == 0)
        {
            throw new LabException("That stock lot no longer exists.");
        }
        // Only dates are compared, so a lot whose expiry date is today can still be issued. A lot
        // with no expiry is never blocked.
        if (lot.Expiry is { } expiry && expiry.Date < DateTime.Today)
        {
            throw new LabException("This lot is expired. Discard it instead of issuing it.");
        }
        // Issuing all of a lot's stock is allowed. For example, a lot with 10 on hand accepts up
        // to 10 and rejects 10.5.
        if (qty > lot.Qty)
        {
            throw new LabException($"Only {lot.Qty:0.##} is available on this lot.");
        }

        var at = DateTime.Now;
        // The subtraction is done in SQL on the current column value. Issuing 4 from 10 leaves 6,
        // and the movement is written as -4.
        s.Exec("UPDATE inventory_lots SET qty_on_hand = qty_on_hand - $q WHERE id = $id",
            ("$q", qty), ("$id", lotId));
        InsertMovement(s, lotId, lot.ItemId, "issue", -qty, at, note);

        WriteAudit(s, "inventory.edit", "inventory_lot", lotId.ToString(CultureInfo.InvariantCulture),
            $"issue:{lot.Code}:{qty.ToString(CultureInfo.InvariantCulture)}");
        s.Commit();
    }

    public void DiscardStock(long lotId, decimal qty, string note)
    {
        Require("inventory.edit");
        if (qty <= 0)
        {
            throw new LabException("Discard quantity must be greater than zero.");
        }

        using var s = Db.Begin();
        var lot = s.Query(
            "SELECT l.id, l.item_id, l.qty_on_hand, i.code\n" +
            "FROM inventory_lots l JOIN inventory_items i ON i.id = l.item_id\n" +
            "WHERE l.id = $id AND l.active = 1",
            r => (Id: r.Long("id"), ItemId: r.Long("item_id"), Qty: r.Money("qty_on_hand"),
                Code: r.Str("code")),
            ("$id", lotId)).FirstOrDefault();
        if (lot.Id == 0)
        {
            throw new LabException("That stock lot no longer exists.");
        }
        // Unlike IssueStock, there is no expiry check here, so expired lots can be discarded.
        // Discarding more than is on hand is rejected.
        if (qty > lot.Qty)
        {
            throw new LabException($"Only {lot.Qty:0.##} is available on this lot.");
        }

        var at = DateTime.Now;
        s.Exec("UPDATE inventory_lots SET qty_on_hand = qty_on_hand - $q WHERE id = $id",
            ("$q", qty), ("$id", lotId));
        InsertMovement(s, lotId, lot.ItemId, "discard", -qty, at, note);

        WriteAudit(s, "inventory.edit", "inventory_lot", lotId.ToString(CultureInfo.InvariantCulture),
            $"discard:{lot.Code}:{qty.ToString(CultureInfo.InvariantCulture)}");
        s.Commit();
    }

    /// <summary>
    /// Sets a lot to an absolute quantity and records the signed difference as an "adjust"
    /// movement. Any non-negative value is accepted, including more than was on hand.
    /// </summary>
    public void AdjustStock(long lotId, decimal newQty, string note)
    {
        Require("inventory.edit");
        if (newQty < 0)
        {
            throw new LabException("Quantity cannot be negative.");
        }

        using var s = Db.Begin();
        var lot = s.Query(
            "SELECT l.id, l.item_id, l.qty_on_hand, i.code\n" +
            "FROM inventory_lots l JOIN inventory_items i ON i.id = l.item_id\n" +
            "WHERE l.id = $id AND l.active = 1",
            r => (Id: r.Long("id"), ItemId: r.Long("item_id"), Qty: r.Money("qty_on_hand"),
                Code: r.Str("code")),
            ("$id", lotId)).FirstOrDefault();
        if (lot.Id == 0)
        {
            throw new LabException("That stock lot no longer exists.");
        }

        // For example, a lot at 10 adjusted to 7 gives a delta of -3, and one adjusted to 12 gives
        // +2.
        var delta = newQty - lot.Qty;
        // With no change, the method returns before writing anything, so no movement or audit row
        // is created and Commit is not called.
        if (delta == 0)
        {
            return;
        }

        var at = DateTime.Now;
        s.Exec("UPDATE inventory_lots SET qty_on_hand = $q WHERE id = $id",
            ("$q", newQty), ("$id", lotId));
        InsertMovement(s, lotId, lot.ItemId, "adjust", delta, at, note);

        WriteAudit(s, "inventory.edit", "inventory_lot", lotId.ToString(CultureInfo.InvariantCulture),
            $"adjust:{lot.Code}:{newQty.ToString(CultureInfo.InvariantCulture)}");
        s.Commit();
    }

    public List<InventoryMovement> ListInventoryMovements(int limit = 200)
    {
        Require("inventory.view");
        using var s = Db.Read();
        // The inner joins on items and lots leave out movements whose item or lot row is gone.
        // Rows come newest first, with id as the tie-breaker, capped at limit.
        return s.Query(
            "SELECT m.*, i.code AS item_code, i.name AS item_name, l.lot_no\n" +
            "FROM inventory_movements m\n" +
            "JOIN inventory_items i ON i.id = m.item_id\n" +
            "JOIN inventory_lots l ON l.id = m.lot_id\n" +
            "ORDER BY m.at DESC, m.id DESC\n" +
            "LIMIT $n",
            r => new InventoryMovement
            {
                Id = r.Long("id"), LotId = r.Long("lot_id"), ItemId = r.Long("item_id"),
                ItemCode = r.Str("item_code"), ItemName = r.Str("item_name"), LotNo = r.Str("lot_no"),
                Kind = r.Str("kind"), Qty = r.Money("qty"), At = r.Date("at"),
                Note = r.Str("note"), UserName = r.Str("user_name"),
            },
            ("$n", limit));
    }

    /// <summary>Low-stock catalog items plus near-expiry / expired lots.</summary>
    public List<InventoryAlert> ListInventoryAlerts()
    {
        Require("inventory.view");
        var alerts = new List<InventoryAlert>();
        // Only active items are checked for low stock.
        var items = ListInventoryItems(activeOnly: true);
        foreach (var i in items)
        {
            // The comparison includes equality, so an item whose reorder level is 0 raises an
            // alert once its stock reaches 0.
            if (i.QtyOnHand <= i.ReorderLevel)
            {
                alerts.Add(new InventoryAlert
                {
                    Severity = "Low stock",
                    ItemId = i.Id,
                    ItemCode = i.Code,
                    ItemName = i.Name,
                    Detail = $"On hand {i.QtyOnHand:0.##} {i.Unit} (reorder at {i.ReorderLevel:0.##})",
                });
            }
        }

        // Only active lots with stock are scanned, so emptied lots never raise expiry alerts.
        var lots = ListInventoryLots(0, true);
        foreach (var l in lots)
        {
            // The ExpiryStatus strings must match "Expired" and "Near expiry" exactly. Any other
            // value adds no alert.
            if (l.ExpiryStatus == "Expired")
            {
                alerts.Add(new InventoryAlert
                {
                    Severity = "Expired",
                    ItemId = l.ItemId,
                    LotId = l.Id,
                    ItemCode = l.ItemCode,
                    ItemName = l.ItemName,
                    LotNo = l.LotNo,
                    Detail = $"Lot {(l.LotNo.Length == 0 ? "-" : l.LotNo)} expired {FormatDay(l.ExpiryDate)} · qty {l.QtyOnHand:0.##}",
                });
            }
            else if (l.ExpiryStatus == "Near expiry")
            {
                alerts.Add(new InventoryAlert
                {
                    Severity = "Near expiry",
                    ItemId = l.ItemId,
                    LotId = l.Id,
                    ItemCode = l.ItemCode,
                    ItemName = l.ItemName,
                    LotNo = l.LotNo,
                    Detail = $"Lot {(l.LotNo.Length == 0 ? "-" : l.LotNo)} expires {FormatDay(l.ExpiryDate)} · qty {l.QtyOnHand:0.##}",
                });
            }
        }

        // Expired alerts come first, then low stock, then near expiry, each group sorted by item
        // name regardless of case. Alerts that tie on both keys keep the order they were added in.
        return alerts.OrderBy(a => a.Severity switch
        {
            "Expired" => 0,
            "Low stock" => 1,
            _ => 2,
        })
            .ThenBy(a => a.ItemName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Must be given the caller's open session so the movement row is committed or discarded
    /// together with the lot change it records. qty is signed: positive for receipts and negative
    /// for issues and discards.
    /// </summary>
    private void InsertMovement(Session s, long lotId, long itemId, string kind, decimal qty,
        DateTime at, string note)
    {
        // Falls back to the operating-system account name when there is no current user.
        var user = User?.Username ?? Environment.UserName;
        s.Exec(
            "INSERT INTO inventory_movements(lot_id, item_id, kind, qty, at, note, user_name)\n" +
            "VALUES($lot, $item, $kind, $qty, $at, $note, $user)",
            ("$lot", lotId), ("$item", itemId), ("$kind", kind), ("$qty", qty),
            ("$at", at), ("$note", note.Trim()), ("$user", user));
    }

    /// <summary>
    /// Reads the four computed columns qty_on_hand, lot_count, expired_lots and near_lots, so it
    /// only works with queries that select them as ListInventoryItems does.
    /// </summary>
    private static InventoryItem MapItem(SqliteDataReader r) => new()
    {
        Id = r.Long("id"), Code = r.Str("code"), Name = r.Str("name"), Category = r.Str("category"),
        Unit = r.Str("unit"), Manufacturer = r.Str("manufacturer"), Storage = r.Str("storage"),
        ReorderLevel = r.Money("reorder_level"), Active = r.Bool("active"), Notes = r.Str("notes"),
        QtyOnHand = r.Money("qty_on_hand"), LotCount = r.Int("lot_count"),
        ExpiredLotCount = r.Int("expired_lots"), NearExpiryLotCount = r.Int("near_lots"),
    };
}
