/*
 * Dialog that asks twice for the initial administrative password, validates it and passes it to
 * AdminCredentialStore.SavePassword. The constructor places fixed-size controls at absolute
 * positions and wires the two buttons. btnSave_Click checks, in order, that both fields are
 * filled, that they match and that PasswordPolicy accepts the password. Only then does it save,
 * confirm and close with DialogResult.OK. Cancel closes with DialogResult.Cancel, so callers tell
 * the outcomes apart by the dialog result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CyleVel.Admin;

public class InitialPasswordForm : Form
{
    private const string InstallationRegistryPath =
        @"Software\Evriria Hard & Soft\CyleVel\Security";

    private const string AdminPasswordSaltValue =
        "AdminPasswordSalt";

    private const string AdminPasswordHashValue =
        "AdminPasswordHash";

    private const int CredentialHashIterations =
        150000;

    private const int CredentialHashSize =
        32;

    private readonly Label lblTitle;
    private readonly Label lblDescription;
    private readonly Label lblPassword;
    private readonly Label lblConfirmPassword;

    private readonly TextBox txtPassword;
    private readonly TextBox txtConfirmPassword;

    private readonly Button btnSave;
    private readonly Button btnCancel;

    public InitialPasswordForm()
    {
        Text = "Configuración inicial - CyleVel";

        StartPosition =
            FormStartPosition.CenterScreen;

        FormBorderStyle =
            FormBorderStyle.FixedDialog;

        MaximizeBox = false;
        MinimizeBox = false;

        ClientSize =
            new Size(460, 270);

        AppIconHelper.Apply(this);

        lblTitle = new Label
        {
            Text = "Configuración inicial",
            Font = new Font(
                "Segoe UI",
                14F,
                FontStyle.Bold),
            AutoSize = true,
            Location = new Point(25, 20)
        };

        lblDescription = new Label
        {
            Text =
                "Creá la contraseña administrativa inicial para acceder al panel.",
            Font = new Font(
                "Segoe UI",
                9F,
                FontStyle.Regular),
            AutoSize = false,
            Size = new Size(410, 40),
            Location = new Point(25, 58)
        };

        lblPassword = new Label
        {
            Text = "Contraseña:",
            AutoSize = true,
            Location = new Point(25, 115)
        };

        txtPassword = new TextBox
        {
            UseSystemPasswordChar = true,
            Location = new Point(160, 110),
            Size = new Size(250, 27)
        };

        lblConfirmPassword = new Label
        {
            Text = "Confirmar contraseña:",
            AutoSize = true,
            Location = new Point(25, 155)
        };

        txtConfirmPassword = new TextBox
        {
            UseSystemPasswordChar = true,
            Location = new Point(160, 150),
            Size = new Size(250, 27)
        };

        btnSave = new Button
        {
            Text = "Guardar",
            Location = new Point(235, 210),
            Size = new Size(85, 30)
        };

        btnCancel = new Button
        {
            Text = "Cancelar",
            Location = new Point(325, 210),
            Size = new Size(85, 30)
        };

        btnSave.Click += btnSave_Click;
        btnCancel.Click += btnCancel_Click;

        Controls.Add(lblTitle);
        Controls.Add(lblDescription);
        Controls.Add(lblPassword);
        Controls.Add(txtPassword);
        Controls.Add(lblConfirmPassword);
        Controls.Add(txtConfirmPassword);
        Controls.Add(btnSave);
        Controls.Add(btnCancel);

        // Enter in either text box runs btnSave_Click, and Esc runs btnCancel_Click.
        AcceptButton = btnSave;
        CancelButton = btnCancel;
    }

    private void btnSave_Click(
        object? sender,
        EventArgs e)
    {
        // The raw text is used, so leading or trailing spaces become part of the password; only
        // wholly blank input is rejected below.
        string password = txtPassword.Text;
        string confirmation = txtConfirmPassword.Text;

        if(string.IsNullOrWhiteSpace(password) ||
           string.IsNullOrWhiteSpace(confirmation))
        {
            MessageBox.Show(
                "Completá todos los campos.",
                "CyleVel",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);

            txtPassword.Focus();

            return;
        }

        // Ordinal, case-sensitive comparison. On a mismatch both boxes are cleared, so the user
        // must retype both values rather than correct one.
        if(password != confirmation)
        {
            MessageBox.Show(
                "La contraseña y su confirmación no coinciden.",
                "CyleVel",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);

            txtPassword.Clear();
            txtConfirmPassword.Clear();
            txtPassword.Focus();

            return;
        }

        // PasswordPolicy decides the remaining rules. Its error text is shown as returned, and the
        // typed values are kept so the user can edit them.
        if(!PasswordPolicy.IsValid(
            password,
            out string? validationError))
        {
            MessageBox.Show(
                validationError,
                "Contraseña no válida",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);

            txtPassword.Focus();

            return;
        }

        // An exception from saving is not caught here, so it skips the success message and
        // DialogResult.OK and the dialog stays open.
        SaveAdminPassword(password);

        MessageBox.Show(
            "La contraseña administrativa inicial se configuró correctamente.",
            "CyleVel",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);

        // DialogResult.OK is the only outcome that follows a successful save.
        DialogResult = DialogResult.OK;

        Close();
    }

    private void btnCancel_Click(
        object? sender,
        EventArgs e)
    {
        // Nothing is saved on this path.
        DialogResult = DialogResult.Cancel;

        Close();
    }

    /// <summary>
    /// Single point where the form hands the validated password to AdminCredentialStore; the
    /// storage format is decided there.
    /// </summary>
    private static void SaveAdminPassword(string password)
    {
        AdminCredentialStore.SavePassword(password);
    }

}
