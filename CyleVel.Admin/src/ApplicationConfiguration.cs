namespace CyleVel.Admin;

/// <summary>
/// On .NET Framework the WinForms build does not generate this class; these are the settings it
/// applies.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
