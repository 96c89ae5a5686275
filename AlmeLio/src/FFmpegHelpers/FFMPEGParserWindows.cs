/*
 * Discovers DirectShow capture devices and the formats they support by running the ffmpeg
 * executable and parsing the text it prints. LoadDevices runs ffmpeg's device listing and hands
 * the joined output to ParseDevices. ParseDevices turns each quoted name line, plus the
 * Alternative name line after it, into a DeviceConfig stored in the shared DeviceList.Devices map,
 * keyed by moniker. GetVideoOptions and GetAudioOptions then take one such DeviceConfig, query
 * ffmpeg for that device's options using its Moniker, and fill VideoOptions or AudioOptions
 * through the private regex parsers. LoadDevices and the two option methods take an isTest flag
 * that parses text embedded in the code instead of launching ffmpeg.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlmeLio.Utilities;

using DeviceList = AlmeLio.Utilities.DeviceList;

namespace AlmeLio.FFmpegHelpers
{
    /// <summary>
    /// Every method is static. The only shared state is the compiled audio regex and the
    /// DeviceList.Devices map that ParseDevices writes into, so all callers feed and read the same
    /// device map.
    /// </summary>
    public static class FFMPEGParserWindows
    {
        /// <summary>
        /// Compiled once and reused by ParseAudioOptions. Groups 1 to 3 capture channel count, bit
        /// depth and sample rate, and spaces are allowed after "ch=" and "rate=", as in "ch= 2,
        /// bits=16, rate= 44100".
        /// </summary>
        private static System.Text.RegularExpressions.Regex regex = new("ch=\\s*(\\d+),\\s*bits=(\\d+),\\s*rate=\\s*(\\d+)", System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// Fills DeviceList.Devices from ffmpeg's dshow device listing, or from two embedded
        /// outputs when isTest is true. The test path returns early and skips the zero-match check
        /// at the end.
        /// </summary>
        public static void LoadDevices(bool isTest = false)
        {
            if (isTest)
            {
                // Both outputs are parsed into the same map, so a device whose moniker appears in
                // both ends up holding the config from the second call.
                ParseDevices("ffmpeg version n7.1.1-6-g48c0f071d4-20250401 Copyright (c) 2000-2025 the FFmpeg developers\r\n  built with gcc 14.2.0 (crosstool-NG 1.27.0.18_7458341)\r\n  configuration: --prefix=/ffbuild/prefix --pkg-config-flags=--static --pkg-config=pkg-config --cross-prefix=x86_64-w64-mingw32- --arch=x86_64 --target-os=mingw32 --enable-gpl --enable-version3 --disable-debug --enable-shared --disable-static --disable-w32threads --enable-pthreads --enable-iconv --enable-zlib --enable-libfreetype --enable-libfribidi --enable-gmp --enable-libxml2 --enable-lzma --enable-fontconfig --enable-libharfbuzz --enable-libvorbis --enable-opencl --disable-libpulse --enable-libvmaf --disable-libxcb --disable-xlib --enable-amf --enable-libaom --enable-libaribb24 --enable-avisynth --enable-chromaprint --enable-libdav1d --enable-libdavs2 --enable-libdvdread --enable-libdvdnav --disable-libfdk-aac --enable-ffnvcodec --enable-cuda-llvm --enable-frei0r --enable-libgme --enable-libkvazaar --enable-libaribcaption --enable-libass --enable-libbluray --enable-libjxl --enable-libmp3lame --enable-libopus --enable-librist --enable-libssh --enable-libtheora --enable-libvpx --enable-libwebp --enable-libzmq --enable-lv2 --enable-libvpl --enable-openal --enable-libopencore-amrnb --enable-libopencore-amrwb --enable-libopenh264 --enable-libopenjpeg --enable-libopenmpt --enable-librav1e --enable-librubberband --enable-schannel --enable-sdl2 --enable-libsnappy --enable-libsoxr --enable-libsrt --enable-libsvtav1 --enable-libtwolame --enable-libuavs3d --disable-libdrm --enable-vaapi --enable-libvidstab --enable-vulkan --enable-libshaderc --enable-libplacebo --enable-libvvenc --enable-libx264 --enable-libx265 --enable-libxavs2 --enable-libxvid --enable-libzimg --enable-libzvbi --extra-cflags=-DLIBTWOLAME_STATIC --extra-cxxflags= --extra-libs=-lgomp --extra-ldflags=-pthread --extra-ldexeflags= --cc=x86_64-w64-mingw32-gcc --cxx=x86_64-w64-mingw32-g++ --ar=x86_64-w64-mingw32-gcc-ar --ranlib=x86_64-w64-mingw32-gcc-ranlib --nm=x86_64-w64-mingw32-gcc-nm --extra-version=20250401\r\n  libavutil      59. 39.100 / 59. 39.100\r\n  libavcodec     61. 19.101 / 61. 19.101\r\n  libavformat    61.  7.100 / 61.  7.100\r\n  libavdevice    61.  3.100 / 61.  3.100\r\n  libavfilter    10.  4.100 / 10.  4.100\r\n  libswscale      8.  3.100 /  8.  3.100\r\n  libswresample   5.  3.100 /  5.  3.100\r\n  libpostproc    58.  3.100 / 58.  3.100\r\n[dshow @ 000002c704cff740] \"Insta360 Link 2\" (video)\r\n[dshow @ 000002c704cff740]   Alternative name \"@device_pnp_\\\\?\\usb#vid_2e1a&pid_4c04&mi_00#7&db883d7&0&0000#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\\global\"\r\n[dshow @ 000002c704cff740] \"OBSBOT Tiny 2 StreamCamera\" (video)\r\n[dshow @ 000002c704cff740]   Alternative name \"@device_pnp_\\\\?\\usb#vid_3564&pid_fef8&mi_00#6&3619abc2&0&0000#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\\global\"\r\n[dshow @ 000002c704cff740] \"OBSBOT Virtual Camera\" (none)\r\n[dshow @ 000002c704cff740]   Alternative name \"@device_sw_{860BB310-5D01-11D0-BD3B-00A0C911CE86}\\{30FDC141-8E09-9817-F45B-343BD296A8D5}\"\r\n[dshow @ 000002c704cff740] \"OBS Virtual Camera\" (none)\r\n[dshow @ 000002c704cff740]   Alternative name \"@device_sw_{860BB310-5D01-11D0-BD3B-00A0C911CE86}\\{A3FCE0F5-3493-419F-958A-ABA1250EC20B}\"\r\n[dshow @ 000002c704cff740] \"Insta360 Virtual Camera\" (video)\r\n[dshow @ 000002c704cff740]   Alternative name \"@device_sw_{860BB310-5D01-11D0-BD3B-00A0C911CE86}\\{B6FB98A8-05A4-49DC-99E4-11905FD7E26F}\"\r\n[dshow @ 000002c704cff740] \"Mikrofon (Insta360 Link 2)\" (audio)\r\n[dshow @ 000002c704cff740]   Alternative name \"@device_cm_{33D9A762-90C8-11D0-BD43-00A0C911CE86}\\wave_{1AC00E9E-3844-4986-9F0C-B4DDD7FC1189}\"\r\n[dshow @ 000002c704cff740] \"OBSBOT Tiny2 Microphone (4- OBSBOT Tiny2 Audio)\" (audio)\r\n[dshow @ 000002c704cff740]   Alternative name \"@device_cm_{33D9A762-90C8-11D0-BD43-00A0C911CE86}\\wave_{3580900B-2ABF-46B2-9F59-729BEEB4307B}\"\r\n[dshow @ 000002c704cff740] \"Kopfhörermikrofon (2- Arctis Pro Wireless Chat)\" (audio)\r\n[dshow @ 000002c704cff740]   Alternative name \"@device_cm_{33D9A762-90C8-11D0-BD43-00A0C911CE86}\\wave_{82D39CCD-6D07-4955-A68E-557F52C90406}\"\r\n[dshow @ 000002c704cff740] \"Mikrofon (Creative Pebble Pro)\" (audio)\r\n[dshow @ 000002c704cff740]   Alternative name \"@device_cm_{33D9A762-90C8-11D0-BD43-00A0C911CE86}\\wave_{B3FE1183-D962-4B3C-9A3A-455FF95B83CE}\"\r\n[in#0 @ 000002c704cf2380] Error opening input: Immediate exit requested\r\nError opening input file dummy.\r\n", true);
                ParseDevices("ffmpeg version 8.1 Copyright (c) 2000-2026 the FFmpeg developers\r\n  built with gcc 8.3-win32 (GCC) 20190406\r\n[in#0 @ 0000017bf11f8c80] \"NexiGo N60 FHD Webcam\" (video)\r\n[in#0 @ 0000017bf11f8c80] Alternative name \"@device_pnp_\\\\?\\usb#vid_3443&pid_60bb&mi_00#c&282ed1df&2&0000#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\\global\"\r\n[in#0 @ 0000017bf11f8c80] \"OBS Virtual Camera\" (none)\r\n[in#0 @ 0000017bf11f8c80] Alternative name \"@device_sw_{860BB310-5D01-11D0-BD3B-00A0C911CE86}\\{A3FCE0F5-3493-419F-958A-ABA1250EC20B}\"\r\n[in#0 @ 0000017bf11f8c80] \"Microphone (NexiGo N60 FHD Webcam Audio)\" (audio)\r\n[in#0 @ 0000017bf11f8c80] Alternative name \"@device_cm_{33D9A762-90C8-11D0-BD43-00A0C911CE86}\\wave_{BF8CD654-FFC2-47DE-AB36-A6147C652CD8}\"\r\n[in#0 @ 000002c704cf2380] Error opening input: Immediate exit requested\r\nError opening input file dummy.\r\n", true);

                return;
            }

            // -hide_banner drops ffmpeg's version and build lines. A null result from GetOutput is
            // treated below as empty output.
            System.Collections.Generic.List<string>? output = CMD.GetOutput(FFMPEGParser.ffmpegFilename, "-hide_banner -f dshow -list_devices true -i dummy", true);
            Logger.LogDebug("Parsing Devices");
            // Lines are rejoined with CRLF because ParseDevices splits on both characters. Null
            // output becomes an empty string, which ParseDevices turns into zero lines and zero
            // matches.
            string rawOutput = output is null ? "" : string.Join("\r\n", output);

            int matched = ParseDevices(rawOutput);
            // Zero matches alone is not treated as an error, since a machine with no capture
            // devices also yields zero. The whole output is logged only when the text still
            // contains "Alternative name" lines, which means the patterns no longer fit the
            // format.
            if (matched == 0 && rawOutput.Contains("Alternative name"))
                Logger.LogError("dshow: ffmpeg listed devices but parser matched none — output format may have changed:\n" + rawOutput);
        }

        /// <summary>
        /// Walks the output line by line, remembers the most recent device-name line and attaches
        /// the next matching Alternative name line to it as its moniker. A device is stored only
        /// once its moniker line is seen, and the return value counts stored monikers, not name
        /// lines. Example: a name line for "Cam" (video) followed by its Alternative name line adds
        /// one entry and returns 1, while a name line with no moniker line after it adds nothing.
        /// </summary>
        public static int ParseDevices(string raw, bool isTest = false)
        {
            //[dshow @ 000001ed860cf840] "Nexigo N60 FHD Webcam" (video)
            //[dshow @ 000001ed860cf840]   Alternative name "@device_pnp_\\?\usb#vid_7d53&pid_ffff&mi_00#11&1ff4fb7c&0&0000#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\global"
            //[dshow @ 000001ed860cf840] "Nexigo N60 FHD Webcam Audio" (audio)
            //[dshow @ 000001ed860cf840]   Alternative name "@device_cm_{33D9A762-90C8-11D0-BD43-00A0C911CE86}\wave_{4E4E86DF-AFB0-480B-A2D2-D5B382ECD0A9}"

            string[] r = raw.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);

            // Holds the device awaiting its moniker. It is null until the first name line, so
            // Alternative name lines that come before any device are ignored.
            DeviceList.DeviceConfig? currentDevice = null;
            // Counts Alternative name lines attached to a device; LoadDevices uses a zero here to
            // spot an unrecognised format.
            int matched = 0;
            foreach (var line in r)
            {
                // Each line is parsed inside its own try, so a failure on one line is logged and
                // the walk goes on with the next line.
                try
                {
                    // Trim strips surrounding whitespace so the anchored patterns below see the
                    // bracket prefix first and the closing quote or parenthesis last.
                    var devLine = line.Trim();
                    // Matches a name line: a bracketed prefix, one space, the quoted name, one
                    // space and the type in parentheses. Both groups are greedy and the pattern is
                    // anchored, so "[in#0 @ 1] "Mic (X)" (audio)" yields name Mic (X) and type
                    // audio.
                    var m = System.Text.RegularExpressions.Regex.Match(devLine, @"^\[[^\]]+\] ""(.*)"" \((.*)\)$");
                    if (m.Success)
                    {
                        string name = m.Groups[1].Value;
                        string typeString = m.Groups[2].Value;

                        Logger.LogDebug($"Found {name} ({typeString})");
                        // Only "video" and "none" give a video device; every other type text,
                        // including "audio", becomes audio. So an entry listed as (none) is stored
                        // as Video.
                        DeviceList.DeviceType type = (typeString == "video" || typeString == "none") ? DeviceList.DeviceType.Video : DeviceList.DeviceType.Audio;
                        Logger.LogDebug("Create Device " + name);
                        // A new config replaces currentDevice, so an earlier name line that never
                        // got an Alternative name line is dropped without being stored.
                        currentDevice = new DeviceList.DeviceConfig(name, "dshow", type, name);
                    }
                    else if (currentDevice is not null)
                    {
                        // \s+ accepts any run of whitespace after the bracket, so both the
                        // indented and the single-space layouts in the embedded outputs match.
                        // Group 1 is the quoted moniker.
                        var nameMatch = System.Text.RegularExpressions.Regex.Match(devLine, @"^\[[^\]]+\]\s+Alternative name ""(.*)""$");
                        if (nameMatch.Success)
                        {
                            string moniker = nameMatch.Groups[1].Value;
                            // Convert moniker by replacing "_" with ":" in the first part of the string
                            // [dshow @ 000002c704cad600]   Alternative name "@device_pnp_\\?\usb#vid_2e1a&pid_4c04&mi_00#7&db883d7&0&0000#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\global"
                            int nextSep = moniker.IndexOf("\\\\");
                            if (nextSep > 0)
                            {
                                moniker = moniker.Substring(0, nextSep).Replace("_", ":") + moniker.Substring(nextSep);
                            }
                            // The converted form is kept on the config; GetVideoOptions turns the
                            // colons before the double backslash back into underscores before
                            // passing it to ffmpeg.
                            currentDevice.Moniker = moniker;
                            // The moniker is the key, so a later device with the same moniker
                            // replaces the earlier config instead of adding a duplicate.
                            // currentDevice stays set, so a second Alternative name line would
                            // store the same config under another key.
                            DeviceList.Devices.AddOrUpdate(moniker, currentDevice, (key, existingValue) => currentDevice);
                            matched++;
                        }
                        else
                        {
                            // Any other line after a device, such as ffmpeg's closing error lines,
                            // ends up here and is only logged.
                            Logger.LogDebug("No match for alternative name: " + devLine);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are logged at debug level together with the offending line and
                    // are not rethrown, so the loop goes on with the remaining lines.
                    Logger.LogDebug("Error parsing line: " + line + ": " + ex.Message);
                }
            }

            return matched;
        }

        /// <summary>
        /// Fills cfg.VideoOptions from ffmpeg's -list_options output for the device, or from
        /// embedded output when isTest is true. When GetOutput returns null it logs and assigns an
        /// empty list, so a failed query leaves no earlier list in place.
        /// </summary>
        public static void GetVideoOptions(DeviceList.DeviceConfig cfg, bool isTest = false)
        {
            System.Collections.Generic.List<string>? r;
            if (isTest)
            {
                // Splitting on each of CR and LF separately leaves empty entries between them.
                // That does not change the result, because the lines are joined again and
                // ParseVideoOptions scans the whole text.
                r = "ffmpeg version n7.1.1-6-g48c0f071d4-20250401 Copyright (c) 2000-2025 the FFmpeg developers built with gcc 14.2.0 (crosstool-NG 1.27.0.18_7458341) configuration: --prefix=/ffbuild/prefix --pkg-config-flags=--static --pkg-config=pkg-config --cross-prefix=x86_64-w64-mingw32- --arch=x86_64 --target-os=mingw32 --enable-gpl --enable-version3 --disable-debug --enable-shared --disable-static --disable-w32threads --enable-pthreads --enable-iconv --enable-zlib --enable-libfreetype --enable-libfribidi --enable-gmp --enable-libxml2 --enable-lzma --enable-fontconfig --enable-libharfbuzz --enable-libvorbis --enable-opencl --disable-libpulse --enable-libvmaf --disable-libxcb --disable-xlib --enable-amf --enable-libaom --enable-libaribb24 --enable-avisynth --enable-chromaprint --enable-libdav1d --enable-libdavs2 --enable-libdvdread --enable-libdvdnav --disable-libfdk-aac --enable-ffnvcodec --enable-cuda-llvm --enable-frei0r --enable-libgme --enable-libkvazaar --enable-libaribcaption --enable-libass --enable-libbluray --enable-libjxl --enable-libmp3lame --enable-libopus --enable-librist --enable-libssh --enable-libtheora --enable-libvpx --enable-libwebp --enable-libzmq --enable-lv2 --enable-libvpl --enable-openal --enable-libopencore-amrnb --enable-libopencore-amrwb --enable-libopenh264 --enable-libopenjpeg --enable-libopenmpt --enable-librav1e --enable-librubberband --enable-schannel --enable-sdl2 --enable-libsnappy --enable-libsoxr --enable-libsrt --enable-libsvtav1 --enable-libtwolame --enable-libuavs3d --disable-libdrm --enable-vaapi --enable-libvidstab --enable-vulkan --enable-libshaderc --enable-libplacebo --enable-libvvenc --enable-libx264 --enable-libx265 --enable-libxavs2 --enable-libxvid --enable-libzimg --enable-libzvbi --extra-cflags=-DLIBTWOLAME_STATIC --extra-cxxflags= --extra-libs=-lgomp --extra-ldflags=-pthread --extra-ldexeflags= --cc=x86_64-w64-mingw32-gcc --cxx=x86_64-w64-mingw32-g++ --ar=x86_64-w64-mingw32-gcc-ar --ranlib=x86_64-w64-mingw32-gcc-ranlib --nm=x86_64-w64-mingw32-gcc-nm --extra-version=20250401 libavutil 59. 39.100 / 59. 39.100 libavcodec 61. 19.101 / 61. 19.101 libavformat 61. 7.100 / 61. 7.100 libavdevice 61. 3.100 / 61. 3.100 libavfilter 10. 4.100 / 10. 4.100 libswscale 8. 3.100 / 8. 3.100 libswresample 5. 3.100 / 5. 3.100 libpostproc 58. 3.100 / 58. 3.100 \r\n[dshow @ 000001ed860cf840] DirectShow video device options (from video devices) \r\n[dshow @ 000001ed860cf840] Pin \"Capture\" (alternative pin name \"Capture\") \r\n[dshow @ 000001ed860cf840] vcodec=mjpeg min s=2592x1944 fps=30 max s=2592x1944 fps=30 \r\n[dshow @ 000001ed860cf840] vcodec=mjpeg min s=2048x1536 fps=30 max s=2048x1536 fps=30 \r\n[dshow @ 000001ed860cf840] vcodec=mjpeg min s=1920x1080 fps=30 max s=1920x1080 fps=30 \r\n[dshow @ 000001ed860cf840] vcodec=mjpeg min s=1600x1200 fps=30 max s=1600x1200 fps=30 \r\n[dshow @ 000001ed860cf840] vcodec=mjpeg min s=1280x960 fps=30 max s=1280x960 fps=30 \r\n[dshow @ 000001ed860cf840] vcodec=mjpeg min s=1280x720 fps=30 max s=1280x720 fps=30 \r\n[dshow @ 000001ed860cf840] vcodec=mjpeg min s=800x600 fps=30 max s=800x600 fps=30 \r\n[dshow @ 000001ed860cf840] vcodec=mjpeg min s=640x480 fps=30 max s=640x480 fps=30 \r\n[dshow @ 000001ed860cf840] vcodec=mjpeg min s=640x360 fps=30 max s=640x360 fps=30 \r\n[dshow @ 000001ed860cf840] vcodec=mjpeg min s=352x288 fps=30 max s=352x288 fps=30 \r\n[dshow @ 000001ed860cf840] vcodec=mjpeg min s=320x240 fps=30 max s=320x240 fps=30 \r\n[dshow @ 000001ed860cf840] vcodec=mjpeg min s=176x144 fps=30 max s=176x144 fps=30 \r\n[dshow @ 000001ed860cf840] vcodec=mjpeg min s=160x120 fps=30 max s=160x120 fps=30 \r\n[dshow @ 000001ed860cf840] pixel_format=yuyv422 min s=2592x1944 fps=3 max s=2592x1944 fps=3 \r\n[dshow @ 000001ed860cf840] pixel_format=yuyv422 min s=2048x1536 fps=3 max s=2048x1536 fps=3 \r\n[dshow @ 000001ed860cf840] pixel_format=yuyv422 min s=1920x1080 fps=3 max s=1920x1080 fps=3 \r\n[dshow @ 000001ed860cf840] pixel_format=yuyv422 min s=1600x1200 fps=5 max s=1600x1200 fps=5 \r\n[dshow @ 000001ed860cf840] pixel_format=yuyv422 min s=1280x960 fps=8 max s=1280x960 fps=8 \r\n[dshow @ 000001ed860cf840] pixel_format=yuyv422 min s=1280x720 fps=8 max s=1280x720 fps=8 \r\n[dshow @ 000001ed860cf840] pixel_format=yuyv422 min s=800x600 fps=20 max s=800x600 fps=20 \r\n[dshow @ 000001ed860cf840] pixel_format=yuyv422 min s=640x480 fps=30 max s=640x480 fps=30 \r\n[dshow @ 000001ed860cf840] pixel_format=yuyv422 min s=640x360 fps=30 max s=640x360 fps=30 \r\n[dshow @ 000001ed860cf840] pixel_format=yuyv422 min s=352x288 fps=30 max s=352x288 fps=30 \r\n[dshow @ 000001ed860cf840] pixel_format=yuyv422 min s=320x240 fps=30 max s=320x240 fps=30 \r\n[dshow @ 000001ed860cf840] pixel_format=yuyv422 min s=176x144 fps=30 max s=176x144 fps=30 \r\n[dshow @ 000001ed860cf840] pixel_format=yuyv422 min s=160x120 fps=30 max s=160x120 fps=30 \r\n[in#0 @ 000001ed860d1e80] Error opening input: Immediate exit requested".Split("\r\n".ToCharArray()).ToList();
            }
            else
            {
                string moniker = cfg.Moniker;
                // Convert ffmpeg "moniker":
                // Converts dshow video=@device_pnp_\\?\usb#vid_042d&pid_f100&mi_00#6&301ec88d&0&0000#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\global
                // to DirectShow moniker: @device_pnp_\\?\usb#vid_042d&pid_f100&mi_00#6&301ec88d&0&0000#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\global
                int nextSep = moniker.IndexOf(@"\\");
                if (nextSep > 0)
                {
                    moniker = moniker.Substring(0, nextSep).Replace(":", "_") + moniker.Substring(nextSep);
                }

                // The moniker is wrapped in double quotes after video=, so it stays one quoted
                // value within the argument string even when it holds spaces or ampersands.
                r = CMD.GetOutput(FFMPEGParser.ffmpegFilename, "-f dshow -list_options true -i video=\"" + moniker + "\"", true);
                if (r is null)
                {
                    Logger.LogError("No options returned");
                    cfg.VideoOptions = [];
                    return;
                }
            }

            // Lines are rejoined into one string for the regex scan. Lines without an option
            // entry, such as the pin line, produce no entries.
            cfg.VideoOptions = ParseVideoOptions(string.Join("\r\n", r));


        }

        /// <summary>
        /// Fills cfg.AudioOptions from ffmpeg's audio option listing for the device, or from
        /// embedded output when isTest is true.
        /// </summary>
        public static void GetAudioOptions(DeviceList.DeviceConfig cfg, bool isTest = false)
        {
            System.Collections.Generic.List<string>? r;
            if (isTest)
            {
                // Same per-character split as the video test path; the empty entries it leaves do
                // not affect the regex scan.
                r = "ffmpeg version 4.3.1-2020-11-19-full_build-www.gyan.dev Copyright (c) 2000-2020 the FFmpeg developers\r\n  built with gcc 10.2.0 (Rev5, Built by MSYS2 project)\r\n  configuration: --enable-gpl --enable-version3 --enable-shared --disable-w32threads --disable-autodetect --enable-fontconfig --enable-iconv --enable-gnutls --enable-libxml2 --enable-gmp --enable-lzma --enable-libsnappy --enable-zlib --enable-libsrt --enable-libssh --enable-libzmq --enable-avisynth --enable-libbluray --enable-libcaca --enable-sdl2 --enable-libdav1d --enable-libzvbi --enable-librav1e --enable-libwebp --enable-libx264 --enable-libx265 --enable-libxvid --enable-libaom --enable-libopenjpeg --enable-libvpx --enable-libass --enable-frei0r --enable-libfreetype --enable-libfribidi --enable-libvidstab --enable-libvmaf --enable-libzimg --enable-amf --enable-cuda-llvm --enable-cuvid --enable-ffnvcodec --enable-nvdec --enable-nvenc --enable-d3d11va --enable-dxva2 --enable-libmfx --enable-libcdio --enable-libgme --enable-libmodplug --enable-libopenmpt --enable-libopencore-amrwb --enable-libmp3lame --enable-libshine --enable-libtheora --enable-libtwolame --enable-libvo-amrwbenc --enable-libilbc --enable-libgsm --enable-libopencore-amrnb --enable-libopus --enable-libspeex --enable-libvorbis --enable-ladspa --enable-libbs2b --enable-libflite --enable-libmysofa --enable-librubberband --enable-libsoxr --enable-chromaprint\r\n  libavutil      56. 51.100 / 56. 51.100\r\n  libavcodec     58. 91.100 / 58. 91.100\r\n  libavformat    58. 45.100 / 58. 45.100\r\n  libavdevice    58. 10.100 / 58. 10.100\r\n  libavfilter     7. 85.100 /  7. 85.100\r\n  libswscale      5.  7.100 /  5.  7.100\r\n  libswresample   3.  7.100 /  3.  7.100\r\n  libpostproc    55.  7.100 / 55.  7.100\r\n[dshow @ 00000156b3c379c0] DirectShow audio only device options (from audio devices)\r\n[dshow @ 00000156b3c379c0]  Pin \"Capture\" (alternative pin name \"Capture\")\r\n[dshow @ 00000156b3c379c0]   ch= 2, bits=16, rate= 44100\r\n    Last message repeated 1 times\r\n[dshow @ 00000156b3c379c0]   ch= 1, bits=16, rate= 44100\r\n[dshow @ 00000156b3c379c0]   ch= 2, bits=16, rate= 32000\r\n[dshow @ 00000156b3c379c0]   ch= 1, bits=16, rate= 32000\r\n[dshow @ 00000156b3c379c0]   ch= 2, bits=16, rate= 22050\r\n[dshow @ 00000156b3c379c0]   ch= 1, bits=16, rate= 22050\r\n[dshow @ 00000156b3c379c0]   ch= 2, bits=16, rate= 11025\r\n[dshow @ 00000156b3c379c0]   ch= 1, bits=16, rate= 11025\r\n[dshow @ 00000156b3c379c0]   ch= 2, bits=16, rate=  8000\r\n[dshow @ 00000156b3c379c0]   ch= 1, bits=16, rate=  8000\r\n[dshow @ 00000156b3c379c0]   ch= 2, bits= 8, rate= 44100\r\n[dshow @ 00000156b3c379c0]   ch= 1, bits= 8, rate= 44100\r\n[dshow @ 00000156b3c379c0]   ch= 2, bits= 8, rate= 22050\r\n[dshow @ 00000156b3c379c0]   ch= 1, bits= 8, rate= 22050\r\n[dshow @ 00000156b3c379c0]   ch= 2, bits= 8, rate= 11025\r\n[dshow @ 00000156b3c379c0]   ch= 1, bits= 8, rate= 11025\r\n[dshow @ 00000156b3c379c0]   ch= 2, bits= 8, rate=  8000\r\n[dshow @ 00000156b3c379c0]   ch= 1, bits= 8, rate=  8000\r\n[dshow @ 00000156b3c379c0]   ch= 2, bits=16, rate= 48000\r\n[dshow @ 00000156b3c379c0]   ch= 1, bits=16, rate= 48000\r\n[dshow @ 00000156b3c379c0]   ch= 2, bits=16, rate= 96000\r\n[dshow @ 00000156b3c379c0]   ch= 1, bits=16, rate= 96000\r\naudio=Microphone Array (BlasterX Senz3D VF0810): Immediate exit requested".Split("\r\n".ToCharArray()).ToList();
            }
            else
            {
                r = CMD.GetOutput(FFMPEGParser.ffmpegFilename, "-f dshow -list_options true -i audio=\"" + cfg.Moniker + "\"", true);
                // When GetOutput returns null the method logs and returns without assigning
                // AudioOptions, so whatever list the config already held remains.
                if (r is null)
                {
                    Logger.LogError("No options returned");
                    return;
                }
            }

            // ffmpeg's "Last message repeated" notice does not fit the pattern, so the format it
            // refers to is listed only once.
            cfg.AudioOptions = ParseAudioOptions(string.Join("\r\n", r));


        }

        /// <summary>
        /// Rounds each dimension up to the next even number and leaves even ones alone. For
        /// example, 175x143 becomes 176x144 and 1280x720 stays 1280x720.
        /// </summary>
        private static System.Drawing.Size RoundSize(int x, int y)
        {
            if (x % 2 != 0)
                x++;
            if (y % 2 != 0)
                y++;
            return new System.Drawing.Size(x, y);
        }

        /// <summary>
        /// Scans the whole text rather than single lines and builds one VideoOption per
        /// pixel_format= or vcodec= entry, in output order and keeping duplicates. Only the minimum
        /// size is used, rounded to even by RoundSize. The frame rate is the max fps when the max
        /// part is present and the min fps otherwise.
        /// </summary>
        private static List<DeviceList.VideoOption> ParseVideoOptions(string raw)
        {
            var options = new List<DeviceList.VideoOption>();
            // Group 1 is the entry kind, 2 the codec or pixel format, 3 and 4 the minimum width
            // and height, and 5 the minimum fps. The optional part supplies the maximum size and
            // fps in groups 6 to 8, and an fps may carry a decimal part such as 29.97.
            var opts = System.Text.RegularExpressions.Regex.Matches(raw, @"(pixel_format|vcodec)=(\w+)\s+min s=(\d+)x(\d+)\s+fps=(\d+(?:\.\d+)?)(?:\s+max s=(\d+)x(\d+)\s+fps=(\d+(?:\.\d+)?))?", System.Text.RegularExpressions.RegexOptions.Compiled);
            foreach (System.Text.RegularExpressions.Match m in opts)
            {
                string type = m.Groups[1].Value;
                string codec = m.Groups[2].Value;
                // The groups hold only digits, so parsing cannot hit a format error. A value
                // beyond int range would throw OverflowException, which this method does not
                // catch.
                int width = int.Parse(m.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);
                int height = int.Parse(m.Groups[4].Value, System.Globalization.CultureInfo.InvariantCulture);
                // Grab the max fps if available, otherwise use the min fps
                double fpsMin = double.Parse(m.Groups[5].Value, System.Globalization.CultureInfo.InvariantCulture);
                // Example: "vcodec=mjpeg min s=1280x720 fps=30 max s=1280x720 fps=30" gives fpsMax
                // 30. An entry that ends after the min fps leaves group 8 unmatched, so fpsMin is
                // used.
                double fpsMax = m.Groups[8].Success ? double.Parse(m.Groups[8].Value, System.Globalization.CultureInfo.InvariantCulture) : fpsMin;
                double fps = fpsMax;

                // Invariant culture keeps a dot as the decimal separator, so 29.97 becomes "29.97"
                // on any locale and a whole 30 becomes "30".
                string fpsS = fps.ToString(System.Globalization.CultureInfo.InvariantCulture);

                System.Drawing.Size rounded = RoundSize(width, height);
                Logger.LogSystem($"Add opt: {rounded} @ {fpsS}fps ({type}={codec})");
                options.Add(new DeviceList.VideoOption(rounded, fpsS, type, codec, 16));
            }
            return options;
        }

        /// <summary>
        /// Builds one AudioOption per regex match anywhere in the text, in output order and without
        /// merging duplicates. Lines that do not fit the pattern are skipped without logging.
        /// </summary>
        private static List<DeviceList.AudioOption> ParseAudioOptions(string raw)
        {
            var options = new List<DeviceList.AudioOption>();

            var opts = regex.Matches(raw);

            foreach (System.Text.RegularExpressions.Match m in opts)
            {
                int channels = 0;
                int bits = 0;
                int rate = 0;
                // Example: "ch= 2, bits=16, rate= 44100" gives channels 2, bits 16 and rate 44100.
                // The zero initial values are always overwritten, because each match has all three
                // groups.
                channels = int.Parse(m.Groups[1].Value);
                bits = int.Parse(m.Groups[2].Value);
                rate = int.Parse(m.Groups[3].Value);
                Logger.LogSystem($"Add audio opt: {channels} channels, {bits} bits, {rate} Hz");
                // The constructor takes the values in the order rate, bits, channels, which
                // differs from the order in which they are parsed.
                options.Add(new DeviceList.AudioOption(rate, bits, channels));
            }
            return options;
        }
    }
}
