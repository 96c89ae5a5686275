using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using AlmeLio.Server.WebRTC;
using AlmeLio.Utilities;
using FFmpeg.AutoGen;
using SharpCompress.Archives;
using SharpCompress.Common;

namespace AlmeLio.FFmpegHelpers
{
    public class FindFFmpegBase
    {
        public static string FFMpegVersion = "7";
        public static bool Found;
        public static string Error;
        public static string BuildConfiguration = "";
        public static string SoftwareH264Encoder = "";
        public static string SoftwareHEVCEncoder = "";
        public static string ManualInstructions = "";

        // The build that paths/version-suffixes resolve to: the user's preference unless overridden.
        // A variant-load fallback (TryBootOnBundledLgpl) pins a process-local override rather than Conf, so a
        // failed GPL load doesn't rewrite the preference.
        internal static bool? VariantOverride;
        internal static bool EffectiveGpl => VariantOverride ?? Statics.Conf.FFmpegGPL;
        internal static string VariantSuffix => EffectiveGpl ? "" : "-lgpl";
        internal static string InstallFolder => InstallFolderFor(EffectiveGpl);
        internal static string InstallFolderFor(bool gpl) => "ffmpeg" + FFMpegVersion + (gpl ? "" : "-lgpl");

        // Secondary download source for FFmpeg build archives.
        private const string FFmpegMirrorRepo = "https://builds.example/ffmpeg-build/releases/download/";

        // If the user prefers GPL but it couldn't be loaded, fall back to the bundled LGPL build
        // for this run and fetch GPL in the background. Returns false when no fallback applies.
        internal static bool TryBootOnBundledLgpl()
        {
            // Returns false when FFmpeg is already loaded, when the user prefers LGPL anyway, or
            // when the LGPL override is already pinned, so the fallback runs at most once per
            // process.
            if (Found || !Statics.Conf.FFmpegGPL || VariantOverride == false) return false;
            var wasInstalled = VariantInstalled(true);
            Logger.LogWarning(wasInstalled
                ? "The selected GPL FFmpeg build could not be loaded - running on the standard (LGPL) build and re-downloading GPL in the background. It will be used after the next restart."
                : "The selected GPL FFmpeg build isn't installed - running on the standard (LGPL) build and downloading GPL in the background. Agent will restart automatically when it is ready.");
            // Pinned in a process-local override instead of Conf, so the stored GPL preference
            // survives a failed load.
            VariantOverride = false;
            // Init returns early while _inited is set, so it must be cleared before
            // FFmpegHelper.Init runs or the old GPL search paths would be reused.
            _inited = false; // allow the search paths to be set up again for the LGPL build
            SearchPaths = null;
            FFmpegHelper.Init(); // reload FFmpeg for the lifetime of this process
            if (Found)
            {
                // Stage GPL in the background; restart into it once downloaded if it wasn't installed before.
                _ = Task.Run(() => StageGplAfterBoot(!wasInstalled));
            }
            return true;
        }

        // Names the intended build and where we looked, so the log fully diagnoses the failure.
        internal static void LogBundledMissing()
        {
            Logger.LogError($"FFmpeg {FFMpegVersion}{VariantSuffix} could not be loaded from any of: {string.Join(", ", SearchPaths ?? new List<string>())}. The bundled FFmpeg build is missing or damaged - reinstall Agent DVR. Video will not work until this is fixed.");
        }

