using Belvirel.Data;

namespace Belvirel.Security;

/// <summary>What protecting a laboratory produced, which the interface reports.</summary>
/// <param name="RecoveryKey">The one-time recovery key.</param>
/// <param name="KeptOriginal">The earlier readable copy of the laboratory.</param>
/// <param name="Verified">The check that was done after writing.</param>
internal sealed record EncryptionReport(string RecoveryKey, string KeptOriginal, DbSnapshot Verified);

/// <summary>What restoring a backup produced, which the interface reports.</summary>
/// <param name="SafetyCopy">The copy kept of the laboratory that was restored over.</param>
/// <param name="NewRecoveryKey">The recovery key issued for the restored laboratory.</param>
internal sealed record RestoreReport(string SafetyCopy, string NewRecoveryKey);
