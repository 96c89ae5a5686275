using static AlmeLio.Utilities.DeviceList; // DeviceList & DeviceConfig
using AlmeLio.Utilities;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;


namespace AlmeLio.FFmpeg
{
    /// <summary>
    /// Parses camera output from ffmpeg for Linux devices.
    /// </summary>
    public static class FFMPEGParserLinux
    {
        /// <summary>
        /// Loads device information for Linux. Can be run in test mode.
        /// </summary>
        /// <param name="isTest">True for test mode, false for normal operation.</param>
        public static void LoadDevices(bool isTest = false)
        {
            // Video devices are registered before audio ones, and each step catches its own
            // exceptions, so a failed video scan still lets the audio scan run.
            LoadVideoDevices(isTest);
            LoadAudioDevices(isTest);
        }

        /// <summary>
        /// Parses ffmpeg output for a given device moniker and adds it to the DeviceList.
        /// </summary>
        /// <param name="moniker">Device moniker (e.g., /dev/videoN).</param>
        /// <param name="isTest">True for test mode, false for normal operation.</param>
        private static void FindDevice(string moniker, bool isTest = false)
        {
            try
            {
                List<string> lines;
               
                if (isTest)
                {
                    var sampleOutput = @"ffmpeg version 4.x.x Copyright (c) 2000-2024 the FFmpeg developers
  built with gcc 10 (GCC)
  configuration: --enable-gpl --enable-version3 --enable-nonfree
  libavutil      56.x.x / 56.x.x
  libavcodec     58.x.x / 58.x.x
  libavformat    58.x.x / 58.x.x
  libavdevice    58.x.x / 58.x.x
  libavfilter    7.x.x / 7.x.x
  libswscale     5.x.x / 5.x.x
  libswresample  3.x.x / 3.x.x
/dev/video0: Immediate exit requested

[video4linux2,v4l2 @ 0x564b29462080] Raw : yuyv422 : YUYV 4:2:2 : 640x480 1280x720 1920x1080
[video4linux2,v4l2 @ 0x564b29462080] Compressed: mjpeg : Motion-JPEG : 640x480 1280x720 1920x1080
[video4linux2,v4l2 @ 0x564b29462080] Compressed: h264 : H.264 : 640x480 1280x720 1920x1080

Input #0, video4linux2,v4l2, from '/dev/video0':
  Duration: N/A, start: 52863.371134, bitrate: 147456 kb/s
  Stream #0:0: Video: rawvideo (YUYV / 0x56595559), yuyv422, 640x480, 147456 kb/s, 30 fps, 30 tbr, 1000k tbn, 30 tbc";
                    // Splitting on "\n" only leaves a trailing '\r' on each line if the sample has
                    // CRLF endings; the prefix checks below use StartsWith, so a trailing '\r'
                    // does not affect them.
                    lines = sampleOutput.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                }
                else
                {
                    // ffmpeg command to list supported formats for the device
                    string commandArgs = "-f v4l2 -list_formats all -i " + moniker;
                    // ffmpeg lists the formats and then stops with an error because there is no
                    // output; only the printed text matters here, not the exit result.
                    lines = CMD.GetOutput(FFMPEGParser.ffmpegFilename, commandArgs);  

                    if (lines == null || lines.Count == 0)
                    {
                        Logger.LogSystem("No formats found at " + moniker, "FindDevice");
                        return;
                    }
                }

                // Create a new DeviceConfig
                var deviceConfig = new Utilities.DeviceList.DeviceConfig(moniker, "v4l2", Utilities.DeviceList.DeviceType.Video, moniker);
                bool hasValidOptions = false;

                foreach (var line in lines)
                {
                    // Lower-casing once lets the prefix and error checks below match whatever case
                    // ffmpeg prints.
                    string lineLower = line.ToLowerInvariant();

                    // Every "[video4linux2" line is looked at, and the sizes from all format lines
                    // are added to the same config. Only an error line ends the scan.
                    if (lineLower.StartsWith("[video4linux2"))
                    {
                        Logger.LogSystem(line, "FindDevice");

                        // Check for error indications
                        if (lineLower.Contains("cannot open") || lineLower.Contains("inappropriate") || lineLower.Contains("not a video"))
                        {
                            Logger.LogSystem("Device " + moniker + " is not accessible or not a video device.", "FindDevice");
                            break;
                        }

                        // For "... Raw : yuyv422 : YUYV 4:2:2 : 640x480 1280x720", the match
                        // starts at the first colon followed by the rest of the line. The whole
                        // tail is returned, not only the size list; ParseVideoOptions ignores
                        // tokens that are not WxH.
                        string optionsStr = ExtractOptionsFromLine(line);

                        if (!string.IsNullOrEmpty(optionsStr))
                        {
                            var videoOptions = ParseVideoOptions(optionsStr);
                            deviceConfig.VideoOptions.AddRange(videoOptions);
                        }
                        

                        // TryAdd keeps the first config registered under a moniker, so rescanning
                        // the same device does not replace its options.
                        if (deviceConfig.VideoOptions.Count > 0)
                        {
                            // Add the device to the global list
                            DeviceList.Devices.TryAdd(moniker, deviceConfig);
                            Logger.LogSystem($"Added device {moniker} with {deviceConfig.VideoOptions.Count} video options.", "FindDevice");
                            hasValidOptions = true;
                            continue;
                        }
                        else
                        {
                            Logger.LogSystem("No valid video options found for " + moniker, "FindDevice");
                        }
                        continue;
                    }
                }

                if (!hasValidOptions)
                {
                    Logger.LogSystem("No video formats detected for " + moniker, "FindDevice");
                }
                
            }
            catch (Exception ex)
            {
                Logger.LogException(ex,null,"FindDevice");
                Logger.LogSystem("Error processing device: " + moniker, "FindDevice");
            }
        }

