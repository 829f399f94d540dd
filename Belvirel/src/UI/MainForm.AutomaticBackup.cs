using Belvirel.Backup;

namespace Belvirel.UI;

internal sealed partial class MainForm
{
    /// <summary>
    /// Runs the automatic backup when it is due. A missing backup folder is pointed out once a
    /// session; failures are reported only when asked to.
    /// </summary>
    private void TryAutomaticBackup(bool notifyFailures)
    {
        var result = AutoBackup.RunIfDue(_workspace.Store, _workspace.Protection);

        if (result.Status == AutoBackupStatus.SkippedNoDestination && !_backupNoticeShown)
        {
            _backupNoticeShown = true;
            Ui.Info(this, result.Message);
        }
        else if (notifyFailures && result.Status is AutoBackupStatus.DestinationMissing or AutoBackupStatus.Failed)
            Ui.Warn(this, result.Message);
    }

    /// <summary>
    /// Mono's WinForms has no Control.LogicalToDeviceUnits; the window's own DPI scale factor
    /// (AutoScaleMode.Dpi from 96) does the same.
    /// </summary>
    private new int LogicalToDeviceUnits(int value) => (int)Math.Round(value * AutoScaleFactor.Width);
}
