using System;
using System.Diagnostics;

namespace AlmeLio.Utilities
{
    /// <summary>
    /// Opens an address or file with the desktop's default program.
    /// </summary>
    public static class OpenHelper
    {
        public static void Open(string target)
        {
            if (string.IsNullOrWhiteSpace(target))
                return;
            try
            {
                ProcessStartInfo psi;
                if (OperatingSystem.IsWindows())
                    psi = new ProcessStartInfo(target) { UseShellExecute = true };
                else if (OperatingSystem.IsMacOS())
                    psi = new ProcessStartInfo("open", target);
                else
                    psi = new ProcessStartInfo("xdg-open", target);
                using (Process.Start(psi))
                {
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, null, nameof(Open));
            }
        }
    }
}
