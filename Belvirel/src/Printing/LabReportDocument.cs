/*
 * Lays out a patient lab report as a list of measured blocks that the LabDocument base class
 * places on pages. Each page gets a top area and a footer: DrawPageTop draws the title, the
 * patient and order box and, when needed, column headings, and DrawFooter draws one of three
 * footers. Build turns the order's resulted tests into blocks in a fixed order: urine, semen and
 * stool panels first, then one group per category, then a pending-tests note, branding and
 * signatures. Each block pairs a height function with a draw callback that repeats the same layout
 * arithmetic, so any spacing change must be made in both.
 */
using System.Drawing;
using System.Drawing.Printing;
using Belvirel.Data;

namespace Belvirel.Printing;

/// <summary>
/// The patient-facing lab report: header with lab branding and a QR code, patient + order details, the
/// result table with reference ranges (flags shown against them), and a signature block.
/// </summary>
internal sealed class LabReportDocument : LabDocument
{
    /// <summary>
    /// Column edges as fractions of the row width: test name 0–0.42, result 0.42–0.62, unit
    /// 0.62–0.76, reference range 0.76–1. Columns, the routine panel rows and TestBlock all read
    /// these, so moving one edge moves the heading and its cells together.
    /// </summary>
    private const float NameTo = 0.42f;
    private const float ResultTo = 0.62f;
    private const float UnitTo = 0.76f;

    /// <summary>
    /// The base class gets the lab, a title made from the order number, and whether the report
    /// template is Thermal80.
    /// </summary>
    public LabReportDocument(LabInfo lab, OrderDetail order)
        : base(lab, "Lab Report " + order.Summary.OrderNo, lab.ReportTemplate == ReportTemplate.Thermal80)
    {
        _order = order;
    }

    /// <summary>
    /// With the smallest disclaimer, the full footer's last row ends 93 points below its top, which
    /// fits in 96. The thermal footer's second line ends at 29, which fits in 36.
    /// </summary>
    protected override float FooterHeight => Lab.IsThermalDocument ? 36f : 96f;

    protected override void DrawFooter(Graphics g, RectangleF area)
    {
        // Width kept free at the right edge for the "Page n" text in the pre-printed and full
        // footers.
        float pageNumberWidth = 60f;

        // Pre-printed paper comes first, so it also decides the footer on thermal reports.
        if (Lab.UsePrePrintedPaper)
        {
            // No legal/disclaimer/branding — paper has its own footer. Keep page number bottom-right.
            g.DrawString($"Page {PageNumber}", FSmall, MutedBrush,
                new RectangleF(area.Right - pageNumberWidth, area.Top + 10, pageNumberWidth, 14), Far);
            return;
        }

        if (Lab.IsThermalDocument)
        {
            // On thermal, a hairline at +2 is followed by the legal line (+5 to +16) and the
            // credit line (+18 to +29).
            g.DrawLine(HairPen, area.Left, area.Top + 2, area.Right, area.Top + 2);
            g.DrawString(Lab.ReportFooterLegal, FTinyBold, TextBrush,
                new RectangleF(area.Left, area.Top + 5, area.Width, 11), Center);
            g.DrawString("Powered by: CyneDex-labsuite.example", FTiny, TextBrush,
                new RectangleF(area.Left, area.Top + 18, area.Width, 11), Center);
            return;
        }

        // Rows are stacked from fixed offsets. With the smallest disclaimer: rule at +3, legal at
        // +9.5, timings at +26, disclaimer at +41, divider at 73.5, credit and page row at 80.
        float ruleY = area.Top + 3;
        g.DrawLine(ThickNavyPen, area.Left, ruleY, area.Right, ruleY);

        float row1Y = ruleY + 6.5f;
        g.DrawString(Lab.ReportFooterLegal, FSmallBold, TextBrush,
            new RectangleF(area.Left, row1Y, area.Width, 13), Center);

        float row2Y = row1Y + 16.5f;
        g.DrawString(Lab.ReportFooterTimings, FTiny, MutedBrush,
            new RectangleF(area.Left, row2Y, area.Width, 11), Center);

        float row3Y = row2Y + 15f;
        // The text is wrapped at width minus 20 because it is drawn inset by 10 on each side. At
        // least 26 points are kept even when the measured text is shorter, so the rows below stay
        // in place.
        SizeF disclaimerSize = g.MeasureString(Lab.ReportFooter, FFooterDisclaimer, (int)(area.Width - 20));
        float disclaimerHeight = Math.Max(26f, disclaimerSize.Height);
        g.DrawString(Lab.ReportFooter, FFooterDisclaimer, MutedBrush,
            new RectangleF(area.Left + 10, row3Y, area.Width - 20, disclaimerHeight + 3), Center);

        // The divider follows the real disclaimer height, so a longer disclaimer pushes the credit
        // and page row down.
        float dividerY = row3Y + disclaimerHeight + 6.5f;
        g.DrawLine(RulePen, area.Left, dividerY, area.Right, dividerY);

        float metaY = dividerY + 6.5f;
        // The credit text stops 10 points short of the page-number box so the two never overlap.
        g.DrawString("Powered by: CyneDex-labsuite.example", FTiny, TextBrush,
            new RectangleF(area.Left, metaY, area.Width - pageNumberWidth - 10, 13), StringFormat.GenericDefault);
        g.DrawString($"Page {PageNumber}", FTiny, MutedBrush,
            new RectangleF(area.Right - pageNumberWidth, metaY, pageNumberWidth, 13), Far);
    }

