/*
 * Keeps the bytes of one chosen picture and shows them in a zoomed preview box. Browse reads a
 * file, rejects it if it is over the size cap or does not load through Imaging.TryLoad, then hands
 * it to Set. Set decodes the bytes again for the preview and keeps them in Data only when that
 * succeeds. Every change, including Clear, goes through Set, so the old preview bitmap is always
 * disposed after it is replaced.
 */
using Belvirel.Printing;

namespace Belvirel.UI;

/// <summary>
/// A picture picker/preview pair (signature, logo, stamp) with choose/clear buttons.
/// </summary>
internal sealed class ImagePicker : UserControl
{
    /// <summary>
    /// The cap is 2,097,152 bytes, and the check is strictly greater-than, so a file of exactly
    /// that size passes while one byte more is refused.
    /// </summary>
    const int MaxBytes = 2 * 1024 * 1024;

    private readonly PictureBox _preview = new()
    {
        SizeMode = PictureBoxSizeMode.Zoom,
        BorderStyle = BorderStyle.FixedSingle,
        BackColor = Color.White,
        Size = new Size(180, 80),
        Margin = new Padding(0, 2, 8, 0),
    };

    public ImagePicker()
    {
        Height = 88;
        MinimumSize = new Size(290, 88);
        var row = new FlowLayoutPanel { Dock = DockStyle.Top, WrapContents = false };
        row.Controls.Add(_preview);
        row.Controls.Add(Ui.Btn("Browse...", Kind.Secondary, Browse));
        // Clear goes through the same Set path as loading, so the preview is swapped and the old
        // bitmap disposed just as for any other change.
        row.Controls.Add(Ui.Btn("Clear", Kind.Secondary, () => Set(null)));
        Controls.Add(row);
    }

    /// <summary>The chosen image bytes, or null when nothing is set.</summary>
    public byte[]? Data { get; private set; }

    /// <summary>Shows existing image bytes (PNG/JPEG/BMP). Unusable images are shown as none.</summary>
    public void Set(byte[]? data)
    {
        var bmp = Imaging.TryLoad(data);
        // Data only ever holds bytes that loaded, so a caller never gets back bytes the preview
        // could not show.
        Data = bmp is null ? null : data;
        // The new image is assigned before the old one is disposed, so the PictureBox never points
        // at a disposed bitmap.
        var old = _preview.Image;
        _preview.Image = bmp;
        old?.Dispose();
    }

    void Browse()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "Choose electronic signature (PNG preferred)",
            Filter = "PNG signature (*.png)|*.png|Images (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp",
        };
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK)
        {
            return;
        }
        byte[] raw;
        try
        {
            raw = File.ReadAllBytes(dlg.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Ui.Warn(FindForm(), "The image could not be read:\n\n" + ex.Message);
            return;
        }
        if (raw.Length > MaxBytes)
        {
            Ui.Warn(FindForm(), "That image is larger than 2 MB. Please choose a smaller file.");
            return;
        }
        var bmp = Imaging.TryLoad(raw);
        if (bmp is null)
        {
            Ui.Warn(FindForm(), "That file is not an image CyneDex can use.");
            return;
        }
        // The probe bitmap only proves the file decodes and is thrown away; Set decodes the same
        // bytes again for the preview.
        bmp.Dispose();
        Set(raw);
    }
}
