using System.Threading;
using FFmpeg.AutoGen;
using Emgu.CV;

namespace AlmeLio.Sources.Combined.FFAsync
{
    /// <summary>
    /// Result of one decode step; NeedMoreData is normal and means send another packet.
    /// </summary>
    public enum DecodeStatus
    {
        Success,      // Video frame decoded
        NeedMoreData, // EAGAIN — send more packets
        Error,        // Decoding error
        /// <summary>
        /// DecodeDisabled means decoding is switched off, not a failure.
        /// </summary>
        DecodeDisabled,
        EOF,
    }

    /// <summary>
    /// A buffered packet kept for raw recording; the receiver owns the cloned packet and must free
    /// it.
    /// </summary>
    public struct RawBufferPacket
    {
        public unsafe AVPacket* Packet;  // cloned AVPacket (refcounted)
        public int Level;                // motion or audio level
        public long TimeStamp;           // capture timestamp
    }
    /// <summary>
    /// Stream connection state; EOF is separate from Failed so file playback ending is not counted
    /// as an error.
    /// </summary>
    public enum StreamState
    {
        Stopped,
        Connecting,
        Streaming,
        Failed,
        Reconnecting,
        EOF
    }

    /// <summary>
    /// Severity values are weights; several minor errors add up toward the same limit as one major
    /// error.
    /// </summary>
    public enum StreamErrorSeverity
    {
        Minor = 1,      // Timeout, temporary glitch
        Moderate = 3,   // Decoder stall, packet corruption  
        Major = 10      // Connection drop, heap corruption
    }
}
