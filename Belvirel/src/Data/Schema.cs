using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Belvirel.Data;

internal static class Schema
{
    /// <summary>
    /// Target schema number. A fresh database is stamped with it straight after the full DDL, so
    /// any new `uv &lt; N` upgrade step also has to be reflected in the fresh path. Otherwise new
    /// databases and upgraded ones end up with different schemas.
    /// </summary>
    public const int Version = 17;

    /// <summary>
    /// Invoked with the stored and the target schema version just before an
    /// existing database is upgraded.
    /// </summary>
    public static System.Action<int, int>? BeforeUpgrade;

    /// <summary>
    /// Base tables and indexes, which also carry every column the later numbered steps add to these
    /// tables. A database created by the fresh path therefore needs none of those ALTERs.
    /// order_lines and order_tests hold their own copies of code, name, price and reference fields.
    /// Their ref_id and test_id columns have no foreign key, so an order keeps its values if the
    /// catalogue row changes.
    /// </summary>
    private const string DdlV1 = """
    CREATE TABLE settings (
        key   TEXT PRIMARY KEY,
        value TEXT NOT NULL
    );
    CREATE TABLE assets (
        key  TEXT PRIMARY KEY,
        data BLOB NOT NULL
    );
    CREATE TABLE categories (
        id   INTEGER PRIMARY KEY,
        name TEXT NOT NULL UNIQUE COLLATE NOCASE
    );
    CREATE TABLE tests (
        id          INTEGER PRIMARY KEY,
        code        TEXT NOT NULL UNIQUE COLLATE NOCASE,
        name        TEXT NOT NULL,
        category_id INTEGER NOT NULL REFERENCES categories(id),
        section     TEXT NOT NULL DEFAULT '',
        method      TEXT NOT NULL DEFAULT '',
        unit        TEXT NOT NULL DEFAULT '',
        ref_low     REAL,
        ref_high    REAL,
        ref_low_f   REAL,
        ref_high_f  REAL,
        ref_text    TEXT NOT NULL DEFAULT '',
        price       REAL NOT NULL DEFAULT 0,
        active      INTEGER NOT NULL DEFAULT 1,
        sort_order  INTEGER NOT NULL DEFAULT 0,
        result_type TEXT NOT NULL DEFAULT 'text',
        default_result TEXT NOT NULL DEFAULT '',
        result_options TEXT NOT NULL DEFAULT '',
        specimen    TEXT NOT NULL DEFAULT '',
        is_panel_param INTEGER NOT NULL DEFAULT 0
    );
    CREATE TABLE packages (
        id     INTEGER PRIMARY KEY,
        code   TEXT NOT NULL UNIQUE COLLATE NOCASE,
        name   TEXT NOT NULL,
        category_id INTEGER REFERENCES categories(id) DEFAULT 1,
        specimen TEXT NOT NULL DEFAULT '',
        price  REAL NOT NULL DEFAULT 0,
        active INTEGER NOT NULL DEFAULT 1,
        is_single_test INTEGER NOT NULL DEFAULT 0
    );
    CREATE TABLE package_tests (
        package_id INTEGER NOT NULL REFERENCES packages(id) ON DELETE CASCADE,
        test_id    INTEGER NOT NULL REFERENCES tests(id) ON DELETE CASCADE,
        sort_order INTEGER NOT NULL DEFAULT 0,
        PRIMARY KEY (package_id, test_id)
    );
    CREATE TABLE patients (
        id         INTEGER PRIMARY KEY,
        code       TEXT NOT NULL UNIQUE,
        mr_no      TEXT NOT NULL DEFAULT '',
        name       TEXT NOT NULL,
        age        INTEGER NOT NULL DEFAULT 0,
        age_unit   TEXT NOT NULL DEFAULT 'Years',
        gender     TEXT NOT NULL DEFAULT 'Male',
        phone      TEXT NOT NULL DEFAULT '',
        email      TEXT NOT NULL DEFAULT '',
        address    TEXT NOT NULL DEFAULT '',
        history    TEXT NOT NULL DEFAULT '',
        created_at TEXT NOT NULL
    );
    CREATE TABLE orders (
        id             INTEGER PRIMARY KEY,
        order_no       TEXT NOT NULL UNIQUE,
        order_date     TEXT NOT NULL,
        patient_id     INTEGER NOT NULL REFERENCES patients(id),
        doctor         TEXT NOT NULL DEFAULT '',
        discount       REAL NOT NULL DEFAULT 0,
        record_state   TEXT NOT NULL DEFAULT '',
        archive_reason TEXT NOT NULL DEFAULT '',
        archived_by    TEXT NOT NULL DEFAULT '',
        archived_at    TEXT
    );
    CREATE TABLE order_lines (
        id       INTEGER PRIMARY KEY,
        order_id INTEGER NOT NULL REFERENCES orders(id) ON DELETE CASCADE,
        kind     TEXT NOT NULL,
        ref_id   INTEGER NOT NULL,
        code     TEXT NOT NULL,
        name     TEXT NOT NULL,
        price    REAL NOT NULL
    );
    CREATE TABLE order_tests (
        id        INTEGER PRIMARY KEY,
        order_id  INTEGER NOT NULL REFERENCES orders(id) ON DELETE CASCADE,
        line_id   INTEGER NOT NULL REFERENCES order_lines(id) ON DELETE CASCADE,
        test_id   INTEGER NOT NULL,
        code      TEXT NOT NULL,
        name      TEXT NOT NULL,
        category  TEXT NOT NULL,
        section   TEXT NOT NULL DEFAULT '',
        method    TEXT NOT NULL DEFAULT '',
        unit      TEXT NOT NULL DEFAULT '',
        ref_low   REAL,
        ref_high  REAL,
        ref_text  TEXT NOT NULL DEFAULT '',
        result    TEXT,
        flag      TEXT NOT NULL DEFAULT '',
        remarks   TEXT NOT NULL DEFAULT '',
        result_at TEXT,
        sort_order INTEGER NOT NULL DEFAULT 0,
        specimen  TEXT NOT NULL DEFAULT ''
    );
    CREATE TABLE payments (
        id       INTEGER PRIMARY KEY,
        order_id INTEGER NOT NULL REFERENCES orders(id) ON DELETE CASCADE,
        amount   REAL NOT NULL,
        method   TEXT NOT NULL,
        paid_at  TEXT NOT NULL,
        note     TEXT NOT NULL DEFAULT ''
    );
    CREATE INDEX ix_orders_date ON orders(order_date);
    CREATE INDEX ix_orders_patient ON orders(patient_id);
    CREATE INDEX ix_order_lines_order ON order_lines(order_id);
    CREATE INDEX ix_order_tests_order ON order_tests(order_id);
    CREATE INDEX ix_payments_order ON payments(order_id);
    CREATE INDEX ix_patients_name ON patients(name);
    """;

