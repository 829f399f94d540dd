/*
 * Builds one fixed sample order for previews. It holds a patient whose code uses the store's
 * patient_prefix setting, an order summary, three haematology tests with reference ranges and
 * results, one order line per test and a single cash payment. Bill reuses Report, so the bill and
 * report previews print the same order.
 */
using Belvirel.Data;

namespace Belvirel.Printing;

/// <summary>
/// In-memory sample report/bill used for Sample Printing, both the preview and the
/// right-click Print menu item.  It regenerates identical sample data every call.
/// </summary>
internal static class SamplePrintData
{
    public static OrderDetail Report(Data.Store store)
    {
        // The reference limits are constants, so each test's RefLow, RefHigh and printed RefText
        // show the same numbers.
        const int hbLow = 13, hbHigh = 17;
        const int tlcLow = 4000, tlcHigh = 11000;
        const int pltLow = 150000, pltHigh = 450000;

        // Id 0 and a code ending in -SAMPLE mark this patient; with the default prefix the code is
        // PID-SAMPLE.
        var patient = new Patient
        {
            Id = 0,
            Code = store.Get("patient_prefix", "PID") + "-SAMPLE",
            Name = "Sample Patient",
            Age = 32,
            AgeUnit = "Years",
            Gender = "Male",
            Phone = "0300-0000000",
        };

        var summary = new OrderSummary
        {
            Id = 0,
            OrderNo = "ORD-SAMPLE-001",
            Date = DateTime.Now,
            PatientId = 0,
            PatientCode = patient.Code,
            PatientName = patient.Name,
            Doctor = "Self / Direct",
            Subtotal = 850m,
            Discount = 0m,
            Paid = 850m,
            TestCount = 3,
            DoneCount = 3,
        };

        // Hemoglobin 14.2 and platelets 210000 fall inside their ranges and carry no flag; the
        // leukocyte count 12500 is above 11000 and carries flag H.
        var tests = new List<OrderTest>
        {
            new()
            {
                Code = "T-HB", Name = "Hemoglobin", Category = "Haematology", Method = "Automated", Unit = "g/dL",
                RefLow = hbLow, RefHigh = hbHigh, RefText = $"{hbLow} - {hbHigh}",
                Result = "14.2", Flag = "", ResultAt = DateTime.Now,
            },
            new()
            {
                Code = "T-TLC", Name = "Total Leukocyte Count", Category = "Haematology", Method = "Automated", Unit = "/uL",
                RefLow = tlcLow, RefHigh = tlcHigh, RefText = $"{tlcLow} - {tlcHigh}",
                Result = "12500", Flag = "H", ResultAt = DateTime.Now,
            },
            new()
            {
                Code = "T-PLT", Name = "Platelet Count", Category = "Haematology", Method = "Automated", Unit = "/uL",
                RefLow = pltLow, RefHigh = pltHigh, RefText = $"{pltLow} - {pltHigh}",
                Result = "210000", Flag = "", ResultAt = DateTime.Now,
            },
        };

        // Each test becomes an order line priced 200 with kind T.
        return new OrderDetail
        {
            Summary = summary,
            Patient = patient,
            Lines = tests.Select(t => new OrderLine { Code = t.Code, Name = t.Name, Price = 200m, Kind = "T" }).ToList(),
            Tests = tests,
            Payments = new List<Payment> { new() { Amount = 850m, Method = "Cash", PaidAt = DateTime.Now, Note = "Sample" } },
        };
    }

    /// <summary>
    /// Each call returns a newly built copy of the same sample order.
    /// </summary>
    public static OrderDetail Bill(Data.Store store) => Report(store);
}
