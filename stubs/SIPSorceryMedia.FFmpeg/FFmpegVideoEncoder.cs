// Stand-in for the SIPSorceryMedia.FFmpeg package (not served here): a plain stand-in, no media stack.
// Keeps the H.264 encoder setup the RTC encoders share: the libx264 options for real-time video.
using FFmpeg.AutoGen;

namespace SIPSorceryMedia.FFmpeg
{
    public class FFmpegVideoEncoder
    {
        /// <summary>
        /// Sets the H.264 options on a context that is not opened yet: constrained baseline profile
        /// (what browsers decode), the speed preset, and with realTime the zero-latency tuning
        /// (no frame look-ahead, no B-frames). Options an encoder does not know are left unset,
        /// so a hardware encoder takes only what it supports and sets its own after this.
        /// </summary>
        public unsafe void SetupH264Encoder(AVCodecContext* codecContext, bool ultraFast, bool realTime)
        {
            codecContext->profile = ffmpeg.AV_PROFILE_H264_CONSTRAINED_BASELINE;
            ffmpeg.av_opt_set(codecContext->priv_data, "profile", "baseline", 0);
            ffmpeg.av_opt_set(codecContext->priv_data, "preset", ultraFast ? "ultrafast" : "veryfast", 0);
            if (realTime)
            {
                ffmpeg.av_opt_set(codecContext->priv_data, "tune", "zerolatency", 0);
            }
        }
    }
}
