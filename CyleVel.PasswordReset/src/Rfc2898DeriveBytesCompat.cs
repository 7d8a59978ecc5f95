using System.Security.Cryptography;

namespace CyleVel.PasswordReset;

/// <summary>
/// .NET Framework has no static Rfc2898DeriveBytes.Pbkdf2; this one derives the same bytes.
/// </summary>
internal static class Rfc2898DeriveBytesCompat
{
    extension(Rfc2898DeriveBytes)
    {
        public static byte[] Pbkdf2(byte[] password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
        {
            using var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations, hashAlgorithm);

            return pbkdf2.GetBytes(outputLength);
        }
    }
}