    /// <summary>
    /// Users, role and per-user permissions, and the audit log. user_permissions rows are deleted
    /// with their user through ON DELETE CASCADE. The two triggers abort any UPDATE or DELETE on
    /// audit_log, so rows can only be inserted. Each row stores prev_hash and hash columns next to
    /// its content.
    /// </summary>
    private const string DdlV2 = """
    CREATE TABLE users (
        id                   INTEGER PRIMARY KEY,
        username             TEXT NOT NULL UNIQUE COLLATE NOCASE,
        display_name         TEXT NOT NULL,
        role_id              TEXT NOT NULL,
        password_hash        BLOB NOT NULL,
        password_salt        BLOB NOT NULL,
        kdf_memory           INTEGER NOT NULL,
        kdf_iterations       INTEGER NOT NULL,
        kdf_parallelism      INTEGER NOT NULL,
        active               INTEGER NOT NULL DEFAULT 1,
        failed_attempts      INTEGER NOT NULL DEFAULT 0,
        locked_until         TEXT,
        must_change_password INTEGER NOT NULL DEFAULT 0,
        created_at           TEXT NOT NULL,
        updated_at           TEXT NOT NULL
    );
    CREATE TABLE role_permissions (
        role_id    TEXT NOT NULL,
        permission TEXT NOT NULL,
        PRIMARY KEY (role_id, permission)
    );
    CREATE TABLE user_permissions (
        user_id    INTEGER NOT NULL REFERENCES users(id) ON DELETE CASCADE,
        permission TEXT NOT NULL,
        granted    INTEGER NOT NULL,
        PRIMARY KEY (user_id, permission)
    );
    CREATE TABLE audit_log (
        id        INTEGER PRIMARY KEY,
        at        TEXT NOT NULL,
        user_id   INTEGER,
        username  TEXT NOT NULL DEFAULT '',
        action    TEXT NOT NULL,
        entity    TEXT NOT NULL DEFAULT '',
        entity_id TEXT NOT NULL DEFAULT '',
        detail    TEXT NOT NULL DEFAULT '',
        prev_hash TEXT NOT NULL,
        hash      TEXT NOT NULL
    );
    CREATE INDEX ix_users_username ON users(username);
    CREATE INDEX ix_audit_at ON audit_log(at);
    CREATE TRIGGER audit_log_no_update BEFORE UPDATE ON audit_log
    BEGIN
        SELECT RAISE(ABORT, 'audit log cannot be changed');
    END;
    CREATE TRIGGER audit_log_no_delete BEFORE DELETE ON audit_log
    BEGIN
        SELECT RAISE(ABORT, 'audit log cannot be deleted');
    END;
    """;

