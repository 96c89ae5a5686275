/*
 * Maps a SIPSorcery video codec value to the FFmpeg codec ID for VP8, VP9 or H264.
 */
using FFmpeg.AutoGen;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.FFmpeg;

namespace RTC;

public static class FFmpegConvert
{
    public static AVCodecID? GetAVCodecID(VideoCodecsEnum videoCodec)
    {
        // Stays null for any other codec, because the switch has no default case.
        AVCodecID? res = null;

        switch (videoCodec)
        {
            case VideoCodecsEnum.VP8:
                res = AVCodecID.AV_CODEC_ID_VP8;
                break;
            case VideoCodecsEnum.VP9:
                res = AVCodecID.AV_CODEC_ID_VP9;
                break;
            case VideoCodecsEnum.H264:
                res = AVCodecID.AV_CODEC_ID_H264;
                break;
        }

        return res;
    }
}
