/*
 * Builds and opens an FFmpeg encoder context for a named encoder, returning null on any failure.
 * It applies H.264 defaults through the owner, then sets fixed values, per-vendor private options
 * and, for QSV, RKMPP and VAAPI, a hardware frame. With fps under 5 every frame is a keyframe,
 * otherwise one comes every fps*10 frames (300 at 30 fps). The caller owns the returned context
 * and any hwFrame.
 */
using FFmpeg.AutoGen;
using SIPSorceryMedia.FFmpeg;

namespace RTC;

internal static partial class GPUEncoders
{
    public static unsafe AVCodecContext* Init(FFmpegVideoEncoder owner, string encoder, int width, int height, int fps, out AVFrame* hwFrame, out AVHWDeviceType hwType)
    {
        hwFrame = null;
        hwType = AVHWDeviceType.AV_HWDEVICE_TYPE_NONE;

        // If no encoder has this name, the out values stay null and NONE.
        var enc = ffmpeg.avcodec_find_encoder_by_name(encoder);
        if (enc == null)
        {
            return null;
        }

        var ctx = ffmpeg.avcodec_alloc_context3(enc);
        ctx->width = width;
        ctx->height = height;
        // A time base of 1/fps makes each frame one tick, so at 30 fps a tick is 1/30 s.
        ctx->time_base = new AVRational { num = 1, den = fps };
        ctx->framerate = new AVRational { num = fps, den = 1 };
        ctx->codec_type = AVMediaType.AVMEDIA_TYPE_VIDEO;

        // GOP size
        if (fps < 5) ctx->gop_size = 1;
        else ctx->gop_size = fps * 10;  //10s

        // This runs first so the settings below replace what it set for quantizer range, pixel
        // format, B-frames and slices.
        owner.SetupH264Encoder(ctx, ultraFast: false, realTime: true);
        ctx->qmin = 10;
        ctx->qmax = 48;
        ctx->pix_fmt = AVPixelFormat.AV_PIX_FMT_YUV420P;
        ctx->max_b_frames = 0;
        ctx->slices = 4;

        // These are substring tests, so any encoder name containing "nvenc", "qsv", "amf" or
        // "videotoolbox" gets these options.
        if (encoder.Contains("nvenc"))
        {
            ffmpeg.av_opt_set(ctx->priv_data, "rc", "cbr", 0);
            ffmpeg.av_opt_set(ctx->priv_data, "preset", "p1", 0);
            ffmpeg.av_opt_set_int(ctx->priv_data, "spatial-aq", 1, 0);
            ffmpeg.av_opt_set_int(ctx->priv_data, "zerolatency", 1, 0);
        }
        else if (encoder.Contains("qsv"))
        {
            ffmpeg.av_opt_set(ctx->priv_data, "vcm", "1", 0);
        }
        else if (encoder.Contains("amf"))
        {
            ffmpeg.av_opt_set(ctx->priv_data, "rc", "cbr", 0);
            ffmpeg.av_opt_set(ctx->priv_data, "quality", "speed", 0);
            ffmpeg.av_opt_set(ctx->priv_data, "usage", "lowlatency", 0);
            ffmpeg.av_opt_set_int(ctx->priv_data, "log_to_dbg", 0, 0);
        }
        else if (encoder.Contains("videotoolbox"))
        {
            ffmpeg.av_opt_set_int(ctx->priv_data, "realtime", 1, 0);
        }

        try
        {
            // Names are matched exactly here; any other name skips hardware setup and keeps
            // hwFrame null.
            switch (encoder)
            {
                case "h264_qsv":
                    hwFrame = ConfigureEncoder(ctx, "QSV", out hwType);
                    break;
                case "h264_rkmpp":
                    hwFrame = ConfigureEncoder(ctx, "RKMPP", out hwType);
                    break;
                case "h264_vaapi":
                    hwFrame = ConfigureEncoder(ctx, "VAAPI", out hwType);
                    break;
                case "h264_nvenc":
                case "h264_amf":
                case "h264_videotoolbox":
                    hwFrame = null;
                    hwType = AVHWDeviceType.AV_HWDEVICE_TYPE_NONE;
                    break;
            }
        }
        catch
        {
            // If hardware setup throws, the context is freed so nothing leaks, and null is
            // returned.
            ffmpeg.avcodec_free_context(&ctx);
            return null;
        }

        // The context opens last, so all options set above are already in place.
        int ret = ffmpeg.avcodec_open2(ctx, enc, null);
        if (ret < 0)
        {
            ffmpeg.avcodec_free_context(&ctx);
            if (hwFrame != null)
            {
                // The out parameter's address is pinned to pass an AVFrame** to av_frame_free.
                fixed (AVFrame** framePtr = &hwFrame)
                {
                    ffmpeg.av_frame_free(framePtr);
                }
                hwFrame = null;
            }
            return null;
        }
        return ctx;
    }

}
