/*
 * Models a user account and the role-based permission scheme. Each account stores a role id
 * string; RoleId turns that id into a display name and description, and Perm.ForRole turns the
 * same id into the permission strings it grants. Lock state is computed from LockedUntil against
 * the local clock each time it is read, so nothing has to clear a lapsed lock. An unknown role id
 * shows its raw id as its name and is granted no permissions.
 */
namespace Belvirel.Data;

public sealed class UserAccount
{
    public long Id { get; init; }
    public string Username { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string RoleId { get; init; } = "";
    /// <summary>
    /// Defaults to true, so an initializer that leaves it out produces an active account.
    /// </summary>
    public bool Active { get; init; } = true;
    public bool MustChangePassword { get; init; }
    public DateTime? LockedUntil { get; init; }
    public int FailedAttempts { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime UpdatedAt { get; init; }

    /// <summary>
    /// Fully qualified because inside this class the name RoleId refers to the RoleId property, not
    /// the static class.
    /// </summary>
    public string RoleName => Belvirel.Data.RoleId.NameOf(RoleId);
    /// <summary>
    /// True only when LockedUntil is set and later than the local DateTime.Now. Null or a past time
    /// counts as unlocked. For example, a lock ending one minute from now reads as locked and stops
    /// doing so once that minute passes.
    /// </summary>
    public bool IsLocked => LockedUntil is { } until && until > DateTime.Now;
}

public static class RoleId
{
    /// <summary>
    /// These stored values are what NameOf and Perm.ForRole match against, by exact case-sensitive
    /// string equality, so renaming one changes which accounts match it.
    /// </summary>
    public const string SuperAdmin = "super_admin";
    public const string LabAdmin = "lab_admin";
    public const string LabManager = "lab_manager";
    public const string Technician = "technician";
    public const string Receptionist = "receptionist";
    public const string Accountant = "accountant";
    public const string ReportViewer = "report_viewer";

    /// <summary>
    /// If no role matches, FirstOrDefault on a value-tuple array returns the default tuple, whose
    /// Name is null, so ?? hands back the id itself. For example, NameOf("guest") returns "guest".
    /// </summary>
    public static string NameOf(string id) =>
        All.FirstOrDefault(r => r.Id == id).Name ?? id;

    /// <summary>
    /// Blurb is display text only. The permissions each role actually gets come from Perm.ForRole,
    /// so editing a blurb does not change access, and changing access does not update the blurb.
    /// </summary>
    public static readonly (string Id, string Name, string Blurb)[] All =
    [
        (SuperAdmin, "Super Admin", "Full access, including users and encryption settings"),
        (LabAdmin, "Laboratory Administrator", "Laboratory settings, users, backups and day-to-day work"),
        (LabManager, "Lab Manager", "Patients, orders, results, catalog and billing; no user accounts"),
        (Technician, "Laboratory Technician", "Results entry and reports; no billing or settings"),
        (Receptionist, "Receptionist", "Patients, new orders and bills; no results or catalog edits"),
        (Accountant, "Accountant", "Orders, payments and bills; no results or catalog edits"),
        (ReportViewer, "Report Viewer", "Read-only: patients, orders, results and printing reports"),
    ];
}

/// <summary>Permission strings and their mapping to roles.</summary>
public static class Perm
{
    /// <summary>
    /// Each permission is an "area.action" string, and the doctor financial group shares the
    /// doctor_financial prefix. The constant values, not the field names, are what get compared.
    /// </summary>
    public const string PatientsView = "patients.view";
    public const string PatientsEdit = "patients.edit";
    public const string PatientsDelete = "patients.delete";
    public const string OrdersView = "orders.view";
    public const string OrdersCreate = "orders.create";
    public const string OrdersEdit = "orders.edit";
    public const string OrdersDelete = "orders.delete";
    public const string ResultsView = "results.view";
    public const string ResultsEdit = "results.edit";
    public const string CatalogView = "catalog.view";
    public const string CatalogEdit = "catalog.edit";
    public const string InventoryView = "inventory.view";
    public const string InventoryEdit = "inventory.edit";
    public const string BillingView = "billing.view";
    public const string BillingEdit = "billing.edit";
    public const string BillingRefund = "billing.refund";
    public const string DoctorsView = "doctors.view";
    public const string DoctorsEdit = "doctors.edit";
    public const string DoctorFinancialView = "doctor_financial.view";
    public const string DoctorRatesEdit = "doctor_financial.rates";
    public const string DoctorSettlement = "doctor_financial.settle";
    public const string DoctorAdjust = "doctor_financial.adjust";
    public const string ReportsPrint = "reports.print";
    public const string BillsPrint = "bills.print";
    public const string SettingsView = "settings.view";
    public const string SettingsEdit = "settings.edit";
    public const string UsersManage = "users.manage";
    public const string BackupManage = "backup.manage";
    public const string AuditView = "audit.view";
    public const string SecurityKeys = "security.keys";

    /// <summary>
    /// Lists each of the 30 constants exactly once. It is returned unchanged for the two admin
    /// roles, so any new constant must be added here to reach those roles.
    /// </summary>
    public static readonly string[] All =
    [
        PatientsView, PatientsEdit, PatientsDelete,
        OrdersView, OrdersCreate, OrdersEdit, OrdersDelete,
        ResultsView, ResultsEdit,
        CatalogView, CatalogEdit,
        InventoryView, InventoryEdit,
        BillingView, BillingEdit, BillingRefund,
        DoctorsView, DoctorsEdit,
        DoctorFinancialView, DoctorRatesEdit, DoctorSettlement, DoctorAdjust,
        ReportsPrint, BillsPrint,
        SettingsView, SettingsEdit,
        UsersManage, BackupManage, AuditView, SecurityKeys,
    ];

    /// <summary>
    /// Matches the exact role string. Super admin and lab admin both get every permission. Lab
    /// manager gets 27 of the 30, with no billing refund, user management or security keys. The
    /// other roles get fixed subsets. Any other value, including an empty or unknown id, falls to
    /// the default arm and gets an empty list, so an unrecognised role has no access.
    /// </summary>
    public static IReadOnlyList<string> ForRole(string roleId) => roleId switch
    {
        RoleId.SuperAdmin => All,
        RoleId.LabAdmin => All,
        RoleId.LabManager =>
        [
            PatientsView, PatientsEdit, PatientsDelete,
            OrdersView, OrdersCreate, OrdersEdit, OrdersDelete,
            ResultsView, ResultsEdit,
            CatalogView, CatalogEdit,
            InventoryView, InventoryEdit,
            DoctorsView, DoctorsEdit,
            DoctorFinancialView, DoctorRatesEdit, DoctorSettlement, DoctorAdjust,
            BillingView, BillingEdit,
            ReportsPrint, BillsPrint,
            SettingsView, SettingsEdit,
            BackupManage, AuditView,
        ],
        RoleId.Technician =>
        [
            PatientsView, OrdersView, ResultsView, ResultsEdit,
            CatalogView, InventoryView, InventoryEdit, ReportsPrint,
        ],
        RoleId.Receptionist =>
        [
            PatientsView, PatientsEdit, OrdersView, OrdersCreate, OrdersEdit,
            CatalogView, InventoryView, DoctorsView, BillsPrint,
        ],
        RoleId.Accountant =>
        [
            PatientsView, OrdersView,
            BillingView, BillingEdit, BillingRefund,
            DoctorsView, DoctorFinancialView, DoctorRatesEdit, DoctorSettlement, DoctorAdjust,
            InventoryView,
            BillsPrint, ReportsPrint,
        ],
        RoleId.ReportViewer =>
        [
            PatientsView, OrdersView, ResultsView, CatalogView, InventoryView, ReportsPrint,
        ],
        _ => [],
    };
}
