/*
 * Manages the lab catalog's packages and custom multi-parameter tests, and its patient records,
 * and maps order summary rows. Each public method first calls Require with a permission name. It
 * then either opens a read session or begins a transaction, in which it writes an audit row with
 * WriteAudit and commits last. Packages are tied to tests through package_tests rows that carry
 * their own sort_order. SaveCustomTest stores a package row plus one tests row per parameter, and
 * RemoveUnlinkedParameter then retires parameter tests that lose their last package link. New
 * patients get a code built from a settings prefix and NextCode.
 */
using System.Globalization;
using System.Text.Json;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace Belvirel.Data;

public sealed partial class Store
{
    // ---------------------------------------------------------------- Packages
    public List<Package> ListPackages(bool activeOnly = false, bool? singleOnly = false)
    {
        Require("catalog.view");
        using var s = Db.Read();
        // activeOnly false binds as 0, so every package is listed. A null singleOnly drops the
        // single-test filter, but the default of false hides single-test packages.
        var list = s.Query(@"SELECT p.*, COALESCE(c.name, '') AS category_name
FROM packages p LEFT JOIN categories c ON c.id = p.category_id
WHERE ($active = 0 OR p.active = 1)
  AND ($single IS NULL OR p.is_single_test = $single)
ORDER BY p.name",
            r => new Package
            {
                Id = r.Long("id"), Code = r.Str("code"), Name = r.Str("name"),
                CategoryId = r.Long("category_id"), CategoryName = r.Str("category_name"),
                Specimen = r.Str("specimen"), Price = r.Money("price"),
                Active = r.Bool("active"), IsSingleTest = r.Bool("is_single_test"),
            }, ("$active", activeOnly), ("$single", singleOnly is null ? null : (singleOnly.Value ? 1L : 0L)));
        // Links are attached through this id lookup, so links to packages the filters left out are
        // skipped by TryGetValue.
        var dict = list.ToDictionary(p => p.Id);
        // Each package's TestIds and TestNames fill in category-name then test-name order, not
        // package_tests.sort_order; GetPackageTests gives the sorted view.
        foreach (var (pid, tid, tname) in s.Query(@"SELECT pt.package_id, t.id AS test_id, t.name
FROM package_tests pt JOIN tests t ON t.id = pt.test_id JOIN categories c ON c.id = t.category_id
ORDER BY c.name, t.name",
            r => (r.Long("package_id"), r.Long("test_id"), r.Str("name"))))
            if (dict.TryGetValue(pid, out var p)) { p.TestIds.Add(tid); p.TestNames.Add(tname); }
        return list;
    }

    public void SavePackage(Package p)
    {
        Require("catalog.edit");
        // Codes are compared and stored trimmed and upper-cased, so " cbc " is saved as "CBC".
        p.Code = p.Code.Trim().ToUpperInvariant();
        p.Name = p.Name.Trim();
        if (p.Code.Length == 0 || p.Name.Length == 0) throw new LabException("Package code and name are required.");
        if (p.TestIds.Count == 0) throw new LabException("Select at least one test for the package.");
        if (p.Price < 0) throw new LabException("Price cannot be negative.");
        using var s = Db.Begin();
        // Excluding the package's own id lets an edit keep its code; a new package has id 0 and is
        // checked against every row.
        if (s.Scalar<long>("SELECT COUNT(*) FROM packages WHERE code = $c AND id <> $id",
            ("$c", p.Code), ("$id", p.Id)) > 0)
            throw new LabException($"Package code '{p.Code}' is already in use.");
        // An id of 0 marks a new package. A CategoryId of 0 or below is stored as
        // InternalCategoryId.
        if (p.Id == 0)
        {
            s.Exec("INSERT INTO packages(code, name, category_id, specimen, price, active) VALUES($c, $n, $cat, $spec, $p, $a)",
                ("$c", p.Code), ("$n", p.Name), ("$cat", p.CategoryId > 0 ? p.CategoryId : InternalCategoryId), ("$spec", p.Specimen.Trim()), ("$p", p.Price), ("$a", p.Active));
            // The new row id is copied back onto the package, so the link rows and audit below use
            // it.
            p.Id = s.LastId();
        }
        else
        {
            s.Exec("UPDATE packages SET code = $c, name = $n, category_id = $cat, specimen = $spec, price = $p, active = $a WHERE id = $id",
                ("$c", p.Code), ("$n", p.Name), ("$cat", p.CategoryId > 0 ? p.CategoryId : InternalCategoryId), ("$spec", p.Specimen.Trim()), ("$p", p.Price), ("$a", p.Active), ("$id", p.Id));
            // The old links are dropped and rebuilt below from TestIds.
            s.Exec("DELETE FROM package_tests WHERE package_id = $id", ("$id", p.Id));
        }
        // Distinct keeps the first occurrence of each id, so TestIds [5, 7, 5] link as (5, 10) and
        // (7, 20).
        int order = 0;
        foreach (var tid in p.TestIds.Distinct())
        {
            order += 10;
            s.Exec("INSERT INTO package_tests(package_id, test_id, sort_order) VALUES($p, $t, $so)",
                ("$p", p.Id), ("$t", tid), ("$so", order));
        }
        WriteAudit(s, "catalog.edit", "package", p.Id.ToString(CultureInfo.InvariantCulture), p.Code);
        s.Commit();
    }

