/*
 * Builds the stock screen as four tabs over field grids: items with search, lots with expiry,
 * alerts, and recent movements. Reload runs the four loaders, and every dialog or row action that
 * ends with OK calls Reload, so all tabs and the alert banner refresh together. Editing controls
 * (header buttons, row action strips and Save Changes bars) are added only when
 * Store.Can("inventory.edit") holds, and that is checked once, during construction. Typing in the
 * search box refreshes only the items grid.
 */
using System.Globalization;
using Belvirel.Data;
using Belvirel.Printing;

namespace Belvirel.UI;

/// <summary>
/// Stock management: a searchable item master, per-batch lot expiry tracking,
/// low-stock / near-expiry / expired alerts, and the stock movement history. Receiving,
/// issuing, adjusting and discarding are started from here.
/// </summary>
internal sealed class InventoryView : ViewBase
{
    /// <summary>
    /// Its text is the only filter passed to any of the four loaders; lots, alerts and movements
    /// are always listed unfiltered.
    /// </summary>
    private readonly TextBox _search = Ui.SearchBox("Search item code, name, category, manufacturer...", 230);
    private readonly DataGridView _items = Ui.Grid();
    private readonly DataGridView _lots = Ui.Grid();
    private readonly DataGridView _alerts = Ui.Grid();
    private readonly DataGridView _movements = Ui.Grid();
    /// <summary>
    /// Hidden until LoadAlerts finds at least one alert, and its colors are rewritten on every
    /// load. UseMnemonic is off, so an ampersand in the text is shown as-is rather than read as an
    /// access key.
    /// </summary>
    private readonly Label _alertBanner = new()
    {
        Dock = DockStyle.Top,
        Height = 28,
        TextAlign = ContentAlignment.MiddleLeft,
        Padding = new Padding(10, 0, 10, 0),
        BackColor = Theme.BannerBack,
        ForeColor = Theme.BannerText,
        Font = Theme.SmallBold,
        UseMnemonic = false,
        Visible = false,
    };

    public InventoryView(Workspace workspace) : base(workspace)
    {
        // Each tab builder adds columns and handlers to its field grid and is called only here,
        // once.
        var tabs = new ThemedTabs { AccentHover = true };
        tabs.TabPages.Add(ItemsTab());
        tabs.TabPages.Add(LotsTab());
        tabs.TabPages.Add(AlertsTab());
        tabs.TabPages.Add(MovementsTab());

        // Without the edit permission the header gets no buttons at all; row action strips are
        // gated the same way in ItemsTab and LotsTab.
        var headerActions = Store.Can("inventory.edit")
            ? new Control[]
            {
                Ui.Btn("Issue Stock", Kind.Secondary, () => Issue()),
                Ui.Btn("Receive Stock", Kind.Accent, () => Receive()),
                Ui.Btn("+ Add Item", Kind.Primary, () => EditItem(null)),
            }
            : Array.Empty<Control>();
        Ui.Stack(this, Ui.Header("Reagent & Stock Inventory", headerActions), _alertBanner, tabs);
    }

    /// <summary>
    /// Called after every successful dialog and by each Save Changes button; every loader queries
    /// the store again, and only LoadItems reads the search text.
    /// </summary>
    public override void Reload()
    {
        LoadItems();
        LoadLots();
        LoadAlerts();
        LoadMovements();
    }

    // ------------------------------------------------------------------ Items / Stock tab

