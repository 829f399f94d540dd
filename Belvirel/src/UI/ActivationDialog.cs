/*
 * Lets the user install a licence in one of three ways: starting a local trial, pasting licence
 * text, or loading that text from a file. The trial button calls StartTrial. Both Activate buttons
 * and the file picker all lead into ApplyLicence, which passes the text to the shared
 * LicenseStore. When the result is usable, the code sets DialogResult to OK, which closes the
 * modal dialog so the caller can treat the machine as licensed.
 */
using Belvirel.Licensing;

namespace Belvirel.UI;

/// <summary>Licence installation: a local trial, a pasted licence code or a .apmdxlic file.</summary>
internal sealed class ActivationDialog : DialogBase
{
    private readonly LicenseStore _store;
    private readonly TextBox _labName;
    private readonly TextBox _request;
    private readonly TextBox _licence;
    private readonly Label _status;

    /// <summary>
    /// The optional reason replaces the default introduction in the status label, so a caller can
    /// explain why the dialog opened.
    /// </summary>
    public ActivationDialog(LicenseStore store, string? reason = null) : base("CyneDex - Activate", 620, 640, owner: false)
    {
        _labName = new TextBox { PlaceholderText = "Laboratory name (optional)", Dock = DockStyle.Top, Height = 28 };
        _request = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 9F), Height = 90 };
        _licence = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 9F), Height = 100,
            PlaceholderText = "For paid plans only: paste the Professional licence from your supplier…" };
        _status = new Label { AutoSize = false, Height = 52, UseMnemonic = false, ForeColor = Theme.Muted, Dock = DockStyle.Top };
        _store = store;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        WindowChrome.ApplyDialog(this);

        // The request text comes from the store and is read-only; the Copy Request button puts
        // this same text on the clipboard.
        _request.Text = store.ActivationRequest();
        _status.Text = string.IsNullOrWhiteSpace(reason) ? "Start a free 1-day trial with full Professional features — no activation key needed. Paid Monthly / 3-Month / 6-Month / Annual / Lifetime plans require a supplier licence key."
            : reason;

        var trialPanel = new Panel { Dock = DockStyle.Top, Height = 100, Padding = new Padding(0, 4, 0, 8) };
        var trialLabel = new Label { Text = "Free 1-day trial", AutoSize = true, Font = Theme.Bold, ForeColor = Theme.Nav, Dock = DockStyle.Top, Height = 22, UseMnemonic = false };
        var trialBtn = Ui.Btn("Start 1-day free trial", Kind.Primary, StartTrial);
        trialBtn.Dock = DockStyle.Top;
        trialBtn.Height = 36;
        // Top-docked controls added later sit above earlier ones, so the panel shows the heading
        // first, then the laboratory name box, then the trial button.
        trialPanel.Controls.Add(trialBtn);
        trialPanel.Controls.Add(_labName);
        trialPanel.Controls.Add(trialLabel);

        var licLabel = new Label { Text = "Paid Professional licence (requires key)", AutoSize = true, Font = Theme.Bold, ForeColor = Theme.Text, Dock = DockStyle.Top, Height = 22,
            Margin = new Padding(0, 12, 0, 0), UseMnemonic = false };
        var grid = new FormGrid(120);
        grid.Add("Device ID", new Label { Text = Cynedex.Licensing.DeviceFingerprint.Format(store.Fingerprint), AutoSize = true, UseMnemonic = false, Font = Theme.Bold, ForeColor = Theme.Nav }, full: false);
        grid.Add("Request", _request, full: true);
        grid.Add("Licence", _licence, full: true);

        var installPanel = new Panel { Dock = DockStyle.Top, Height = 48, Padding = new Padding(120, 8, 0, 0), BackColor = Color.Transparent };
        var installBtn = Ui.Btn("Activate", Kind.Primary, ApplyLicence);
        installBtn.Dock = DockStyle.Right;
        installBtn.Width = 160;
        installBtn.Height = 36;
        installBtn.TabIndex = 0;
        installPanel.Controls.Add(installBtn);

        Ui.Stack(Body, _status, trialPanel, licLabel,
            new Label { Text = "Purchase or upgrade at https://vendor.example/laboratory — then import the signed licence they return.", Dock = DockStyle.Top, Height = 36,
            UseMnemonic = false, ForeColor = Theme.Muted },
            grid, installPanel);

        // The footer Activate button is the AcceptButton, so Enter runs ApplyLicence even though
        // the body has its own Activate button too.
        AcceptButton = AddButton("Activate", Kind.Primary, ApplyLicence);

        AddCancel("Exit");
        AddButton("Copy Request", Kind.Secondary, () =>
        {
            try { Clipboard.SetText(_request.Text); Ui.Info(this, "Activation request copied."); }
            catch { Ui.Warn(this, "Could not copy to the clipboard."); }
        });
        AddButton("Open Licence File…", Kind.Secondary, OpenFile);
        AddButton("Trial Status…", Kind.Secondary, () =>
        {
            using var d = new TrialStatusDialog(_store);
            // If the trial status dialog ends with OK, this dialog also closes with OK, just as if
            // a licence had been applied here.
            if (d.ShowDialog(this) == DialogResult.OK) { DialogResult = DialogResult.OK; Close(); }
        });
    }

    private void StartTrial()
    {
        // The laboratory name box is optional, so the text passed here may be empty.
        var c = _store.StartLocalTrial(_labName.Text);
        // An unusable result keeps the dialog open and shows the store's message, so the user can
        // try the licence route instead.
        if (!c.IsUsable) { Ui.Warn(this, c.Message); return; }
        Ui.Info(this, "1-day free trial started.\n\n" + c.Message + "\n\nNo activation key is required for the trial. When you upgrade to a paid plan, import a Professional licence key.");
        DialogResult = DialogResult.OK;
    }

    private void OpenFile()
    {
        using var d = new OpenFileDialog { Title = "Open CyneDex Professional licence", Filter = "CyneDex licence (*.apmdxlic)|*.apmdxlic|All files (*.*)|*.*" };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        // The file contents replace the licence box text and are installed at once, so a chosen
        // file needs no separate Activate click; if the read fails, the box is left unchanged.
        try { _licence.Text = File.ReadAllText(d.FileName); ApplyLicence(); }
        catch (Exception ex) { Ui.Warn(this, "Could not read that file.\n\n" + ex.Message); }
    }

    private void ApplyLicence()
    {
        // Blank or whitespace-only text never reaches Install; the warning points the user to the
        // trial instead.
        if (string.IsNullOrWhiteSpace(_licence.Text))
        {
            Ui.Warn(this, "Paste a Professional licence key from your supplier, or click “Start 1-day free trial” above.");
            return;
        }

        var result = _store.Install(_licence.Text);
        // On failure the pasted text stays in the box so the user can correct it and retry.
        if (!result.IsUsable) { Ui.Warn(this, result.Message); return; }
        Ui.Info(this, "Licence activated.\n\n" + result.Message);
        DialogResult = DialogResult.OK;
    }
}