        /// <summary>
        /// Extracts options from a line in ffmpeg output.
        /// </summary>
        /// <param name="line">The line to parse.</param>
        /// <returns>The extracted options, or null if not found.</returns>
        private static string ExtractOptionsFromLine(string line)
        {
            // Match the part after the colon
            Match match = Regex.Match(line, @":\s*(.+)$");
            // Returns null when the line has no colon; the caller treats null and empty the same
            // and adds nothing.
            if (match.Success)
            {
                return match.Groups[1].Value.Trim();
            }
            return null;
        }

        /// <summary>
        /// Parses a line of video options from ffmpeg output into a list of VideoOption objects.
        /// </summary>
        /// <param name="optionsLine">A single line of video options.</param>
        /// <returns>A list of parsed VideoOption objects.</returns>
        private static List<VideoOption> ParseVideoOptions(string optionsLine)
        {
            var videoOptions = new List<VideoOption>();

            // Check for variable sizes
            bool containsVariables = optionsLine.Contains("{");

            // A "{...}" range holds spaces, so it is kept as one entry rather than split into
            // tokens. Tokens such as "yuyv422" or "4:2:2" have no single 'x' and are skipped.
            string[] entries = containsVariables
                ? new[] { optionsLine.Substring(optionsLine.IndexOf('{')) }
                : optionsLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var entry in entries)
            {
                if (string.IsNullOrEmpty(entry))
                    continue;

                string[] parts = entry.Split('x');
                // Exactly two parts are required, so "YUYV" (no 'x') and strings with several 'x'
                // characters are rejected.
                if (parts.Length == 2)
                {
                    if (!containsVariables)
                    {
                        if (int.TryParse(parts[0], out int width) && int.TryParse(parts[1], out int height))
                        {
                            var size = RoundSize(width, height);
                            // Every option gets the same placeholder values "0" and 16; only the
                            // size comes from the device output.
                            videoOptions.Add(new VideoOption(size, "0", 16));
                        }
                    }
                    else
                    {
                        var sizes = ParseVariableSize(entry);
                        foreach (var size in sizes)
                        {
                            videoOptions.Add(new VideoOption(size, "0", 16));
                        }
                    }
                }
            }

