/*
 * Builds a three-tab catalog screen for single tests, packages and categories, with each grid
 * filled from Store. Reload refills all three grids, and LoadTests builds the tests grid as a mix
 * of row kinds: plain tests, panels that stand for a group of parameter tests, and single-test
 * packages. Each row kind is filtered by the search box and category combo, then ordered by the
 * sort combo. Grid actions open dialogs or call Store, and each success sets a dirty flag for its
 * tab and calls Reload. The Save buttons clear those flags, and ConfirmLeaveOrSave reads them
 * before the view is left.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Belvirel.Data;

namespace Belvirel.UI;

/// <summary>Single tests, packages and categories.</summary>
internal sealed class CatalogView : ViewBase
{
    /// <summary>
    /// Set while Reload rebuilds the category combo, so its SelectedIndexChanged handler skips
    /// LoadTests during the rebuild; Reload then calls LoadTests once itself.
    /// </summary>
    private bool _loading;
    private readonly TextBox _search = Ui.SearchBox("Search test code, name, category...", 230);
    private readonly ComboBox _category = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 210, Margin = new Padding(2, 5, 4, 0) };

    /// <summary>
    /// Sentinel entry with Id 0, which LoadTests reads as "no category filter"; it is re-added
    /// first each time the combo is rebuilt.
    /// </summary>
    private static readonly Category AllCategories = new(0, "All Categories", 0);

    /// <summary>
    /// These strings are both the sort combo's visible items and the labels matched in ApplySort,
    /// so changing one text changes both.
    /// </summary>
    private const string SortCatalog = "Catalog order";
    private const string SortCode = "Code";
    private const string SortName = "Name";
    private const string SortCategory = "Category";
    private const string SortSection = "Section";
    private const string SortPrice = "Price";
    private const string SortStatus = "Status";
    private readonly ComboBox _sortBy = Ui.Combo(140, SortCatalog, SortCode, SortName, SortCategory, SortSection, SortPrice, SortStatus);
    private readonly DataGridView _tests = Ui.Grid();
    private readonly DataGridView _packages = Ui.Grid();
    private readonly DataGridView _categories = Ui.Grid();

    /// <summary>
    /// Set by any successful add, edit, move, delete or price change in the tests or packages tab;
    /// cleared by the matching save or by Discard in ConfirmLeaveOrSave.
    /// </summary>
    private bool _testsDirty;
    private bool _packagesDirty;

    /// <summary>
    /// Shared by both save methods, so while one save runs, a second call to either returns false
    /// at once.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Assigned when TestsTab and PackagesTab build their bars; the save methods null-check them
    /// before toggling Enabled.
    /// </summary>
    private Button? _testsSaveBtn;
    private Button? _packagesSaveBtn;

    public CatalogView(Workspace workspace) : base(workspace)
    {
        // No data is loaded here; the grids stay empty until Reload runs.
        ThemedTabs tabs = new() { AccentHover = true };
        tabs.TabPages.Add(TestsTab());
        tabs.TabPages.Add(PackagesTab());
        tabs.TabPages.Add(CategoriesTab());
        Ui.Stack(this, Ui.Header("Diagnostic Test & Profile Catalog"), tabs);
    }

    public override void Reload()
    {
        // Fetched once so the same list feeds both the category combo and the categories grid.
        List<Category> categories = Store.ListCategories();
        _loading = true;
        // The selection is remembered by Id because the combo is refilled with new Category
        // objects; if that Id is gone (e.g. category 7 was deleted), the combo falls back to All
        // Categories.
        long selected = (_category.SelectedItem as Category)?.Id ?? 0;
        _category.Items.Clear();
        _category.Items.Add(AllCategories);
        _category.Items.AddRange(categories.Cast<object>().ToArray());
        _category.SelectedItem = categories.FirstOrDefault(c => c.Id == selected) ?? AllCategories;
        _loading = false;
        // Runs after _loading is cleared, so it is the only test reload during Reload.
        LoadTests();
        Ui.Fill(_packages, Store.ListPackages(activeOnly: false, singleOnly: false), p => new object[]
        {
            p.Code, p.Name, string.Join(", ", p.TestNames), Store.Money(p.Price), p.Active ? "Active" : "Inactive",
        });
        Ui.Fill(_categories, categories, c => new object[] { c.Name, c.TestCount.ToString() });
    }

    private void LoadTests()
    {
        long categoryId = (_category.SelectedItem as Category)?.Id ?? 0;
        string search = _search.Text.Trim();
        List<LabTest> filtered = Store.ListTests(search, categoryId, activeOnly: false);
        // With no search and no category, the filtered list already is the whole catalog;
        // otherwise a full unfiltered list is read so panels can still list all their parameters.
        List<LabTest> all = search.Length == 0 && categoryId == 0
            ? filtered
            : Store.ListTests("", 0, activeOnly: false);

        // Maps each fixed panel key to every catalog test matching that panel, ordered by
        // CatalogOrder.Sort; ToDictionary throws if two panel definitions share a key.
        var fixedPanels = CatalogPanels.All.ToDictionary(
            d => d.Key,
            d => (IReadOnlyList<LabTest>)CatalogOrder.Sort(
                all.Where(d.Matches),
                t => t.Category,
                t => t.Section,
                t => t.Code,
                t => t.Id,
                t => t.SortOrder).ToList());

        // Tracks panels already given a row, so a panel appears at most once however many of its
        // parameters match.
        HashSet<string> representedPanels = new(StringComparer.Ordinal);
        List<CatalogRow> rows = [];

        foreach (LabTest test in filtered)
        {
            CatalogPanelDef? def = CatalogPanels.Match(test);
            if (def is not null)
            {
                // The first matching parameter adds one row for the whole panel, built from the
                // full fixedPanels list rather than only the filtered tests; later parameters of
                // the same panel fall through to continue.
                if (representedPanels.Add(def.Key) && fixedPanels[def.Key].Count > 0)
                    rows.Add(CatalogRow.FromPanel(def, fixedPanels[def.Key]));
                continue;
            }

            rows.Add(CatalogRow.FromTest(test));
        }

        // While searching, a panel whose definition matches the text gets a row even when none of
        // its parameters matched individually.
        if (search.Length > 0)
        {
            foreach (CatalogPanelDef def in CatalogPanels.All)
            {
                if (representedPanels.Contains(def.Key) || !CatalogPanels.MatchesSearch(def, search))
                    continue;

                IReadOnlyList<LabTest> panelTests = fixedPanels[def.Key];
                if (panelTests.Count == 0)
                    continue;

                // Under a category filter, a panel is kept if at least one of its parameters is in
                // that category.
                if (categoryId != 0 && panelTests.All(p => p.CategoryId != categoryId))
                    continue;

                // Insert(0) puts these rows above the test rows; the packages loop below inserts
                // above them in turn, so each batch ends up in reverse order of processing.
                rows.Insert(0, CatalogRow.FromPanel(def, panelTests));
                representedPanels.Add(def.Key);
            }
        }

        // Single-test packages are shown in the tests grid as multi-test rows, filtered by exact
        // category Id and a case-insensitive substring match on name, code or category name.
        foreach (Package package in Store.ListPackages(activeOnly: false, singleOnly: true))
        {
            if (categoryId != 0 && package.CategoryId != categoryId)
                continue;

            if (search.Length > 0
                && !package.Name.Contains(search, StringComparison.OrdinalIgnoreCase)
                && !package.Code.Contains(search, StringComparison.OrdinalIgnoreCase)
                && !package.CategoryName.Contains(search, StringComparison.OrdinalIgnoreCase))
                continue;

            rows.Insert(0, CatalogRow.FromMultiTest(package));
        }

        // OrderBy is stable, so rows that tie keep the order built above; "Catalog order" or no
        // selection keeps that order as it is.
        rows = ApplySort(rows).ToList();
        // The array order must match the column order defined in TestsTab: code, name, category,
        // section, method, unit, range, price, status.
        Ui.Fill(_tests, rows, r => new object[]
        {
            r.DisplayCode,
            r.DisplayName,
            r.DisplayCategory,
            r.DisplaySection,
            r.DisplayMethod,
            r.DisplayUnit,
            r.DisplayRange,
            Store.Money(r.DisplayPrice),
            r.DisplayActive ? "Active" : "Inactive",
        });
    }

    /// <summary>Order rows for the catalog list according to the sort combo.</summary>
    private IEnumerable<CatalogRow> ApplySort(IReadOnlyList<CatalogRow> rows) => (_sortBy.SelectedItem as string ?? SortCatalog) switch
    {
        SortCode => rows.OrderBy(r => r.DisplayCode, StringComparer.OrdinalIgnoreCase),
        SortName => rows.OrderBy(r => r.DisplayName, StringComparer.OrdinalIgnoreCase),
        SortCategory => rows.OrderBy(r => r.DisplayCategory, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.DisplayName, StringComparer.OrdinalIgnoreCase),
        SortSection => rows.OrderBy(r => r.DisplaySection, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.DisplayName, StringComparer.OrdinalIgnoreCase),
        SortPrice => rows.OrderBy(r => r.DisplayPrice).ThenBy(r => r.DisplayName, StringComparer.OrdinalIgnoreCase),
        SortStatus => rows.OrderByDescending(r => r.DisplayActive).ThenBy(r => r.DisplayName, StringComparer.OrdinalIgnoreCase),
        _ => rows,
    };

    private TabPage TestsTab()
    {
        Ui.Col(_tests, "code", "CODE", 90, false, false);
        Ui.Col(_tests, "name", "TEST NAME", 200, true, false);
        Ui.Col(_tests, "category", "CATEGORY", 150, false, false);
        Ui.Col(_tests, "section", "SECTION", 120, false, false);
        Ui.Col(_tests, "method", "METHOD", 120, false, false);
        Ui.Col(_tests, "unit", "UNIT", 80, false, false);
        Ui.Col(_tests, "range", "REF RANGE", 200, true, false);
        Ui.Col(_tests, "price", "PRICE", 100, false, true);
        Ui.Col(_tests, "status", "STATUS", 76, false, false);
        // The action keys are matched as strings in the OnAction handler below, where any key
        // other than up, down or edit is treated as delete.
        Ui.ActStrip(_tests, "ACTIONS", 220,
            new Ui.ActItem("up", "Up", false),
            new Ui.ActItem("down", "Down", false),
            new Ui.ActItem("edit", "Edit", false),
            new Ui.ActItem("delete", "Delete", true));
        _tests.RowTemplate.Height = 38;
        Ui.ColorStatus(_tests, "status");

        // Dispatches on row kind first (multi-test package, then panel, then plain test), because
        // each kind stores its data in a different CatalogRow member.
        Ui.OnAction(_tests, (action, row) =>
        {
            CatalogRow item = Ui.Item<CatalogRow>(row);

            if (item.IsMultiTest)
            {
                Package package = item.MultiTest;
                // Packages and panels are not reordered from this grid; the user is pointed to
                // their edit dialogs.
                if (action is "up" or "down")
                {
                    Ui.Info(this, $"Open Edit on '{package.Name}' to reorder its parameters with Up / Down.");
                    return;
                }

                if (action == "edit")
                {
                    OpenCustomBuilder(package);
                    return;
                }

                // Reached for the delete action; deletes only the package and marks the tests tab
                // dirty.
                if (!Ui.ConfirmDelete(this, null,
                    $"Are you sure you want to delete '{package.Name}' from Single Diagnostic Tests? This action may not be reversible.\n\nHealth Packages / Profiles and past orders are not affected."))
                    return;

                Store.DeletePackage(package.Id);
                _testsDirty = true;
                Reload();
                return;
            }

            if (item.IsPanel)
            {
                if (action is "up" or "down")
                {
                    Ui.Info(this, $"Open Edit on '{item.Panel.Name}' to reorder its individual parameters with Up / Down.");
                    return;
                }

                if (action == "edit")
                {
                    ManagePanel(item.Panel);
                    return;
                }

                if (!Ui.ConfirmDelete(this, null,
                    $"Are you sure you want to delete all {item.Parameters.Count} parameters under '{item.Panel.Name}'? This action may not be reversible.\n\n"
                    + "They will also be removed from any packages. Past orders and reports are not affected."))
                    return;

                // Deletes each parameter in the row's list, which is the same count quoted in the
                // confirmation text.
                foreach (LabTest parameter in item.Parameters)
                    Store.DeleteTest(parameter.Id);
                _testsDirty = true;
                Reload();
                return;
            }

            LabTest test = item.Test;
            if (action is "up" or "down")
            {
                // MoveTest returning false (already first or last) is turned into a LabException
                // so Ui.Try shows the message; Reload runs only when the move succeeded. Up passes
                // -1 and down passes +1.
                if (Ui.Try(this, () =>
                {
                    if (!Store.MoveTest(test.Id, action == "up" ? -1 : 1))
                        throw new LabException(action == "up"
                            ? "This test is already at the top."
                            : "This test is already at the bottom.");
                }))
                {
                    _testsDirty = true;
                    Reload();
                }
            }
            else if (action == "edit")
            {
                EditTest(test);
            }
            else if (Ui.ConfirmDelete(this, null,
                         $"Are you sure you want to delete '{test.Name}' from the catalog? This action may not be reversible.\n\nIt will also be removed from any packages. Past orders and reports are not affected."))
            {
                Store.DeleteTest(test.Id);
                _testsDirty = true;
                Reload();
            }
        });
        // Opening a row goes to the same editor as its Edit action.
        Ui.OnOpen(_tests, row =>
        {
            CatalogRow item = Ui.Item<CatalogRow>(row);
            if (item.IsMultiTest)
                OpenCustomBuilder(item.MultiTest);
            else if (item.IsPanel)
                ManagePanel(item.Panel);
            else
                EditTest(item.Test);
        });
        // Typing refilters only the tests grid; the combo handlers are gated by _loading so
        // Reload's combo rebuild doesn't trigger them.
        Ui.OnTyped(_search, LoadTests);
        _category.SelectedIndexChanged += (_, __) => { if (!_loading) LoadTests(); };
        _sortBy.SelectedIndexChanged += (_, __) => { if (!_loading) LoadTests(); };

        // Both remove-prices buttons are created and wired but hidden.
        Button clearPricesBtn = Ui.Btn("Remove All Prices", Kind.Danger, ConfirmClearAllPrices);
        // Passes null, which OpenCustomBuilder opens in single-test mode; the second button opens
        // the plain test dialog instead.
        Button addNewTestBtn = Ui.Btn("+ Add New Test", Kind.Primary, () => OpenCustomBuilder(null));
        Button addSingleTestBtn = Ui.Btn("+ Add Single Test", Kind.Secondary, () => EditTest(null));
        clearPricesBtn.Visible = false;
        _testsSaveBtn = Ui.Btn("Save", Kind.Primary, () => { SaveTestsCatalog(); });

        FlowLayoutPanel bar = Ui.Bar(
            Ui.BarLabel("Search:"), _search,
            Ui.BarLabel("Department:"), _category,
            Ui.BarLabel("Sort by:"), _sortBy,
            addNewTestBtn, addSingleTestBtn, _testsSaveBtn, clearPricesBtn);
        return Page("Single Diagnostic Tests", bar, _tests);
    }

    /// <summary>
    /// Returns true only when the work inside Ui.Try completed; ConfirmLeaveOrSave relies on this
    /// to decide whether leaving may go ahead.
    /// </summary>
    private bool SaveTestsCatalog()
    {
        if (_saving)
            return false;

        _saving = true;
        if (_testsSaveBtn != null)
            _testsSaveBtn.Enabled = false;

        try
        {
            if (!Ui.Try(this, () =>
                {
                    // The list result is discarded; if this read throws, the dirty flag stays set
                    // and the method returns false.
                    Store.ListTests("", 0, activeOnly: false);
                    _testsDirty = false;
                    Reload();
                }))
                return false;

            Ui.Info(this, "Single Diagnostic Tests catalog saved permanently.");
            return true;
        }
        finally
        {
            _saving = false;
            // The view can be disposed while the info box or reload runs, so the button is only
            // re-enabled on a live view.
            if (_testsSaveBtn != null && !IsDisposed)
                _testsSaveBtn.Enabled = true;
        }
    }

    /// <summary>
    /// Same pattern as SaveTestsCatalog for the packages tab, sharing the same _saving guard.
    /// </summary>
    private bool SavePackagesCatalog()
    {
        if (_saving)
            return false;

        _saving = true;
        if (_packagesSaveBtn != null)
            _packagesSaveBtn.Enabled = false;

        try
        {
            if (!Ui.Try(this, () =>
                {
                    Store.ListPackages(activeOnly: false, singleOnly: false);
                    _packagesDirty = false;
                    Reload();
                }))
                return false;

            Ui.Info(this, "Health Packages / Profiles catalog saved permanently.");
            return true;
        }
        finally
        {
            _saving = false;
            if (_packagesSaveBtn != null && !IsDisposed)
                _packagesSaveBtn.Enabled = true;
        }
    }

    /// <summary>
    /// Returns true when the caller may leave: either nothing is dirty, the user discarded, or
    /// every dirty tab saved.
    /// </summary>
    public bool ConfirmLeaveOrSave()
    {
        if (!_testsDirty && !_packagesDirty)
            return true;

        switch (Ui.AskUnsavedChanges(FindForm(), "You have unsaved catalog changes. Save changes before closing?"))
        {
            case UnsavedChoice.Save:
                // Tests are saved before packages; if the tests save fails, the packages save is
                // not tried.
                if (_testsDirty && !SaveTestsCatalog())
                    return false;
                if (_packagesDirty && !SavePackagesCatalog())
                    return false;
                return true;
            case UnsavedChoice.Discard:
                _testsDirty = false;
                _packagesDirty = false;
                return true;
            // Any other answer, such as cancelling the prompt, keeps the user on the view.
            default:
                return false;
        }
    }

    /// <summary>
    /// Resets all catalog prices through Store and reloads on success; no dirty flag is set by this
    /// path.
    /// </summary>
    private void ConfirmClearAllPrices()
    {
        if (!Ui.Confirm(this, "Are you sure you want to remove all prices from each test category, parameter, and package?\n\n"
                              + "All catalog prices will be set to Rs. 0.00 so you can enter your lab's custom pricing.\n\n"
                              + "Past orders and existing patient invoices are NOT affected."))
            return;

        if (Ui.Try(this, () => Store.ClearAllCatalogPrices()))
        {
            Ui.Info(this, "All test and package prices have been set to Rs. 0.00.\nYou can now enter your own custom prices for each test and package.");
            Reload();
        }
    }

    /// <summary>
    /// A null test opens the dialog for a new test; only an OK result marks the tests tab dirty and
    /// reloads.
    /// </summary>
    private void EditTest(LabTest? test)
    {
        using TestDialog dialog = new(Store, test);
        if (dialog.ShowDialog(FindForm()) == DialogResult.OK)
        {
            _testsDirty = true;
            Reload();
        }
    }

    /// <summary>
    /// Opens the parameter list of a panel row; OK marks the tests tab dirty.
    /// </summary>
    private void ManagePanel(CatalogPanelDef panel)
    {
        using PanelParametersDialog dialog = new(Store, panel);
        if (dialog.ShowDialog(FindForm()) == DialogResult.OK)
        {
            _testsDirty = true;
            Reload();
        }
    }

    /// <summary>
    /// Columns must match the array built in Reload: code, name, comma-joined test names, price,
    /// status.
    /// </summary>
    private TabPage PackagesTab()
    {
        Ui.Col(_packages, "code", "CODE", 100, false, false);
        Ui.Col(_packages, "name", "PACKAGE / PROFILE", 200, true, false);
        Ui.Col(_packages, "tests", "TESTS INCLUDED", 420, true, false);
        Ui.Col(_packages, "price", "PRICE", 100, false, true);
        Ui.Col(_packages, "status", "STATUS", 76, false, false);
        Ui.ActStrip(_packages, "ACTIONS", 185,
            new Ui.ActItem("edit", "Edit", false),
            new Ui.ActItem("price", "Price", false),
            new Ui.ActItem("delete", "Delete", true));
        _packages.RowTemplate.Height = 38;
        Ui.ColorStatus(_packages, "status");

        // Edit and price are handled first; any other action is a confirmed package delete that
        // marks the packages tab dirty.
        Ui.OnAction(_packages, (action, row) =>
        {
            Package package = Ui.Item<Package>(row);
            if (action == "edit")
            {
                EditPackage(package);
                return;
            }

            if (action == "price")
            {
                QuickEditPackagePrice(package);
                return;
            }

            if (!Ui.ConfirmDelete(this, null,
                    $"Are you sure you want to delete the package '{package.Name}'? This action may not be reversible.\n\nIts individual tests stay in the catalog. Past orders are not affected."))
                return;

            Store.DeletePackage(package.Id);
            _packagesDirty = true;
            Reload();
        });
        Ui.OnOpen(_packages, row => EditPackage(Ui.Item<Package>(row)));

        Button clearPricesBtn = Ui.Btn("Remove All Prices (0.00)", Kind.Danger, ConfirmClearAllPrices);
        clearPricesBtn.Visible = false;
        Button addBtn = Ui.Btn("+ Add Package", Kind.Primary, () => EditPackage(null));

        _packagesSaveBtn = Ui.Btn("Save", Kind.Primary, () => { SavePackagesCatalog(); });

        FlowLayoutPanel bar = Ui.Bar(addBtn, _packagesSaveBtn, clearPricesBtn,
            Ui.BarLabel("Click 'Price' or 'Edit' to change package pricing, then click Save."));
        return Page("Health Packages / Profiles", bar, _packages);
    }

    /// <summary>
    /// The new price is applied through Store only after the dialog returns OK, and the tab is
    /// marked dirty only when that update succeeds.
    /// </summary>
    private void QuickEditPackagePrice(Package package)
    {
        using PackagePriceDialog dialog = new(package);
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
            return;

        if (Ui.Try(this, () => Store.UpdatePackagePrice(package.Id, dialog.Price)))
        {
            _packagesDirty = true;
            Reload();
        }
    }

    /// <summary>
    /// An existing package opens in its own single-test mode; null opens a new item in single-test
    /// mode. Success marks the tests tab dirty.
    /// </summary>
    private void OpenCustomBuilder(Package? package)
    {
        using CustomTestBuilderDialog dialog = new(Store, package, package?.IsSingleTest ?? true);
        if (dialog.ShowDialog(FindForm()) == DialogResult.OK)
        {
            _testsDirty = true;
            Reload();
        }
    }

    /// <summary>
    /// Always opens in package mode (false) and marks the packages tab dirty, unlike
    /// OpenCustomBuilder.
    /// </summary>
    private void EditPackage(Package? package)
    {
        using CustomTestBuilderDialog dialog = new(Store, package, false);
        if (dialog.ShowDialog(FindForm()) == DialogResult.OK)
        {
            _packagesDirty = true;
            Reload();
        }
    }

    private TabPage CategoriesTab()
    {
        Ui.Col(_categories, "name", "DEPARTMENT / CATEGORY", 300, true, false);
        Ui.Col(_categories, "tests", "TESTS", 90, false, true);
        Ui.ActStrip(_categories, "ACTIONS", 150,
            new Ui.ActItem("rename", "Rename", false),
            new Ui.ActItem("delete", "Delete", true));
        _categories.RowTemplate.Height = 38;

        // Any action other than rename is delete; Store.DeleteCategory runs only after
        // confirmation, and category changes never set a dirty flag.
        Ui.OnAction(_categories, (action, row) =>
        {
            Category category = Ui.Item<Category>(row);
            if (action == "rename")
            {
                EditCategory(category);
            }
            else if (Ui.ConfirmDelete(this, $"the category '{category.Name}'", null)
                     && Ui.Try(this, () => Store.DeleteCategory(category.Id)))
            {
                Reload();
            }
        });
        Ui.OnOpen(_categories, row => EditCategory(Ui.Item<Category>(row)));

        FlowLayoutPanel bar = Ui.Bar(Ui.Btn("+ Add Category", Kind.Primary, () => EditCategory(null)));
        return Page("Departments / Categories", bar, _categories);
    }

    /// <summary>
    /// Loops so that when saving fails, the dialog reopens with the name just typed; Cancel leaves
    /// without saving. Id 0 is passed for a new category.
    /// </summary>
    private void EditCategory(Category? category)
    {
        string name = category?.Name ?? "";
        while (true)
        {
            using InputDialog dialog = new(category is null ? "Add Category" : "Rename Category", "Category name:", name);
            if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
                return;

            name = dialog.Value;
            if (!Ui.Try(this, () => Store.SaveCategory(category?.Id ?? 0, name)))
                continue;

            Reload();
            return;
        }
    }

    /// <summary>
    /// Stacks the given controls top to bottom on a white, unpadded tab page.
    /// </summary>
    private static TabPage Page(string title, params Control[] topToBottom)
    {
        TabPage page = new(title) { BackColor = Color.White, Padding = new Padding(0) };
        Ui.Stack(page, topToBottom);
        return page;
    }
}
