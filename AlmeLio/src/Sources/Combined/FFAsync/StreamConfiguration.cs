using System;
using System.Drawing;
using AlmeLio.Objects;

namespace AlmeLio.Sources.Combined.FFAsync
{
    /// <summary>
    /// Per-stream connection and playback settings. Instances are copied with ShallowCopy for sub
    /// streams, so reference members are shared.
    /// </summary>
    public class StreamConfiguration
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Source { get; set; }
        public string Ext { get; set; }

        /// <summary>User-chosen substream source from the substream popup, travels with the substream
        /// config copy, empty = use the configured source list. Only a configured option is ever used,
        /// a stale override that left the list is ignored at connect time.</summary>
        public string SourceOverride { get; set; }
        public Enums.DeviceTypesVideo Type { get; set; }
        public Enums.DeviceTypesAudio AudioType { get; set; }

        public bool GpuDecodingEnabled { get; set; }
        public string GpuDecoderDevice { get; set; }
        public string GpuDecoderName { get; set; }
        public string GPUSummary { get; set; }

        public int ScaleMode { get; set; }

        public bool ResizeEnabled { get; set; }
        public Size Resize { get; set; }

        public IAgentControl Control { get; set; }

        public bool AutoReconnect { get; set; }

        public bool IsHDSource { get; set; } = false;

        public bool NoDecode { get; set; }

        public int ThreadCount { get; set; }

        //Indicates stream has had resolution parsed
        public bool SizeInited { get; set; } = false;

        public double SeekTargetMS { get; set; }
        // Turns off realtime features
        public bool IsPlayback { get; set; } = false;
        // Turns off attempt to read a webcam, and persistent reconnection attempts
        public bool IsFileSource { get; set; } = false;
        // Seconds duration of video file
        public long DurationSeconds { get; internal set; }

        // Respect transforms for the player
        public bool ApplyTransformsToPlayback { get; set; }
        public bool IsRawRecording { get; set; }

        public int Flip { get; set; }
        public int Spin { get; set; }


        /// <summary>
        /// Discriminates overloaded object references for better readability
        /// </summary>
        public Camera Camera => Control as Camera;
        public Microphone Microphone => Control as Microphone;

        /// <summary>
        /// Temporal offset to add/subtract from FFmpeg timestamps
        /// </summary>
        public double TimestampOffset { get; set; }


        /// <summary>
        /// Offset video timestamps to date and time this stream started
        /// </summary>
        public DateTime TimeStart { get; set; }

        /// <summary>
        /// Enables frame skipping / reduces buffering
        /// </summary>
        public bool LowDelay { get; set; }


        public bool FFMPEGBuffer { get; set; }

        /// <summary>
        /// Indicates in playback mode that frames need to be unskipped
        /// </summary>
        public bool IsTimelapse { get; set; }

        public StreamConfiguration ShallowCopy()
        {
            // MemberwiseClone shares the Control, Size and string references with the original.
            // Only value fields are independent.
            return (StreamConfiguration)this.MemberwiseClone();
        }

        /// <summary>
        /// Used as the first transport choice only while a transport search is active. Otherwise
        /// the control's PreferTCP applies.
        /// </summary>
        public bool PreferTcp { get; set; } = true;
        public bool AudioEnabled { get; set; } = true;
        /// <summary>
        /// Delay in seconds before an HD stream reconnects.
        /// </summary>
        public int HDReconnectDelaySeconds { get; set; } = 2;

        /// <summary>Import / DVR playback speed, 1.0 normal, 2.0 double time etc.</summary>
        public double PlaySpeed { get; set; } = 1.0;

        /// <summary>
        /// Record clip size when aspect lock is on, i.e. the FOV fit this connect took. The media source
        /// uses it for the sharpness ROI, so region stays consistent across recordings and versions.
        /// </summary>
        public Size FitSize { get; set; } = Size.Empty;
    }
}