    protected override float DrawPageTop(Graphics g, RectangleF area, float y)
    {
        Patient patient = _order.Patient;
        OrderSummary order = _order.Summary;
        // Max over a nullable DateTime skips nulls. It returns null when no test has a ResultAt or
        // the list is empty, and "Reported On" then shows "-".
        DateTime? reportedOn = _order.Tests.Max(t => t.ResultAt);

        y = DrawTitle(g, area, y, "LABORATORY REPORT");

        // Two label/value columns for patient and order. The last argument packs the same details
        // into one newline-separated string.
        y = DrawInfoBox(g, area, y,
            new[]
            {
                ("Patient Name", patient.Name),
                ("Age / Gender", patient.AgeGender),
                ("Patient ID", patient.Code),
                ("Phone", Formats.OrDash(patient.Phone))
            },
            new[]
            {
                ("Order No", order.OrderNo),
                ("Order Date", Formats.Stamp(order.Date)),
                ("Referred By", order.DoctorDisplay),
                ("Reported On", reportedOn.HasValue ? Formats.Stamp(reportedOn.Value) : "-")
            },
            $"{Lab.Name}\nReport: {order.OrderNo}\nPatient: {patient.Name} ({patient.Code})\nAge/Sex: {patient.AgeGender}\nReferred By: {order.DoctorDisplay}\nDate: {Formats.Stamp(order.Date)}");

        // Only resulted tests count here, matching the filter Build uses.
        var tests = _order.Tests.Where(t => t.HasResult).ToList();
        // All returns true for an empty list, so the count check stops a report with no results
        // from being treated as matrix-only. A matrix-only report gets no column headings because
        // the titration table draws its own header.
        var hasMatrix = tests.Count > 0 && tests.All(t => TitrationMatrix.IsMatrixCode(t.Code));
        if (hasMatrix)
        {
            return y;
        }

        // On the first page, a non-thermal report with any urine, semen or stool test skips the
        // headings. Build puts those panels first, and they draw their own column band. Later
        // pages still get the standard headings.
        if (PageNumber == 1 && !Lab.IsThermalDocument
            && tests.Any(IsRoutinePanelTest))
        {
            return y;
        }

        if (Lab.IsThermalDocument)
        {
            // The two thermal headings split at 0.58, the same split TestBlock uses for thermal
            // name and result cells.
            return DrawColumnHeads(g, area, y, new (string Title, float From, float To, bool Right)[]
            {
                ("TEST", 0f, 0.58f, false),
                ("RESULT", 0.58f, 1f, false)
            });
        }

        return DrawColumnHeads(g, area, y, Columns);
    }

    protected override List<Block> Build()
    {
        var blocks = new List<Block>();
        // Tests without a result are left out of every block and only counted for the pending
        // note.
        var tests = _order.Tests.Where(t => t.HasResult).ToList();
        // Thermal reports have no dedicated panels. All resulted tests, urine, semen and stool
        // included, go through the category groups as plain rows.
        var urineTests = Lab.IsThermalDocument
            ? new List<OrderTest>()
            : tests.Where(IsUrineTest).ToList();
        var semenTests = Lab.IsThermalDocument
            ? new List<OrderTest>()
            : tests.Where(IsSemenTest).ToList();
        var stoolTests = Lab.IsThermalDocument
            ? new List<OrderTest>()
            : tests.Where(IsStoolTest).ToList();
        // The predicates can overlap. A test matching two of them, for example a "U-" code in a
        // semen category, would appear in both panels, while standard excludes any test matching
        // one.
        var standard = Lab.IsThermalDocument
            ? tests
            : tests.Where(t => !IsRoutinePanelTest(t)).ToList();

        // Tracks whether anything has been emitted yet, so only the first block on the report gets
        // the small leading gap.
        var first = true;

        if (urineTests.Count > 0)
        {
            float topGap = Lab.IsThermalDocument ? 2f : 6f;
            first = false;
            blocks.Add(UrineAnalysisBlock(urineTests, topGap));
        }

        if (semenTests.Count > 0)
        {
            // Panels after the first are spaced 16 points apart. The thermal branch here can never
            // run, because the panel lists are empty on thermal.
            float topGap = first ? (Lab.IsThermalDocument ? 2f : 6f) : 16f;
            first = false;
            blocks.Add(SemenAnalysisBlock(semenTests, topGap));
        }

        if (stoolTests.Count > 0)
        {
            float topGap = first ? (Lab.IsThermalDocument ? 2f : 6f) : 16f;
            first = false;
            blocks.Add(StoolAnalysisBlock(stoolTests, topGap));
        }

        var renderedTitration = false;
        // GroupBy keeps the order in which each category first appears in the tests, so categories
        // print in order-entry order.
        foreach (var group in standard.GroupBy(t => t.Category))
        {
            var category = group.Key;
            var isCompact = !Lab.IsThermalDocument && IsCompactStandardGroup(category, group);
            // Example: a non-thermal, non-compact group after another block gets 16. A compact
            // first group gets 3, and a thermal first group gets 2.
            float topGap = first
                ? (Lab.IsThermalDocument ? 2f : (isCompact ? 3f : 6f))
                : (Lab.IsThermalDocument ? 10f : (isCompact ? 10f : 16f));
            // This is cleared before the matrix check, so a titration table also counts as the
            // first block.
            first = false;

            if (TitrationMatrix.IsMatrixCategory(category))
            {
                // Consecutive matrix categories are separated by 26 points (12 on thermal). The
                // first table after other content uses the normal gap, capped at 10 (6 on
                // thermal). The table draws its own title, so no category band is added for it.
                var matrixTopGap = renderedTitration
                    ? (Lab.IsThermalDocument ? 12f : 26f)
                    : Math.Min(topGap, Lab.IsThermalDocument ? 6f : 10f);
                renderedTitration = true;
                blocks.Add(TitrationTableBlock(category.ToUpperInvariant(), group, matrixTopGap));
                continue;
            }

            // Any ordinary category in between resets the spacing, so the next table gets the
            // smaller gap again.
            renderedTitration = false;

            // Example: a non-compact category after other content reserves 16 + 24 + 22 = 62
            // points, with the heading drawn 3 points into the band.
            var bandH = Lab.IsThermalDocument ? 16f : (isCompact ? 18f : 24f);
            var categoryToParamGap = Lab.IsThermalDocument ? 6f : (isCompact ? 11f : 22f);
            blocks.Add(new Block(
                (_, _) => topGap + bandH + categoryToParamGap,
                (g, r) =>
                {
                    var y = r.Top + topGap;
                    g.DrawString(category.ToUpperInvariant(), Lab.IsThermalDocument ? FSmallBold : FHeading,
                        NavyBrush, r.Left + 5, y + (Lab.IsThermalDocument ? 2 : (isCompact ? 1.5f : 3)));
                },
                KeepWithNext: true));

            // Marks the first section of this category, which gets the smaller 2-point gap.
            var firstSection = true;
            foreach (var section in group.GroupBy(t => GetDisplaySection(t, category)))
            {
                // Tests with no display section, or with the "Remarks" section, are listed with no
                // sub-heading. They still use up the first-section slot, so a later sub-heading
                // gets the larger gap.
                if (section.Key.Length > 0 && !section.Key.Equals("Remarks", StringComparison.OrdinalIgnoreCase))
                {
                    var sectionTitle = section.Key;
                    var sectionTopGap = firstSection
                        ? 2f
                        : (Lab.IsThermalDocument ? 6f : (isCompact ? 6f : 14f));
                    blocks.Add(SectionHeaderBlock(sectionTitle, sectionTopGap, isCompact));
                }

                firstSection = false;
                blocks.AddRange(section.Select(t => TestBlock(t, isCompact)));
            }
        }

        // Counted over the whole order, not just the resulted tests, and shown as one fixed
        // 26-point italic line.
        var pending = _order.Tests.Count(t => !t.HasResult);
        if (pending > 0)
        {
            var note = $"Note: {pending} test(s) on this order are still pending and are not included in this report.";
            blocks.Add(new Block(
                (_, _) => 26,
                (g, r) => g.DrawString(note, FItalic, MutedBrush, r.Left + 5, r.Top + 9)));
        }

        // Branding sits after the results and before the signatures, and only when the stationery
        // lacks its own.
        if (Lab.UsePrePrintedPaper)
        {
            blocks.Add(BrandingBlock());
        }

        if (Lab.HasPathologistSignatory || Lab.HasTechnologistSignatory)
        {
            // SignatureBlock returns an empty zero-height block when no signatory is active.
            blocks.Add(SignatureBlock());
        }

        return blocks;
    }

