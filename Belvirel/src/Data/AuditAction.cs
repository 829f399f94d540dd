namespace Belvirel.Data;

/// <summary>
/// Values follow "area.verb". Names and values do not always line up: Backup is "backup.create",
/// Restore is "backup.restore", and PatientRefund sits under "payment.". These are public consts,
/// so other assemblies embed the values at compile time and need a rebuild after a change.
/// </summary>
public static class AuditAction
{
    public const string LoginOk = "login.ok";
    public const string LoginFail = "login.fail";
    public const string LoginLock = "login.lock";
    public const string Logout = "logout";
    public const string UserCreate = "user.create";
    public const string UserUpdate = "user.update";
    public const string UserDeactivate = "user.deactivate";
    public const string UserPassword = "user.password";
    public const string PatientCreate = "patient.create";
    public const string PatientUpdate = "patient.update";
    public const string PatientDelete = "patient.delete";
    public const string OrderCreate = "order.create";
    public const string OrderUpdate = "order.update";
    public const string OrderDelete = "order.delete";
    public const string OrderArchive = "order.archive";
    public const string OrderVoid = "order.void";
    public const string AdminPinChange = "admin_pin.change";
    public const string AdminPinFailed = "admin_pin.failed";
    public const string ResultEdit = "result.edit";
    public const string PaymentAdd = "payment.add";
    public const string PaymentDelete = "payment.delete";
    public const string CatalogEdit = "catalog.edit";
    public const string InventoryEdit = "inventory.edit";
    public const string SettingsEdit = "settings.edit";
    public const string Backup = "backup.create";
    public const string Restore = "backup.restore";
    public const string ReportPrint = "report.print";
    public const string BillPrint = "bill.print";
    public const string DoctorCreate = "doctor.create";
    public const string DoctorUpdate = "doctor.update";
    public const string DoctorDeactivate = "doctor.deactivate";
    public const string DoctorDelete = "doctor.delete";
    public const string DoctorRateCreate = "doctor_rate.create";
    public const string DoctorRateApprove = "doctor_rate.approve";
    public const string DoctorRateRevoke = "doctor_rate.revoke";
    public const string DoctorFinancialAccrue = "doctor_financial.accrue";
    public const string DoctorFinancialReverse = "doctor_financial.reverse";
    public const string DoctorAdjustmentCreate = "doctor_adj.create";
    public const string DoctorSettlementCreate = "doctor_settle.create";
    public const string PatientRefund = "payment.refund";
    public const string RegionalSettingsEdit = "regional.edit";
    public const string CurrencyChange = "currency.change";
    public const string TaxConfigEdit = "tax_config.edit";
}