    public void UpdatePackagePrice(long id, decimal newPrice)
    {
        Require("catalog.edit");
        if (newPrice < 0) throw new LabException("Price cannot be negative.");
        using var s = Db.Begin();
        // No existence check is made: an id with no row updates nothing, yet the audit entry is
        // still written.
        s.Exec("UPDATE packages SET price = $p WHERE id = $id", ("$p", newPrice), ("$id", id));
        // The interpolated price is formatted with the current culture, not the invariant one used
        // for the id.
        WriteAudit(s, "catalog.edit", "package", id.ToString(CultureInfo.InvariantCulture), $"price={newPrice}");
        s.Commit();
    }

    public void ClearAllCatalogPrices()
    {
        Require("catalog.edit");
        using var s = Db.Begin();
        // Every test and package price is zeroed in one transaction, and a settings flag records
        // that the clear happened.
        s.Exec("UPDATE tests SET price = 0");
        s.Exec("UPDATE packages SET price = 0");
        s.Exec("INSERT OR REPLACE INTO settings(key, value) VALUES('catalog_prices_cleared', '1')");
        WriteAudit(s, "catalog.edit", "catalog", "0", "All test and package prices cleared to 0.00");
        s.Commit();
    }

    public void DeletePackage(long id)
    {
        Require("catalog.edit");
        using var s = Db.Begin(); // transaction-on-entry: cascade then audit are atomic
        // Only a single-test package has its test ids gathered, and this must happen before the
        // delete, while its link rows still exist.
        var testIds = s.Scalar<long>("SELECT COALESCE(is_single_test, 0) FROM packages WHERE id = $id", ("$id", id)) == 1
            ? s.Query("SELECT test_id FROM package_tests WHERE package_id = $id",
                  r => r.Long("test_id"), ("$id", id))
            : new List<long>();
        // The delete comes before the cleanup because RemoveUnlinkedParameter treats any remaining
        // link as another package.
        s.Exec("DELETE FROM packages WHERE id = $id", ("$id", id));
        foreach (var testId in testIds)
            RemoveUnlinkedParameter(s, testId);
        WriteAudit(s, "catalog.edit", "package", id.ToString(CultureInfo.InvariantCulture), "deleted");
        s.Commit();
    }

    /// <summary>
    /// Called once a test has lost its link to a package. A panel-parameter test that no other
    /// package links is deleted, or deactivated if orders still use it.
    /// </summary>
    private static void RemoveUnlinkedParameter(Session s, long testId)
    {
        // Tests that are not panel parameters are left untouched.
        if (s.Scalar<long>("SELECT COALESCE(is_panel_param, 0) FROM tests WHERE id = $id", ("$id", testId)) != 1)
            return;
        // This counts every remaining link as another package, which depends on the caller's own
        // link being gone already.
        var inOtherPkg = s.Scalar<long>("SELECT COUNT(*) FROM package_tests WHERE test_id = $id", ("$id", testId)) > 0;
        if (inOtherPkg) return;
        // A test still named by any order row is only deactivated, so that order history keeps its
        // reference.
        var used = s.Scalar<long>("SELECT COUNT(*) FROM order_tests WHERE test_id = $id", ("$id", testId)) > 0;
        if (used) s.Exec("UPDATE tests SET active = 0 WHERE id = $id", ("$id", testId));
        else s.Exec("DELETE FROM tests WHERE id = $id", ("$id", testId));
    }

