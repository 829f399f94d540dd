/*
 * Defines the set of colours the UI draws with and builds it either from five built-in presets or
 * from a stored custom theme. Each preset passes 0xRRGGBB integers to Base, which makes them
 * opaque colours, fills the slots every preset shares and derives a lighter and a darker accent
 * tone. Resolve maps a theme id plus optional custom JSON to a palette the caller may change
 * freely. A custom theme stores only ten colours as hex strings. Reading one back fills the other
 * slots from the Hospital Teal preset and derives hover and pressed shades with the same lighten
 * and darken helpers.
 */
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Belvirel.UI;

/// <summary>
/// Holds one theme: an id, a display name and one Color for each drawn element, grouped by UI area.
/// </summary>
internal sealed class AppThemePalette
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";

    // Navigation header & rail
    public Color Nav { get; set; }
    public Color NavButton { get; set; }
    public Color NavHover { get; set; }
    public Color NavPressed { get; set; }
    public Color NavActive { get; set; }
    public Color NavActiveText { get; set; }
    public Color NavShortcut { get; set; }
    public Color NavMutedText { get; set; }

    // Status bar
    public Color StatusBar { get; set; }

    // Surfaces
    public Color Page { get; set; }
    public Color Card { get; set; }
    public Color Border { get; set; }
    public Color GridLine { get; set; }
    public Color RowAlt { get; set; }
    public Color RowSelected { get; set; }
    public Color Hover { get; set; }

    // Text
    public Color Text { get; set; }
    public Color Muted { get; set; }

    // Accent
    public Color Accent { get; set; }
    public Color AccentText { get; set; }
    public Color AccentHover { get; set; }
    public Color AccentPressed { get; set; }

    /// <summary>Lighter tone of the accent color.</summary>
    public Color AccentSoft { get; set; }

    /// <summary>Darker tone of the accent color.</summary>
    public Color AccentReadable { get; set; }

    // Banner
    public Color BannerBack { get; set; }
    public Color BannerText { get; set; }

    // Primary action buttons
    public Color Primary { get; set; }
    public Color PrimaryHover { get; set; }
    public Color PrimaryPressed { get; set; }

    /// <summary>
    /// A shallow copy is enough because every property is a Color struct or an immutable string, so
    /// the copy shares nothing that can be changed in place.
    /// </summary>
    public AppThemePalette Clone() => (AppThemePalette)MemberwiseClone();

    /// <summary>
    /// Writes only red, green and blue as six uppercase hex digits and drops alpha; for example,
    /// opaque (27, 42, 65) becomes "#1B2A41".
    /// </summary>
    public static string ToHex(Color c) =>
        string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B);

    /// <summary>
    /// Parses the form ToHex writes, with or without a leading '#', and returns the fallback for
    /// null, blank, wrong-length or non-hex input; "#1b2a41" yields opaque (27, 42, 65).
    /// </summary>
    public static Color FromHex(string? hex, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(hex))
            return fallback;
        hex = hex.Trim().TrimStart('#');
        if (hex.Length != 6)
            return fallback;
        if (!int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
            return fallback;
        // The parsed value has a zero top byte and would be fully transparent, so it is re-wrapped
        // with alpha 255.
        return Color.FromArgb(255, Color.FromArgb(rgb));
    }
}

/// <summary>Built-in themes and custom-theme serialization for CyneDex.</summary>
internal static class AppThemes
{
    /// <summary>
    /// Id of a user-built theme; Resolve reads the custom JSON only for this id, compared
    /// case-insensitively.
    /// </summary>
    public const string CustomId = "custom";
    /// <summary>
    /// DefaultId and RefractileId hold the same value, matching the preset that Default builds.
    /// </summary>
    public const string DefaultId = "refractile";
    public const string RefractileId = "refractile";

    /// <summary>Default light lab theme.</summary>
    public static AppThemePalette Default => Refractile();

    /// <summary>
    /// Camel case makes stored custom JSON use keys such as "navButton" and "bannerBack". Changing
    /// the policy would stop existing stored keys from matching, and those colours would fall back
    /// to defaults.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Built once, and each entry is a shared instance, so callers should clone an entry before
    /// changing it, as Resolve does.
    /// </summary>
    public static IReadOnlyList<AppThemePalette> Presets { get; } =
    [
        MidnightLab(),
        HospitalTeal(),
        SerumDual(),
        FrostIndigo(),
        Refractile(),
    ];