    /// <summary>
    /// Stock tables. Lots belong to an item, and movements point at both a lot and an item.
    /// Deleting an item cascades to its lots and movements, and deleting a lot cascades to its
    /// movements.
    /// </summary>
    private const string DdlV4 = """
    CREATE TABLE inventory_items (
        id            INTEGER PRIMARY KEY,
        code          TEXT NOT NULL UNIQUE COLLATE NOCASE,
        name          TEXT NOT NULL,
        category      TEXT NOT NULL DEFAULT 'Reagent',
        unit          TEXT NOT NULL DEFAULT 'pcs',
        manufacturer  TEXT NOT NULL DEFAULT '',
        storage       TEXT NOT NULL DEFAULT '',
        reorder_level REAL NOT NULL DEFAULT 0,
        active        INTEGER NOT NULL DEFAULT 1,
        notes         TEXT NOT NULL DEFAULT ''
    );
    CREATE TABLE inventory_lots (
        id           INTEGER PRIMARY KEY,
        item_id      INTEGER NOT NULL REFERENCES inventory_items(id) ON DELETE CASCADE,
        lot_no       TEXT NOT NULL DEFAULT '',
        expiry_date  TEXT,
        qty_on_hand  REAL NOT NULL DEFAULT 0,
        unit_cost    REAL NOT NULL DEFAULT 0,
        supplier     TEXT NOT NULL DEFAULT '',
        invoice_no   TEXT NOT NULL DEFAULT '',
        received_at  TEXT NOT NULL,
        notes        TEXT NOT NULL DEFAULT '',
        active       INTEGER NOT NULL DEFAULT 1
    );
    CREATE TABLE inventory_movements (
        id        INTEGER PRIMARY KEY,
        lot_id    INTEGER NOT NULL REFERENCES inventory_lots(id) ON DELETE CASCADE,
        item_id   INTEGER NOT NULL REFERENCES inventory_items(id) ON DELETE CASCADE,
        kind      TEXT NOT NULL,
        qty       REAL NOT NULL,
        at        TEXT NOT NULL,
        note      TEXT NOT NULL DEFAULT '',
        user_name TEXT NOT NULL DEFAULT ''
    );
    CREATE INDEX ix_inventory_lots_item ON inventory_lots(item_id);
    CREATE INDEX ix_inventory_lots_expiry ON inventory_lots(expiry_date);
    CREATE INDEX ix_inventory_movements_item ON inventory_movements(item_id);
    CREATE INDEX ix_inventory_movements_at ON inventory_movements(at);
    """;

