/*
 * Linux loader: builds the candidate directory list for the machine's architecture, tries to load
 * libavcodec from it, and starts a background install when that fails. The install downloads a
 * prebuilt archive and runs the bundled setup shell script through bash with the ffmpeg{MajVer}
 * folder name. It then deletes the archive and retries loading. Script output flows into the
 * shared Status field, and failures end in Error plus logged manual steps.
 */
namespace AlmeLio.FFmpeg
{
    using Enums;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Threading.Tasks;
    using Utilities;

    internal class Linux : FindFFmpegBase
    {

        public static bool Load()
        {

            // Any architecture other than Arm and Arm64, X64 included, keeps the x86_64 name used
            // in the multiarch library folders below.
            string a = "x86_64";
            switch (System.Runtime.InteropServices.RuntimeInformation.OSArchitecture)
            {
                case System.Runtime.InteropServices.Architecture.Arm:
                    a = "arm";
                    break;
                case System.Runtime.InteropServices.Architecture.Arm64:
                    a = "aarch64";
                    break;
            }
            // The first two entries are relative and are resolved against the application folder
            // by TryLoad; the first one is the folder that Install creates.
            Init([$"ffmpeg{MajVer}/lib", $"ffmpeg-v{MajVer}/workspace/lib", "/usr/local/lib", $"/usr/lib/{a}-linux-gnu", $"/usr/lib/{a}-linux-gnueabi", $"/usr/lib/{a}-linux-gnueabihf"], $"libavcodec.so.{Version}");
            if (TryLoad())
                return true;

            Statics.NeededFFmpegInstall = true;
            Logger.LogSystem("Installing FFmpeg" + MajVer, "Load");
            // Fire-and-forget: Load returns false at once, and the outcome shows up only later
            // through Found, Status and Error.
            _ = Task.Run(async () => await Install().ConfigureAwait(false));
            return false;
        }

        internal static async Task Install()
        {
            // 32-bit ARM has no prebuilt archive, so only a message is left in Error.
            if (Statics.Platform == Platforms.LinuxARM)
            {
                Error = $"No installer available - install ffmpeg v{MajVer} in shared mode for your linux distro, use a 64 bit OS or install using the docker option";
                Logger.LogError(Error, null, false, "Install");
                return;
            }       

            try
            {
                string dl = Statics.IsARM ? "https://ispyfiles.azureedge.net/downloads/ffmpeg" + MajVer + "-linuxarm64.tar.xz" : "https://ispyfiles.azureedge.net/downloads/ffmpeg" + MajVer + "-linuxx64.tar.xz";

                Logger.LogSystem("Downloading " + dl, "Install");
                string setupPath = Path.Combine(Statics.AppPath, "setup-ffmpeg-linux.sh");
                string folder = Path.Combine(Statics.AppPath, "ffmpeg" + MajVer);
                string args = $"\"{setupPath}\" ffmpeg{MajVer}";
                // Each double quote gains a backslash so the whole command can sit inside the
                // double-quoted bash -c argument that Unzip builds around it.
                string escapedArgs = args.Trim().Replace("\"", "\\\"");

                // Backslashes are stripped again for display so the user sees a plain command they
                // can paste into a terminal.
                ManualInstructions = $"<ol class=\"list-group m-2\"><li class=\"list-group-item\">Download <a href=\"{dl}\">{dl}</a></li><li class=\"list-group-item\">Save to {folder}</li><li class=\"list-group-item\">Run in a terminal:<p><code>{escapedArgs.Replace("\\", "")}</code></p></li><li class=\"list-group-item\">Click Retry</li></ol>";

                Directory.CreateDirectory(folder);
                // The setup script must be executable, because bash runs it as a command by its
                // path.
                FilePermissions.Set(Statics.AppPath, "setup-ffmpeg-linux.sh", FilePermissionsType.Execute);


                string filePath = Path.Combine(Statics.AppPath, "ffmpeg.tar.xz");
                // A leftover archive from an earlier attempt is removed; a failed delete is only
                // logged, and the download then overwrites the file with FileMode.Create.
                try
                {
                    if (File.Exists(filePath))
                        File.Delete(filePath);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, null, "Delete File");
                }
                
                // Throws once the retries are used up, which lands in the catch below rather than
                // taking the false branch.
                var result = await DownloadFileWithRetriesAsync(dl, filePath).ConfigureAwait(false);
                if (result)
                {
                    Unzip(filePath, escapedArgs);
                    // The result is ignored here; success shows up as Found being set.
                    TryLoad();
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the one after the last retry, is reported through Error
                // and the logged manual steps.
                Error = ex.Message;
                Logger.LogException(ex, null, "Install");
                Logger.LogSystem(ManualInstructions,"Install");
            }

        }

        /// <summary>
        /// Runs the setup command through bash -c and blocks until it exits, feeding each output
        /// and error line into Status; the path argument is used only to delete the archive
        /// afterwards.
        /// </summary>
        private static void Unzip(string path, string escapedArgs)
        {
            SetStatus("Calling " + escapedArgs.Replace("\\", ""));
            ProcessStartInfo info = new()
            {
                FileName = "/bin/bash",
                Arguments = "-c \"" + escapedArgs + "\"",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardErrorEncoding = System.Text.Encoding.UTF8,
                StandardOutputEncoding = System.Text.Encoding.UTF8
            };

            using (Process process = new Process { StartInfo = info, EnableRaisingEvents = true })
            {
                process.ErrorDataReceived += new DataReceivedEventHandler((sender, e) =>
                {
                    SetStatus(e.Data);
                });
                process.OutputDataReceived += new DataReceivedEventHandler((sender, e) =>
                {
                    SetStatus(e.Data);
                });
                process.Exited += new EventHandler((sender, e) =>
                {
                });
                process.Start();
                // The asynchronous reads begin after Start and before WaitForExit so that neither
                // redirected pipe fills up and stalls the script.
                process.BeginErrorReadLine();
                process.BeginOutputReadLine();
                process.WaitForExit();
            }
            try
            {
                // The archive is removed whatever the script did, and a failed delete is ignored.
                File.Delete(path);
            }
            catch
            {
                //ignore
            }
        }
    }
}
