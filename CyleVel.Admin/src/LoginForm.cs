/*
 * Gates admin access. On the first Shown event it checks product activation, then either waits for
 * the admin password or runs first-time password setup. A correct password or finished setup opens
 * the main window modally and then closes the login form, which stays hidden while other dialogs
 * are up.
 */
using System;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CyleVel.Admin;

public partial class LoginForm : Form
{
    private const string InstallationRegistryPath = @"Software\Evriria Hard & Soft\CyleVel\Security";
    private const string AdminPasswordSaltValue = "AdminPasswordSalt";
    private const string AdminPasswordHashValue = "AdminPasswordHash";
    private const int CredentialHashIterations = 150000;
    private const int CredentialHashSize = 32;
    /// <summary>
    /// Set on the first Shown event so activation and setup run only once, even when Hide and Show
    /// raise Shown again.
    /// </summary>
    private bool initialPasswordCheckCompleted;

    public LoginForm()
    {
        InitializeComponent();
        AppIconHelper.Apply(this);
        // Keeps the "&" in the brand text literal instead of turning it into an access-key
        // underline.
        lblBrand.UseMnemonic = false;
        // Pressing Enter in the password box runs buttonLogin_Click.
        AcceptButton = buttonLogin;
        Shown += LoginForm_Shown;
    }

    private void LoginForm_Shown(object sender, EventArgs e)
    {
        if (initialPasswordCheckCompleted)
        {
            return;
        }

        initialPasswordCheckCompleted = true;

        if (!EnsureProductActivated())
        {
            return;
        }

        if (IsAdminPasswordConfigured())
        {
            Show();
            txtPassword.Focus();
            return;
        }

        // With no password stored, setup replaces the prompt; finishing it opens the main window
        // without asking for the new password.
        Hide();

        using (var initialPasswordForm = new InitialPasswordForm())
        {
            if (initialPasswordForm.ShowDialog() != DialogResult.OK)
            {
                Close();
                return;
            }
        }

        OpenMainFormAndCloseLogin();
    }

    private bool EnsureProductActivated()
    {
        var license = AdminLicenseGuard.Validate();
        if (license.IsValid)
        {
            return true;
        }

        Hide();

        using (var activationForm = new ActivationForm(license.Message))
        {
            if (activationForm.ShowDialog() != DialogResult.OK)
            {
                // Cancelling activation closes the form and returns false, so LoginForm_Shown
                // stops.
                Close();
                return false;
            }
        }

        Show();
        return true;
    }

    private void panel1_Paint(object sender, PaintEventArgs e)
    {
    }

    private void buttonLogin_Click(object sender, EventArgs e)
    {
        var password = txtPassword.Text;

        // Empty or whitespace-only input is rejected before any verification.
        if (string.IsNullOrWhiteSpace(password))
        {
            MessageBox.Show("Ingresá la contraseña administrativa.", "CyleVel",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            txtPassword.Focus();
            return;
        }

        if (VerifyAdminPassword(password))
        {
            OpenMainFormAndCloseLogin();
            return;
        }

        MessageBox.Show("Contraseña incorrecta.", "CyleVel",
            MessageBoxButtons.OK, MessageBoxIcon.Error);
        txtPassword.Clear();
        txtPassword.Focus();
    }

    private void OpenMainFormAndCloseLogin()
    {
        Hide();

        using (var cyleVelForm = new CyleVel())
        {
            // Blocks until the main window closes; only then does Close end the login form.
            cyleVelForm.ShowDialog();
        }

        Close();
    }

    private static bool IsAdminPasswordConfigured()
    {
        return AdminCredentialStore.IsConfigured();
    }

    private static bool VerifyAdminPassword(string password)
    {
        return AdminCredentialStore.VerifyPassword(password);
    }

}
