namespace Belvirel.Update;

/// <summary>
/// What IntegrityGuard.Check found: the status, a message for the user and the files that did not
/// match (empty unless some did).
/// </summary>
internal sealed record IntegrityReport(IntegrityStatus Status, string Message, IReadOnlyList<string> Issues);
