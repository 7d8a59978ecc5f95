/*
 * A Windows Forms dialog that sets a new administrative password. Save checks that both fields are
 * filled and match, then applies strength rules, stopping at the first failure with a warning. On
 * success it derives a salted PBKDF2-SHA256 hash, writes the salt and hash as Base64 strings under
 * a key in HKEY_LOCAL_MACHINE, and closes the form. The password text itself is not written; only
 * the salt and the derived bytes are.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Text;
using System.Security.Cryptography;

namespace CyleVel.PasswordReset;

internal sealed class PasswordResetForm : Form
{
    private const string InstallationRegistryPath = @"Software\Evriria Hard & Soft\CyleVel\Security";
    private const string AdminPasswordSaltValue = "AdminPasswordSalt";
    private const string AdminPasswordHashValue = "AdminPasswordHash";
    /// <summary>
    /// The iteration count and hash size are not stored with the hash, so any check against the
    /// stored value must use these same constants.
    /// </summary>
    private const int CredentialHashIterations = 150000;
    /// <summary>
    /// Used as both the salt length and the derived hash length: 32 bytes, which become 44 Base64
    /// characters in the registry.
    /// </summary>
    private const int CredentialHashSize = 32;

    private readonly Label lblTitle;
    private readonly Label lblDescription;
    private readonly Label lblNewPassword;
    private readonly Label lblConfirmPassword;
    private readonly TextBox txtNewPassword;
    private readonly TextBox txtConfirmPassword;
    private readonly Button btnSave;
    private readonly Button btnCancel;

    public PasswordResetForm()
    {
        Text = "GPLPasswordReset";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(500, 285);
        ApplyIcon();

        lblTitle = new Label
        {
            Text = "Restablecer contraseña administrativa",
            Font = new Font("Segoe UI", 14F, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(25, 20)
        };

        lblDescription = new Label
        {
            Text = "Ingrese una nueva contraseña administrativa para CyleVel.",
            Font = new Font("Segoe UI", 9F, FontStyle.Regular),
            AutoSize = false,
            Size = new Size(440, 45),
            Location = new Point(25, 60)
        };

        lblNewPassword = new Label
        {
            Text = "Nueva contraseña:",
            AutoSize = true,
            Location = new Point(25, 125)
        };

        txtNewPassword = new TextBox
        {
            UseSystemPasswordChar = true,
            Location = new Point(180, 120),
            Size = new Size(270, 27)
        };

        lblConfirmPassword = new Label
        {
            Text = "Confirmar contraseña:",
            AutoSize = true,
            Location = new Point(25, 165)
        };

        txtConfirmPassword = new TextBox
        {
            UseSystemPasswordChar = true,
            Location = new Point(180, 160),
            Size = new Size(270, 27)
        };

        btnSave = new Button
        {
            Text = "Guardar",
            Location = new Point(270, 220),
            Size = new Size(85, 30)
        };

        btnCancel = new Button
        {
            Text = "Cancelar",
            Location = new Point(365, 220),
            Size = new Size(85, 30)
        };

        btnSave.Click += btnSave_Click;
        btnCancel.Click += btnCancel_Click;

        Controls.Add(lblTitle);
        Controls.Add(lblDescription);
        Controls.Add(lblNewPassword);
        Controls.Add(txtNewPassword);
        Controls.Add(lblConfirmPassword);
        Controls.Add(txtConfirmPassword);
        Controls.Add(btnSave);
        Controls.Add(btnCancel);

        // Enter triggers Save and Esc triggers Cancel, even while a text box has focus.
        AcceptButton = btnSave;
        CancelButton = btnCancel;

        // Focus is set in Shown because calling Focus before the form is visible does not move the
        // caret.
        Shown += PasswordResetForm_Shown;
    }

    private void PasswordResetForm_Shown(object? sender, EventArgs e)
    {
        txtNewPassword.Focus();
    }

    private void btnSave_Click(object? sender, EventArgs e)
    {
        string password = txtNewPassword.Text;
        string confirmation = txtConfirmPassword.Text;

        // Whitespace-only input is treated as empty here, so this message appears before the
        // strength rules run.
        if (string.IsNullOrWhiteSpace(password) || string.IsNullOrWhiteSpace(confirmation))
        {
            MessageBox.Show(
                "Completá todos los campos.",
                "Información",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);

            txtNewPassword.Focus();
            return;
        }

        // Ordinal, case-sensitive comparison; on a mismatch both fields are cleared so the user
        // retypes both.
        if (password != confirmation)
        {
            MessageBox.Show(
                "La contraseña y su confirmación no coinciden.",
                "Información",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);

            txtNewPassword.Clear();
            txtConfirmPassword.Clear();
            txtNewPassword.Focus();
            return;
        }

        if (!IsValidPassword(password, out string validationError))
        {
            MessageBox.Show(
                validationError,
                "Información",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);

            txtNewPassword.Focus();
            return;
        }

        // Reached only after every check has passed; the success message below follows only if the
        // registry write did not throw.
        SaveAdminPassword(password);

        MessageBox.Show(
            "La contraseña administrativa se restableció correctamente.",
            "Información",
            MessageBoxButtons.OK,
            MessageBoxIcon.Information);

        Close();
    }

    private void btnCancel_Click(object? sender, EventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Rules run in a fixed order and only the first failure is reported. For example, "abcdefgh"
    /// passes the length and lowercase rules and fails at uppercase, while "Abcdefg1" fails only at
    /// the special-character rule. Length counts UTF-16 chars.
    /// </summary>
    private static bool IsValidPassword(string password, out string errorMessage)
    {
        if (string.IsNullOrWhiteSpace(password))
        {
            errorMessage = "La contraseña no puede estar vacía.";
            return false;
        }

        if (password.Length < 8)
        {
            errorMessage = "La contraseña debe tener al menos 8 caracteres.";
            return false;
        }

        if (!password.Any(char.IsLower))
        {
            errorMessage = "La contraseña debe incluir al menos una letra minúscula.";
            return false;
        }

        if (!password.Any(char.IsUpper))
        {
            errorMessage = "La contraseña debe incluir al menos una letra mayúscula.";
            return false;
        }

        if (!password.Any(char.IsDigit))
        {
            errorMessage = "La contraseña debe incluir al menos un número.";
            return false;
        }

        if (!password.Any(IsSpecialCharacter))
        {
            errorMessage = "La contraseña debe incluir al menos un carácter especial.";
            return false;
        }

        errorMessage = string.Empty;
        return true;
    }

    private static bool IsSpecialCharacter(char character)
    {
        // Any character that is not a letter or digit counts, including spaces and punctuation, so
        // "Abcdef1 " with a trailing space meets every rule.
        return !char.IsLetterOrDigit(character);
    }

    private static void SaveAdminPassword(string password)
    {
        // A fresh random salt is drawn on each save, so saving the same password twice stores
        // different salt and hash values.
        byte[] salt = RandomNumberGenerator.GetBytes(CredentialHashSize);
        // The UTF-8 bytes are what get hashed, so a verifier must encode the password the same
        // way.
        byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
        byte[] passwordHash = Rfc2898DeriveBytes.Pbkdf2(
            passwordBytes,
            salt,
            CredentialHashIterations,
            HashAlgorithmName.SHA256,
            CredentialHashSize);

        // The finally block clears the byte arrays whether or not the registry write succeeds.
        try
        {
            using RegistryKey key = Registry.LocalMachine.CreateSubKey(InstallationRegistryPath, true);

            key.SetValue(AdminPasswordSaltValue, Convert.ToBase64String(salt), RegistryValueKind.String);
            key.SetValue(AdminPasswordHashValue, Convert.ToBase64String(passwordHash), RegistryValueKind.String);
        }
        finally
        {
            // Zeroing happens after the Base64 strings have been built; it clears only these
            // arrays.
            CryptographicOperations.ZeroMemory(passwordBytes);
            CryptographicOperations.ZeroMemory(passwordHash);
            CryptographicOperations.ZeroMemory(salt);
        }
    }

    private void ApplyIcon()
    {
        try
        {
            // Takes the icon from this executable's own file; if extraction throws, the empty
            // catch keeps the form's default icon.
            Icon? icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            if (icon is not null)
            {
                Icon = icon;
            }
        }
        catch
        {
        }
    }
}
