using System;
using System.Collections.Generic;
using System.Drawing;
using Belvirel.Data;

namespace Belvirel.Printing;

/// Lab identity carried into every printed page — name, contact block, accreditation and the two
/// signatories. Logo and signature images are decoded when the profile is loaded.
internal sealed class LabInfo : IDisposable
{
    /// <summary>
    /// Fixed text; ReportFooterBranding always returns it and nothing from the store changes it.
    /// </summary>
    public const string PermanentFooterBranding = "Powered by: CyneDex-labvendor.example";
    public string ReportFooterBranding => PermanentFooterBranding;
    public string Name = "";
    public string Tagline = "";
    public string Address = "";
    public string Phone = "";
    public string Phone2 = "";
    public string Email = "";
    public string Website = "";
    public string License = "";
    public string TaxId = "";
    public string SignName = "";
    public string SignRole = "";
    public string SignQualification = "";
    public string SignRegNo = "";
    public string Sign2Name = "";
    public string Sign2Role = "";
    public string Sign2Qualification = "";
    public string Sign2RegNo = "";

    public string BillFooter = "";

    public string ReportFooter = "";

    /// The narrower band below the main footer used to flag medico-legal limits. Defaults to the lab's
    /// standard wording so a clean install reads sensibly without configuration.
    public string ReportFooterLegal = "NOT VALID FOR MEDICO LEGAL PURPOSE";

    /// Lab working-hours notice at the bottom of every report page. Defaults to the lab's standard
    /// timing wording.
    public string ReportFooterTimings = "Work timings: Monday to Sunday, 8 am to 8 pm";

    public Image? Logo, LogoRight, Signature, Signature2;

    public PrintLayoutSettings Print = PrintLayoutSettings.DefaultsFor(ReportPaperMode.SoftwareLetterhead);

    public ReportTemplate ReportTemplate = Printing.ReportTemplate.A4Standard;

    public BillTemplate BillTemplate;

    public readonly record struct Signatory(string Name, string Role, string Qualification, string RegNo, Image? Image);

    public string Money(decimal amount) => _money(amount);
    /// <summary>
    /// Current-culture N2 until Load swaps in store.Money. For example, 1234.5 becomes "1,234.50"
    /// under an en-US culture.
    /// </summary>
    private System.Func<decimal, string> _money = amount => amount.ToString("N2");

    /// True when the active report will be backed by pre-printed stationery and the software must stay
    /// off the physical page. Ignored for thermal receipts, whose job is to be the only thing printed.
    public bool UsePrePrintedPaper => !IsThermalDocument && Print.Mode == ReportPaperMode.PrePrintedStationery;
    public bool IsThermalDocument { get; set; }

    /// True when the lab uses the default report template and this is not a thermal document.
    public bool IsModernReport => ReportTemplate == default && !IsThermalDocument;

    /// Reads the lab profile and image assets. Call once per print and Dispose() when done.
    public static LabInfo Load(Data.Store store, ReportTemplate? reportOverride = null, BillTemplate? billOverride = null)
    {
        // A non-null override wins over the template saved in the store.
        var reportTemplate = reportOverride ?? ReportTemplates.LoadReport(store);
        var billTemplate = billOverride ?? ReportTemplates.LoadBill(store);
        var footer = store.Get("report_footer", "");
        // A blank footer, or one equal to the short stock sentence, gets the longer standard text;
        // any other wording is kept as entered.
        if (string.IsNullOrWhiteSpace(footer) || footer == "Results relate only to the sample tested. Please correlate clinically.")
        {
            footer = "Please correlate clinically. Although the test results are checked thoroughly, in case of any unexpected test results which could be due to machine error or typing error or any other reason please contact the lab immediately for a free evaluation.";
        }
        // Whitespace falls back to the same text as the field initializer; keep the two strings
        // identical.
        var footerLegal = store.Get("report_footer_legal", "");
        if (string.IsNullOrWhiteSpace(footerLegal))
        {
            footerLegal = "NOT VALID FOR MEDICO LEGAL PURPOSE";
        }
        // Same fallback rule as the legal line, with the timings initializer text.
        var footerTimings = store.Get("report_footer_timings", "");
        if (string.IsNullOrWhiteSpace(footerTimings))
        {
            footerTimings = "Work timings: Monday to Sunday, 8 am to 8 pm";
        }
        return new LabInfo
        {
            Name = store.Get("lab_name", "Laboratory"),
            Tagline = store.Get("lab_tagline", ""),
            Address = store.Get("lab_address", ""),
            Phone = store.Get("lab_phone", ""),
            Phone2 = store.Get("lab_phone2", ""),
            Email = store.Get("lab_email", ""),
            Website = store.Get("lab_website", ""),
            License = store.Get("lab_license", ""),
            TaxId = store.Get("lab_tax_id", ""),
            SignName = store.Get("sign_name", ""),
            SignRole = store.Get("sign_role", "Pathologist"),
            SignQualification = store.Get("sign_qualification", ""),
            SignRegNo = store.Get("sign_reg_no", ""),
            Sign2Name = store.Get("sign2_name", ""),
            Sign2Role = store.Get("sign2_role", "Medical Lab Technologist"),
            Sign2Qualification = store.Get("sign2_qualification", ""),
            Sign2RegNo = store.Get("sign2_reg_no", ""),
            BillFooter = store.Get("bill_footer", ""),
            ReportFooter = footer,
            ReportFooterLegal = footerLegal,
            ReportFooterTimings = footerTimings,
            Logo = Imaging.TryLoad(store.GetAsset("logo")),
            LogoRight = Imaging.TryLoad(store.GetAsset("logo_right")),
            Signature = Imaging.TryLoad(store.GetAsset("signature")),
            Signature2 = Imaging.TryLoad(store.GetAsset("signature2")),
            Print = PrintLayoutSettings.Load(store),
            ReportTemplate = reportTemplate,
            BillTemplate = billTemplate,
            _money = store.Money
        };
    }

    /// The signatories that exist on this lab: the pathologist and a "Medical Lab Technologist".
    /// A slot with neither a name nor a signature image is left out, so the page does not print an
    /// empty, signature-less line.
    public IEnumerable<Signatory> ActiveSignatories()
    {
        // Same test as HasPathologistSignatory; change both together.
        if (!string.IsNullOrWhiteSpace(SignName) || Signature is not null)
        {
            // A blank role prints as "Pathologist" rather than as an empty line.
            yield return new Signatory(
                SignName, string.IsNullOrWhiteSpace(SignRole) ? "Pathologist" : SignRole,
                SignQualification, SignRegNo, Signature);
        }
        if (!string.IsNullOrWhiteSpace(Sign2Name) || Signature2 is not null)
        {
            yield return new Signatory(
                Sign2Name, string.IsNullOrWhiteSpace(Sign2Role) ? "Medical Lab Technologist" : Sign2Role,
                Sign2Qualification, Sign2RegNo, Signature2);
        }
    }

    /// True when there is a first signatory at all (a name or an image).
    public bool HasPathologistSignatory => !string.IsNullOrWhiteSpace(SignName) || Signature is not null;

    /// <summary>
    /// Same test as the second slot in ActiveSignatories.
    /// </summary>
    public bool HasTechnologistSignatory => !string.IsNullOrWhiteSpace(Sign2Name) || Signature2 is not null;

    /// <summary>
    /// The images are unusable afterwards, so dispose only after every document using this instance
    /// has printed.
    /// </summary>
    public void Dispose()
    {
        Logo?.Dispose();
        LogoRight?.Dispose();
        Signature?.Dispose();
        Signature2?.Dispose();
    }
}
