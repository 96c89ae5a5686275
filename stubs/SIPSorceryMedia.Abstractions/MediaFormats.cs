// Stand-in for the SIPSorceryMedia.Abstractions package (not served here): a plain stand-in, no media stack.
namespace SIPSorceryMedia.Abstractions
{
    /// <summary>Video codecs; H264 is 9 (the bitrate controller tests the number).</summary>
    public enum VideoCodecsEnum
    {
        VP8 = 0,
        VP9 = 1,
        H264 = 9,
    }

    /// <summary>Static RTP payload types of RFC 3551 (the value is the payload type number).</summary>
    public enum SDPWellKnownMediaFormatsEnum
    {
        PCMU = 0,
        PCMA = 8,
    }
}
