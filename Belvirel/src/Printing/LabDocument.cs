using System.Drawing.Imaging;
using System.Drawing.Printing;
using Belvirel.Data;
using Belvirel.Licensing;

namespace Belvirel.Printing;

/// <summary>
/// Shared A4 rendering: letterhead at the top, a pagination engine, footers with page numbers.
/// Subclasses declare their content as ordered blocks; the engine places whole blocks on a page
/// (never splitting one across a page break) and adds a continuation page for long reports.
/// </summary>
internal abstract class LabDocument : PrintDocument
{
    // Layout palette and shared brushes, pens and formats.
    protected static readonly Color Navy = Color.FromArgb(22, 48, 122);
    /// <summary>
    /// Static brushes, pens and formats are shared by every document and are never disposed; only
    /// the per-instance fonts are released in Dispose.
    /// </summary>
    protected static readonly Brush NavyBrush = new SolidBrush(Navy);
    protected static readonly Brush TextBrush = new SolidBrush(Color.FromArgb(20, 24, 33));
    protected static readonly Brush MutedBrush = new SolidBrush(Color.FromArgb(95, 105, 120));
    protected static readonly Brush AlertBrush = new SolidBrush(Color.FromArgb(190, 25, 25));
    protected static readonly Brush BandBrush = new SolidBrush(Color.FromArgb(226, 235, 250));
    protected static readonly Brush BoxBrush = new SolidBrush(Color.FromArgb(246, 248, 252));
    protected static readonly Pen RulePen = new(Navy, 1.5f);
    protected static readonly Pen ThickNavyPen = new(Navy, 2.2f);
    protected static readonly Pen HairPen = new(Color.FromArgb(210, 216, 226), 0.5f);
    protected static readonly StringFormat Far = new() { Alignment = StringAlignment.Far };
    protected static readonly StringFormat Center = new() { Alignment = StringAlignment.Center };

    protected readonly LabInfo Lab;
    protected readonly Font FTitle = new("Segoe UI", 18f, FontStyle.Bold);
    protected readonly Font FHeading = new("Segoe UI", 15f, FontStyle.Bold);
    protected readonly Font FBody = new("Segoe UI", 11.5f);
    protected readonly Font FBold = new("Segoe UI", 11.5f, FontStyle.Bold);
    protected readonly Font FTitration = new("Segoe UI", 12.5f);
    protected readonly Font FTitrationBold = new("Segoe UI", 12.5f, FontStyle.Bold);
    protected readonly Font FSmall = new("Segoe UI", 9.5f);
    protected readonly Font FSmallBold = new("Segoe UI", 9.5f, FontStyle.Bold);
    protected readonly Font FItalic = new("Segoe UI", 9.5f, FontStyle.Italic);
    protected readonly Font FTiny = new("Segoe UI", 7.5f);
    protected readonly Font FTinyBold = new("Segoe UI", 7.5f, FontStyle.Bold);
    protected readonly Font FFooterDisclaimer = new("Segoe UI", 6.8f);

    /// <summary>A renderable unit of the report. <paramref name="KeepWithNext"/> keeps it on the same page as
    /// whatever follows, so a heading is never left stranded at the bottom of a page.</summary>
    protected sealed record Block(Func<Graphics, float, float> Measure, Action<Graphics, RectangleF> Draw, bool KeepWithNext = false);

    protected LabDocument(LabInfo lab, string documentName, bool thermal)
    {
        Lab = lab;
        // The thermal flag is stored on the LabInfo because the letterhead, info box, title, cell
        // and watermark code read it from there. UsePrinter reads it again later.
        lab.IsThermalDocument = thermal;
        DocumentName = documentName;
        // Use the report's own margins instead of the printer driver's default.
        PrintLayoutSettings mm = thermal ? ReportTemplates.ThermalMargins() : lab.Print.Clamp();
        // Thermal margins come from the templates. A4 margins are first clamped in place to
        // MinMm–MaxMm.
        DefaultPageSettings.Margins = mm.ToPrinterMargins();
        if (thermal) UseThermal(); else UseA4();
    }

