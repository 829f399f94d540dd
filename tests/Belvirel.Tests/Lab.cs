using System.Reflection;
using System.Runtime.CompilerServices;
using Belvirel.Data;
using Belvirel.Licensing;
using Belvirel.Security;
using Belvirel.Update;
using Cynedex.Licensing;

namespace Belvirel.Tests;

// LicenceRuntime.Current, the ledger root, the update key and the install folder are static:
// the data-core tests share one collection that runs alone, and Lab.Dispose resets them.
[CollectionDefinition(nameof(DataCore), DisableParallelization = true)]
public sealed class DataCore;

static class TestHome
{
    /// <summary>A fresh HOME for the run; Mono puts special folders and its DPAPI keys under it.</summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "belvirel-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        foreach (var (name, sub) in new[] { ("HOME", ""), ("XDG_DATA_HOME", ".local/share"), ("XDG_CONFIG_HOME", ".config") })
            Environment.SetEnvironmentVariable(name, Directory.CreateDirectory(Path.Combine(Root, sub)).FullName);
        SQLitePCL.Batteries_V2.Init();
        // xunit runs the tests in an AppDomain of their own, which unloads before the process exits.
        AppDomain.CurrentDomain.DomainUnload += (_, _) => { try { Directory.Delete(Root, true); } catch (IOException) { } };
    }
}

/// <summary>
/// A first run as the program makes it (WelcomeDialog, then CreateAdminDialog): a new encrypted
/// database, its Store, the first admin signed in. Each test gets its own data folder.
/// </summary>
[Collection(nameof(DataCore))]
public abstract class Lab : IDisposable
{
    /// <summary>The cheapest Argon2id cost KdfCost accepts, for the Recovery Key and the passwords.</summary>
    internal static readonly KdfCost Cheap = new(8192, 1, 1);

    protected readonly string Dir = Path.Combine(TestHome.Root, Guid.NewGuid().ToString("N"));
    internal readonly DataProtection Protection;
    internal readonly string RecoveryKey;
    internal readonly Store Store;

    protected Lab()
    {
        TrialLedger.RootOverride = Path.Combine(Dir, "ledger");
        Protection = new DataProtection(Path.Combine(Dir, "data"), Cheap);
        RecoveryKey = Protection.CreateNew();
        Protection.ConfirmRecoveryKey();
        Store = new Store(Protection.OpenDatabase(), Cheap);
        Store.CreateFirstAdmin("admin", "Lab Admin", "1234");
        Assert.NotNull(Store.TrySignIn("admin", "1234"));
    }

    public void Dispose()
    {
        LicenceRuntime.Current = null;
        TrialLedger.RootOverride = null;
        IntegrityGuard.InstallDirectoryOverride = null;
        UpdateAuthority.PublicKeyOverride = null;
        Db.ReleaseFiles();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }

    internal long Category(string name) => Store.SaveCategory(0, name);

    internal LabTest Test(long category, string code, decimal price, decimal? low = null, decimal? high = null)
    {
        var test = new LabTest { Code = code, Name = code + " test", CategoryId = category, Price = price, RefLow = low, RefHigh = high };
        Store.SaveTest(test);
        return test;
    }

    internal long Patient(string gender = "Male") =>
        Store.SavePatient(new Patient { Name = "Ana Weiss", Age = 41, Gender = gender }).Id;

    internal long Order(long patient, decimal paidNow, DateTime? date = null, long? doctor = null, decimal discount = 0, params LineInput[] lines) =>
        Store.CreateOrder(new OrderInput { PatientId = patient, Date = date, DoctorId = doctor, Discount = discount, PaidNow = paidNow, Lines = [.. lines] });

    internal OrderSummary Summary(long order) => Store.GetOrder(order).Summary;

    /// <summary>A referring doctor with an approved 10% rate on Metabolic, and its 1000 GLU test.</summary>
    internal (long Doctor, LabTest Glucose) ApprovedDoctor()
    {
        var bio = Category("Metabolic");
        var doctor = Store.SaveDoctor(new Doctor { Name = "Dr. Ravi Menon" }).Id;
        Store.ApproveDoctorCategoryRate(Store.SaveDoctorCategoryRate(doctor, bio, 10, DateTime.Today.AddDays(-1), null, ""), "signed");
        return (doctor, Test(bio, "GLU", 1000));
    }

    /// <summary>The grid's row action, as its strip passes it on.</summary>
    internal static void Act(DataGridView grid, string key, int row)
    {
        var state = typeof(Belvirel.UI.Ui).GetMethod("StateOf", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [grid])!;
        ((Action<string, DataGridViewRow>)state.GetType().GetField("OnAction")!.GetValue(state)!)(key, grid.Rows[row]);
    }
}
