/*
 * Provides two WinForms controls for printed output. PreviewForm builds a LabDocument from a
 * factory delegate and shows it in a PrintPreviewControl. It rebuilds that document when the
 * template selection changes. Print and PDF export each build a fresh document from the same
 * factory, dispose it afterwards, and route printer errors through Output. The form owns the
 * preview document and disposes it when it is replaced or when the form is disposed.
 * PrintLayoutPreview draws a scaled A4 sketch of the margins and zones from clamped
 * PrintLayoutSettings, repainting whenever Show is called.
 */
using System.Drawing.Drawing2D;
using System.Drawing;
using System.Drawing.Printing;

using Belvirel.Printing;

namespace Belvirel.UI;

/// <summary>
/// Shows a document in print preview with page zoom, direct printing and PDF export.
/// </summary>
internal sealed class PreviewForm: Form
{
	/// <summary>
	/// Replaced by AttachPreview on every reload; the toolbar lambdas read this field at click
	/// time, so they always act on the current control.
	/// </summary>
	private PrintPreviewControl _preview = null!;

	/// <summary>
	/// Called once for the first preview, again on each template change, and once per print or PDF
	/// save; each result is disposed on its own, so every call must return a new document.
	/// </summary>
	private readonly Func<LabDocument> _createDocument;

	private readonly string _title;

	private readonly Panel _body = new() { Dock = DockStyle.Fill };

	private LabDocument _previewDocument = null!;

	/// <summary>
	/// Counts PrintPage events raised while the preview renders the document; "Page &gt;" uses it
	/// as its upper bound.
	/// </summary>
	private int _pageCount;

	public PreviewForm(string title, Func<LabDocument> createDocument)
		: this(title, createDocument, false, null, 0, null) { }

	public PreviewForm(string title, Func<LabDocument> createDocument, bool isReport, IReadOnlyList<string>? templateLabels,
		int selectedTemplateIndex, Action<int>? onTemplateChanged)
	{
		_title = title;
		_createDocument = createDocument;
		Text = (isReport ? "Lab Report Preview — " : "Bill Preview — ") + title;
		Font = Theme.Regular;
		ClientSize = new Size(920, 740);
		MinimumSize = new Size(640, 480);
		StartPosition = FormStartPosition.CenterParent;
		ShowInTaskbar = false;
		KeyPreview = true;

		WindowChrome.ApplyDialog(this, true);
		HandleCreated += (_, _) => WindowChrome.TryApplyDarkTitleBar(this, false);
		// The taller header fits the title (24 px), the template caption (20 px) and the combo box
		// (28 px), plus 14 px of vertical padding: 24 + 20 + 28 + 14 = 86.
		var header = new Panel { Dock = DockStyle.Top, Height = templateLabels != null && templateLabels.Count > 0 ? 86 : 42, Padding = new Padding(12, 8, 12, 6), BackColor = Theme.Card };
		var top = 0;
		header.Controls.Add(new Label
		{
			Text = (isReport ? "Pathology Report Ready — " : "Bill / Receipt Ready — ") + title,
			Left = 0,
			Top = top,
			Width = 880,
			Height = 22,
			Font = Theme.Bold,
			ForeColor = Theme.Nav,
			UseMnemonic = false
		});
		top += 24;
		if (templateLabels != null && templateLabels.Count > 0)
		{
			header.Controls.Add(new Label
			{
				Text = "Format Template Selection:",
				Left = 0,
				Top = top,
				Width = 220,
				Height = 20,
				ForeColor = Theme.Muted,
				UseMnemonic = false
			});
			top += 20;
			var templateBox = new ComboBox
			{
				DropDownStyle = ComboBoxStyle.DropDownList,
				Left = 0,
				Top = top,
				Width = 520,
				Height = 28
			};
			foreach (var label in templateLabels) templateBox.Items.Add(label);
			// Keeps the start index valid, so 5 with three labels selects 2 and -1 selects 0.
			templateBox.SelectedIndex = Math.Clamp(selectedTemplateIndex, 0, Math.Max(0, templateBox.Items.Count - 1));
			templateBox.SelectedIndexChanged += (_, _) =>
			{
				// Without a callback nothing reloads, so the preview keeps the previous template
				// even though the combo box shows the new choice.
				if (templateBox.SelectedIndex < 0 || onTemplateChanged is null) return;
				onTemplateChanged(templateBox.SelectedIndex);
				ReloadPreview();
			};
			header.Controls.Add(templateBox);
		}

		// "Page >" stops at the last rendered page, so with three pages StartPage never passes 2,
		// and with zero counted pages it stays at 0.
		var bar = Ui.Bar(
			Ui.Btn(isReport ? "Open PDF Report" : "Open PDF Bill", Kind.Primary, SavePdf),
			Ui.Btn("Print Direct", Kind.Secondary, Print),
			Ui.Btn("Fit Page", Kind.Secondary, () => { _preview.AutoZoom = true; }),
			Ui.Btn("Zoom +", Kind.Secondary, () => Zoom(1.25)),
			Ui.Btn("Zoom -", Kind.Secondary, () => Zoom(0.8)),
			Ui.Btn("< Page", Kind.Secondary, () => { _preview.StartPage = Math.Max(0, _preview.StartPage - 1); }),
			Ui.Btn("Page >", Kind.Secondary, () => { _preview.StartPage = Math.Min(Math.Max(0, _pageCount - 1), _preview.StartPage + 1); }),
			Ui.Btn("Close", Kind.Secondary, Close));
		bar.Height = 46;
		bar.Dock = DockStyle.Top;
		header.Dock = DockStyle.Top;
		// WinForms docks the most recently added control first, so adding the header last puts it
		// at the very top, the bar below it, and the body filling the rest.
		Controls.Add(_body);
		Controls.Add(bar);
		Controls.Add(header);
		// Unlike ReloadPreview, a factory failure here is not caught and propagates out of the
		// constructor.
		AttachPreview(createDocument());
		KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
	}

