namespace Belvirel.Data;

public static class PayStatus
{
    /// <summary>
    /// Partial sits between Unpaid and Paid. Values are title case.
    /// </summary>
    public const string Unpaid = "Unpaid";
    public const string Partial = "Partial";
    public const string Paid = "Paid";
}
