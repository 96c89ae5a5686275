/*
 * Finds, loads and installs the FFmpeg native libraries on Linux. Load first stops with an
 * exception unless glibc 2.28 or later is detected. It then maps the OS architecture to a
 * multiarch directory name and makes ALSA's symbols global, from the host or from a stub beside
 * the FFmpeg libraries. Finally it builds an ordered list of candidate directories for the base
 * class's Init and TryLoad, with a bundled LGPL build as the fallback. Install picks the GPL or
 * LGPL build, downloads a tar.xz for the platform, runs the setup shell script through Unzip, and
 * reports success only if libavcodec then exists in the target lib folder.
 */
using AlmeLio.Utilities;
using System.Runtime.InteropServices;

namespace AlmeLio.FFmpegHelpers
{
    class Linux : FindFFmpegBase
    {
        // dlopen(3) flag setters - see man 3 dlopen on Ubuntu and RedHat.
        private const int RTLD_LAZY = 0x00001;
        private const int RTLD_GLOBAL = 0x00100; // visible to libraries loaded later

        /// <summary>
        /// Returns a pointer to a C string that glibc owns; it is read with Marshal.PtrToStringAnsi
        /// below and never freed.
        /// </summary>
        [DllImport("libc", EntryPoint = "gnu_get_libc_version")]
        private static extern nint GnuGetLibcVersion();

        /// <summary>
        /// Returns a nonzero handle on success and zero on failure, and zero is the only failure
        /// signal checked below.
        /// </summary>
        [DllImport("libdl.so.2", EntryPoint = "dlopen")]
        private static extern nint DlOpen(string filename, int flags);

        /// <summary>
        /// Pre-loads ALSA globally before libavdevice is touched. If the host has
        /// no libasound, a stub in the FFmpeg lib directory is loaded instead.
        /// </summary>
        private static void PreloadAlsa(string ffmpegLibDir)
        {
            // The handle is never closed, so the host library stays loaded for the life of the
            // process.
            IntPtr handle = DlOpen("libasound.so.2", RTLD_GLOBAL | RTLD_LAZY);
            if (handle != IntPtr.Zero)
                return; // host libasound is available - nothing to do

            // Host has no libasound. Fall through to a local stub next to the
            // FFmpeg libraries.
            string stub = Path.Combine(ffmpegLibDir, "libasound_stub.so.2");
            // ffmpegLibDir comes from Load: it is the Docker variant lib folder when that exists,
            // otherwise the lib folder under the app path.
            if (File.Exists(stub))
            {
                IntPtr stubHandle = DlOpen(stub, RTLD_GLOBAL | RTLD_LAZY);
                if (stubHandle != IntPtr.Zero)
                {
                    Logger.LogSystem("ALSA not found — loaded stub; USB microphones unavailable", "PreloadAlsa");
                    return;
                }
                // Reached when the stub file exists but dlopen returns zero; like every other
                // branch this only logs, so Load continues either way.
                Logger.LogWarning("ALSA stub failed to load; libavdevice may not initialise", null, "Unknown");
            }
            else
            {
                Logger.LogWarning("ALSA not found and no stub present; libavdevice may not initialise", null, "Unknown");
            }
        }

        /// <summary>
        /// Returns the glibc version running this process, or null if it can
        /// not be determined (musl-based image, ancient glibc, etc.).
        /// </summary>
        private static Version? GetGlibcVersion()
        {
            try
            {
                var ptr = GnuGetLibcVersion();
                string? v = Marshal.PtrToStringAnsi(ptr);
                // Version.TryParse needs at least major.minor, so "2.31" parses to 2.31, while a
                // null pointer string or a bare "2" fails and falls through to null.
                if (System.Version.TryParse(v, out var ver))
                    return ver;
            }
            catch
            {
                // gnu_get_libc_version isn't exported on musl-based distros
                // (Alpine etc.) - treated as "glibc not detected".
            }
            return null;
        }

        private static void CheckGlibcVersion()
        {
            var minimum = new Version(2, 28);
            var running = GetGlibcVersion();
            // A missing version counts as too old, so musl systems stop here before any library is
            // opened. For example, 2.27 is below 2.28 and throws, while 2.35 passes.
            if (running is null || running < minimum)
            {
                string which = running is not null ? $"glibc {running}" : "glibc not detected (musl or other libc?)";
                throw new PlatformNotSupportedException(
                    $"FFmpeg {FindFFmpegBase.FFMpegVersion} requires glibc 2.28 or later ({which}). " +
                    "Please use a glibc-based distribution — Ubuntu 18.10+, Debian 10+, or equivalent.");
            }
        }