	private void AttachPreview(LabDocument document)
	{
		// The null-conditional call covers the first attach, when the field is still null.
		_previewDocument?.Dispose();
		_body.Controls.Clear();
		_previewDocument = document;
		_pageCount = 0;
		// Resetting on BeginPrint keeps repeated renders of the same document, such as after a
		// resize, from adding to an earlier count.
		_previewDocument.BeginPrint += (_, _) => _pageCount = 0;
		_previewDocument.PrintPage += (_, _) => _pageCount++;
		_preview = new PrintPreviewControl
		{
			Dock = DockStyle.Fill,
			Document = _previewDocument,
			AutoZoom = true,
			UseAntiAlias = true,
			BackColor = Color.FromArgb(120, 130, 145),
		};
		_body.Controls.Add(_preview);
	}

	private void ReloadPreview()
	{
		// If the factory throws, AttachPreview is never reached, so the previous preview stays on
		// screen.
		try { AttachPreview(_createDocument()); }
		catch (Exception ex) { Ui.Warn(this, "Could not rebuild the preview:\n\n" + ex.Message); }
	}

	private void Zoom(double factor)
	{
		_preview.AutoZoom = false;
		// 1.25 and 0.8 are reciprocals, so one step in followed by one step out restores the zoom;
		// from 3.5, one step in gives 4.375, which is clamped to 4.0.
		_preview.Zoom = Math.Clamp(_preview.Zoom * factor, 0.25, 4.0);
	}

	private void Print()
	{
		// A separate document keeps printing from firing the preview's page-count handlers, and
		// disposing it leaves the preview untouched.
		using var document = _createDocument();
		using var dialog = new PrintDialog { Document = document, UseEXDialog = true };
		if (dialog.ShowDialog(this) != DialogResult.OK) return;
		Output(() => document.Print());
	}

	private void SavePdf()
	{
		if (!PdfExport.Available)
		{
			Ui.Warn(this, "The \"Microsoft Print to PDF\" printer is not installed on this computer.\n\nTurn it on under Windows Features, or use Print and choose another PDF printer.");
			return;
		}
		using var dialog = new SaveFileDialog
		{
			Title = "Save as PDF",
			Filter = "PDF document (*.pdf)|*.pdf",
			FileName = string.Join("_", _title.Split(Path.GetInvalidFileNameChars())) + ".pdf",
		};
		if (dialog.ShowDialog(this) != DialogResult.OK) return;
		using var document = _createDocument();
		// The confirmation appears only when Output reports success.
		if (Output(() => PdfExport.Save(document, dialog.FileName)))
			Ui.Info(this, "Saved:\n" + dialog.FileName);
	}

	private bool Output(Action print)
	{
		// Only these three exception types are reported; any other exception propagates to the
		// caller.
		try { print(); return true; }
		catch (Exception ex) when (ex is InvalidPrinterException or System.ComponentModel.Win32Exception or IOException)
		{
			Ui.Warn(this, "The document could not be printed:\n\n" + ex.Message);
			return false;
		}
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing) _previewDocument?.Dispose();
		base.Dispose(disposing);
	}
}

