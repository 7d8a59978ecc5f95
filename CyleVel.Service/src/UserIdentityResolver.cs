/*
 * Maps a spooler user name to a stable identity. Each account-name candidate goes through Windows
 * SID translation, and the first one that maps returns the SID with the canonical account name.
 * When none maps, a SHA-256 key is derived from the upper-cased name, so the same name always
 * yields the same fallback key.
 */
using System.Collections;
using System.Security.Cryptography;
using System.Security.Principal;

namespace CyleVel.Service;

/// <summary>
/// Resuelve identidades estables de cuentas Windows para que cambios de
/// dominio o de prefijo de máquina no creen cuentas desconectadas.
/// </summary>
internal static class UserIdentityResolver
{
    public static PrintUserIdentity Resolve(string? spoolerUserName)
    {
        // Null or blank names share one placeholder display name, and so one fallback key.
        string displayName = string.IsNullOrWhiteSpace(spoolerUserName)
            ? "(desconocido)"
            : spoolerUserName.Trim();

        foreach (string candidate in GetAccountNameCandidates(displayName))
        {
            try
            {
                var account = new NTAccount(candidate);
                var securityIdentifier =
                    (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));
                // Translating the SID back yields Windows' own spelling of the account, so
                // differently cased inputs for one account converge on one name.
                string canonicalAccount =
                    ((NTAccount)securityIdentifier.Translate(typeof(NTAccount))).Value;

                return new PrintUserIdentity(securityIdentifier.Value, canonicalAccount);
            }
            catch (IdentityNotMappedException)
            {
                // Probar el siguiente candidato si existe.
            }
            catch (ArgumentException)
            {
                // Un valor inválido en Windows no debe detener la impresión.
            }
        }

        // Upper-casing first makes names that differ only in case share one fallback key.
        byte[] displayNameBytes = System.Text.Encoding.UTF8.GetBytes(displayName.ToUpperInvariant());
        byte[] hash = SHA256.HashData(displayNameBytes);

        try
        {
            return new PrintUserIdentity(
                "unresolved-" + Convert.ToHexString(hash).ToLowerInvariant(),
                displayName);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(displayNameBytes);
            CryptographicOperations.ZeroMemory(hash);
        }
    }

    private static IEnumerable<string> GetAccountNameCandidates(string userName)
    {
        // Names already qualified by a domain or in UPN form are tried as given; a bare name is
        // tried first as a local machine account, then as given.
        if (userName.Contains('\\') || userName.Contains('@'))
        {
            yield return userName;
            yield break;
        }

        yield return Environment.MachineName + "\\" + userName;
        yield return userName;
    }
}
