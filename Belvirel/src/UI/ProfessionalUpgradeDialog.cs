using Belvirel.Licensing;
using Cynedex.Licensing;

namespace Belvirel.UI;

/// <summary>
/// The paid Professional plans and how to get one: the plans on offer, this computer's ID for the
/// supplier, and the licence import. OK means a usable licence is now installed; Retry means the
/// user goes on in read-only mode.
/// </summary>
internal sealed class ProfessionalUpgradeDialog : DialogBase
{
    public ProfessionalUpgradeDialog(LicenseStore store, string? reason = null, LicenseCheck? check = null)
        : base("CyneDex - Professional Plans", 560, 420)
    {
        check ??= store.Check();
        var grid = new FormGrid(140);
        grid.Add("", ExpiredLicenseDialog.InfoLabel(reason ?? "CyneDex Professional: every feature, for the term you choose.", bold: true));
        grid.Add("Plans", ExpiredLicenseDialog.InfoLabel(string.Join(", ",
            LicenseType.All.Where(t => t != LicenseType.Trial).Select(LicenseType.Display))));
        grid.Add("Current", ExpiredLicenseDialog.InfoLabel(check.Message, color: check.IsUsable ? Theme.Green : Theme.Red));
        grid.Add("Computer ID", ExpiredLicenseDialog.InfoLabel(DeviceFingerprint.Format(store.Fingerprint), bold: true));
        grid.Add("", ExpiredLicenseDialog.InfoLabel("Send the activation request to your supplier, then import the signed licence they return.",
            color: Theme.Muted));
        Ui.Stack(Body, grid);

        AddCancel("Close");
        AcceptButton = AddButton("Import Licence…", Kind.Primary, () =>
        {
            using var activation = new ActivationDialog(store, reason);
            if (activation.ShowDialog(this) == DialogResult.OK && store.Check().IsUsable)
                DialogResult = DialogResult.OK;
        });
        if (!check.IsUsable)
            AddButton("Continue Read-Only", Kind.Secondary, () => DialogResult = DialogResult.Retry);
    }
}
