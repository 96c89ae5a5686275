using AlmeLio.Utilities;
using Microsoft.Win32;
using System.Runtime.Versioning;

namespace AgentCore
{
    public partial class Program
    {
        /// <summary>
        /// Keeps the version that Windows lists for the installed program in step with this build.
        /// </summary>
        [SupportedOSPlatform("windows")]
        private static void SyncUninstallDisplayVersion()
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{" + UninstallGuid.ToString().ToUpperInvariant() + "}", true);
                // Nothing to update when the program was not installed by the installer.
                if (key != null && (key.GetValue("DisplayVersion") as string) != AlmeLio.Statics.ProductVersion)
                    key.SetValue("DisplayVersion", AlmeLio.Statics.ProductVersion);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, null, "SyncUninstallDisplayVersion");
            }
        }

        [SupportedOSPlatform("windows")]
        private static int UninstallServiceWindows()
        {
            if (!IsAdministrator())
            {
                Logger.LogSystem("To do this please run as an administrator", "UninstallServiceWindows");
                return 1;
            }

            ServiceHelper.StopService();
            ServiceHelper.Uninstall();

            Logger.LogSystem("Uninstalled service.", "UninstallServiceWindows");
            return 0;
        }
    }
}