        // Downloads the GPL build in the background after an LGPL fallback boot and, if requested and GPL
        // is still the preference, restarts into it. Conf is never changed here.
        private static async Task StageGplAfterBoot(bool restartWhenReady)
        {
            var outcome = VariantDownloadOutcome.Failed;
            try { outcome = await DownloadVariantAsync(true).ConfigureAwait(false); }
            catch (Exception ex) { Logger.LogException(ex, "GPL FFmpeg background download"); }

            if (outcome != VariantDownloadOutcome.Ok)
            {
                // Busy means another download is already running, so it returns without logging an
                // error.
                if (outcome == VariantDownloadOutcome.Failed)
                    Logger.LogError("GPL FFmpeg download failed - continuing on the standard (LGPL) build. It will be retried on the next restart. Check server connectivity, or turn off Software Encoders (FFmpeg GPL) in Server Settings to stop retrying.");
                return;
            }

            // Only restart if the user still prefers GPL (did not switch to LGPL while we were downloading).
            if (!restartWhenReady || !Statics.Conf.FFmpegGPL) return;
            // Conf is read again here because the user may have switched to LGPL during the
            // download.
            Logger.LogSystem("GPL FFmpeg build downloaded - restarting to apply.");
            RTCServer.SendToAll("broadcast", LocRm.GetString("ffmpegvariantrestart"));
            // Leaves two seconds between the client broadcast and the restart.
            await Task.Delay(2000).ConfigureAwait(false);
            Updater.Restart();
        }

        // The Media/XML folder under the non-debug application path.
        internal static string DockerVariantRoot =>
            Path.Combine(Statics.AppPathNonDebug, "Media", "XML");

        // True when the loaded FFmpeg build was configured with --enable-gpl.
        public static bool IsGPLBuild => BuildConfiguration.Contains("--enable-gpl", StringComparison.OrdinalIgnoreCase);

        // First name in the list that this FFmpeg build actually has with a working
        // codec. Empty when the build has none of them.
        internal static unsafe string FirstAvailableEncoder(params string[] names)
        {
            foreach (var name in names)
            {
                try
                {
                    var codec = ffmpeg.avcodec_find_encoder_by_name(name);
                    // Continues with the next name when the encoder isn't registered or a context
                    // can't be allocated.
                    if (codec == null) continue;
                    // A registered encoder can still fail to open, so test-open it with a plausible camera size.
                    var ctx = ffmpeg.avcodec_alloc_context3(codec);
                    if (ctx == null) continue;
                    ctx->width = 320;
                    ctx->height = 240;
                    ctx->time_base = new AVRational { num = 1, den = 30 };
                    ctx->framerate = new AVRational { num = 30, den = 1 };
                    ctx->pix_fmt = AVPixelFormat.AV_PIX_FMT_YUV420P;
                    var ret = ffmpeg.avcodec_open2(ctx, codec, null);
                    // The context is freed before the result is checked, so it is released whether
                    // the open succeeded or failed.
                    ffmpeg.avcodec_free_context(&ctx);
                    if (ret >= 0) return name;
                    Logger.LogMessage($"Encoder {name} is in this FFmpeg build but failed a test open ({ret}) - skipping");
                }
                catch { }
            }
            return "";
        }

        // Is the given build present on disk (avcodec library in its install folder).
        internal static bool VariantInstalled(bool? gpl = null)
        {
            try
            {
                var g = gpl ?? Statics.Conf.FFmpegGPL;
                var folder = InstallFolderFor(g);
                // Example: with FFMpegVersion "9.0.1" and LGPL, this checks
                // "ffmpeg9.0.1-lgpl/avcodec-63.dll" under DllPath. Only GPL also accepts
                // avcodec-63.dll placed directly in DllPath.
                return File.Exists(Path.Combine(Statics.DllPath, folder, "avcodec-" + Version + ".dll"))
                    || (g && File.Exists(Path.Combine(Statics.DllPath, "avcodec-" + Version + ".dll"))); // GPL build directly in the dll folder
            }
            catch { return false; }
        }

        // serialize overlapping variant downloads
        private static int _variantDownloadActive;
        internal static bool VariantDownloadActive => Volatile.Read(ref _variantDownloadActive) == 1;

        internal enum VariantDownloadOutcome { Ok, Failed, Busy }