    /// <summary>
    /// The height is the gap, plus a band (16 on thermal or compact, else 20), plus space after it
    /// (4 on thermal, 8.5 compact, 14 otherwise). With the defaults: 14 + 20 + 14 = 48. The
    /// hairline is drawn 1.5 points above the band's lower edge.
    /// </summary>
    private Block SectionHeaderBlock(string sectionTitle, float topGap = 14, bool compact = false) => new(
        (_, _) => topGap + (Lab.IsThermalDocument ? 16f : (compact ? 16f : 20f))
                  + (Lab.IsThermalDocument ? 4f : (compact ? 8.5f : 14f)),
        (g, r) =>
        {
            var y = r.Top + topGap;
            g.DrawString(sectionTitle.ToUpperInvariant(), FBold,
                NavyBrush, r.Left + 5, y + 2.5f);
            g.DrawLine(HairPen, r.Left, y + (Lab.IsThermalDocument ? 16f : (compact ? 16f : 20f)) - 1.5f, r.Right, y + (Lab.IsThermalDocument ? 16f : (compact ? 16f : 20f)) - 1.5f);
        },
        KeepWithNext: true);

    /// <summary>
    /// A group is compact when its category name matches a keyword, or when any one of its tests
    /// matches by CBC code prefix, the catalog's CBC codes, a keyword in its section or name, or a
    /// known code. Compact groups get tighter gaps and typographic measuring in TestBlock.
    /// </summary>
    private static bool IsCompactStandardGroup(string category, IEnumerable<OrderTest> tests)
    {
        if (HasCompactKeyword(category))
        {
            return true;
        }

        foreach (var t in tests)
        {
            if (t.Code.StartsWith("CBC-", StringComparison.OrdinalIgnoreCase)
                || CatalogPanels.CbcCodes.Contains(t.Code)
                || HasCompactKeyword(t.Section)
                || HasCompactKeyword(t.Name)
                || HasCompactCode(t.Code))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// These are case-insensitive substring checks, not whole-word checks. Any text containing a
    /// listed fragment such as "TFT" or "Lipid" matches. Null, empty or whitespace input is never
    /// compact.
    /// </summary>
    private static bool HasCompactKeyword(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        return value.Contains("CBC", StringComparison.OrdinalIgnoreCase)
               || value.Contains("Complete Blood Count", StringComparison.OrdinalIgnoreCase)
               || value.Contains("Typhidot", StringComparison.OrdinalIgnoreCase)
               || value.Contains("Thyroid", StringComparison.OrdinalIgnoreCase)
               || value.Contains("TFT", StringComparison.OrdinalIgnoreCase)
               || value.Contains("Electrolyte", StringComparison.OrdinalIgnoreCase)
               || value.Contains("Liver Function", StringComparison.OrdinalIgnoreCase)
               || value.Contains("LFT", StringComparison.OrdinalIgnoreCase)
               || value.Contains("Lipid", StringComparison.OrdinalIgnoreCase)
               || value.Contains("Kidney", StringComparison.OrdinalIgnoreCase)
               || value.Contains("Renal", StringComparison.OrdinalIgnoreCase)
               || value.Contains("KFT", StringComparison.OrdinalIgnoreCase)
               || value.Contains("RFT", StringComparison.OrdinalIgnoreCase)
               || value.Contains("Fever", StringComparison.OrdinalIgnoreCase)
               || value.Contains("Dengue", StringComparison.OrdinalIgnoreCase)
               || value.Contains("Coagulation", StringComparison.OrdinalIgnoreCase)
               || value.Contains("Blood Group", StringComparison.OrdinalIgnoreCase)
               || value.Contains("Blood Bank", StringComparison.OrdinalIgnoreCase)
               || value.Contains("Cross Match", StringComparison.OrdinalIgnoreCase)
               || value.Contains("Crossmatch", StringComparison.OrdinalIgnoreCase)
               || value.Contains("Rh Factor", StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasCompactCode(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return false;
        }

        // Uppercasing first makes the ordinal prefix and exact matches case-insensitive.
        var upper = code.ToUpperInvariant();

        return upper.StartsWith("T-TYPH", StringComparison.Ordinal)
               || upper is "T-TSH" or "T-T3" or "T-T4"
               || upper is "T-NA" or "T-K" or "T-CL"
               || upper is "T-PT" or "T-APTT" or "T-INR"
               || upper is "T-BG" or "T-BG-ABO" or "T-BG-RH" or "T-XMATCH"
               || upper.StartsWith("T-DENGUE", StringComparison.Ordinal)
               || upper is "T-BILI" or "T-BILD" or "T-BILT" or "T-GLOB" or "T-ALT" or "T-ALP" or "T-ALB" or "T-AST" or "T-GGT" or "T-TP" or "T-AG"
               || upper is "T-CHOL" or "T-TG" or "T-HDL" or "T-LDL" or "T-VLDL" or "T-CHOL-HDL"
               || upper is "T-UREA" or "T-BUN" or "T-CREAT" or "T-UA" or "T-EGFR" or "T-CA";
    }

    /// <summary>
    /// An explicit section wins. Without one, only serology and immunology categories get a derived
    /// sub-heading, and every other category returns "", which means no heading.
    /// </summary>
    private static string GetDisplaySection(OrderTest t, string category)
    {
        var section = t.Section.Trim();
        if (section.Length > 0)
        {
            return section;
        }

        // Rules are checked in order and the first match wins. For example, a test named "Dengue
        // NS1" gives "Dengue Profile" whatever its code.
        if (category.Contains("Serology", StringComparison.OrdinalIgnoreCase)
            || category.Contains("Immunology", StringComparison.OrdinalIgnoreCase))
        {
            var code = t.Code.ToUpperInvariant();
            var name = t.Name;

            if (code.StartsWith("T-DENGUE") || name.StartsWith("Dengue", StringComparison.OrdinalIgnoreCase))
            {
                return "Dengue Profile";
            }

            if (code.StartsWith("T-TYPH") || name.StartsWith("Typhidot", StringComparison.OrdinalIgnoreCase))
            {
                return "Typhidot (Salmonella Typhi)";
            }

            if (code == "T-MP" || name.StartsWith("Malaria", StringComparison.OrdinalIgnoreCase))
            {
                return "Malaria Parasite";
            }

            if (code is "T-HBSAG" or "T-HCV" or "T-HIV"
                || name.StartsWith("HBsAg", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("Anti-HCV", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("HIV", StringComparison.OrdinalIgnoreCase))
            {
                return "Viral Markers";
            }

            if (code == "T-HCG" || name.Contains("Pregnancy", StringComparison.OrdinalIgnoreCase)
                || name.Contains("hCG", StringComparison.OrdinalIgnoreCase))
            {
                return "Pregnancy Test";
            }

            if (code == "T-VDRL" || name.Contains("VDRL", StringComparison.OrdinalIgnoreCase)
                || name.Contains("Syphilis", StringComparison.OrdinalIgnoreCase))
            {
                return "Syphilis Screening";
            }

            // The fallback heading is the name cut at the first en dash, hyphen or '(' when that
            // mark is past index 3. "Widal Test (Slide)" gives "Widal Test", while "HB-X" keeps
            // its full name.
            var dash = name.IndexOfAny(new[] { '–', '-', '(' });
            return dash > 3 ? name[..dash].Trim() : name;
        }

        return "";
    }

    private static bool IsUrineTest(OrderTest t) =>
        t.Code.StartsWith("U-", StringComparison.OrdinalIgnoreCase)
        || CatalogOrder.IsUrinePart(t.Category)
        || t.Category.Contains("Urine", StringComparison.OrdinalIgnoreCase);

    private static bool IsSemenTest(OrderTest t) =>
        t.Code.StartsWith("SE-", StringComparison.OrdinalIgnoreCase)
        || t.Category.Contains("Semen", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// &amp;&amp; binds tighter than ||. The check reads as ("S-" code and not "SE-" code) or a
    /// category containing "Stool", so semen codes are not taken as stool.
    /// </summary>
    private static bool IsStoolTest(OrderTest t) =>
        t.Code.StartsWith("S-", StringComparison.OrdinalIgnoreCase)
        && !t.Code.StartsWith("SE-", StringComparison.OrdinalIgnoreCase)
        || t.Category.Contains("Stool", StringComparison.OrdinalIgnoreCase);

    private static bool IsRoutinePanelTest(OrderTest t) =>
        IsUrineTest(t) || IsSemenTest(t) || IsStoolTest(t);

    /// <summary>
    /// Tests are sorted into physical, chemical and microscopic lists by code, category or section.
    /// Physical is checked before microscopic, and anything matching neither is treated as
    /// chemical.
    /// </summary>
    private Block UrineAnalysisBlock(IReadOnlyList<OrderTest> tests, float topGap = 4f)
    {
        var physical = new List<OrderTest>();
        var chemical = new List<OrderTest>();
        var micro = new List<OrderTest>();

        foreach (var t in tests)
        {
            var category = t.Category;
            var section = t.Section;
            var code = t.Code.ToUpperInvariant();

            if (code is "U-COLOR" or "U-APP" or "U-SG"
                || category.Contains("Physical", StringComparison.OrdinalIgnoreCase)
                || category.Contains("Macroscopic", StringComparison.OrdinalIgnoreCase)
                || section.Contains("Physical", StringComparison.OrdinalIgnoreCase)
                || section.Contains("Macroscopic", StringComparison.OrdinalIgnoreCase))
            {
                physical.Add(t);
            }
            else if (code is "U-WBC" or "U-RBC" or "U-EPI" or "U-CRY" or "U-BAC" or "U-AMO" or "U-MUC" or "U-CAST" or "U-MISC"
                     || category.Contains("Microscopic", StringComparison.OrdinalIgnoreCase)
                     || section.Contains("Microscopic", StringComparison.OrdinalIgnoreCase))
            {
                micro.Add(t);
            }
            else
            {
                chemical.Add(t);
            }
        }

        // Sections always print in the order physical, chemical, microscopic, and empty ones are
        // left out.
        var sections = new List<(string Title, List<OrderTest> Tests)>();
        if (physical.Count > 0)
        {
            sections.Add(("PHYSICAL EXAMINATION", physical));
        }

        if (chemical.Count > 0)
        {
            sections.Add(("CHEMICAL EXAMINATION", chemical));
        }

        if (micro.Count > 0)
        {
            sections.Add(("MICROSCOPIC EXAMINATION", micro));
        }

        return MultiSectionRoutineBlock("URINE ROUTINE EXAMINATION (URINE R/E)", "Urine", sections,
            topGap, isUrine: true);
    }

    private Block SemenAnalysisBlock(IReadOnlyList<OrderTest> tests, float topGap = 4f)
    {
        var physical = new List<OrderTest>();
        var micro = new List<OrderTest>();
        var remarks = new List<OrderTest>();

        foreach (var t in tests)
        {
            var category = t.Category;
            var section = t.Section;
            var code = t.Code.ToUpperInvariant();

            // Remarks are checked first, so "SE-REM", or a test with the Remarks section, goes
            // under REMARKS even if its category says Physical.
            if (code == "SE-REM" || section.Equals("Remarks", StringComparison.OrdinalIgnoreCase))
            {
                remarks.Add(t);
            }
            else if (code is "SE-ABS" or "SE-VOL" or "SE-COLOR" or "SE-VISC" or "SE-PH" or "SE-LIQ"
                     || category.Contains("Physical", StringComparison.OrdinalIgnoreCase)
                     || section.Contains("Physical", StringComparison.OrdinalIgnoreCase))
            {
                physical.Add(t);
            }
            else
            {
                micro.Add(t);
            }
        }

        var sections = new List<(string Title, List<OrderTest> Tests)>();
        if (physical.Count > 0)
        {
            sections.Add(("PHYSICAL EXAMINATION", physical));
        }

        if (micro.Count > 0)
        {
            sections.Add(("MICROSCOPIC EXAMINATION", micro));
        }

        if (remarks.Count > 0)
        {
            sections.Add(("REMARKS", remarks));
        }

        return MultiSectionRoutineBlock("SEMEN ANALYSIS", "Semen", sections, topGap);
    }

    private Block StoolAnalysisBlock(IReadOnlyList<OrderTest> tests, float topGap = 4f)
    {
        var physical = new List<OrderTest>();
        var micro = new List<OrderTest>();

        foreach (var t in tests)
        {
            var category = t.Category;
            var section = t.Section;
            var code = t.Code.ToUpperInvariant();

            // Stool has only two groups. Anything not marked physical is listed as microscopic.
            if (code is "S-COLOR" or "S-CONS" or "S-MUCUS" or "S-BLOOD"
                || category.Contains("Physical", StringComparison.OrdinalIgnoreCase)
                || section.Contains("Physical", StringComparison.OrdinalIgnoreCase))
            {
                physical.Add(t);
            }
            else
            {
                micro.Add(t);
            }
        }

        var sections = new List<(string Title, List<OrderTest> Tests)>();
        if (physical.Count > 0)
        {
            sections.Add(("PHYSICAL EXAMINATION", physical));
        }

        if (micro.Count > 0)
        {
            sections.Add(("MICROSCOPIC EXAMINATION", micro));
        }

        return MultiSectionRoutineBlock("STOOL ROUTINE EXAMINATION (STOOL R/E)", "Stool", sections, topGap);
    }

    /// <summary>
    /// Builds one unbreakable panel of a fixed height: a banner, a column band, then for each
    /// section a sub-banner and one row per test. The height comes from row counts alone and no
    /// text is measured, so long names or results are clipped to their 15-point cells rather than
    /// growing the row.
    /// </summary>
    private Block MultiSectionRoutineBlock(
        string bannerTitle,
        string specimen,
        IReadOnlyList<(string Title, List<OrderTest> Tests)> sections,
        float topGap = 4f,
        bool isUrine = false)
    {
        const float bandH = 30f;
        const float colHeadH = 18f;
        const float sectionHeadH = 22f;
        const float rowH = 15.3f;
        const float cellH = 15f;
        const float sectionGap = 9f;

        var sectionCount = sections.Count;
        var gapCount = Math.Max(0, sectionCount - 1);
        var totalParamRows = sections.Sum(s => s.Tests.Count);

        // Example: urine with physical, chemical and microscopic sections of 3, 5 and 4 tests and
        // topGap 6 gives 6 + 30 + 18 + 2 + 66 + 18 + 183.6 + 2 = 325.6 points. The draw code below
        // must advance by the same constants.
        var totalHeight = topGap + bandH + colHeadH + 2f + sectionCount * sectionHeadH
                          + gapCount * sectionGap + totalParamRows * rowH + 2f;

        return new Block(
            (_, _) => totalHeight,
            (g, r) =>
            {
                var curY = r.Top + topGap;

                // Navy bold banner title at the LEFT
                g.DrawString(bannerTitle, FHeading, NavyBrush, r.Left + 5, curY + 2f);

                // Specimen label at the RIGHT
                if (!string.IsNullOrWhiteSpace(specimen))
                {
                    g.DrawString("Specimen: " + specimen, FSmallBold, MutedBrush,
                        new RectangleF(r.Left, curY + 3.5f, r.Width - 5, bandH - 9f), Far);
                }

                curY += bandH;

                // Column band
                if (!Lab.IsModernReport)
                {
                    // Classic reports fill the heading band, while modern ones draw only a
                    // hairline under it.
                    g.FillRectangle(BandBrush, r.Left, curY, r.Width, colHeadH - 2);
                }
                else
                {
                    g.DrawLine(HairPen, r.Left, curY + colHeadH - 2, r.Right, curY + colHeadH - 2);
                }

                foreach (var (heading, from, to, right) in Columns)
                {
                    g.DrawString(heading, FSmallBold, NavyBrush, Cell(r, curY + 2.5f, colHeadH, from, to),
                        right ? Far : StringFormat.GenericDefault);
                }

                g.DrawLine(HairPen, r.Left, curY + colHeadH - 1, r.Right, curY + colHeadH - 1);
                curY += colHeadH + 2;

                // Counts rows across all sections, so the count does not restart at each section.
                var rowIndex = 0;
                for (var si = 0; si < sections.Count; si++)
                {
                    if (si > 0)
                    {
                        // The gap goes only between sections, matching the gapCount used in the
                        // height.
                        curY += sectionGap;
                    }

                    var (title, tests) = sections[si];

                    // Subsection banner: PHYSICAL EXAMINATION / CHEMICAL EXAMINATION / MICROSCOPIC EXAMINATION / Remarks
                    DrawRoutineBanner(title, curY);
                    curY += sectionHeadH;

                    foreach (var t in tests)
                    {
                        DrawRoutineParamRow(t, curY, rowIndex % 2 == 1);
                        curY += rowH;
                        rowIndex++;
                    }
                }

                void DrawRoutineBanner(string title, float curY)
                {
                    g.DrawString(title, FBold, NavyBrush, r.Left + 6, curY + 2f);
                    g.DrawLine(HairPen, r.Left, curY + 16f - 0.5f, r.Right, curY + 16f - 0.5f);
                }

                void DrawRoutineParamRow(OrderTest test, float curY, bool alt)
                {
                    var alert = IsAlertResult(test);
                    // A trailing unit is cut off from the result text so
                    // it is not printed twice: "5.2 mg/dL" with unit "mg/dL" becomes "5.2".
                    var resultText = (test.Result ?? "").Trim();
                    if (!string.IsNullOrWhiteSpace(test.Unit)
                        && resultText.EndsWith(test.Unit.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        resultText = resultText[..^test.Unit.Trim().Length].TrimEnd();
                    }

                    // The flag is appended after the unit is stripped, so the stripped unit never
                    // cuts into the flag text.
                    if (!string.IsNullOrWhiteSpace(test.Flag))
                    {
                        resultText = resultText + "  " + test.Flag;
                    }

                    var resultFont = alert ? FBold : FBody;
                    var resultBrush = alert ? AlertBrush : TextBrush;

                    // Each row advances 15.3 points but its text cells are 15 high and centred
                    // vertically.
                    using var fmt = new StringFormat { LineAlignment = StringAlignment.Center };

                    g.DrawString(test.Name, FBody, TextBrush,
                        Cell(r, curY, cellH, 0, NameTo), fmt);
                    g.DrawString(resultText, resultFont, resultBrush,
                        Cell(r, curY, cellH, NameTo, ResultTo), fmt);

                    if (!string.IsNullOrWhiteSpace(test.Unit))
                    {
                        g.DrawString(test.Unit, FSmallBold, MutedBrush,
                            Cell(r, curY, cellH, ResultTo, UnitTo), fmt);
                    }

                    if (!string.IsNullOrWhiteSpace(test.RefText))
                    {
                        g.DrawString(test.RefText, FBody, MutedBrush,
                            Cell(r, curY, cellH, UnitTo, 1f), fmt);
                    }
                }
            },
            KeepWithNext: false);
    }

    /// <summary>
    /// Draws a boxed grid with one row per antigen from TitrationMatrix.Rows and one column per
    /// dilution. Example non-thermal, 3 rows, topGap 10: 10 + 26 + 12 + 32 + 96 + 2 = 178 points.
    /// </summary>
    private Block TitrationTableBlock(string title, IEnumerable<OrderTest> tests, float topGap = 4f)
    {
        var rows = TitrationMatrix.Rows(tests);
        var dilCount = TitrationMatrix.Dilutions.Length;
        var thermal = Lab.IsThermalDocument;
        var headerH = thermal ? 24f : 32f;
        var rowH = thermal ? 22f : 32f;
        var titleH = thermal ? 24f : 26f;
        var headingToTableGap = thermal ? 6f : 12f;

        return new Block(
            (_, _) => topGap + titleH + headingToTableGap + headerH + rows.Count * rowH + 2f,
            (g, r) =>
            {
                var y = r.Top + topGap;
                g.DrawString(title, thermal ? FSmallBold : FHeading, NavyBrush, r.Left + 10,
                    y + (thermal ? 3 : 4));
                y += titleH + headingToTableGap;

                var box = new RectangleF(r.Left, y, r.Width, headerH + rows.Count * rowH);
                g.DrawRectangle(HairPen, box.X, box.Y, box.Width, box.Height);

                // The antigen column takes 28% of the width and the dilution columns share the
                // rest equally. At width 500 with four dilutions, each column would be 90 points
                // wide.
                var antigenWidth = r.Width * 0.28f;
                var dilWidth = (r.Width - antigenWidth) / dilCount;
                var headerY = y;

                // Band
                g.FillRectangle(BoxBrush, r.Left, headerY, r.Width, headerH);
                using (var fmt = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center })
                {
                    Font titrationHeadFont = thermal ? FSmallBold : FTitrationBold;
                    Font titrationFont = thermal ? FBody : FTitration;
                    Font titrationBoldFont = thermal ? FBold : FTitrationBold;

                    g.DrawString("Antigen", titrationHeadFont, NavyBrush,
                        new RectangleF(r.Left + 8, headerY, antigenWidth - 8, headerH), fmt);

                    for (var c = 0; c < dilCount; c++)
                    {
                        var x = r.Left + antigenWidth + c * dilWidth;
                        g.DrawLine(HairPen, x, y, x, box.Bottom);
                        using var center = new StringFormat
                            { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                        g.DrawString("1:" + TitrationMatrix.Dilutions[c], titrationHeadFont, NavyBrush,
                            new RectangleF(x, headerY, dilWidth, headerH), center);
                    }

                    // Header/rows divider
                    g.DrawLine(HairPen, r.Left, headerY + headerH, r.Right, headerY + headerH);

                    // Rows
                    for (var i = 0; i < rows.Count; i++)
                    {
                        var rowY = y + headerH + i * rowH;
                        g.DrawString(rows[i].Antigen, titrationFont, TextBrush,
                            new RectangleF(r.Left + 8, rowY, antigenWidth - 10, rowH), fmt);
                        for (var c = 0; c < dilCount; c++)
                        {
                            var dil = TitrationMatrix.Dilutions[c];
                            // A dilution with no entry for this antigen prints an empty cell.
                            rows[i].ByDilution.TryGetValue(dil, out var value);
                            value ??= "";
                            var x = r.Left + antigenWidth + c * dilWidth;
                            // "+" is drawn bold in the alert colour and "-" bold in the normal
                            // colour. Any other value uses the regular font.
                            var brush = value == "+" ? AlertBrush : TextBrush;
                            var font = value == "+" || value == "-" ? titrationBoldFont : titrationFont;
                            using var center = new StringFormat
                                { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                            g.DrawString(value, font, brush, new RectangleF(x, rowY, dilWidth, rowH), center);
                        }
                        g.DrawLine(HairPen, r.Left, rowY + rowH, r.Right, rowY + rowH);
                    }
                }
            });
    }

    /// <summary>
    /// A result that needs attention: any flag, a positive keyword, or anything else that is not an
    /// expected-normal value (negative, non-reactive, not seen, etc.).
    /// </summary>
    private static bool IsAlertResult(OrderTest test)
    {
        // Any non-blank flag counts as an alert, whatever the result text says.
        if (!string.IsNullOrWhiteSpace(test.Flag))
        {
            return true;
        }

        var result = (test.Result ?? "").Trim();
        if (result.Length == 0)
        {
            return false;
        }

        var lower = result.ToLowerInvariant();
        switch (lower)
        {
            case "negative":
            case "not seen":
            case "non reactive":
            case "non-reactive":
            case "not detected":
            case "nonreactive":
            case "nil":
            case "normal":
            case "absent":
            case "-":
            case "nr":
                return false;
        }

        // This must come before the "reactive" substring check, because "non-reactive" contains
        // "reactive". For example, "Non reactive (1:20)" returns false here.
        if (lower.Contains("non reactive", StringComparison.Ordinal)
            || lower.Contains("non-reactive", StringComparison.Ordinal))
        {
            return false;
        }

        if (lower is "+" or "positive" or "pos" or "reactive" or "detected" or "present")
        {
            return true;
        }

        // Example: "Reactive 1:160" returns true. Text matching none of the checks, such as "1:80"
        // or "Trace", reaches the final false and is printed normally.
        if (lower.Contains("positive", StringComparison.Ordinal)
            || lower.Contains("reactive", StringComparison.Ordinal))
        {
            return true;
        }

        return false;
    }

    /// <summary>Company letterhead block used only when printing on pre-printed stationery.</summary>
    private Block BrandingBlock()
    {
        // The tagline, when present, is joined to the lab name on one centred line.
        var line = Lab.Name;
        if (Lab.Tagline.Length > 0)
        {
            line += "  ·  " + Lab.Tagline;
        }

        // A fixed 28 points: a hairline at +4 and the text band from +10 to +26.
        return new Block((_, _) => 28,
            (g, r) =>
            {
                g.DrawLine(HairPen, r.Left, r.Top + 4, r.Right, r.Top + 4);
                g.DrawString(line, FSmallBold, NavyBrush, new RectangleF(r.Left, r.Top + 10, r.Width, 16), Center);
            },
            KeepWithNext: true);
    }

    private Block TestBlock(OrderTest test, bool compact = false)
    {
        var alert = IsAlertResult(test);
        // Flag letters are matched case-insensitively, with H taking priority. "H" and "High" give
        // ▲, "L" and "Low" give ▼, and any other flag gets no arrow.
        var flag = test.Flag.Contains('H', StringComparison.OrdinalIgnoreCase) ? " ▲"
            : test.Flag.Contains('L', StringComparison.OrdinalIgnoreCase) ? " ▼"
            : "";
        // Thermal rows add only the arrow to save width. Other layouts add three spaces and the
        // raw flag text.
        var result = test.Flag.Length > 0
            ? (Lab.IsThermalDocument ? test.Result + flag : test.Result + "   " + test.Flag)
            : test.Result ?? "";

        var nameFont = Lab.IsThermalDocument ? FSmall : FBody;
        var resultFont = alert ? FBold : (Lab.IsThermalDocument ? FSmall : FBody);
        var resultBrush = alert ? AlertBrush : TextBrush;
        // Remarks are dropped on thermal reports. Elsewhere they get their own italic line below
        // the row.
        var remarks = test.Remarks.Length == 0 || Lab.IsThermalDocument ? "" : "Remarks: " + test.Remarks;
        // Vertical padding above and below the row: 2 on thermal, 1 when compact, 5.5 otherwise.
        var top = Lab.IsThermalDocument ? 2f : (compact ? 1f : 5.5f);
        var methodHeight = Lab.IsThermalDocument ? 0f : 12.5f;
        var bottom = Lab.IsThermalDocument ? 2f : (compact ? 1f : 5.5f);

        float Measure(Graphics g, float width)
        {
            // The thermal result is measured at 0.42 of the width, which equals the 0.58–1 cell it
            // is drawn into. The name is measured at 0.55, slightly narrower than its 0.58 cell.
            if (Lab.IsThermalDocument)
            {
                return Math.Max(
                    g.MeasureString(test.Name, nameFont, (int)(width * 0.55f)).Height,
                    g.MeasureString(result, resultFont, (int)(width * NameTo)).Height);
            }

            if (compact)
            {
                // Compact rows use typographic measuring, which adds no extra padding, with a
                // floor of one rounded-up font line height. This keeps them tighter than normal
                // rows.
                var compactLine = (float)Math.Ceiling(FBody.GetHeight(g));
                return new[]
                {
                    g.MeasureString(test.Name, FBody, (int)(width * NameTo - 10), StringFormat.GenericTypographic).Height,
                    g.MeasureString(result, resultFont, (int)(width * (ResultTo - NameTo) - 10), StringFormat.GenericTypographic).Height,
                    g.MeasureString(test.RefText, FBody, (int)(width * (1 - UnitTo) - 10), StringFormat.GenericTypographic).Height,
                    compactLine
                }.Max();
            }

            // Each column is measured at its share of the width minus 10 and the tallest wins. The
            // unit is not measured. The height of "X" sets the minimum for rows with short text.
            return new[]
            {
                g.MeasureString(test.Name, FBody, (int)(width * NameTo - 10)).Height,
                g.MeasureString(result, resultFont, (int)(width * (ResultTo - NameTo) - 10)).Height,
                g.MeasureString(test.RefText, FBody, (int)(width * (1 - UnitTo) - 10)).Height,
                g.MeasureString("X", FBody).Height
            }.Max();
        }

        float MeasureRemarks(Graphics g, float width) => remarks.Length == 0
            ? 0
            : g.MeasureString(remarks, FItalic, (int)(width - 10)).Height;

        return new Block(
            (g, width) => top + Measure(g, width) + (test.Method.Length > 0 && !Lab.IsThermalDocument ? methodHeight : 0) + MeasureRemarks(g, width) + bottom,
            (g, r) =>
            {
                var width = r.Width;
                // Measure runs again at draw time with the same width, so the cells fill exactly
                // the height that was reserved.
                var measured = Measure(g, width);
                var y = r.Top + top;

                if (Lab.IsThermalDocument)
                {
                    g.DrawString(test.Name, nameFont, TextBrush, Cell(r, y, measured + 1, 0, 0.58f));
                    g.DrawString(result, resultFont, resultBrush, Cell(r, y, measured + 1, 0.58f, 1f));
                }
                else
                {
                    g.DrawString(test.Name, FBody, TextBrush, Cell(r, y, measured + 1, 0, NameTo));
                    g.DrawString(result, resultFont, resultBrush, Cell(r, y, measured + 1, NameTo, ResultTo));
                    g.DrawString(test.Unit, FBody, TextBrush, Cell(r, y, measured + 1, ResultTo, UnitTo));
                    g.DrawString(test.RefText, FBody, TextBrush, Cell(r, y, measured + 1, UnitTo, 1f));
                }

                y += measured;
                if (test.Method.Length > 0 && !Lab.IsThermalDocument)
                {
                    // The method line starts 2 points above the measured row bottom and then takes
                    // its 12.5-point slot.
                    g.DrawString("Method: " + test.Method, FSmall, MutedBrush, r.Left + 5, y - 2);
                    y += methodHeight;
                }

                if (remarks.Length > 0)
                {
                    g.DrawString(remarks, FItalic, MutedBrush,
                        new RectangleF(r.Left + 5, y, r.Width - 10, MeasureRemarks(g, width) + 1));
                }
            });
    }

    private Block SignatureBlock()
    {
        // Signatory order comes from ActiveSignatories. The placement rule below depends on it.
        var people = Lab.ActiveSignatories().ToList();
        if (people.Count == 0)
        {
            return new Block((_, _) => 0, (_, _) => { });
        }

        var withImages = people.Any(p => p.Image is not null);
        float signatureHeight = withImages ? 36f : 16f;
        // The height is based on the person with the most lines: name, plus role, qualification
        // and registration number when non-empty. Blank roles or qualifications still count if
        // their length is non-zero.
        var maxLines = people.Max(p => 1 + (p.Role.Length > 0 ? 1 : 0)
                                         + (p.Qualification.Length > 0 ? 1 : 0)
                                         + (p.RegNo.Length > 0 ? 1 : 0));

        // Example: with images and a person who has all four lines: 6 + 36 + 2 + 7 + 64 + 6 = 121
        // points.
        return new Block((_, _) => 6 + signatureHeight + 2 + 7 + maxLines * 16 + 6, (g, r) =>
        {
            var count = people.Count;
            // A single signatory gets at most 45% of the width, capped at 300. Otherwise each box
            // takes half the width minus a 20-point gutter, capped at 260.
            var boxW = count == 1 ? Math.Min(r.Width * 0.45f, 300f) : Math.Min((r.Width - 20) / 2, 260f);

            for (var i = 0; i < count; i++)
            {
                var person = people[i];
                // With only a technologist, every box goes right. With only a pathologist, every
                // box goes left. With both, only the last person goes right and all others go
                // left.
                var right = Lab.HasTechnologistSignatory && (!Lab.HasPathologistSignatory || i == count - 1);
                var x = right ? r.Right - boxW : r.Left;

                var box = new RectangleF(x, r.Top + 6, boxW, signatureHeight);

                if (person.Image is not null)
                {
                    g.DrawImage(person.Image, Imaging.Fit(person.Image, box, right));
                }

                var y = box.Bottom + 2;

                y += 7;

                var align = right ? Far : StringFormat.GenericDefault;
                // Blank text is skipped without advancing, so missing fields leave no gaps. Each
                // line gets a 20-point box but the next line starts 16 points lower.
                void Line(string text, Font font)
                {
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        return;
                    }
                    g.DrawString(text, font, TextBrush, new RectangleF(box.Left, y, box.Width, 20), align);
                    y += 16;
                }

                // A blank name prints a signature underline instead, so the name line is always
                // drawn.
                Line(string.IsNullOrWhiteSpace(person.Name) ? "________________" : person.Name, FBold);
                Line(person.Role, FSmall);
                Line(person.Qualification, FSmall);
                // The guard keeps the "Reg. No:" label from appearing alone when there is no
                // number.
                if (person.RegNo.Length > 0)
                {
                    Line("Reg. No: " + person.RegNo, FSmall);
                }
            }
        });
    }

    /// <summary>
    /// These are the standard headings, drawn at the top of the page and in the routine panel
    /// bands. None of them is right-aligned.
    /// </summary>
    private static readonly (string Title, float From, float To, bool Right)[] Columns =
    {
        ("TEST", 0, NameTo, false),
        ("RESULT", NameTo, ResultTo, false),
        ("UNIT", ResultTo, UnitTo, false),
        ("REFERENCE RANGE", UnitTo, 1, false)
    };

    /// <summary>
    /// The order being reported. It is read both for page tops and when building blocks.
    /// </summary>
    private readonly OrderDetail _order;
}