    protected LabDocument(LabInfo lab, string documentName) : this(lab, documentName, thermal: false) { }

    /// <summary>Points the document at a specific printer (e.g. a USB receipt printer) before printing.</summary>
    public void UsePrinter(string printerName)
    {
        PrinterSettings.PrinterName = printerName;
        // Paper sizes belong to the selected printer, so the paper is chosen again after
        // switching.
        if (Lab.IsThermalDocument) UseThermal(); else UseA4();
    }

    /// <summary>Small roll paper for the thermal printers, portrait.</summary>
    private void UseThermal()
    {
        // If the printer cannot be queried or rejects the size, the driver's default paper stays
        // in place and printing goes on.
        try
        {
            // Thermal paper is smaller than the standard forms, so its size comes from the report templates.
            DefaultPageSettings.PaperSize = ReportTemplates.ThermalPaperSize();
            DefaultPageSettings.Landscape = false;
        }
        catch (InvalidPrinterException) { }
        catch (System.ComponentModel.Win32Exception) { }
        catch (ArgumentException) { }
    }

    /// <summary>A4 portrait on printers that expose it (every printer normally will); otherwise the driver's
    /// own default paper size is used and the rendering stays proportional.</summary>
    private void UseA4()
    {
        // Enumerating PaperSizes queries the driver and can throw when no valid printer is set;
        // the default paper is then kept.
        try
        {
            foreach (PaperSize size in PrinterSettings.PaperSizes)
            {
                // The first A4 entry wins; any later A4 entries from the driver are ignored.
                if (size.Kind == PaperKind.A4) { DefaultPageSettings.PaperSize = size; return; }
            }
        }
        catch (InvalidPrinterException) { }
        catch (System.ComponentModel.Win32Exception) { }
    }

    /// <summary>
    /// Empty by default, which leaves the left part of the footer blank.
    /// </summary>
    protected virtual string FooterNote => "";

    protected int PageNumber => _page;

    private List<Block> _blocks = new();
    private int _next;
    private int _page;

    /// <summary>The ordered content of this report. Built once per print run; read-only while printing.</summary>
    protected abstract List<Block> Build();

    /// <summary>Draws everything from <paramref name="y"/> down to the footer top on one page.</summary>
    protected abstract float DrawPageTop(Graphics g, RectangleF area, float y);

    /// <summary>
    /// 34 covers the footer's three rows: the rule at +6, the note and page number at +10 (14
    /// high), and the credit line at +22 (12 high).
    /// </summary>
    protected virtual float FooterHeight => 34f;

    protected override void OnBeginPrint(PrintEventArgs e)
    {
        base.OnBeginPrint(e);
        // Blocks are rebuilt and counters reset on every run, so printing after a preview starts
        // again at block 0 and page 1.
        _blocks = Build();
        _next = 0;
        _page = 0;
    }

    /// <summary>
    /// Mono's printer graphics (libgdiplus) place and size text in points while shapes stay in
    /// hundredths of an inch, so printed text lands 100/72 too far out and is clipped away from its
    /// rectangles. Drawing in points, scaled back to hundredths of an inch, keeps the two together.
    /// Mono hands the same graphics to every page, so each page first drops the last one's transforms.
    /// </summary>
    internal static void MatchPrinterUnits(Graphics g)
    {
        if (Type.GetType("Mono.Runtime") is null) return;
        g.ResetTransform();
        g.PageUnit = GraphicsUnit.Point;
        g.ScaleTransform(0.72f, 0.72f);
    }

