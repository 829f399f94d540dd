namespace Belvirel.Data;

public static class InventoryKind
{
    /// <summary>
    /// Values are all lowercase, unlike the title-case status classes.
    /// </summary>
    public const string Receive = "receive";
    public const string Issue = "issue";
    public const string Adjust = "adjust";
    public const string Discard = "discard";
}
