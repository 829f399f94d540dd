/*
 * A sign-in form built entirely in code, plus the small dialogs it and the user screens open to
 * set or reset passwords. Sign-in checks the typed PIN against one pre-resolved account through
 * the store. If that account is flagged for a password change, the change dialog must succeed
 * before the form returns OK. The recovery link first verifies a Recovery Key with the
 * data-protection object, then opens a reset dialog and re-resolves which account to sign in.
 * Every password dialog compares the password with its confirmation locally before calling the
 * store, and sets an OK result only when the store call succeeds.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Belvirel.Data;
using Belvirel.Security;

namespace Belvirel.UI;

/// <summary>
/// Sign-in window: a custom, themed shell (thin brand-colored title bar, draggable) with the
/// login card drawn beneath it — no boxy system caption. Company name is read live from the
/// store so the card reflects laboratory settings.
/// </summary>
internal sealed class LoginDialog : Form
{
    /// <summary>
    /// Fixed palette for the title bar, card, buttons and footer; these values are read only while
    /// building controls and painting.
    /// </summary>
    private static readonly Color TitleBarBg = Color.FromArgb(248, 250, 252);
    private static readonly Color TitleBarText = Color.FromArgb(30, 41, 59);
    private static readonly Color TitleBarBorder = Color.FromArgb(226, 232, 240);
    private static readonly Color WindowBorder = Color.FromArgb(203, 213, 225);
    private static readonly Color BodyBg = Color.White;
    private static readonly Color WelcomeText = Color.FromArgb(1, 44, 96);     // #012C60
    private static readonly Color HeaderText = Color.FromArgb(15, 23, 42);    // #0F172A
    private static readonly Color SubtitleText = Color.FromArgb(100, 116, 139);
    private static readonly Color LabelText = Color.FromArgb(15, 23, 42);      // #0F172A
    private static readonly Color AuthBtnBg = Color.FromArgb(22, 140, 145);   // #168C91 (Teal)
    private static readonly Color AuthBtnHover = Color.FromArgb(26, 160, 166); // #1AA0A6 (Teal Hover)
    private static readonly Color CancelBtnBg = Color.FromArgb(225, 29, 72);   // #E11D48 (Crimson/Rose Red)
    private static readonly Color CancelBtnHover = Color.FromArgb(244, 63, 94);// #F43F5E
    private static readonly Color FieldBg = Color.FromArgb(248, 250, 252);     // #F8FAFC
    private static readonly Color FieldFore = Color.FromArgb(15, 23, 42);
    private static readonly Color LinkColor = Color.FromArgb(2, 132, 199);     // sky-600
    private static readonly Color FooterText = Color.FromArgb(100, 116, 139);

    private readonly Store _store;
    private readonly DataProtection _protection;
    private readonly TextBox _password;
    private readonly bool _allowRecovery;
    /// <summary>
    /// Account whose password the PIN is checked against; the form never asks for a username, and
    /// this changes only after a successful recovery reset.
    /// </summary>
    private string _loginUsername;

    public LoginDialog(Store store, DataProtection protection, string title = "Sign In")
    {
        _store = store;
        _protection = protection;
        // The title is used only here: the recovery link appears when the default "Sign In" title
        // is passed, and any other title hides it.
        _allowRecovery = title == "Sign In";
        // Falls back from the signed-in user to the store's remembered login name to an empty
        // string; an empty name makes SignIn warn instead of calling the store.
        _loginUsername = store.User?.Username ?? store.ResolveLoginUsername() ?? "";

        Text = "CyneDex — Security Login";
        Font = Theme.Regular;
        Icon = AppIcon.Current;
        ShowIcon = false;
        // Without the system caption, closing, dragging and the outer border are supplied by
        // closeBtn, EnableDrag and OnPaint below.
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true;
        MinimizeBox = false;
        MaximizeBox = false;
        ClientSize = new Size(540, 460);
        BackColor = BodyBg;
        ForeColor = HeaderText;
        DoubleBuffered = true;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        KeyPreview = true;

        // A blank or whitespace-only setting becomes the default name, and the result is
        // upper-cased, so " north wing lab " shows as "NORTH WING LAB".
        var lab = store.Get("lab_name", "").Trim();
        if (lab.Length == 0) lab = "CyneDex Laboratory Management Software";
        lab = lab.ToUpperInvariant();

        // ── Thin branded title bar with custom close ──
        var titleBar = new Panel { Dock = DockStyle.Top, Height = 36, BackColor = TitleBarBg };
        // The separator is drawn at Height - 1 so the 1px line stays inside the panel's visible
        // area.
        titleBar.Paint += (_, e) =>
        {
            using var p = new Pen(TitleBarBorder, 1f);
            e.Graphics.DrawLine(p, 0, titleBar.Height - 1, titleBar.Width, titleBar.Height - 1);
        };

        var titleLabel = new Label
        {
            Text = "CyneDex — Security Login",
            Dock = DockStyle.Fill,
            ForeColor = TitleBarText,
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(16, 0, 0, 0),
            UseMnemonic = false
        };

        var closeBtn = new Button
        {
            Text = "✕", Dock = DockStyle.Right, Width = 44,
            FlatStyle = FlatStyle.Flat, BackColor = TitleBarBg,
            ForeColor = Color.FromArgb(100, 116, 139),
            Font = new Font("Segoe UI", 11F), Cursor = Cursors.Hand,
            TabStop = false
        };
        closeBtn.FlatAppearance.BorderSize = 0;
        closeBtn.FlatAppearance.MouseOverBackColor = Color.FromArgb(239, 68, 68);
        closeBtn.FlatAppearance.MouseDownBackColor = Color.FromArgb(220, 38, 38);
        closeBtn.MouseEnter += (_, _) => closeBtn.ForeColor = Color.White;
        closeBtn.MouseLeave += (_, _) => closeBtn.ForeColor = Color.FromArgb(100, 116, 139);
        // Setting DialogResult on a modal form closes it, so this acts like the missing system
        // close box.
        closeBtn.Click += (_, _) => DialogResult = DialogResult.Cancel;

        // The Fill label takes whatever width the right-docked close button leaves.
        titleBar.Controls.Add(titleLabel);
        titleBar.Controls.Add(closeBtn);

        // Drag window by the title bar.
        EnableDrag(titleBar);
        // The label fills the whole bar and receives the mouse events, so both need handlers; the
        // close button gets none so its clicks never start a drag.
        EnableDrag(titleLabel);

        // ── Main content panel (Fill) ──
        var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(36, 14, 36, 14), BackColor = BodyBg };

        var logo = new PictureBox
        {
            Dock = DockStyle.Top, Height = 48, Image = AppLogo.Current,
            SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent
        };
        var welcome = new Label
        {
            Text = "WELCOME TO CyneDex", Dock = DockStyle.Top, Height = 24,
            Font = new Font("Segoe UI", 12F, FontStyle.Bold),
            ForeColor = WelcomeText,
            TextAlign = ContentAlignment.MiddleCenter, UseMnemonic = false
        };
        var header = new Label
        {
            Text = lab, Dock = DockStyle.Top, Height = 34,
            Font = new Font("Segoe UI", 16F, FontStyle.Bold), ForeColor = HeaderText,
            TextAlign = ContentAlignment.MiddleCenter, UseMnemonic = false, AutoEllipsis = true
        };
        var subtitle = new Label
        {
            Text = "Single-PC Edition  ·  Laboratory Management Software",
            Dock = DockStyle.Top, Height = 22, Font = new Font("Segoe UI", 10F),
            ForeColor = SubtitleText, TextAlign = ContentAlignment.TopCenter, UseMnemonic = false
        };
        var spacer = new Panel { Dock = DockStyle.Top, Height = 10, BackColor = BodyBg };
        var pinLabel = new Label
        {
            Text = "Enter Master Security PIN:", Dock = DockStyle.Top, Height = 24,
            Font = new Font("Segoe UI", 11.5F, FontStyle.Bold), ForeColor = LabelText,
            TextAlign = ContentAlignment.MiddleCenter, UseMnemonic = false
        };
        // The 50px side padding narrows the docked text box to the centre of the card.
        var fieldRow = new Panel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(50, 2, 50, 2), BackColor = BodyBg };
        _password = new TextBox
        {
            Dock = DockStyle.Fill, UseSystemPasswordChar = true, MaxLength = 128,
            Font = new Font("Segoe UI", 14F, FontStyle.Bold), TextAlign = HorizontalAlignment.Center,
            BorderStyle = BorderStyle.FixedSingle, BackColor = FieldBg, ForeColor = FieldFore
        };
        fieldRow.Controls.Add(_password);

        // Authenticate / Cancel side by side, 16px gap between them
        var buttonRow = new Panel { Dock = DockStyle.Top, Height = 52, Padding = new Padding(50, 6, 50, 0), BackColor = BodyBg };
        var authBtn = MakeLoginButton("Authenticate", AuthBtnBg, Color.White, AuthBtnHover, SignIn);
        var cancelBtn = MakeLoginButton("Cancel", CancelBtnBg, Color.White, CancelBtnHover,
            () => DialogResult = DialogResult.Cancel);
        // Buttons are placed by hand rather than docked, so each takes half the row minus the gap
        // and is never narrower than 120px.
        buttonRow.Resize += (_, _) =>
        {
            const int gap = 16;
            // At 96 DPI the row is 540 - 72 = 468 wide, so (468 - 100 - 16) / 2 = 176;
            // Authenticate then sits at x = 50 and Cancel at x = 50 + 176 + 16 = 242.
            var buttonWidth = Math.Max(120, (buttonRow.ClientSize.Width - buttonRow.Padding.Horizontal - gap) / 2);
            authBtn.SetBounds(buttonRow.Padding.Left, 6, buttonWidth, 38);
            cancelBtn.SetBounds(buttonRow.Padding.Left + buttonWidth + gap, 6, buttonWidth, 38);
        };
        buttonRow.Controls.Add(authBtn);
        buttonRow.Controls.Add(cancelBtn);

        // Forgot Password? link and Developer footer
        var footerRow = new Panel { Dock = DockStyle.Top, Height = 28, BackColor = BodyBg };
        // Without recovery the row stays empty but keeps its 28px height, so the layout does not
        // shift.
        if (_allowRecovery)
        {
            var resetLink = new LinkLabel
            {
                Text = "Forgot Password?", Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                LinkColor = LinkColor, ActiveLinkColor = Color.FromArgb(3, 105, 161),
                VisitedLinkColor = LinkColor, Font = new Font("Segoe UI", 9.5F), UseMnemonic = false
            };
            resetLink.LinkClicked += (_, _) => ResetWithRecovery();
            footerRow.Controls.Add(resetLink);
        }

        const string siteUrl = "https://lab-vendor.example/laboratory";
        // The scheme is stripped only from the visible text; the full address is kept as the
        // link's data.
        var siteDisplay = siteUrl.Replace("https://", "", StringComparison.OrdinalIgnoreCase);
        var footerPrefix = "CyneDex  •  Example Lab Vendor  •  ";
        var footerText = footerPrefix + siteDisplay;
        var developerFooter = new LinkLabel
        {
            Text = footerText, Dock = DockStyle.Bottom, Height = 28, Font = Theme.Small,
            LinkColor = FooterText, ActiveLinkColor = LinkColor, VisitedLinkColor = FooterText,
            DisabledLinkColor = FooterText, ForeColor = FooterText,
            TextAlign = ContentAlignment.MiddleCenter,
            LinkBehavior = LinkBehavior.HoverUnderline,
            UseMnemonic = false,
            Cursor = Cursors.Hand
        };
        // The default link covers the whole text, so it is replaced by one that starts after the
        // prefix and spans only the site text.
        developerFooter.Links.Clear();
        developerFooter.Links.Add(footerPrefix.Length, siteDisplay.Length, siteUrl);
        developerFooter.LinkClicked += (_, e) =>
        {
            // Only an absolute http or https address is handed to the shell, and any launch
            // failure is swallowed so it cannot disturb sign-in.
            var url = e.Link?.LinkData as string ?? siteUrl;
            try
            {
                if (Uri.TryCreate(url, UriKind.Absolute, out var u) &&
                    (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(u.AbsoluteUri)
                    {
                        UseShellExecute = true
                    });
                }
            }
            catch
            {
                // ignore browser launch issues
            }
        };
        // Top-docked controls added later are placed above earlier ones, so this reverse order
        // puts the logo at the top and the button rows lower down, with the footer pinned to the
        // bottom.
        content.Controls.Add(developerFooter);
        content.Controls.Add(footerRow);
        content.Controls.Add(buttonRow);
        content.Controls.Add(fieldRow);
        content.Controls.Add(pinLabel);
        content.Controls.Add(spacer);
        content.Controls.Add(subtitle);
        content.Controls.Add(header);
        content.Controls.Add(welcome);
        content.Controls.Add(logo);

        // Content is added before the title bar so the top-docked bar claims its 36px first and
        // content fills the rest.
        Controls.Add(content);
        Controls.Add(titleBar);
        // Enter runs SignIn through the Authenticate button, and Escape triggers Cancel.
        AcceptButton = authBtn;
        CancelButton = cancelBtn;
        Load += (_, _) =>
        {
            // Lays out the button row once before showing; Shown sets focus again because focus
            // requested before the form is visible may not hold.
            buttonRow.PerformLayout();
            _password.Focus();
        };
        Shown += (_, _) => _password.Focus();
    }

    /// <summary>Create a custom flat, mockup-matching button with hover & press colors.</summary>
    private static Button MakeLoginButton(string text, Color back, Color fore, Color hover, Action click)
    {
        var btn = new Button
        {
            Text = text,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 10.5F, FontStyle.Bold),
            BackColor = back,
            ForeColor = fore,
            Cursor = Cursors.Hand,
            UseVisualStyleBackColor = false
        };
        btn.FlatAppearance.BorderSize = 0;
        btn.FlatAppearance.MouseOverBackColor = hover;
        // The pressed colour is the hover colour darkened by 22 per channel and clamped at zero;
        // for example, (26,160,166) becomes (4,138,144) and (244,63,94) becomes (222,41,72).
        btn.FlatAppearance.MouseDownBackColor = Color.FromArgb(Math.Max(0, hover.R - 22), Math.Max(0, hover.G - 22), Math.Max(0, hover.B - 22));
        btn.Click += (_, _) => click();
        return btn;
    }

    private void EnableDrag(Control control)
    {
        // Only the left button starts a drag, and the press point inside the control is recorded
        // as the anchor.
        control.MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            _dragging = true;
            _dragOffset = e.Location;
        };
        control.MouseMove += (_, e) =>
        {
            if (!_dragging) return;
            // The form moves by the cursor's offset from the anchor, so pressing at (100,10) and
            // moving to (130,15) shifts it by (30,5); after the move, the cursor is back over the
            // anchor point.
            Location = new Point(Location.X + e.X - _dragOffset.X, Location.Y + e.Y - _dragOffset.Y);
        };
        control.MouseUp += (_, _) => _dragging = false;
    }

    /// <summary>
    /// Drag state is shared by the handlers of both the title bar and its label.
    /// </summary>
    private Point _dragOffset;
    private bool _dragging;

    /// <summary>
    /// Runs its checks in order: missing account, wrong password, then a required password change;
    /// only after all of them does it return OK.
    /// </summary>
    private void SignIn()
    {
        try
        {
            if (_loginUsername.Length == 0)
            {
                Ui.Warn(this, "No user account is available. Restart and create an administrator.");
                return;
            }

            // A null result means the password was wrong; the field is cleared and refocused so
            // the next attempt starts empty.
            var user = _store.TrySignIn(_loginUsername, _password.Text);
            if (user == null)
            {
                Ui.Warn(this, "Incorrect password.");
                _password.Clear();
                _password.Focus();
                return;
            }
            // An account flagged for a change cannot finish signing in until the change dialog
            // returns OK.
            if (user.MustChangePassword)
            {
                using var change = new ChangePasswordDialog(_store, true);
                if (change.ShowDialog(this) != DialogResult.OK)
                {
                    // After a cancelled or failed change the store's session is ended, so the form
                    // stays open with nobody signed in.
                    _store.SignOut();
                    return;
                }
            }
            DialogResult = DialogResult.OK;
        }
        catch (LabException ex)
        {
            Ui.Warn(this, ex.Message);
            _password.Clear();
        }
    }

    private void ResetWithRecovery()
    {
        // Password reset is reachable only after a Recovery Key is entered and verified against
        // this computer's encrypted data.
        using var recoveryPrompt = new RecoveryKeyPrompt(
            "Enter the Recovery Key for this laboratory's encrypted data.\n\n" +
            "You can then set a new password for an existing account.");
        if (recoveryPrompt.ShowDialog(this) != DialogResult.OK) return;
        if (!_protection.VerifyRecoveryKey(recoveryPrompt.Key))
        {
            Ui.Warn(this, "That Recovery Key does not open the data on this computer.");
            return;
        }

        using var reset = new ResetPasswordDialog(_store);
        if (reset.ShowDialog(this) == DialogResult.OK)
        {
            // The reset account becomes the remembered login; if the store still resolves no name,
            // the trimmed typed username is used so the next sign-in targets that account.
            _store.RememberLoginUsername(reset.Username);
            _loginUsername = _store.ResolveLoginUsername() ?? reset.Username.Trim();
            _password.Clear();
            _password.Focus();
            Ui.Info(this, "Password updated. Sign in with the new password.");
        }
    }

    /// <summary>
    /// Draws the 1px outline that the borderless window lacks, inset by one pixel so the right and
    /// bottom edges stay visible.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var border = new Pen(WindowBorder, 1f);
        e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
    }
}

/// <summary>
/// Recovery-only reset that sets a password for any username typed in, without the current
/// password; it is shown only after the key check.
/// </summary>
internal sealed class ResetPasswordDialog : DialogBase
{
    private readonly Store _store;
    private readonly TextBox _username = new() { MaxLength = 32 };
    private readonly TextBox _password = new() { UseSystemPasswordChar = true, MaxLength = Store.MaxPasswordLength };
    private readonly TextBox _confirm = new() { UseSystemPasswordChar = true, MaxLength = Store.MaxPasswordLength };
    /// <summary>
    /// Exposed trimmed so the caller can remember the account name without surrounding spaces.
    /// </summary>
    public string Username => _username.Text.Trim();

    public ResetPasswordDialog(Store store) : base("Reset Password", 440, 240, false)
    {
        _store = store;
        var form = new FormGrid(130);
        form.Add("Username", _username, required: true);
        form.Add("New password", _password, required: true);
        form.Add("Confirm password", _confirm, required: true);
        Body.Controls.Add(form);
        AddCancel("Cancel");
        AcceptButton = AddButton("Set Password", Kind.Primary, Save);
    }

    private void Save()
    {
        // A mismatch is caught before the store is called, and the dialog stays open.
        if (_password.Text != _confirm.Text)
        {
            Ui.Warn(this, "The password and confirmation do not match.");
            return;
        }
        // When Ui.Try reports failure, the method returns early and the dialog stays open for
        // correction.
        if (!Ui.Try(this, () => _store.ResetPasswordWithRecovery(_username.Text, _password.Text))) return;
        DialogResult = DialogResult.OK;
    }
}

internal sealed partial class ChangePasswordDialog : DialogBase
{
    private readonly Store _store;
    private readonly bool _force;
    private readonly TextBox _current = new() { UseSystemPasswordChar = true, MaxLength = Store.MaxPasswordLength };
    private readonly TextBox _password = new() { UseSystemPasswordChar = true, MaxLength = Store.MaxPasswordLength };
    private readonly TextBox _confirm = new() { UseSystemPasswordChar = true, MaxLength = Store.MaxPasswordLength };

    private void Save()
    {
        if (_password.Text != _confirm.Text)
        {
            Ui.Warn(this, "The password and confirmation do not match.");
            return;
        }
        if (!Ui.Try(this, () =>
        {
            // A forced change needs no current password because the user has just signed in; a
            // voluntary change must prove the current one.
            if (_force) _store.CompleteForcedPasswordChange(_password.Text);
            else _store.ChangeOwnPassword(_current.Text, _password.Text);
        })) return;
        DialogResult = DialogResult.OK;
    }
}

internal sealed partial class UserDialog : DialogBase
{
    private readonly Store _store;
    private readonly UserAccount? _existing;
    private readonly TextBox _username;
    private readonly TextBox _display;
    private readonly ComboBox _role;
    private readonly CheckBox _active;
    private readonly TextBox _password;
    private readonly TextBox _confirm;

    private void Save()
    {
        // With no role selected, the new or updated user falls back to the "technician" role id.
        var role = (_role.SelectedItem as RoleItem)?.Id ?? "technician";
        // Only a new account takes a password; editing changes only the display name, role and
        // active state, and passwords are changed through ResetPassword.
        if (_existing == null)
        {
            if (_password.Text != _confirm.Text)
            {
                Ui.Warn(this, "The password and confirmation do not match.");
                return;
            }
            if (!Ui.Try(this, () => _store.CreateUser(_username.Text, _display.Text, role, _password.Text))) return;
        }
        else if (!Ui.Try(this, () => _store.UpdateUser(_existing.Id, _display.Text, role, _active.Checked))) return;
        DialogResult = DialogResult.OK;
    }

    private void ResetPassword()
    {
        if (_existing == null) return;
        using var box = new PasswordResetBox();
        if (box.ShowDialog(this) != DialogResult.OK) return;
        // The true argument matches the message below: the user must choose a new password at next
        // sign-in, which SignIn enforces through MustChangePassword.
        if (!Ui.Try(this, () => _store.SetPassword(_existing.Id, box.Password, true))) return;
        Ui.Info(this, "Password updated. The user must change it at next sign-in.");
    }

    /// <summary>
    /// The combo box shows Name through ToString, while Save reads Id.
    /// </summary>
    private sealed record RoleItem(string Id, string Name)
    {
        public override string ToString() => Name;
    }
}

/// <summary>
/// Only collects and confirms a password; the caller reads Password and applies it after an OK
/// result.
/// </summary>
internal sealed class PasswordResetBox : DialogBase
{
    private readonly TextBox _password;
    private readonly TextBox _confirm;

    public string Password => _password.Text;

    public PasswordResetBox() : base("Reset Password", 400, 180, false)
    {
        _password = new TextBox { Width = 260, UseSystemPasswordChar = true, MaxLength = Store.MaxPasswordLength };
        _confirm = new TextBox { Width = 260, UseSystemPasswordChar = true, MaxLength = Store.MaxPasswordLength };
        var form = new FormGrid(120);
        // The false argument marks both fields as not required, so only the match check gates
        // Save.
        form.Add("New password", _password, false);
        form.Add("Confirm", _confirm, false);
        Body.Controls.Add(form);
        AddCancel("Cancel");
        AcceptButton = AddButton("Save", Kind.Primary, () =>
        {
            if (_password.Text != _confirm.Text)
            {
                Ui.Warn(this, "The password and confirmation do not match.");
                return;
            }
            DialogResult = DialogResult.OK;
        });
    }
}
