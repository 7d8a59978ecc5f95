/*
 * Records that a user reached the print limit by writing a UTC timestamp to a per-user notice file
 * under common application data; any failure, an empty key included, is swallowed.
 */
namespace CyleVel.Service;

internal static class PrintLimitNotificationWriter
{
    private const string NotificationFileName = "print-limit-reached.notice";

    public static void NotifyLimitReached(string userKey)
    {
        try
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(userKey);

            string userFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "GPL",
                "Data",
                "Notifications",
                userKey);

            Directory.CreateDirectory(userFolder);

            string notificationPath = Path.Combine(userFolder, NotificationFileName);
            string timestamp = DateTimeOffset.UtcNow.ToString("O");
            // Overwrites any earlier notice, so the file holds only the latest round-trip ("O")
            // timestamp.
            File.WriteAllText(notificationPath, timestamp);
        }
        catch
        {
            // Notificar al usuario no puede condicionar la cancelación real
            // del trabajo en cola.
        }
    }
}
