using System.Drawing;

namespace Belvirel.Printing;

/// Conversion of the images stored as BLOBs into the in-memory form used by GDI+.
internal static class Imaging
{
    /// Loads an image GDI+ can draw. The returned bitmap owns an independent copy of the pixels, so the
    /// caller may dispose the byte array afterwards.
    public static Bitmap Load(byte[] data)
    {
        using var stream = new MemoryStream(data);
        using var source = Image.FromStream(stream);
        // Image.FromStream needs its stream for the image's lifetime. Copying into a new Bitmap
        // lets both be disposed here.
        return new Bitmap(source);
    }

    /// Like <see cref="Load"/> but tolerates corrupt or unsupported data by returning null.
    public static Bitmap? TryLoad(byte[] data)
    {
        // Null means no asset is stored; it yields null instead of throwing.
        if (data is null) return null;
        try { return Load(data); }
        catch (ArgumentException) { return null; }
    }

    /// The rectangle a source image of the given size occupies when scaled to fit inside <paramref name="box"/>.
    public static RectangleF Fit(Image image, RectangleF box, bool alignRight = false)
    {
        // Scales uniformly by the tighter axis. A 400x100 image in a 200x100 box gets ratio 0.5
        // and becomes 200x50, centred 25 below the box top.
        var ratio = Math.Min(box.Width / image.Width, box.Height / image.Height);
        var size = new SizeF(image.Width * ratio, image.Height * ratio);
        return new RectangleF(
            alignRight ? box.Right - size.Width : box.Left,
            box.Top + (box.Height - size.Height) / 2,
            size.Width,
            size.Height);
    }
}
