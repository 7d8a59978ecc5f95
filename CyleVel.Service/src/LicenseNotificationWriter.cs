/*
 * Writes a per-user marker file whose content is the current UTC time in round-trip format, in a
 * machine-wide folder named after the user key. Any failure, including a blank key, is swallowed,
 * so callers never see an exception from it.
 */
namespace CyleVel.Service;

internal static class LicenseNotificationWriter
{
    private const string NotificationFileName =
        "license-invalid.notice";

    public static void NotifyInvalidLicense(string userKey)
    {
        try
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(userKey);

            var directory =
                Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.CommonApplicationData),
                    "GPL",
                    "Data",
                    "Notifications",
                    userKey);

            Directory.CreateDirectory(directory);

            var noticePath =
                Path.Combine(directory, NotificationFileName);

            var content =
                DateTimeOffset.UtcNow.ToString("O");

            // Overwrites any earlier notice, so only the latest time is kept.
            File.WriteAllText(noticePath, content);
        }
        catch
        {
            // No debe afectar la supervisión de impresiones.
        }
    }
}
