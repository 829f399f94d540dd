using System.Drawing.Drawing2D;
using Belvirel.Data;

namespace Belvirel.UI;

/// <summary>
/// The colours and fonts every screen draws with. Surface, text, navigation and accent colours
/// come from <see cref="Current"/>, the active <see cref="AppThemePalette"/>, and follow a theme
/// change; the status colours (Red, Green, Teal, Blue, Bronze, AmberText) and the fonts are the
/// same in every theme.
/// </summary>
internal static class Theme
{
    private const string FontFamilyName = "Segoe UI";

    /// <summary>
    /// The palette in use. It starts as the default theme and is replaced only by Apply, which
    /// keeps its own copy, so later edits to a palette passed in do not leak into the screens.
    /// </summary>
    public static AppThemePalette Current { get; private set; } = AppThemes.Default;

    /// <summary>
    /// Raised after Apply has switched the palette. Screens cache colours when they are built, so
    /// subscribers rebuild or repaint themselves. It is raised on the caller's thread.
    /// </summary>
    public static event Action? Changed;

    /// <summary>Makes a copy of the palette current and raises Changed.</summary>
    public static void Apply(AppThemePalette palette)
    {
        Current = palette.Clone();
        Changed?.Invoke();
    }

    /// <summary>
    /// Applies the theme saved in the laboratory settings (ui_theme_id and ui_theme_custom, as
    /// written by Store.SaveUiTheme). An unknown or missing id resolves to the default theme.
    /// </summary>
    public static void Load(Store store) =>
        Apply(AppThemes.Resolve(store.Get(SettingKey.UiThemeId, AppThemes.DefaultId), store.Get(SettingKey.UiThemeCustom, "")));

    // ---------------- fonts ----------------

    public static readonly Font Regular = new(FontFamilyName, 9.75f);
    public static readonly Font Bold = new(FontFamilyName, 9.75f, FontStyle.Bold);
    public static readonly Font Small = new(FontFamilyName, 8.25f);
    public static readonly Font SmallBold = new(FontFamilyName, 8.25f, FontStyle.Bold);
    public static readonly Font Title = new(FontFamilyName, 14f, FontStyle.Bold);

    // ---------------- palette colours ----------------

    public static Color Nav => Current.Nav;
    public static Color NavMutedText => Current.NavMutedText;
    public static Color StatusBar => Current.StatusBar;
    public static Color Page => Current.Page;
    public static Color Card => Current.Card;
    public static Color Border => Current.Border;
    public static Color Text => Current.Text;
    public static Color Muted => Current.Muted;
    public static Color Primary => Current.Primary;
    public static Color BannerBack => Current.BannerBack;
    public static Color BannerText => Current.BannerText;
    public static Color AccentText => Current.AccentText;
    public static Color AccentHover => Current.AccentHover;
    public static Color AccentPressed => Current.AccentPressed;

    /// <summary>
    /// The accent colour of the theme (amber in the original design). Accent buttons use it with
    /// AccentHover and AccentPressed.
    /// </summary>
    public static Color Amber => Current.Accent;

    /// <summary>Lower end of the navigation rail gradient: Nav darkened by a fifth.</summary>
    public static Color NavEnd => Blend(Current.Nav, Color.Black, 0.2f);

    /// <summary>Right end of the status bar gradient: StatusBar lightened by a sixth.</summary>
    public static Color StatusBarEnd => Blend(Current.StatusBar, Color.White, 1f / 6f);

    /// <summary>Background of input surfaces such as search fields and pick lists.</summary>
    public static Color Surface => Current.RowAlt;

    /// <summary>Thin dividers and the hover tone of border-coloured controls.</summary>
    public static Color Separator => Current.GridLine;

    /// <summary>Background of a focused input surface.</summary>
    public static Color Borderline => Current.Hover;

    // ---------------- fixed status colours ----------------

    public static readonly Color Red = Color.FromArgb(220, 38, 38);
    public static readonly Color Green = Color.FromArgb(21, 128, 61);
    public static readonly Color Teal = Color.FromArgb(13, 148, 136);
    public static readonly Color TealSoft = Color.FromArgb(230, 246, 244);
    public static readonly Color Blue = Color.FromArgb(37, 99, 235);
    public static readonly Color Bronze = Color.FromArgb(180, 110, 50);

    /// <summary>Readable amber for warning text on white.</summary>
    public static readonly Color AmberText = Color.FromArgb(180, 83, 9);

    /// <summary>
    /// Fills the area with a two-colour linear gradient from <paramref name="from"/> to
    /// <paramref name="to"/>; 0 degrees runs left to right and 90 top to bottom. An empty area
    /// draws nothing.
    /// </summary>
    public static void FillDichromatic(Graphics g, Rectangle area, Color from, Color to, float angle)
    {
        if (area.Width <= 0 || area.Height <= 0)
            return;
        using var brush = new LinearGradientBrush(area, from, to, angle);
        g.FillRectangle(brush, area);
    }

    /// <summary>Mixes <paramref name="amount"/> (0 to 1) of <paramref name="to"/> into the colour.</summary>
    internal static Color Blend(Color from, Color to, float amount) => Color.FromArgb(
        255,
        (int)Math.Round(from.R + (to.R - from.R) * amount),
        (int)Math.Round(from.G + (to.G - from.G) * amount),
        (int)Math.Round(from.B + (to.B - from.B) * amount));
}
