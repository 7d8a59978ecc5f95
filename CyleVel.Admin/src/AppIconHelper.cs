namespace CyleVel.Admin
{
    /// <summary>
    /// Gives forms the icon embedded in the running executable.
    /// </summary>
    internal static class AppIconHelper
    {
        public static void Apply(Form form)
        {
            // Extraction can throw or return null; either way the form keeps its default icon.
            try
            {
                var icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

                if (icon != null)
                {
                    form.Icon = icon;
                }
            }
            catch
            {
                // No bloquea la apertura si el icono ejecutable no está disponible.
            }
        }
    }
}
