namespace Belvirel.UI;

/// <summary>
/// The common dialog frame: a themed window with a padded <see cref="Body"/> for the content and
/// a button bar along the bottom filled by <see cref="AddButton"/> and <see cref="AddCancel"/>.
/// Body and the bar are created on first use, so a dialog that lays out its own controls gets
/// neither.
/// </summary>
internal abstract class DialogBase : Form
{
    private readonly bool _showButtonBar;
    private Panel? _body;
    private FlowLayoutPanel? _buttons;

    /// <summary>A large resizable window for dialogs that build their own layout.</summary>
    protected DialogBase()
        : this("", 1180, 760, resizable: true)
    {
    }

    /// <summary>
    /// A dialog whose client area is <paramref name="width"/> by <paramref name="height"/>.
    /// <paramref name="resizable"/> (or <paramref name="allowResize"/>) lets the user resize it;
    /// <paramref name="maximize"/> also offers the maximize button. Without
    /// <paramref name="showButtonBar"/> the buttons sit on the body background with no band or
    /// divider. An <paramref name="owner"/> dialog opens centred on the window that shows it and
    /// stays out of the taskbar; otherwise it opens centred on the screen with a taskbar entry.
    /// </summary>
    protected DialogBase(string title, int width = 560, int height = 460, bool resizable = false, bool maximize = false,
        bool showButtonBar = true, bool owner = true, bool allowResize = false)
    {
        _showButtonBar = showButtonBar;
        var sizable = resizable || allowResize || maximize;

        Text = title;
        Font = Theme.Regular;
        BackColor = Theme.Card;
        ForeColor = Theme.Text;
        Icon = AppIcon.Current;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = sizable ? FormBorderStyle.Sizable : FormBorderStyle.FixedDialog;
        MaximizeBox = maximize || sizable;
        MinimizeBox = false;
        ShowInTaskbar = !owner;
        StartPosition = owner ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
        KeyPreview = true;
        ClientSize = new Size(width, height);
        if (sizable)
            MinimumSize = SizeFromClientSize(new Size(Math.Min(width, 420), Math.Min(height, 300)));
    }

    /// <summary>The padded content area, filling the space above the button bar.</summary>
    public Panel Body
    {
        get
        {
            if (_body is null)
            {
                _body = new Panel
                {
                    Dock = DockStyle.Fill,
                    Padding = new Padding(16, 14, 16, 10),
                    BackColor = Theme.Card,
                    AutoScroll = true,
                };
                Controls.Add(_body);
                // Frontmost docks last, so the body fills what the button bar leaves.
                _body.BringToFront();
            }
            return _body;
        }
    }

    /// <summary>
    /// Adds a button to the bar and returns it; the first button added sits on the right.
    /// <paramref name="onClick"/> runs on click.
    /// </summary>
    public Button AddButton(string text, Kind kind, Action onClick)
    {
        var button = Ui.Btn(text, kind, onClick);
        button.MinimumSize = new Size(96, 34);
        button.Margin = new Padding(8, 0, 0, 0);
        ButtonBar.Controls.Add(button);
        return button;
    }

    /// <summary>
    /// Adds the button that closes the dialog with Cancel; Esc presses it too.
    /// </summary>
    public Button AddCancel(string text = "Cancel")
    {
        var button = AddButton(text, Kind.Secondary, () => { });
        button.DialogResult = DialogResult.Cancel;
        CancelButton = button;
        return button;
    }

    private FlowLayoutPanel ButtonBar
    {
        get
        {
            if (_buttons is null)
            {
                var bar = new FlowLayoutPanel
                {
                    Dock = DockStyle.Bottom,
                    Height = 56,
                    FlowDirection = FlowDirection.RightToLeft,
                    WrapContents = false,
                    Padding = new Padding(12, 11, 16, 11),
                    BackColor = _showButtonBar ? Theme.Page : Theme.Card,
                };
                if (_showButtonBar)
                {
                    bar.Paint += (_, e) =>
                    {
                        using var pen = new Pen(Theme.Border);
                        e.Graphics.DrawLine(pen, 0, 0, bar.Width, 0);
                    };
                }
                _buttons = bar;
                Controls.Add(bar);
                // Backmost docks first, so the bar takes the full bottom edge.
                bar.SendToBack();
            }
            return _buttons;
        }
    }
}
