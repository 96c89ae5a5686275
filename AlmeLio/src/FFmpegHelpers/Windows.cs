/*
 * Finds, loads and installs the FFmpeg DLLs on Windows. Load searches the install folder under
 * DllPath, and also DllPath itself when the GPL build is in effect, before falling back to the
 * bundled LGPL build. Install downloads a zip to a randomly named file and extracts it into the
 * install folder. PreloadSupportLibraries loads the helper DLLs from a given folder and hands back
 * their handles.
 */
using AlmeLio.Utilities;
using System.Runtime.InteropServices;

namespace AlmeLio.FFmpegHelpers
{
    class Windows : FindFFmpegBase
    {
        /// <summary>
        ///     Loads the support libraries found in the given directory ahead of FFmpeg.
        ///     Returns the handles of the libraries that were loaded; safe no-op if nothing is found.
        /// </summary>
        internal static List<nint> PreloadSupportLibraries(string dir)
        {
            // The list holds only handles that loaded successfully. Missing files are skipped
            // silently and failed loads are logged. An exception ends the loop but keeps the
            // handles gathered so far.
            var preloaded = new List<nint>();
            try
            {
                foreach (var lib in SupportLibraries)
                {
                    string fullPath = Path.Combine(dir, lib);
                    if (!File.Exists(fullPath))
                        continue;

                    if (NativeLibrary.TryLoad(fullPath, out nint handle))
                    {
                        preloaded.Add(handle);
                        Logger.LogSystem("Preloaded " + lib, "PreloadSupportLibraries");
                    }
                    else
                        Logger.LogMessage("Could not preload " + lib, null, "PreloadSupportLibraries");
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "PreloadSupportLibraries");
            }
            return preloaded;
        }

        /// <summary>
        /// These are tried in array order: libwinpthread-1.dll is loaded before libvpl.dll.
        /// </summary>
        static readonly string[] SupportLibraries = { "libwinpthread-1.dll", "libvpl.dll" };

        public static bool Load()
        {
            var list = new List<string>
            {
                Path.Combine(Statics.DllPath, InstallFolder)
            };
                        
            // DllPath itself is searched only for the GPL build, and after the install folder.
            if (EffectiveGpl)
                list.Add(Statics.DllPath);

            Init(list, "avcodec-" + Version + ".dll");
            if (TryLoad())
                return true;

            //fall back to bundled LGPL build if present
            if (TryBootOnBundledLgpl())
                return Found;

            LogBundledMissing();
            return false;
        }

        static string Ext = "zip";

        internal static async Task<bool> Install(bool? gpl = null)
        {
            bool useGpl = gpl ?? EffectiveGpl;

            // The archive is always the x64 build, whatever the machine's architecture.
            string arch = "x64";

            string url = $"https://downloads.example/libs/ffmpeg{FFMpegVersion}{(useGpl ? "" : "-lgpl")}-windows-{arch}.zip";
            // Gives a four-digit suffix from 1000 to 9999, for example ffmpeg_4821.zip.
            var rnd = new Random().Next(1000, 10000).ToString();
            string targetFile = "ffmpeg_" + rnd + "." + Ext;
            string filePath = Path.Combine(Statics.DllPath, targetFile);
            string targetFolder = InstallFolderFor(useGpl);
            string targetDir = Path.Combine(Statics.DllPath, targetFolder);
            ManualInstructions = "Download " + url + " and Extract it into " + targetDir;

            try
            {
                if (await DownloadFileWithRetriesAsync(url, filePath, 3).ConfigureAwait(false))
                {
                    // Ext is "zip", so the archive is extracted with UnzipTo into the install
                    // folder.
                    if (Ext == "zip")
                        UnzipTo(filePath, targetDir);
                    else
                        Extract(filePath, targetDir);
                    // Here success means the download and extraction finished; no check for
                    // avcodec follows.
                    return true;
                }
                else
                    return false;
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                Logger.LogException(ex, null, "Install", false);
                Logger.LogSystem(ManualInstructions, "Install");
                return false;
            }
        }
    }
}