        // Installs just the requested build, independent of the current FFmpegGPL preference.
        // Returns Busy when another download is already running.
        internal static async Task<VariantDownloadOutcome> DownloadVariantAsync(bool wantGpl)
        {
            // An atomic test-and-set, so of two overlapping calls only one installs and the other
            // gets Busy straight away.
            if (Interlocked.Exchange(ref _variantDownloadActive, 1) == 1) return VariantDownloadOutcome.Busy;
            try
            {
                await Windows.Install(wantGpl).ConfigureAwait(false);
                // Success is judged by the avcodec file on disk rather than by Install returning,
                // so an install that leaves no library counts as Failed.
                return VariantInstalled(wantGpl) ? VariantDownloadOutcome.Ok : VariantDownloadOutcome.Failed;
            }
            finally { Interlocked.Exchange(ref _variantDownloadActive, 0); }
        }

        // libavcodec major version for the configured FFmpeg version.
        internal static string Version
        {
            get
            {
                // The switch matches the whole version string, so any value not listed, including
                // "9.0.1", maps to "63".
                switch (FFMpegVersion)
                {
                    case "7": return "61";
                    case "8":
                    case "8.1": return "62";
                    default: return "63";
                }
            }
        }

        private static bool _inited = false;

        // OS-agnostic setup: the per-OS Init() supplies the path list and library name, then calls this.
        // A custom FFmpeg folder from the config is probed first.
        internal static void Init(List<string> paths, string library)
        {
            // Later calls are ignored until _inited is cleared, as TryBootOnBundledLgpl does.
            if (_inited) return;

            if (!string.IsNullOrEmpty(Statics.Conf.FFMPEG_DIR))
                paths.Insert(0, Statics.Conf.FFMPEG_DIR);

            SearchLibrary = library;
            SearchPaths = paths;
            _inited = true;
        }

        internal static List<string> SearchPaths;
        internal static string SearchLibrary;

        public static void SetStatus(string status)
        {
            // Null or empty lines, such as the final null from redirected process output, are not
            // logged.
            if (string.IsNullOrEmpty(status))
                return;

            Logger.LogSystem(status);
        }

        // Mirror URL for a FFmpeg build archive, or null if the URL can't be parsed.
        internal static string GetMirrorUrl(string url)
        {
            try
            {
                var file = Path.GetFileName(new Uri(url).AbsolutePath);
                // Example: for ".../download/x/ffmpeg-win.zip" this returns the mirror base +
                // "v9.0.1/ffmpeg-win.zip", keeping only the file name of the original URL.
                return FFmpegMirrorRepo + "v" + FFMpegVersion + "/" + file;
            }
            catch { return null; }
        }

        public static async Task<bool> DownloadFileWithRetriesAsync(string url, string outputPath, int maxRetries = 3)
        {
            var sources = new List<string> { url };
            var mirror = GetMirrorUrl(url);
            // The mirror is only added when it differs from the primary URL, so the same source
            // isn't tried twice.
            if (!string.IsNullOrEmpty(mirror) && !string.Equals(mirror, url, StringComparison.OrdinalIgnoreCase))
                sources.Add(mirror);
            try
            {
                await ResilientDownloader.DownloadFileAsync(sources, outputPath, maxRetries, 16 * 1024, 1024 * 1024L,
                    (attempt, u) => SetStatus("Downloading " + u + " to " + outputPath), null).ConfigureAwait(false);
                return true;
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                SetStatus("Install Failed");
                // Never returns false. A failure after all sources and retries becomes an
                // ApplicationException for the caller.
                throw new ApplicationException("Download failed after maximum retries.");
            }
        }

        public static void Unzip(string path, string escapedArgs)
        {
            // Backslashes are stripped only from the logged text. The command itself runs with its
            // escaping intact.
            SetStatus("Calling " + escapedArgs.Replace("\\", ""));
            var startInfo = new ProcessStartInfo
            {
                FileName = Statics.bashPath,
                Arguments = "-c \"" + escapedArgs + "\"",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardErrorEncoding = System.Text.Encoding.UTF8,
                StandardOutputEncoding = System.Text.Encoding.UTF8
            };

            using (Process process = new Process { StartInfo = startInfo, EnableRaisingEvents = true })
            {
                process.ErrorDataReceived += (sender, e) =>
                {
                    SetStatus(e.Data);
                };
                process.OutputDataReceived += (sender, e) =>
                {
                    SetStatus(e.Data);
                };
                process.Exited += (sender, e) => { };

                process.Start();
                process.BeginErrorReadLine();
                process.BeginOutputReadLine();
                // Blocks until the shell exits. The archive is then deleted whatever the exit code
                // was.
                process.WaitForExit();
            }

            try
            {
                File.Delete(path);
            }
            catch
            {
            }
        }