    /// <summary>
    /// Referring doctors, commission rates, refunds, accrual transactions, adjustments and
    /// settlements. Most references use ON DELETE RESTRICT, so a referenced row cannot be deleted.
    /// uq_dft_accrual allows one unreversed 'Accrued' row per (payment, order line, category).
    /// uq_dft_reversal allows one reversal per (refund, reversed transaction). chk_alloc_target
    /// requires each allocation to name exactly one of a transaction or an adjustment. This batch
    /// already includes idempotency_key and uq_refund_idempotency, which the later upgrade steps
    /// guard against adding twice.
    /// </summary>
    private const string DdlV8 = """
    CREATE TABLE doctors (
        id                 INTEGER PRIMARY KEY,
        code               TEXT NOT NULL UNIQUE COLLATE NOCASE,
        name               TEXT NOT NULL,
        qualification      TEXT NOT NULL DEFAULT '',
        specialization     TEXT NOT NULL DEFAULT '',
        registration_no    TEXT NOT NULL DEFAULT '',
        clinic_hospital    TEXT NOT NULL DEFAULT '',
        phone              TEXT NOT NULL DEFAULT '',
        email              TEXT NOT NULL DEFAULT '',
        address            TEXT NOT NULL DEFAULT '',
        notes              TEXT NOT NULL DEFAULT '',
        active             INTEGER NOT NULL DEFAULT 1,
        created_at         TEXT NOT NULL,
        updated_at         TEXT NOT NULL
    );
    CREATE TABLE doctor_category_rates (
        id                 INTEGER PRIMARY KEY,
        doctor_id          INTEGER NOT NULL REFERENCES doctors(id) ON DELETE RESTRICT,
        category_id        INTEGER NOT NULL REFERENCES categories(id) ON DELETE RESTRICT,
        rate_percent       REAL NOT NULL CHECK(rate_percent >= 0 AND rate_percent <= 100),
        effective_from     TEXT NOT NULL,
        effective_to       TEXT,
        approval_status    TEXT NOT NULL DEFAULT 'Draft',
        approved_by_user   TEXT NOT NULL DEFAULT '',
        approved_at        TEXT,
        approval_notes     TEXT NOT NULL DEFAULT '',
        active             INTEGER NOT NULL DEFAULT 1,
        created_by_user    TEXT NOT NULL DEFAULT '',
        created_at         TEXT NOT NULL,
        updated_at         TEXT NOT NULL
    );
    CREATE TABLE doctor_category_rate_approvals (
        id                 INTEGER PRIMARY KEY,
        rate_id            INTEGER NOT NULL REFERENCES doctor_category_rates(id) ON DELETE RESTRICT,
        doctor_id          INTEGER NOT NULL REFERENCES doctors(id) ON DELETE RESTRICT,
        category_id        INTEGER NOT NULL REFERENCES categories(id) ON DELETE RESTRICT,
        rate_percent       REAL NOT NULL,
        action             TEXT NOT NULL,
        action_by_user     TEXT NOT NULL,
        action_at          TEXT NOT NULL,
        notes              TEXT NOT NULL DEFAULT ''
    );
    CREATE TABLE patient_refunds (
        id                 INTEGER PRIMARY KEY,
        refund_no          TEXT NOT NULL UNIQUE,
        order_id           INTEGER NOT NULL REFERENCES orders(id) ON DELETE RESTRICT,
        payment_id         INTEGER NOT NULL REFERENCES payments(id) ON DELETE RESTRICT,
        idempotency_key    TEXT NOT NULL DEFAULT '',
        refund_date        TEXT NOT NULL,
        amount             REAL NOT NULL CHECK(amount > 0),
        method             TEXT NOT NULL DEFAULT 'Cash',
        reason             TEXT NOT NULL,
        user_name          TEXT NOT NULL DEFAULT '',
        created_at         TEXT NOT NULL
    );
    CREATE TABLE doctor_financial_transactions (
        id                     INTEGER PRIMARY KEY,
        transaction_no         TEXT NOT NULL UNIQUE,
        doctor_id              INTEGER NOT NULL REFERENCES doctors(id) ON DELETE RESTRICT,
        order_id               INTEGER NOT NULL REFERENCES orders(id) ON DELETE RESTRICT,
        order_line_id          INTEGER NOT NULL REFERENCES order_lines(id) ON DELETE RESTRICT,
        payment_id             INTEGER NOT NULL REFERENCES payments(id) ON DELETE RESTRICT,
        refund_id              INTEGER REFERENCES patient_refunds(id) ON DELETE RESTRICT,
        category_id            INTEGER NOT NULL REFERENCES categories(id) ON DELETE RESTRICT,
        test_code              TEXT NOT NULL,
        test_name              TEXT NOT NULL,
        order_date             TEXT NOT NULL,
        payment_date           TEXT NOT NULL,
        gross_line_amount      REAL NOT NULL,
        allocated_discount     REAL NOT NULL DEFAULT 0,
        net_line_amount        REAL NOT NULL,
        eligible_collected     REAL NOT NULL,
        applied_rate_percent   REAL NOT NULL,
        rate_id                INTEGER REFERENCES doctor_category_rates(id),
        calculated_payable     REAL NOT NULL,
        status                 TEXT NOT NULL DEFAULT 'Accrued',
        reversal_ref_id        INTEGER REFERENCES doctor_financial_transactions(id),
        reversal_reason        TEXT NOT NULL DEFAULT '',
        created_at             TEXT NOT NULL
    );
    CREATE TABLE doctor_adjustments (
        id                 INTEGER PRIMARY KEY,
        adjustment_no      TEXT NOT NULL UNIQUE,
        doctor_id          INTEGER NOT NULL REFERENCES doctors(id) ON DELETE RESTRICT,
        at                 TEXT NOT NULL,
        amount             REAL NOT NULL,
        kind               TEXT NOT NULL,
        reason             TEXT NOT NULL,
        approved_by_user   TEXT NOT NULL DEFAULT '',
        created_at         TEXT NOT NULL
    );
    CREATE TABLE doctor_settlements (
        id                 INTEGER PRIMARY KEY,
        settlement_no      TEXT NOT NULL UNIQUE,
        doctor_id          INTEGER NOT NULL REFERENCES doctors(id) ON DELETE RESTRICT,
        settlement_date    TEXT NOT NULL,
        total_amount       REAL NOT NULL CHECK(total_amount > 0),
        payment_method     TEXT NOT NULL,
        reference_no       TEXT NOT NULL DEFAULT '',
        notes              TEXT NOT NULL DEFAULT '',
        user_name          TEXT NOT NULL DEFAULT '',
        created_at         TEXT NOT NULL
    );
    CREATE TABLE doctor_settlement_allocations (
        id                 INTEGER PRIMARY KEY,
        settlement_id      INTEGER NOT NULL REFERENCES doctor_settlements(id) ON DELETE CASCADE,
        transaction_id     INTEGER REFERENCES doctor_financial_transactions(id) ON DELETE RESTRICT,
        adjustment_id      INTEGER REFERENCES doctor_adjustments(id) ON DELETE RESTRICT,
        allocated_amount   REAL NOT NULL CHECK(allocated_amount > 0),
        CONSTRAINT chk_alloc_target CHECK(
            (transaction_id IS NOT NULL AND adjustment_id IS NULL) OR
            (transaction_id IS NULL AND adjustment_id IS NOT NULL)
        )
    );
    CREATE INDEX ix_doctors_name ON doctors(name);
    CREATE INDEX ix_doctors_active ON doctors(active);
    CREATE INDEX ix_dcr_lookup ON doctor_category_rates(doctor_id, category_id, effective_from);
    CREATE INDEX ix_dcr_approval ON doctor_category_rates(doctor_id, category_id, approval_status);
    CREATE INDEX ix_dcra_rate ON doctor_category_rate_approvals(rate_id);
    CREATE INDEX ix_dcra_doc ON doctor_category_rate_approvals(doctor_id);
    CREATE INDEX ix_prfd_order ON patient_refunds(order_id);
    CREATE INDEX ix_prfd_payment ON patient_refunds(payment_id);
    CREATE UNIQUE INDEX uq_refund_idempotency ON patient_refunds(payment_id, idempotency_key) WHERE idempotency_key <> '';
    CREATE INDEX ix_dft_doc_date ON doctor_financial_transactions(doctor_id, payment_date);
    CREATE INDEX ix_dft_order ON doctor_financial_transactions(order_id);
    CREATE INDEX ix_dft_payment ON doctor_financial_transactions(payment_id);
    CREATE INDEX ix_dft_status ON doctor_financial_transactions(status);
    CREATE INDEX ix_dft_reversal ON doctor_financial_transactions(reversal_ref_id);
    CREATE UNIQUE INDEX uq_dft_accrual ON doctor_financial_transactions(payment_id, order_line_id, category_id) WHERE status = 'Accrued' AND reversal_ref_id IS NULL;
    CREATE UNIQUE INDEX uq_dft_reversal ON doctor_financial_transactions(refund_id, reversal_ref_id) WHERE reversal_ref_id IS NOT NULL;
    CREATE INDEX ix_dadj_doc_date ON doctor_adjustments(doctor_id, at);
    CREATE INDEX ix_dset_doc_date ON doctor_settlements(doctor_id, settlement_date);
    CREATE INDEX ix_dsa_settlement ON doctor_settlement_allocations(settlement_id);
    CREATE INDEX ix_dsa_transaction ON doctor_settlement_allocations(transaction_id);
    CREATE INDEX ix_dsa_adjustment ON doctor_settlement_allocations(adjustment_id);
    """;

