namespace Belvirel.Data;

/// <summary>Raised for user-correctable problems (invalid input, duplicate keys, missing
/// rows). The message is shown to the user verbatim.</summary>
public sealed class LabException(string message) : Exception(message);

/// <summary>Catalogue category with a count of tests filed under it.</summary>
public sealed record Category(long Id, string Name, int TestCount = 0)
{
    /// <summary>
    /// List controls that show items through ToString display the bare category name, without the
    /// test count.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>Test catalogue entry. Male reference range lives on
/// (<see cref="RefLow"/>,<see cref="RefHigh"/>); the optional female range lives on
/// (<see cref="RefLowFemale"/>,<see cref="RefHighFemale"/>).</summary>
public sealed partial class LabTest
{
    public long Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public string Section { get; set; } = "";
    public string Method { get; set; } = "";
    public string Unit { get; set; } = "";
    public string RefText { get; set; } = "";
    public decimal? RefLow { get; set; }
    public decimal? RefHigh { get; set; }
    public decimal? RefLowFemale { get; set; }
    public decimal? RefHighFemale { get; set; }
    public bool Active { get; set; } = true;
    public long CategoryId { get; set; }
    public decimal Price { get; set; }
    public int SortOrder { get; set; }
    public bool IsPanelParam { get; set; }
    // ---- Result entry / work-list assistance ----
    public string ResultType { get; set; } = "text";
    public string DefaultResult { get; set; } = "";
    public string ResultOptions { get; set; } = "";
    public string Specimen { get; set; } = "";
    /// <summary>
    /// Free text in RefText wins even when numeric limits are also set. Otherwise the male and
    /// female ranges appear side by side only when HasFemaleRange holds.
    /// </summary>
    public string RangeDisplay => !string.IsNullOrWhiteSpace(RefText) ? RefText.Trim()
        : (HasFemaleRange
            ? "M: " + Ranges.Text(RefLow, RefHigh) + "  |  F: " + Ranges.Text(RefLowFemale, RefHighFemale)
            : Ranges.Text(RefLow, RefHigh));
}

/// <summary>A named bundle of tests sold at a fixed price. A package with
/// <see cref="IsSingleTest"/> set is a single-test charge.</summary>
public sealed class Package
{
    public long Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public long CategoryId { get; set; } = Store.InternalCategoryId;
    public string CategoryName { get; set; } = "";
    public decimal Price { get; set; }
    public string Specimen { get; set; } = "";
    public bool Active { get; set; } = true;
    public List<long> TestIds { get; set; } = [];
    public List<string> TestNames { get; set; } = [];
    public bool IsSingleTest { get; set; }
}

/// <summary>A registered patient.</summary>
public sealed class Patient
{
    public long Id { get; set; }
    public string Code { get; set; } = "";
    /// <summary>Medical Record Number, independent of <see cref="Code"/>; empty when not recorded.</summary>
    public string MrNo { get; set; } = "";
    public string Name { get; set; } = "";
    public int Age { get; set; }
    public string AgeUnit { get; set; } = "Years";
    public string Gender { get; set; } = "Male";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string Address { get; set; } = "";
    public string History { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public string AgeGender => $"{Age} {AgeUnit} / {Gender}";
}

/// <summary>One row of the orders worklist: the order with its patient and progress counters.</summary>
public sealed class OrderSummary
{
    public long Id { get; set; }
    public string OrderNo { get; set; } = "";
    public DateTime Date { get; set; }
    public long PatientId { get; set; }
    public string PatientCode { get; set; } = "";
    public string PatientName { get; set; } = "";
    public long? DoctorId { get; set; }
    public string Doctor { get; set; } = "";
    public decimal Subtotal { get; set; }
    public decimal Discount { get; set; }
    public decimal Paid { get; set; }
    public int TestCount { get; set; }
    public int DoneCount { get; set; }
    public string RecordState { get; set; } = "";
    public DateTime? ArchivedAt { get; set; }
    public string ArchiveReason { get; set; } = "";
    public string ArchivedBy { get; set; } = "";
    /// <summary>
    /// The discount can never push the total below zero. A subtotal of 500 with a discount of 600
    /// gives a Net of 0, not -100.
    /// </summary>
    public decimal Net => Math.Max(0m, Subtotal - Discount);
    /// <summary>
    /// Overpayment is not reported. A Net of 1000 with 1200 paid shows a Balance of 0.
    /// </summary>
    public decimal Balance => Math.Max(0m, Net - Paid);
    /// <summary>Number of tests not yet given a result.</summary>
    public int PendingCount => TestCount - DoneCount;
    public string DoctorDisplay => Doctor.Length > 0 ? Doctor : "Self / Direct";
    /// <summary>
    /// The match is exact and case-sensitive, so "archived" does not count as archived.
    /// </summary>
    public bool IsArchivedOrVoided => RecordState is "Archived" or "Voided";
    /// <summary>
    /// An order with no tests is never completed, although Status reports it as "Pending".
    /// </summary>
    public bool IsCompleted => TestCount > 0 && DoneCount >= TestCount;
    /// <summary>
    /// Archived or Voided takes precedence over progress. Otherwise 0 done gives "Pending", 2 of 5
    /// gives "In Progress", and 5 of 5 gives "Completed".
    /// </summary>
    public string Status => IsArchivedOrVoided ? RecordState
        : (DoneCount == 0 ? "Pending" : (DoneCount >= TestCount ? "Completed" : "In Progress"));
    /// <summary>
    /// This is driven by Balance, so a fully discounted order with a Net of 0 reads "Paid" even
    /// when nothing was paid.
    /// </summary>
    public string PaymentStatus => Balance <= 0m ? "Paid" : (Paid <= 0m ? "Unpaid" : "Partial");
}

/// <summary>An order line: ordered test (Kind "T") or package (Kind "P").</summary>
public sealed class OrderLine
{
    public long Id { get; set; }
    public string Kind { get; set; } = "T";     // T = test, P = package
    public long RefId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public decimal Price { get; set; }
}

/// <summary>A result-entry row with its reference range and, once saved, its result.</summary>
public sealed class OrderTest
{
    public long Id { get; set; }
    public long LineId { get; set; }
    public long TestId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public string Section { get; set; } = "";
    public string Method { get; set; } = "";
    public string Unit { get; set; } = "";
    public string RefText { get; set; } = "";
    public decimal? RefLow { get; set; }
    public decimal? RefHigh { get; set; }
    public string Result { get; set; }
    public string Flag { get; set; } = "";
    public DateTime? ResultAt { get; set; }
    public string Remarks { get; set; } = "";
    public int SortOrder { get; set; }
    public string Specimen { get; set; } = "";
    public string ResultType { get; set; } = "text";
    public string DefaultResult { get; set; } = "";
    public string ResultOptions { get; set; } = "";
    /// <summary>
    /// Only null or empty counts as no result, so a value made only of spaces counts as entered.
    /// </summary>
    public bool HasResult => !string.IsNullOrEmpty(Result);
}

/// <summary>A payment recorded against an order.</summary>
public sealed class Payment
{
    public long Id { get; set; }
    public long OrderId { get; set; }
    public decimal Amount { get; set; }
    public string Method { get; set; } = "Cash";
    public DateTime PaidAt { get; set; }
    public string Note { get; set; } = "";
}
