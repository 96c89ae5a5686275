// Stand-in for the SIPSorceryMedia.Abstractions package (not served here): a plain stand-in, no media stack.
// The audio and video formats a peer connection's tracks offer.
namespace SIPSorceryMedia.Abstractions
{
    public enum AudioCodecsEnum
    {
        PCMU,
        PCMA,
    }

    /// <summary>A video codec with its RTP payload type, clock rate and fmtp parameters.</summary>
    public struct VideoFormat
    {
        public VideoCodecsEnum Codec;
        public int FormatID;
        public int ClockRate;
        public string Parameters;

        public VideoFormat(VideoCodecsEnum codec, int formatID, int clockRate = 90000, string parameters = null)
        {
            Codec = codec;
            FormatID = formatID;
            ClockRate = clockRate;
            Parameters = parameters;
        }

        public string FormatName => Codec.ToString();
    }

    /// <summary>An audio codec with its RTP payload type and clock rate.</summary>
    public struct AudioFormat
    {
        public AudioCodecsEnum Codec;
        public int FormatID;
        public int ClockRate;

        /// <summary>A static payload type of RFC 3551: the number is the payload type, 8 kHz.</summary>
        public AudioFormat(SDPWellKnownMediaFormatsEnum knownFormat)
        {
            Codec = knownFormat == SDPWellKnownMediaFormatsEnum.PCMA ? AudioCodecsEnum.PCMA : AudioCodecsEnum.PCMU;
            FormatID = (int)knownFormat;
            ClockRate = 8000;
        }

        public string FormatName => Codec.ToString();
    }
}
