using System.Diagnostics;

namespace FenbeTix
{
    public static class Associations
    {
        /// <summary>
        /// ProgId / RegisteredApplications name used by Windows default-app settings.
        /// </summary>
        public const string AppRegistryName = "FenbeTix";

        /// <summary>Launch Windows default-apps settings on the registered page.</summary>
        public static void OpenDefaultAppsSettings()
        {
            try
            {
                // This link opens the page for the app registered under AppRegistryName; if it
                // fails, the fallback opens the general default-apps page.
                Process.Start(new ProcessStartInfo(
                    "ms-settings:defaultapps?registeredAppUser=" + AppRegistryName)
                { UseShellExecute = true });
            }
            catch
            {
                try { Process.Start("ms-settings:defaultapps"); } catch { }
            }
        }
    }
}