    protected override void OnPrintPage(PrintPageEventArgs e)
    {
        base.OnPrintPage(e);
        Graphics g = e.Graphics!;
        if (!PrintController.IsPreview) MatchPrinterUnits(g);
        // On a real printer the graphics origin sits at the printer's hard margin while MarginBounds is
        // measured from the sheet edge, so shift the canvas back once before drawing. The preview draws
        // its own sheet without that offset and is left alone.
        if (!PrintController.IsPreview)
        {
            g.TranslateTransform(-e.PageSettings.HardMarginX, -e.PageSettings.HardMarginY);
        }
        // This is incremented before drawing, so the footer and PageNumber give the 1-based number
        // of the page being drawn.
        _page++;
        RectangleF area = e.MarginBounds;
        float y = DrawLetterhead(g, area);
        // The letterhead and page top run on every page, including continuation pages, before any
        // block is placed.
        float contentTop = DrawPageTop(g, area, y);
        float footerTop = area.Bottom - FooterHeight;
        // Without this, a block taller than the free area would never fit. Every page would break
        // before it and HasMorePages would stay true. Instead the block is drawn and may run into
        // the footer.
        bool placedAny = false; // the first block on a page is always drawn
        while (_next < _blocks.Count)
        {
            Block block = _blocks[_next];
            float measured = block.Measure(g, area.Width);
            float height = measured;
            // The next block's height counts only toward the fit test. A KeepWithNext block that
            // is last has nothing to join and is measured alone.
            if (block.KeepWithNext && _next + 1 < _blocks.Count)
            {
                height += _blocks[_next + 1].Measure(g, area.Width);  // keep heading with first row of table
            }
            // Breaking leaves _next on this block, so the next page starts with it.
            if (placedAny && contentTop + height > footerTop) break;
            // The block gets only its own height, and contentTop moves by measured alone; the next
            // block is measured again when its turn comes.
            block.Draw(g, new RectangleF(area.Left, contentTop, area.Width, measured));
            contentTop += measured;
            _next++;
            placedAny = true;
        }
        DrawFooter(g, new RectangleF(area.Left, footerTop, area.Width, FooterHeight));
        // The watermark is drawn after the content and footer so it lies on top. Its saved
        // graphics state still includes the hard-margin shift.
        if (LicenceRuntime.IsTrial) DrawTrialWatermark(g, e.MarginBounds);
        e.HasMorePages = _next < _blocks.Count;
    }

