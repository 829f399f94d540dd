using System.Runtime.InteropServices;

namespace Belvirel.UI;

/// <summary>
/// Shared Win32 form chrome: an optional dark-mode title bar and standard caption buttons
/// (minimize / maximize / close) so main windows and dialogs behave like the rest of Windows.
/// </summary>
internal static class WindowChrome
{
    const int WsSysMenu = 0x00080000;
    const int WsMinimizeBox = 0x00020000;
    const int WsMaximizeBox = 0x00010000;

    /// <summary>
    /// Value 1 asks DWM for a dark caption and 0 for a light one.
    /// </summary>
    const int DwmwaUseImmersiveDarkMode = 20;

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int attrValue, int attrSize);

    public static void ApplyMainWindow(Form form)
    {
        form.FormBorderStyle = FormBorderStyle.Sizable;
        form.ControlBox = true;
        form.MinimizeBox = true;
        form.MaximizeBox = true;
        form.ShowIcon = true;
        TryApplyDarkTitleBar(form, preferDark: true);
    }

    public static void ApplyDialog(Form form, bool sizable = false)
    {
        form.ControlBox = true;
        form.MinimizeBox = true;
        form.MaximizeBox = sizable;
        form.FormBorderStyle = sizable ? FormBorderStyle.Sizable : FormBorderStyle.FixedSingle;
        TryApplyDarkTitleBar(form, preferDark: false);
    }

    /// <summary>
    /// Call this from a CreateParams override. WS_SYSMENU is needed for any caption buttons to
    /// show. The min and max bits are set or cleared explicitly, so the base style cannot leave
    /// them in the wrong state.
    /// </summary>
    public static void EnsureSystemMenu(CreateParams cp, bool minimize, bool maximize)
    {
        cp.Style |= WsSysMenu;
        if (minimize)
        {
            cp.Style |= WsMinimizeBox;
        }
        else
        {
            cp.Style &= ~WsMinimizeBox;
        }
        if (maximize)
        {
            cp.Style |= WsMaximizeBox;
        }
        else
        {
            cp.Style &= ~WsMaximizeBox;
        }
    }

    public static void TryApplyDarkTitleBar(Form form, bool preferDark = true)
    {
        // This does nothing before the handle exists. Reading Handle here would force the window
        // to be created early.
        if (!form.IsHandleCreated)
        {
            return;
        }
        try
        {
            int value = preferDark ? 1 : 0;
            // The return code is ignored. The catch also covers a missing dwmapi.dll or entry
            // point.
            DwmSetWindowAttribute(form.Handle, DwmwaUseImmersiveDarkMode, ref value, sizeof(int));
        }
        catch
        {
            // The OS may ignore the request; buttons remain on the native title bar.
        }
    }
}