        public static bool Load()
        {
            CheckGlibcVersion();
            string arch = "x86_64";
            // Any architecture not listed keeps the x86_64 default. Arm64 yields
            // /usr/lib/aarch64-linux-gnu, and Arm yields arm-linux-gnu plus the gnueabi and
            // gnueabihf variants added below.
            switch (RuntimeInformation.OSArchitecture)
            {
                case Architecture.Arm:
                    arch = "arm";
                    break;
                case Architecture.Arm64:
                    arch = "aarch64";
                    break;
                case Architecture.X86:
                case Architecture.X64:
                    arch = "x86_64";
                    break;
            }
            // Determine FFmpeg lib directory (Docker variant path or default local path)
            string ffmpegLibDir = Path.Combine(Statics.AppPath, InstallFolder, "lib");
            // The Docker variant folder replaces the default only if it exists; otherwise the ALSA
            // stub is looked for in the app's own install folder.
            if (Statics.IsDocker)
            {
                string variantLib = Path.Combine(DockerVariantRoot, InstallFolder, "lib");
                if (Directory.Exists(variantLib))
                    ffmpegLibDir = variantLib;
            }
            // This runs before TryLoad opens any FFmpeg library, so ALSA (or the stub) is already
            // globally visible when libavdevice resolves its symbols.
            PreloadAlsa(ffmpegLibDir);

            var list = new List<string>();
            // Here the Docker variant folder is added without the existence check used above, and
            // it comes before the relative install folders and the system library paths.
            if (Statics.IsDocker)
                list.Add(Path.Combine(DockerVariantRoot, InstallFolder, "lib"));
            list.Add(InstallFolder + "/lib");
            list.Add("ffmpeg-v" + FFMpegVersion + "/workspace/lib");
            list.Add("/usr/local/lib");
            list.Add("/usr/lib/" + arch + "-linux-gnu");
            list.Add("/usr/lib/" + arch + "-linux-gnueabi");
            list.Add("/usr/lib/" + arch + "-linux-gnueabihf");


            Init(list, "libavcodec.so." + Version);
            if (TryLoad())
                return true;

            // The fallback's result is reported through Found rather than as a literal true.
            if (TryBootOnBundledLgpl())
                return Found;

            LogBundledMissing();
            return false;
        }


        internal static async Task<bool> Install(bool? gpl = null)
        {
            try
            {
                // A null argument defers to EffectiveGpl. Only the LGPL build gets the "-lgpl"
                // suffix in the archive name.
                bool useGpl = gpl ?? EffectiveGpl;
                string targetFolder = InstallFolderFor(useGpl);
                string variant = useGpl ? "" : "-lgpl";
                string dir = Statics.IsDocker
                    ? Path.Combine(DockerVariantRoot, targetFolder)
                    : Path.Combine(Statics.AppPath, targetFolder);
                string url = "";

                // The three cases differ only in the architecture suffix of the archive name.
                switch (Statics.Platform)
                {
                    case Enums.Platforms.LinuxARM:
                        url = "https://downloads.example/libs/ffmpeg" + FFMpegVersion + variant + "-linux-armhf.tar.xz";
                        break;
                    case Enums.Platforms.LinuxARM64:
                        url = "https://downloads.example/libs/ffmpeg" + FFMpegVersion + variant + "-linux-arm64.tar.xz";
                        break;
                    case Enums.Platforms.Linux64:
                        url = "https://downloads.example/libs/ffmpeg" + FFMpegVersion + variant + "-linux-x86_64.tar.xz";
                        break;
                }
                Logger.LogSystem("Downloading " + url, "Install");
                // The manual instructions tell the user to save the archive to this same path
                // before running the script.
                string filePath = Path.Combine(Statics.AppPath, "ffmpeg.tar.xz");


                // Run the shell script from the app directory
                string sh = Path.Combine(Statics.AppPath, "setup-ffmpeg-linux.sh");
                // Docker variant installs pass the target folder relative to
                // the app directory.
                string shArgTarget = Statics.IsDocker
                    ? "\"" + Path.GetRelativePath(Statics.AppPath, dir).Replace('\\', '/') + "\""
                    : targetFolder;
                // Every double quote is backslash-escaped. For example, script
                // /app/setup-ffmpeg-linux.sh with target ffmpeg becomes
                // \"/app/setup-ffmpeg-linux.sh\" ffmpeg, which is the form passed to Unzip.
                string escapedArgs = ("\"" + sh + "\" " + shArgTarget)
                    .Trim()
                    .Replace(@"""", @"\""");

                // Removing the backslashes turns the escaped argument string back into a plain
                // command a user can paste into a terminal.
                ManualInstructions = $"Download {url}, Save / rename to {filePath} and run in a terminal: {escapedArgs.Replace(@"\", "")}";


                Directory.CreateDirectory(dir);
                // The script is made executable before the download, because Unzip receives the
                // command that runs it.
                FilePermissions.Set(Statics.AppPath, "setup-ffmpeg-linux.sh", Enums.FilePermissionsType.Execute);

                // A stale archive that cannot be deleted is only logged; the download still goes
                // ahead.
                try
                {
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, null, "Delete File", false);
                }

                // Three download attempts are made. If all fail, the script is skipped and the
                // file check below returns false.
                if (await DownloadFileWithRetriesAsync(url, filePath, 3).ConfigureAwait(false))
                    Unzip(filePath, escapedArgs);

                // Validate that the shell script actually placed libavcodec.
                return File.Exists(Path.Combine(dir, "lib", "libavcodec.so." + Version));
            }
            catch (Exception ex)
            {
                // Error keeps the message for callers, and the manual steps are logged so the user
                // can finish the install by hand.
                Error = ex.Message;
                Logger.LogException(ex, null, "Install", false);
                Logger.LogSystem(ManualInstructions, "Install");
            }
            return false;
        }
    }
}
