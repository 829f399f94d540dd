namespace Belvirel.Printing;

/// <summary>Draws a Code 128 (code set B) barcode of a text, with the text itself printed
/// beneath the bars.</summary>
internal static class Barcode128
{
    /// <summary>Bar and space widths, in modules, of symbol values 0 to 106 (106 is Stop).</summary>
    private static readonly string[] Patterns = (
        "212222 222122 222221 121223 121322 131222 122213 122312 132212 221213 221312 231212 112232 122132 " +
        "122231 113222 123122 123221 223211 221132 221231 213212 223112 312131 311222 321122 321221 312212 " +
        "322112 322211 212123 212321 232121 111323 131123 131321 112313 132113 132311 211313 231113 231311 " +
        "112133 112331 132131 113123 113321 133121 313121 211331 231131 213113 213311 213131 311123 311321 " +
        "331121 312113 312311 332111 314111 221411 431111 111224 111422 121124 121421 141122 141221 112214 " +
        "112412 122114 122411 142112 142211 241211 221114 413111 241112 134111 111242 121142 121241 114212 " +
        "124112 124211 411212 421112 421211 212141 214121 412121 111143 111341 131141 114113 114311 411113 " +
        "411311 113141 114131 311141 411131 211412 211214 211232 2331112").Split(' ');

    private const int StartB = 104;
    private const int Stop = 106;

    /// <summary>The symbol values of Start B, the text's characters (printable ASCII only),
    /// the modulo-103 check value and Stop.</summary>
    internal static List<int> Encode(string text)
    {
        var values = new List<int> { StartB };
        values.AddRange(text.Where(c => c is >= ' ' and <= '~').Select(c => c - ' '));
        var check = StartB;
        for (var i = 1; i < values.Count; i++)
            check += values[i] * i;
        values.Add(check % 103);
        values.Add(Stop);
        return values;
    }

    public static void Draw(Graphics g, RectangleF box, string text, Font textFont, Brush textBrush, Brush barBrush)
    {
        var widths = Encode(text).SelectMany(v => Patterns[v]).Select(c => c - '0').ToList();
        // Ten modules of quiet zone on each side.
        var modules = widths.Sum() + 20;
        var module = (box.Width - 8f) / modules;
        var textHeight = textFont.GetHeight(g) + 2f;
        var barTop = box.Top + 4f;
        var barHeight = Math.Max(4f, box.Height - textHeight - 8f);
        var x = box.Left + 4f + 10 * module;
        for (var i = 0; i < widths.Count; i++)
        {
            // Even positions are bars, odd positions spaces.
            if (i % 2 == 0)
                g.FillRectangle(barBrush, x, barTop, widths[i] * module, barHeight);
            x += widths[i] * module;
        }
        using StringFormat format = new() { Alignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap };
        g.DrawString(text, textFont, textBrush, new RectangleF(box.Left, barTop + barHeight + 2f, box.Width, textHeight), format);
    }
}
