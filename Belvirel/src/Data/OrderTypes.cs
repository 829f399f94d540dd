namespace Belvirel.Data;

/// <summary>One order in full: its worklist summary, patient, lines, result rows and payments.</summary>
public sealed class OrderDetail
{
    public OrderSummary Summary { get; set; } = new();
    public Patient Patient { get; set; } = new();
    public List<OrderLine> Lines { get; set; } = [];
    public List<OrderTest> Tests { get; set; } = [];
    /// <summary>Empty when the user may not view billing.</summary>
    public List<Payment> Payments { get; set; } = [];
}

/// <summary>What a new order is created from.</summary>
public sealed class OrderInput
{
    public long PatientId { get; set; }
    /// <summary>Null means now.</summary>
    public DateTime? Date { get; set; }
    public string Doctor { get; set; } = "";
    /// <summary>A registered doctor; null or 0 keeps the doctor as free text only.</summary>
    public long? DoctorId { get; set; }
    public decimal Discount { get; set; }
    public List<LineInput> Lines { get; set; } = [];
    /// <summary>Amount taken upfront; 0 records no payment.</summary>
    public decimal PaidNow { get; set; }
    public string PayMethod { get; set; } = "Cash";
}

/// <summary>A line to add to an order: a test (Kind "T") or a package (Kind "P") by catalogue id.</summary>
public sealed record LineInput(string Kind, long RefId);

/// <summary>An entered result for one order test. A blank result clears the stored one.</summary>
public sealed record ResultInput(long OrderTestId, string? Result, string Remarks);

/// <summary>A refund paid back to the patient against one payment.</summary>
public sealed class PatientRefund
{
    public long Id { get; set; }
    public string RefundNo { get; set; } = "";
    public long OrderId { get; set; }
    public string OrderNo { get; set; } = "";
    public long PaymentId { get; set; }
    public string IdempotencyKey { get; set; } = "";
    public DateTime RefundDate { get; set; }
    public decimal Amount { get; set; }
    public string Method { get; set; } = "Cash";
    public string Reason { get; set; } = "";
    public string UserName { get; set; } = "";
    public DateTime CreatedAt { get; set; }
}

/// <summary>Revenue over a period: totals, per-test and per-category breakdowns, daily trend and the orders.</summary>
public sealed class RevenueReportData
{
    public DateTime From { get; set; }
    public DateTime ToExclusive { get; set; }
    public string PeriodDescription { get; set; } = "";
    public int TotalOrders { get; set; }
    /// <summary>Order lines billed; a package counts once.</summary>
    public int TotalTests { get; set; }
    public decimal GrossBilled { get; set; }
    public decimal TotalDiscount { get; set; }
    public decimal NetBilled { get; set; }
    public decimal TotalCollected { get; set; }
    public decimal BalanceDue { get; set; }
    public List<TestRevenueItem> TestItems { get; set; } = [];
    public List<CategoryRevenueItem> CategoryItems { get; set; } = [];
    public List<DailyRevenueTrend> DailyTrends { get; set; } = [];
    public List<OrderSummary> Orders { get; set; } = [];
}

/// <summary>Billed (net of discount) and collected amounts for one day.</summary>
public sealed class DailyRevenueTrend
{
    public DateTime Date { get; set; }
    public string Label { get; set; } = "";
    public int OrderCount { get; set; }
    public decimal Billed { get; set; }
    public decimal Collected { get; set; }
}

/// <summary>Gross revenue of one test or package code over the period.</summary>
public sealed class TestRevenueItem
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>T = test, P = package.</summary>
    public string Kind { get; set; } = "";
    public string Category { get; set; } = "";
    public int Count { get; set; }
    /// <summary>Average line price.</summary>
    public decimal UnitPrice { get; set; }
    public decimal TotalRevenue { get; set; }
    /// <summary>Share of gross billing, in percent (25 means 25%).</summary>
    public double PercentOfTotal { get; set; }
}

/// <summary>Gross revenue of one category over the period.</summary>
public sealed class CategoryRevenueItem
{
    public string Category { get; set; } = "";
    public int TestCount { get; set; }
    public decimal TotalRevenue { get; set; }
    /// <summary>Share of gross billing, in percent (25 means 25%).</summary>
    public double PercentOfTotal { get; set; }
}

/// <summary>A lab-defined test saved as a package of parameter tests.</summary>
public sealed class CustomTestDefinition
{
    /// <summary>The package id; 0 for a new test.</summary>
    public long Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public long CategoryId { get; set; }
    public string CategoryName { get; set; } = "";
    public string Department { get; set; } = "";
    public string Specimen { get; set; } = "";
    public string ReportFormat { get; set; } = "";
    public decimal Price { get; set; }
    public bool Active { get; set; } = true;
    public bool IsSingleTest { get; set; }
    public List<CustomParameterDefinition> Parameters { get; set; } = [];
}

/// <summary>One parameter of a <see cref="CustomTestDefinition"/>, stored as a test row.</summary>
public sealed class CustomParameterDefinition
{
    /// <summary>The test id; 0 for a new parameter.</summary>
    public long Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Section { get; set; } = "";
    public string Method { get; set; } = "";
    public string Unit { get; set; } = "";
    public decimal? RefLow { get; set; }
    public decimal? RefHigh { get; set; }
    public decimal? RefLowFemale { get; set; }
    public decimal? RefHighFemale { get; set; }
    public string RefText { get; set; } = "";
    public decimal Price { get; set; }
    public bool Active { get; set; } = true;
    public int SortOrder { get; set; }
    public string ResultType { get; set; } = "text";
    public string DefaultResult { get; set; } = "";
    public string ResultOptions { get; set; } = "";
}