    /// <summary>
    /// Case-insensitive id lookup that returns the shared preset itself, or null when no preset
    /// matches.
    /// </summary>
    public static AppThemePalette? FindPreset(string id) =>
        Presets.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// For the custom id, returns the parsed JSON or, when it is missing or invalid, Hospital Teal
    /// relabelled as custom. The three listed ids and any unknown id get the default theme. Every
    /// path returns a fresh object, so changes to the result never reach Presets.
    /// </summary>
    public static AppThemePalette Resolve(string id, string? customJson)
    {
        if (string.Equals(id, CustomId, StringComparison.OrdinalIgnoreCase))
        {
            var custom = TryParseCustom(customJson);
            return custom ?? WithId(HospitalTeal(), CustomId, "Custom");
        }

        // These ids match no preset and are sent to the default explicitly, which gives the same
        // result as the final fallback.
        if (id is "clinical_sky" or "graphite" or "warm_sand")
            return Default.Clone();

        return FindPreset(id)?.Clone() ?? Default.Clone();
    }

    /// <summary>
    /// Only the ten colours the DTO carries are written; every other palette colour is rebuilt on
    /// load, so edits to those colours are not kept.
    /// </summary>
    public static string SerializeCustom(AppThemePalette palette) =>
        JsonSerializer.Serialize(CustomDto.From(palette), JsonOptions);