    private TabPage ItemsTab()
    {
        Ui.Col(_items, "code", "CODE", 90);
        Ui.Col(_items, "name", "ITEM", 200, grow: true);
        Ui.Col(_items, "category", "CATEGORY", 100);
        Ui.Col(_items, "qty", "ON HAND", 90, right: true);
        Ui.Col(_items, "unit", "UNIT", 60);
        Ui.Col(_items, "reorder", "REORDER", 80, right: true);
        Ui.Col(_items, "status", "STATUS", 100);
        Ui.Col(_items, "mfr", "MANUFACTURER", 140);
        // The action strip and the taller row height are added together, only for users who can
        // edit; others get a plain grid.
        if (Store.Can("inventory.edit"))
        {
            Ui.ActStrip(_items, "ACTIONS", 280, new Ui.ActItem("receive", "Receive"), new Ui.ActItem("issue", "Issue"), new Ui.ActItem("edit", "Edit"), new Ui.ActItem("delete", "Delete", true));
            _items.RowTemplate.Height = 38;
        }
        Ui.ColorStatus(_items, "status");

        // Each action reads the bound InventoryItem and passes its Id, so the receive and issue
        // dialogs open for that item.
        Ui.OnAction(_items, (action, row) =>
        {
            var item = Ui.Item<InventoryItem>(row);
            switch (action)
            {
                case "receive": Receive(itemId: item.Id); break;
                case "issue": Issue(itemId: item.Id); break;
                case "edit": EditItem(item); break;
                case "delete":
                    // The && short-circuits, so nothing is deleted unless the user confirms, and
                    // the grids reload only when Ui.Try returns true.
                    if (Ui.ConfirmDelete(this, "inventory item '" + item.Name + "'") && Ui.Try(this, () => Store.DeleteInventoryItem(item.Id)))
                        Reload();
                    break;
            }
        });
        // Double-click goes through EditItem, which returns early for an existing item when the
        // user lacks the edit permission, so read-only users get no dialog.
        Ui.OnOpen(_items, row => EditItem(Ui.Item<InventoryItem>(row)));
        Ui.OnTyped(_search, LoadItems);

        var tab = new TabPage("Items / Stock");
        var toolbar = Store.Can("inventory.edit")
            ? Ui.Bar(Ui.BarLabel("Search:"), _search, Ui.Btn("Save Changes", Kind.Primary, () => SaveInventorySection("Items / Stock")))
            : Ui.Bar(Ui.BarLabel("Search:"), _search);
        Ui.Stack(tab, toolbar, _items);
        return tab;
    }

    // ------------------------------------------------------------------ Lots / Expiry tab

    private TabPage LotsTab()
    {
        Ui.Col(_lots, "item", "ITEM", 180, grow: true);
        Ui.Col(_lots, "lot", "LOT / BATCH", 110);
        Ui.Col(_lots, "expiry", "EXPIRY", 100);
        Ui.Col(_lots, "qty", "QTY", 70, right: true);
        Ui.Col(_lots, "unit", "UNIT", 50);
        Ui.Col(_lots, "status", "STATUS", 100);
        Ui.Col(_lots, "supplier", "SUPPLIER", 120);
        Ui.Col(_lots, "received", "RECEIVED", 120);
        if (Store.Can("inventory.edit"))
        {
            Ui.ActStrip(_lots, "ACTIONS", 220, new Ui.ActItem("issue", "Issue"), new Ui.ActItem("adjust", "Adjust"), new Ui.ActItem("discard", "Discard", true));
            _lots.RowTemplate.Height = 38;
        }
        Ui.ColorStatus(_lots, "status");

        Ui.OnAction(_lots, (action, row) =>
        {
            var lot = Ui.Item<InventoryLot>(row);
            switch (action)
            {
                case "issue":
                    // Both ids are passed so the issue dialog starts on this batch rather than
                    // only the item.
                    Issue(itemId: lot.ItemId, lotId: lot.Id);
                    break;
                case "adjust":
                    // The adjust and discard dialogs receive the store and the whole lot, and the
                    // view reloads only on OK.
                    using (var d = new AdjustStockDialog(Store, lot))
                        if (d.ShowDialog(FindForm()) == DialogResult.OK) Reload();
                    break;
                case "discard":
                    using (var d = new DiscardStockDialog(Store, lot))
                        if (d.ShowDialog(FindForm()) == DialogResult.OK) Reload();
                    break;
            }
        });

        var tab = new TabPage("Lots / Expiry");
        if (Store.Can("inventory.edit"))
        {
            var toolbar = Ui.Bar(Ui.Btn("Save Changes", Kind.Primary, () => SaveInventorySection("Lots / Expiry")));
            Ui.Stack(tab, toolbar, _lots);
        }
        else
        {
            Ui.Stack(tab, _lots);
        }
        return tab;
    }

