using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace CyleVel.Admin;

/// <summary>
/// The admin password as a PBKDF2-SHA256 hash of its UTF-8 bytes (150000 iterations, 32 bytes)
/// with a random 32-byte salt, both in Base64 under HKLM; GPLPasswordReset writes the same values.
/// </summary>
internal static class AdminCredentialStore
{
    private const string InstallationRegistryPath = @"Software\Evriria Hard & Soft\CyleVel\Security";
    private const string AdminPasswordSaltValue = "AdminPasswordSalt";
    private const string AdminPasswordHashValue = "AdminPasswordHash";
    private const int CredentialHashIterations = 150000;
    private const int CredentialHashSize = 32;

    public static bool IsConfigured()
    {
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(InstallationRegistryPath);

        return !string.IsNullOrEmpty(key?.GetValue(AdminPasswordSaltValue) as string) &&
               !string.IsNullOrEmpty(key?.GetValue(AdminPasswordHashValue) as string);
    }

    /// <summary>
    /// False when no password is stored or the stored values are not Base64.
    /// </summary>
    public static bool VerifyPassword(string password)
    {
        byte[] salt;
        byte[] storedHash;

        using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(InstallationRegistryPath))
        {
            if (key?.GetValue(AdminPasswordSaltValue) is not string saltText ||
                key.GetValue(AdminPasswordHashValue) is not string hashText)
            {
                return false;
            }

            try
            {
                salt = Convert.FromBase64String(saltText);
                storedHash = Convert.FromBase64String(hashText);
            }
            catch (FormatException)
            {
                return false;
            }
        }

        byte[] passwordHash = HashPassword(password, salt);

        try
        {
            return CryptographicOperations.FixedTimeEquals(passwordHash, storedHash);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(passwordHash);
            CryptographicOperations.ZeroMemory(storedHash);
            CryptographicOperations.ZeroMemory(salt);
        }
    }

    /// <summary>
    /// A new salt on every save; salt and hash are replaced together.
    /// </summary>
    public static void SavePassword(string password)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(CredentialHashSize);
        byte[] passwordHash = HashPassword(password, salt);

        try
        {
            using RegistryKey key = Registry.LocalMachine.CreateSubKey(InstallationRegistryPath, true);

            key.SetValue(AdminPasswordSaltValue, Convert.ToBase64String(salt), RegistryValueKind.String);
            key.SetValue(AdminPasswordHashValue, Convert.ToBase64String(passwordHash), RegistryValueKind.String);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(passwordHash);
            CryptographicOperations.ZeroMemory(salt);
        }
    }

    private static byte[] HashPassword(string password, byte[] salt)
    {
        byte[] passwordBytes = Encoding.UTF8.GetBytes(password);

        try
        {
            using var pbkdf2 = new Rfc2898DeriveBytes(passwordBytes, salt, CredentialHashIterations, HashAlgorithmName.SHA256);

            return pbkdf2.GetBytes(CredentialHashSize);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(passwordBytes);
        }
    }
}