        private static unsafe string GetHardwareEncoderName()
        {
            if (!Statics.GPUAvailable)
            {
                Logger.LogMessage("Hardware Probe: skipped (GPU disabled / software-only mode).");
                return "";
            }
            // One handle is reused across all probes. Each successful create is unreferenced
            // before returning, and a failed create leaves nothing to release.
            AVBufferRef* hwDeviceCtx = null;
            int ret;

            // OS AND GPU Check
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // 1. Prioritize Apple Silicon / Apple hardware (VideoToolbox)
                ret = ffmpeg.av_hwdevice_ctx_create(&hwDeviceCtx, AVHWDeviceType.AV_HWDEVICE_TYPE_VIDEOTOOLBOX, null, null, 0);
                if (ret == 0)
                {
                    ffmpeg.av_buffer_unref(&hwDeviceCtx);
                    Logger.LogMessage("Hardware Probe: Detected Apple hardware (VideoToolbox).");
                    return "h264_videotoolbox";
                }
            }

            // 2. Check for NVIDIA (NVENC)
            ret = ffmpeg.av_hwdevice_ctx_create(&hwDeviceCtx, AVHWDeviceType.AV_HWDEVICE_TYPE_CUDA, null, null, 0);
            if (ret == 0)
            {
                ffmpeg.av_buffer_unref(&hwDeviceCtx);
                Logger.LogMessage("Hardware Probe: Detected NVIDIA GPU (NVENC).");
                return "h264_nvenc";
            }

            //Check for AMD Windows (AMF)
            var codec = ffmpeg.avcodec_find_encoder_by_name("h264_amf");
            if (codec != null)
            {
                var ctx = ffmpeg.avcodec_alloc_context3(codec);
                // AMF has no device-type probe here, so the encoder itself is test-opened with a
                // small NV12 frame. Only a return of exactly 0 counts as success.
                ctx->width = 128;
                ctx->height = 128;
                ctx->time_base = new AVRational { num = 1, den = 30 };
                ctx->pix_fmt = AVPixelFormat.AV_PIX_FMT_NV12;
                // Try opening the codec
                ret = ffmpeg.avcodec_open2(ctx, codec, null);

                if (ret == 0)
                {
                    ffmpeg.avcodec_free_context(&ctx);
                    Logger.LogMessage("Hardware Probe: Detected AMD GPU (AMF).");
                    return "h264_amf";
                }
                ffmpeg.avcodec_free_context(&ctx);
            }

