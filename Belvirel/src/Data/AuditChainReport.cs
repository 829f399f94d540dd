/*
 * Immutable record of a check's outcome: success flag, count checked, message.
 */
namespace Belvirel.Data;

public sealed record AuditChainReport(bool Ok, int Checked, string Message);
