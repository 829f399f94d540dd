/*
 * Covers account password hashing, an administrator PIN with attempt counting and lockout, a
 * shared sign-in PIN, key/value settings, binary assets, and the test catalogue of categories and
 * tests. Every write opens a transaction with Db.Begin, runs its statements and a WriteAudit row
 * on that same session, then commits, so data and audit land together or not at all. Most public
 * mutators call Require with a permission before touching the database. The admin PIN keeps its
 * hash, salt, failed count and lockout time as settings keys, and SetMany clears the currency
 * caches so later reads see new values.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belvirel.Data;

public sealed partial class Store
{
    #region System setup / RBAC

    /// <summary>
    /// Each call makes a fresh 16-byte salt and stores the current _passwordCost parameters beside
    /// the hash, so VerifyPassword can rehash with the cost a hash was made under even if the
    /// default changes. It also zeroes failed_attempts and clears locked_until, so setting a
    /// password unlocks the account. It runs on the caller's session, and the caller commits.
    /// </summary>
    private void WritePassword(Session s, long userId, string password, bool mustChange)
    {
        byte[] salt = Belvirel.Security.Crypto.Random(16);
        byte[] hash = HashPassword(password, salt, _passwordCost);
        s.Exec(
            "UPDATE users SET password_hash = $h, password_salt = $s, kdf_memory = $m, kdf_iterations = $i,\n" +
            "    kdf_parallelism = $p, must_change_password = $mc, failed_attempts = 0, locked_until = NULL, updated_at = $u\n" +
            "WHERE id = $id",
            ("$h", hash), ("$s", salt),
            ("$m", _passwordCost.MemoryKiB), ("$i", _passwordCost.Iterations), ("$p", _passwordCost.Parallelism),
            ("$mc", mustChange), ("$u", DateTime.Now), ("$id", userId));
    }

    /// <summary>
    /// Yields null when no user has the id. Hash and salt are read by ordinals 0 and 1, so they
    /// must stay first in the SELECT list.
    /// </summary>
    private static PasswordRow? LoadPasswordRow(Session s, long userId) =>
        s.Query("SELECT password_hash, password_salt, kdf_memory, kdf_iterations, kdf_parallelism\nFROM users WHERE id = $id", r =>
                new PasswordRow(r.GetFieldValue<byte[]>(0), r.GetFieldValue<byte[]>(1),
                    r.Int("kdf_memory"), r.Int("kdf_iterations"), r.Int("kdf_parallelism")),
                ("$id", userId)).FirstOrDefault();
    /// <summary>
    /// Rehashes with the cost stored on the row, not the store's current cost, and returns false
    /// without hashing when that cost fails IsAcceptable.
    /// </summary>
    private static bool VerifyPassword(string password, PasswordRow? row)
    {
        var cost = new Belvirel.Security.KdfCost(row!.Memory, row.Iterations, row.Parallelism);
        if (!cost.IsAcceptable) return false;
        byte[] candidate = HashPassword(password, row.Salt, cost);
        try
        {
            // FixedTimeEquals takes the same time wherever the bytes differ and returns false when
            // the lengths differ.
            return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(row.Hash, candidate);
        }
        finally
        {
            // The candidate hash is wiped in finally, so it is cleared even when the comparison
            // throws.
            Belvirel.Security.Crypto.Zero(candidate);
        }
    }

    /// <summary>
    /// The UTF-8 copy of the password is zeroed whether Argon2id returns or throws; the returned
    /// hash belongs to the caller.
    /// </summary>
    private static byte[] HashPassword(string password, byte[] salt, Belvirel.Security.KdfCost cost)
    {
        byte[] utf8 = Encoding.UTF8.GetBytes(password);
        try { return Belvirel.Security.Crypto.Argon2id(utf8, salt, cost); }
        finally { Belvirel.Security.Crypto.Zero(utf8); }
    }

    private static void ValidatePassword(string password)
    {
        // Length must fall within MinPasswordLength..MaxPasswordLength, and char.IsDigit also
        // accepts non-ASCII Unicode decimal digits, unlike the PIN checks below, which use
        // IsAsciiDigit.
        if (password.Length is < MinPasswordLength or > MaxPasswordLength || !password.All(char.IsDigit))
            throw new LabException("The password must be exactly 4 digits (0–9).");
    }

    /// <summary>
    /// Only surrounding whitespace is removed; letter case is kept as typed.
    /// </summary>
    private static string NormalizeUsername(string username) =>
        username.Trim();

    /// <summary>
    /// Columns are read by name, so any query feeding this mapper must select all of them;
    /// locked_until may be NULL.
    /// </summary>
    private static UserAccount MapUser(Microsoft.Data.Sqlite.SqliteDataReader r) => new()
    {
        Id = r.Long("id"),
        Username = r.Str("username"),
        DisplayName = r.Str("display_name"),
        RoleId = r.Str("role_id"),
        Active = r.Bool("active"),
        MustChangePassword = r.Bool("must_change_password"),
        FailedAttempts = r.Int("failed_attempts"),
        LockedUntil = r.NDate("locked_until"),
        CreatedAt = r.Date("created_at"),
        UpdatedAt = r.Date("updated_at")
    };

    /// <summary>Whether an Administrator Security PIN has been configured.</summary>
    public bool HasAdminDeletePin
    {
        get
        {
            string hash = Get("admin_delete_pin_hash", "");
            string salt = Get("admin_delete_pin_salt", "");
            // A PIN counts as configured only when both the hash and the salt settings are
            // non-empty.
            return hash.Length > 0 && salt.Length > 0;
        }
    }

    /// <summary>True when the signed-in user may administer the Administrator PIN.</summary>
    public bool IsAdminRole =>
        _user is { RoleId: "super_admin" or "lab_admin" };

    /// <summary>
    /// Sets or replaces the Administrator Security PIN (a 4–8-digit PIN used to authorise
    /// Administrator-Exclusive actions). Requires <c>settings.edit</c> and the
    /// <c>currentAdminPassword</c> of an authenticated administrator.
    /// </summary>
    public void SetAdminDeletePin(string newPin, string currentAdminPassword)
    {
        // The checks run in order: permission, role, current password, then PIN format. A wrong
        // password is therefore reported before a malformed PIN.
        Require("settings.edit");
        if (!IsAdminRole)
            throw new LabException("Only an Administrator (Super Admin or Lab Admin) can set or change the Administrator Security PIN.");
        if (!ConfirmPassword(currentAdminPassword))
            throw new LabException("Current administrator password is incorrect.");
        // Accepts 4 to 8 ASCII digits; for example "1234" and "12345678" pass, while "123" and
        // "12a4" fail.
        if (string.IsNullOrWhiteSpace(newPin) || newPin.Length is < 4 or > 8 ||
            !newPin.All(char.IsAsciiDigit))
            throw new LabException("Administrator Security PIN must be 4 to 8 digits.");

        // PBKDF2-HMAC-SHA256 with a random 16-byte salt, PinIterations rounds and a 32-byte
        // output, stored as base64 text in settings.
        byte[] salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
        byte[] hash = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(
            newPin, salt, PinIterations, System.Security.Cryptography.HashAlgorithmName.SHA256, 32);

        // The new hash and salt, a reset counter and a cleared lockout are committed together with
        // the audit row, so setting a PIN also lifts any active lockout.
        using var s = Db.Begin();
        Upsert(s, "admin_delete_pin_hash", Convert.ToBase64String(hash));
        Upsert(s, "admin_delete_pin_salt", Convert.ToBase64String(salt));
        Upsert(s, "admin_delete_pin_failed", "0");
        Upsert(s, "admin_delete_pin_lockout", "");
        WriteAudit(s, "admin_pin.change", "security", "admin_delete_pin", "updated");
        s.Commit();
    }

    /// <summary>
    /// Verifies a typed Administrator Security PIN against the stored hash using a
    /// constant-time compare. Counts failed attempts and temporarily locks after
    /// repeated mistakes. Throws <see cref="LabException"/> if no PIN is configured.
    /// </summary>
    public bool VerifyAdminDeletePin(string pin)
    {
        string hash64 = Get("admin_delete_pin_hash", "");
        string salt64 = Get("admin_delete_pin_salt", "");
        if (hash64.Length == 0 || salt64.Length == 0)
            throw new LabException("No Administrator Security PIN has been configured. Set one under Settings -> Security first.");

        // The lockout is stored as a round-trip "O" string. An empty or unparsable value counts as
        // no lockout.
        if (DateTime.TryParse(Get("admin_delete_pin_lockout", ""), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var until) && until > DateTime.Now)
        {
            // The remaining time is rounded up and is at least 1 minute. For example, 90 seconds
            // left gives 1.5, which becomes 2, and 10 seconds left gives 1.
            int mins = Math.Max(1, (int)Math.Ceiling((until - DateTime.Now).TotalMinutes));
            throw new LabException($"Too many incorrect Administrator PIN attempts. Try again in {mins} minute(s).");
        }

        // An empty PIN still counts as a failed attempt, so it can itself trigger the lockout
        // exception.
        if (string.IsNullOrEmpty(pin)) { RecordFailedAdminPinAttempt(); return false; }

        // FromBase64String throws FormatException if the stored settings are not valid base64.
        byte[] expected = Convert.FromBase64String(hash64);
        byte[] salt = Convert.FromBase64String(salt64);
        byte[] actual = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(
            pin, salt, PinIterations, System.Security.Cryptography.HashAlgorithmName.SHA256, 32);

        // A correct PIN resets the counter and lockout in its own transaction. Success writes no
        // audit row.
        if (System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(expected, actual))
        {
            using var s = Db.Begin();
            Upsert(s, "admin_delete_pin_failed", "0");
            Upsert(s, "admin_delete_pin_lockout", "");
            s.Commit();
            return true;
        }

        RecordFailedAdminPinAttempt();
        return false;
    }

    private void RecordFailedAdminPinAttempt()
    {
        // A missing or unparsable counter is treated as 0, and then one is added.
        int failed = (int.TryParse(Get("admin_delete_pin_failed", ""), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out int f) ? f : 0) + 1;

        using var s = Db.Begin();
        // The fifth consecutive failure locks the PIN. For example, a stored "4" becomes 5, which
        // sets the lockout to LockoutMinutes from now and resets the counter to 0, so five more
        // tries follow the lockout.
        if (failed >= 5)
        {
            var until = DateTime.Now.AddMinutes(LockoutMinutes);
            Upsert(s, "admin_delete_pin_failed", "0");
            Upsert(s, "admin_delete_pin_lockout", until.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            WriteAudit(s, "admin_pin.failed", "security", "admin_delete_pin", $"locked {LockoutMinutes}m");
            // The commit happens before the throw so the lockout persists; the caller of
            // VerifyAdminDeletePin then gets an exception instead of false.
            s.Commit();
            throw new LabException($"Too many incorrect Administrator PIN attempts. Locked for {LockoutMinutes} minutes.");
        }

        // Below the threshold only the new count is saved, and the audit records it as "attempt
        // n/5".
        Upsert(s, "admin_delete_pin_failed", failed.ToString(System.Globalization.CultureInfo.InvariantCulture));
        WriteAudit(s, "admin_pin.failed", "security", "admin_delete_pin", $"attempt {failed}/5");
        s.Commit();
    }

    #endregion

    /// <summary>
    /// The permission set starts empty.
    /// </summary>
    private HashSet<string> _permissions = new();

    /// <summary>
    /// Uses KdfCost.Standard for new password hashes.
    /// </summary>
    public Store(Db db) : this(db, null) { }

    internal Store(Db db, Belvirel.Security.KdfCost? passwordCost)
    {
        Db = db;
        // A null cost falls back to KdfCost.Standard, so _passwordCost is never null.
        _passwordCost = passwordCost ?? Belvirel.Security.KdfCost.Standard;
    }

    public Db Db { get; }

    // ---------------- settings ----------------

    public string Get(string key, string fallback = "")
    {
        // Each call opens its own read session, and the fallback is returned whenever Scalar
        // yields null, for example when the key has no row.
        using var s = Db.Read();
        return s.Scalar<string>("SELECT value FROM settings WHERE key = $k", ("$k", key)) ?? fallback;
    }

    /// <summary>
    /// Goes through SetMany, so a single key gets the same permission check, audit row and cache
    /// invalidation.
    /// </summary>
    public void Set(string key, string value) => SetMany(new Dictionary<string, string> { [key] = value });

    /// <summary>Atomically persists appearance keys (no currency/legal/print fields). Requires <c>settings.edit</c>.</summary>
    public void SaveUiTheme(string themeId, string customJson)
    {
        // The theme id is trimmed and a null customJson is stored as an empty string. The currency
        // caches are left alone because these keys do not affect them.
        Require("settings.edit");
        using var s = Db.Begin();
        Upsert(s, "ui_theme_id", themeId.Trim());
        Upsert(s, "ui_theme_custom", customJson ?? "");
        WriteAudit(s, "settings.edit", "settings", "theme", themeId);
        s.Commit();
    }

    public void SetMany(IReadOnlyDictionary<string, string> values)
    {
        Require("settings.edit");
        using var s = Db.Begin();
        // All keys are upserted in one transaction. The audit row records only how many keys were
        // written, not their values, and an empty dictionary still audits "0 keys".
        foreach (var (k, v) in values) Upsert(s, k, v);
        WriteAudit(s, "settings.edit", "settings", "", $"{values.Count} keys");
        s.Commit();
        // The caches are cleared only after a successful commit; if Commit throws, the old cached
        // values remain.
        _currency = null;
        _cachedRegionalSettings = null; // Invalidate cached currency settings
    }

    /// <summary>
    /// ON CONFLICT(key) needs a unique index on settings.key and replaces the existing value in
    /// place.
    /// </summary>
    private static void Upsert(Session s, string key, string value)
        => s.Exec("INSERT INTO settings(key, value) VALUES($k, $v) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
            ("$k", key), ("$v", value));

    /// <summary>
    /// Gets the current laboratory's regional settings.
    /// This property provides access to currency and formatting configuration.
    /// </summary>
    /// <returns>Current laboratory regional settings</returns>
    public LaboratoryRegionalSettings RegionalSettings => GetRegionalSettings();

    /// <summary>
    /// Gets the laboratory's currency symbol for display purposes.
    /// </summary>
    public string Currency => _currency ??= GetRegionalSettings()?.CurrencySymbol ?? Get("currency", "Rs.");

    /// <summary>Formats an amount with the laboratory's currency (e.g. "Rs. 450.00").</summary>
    public string Money(decimal amount)
    {
        // Every formatting rule comes from the regional settings: currency code, symbol, decimal
        // precision and both separators.
        var settings = GetRegionalSettings();
        return CurrencyService.Format(
            amount, 
            settings.CurrencyCode, 
            settings.CurrencySymbol,
            settings.DecimalPrecision, 
            settings.DecimalSeparator, 
            settings.ThousandsSeparator);
    }

    public byte[]? GetAsset(string key)
    {
        using var s = Db.Read();
        // Returns null when no asset exists for the key.
        return s.Query("SELECT data FROM assets WHERE key = $k", r => r.GetFieldValue<byte[]>(0), ("$k", key)).FirstOrDefault();
    }

    public void SetAsset(string key, byte[]? data)
    {
        Require("settings.edit");
        using var s = Db.Begin();
        // A null data value deletes the row instead of storing an empty blob, and the audit marks
        // it "cleared".
        if (data == null) s.Exec("DELETE FROM assets WHERE key = $k", ("$k", key));
        else s.Exec("INSERT INTO assets(key, data) VALUES($k, $d) ON CONFLICT(key) DO UPDATE SET data = excluded.data",
            ("$k", key), ("$d", data));
        WriteAudit(s, "settings.edit", "asset", key, data == null ? "cleared" : "updated");
        s.Commit();
    }

    /// <summary>
    /// The shared PIN is set when pin_hash is non-empty; SetPin(null) stores empty strings for both
    /// the hash and the salt.
    /// </summary>
    public bool HasPin => Get("pin_hash", "").Length > 0;

    public bool CheckPin(string pin)
    {
        var stored = Get("pin_hash", "");
        // With no stored hash every input passes, including an empty one.
        if (stored.Length == 0) return true; // no PIN configured
        // Uses the same PBKDF2 parameters as HashPin. Unlike the admin PIN, failures are neither
        // counted nor locked out.
        var calc = HashPin(pin, Convert.FromBase64String(Get("pin_salt", "")));
        return CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(stored), calc);
    }

    public void SetPin(string? pin)
    {
        // Setting a PIN is refused while user accounts are enabled, but clearing one with null is
        // still allowed.
        if (AuthEnabled && pin != null) throw new LabException("User accounts are in use. Manage sign-in under Users instead of a shared PIN.");
        if (pin == null) { SetMany(new Dictionary<string, string> { ["pin_hash"] = "", ["pin_salt"] = "" }); return; }
        // Accepts 4 to 6 ASCII digits. The write goes through SetMany, so SetPin also needs
        // settings.edit.
        if (pin.Length is < 4 or > 6 || !pin.All(char.IsAsciiDigit)) throw new LabException("The PIN must be 4 to 6 digits.");
        var salt = RandomNumberGenerator.GetBytes(16);
        SetMany(new Dictionary<string, string>
        {
            ["pin_hash"] = Convert.ToBase64String(HashPin(pin, salt)),
            ["pin_salt"] = Convert.ToBase64String(salt)
        });
    }

    /// <summary>
    /// PBKDF2-HMAC-SHA256 with PinIterations rounds and a 32-byte output.
    /// </summary>
    private static byte[] HashPin(string pin, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(pin, salt, PinIterations, HashAlgorithmName.SHA256, 32);


    public List<Category> ListCategories()
    {
        Require("catalog.view");
        using var s = Db.Read();
        // The correlated count includes every test in the category: inactive tests and panel
        // parameters are counted too.
        return s.Query("SELECT c.id, c.name, (SELECT COUNT(*) FROM tests t WHERE t.category_id = c.id) AS test_count\n" +
            "FROM categories c ORDER BY c.name",
            r => new Category(r.Long("id"), r.Str("name"), r.Int("test_count")));
    }

    public long SaveCategory(long id, string name)
    {
        Require("catalog.edit");
        name = name.Trim();
        if (name.Length == 0) throw new LabException("Category name is required.");
        using var s = Db.Begin();
        // The duplicate check excludes the category's own id, so saving an unchanged name
        // succeeds.
        if (s.Scalar<long>("SELECT COUNT(*) FROM categories WHERE name = $n AND id <> $id", ("$n", name), ("$id", id)) > 0)
            throw new LabException("A category named '" + name + "' already exists.");
        // An id of 0 means insert, and the new row id from LastId is returned; any other id
        // renames that row.
        if (id == 0)
        {
            s.Exec("INSERT INTO categories(name) VALUES($n)", ("$n", name));
            id = s.LastId();
        }
        else s.Exec("UPDATE categories SET name = $n WHERE id = $id", ("$n", name), ("$id", id));
        WriteAudit(s, "catalog.edit", "category", id.ToString(System.Globalization.CultureInfo.InvariantCulture), name);
        s.Commit();
        return id;
    }

    public void DeleteCategory(long id)
    {
        Require("catalog.edit");
        using var s = Db.Begin();
        // The reference check and the delete share one transaction, so a category is removed only
        // while no test points at it.
        long n = s.Scalar<long>("SELECT COUNT(*) FROM tests WHERE category_id = $id", ("$id", id));
        if (n > 0) throw new LabException($"This category still has {n} test(s). Move or delete those tests first.");
        s.Exec("DELETE FROM categories WHERE id = $id", ("$id", id));
        WriteAudit(s, "catalog.edit", "category", id.ToString(System.Globalization.CultureInfo.InvariantCulture), "deleted");
        s.Commit();
    }

    /// <summary>
    /// Expects t.* plus a category column, as the catalogue queries alias it. ResultType is
    /// normalized on every read.
    /// </summary>
    private static LabTest MapTest(Microsoft.Data.Sqlite.SqliteDataReader r) => new()
    {
        Id = r.Long("id"), Code = r.Str("code"), Name = r.Str("name"),
        CategoryId = r.Long("category_id"), Category = r.Str("category"),
        Section = r.Str("section"), Method = r.Str("method"), Unit = r.Str("unit"),
        RefLow = r.NDec("ref_low"), RefHigh = r.NDec("ref_high"),
        RefLowFemale = r.NDec("ref_low_f"), RefHighFemale = r.NDec("ref_high_f"),
        RefText = r.Str("ref_text"),
        Price = r.Money("price"), Active = r.Bool("active"), SortOrder = r.Int("sort_order"),
        ResultType = ResultTypes.Normalize(r.Str("result_type")),
        DefaultResult = r.Str("default_result"),
        ResultOptions = r.Str("result_options"),
        Specimen = r.Str("specimen"),
        IsPanelParam = r.Bool("is_panel_param")
    };


    public List<LabTest> ListTests(string search = "", long categoryId = 0, bool activeOnly = false)
    {
        Require("catalog.view");
        using var s = Db.Read();
        // Panel parameters are excluded. A category of 0 and activeOnly false switch those filters
        // off, and the search term is matched against code, name, category name and section.
        return CatalogOrder.Sort(s.Query(
                "SELECT t.*, c.name AS category FROM tests t JOIN categories c ON c.id = t.category_id WHERE t.is_panel_param = 0\n" +
                "  AND ($cat = 0 OR t.category_id = $cat) AND ($active = 0 OR t.active = 1)\n" +
                "  AND (t.code LIKE $q ESCAPE '\\' OR t.name LIKE $q ESCAPE '\\' OR c.name LIKE $q ESCAPE '\\'\n" +
                "       OR t.section LIKE $q ESCAPE '\\')\n" +
                "ORDER BY c.name, t.section, t.code, t.name",
                MapTest, ("$cat", categoryId), ("$active", activeOnly), ("$q", Like(search))),
            t => t.Category, t => t.Section, t => t.Code, t => t.Id, t => t.SortOrder)
            .OrderBy(t => t.SortOrder <= 0 ? 1 : 0).ThenBy(t => t.SortOrder).ToList();
    }

    public void SaveTest(LabTest t)
    {
        Require("catalog.edit");
        // The passed object is changed in place: the code is trimmed and upper-cased, the name is
        // trimmed, and Id and SortOrder may be set below.
        t.Code = t.Code.Trim().ToUpperInvariant();
        t.Name = t.Name.Trim();
        if (t.Code.Length == 0 || t.Name.Length == 0) throw new LabException("Test code and test name are required.");
        if (t.CategoryId == 0) throw new LabException("Select a category for the test.");
        if (t.Price < 0) throw new LabException("Price cannot be negative.");
        // These are nullable decimal comparisons, so a range with a missing bound compares false
        // and passes.
        if (t.RefLow > t.RefHigh || t.RefLowFemale > t.RefHighFemale)
            throw new LabException("A reference range's low value cannot be greater than its high value.");

        using var s = Db.Begin();
        // The code must be unique among other tests; the test's own id is excluded so it can be
        // saved again unchanged.
        if (s.Scalar<long>("SELECT COUNT(*) FROM tests WHERE code = $c AND id <> $id", ("$c", t.Code), ("$id", t.Id)) > 0)
            throw new LabException("Test code '" + t.Code + "' is already in use.");
        // A new test without a position goes after every existing one. For example, a maximum of
        // 30 gives 40, and an empty table gives 10.
        if (t.Id == 0 && t.SortOrder <= 0)
        {
            int maxSort = (int)s.Scalar<long>("SELECT COALESCE(MAX(sort_order), 0) FROM tests");
            t.SortOrder = maxSort + 10;
        }
        t.ResultType = ResultTypes.Normalize(t.ResultType);
        // The insert and the update share this parameter array; the update appends $id to a copy.
        var p = new[]
        {
            ("$code", (object?)t.Code), ("$name", t.Name), ("$cat", t.CategoryId),
            ("$section", t.Section.Trim()), ("$method", t.Method.Trim()), ("$unit", t.Unit.Trim()),
            ("$low", t.RefLow), ("$high", t.RefHigh),
            ("$lowF", t.RefLowFemale), ("$highF", t.RefHighFemale), ("$text", t.RefText.Trim()),
            ("$price", t.Price), ("$active", t.Active), ("$sort", t.SortOrder),
            ("$rtype", t.ResultType), ("$dflt", t.DefaultResult.Trim()),
            ("$opts", t.ResultOptions.Trim()),
            ("$specimen", t.Specimen.Trim())
        };
        if (t.Id == 0)
        {
            s.Exec(
                "INSERT INTO tests(code, name, category_id, section, method, unit, ref_low, ref_high, ref_low_f, ref_high_f, ref_text, price, active, sort_order, result_type, default_result, result_options, specimen)\n" +
                "VALUES($code, $name, $cat, $section, $method, $unit, $low, $high, $lowF, $highF, $text, $price, $active, $sort, $rtype, $dflt, $opts, $specimen)", p);
            t.Id = s.LastId();
        }
        else
        {
            // sort_order is replaced only when the supplied value is positive, so saving with 0
            // keeps the stored position.
            s.Exec("UPDATE tests SET code = $code, name = $name, category_id = $cat, section = $section, method = $method, unit = $unit,\n" +
                   "    ref_low = $low, ref_high = $high, ref_low_f = $lowF, ref_high_f = $highF, ref_text = $text,\n" +
                   "    price = $price, active = $active, sort_order = CASE WHEN $sort > 0 THEN $sort ELSE sort_order END,\n" +
                   "    result_type = $rtype, default_result = $dflt, result_options = $opts, specimen = $specimen\nWHERE id = $id", [.. p, ("$id", t.Id)]);
        }
        WriteAudit(s, "catalog.edit", "test", t.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), t.Code);
        s.Commit();
    }

    /// <summary>
    /// Moves a test one slot up (<c>direction &lt; 0</c>) or down (<c>direction &gt; 0</c>) among its neighbours,
    /// swapping their catalogue positions.
    /// Returns <c>false</c> when there is no neighbour in that direction.
    /// </summary>
    public bool MoveTest(long testId, int direction, Func<LabTest, bool>? peers = null)
    {
        Require("catalog.edit");
        // Only steps of exactly -1 or 1 are accepted; any other value returns false without
        // writing.
        if (direction is not (-1 or 1)) return false;
        using var s = Db.Begin();
        // Same order as the catalogue list: positioned tests first, by their sort order.
        var sorted = CatalogOrder.Sort(s.Query(
                "SELECT t.*, c.name AS category FROM tests t JOIN categories c ON c.id = t.category_id ORDER BY t.id",
                MapTest).Where(t => peers?.Invoke(t) ?? true),
            t => t.Category, t => t.Section, t => t.Code, t => t.Id, t => t.SortOrder)
            .OrderBy(t => t.SortOrder <= 0 ? 1 : 0).ThenBy(t => t.SortOrder).ToList();
        // The optional peers filter decides who counts as a neighbour. Without it every test is a
        // peer, panel parameters included, unlike in ListTests.
        int i = sorted.FindIndex(t => t.Id == testId);
        int j = i + direction;
        // Returns false when the test is not among the peers or is already at an end; the
        // transaction is disposed without committing.
        if (i < 0 || j < 0 || j >= sorted.Count) return false;

        // Legacy rows share sort_order 0; give every peer its position in the current order, with
        // the two swapped, so a swap is never a no-op on ties and the rest keep their places.
        (sorted[i], sorted[j]) = (sorted[j], sorted[i]);
        // Renumbers every peer as 10, 20, 30 and so on in the swapped order. For example, moving C
        // up among A, B, C gives A=10, C=20, B=30. Tests outside the peer set keep their values.
        for (int k = 0; k < sorted.Count; k++)
            s.Exec("UPDATE tests SET sort_order = $o WHERE id = $id", ("$o", (k + 1) * 10), ("$id", sorted[k].Id));

        WriteAudit(s, "catalog.edit", "test",
            testId.ToString(System.Globalization.CultureInfo.InvariantCulture), direction < 0 ? "moved up" : "moved down");
        s.Commit();
        return true;
    }

    public void DeleteTest(long id)
    {
        Require("catalog.edit");
        using var s = Db.Begin();
        // The delete runs with no reference check, and an audit row is written even when no row
        // matched the id.
        s.Exec("DELETE FROM tests WHERE id = $id", ("$id", id));
        WriteAudit(s, "catalog.edit", "test", id.ToString(System.Globalization.CultureInfo.InvariantCulture), "deleted");
        s.Commit();
    }
}
