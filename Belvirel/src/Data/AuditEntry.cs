/*
 * Holds one audit log row: an optional user id plus username, the action, the target entity and
 * its id, the time and free-text detail.
 */
namespace Belvirel.Data;

public sealed class AuditEntry
{
    public long Id { get; init; }
    public DateTime At { get; init; }
    public long? UserId { get; set; }
    public string Username { get; set; } = "";
    public string Action { get; set; } = "";
    public string Entity { get; set; } = "";
    public string EntityId { get; set; } = "";
    public string Detail { get; set; } = "";
}
