using Belvirel.Data;
using Microsoft.Data.Sqlite;

namespace Belvirel.UI;

internal static class Startup
{
    /// <summary>
    /// Everything the user must get right before the window opens: deciding whether this is a
    /// first run or a return to an existing laboratory, and - for the returning case - converting
    /// an earlier data store, unlocking an encrypted one, or restoring from a backup.
    /// </summary>
    public static Db? OpenDatabase(Belvirel.Security.DataProtection protection)
    {
        // Each dialog moves State on and returns OK, and the loop then shows whichever dialog the
        // new State calls for until it is Ready. Any other result ends start-up with null.
        while (protection.State != Belvirel.Security.ProtectionState.Ready)
        {
            using Form dialog = protection.State switch
            {
                Belvirel.Security.ProtectionState.Fresh => new WelcomeDialog(protection),
                Belvirel.Security.ProtectionState.PlainDatabase => new EncryptDataDialog(protection),
                _ => new UnlockDialog(protection),
            };

            if (dialog.ShowDialog() != DialogResult.OK)
                return null;
        }

        // A database whose Recovery Key was never confirmed as recorded gets a new one now, rather
        // than leaving the owner locked to this Windows account with nothing to show for it.
        if (!protection.RecoveryKeyConfirmed)
        {
            // No main window exists yet, so there is no owner to pass.
            SecureUi.ShowRecoveryKey(null, protection, protection.NewRecoveryKey(),
                "The Recovery Key for your data was never confirmed as recorded, so a new one has been issued. " +
                "Any earlier one no longer works.");
        }

        try
        {
            // Returning null on failure keeps the database from being opened until the safety
            // backup has been written.
            protection.BackupIfSchemaUpgradePending();
        }
        catch (Exception ex) when (ex is LabException or IOException or UnauthorizedAccessException)
        {
            Ui.Warn(null, "A schema upgrade is needed, but a safety backup could not be written first:\n\n" +
                ex.Message + "\n\nFix the problem (disk space or Recovery Key), then open CyneDex again.");
            return null;
        }

        return protection.OpenDatabase();
    }
}
