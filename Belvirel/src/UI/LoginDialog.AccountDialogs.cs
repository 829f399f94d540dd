using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Belvirel.Data;

namespace Belvirel.UI;

internal sealed partial class ChangePasswordDialog
{
    /// <summary>
    /// The signed-in user's own password. In <paramref name="force"/> mode (a password set by an
    /// administrator, at sign-in) the current-password row is left out and Save completes the
    /// forced change instead.
    /// </summary>
    public ChangePasswordDialog(Store store, bool force = false)
        : base(force ? "Choose a New Password" : "Change Password", 440, force ? 230 : 250, false)
    {
        _store = store;
        _force = force;
        var form = new FormGrid(150);
        if (!force) form.Add("Current password", _current, required: true);
        form.Add("New password", _password, required: true);
        form.Add("Confirm password", _confirm, required: true);
        var intro = new Label
        {
            Text = force
                ? "Your password was set by an administrator. Choose your own password (exactly 4 digits) to continue."
                : "Enter your current password, then the new one (exactly 4 digits).",
            Dock = DockStyle.Top, Height = 40, UseMnemonic = false, ForeColor = Theme.Muted
        };
        Ui.Stack(Body, intro, form);
        AddCancel("Cancel");
        AcceptButton = AddButton("Save Password", Kind.Primary, Save);
        Shown += (_, _) => (force ? _password : _current).Focus();
    }
}

internal sealed partial class UserDialog
{
    /// <summary>
    /// Creates an account (with its first password) when <paramref name="existing"/> is null;
    /// otherwise edits that account's display name, role and active flag, and offers a password
    /// reset. The username is fixed once the account exists.
    /// </summary>
    public UserDialog(Store store, UserAccount? existing = null)
        : base(existing == null ? "Add User" : "Edit User", 500, existing == null ? 340 : 300, false)
    {
        _store = store;
        _existing = existing;
        _username = new TextBox { MaxLength = 32, Text = existing?.Username ?? "", ReadOnly = existing != null };
        _display = new TextBox { MaxLength = 80, Text = existing?.DisplayName ?? "" };
        _role = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
        foreach (var (id, name, _) in RoleId.All) _role.Items.Add(new RoleItem(id, name));
        // Records compare by value, so the matching item is found by its id and name. An unknown
        // role leaves nothing selected, and Save then falls back to "technician".
        var roleId = existing?.RoleId ?? RoleId.Technician;
        _role.SelectedItem = new RoleItem(roleId, RoleId.NameOf(roleId));
        _active = new CheckBox { Text = "Active (may sign in)", Checked = existing?.Active ?? true, AutoSize = true };
        _password = new TextBox { UseSystemPasswordChar = true, MaxLength = Store.MaxPasswordLength };
        _confirm = new TextBox { UseSystemPasswordChar = true, MaxLength = Store.MaxPasswordLength };

        var blurb = new Label { AutoSize = true, MaximumSize = new Size(300, 0), UseMnemonic = false, ForeColor = Theme.Muted, Font = Theme.Small };
        void ShowBlurb() => blurb.Text = RoleId.All.FirstOrDefault(r => r.Id == (_role.SelectedItem as RoleItem)?.Id).Blurb ?? "";
        _role.SelectedIndexChanged += (_, _) => ShowBlurb();
        ShowBlurb();

        var form = new FormGrid(140);
        form.Add("Username", _username, required: true);
        form.Add("Display name", _display, required: true);
        form.Add("Role", _role, required: true);
        form.Add("", blurb);
        if (existing == null)
        {
            form.Add("Password", _password, required: true);
            form.Add("Confirm password", _confirm, required: true);
        }
        else
        {
            form.Add("", _active);
        }
        Body.Controls.Add(form);
        AddCancel("Cancel");
        AcceptButton = AddButton(existing == null ? "Create User" : "Save", Kind.Primary, Save);
        if (existing != null) AddButton("Reset Password…", Kind.Secondary, ResetPassword);
    }
}
