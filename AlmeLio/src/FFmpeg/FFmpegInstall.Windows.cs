/*
 * Finds or installs the FFmpeg shared libraries on Windows, and reads DirectShow capture devices
 * and their formats from ffmpeg's console output. Windows.Load tries to load the libraries from
 * Statics.DllPath. If that fails, it flags that an install is needed and starts a background
 * download-and-extract into the same folder, followed by another load attempt. FFMPEGParserWindows
 * runs ffmpeg with dshow listing flags, or uses embedded sample output when isTest is set. It
 * parses device name and moniker pairs into DeviceList.Devices, then fills each device's
 * VideoOptions or AudioOptions. Video monikers are stored with underscores before the first double
 * backslash turned into colons, and turned back before they go to ffmpeg.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AlmeLio.Utilities;

namespace AlmeLio.FFmpeg
{
    /// <summary>
    /// Windows-specific locator built on FindFFmpegBase, whose Init, TryLoad, Version, MajVer,
    /// ManualInstructions, Error and SetStatus it uses as shared static state.
    /// </summary>
    class Windows : FindFFmpegBase
    {
        /// <summary>
        /// Returns true only when the libraries load at once; otherwise it returns false while the
        /// install continues in the background.
        /// </summary>
        public static bool Load()
        {
            // Registers Statics.DllPath as the single search folder and the versioned avcodec file
            // name, so TryLoad knows where and what to look for; this must precede TryLoad.
            Init([Statics.DllPath], $"avcodec-{Version}.dll");
            if (TryLoad())
                return true;
            // Raised before the install starts, so callers that see false can tell a missing
            // install apart from a successful load.
            Statics.NeededFFmpegInstall = true;
            Logger.LogSystem($"Install FFmpeg{MajVer}", "Load");
            // The returned task is not awaited, so Load returns false right away and Install later
            // updates Error, the status and the loaded state on its own.
            Install();
            return false;
        }

        /// <summary>
        /// Downloads a zip into DllPath, extracts it there and retries loading; it returns false on
        /// a failed download or any exception and true once extraction finished, whatever TryLoad
        /// then reports.
        /// </summary>
        private static async Task<bool> Install()
        {
            // Only the 64-bit archive is requested; arch is a fixed value and feeds the download
            // URL below.
            string arch = "64";
            string ffurl =
                $"https://files.example/downloads/ffmpeg{MajVer}-win{arch}.zip";
            // Random.Next(1000, 10000) yields 1000 to 9999, so the temporary file is named like
            // ffmpeg_4821.zip inside DllPath.
            var destinationPath = Path.Combine(Statics.DllPath,
                "ffmpeg_" + new Random().Next(1000, 10000) + ".zip");

            // Built before the download so the HTML steps are ready for display or logging
            // whatever fails next; they point at the same URL and folder used below.
            ManualInstructions = $@"<ol class=""list-group m-2""><li class=""list-group-item"">Download <a href=""{ffurl}"">{ffurl}</a></li><li class=""list-group-item"">Extract it into {Statics.DllPath}</li><li class=""list-group-item"">Click Retry</li></ol>";
            try
            {
                // The helper gets 3 as its retry argument; ConfigureAwait(false) lets the rest of
                // Install continue off the caller's context, so later steps must not rely on a UI
                // thread.
                if (!await DownloadFileWithRetriesAsync(ffurl, destinationPath, 3).ConfigureAwait(false))
                    return false;
                Unzip(destinationPath);
                // The result is ignored here; TryLoad updates the base state itself, and Install
                // still returns true.
                TryLoad();
                return true;
            }
            catch (Exception ex)
            {
                // Keeps the exception text in the shared Error field and logs the manual steps, so
                // the user can finish the install by hand and retry.
                Error = ex.Message;
                Logger.LogException(ex);
                Logger.LogSystem(ManualInstructions, nameof(Install));
            }

            return false;
        }

        /// <summary>
        /// Extracts every entry of the zip under DllPath, overwriting existing files, and then
        /// deletes the zip.
        /// </summary>
        private static void Unzip(string filePath)
        {
            SetStatus($"Unzipping {filePath}");
            // An empty or null DllPath means the current directory, and GetFullPath makes the base
            // absolute so the prefix check below compares like with like.
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(Statics.DllPath) ? "." : Statics.DllPath);
            // A trailing separator is needed for the prefix test: without it, a base of C:\libs
            // would also accept C:\libs2\x.dll.
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar))
                baseDir += Path.DirectorySeparatorChar;
            using (var archive = ZipFile.OpenRead(filePath))
            {
                foreach (var entry in archive.Entries)
                {
                    SetStatus($"Extracting {entry.FullName}");
                    // GetFullPath collapses ".." segments, so an entry named ..\x.dll resolves
                    // outside baseDir and fails the check below.
                    string targetPath = Path.GetFullPath(Path.Combine(baseDir, entry.FullName));
                    // Any entry resolving outside the base stops extraction with an IOException;
                    // entries already written stay on disk and the zip is not deleted, since
                    // deletion comes after the loop.
                    if (!targetPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                        throw new IOException($"Archive entry {entry.FullName} is outside of {Statics.DllPath}");
                    // The true argument overwrites files left by an earlier install or extraction.
                    entry.ExtractToFile(targetPath, true);
                }
            }

            try
            {
                // Failure to delete the temporary zip is ignored, since the extracted files are
                // already in place.
                File.Delete(filePath);
            }
            catch
            {
                // ignored
            }
        }
    }

    /// <summary>
    /// Parses ffmpeg's DirectShow listing output into DeviceList entries and their capture options.
    /// </summary>
    public static class FFMPEGParserWindows
    {
        /// <summary>
        /// With isTest, parses embedded sample output instead of running ffmpeg; otherwise runs
        /// ffmpeg's dshow device listing and parses its output lines joined by newlines.
        /// </summary>
        public static void LoadDevices(bool isTest = false)
        {
            if (isTest)
            {
                string raw =
                    @"ffmpeg version 4.3.1-2020-11-19-full_build-www.gyan.dev Copyright (c) 2000-2020 the FFmpeg developers
  built with gcc 10.2.0 (Rev5, Built by MSYS2 project)
  configuration: --enable-gpl --enable-version3 --enable-shared --disable-w32threads --disable-autodetect --enable-fontconfig --enable-iconv --enable-gnutls --enable-libxml2 --enable-gmp --enable-lzma --enable-libsnappy --enable-zlib --enable-libsrt --enable-libssh --enable-libzmq --enable-avisynth --enable-libbluray --enable-libcaca --enable-sdl2 --enable-libdav1d --enable-libzvbi --enable-librav1e --enable-libwebp --enable-libx264 --enable-libx265 --enable-libxvid --enable-libaom --enable-libopenjpeg --enable-libvpx --enable-libass --enable-frei0r --enable-libfreetype --enable-libfribidi --enable-libvidstab --enable-libvmaf --enable-libzimg --enable-amf --enable-cuda-llvm --enable-cuvid --enable-ffnvcodec --enable-nvdec --enable-nvenc --enable-d3d11va --enable-dxva2 --enable-libmfx --enable-libcdio --enable-libgme --enable-libmodplug --enable-libopenmpt --enable-libopencore-amrwb --enable-libmp3lame --enable-libshine --enable-libtheora --enable-libtwolame --enable-libvo-amrwbenc --enable-libilbc --enable-libgsm --enable-libopencore-amrnb --enable-libopus --enable-libspeex --enable-libvorbis --enable-ladspa --enable-libbs2b --enable-libflite --enable-libmysofa --enable-librubberband --enable-libsoxr --enable-chromaprint
  libavutil      56. 51.100 / 56. 51.100
  libavcodec     58. 91.100 / 58. 91.100
  libavformat    58. 45.100 / 58. 45.100
  libavdevice    58. 10.100 / 58. 10.100
  libavfilter     7. 85.100 /  7. 85.100
  libswscale      5.  7.100 /  5.  7.100
  libswresample   3.  7.100 /  3.  7.100
  libpostproc    55.  7.100 / 55.  7.100
[dshow @ 000001c18cf67980] ""NDI Webcam Video 1"" (video)
[dshow @ 000001c18cf67980]   Alternative name ""@device_pnp_\\?\root#media#0001#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\vidsource0""
[dshow @ 000001c18cf67980] ""NDI Webcam Video 2"" (video)
[dshow @ 000001c18cf67980]   Alternative name ""@device_pnp_\\?\root#media#0001#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\vidsource1""
[dshow @ 000001c18cf67980] ""NDI Webcam Video 3"" (video)
[dshow @ 000001c18cf67980]   Alternative name ""@device_pnp_\\?\root#media#0001#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\vidsource2""
[dshow @ 000001c18cf67980] ""NDI Webcam Video 4"" (video)
[dshow @ 000001c18cf67980]   Alternative name ""@device_pnp_\\?\root#media#0001#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\vidsource3""
[dshow @ 000001c18cf67980] ""Intel(R) RealSense(TM) Camera SR300 RGB"" (video)
[dshow @ 000001c18cf67980]   Alternative name ""@device_pnp_\\?\usb#vid_8086&pid_0aa5&mi_00#a&3aa42e6f&2&0000#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\global""
[dshow @ 000001c18cf67980] ""Intel(R) RealSense(TM) Camera SR300 Depth"" (video)
[dshow @ 000001c18cf67980]   Alternative name ""@device_pnp_\\?\usb#vid_8086&pid_0aa5&mi_02#a&3aa42e6f&2&0002#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\global""
[dshow @ 000001c18cf67980] ""IPNC"" (video)
[dshow @ 000001c18cf67980]   Alternative name ""@device_pnp_\\?\swd#networkcamera#urn_uuid_1419d68a-1dd2-11b2-a105-f0000062fe8d#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\{f5e9e279-06e1-4094-96c4-b43b37852eb2}""
[dshow @ 000001c18cf67980] ""Headset Microphone (Oculus Virtual Audio Device)"" (audio)
[dshow @ 000001c18cf67980]   Alternative name ""@device_cm_{33D9A762-90C8-11D0-BD43-00A0C911CE86}\wave_{AFD73D89-1B69-48AF-9618-9C8242F5B31C}""
[dshow @ 000001c18cf67980] ""NDI Webcam 4 (NewTek NDI Audio)"" (audio)
[dshow @ 000001c18cf67980]   Alternative name ""@device_cm_{33D9A762-90C8-11D0-BD43-00A0C911CE86}\wave_{2E8134BE-145B-4B92-A0D3-645F7AB6EA68}""
[dshow @ 000001c18cf67980] ""Microphone (Steam Streaming Microphone)"" (audio)
[dshow @ 000001c18cf67980]   Alternative name ""@device_cm_{33D9A762-90C8-11D0-BD43-00A0C911CE86}\wave_{316A76B3-98DF-4BE7-BBB1-2A898D92FF63}""
[dshow @ 000001c18cf67980] ""NDI Webcam 1 (NewTek NDI Audio)"" (audio)
[dshow @ 000001c18cf67980]   Alternative name ""@device_cm_{33D9A762-90C8-11D0-BD43-00A0C911CE86}\wave_{3400C7BF-1FF0-4587-B410-21F76B784D6F}""
[dshow @ 000001c18cf67980] ""NDI Webcam 2 (NewTek NDI Audio)"" (audio)
[dshow @ 000001c18cf67980]   Alternative name ""@device_cm_{33D9A762-90C8-11D0-BD43-00A0C911CE86}\wave_{3522AFC5-7EC9-4A05-B732-624BBAC2A636}""
[dshow @ 000001c18cf67980] ""Microphone Array (BlasterX Senz3D VF0810)"" (audio)
[dshow @ 000001c18cf67980]   Alternative name ""@device_cm_{33D9A762-90C8-11D0-BD43-00A0C911CE86}\wave_{3C93D9A6-A1D6-4791-B3E7-C4499DE9898E}""
[dshow @ 000001c18cf67980] ""Headset Microphone (Microsoft LifeChat LX-3000)"" (audio)
[dshow @ 000001c18cf67980]   Alternative name ""@device_cm_{33D9A762-90C8-11D0-BD43-00A0C911CE86}\wave_{550CA9B8-620E-4D55-A1B4-C1D0CE4C3A72}""
[dshow @ 000001c18cf67980] ""NDI Webcam 3 (NewTek NDI Audio)"" (audio)
[dshow @ 000001c18cf67980]   Alternative name ""@device_cm_{33D9A762-90C8-11D0-BD43-00A0C911CE86}\wave_{9D5F2E87-A283-43FF-837C-AE9968B2BCA4}""
dummy: Immediate exit requested
";
                // Parses the sample and returns, so no ffmpeg process is started in test mode.
                ParseDevices(raw, true);
                return;
            }

            // ffmpeg lists devices and then exits because the dummy input cannot be opened; the
            // useful lines are its log output.
            var output = CMD.GetOutput(FFMPEGParser.ffmpegFilename,
                "-f dshow -list_devices true -i dummy");
            ParseDevices(string.Join("\n", output));
        }

        /// <summary>
        /// Walks the lines in order, pairing each quoted device line with the Alternative name line
        /// that follows it, and adds each pair to DeviceList.Devices keyed by moniker.
        /// </summary>
        public static void ParseDevices(string raw, bool isTest = false)
        {
            // Splitting on both \r and \n and dropping empties handles both line-ending styles and
            // the blank lines they leave.
            string[] lines = raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Holds the most recent device line until its moniker arrives; a device with no
            // following Alternative name line is never added.
            DeviceList.DeviceConfig currentDevice = null;

            foreach (var line in lines)
            {
                // Trimming removes leading spaces and trailing \r, so the anchored ^...$ patterns
                // match.
                string trimmed = line.Trim();

                // Detect device name line, e.g., ""NDI Webcam Video 1"" (video)
                var deviceMatch =
                    Regex.Match(trimmed, @"^\[dshow @ [^\]]+\] ""(.*)"" \((.*)\)$");
                // For a line ending in "Cam A" (video), group 1 is Cam A and group 2 is video.
                if (deviceMatch.Success)
                {
                    string name = deviceMatch.Groups[1].Value;
                    // Any type text other than exactly video, including audio, maps to Audio.
                    DeviceList.DeviceType type =
                        deviceMatch.Groups[2].Value == "video"
                            ? DeviceList.DeviceType.Video
                            : DeviceList.DeviceType.Audio;
                    // The device is built with the dshow format and its friendly name in both name
                    // slots; its moniker is set once the next line arrives.
                    currentDevice = new DeviceList.DeviceConfig(name, "dshow", type, name);
                    continue;
                }

                // Detect alternate name line, e.g., Alternative name ""@device_cm_{33D9A762-90C8-11D0-BD43-00A0C911CE86}\wave_{AFD73D89-1B69-48AF-9618-9C8242F5B31C}""
                if (currentDevice != null)
                {
                    // Lines with no open device, and non-matching lines such as the header or the
                    // final exit message, are skipped.
                    var altMatch =
                        Regex.Match(trimmed, @"^\[dshow @ [^\]]+\]\s+Alternative name ""(.*)""$");
                    if (altMatch.Success)
                    {
                        string fullMoniker = altMatch.Groups[1].Value;

                        // IndexOf returns -1 when there is no double backslash, so such monikers,
                        // like the @device_cm_ audio ones, are stored unchanged.
                        int slashSlash = fullMoniker.IndexOf(@"\\");
                        if (slashSlash > 0)
                        {
                            // Only the part before \\ has colons to escape
                            fullMoniker = fullMoniker.Substring(0, slashSlash).Replace("_", ":")
                                          + fullMoniker.Substring(slashSlash);
                        }
                        // The converted moniker is kept on the device; GetVideoOptions reverses
                        // the conversion before calling ffmpeg.
                        currentDevice.Moniker = fullMoniker;
                        // TryAdd keeps the first device for a given moniker, so a later duplicate
                        // moniker is silently dropped rather than replacing it.
                        DeviceList.Devices.TryAdd(fullMoniker ?? "", currentDevice);
                        
                    }
                }
            }
        }

        /// <summary>
        /// Fills cfg.VideoOptions from ffmpeg's option listing for the device, or from embedded
        /// sample output when isTest is set.
        /// </summary>
        public static void GetVideoOptions(DeviceList.DeviceConfig cfg, bool isTest)
        {
            // Both branches leave a list of lines that is joined with newlines again before
            // parsing.
            List<string> output;
            if (isTest)
            {
                output = @"ffmpeg version 4.3.1-2020-11-19-full_build-www.gyan.dev Copyright (c) 2000-2020 the FFmpeg developers
  built with gcc 10.2.0 (Rev5, Built by MSYS2 project)
  configuration: --enable-gpl --enable-version3 --enable-shared --disable-w32threads --disable-autodetect --enable-fontconfig --enable-iconv --enable-gnutls --enable-libxml2 --enable-gmp --enable-lzma --enable-libsnappy --enable-zlib --enable-libsrt --enable-libssh --enable-libzmq --enable-avisynth --enable-libbluray --enable-libcaca --enable-sdl2 --enable-libdav1d --enable-libzvbi --enable-librav1e --enable-libwebp --enable-libx264 --enable-libx265 --enable-libxvid --enable-libaom --enable-libopenjpeg --enable-libvpx --enable-libass --enable-frei0r --enable-libfreetype --enable-libfribidi --enable-libvidstab --enable-libvmaf --enable-libzimg --enable-amf --enable-cuda-llvm --enable-cuvid --enable-ffnvcodec --enable-nvdec --enable-nvenc --enable-d3d11va --enable-dxva2 --enable-libmfx --enable-libcdio --enable-libgme --enable-libmodplug --enable-libopenmpt --enable-libopencore-amrwb --enable-libmp3lame --enable-libshine --enable-libtheora --enable-libtwolame --enable-libvo-amrwbenc --enable-libilbc --enable-libgsm --enable-libopencore-amrnb --enable-libopus --enable-libspeex --enable-libvorbis --enable-ladspa --enable-libbs2b --enable-libflite --enable-libmysofa --enable-librubberband --enable-libsoxr --enable-chromaprint
  libavutil      56. 51.100 / 56. 51.100
  libavcodec     58. 91.100 / 58. 91.100
  libavformat    58. 45.100 / 58. 45.100
  libavdevice    58. 10.100 / 58. 10.100
  libavfilter     7. 85.100 /  7. 85.100
  libswscale      5.  7.100 /  5.  7.100
  libswresample   3.  7.100 /  3.  7.100
  libpostproc    55.  7.100 / 55.  7.100
[dshow @ 0000021368de51c0] DirectShow video device options (from video devices)
[dshow @ 0000021368de51c0]  Pin ""Capture"" (alternative pin name ""0"")
[dshow @ 0000021368de51c0]   pixel_format=yuyv422  min s=1920x1080 fps=10 max s=1920x1080 fps=30
[dshow @ 0000021368de51c0]   pixel_format=yuyv422  min s=1920x1080 fps=10 max s=1920x1080 fps=30
[dshow @ 0000021368de51c0]   pixel_format=yuyv422  min s=1280x720 fps=10 max s=1280x720 fps=60.0002
[dshow @ 0000021368de51c0]   pixel_format=yuyv422  min s=1280x720 fps=10 max s=1280x720 fps=60.0002
[dshow @ 0000021368de51c0]   pixel_format=yuyv422  min s=960x540 fps=10 max s=960x540 fps=60.0002
[dshow @ 0000021368de51c0]   pixel_format=yuyv422  min s=960x540 fps=10 max s=960x540 fps=60.0002
[dshow @ 0000021368de51c0]   pixel_format=yuyv422  min s=848x480 fps=10 max s=848x480 fps=60.0002
[dshow @ 0000021368de51c0]   pixel_format=yuyv422  min s=848x480 fps=10 max s=848x480 fps=60.0002
[dshow @ 0000021368de51c0]   pixel_format=yuyv422  min s=640x480 fps=10 max s=640x480 fps=60.0002
[dshow @ 0000021368de51c0]   pixel_format=yuyv422  min s=640x480 fps=10 max s=640x480 fps=60.0002
[dshow @ 0000021368de51c0]   pixel_format=yuyv422  min s=640x360 fps=10 max s=640x360 fps=60.0002
[dshow @ 0000021368de51c0]   pixel_format=yuyv422  min s=640x360 fps=10 max s=640x360 fps=60.0002
[dshow @ 0000021368de51c0]   pixel_format=yuyv422  min s=424x240 fps=10 max s=424x240 fps=60.0002
[dshow @ 0000021368de51c0]   pixel_format=yuyv422  min s=424x240 fps=10 max s=424x240 fps=60.0002
[dshow @ 0000021368de51c0]   pixel_format=yuyv422  min s=320x240 fps=10 max s=320x240 fps=60.0002
[dshow @ 0000021368de51c0]   pixel_format=yuyv422  min s=320x240 fps=10 max s=320x240 fps=60.0002
[dshow @ 0000021368de51c0]   pixel_format=yuyv422  min s=320x180 fps=10 max s=320x180 fps=60.0002
[dshow @ 0000021368de51c0]   pixel_format=yuyv422  min s=320x180 fps=10 max s=320x180 fps=60.0002
video=Intel(R) RealSense(TM) Camera SR300 RGB: Immediate exit requested"
                    .Split("\n".ToCharArray()).ToList();
            }
            else
            {
                string moniker = cfg.Moniker;
                int slashSlash = moniker.IndexOf(@"\\");
                if (slashSlash > 0)
                {
                    // Only the part before \\ has colons to escape
                    moniker = moniker.Substring(0, slashSlash).Replace(":", "_")
                              + moniker.Substring(slashSlash);
                }
                // The moniker goes inside double quotes so spaces and special characters stay in
                // one argument.
                output = CMD.GetOutput(FFMPEGParser.ffmpegFilename,
                    "-f dshow -list_options true -i video=\"" + moniker + "\"");
                // A null result leaves the device with an empty option list rather than keeping
                // older options.
                if (output == null)
                {
                    Logger.LogError("No options returned");
                    cfg.VideoOptions = new List<DeviceList.VideoOption>();
                    return;
                }
            }

            cfg.VideoOptions = ParseVideoOptions(string.Join("\n", output));
        }

        /// <summary>
        /// Fills cfg.AudioOptions the same way, except that the moniker is passed exactly as
        /// stored.
        /// </summary>
        public static void GetAudioOptions(DeviceList.DeviceConfig cfg, bool isTest)
        {
            List<string> output;
            if (isTest)
            {
                output = @"ffmpeg version 4.3.1-2020-11-19-full_build-www.gyan.dev Copyright (c) 2000-2020 the FFmpeg developers
  built with gcc 10.2.0 (Rev5, Built by MSYS2 project)
  configuration: --enable-gpl --enable-version3 --enable-shared --disable-w32threads --disable-autodetect --enable-fontconfig --enable-iconv --enable-gnutls --enable-libxml2 --enable-gmp --enable-lzma --enable-libsnappy --enable-zlib --enable-libsrt --enable-libssh --enable-libzmq --enable-avisynth --enable-libbluray --enable-libcaca --enable-sdl2 --enable-libdav1d --enable-libzvbi --enable-librav1e --enable-libwebp --enable-libx264 --enable-libx265 --enable-libxvid --enable-libaom --enable-libopenjpeg --enable-libvpx --enable-libass --enable-frei0r --enable-libfreetype --enable-libfribidi --enable-libvidstab --enable-libvmaf --enable-libzimg --enable-amf --enable-cuda-llvm --enable-cuvid --enable-ffnvcodec --enable-nvdec --enable-nvenc --enable-d3d11va --enable-dxva2 --enable-libmfx --enable-libcdio --enable-libgme --enable-libmodplug --enable-libopenmpt --enable-libopencore-amrwb --enable-libmp3lame --enable-libshine --enable-libtheora --enable-libtwolame --enable-libvo-amrwbenc --enable-libilbc --enable-libgsm --enable-libopencore-amrnb --enable-libopus --enable-libspeex --enable-libvorbis --enable-ladspa --enable-libbs2b --enable-libflite --enable-libmysofa --enable-librubberband --enable-libsoxr --enable-chromaprint
  libavutil      56. 51.100 / 56. 51.100
  libavcodec     58. 91.100 / 58. 91.100
  libavformat    58. 45.100 / 58. 45.100
  libavdevice    58. 10.100 / 58. 10.100
  libavfilter     7. 85.100 /  7. 85.100
  libswscale      5.  7.100 /  5.  7.100
  libswresample   3.  7.100 /  3.  7.100
  libpostproc    55.  7.100 / 55.  7.100
[dshow @ 00000156b3c379c0] DirectShow audio only device options (from audio devices)
[dshow @ 00000156b3c379c0]  Pin ""Capture"" (alternative pin name ""Capture"")
[dshow @ 00000156b3c379c0]   ch= 2, bits=16, rate= 44100
    Last message repeated 1 times
[dshow @ 00000156b3c379c0]   ch= 1, bits=16, rate= 44100
[dshow @ 00000156b3c379c0]   ch= 2, bits=16, rate= 32000
[dshow @ 00000156b3c379c0]   ch= 1, bits=16, rate= 32000
[dshow @ 00000156b3c379c0]   ch= 2, bits=16, rate= 22050
[dshow @ 00000156b3c379c0]   ch= 1, bits=16, rate= 22050
[dshow @ 00000156b3c379c0]   ch= 2, bits=16, rate= 11025
[dshow @ 00000156b3c379c0]   ch= 1, bits=16, rate= 11025
[dshow @ 00000156b3c379c0]   ch= 2, bits=16, rate=  8000
[dshow @ 00000156b3c379c0]   ch= 1, bits=16, rate=  8000
[dshow @ 00000156b3c379c0]   ch= 2, bits= 8, rate= 44100
[dshow @ 00000156b3c379c0]   ch= 1, bits= 8, rate= 44100
[dshow @ 00000156b3c379c0]   ch= 2, bits= 8, rate= 22050
[dshow @ 00000156b3c379c0]   ch= 1, bits= 8, rate= 22050
[dshow @ 00000156b3c379c0]   ch= 2, bits= 8, rate= 11025
[dshow @ 00000156b3c379c0]   ch= 1, bits= 8, rate= 11025
[dshow @ 00000156b3c379c0]   ch= 2, bits= 8, rate=  8000
[dshow @ 00000156b3c379c0]   ch= 1, bits= 8, rate=  8000
[dshow @ 00000156b3c379c0]   ch= 2, bits=16, rate= 48000
[dshow @ 00000156b3c379c0]   ch= 1, bits=16, rate= 48000
[dshow @ 00000156b3c379c0]   ch= 2, bits=16, rate= 96000
[dshow @ 00000156b3c379c0]   ch= 1, bits=16, rate= 96000
audio=Microphone Array (BlasterX Senz3D VF0810): Immediate exit requested"
                    .Split("\n".ToCharArray()).ToList();
            }
            else
            {
                // Audio monikers are not converted back; monikers without a double backslash were
                // never changed by ParseDevices.
                output = CMD.GetOutput(FFMPEGParser.ffmpegFilename,
                    "-f dshow -list_options true -i audio=\"" + cfg.Moniker + "\"");
                // Unlike the video path, a null result returns early and leaves any existing
                // AudioOptions untouched.
                if (output == null)
                {
                    Logger.LogError("No options returned");
                    return;
                }
            }

            cfg.AudioOptions = ParseAudioOptions(string.Join("\n", output));
        }

        /// <summary>
        /// Rounds each odd dimension up to the next even number, so 1281x721 becomes 1282x722 and
        /// 1280x720 is unchanged.
        /// </summary>
        private static Size RoundSize(int x, int y)
        {
            if (x % 2 != 0)
                x += 1;
            if (y % 2 != 0)
                y += 1;
            return new Size(x, y);
        }

        /// <summary>
        /// Builds one VideoOption per matching format line in the text, keeping duplicates and
        /// order as ffmpeg printed them.
        /// </summary>
        private static List<DeviceList.VideoOption> ParseVideoOptions(string raw)
        {
            var result = new List<DeviceList.VideoOption>();
            // Groups 1 and 2 are the min width and height and group 3 the min fps; groups 5 to 7
            // are the optional max size and fps, and groups 4 and 8 are fraction parts.
            var matches = new Regex(
                @"pixel_format=\w+\s+min s=(\d+)x(\d+)\s+fps=(\d+(\.\d+)?)(?:\s+max s=(\d+)x(\d+)\s+fps=(\d+(\.\d+)?))?",
                RegexOptions.IgnoreCase).Matches(raw);

            foreach (Match match in matches)
            {
                // The size comes only from the min s values; a differing max size is ignored.
                int width = 0;
                int height = 0;
                string fps = "0";

                // The digits are known to match \d+, but a value too large for int would make
                // int.Parse throw and end the whole parse.
                width = int.Parse(match.Groups[1].Value);
                height = int.Parse(match.Groups[2].Value);
                // InvariantCulture makes the dot the decimal separator whatever the system locale
                // is.
                double maxFps = double.Parse(match.Groups[3].Value,
                    System.Globalization.CultureInfo.InvariantCulture);

                // Check if max s/fps values exist
                if (match.Groups[7].Success)
                {
                    // When a max part exists, its fps replaces the min fps: for fps=10 max ...
                    // fps=60.0002, maxFps becomes 60.0002.
                    maxFps = double.Parse(match.Groups[7].Value,
                        System.Globalization.CultureInfo.InvariantCulture);
                }

                // Format fps as a string for DeviceList.VideoOption, e.g. ""60""
                fps = maxFps.ToString(System.Globalization.CultureInfo.InvariantCulture);

                // Default /Dirty fix
                var size = RoundSize(width, height);
                // Example: min s=640x360 fps=10 max s=640x360 fps=60.0002 logs and adds size
                // 640x360 with fps string 60.0002.
                Logger.LogSystem($"Add opt: {size} ({fps})", nameof(ParseVideoOptions));
                // The third argument is a fixed 16 for every option.
                result.Add(new DeviceList.VideoOption(size, fps, 16));
            }

            return result;
        }

        /// <summary>
        /// Builds one AudioOption per ch/bits/rate line, keeping order and duplicates.
        /// </summary>
        private static List<DeviceList.AudioOption> ParseAudioOptions(string raw)
        {
            var result = new List<DeviceList.AudioOption>();
            // \s* after ch= and rate= accepts padding such as rate=  8000; lines like Last message
            // repeated 1 times do not match and add nothing.
            var matches = new Regex(@"ch=\s*(\d+),\s*bits=(\d+),\s*rate=\s*(\d+)",
                RegexOptions.IgnoreCase).Matches(raw);

            foreach (Match match in matches)
            {
                int channels = 0;
                int bits = 0;
                int rate = 0;
                // Example: ch= 2, bits=16, rate= 44100 gives 2 channels, 16 bits and 44100 Hz.
                channels = int.Parse(match.Groups[1].Value);
                bits = int.Parse(match.Groups[2].Value);
                rate = int.Parse(match.Groups[3].Value);
                Logger.LogSystem($"Add audio opt: {channels} channels, {bits} bits, {rate} Hz",
                    nameof(ParseAudioOptions));
                // The constructor takes rate, bits and channels in that order, the reverse of the
                // order parsed above.
                result.Add(new DeviceList.AudioOption(rate, bits, channels));
            }

            return result;
        }
    }
}