    public List<LabTest> GetPackageTests(long packageId)
    {
        Require("catalog.view");
        using var s = Db.Read();
        // Tests are sorted first by positive package sort_order, then by positive test sort_order,
        // then by link insertion and id. Links (10, t5), (0, t3) and (0, t0) come back in that
        // order.
        return s.Query(@"SELECT t.*, c.name AS category, pt.sort_order AS pt_sort_order FROM tests t JOIN categories c ON c.id = t.category_id JOIN package_tests pt ON pt.test_id = t.id
WHERE pt.package_id = $id
ORDER BY CASE WHEN pt.sort_order > 0 THEN 0 ELSE 1 END,
         pt.sort_order,
         CASE WHEN t.sort_order > 0 THEN 0 ELSE 1 END,
         t.sort_order,
         pt.rowid, t.id",
            r => { var test = MapTest(r); var packageSort = r.Int("pt_sort_order"); if (packageSort > 0) test.SortOrder = packageSort; return test; }, ("$id", packageId));
    }

    /// <summary>
    /// The catch-all category: the first one the catalog seed creates ("Overall Tests", the doctor
    /// rates' fallback for every test), and the one a package without a category falls back to. No
    /// test is filed under it.
    /// </summary>
    public const long InternalCategoryId = 1;

    /// <summary>The sample types already written on tests or packages, each once, by name.</summary>
    public List<SampleType> ListSpecimens()
    {
        Require("catalog.view");
        using var s = Db.Read();
        // Blank specimens are skipped, UNION lists each value once, and the ordering ignores case.
        return s.Query(@"SELECT specimen FROM tests WHERE specimen <> ''
UNION SELECT specimen FROM packages WHERE specimen <> ''
ORDER BY specimen COLLATE NOCASE",
            r => new SampleType(r.Str("specimen")));
    }

