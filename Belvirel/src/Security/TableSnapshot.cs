/*
 * Holds a name, row count and hash as one value-compared record.
 */
namespace Belvirel.Security;

internal sealed record TableSnapshot(string Name, long Rows, string Hash);
