namespace Belvirel.Data;

/// <summary>
/// Keys in the settings table. BackupSettings reads the four backup keys with defaults "1" and "".
/// Signatory details come in numbered groups of Name/Role/Qualification/RegNo: the unnumbered one,
/// then 2 and 3. Each group has a matching Signature*Asset key. PinHash and PinSalt form one pair,
/// and the AdminDeletePin keys form a separate set with their own failure count and lockout. These
/// are public consts, so other assemblies embed the values and need a rebuild after a change.
/// </summary>
public static class SettingKey
{
    public const string LabName = "lab_name";
    public const string LabTagline = "lab_tagline";
    public const string LabAddress = "lab_address";
    public const string LabPhone = "lab_phone";
    public const string LabPhone2 = "lab_phone2";
    public const string LabEmail = "lab_email";
    public const string LabWebsite = "lab_website";
    public const string LabLicense = "lab_license";
    public const string LabTaxId = "lab_tax_id";
    public const string SignName = "sign_name";
    public const string SignRole = "sign_role";
    public const string SignQualification = "sign_qualification";
    public const string SignRegNo = "sign_reg_no";
    public const string Sign2Name = "sign2_name";
    public const string Sign2Role = "sign2_role";
    public const string Sign2Qualification = "sign2_qualification";
    public const string Sign2RegNo = "sign2_reg_no";
    public const string Sign3Name = "sign3_name";
    public const string Sign3Role = "sign3_role";
    public const string Sign3Qualification = "sign3_qualification";
    public const string Sign3RegNo = "sign3_reg_no";
    public const string Currency = "currency";
    public const string PatientPrefix = "patient_prefix";
    public const string OrderPrefix = "order_prefix";
    public const string BillFooter = "bill_footer";
    public const string ReportFooter = "report_footer";
    public const string ReportFooterLegal = "report_footer_legal";
    public const string ReportFooterTimings = "report_footer_timings";
    public const string ReportFooterBranding = "report_footer_branding";
    public const string ReportPaperMode = "report_paper_mode";
    public const string ReportMarginTopMm = "report_margin_top_mm";
    public const string ReportMarginBottomMm = "report_margin_bottom_mm";
    public const string ReportMarginLeftMm = "report_margin_left_mm";
    public const string ReportMarginRightMm = "report_margin_right_mm";
    public const string ReportTemplate = "report_template";
    public const string BillTemplate = "bill_template";
    public const string PatientSeq = "seq_patient";
    public const string OrderSeq = "seq_order";
    public const string PinHash = "pin_hash";
    public const string PinSalt = "pin_salt";
    public const string AdminDeletePinHash = "admin_delete_pin_hash";
    public const string AdminDeletePinSalt = "admin_delete_pin_salt";
    public const string AdminDeletePinFailedAttempts = "admin_delete_pin_failed";
    public const string AdminDeletePinLockoutUntil = "admin_delete_pin_lockout";
    public const string IdleMinutes = "idle_lock_minutes";
    public const string LastUsername = "last_username";
    public const string UiThemeId = "ui_theme_id";
    public const string UiThemeCustom = "ui_theme_custom";
    public const string BackupEnabled = "backup_auto_enabled";
    public const string BackupDestination = "backup_destination";
    public const string BackupKeepDaily = "backup_keep_daily";
    public const string BackupKeepWeekly = "backup_keep_weekly";
    public const string LogoAsset = "logo";
    public const string LogoRightAsset = "logo_right";
    public const string SignatureAsset = "signature";
    public const string Signature2Asset = "signature2";
    public const string Signature3Asset = "signature3";
}
