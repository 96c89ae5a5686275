using System;
using System.Text.RegularExpressions;
using AlmeLio.Utilities;

namespace AlmeLio.FFmpegHelpers
{
    /// <summary>
    /// Lists the AVFoundation cameras and microphones ffmpeg sees on macOS into the device list.
    /// A camera opens by its name, a microphone by ":" and its name.
    /// </summary>
    public static class FFMPEGParserOSX
    {
        private static readonly Regex DeviceLine = new(@"^\[[^\]]+\] \[(\d+)\] (.+)$", RegexOptions.Compiled);

        public static void LoadDevices()
        {
            var output = CMD.GetOutput(FFMPEGParser.ffmpegFilename, "-hide_banner -f avfoundation -list_devices true -i \"\"", true);
            if (output == null)
                return;

            var type = DeviceList.DeviceType.Video;
            foreach (var raw in output)
            {
                var line = raw.Trim();
                if (line.Contains("AVFoundation video devices", StringComparison.Ordinal))
                {
                    type = DeviceList.DeviceType.Video;
                    continue;
                }
                if (line.Contains("AVFoundation audio devices", StringComparison.Ordinal))
                {
                    type = DeviceList.DeviceType.Audio;
                    continue;
                }
                var m = DeviceLine.Match(line);
                if (!m.Success)
                    continue;
                string name = m.Groups[2].Value;
                string moniker = type == DeviceList.DeviceType.Video ? name : ":" + name;
                var device = new DeviceList.DeviceConfig(moniker, "avfoundation", type, moniker) { Name = name };
                DeviceList.Devices.AddOrUpdate(moniker, device, (_, _) => device);
            }
        }
    }
}
