using Belvirel.Data;
using Belvirel.Licensing;
using Belvirel.Security;
using Belvirel.UI;
using Belvirel.Update;

namespace Belvirel;

internal static class Program
{
    /// <summary>
    /// The licence or trial comes first, then the program files' integrity, the data (first run,
    /// encryption or unlock), a first administrator, the sign-in, and the main window.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        SQLitePCL.Batteries_V2.Init();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        var dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyneDex");
        var licenses = new LicenseStore(dataDirectory);
        LicenceRuntime.Current = licenses.Check();
        if (!LicenceRuntime.Current.IsUsable)
        {
            // An ended licence or trial may go on read-only (Retry); with none yet, the trial is offered.
            using Form dialog = LicenceRuntime.Current.License != null || TrialLedger.TryLoad() != null
                ? new ExpiredLicenseDialog(licenses, LicenceRuntime.Current)
                : new TrialStatusDialog(licenses);
            var result = dialog.ShowDialog();
            LicenceRuntime.Current = licenses.Check();
            if (result != DialogResult.Retry && !LicenceRuntime.Current.IsUsable)
                return;
        }

        var integrity = IntegrityGuard.Check();
        if (integrity.Status is not (IntegrityStatus.Ok or IntegrityStatus.Skipped))
            Ui.Warn(null, integrity.Message);

        var protection = new DataProtection(dataDirectory);
        var db = Startup.OpenDatabase(protection);
        if (db == null)
            return;
        var store = new Store(db);
        Theme.Load(store);
        if (!store.AuthEnabled)
        {
            using var create = new CreateAdminDialog(store);
            if (create.ShowDialog() != DialogResult.OK)
                return;
        }
        else
        {
            using var login = new LoginDialog(store, protection);
            if (login.ShowDialog() != DialogResult.OK)
                return;
        }
        Application.Run(new MainForm(store, protection, licenses));
    }
}
