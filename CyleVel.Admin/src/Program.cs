namespace CyleVel.Admin;

internal static class Program
{
    private const string MutexName = @"Global\CyleVel.Admin.SingleInstance";

    [STAThread]
    static void Main()
    {
        // Initialize all application-level global settings (theme, high DPI, etc.)
        ApplicationConfiguration.Initialize();

        // PDFsharp asks this resolver only for a font the machine lacks, such as Segoe UI off Windows.
        PdfSharp.Fonts.GlobalFontSettings.FallbackFontResolver = new PdfSharp.Snippets.Font.FailsafeFontResolver();

        // The Global\ prefix makes the mutex visible across all sessions, so a second session is
        // refused too.
        using var singleInstanceMutex = new Mutex(true, MutexName, out bool createdNew);

        if (!createdNew)
        {
            MessageBox.Show(
                "El panel de administración de CyleVel ya se encuentra abierto.",
                "CyleVel",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);

            return;
        }

        Application.Run(new LoginForm());
        // Keeps the mutex reachable until the message loop ends; otherwise it could be collected
        // and released early.
        GC.KeepAlive(singleInstanceMutex);
    }
}
