using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using AlmeLio.Utilities;
using static AlmeLio.Utilities.DeviceList;

namespace AlmeLio.FFmpegHelpers;

public static class FFMPEGParserLinux
{
    public static void LoadDevices(bool isTest = false)
    {
        // ffmpeg V4l2 device detection
        LoadVideoDevices(isTest);
        LoadAudioDevicesFFmpeg(isTest);
    }

    /// <summary>
    /// Printed value example, change first line for testing:
    /// ffmpeg version 4.x.x Copyright (c) 2000-2024 the FFmpeg developers
    /// built with gcc 10 (GCC)
    /// configuration: --enable-gpl --enable-version3 --enable-nonfree
    /// libavutil      56.x.x / 56.x.x
    /// libavcodec     58.x.x / 58.x.x
    /// libavformat    58.x.x / 58.x.x
    /// libavdevice    58.x.x / 58.x.x
    /// libavfilter    7.x.x / 7.x.x
    /// libswscale     5.x.x / 5.x.x
    /// libswresample  3.x.x / 3.x.x
    ///
    /// [video4linux2,v4l2 @ 0x564b29462080] Raw: yuyv422: YUYV 4:2:2: 640x480 1280x720 1920x1080
    /// [video4linux2,v4l2 @ 0x564b29462080] Compressed: mjpeg: Motion-JPEG: 640x480 1280x720 1920x1080
    /// [video4linux2,v4l2 @ 0x564b29462080] Compressed: h264: H.264: 640x480 1280x720 1920x1080
    /// \r\n
    /// Input #0, video4linux2, v4l2, from '/dev/video0':
    /// \r\n
    /// Duration: N/A, start: 52863.371134, bitrate: 147456 kb/s
    /// Stream #0:0: Video: rawvideo (YUYV / 0x56595559), yuyv422, 640x480, 147456 kb/s, 30 fps, 30 tbr, 1000k tbn, 30 tbc
    /// </summary>
    /// <param name="moniker"></param>
    /// <param name="isTest"></param>
    private static void FindDevice(string moniker, bool isTest = false)
    {
        try
        {
            string test = "ffmpeg version 4.x.x Copyright (c) 2000-2024 the FFmpeg developers\r\n  built with gcc 10 (GCC)\r\n  configuration: --enable-gpl --enable-version3 --enable-nonfree\r\n  libavutil      56.x.x / 56.x.x\r\n  libavcodec     58.x.x / 58.x.x\r\n  libavformat    58.x.x / 58.x.x\r\n  libavdevice    58.x.x / 58.x.x\r\n  libavfilter    7.x.x / 7.x.x\r\n  libswscale     5.x.x / 5.x.x\r\n  libswresample  3.x.x / 3.x.x\r\n/dev/video0: Immediate exit requested\r\n\r\n[video4linux2,v4l2 @ 0x564b29462080] Raw : yuyv422 : YUYV 4:2:2 : 640x480 1280x720 1920x1080\r\n[video4linux2,v4l2 @ 0x564b29462080] Compressed: mjpeg : Motion-JPEG : 640x480 1280x720 1920x1080\r\n[video4linux2,v4l2 @ 0x564b29462080] Compressed: h264 : H.264 : 640x480 1280x720 1920x1080\r\n\r\nInput #0, video4linux2,v4l2, from '/dev/video0':\r\n  Duration: N/A, start: 52863.371134, bitrate: 147456 kb/s\r\n  Stream #0:0: Video: rawvideo (YUYV / 0x56595559), yuyv422, 640x480, 147456 kb/s, 30 fps, 30 tbr, 1000k tbn, 30 tbc";
            List<string> outputLines;
            if (isTest)
                outputLines = test.Split(["\r\n"], StringSplitOptions.RemoveEmptyEntries).ToList();
            else
            {
                string arg = $"-f v4l2 -list_formats all -i {moniker}";
                // The ffmpeg call is expected to exit after listing; its output, including the
                // error stream, is what the parser reads.
                outputLines = CMD.GetOutput(FFMPEGParser.ffmpegFilename, arg, true);
                if (outputLines == null || outputLines.Count == 0)
                {
                    Logger.LogSystem("No formats found at " + moniker, nameof(FindDevice));
                    return;
                }
            }

            var device = new DeviceConfig(moniker, "v4l2", DeviceType.Video, moniker);
            bool hasRawFormat = false;
            bool unreachable = false;
            foreach (string rawLine in outputLines)
            {
                string line = rawLine.ToLowerInvariant();
                // Matching is done on the lower-cased line so that the error text matches
                // regardless of case; the first such line ends the scan for this node.
                if (line.Contains("cannot open") || line.Contains("inappropriate") || line.Contains("not a video"))
                {
                    // Nodes that cannot be opened or are not capture devices are skipped as camera sources.
                    Logger.LogSystem($"Device {moniker} is not accessible or not a capture device - skipped as a local camera source. (SoC decoder/M2M nodes are expected to land here; this does not affect hardware decoding.)", nameof(FindDevice));
                    unreachable = true;
                    break;
                }
                // Strip one leading bracketed token (e.g. "[video4linux2,v4l2 @ 0x...]") before
                // looking for the Raw/Compressed prefix.
                string afterTag = Regex.Replace(rawLine, @"^\s*\[[^\]]*\]\s*", "");
                if (afterTag.StartsWith("Raw", StringComparison.OrdinalIgnoreCase)
                    || afterTag.StartsWith("Compressed", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.LogSystem(rawLine, nameof(FindDevice));
                    device.VideoOptions.AddRange(ParseFormatLine(afterTag, moniker));
                }
            }

            if (device.VideoOptions.Count > 0)
            {
                // TryAdd keeps the first entry for a moniker, so a repeated scan does not replace
                // an existing device.
                Devices.TryAdd(moniker, device);
                Logger.LogSystem($"Added device {moniker} with {device.VideoOptions.Count} video options.", nameof(FindDevice));
                hasRawFormat = true;
            }

            // No resolution data at all: nothing to do for this node.
            else if (!unreachable && !hasRawFormat && !outputLines.Any(l => Regex.IsMatch(l, @"\d{2,5}x\d{2,5}")))
                Logger.LogSystem($"No video formats detected for {moniker}", nameof(FindDevice));
            else if (!unreachable && !hasRawFormat)
                // Resolution data was printed but none of it could be parsed.
                Logger.LogError($"v4l2: {moniker} returned format data but none was parsed — output format may have changed:\n{string.Join("\r\n", outputLines)}");
        }
        catch (Exception e)
        {
            Logger.LogException(e);
            Logger.LogSystem($"Error processing device: {moniker}", nameof(FindDevice));
        }
    }

    /// <summary>
    /// Sample FFmpeg line containing raw and compressed formats called with -f v4l2 -list_formats all -i /dev/video0 for
    /// Microsoft Surface HD camera.
    /// [video4linux2,v4l2 @ 0x56151a23a300] Raw       :   yuyv422 :                   UYVY 4:2:2 : 320x240 320x180
    /// [video4linux2,v4l2 @ 0x56151a23a300] Compressed: unknown_codec_id_1736025394 : unknown codec : 320x240 320x180
    /// </summary>
    private static List<VideoOption> ParseFormatLine(string afterTag, string devicePath)
    {
        var result = new List<VideoOption>();

        // Split by ":" and trim
        var parts = Regex.Split(afterTag, @"\s*:\s+");
        for (int i = 0; i < parts.Length; i++)
        {
            parts[i] = parts[i].Trim();
        }

        // Expect 3 parts: [0]=Raw/Compressed, [1]=format, [2]=sizes
        if (parts.Length < 3)
            return result;

        string? ffmpegFmt = parts[1];
        // The last part is taken rather than parts[2] because some lines carry a description part
        // between the format and the sizes.
        string? sizesPart = parts[parts.Length-1]; // Take last part as sizes
        if (string.IsNullOrEmpty(ffmpegFmt) || string.IsNullOrEmpty(sizesPart))
            return result;

        // Skip unknown/unsupported formats
        if (string.Equals(ffmpegFmt, "Unsupported", StringComparison.OrdinalIgnoreCase))
            return result;

        // Split sizes: could be multiple like "320x240 768x576 1280x720"
        // or a variable_size like "{16-1280,2}x{16-720,2}"
        bool isVariableSize = sizesPart.Contains("{");
        string[] sizeTokens;
        if (isVariableSize)        
            sizeTokens = [sizesPart];        
        else       
            sizeTokens = sizesPart.Split([' '], StringSplitOptions.RemoveEmptyEntries);

        foreach (var token in sizeTokens)
        {
            if (string.IsNullOrEmpty(token) || !token.Contains('x'))
                continue;

            if (isVariableSize)
            {
                var sizes = ParseVariableSize(token);
                foreach (var size in sizes)
                {
                    result.Add(MakeOption(devicePath, ffmpegFmt, size));
                }
            }
            else
            {
                var dims = token.Split(['x']);
                // Tokens that are not two plain integers are dropped silently, so one bad token
                // does not discard the rest of the line.
                if (dims.Length == 2 && int.TryParse(dims[0], out int width) && int.TryParse(dims[1], out int height))
                {
                    var size = RoundSize(width, height);
                    result.Add(MakeOption(devicePath, ffmpegFmt, size));
                }
            }
        }

        return result;
    }

    private static VideoOption MakeOption(string devicePath, string fmt, Size size)
    {
        return new VideoOption(size, GetMaxFrameRate(devicePath, fmt, size.Width, size.Height).ToString(), "input_format", fmt, 16);
    }

    #region V4L2 frame-rate enumeration
    //
    // Frame-rate discovery goes straight to the V4L2 kernel interface:
    //   VIDIOC_ENUM_FRAMEINTERVALS  -  https://www.kernel.org/doc/html/latest/driver-api/media/v4l2-dev.html

    // v4l2_fmt pixel-format fourccs (videodev2.h) for the ffmpeg format tokens produced in ParseFormatLine.
    private static readonly Dictionary<string, uint> FmtToFourcc = new(StringComparer.OrdinalIgnoreCase)
    {
        ["yuyv422"] = Fourcc("YUYV"),
        ["mjpeg"] = Fourcc("MJPG"),
        ["h264"] = Fourcc("H264"),
        ["nv12"] = Fourcc("NV12"),
        ["yuv420p"] = Fourcc("YU12"),
        ["gray"] = Fourcc("GREY"),
    };

    private const int O_RDWR = 2;
    private const int O_NONBLOCK = 0x800;
    /// <summary>
    /// The value packs direction read/write, struct size 52 (0x34), type 'V' (0x56) and number 75
    /// (0x4B); if the struct layout changes size, this constant must change with it.
    /// </summary>
    private const uint VIDIOC_ENUM_FRAMEINTERVALS = 0xC034564B; // _IOWR('V', 75, struct v4l2_frmivalenum)
    private const uint V4L2_FRMIVAL_TYPE_DISCRETE = 1;

    // Mirrors linux/videodev2.h: a fixed 52-byte struct including the union and reserved members.
    [StructLayout(LayoutKind.Sequential)]
    private struct v4l2_frmivalenum
    {
        /// <summary>
        /// Field order and widths must match the kernel struct exactly, since ioctl writes into it
        /// by position; the two reserved words bring the total to 13 uints, or 52 bytes.
        /// </summary>
        public uint index, pixel_format, width, height, type;
        // Discrete: u0 = numerator, u1 = denominator. Stepwise: u0..u5 = min/max/step numerator/denominator.
        public uint u0, u1, u2, u3, u4, u5, reserved0, reserved1;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int open(string path, int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern int close(int fd);

    [DllImport("libc", SetLastError = true)]
    private static extern int ioctl(int fd, nuint request, ref v4l2_frmivalenum arg);

    /// <summary>
    /// Packs four characters little-endian, first character in the low byte, as the kernel fourcc
    /// macro does; the string must have at least four characters.
    /// </summary>
    private static uint Fourcc(string s) => s[0] | (uint)s[1] << 8 | (uint)s[2] << 16 | (uint)s[3] << 24;

    /// <summary>
    /// Highest frame rate supported by this device node for an exact WxH+fmt combination, as an
    /// integer fps, or 0 when it cannot be determined.
    /// </summary>
    private static int GetMaxFrameRate(string devicePath, string ffmpegFmt, int width, int height)
    {
        // Formats without a fourcc entry, such as unknown codec ids, get 0 fps instead of a
        // guessed value.
        if (string.IsNullOrEmpty(devicePath) || !FmtToFourcc.TryGetValue(ffmpegFmt, out uint fourcc))
            return 0;
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            return 0; // v4l2 ioctl is Linux-only.

        // Opening non-blocking keeps the call from waiting on a busy node; any failure is reported
        // as 0 fps rather than thrown.
        int fd = open(devicePath, O_RDWR | O_NONBLOCK);
        if (fd < 0) // not a v4l2 node, or gone
            return 0;
        try
        {
            double best = 0;
            uint fi = 0;
            while (true)
            {
                v4l2_frmivalenum q = new() { index = fi, pixel_format = fourcc, width = (uint)width, height = (uint)height };
                // Any failure, including an index past the end or a size the driver does not
                // offer, ends the loop and leaves best as it stands, so an unsupported combination
                // yields 0.
                if (ioctl(fd, VIDIOC_ENUM_FRAMEINTERVALS, ref q) != 0)
                    break; // past the last valid index
                // A zero numerator would divide by zero, so such entries are ignored rather than
                // counted.
                if (q.u0 > 0)
                    best = Math.Max(best, (double)q.u1 / q.u0); // u0=numerator, u1=denominator, per the struct layout comment above
                // Only discrete answers are enumerated by index; for stepwise or continuous types
                // u0/u1 hold the minimum interval, which is the highest rate, so one answer is
                // enough.
                if (q.type != V4L2_FRMIVAL_TYPE_DISCRETE)
                    break; // a stepwise or continuous answer covers every fi it would be asked about anyway
                fi++;
            }
            return (int)Math.Round(best);
        }
        finally { close(fd); }
    }
    #endregion

    public static List<Size> ParseVariableSize(string variableSize)
    {
        var result = new List<Size>();

        // Ignore step ,2 for simplicity, we support only integer Width and Height.
        // Also, we round up the resulting sizes to be a multiple of 2, combining the
        // min, average and max width with the min, average and max height (nine sizes).
        var parts = variableSize.Split('x');
        if (parts.Length != 2)
        {
            Logger.LogSystem($"Invalid variable size format: {variableSize}", nameof(ParseVariableSize));
            return result;
        }
        string widthSpec = parts[0].Trim('{', '}');
        string heightSpec = parts[1].Trim('{', '}');
        var widthRange = ParseRange(widthSpec);
        var heightRange = ParseRange(heightSpec);

        if (widthRange != null && heightRange != null)
        {
            // For {16-1280,2} the widths are 16, 648 and 1280; with heights 16, 368 and 720 this
            // gives nine sizes, and duplicates are possible when min equals max.
            int[] widths = [widthRange.Item1, (widthRange.Item1+widthRange.Item2)/2, widthRange.Item2];
            int[] heights = [heightRange.Item1, (heightRange.Item1 + heightRange.Item2) / 2, heightRange.Item2];
            foreach(int wd in widths)
            {
                foreach(int ht in heights)
                {
                    var size = RoundSize(wd, ht);
                    result.Add(size);
                }
            }
        }
        return result;
    }

    private static Tuple<int, int>? ParseRange(string rangeStr)
    {
        // Anything after the comma, such as the step, is ignored; "16-1280,2" becomes min 16 and
        // max 1280. A negative bound would not parse and returns null.
        string[] parts = rangeStr.Split(',')[0].Split('-');
        if (parts.Length == 2 &&
            int.TryParse(parts[0], out int minVal) &&
            int.TryParse(parts[1], out int maxVal))
        {
            return Tuple.Create(minVal, maxVal);
        }
        Logger.LogSystem($"Invalid range format: {rangeStr}", nameof(ParseRange));
        return null;
    }

    /// <summary>
    /// Rounds an odd-pixel direction to an even integer.
    /// </summary>
    private static Size RoundSize(int width, int height)
    {
        // FFmpeg may require even dimensions, round to an even integer
        width = (width + 1) & ~1;
        height = (height + 1) & ~1;
        return new Size(width, height);
    }

    private static void LoadVideoDevices(bool isTest = false)
    {
        try
        {
            if (isTest)
            {
                FindDevice("/dev/video0", isTest);
            }
            else
            {
                // Every /dev/video* node is probed, including non-capture nodes; those are
                // filtered later in FindDevice.
                var videoDevices = Directory.EnumerateFiles("/dev", "video*").ToList();
                Logger.LogSystem($"Found {videoDevices.Count} video devices", nameof(LoadVideoDevices));

                foreach (var devicePath in videoDevices)
                {
                    Logger.LogSystem($"Processing device: {devicePath}", nameof(LoadVideoDevices));
                    if (!string.IsNullOrEmpty(devicePath))
                        FindDevice(devicePath);
                }
            }

        }
        catch (Exception ex)
        {
            Logger.LogError($"Error loading video devices: {ex.Message}");
        }

    }

    /// <summary>
    /// Loads audio devices using arecord command
    /// </summary>
    private static void LoadAudioDevicesFFmpeg(bool isTest = false)
    {
        try
        {
            List<string> output;
            if (isTest) // Reduced output
                output = ("**** List of CAPTURE Hardware Devices ****\r\n" +
                          "card 0: PCH [HDA Intel PCH], device 0: ALC269VC Analog [ALC269VC Analog]\r\n" +
                          "  Subdevices: 1/1\r\n" +
                          "  Subdevice #0: subdevice #0\r\n" +
                          "card 1: USB [USB Audio Device], device 0: USB Audio [USB Audio]\r\n" +
                          "  Subdevices: 1/1\r\n" +
                          "  Subdevice #0: subdevice #0\r\n" +
                          "card 2: Webcam [HD Webcam], device 0: USB Audio [USB Audio]\r\n" +
                          "  Subdevices: 1/1\r\n" +
                          "  Subdevice #0: subdevice #0").Split(["\r\n"], StringSplitOptions.RemoveEmptyEntries).ToList();
            else
            {
                output = CMD.GetOutput("arecord", "-l");
                if (output == null || output.Count == 0)
                {
                    Logger.LogError("No audio devices found");
                    return;
                }
            }

            foreach (var line in output)
            {
                string trimmedLine = line.Trim();

                if (trimmedLine.StartsWith("card", StringComparison.OrdinalIgnoreCase))
                {
                    var cardMatch = System.Text.RegularExpressions.Regex.Match(trimmedLine,
                        @"^card\s+(\d+):\s+([^\s]+)\s+\[(.+)\]");

                    if (cardMatch.Success)
                    {
                        // Extract the components
                        string cardNumber = cardMatch.Groups[1].Value;           // "1", "2", "3"
                        string shortName = cardMatch.Groups[2].Value.Trim();    // "PCH", "USB", "Webcam"
                        string fullName = cardMatch.Groups[3].Value.Trim();     // "USB Audio Device", "HD Webcam"

                        if (int.TryParse(cardNumber, out int cardNum))
                        {
                            // Use plughw:X,0 format which is the most reliable for FFmpeg
                            string testCommand = $"plughw:{cardNum},0";

                            var config = new DeviceConfig(fullName, "alsa", DeviceType.Audio, testCommand);
                            // Devices are keyed by short name, so two cards with the same short
                            // name keep only the first.
                            string configName = $"audio_{shortName}";

                            // Add configuration to audio devices
                            Devices.TryAdd(configName, config);
                            Logger.LogSystem($"Added {fullName} ({config.Moniker})", nameof(LoadAudioDevicesFFmpeg));
                        }
                        else
                        {
                            Logger.LogError($"Failed to parse card number from '{cardNumber}'");
                        }
                    }
                    else
                    {
                        Logger.LogError($"Failed to parse line: '{trimmedLine}'");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Logger.LogError($"Error loading audio devices: {ex.Message}");
        }
    }

    /// <summary>
    /// Has vaMapBuffer2 been detected? And do we have a good version of libva installed?
    /// </summary>
    public static bool HasVaMapBuffer2()
    {
        bool hasFunction = false;
        IntPtr library = IntPtr.Zero;
        try
        {
            // Load throws when the library is absent, which is reported as no support rather than
            // passed to the caller.
            library = NativeLibrary.Load("libva.so.2");
        }
        catch (Exception ex)
        {
            Logger.LogException(ex, "libva.so.2 not found");
            return false;
        }
        // The presence of this export is used as the sign of a sufficiently new libva; the handle
        // is freed before returning so the check leaves nothing loaded.
        hasFunction = NativeLibrary.TryGetExport(library, "vaMapBuffer2", out _);
        if (hasFunction)
            Logger.LogMessage("vaMapBuffer2 detected");
        else
            Logger.LogError("vaMapBuffer2 not detected - install version 2.21.0+ of libva for VAAPI support");
        if (library != IntPtr.Zero)
            NativeLibrary.Free(library);
        return hasFunction;
    }
}
