namespace Belvirel.Printing;

/// <summary>Draws a QR code for the report verification payload under a "SCAN TO VERIFY" caption.
/// If encoding fails, the payload is printed as text instead.</summary>
internal static class QrCodeRenderer
{
    public static void Draw(Graphics g, RectangleF box, string payload, Font titleFont, Brush titleBrush)
    {
        // A blank payload draws nothing, not even the caption.
        if (string.IsNullOrWhiteSpace(payload))
        {
            return;
        }

        const float titleH = 13f;
        RectangleF titleRect = new(box.Left, box.Top + 2f, box.Width, titleH);
        using StringFormat titleFormat = new()
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            FormatFlags = StringFormatFlags.NoWrap,
        };
        g.DrawString("SCAN TO VERIFY", titleFont, titleBrush, titleRect, titleFormat);

        // Any failure while encoding falls back to printing the payload as one centred line in the
        // box.
        try
        {
            using var generator = new QRCoder.QRCodeGenerator();
            using QRCoder.QRCodeData data = generator.CreateQrCode(payload, QRCoder.QRCodeGenerator.ECCLevel.M);
            using QRCoder.QRCode code = new(data);
            const float drawableSideMargin = 5f;
            float availableWidth = box.Width - (drawableSideMargin * 2f);
            // This is the height left under the 13-unit caption, less 6 for gaps.
            float availableHeight = box.Height - titleH - 6f;
            // The side fits the smaller of the two dimensions but never drops below 10, even in a
            // tiny box.
            float size = Math.Max(10f, Math.Min(availableWidth, availableHeight));
            float left = box.Left + ((box.Width - size) / 2f);
            float top = box.Top + titleH + 2f + ((availableHeight - size) / 2f);

            // The bitmap uses 4 pixels per module and no quiet zone. It is scaled to size when
            // drawn, so the only margin around the code is the space left in the box.
            Bitmap bitmap = code.GetGraphic(4, Color.Black, Color.White, drawQuietZones: false);
            using (bitmap)
            {
                g.DrawImage(bitmap, left, top, size, size);
            }
        }
        catch
        {
            // If encoding fails at runtime, print the payload as text.
            g.DrawString(payload, titleFont, titleBrush, box, titleFormat);
        }
    }
}
