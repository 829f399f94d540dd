using Microsoft.Data.Sqlite;

namespace Belvirel.UI;

internal static class SecureUi
{
    /// <summary>
    /// Run UI work that is allowed to fail with a message (the encryption and restore steps all
    /// write to disk). Returns false if it failed, and says so.
    /// </summary>
    public static bool Run(IWin32Window owner, string failure, Action action)
    {
        // The wait cursor is put back on every path. The catch restores it before the warning, so
        // the message box is not shown under a wait cursor.
        var previous = Cursor.Current;
        Cursor.Current = Cursors.WaitCursor;
        try
        {
            // When Explain maps an exception to null, it is not caught here and passes to the
            // caller. Only expected failures become a warning and a false result.
            action();
            return true;
        }
        catch (Exception ex) when (Explain(ex, failure) is { } message)
        {
            Cursor.Current = previous;
            Ui.Warn(owner, message);
            return false;
        }
        finally
        {
            Cursor.Current = previous;
        }
    }

    /// <summary>The user-facing reason for a failure we expect to meet, or null if it is a bug.</summary>
    public static string? Explain(Exception ex, string failure) => ex switch
    {
        Belvirel.Data.LabException => ex.Message,               // already written for the person
        IOException or UnauthorizedAccessException or SqliteException
            or System.Security.Cryptography.CryptographicException or InvalidDataException
            => failure + "\n\n" + ex.Message,
        _ => null,
    };

    /// <summary>Restore a backup, asking for its Recovery Key if it needs one.</summary>
    public static Belvirel.Security.RestoreReport? Restore(
        IWin32Window owner, Belvirel.Security.DataProtection protection, string file)
    {
        // This starts with no key. Each pass retries the restore with the key typed on the pass
        // before, until it succeeds, fails for another reason, or the prompt is cancelled.
        string? recoveryKey = null;
        while (true)
        {
            Belvirel.Security.RestoreReport? report = null;
            Belvirel.Security.RecoveryKeyRequiredException? keyNeeded = null;

            bool done = Run(owner, "The backup could not be restored, and your current data is unchanged:", () =>
            {
                // A request for a key is kept out of Run so it is not shown as a failure. Run
                // returns true, and keyNeeded drives the prompt.
                try { report = protection.Restore(file, recoveryKey); }
                catch (Belvirel.Security.RecoveryKeyRequiredException ex) { keyNeeded = ex; }
            });

            if (keyNeeded is null)
                return done ? report : null;            // null = asked for, and the restore failed

            // Rejected tells a wrong key apart from a first request, so the message changes after
            // a bad attempt.
            using var prompt = new RecoveryKeyPrompt(keyNeeded.Rejected
                ? "That Recovery Key does not open this backup.\n\n" +
                  "Enter the Recovery Key that was in use when this backup was made."
                : "This backup was made on another computer, or before the encryption key was last changed.\n\n" +
                  "Enter the Recovery Key that was in use when this backup was made.");

            // Cancelling returns null, the same as a failed restore, so callers cannot tell the
            // two apart.
            if (prompt.ShowDialog(owner) != DialogResult.OK)
                return null;

            recoveryKey = prompt.Key;
        }
    }

    /// <summary>Show a freshly issued Recovery Key, and mark it as recorded only once confirmed.</summary>
    public static void ShowRecoveryKey(
        IWin32Window owner, Belvirel.Security.DataProtection protection, string recoveryKey, string intro)
    {
        using (var dialog = new RecoveryKeyDialog(recoveryKey, protection.KeyId, intro))
            dialog.ShowDialog(owner);

        // The only way out of that dialog is the confirmation, so reaching here means it was confirmed.
        protection.ConfirmRecoveryKey();
    }

    public static string? ChooseBackupToRestore(IWin32Window owner)
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Restore from a backup",
            Filter = "CyneDex backups (*.apmdxbak;*.apmedxbak;*.apmdxexport;*.db)|*.apmdxbak;*.apmedxbak;*.apmdxexport;*.db|All files (*.*)|*.*",
        };
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.FileName : null;
    }

    /// <summary>
    /// UseMnemonic is off so an ampersand in the text shows as itself rather than becoming an
    /// access key.
    /// </summary>
    public static Label Text(string text, int height, Font? font = null, Color? color = null) => new()
    {
        Text = text, Dock = DockStyle.Top, Height = height, Font = font ?? Theme.Regular,
        ForeColor = color ?? Theme.Text, UseMnemonic = false,
    };

    /// <summary>
    /// Upper casing makes a key typed in lower case read as printed. MaxLength 80 leaves room
    /// beyond the 36 characters of 9 groups of 4.
    /// </summary>
    public static TextBox KeyBox(bool readOnly) => new()
    {
        Dock = DockStyle.Top,
        Font = new Font("Consolas", 12.5f, FontStyle.Bold),
        TextAlign = HorizontalAlignment.Center,
        ReadOnly = readOnly,
        BackColor = readOnly ? Theme.TealSoft : Color.White,
        ForeColor = Theme.Nav,
        CharacterCasing = CharacterCasing.Upper,
        MaxLength = 80,
    };
}
