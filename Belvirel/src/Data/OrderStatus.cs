namespace Belvirel.Data;

public static class OrderStatus
{
    public const string Pending = "Pending";
    /// <summary>
    /// This value contains a space, so it differs from its member name.
    /// </summary>
    public const string InProgress = "In Progress";
    public const string Completed = "Completed";
    public const string Archived = "Archived";
    public const string Voided = "Voided";
}