    /// <summary>
    /// Currency, country, regional and tax tables. Every statement uses IF NOT EXISTS, so the batch
    /// can run on a database that already has some of these objects. The CHECK(id = 1) on
    /// laboratory_regional_settings limits it to a single row. Both rate_percent checks keep rates
    /// within 0 to 100.
    /// </summary>
    private const string DdlV11 = """
    CREATE TABLE IF NOT EXISTS currencies (
        id                INTEGER PRIMARY KEY AUTOINCREMENT,
        code              TEXT NOT NULL UNIQUE COLLATE NOCASE,
        num_code          TEXT NOT NULL DEFAULT '',
        name              TEXT NOT NULL,
        symbol            TEXT NOT NULL,
        decimal_precision INTEGER NOT NULL DEFAULT 2,
        is_active         INTEGER NOT NULL DEFAULT 1,
        created_at        TEXT NOT NULL DEFAULT '',
        updated_at        TEXT NOT NULL DEFAULT ''
    );
    CREATE INDEX IF NOT EXISTS ix_currencies_code ON currencies(code);
    CREATE INDEX IF NOT EXISTS ix_currencies_active ON currencies(is_active);

    CREATE TABLE IF NOT EXISTS countries (
        id                     INTEGER PRIMARY KEY AUTOINCREMENT,
        iso_code               TEXT NOT NULL UNIQUE COLLATE NOCASE,
        name                   TEXT NOT NULL,
        default_currency_code  TEXT NOT NULL,
        suggested_date_format  TEXT NOT NULL DEFAULT 'dd/MM/yyyy',
        suggested_time_zone    TEXT NOT NULL DEFAULT 'UTC',
        decimal_separator      TEXT NOT NULL DEFAULT '.',
        thousands_separator    TEXT NOT NULL DEFAULT ',',
        is_active              INTEGER NOT NULL DEFAULT 1
    );
    CREATE INDEX IF NOT EXISTS ix_countries_iso ON countries(iso_code);

    CREATE TABLE IF NOT EXISTS laboratory_regional_settings (
        id                     INTEGER PRIMARY KEY CHECK(id = 1),
        country_code           TEXT NOT NULL,
        currency_code          TEXT NOT NULL,
        currency_symbol        TEXT NOT NULL,
        decimal_precision      INTEGER NOT NULL DEFAULT 2,
        date_format            TEXT NOT NULL DEFAULT 'dd/MM/yyyy',
        decimal_separator      TEXT NOT NULL DEFAULT '.',
        thousands_separator    TEXT NOT NULL DEFAULT ',',
        time_zone              TEXT NOT NULL DEFAULT 'UTC',
        tax_rate               REAL NOT NULL DEFAULT 0,
        tax_name               TEXT NOT NULL DEFAULT 'Tax',
        tax_type               TEXT NOT NULL DEFAULT 'exclusive',
        tax_registration_no    TEXT NOT NULL DEFAULT '',
        updated_at             TEXT NOT NULL DEFAULT '',
        updated_by             TEXT NOT NULL DEFAULT ''
    );

    CREATE TABLE IF NOT EXISTS currency_change_history (
        id                     INTEGER PRIMARY KEY AUTOINCREMENT,
        from_currency_code     TEXT NOT NULL,
        to_currency_code       TEXT NOT NULL,
        from_symbol            TEXT NOT NULL,
        to_symbol              TEXT NOT NULL,
        from_precision         INTEGER NOT NULL,
        to_precision           INTEGER NOT NULL,
        changed_at             TEXT NOT NULL,
        changed_by             TEXT NOT NULL,
        backup_path            TEXT NOT NULL DEFAULT '',
        reason                 TEXT NOT NULL DEFAULT ''
    );
    CREATE INDEX IF NOT EXISTS ix_cch_changed_at ON currency_change_history(changed_at);

    CREATE TABLE IF NOT EXISTS tax_configurations (
        id                     INTEGER PRIMARY KEY AUTOINCREMENT,
        name                   TEXT NOT NULL,
        rate_percent           REAL NOT NULL CHECK(rate_percent >= 0 AND rate_percent <= 100),
        is_inclusive           INTEGER NOT NULL DEFAULT 0,
        tax_number             TEXT NOT NULL DEFAULT '',
        is_active              INTEGER NOT NULL DEFAULT 1,
        created_at             TEXT NOT NULL DEFAULT '',
        updated_at             TEXT NOT NULL DEFAULT ''
    );
    """;

