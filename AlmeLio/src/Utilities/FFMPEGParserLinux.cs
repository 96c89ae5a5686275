/*
 * Finds Linux video and audio capture devices and registers them in DeviceList.Devices, running
 * the video scan first and then the audio scan. For each /dev entry named video*, ffmpeg lists its
 * v4l2 formats. FindLinuxDevice turns the frame sizes on the "[video4linux2" lines into
 * VideoOption entries, passing the text through ExtractOptionsFromLine, ParseVideoOptions,
 * ParseVariableSize, ParseRange and RoundSize. Card lines from "arecord -l" become ALSA devices.
 * With isTest set, fixed sample outputs are parsed instead of running commands, and errors are
 * logged rather than rethrown.
 */
using AlmeLio.Objects;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace AlmeLio.Utilities
{
  public static class FFMPEGParserLinux
  {
    public static void LoadDevices(bool isTest = false)
    {
      LoadVideoDevices(isTest);
      LoadAudioDevices(isTest);
    }

    private static void FindLinuxDevice(string moniker, bool isTest = false)
    {
      try
      {
        List<string> formats;
        if (isTest)
        {
          // Fixed ffmpeg-style output used when isTest is set; it has three format lines and no
          // error lines.
          string sample = @"ffmpeg version 4.x.x Copyright (c) 2000-2024 the FFmpeg developers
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

          formats = sample.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }
        else
        {
          // Lists every format and frame size the device reports, using the ffmpeg path held in
          // FFMPEGParser.ffmpegFilename.
          string arguments = $"-f v4l2 -list_formats all -i {moniker}";
          formats = CMD.GetOutput(FFMPEGParser.ffmpegFilename, arguments);
          if (formats == null || formats.Count == 0)
          {
            Logger.LogSystem($"No formats found at {moniker}", nameof(FindLinuxDevice));
            return;
          }
        }

        // The config is created up front and registered only once some format line yields a size.
        DeviceList.DeviceConfig device = new DeviceList.DeviceConfig(
            moniker: moniker,
            api: "v4l2",
            type: DeviceList.DeviceType.Video,
            cameraTest: moniker
        );

        bool deviceFound = false;
        foreach (var line in formats)
        {
          string lowerLine = line.ToLowerInvariant();
          // Every line starting with "[video4linux2" is read, and the sizes of all format lines
          // are added to the same device. Only an error line ends the scan.
          if (lowerLine.StartsWith("[video4linux2"))
          {
            Logger.LogSystem(line, nameof(FindLinuxDevice));
            if (lowerLine.Contains("cannot open") || lowerLine.Contains("inappropriate") || lowerLine.Contains("not a video"))
            {
              Logger.LogSystem($"Device {moniker} is not accessible or not a video device.", nameof(FindLinuxDevice));
              break;
            }

            // For the sample's "Raw" line, the first colon follows "Raw", so the options text is
            // "yuyv422 : YUYV 4:2:2 : 640x480 1280x720 1920x1080", and only the three sizes
            // survive parsing.
            string optionsLine = ExtractOptionsFromLine(line);
            if (!string.IsNullOrEmpty(optionsLine))
            {
              var options = ParseVideoOptions(optionsLine);
              device.VideoOptions.AddRange(options);
            }

            // After the first TryAdd, the dictionary holds this same object, so later lines only
            // grow its list; the sample ends with nine options, duplicates included.
            if (device.VideoOptions.Count > 0)
            {
              DeviceList.Devices.TryAdd(moniker, device);
              Logger.LogSystem($"Added device {moniker} with {device.VideoOptions.Count} video options.", nameof(FindLinuxDevice));
              deviceFound = true;
              continue;
            }
            else
            {
              Logger.LogSystem($"No valid video options found for {moniker}", nameof(FindLinuxDevice));
              continue;
            }
          }
        }

        if (!deviceFound)
        {
          Logger.LogSystem($"No video formats detected for {moniker}", nameof(FindLinuxDevice));
        }
      }
      catch (Exception ex)
      {
        // Exceptions are caught per device, so LoadVideoDevices goes on to the remaining devices.
        Logger.LogException(ex, null, nameof(FindLinuxDevice), false);
        Logger.LogSystem($"Error processing device: {moniker}", nameof(FindLinuxDevice));
      }
    }

    private static string ExtractOptionsFromLine(string line)
    {
      // Matches from the first colon that has text after it to the end of the line; returns null
      // when there is none.
      var match = Regex.Match(line, @":\s*(.+)$");
      if (match.Success)
      {
        return match.Groups[1].Value.Trim();
      }
      return null;
    }

    private static List<DeviceList.VideoOption> ParseVideoOptions(string optionsLine)
    {
      List<DeviceList.VideoOption> options = new List<DeviceList.VideoOption>();

      // A brace means a min-max range, so the text from the first brace on is handled as a single
      // token instead of being split on spaces.
      bool hasVariableSize = optionsLine.Contains("{");

      // Without a brace, the text is split on spaces and each token is tested as a size on its
      // own.
      string[] codecOptions = hasVariableSize ? new[] { optionsLine.Substring(optionsLine.IndexOf('{')) } : optionsLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

      foreach (string codec in codecOptions)
      {
        if (!string.IsNullOrEmpty(codec))
        {
          // Only tokens with exactly one 'x' count; "yuyv422" or ":" yield one part and are
          // skipped, and both halves must parse as integers.
          string[] sizes = codec.Split('x');
          if (sizes.Length == 2)
          {
            if (!hasVariableSize)
            {
              if (int.TryParse(sizes[0], out int width) && int.TryParse(sizes[1], out int height))
              {
                // Odd values are rounded up to even, e.g. 641x481 becomes 642x482.
                Size size = RoundSize(width, height);
                options.Add(new DeviceList.VideoOption(size, "0", 16));
              }
            }
            else
            {
              var variableSizes = ParseVariableSize(codec);
              foreach (var size in variableSizes)
              {
                options.Add(new DeviceList.VideoOption(size, "0", 16));
              }
            }
          }
        }
      }
      return options;
    }

    /// <summary>
    /// E.g. "{32-4096, 2}x{32-2160, 2}" splits at 'x', each side loses its outer braces, and
    /// ParseRange reads 32-4096 and 32-2160.
    /// </summary>
    public static List<Size> ParseVariableSize(string variableSize)
    {
      List<Size> possibleSizes = new List<Size>();

      string[] parts = variableSize.Split('x');
      // Text without exactly one 'x' yields an empty list, as does a failed range below.
      if (parts.Length != 2)
      {
        Logger.LogSystem($"Invalid variable size format: {variableSize}", nameof(ParseVariableSize));
        return possibleSizes;
      }

      string widthRange = parts[0].Trim('{', '}');
      string heightRange = parts[1].Trim('{', '}');

      var widthBounds = ParseRange(widthRange);
      var heightBounds = ParseRange(heightRange);

      if (widthBounds != null && heightBounds != null)
      {
        // Minimum, integer midpoint and maximum per axis: widths 32, 2064, 4096 and heights 32,
        // 1096, 2160 in the example, giving nine combinations.
        int[] widths = new[] { widthBounds.Item1, (widthBounds.Item1 + widthBounds.Item2) / 2, widthBounds.Item2 };
        int[] heights = new[] { heightBounds.Item1, (heightBounds.Item1 + heightBounds.Item2) / 2, heightBounds.Item2 };

        foreach (var width in widths)
        {
          foreach (var height in heights)
          {
            Size roundedSize = RoundSize(width, height);
            possibleSizes.Add(roundedSize);
          }
        }
      }

      return possibleSizes;
    }

    private static Tuple<int, int> ParseRange(string rangeStr)
    {
      // Only text before the first comma counts, so a trailing step such as ", 2" is dropped; the
      // rest must be exactly two integers joined by '-'.
      string[] parts = rangeStr.Split(',')[0].Split('-');
      if (parts.Length == 2 && int.TryParse(parts[0], out int min) && int.TryParse(parts[1], out int max))
      {
        return Tuple.Create(min, max);
      }
      Logger.LogSystem($"Invalid range format: {rangeStr}", nameof(ParseRange));
      return null;
    }

    private static Size RoundSize(int width, int height)
    {
      // Adding 1 and then clearing the lowest bit rounds odd values up and leaves even ones alone:
      // 641 gives 642, and 640 stays 640.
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
          FindLinuxDevice("/dev/video0", isTest);
          return;
        }

        var videoDevices = Directory.EnumerateFiles("/dev", "video*").ToList();
        Logger.LogSystem($"Found {videoDevices.Count} video devices", nameof(LoadVideoDevices));

        foreach (var device in videoDevices)
        {
          Logger.LogSystem($"Processing device: {device}", nameof(LoadVideoDevices));
          if (!string.IsNullOrEmpty(device))
          {
            FindLinuxDevice(device, false);
          }
        }
      }
      catch (Exception ex)
      {
        // Catches errors outside the per-device scan, such as a failure to enumerate /dev; only
        // the message is logged.
        Logger.LogError($"Error loading video devices: {ex.Message}", null, false, nameof(LoadVideoDevices));
      }
    }

    private static void LoadAudioDevices(bool isTest = false)
    {
      try
      {
        List<string> devices;
        if (isTest)
        {
          // Fixed arecord-style listing used when isTest is set; it holds three card lines.
          string sample = @"**** List of CAPTURE Hardware Devices ****
card 0: PCH [HDA Intel PCH], device 0: ALC269VC Analog [ALC269VC Analog]
  Subdevices: 1/1
  Subdevice #0: subdevice #0
card 1: USB [USB Audio Device], device 0: USB Audio [USB Audio]
  Subdevices: 1/1
  Subdevice #0: subdevice #0
card 2: Webcam [HD Webcam], device 0: USB Audio [USB Audio]
  Subdevices: 1/1
  Subdevice #0: subdevice #0";

          devices = sample.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }
        else
        {
          // Null or empty output logs an error and registers nothing.
          devices = CMD.GetOutput("arecord", "-l");
          if (devices == null || devices.Count == 0)
          {
            Logger.LogError("No audio devices found", null, false, nameof(LoadAudioDevices));
            return;
          }
        }

        foreach (var line in devices)
        {
          var trimmedLine = line.Trim();
          // Only card lines are parsed; the indented subdevice lines are skipped.
          if (trimmedLine.StartsWith("card", StringComparison.OrdinalIgnoreCase))
          {
            // Groups are card number, short name up to the first space, and bracketed long name;
            // the last group is greedy, so it runs to the final ']' on the line. For the sample's
            // card 1 line, the first two groups are 1 and "USB".
            var match = Regex.Match(trimmedLine, @"^card\s+(\d+):\s+([^\s]+)\s+\[(.+)\]");
            if (match.Success)
            {
              string cardNumberStr = match.Groups[1].Value;
              string cardShortName = match.Groups[2].Value.Trim();
              string cardLongName = match.Groups[3].Value.Trim();

              if (int.TryParse(cardNumberStr, out int cardNumber))
              {
                // Always device 0 of the card, e.g. card 1 gives "plughw:1,0".
                string moniker = $"plughw:{cardNumber},0";
                DeviceList.DeviceConfig device = new DeviceList.DeviceConfig(
                    moniker: cardLongName,
                    api: "alsa",
                    type: DeviceList.DeviceType.Audio,
                    cameraTest: moniker
                );
                // Keyed by short name, e.g. "audio_USB"; TryAdd keeps the first card when two
                // share a short name.
                string queueName = $"audio_{cardShortName}";
                DeviceList.Devices.TryAdd(queueName, device);
                Logger.LogSystem($"Added {cardLongName} ({device.Moniker})", nameof(LoadAudioDevices));
              }
              else
              {
                Logger.LogError($"Failed to parse card number from '{cardNumberStr}'", null, false, nameof(LoadAudioDevices));
              }
            }
            else
            {
              Logger.LogError($"Failed to parse line: '{trimmedLine}'", null, false, nameof(LoadAudioDevices));
            }
          }
        }
      }
      catch (Exception ex)
      {
        Logger.LogError($"Error loading audio devices: {ex.Message}", null, false, nameof(LoadAudioDevices));
      }
    }
  }
}