            // 3. Check for Intel (QSV)
            ret = ffmpeg.av_hwdevice_ctx_create(&hwDeviceCtx, AVHWDeviceType.AV_HWDEVICE_TYPE_QSV, null, null, 0);
            if (ret == 0)
            {
                ffmpeg.av_buffer_unref(&hwDeviceCtx);
                Logger.LogMessage("Hardware Probe: Detected Intel GPU (QSV).");
                return "h264_qsv";
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // 4. Check VAAPI on the default device first.
                ret = ffmpeg.av_hwdevice_ctx_create(&hwDeviceCtx, AVHWDeviceType.AV_HWDEVICE_TYPE_VAAPI, null, null, 0);
                if (ret == 0)
                {
                    ffmpeg.av_buffer_unref(&hwDeviceCtx);
                    Logger.LogMessage("Hardware Probe: Detected VAAPI hardware.");
                    return "h264_vaapi";
                }
                // Fall back to a scan across all render nodes in ascending order.
                string[] nodes;
                bool inDocker;
                try
                {
                    nodes = Directory.Exists("/dev/dri")
                        ? Directory.GetFiles("/dev/dri", "renderD*")
                        : Array.Empty<string>();
                    // Ordinal sort, so for example renderD128 is tried before renderD129 and the
                    // first working node wins.
                    Array.Sort(nodes, StringComparer.Ordinal);
                }
                catch (Exception ex)
                {
                    Logger.LogMessage("Hardware Probe: Could not enumerate /dev/dri (" + ex.Message + ").");
                    nodes = Array.Empty<string>();
                }
                inDocker = File.Exists("/.dockerenv");

                foreach (var node in nodes)
                {
                    // Skip render nodes whose kernel driver can't hardware-encode: nouveau has no usable
                    // video-encode path, and vgem/vkms are virtual devices.
                    var driver = GetDrmDriverName(node);
                    // A null driver name (the sysfs link can't be read) matches none of the skips,
                    // so the node is still probed.
                    if (driver == "nouveau")
                    {
                        Logger.LogWarning("Hardware Probe: skipping " + Path.GetFileName(node) + " — NVIDIA GPU on the open-source 'nouveau' driver, which can't hardware-encode video. To use this GPU, install the proprietary NVIDIA driver and reboot (it blacklists nouveau automatically).");
                        continue;
                    }
                    if (driver == "vgem" || driver == "vkms")
                    {
                        Logger.LogMessage($"Hardware Probe: skipping {Path.GetFileName(node)} — virtual/software DRM device ('{driver}'), not a hardware encoder.");
                        continue;
                    }
                    ret = ffmpeg.av_hwdevice_ctx_create(&hwDeviceCtx, AVHWDeviceType.AV_HWDEVICE_TYPE_VAAPI, node, null, 0);
                    if (ret == 0)
                    {
                        ffmpeg.av_buffer_unref(&hwDeviceCtx);
                        Logger.LogMessage("Hardware Probe: Detected VAAPI hardware via " + node + ".");
                        // Only the first working node is recorded, and only when no device was
                        // configured before, so a user's choice is never overwritten.
                        if (string.IsNullOrEmpty(Statics.Conf.DefaultGPUDevice))
                            Statics.Conf.DefaultGPUDevice = node;
                        return "h264_vaapi";
                    }
                    // On failure the hint differs between a container (the presence of
                    // /.dockerenv) and a host install.
                    var hint = inDocker
                        ? "Pass the host's numeric 'render'/'video' GIDs into the container (e.g. group_add) and map the device with --device /dev/dri."
                        : "Check that the service user is in the 'video' and 'render' groups.";
                    Logger.LogMessage($"Hardware Probe: VAAPI open failed on {node} (ret={ret}). {hint}");
                }
                // This message is only logged when no render nodes exist at all. Failures on nodes
                // that do exist are logged per node above.
                if (nodes.Length == 0)
                    Logger.LogMessage("Hardware Probe: No /dev/dri/renderD* nodes found. No VAAPI-capable GPU is visible to this process/container.");
            }

            // 5. Rockchip MPP, only when the build supports it and this is a Rockchip SoC.
            //    No device path is passed; the driver handles DRM device opening.
            if (Statics.AV_HWDEVICE_TYPE_RKMPP != AVHWDeviceType.AV_HWDEVICE_TYPE_NONE && IsRockchipSoc())
            {
                ret = ffmpeg.av_hwdevice_ctx_create(&hwDeviceCtx, Statics.AV_HWDEVICE_TYPE_RKMPP, null, null, 0);
                if (ret == 0)
                {
                    ffmpeg.av_buffer_unref(&hwDeviceCtx);
                    Logger.LogMessage("Hardware Probe: Detected Rockchip MPP hardware.");
                    return "h264_rkmpp";
                }
            }

            // 6. Fallback to Software Encoding
            Logger.LogWarning("Hardware probing failed. Falling back to software encoding.");
            return "";
        }