    public long SaveCustomTest(CustomTestDefinition def)
    {
        Require("catalog.edit");
        def.Name = def.Name.Trim();
        if (def.Name.Length == 0) throw new LabException("Test name is required.");
        // Only 0 is rejected here, so any other category id passes through to the insert.
        if (def.CategoryId == 0) throw new LabException("Select a category for the test.");
        if (def.Parameters.Count == 0) throw new LabException("Add at least one parameter for the test.");
        if (def.Price < 0) throw new LabException("Price cannot be negative.");
        def.Code = def.Code.Trim().ToUpperInvariant();
        // A blank code is derived from the name, so "Lipid Profile" becomes "P-LIPIDPROFI".
        if (def.Code.Length == 0) def.Code = GenerateCode("P", def.Name);

        using var tr = Db.Begin();
        // The code is checked only against packages; each parameter's code is checked against
        // tests further down.
        var conflict = tr.Scalar<long?>("SELECT id FROM packages WHERE code = $c AND id <> $id",
            ("$c", def.Code), ("$id", def.Id));
        if (conflict != null) throw new LabException($"Test / Package code '{def.Code}' is already in use.");

        long pkgId;
        // This stays empty for a new definition, so no cleanup runs on insert.
        var oldParamIds = new HashSet<long>();
        if (def.Id == 0)
        {
            tr.Exec(@"INSERT INTO packages(code, name, category_id, specimen, price, active, is_single_test)
VALUES($c, $n, $cat, $spec, $p, $a, $st)",
                ("$c", def.Code), ("$n", def.Name), ("$cat", def.CategoryId),
                ("$spec", def.Specimen.Trim()), ("$p", def.Price), ("$a", def.Active),
                ("$st", def.IsSingleTest ? 1L : 0L));
            pkgId = tr.LastId();
        }
        else
        {
            pkgId = def.Id;
            // is_single_test is set only on insert; editing never changes it.
            tr.Exec(@"UPDATE packages
SET code = $c, name = $n, category_id = $cat, specimen = $spec, price = $p, active = $a
WHERE id = $id",
                ("$c", def.Code), ("$n", def.Name), ("$cat", def.CategoryId),
                ("$spec", def.Specimen.Trim()), ("$p", def.Price), ("$a", def.Active), ("$id", pkgId));
            // The current links are captured before they are rebuilt, so parameters removed in the
            // dialog can be found afterwards.
            foreach (var tid in tr.Query("SELECT test_id FROM package_tests WHERE package_id = $id",
                r => r.Long("test_id"), ("$id", pkgId)))
                oldParamIds.Add(tid);
        }

        // Each entry pairs a saved test id with its sort order; the package links are rebuilt from
        // these.
        var savedLinks = new List<(long, int)>();
        for (int i = 0; i < def.Parameters.Count; i++)
        {
            var param = def.Parameters[i];
            param.Name = param.Name.Trim();
            // A blank parameter name takes the test name and its 1-based position, for example
            // "Lipid Profile 2".
            if (param.Name.Length == 0) param.Name = $"{def.Name} {i + 1}";
            param.Code = param.Code.Trim().ToUpperInvariant();
            // A blank parameter code takes the test code and a two-digit position, so the third
            // parameter becomes "P-LIPIDPROFI-03".
            if (param.Code.Length == 0) param.Code = $"{def.Code}-{i + 1:D2}";
            // Without a positive SortOrder, parameters get 10, 20, 30… by position. The same value
            // goes on the test row and on its package link.
            var so = param.SortOrder > 0 ? param.SortOrder : (i + 1) * 10;
            // The section falls back from the parameter's own section, to the definition's
            // department, to the test name.
            var dept = !string.IsNullOrWhiteSpace(def.Department) ? def.Department.Trim() : def.Name;
            var sec = !string.IsNullOrWhiteSpace(param.Section) ? param.Section.Trim() : dept;
            var rt = ResultTypes.Normalize(param.ResultType);

            // An existing parameter keeps its row id. Its new code is not checked against other
            // tests here.
            if (param.Id > 0)
            {
                tr.Exec(@"UPDATE tests
SET code = $c, name = $n, category_id = $cat, section = $sec, method = $meth,
    unit = $u, ref_low = $low, ref_high = $high, ref_low_f = $lowF, ref_high_f = $highF,
    ref_text = $rt, price = $p, active = $a, sort_order = $so, result_type = $rtp,
    default_result = $dflt, result_options = $ro, specimen = $spec
WHERE id = $id",
                    ("$c", param.Code), ("$n", param.Name), ("$cat", def.CategoryId),
                    ("$sec", sec), ("$meth", param.Method.Trim()), ("$u", param.Unit.Trim()),
                    ("$low", param.RefLow), ("$high", param.RefHigh), ("$lowF", param.RefLowFemale), ("$highF", param.RefHighFemale),
                    ("$rt", param.RefText.Trim()), ("$p", param.Price), ("$a", param.Active),
                    ("$so", so), ("$rtp", rt), ("$dflt", param.DefaultResult.Trim()),
                    ("$ro", param.ResultOptions.Trim()), ("$spec", def.Specimen.Trim()),
                    ("$id", param.Id));
                savedLinks.Add((param.Id, so));
            }
            else
            {
                var code = param.Code;
                int collisionTries = 1;
                // A taken code gets a numeric suffix on the base code, so "CBC-01" tries
                // "CBC-01-1", then "CBC-01-2", and never "CBC-01-1-2".
                while (tr.Scalar<long>("SELECT COUNT(*) FROM tests WHERE code = $c", ("$c", code)) > 0)
                    code = $"{param.Code}-{collisionTries++}";
                param.Code = code;
                tr.Exec(@"INSERT INTO tests(code, name, category_id, section, method, unit, ref_low, ref_high,
                  ref_low_f, ref_high_f, ref_text, price, active, sort_order, result_type,
                  default_result, result_options, specimen, is_panel_param)
VALUES($c, $n, $cat, $sec, $meth, $u, $low, $high, $lowF, $highF, $rt, $p, $a, $so,
       $rtp, $dflt, $ro, $spec, $ipp)",
                    ("$c", param.Code), ("$n", param.Name), ("$cat", def.CategoryId),
                    ("$sec", sec), ("$meth", param.Method.Trim()), ("$u", param.Unit.Trim()),
                    ("$low", param.RefLow), ("$high", param.RefHigh), ("$lowF", param.RefLowFemale), ("$highF", param.RefHighFemale),
                    ("$rt", param.RefText.Trim()), ("$p", param.Price), ("$a", param.Active),
                    ("$so", so), ("$rtp", rt), ("$dflt", param.DefaultResult.Trim()),
                    ("$ro", param.ResultOptions.Trim()), ("$spec", def.Specimen.Trim()),
                    ("$ipp", def.IsSingleTest ? 1L : 0L));
                // The new id is written back onto the parameter, so a later save of the same
                // definition updates this row instead of inserting again.
                param.Id = tr.LastId();
                savedLinks.Add((param.Id, so));
            }
        }