    /// <summary>Large translucent red diagonal text across each page while Trial / Evaluation is active.</summary>
    private void DrawTrialWatermark(Graphics g, RectangleF area)
    {
        // Save and Restore undo the centring and rotation so the transform does not outlast this
        // call.
        System.Drawing.Drawing2D.GraphicsState gs = g.Save();
        try
        {
            float cx = area.Left + area.Width / 2f;
            float cy = area.Top + area.Height / 2f;
            g.TranslateTransform(cx, cy);
            g.RotateTransform(-35f);
            // Thermal paper gets smaller text. Alpha 42 of 255 in the brush below gives about 16%
            // opacity.
            float sz = Lab.IsThermalDocument ? 16f : 38f;
            using Font wmFont = new("Segoe UI", sz, FontStyle.Bold);
            using SolidBrush wmBrush = new(Color.FromArgb(42, 180, 40, 40));
            using StringFormat sf = new()
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center,
            };
            // After translating and rotating, the origin is the centre of the margin box, and the
            // centred format puts the middle of the text there.
            g.DrawString("TRIAL / EVALUATION COPY", wmFont, wmBrush, 0f, 0f, sf);
        }
        finally { g.Restore(gs); }
    }

    /// <summary>Draws the lab identity block from <see cref="LabInfo"/>. Leaves empty lines out.</summary>
    private float DrawLetterhead(Graphics g, RectangleF area)
    {
        if (Lab.UsePrePrintedPaper)
        {
            // Pre-printed stationery already carries the letterhead; content starts at the top margin.
            return area.Top;
        }

        // Logo slots are square: 36 on thermal, 80 for the modern layout, 96 otherwise.
        float logoSize = Lab.IsThermalDocument ? 36f : Lab.IsModernReport ? 80f : 96f;
        float textTop = area.Top;
        float textLeft = area.Left;
        if (Lab.Logo is not null)
        {
            RectangleF rect = new(area.Left, textTop, logoSize, logoSize);
            g.DrawImage(Lab.Logo, Imaging.Fit(Lab.Logo, rect));
            // Text starts after the logo plus a 6 or 14 gap. A right logo narrows the text the
            // same way below.
            textLeft += logoSize + (Lab.IsThermalDocument ? 6 : 14);
        }
        float textRight = area.Right;
        if (Lab.LogoRight is not null)
        {
            RectangleF rightRect = new(area.Right - logoSize, textTop, logoSize, logoSize);
            g.DrawImage(Lab.LogoRight, Imaging.Fit(Lab.LogoRight, rightRect, alignRight: true));
            textRight -= logoSize + (Lab.IsThermalDocument ? 6 : 14);
        }
        float textWidth = textRight - textLeft;
        // With a logo on A4 the text starts 3 below the top; otherwise it starts 3 above it.
        float y = (Lab.Logo is not null || Lab.LogoRight is not null) && !Lab.IsThermalDocument
            ? textTop + 3f
            : textTop - 3f;
        Font nameFont = Lab.IsThermalDocument ? FHeading : FTitle;
        y += DrawWrapped(g, Lab.Name, nameFont, NavyBrush, textLeft, y, textWidth);
        if (Lab.Tagline.Length > 0)
        {
            y += DrawWrapped(g, Lab.Tagline, FItalic, MutedBrush, textLeft, y, textWidth);
        }
        if (Lab.Address.Length > 0)
        {
            y += DrawWrapped(g, Lab.Address, FSmall, TextBrush, textLeft, y, textWidth);
        }
        // A leading "Phone:" is stripped from each number so the merged line carries the label
        // once. Example: "Phone: 0123" and "0456" become "Phone: 0123, 0456".
        string p1 = Lab.Phone.Trim();
        string p2 = Lab.Phone2.Trim();
        if (p1.StartsWith("Phone:", StringComparison.OrdinalIgnoreCase))
        {
            p1 = p1["Phone:".Length..].Trim();
        }

        if (p2.StartsWith("Phone:", StringComparison.OrdinalIgnoreCase))
        {
            p2 = p2["Phone:".Length..].Trim();
        }

        string phones = string.IsNullOrEmpty(p1) && string.IsNullOrEmpty(p2) ? ""
            : string.IsNullOrEmpty(p1) ? p2
            : string.IsNullOrEmpty(p2) ? p1
            : p1 + ", " + p2;
        if (phones.Length > 0)
        {
            // Merged numbers that already start with Phone or Tel are not prefixed again.
            string phoneLine = phones.StartsWith("Phone", StringComparison.OrdinalIgnoreCase)
                || phones.StartsWith("Tel", StringComparison.OrdinalIgnoreCase)
                ? phones
                : "Phone: " + phones;
            y += DrawWrapped(g, phoneLine, FSmall, TextBrush, textLeft, y, textWidth);
        }
        // Prefixed returns empty for an empty value and Join drops empty parts, so a lab with only
        // an email gets no stray separator.
        string contact = Join(Lab.IsThermalDocument ? " | " : "   |   ", Prefixed("Email: ", Lab.Email), Prefixed("Web: ", Lab.Website));
        if (contact.Length > 0)
        {
            y += DrawWrapped(g, contact, FSmall, TextBrush, textLeft, y, textWidth);
        }
        // Licence and tax numbers are left off thermal slips.
        if (!Lab.IsThermalDocument)
        {
            string registration = Join("   |   ", Prefixed("Lic / Reg No: ", Lab.License), Prefixed("Tax ID: ", Lab.TaxId));
            if (registration.Length > 0)
            {
                y += DrawWrapped(g, registration, FSmall, MutedBrush, textLeft, y, textWidth);
            }
        }
        // Without a logo this is textTop, so the rule follows the text alone. With a logo, the
        // rule clears the logo even when the text is shorter.
        float logoBottom = Math.Max(
            Lab.Logo is not null ? area.Top + logoSize : textTop,
            Lab.LogoRight is not null ? area.Top + logoSize : textTop);
        float lineY = Math.Max(y, logoBottom) + (Lab.IsThermalDocument ? 4 : 8);
        using Pen headRulePen = new Pen(Navy, Lab.IsModernReport || Lab.IsThermalDocument ? 1f : 1.2f);
        // A double rule 3 apart; content starts 5 (thermal) or 10 below the second line.
        g.DrawLine(headRulePen, area.Left, lineY, area.Right, lineY);
        g.DrawLine(headRulePen, area.Left, lineY + 3f, area.Right, lineY + 3f);
        return lineY + 3f + (Lab.IsThermalDocument ? 5 : 10);
    }

    protected virtual void DrawFooter(Graphics g, RectangleF area)
    {
        const float pageNumberWidth = 60f;
        // On pre-printed stationery only the page number is printed; the rule, note and credit
        // line are skipped.
        if (Lab.UsePrePrintedPaper)
        {
            g.DrawString($"Page {_page}", FSmall, MutedBrush, new RectangleF(area.Right - pageNumberWidth, area.Top + 10f, pageNumberWidth, 14f), Far);
            return;
        }
        g.DrawLine(HairPen, area.Left, area.Top + 6f, area.Right, area.Top + 6f);
        // The note's width excludes the 60-wide page-number slot, so the two do not overlap.
        g.DrawString(FooterNote, FSmall, MutedBrush, new RectangleF(area.Left, area.Top + 10f, area.Width - pageNumberWidth, 14f));
        g.DrawString($"Page {_page}", FSmall, MutedBrush, new RectangleF(area.Right - pageNumberWidth, area.Top + 10f, pageNumberWidth, 14f), Far);
        g.DrawString("Powered by: CyneDex-labvendor.example", FSmall, MutedBrush, new RectangleF(area.Left, area.Top + 22f, area.Width, 12f), Center);
    }

    /// <summary>Draws multi-line text starting at (x, y) and returns how much height it used.</summary>
    protected static float DrawWrapped(Graphics g, string text, Font font, Brush brush, float x, float y, float width)
    {
        // Width is truncated to whole units for measuring. The draw rectangle gets 1 extra unit of
        // height, but only the measured height is returned.
        SizeF size = g.MeasureString(text, font, (int)width);
        g.DrawString(text, font, brush, new RectangleF(x, y, width, size.Height + 1f));
        return size.Height;
    }

    /// <summary>Reports keep the original navy heading; bills override this with a plain heading.</summary>
    protected virtual bool IsBillDocument => false;

    /// <summary>Draws a centred section title and returns the next free y (heading height reserved for pagination).</summary>
    protected float DrawTitle(Graphics g, RectangleF area, float y, string title)
    {
        // Bills use the body font and thermal slips the bold body font. The advance is fixed at 36
        // (18 on thermal), whatever the title's rendered height.
        Font headingFont = IsBillDocument ? FBody : (Lab.IsThermalDocument ? FBold : FHeading);
        g.DrawString(title, headingFont, NavyBrush, new RectangleF(area.Left, y, area.Width, 22f), Center);
        return y + (Lab.IsThermalDocument ? 18 : 36);
    }

    /// <summary>Draws the two-column information panel of a document, with an optional verification QR code
    /// or Code 128 barcode beside it, and returns the next free y.</summary>
    protected float DrawInfoBox(Graphics g, RectangleF area, float y, (string Label, string Value)[] left, (string Label, string Value)[] right, string? qrPayload = null, string? barcode = null)
    {
        // Thermal slips list all pairs in a single column without QR code or barcode.
        if (Lab.IsThermalDocument)
        {
            (string Label, string Value)[] rows = left.Concat(right).ToArray();
            // This adds 4 units of padding above and below the 15-unit rows: six rows give 6 × 15
            // + 8 = 98.
            RectangleF box = new(area.Left, y, area.Width, rows.Length * 15f + 8f);
            g.DrawRectangle(HairPen, box.X, box.Y, box.Width, box.Height);
            // Values start after the widest label. With no rows, the label width is just the
            // 2-unit pad.
            float labelWidth = MathF.Ceiling(rows.Length == 0 ? 0f : rows.Max(p => g.MeasureString(p.Label + ":", FSmall).Width)) + 2f;
            float valueX = area.Left + 4f + labelWidth + 3f;
            // Values get at least 120 units, even when the paper leaves less.
            float valueWidth = Math.Max(120f, area.Right - valueX - 4f);
            using StringFormat format = (StringFormat)StringFormat.GenericDefault.Clone();
            // No wrapping, so a long value stays on its own row instead of drawing over the next
            // one.
            format.FormatFlags |= StringFormatFlags.NoWrap;
            for (int i = 0; i < rows.Length; i++)
            {
                float rowY = y + 4f + (i * 15f);
                g.DrawString(rows[i].Label + ":", FSmall, TextBrush, area.Left + 4f, rowY);
                g.DrawString(rows[i].Value, IsBillDocument ? FSmall : FSmallBold, TextBrush, new RectangleF(valueX, rowY, valueWidth, 17f), format);
            }
            return box.Bottom + 8f;
        }
        float rowH = Lab.IsModernReport ? 18f : 19.5f;
        float pairLabelWidth = Lab.IsModernReport ? 84f : 88f;
        float padX = 6f;
        // The height fits the longer column plus 6 padding top and bottom: 5 classic rows give 5 ×
        // 19.5 + 12 = 109.5.
        float boxH = Math.Max(left.Length, right.Length) * rowH + padX * 2f;
        // A QR code takes precedence over the barcode; without either the box runs full width.
        bool showLegacyQr = !string.IsNullOrWhiteSpace(qrPayload) && !Lab.IsThermalDocument;
        bool showBarcode = !showLegacyQr && !string.IsNullOrWhiteSpace(barcode) && !Lab.IsThermalDocument;
        // The QR slot is a square 4 narrower than the box height, and a barcode gets a fixed 145.
        // Either adds an 8 gap, and the info box shrinks by both.
        float sideSlotSize = showLegacyQr ? boxH - 4f : showBarcode ? 145f : 0f;
        float sideSlotGap = showLegacyQr || showBarcode ? 8f : 0f;
        float width = area.Width - sideSlotSize - sideSlotGap;
        RectangleF infoBox = new(area.Left, y, width, boxH);
        if (!Lab.IsModernReport)
        {
            g.FillRectangle(BoxBrush, infoBox);
        }
        g.DrawRectangle(HairPen, infoBox.X, infoBox.Y, infoBox.Width, infoBox.Height);
        // Each column takes half of the shrunken width, so both stay clear of the QR or barcode
        // slot.
        float half = width / 2f;
        DrawPairs(left, area.Left + padX);
        DrawPairs(right, area.Left + half + padX);
        if (showLegacyQr)
        {
            RectangleF qrBox = new(area.Right - sideSlotSize, y, sideSlotSize, boxH);
            if (!Lab.IsModernReport) g.FillRectangle(BoxBrush, qrBox);
            g.DrawRectangle(HairPen, qrBox.X, qrBox.Y, qrBox.Width, qrBox.Height);
            // qrPayload is non-null here because showLegacyQr required it to be non-blank.
            QrCodeRenderer.Draw(g, qrBox, qrPayload!, FSmallBold, NavyBrush);
        }
        else if (showBarcode)
        {
            RectangleF barcodeBox = new(area.Right - sideSlotSize, y, sideSlotSize, boxH);
            if (!Lab.IsModernReport) g.FillRectangle(BoxBrush, barcodeBox);
            g.DrawRectangle(HairPen, barcodeBox.X, barcodeBox.Y, barcodeBox.Width, barcodeBox.Height);
            Barcode128.Draw(g, barcodeBox, barcode!, FSmallBold, NavyBrush, TextBrush);
        }
        // Space below the box is 28 on modern reports and 34 on classic ones.
        return infoBox.Bottom + (Lab.IsModernReport ? 28 : 34);

        void DrawPairs((string Label, string Value)[] pairs, float x)
        {
            for (int i = 0; i < pairs.Length; i++)
            {
                // Rows start below the 6-unit padding. Each value fills the rest of its half
                // column after the label, less padding on both sides.
                float rowY = y + padX + i * rowH;
                g.DrawString(pairs[i].Label, FSmall, MutedBrush, x, rowY + 2f);
                RectangleF valueRect = new(x + pairLabelWidth, rowY, half - pairLabelWidth - (padX * 2f), rowH + 1f);
                using StringFormat format = new() { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
                // On reports the first value of each column is bold, while bills keep every value
                // regular. Long values end in an ellipsis instead of wrapping.
                g.DrawString(pairs[i].Value, i == 0 && !IsBillDocument ? FBold : FBody, TextBrush, valueRect, format);
            }
        }
    }

    /// <summary>Column header strip for a results pane; each item is (title, fromX, toX, rightAligned).</summary>
    protected float DrawColumnHeads(Graphics g, RectangleF area, float y, (string Title, float From, float To, bool Right)[] columns)
    {
        // Modern and thermal layouts underline the headings with a hairline; classic reports keep the navy band.
        if (Lab.IsModernReport || Lab.IsThermalDocument)
        {
            g.DrawLine(HairPen, area.Left, y + 20f, area.Right, y + 20f);
        }
        else
        {
            // The classic band is 20 high. Titles sit 4 below its top, and the call returns 8
            // below the band.
            g.FillRectangle(BandBrush, area.Left, y, area.Width, 20f);
        }
        foreach ((string title, float from, float to, bool right) in columns)
        {
            g.DrawString(
                title,
                IsBillDocument ? FSmall : FSmallBold,
                NavyBrush,
                Cell(area, y + 4f, 20f, from, to),
                right ? Far : StringFormat.GenericDefault);
        }
        return y + 28f;
    }

    protected RectangleF Cell(RectangleF area, float y, float height, float from, float to)
    {
        float inset = Lab.IsThermalDocument ? 2f : 5f;
        // from and to are fractions of the area width. Example: from 0.5 to 1 on a 700-wide area
        // gives x = Left + 355 and a width of 340 after the 5-unit inset on each side.
        return new RectangleF(area.Left + (area.Width * from) + inset, y, (area.Width * (to - from)) - (inset * 2f), height);
    }

    protected static string Prefixed(string prefix, string value) => value.Length > 0 ? prefix + value : "";

    protected static string Join(string separator, params string[] parts) =>
        string.Join(separator, parts.Where(part => part.Length > 0));

    /// <summary>A totals panel on the right 48% of the width: one 19-unit row per entry, bold rows
    /// on a band.</summary>
    protected Block TotalsBlock(IReadOnlyList<(string Label, string Value, bool Bold)> rows)
    {
        // The height is 19 per row plus 16 of padding. Six rows give 130 and five rows give 111.
        var h = rows.Count * 19f + 16f;
        return new Block((_, _) => h, (g, r) =>
        {
            // Totals fill the right 48% of the width and leave the left side blank.
            var x = r.Left + r.Width * 0.52f;
            var y = r.Top + 6f;
            foreach (var (label, value, bold) in rows)
            {
                var rr = new RectangleF(x, y, r.Right - x, 19f);
                if (bold) g.FillRectangle(BandBrush, rr);
                var inner = new RectangleF(rr.Left + 6, rr.Top + 2.5f, rr.Width - 12, 19f);
                g.DrawString(label, bold ? FBold : FBody, bold ? NavyBrush : TextBrush, inner);
                g.DrawString(value, bold ? FBold : FBody, bold ? NavyBrush : TextBrush, inner, Far);
                y += 19f;
            }
        });
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Fonts are per instance and released here; the shared static brushes and pens are
            // not.
            foreach (Font font in new[] { FTitle, FHeading, FBody, FBold, FTitration, FTitrationBold, FSmall, FSmallBold, FItalic, FTiny, FTinyBold, FFooterDisclaimer })
            {
                font.Dispose();
            }
            // The document disposes the LabInfo it was given, so that LabInfo must not be used
            // after this document is disposed.
            Lab.Dispose();
        }
        base.Dispose(disposing);
    }
}
