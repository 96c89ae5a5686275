/*
 * Finds, loads and installs the FFmpeg dylibs on macOS. Load builds candidate folders: app-local,
 * next to the executable, inside the app bundle's Resources, and several package-manager Cellar
 * paths. After Init it calls ScanDirs, which rewrites the SearchPaths entries in place to descend
 * into version-named subfolders, and then TryLoad runs, with the bundled LGPL build as the
 * fallback. Install downloads a zip, runs the setup script on it through Unzip, clears extended
 * attributes from the result, and checks for libavcodec.
 */
using AlmeLio.Utilities;

namespace AlmeLio.FFmpegHelpers
{
    class OSX : FindFFmpegBase
    {
        public static bool Load()
        {


            var list = new List<string>
            {
                Path.Combine(Statics.AppPath, InstallFolder, "lib"),
                Path.Combine(Statics.ExePath, InstallFolder, "lib")
            };

            // When the executable sits in Contents/MacOS, this resolves to the Resources folder of
            // the same app bundle.
            list.Add(Path.GetFullPath(Path.Combine(Statics.ExePath, "..", "Resources", InstallFolder, "lib"))); //inside package

            //apple silicon
            list.Add("/opt/homebrew/Cellar/ffmpeg@" + FFMpegVersion + "/");
            list.Add("/opt/homebrew/Cellar/ffmpeg/"); //mac os defaults

            //intel
            list.Add("/usr/local/Cellar/ffmpeg/");
            list.Add("/usr/local/Cellar/ffmpeg@" + FFMpegVersion + "/");
            list.Add("/usr/local/homebrew/Cellar/ffmpeg/");


            Init(list, "libavcodec." + Version + ".dylib");
            // ScanDirs runs after Init and before TryLoad, and it edits the SearchPaths entries in
            // place.
            ScanDirs();

            if (TryLoad())
                return true;

            if (TryBootOnBundledLgpl())
                return Found;

            LogBundledMissing();
            return false;
        }

        internal static async Task<bool> Install(bool? gpl = null)
        {
            try
            {
                bool useGpl = gpl ?? EffectiveGpl;
                string targetFolder = InstallFolderFor(useGpl);
                string variant = useGpl ? "" : "-lgpl";
                string installTargetDir = Path.Combine(Statics.AppPath, targetFolder);

                Logger.LogSystem("Downloading FFmpeg" + FFMpegVersion + variant, "Install");
                ManualInstructions = $"Download ffmpeg{FFMpegVersion}{variant} for macOS. Extract into {installTargetDir}";

                // The same x86_64 archive name is used whatever the Mac's architecture.
                string fileName = "https://downloads.example/libs/ffmpeg" + FFMpegVersion + variant + "-macos-x86_64-notarized.zip";
                Logger.LogSystem("Downloading " + fileName, "Install");
                string zipFilePath = Path.Combine(Statics.AppPath, "ffmpeg.zip");

                string sh = Path.Combine(Statics.ExePath, "setup-ffmpeg-osx.sh");
                //install to targetfolder in app path
                string escapedArgs = $"\"{sh}\" {targetFolder} \"{zipFilePath}\"".Replace(@"""", @"\""");

                Directory.CreateDirectory(installTargetDir);

                if (File.Exists(zipFilePath))
                {
                    File.Delete(zipFilePath);
                }

                if (await DownloadFileWithRetriesAsync(fileName, zipFilePath, 3).ConfigureAwait(false))
                {
                    // Unlike on Linux, the script is made executable only after a successful
                    // download.
                    Utilities.FilePermissions.Set(Statics.ExePath, "setup-ffmpeg-osx.sh", Enums.FilePermissionsType.Execute);
                    Unzip(zipFilePath, escapedArgs);
                    StripQuarantine(installTargetDir);
                }

                // The result rests on the dylib existing, so a failed download or script run
                // yields false without an exception.
                return File.Exists(Path.Combine(installTargetDir, "lib", "libavcodec." + Version + ".dylib"));
            }
            catch (Exception e)
            {
                Logger.LogException(e, null, "Install", false);
            }

            return false;
        }

        private static void StripQuarantine(string targetDir)
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "/usr/bin/xattr",
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                
                // -r recurses through the folder and -c clears every extended attribute,
                // quarantine included. WaitForExit makes the clearing finish before Install checks
                // for files.
                psi.ArgumentList.Add("-rc");
                psi.ArgumentList.Add(targetDir);
                System.Diagnostics.Process.Start(psi)?.WaitForExit();
                
                Logger.LogSystem("Gatekeeper quarantine flags stripped from FFmpeg.", "StripQuarantine");
            }
            catch (Exception ex)
            {
                Logger.LogSystem("Failed to strip quarantine flags: " + ex.Message, "StripQuarantine");
            }
        }

        private static void ScanDirs()
        {           
            var paths = SearchPaths;
            for(int i=0; i < paths.Count; i++)
            {
                // Missing folders are left unchanged. For an existing folder such as
                // /usr/local/Cellar/ffmpeg/ with FFMpegVersion "7" and a subfolder "7.1", the
                // entry becomes /usr/local/Cellar/ffmpeg/7.1/lib/.
                if (Directory.Exists(paths[i]))
                {
                    //go into subfolders
                    foreach (var d in new DirectoryInfo(paths[i]).GetDirectories())
                    {
                        if (d.Name.StartsWith(FFMpegVersion))
                            paths[i] += d.Name + "/lib/";
                    }
                }
            }          

        }
    }
}
