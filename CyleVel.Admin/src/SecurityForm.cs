/*
 * Lets the operator replace the admin password. The save handler reads three masked fields and
 * runs its checks in a fixed order. Only when every check passes does it hand the new password to
 * AdminCredentialStore and close the form. Each failed check shows a message, clears or refocuses
 * the relevant fields and returns, leaving the stored credential unchanged. Cancel closes the form
 * with a Cancel result.
 */
using System.Security.Cryptography;

namespace CyleVel.Admin;

public partial class SecurityForm : Form
{
    private const string InstallationRegistryPath = @"Software\Evriria\CyleVel\Security";
    private const string AdminPasswordSaltValue = "AdminPasswordSalt";
    private const string AdminPasswordHashValue = "AdminPasswordHash";
    private const int CredentialHashIterations = 150000;
    private const int CredentialHashSize = 32;

    public SecurityForm()
    {
        InitializeComponent();
        AppIconHelper.Apply(this);
    }

    private void btnSavePassword_Click(object? sender, EventArgs e)
    {
        string currentPassword = txtCurrentPassword.Text;
        string newPassword = txtNewPassword.Text;
        string confirmPassword = txtConfirmPassword.Text;

        // Blank or whitespace-only fields are rejected before the credential store is queried, so
        // an empty current password never reaches verification.
        if (string.IsNullOrWhiteSpace(currentPassword) ||
            string.IsNullOrWhiteSpace(newPassword) ||
            string.IsNullOrWhiteSpace(confirmPassword))
        {
            MessageBox.Show(
                "Completá todos los campos.",
                "CyleVel",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);

            return;
        }

        // The current password is verified before it is compared with the new one, so the "must
        // differ" message only appears once the current password is known to be correct.
        if (!VerifyAdminPassword(currentPassword))
        {
            MessageBox.Show(
                "La contraseña actual es incorrecta.",
                "CyleVel",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);

            txtCurrentPassword.Clear();
            txtCurrentPassword.Focus();

            return;
        }

        // The comparison is ordinal, so case matters: "Secret1!" and "secret1!" count as
        // different.
        if (string.Equals(newPassword, currentPassword, StringComparison.Ordinal))
        {
            MessageBox.Show(
                "La nueva contraseña debe ser diferente de la contraseña actual.",
                "CyleVel",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);

            txtNewPassword.Clear();
            txtConfirmPassword.Clear();
            txtNewPassword.Focus();

            return;
        }

        if (newPassword != confirmPassword)
        {
            MessageBox.Show(
                "La nueva contraseña y su confirmación no coinciden.",
                "CyleVel",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);

            txtNewPassword.Clear();
            txtConfirmPassword.Clear();
            txtNewPassword.Focus();

            return;
        }

        // The policy runs only after the two new fields match. On failure the fields are kept
        // rather than cleared so the user can edit them.
        if (!PasswordPolicy.IsValid(newPassword, out string passwordPolicyMessage))
        {
            MessageBox.Show(
                passwordPolicyMessage,
                "Contraseña no válida",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);

            txtNewPassword.Focus();

            return;
        }

        // This is the only write, and it is reached only after all five checks pass.
        UpdateAdminPassword(newPassword);

        MessageBox.Show(
            "La contraseña se cambió correctamente.",
            "CyleVel",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);

        Close();
    }

    private static bool VerifyAdminPassword(string password)
    {
        return AdminCredentialStore.VerifyPassword(password);
    }

    private static void UpdateAdminPassword(string newPassword)
    {
        AdminCredentialStore.SavePassword(newPassword);
    }

    private void btnCancel_Click(object? sender, EventArgs e)
    {
        // Sets the result that a caller opening the form with ShowDialog reads back.
        DialogResult = DialogResult.Cancel;
        Close();
    }
}