    // ------------------------------------------------------------------ Alerts tab

    private TabPage AlertsTab()
    {
        Ui.Col(_alerts, "severity", "ALERT", 100);
        Ui.Col(_alerts, "code", "CODE", 90);
        Ui.Col(_alerts, "name", "ITEM", 180, grow: true);
        Ui.Col(_alerts, "lot", "LOT", 100);
        Ui.Col(_alerts, "detail", "DETAIL", 320, grow: true);
        Ui.ColorStatus(_alerts, "severity");

        var tab = new TabPage("Alerts");
        if (Store.Can("inventory.edit"))
        {
            var toolbar = Ui.Bar(Ui.Btn("Save Changes", Kind.Primary, () => SaveInventorySection("Alerts")));
            Ui.Stack(tab, toolbar, _alerts);
        }
        else
        {
            Ui.Stack(tab, _alerts);
        }
        return tab;
    }

    // ------------------------------------------------------------------ Movements tab

    private TabPage MovementsTab()
    {
        Ui.Col(_movements, "at", "WHEN", 130);
        Ui.Col(_movements, "kind", "TYPE", 80);
        Ui.Col(_movements, "code", "CODE", 80);
        Ui.Col(_movements, "name", "ITEM", 160, grow: true);
        Ui.Col(_movements, "lot", "LOT", 90);
        Ui.Col(_movements, "qty", "QTY", 80, right: true);
        Ui.Col(_movements, "user", "USER", 100);
        Ui.Col(_movements, "note", "NOTE", 180, grow: true);

        var tab = new TabPage("Movements");
        if (Store.Can("inventory.edit"))
        {
            var toolbar = Ui.Bar(Ui.Btn("Save Changes", Kind.Primary, () => SaveInventorySection("Movements")));
            Ui.Stack(tab, toolbar, _movements);
        }
        else
        {
            Ui.Stack(tab, _movements);
        }
        return tab;
    }

    // ------------------------------------------------------------------ Loading

    private void SaveInventorySection(string section)
    {
        // Each tab's Save Changes button lands here; it reruns Reload inside Ui.Try and shows the
        // message naming that tab only when Ui.Try returns true.
        if (Ui.Try(this, Reload))
            Ui.Info(this, section + " inventory changes saved permanently.");
    }

    /// <summary>
    /// Quantities use "0.##" with the invariant culture: 12 shows as "12", 12.5 as "12.5", 0.125 as
    /// "0.13", always with a dot as separator whatever the machine locale. An empty manufacturer
    /// shows "-".
    /// </summary>
    private void LoadItems() =>
        Ui.Fill(_items, Store.ListInventoryItems(_search.Text), (InventoryItem i) => new object[]
        {
            i.Code,
            i.Name,
            i.Category,
            i.QtyOnHand.ToString("0.##", CultureInfo.InvariantCulture),
            i.Unit,
            i.ReorderLevel.ToString("0.##", CultureInfo.InvariantCulture),
            i.StockStatus,
            i.Manufacturer.Length == 0 ? "-" : i.Manufacturer,
        });

