/*
 * Maps the current row of a SqliteDataReader to AuditEntry, OrderLine and OrderTest objects,
 * reading each column by name through the reader's helper methods. These readers never advance the
 * reader, so the caller positions it on each row.
 */
using Microsoft.Data.Sqlite;

namespace Belvirel.Data;

public sealed partial class Store
{
    /// <summary>
    /// user_id is checked for DBNull through its ordinal before reading, so a row without a user
    /// leaves UserId null instead of failing.
    /// </summary>
    private static AuditEntry ReadAuditEntry(SqliteDataReader r)
    {
        var a = new AuditEntry { Id = r.Long("id"), At = r.Date("at") };
        var userIndex = r.GetOrdinal("user_id");
        a.UserId = r.IsDBNull(userIndex) ? null : r.Long("user_id");
        a.Username = r.Str("username");
        a.Action = r.Str("action");
        a.Entity = r.Str("entity");
        a.EntityId = r.Str("entity_id");
        a.Detail = r.Str("detail");
        return a;
    }

    private static OrderLine ReadOrderLine(SqliteDataReader r) => new()
    {
        Id = r.Long("id"),
        Kind = r.Str("kind"),
        RefId = r.Long("ref_id"),
        Code = r.Str("code"),
        Name = r.Str("name"),
        Price = r.Money("price"),
    };

    /// <summary>
    /// The query must return the catalog_ columns alongside the order test columns. The catalog
    /// result type is passed through ResultTypes.Normalize, while nullable values use the
    /// N-prefixed helpers.
    /// </summary>
    private static OrderTest ReadOrderTest(SqliteDataReader r) => new()
    {
        Id = r.Long("id"),
        LineId = r.Long("line_id"),
        TestId = r.Long("test_id"),
        Code = r.Str("code"),
        Name = r.Str("name"),
        Category = r.Str("category"),
        Section = r.Str("section"),
        Method = r.Str("method"),
        Unit = r.Str("unit"),
        RefLow = r.NDec("ref_low"),
        RefHigh = r.NDec("ref_high"),
        RefText = r.Str("ref_text"),
        Result = r.NStr("result"),
        Flag = r.Str("flag"),
        Remarks = r.Str("remarks"),
        ResultAt = r.NDate("result_at"),
        SortOrder = r.Int("sort_order"),
        Specimen = r.Str("specimen"),
        ResultType = ResultTypes.Normalize(r.Str("catalog_result_type")),
        DefaultResult = r.Str("catalog_default_result"),
        ResultOptions = r.Str("catalog_result_options"),
    };
}