    /// <summary>
    /// Brings the database to Version and runs the seed and permission steps. A stored number above
    /// Version throws before anything is written. Otherwise Commit is reached only after every step
    /// succeeds, so an exception in any DDL or seed call ends the method without committing.
    /// </summary>
    public static void Apply(Db db)
    {
        using var s = db.Begin();
        // user_version is the SQLite header integer, and it reads 0 on a database where it was
        // never set.
        long uv = s.Scalar<long>("PRAGMA user_version");
        if (uv > Version)
        {
            throw new LabException("This database was created by a newer version of CyneDex and cannot be opened by this version.");
        }

        // Fresh path. It runs the batches in the order their references need: categories before
        // tests, users after the base tables, doctors before the orders.doctor_id column that
        // refers to them. The DdlV1 orders table has no doctor_id, so both this path and the v8
        // step add it with ALTER.
        if (uv == 0)
        {
            s.Exec(DdlV1);
            // Seed.Run is given the session right after the base tables exist and before the user
            // tables are created.
            Seed.Run(s);
            s.Exec(DdlV2);
            // SeedRoles needs role_permissions, which DdlV2 has just created.
            SeedRoles(s);
            s.Exec(DdlV4);
            s.Exec(DdlV8);
            s.Exec("ALTER TABLE orders ADD COLUMN doctor_id INTEGER REFERENCES doctors(id)");
            s.Exec("CREATE INDEX ix_orders_doctor_id ON orders(doctor_id)");
            s.Exec(DdlV11);
            Seed.EnsureRegional(s);
            // The invariant culture keeps the number in the SQL text free of locale formatting.
            // The upgrade path stamps the same value at its end.
            s.Exec("PRAGMA user_version = " + Version.ToString(CultureInfo.InvariantCulture));
        }
        else if (uv < Version)
        {
            // The stored value never exceeds 17 here, so the cast to int is lossless.
            BeforeUpgrade?.Invoke((int)uv, Version);
            // Only a version-1 database lacks the user tables. Every later number already has
            // them, and running DdlV2 again would fail on the existing tables.
            if (uv == 1)
            {
                s.Exec(DdlV2);
                SeedRoles(s);
            }
            // Each following block uses `uv <` rather than `==`, so one call runs every step from
            // the stored number up to Version. For example, a version-5 database runs the 6
            // through 17 blocks in order.
            if (uv < 3)
            {
                s.Exec("ALTER TABLE tests ADD COLUMN section TEXT NOT NULL DEFAULT ''");
                s.Exec("ALTER TABLE order_tests ADD COLUMN section TEXT NOT NULL DEFAULT ''");
            }
            // SeedRoles clears and rebuilds every role's permission rows, so permissions
            // introduced with the stock tables reach the existing roles. Per-user grants in
            // user_permissions are not touched.
            if (uv < 4)
            {
                s.Exec(DdlV4);
                SeedRoles(s);
            }
            if (uv < 5)
            {
                s.Exec("ALTER TABLE tests ADD COLUMN sort_order INTEGER NOT NULL DEFAULT 0");
                s.Exec("ALTER TABLE order_tests ADD COLUMN sort_order INTEGER NOT NULL DEFAULT 0");
            }
            if (uv < 6)
            {
                // Result type, default result and option list on catalogue tests.
                s.Exec("ALTER TABLE tests ADD COLUMN result_type TEXT NOT NULL DEFAULT 'text'");
                s.Exec("ALTER TABLE tests ADD COLUMN default_result TEXT NOT NULL DEFAULT ''");
                s.Exec("ALTER TABLE tests ADD COLUMN result_options TEXT NOT NULL DEFAULT ''");
            }
            if (uv < 7)
            {
                // Specimen column on tests and ordered tests; category and
                // specimen on packages.
                s.Exec("ALTER TABLE tests ADD COLUMN specimen TEXT NOT NULL DEFAULT ''");
                s.Exec("ALTER TABLE order_tests ADD COLUMN specimen TEXT NOT NULL DEFAULT ''");
                // Existing packages get category 1 through the column default. Unlike in DdlV1,
                // this column has no NOT NULL.
                s.Exec("ALTER TABLE packages ADD COLUMN category_id INTEGER DEFAULT 1");
                s.Exec("ALTER TABLE packages ADD COLUMN specimen TEXT NOT NULL DEFAULT ''");
            }
            // DdlV8 is not written with IF NOT EXISTS, so this block must run only on databases
            // that predate the doctor tables.
            if (uv < 8)
            {
                // Referring doctors and commissions. Existing orders are left
                // without a linked doctor.
                s.Exec(DdlV8);
                s.Exec("ALTER TABLE orders ADD COLUMN doctor_id INTEGER REFERENCES doctors(id)");
                s.Exec("CREATE INDEX ix_orders_doctor_id ON orders(doctor_id)");
                // Rebuilding the role rows again gives existing roles the permissions that belong
                // with the doctor features.
                SeedRoles(s);
            }
            if (uv < 9)
            {
                // Recreate the partial unique index on refund reversals.
                s.Exec("DROP INDEX IF EXISTS uq_dft_reversal");
                // The drop and recreate give one definition of the index, whether or not it was
                // already there. IF NOT EXISTS is harmless after the drop.
                s.Exec("CREATE UNIQUE INDEX IF NOT EXISTS uq_dft_reversal ON doctor_financial_transactions(refund_id, reversal_ref_id) WHERE reversal_ref_id IS NOT NULL");
            }
            if (uv < 10)
            {
                // Client-supplied idempotency key for a refund. A retried request
                // with the same key returns the refund already written instead of
                // recording the money twice.
                if (!s.Query("PRAGMA table_info(patient_refunds)", r => r.Str("name"))
                    .Contains("idempotency_key", System.StringComparer.OrdinalIgnoreCase))
                {
                    s.Exec("ALTER TABLE patient_refunds ADD COLUMN idempotency_key TEXT NOT NULL DEFAULT ''");
                }
                // DdlV8 may have created this index already, so IF NOT EXISTS avoids a
                // duplicate-name failure. The WHERE clause leaves rows with an empty key out of
                // the uniqueness rule, so refunds without a key can repeat on one payment.
                s.Exec("CREATE UNIQUE INDEX IF NOT EXISTS uq_refund_idempotency " +
                    "ON patient_refunds(payment_id, idempotency_key) WHERE idempotency_key <> ''");
            }
            if (uv < 11)
            {
                // Every statement in DdlV11 tolerates existing objects. EnsureRegional runs here
                // and again after the version branches.
                s.Exec(DdlV11);
                Seed.EnsureRegional(s);
            }
            if (uv < 12)
            {
                // MR number column on patients.
                if (!s.Query("PRAGMA table_info(patients)", r => r.Str("name"))
                    .Contains("mr_no", System.StringComparer.OrdinalIgnoreCase))
                {
                    s.Exec("ALTER TABLE patients ADD COLUMN mr_no TEXT NOT NULL DEFAULT ''");
                }
            }
            if (uv < 13)
            {
                // Single-test flag on packages and panel-parameter flag on tests.
                if (!s.Query("PRAGMA table_info(packages)", r => r.Str("name"))
                    .Contains("is_single_test", System.StringComparer.OrdinalIgnoreCase))
                {
                    s.Exec("ALTER TABLE packages ADD COLUMN is_single_test INTEGER NOT NULL DEFAULT 0");
                }
                if (!s.Query("PRAGMA table_info(tests)", r => r.Str("name"))
                    .Contains("is_panel_param", System.StringComparer.OrdinalIgnoreCase))
                {
                    s.Exec("ALTER TABLE tests ADD COLUMN is_panel_param INTEGER NOT NULL DEFAULT 0");
                }
            }
            if (uv < 14)
            {
                // CBC parameters and tests inside the CBC panels carry no method.
                s.Exec("UPDATE tests\n" +
                    "SET method = ''\n" +
                    "WHERE code LIKE 'CBC-%'\n" +
                    "   OR code IN ('T-TLC','T-RBC','T-HB','T-HCT','T-MCV','T-MCH','T-MCHC','T-PLT',\n" +
                    "               'T-ABS-L','T-LYMPH','T-ABS-M','T-MONO','T-ABS-N','T-NEUT',\n" +
                    "               'T-ABS-E','T-EOS','T-ABS-B','T-BASO','T-RDW','T-RDW-SD','T-PCT','T-MPV','T-PDW')\n" +
                    "   OR id IN (\n" +
                    "       SELECT pt.test_id FROM package_tests pt\n" +
                    "       JOIN packages p ON p.id = pt.package_id\n" +
                    "       WHERE p.code IN ('CBC', 'P-CBC')\n" +
                    "   )");
            }
            if (uv < 15)
            {
                // Methods are cleared from every catalogue test.
                s.Exec("UPDATE tests SET method = ''");
                // Normal-range defaults are filled in during the upgrade. The catalogue seed
                // version check later in the method can also run this.
                Seed.EnsureNormalDefaults(s);
            }
            if (uv < 16)
            {
                // Per-panel sort order on package_tests.
                if (!s.Query("PRAGMA table_info(package_tests)", r => r.Str("name"))
                    .Contains("sort_order", System.StringComparer.OrdinalIgnoreCase))
                {
                    // DdlV1 defines package_tests.sort_order, so the column is added only when
                    // missing.
                    s.Exec("ALTER TABLE package_tests ADD COLUMN sort_order INTEGER NOT NULL DEFAULT 0");
                }
                // Test sort orders are filled first, because the panel renumbering below falls
                // back to each test's catalogue sort_order.
                Seed.EnsureTestSortOrders(s);
                // A panel with any unnumbered test is renumbered in steps of ten;
                // unnumbered tests fall back to their catalogue order. Panels
                // whose tests are all numbered are left as they are.
                foreach (long pid in s.Query("SELECT id FROM packages", r => r.Long("id")))
                {
                    // The LEFT JOIN with COALESCE gives a test whose category row is missing an
                    // empty category name instead of dropping it from the panel. pt_sort is the
                    // panel's own number and sort_order is the catalogue number.
                    var tests = s.Query(
                        "SELECT t.id, t.code, t.section, t.sort_order, COALESCE(c.name, '') AS category, pt.sort_order AS pt_sort\n" +
                        "FROM package_tests pt\n" +
                        "JOIN tests t ON t.id = pt.test_id\n" +
                        "LEFT JOIN categories c ON c.id = t.category_id\n" +
                        "WHERE pt.package_id = $pid",
                        r => (
                            id: r.Long("id"),
                            code: r.Str("code"),
                            section: r.Str("section"),
                            catalogOrder: r.Int("sort_order"),
                            category: r.Str("category"),
                            package: r.Int("pt_sort")),
                        ("$pid", pid));
                    // A panel whose rows are all numbered (above 0) keeps its order. A panel with
                    // no tests also passes this test, since All is true on an empty list, and is
                    // skipped.
                    if (tests.All(x => x.package > 0))
                    {
                        continue;
                    }
                    // CatalogOrder.Sort gets category, section, code, id and an order key. The key
                    // is the panel number when it is set, otherwise the catalogue number. For
                    // example, rows with pt_sort 30 and pt_sort 0 with catalogue order 5 are
                    // ordered with keys 30 and 5.
                    var sorted = CatalogOrder.Sort(
                        tests,
                        x => x.category, x => x.section, x => x.code, x => x.id,
                        x => x.package > 0 ? x.package : x.catalogOrder).ToList();
                    // Every row in the panel is rewritten from its sorted position, including rows
                    // that already had a number. Three tests become 10, 20 and 30, leaving nine
                    // free values between neighbours.
                    for (int i = 0; i < sorted.Count; i++)
                    {
                        s.Exec(
                            "UPDATE package_tests SET sort_order = $so WHERE package_id = $pid AND test_id = $tid",
                            ("$so", (i + 1) * 10), ("$pid", pid), ("$tid", sorted[i].id));
                    }
                }
            }
            if (uv < 17)
            {
                // Order record-state and archive columns. Databases created with
                // the full orders table already have them, so each is added only
                // when missing.
                var cols = new System.Collections.Generic.HashSet<string>(
                    s.Query("PRAGMA table_info(orders)", r => r.Str("name")),
                    System.StringComparer.OrdinalIgnoreCase);
                if (!cols.Contains("record_state"))
                {
                    s.Exec("ALTER TABLE orders ADD COLUMN record_state TEXT NOT NULL DEFAULT ''");
                }
                if (!cols.Contains("archive_reason"))
                {
                    s.Exec("ALTER TABLE orders ADD COLUMN archive_reason TEXT NOT NULL DEFAULT ''");
                }
                if (!cols.Contains("archived_by"))
                {
                    s.Exec("ALTER TABLE orders ADD COLUMN archived_by TEXT NOT NULL DEFAULT ''");
                }
                if (!cols.Contains("archived_at"))
                {
                    // archived_at is nullable with no default, so existing orders get NULL. The
                    // other three columns default to the empty string.
                    s.Exec("ALTER TABLE orders ADD COLUMN archived_at TEXT");
                }
            }
            // The stamp comes after all steps in the same session, so the stored number and the
            // applied steps are committed together.
            s.Exec("PRAGMA user_version = " + Version.ToString(CultureInfo.InvariantCulture));
        }
        // The return value of TryParse is ignored. A missing settings row (null) or a non-numeric
        // value leaves catalogSeed at 0, so all three catalogue steps below run. A stored "3" runs
        // only the price step.
        int.TryParse(s.Scalar<string>(
            "SELECT value FROM settings WHERE key = 'catalog_seed_version'"),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out int catalogSeed);
        // These checks run on every call, including fresh and already-current databases. The
        // thresholds are cumulative, so a lower stored value runs each later step too.
        if (catalogSeed < 2)
        {
            Seed.EnsureCatalog(s);
            // Sort orders are filled after the catalogue seed, so newly added tests get numbers as
            // well.
            Seed.EnsureTestSortOrders(s);
        }
        if (catalogSeed < 3)
        {
            Seed.EnsureNormalDefaults(s);
        }
        if (catalogSeed < 4)
        {
            Seed.ClearUntouchedDefaultPrices(s);
        }

        // The single CBC test is seeded until the flag records that it was.
        if (s.Scalar<string>("SELECT value FROM settings WHERE key = 'single_cbc_seeded'") != "1")
        {
            Seed.EnsureSingleCbcDiagnosticTest(s);
        }
        // This runs on every call, after any fresh or v11 call in this same pass.
        Seed.EnsureRegional(s);

        // Only missing (role, permission) rows are added; existing rows and
        // per-user grants are untouched.
        EnsureRolePermissions(s);

        // Schema changes, seeds and permission rows all become visible together here.
        s.Commit();
    }

