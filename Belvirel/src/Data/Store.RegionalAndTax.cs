/*
 * Reads and writes laboratory-wide regional and tax settings, looks up reference currencies and
 * countries, and sums unpaid order balances, all over SQLite through the shared Db sessions.
 * Regional settings pass through one cached object: GetRegionalSettings fills
 * _cachedRegionalSettings from the row with id 1 or from built-in defaults. SaveRegionalSettings
 * writes that row inside a transaction and then clears the cache, so the next read sees the stored
 * values. Both save methods call Require with "settings.edit" first, and they write audit entries
 * through WriteAudit on the same transaction session before Commit. The remaining members are
 * read-only queries plus small static helpers for mapping inventory lot rows and formatting days.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Belvirel.Data;

public sealed partial class Store
{
    // ── Regional settings ────────────────────────────────────────────

    public LaboratoryRegionalSettings GetRegionalSettings()
    {
        // After the first call this returns the cached object, whether it came from the table or
        // from the fallback below. Only SaveRegionalSettings resets the cache, so later edits to
        // the table made by other means are not seen until then.
        if (_cachedRegionalSettings != null) return _cachedRegionalSettings;

        using var s = Db.Read();
        // Only the singleton row with id 1 is read, and a NULL tax_rate becomes 0. FirstOrDefault
        // yields null when the table has no row, which sends control to the fallback below.
        var settings = s.Query("SELECT country_code, currency_code, currency_symbol, decimal_precision,\n       date_format, decimal_separator, thousands_separator, time_zone,\n       tax_rate, tax_name, tax_type, tax_registration_no, updated_at, updated_by\nFROM laboratory_regional_settings\nWHERE id = 1",
            r => new LaboratoryRegionalSettings
            {
                CountryCode = r.Str("country_code"),
                CurrencyCode = r.Str("currency_code"),
                CurrencySymbol = r.Str("currency_symbol"),
                DecimalPrecision = (int)r.Long("decimal_precision"),
                DateFormat = r.Str("date_format"),
                DecimalSeparator = r.Str("decimal_separator"),
                ThousandsSeparator = r.Str("thousands_separator"),
                TimeZone = r.Str("time_zone"),
                TaxRate = r.NDec("tax_rate") ?? 0m,
                TaxName = r.Str("tax_name"),
                TaxType = r.Str("tax_type"),
                TaxRegistrationNo = r.Str("tax_registration_no"),
                UpdatedAt = r.Str("updated_at"),
                UpdatedBy = r.Str("updated_by")
            },
            Array.Empty<(string, object?)>()).FirstOrDefault();

        if (settings != null)
        {
            _cachedRegionalSettings = settings;
            return settings;
        }

        // With no stored row, defaults are built, and the symbol is taken from the legacy
        // "currency" setting with "Rs." passed as its default. Tax fields keep whatever
        // LaboratoryRegionalSettings initialises them to, and this result is cached just like a
        // real row.
        var currencySym = Get("currency", "Rs.");
        return _cachedRegionalSettings = new LaboratoryRegionalSettings
        {
            CountryCode = "PK",
            CurrencyCode = "PKR",
            CurrencySymbol = currencySym,
            DecimalPrecision = 2,
            DateFormat = "dd/MM/yyyy",
            DecimalSeparator = ".",
            ThousandsSeparator = ",",
            TimeZone = "Pakistan Standard Time"
        };
    }

    /// <summary>
    /// Country and currency codes are upper-cased and the symbol is trimmed before storage, so
    /// CountryCode, CurrencyCode and CurrencySymbol must be non-null or ToUpperInvariant and Trim
    /// throw. TaxRate is written as a double and read back through NDec.
    /// </summary>
    public void SaveRegionalSettings(LaboratoryRegionalSettings settings,
        string reason = "", string backupPath = "")
    {
        // The permission check runs before the null check, so a caller without the right fails
        // even when settings is null.
        Require("settings.edit");
        if (settings is null) throw new ArgumentNullException(nameof(settings));

        // The previous values are read before any write, so the history row can record both the
        // old and the new side. The comparison ignores case, so changing "pkr" to "PKR" logs no
        // currency change.
        var current = GetRegionalSettings();
        bool currencyChanged = !string.Equals(
            current.CurrencyCode, settings.CurrencyCode, StringComparison.OrdinalIgnoreCase);

        string nowIso = DateTime.UtcNow.ToString("o");
        // Falls back to "Admin" when no user is set; the same name goes into the history row and
        // into updated_by.
        string user = User?.Username ?? "Admin";

        using var s = Db.Begin();
        try
        {
            // 1. Log the change if the currency changed
            if (currencyChanged)
            {
                // The target code is upper-cased here to match the code written to the settings
                // row below, while the audit text that follows uses the code as passed in. The
                // default sentence only replaces a null reason, so an empty reason is stored
                // empty.
                s.Exec("INSERT INTO currency_change_history (\n    from_currency_code, to_currency_code, from_symbol, to_symbol,\n    from_precision, to_precision, changed_at, changed_by, backup_path, reason\n) VALUES (\n    $fc, $tc, $fs, $ts, $fp, $tp, $cat, $cby, $bp, $rsn\n)", [
                    ("$fc", current.CurrencyCode), ("$tc", settings.CurrencyCode.ToUpperInvariant()),
                    ("$fs", current.CurrencySymbol), ("$ts", settings.CurrencySymbol),
                    ("$fp", current.DecimalPrecision), ("$tp", settings.DecimalPrecision),
                    ("$cat", nowIso), ("$cby", user), ("$bp", backupPath ?? ""), ("$rsn", reason ?? "Currency changed by administrator")
                ]);

                // Write audit log entry
                WriteAudit(s, "currency.change", "currency", settings.CurrencyCode,
                    $"From {current.CurrencyCode} to {settings.CurrencyCode}. Reason: {reason}");
            }

            // 2. Upsert regional settings
            s.Exec("INSERT INTO laboratory_regional_settings (\n    id, country_code, currency_code, currency_symbol, decimal_precision,\n    date_format, decimal_separator, thousands_separator, time_zone,\n    tax_rate, tax_name, tax_type, tax_registration_no, updated_at, updated_by\n) VALUES (\n    1, $country, $curr, $sym, $prec,\n    $datefmt, $decsep, $thoussep, $tz,\n    $taxrate, $taxname, $taxtype, $taxreg, $updat, $updby\n)\nON CONFLICT(id) DO UPDATE SET\n    country_code = excluded.country_code,\n    currency_code = excluded.currency_code,\n    currency_symbol = excluded.currency_symbol,\n    decimal_precision = excluded.decimal_precision,\n    date_format = excluded.date_format,\n    decimal_separator = excluded.decimal_separator,\n    thousands_separator = excluded.thousands_separator,\n    time_zone = excluded.time_zone,\n    tax_rate = excluded.tax_rate,\n    tax_name = excluded.tax_name,\n    tax_type = excluded.tax_type,\n    tax_registration_no = excluded.tax_registration_no,\n    updated_at = excluded.updated_at,\n    updated_by = excluded.updated_by", [
                ("$country", settings.CountryCode.ToUpperInvariant()),
                ("$curr", settings.CurrencyCode.ToUpperInvariant()),
                ("$sym", settings.CurrencySymbol.Trim()),
                ("$prec", settings.DecimalPrecision),
                ("$datefmt", settings.DateFormat),
                ("$decsep", settings.DecimalSeparator),
                ("$thoussep", settings.ThousandsSeparator),
                ("$tz", settings.TimeZone),
                ("$taxrate", (double)settings.TaxRate),
                ("$taxname", settings.TaxName),
                ("$taxtype", settings.TaxType),
                ("$taxreg", settings.TaxRegistrationNo),
                ("$updat", nowIso),
                ("$updby", user)
            ]);

            // 3. Keep legacy setting in synchronization
            Upsert(s, "currency", settings.CurrencySymbol.Trim());

            // 4. Write audit log entry
            WriteAudit(s, "regional.edit", "regional_settings", "1",
                $"Country={settings.CountryCode}, Currency={settings.CurrencyCode}, Prec={settings.DecimalPrecision}");

            // The caches are cleared only after Commit returns, so if any step above throws, the
            // previously cached settings stay in place.
            s.Commit();

            // Clear caches
            _cachedRegionalSettings = null;
            // Reset as well, because the legacy "currency" setting was just rewritten with the new
            // symbol.
            _currency = null;
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Both queries read the same columns and sort by code; onlyActive only adds the is_active = 1
    /// filter. Any non-zero is_active reads as true.
    /// </summary>
    public IReadOnlyList<CurrencyRecord> GetAllCurrencies(bool onlyActive = true)
    {
        using var s = Db.Read();
        string sql = onlyActive
            ? "SELECT id, code, num_code, name, symbol, decimal_precision, is_active FROM currencies WHERE is_active = 1 ORDER BY code"
            : "SELECT id, code, num_code, name, symbol, decimal_precision, is_active FROM currencies ORDER BY code";

        return s.Query(sql, r => new CurrencyRecord
        {
            Id = r.Long("id"),
            Code = r.Str("code"),
            NumCode = r.Str("num_code"),
            Name = r.Str("name"),
            Symbol = r.Str("symbol"),
            DecimalPrecision = (int)r.Long("decimal_precision"),
            IsActive = r.Long("is_active") != 0
        });
    }

    public CurrencyRecord? GetCurrency(string code)
    {
        // A blank or null code returns null without opening a session. Otherwise the trimmed code
        // is matched case-insensitively, so " usd " finds a row stored as "USD". Returns null when
        // nothing matches.
        if (string.IsNullOrWhiteSpace(code)) return null;
        using var s = Db.Read();
        return s.Query("SELECT id, code, num_code, name, symbol, decimal_precision, is_active\nFROM currencies\nWHERE code = $c COLLATE NOCASE",
            r => new CurrencyRecord
            {
                Id = r.Long("id"),
                Code = r.Str("code"),
                NumCode = r.Str("num_code"),
                Name = r.Str("name"),
                Symbol = r.Str("symbol"),
                DecimalPrecision = (int)r.Long("decimal_precision"),
                IsActive = r.Long("is_active") != 0
            },
            [("$c", code.Trim())]).FirstOrDefault();
    }

    public IReadOnlyList<CountryRecord> GetAllCountries(bool onlyActive = true)
    {
        using var s = Db.Read();
        // Countries are sorted by name, unlike currencies, which are sorted by code.
        string sql = onlyActive
            ? "SELECT id, iso_code, name, default_currency_code, suggested_date_format, suggested_time_zone, decimal_separator, thousands_separator, is_active FROM countries WHERE is_active = 1 ORDER BY name"
            : "SELECT id, iso_code, name, default_currency_code, suggested_date_format, suggested_time_zone, decimal_separator, thousands_separator, is_active FROM countries ORDER BY name";

        return s.Query(sql, r => new CountryRecord
        {
            Id = r.Long("id"),
            IsoCode = r.Str("iso_code"),
            Name = r.Str("name"),
            DefaultCurrencyCode = r.Str("default_currency_code"),
            SuggestedDateFormat = r.Str("suggested_date_format"),
            SuggestedTimeZone = r.Str("suggested_time_zone"),
            DecimalSeparator = r.Str("decimal_separator"),
            ThousandsSeparator = r.Str("thousands_separator"),
            IsActive = r.Long("is_active") != 0
        });
    }

    public CountryRecord? GetCountry(string isoCode)
    {
        // Works like GetCurrency: a blank code gives null, and the trimmed ISO code is compared
        // case-insensitively.
        if (string.IsNullOrWhiteSpace(isoCode)) return null;
        using var s = Db.Read();
        return s.Query("SELECT id, iso_code, name, default_currency_code, suggested_date_format, suggested_time_zone, decimal_separator, thousands_separator, is_active\nFROM countries\nWHERE iso_code = $iso COLLATE NOCASE",
            r => new CountryRecord
            {
                Id = r.Long("id"),
                IsoCode = r.Str("iso_code"),
                Name = r.Str("name"),
                DefaultCurrencyCode = r.Str("default_currency_code"),
                SuggestedDateFormat = r.Str("suggested_date_format"),
                SuggestedTimeZone = r.Str("suggested_time_zone"),
                DecimalSeparator = r.Str("decimal_separator"),
                ThousandsSeparator = r.Str("thousands_separator"),
                IsActive = r.Long("is_active") != 0
            },
            [("$iso", isoCode.Trim())]).FirstOrDefault();
    }

    public IReadOnlyList<CurrencyChangeRecord> GetCurrencyChangeHistory()
    {
        using var s = Db.Read();
        // Rows come back in descending id order, with no filtering.
        return s.Query("SELECT id, from_currency_code, to_currency_code, from_symbol, to_symbol,\n       from_precision, to_precision, changed_at, changed_by, backup_path, reason\nFROM currency_change_history\nORDER BY id DESC",
            r => new CurrencyChangeRecord
            {
                Id = r.Long("id"),
                FromCurrencyCode = r.Str("from_currency_code"),
                ToCurrencyCode = r.Str("to_currency_code"),
                FromSymbol = r.Str("from_symbol"),
                ToSymbol = r.Str("to_symbol"),
                FromPrecision = (int)r.Long("from_precision"),
                ToPrecision = (int)r.Long("to_precision"),
                ChangedAt = r.Str("changed_at"),
                ChangedBy = r.Str("changed_by"),
                BackupPath = r.Str("backup_path"),
                Reason = r.Str("reason")
            });
    }

    /// <summary>
    /// Unlike the currency and country lists, this defaults to including inactive entries. Rows are
    /// sorted by name, and a NULL rate_percent reads as 0.
    /// </summary>
    public IReadOnlyList<TaxConfiguration> GetTaxConfigurations(bool onlyActive = false)
    {
        using var s = Db.Read();
        string sql = onlyActive
            ? "SELECT id, name, rate_percent, is_inclusive, tax_number, is_active, created_at, updated_at FROM tax_configurations WHERE is_active = 1 ORDER BY name"
            : "SELECT id, name, rate_percent, is_inclusive, tax_number, is_active, created_at, updated_at FROM tax_configurations ORDER BY name";

        return s.Query(sql, r => new TaxConfiguration
        {
            Id = r.Long("id"),
            Name = r.Str("name"),
            RatePercent = r.NDec("rate_percent") ?? 0m,
            IsInclusive = r.Long("is_inclusive") != 0,
            TaxNumber = r.Str("tax_number"),
            IsActive = r.Long("is_active") != 0,
            CreatedAt = r.Str("created_at"),
            UpdatedAt = r.Str("updated_at")
        });
    }

    /// <summary>
    /// Name must be non-null because it is trimmed, while a null TaxNumber is stored as an empty
    /// string. The rate is written as a double.
    /// </summary>
    public long SaveTaxConfiguration(TaxConfiguration tax)
    {
        Require("settings.edit");
        if (tax is null) throw new ArgumentNullException(nameof(tax));

        string nowIso = DateTime.UtcNow.ToString("o");
        using var s = Db.Begin();
        try
        {
            long id = tax.Id;
            // An Id of 0 marks a new entry. The row gets created_at and updated_at set to the same
            // instant, and LastId supplies the generated key for both the audit entry and the
            // return value.
            if (id == 0)
            {
                s.Exec("INSERT INTO tax_configurations(name, rate_percent, is_inclusive, tax_number, is_active, created_at, updated_at)\nVALUES($name, $rate, $incl, $taxno, $act, $ca, $ua)", [
                    ("$name", tax.Name.Trim()),
                    ("$rate", (double)tax.RatePercent),
                    ("$incl", tax.IsInclusive ? 1 : 0),
                    ("$taxno", tax.TaxNumber?.Trim() ?? ""),
                    ("$act", tax.IsActive ? 1 : 0),
                    ("$ca", nowIso),
                    ("$ua", nowIso)
                ]);
                id = s.LastId();
                WriteAudit(s, "tax_config.edit", "tax_config", id.ToString(CultureInfo.InvariantCulture), "created");
            }
            else
            {
                // Any other Id updates that row but leaves created_at unchanged. The given id is
                // returned as is, whether or not a row matched.
                s.Exec("UPDATE tax_configurations\nSET name = $name, rate_percent = $rate, is_inclusive = $incl,\n    tax_number = $taxno, is_active = $act, updated_at = $ua\nWHERE id = $id", [
                    ("$id", id),
                    ("$name", tax.Name.Trim()),
                    ("$rate", (double)tax.RatePercent),
                    ("$incl", tax.IsInclusive ? 1 : 0),
                    ("$taxno", tax.TaxNumber?.Trim() ?? ""),
                    ("$act", tax.IsActive ? 1 : 0),
                    ("$ua", nowIso)
                ]);
                WriteAudit(s, "tax_config.edit", "tax_config", id.ToString(CultureInfo.InvariantCulture), "updated");
            }
            s.Commit();
            return id;
        }
        catch
        {
            throw;
        }
    }

    public (int Count, decimal Total) GetUnpaidOrdersSummary()
    {
        using var s = Db.Read();
        // The net total per order is the sum of its line prices minus its discount. IFNULL turns
        // an order with no lines or no payments into 0 rather than NULL. Every order is read, and
        // the filtering happens in the loop below.
        var sql = @"SELECT o.id,
       IFNULL((SELECT SUM(ol.price) FROM order_lines ol WHERE ol.order_id = o.id), 0) - o.discount AS net_total,
       IFNULL((SELECT SUM(p.amount) FROM payments p WHERE p.order_id = o.id), 0) AS total_paid
FROM orders o";

        var rows = s.Query(sql, r => new
        {
            NetTotal = r.NDec("net_total") ?? 0m,
            TotalPaid = r.NDec("total_paid") ?? 0m
        });

        int unpaidCount = 0;
        decimal unpaidBalance = 0m;
        foreach (var row in rows)
        {
            decimal balance = row.NetTotal - row.TotalPaid;
            // A balance must exceed 0.01 to count. Example: lines of 500 and 300 with a discount
            // of 50 give 750; payments of 700 leave 50, which is counted, while payments of
            // 749.995 leave 0.005, which is not. Overpaid orders have negative balances and are
            // skipped, so they do not reduce the total.
            if (balance > 0.01m)
            {
                unpaidCount++;
                unpaidBalance += balance;
            }
        }
        return (unpaidCount, unpaidBalance);
    }

    /// <summary>
    /// A fixed list of six category names, exposed as a shared static array.
    /// </summary>
    public static readonly string[] InventoryCategories = ["Reagent", "Kit", "Consumable", "Control", "Calibrator", "Other"];

    /// <summary>
    /// Maps one reader row to an InventoryLot. The reader must expose item_code, item_name and unit
    /// alongside the lot columns. expiry_date may be NULL, while received_at is read as required,
    /// and both quantity and cost go through Money.
    /// </summary>
    private static InventoryLot MapLot(SqliteDataReader r) => new()
    {
        Id = r.Long("id"),
        ItemId = r.Long("item_id"),
        ItemCode = r.Str("item_code"),
        ItemName = r.Str("item_name"),
        Unit = r.Str("unit"),
        LotNo = r.Str("lot_no"),
        ExpiryDate = r.NDate("expiry_date"),
        QtyOnHand = r.Money("qty_on_hand"),
        UnitCost = r.Money("unit_cost"),
        Supplier = r.Str("supplier"),
        InvoiceNo = r.Str("invoice_no"),
        ReceivedAt = r.Date("received_at"),
        Notes = r.Str("notes"),
        Active = r.Bool("active")
    };

    /// <summary>
    /// A null value gives "-". The invariant culture keeps month abbreviations the same whatever
    /// the machine's culture.
    /// </summary>
    private static string FormatDay(DateTime? value) => value?.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture) ?? "-";

    /// <summary>
    /// Holds a stored password hash and salt together with the memory, iteration and parallelism
    /// values that go with them.
    /// </summary>
    private sealed record PasswordRow(byte[] Hash, byte[] Salt, int Memory, int Iterations, int Parallelism);
}