            return videoOptions;
        }

        /// <summary>
        /// Parses a variable size string (e.g., {640-1920}x{360-1080}) into a list of sizes.
        /// </summary>
        /// <param name="variableSize">The variable size string.</param>
        /// <returns>A list of parsed sizes.</returns>
        public static List<Size> ParseVariableSize(string variableSize)
        {
            var sizes = new List<Size>();
            var parts = variableSize.Split('x');

            // A range line usually has text around the braces, so this split can give more than
            // two parts; in that case an empty list is returned and logged.
            if (parts.Length != 2)
            {
                Logger.LogSystem("Invalid variable size format: " + variableSize, "ParseVariableSize");
                return sizes;
            }

            var widthRange = parts[0].Trim('{', '}');
            var heightRange = parts[1].Trim('{', '}');

            var widthLimits = ParseRange(widthRange);
            var heightLimits = ParseRange(heightRange);

            if (widthLimits != null && heightLimits != null)
            {
                // Each axis is sampled at min, midpoint and max, giving 9 sizes. For
                // {640-1920}x{360-1080}: widths 640, 1280, 1920 and heights 360, 720, 1080.
                int[] widths = { widthLimits.Item1, (widthLimits.Item1 + widthLimits.Item2) / 2, widthLimits.Item2 };
                int[] heights = { heightLimits.Item1, (heightLimits.Item1 + heightLimits.Item2) / 2, heightLimits.Item2 };

                foreach (var w in widths)
                {
                    foreach (var h in heights)
                    {
                        Size size = RoundSize(w, h);
                        sizes.Add(size);
                    }
                }
            }


            return sizes;
        }

        /// <summary>
        /// Parses a range string (e.g., 640-1920) into a tuple of integers.
        /// </summary>
        /// <param name="rangeStr">The range string.</param>
        /// <returns>A tuple containing the min and max values.</returns>
        private static Tuple<int, int> ParseRange(string rangeStr)
        {
            // Remove any suffixes after the range (e.g., "352,288")
            var cleanedRange = rangeStr.Split(',')[0];
            // Only "min-max" with two integers is accepted; anything else returns null, and the
            // caller then adds no sizes.
            var limits = cleanedRange.Split('-');

            if (limits.Length == 2 &&
                int.TryParse(limits[0], out int min) &&
                int.TryParse(limits[1], out int max))
            {
                return new Tuple<int, int>(min, max);
            }
            
            Logger.LogSystem("Invalid range format: " + rangeStr, "ParseRange");
            return null;
        }

        /// <summary>
        /// Rounds a size to the nearest even number.
        /// </summary>
        /// <param name="width">The width.</param>
        /// <param name="height">The height.</param>
        /// <returns>The rounded size.</returns>
        private static Size RoundSize(int width, int height)
        {
            // round to even numbers
            width = (width + 1) & ~1;
            // Odd values round up to the next even number and even values stay the same: 641
            // becomes 642 and 480 stays 480. Many pixel formats and encoders need even dimensions.
            height = (height + 1) & ~1;
            return new Size(width, height);
        }

