/*
 * Keeps the signed-in account and its permission set in memory and gates operations through Can
 * and Require, which first ask the licence runtime and then, once any row exists in users, check
 * the session account. Account changes each run inside one Db.Begin session: they validate, write,
 * add a hash-chained audit row through WriteAudit and commit together, then call RefreshSession
 * when the changed account is the signed-in one. Sign-in counts wrong passwords, locks the account
 * after MaxLoginAttempts and, on success, resets the counters and loads the account and its
 * permissions into the session. Each audit row stores the SHA-256 of the previous row's hash plus
 * its own fields, and VerifyAuditChain walks the rows in id order recomputing that hash.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Belvirel.Security;

namespace Belvirel.Data;

public sealed partial class Store
{
    /// <summary>
    /// Compared with the incremented failure count, so the fifth consecutive wrong password locks:
    /// FailedAttempts 4 becomes 5, and 5 &gt;= 5 locks.
    /// </summary>
    public const int MaxLoginAttempts = 5;
    /// <summary>
    /// Used both for locked_until and for the wording of the lockout message, so the two always
    /// agree.
    /// </summary>
    public const int LockoutMinutes = 15;
    /// <summary>
    /// Fallback for IdleMinutes when the stored setting is absent or does not parse.
    /// </summary>
    public const int DefaultIdleMinutes = 30;
    public const int MinPasswordLength = 4;
    public const int MaxPasswordLength = 4;
    /// <summary>The top of the age boxes on the patient and order forms.</summary>
    public const int MaxPatientAge = 150;

    /// <summary>
    /// The session account; null when nobody is signed in, replaced by sign-in and RefreshSession
    /// and cleared by SignOut.
    /// </summary>
    private UserAccount? _user;
    private const int PinIterations = 100_000;
    /// <summary>
    /// Cost used when hashing new users' passwords; its memory, iterations and parallelism are
    /// stored on each user row next to the hash.
    /// </summary>
    private readonly KdfCost _passwordCost;
    private string? _currency;

    /// <summary>
    /// Ends with a space, so a clause appended directly to it stays separated.
    /// </summary>
    private const string TestSelect =
        "SELECT t.*, c.name AS category FROM tests t JOIN categories c ON c.id = t.category_id ";

    /// <summary>
    /// Selects pt.sort_order, so the text appended to it has to bring a table aliased pt into the
    /// query.
    /// </summary>
    private const string PackageTestSelect =
        "SELECT t.*, c.name AS category, pt.sort_order AS pt_sort_order FROM tests t JOIN categories c ON c.id = t.category_id ";

    /// <summary>
    /// Correlated subqueries total lines and payments and count tests and finished results per
    /// order; COALESCE turns an order with no lines or payments into 0 and null text columns into
    /// empty strings. The trailing blank line lets an appended clause start on a line of its own.
    /// </summary>
    private const string OrderSelect = """
        SELECT o.id, o.order_no, o.order_date, o.doctor, o.doctor_id, o.discount,
               COALESCE(o.record_state, '') AS record_state,
               COALESCE(o.archive_reason, '') AS archive_reason,
               COALESCE(o.archived_by, '') AS archived_by,
               o.archived_at,
               p.id AS patient_id, p.code AS patient_code, p.name AS patient_name,
               (SELECT COALESCE(SUM(price), 0) FROM order_lines WHERE order_id = o.id) AS subtotal,
               (SELECT COALESCE(SUM(amount), 0) FROM payments WHERE order_id = o.id) AS paid,
               (SELECT COUNT(*) FROM order_tests WHERE order_id = o.id) AS test_count,
               (SELECT COUNT(*) FROM order_tests WHERE order_id = o.id AND result IS NOT NULL) AS done_count
        FROM orders o JOIN patients p ON p.id = o.patient_id

        """;

    public const int InventoryNearExpiryDays = 30;
    private LaboratoryRegionalSettings? _cachedRegionalSettings;

    /// <summary>The signed-in account, or null when sign-in is off or nobody is signed in.</summary>
    public UserAccount? User => _user;

    /// <summary>
    /// Sign-in switches on as soon as the users table has any row at all, whether or not that
    /// account is active.
    /// </summary>
    public bool AuthEnabled
    {
        get
        {
            // Queried on every access, so adding the first account takes effect at once; Can and
            // Require both read it on each call.
            using var s = Db.Read();
            return s.Scalar<long>("SELECT COUNT(*) FROM users") > 0;
        }
    }

    /// <summary>Whether the signed-in account holds a permission. Always true while sign-in is off.</summary>
    public bool Can(string permission)
    {
        // The licence check comes before the sign-in check, so it can refuse a permission even
        // while sign-in is off.
        if (!Licensing.LicenceRuntime.AllowsPermission(permission))
            return false;
        // With sign-in on, the session account must exist, be active and have the permission in
        // its loaded set.
        return !AuthEnabled || (_user is { Active: true } && _permissions.Contains(permission));
    }

    /// <summary>Throws unless the signed-in account holds a permission.</summary>
    public void Require(string permission)
    {
        if (!Licensing.LicenceRuntime.AllowsPermission(permission))
            throw new LabException("Your CyneDex licence has expired or is not active for professional changes. Patient history is preserved. Renew or import a licence under Settings to continue adding patients, orders or results. Backup and viewing remain available.");
        // Once the licence allows the permission, nothing else is checked while no accounts exist.
        if (!AuthEnabled)
            return;                   // no accounts yet → behaves exactly as it always has
        // These checks run in order, so a deactivated account gets the deactivation message rather
        // than the permission message.
        if (_user is null)
            throw new LabException("Sign in is required.");
        if (!_user.Active)
            throw new LabException("This account is deactivated.");
        if (!_permissions.Contains(permission))
            throw new LabException("You do not have permission to do that.");
    }

    /// <summary>Minutes of inactivity before the app locks itself.</summary>
    public int IdleMinutes
    {
        // NumberStyles.None rejects signs and spaces, so "-5" fails and gives 30, while "0" clamps
        // to 1 and "500" clamps to 240.
        get => int.TryParse(Get("idle_lock_minutes", DefaultIdleMinutes.ToString(CultureInfo.InvariantCulture)),
            NumberStyles.None, CultureInfo.InvariantCulture, out var m) ? Math.Clamp(m, 1, 240) : DefaultIdleMinutes;
        // Clamped before storing, so the stored text is always between 1 and 240.
        set { Require("settings.edit"); Set("idle_lock_minutes", Math.Clamp(value, 1, 240).ToString(CultureInfo.InvariantCulture)); }
    }

    // ============================================================
    //  Accounts, passwords and the session
    // ============================================================

    // ----- Users -----

    public List<UserAccount> ListUsers()
    {
        // Sorted without regard to case, so "Bob" and "alice" list as alice, Bob.
        Require("users.manage");
        using var s = Db.Read();
        return s.Query("SELECT * FROM users ORDER BY username COLLATE NOCASE", MapUser);
    }

    public UserAccount GetUser(long id)
    {
        // Carries no permission check, because sign-in and RefreshSession need it for the
        // session's own row.
        using var s = Db.Read();
        return s.Query("SELECT * FROM users WHERE id = $id", MapUser, ("$id", id)).FirstOrDefault()
               ?? throw new LabException("This user account no longer exists.");
    }

    /// <summary>Creates the first account, bound to the Super Admin role. Only allowed while no
    /// account exists - after that, accounts are created by someone holding users.manage.</summary>
    public UserAccount CreateFirstAdmin(string username, string displayName, string password)
    {
        // Any existing row blocks this, including a deactivated one, because AuthEnabled counts
        // every user.
        if (AuthEnabled)
            throw new LabException("An administrator already exists. Sign in to manage users.");
        // With no actor, the audit row is attributed to the new username itself.
        return CreateUserCore(username, displayName, "super_admin", password, mustChange: false, actor: null);
    }

    public UserAccount CreateUser(string username, string displayName, string roleId, string password)
    {
        Require("users.manage");
        // New accounts start with must_change_password set, which CompleteForcedPasswordChange
        // later clears.
        return CreateUserCore(username, displayName, roleId, password, mustChange: true, actor: _user);
    }

    public void UpdateUser(long id, string displayName, string roleId, bool active)
    {
        Require("users.manage");
        // The role is checked against the known list before any transaction opens.
        if (!RoleId.All.Any(r => r.Id == roleId))
            throw new LabException("Choose a valid role.");
        displayName = displayName.Trim();
        if (displayName.Length == 0)
            throw new LabException("Display name is required.");

        // Reading the row and checking the other admins inside the same transaction as the update
        // keeps the check and the write together.
        using var s = Db.Begin();
        var existing = s.Query("SELECT * FROM users WHERE id = $id", MapUser, ("$id", id)).FirstOrDefault()
                       ?? throw new LabException("This user account no longer exists.");

        // Deactivating an admin-role account, or moving it to a non-admin role, needs at least one
        // other active admin-role account.
        if ((existing.RoleId is "super_admin" or "lab_admin")
            && (!active || roleId is not ("super_admin" or "lab_admin")))
            EnsureAnotherAdmin(s, id);
        // Checked after the admin rule, so an admin deactivating their own account may hit either
        // message first.
        if (_user?.Id == id && !active)
            throw new LabException("You cannot deactivate the account you are signed in with.");

        s.Exec("UPDATE users SET display_name = $n, role_id = $r, active = $a, updated_at = $u WHERE id = $id",
            ("$n", displayName), ("$r", roleId), ("$a", active), ("$u", DateTime.Now), ("$id", id));
        // The audit detail records the new role, or "deactivated" when the account is switched
        // off.
        WriteAudit(s, "user.update", "user", id.ToString(CultureInfo.InvariantCulture),
            active ? roleId : "deactivated");
        s.Commit();

        // Keeps the session in step when someone edits their own account.
        if (_user?.Id == id)
            RefreshSession();
    }

    /// <summary>Replaces a user's custom permission overrides. Role defaults are never stored.</summary>
    public void SetUserPermissions(long userId, IReadOnlyDictionary<string, bool?> overrides)
    {
        Require("users.manage");
        using var s = Db.Begin();
        // The existence check runs before the delete, so a missing user raises an error instead of
        // quietly doing nothing.
        if (s.Scalar<long>("SELECT COUNT(*) FROM users WHERE id = $id", ("$id", userId)) == 0)
            throw new LabException("This user account no longer exists.");
        // Delete-then-insert replaces the whole set; a null value or an unknown permission name is
        // skipped, so null means "use the role's default". For example {"a": true, "b": null}
        // stores only a.
        s.Exec("DELETE FROM user_permissions WHERE user_id = $id", ("$id", userId));
        foreach (var (permission, granted) in overrides)
        {
            if (granted is null || !Perm.All.Contains(permission))
                continue;
            s.Exec("INSERT INTO user_permissions(user_id, permission, granted) VALUES($u, $p, $g)",
                ("$u", userId), ("$p", permission), ("$g", granted.Value));
        }
        WriteAudit(s, "user.update", "user", userId.ToString(CultureInfo.InvariantCulture), "permissions");
        s.Commit();
        // The edited account's new overrides apply to the session straight away when it is the
        // signed-in one.
        if (_user?.Id == userId)
            RefreshSession();
    }

    public Dictionary<string, bool> EffectivePermissions(long userId)
    {
        // An account may read its own effective permissions; for anyone else Require throws unless
        // users.manage is held.
        if (!Can("users.manage") && _user?.Id != userId)
            Require("users.manage");
        using var s = Db.Read();
        var user = s.Query("SELECT * FROM users WHERE id = $id", MapUser, ("$id", userId)).FirstOrDefault()
                   ?? throw new LabException("This user account no longer exists.");
        // Returns the whole map, including permissions resolved to false, unlike the private
        // overload that keeps only granted ones.
        return LoadPermissions(s, user);
    }

    // ----- Passwords -----

    public void SetPassword(long userId, string newPassword, bool mustChange)
    {
        Require("users.manage");
        ValidatePassword(newPassword);
        using var s = Db.Begin();
        if (s.Scalar<long>("SELECT COUNT(*) FROM users WHERE id = $id", ("$id", userId)) == 0)
            throw new LabException("This user account no longer exists.");
        // The user's existence is checked inside the same transaction that writes the password.
        WritePassword(s, userId, newPassword, mustChange);
        WriteAudit(s, "user.password", "user", userId.ToString(CultureInfo.InvariantCulture), "by admin");
        s.Commit();
    }

    /// <summary>Self-service change; the current password is required so an unattended,
    /// signed-in workstation cannot be used to take the account over.</summary>
    public void ChangeOwnPassword(string currentPassword, string newPassword)
    {
        if (_user is null)
            throw new LabException("Sign in is required.");
        ValidatePassword(newPassword);
        using var s = Db.Begin();
        // A null row means the session's account has been deleted since sign-in.
        var row = LoadPasswordRow(s, _user.Id) ?? throw new LabException("This user account no longer exists.");
        // The current password is verified before anything is written, so a wrong one leaves the
        // stored hash untouched.
        if (!VerifyPassword(currentPassword, row))
            throw new LabException("The current password is not correct.");
        WritePassword(s, _user.Id, newPassword, mustChange: false);
        WriteAudit(s, "user.password", "user", _user.Id.ToString(CultureInfo.InvariantCulture), "self");
        s.Commit();
        // Re-reads the account so the session's MustChangePassword flag matches the database.
        RefreshSession();
    }

    /// <summary>Completes a required first-login password change without asking for the temporary password.</summary>
    public void CompleteForcedPasswordChange(string newPassword)
    {
        if (_user is null)
            throw new LabException("Sign in is required.");
        // Only an account flagged for a forced change may skip the current password; everyone else
        // must use ChangeOwnPassword.
        if (!_user.MustChangePassword)
            throw new LabException("A password change is not required.");
        ValidatePassword(newPassword);
        using var s = Db.Begin();
        WritePassword(s, _user.Id, newPassword, mustChange: false);
        WriteAudit(s, "user.password", "user", _user.Id.ToString(CultureInfo.InvariantCulture), "forced");
        s.Commit();
        RefreshSession();
    }

    /// <summary>Resets a password using the database Recovery Key, the same trust boundary as opening the file.</summary>
    public void ResetPasswordWithRecovery(string username, string newPassword)
    {
        ValidatePassword(newPassword);
        // Normalised the same way as at sign-in, so the lookup finds the stored form.
        username = NormalizeUsername(username);
        using var s = Db.Begin();
        var user = s.Query("SELECT * FROM users WHERE username = $u", MapUser, ("$u", username)).FirstOrDefault()
                   ?? throw new LabException("No account with that username exists.");
        WritePassword(s, user.Id, newPassword, mustChange: false);
        // Clears the failure count and lock and reactivates the account, so the user can sign in
        // at once with the new password.
        s.Exec("UPDATE users SET failed_attempts = 0, locked_until = NULL, active = 1, updated_at = $u WHERE id = $id",
            ("$u", DateTime.Now), ("$id", user.Id));
        // No session is assumed here, so the audit row is attributed to "recovery" rather than to
        // the signed-in user.
        WriteAudit(s, "user.password", "user", user.Id.ToString(CultureInfo.InvariantCulture),
            "recovery key", username: "recovery");
        s.Commit();
    }

    // ----- Sign-in / sign-out -----

    /// <summary>Checks a username and password. On success the account becomes the session. Wrong
    /// passwords are counted and the account is locked after <see cref="MaxLoginAttempts"/>.</summary>
    public UserAccount? TrySignIn(string username, string password)
    {
        // Normalising first makes the lookup, the audit rows and the remembered name all use the
        // same form.
        username = NormalizeUsername(username);
        using var s = Db.Begin();
        var user = s.Query("SELECT * FROM users WHERE username = $u", MapUser, ("$u", username)).FirstOrDefault();
        if (user is null)
        {
            // An unknown name is audited with the name as typed and an empty entity id, then
            // committed before returning.
            WriteAudit(s, "login.fail", "user", "", "unknown user", username: username);
            s.Commit();
            return null;                                 // same answer as a wrong password, on purpose
        }
        // Unlike an unknown name, a deactivated account throws, and its audit row is committed
        // first so the attempt is kept.
        if (!user.Active)
        {
            WriteAudit(s, "login.fail", "user", user.Id.ToString(CultureInfo.InvariantCulture), "deactivated",
                userId: user.Id, username: user.Username);
            s.Commit();
            throw new LabException("This account is deactivated. Ask an administrator for help.");
        }
        // The lock is checked before the password, so attempts against a locked account do not add
        // to the counter.
        if (user.IsLocked)
        {
            WriteAudit(s, "login.fail", "user", user.Id.ToString(CultureInfo.InvariantCulture), "locked",
                userId: user.Id, username: user.Username);
            s.Commit();
            throw new LabException(
                $"This account is locked until {user.LockedUntil:dd-MMM-yyyy hh:mm tt}. Try again later, or reset the password with the Recovery Key.");
        }

        var row = LoadPasswordRow(s, user.Id);
        if (!VerifyPassword(password, row!))
        {
            // Example: the stored count is 3, so this attempt is 4 and is only counted; with a
            // stored 4 this attempt is 5 and locks.
            var attempts = user.FailedAttempts + 1;
            if (attempts >= MaxLoginAttempts)
            {
                // The lock runs from now for LockoutMinutes, and the count is stored as well.
                var until = DateTime.Now.AddMinutes(LockoutMinutes);
                s.Exec("UPDATE users SET failed_attempts = $a, locked_until = $l, updated_at = $u WHERE id = $id",
                    ("$a", attempts), ("$l", until), ("$u", DateTime.Now), ("$id", user.Id));
                WriteAudit(s, "login.lock", "user", user.Id.ToString(CultureInfo.InvariantCulture),
                    $"{LockoutMinutes} minutes", userId: user.Id, username: user.Username);
                s.Commit();
                throw new LabException(
                    $"Too many incorrect passwords. This account is locked for {LockoutMinutes} minutes.");
            }
            // Still below the limit: only the counter and timestamp change, and the caller gets
            // null just as for an unknown name.
            s.Exec("UPDATE users SET failed_attempts = $a, updated_at = $u WHERE id = $id",
                ("$a", attempts), ("$u", DateTime.Now), ("$id", user.Id));
            WriteAudit(s, "login.fail", "user", user.Id.ToString(CultureInfo.InvariantCulture),
                $"attempt {attempts}", userId: user.Id, username: user.Username);
            s.Commit();
            return null;
        }
        // A correct password clears the counter and any lock left over from earlier failures.
        s.Exec("UPDATE users SET failed_attempts = 0, locked_until = NULL, updated_at = $u WHERE id = $id",
            ("$u", DateTime.Now), ("$id", user.Id));
        WriteAudit(s, "login.ok", "user", user.Id.ToString(CultureInfo.InvariantCulture), "",
            userId: user.Id, username: user.Username);
        s.Commit();

        // The session is loaded only after the commit, from a fresh read, so it matches the stored
        // row.
        _user = GetUser(user.Id);
        _permissions = LoadPermissions(user.Id);
        // Stored so the next sign-in screen can offer this name.
        RememberLoginUsername(_user.Username);
        return _user;
    }

    /// <summary>
    /// Prefers the remembered name while it still belongs to an active account; otherwise returns
    /// the active account with the lowest id.
    /// </summary>
    public string ResolveLoginUsername()
    {
        var last = Get("last_username", "").Trim();
        if (last.Length > 0)
        {
            using var s = Db.Read();
            if (s.Scalar<long>("SELECT COUNT(*) FROM users WHERE username = $u AND active = 1",
                ("$u", NormalizeUsername(last))) > 0)
                return NormalizeUsername(last);
        }
        using var c = Db.Read();
        return c.Scalar<string>("SELECT username FROM users WHERE active = 1 ORDER BY id LIMIT 1");
    }

    public void RememberLoginUsername(string username)
    {
        username = NormalizeUsername(username);
        // A name that normalises to empty is not remembered, so the previous value stays.
        if (username.Length == 0)
            return;
        using var s = Db.Begin();
        // Upserts the same key that ResolveLoginUsername reads through Get.
        Upsert(s, "last_username", username);
        s.Commit();
    }

    public void SignOut()
    {
        // Does nothing when nobody is signed in; the logout is audited before the session is
        // cleared so the row still carries the user.
        if (_user != null)
        {
            Audit("logout", "user", _user.Id.ToString(CultureInfo.InvariantCulture));
            _user = null;
            _permissions = new HashSet<string>();
        }
    }

    /// <summary>True when the password is right for the signed-in account - used to unlock a session.</summary>
    public bool ConfirmPassword(string password)
    {
        if (_user is null)
            return false;
        using var s = Db.Read();
        var row = LoadPasswordRow(s, _user.Id);
        // A missing password row counts as a wrong password instead of throwing.
        return row is not null && VerifyPassword(password, row);
    }

    /// <summary>Re-reads the signed-in account from the database so a change of role or name takes
    /// effect without signing out.</summary>
    public void RefreshSession()
    {
        if (_user is null)
            return;
        // GetUser throws if the account has been deleted, and the session is left as it was.
        _user = GetUser(_user.Id);
        _permissions = LoadPermissions(_user.Id);
    }

    // ----- Audit trail -----

    public List<AuditEntry> ListAudit(DateTime from, DateTime toExclusive, int limit = 500)
    {
        // Newest first; the range includes from and excludes toExclusive, so one day is [midnight,
        // next midnight), capped at limit rows.
        Require("audit.view");
        using var s = Db.Read();
        return s.Query("""
            SELECT id, at, user_id, username, action, entity, entity_id, detail
            FROM audit_log
            WHERE at >= $from AND at < $to
            ORDER BY id DESC
            LIMIT $limit
            """, ReadAuditEntry,
            ("$from", from), ("$to", toExclusive), ("$limit", limit));
    }

    /// <summary>Records something worth tracing that is not already logged elsewhere.</summary>
    public void Audit(string action, string entity = "", string entityId = "", string detail = "")
    {
        // Used for actions outside a transaction; methods that change data call WriteAudit within
        // their own transaction so the change and its audit row commit together.
        using var s = Db.Begin();
        WriteAudit(s, action, entity, entityId, detail);
        s.Commit();
    }

    /// <summary>Recomputes each audit row's hash and checks that every row links to the one before it.</summary>
    public AuditChainReport VerifyAuditChain(int limit = 50_000)
    {
        Require("audit.view");
        using var s = Db.Read();
        var rows = s.Query("""
            SELECT id, at, user_id, username, action, entity, entity_id, detail, prev_hash, hash
            FROM audit_log
            ORDER BY id ASC
            LIMIT $limit
            """,
            r => new
            {
                Id = ReaderExtensions.Long(r, "id"),
                At = ReaderExtensions.Date(r, "at"),
                UserId = r.IsDBNull(r.GetOrdinal("user_id")) ? (long?)null : ReaderExtensions.Long(r, "user_id"),
                Username = ReaderExtensions.Str(r, "username"),
                Action = ReaderExtensions.Str(r, "action"),
                Entity = ReaderExtensions.Str(r, "entity"),
                EntityId = ReaderExtensions.Str(r, "entity_id"),
                Detail = ReaderExtensions.Str(r, "detail"),
                PrevHash = ReaderExtensions.Str(r, "prev_hash"),
                Hash = ReaderExtensions.Str(r, "hash")
            },
            ("$limit", limit));
        // The first row must name "GENESIS" as its previous hash, matching what WriteAudit writes
        // when the log is empty.
        var expectedPrev = "GENESIS";
        var count = 0;
        foreach (var r in rows)
        {
            count++;
            // Each row must point at the hash of the row read just before it, so a deleted or
            // reordered row breaks the link.
            if (!string.Equals(r.PrevHash, expectedPrev, StringComparison.Ordinal))
                return new AuditChainReport(false, count, $"Audit chain break at id {r.Id}: previous hash does not match.");
            // Must match WriteAudit's payload exactly: time to the second, and a null user id
            // giving an empty field.
            var payload = $"{r.PrevHash}|{r.At:yyyy-MM-dd HH:mm:ss}|{r.UserId}|{r.Username}|{r.Action}|{r.Entity}|{r.EntityId}|{r.Detail}";
            var computed = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(payload)));
            // Compared without regard to case, because Convert.ToHexString produces upper-case
            // hex.
            if (!string.Equals(r.Hash, computed, StringComparison.OrdinalIgnoreCase))
                return new AuditChainReport(false, count, $"Audit chain break at id {r.Id}: row hash does not match payload.");
            expectedPrev = r.Hash;
        }
        // Example: count 1 gives "1 entry verified" and count 3 gives "3 entries verified".
        return new AuditChainReport(true, count, count == 0 ? "Audit log is empty." : $"Audit chain OK ({count} entr{(count == 1 ? "y" : "ies")} verified).");
    }

    // ----- User internals -----

    private void WriteAudit(Session s, string action, string entity, string entityId, string detail,
        long? userId = null, string? username = null)
    {
        var at = DateTime.Now;
        // Explicit ids and names override the session account, which sign-in and account creation
        // need because no session exists yet.
        var uid = userId ?? _user?.Id;
        var uname = username ?? _user?.Username ?? "";
        // The previous hash is read in the same session as the insert, so each row chains onto the
        // newest row; an empty log starts from "GENESIS".
        var prevHash = s.Scalar<string>("SELECT hash FROM audit_log ORDER BY id DESC LIMIT 1") ?? "GENESIS";
        // Timestamp is formatted to whole seconds, the same text VerifyAuditChain rebuilds from
        // the stored time.
        var payload = $"{prevHash}|{at:yyyy-MM-dd HH:mm:ss}|{uid}|{uname}|{action}|{entity}|{entityId}|{detail}";
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(payload)));
        s.Exec("""
            INSERT INTO audit_log(at, user_id, username, action, entity, entity_id, detail, prev_hash, hash)
            VALUES($at, $uid, $un, $a, $e, $eid, $d, $prev, $hash)
            """,
            ("$at", at), ("$uid", uid), ("$un", uname),
            ("$a", action), ("$e", entity), ("$eid", entityId), ("$d", detail),
            ("$prev", prevHash), ("$hash", hash));
    }

    private UserAccount CreateUserCore(string username, string displayName, string roleId, string password,
        bool mustChange, UserAccount? actor)
    {
        username = NormalizeUsername(username);
        displayName = displayName.Trim();
        // "ab" is too short and "jo smith" has a space, so both fail; "lab.tech_1" passes.
        if (username.Length is < 3 or > 32
            || !username.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_'))
            throw new LabException("Username must be 3 to 32 letters, digits, dots, hyphens or underscores.");
        if (displayName.Length == 0)
            throw new LabException("Display name is required.");
        if (!RoleId.All.Any(r => r.Id == roleId))
            throw new LabException("Choose a valid role.");
        ValidatePassword(password);

        using var s = Db.Begin();
        // Duplicate names are caught inside the transaction that performs the insert.
        if (s.Scalar<long>("SELECT COUNT(*) FROM users WHERE username = $u", ("$u", username)) > 0)
            throw new LabException($"The username '{username}' is already in use.");

        var now = DateTime.Now;
        // A fresh 16-byte salt per account, stored next to its hash.
        var salt = Crypto.Random(16);
        var hash = HashPassword(password, salt, _passwordCost);
        s.Exec("""
            INSERT INTO users(username, display_name, role_id, password_hash, password_salt, kdf_memory, kdf_iterations,
                              kdf_parallelism, active, failed_attempts, must_change_password, created_at, updated_at)
            VALUES($u, $n, $r, $h, $s, $m, $i, $p, 1, 0, $mc, $c, $c)
            """,
            ("$u", username), ("$n", displayName), ("$r", roleId), ("$h", hash), ("$s", salt),
            ("$m", _passwordCost.MemoryKiB), ("$i", _passwordCost.Iterations), ("$p", _passwordCost.Parallelism),
            ("$mc", mustChange), ("$c", now));
        var id = s.LastId();
        WriteAudit(s, "user.create", "user", id.ToString(CultureInfo.InvariantCulture), roleId,
            userId: actor?.Id, username: actor?.Username ?? username);
        s.Commit();
        // Re-read after the commit so the caller gets the row as stored, with its defaults.
        return GetUser(id);
    }

    private static void EnsureAnotherAdmin(Session s, long exceptId)
    {
        // Counts active admin-role accounts other than the one being changed; with one other
        // active lab_admin the count is 1 and the change goes ahead.
        var others = s.Scalar<long>("""
            SELECT COUNT(*) FROM users
            WHERE id <> $id AND active = 1 AND role_id IN ($a, $b)
            """,
            ("$id", exceptId), ("$a", "super_admin"), ("$b", "lab_admin"));
        if (others == 0)
            throw new LabException("Keep at least one active Super Admin or Laboratory Administrator account.");
    }

    private HashSet<string> LoadPermissions(long userId)
    {
        using var s = Db.Read();
        var user = s.Query("SELECT * FROM users WHERE id = $id", MapUser, ("$id", userId)).FirstOrDefault();
        // Keeps only permissions resolved to true; an unknown user gets an empty set.
        return user is null
            ? new HashSet<string>()
            : LoadPermissions(s, user).Where(kv => kv.Value).Select(kv => kv.Key).ToHashSet();
    }

    private static Dictionary<string, bool> LoadPermissions(Session s, UserAccount user)
    {
        // Starts from the built-in defaults for the role, each granted.
        var map = Perm.ForRole(user.RoleId).ToDictionary(p => p, _ => true);
        var roleRows = s.Query("SELECT permission FROM role_permissions WHERE role_id = $r",
            r => r.GetString(0), ("$r", user.RoleId));
        // Stored role permissions, when any exist, replace the defaults entirely, and every other
        // known permission is marked false.
        if (roleRows.Count > 0)
        {
            map = roleRows.ToDictionary(p => p, _ => true);
            foreach (var missing in Perm.All.Where(p => !map.ContainsKey(p)))
                map[missing] = false;
        }
        // Per-user overrides are applied last, so they win over both the role defaults and the
        // stored role permissions.
        var rows = s.Query("SELECT permission, granted FROM user_permissions WHERE user_id = $id",
            r => (ReaderExtensions.Str(r, "permission"), ReaderExtensions.Bool(r, "granted")), ("$id", user.Id));
        foreach (var (permission, granted) in rows)
            map[permission] = granted;
        return map;
    }
}