    /// <summary>
    /// Returns null for blank input, for the JSON literal null and for malformed JSON. An
    /// unparseable colour string inside valid JSON does not fail; that colour takes its fallback.
    /// </summary>
    public static AppThemePalette? TryParseCustom(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            var dto = JsonSerializer.Deserialize<CustomDto>(json, JsonOptions);
            return dto?.ToPalette();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Changes the given palette in place and returns it, so pass only a fresh instance, never an
    /// entry of Presets.
    /// </summary>
    private static AppThemePalette WithId(AppThemePalette p, string id, string name)
    {
        p.Id = id;
        p.Name = name;
        return p;
    }

    /// <summary>
    /// Each preset factory builds a new instance on every call, with colours given as 0xRRGGBB
    /// integers.
    /// </summary>
    private static AppThemePalette MidnightLab() => Base(
        id: "midnight",
        name: "Midnight Lab",
        nav: 0x1B2A41,
        navBtn: 0x243B55,
        navHover: 0x2F4B6E,
        navPressed: 0x152033,
        navActiveText: 0x1B2A41,
        status: 0x152033,
        page: 0xE8EEF4,
        border: 0xC5D0DC,
        grid: 0xD7E0EA,
        rowAlt: 0xF1F5F9,
        rowSel: 0xD0DCEA,
        hover: 0xE2EAF2,
        text: 0x142033,
        muted: 0x5B6B7C,
        accent: 0x22A6C8,
        accentHover: 0x3BB7D6,
        accentPressed: 0x1A86A3,
        primary: 0x243B55,
        primaryHover: 0x2F4B6E,
        primaryPressed: 0x152033,
        bannerBack: 0x243B55,
        bannerText: 0xFFFFFF);

    private static AppThemePalette HospitalTeal() => Base(
        id: "hospital_teal",
        name: "Hospital Teal",
        nav: 0x0F6F74,
        navBtn: 0x0C5C60,
        navHover: 0x168C91,
        navPressed: 0x0A4E52,
        navActiveText: 0x0F6F74,
        status: 0x087F83,
        page: 0xF0F7F7,
        border: 0xC9E3E4,
        grid: 0xDDEEEE,
        rowAlt: 0xF4FAFA,
        rowSel: 0xD5ECEE,
        hover: 0xE6F3F3,
        text: 0x17384E,
        muted: 0x5A7378,
        accent: 0x268451,
        accentHover: 0x2F9A60,
        accentPressed: 0x1E6A40,
        primary: 0x087F83,
        primaryHover: 0x168C91,
        primaryPressed: 0x0F6F74,
        bannerBack: 0x168C91,
        bannerText: 0xFFFFFF);

    private static AppThemePalette SerumDual() => Base(
        id: "serum_dual",
        name: "Serum Dual",
        nav: 0x0B5F66,
        navBtn: 0x0A5056,
        navHover: 0x128A92,
        navPressed: 0x084248,
        navActiveText: 0x0B5F66,
        status: 0x0A5056,
        page: 0xF3FAF8,
        border: 0xC5E4DE,
        grid: 0xD8EEEA,
        rowAlt: 0xF8FCFB,
        rowSel: 0xD3EFE9,
        hover: 0xE7F6F2,
        text: 0x14343A,
        muted: 0x5A7A7E,
        accent: 0xD4890A,
        accentHover: 0xE49A1C,
        accentPressed: 0xB87308,
        primary: 0x0E7C84,
        primaryHover: 0x12949D,
        primaryPressed: 0x0B5F66,
        bannerBack: 0x0E7C84,
        bannerText: 0xFFFFFF);

    private static AppThemePalette FrostIndigo() => Base(
        id: "frost_indigo",
        name: "Frost Indigo",
        nav: 0x243B6B,
        navBtn: 0x1E325C,
        navHover: 0x3557A0,
        navPressed: 0x18284A,
        navActiveText: 0x243B6B,
        status: 0x1E325C,
        page: 0xF5F7FC,
        border: 0xCDD6EA,
        grid: 0xDEE5F2,
        rowAlt: 0xFAFBFE,
        rowSel: 0xD7E2F8,
        hover: 0xE8EEF9,
        text: 0x1A2744,
        muted: 0x5C6B88,
        accent: 0x1AA7A1,
        accentHover: 0x2BBCB5,
        accentPressed: 0x148881,
        primary: 0x2F4F8C,
        primaryHover: 0x3D63A8,
        primaryPressed: 0x243B6B,
        bannerBack: 0x2F4F8C,
        bannerText: 0xFFFFFF);

    private static AppThemePalette Refractile() => Base(
        id: "refractile",
        name: "Refractile",
        nav: 0x0B2239,
        navBtn: 0x103A5C,
        navHover: 0x154C77,
        navPressed: 0x081A2C,
        navActiveText: 0x0B2239,
        status: 0x0B2239,
        page: 0xF2F7FB,
        border: 0xCBE3F0,
        grid: 0xD9EAF4,
        rowAlt: 0xF8FBFD,
        rowSel: 0xD8F1FA,
        hover: 0xE6F4FA,
        text: 0x0F172A,
        muted: 0x475569,
        accent: 0x00B4D8,
        accentHover: 0x06B6D4,
        accentPressed: 0x0891B2,
        primary: 0x103A5C,
        primaryHover: 0x6366F1,
        primaryPressed: 0x0B2239,
        bannerBack: 0x0B2239,
        bannerText: 0xFFFFFF);

    /// <summary>
    /// Maps the integer arguments to opaque colours and fixes the slots every preset shares: the
    /// active nav background, nav shortcut text, muted nav text, card and accent text are all
    /// white. AccentSoft and AccentReadable are derived from the accent rather than passed in.
    /// </summary>
    private static AppThemePalette Base(
        string id,
        string name,
        int nav,
        int navBtn,
        int navHover,
        int navPressed,
        int navActiveText,
        int status,
        int page,
        int border,
        int grid,
        int rowAlt,
        int rowSel,
        int hover,
        int text,
        int muted,
        int accent,
        int accentHover,
        int accentPressed,
        int primary,
        int primaryHover,
        int primaryPressed,
        int bannerBack,
        int bannerText) =>
        new()
        {
            Id = id,
            Name = name,
            Nav = Rgb(nav),
            NavButton = Rgb(navBtn),
            NavHover = Rgb(navHover),
            NavPressed = Rgb(navPressed),
            NavActive = Color.White,
            NavActiveText = Rgb(navActiveText),
            NavShortcut = Color.White,
            NavMutedText = Color.White,
            StatusBar = Rgb(status),
            Page = Rgb(page),
            Card = Color.White,
            Border = Rgb(border),
            GridLine = Rgb(grid),
            RowAlt = Rgb(rowAlt),
            RowSelected = Rgb(rowSel),
            Hover = Rgb(hover),
            Text = Rgb(text),
            Muted = Rgb(muted),
            Accent = Rgb(accent),
            AccentText = Color.White,
            AccentHover = Rgb(accentHover),
            AccentPressed = Rgb(accentPressed),
            AccentSoft = Soften(Rgb(accent)),
            AccentReadable = Darken(Rgb(accent)),
            BannerBack = Rgb(bannerBack),
            BannerText = Rgb(bannerText),
            Primary = Rgb(primary),
            PrimaryHover = Rgb(primaryHover),
            PrimaryPressed = Rgb(primaryPressed),
        };

    /// <summary>
    /// Color.FromArgb(int) reads the top byte as alpha, which is zero for six-digit values, so the
    /// outer call forces alpha to 255; 0x0B2239 becomes opaque (11, 34, 57).
    /// </summary>
    private static Color Rgb(int hex) => Color.FromArgb(255, Color.FromArgb(hex));

    /// <summary>
    /// Moves each channel two-thirds of the way toward white, (c + 2 × 255) / 3, so accent (0, 180,
    /// 216) becomes (170, 230, 242); results always fall in 170–255.
    /// </summary>
    private static Color Soften(Color c) => Color.FromArgb(255,
        (c.R + 510) / 3,
        (c.G + 510) / 3,
        (c.B + 510) / 3);

    /// <summary>
    /// Scales each channel to two-thirds with integer division, so (0, 180, 216) becomes (0, 120,
    /// 144); inputs of 0–255 give results of 0–170.
    /// </summary>
    private static Color Darken(Color c) => Color.FromArgb(255,
        Math.Max(0, c.R * 2 / 3),
        Math.Max(0, c.G * 2 / 3),
        Math.Max(0, c.B * 2 / 3));

    /// <summary>
    /// Stored form of a custom theme: ten nullable hex strings, where a missing or invalid value
    /// selects a fallback in ToPalette.
    /// </summary>
    private sealed class CustomDto
    {
        public string? Nav { get; set; }
        public string? NavButton { get; set; }
        public string? StatusBar { get; set; }
        /// <summary>
        /// Saved from NavMutedText, and on load it fills both NavShortcut and NavMutedText.
        /// </summary>
        public string? MenuText { get; set; }
        public string? Page { get; set; }
        public string? Accent { get; set; }
        public string? AccentText { get; set; }
        public string? BannerBack { get; set; }
        public string? BannerText { get; set; }
        public string? Primary { get; set; }

        public static CustomDto From(AppThemePalette p) => new()
        {
            Nav = AppThemePalette.ToHex(p.Nav),
            NavButton = AppThemePalette.ToHex(p.NavButton),
            StatusBar = AppThemePalette.ToHex(p.StatusBar),
            MenuText = AppThemePalette.ToHex(p.NavMutedText),
            Page = AppThemePalette.ToHex(p.Page),
            Accent = AppThemePalette.ToHex(p.Accent),
            AccentText = AppThemePalette.ToHex(p.AccentText),
            BannerBack = AppThemePalette.ToHex(p.BannerBack),
            BannerText = AppThemePalette.ToHex(p.BannerText),
            Primary = AppThemePalette.ToHex(p.Primary),
        };

        /// <summary>
        /// Fallbacks chain: NavButton defaults to a darkened Nav, StatusBar to NavButton and
        /// Primary to StatusBar. JSON holding only "nav": "#3060C0" gives Nav (48, 96, 192), with
        /// NavButton, StatusBar and Primary all (32, 64, 128). Colours the DTO does not carry come
        /// from Hospital Teal.
        /// </summary>
        public AppThemePalette ToPalette()
        {
            var fallback = HospitalTeal();
            // Defaults to white, the value Base gives every preset for these nav text slots.
            var menuText = AppThemePalette.FromHex(MenuText, Color.White);
            var accent = AppThemePalette.FromHex(Accent, fallback.Accent);
            var nav = AppThemePalette.FromHex(Nav, fallback.Nav);
            var navBtn = AppThemePalette.FromHex(NavButton, AppThemes.Darken(nav));
            var status = AppThemePalette.FromHex(StatusBar, navBtn);
            var primary = AppThemePalette.FromHex(Primary, status);

            // Hover, pressed, soft and readable shades are recomputed from the stored base colours
            // with Soften and Darken. The banner background defaults to the accent, and banner and
            // accent text default to white.
            return new AppThemePalette
            {
                Id = CustomId,
                Name = "Custom",
                Nav = nav,
                NavButton = navBtn,
                NavHover = AppThemes.Soften(nav),
                NavPressed = AppThemes.Darken(nav),
                NavActive = Color.White,
                NavActiveText = AppThemes.Darken(nav),
                NavShortcut = menuText,
                NavMutedText = menuText,
                StatusBar = status,
                Page = AppThemePalette.FromHex(Page, fallback.Page),
                Card = fallback.Card,
                Border = fallback.Border,
                GridLine = fallback.GridLine,
                RowAlt = fallback.RowAlt,
                RowSelected = fallback.RowSelected,
                Hover = fallback.Hover,
                Text = fallback.Text,
                Muted = fallback.Muted,
                Accent = accent,
                AccentText = AppThemePalette.FromHex(AccentText, Color.White),
                AccentHover = AppThemes.Soften(accent),
                AccentPressed = AppThemes.Darken(accent),
                AccentSoft = AppThemes.Soften(accent),
                AccentReadable = AppThemes.Darken(accent),
                BannerBack = AppThemePalette.FromHex(BannerBack, accent),
                BannerText = AppThemePalette.FromHex(BannerText, Color.White),
                Primary = primary,
                PrimaryHover = AppThemes.Soften(primary),
                PrimaryPressed = AppThemes.Darken(primary),
            };
        }
    }
}
