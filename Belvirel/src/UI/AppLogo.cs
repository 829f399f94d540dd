/*
 * Loads and caches the embedded brand image, or returns null when the resource is missing or
 * unreadable.
 */
using System.Drawing;
using System.Reflection;

namespace Belvirel.UI;

/// <summary>CyneDex brand logo; null when the embedded image is unavailable.</summary>
internal static class AppLogo
{
    private static Image? _cached;

    public static Image? Current
    {
        get
        {
            if (_cached != null)
                return _cached;

            try
            {
                using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Belvirel.Assets.BrandLogo.png");
                if (stream != null)
                {
                    using var loaded = Image.FromStream(stream);
                    // Copied because an image read from a stream needs that stream kept open; the
                    // Bitmap copy outlives both disposed objects.
                    _cached = new Bitmap(loaded);
                    return _cached;
                }
            }
            catch
            {
                // fall through and return null
            }

            // Failures are not cached, so each read retries the resource.
            return null;
        }
    }
}
