/*
 * Builds and updates a lab database's starting data through a Session: default settings, a catalog
 * of tests and packages with reference ranges, sections, result defaults and specimens, and the
 * currency, country and regional rows. SeedCatalogCore does the catalog work through its local
 * helpers Cat, T, P and Qual. It runs either as a writer or as a dry run that only collects sample
 * prices, and ClearUntouchedDefaultPrices and ApplySamplePricesForTests use that dry run to
 * compare or restore prices without writing the catalog again. Most Ensure methods look at
 * existing rows or settings flags before writing, so they can run against a database that already
 * holds data. Several steps stamp catalog_seed_version in settings with CatalogSeedVersion through
 * INSERT OR REPLACE.
 */
using System.Globalization;

namespace Belvirel.Data;

/// <summary>
/// Keeps no state between calls: every method works only through the Session it is given. Later
/// steps still depend on rows written by earlier ones, because EnsureNormalDefaults and the catalog
/// updates find tests by the codes SeedCatalogCore creates.
/// </summary>
internal static class Seed
{
    // Bump when shipped ref ranges / prices / test definitions change.
    public const int CatalogSeedVersion = 5;

    /// <summary>
    /// Writes the ten starting settings rows and then builds the catalog. The settings use plain
    /// INSERT, while every later settings write in this class uses INSERT OR REPLACE.
    /// </summary>
    public static void Run(Session s)
    {
        // Each pair becomes one settings row and every value is stored as text, including the
        // sequence counters seq_patient and seq_order, which both start at "1001". The "Rs."
        // currency value is also the fallback symbol EnsureRegional uses when this setting is
        // blank.
        foreach (var (k, v) in new Dictionary<string, string>
        {
            ["lab_name"] = "My Laboratory", ["currency"] = "Rs.",
            ["patient_prefix"] = "PID", ["order_prefix"] = "ORD",
            ["seq_patient"] = "1001", ["seq_order"] = "1001",
            ["sign_role"] = "Pathologist", ["sign2_role"] = "Medical Lab Technologist",
            ["bill_footer"] = "Thank you for choosing us.",
            ["report_footer"] = "Results relate only to the sample tested. Please correlate clinically.",
        })
            s.Exec("INSERT INTO settings(key, value) VALUES($k, $v)", ("$k", k), ("$v", v));

        // Runs after the settings inserts. The catalog step writes catalog_seed_version itself
        // with INSERT OR REPLACE, which is why that key is not among the plain inserts above.
        EnsureCatalog(s);
    }

    /// <summary>
    /// Passing a live session and two null dictionaries selects write mode with no price
    /// collection. Tests and packages are inserted with price 0 here, so sample prices reach the
    /// database only through ApplySamplePricesForTests.
    /// </summary>
    public static void EnsureCatalog(Session s)
    {
        SeedCatalogCore(s, null, null);
    }

