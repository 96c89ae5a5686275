using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using AlmeLio.FFmpegHelpers;

namespace AlmeLio.Utilities
{
    /// <summary>
    /// The local capture devices found on this machine (cameras and sound inputs), by moniker,
    /// with the modes each offers.
    /// </summary>
    public static class DeviceList
    {
        public enum DeviceType
        {
            Video,
            Audio
        }

        /// <summary>One capture mode of a camera: size, frame rate and the input option that picks its format.</summary>
        public class VideoOption
        {
            public VideoOption(Size resolution, string framerate, int bits)
                : this(resolution, framerate, "", "", bits)
            {
            }

            public VideoOption(Size resolution, string framerate, string codecKey, string codec, int bits)
            {
                Resolution = resolution;
                Framerate = framerate ?? "";
                CodecKey = codecKey ?? "";
                Codec = codec ?? "";
                Bits = bits;
            }

            public Size Resolution { get; }
            public string Framerate { get; }
            /// <summary>The FFmpeg input option naming the format ("input_format", "pixel_format", "vcodec").</summary>
            public string CodecKey { get; }
            public string Codec { get; }
            public int Bits { get; }

            public override string ToString()
            {
                return Resolution.Width + "x" + Resolution.Height + (Framerate.Length > 0 ? " @ " + Framerate + "fps" : "") + (Codec.Length > 0 ? " (" + Codec + ")" : "");
            }
        }

        /// <summary>One capture mode of a sound input.</summary>
        public class AudioOption
        {
            public AudioOption(int sampleRate, int bits, int channels)
            {
                SampleRate = sampleRate;
                Bits = bits;
                Channels = channels;
            }

            public int SampleRate { get; }
            public int Bits { get; }
            public int Channels { get; }

            public override string ToString()
            {
                return SampleRate + " Hz, " + Bits + " bit, " + Channels + " ch";
            }
        }

        public class DeviceConfig
        {
            /// <param name="moniker">The name FFmpeg opens the device by.</param>
            /// <param name="api">The FFmpeg input format (dshow, v4l2, alsa, avfoundation).</param>
            /// <param name="type">Video or audio.</param>
            /// <param name="cameraTest">The device path or command a test opens.</param>
            public DeviceConfig(string moniker, string api, DeviceType type, string cameraTest)
            {
                Moniker = moniker ?? "";
                Name = moniker ?? "";
                Library = api ?? "";
                Type = type;
                DevicePath = cameraTest ?? "";
            }

            public string Moniker { get; set; }
            public string Name { get; set; }
            public string Library { get; set; }
            public DeviceType Type { get; }
            public string DevicePath { get; set; }
            public List<VideoOption> VideoOptions { get; set; } = new List<VideoOption>();
            public List<AudioOption> AudioOptions { get; set; } = new List<AudioOption>();

            /// <summary>Asks FFmpeg for the device's modes.</summary>
            public void PopulateOptions()
            {
                if (Type == DeviceType.Video)
                    FFMPEGParser.LoadVideoOptions(this);
                else
                    FFMPEGParser.LoadAudioOptions(this);
            }

            public override string ToString()
            {
                return Name;
            }
        }

        /// <summary>Every device found, by moniker.</summary>
        public static ConcurrentDictionary<string, DeviceConfig> Devices { get; } = new ConcurrentDictionary<string, DeviceConfig>();

        public static IEnumerable<DeviceConfig> VideoDevices => Devices.Values.Where(d => d.Type == DeviceType.Video).OrderBy(d => d.Name);

        public static IEnumerable<DeviceConfig> AudioDevices => Devices.Values.Where(d => d.Type == DeviceType.Audio).OrderBy(d => d.Name);
    }
}
