namespace Belvirel.Data;

/// <summary>Doctor financial-transaction lifecycle.</summary>
public static class DoctorTransactionStatus
{
    /// <summary>
    /// Values are title case, unlike the lowercase InventoryKind values.
    /// </summary>
    public const string Accrued = "Accrued";
    public const string Reversed = "Reversed";
}