    /// <summary>
    /// Name and code are joined, so name "Saline" with code "S1" gives "Saline [S1]". A lot with no
    /// expiry date shows "-", as do an empty lot number and supplier.
    /// </summary>
    private void LoadLots() =>
        Ui.Fill(_lots, Store.ListInventoryLots(), (InventoryLot l) => new object[]
        {
            l.ItemName + " [" + l.ItemCode + "]",
            l.LotNo.Length == 0 ? "-" : l.LotNo,
            l.ExpiryDate is { } ed ? Formats.Day(ed) : "-",
            l.QtyOnHand.ToString("0.##", CultureInfo.InvariantCulture),
            l.Unit,
            l.ExpiryStatus,
            l.Supplier.Length == 0 ? "-" : l.Supplier,
            Formats.Stamp(l.ReceivedAt),
        });

    private void LoadAlerts()
    {
        // Fetched once and reused for the grid, the banner counts and the color choice, so all
        // three describe the same list.
        var alerts = Store.ListInventoryAlerts();
        Ui.Fill(_alerts, alerts, (InventoryAlert a) => new object[] { a.Severity, a.ItemCode, a.ItemName, a.LotNo.Length == 0 ? "-" : a.LotNo, a.Detail });
        _alertBanner.Visible = alerts.Count > 0;
        // The breakdown matches Severity strings exactly: 5 alerts with 1 "Expired", 3 "Low stock"
        // and 1 "Near expiry" read "5 stock alert(s): 1 expired · 3 low · 1 near expiry". An alert
        // with any other severity counts toward the total but in no breakdown.
        _alertBanner.Text = alerts.Count == 0
            ? ""
            : $"{alerts.Count} stock alert(s): {alerts.Count(a => a.Severity == "Expired")} expired · {alerts.Count(a => a.Severity == "Low stock")} low · {alerts.Count(a => a.Severity == "Near expiry")} near expiry";
        // The else branch restores the theme colors; without it the reused label would stay red
        // after the last expired alert is gone.
        if (alerts.Any(a => a.Severity == "Expired"))
        {
            _alertBanner.BackColor = Theme.Red;
            _alertBanner.ForeColor = Color.White;
        }
        else
        {
            _alertBanner.BackColor = Theme.BannerBack;
            _alertBanner.ForeColor = Theme.BannerText;
        }
    }

    /// <summary>
    /// The signed format "+0.##;-0.##;0" turns 5 into "+5", -2.5 into "-2.5" and zero into "0"; a
    /// nonzero value that rounds to zero, such as 0.001, also falls to the zero section and shows
    /// "0".
    /// </summary>
    private void LoadMovements() =>
        Ui.Fill(_movements, Store.ListInventoryMovements(200), (InventoryMovement m) => new object[]
        {
            Formats.Stamp(m.At),
            m.Kind,
            m.ItemCode,
            m.ItemName,
            m.LotNo.Length == 0 ? "-" : m.LotNo,
            m.Qty.ToString("+0.##;-0.##;0", CultureInfo.InvariantCulture),
            m.UserName,
            m.Note.Length == 0 ? "-" : m.Note,
        });

    // ------------------------------------------------------------------ Actions

    private void EditItem(InventoryItem? item)
    {
        // Only existing items are checked; a null item comes from the Add button, which exists
        // only for editors.
        if (item is not null && !Store.Can("inventory.edit"))
            return;
        using var d = new InventoryItemDialog(Store, item);
        if (d.ShowDialog(FindForm()) == DialogResult.OK)
            Reload();
    }

    /// <summary>
    /// The header button passes no item id; the items row action passes the row's Id.
    /// </summary>
    private void Receive(long? itemId = null)
    {
        using var d = new ReceiveStockDialog(Store, itemId);
        if (d.ShowDialog(FindForm()) == DialogResult.OK)
            Reload();
    }

    /// <summary>
    /// The header button passes neither id, the items row action only the item id, and the lots row
    /// action both.
    /// </summary>
    private void Issue(long? itemId = null, long? lotId = null)
    {
        using var d = new IssueStockDialog(Store, itemId, lotId);
        if (d.ShowDialog(FindForm()) == DialogResult.OK)
            Reload();
    }
}
