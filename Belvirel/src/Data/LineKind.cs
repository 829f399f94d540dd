namespace Belvirel.Data;

public static class LineKind
{
    /// <summary>
    /// Single-letter codes. Test and Package are compared by these letters, not by the names.
    /// </summary>
    public const string Test = "T";
    public const string Package = "P";
}
