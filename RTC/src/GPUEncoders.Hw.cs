using FFmpeg.AutoGen;

namespace RTC;

internal static partial class GPUEncoders
{
    /// <summary>
    /// Opens the hardware device named by hwName (QSV, VAAPI or RKMPP) with a pool of NV12
    /// surfaces at the context's size, gives the pool to the encoder (whose pixel format becomes
    /// the surface format) and returns one surface of it to upload frames into. Throws when the
    /// device or the pool can't be made; the caller frees the context then.
    /// </summary>
    public static unsafe AVFrame* ConfigureEncoder(AVCodecContext* ctx, string hwName, out AVHWDeviceType hwType)
    {
        // Looked up by name: the RKMPP device type exists only in the FFmpeg builds that carry it.
        hwType = ffmpeg.av_hwdevice_find_type_by_name(hwName.ToLowerInvariant());
        if (hwType == AVHWDeviceType.AV_HWDEVICE_TYPE_NONE)
            throw new NotSupportedException(hwName + " hardware is not supported by this FFmpeg build");
        // RKMPP surfaces are DRM PRIME frames.
        AVPixelFormat surfaceFormat = hwType switch
        {
            AVHWDeviceType.AV_HWDEVICE_TYPE_QSV => AVPixelFormat.AV_PIX_FMT_QSV,
            AVHWDeviceType.AV_HWDEVICE_TYPE_VAAPI => AVPixelFormat.AV_PIX_FMT_VAAPI,
            _ => AVPixelFormat.AV_PIX_FMT_DRM_PRIME,
        };

        AVBufferRef* device = null;
        int ret = ffmpeg.av_hwdevice_ctx_create(&device, hwType, null, null, 0);
        if (ret < 0)
            throw new InvalidOperationException(hwName + " device: " + ErrorText(ret));

        AVBufferRef* frames = ffmpeg.av_hwframe_ctx_alloc(device);
        ffmpeg.av_buffer_unref(&device);
        if (frames == null)
            throw new InvalidOperationException(hwName + " frames context could not be allocated");

        var framesContext = (AVHWFramesContext*)frames->data;
        framesContext->format = surfaceFormat;
        framesContext->sw_format = AVPixelFormat.AV_PIX_FMT_NV12;
        framesContext->width = ctx->width;
        framesContext->height = ctx->height;
        framesContext->initial_pool_size = 20;
        ret = ffmpeg.av_hwframe_ctx_init(frames);
        if (ret < 0)
        {
            ffmpeg.av_buffer_unref(&frames);
            throw new InvalidOperationException(hwName + " frames context: " + ErrorText(ret));
        }

        ctx->hw_frames_ctx = ffmpeg.av_buffer_ref(frames);
        ctx->pix_fmt = surfaceFormat;

        AVFrame* hwFrame = ffmpeg.av_frame_alloc();
        ret = ffmpeg.av_hwframe_get_buffer(frames, hwFrame, 0);
        ffmpeg.av_buffer_unref(&frames);
        if (ret < 0)
        {
            ffmpeg.av_frame_free(&hwFrame);
            throw new InvalidOperationException(hwName + " surface: " + ErrorText(ret));
        }
        return hwFrame;
    }

    internal static unsafe string ErrorText(int error)
    {
        const int size = 256;
        byte* buffer = stackalloc byte[size];
        ffmpeg.av_strerror(error, buffer, size);
        return System.Runtime.InteropServices.Marshal.PtrToStringAnsi((IntPtr)buffer) ?? error.ToString();
    }
}
