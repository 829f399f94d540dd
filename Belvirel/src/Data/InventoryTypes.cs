using System.Globalization;

namespace Belvirel.Data;

/// <summary>The fixed list of inventory item categories offered by the item dialog.</summary>
public static class InventoryCategory
{
    public static string[] All => Store.InventoryCategories;

    /// <summary>
    /// Maps a stored category onto an entry of <see cref="All"/>, ignoring case. A blank value gives
    /// "Reagent" (the store's default), and an unknown one gives "Other".
    /// </summary>
    public static string Normalize(string? value)
    {
        var v = (value ?? "").Trim();
        if (v.Length == 0) return "Reagent";
        return All.FirstOrDefault(c => string.Equals(c, v, StringComparison.OrdinalIgnoreCase)) ?? "Other";
    }
}

/// <summary>Inventory catalogue item (reagent, kit, consumable...). Stock lives on its lots;
/// <see cref="QtyOnHand"/> and the lot counts are aggregates filled by ListInventoryItems.</summary>
public sealed class InventoryItem
{
    public long Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "Reagent";
    public string Unit { get; set; } = "pcs";
    public string Manufacturer { get; set; } = "";
    public string Storage { get; set; } = "";
    public decimal ReorderLevel { get; set; }
    public bool Active { get; set; } = true;
    public string Notes { get; set; } = "";
    /// <summary>Sum of the quantities on the item's active lots.</summary>
    public decimal QtyOnHand { get; set; }
    /// <summary>Active lots with stock on hand.</summary>
    public int LotCount { get; set; }
    /// <summary>Active lots with stock whose expiry date is before today.</summary>
    public int ExpiredLotCount { get; set; }
    /// <summary>Active lots with stock expiring from today through
    /// <see cref="Store.InventoryNearExpiryDays"/> days ahead.</summary>
    public int NearExpiryLotCount { get; set; }

    /// <summary>
    /// Same precedence as the alert list: expired lots first, then low stock (inclusive, as
    /// in ListInventoryAlerts), then near expiry.
    /// </summary>
    public string StockStatus =>
        !Active ? "Inactive"
        : ExpiredLotCount > 0 ? "Expired"
        : QtyOnHand <= ReorderLevel ? "Low stock"
        : NearExpiryLotCount > 0 ? "Near expiry"
        : "OK";

    /// <summary>Shown by the receive dialog's item list.</summary>
    public override string ToString() => Name + " [" + Code + "]";
}

/// <summary>A received batch of an inventory item, with its own expiry and remaining quantity.</summary>
public sealed class InventoryLot
{
    public long Id { get; set; }
    public long ItemId { get; set; }
    public string ItemCode { get; set; } = "";
    public string ItemName { get; set; } = "";
    public string Unit { get; set; } = "";
    public string LotNo { get; set; } = "";
    public DateTime? ExpiryDate { get; set; }
    public decimal QtyOnHand { get; set; }
    public decimal UnitCost { get; set; }
    public string Supplier { get; set; } = "";
    public string InvoiceNo { get; set; } = "";
    public DateTime ReceivedAt { get; set; }
    public string Notes { get; set; } = "";
    public bool Active { get; set; } = true;

    /// <summary>
    /// Compared by day: before today is "Expired"; today through today plus
    /// <see cref="Store.InventoryNearExpiryDays"/> is "Near expiry"; no date is "No expiry".
    /// </summary>
    public string ExpiryStatus =>
        ExpiryDate is not { } d ? "No expiry"
        : d.Date < DateTime.Today ? "Expired"
        : d.Date <= DateTime.Today.AddDays(Store.InventoryNearExpiryDays) ? "Near expiry"
        : "OK";

    /// <summary>Shown by the issue dialog's lot list.</summary>
    public override string ToString() =>
        $"{ItemName} [{ItemCode}]  ·  Lot {(LotNo.Length == 0 ? "-" : LotNo)}  ·  "
        + (ExpiryDate is { } d ? "exp " + d.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture) : "no expiry");
}

/// <summary>One stock movement. <see cref="Qty"/> is signed: receive positive, issue and discard
/// negative, adjust the delta. <see cref="Kind"/> holds an <see cref="InventoryKind"/> value.</summary>
public sealed class InventoryMovement
{
    public long Id { get; set; }
    public long LotId { get; set; }
    public long ItemId { get; set; }
    public string ItemCode { get; set; } = "";
    public string ItemName { get; set; } = "";
    public string LotNo { get; set; } = "";
    public string Kind { get; set; } = "";
    public decimal Qty { get; set; }
    public DateTime At { get; set; }
    public string Note { get; set; } = "";
    public string UserName { get; set; } = "";
}

/// <summary>A low-stock, near-expiry or expired alert. Item-level (low stock) alerts have
/// <see cref="LotId"/> 0 and an empty <see cref="LotNo"/>.</summary>
public sealed class InventoryAlert
{
    /// <summary>"Expired", "Low stock" or "Near expiry".</summary>
    public string Severity { get; set; } = "";
    public long ItemId { get; set; }
    public long LotId { get; set; }
    public string ItemCode { get; set; } = "";
    public string ItemName { get; set; } = "";
    public string LotNo { get; set; } = "";
    public string Detail { get; set; } = "";
}