    /// <summary>
    /// Adds the missing (role, permission) rows for every role in RoleId.All, using the list from
    /// Perm.ForRole. It never deletes rows, so permissions granted to a role beyond that list stay
    /// in place. Unlike SeedRoles, it keeps role_permissions rows that were set by hand.
    /// </summary>
    internal static void EnsureRolePermissions(Session s)
    {
        // Only the role id from each three-part entry is used.
        foreach (var (roleId, _, _) in RoleId.All)
        {
            // Reads the permissions the role already has into a set, one query per role, so each
            // insert below is decided without another round trip.
            var have = s.Query(
                "SELECT permission FROM role_permissions WHERE role_id = $r",
                r => r.GetString(0),
                ("$r", roleId)).ToHashSet();
            foreach (var perm in Perm.ForRole(roleId))
            {
                if (!have.Contains(perm))
                {
                    s.Exec(
                        "INSERT INTO role_permissions(role_id, permission) VALUES($r, $p)",
                        ("$r", roleId), ("$p", perm));
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds role_permissions from scratch: deletes every row, then inserts each role's list
    /// from Perm.ForRole. Any role permission changed in the database is lost, while
    /// user_permissions rows are left as they are. The fresh path and the v1, v4 and v8 upgrade
    /// steps call it.
    /// </summary>
    internal static void SeedRoles(Session s)
    {
        // The delete empties the table for every role at once, including roles no longer listed in
        // RoleId.All.
        s.Exec("DELETE FROM role_permissions");
        foreach (var (roleId, _, _) in RoleId.All)
        {
            foreach (var perm in Perm.ForRole(roleId))
            {
                s.Exec(
                    "INSERT INTO role_permissions(role_id, permission) VALUES($r, $p)",
                    ("$r", roleId), ("$p", perm));
            }
        }
    }
}
