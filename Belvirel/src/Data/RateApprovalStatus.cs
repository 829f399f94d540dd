namespace Belvirel.Data;

/// <summary>Status lifecycle for a doctor financial-rate row.</summary>
public static class RateApprovalStatus
{
    /// <summary>
    /// Four states, with Draft first. Values are title case.
    /// </summary>
    public const string Draft = "Draft";
    public const string Approved = "Approved";
    public const string Revoked = "Revoked";
    public const string Expired = "Expired";
}