        /// <summary>
        /// Loads video device information for Linux. Can be run in test mode.
        /// </summary>
        /// <param name="isTest">True for test mode, false for normal operation.</param>
        private static void LoadVideoDevices(bool isTest = false)
        {
            try
            {
                if (isTest)
                {
                    // Test mode feeds the built-in sample output for a single device, without
                    // reading /dev or running ffmpeg.
                    FindDevice("/dev/video0", isTest);
                    return;
                }

                // Normal operation: find video devices
                var monikers = Directory.EnumerateFiles("/dev", "video*")
                    .ToList();

                // The "video*" pattern can also match nodes that are not capture devices;
                // FindDevice drops those through the error-text checks or because they have no
                // options.
                Logger.LogSystem($"Found {monikers.Count} video devices", "LoadVideoDevices");

                foreach (var moniker in monikers)
                {
                    Logger.LogSystem("Processing device: " + moniker, "LoadVideoDevices");

                    if (!string.IsNullOrEmpty(moniker))
                    {
                        FindDevice(moniker);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Error loading video devices: " + ex.Message, null, false, "LoadVideoDevices");
            }
        }

        /// <summary>
        /// Loads audio device information for Linux. Can be run in test mode.
        /// </summary>
        /// <param name="isTest">True for test mode, false for normal operation.</param>
        private static void LoadAudioDevices(bool isTest = false)
        {
            try
            {
                List<string> lines;
                if (isTest)
                {
                    var testOutput = @"**** List of CAPTURE Hardware Devices ****
card 0: PCH [HDA Intel PCH], device 0: ALC269VC Analog [ALC269VC Analog]
  Subdevices: 1/1
  Subdevice #0: subdevice #0
card 1: USB [USB Audio Device], device 0: USB Audio [USB Audio]
  Subdevices: 1/1
  Subdevice #0: subdevice #0
card 2: Webcam [HD Webcam], device 0: USB Audio [USB Audio]
  Subdevices: 1/1
  Subdevice #0: subdevice #0";
                    // Each "card N: ..." line becomes one audio device. The indented Subdevice
                    // lines do not start with "card" after trimming, so they are skipped.
                    lines = testOutput.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries).ToList();
                }
                else
                {
                    // Actual command to list audio devices
                    string command = "arecord";
                    string args = "-l";
                    lines = CMD.GetOutput(command, args);

                    if (lines == null || lines.Count == 0)
                    {
                        Logger.LogError("No audio devices found", null, false, "LoadAudioDevices");
                        return;
                    }
                }

                foreach (var rawLine in lines)
                {
                    string line = rawLine.Trim();

                    if (line.StartsWith("card", StringComparison.OrdinalIgnoreCase))
                    {
                        // Captures the card number, the short card id and the first bracketed
                        // name. For "card 1: USB [USB Audio Device], device 0: ..." this gives 1,
                        // "USB" and "USB Audio Device".
                        var match = Regex.Match(line, @"^card\s+(\d+):\s+([^\s]+)\s+\[(.+)\]");

                        if (match.Success)
                        {
                            string cardNumberStr = match.Groups[1].Value;
                            string deviceName = match.Groups[2].Value.Trim();
                            string longDeviceName = match.Groups[3].Value.Trim();

                            if (int.TryParse(cardNumberStr, out int cardNumber))
                            {
                                // Every card is opened as device 0. A card with more capture
                                // devices still registers only plughw:N,0.
                                string alsaMoniker = $"plughw:{cardNumber},0";

                                var deviceConfig = new DeviceConfig(longDeviceName, "alsa", DeviceType.Audio, alsaMoniker);
                                // The key uses the short card id, so two cards with the same id
                                // collapse into one entry and TryAdd keeps the first.
                                string uniqueKey = $"audio_{deviceName}";

                                DeviceList.Devices.TryAdd(uniqueKey, deviceConfig);

                                Logger.LogSystem($"Added {longDeviceName} ({deviceConfig.Moniker})", "LoadAudioDevices");
                            }
                            else
                            {
                                Logger.LogError($"Failed to parse card number from '{cardNumberStr}'", null, false, "LoadAudioDevices");
                            }
                        }
                        else
                        {
                            Logger.LogError($"Failed to parse line: '{line}'", null, false, "LoadAudioDevices");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Error loading audio devices: " + ex.Message, null, false, "LoadAudioDevices");
            }
        }
    }
}