        // True only on a Rockchip SoC, judged by the devicetree compatible string, so the MPP probe
        // is kept off other hardware.
        private static bool IsRockchipSoc()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return false;
            try
            {
                // Check both devicetree locations
                foreach (var path in new[] { "/proc/device-tree/compatible", "/sys/firmware/devicetree/base/compatible" })
                {
                    if (File.Exists(path) &&
                        File.ReadAllText(path).Replace('\0', ' ').IndexOf("rockchip", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }
            catch (Exception e) { Logger.LogMessage("IsRockchipSoc check failed: " + e.Message); }
            return false;
        }

        // Resolves a /dev/dri render node to its kernel driver name (e.g. "nouveau", "amdgpu", "i915")
        // via the DRM sysfs device link, or null if it can't be determined.
        private static string GetDrmDriverName(string renderNode)
        {
            try
            {
                var renderName = Path.GetFileName(renderNode);                   // "renderD131"
                var link = "/sys/class/drm/" + renderName + "/device/driver";   // symlink into /sys/bus/pci/drivers/<name>
                var target = Directory.ResolveLinkTarget(link, true);
                // Returns the last segment of the resolved link target, which is the driver
                // directory name.
                return target == null ? null : Path.GetFileName(target.FullName);
            }
            catch { return null; }
        }

        internal static bool TryLoad()
        {
            foreach (var item2 in SearchPaths)
            {
                var item = item2;
                if (string.IsNullOrEmpty(item))
                    continue;
                // Relative search paths are resolved against AppPath. Paths starting with "/" are
                // used as they are.
                if (!item.StartsWith("/"))
                    item = Path.Combine(Statics.AppPath, item);

                if (Directory.Exists(item))
                {
                    var fullFfmpegPath = Path.Combine(item, SearchLibrary);
                    Logger.LogSystem("Checking for " + SearchLibrary + " in " + item);
                    // The library file must exist before a load is attempted, so folders without
                    // it are skipped cheaply.
                    if (File.Exists(fullFfmpegPath) && TryLoadBinaries(item))
                    {
                        Logger.LogSystem("Found FFmpeg" + FFMpegVersion + " in " + item);
                        Found = true;

                        // Resolve the build's software encoders, falling back through alternative names.
                        SoftwareH264Encoder = FirstAvailableEncoder("libx264", "libopenh264", "h264_mf", "h264_videotoolbox");
                        SoftwareHEVCEncoder = FirstAvailableEncoder("libx265", "hevc_mf", "hevc_videotoolbox");
                        Logger.LogSystem("Software encoders: H264=" + (SoftwareH264Encoder == "" ? "none" : SoftwareH264Encoder) + ", HEVC=" + (SoftwareHEVCEncoder == "" ? "none" : SoftwareHEVCEncoder));

                        FFmpegHelper.Init();

                        // Log the runtime version and build configuration.
                        try
                        {
                            Logger.LogSystem("FFmpeg runtime: " + ffmpeg.av_version_info());
                            // Null is stored as "" so that IsGPLBuild can call Contains without a
                            // null check.
                            BuildConfiguration = ffmpeg.avcodec_configuration() ?? "";
                            Logger.LogSystem("FFmpeg configuration: " + BuildConfiguration);
                        }
                        catch (Exception ex) { Logger.LogMessage("Couldn't read FFmpeg version info: " + ex.Message); }

                        FFMPEGParser.LoadDevices();
                        // Must be set before GetHardwareEncoderName below, whose Rockchip step
                        // reads this value.
                        Statics.AV_HWDEVICE_TYPE_RKMPP = ffmpeg.av_hwdevice_find_type_by_name("rkmpp");
                        if (Statics.AV_HWDEVICE_TYPE_RKMPP == AVHWDeviceType.AV_HWDEVICE_TYPE_NONE)
                            Logger.LogMessage("RKMPP not supported by this FFmpeg build.");

                        Statics.DefaultH264Encoder = GetHardwareEncoderName();

                        return true;
                    }
                }
                else
                    Logger.LogSystem(item + " not found");

            }

            return false;
        }

        private static bool TryLoadBinaries(string path)
        {
            // handles of preloaded support libraries, freed again if loading fails
            List<IntPtr> pointers = null;
            try
            {
                pointers = Windows.PreloadSupportLibraries(path);

                ffmpeg.RootPath = path;
                Logger.LogSystem("Looking for ffmpeg in " + (string.IsNullOrEmpty(path) ? "system default" : path));
                FFmpegHelper.SetFfmpegLogging(Statics.Conf.Logging.LogFFMPEGLevel);
                return true;
            }
            catch (System.DllNotFoundException e) //ignore but log
            {
                Logger.LogSystem("Not in there: " + e.Message);
                if (e.InnerException != null)
                    Logger.LogSystem("Inner: " + e.InnerException.Message);
            }
            catch (System.NotSupportedException e) //ignore but log
            {
                Logger.LogException(e, "Couldn't load libraries");
                Logger.LogSystem("Version not supported: " + e.Message);
                Logger.LogSystem("Stack: " + e.StackTrace);
                if (e.InnerException != null)
                    Logger.LogSystem("Inner: " + e.InnerException.Message + " | " + e.InnerException.StackTrace);
            }
            // Reached only on the failure paths. The preloaded support libraries are released so
            // the next folder can load its own.
            if (pointers != null)
                foreach (var ptr in pointers)
                {
                    NativeLibrary.Free(ptr);
                }

            return false;
        }

        public static void Extract(string filePath, string targetDir)
        {
            SetStatus("Extracting " + filePath);
            Directory.CreateDirectory(targetDir);

            using (IArchive archive = ArchiveFactory.OpenArchive(filePath))
            {
                // Directory entries are skipped; their folders are created from the file paths
                // below.
                foreach (var entry in archive.Entries.Where(e => !e.IsDirectory))
                {
                    SetStatus("Extracting " + entry.Key);
                    // Every entry path is checked against targetDir before any write.
                    string fullOutputPath = GetSafeExtractionPath(targetDir, entry.Key);
                    Directory.CreateDirectory(Path.GetDirectoryName(fullOutputPath));
                    // Existing files are overwritten, so a re-download replaces a damaged install
                    // in place.
                    entry.WriteToFile(fullOutputPath, new ExtractionOptions { Overwrite = true });
                }
            }

            try
            {
                File.Delete(filePath);
            }
            catch
            {
            }
        }

        public static void Unzip(string filePath)
        {
            UnzipTo(filePath, Statics.DllPath);
        }

        public static void UnzipTo(string filePath, string targetDir)
        {
            SetStatus("Unzipping " + filePath);
            Directory.CreateDirectory(targetDir);

            using (ZipArchive archive = ZipFile.OpenRead(filePath))
            {
                foreach (var entry in archive.Entries)
                {
                    SetStatus("Extracting " + entry.FullName);
                    // In a zip, an entry with an empty Name and a non-empty FullName is a
                    // directory entry.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        // This is a directory entry - create it explicitly
                        string safeDirPath = GetSafeExtractionPath(targetDir, entry.FullName);
                        Directory.CreateDirectory(safeDirPath);
                    }
                    else
                    {
                        string fullOutputPath = GetSafeExtractionPath(targetDir, entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(fullOutputPath));
                        entry.ExtractToFile(fullOutputPath, true);
                    }
                }
            }

            try
            {
                File.Delete(filePath);
            }
            catch
            {
            }
        }

        private static string GetSafeExtractionPath(string targetDir, string entryName)
        {
            // Blank entry names are rejected, because combining them would resolve to the target
            // folder itself.
            if (string.IsNullOrWhiteSpace(entryName))
                throw new InvalidDataException("Archive entry has no name");

            var targetRoot = Path.GetFullPath(targetDir);
            // The trailing separator stops a sibling such as "/opt/dll2/x" from passing the prefix
            // check against "/opt/dll".
            if (!targetRoot.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                targetRoot += Path.DirectorySeparatorChar;
            // GetFullPath collapses ".." segments, so an entry like "../x.dll" resolves outside
            // the root and is rejected below. A rooted entry name replaces the root in Combine and
            // fails the same check.
            var output = Path.GetFullPath(Path.Combine(targetRoot, entryName));
            // The comparison ignores case, matching paths on case-insensitive file systems.
            if (!output.StartsWith(targetRoot, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Archive entry escapes target directory: " + entryName);
            return output;
        }
    }
}