        // The links are rebuilt from savedLinks, so removed parameters lose their link before the
        // cleanup below.
        tr.Exec("DELETE FROM package_tests WHERE package_id = $id", ("$id", pkgId));
        foreach (var (tid, so) in savedLinks)
            tr.Exec("INSERT INTO package_tests(package_id, test_id, sort_order) VALUES($p, $t, $so)",
                ("$p", pkgId), ("$t", tid), ("$so", so));

        // Parameter tests removed from this package and linked to no other package are deleted, or deactivated if orders still use them.
        var savedTestIds = savedLinks.Select(x => x.Item1).ToList();
        // Cleanup runs after the links are rebuilt, so a dropped parameter's only remaining links
        // belong to other packages.
        foreach (var oldId in oldParamIds.Where(id => !savedTestIds.Contains(id)))
            RemoveUnlinkedParameter(tr, oldId);

        WriteAudit(tr, "catalog.edit", "package", pkgId.ToString(CultureInfo.InvariantCulture), def.Code);
        tr.Commit();
        // The package id is returned for both inserts and updates.
        return pkgId;
    }

    private static string GenerateCode(string prefix, string name)
    {
        // Only letters and digits are kept, upper-cased and cut to 10 characters, so "Lipid
        // Profile" gives "LIPIDPROFI".
        var alnum = new string(name.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        if (alnum.Length > 10) alnum = alnum.Substring(0, 10);
        // A name with no letters or digits yields prefix plus "-TEST", for example "P-TEST".
        if (alnum.Length == 0) alnum = "TEST";
        return prefix + "-" + alnum;
    }

    private static Patient MapPatient(SqliteDataReader r) => new Patient
    {
        Id = r.Long("id"), Code = r.Str("code"), MrNo = r.Str("mr_no"), Name = r.Str("name"),
        Age = r.Int("age"), AgeUnit = r.Str("age_unit"), Gender = r.Str("gender"),
        Phone = r.Str("phone"), Email = r.Str("email"), Address = r.Str("address"),
        History = r.Str("history"), CreatedAt = r.Date("created_at"),
    };

    // ---------------------------------------------------------------- Patients
    public List<Patient> ListPatients(string search = "")
    {
        Require("patients.view");
        using var s = Db.Read();
        // The same pattern is matched against name, code, MR number, phone and email, and only the
        // 5000 newest matching patients by id are returned.
        return s.Query(@"SELECT * FROM patients
WHERE name LIKE $q ESCAPE '\' OR code LIKE $q ESCAPE '\' OR mr_no LIKE $q ESCAPE '\' OR phone LIKE $q ESCAPE '\' OR email LIKE $q ESCAPE '\'
ORDER BY id DESC
LIMIT 5000", MapPatient, ("$q", Like(search)));
    }

    public Patient GetPatient(long id)
    {
        Require("patients.view");
        using var s = Db.Read();
        // A missing row becomes a LabException instead of a null patient.
        return s.Query("SELECT * FROM patients WHERE id = $id", MapPatient, ("$id", id)).FirstOrDefault()
            ?? throw new LabException("This patient no longer exists.");
    }

    public Patient SavePatient(Patient p)
    {
        Require("patients.edit");
        p.Name = p.Name.Trim();
        p.MrNo = p.MrNo.Trim();
        if (p.Name.Length == 0) throw new LabException("Patient name is required.");
        if (p.Age < 0) throw new LabException("Age cannot be negative.");
        using var s = Db.Begin();
        // These shared parameters serve both the insert and the update. The object cast makes
        // every tuple the same type, so the array can be typed.
        var values = new[]
        {
            ("$mrNo", (object)p.MrNo), ("$name", p.Name), ("$age", p.Age),
            ("$unit", p.AgeUnit), ("$gender", p.Gender), ("$phone", p.Phone.Trim()),
            ("$email", p.Email.Trim()), ("$address", p.Address.Trim()), ("$history", p.History.Trim()),
        };
        bool isNew = p.Id == 0;
        if (isNew)
        {
            // The patient code is the prefix setting, or "PID" if none is set, then a dash and the
            // number NextCode supplies, for example "PID-42".
            var prefix = Setting(s, "patient_prefix", "PID");
            p.Code = NextCode(s, "seq_patient", n => $"{prefix}-{n}", "patients", "code");
            // The creation time is local time and is set only on insert; updates never change the
            // code or created_at.
            p.CreatedAt = DateTime.Now;
            s.Exec(@"INSERT INTO patients(code, mr_no, name, age, age_unit, gender, phone, email, address, history, created_at)
VALUES($code, $mrNo, $name, $age, $unit, $gender, $phone, $email, $address, $history, $created)",
                [.. values, ("$code", p.Code), ("$created", p.CreatedAt)]);
            p.Id = s.LastId();
        }
        else
        {
            s.Exec(@"UPDATE patients SET mr_no = $mrNo, name = $name, age = $age, age_unit = $unit, gender = $gender, phone = $phone,
    email = $email, address = $address, history = $history
WHERE id = $id", [.. values, ("$id", p.Id)]);
        }
        // The audit action tells a create from an update, and both record the patient code.
        WriteAudit(s, isNew ? "patient.create" : "patient.update", "patient",
            p.Id.ToString(CultureInfo.InvariantCulture), p.Code);
        s.Commit();
        return p;
    }

    public void DeletePatient(long id)
    {
        Require("patients.delete");
        using var s = Db.Begin(); // transaction-on-entry: count/cascade then audit are atomic
        // A patient with any order is refused before anything is deleted, and the message gives
        // the order count.
        var orders = s.Scalar<long>("SELECT COUNT(*) FROM orders WHERE patient_id = $id", ("$id", id));
        if (orders > 0) throw new LabException($"This patient has {orders} order(s) on record and cannot be deleted. Delete those orders first.");
        // The code is read before the delete so the audit entry can name the patient; a missing
        // row gives "".
        var code = s.Scalar<string>("SELECT code FROM patients WHERE id = $id", ("$id", id)) ?? "";
        s.Exec("DELETE FROM patients WHERE id = $id", ("$id", id));
        WriteAudit(s, "patient.delete", "patient", id.ToString(CultureInfo.InvariantCulture), code);
        s.Commit();
    }

    // ----------------------------------------------------------------- Orders
    private static OrderSummary MapSummary(SqliteDataReader r) => new OrderSummary
    {
        Id = r.Long("id"), OrderNo = r.Str("order_no"), Date = r.Date("order_date"),
        PatientId = r.Long("patient_id"), PatientCode = r.Str("patient_code"), PatientName = r.Str("patient_name"),
        Doctor = r.Str("doctor"), DoctorId = r.Long("doctor_id") is 0 ? null : r.Long("doctor_id"),
        Subtotal = r.Money("subtotal"),
        Discount = r.Money("discount"), Paid = r.Money("paid"), TestCount = r.Int("test_count"), DoneCount = r.Int("done_count"),
        RecordState = r.Str("record_state"), ArchiveReason = r.Str("archive_reason"), ArchivedBy = r.Str("archived_by"), ArchivedAt = r.NDate("archived_at"),
    };
}

/// <summary>A sample type offered by the test dialog; it shows as its name.</summary>
public sealed record SampleType(string Name)
{
    /// <summary>
    /// Returning Name lets lists and combo boxes show the sample type by its name.
    /// </summary>
    public override string ToString() => Name;
}
