namespace CyleVel.Admin;

internal static class HistoryUserNameFormatter
{
    public static string ToDisplayName(string userName)
    {
        if (string.IsNullOrWhiteSpace(userName))
        {
            return "(desconocido)";
        }

        string trimmed = userName.Trim();

        int backslashIndex =
            trimmed.LastIndexOf('\\');

        // A trailing backslash fails the second test and falls through to the '@' check.
        if (backslashIndex >= 0 &&
            backslashIndex < trimmed.Length - 1)
        {
            return trimmed.Substring(
                backslashIndex + 1);
        }

        int atIndex =
            trimmed.IndexOf('@');

        if (atIndex > 0)
        {
            return trimmed.Substring(
                0,
                atIndex);
        }

        return trimmed;
    }
}