/// <summary>Draws a small A4 page showing where the print layout places text, reserved zones and margins.</summary>
internal sealed class PrintLayoutPreview: Control
{
	/// <summary>
	/// Used until the first Show call, so the control paints letterhead-mode defaults from the
	/// start.
	/// </summary>
	private PrintLayoutSettings _settings = PrintLayoutSettings.DefaultsFor(ReportPaperMode.SoftwareLetterhead);

	public PrintLayoutPreview()
	{
		DoubleBuffered = true;
		MinimumSize = new Size(160, 220);
		Size = new Size(170, 240);
		SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
	}

	public void Show(PrintLayoutSettings settings)
	{
		// Settings are clamped before they are stored, so OnPaint never sees out-of-range margins;
		// Invalidate queues the repaint.
		_settings = settings.Clamp();
		Invalidate();
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		var g = e.Graphics;
		g.Clear(Theme.Card);
		var pageH = Height - 16;
		// A4 in millimetres: 210 × 297.
		float Scale(int mm) => pageH * (mm / 297f);

		// 1.414 approximates 297/210. With Height 240, pageH is 224 and pageW is 158; if Width is
		// 170, the cap of 154 applies, so pageW becomes 154 and pageH becomes 217.
		var pageW = (int)(pageH / 1.414f);
		if (pageW > Width - 16) { pageW = Width - 16; pageH = (int)(pageW * 1.414f); }
		var rect = new Rectangle((Width - pageW) / 2, (Height - pageH) / 2, pageW, pageH);
		using (var fill = new SolidBrush(Color.White)) g.FillRectangle(fill, rect);
		using (var border = new Pen(Theme.Border)) g.DrawRectangle(border, rect);

		// Scale captures pageH as a variable, so it sees the value narrowed on the line above;
		// with pageH 217, TopMm 20 gives about 14.6 px.
		var top = Scale(_settings.TopMm);
		var bottom = Scale(_settings.BottomMm);
		var left = Scale(_settings.LeftMm);
		var right = Scale(_settings.RightMm);
		var content = RectangleF.FromLTRB(rect.Left + left, rect.Top + top, rect.Right - right, rect.Bottom - bottom);

		if (_settings.Mode == ReportPaperMode.PrePrintedStationery)
		{
			// The pre-printed header/footer live outside the page margins, so the blocks show just above and below the text area.
			using var headerZoneBrush = new SolidBrush(Color.FromArgb(220, 230, 240));
			using var footerZoneBrush = new SolidBrush(Color.FromArgb(220, 230, 240));
			// Math.Max keeps each zone at least 2 px tall, so it stays visible when a margin is
			// near zero.
			g.FillRectangle(headerZoneBrush, rect.Left + 1, rect.Top + 1, rect.Width - 2, Math.Max(2, top - 1));
			g.FillRectangle(footerZoneBrush, rect.Left + 1, rect.Bottom - bottom, rect.Width - 2, Math.Max(2, bottom - 1));
			TextRenderer.DrawText(g, "Pre-printed header", Theme.Small, new Rectangle(rect.Left, rect.Top, rect.Width, (int)Math.Max(14, top)), Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
			TextRenderer.DrawText(g, "Pre-printed footer", Theme.Small, new Rectangle(rect.Left, (int)(rect.Bottom - bottom), rect.Width, (int)Math.Max(14, bottom)), Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
		}
		else
		{
			using var band = new SolidBrush(Color.FromArgb(230, 240, 250));
			// The band is capped at 28 px or 18% of the content height, whichever is smaller, so
			// short content areas are not swallowed by it.
			g.FillRectangle(band, content.Left, content.Top, content.Width, Math.Min(28, content.Height * 0.18f));
			TextRenderer.DrawText(g, "Software letterhead", Theme.Small, new Rectangle((int)content.Left, (int)content.Top, (int)content.Width, 20), Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
		}

		// Alpha 40 gives a translucent tint, so the fills drawn beneath stay visible through the
		// content rectangle.
		using (var content_fill = new SolidBrush(Color.FromArgb(40, Theme.Primary))) g.FillRectangle(content_fill, content);
		using (var content_border = new Pen(Theme.Primary)) g.DrawRectangle(content_border, content.X, content.Y, content.Width, content.Height);
		var label = _settings.Mode == ReportPaperMode.PrePrintedStationery ? "Patient + results\n+ signatory / branding" : "Patient + results\n+ letterhead + footer";
		TextRenderer.DrawText(g, label, Theme.SmallBold, Rectangle.Round(content), Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
	}
}
