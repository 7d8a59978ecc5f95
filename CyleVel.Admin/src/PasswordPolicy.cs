/*
 * Checks a candidate password against a fixed sequence of rules and returns false with a Spanish
 * message for the first rule it breaks. On success it returns true with an empty message.
 */
namespace CyleVel.Admin;

internal static class PasswordPolicy
{
    public static bool IsValid(string password, out string errorMessage)
    {
        // Null, empty and whitespace-only input fails here, so eight spaces never reach the length
        // rule.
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

        // The checks stop at the first failure. For example, "abcdefgh" passes length and
        // lowercase but is rejected for lacking an uppercase letter, and its missing digit and
        // symbol go unreported.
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

    /// <summary>
    /// Any character that is neither a letter nor a digit counts, including spaces and punctuation,
    /// so "Abcdefg1 " passes through its trailing space.
    /// </summary>
    private static bool IsSpecialCharacter(char character)
    {
        return !char.IsLetterOrDigit(character);
    }
}
