using System.Collections.Generic;
using System.Diagnostics;

namespace AlmeLio.Utilities
{
    /// <summary>
    /// Runs a command line tool to its end and returns what it printed.
    /// </summary>
    public static class CMD
    {
        /// <summary>
        /// The tool's output lines (with the error stream too when asked, where tools like
        /// ffmpeg print their listings), or null when the tool could not be started.
        /// </summary>
        public static List<string> GetOutput(string executable, string arguments, bool includeErrors = false)
        {
            var lines = new List<string>();
            try
            {
                var psi = new ProcessStartInfo(executable, arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    RedirectStandardInput = true,
                    CreateNoWindow = true
                };
                using var process = new Process { StartInfo = psi };
                process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
                process.ErrorDataReceived += (_, e) => { if (e.Data != null && includeErrors) lock (lines) lines.Add(e.Data); };
                process.Start();
                process.StandardInput.Close();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                process.WaitForExit();
            }
            catch (System.Exception ex)
            {
                Logger.LogException(ex, "CMD " + executable);
                return null;
            }
            return lines;
        }
    }
}