    /// <summary>
    /// Fills blank default results for the stool, semen and CBC tests. Safe to call repeatedly.
    /// </summary>
    public static void EnsureNormalDefaults(Session s)
    {
        // Sets result_type and default_result together, and only on rows whose trimmed default is
        // empty, so a test the lab has already given a default also keeps its result type. A code
        // with no matching row updates nothing. A NULL default_result does not match, because
        // TRIM(NULL) = '' evaluates to NULL in SQL.
        void SetDefaultIfBlank(string code, string type, string dflt) =>
            s.Exec(@"UPDATE tests
SET result_type = $t, default_result = $d
WHERE code = $c AND TRIM(default_result) = ''", ("$t", type), ("$d", dflt), ("$c", code));

        // Stool codes created by SeedCatalogCore. Every one is a text result except S-BLOOD, which
        // is posneg with "Negative" as its default.
        SetDefaultIfBlank("S-COLOR", "text", "Brown");
        SetDefaultIfBlank("S-CONS", "text", "Formed");
        SetDefaultIfBlank("S-MUCUS", "text", "Absent");
        SetDefaultIfBlank("S-BLOOD", "posneg", "Negative");
        SetDefaultIfBlank("S-OVA", "text", "Not Seen");
        SetDefaultIfBlank("S-PUS", "text", "Nil");
        SetDefaultIfBlank("S-RBC", "text", "Nil");
        SetDefaultIfBlank("S-VEG", "text", "Present");
        SetDefaultIfBlank("S-FAT", "text", "Absent");
        SetDefaultIfBlank("S-YEAST", "text", "Nil");

        // Semen codes. The numeric defaults are passed as strings because default_result is a text
        // column; for example "2.5" is stored for SE-VOL.
        SetDefaultIfBlank("SE-ABS", "numeric", "3");
        SetDefaultIfBlank("SE-VOL", "numeric", "2.5");
        SetDefaultIfBlank("SE-COLOR", "text", "Grey-white");
        SetDefaultIfBlank("SE-VISC", "text", "Normal");
        SetDefaultIfBlank("SE-PH", "numeric", "7.5");
        SetDefaultIfBlank("SE-LIQ", "numeric", "20");
        SetDefaultIfBlank("SE-COUNT", "numeric", "45");
        SetDefaultIfBlank("SE-TMOT", "numeric", "60");
        SetDefaultIfBlank("SE-PMOT", "numeric", "45");
        SetDefaultIfBlank("SE-MORPH", "numeric", "10");
        SetDefaultIfBlank("SE-VITAL", "numeric", "70");
        SetDefaultIfBlank("SE-WBC", "numeric", "0.4");
        SetDefaultIfBlank("SE-AGGL", "text", "Absent");
        SetDefaultIfBlank("SE-REM", "text", "Normozoospermia");

        // CBC parameter codes, matching the twenty-three T- codes the catalog seeds under
        // "Hematology (CBC)", including T-MPV and T-PDW.
        SetDefaultIfBlank("T-TLC", "numeric", "7.0");
        SetDefaultIfBlank("T-RBC", "numeric", "4.9");
        SetDefaultIfBlank("T-HB", "numeric", "14.2");
        SetDefaultIfBlank("T-HCT", "numeric", "43.0");
        SetDefaultIfBlank("T-MCV", "numeric", "88.0");
        SetDefaultIfBlank("T-MCH", "numeric", "29.5");
        SetDefaultIfBlank("T-MCHC", "numeric", "33.5");
        SetDefaultIfBlank("T-PLT", "numeric", "250");
        SetDefaultIfBlank("T-ABS-L", "numeric", "2.1");
        SetDefaultIfBlank("T-LYMPH", "numeric", "30");
        SetDefaultIfBlank("T-ABS-M", "numeric", "0.4");
        SetDefaultIfBlank("T-MONO", "numeric", "5");
        SetDefaultIfBlank("T-ABS-N", "numeric", "4.2");
        SetDefaultIfBlank("T-NEUT", "numeric", "60");
        SetDefaultIfBlank("T-ABS-E", "numeric", "0.2");
        SetDefaultIfBlank("T-EOS", "numeric", "3");
        SetDefaultIfBlank("T-ABS-B", "numeric", "0.05");
        SetDefaultIfBlank("T-BASO", "numeric", "1");
        SetDefaultIfBlank("T-RDW", "numeric", "13.0");
        SetDefaultIfBlank("T-RDW-SD", "numeric", "42.0");
        SetDefaultIfBlank("T-PCT", "numeric", "0.22");
        SetDefaultIfBlank("T-MPV", "numeric", "9.5");
        SetDefaultIfBlank("T-PDW", "numeric", "40.0");

        // Stamps the version even when every test already had a default and no row changed.
        s.Exec("INSERT OR REPLACE INTO settings(key, value) VALUES('catalog_seed_version', $v)",
            ("$v", CatalogSeedVersion.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Creates the single-test "CBC" package with its own parameter rows, once per database.
    /// </summary>
    public static void EnsureSingleCbcDiagnosticTest(Session s)
    {
        // Once the flag reads "1", the method only refreshes the version stamp. Deleting the CBC
        // package afterwards therefore does not bring it back on a later run.
        if (s.Scalar<string?>("SELECT value FROM settings WHERE key = 'single_cbc_seeded'") == "1")
        {
            s.Exec("INSERT OR REPLACE INTO settings(key, value) VALUES('catalog_seed_version', $v)",
                ("$v", CatalogSeedVersion.ToString(CultureInfo.InvariantCulture)));
            return;
        }

        // A package already coded CBC in any letter case stops the creation block. The flag is
        // still set at the end, so the check is not repeated on later runs.
        var existing = s.Scalar<long?>("SELECT id FROM packages WHERE code = 'CBC' COLLATE NOCASE");
        if (existing is null)
        {
            // Prefers the "Hematology (CBC)" category that SeedCatalogCore creates for the T- CBC
            // tests, then plain "Hematology", and creates the first name only when neither exists.
            // Both lookups ignore case.
            var cat = s.Scalar<long?>("SELECT id FROM categories WHERE name = 'Hematology (CBC)' COLLATE NOCASE")
                      ?? s.Scalar<long?>("SELECT id FROM categories WHERE name = 'Hematology' COLLATE NOCASE");
            if (cat is null)
            {
                s.Exec("INSERT INTO categories(name) VALUES('Hematology (CBC)')");
                cat = s.LastId();
            }

            // Marks the package is_single_test = 1 with price 0. LastId below reads the id of this
            // insert, so no other insert may come between the two calls.
            s.Exec("INSERT INTO packages(code, name, category_id, specimen, price, is_single_test)\nVALUES('CBC', 'Complete Blood Count (CBC)', $cat, 'Whole Blood (EDTA)', 0, 1)",
                ("$cat", cat.Value));
            var packageId = s.LastId();

            // Parallel parameter rows with their own CBC- codes, separate from the T- tests in the
            // multi-test package. LowF and HighF fill ref_low_f and ref_high_f; a null leaves that
            // bound empty. For example, CBC-02 stores 4.6–6.2 and 4.2–5.4. The list has 21 rows,
            // CBC-01 to CBC-21.
            var parameters = new (string Code, string Name, string Section, string Method, string Unit, double? Low, double? High, double? LowF, double? HighF, string Default)[]
            {
                ("CBC-01", "Total Count (WBC), EDTA blood", "CBC Main", "", "10³/μL", 4, 10, null, null, "7.0"),
                ("CBC-02", "RBC Count", "CBC Main", "", "million/cmm", 4.6, 6.2, 4.2, 5.4, "4.9"),
                ("CBC-03", "Hemoglobin", "CBC Main", "", "g/dL", 13, 17, 12, 15, "14.2"),
                ("CBC-04", "Hematocrit", "CBC Main", "", "%", 40, 54, 36, 46, "43.0"),
                ("CBC-05", "MCV", "CBC Main", "", "fL", 80, 96, null, null, "88.0"),
                ("CBC-06", "MCH", "CBC Main", "", "Pg", 27, 33, null, null, "29.5"),
                ("CBC-07", "MCHC", "CBC Main", "", "%", 32, 36, null, null, "33.5"),
                ("CBC-08", "Platelet Count", "CBC Main", "", "10³/μL", 150, 410, null, null, "250"),
                ("CBC-09", "Lymphocytes (Abs)", "Differential WBC Count", "", "10³/μL", null, null, null, null, "2.1"),
                ("CBC-10", "Lymphocytes", "Differential WBC Count", "", "%", 20, 45, null, null, "30"),
                ("CBC-11", "Monocytes (Abs)", "Differential WBC Count", "", "10³/μL", null, null, null, null, "0.4"),
                ("CBC-12", "Monocytes", "Differential WBC Count", "", "%", 2, 8, null, null, "5"),
                ("CBC-13", "Neutrophils (Abs)", "Differential WBC Count", "", "10³/μL", null, null, null, null, "4.2"),
                ("CBC-14", "Neutrophils", "Differential WBC Count", "", "%", 38, 70, null, null, "60"),
                ("CBC-15", "Eosinophils (Abs)", "Differential WBC Count", "", "10³/μL", null, null, null, null, "0.2"),
                ("CBC-16", "Eosinophils", "Differential WBC Count", "", "%", 1, 4, null, null, "3"),
                ("CBC-17", "Basophils (Abs)", "Differential WBC Count", "", "/cmm", null, null, null, null, "0.05"),
                ("CBC-18", "Basophils", "Differential WBC Count", "", "%", 0, 1, null, null, "1"),
                ("CBC-19", "RDW-CV", "CBC Indices", "", "%", 11, 16, null, null, "13.0"),
                ("CBC-20", "RDW-SD", "CBC Indices", "", "fL", 35, 56, null, null, "42.0"),
                ("CBC-21", "PCT", "CBC Indices", "", "%", 0.108, 0.282, null, null, "0.22"),
            };

            for (var i = 0; i < parameters.Length; i++)
            {
                var p = parameters[i];
                // Spaced in steps of 10, so the first parameter gets 10 and the twenty-first gets
                // 210, leaving gaps for rows inserted later.
                var sortOrder = (i + 1) * 10;
                // An existing test with the same code, matched without regard to case, is linked
                // as it stands. Its ranges and defaults are not overwritten, and a rerun does not
                // create a duplicate test.
                var testId = s.Scalar<long?>("SELECT id FROM tests WHERE code = $c COLLATE NOCASE", ("$c", p.Code));
                if (testId is null)
                {
                    // New parameter rows are numeric, active and price 0, with is_panel_param = 1,
                    // empty ref_text and result_options, and an EDTA whole-blood specimen. Null
                    // range values are bound as NULL.
                    s.Exec(@"INSERT INTO tests(code, name, category_id, section, method, unit, ref_low, ref_high,
                  ref_low_f, ref_high_f, ref_text, price, active, sort_order,
                  result_type, default_result, result_options, specimen, is_panel_param)
VALUES($c, $n, $cat, $sec, $meth, $u, $low, $high, $lowF, $highF, '', 0, 1, $so,
       'numeric', $dflt, '', 'Whole Blood (EDTA)', 1)",
                        ("$c", p.Code), ("$n", p.Name), ("$cat", cat.Value), ("$sec", p.Section), ("$meth", p.Method), ("$u", p.Unit),
                        ("$low", p.Low), ("$high", p.High), ("$lowF", p.LowF), ("$highF", p.HighF), ("$so", sortOrder), ("$dflt", p.Default));
                    testId = s.LastId();
                }

                // OR IGNORE skips any link row the table's constraints reject instead of raising,
                // and it keeps the loop going for tests that were reused rather than inserted.
                s.Exec("INSERT OR IGNORE INTO package_tests(package_id, test_id, sort_order) VALUES($p, $t, $so)",
                    ("$p", packageId), ("$t", testId.Value), ("$so", sortOrder));
            }
        }

        // Set whether the package was created or an existing CBC package was found, which makes
        // the early return above apply from now on.
        s.Exec("INSERT OR REPLACE INTO settings(key, value) VALUES('single_cbc_seeded', '1')");
        s.Exec("INSERT OR REPLACE INTO settings(key, value) VALUES('catalog_seed_version', $v)",
            ("$v", CatalogSeedVersion.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Resets to 0 every catalog price that still equals the shipped sample price.
    /// Prices the lab has changed are kept.
    /// </summary>
    public static void ClearUntouchedDefaultPrices(Session s)
    {
        // Both maps ignore case, the same way the NOCASE lookups elsewhere match codes.
        var testByCode = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var packageByCode = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // Null session means dry run: nothing is written, and every T and P call in the catalog
        // records its code and sample price into the two maps.
        SeedCatalogCore(null, testByCode, packageByCode);

        foreach (var (code, defaultPrice) in testByCode)
        {
            // Zero sample prices are skipped because there is nothing to reset. The tolerance
            // absorbs floating-point noise: a stored 350.0 against sample 350 is reset to 0, while
            // a lab price of 349.99 differs by 0.01 and is kept. Codes with no row update nothing.
            if (defaultPrice > 0)
                s.Exec("UPDATE tests SET price = 0 WHERE code = $c AND ABS(price - $p) < 0.001",
                    ("$c", code), ("$p", defaultPrice));
        }

        // Same rule for packages. For example, P-LFT is reset only while its price still equals
        // 800 within 0.001.
        foreach (var (code, defaultPrice) in packageByCode)
        {
            if (defaultPrice > 0)
                s.Exec("UPDATE packages SET price = 0 WHERE code = $c AND ABS(price - $p) < 0.001",
                    ("$c", code), ("$p", defaultPrice));
        }

        // Stamped after both loops. This is a live write, unlike the catalog's own stamp, which
        // the dry run above skips.
        s.Exec("INSERT OR REPLACE INTO settings(key, value) VALUES('catalog_seed_version', $v)",
            ("$v", CatalogSeedVersion.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// The reverse of ClearUntouchedDefaultPrices: collects the same sample prices through a dry
    /// run and writes them over every matching test and package, whatever the price now is. For
    /// example, P-CBC becomes 350 and T-HBA1C becomes 650. Codes missing from the database update
    /// nothing.
    /// </summary>
    internal static void ApplySamplePricesForTests(Session s)
    {
        var testByCode = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var packageByCode = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        SeedCatalogCore(null, testByCode, packageByCode);

        foreach (var (code, defaultPrice) in testByCode)
            s.Exec("UPDATE tests SET price = $p WHERE code = $c", ("$c", code), ("$p", defaultPrice));

        foreach (var (code, defaultPrice) in packageByCode)
            s.Exec("UPDATE packages SET price = $p WHERE code = $c", ("$c", code), ("$p", defaultPrice));
    }

    /// <summary>
    /// Runs in two modes. With a session it writes the catalog. With a null session it writes
    /// nothing and only fills the price dictionaries: Cat returns 0, T and P record the sample
    /// price and return, and ExecUnlessDryRun skips every statement. The price callers rely on this, so every T
    /// and P call must record its price before the session check.
    /// </summary>
    private static void SeedCatalogCore(
        Session? s,
        Dictionary<string, double>? sampleTestPrices,
        Dictionary<string, double>? samplePackagePrices)
    {
        // Wraps every statement that should not run in dry-run mode. Helpers that must also record
        // prices check the session themselves instead of using this.
        void ExecUnlessDryRun(string sql, params (string, object?)[] args)
        {
            if (s != null)
                s.Exec(sql, args);
        }

        // Name-to-id cache loaded once per run and matched without regard to case, so Cat can
        // reuse categories instead of inserting duplicates. In a dry run it stays empty.
        var categories = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        if (s != null)
            foreach (var (id, name) in s.Query("SELECT id, name FROM categories", r => (r.Long("id"), r.Str("name"))))
                categories[name] = id;
        // Returns the cached id, or inserts the category and caches the new id so later calls with
        // the same name reuse it. It returns 0 in a dry run, and that value is never written
        // anywhere.
        long Cat(string name)
        {
            if (s == null)
                return 0;
            if (categories.TryGetValue(name, out var id))
                return id;
            s.Exec("INSERT INTO categories(name) VALUES($n)", ("$n", name));
            return categories[name] = s.LastId();
        }

        // Code-to-id cache of tests present when the run starts, plus every test T inserts. T uses
        // it to choose between update and insert, and P uses it to find the ids to link.
        var tests = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        if (s != null)
            foreach (var (id, code) in s.Query("SELECT id, code FROM tests", r => (r.Long("id"), r.Str("code"))))
                tests[code] = id;

        // The positional order after unit is low, high, price, lowF, highF, text, section,
        // refresh, which many calls below rely on. For example, T-RBC passes 4.6, 6.2, price 20,
        // then 4.2 and 5.4 for the female bounds.
        void T(string code, string name, string category, string method, string unit,
            double? low, double? high, double price, double? lowF = null, double? highF = null, string text = "", string section = "",
            bool refresh = false)
        {
            // A later call for the same code overwrites the earlier price, so the last call wins.
            if (sampleTestPrices != null)
                sampleTestPrices[code] = price;
            if (s == null)
                return;
            // An existing test is never re-inserted. Without refresh, at most its section changes.
            // With refresh, name, category, section, unit, ranges and ref_text are overwritten on
            // every run, replacing any lab edits to those fields; price, active, sort_order and
            // the result columns are left alone.
            if (tests.ContainsKey(code))
            {
                // Example: T-BG-ABO already present with refresh false gets only section "Blood
                // Group". T-FBS passes no section, so an existing T-FBS row is left untouched.
                if (section.Length > 0 && !refresh)
                    s.Exec("UPDATE tests SET section = $s WHERE code = $c", ("$s", section), ("$c", code));
                if (refresh)
                {
                    s.Exec("UPDATE tests SET name = $name, category_id = $cat, section = $section, method = $method,\n    unit = $unit, ref_low = $low, ref_high = $high, ref_low_f = $lowF, ref_high_f = $highF,\n    ref_text = $text\nWHERE code = $code",
                        ("$code", code),
                        ("$name", name), ("$cat", Cat(category)), ("$section", section), ("$method", ""), ("$unit", unit),
                        ("$low", low), ("$high", high), ("$lowF", lowF), ("$highF", highF), ("$text", text));
                }
                return;
            }
            // New tests start at price 0. Columns not listed, such as active, sort_order and the
            // result columns, take whatever the table supplies, and Qual or EnsureTestSortOrders
            // may set some of them later.
            s.Exec("INSERT INTO tests(code, name, category_id, section, method, unit, ref_low, ref_high, ref_low_f, ref_high_f, ref_text, price)\nVALUES($code, $name, $cat, $section, $method, $unit, $low, $high, $lowF, $highF, $text, 0)",
                ("$code", code),
                ("$name", name), ("$cat", Cat(category)), ("$section", section), ("$method", ""), ("$unit", unit), ("$low", low),
                ("$high", high), ("$lowF", lowF), ("$highF", highF), ("$text", text));
            // Caching the new id lets P calls further down link this test in the same run.
            tests[code] = s.LastId();
        }

        // Finds the package by code without regard to case, inserting it at price 0 or renaming an
        // existing one, then links the listed tests and derives the package category from a linked
        // test.
        void P(string code, string name, double price, string[] testCodes)
        {
            if (samplePackagePrices != null)
                samplePackagePrices[code] = price;
            if (s == null)
                return;
            var pid = s.Scalar<long?>("SELECT id FROM packages WHERE code = $c COLLATE NOCASE", ("$c", code));
            long p;
            if (pid is null)
            {
                s.Exec("INSERT INTO packages(code, name, price) VALUES($c, $n, 0)", ("$c", code), ("$n", name));
                p = s.LastId();
            }
            else
            {
                p = pid.Value;
                s.Exec("UPDATE packages SET name = $n WHERE id = $id", ("$n", name), ("$id", p));
            }

            // The sort order follows each code's position in the list, so the third code gets 30
            // even when earlier codes are skipped. Links that already exist keep their old
            // sort_order.
            var sortOrder = 0;
            foreach (var tc in testCodes)
            {
                sortOrder += 10;
                // Codes missing from the tests cache are skipped without error. The count check
                // prevents a second link row for the same test.
                if (tests.TryGetValue(tc, out var tid) && s.Scalar<long>("SELECT COUNT(*) FROM package_tests WHERE package_id = $p AND test_id = $t", ("$p", p),
                        ("$t", tid)) <= 0L)
                    s.Exec("INSERT INTO package_tests(package_id, test_id, sort_order) VALUES($p, $t, $so)", ("$p", p), ("$t", tid), ("$so", sortOrder));
            }

            // Takes the category of one linked test. COALESCE keeps the current category when the
            // package has no links, because the subquery then yields NULL.
            s.Exec("UPDATE packages\nSET category_id = COALESCE(\n    (SELECT t.category_id FROM package_tests pt JOIN tests t ON t.id = pt.test_id WHERE pt.package_id = packages.id LIMIT 1),\n    category_id)\nWHERE id = $id", ("$id", p));
        }

        // Overwrites result_type, default_result and result_options on every run, replacing lab
        // edits, unlike EnsureNormalDefaults, which only fills blanks. Leaving opts out clears
        // result_options to an empty string.
        void Qual(string code, string type, string dflt, string opts = "")
        {
            ExecUnlessDryRun("UPDATE tests SET result_type = $t, default_result = $d, result_options = $o\nWHERE code = $c", ("$t", type), ("$d", dflt), ("$o", opts),
                ("$c", code));
        }

        // Ensures this category exists even though no test below is placed in it.
        Cat("Overall Tests");
        // CBC parameters use refresh, so every run puts back their names, units, ranges and
        // sections. The section names group rows into "CBC Main", "Differential WBC Count" and
        // "CBC Indices".
        T("T-TLC", "Total Count (WBC), EDTA blood", "Hematology (CBC)", "", "10³/μL", 4, 10, 25, section: "CBC Main", refresh: true);
        T("T-RBC", "RBC Count", "Hematology (CBC)", "", "million/cmm", 4.6, 6.2, 20, 4.2, 5.4, section: "CBC Main", refresh: true);
        T("T-HB", "Hemoglobin", "Hematology (CBC)", "", "g/dL", 13, 17, 50, 12, 15, section: "CBC Main", refresh: true);
        T("T-HCT", "Hematocrit", "Hematology (CBC)", "", "%", 40, 54, 20, 36, 46, section: "CBC Main", refresh: true);
        T("T-MCV", "MCV", "Hematology (CBC)", "", "fL", 80, 96, 15, section: "CBC Main", refresh: true);
        T("T-MCH", "MCH", "Hematology (CBC)", "", "Pg", 27, 33, 15, section: "CBC Main", refresh: true);
        T("T-MCHC", "MCHC", "Hematology (CBC)", "", "%", 32, 36, 15, section: "CBC Main", refresh: true);
        T("T-PLT", "Platelet Count", "Hematology (CBC)", "", "10³/μL", 150, 410, 25, section: "CBC Main", refresh: true);
        T("T-ABS-L", "Lymphocytes (Abs)", "Hematology (CBC)", "", "10³/μL", null, null, 6, section: "Differential WBC Count", refresh: true);
        T("T-LYMPH", "Lymphocytes", "Hematology (CBC)", "", "%", 20, 45, 15, section: "Differential WBC Count", refresh: true);
        T("T-ABS-M", "Monocytes (Abs)", "Hematology (CBC)", "", "10³/μL", null, null, 6, section: "Differential WBC Count", refresh: true);
        T("T-MONO", "Monocytes", "Hematology (CBC)", "", "%", 2, 8, 10, section: "Differential WBC Count", refresh: true);
        T("T-ABS-N", "Neutrophils (Abs)", "Hematology (CBC)", "", "10³/μL", null, null, 6, section: "Differential WBC Count", refresh: true);
        T("T-NEUT", "Neutrophils", "Hematology (CBC)", "", "%", 38, 70, 15, section: "Differential WBC Count", refresh: true);
        T("T-ABS-E", "Eosinophils (Abs)", "Hematology (CBC)", "", "10³/μL", null, null, 6, section: "Differential WBC Count", refresh: true);
        T("T-EOS", "Eosinophils", "Hematology (CBC)", "", "%", 1, 4, 10, section: "Differential WBC Count", refresh: true);
        T("T-ABS-B", "Basophils (Abs)", "Hematology (CBC)", "", "/cmm", null, null, 6, section: "Differential WBC Count", refresh: true);
        T("T-BASO", "Basophils", "Hematology (CBC)", "", "%", 0, 1, 10, section: "Differential WBC Count", refresh: true);
        T("T-RDW", "RDW-CV", "Hematology (CBC)", "", "%", 11, 16, 15, section: "CBC Indices", refresh: true);
        T("T-RDW-SD", "RDW-SD", "Hematology (CBC)", "", "fL", 35, 56, 15, section: "CBC Indices", refresh: true);
        T("T-PCT", "PCT", "Hematology (CBC)", "", "%", 0.108, 0.282, 15, section: "CBC Indices", refresh: true);
        T("T-MPV", "MPV", "Hematology (CBC)", "", "fL", 6.5, 12, 15, section: "CBC Indices", refresh: true);
        T("T-PDW", "PDW", "Hematology (CBC)", "", "", 25, 65, 15, section: "CBC Indices", refresh: true);

        // Positional reading: range 0–15, price 100, then female bounds 0–20.
        T("T-ESR", "ESR (Erythrocyte Sedimentation Rate)", "Hematology", "Westergren", "mm/1st hr", 0, 15, 100, 0, 20, refresh: true);
        T("T-PS", "Peripheral Blood Film", "Hematology", "Microscopy", "", null, null, 200, text: "No abnormal cells seen", refresh: true);

        // No refresh here, so existing blood bank rows only pick up their section when one is
        // passed; T-XMATCH passes none.
        T("T-BG-ABO", "Blood Group (ABO)", "Blood Bank", "Tube / Slide", "", null, null, 200, text: "A / B / AB / O", section: "Blood Group");
        T("T-BG-RH", "Rh Factor", "Blood Bank", "Tube / Slide", "", null, null, 100, text: "+ or -", section: "Blood Group");
        T("T-XMATCH", "Blood Group Cross Match", "Blood Bank", "Tube", "", null, null, 500, text: "Compatible / Incompatible");

        // Chemistry entries carry no refresh or section, so once a row exists this method never
        // changes it again and lab edits to ranges survive.
        T("T-FBS", "Fasting Blood Sugar (FBS)", "Biochemistry", "GOD-POD", "mg/dL", 70, 100, 150);
        T("T-PPBS", "Postprandial Blood Sugar (PPBS)", "Biochemistry", "GOD-POD", "mg/dL", 70, 140, 150);
        T("T-RBS", "Random Blood Sugar (RBS)", "Biochemistry", "GOD-POD", "mg/dL", 70, 140, 150);
        T("T-HBA1C", "HbA1c (Glycated Hemoglobin)", "Biochemistry", "HPLC", "%", 4, 5.6, 650);
        T("T-OGTT", "Oral Glucose Tolerance (2 hr)", "Biochemistry", "GOD-POD", "mg/dL", 70, 140, 400);
        T("T-NA", "Serum Sodium (Na)", "Biochemistry", "ISE", "mmol/L", 136, 145, 200);
        T("T-K", "Serum Potassium (K)", "Biochemistry", "ISE", "mmol/L", 3.5, 5.1, 200);
        T("T-CL", "Serum Chloride (Cl)", "Biochemistry", "ISE", "mmol/L", 98, 107, 180);
        T("T-MG", "Serum Magnesium", "Biochemistry", "Xylidyl Blue", "mg/dL", 1.6, 2.6, 250);
        T("T-PO4", "Serum Phosphorus", "Biochemistry", "Phosphomolybdate", "mg/dL", 2.5, 4.5, 220);
        T("T-AMY", "Serum Amylase", "Biochemistry", "Enzymatic", "U/L", 30, 110, 350);
        T("T-LIP", "Serum Lipase", "Biochemistry", "Enzymatic", "U/L", 13, 60, 450);

        T("T-BILT", "Bilirubin Total", "Liver Function Test (LFT)", "Jendrassik-Grof", "mg/dL", 0.2, 1.2, 120);
        T("T-BILD", "Bilirubin Direct", "Liver Function Test (LFT)", "Diazo", "mg/dL", 0, 0.3, 120);
        T("T-BILI", "Bilirubin Indirect", "Liver Function Test (LFT)", "Calculated", "mg/dL", 0.1, 1.0, 100);
        T("T-SGPT", "SGPT (ALT)", "Liver Function Test (LFT)", "IFCC", "U/L", 0, 41, 150);
        T("T-SGOT", "SGOT (AST)", "Liver Function Test (LFT)", "IFCC", "U/L", 0, 40, 150);
        T("T-ALP", "Alkaline Phosphatase (ALP)", "Liver Function Test (LFT)", "pNPP", "U/L", 40, 129, 180);
        // The two extra numbers are the female bounds, so GGT stores 0–55 as the general range and
        // 0–38 in the female columns.
        T("T-GGT", "GGT (Gamma GT)", "Liver Function Test (LFT)", "IFCC", "U/L", 0, 55, 250, 0, 38);
        T("T-TP", "Total Protein", "Liver Function Test (LFT)", "Biuret", "g/dL", 6.0, 8.3, 140);
        T("T-ALB", "Albumin", "Liver Function Test (LFT)", "BCG", "g/dL", 3.5, 5.2, 140);
        T("T-GLOB", "Globulin", "Liver Function Test (LFT)", "Calculated", "g/dL", 2.0, 3.5, 100);
        T("T-AG", "A/G Ratio", "Liver Function Test (LFT)", "Calculated", "", 1.0, 2.5, 50);

        T("T-UREA", "Blood Urea", "Kidney Function Test (KFT)", "Urease GLDH", "mg/dL", 17, 43, 150);
        T("T-BUN", "Blood Urea Nitrogen (BUN)", "Kidney Function Test (KFT)", "Calculated", "mg/dL", 7, 20, 120);
        T("T-CREAT", "Serum Creatinine", "Kidney Function Test (KFT)", "Enzymatic", "mg/dL", 0.7, 1.3, 160, 0.5, 1.1);
        T("T-UA", "Uric Acid", "Kidney Function Test (KFT)", "Uricase", "mg/dL", 3.5, 7.2, 160, 2.6, 6.0);
        T("T-CALC", "Serum Calcium", "Kidney Function Test (KFT)", "Arsenazo III", "mg/dL", 8.5, 10.5, 180);
        // Only a lower bound is stored, with "> 90" as the display text. The explicit empty
        // section means an existing row is not updated.
        T("T-EGFR", "eGFR (CKD-EPI)", "Kidney Function Test (KFT)", "Calculated", "mL/min/1.73m2", 90, null, 100, section: "", text: "> 90");

        // A null low with a set high stores an upper limit only, as for cholesterol below 200. The
        // reverse, as for HDL, stores a lower limit only.
        T("T-CHOL", "Total Cholesterol", "Lipid Profile", "CHOD-PAP", "mg/dL", null, 200, 180);
        T("T-TG", "Triglycerides", "Lipid Profile", "GPO-PAP", "mg/dL", null, 150, 200);
        T("T-HDL", "HDL Cholesterol", "Lipid Profile", "Direct Enzymatic", "mg/dL", 40, null, 200);
        T("T-LDL", "LDL Cholesterol", "Lipid Profile", "Direct Enzymatic", "mg/dL", null, 130, 200);
        T("T-VLDL", "VLDL Cholesterol", "Lipid Profile", "Calculated", "mg/dL", null, 30, 100);
        T("T-CHOL-HDL", "Cholesterol / HDL Ratio", "Lipid Profile", "Calculated", "", null, 5, 50);

        T("T-TSH", "TSH (Thyroid Stimulating Hormone)", "Thyroid Profile", "CLIA", "uIU/mL", 0.4, 4.2, 350);
        T("T-T3", "Total T3", "Thyroid Profile", "CLIA", "ng/dL", 80, 200, 300);
        T("T-T4", "Total T4", "Thyroid Profile", "CLIA", "ug/dL", 5.1, 14.1, 300);
        T("T-FT3", "Free T3", "Thyroid Profile", "CLIA", "pg/mL", 2.3, 4.2, 450);
        T("T-FT4", "Free T4", "Thyroid Profile", "CLIA", "ng/dL", 0.8, 1.8, 450);

        T("T-TROP", "Troponin I", "Cardiac & Inflammatory Markers", "CLIA", "ng/mL", null, 0.04, 1200, text: "< 0.04");
        T("T-CKMB", "CK-MB", "Cardiac & Inflammatory Markers", "Enzymatic", "U/L", 0, 25, 600);
        T("T-LDH", "LDH", "Cardiac & Inflammatory Markers", "IFCC", "U/L", 140, 280, 350);
        T("T-CRP", "C-Reactive Protein (CRP)", "Cardiac & Inflammatory Markers", "Immunoturbidimetry", "mg/L", null, 5, 500);
        T("T-HSCRP", "High Sensitivity CRP", "Cardiac & Inflammatory Markers", "Immunoturbidimetry", "mg/L", null, 1, 700);
        T("T-RF", "Rheumatoid Factor (RF)", "Cardiac & Inflammatory Markers", "Latex / Turbidimetry", "IU/mL", null, 14, 400, text: "< 14");
        T("T-ASO", "ASO Titre", "Cardiac & Inflammatory Markers", "Latex", "IU/mL", null, 200, 350);

        T("T-PT", "Prothrombin Time (PT)", "Coagulation", "Clotting", "seconds", 11, 14, 300);
        T("T-INR", "INR", "Coagulation", "Calculated", "", 0.8, 1.2, 150);
        T("T-APTT", "APTT", "Coagulation", "Clotting", "seconds", 25, 35, 350);
        T("T-BT", "Bleeding Time", "Coagulation", "Duke / Ivy", "minutes", 2, 7, 150);
        T("T-CT", "Clotting Time", "Coagulation", "Lee & White", "minutes", 5, 11, 150);

        // Qualitative serology rows use refresh, so their reference text and section are put back
        // on each run.
        T("T-HBSAG", "HBsAg (Hepatitis B Surface Ag)", "Serology & Immunology", "ICT", "", null, null, 450, text: "Non Reactive", section: "Viral Markers", refresh: true);
        T("T-HCV", "Anti-HCV (Hepatitis C Antibody)", "Serology & Immunology", "ICT", "", null, null, 500, text: "Non Reactive", section: "Viral Markers", refresh: true);
        T("T-HIV", "HIV I & II (Ag/Ab)", "Serology & Immunology", "ICT", "", null, null, 450, text: "Non Reactive", section: "Viral Markers", refresh: true);
        T("T-BG", "Blood Group & Rh Factor", "Serology & Immunology", "Slide Agglutination", "", null, null, 100, text: "", section: "Blood Group", refresh: true);
        T("T-MP", "Malaria Parasite (ICT / Smear)", "Serology & Immunology", "ICT / Microscopy", "", null, null, 400, text: "Not Detected", section: "Malaria Parasite", refresh: true);
        T("T-DENGUE-NS1", "Dengue NS1", "Serology & Immunology", "ICT", "", null, null, 400, text: "Negative", section: "Dengue Profile", refresh: true);
        T("T-DENGUE-IGM", "Dengue IgM", "Serology & Immunology", "ICT", "", null, null, 350, text: "Negative", section: "Dengue Profile", refresh: true);
        T("T-DENGUE-IGG", "Dengue IgG", "Serology & Immunology", "ICT", "", null, null, 350, text: "Negative", section: "Dengue Profile", refresh: true);
        T("T-TYPH-IGM", "Typhidot IgM", "Serology & Immunology", "ICT", "", null, null, 250, text: "Negative", section: "Typhidot (Salmonella Typhi)", refresh: true);
        T("T-TYPH-IGG", "Typhidot IgG", "Serology & Immunology", "ICT", "", null, null, 250, text: "Negative", section: "Typhidot (Salmonella Typhi)", refresh: true);
        // Exact IN match: only rows coded T-DENGUE or T-TYPH are deactivated. The split codes such
        // as T-DENGUE-NS1 do not match and are unaffected.
        ExecUnlessDryRun("UPDATE tests SET active = 0\nWHERE code IN ('T-DENGUE','T-TYPH')");
        T("T-VDRL", "VDRL / RPR", "Serology & Immunology", "Flocculation", "", null, null, 250, text: "Non Reactive", section: "Syphilis Screening", refresh: true);
        T("T-HCG", "Urine Pregnancy Test (β-hCG)", "Serology & Immunology", "ICT", "", null, null, 150, text: "Negative", section: "Pregnancy Test", refresh: true);
        // These fill only a NULL or empty section, in the tests table and in existing order rows,
        // so a section set by the lab is kept. LIKE 'T-DENGUE%' also matches the split dengue
        // codes.
        ExecUnlessDryRun("UPDATE tests SET section = 'Dengue Profile' WHERE code LIKE 'T-DENGUE%' AND (section IS NULL OR section = '')");
        ExecUnlessDryRun("UPDATE tests SET section = 'Typhidot (Salmonella Typhi)' WHERE code LIKE 'T-TYPH%' AND (section IS NULL OR section = '')");
        ExecUnlessDryRun("UPDATE tests SET section = 'Malaria Parasite' WHERE code = 'T-MP' AND (section IS NULL OR section = '')");
        ExecUnlessDryRun("UPDATE tests SET section = 'Viral Markers' WHERE code IN ('T-HBSAG','T-HCV','T-HIV') AND (section IS NULL OR section = '')");
        ExecUnlessDryRun("UPDATE order_tests SET section = 'Dengue Profile' WHERE code LIKE 'T-DENGUE%' AND (section IS NULL OR section = '')");
        ExecUnlessDryRun("UPDATE order_tests SET section = 'Typhidot (Salmonella Typhi)' WHERE code LIKE 'T-TYPH%' AND (section IS NULL OR section = '')");
        ExecUnlessDryRun("UPDATE order_tests SET section = 'Malaria Parasite' WHERE code = 'T-MP' AND (section IS NULL OR section = '')");
        ExecUnlessDryRun("UPDATE order_tests SET section = 'Viral Markers' WHERE code IN ('T-HBSAG','T-HCV','T-HIV') AND (section IS NULL OR section = '')");

        // Each dilution becomes one test per antigen. The D3 format pads the number, so 20 gives
        // the suffix "020" and 640 gives "640".
        var dilutions = new[] { 20, 40, 80, 160, 320, 640 };

        // Creates six refreshed tests per prefix, each with "+ or -" as its reference text. For
        // example, W-TO yields W-TO-020 through W-TO-640, named "S.Typhi O (1:20)" and so on.
        void Serology(string category, string codePrefix, string antigenLabel, double priceEach)
        {
            foreach (var d in dilutions)
                T($"{codePrefix}-{d:D3}", $"{antigenLabel} (1:{d})", category, "", "", null, null, priceEach, null, null, "+ or -", refresh: true);
        }

        // Rebuilds the same codes for package linking. It has to use the same format as Serology,
        // or P would not find the tests in its cache.
        string[] SerologyCodes(string prefix) => dilutions.Select(d => $"{prefix}-{d:D3}").ToArray();

        Serology("Widal Test", "W-TO", "S.Typhi O", 20);
        Serology("Widal Test", "W-TH", "S.Typhi H", 20);
        Serology("Brucella Test", "B-BA", "BA", 20);
        Serology("Brucella Test", "B-BM", "BM", 20);
        // The IN list matches exact codes, so it deactivates rows coded by bare prefix such as
        // 'W-TO' and leaves the dilution rows like W-TO-020 untouched.
        ExecUnlessDryRun("UPDATE tests SET active = 0\nWHERE code IN ('T-WIDAL','W-TO','W-TH','W-AH','W-BH','B-BA','B-BM')");
        // Sets only the 1:640 row of each Widal and Brucella antigen active. The other dilutions
        // keep whatever active value they already had.
        ExecUnlessDryRun("UPDATE tests SET active = 1 WHERE code LIKE 'W-%-640' OR code LIKE 'B-%-640'");

        T("T-VITD", "Vitamin D (25-OH)", "Vitamins & Iron Studies", "CLIA", "ng/mL", 30, 100, 1800);
        T("T-B12", "Vitamin B12", "Vitamins & Iron Studies", "CLIA", "pg/mL", 200, 900, 1500);
        T("T-FERR", "Ferritin", "Vitamins & Iron Studies", "CLIA", "ng/mL", 30, 400, 1200, 15, 150);
        T("T-IRON", "Serum Iron", "Vitamins & Iron Studies", "Ferrozine", "ug/dL", 65, 175, 400, 50, 170);
        T("T-TIBC", "TIBC", "Vitamins & Iron Studies", "Calculated / Direct", "ug/dL", 250, 450, 450);

        // Renames the category before the urine T calls below, so they resolve to the renamed row.
        // Moving the cached id to the new key lets Cat reuse it instead of inserting a second
        // "Physical Examination" category. In a dry run the cache is empty and Remove does
        // nothing.
        ExecUnlessDryRun("UPDATE categories SET name = $n WHERE name = $old COLLATE NOCASE", ("$n", "Physical Examination"), ("$old", "Macroscopic Examination"));
        if (categories.Remove("Macroscopic Examination", out var renamedCategoryId))
            categories["Physical Examination"] = renamedCategoryId;
        // Order rows hold the category name as text, so past orders are renamed as well to keep
        // the two tables consistent.
        ExecUnlessDryRun("UPDATE order_tests SET category = $n WHERE category = $old COLLATE NOCASE", ("$n", "Physical Examination"), ("$old", "Macroscopic Examination"));

        // Urine parameters pass null female bounds so the reference text lands in the text
        // position. For example, U-COLOR stores "Pale yellow to yellow" with price 7.
        T("U-COLOR", "Color", "Physical Examination", "", "", null, null, 7, null, null, "Pale yellow to yellow", refresh: true);
        T("U-APP", "Appearance", "Physical Examination", "", "", null, null, 7, null, null, "Clear", refresh: true);
        T("U-SG", "Specific Gravity", "Physical Examination", "", "", 1.005, 1.030, 9, refresh: true);

        T("U-PH", "pH", "Chemical Examination", "", "", 4.5, 8.0, 7, refresh: true);
        T("U-GLU", "Glucose", "Chemical Examination", "", "", null, null, 7, null, null, "Nil", refresh: true);
        T("U-KET", "Ketones", "Chemical Examination", "", "", null, null, 7, null, null, "Nil", refresh: true);
        T("U-PRO", "Proteins", "Chemical Examination", "", "", null, null, 7, null, null, "Nil", refresh: true);
        T("U-BLD", "Blood", "Chemical Examination", "", "", null, null, 7, null, null, "Nil", refresh: true);
        T("U-LE", "Leukocyte Esterase", "Chemical Examination", "", "", null, null, 7, null, null, "Nil", refresh: true);
        T("U-URO", "Urobilinogen", "Chemical Examination", "", "", null, null, 7, null, null, "Normal", refresh: true);
        T("U-BIL", "Bilirubin", "Chemical Examination", "", "", null, null, 7, null, null, "Nil", refresh: true);
        T("U-NIT", "Nitrite", "Chemical Examination", "", "", null, null, 7, null, null, "Nil", refresh: true);

        // The unit "/HPF" is stored separately from the reference text, which repeats it for
        // display, as in "0 – 5 /HPF".
        T("U-WBC", "Pus Cells", "Microscopic Examination", "", "/HPF", null, null, 8, null, null, "0 – 5 /HPF", refresh: true);
        T("U-RBC", "Red Blood Cells", "Microscopic Examination", "", "/HPF", null, null, 7, null, null, "0 – 2 /HPF", refresh: true);
        T("U-EPI", "Epithelial Cells", "Microscopic Examination", "", "/HPF", null, null, 7, null, null, "Occasional /HPF", refresh: true);
        T("U-CAST", "Casts", "Microscopic Examination", "", "", null, null, 7, null, null, "Nil", refresh: true);
        T("U-CRY", "Crystals", "Microscopic Examination", "", "", null, null, 7, null, null, "Nil", refresh: true);
        T("U-BAC", "Bacteria", "Microscopic Examination", "", "/HPF", null, null, 7, null, null, "Nil /HPF", refresh: true);
        T("U-AMO", "Amorphous", "Microscopic Examination", "", "", null, null, 7, null, null, "Nil", refresh: true);
        T("U-MISC", "Misc", "Microscopic Examination", "", "", null, null, 7, null, null, "Nil", refresh: true);
        T("U-MUC", "Mucous", "Microscopic Examination", "", "/HPF", null, null, 7, null, null, "Occasional /HPF", refresh: true);

        ExecUnlessDryRun("UPDATE tests SET method = '' WHERE code LIKE 'U-%'");
        // The refreshed T call already sets this name on the test; the order_tests update carries
        // it into existing orders.
        ExecUnlessDryRun("UPDATE tests SET name = 'Pus Cells' WHERE code = 'U-WBC'");
        ExecUnlessDryRun("UPDATE order_tests SET name = 'Pus Cells' WHERE code = 'U-WBC'");

        // Here these strings are sections inside the "Stool Routine Examination" category, while
        // the urine rows above use the same words as category names.
        const string stoolPhy = "Physical Examination"; const string stoolMic = "Microscopic Examination";
        // Positional trailing arguments: reference text, section, then refresh true. Each stool
        // parameter is priced at 25.
        T("S-COLOR", "Stool Color", "Stool Routine Examination", "", "", null, null, 25, null, null, "Brown", stoolPhy, true);
        T("S-CONS", "Consistency", "Stool Routine Examination", "", "", null, null, 25, null, null, "Formed", stoolPhy, true);
        T("S-MUCUS", "Mucus", "Stool Routine Examination", "", "", null, null, 25, null, null, "Absent", stoolPhy, true);
        T("S-BLOOD", "Occult Blood", "Stool Routine Examination", "", "", null, null, 25, null, null, "Negative", stoolPhy, true);
        T("S-OVA", "Ova / Parasites", "Stool Routine Examination", "", "", null, null, 25, null, null, "Not Seen", stoolMic, true);
        T("S-PUS", "Pus Cells", "Stool Routine Examination", "", "/HPF", null, null, 25, null, null, "Nil /HPF", stoolMic, true);
        T("S-RBC", "RBCs", "Stool Routine Examination", "", "/HPF", null, null, 25, null, null, "Nil /HPF", stoolMic, true);
        T("S-VEG", "Vegetable Cells / Fibres", "Stool Routine Examination", "", "", null, null, 25, null, null, "Present", stoolMic, true);
        T("S-FAT", "Fat Globules", "Stool Routine Examination", "", "", null, null, 25, null, null, "Absent", stoolMic, true);
        T("S-YEAST", "Yeast Cells", "Stool Routine Examination", "", "", null, null, 25, null, null, "Nil", stoolMic, true);
        ExecUnlessDryRun("UPDATE tests SET method = '' WHERE code LIKE 'S-%'");

        // Semen rows use the same section names as stool, plus "Remarks" for the free-text closing
        // row.
        const string semPhy = "Physical Examination"; const string semMic = "Microscopic Examination"; const string semRem = "Remarks";
        T("SE-ABS", "Abstinence Period", "Semen Analysis", "", "days", 2, 7, 25, null, null, "", semPhy, true);
        T("SE-VOL", "Volume", "Semen Analysis", "", "mL", 1.5, 5.0, 25, null, null, "", semPhy, true);
        T("SE-COLOR", "Color", "Semen Analysis", "", "", null, null, 25, null, null, "Grey-white", semPhy, true);
        T("SE-VISC", "Viscosity", "Semen Analysis", "", "", null, null, 25, null, null, "Normal", semPhy, true);
        T("SE-PH", "pH", "Semen Analysis", "", "", 7.2, 8.0, 25, null, null, "", semPhy, true);
        T("SE-LIQ", "Liquefaction Time", "Semen Analysis", "", "minutes", 10, 60, 25, null, null, "", semPhy, true);
        // Lower-bound-only limits stored with a "≥" text, so counts of 15 and above fall in range
        // and no upper limit is set.
        T("SE-COUNT", "Sperm Count", "Semen Analysis", "", "million/mL", 15, null, 25, null, null, "≥ 15", semMic, true);
        T("SE-TMOT", "Total Motility", "Semen Analysis", "", "%", 40, null, 25, null, null, "≥ 40", semMic, true);
        T("SE-PMOT", "Progressive Motility", "Semen Analysis", "", "%", 32, null, 25, null, null, "≥ 32", semMic, true);
        T("SE-MORPH", "Normal Morphology", "Semen Analysis", "", "%", 4, null, 25, null, null, "≥ 4", semMic, true);
        T("SE-VITAL", "Vitality (Live)", "Semen Analysis", "", "%", 58, null, 25, null, null, "≥ 58", semMic, true);
        T("SE-WBC", "Round Cells / WBC", "Semen Analysis", "", "million/mL", null, 1.0, 25, null, null, "< 1.0", semMic, true);
        T("SE-AGGL", "Agglutination", "Semen Analysis", "", "", null, null, 25, null, null, "Absent", semMic, true);
        T("SE-REM", "Remarks", "Semen Analysis", "", "", null, null, 25, null, null, "", semRem, true);
        ExecUnlessDryRun("UPDATE tests SET method = '' WHERE code LIKE 'SE-%'");
        // Sets the section directly on tests, and also on past orders, which refresh does not
        // reach.
        ExecUnlessDryRun("UPDATE tests SET section = 'Remarks' WHERE code = 'SE-REM'");
        ExecUnlessDryRun("UPDATE order_tests SET section = 'Remarks' WHERE code = 'SE-REM'");

        // Copies the current section, name, unit and category name from each test into the order
        // rows for the listed code families only. COALESCE keeps the order's own value when no
        // test matches test_id or the test column is NULL. Other tests' orders are not touched.
        ExecUnlessDryRun(@"UPDATE order_tests
SET section = COALESCE((SELECT section FROM tests WHERE tests.id = order_tests.test_id), section),
    name = COALESCE((SELECT name FROM tests WHERE tests.id = order_tests.test_id), name),
    unit = COALESCE((SELECT unit FROM tests WHERE tests.id = order_tests.test_id), unit),
    category = COALESCE((SELECT c.name FROM tests t JOIN categories c ON c.id = t.category_id WHERE t.id = order_tests.test_id), category)
WHERE code LIKE 'S-%' OR code LIKE 'SE-%' OR code LIKE 'U-%'
   OR code LIKE 'W-%' OR code LIKE 'B-%'
   OR code IN (
        'T-HB','T-RBC','T-HCT','T-MCV','T-MCH','T-MCHC','T-RDW','T-RDW-SD',
        'T-PLT','T-MPV','T-PDW','T-PCT','T-TLC',
        'T-NEUT','T-LYMPH','T-MONO','T-EOS','T-BASO',
        'T-ABS-N','T-ABS-L','T-ABS-M','T-ABS-E','T-ABS-B')");

        // Twelve codes each: two antigens times six dilutions, in dilution order.
        var widalCodes = SerologyCodes("W-TO").Concat(SerologyCodes("W-TH")).ToArray();
        var brucCodes = SerologyCodes("B-BA").Concat(SerologyCodes("B-BM")).ToArray();

        // The same twenty-three codes seeded above in the "Hematology (CBC)" block, in the same
        // order, which becomes the package link order 10 through 230.
        var cbcCodes = new[]
        {
            "T-TLC", "T-RBC", "T-HB", "T-HCT", "T-MCV", "T-MCH", "T-MCHC", "T-PLT",
            "T-ABS-L", "T-LYMPH", "T-ABS-M", "T-MONO", "T-ABS-N", "T-NEUT", "T-ABS-E", "T-EOS",
            "T-ABS-B", "T-BASO", "T-RDW", "T-RDW-SD", "T-PCT", "T-MPV", "T-PDW",
        };

        // Each P call records its sample price in a dry run. In write mode it creates or renames
        // the package and adds any missing links.
        P("P-CBC", "Complete Blood Count (CBC)", 350, cbcCodes);
        P("P-LFT", "Liver Function Test (LFT)", 800,
            new[] { "T-BILT", "T-BILD", "T-BILI", "T-SGPT", "T-SGOT", "T-ALP", "T-GGT", "T-TP", "T-ALB", "T-GLOB", "T-AG" });
        P("P-KFT", "Kidney Function Test (KFT)", 550,
            new[] { "T-UREA", "T-CREAT", "T-UA", "T-CALC", "T-BUN", "T-EGFR" });
        P("P-LIPID", "Lipid Profile", 650,
            new[] { "T-CHOL", "T-TG", "T-HDL", "T-LDL", "T-VLDL", "T-CHOL-HDL" });
        P("P-THY", "Thyroid Profile (T3, T4, TSH)", 850, new[] { "T-TSH", "T-T3", "T-T4" });
        P("P-ELECT", "Serum Electrolytes", 500, new[] { "T-NA", "T-K", "T-CL" });
        P("P-COAG", "Coagulation Profile", 700, new[] { "T-PT", "T-INR", "T-APTT" });

        // Twenty-one urine codes, matching every U- test seeded above.
        P("P-URE", "Urine Routine Examination (Urine R/E)", 150, new[]
        {
            "U-COLOR", "U-APP", "U-SG", "U-PH", "U-GLU", "U-KET", "U-PRO", "U-BLD", "U-LE",
            "U-URO", "U-BIL", "U-NIT", "U-WBC", "U-RBC", "U-EPI", "U-CAST", "U-CRY", "U-BAC",
            "U-AMO", "U-MISC", "U-MUC"
        });
        P("P-STOOL", "Stool Routine Examination", 250, new[]
        {
            "S-COLOR", "S-CONS", "S-MUCUS", "S-BLOOD", "S-OVA", "S-PUS", "S-RBC", "S-VEG", "S-FAT", "S-YEAST"
        });
        P("P-SEMEN", "Semen Analysis", 350, new[]
        {
            "SE-ABS", "SE-VOL", "SE-COLOR", "SE-VISC", "SE-PH", "SE-LIQ", "SE-COUNT", "SE-TMOT", "SE-PMOT",
            "SE-MORPH", "SE-VITAL", "SE-WBC", "SE-AGGL", "SE-REM"
        });
        P("P-BG", "Blood Group (ABO + Rh)", 250, new[] { "T-BG-ABO", "T-BG-RH" });
        P("P-WIDAL", "Widal Test", 200, widalCodes);
        P("P-BRUC", "Brucella Test", 200, brucCodes);
        P("P-DENGUE", "Dengue Profile (NS1 / IgM / IgG)", 900, new[] { "T-DENGUE-NS1", "T-DENGUE-IGM", "T-DENGUE-IGG" });
        // The IgM and IgG tests are also linked into P-DENGUE. A test can belong to several
        // packages, and each package has its own link rows.
        P("P-DENGUE-AB", "Dengue (IgM / IgG)", 600, new[] { "T-DENGUE-IGM", "T-DENGUE-IGG" });
        P("P-TYPH", "Typhidot (IgM / IgG)", 450, new[] { "T-TYPH-IGM", "T-TYPH-IGG" });
        // Combines CBC, haematology, serology, Widal and fever-marker codes into 23 links: five,
        // then the twelve Widal dilutions, then six more.
        P("P-FEVER", "Fever Panel (Basic)", 1500, new[]
            {
                "T-HB", "T-TLC", "T-PLT", "T-ESR", "T-MP",
            }.Concat(widalCodes)
            .Concat(new[] { "T-DENGUE-NS1", "T-DENGUE-IGM", "T-DENGUE-IGG", "T-TYPH-IGM", "T-TYPH-IGG", "T-CRP" })
            .ToArray());

        // Runs over every package, including ones the lab created, resetting each category from
        // one of its linked tests. Packages with no links keep their current category.
        ExecUnlessDryRun(@"UPDATE packages
SET category_id = COALESCE(
    (SELECT t.category_id FROM package_tests pt JOIN tests t ON t.id = pt.test_id WHERE pt.package_id = packages.id LIMIT 1),
    category_id);");

        // Eleven qualitative tests become posneg with "Negative" as the default result.
        foreach (var posNeg in new[] { "T-DENGUE-NS1", "T-DENGUE-IGM", "T-DENGUE-IGG", "T-TYPH-IGM", "T-TYPH-IGG", "T-HBSAG", "T-HCV", "T-HIV", "T-VDRL", "T-HCG", "T-MP" })
            Qual(posNeg, "posneg", "Negative");
        // The urine defaults overwrite lab edits on every run. U-SG and U-PH are numeric, with
        // defaults 1.015 and 6.0 inside their seeded ranges of 1.005–1.030 and 4.5–8.0.
        Qual("U-COLOR", "text", "Pale yellow");
        Qual("U-APP", "text", "Clear");
        Qual("U-SG", "numeric", "1.015");
        Qual("U-PH", "numeric", "6.0");
        Qual("U-GLU", "text", "Nil");
        Qual("U-KET", "text", "Nil");
        Qual("U-PRO", "text", "Nil");
        Qual("U-BLD", "text", "Nil");
        Qual("U-LE", "text", "Nil");
        Qual("U-URO", "text", "Normal");
        Qual("U-BIL", "text", "Nil");
        Qual("U-NIT", "text", "Nil");
        Qual("U-WBC", "text", "0 – 2");
        Qual("U-RBC", "text", "Nil");
        Qual("U-EPI", "text", "Occasional");
        Qual("U-CAST", "text", "Nil");
        Qual("U-CRY", "text", "Nil");
        Qual("U-BAC", "text", "Nil");
        Qual("U-AMO", "text", "Nil");
        Qual("U-MISC", "text", "Nil");
        Qual("U-MUC", "text", "Occasional");
        // Each antigen's three lowest dilutions default to "+" and the three highest to "-". The
        // suffixes must match the D3 codes created by Serology.
        foreach (var antigenPrefix in new[] { "W-TO", "W-TH", "B-BA", "B-BM" })
        {
            Qual(antigenPrefix + "-020", "titer", "+");
            Qual(antigenPrefix + "-040", "titer", "+");
            Qual(antigenPrefix + "-080", "titer", "+");
            Qual(antigenPrefix + "-160", "titer", "-");
            Qual(antigenPrefix + "-320", "titer", "-");
            Qual(antigenPrefix + "-640", "titer", "-");
        }

        // Specimen is set by code pattern. LIKE 'B-%' and 'W-%' match every code with those
        // prefixes, not only the seeded dilution codes.
        ExecUnlessDryRun("UPDATE tests SET specimen = 'Urine' WHERE code LIKE 'U-%'");
        ExecUnlessDryRun("UPDATE packages SET specimen = 'Urine' WHERE code = 'P-URE'");
        ExecUnlessDryRun("UPDATE tests SET specimen = 'Serum' WHERE code LIKE 'T-DENGUE%' OR code LIKE 'T-TYPH%' OR code LIKE 'W-%' OR code LIKE 'B-%'");
        ExecUnlessDryRun("UPDATE packages SET specimen = 'Serum' WHERE code IN ('P-DENGUE', 'P-DENGUE-AB', 'P-TYPH', 'P-WIDAL', 'P-BRUC')");

        // Skipped in a dry run, so the price callers stamp the version themselves.
        ExecUnlessDryRun("INSERT OR REPLACE INTO settings(key, value) VALUES('catalog_seed_version', $v)",
            ("$v", CatalogSeedVersion.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Handles three cases: an empty table or no zero sort orders returns at once; all-zero
    /// renumbers every test in catalog order; a partial set of zeros appends those tests after the
    /// current maximum.
    /// </summary>
    public static void EnsureTestSortOrders(Session s)
    {
        var total = s.Scalar<long>("SELECT COUNT(*) FROM tests");
        if (total == 0)
            return;

        var zeros = s.Scalar<long>("SELECT COUNT(*) FROM tests WHERE sort_order = 0");
        if (zeros == 0)
            return;

        if (zeros == total)
        {
            // The inner join leaves out tests whose category_id matches no category, so those keep
            // sort_order 0.
            var tests = s.Query("SELECT t.id, t.code, t.section, c.name AS category\nFROM tests t JOIN categories c ON c.id = t.category_id",
                    r => (Id: r.Long("id"), Code: r.Str("code"), Section: r.Str("section"), Category: r.Str("category")))
                .ToList();
            // CatalogOrder.Sort receives the key selectors in the order category, section, code,
            // id.
            var sorted = CatalogOrder.Sort(tests,
                t => t.Category,
                t => t.Section,
                t => t.Code,
                t => t.Id);

            // Numbering starts at 10 and steps by 10, so the third test in sorted order gets 30.
            var n = 10;
            foreach (var t in sorted)
            {
                s.Exec("UPDATE tests SET sort_order = $o WHERE id = $id", ("$o", n), ("$id", t.Id));
                n += 10;
            }
            return;
        }

        // Example: if the maximum is 230 and tests 5 and 9 are at zero, they become 240 and 250,
        // in id order. Existing sort orders are left as they are.
        var max = (int)s.Scalar<long>("SELECT COALESCE(MAX(sort_order), 0) FROM tests");
        foreach (var id in s.Query("SELECT id FROM tests WHERE sort_order = 0 ORDER BY id", r => r.Long("id")))
        {
            max += 10;
            s.Exec("UPDATE tests SET sort_order = $o WHERE id = $id", ("$o", max), ("$id", id));
        }
    }

    public static void EnsureRegional(Session s)
    {
        // One ISO 8601 round-trip timestamp serves as both created_at and updated_at for every row
        // this call inserts.
        var now = DateTime.UtcNow.ToString("o");
        // Only currency codes missing from the table are inserted, matched without regard to case,
        // and existing rows are never updated. Adding each inserted code to the set stops a
        // repeated code in IsoCurrencies.All from being inserted twice.
        var haveCur = s.Query("SELECT code FROM currencies", r => r.Str("code")).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var c in IsoCurrencies.All)
        {
            if (haveCur.Contains(c.Code))
                continue;
            s.Exec(@"INSERT INTO currencies(code, num_code, name, symbol, decimal_precision, is_active, created_at, updated_at)
VALUES($c, $nc, $n, $s, $dp, $act, $ca, $ua)",
                ("$c", c.Code), ("$nc", c.NumCode), ("$n", c.Name), ("$s", c.Symbol), ("$dp", c.DecimalPrecision), ("$act", c.IsActive ? 1 : 0),
                ("$ca", now), ("$ua", now));
            haveCur.Add(c.Code);
        }

        // Countries follow the same insert-only-missing rule, keyed by iso_code.
        var haveCo = s.Query("SELECT iso_code FROM countries", r => r.Str("iso_code")).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var c in IsoCountries.All)
        {
            if (haveCo.Contains(c.IsoCode))
                continue;
            s.Exec(@"INSERT INTO countries(iso_code, name, default_currency_code, suggested_date_format, suggested_time_zone, decimal_separator, thousands_separator, is_active)
VALUES($iso, $n, $dcur, $df, $tz, $dec, $th, $act)",
                ("$iso", c.IsoCode), ("$n", c.Name), ("$dcur", c.DefaultCurrencyCode), ("$df", c.SuggestedDateFormat), ("$tz", c.SuggestedTimeZone),
                ("$dec", c.DecimalSeparator), ("$th", c.ThousandsSeparator), ("$act", c.IsActive ? 1 : 0));
            haveCo.Add(c.IsoCode);
        }

        // The regional row with id 1 is created once. If it exists, the lab's regional choices are
        // left as they are.
        if (s.Scalar<long>("SELECT COUNT(*) FROM laboratory_regional_settings WHERE id = 1") != 0)
            return;

        // Carries the symbol from the currency setting into the regional row. A missing or blank
        // setting falls back to "Rs.", the same value Run seeds, and the value is trimmed before
        // it is stored.
        var sym = s.Scalar<string?>("SELECT value FROM settings WHERE key = $k", ("$k", "currency"));
        if (string.IsNullOrWhiteSpace(sym))
            sym = "Rs.";
        // Apart from the symbol and the timestamp, every value is fixed: country, currency code,
        // two-decimal precision, date format, separators, time zone, a tax rate of 0 with
        // exclusive type, and updated_by 'Migration'.
        s.Exec(@"INSERT INTO laboratory_regional_settings (
    id, country_code, currency_code, currency_symbol, decimal_precision,
    date_format, decimal_separator, thousands_separator, time_zone,
    tax_rate, tax_name, tax_type, tax_registration_no, updated_at, updated_by
) VALUES (
    1, 'PK', 'PKR', $sym, 2,
    'dd/MM/yyyy', '.', ',', 'Pakistan Standard Time',
    0, 'Tax', 'exclusive', '', $at, 'Migration'
)", ("$sym", sym.Trim()), ("$at", now));
    }
}
