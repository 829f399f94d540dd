/*
 * Supplies one shared window icon by trying the embedded icon resource, then the icon tied to the
 * running executable, then the stock application icon, and caching whichever succeeds first.
 */
using System.Drawing;
using System.IO;
using System.Reflection;

namespace Belvirel.UI;

/// <summary>Application icon for taskbar, Alt+Tab, and title bar.</summary>
internal static class AppIcon
{
    /// <summary>
    /// Set by the first successful lookup, including the stock fallback, so later reads never retry
    /// the resource or the executable.
    /// </summary>
    private static Icon? _cached;

    public static Icon Current
    {
        get
        {
            if (_cached != null)
                return _cached;

            try
            {
                using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Belvirel.Assets.CyneDex.ico");
                if (stream != null)
                {
                    _cached = new Icon(stream);
                    return _cached;
                }
            }
            catch
            {
                // fall through to file / system icon
            }

            try
            {
                // Reached only when the resource is absent or fails to load.
                var path = Environment.ProcessPath;
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    _cached = Icon.ExtractAssociatedIcon(path);
                    if (_cached != null)
                        return _cached;
                }
            }
            catch
            {
                // ignore
            }

            _cached = SystemIcons.Application;
            return _cached;
        }
    }
}
