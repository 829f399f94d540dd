namespace Belvirel.Data;

// ---------------------------------------------------------------------------
// Referring doctors and their commission finances. Plain records filled by the Store
// (Store.Doctors.cs, Store.RefundsAndSettlements.cs, Store.RateHistoryAndInventory.cs). Money is decimal, rounded to 2 places on read.
// Property defaults follow the column defaults in the doctors tables of Schema.cs.
// ---------------------------------------------------------------------------

/// <summary>A registered referring doctor (table <c>doctors</c>).</summary>
public sealed class Doctor
{
    public long Id { get; set; }
    /// <summary>Automatic code such as "DOC-7", assigned on insert and never edited.</summary>
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Qualification { get; set; } = "";
    public string Specialization { get; set; } = "";
    public string RegistrationNo { get; set; } = "";
    public string ClinicHospital { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string Address { get; set; } = "";
    public string Notes { get; set; } = "";
    /// <summary>Inactive doctors keep their history but cannot be picked for new orders.</summary>
    public bool Active { get; set; } = true;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>A doctor's commission rate for one test category over a date range (table
/// <c>doctor_category_rates</c>), joined with the doctor and category names.</summary>
public sealed class DoctorCategoryRate
{
    public long Id { get; set; }
    public long DoctorId { get; set; }
    public string DoctorName { get; set; } = "";
    public long CategoryId { get; set; }
    public string CategoryName { get; set; } = "";
    /// <summary>0 to 100, rounded to 2 decimal places.</summary>
    public decimal RatePercent { get; set; }
    public DateTime EffectiveFrom { get; set; }
    /// <summary>Null for an open-ended agreement.</summary>
    public DateTime? EffectiveTo { get; set; }
    /// <summary>One of the <see cref="RateApprovalStatus"/> values.</summary>
    public string ApprovalStatus { get; set; } = RateApprovalStatus.Draft;
    public string ApprovedByUser { get; set; } = "";
    public DateTime? ApprovedAt { get; set; }
    public string ApprovalNotes { get; set; } = "";
    public bool Active { get; set; } = true;
    public string CreatedByUser { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>One entry of a rate agreement's history (table
/// <c>doctor_category_rate_approvals</c>), with the category name.</summary>
public sealed class DoctorCategoryRateApproval
{
    public long Id { get; set; }
    public long RateId { get; set; }
    public long DoctorId { get; set; }
    public long CategoryId { get; set; }
    public string CategoryName { get; set; } = "";
    /// <summary>The rate at the time of the action, rounded to 2 decimal places.</summary>
    public decimal RatePercent { get; set; }
    /// <summary>"Created", "Approved" or "Revoked".</summary>
    public string Action { get; set; } = "";
    public string ActionByUser { get; set; } = "";
    public DateTime ActionAt { get; set; }
    public string Notes { get; set; } = "";
}

/// <summary>One commission ledger row (table <c>doctor_financial_transactions</c>): an accrual
/// for a paid order line and category, or a reversal written by a patient refund.</summary>
public sealed class DoctorFinancialTransaction
{
    public long Id { get; set; }
    /// <summary>Such as "DFTX-2025-00042".</summary>
    public string TransactionNo { get; set; } = "";
    public long DoctorId { get; set; }
    /// <summary>Empty when the query did not join the doctor.</summary>
    public string DoctorName { get; set; } = "";
    public long OrderId { get; set; }
    /// <summary>Empty when the query did not join the order.</summary>
    public string OrderNo { get; set; } = "";
    public long OrderLineId { get; set; }
    public long PaymentId { get; set; }
    /// <summary>The patient refund that caused a reversal; null on accruals.</summary>
    public long? RefundId { get; set; }
    public long CategoryId { get; set; }
    /// <summary>Empty when the query did not join the category.</summary>
    public string CategoryName { get; set; } = "";
    public string TestCode { get; set; } = "";
    public string TestName { get; set; } = "";
    public DateTime OrderDate { get; set; }
    public DateTime PaymentDate { get; set; }
    public decimal GrossLineAmount { get; set; }
    public decimal AllocatedDiscount { get; set; }
    public decimal NetLineAmount { get; set; }
    /// <summary>The collected cash the rate applies to. Negative on reversals.</summary>
    public decimal EligibleCollected { get; set; }
    /// <summary>Rounded to 2 decimal places.</summary>
    public decimal AppliedRatePercent { get; set; }
    /// <summary>The agreement the rate came from; null when none.</summary>
    public long? RateId { get; set; }
    /// <summary>Commission owed to the doctor. Negative on reversals.</summary>
    public decimal CalculatedPayable { get; set; }
    /// <summary>One of the <see cref="DoctorTransactionStatus"/> values.</summary>
    public string Status { get; set; } = DoctorTransactionStatus.Accrued;
    /// <summary>On a reversal, the accrual it reverses; null otherwise.</summary>
    public long? ReversalRefId { get; set; }
    public string ReversalReason { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    /// <summary>Sum of the settlement allocations against this row; 0 when the query did not
    /// compute it.</summary>
    public decimal SettledAmount { get; set; }
}

/// <summary>A manual credit/debit/correction, or an automatic "DebitRecovery" written by a
/// patient refund (table <c>doctor_adjustments</c>), with the doctor name.</summary>
public sealed class DoctorAdjustment
{
    public long Id { get; set; }
    /// <summary>Such as "DADJ-2025-00042".</summary>
    public string AdjustmentNo { get; set; } = "";
    public long DoctorId { get; set; }
    public string DoctorName { get; set; } = "";
    public DateTime At { get; set; }
    /// <summary>Signed: positive raises what the doctor is owed, negative lowers it.</summary>
    public decimal Amount { get; set; }
    /// <summary>"Credit", "Debit", "Correction" or "DebitRecovery".</summary>
    public string Kind { get; set; } = "";
    public string Reason { get; set; } = "";
    public string ApprovedByUser { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    /// <summary>Sum of the settlement allocations against this adjustment. Only
    /// Store.ListDoctorAdjustments fills it.</summary>
    public decimal SettledAmount { get; set; }
}

/// <summary>A doctor's all-time commission totals.</summary>
public sealed class DoctorBalanceOverview
{
    public long DoctorId { get; set; }
    public string DoctorCode { get; set; } = "";
    public string DoctorName { get; set; } = "";
    public string Specialization { get; set; } = "";
    public string Phone { get; set; } = "";
    public bool Active { get; set; }
    /// <summary>Active rate agreements in "Approved" status.</summary>
    public int ApprovedCategoriesCount { get; set; }
    /// <summary>Sum of every ledger row's payable, so reversals net off their accruals.</summary>
    public decimal TotalAccrued { get; set; }
    /// <summary>Signed sum of all adjustments, DebitRecovery included.</summary>
    public decimal TotalAdjustments { get; set; }
    /// <summary>Sum of all settlement payouts.</summary>
    public decimal TotalSettled { get; set; }

    /// <summary>
    /// What the lab still owes the doctor: accrued plus adjustments minus settled. It is not
    /// clamped, so it is negative when more was paid out than is owed, for example after a
    /// DebitRecovery on already-settled commission. A settlement cannot exceed it.
    /// </summary>
    public decimal OutstandingBalance => TotalAccrued + TotalAdjustments - TotalSettled;
}

/// <summary>A payout to a doctor (table <c>doctor_settlements</c>), with the doctor name.</summary>
public sealed class DoctorSettlement
{
    public long Id { get; set; }
    /// <summary>Such as "DSET-2025-00042".</summary>
    public string SettlementNo { get; set; } = "";
    public long DoctorId { get; set; }
    public string DoctorName { get; set; } = "";
    public DateTime SettlementDate { get; set; }
    public decimal TotalAmount { get; set; }
    public string PaymentMethod { get; set; } = "";
    public string ReferenceNo { get; set; } = "";
    public string Notes { get; set; } = "";
    /// <summary>The user who disbursed it.</summary>
    public string UserName { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// Filled only on the settlement returned by Store.CreateDoctorSettlement, and there each entry
    /// carries just SettlementId, TransactionId and AllocatedAmount. Listings leave it empty: use
    /// Store.ListSettlementAllocations for the full rows.
    /// </summary>
    public List<DoctorSettlementAllocation> Allocations { get; set; } = [];
}

/// <summary>
/// The part of a settlement applied to one ledger row or one adjustment (table
/// <c>doctor_settlement_allocations</c>). Exactly one of TransactionId and AdjustmentId is set.
/// The ledger details (TransactionNo through OrderNo) come from the transaction and stay empty for
/// an adjustment allocation.
/// </summary>
public sealed class DoctorSettlementAllocation
{
    public long Id { get; set; }
    public long SettlementId { get; set; }
    public long? TransactionId { get; set; }
    public long? AdjustmentId { get; set; }
    public decimal AllocatedAmount { get; set; }
    public string TransactionNo { get; set; } = "";
    public DateTime PaymentDate { get; set; }
    public decimal CalculatedPayable { get; set; }
    public string TestName { get; set; } = "";
    public string CategoryName { get; set; } = "";
    public string OrderNo { get; set; } = "";
}
