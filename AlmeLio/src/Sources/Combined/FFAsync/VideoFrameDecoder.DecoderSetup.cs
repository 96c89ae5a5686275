using System.Runtime.InteropServices;
using AlmeLio.Sources.Video;
using AlmeLio.Utilities;
using FFmpeg.AutoGen;

namespace AlmeLio.Sources.Combined.FFAsync;

public partial class VideoFrameDecoder
{
    public VideoFrameDecoder(StreamConfiguration config)
    {
        _config = config;
        _threadCount = config.ThreadCount;
        _throttler = new FrameThrottler(TargetFrameRate);
        HasValidPTS = true;
    }

    /// <summary>
    /// Opens a decoder for the stream. With GPU decoding on, the configured hardware type
    /// (GpuDecoderName, a device type name such as vaapi or cuda, or v4l2m2m) is tried first on
    /// the configured device; any failure there falls back to the CPU.
    /// </summary>
    public unsafe void Initialize(AVCodecParameters* codecParameters, AVRational timeBase)
    {
        _sourceParameters = codecParameters;
        _decodedFrame = ffmpeg.av_frame_alloc();
        _config.GPUSummary = "CPU";

        if (_config.GpuDecodingEnabled && !_config.NoDecode && !string.IsNullOrEmpty(_config.GpuDecoderName))
        {
            try
            {
                if (OpenHardwareDecoder(codecParameters, timeBase))
                    return;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, _config.Camera, "Initialize");
            }
            Logger.LogMessage("Hardware decoding unavailable, using CPU decoding", _config.Camera);
        }
        OpenCpuDecoder(codecParameters, timeBase);
    }

    private unsafe void OpenCpuDecoder(AVCodecParameters* codecParameters, AVRational timeBase)
    {
        _hwtype = AVHWDeviceType.AV_HWDEVICE_TYPE_NONE;
        GenerateVideoContext(codecParameters->codec_id);
        Check(ffmpeg.avcodec_parameters_to_context(_codecContext, codecParameters), "parameters");
        _codecContext->pkt_timebase = timeBase;
        TagHealth();
        Check(ffmpeg.avcodec_open2(_codecContext, _chosenCodec, null), "open decoder");
        _config.GPUSummary = "CPU";
    }

    private unsafe bool OpenHardwareDecoder(AVCodecParameters* codecParameters, AVRational timeBase)
    {
        string name = _config.GpuDecoderName.Trim();
        if (name == "v4l2m2m")
        {
            // The memory-to-memory decoders are separate codecs named after the stream codec.
            string codecName = ffmpeg.avcodec_get_name(codecParameters->codec_id) + "_v4l2m2m";
            var codec = ffmpeg.avcodec_find_decoder_by_name(codecName);
            if (codec == null)
                return false;
            GenerateVideoContext(codecParameters->codec_id);
            var ctx = _codecContext;
            ffmpeg.avcodec_free_context(&ctx);
            _chosenCodec = codec;
            _codecContext = ffmpeg.avcodec_alloc_context3(codec);
            Check(ffmpeg.avcodec_parameters_to_context(_codecContext, codecParameters), "parameters");
            _codecContext->pkt_timebase = timeBase;
            TagHealth();
            if (ffmpeg.avcodec_open2(_codecContext, codec, null) < 0)
                return false;
            _isV4L2M2M = true;
            _config.GPUSummary = codecName;
            return true;
        }

        if (!Statics.HWDecoders.TryGetValue(name, out var type) || type == AVHWDeviceType.AV_HWDEVICE_TYPE_NONE)
            return false;

        GenerateVideoContext(codecParameters->codec_id);
        AVPixelFormat hwFormat = AVPixelFormat.AV_PIX_FMT_NONE;
        for (int i = 0; ; i++)
        {
            AVCodecHWConfig* config = ffmpeg.avcodec_get_hw_config(_chosenCodec, i);
            if (config == null)
                return false;
            if ((config->methods & AvCodecHwConfigMETHODHwDeviceCtx) != 0 && config->device_type == type)
            {
                hwFormat = config->pix_fmt;
                break;
            }
        }

        // Devices are created one at a time; some drivers do not take concurrent opens.
        _hwInitGate.Wait();
        try
        {
            AVBufferRef* device = null;
            string deviceName = string.IsNullOrWhiteSpace(_config.GpuDecoderDevice) ? null : _config.GpuDecoderDevice;
            if (ffmpeg.av_hwdevice_ctx_create(&device, type, deviceName, null, 0) < 0)
                return false;

            Check(ffmpeg.avcodec_parameters_to_context(_codecContext, codecParameters), "parameters");
            _codecContext->pkt_timebase = timeBase;
            _codecContext->hw_device_ctx = ffmpeg.av_buffer_ref(device);
            ffmpeg.av_buffer_unref(&device);
            _hwtype = type;
            _hwPixFmt = hwFormat;
            _getFormatCallback = (ctx, formats) =>
            {
                for (var f = formats; *f != AVPixelFormat.AV_PIX_FMT_NONE; f++)
                {
                    if (*f == _hwPixFmt)
                    {
                        // Decoders that want a frames pool get one; without it they decode in
                        // software.
                        if (ctx->hw_frames_ctx == null && InitializeHardwareFrameContext(ctx, _hwtype, _hwPixFmt) < 0)
                            break;
                        return *f;
                    }
                }
                // The first format that is not a hardware surface.
                for (var f = formats; *f != AVPixelFormat.AV_PIX_FMT_NONE; f++)
                {
                    var desc = ffmpeg.av_pix_fmt_desc_get(*f);
                    if (desc != null && (desc->flags & ffmpeg.AV_PIX_FMT_FLAG_HWACCEL) == 0)
                        return *f;
                }
                return AVPixelFormat.AV_PIX_FMT_NONE;
            };
            _codecContext->get_format = _getFormatCallback;
            TagHealth();
            if (ffmpeg.avcodec_open2(_codecContext, _chosenCodec, null) < 0)
            {
                _hwtype = AVHWDeviceType.AV_HWDEVICE_TYPE_NONE;
                return false;
            }
            _config.GPUSummary = name;
            return true;
        }
        finally
        {
            _hwInitGate.Release();
        }
    }

    /// <summary>
    /// The software layout of the hardware frames: 10-bit and deeper streams get P010,
    /// everything else NV12.
    /// </summary>
    private unsafe AVPixelFormat ChooseSwFmt(AVCodecContext* ctx)
    {
        var desc = ffmpeg.av_pix_fmt_desc_get(ctx->sw_pix_fmt);
        if (desc != null && desc->comp[0].depth > 8)
            return AVPixelFormat.AV_PIX_FMT_P010LE;
        return AVPixelFormat.AV_PIX_FMT_NV12;
    }

    /// <summary>
    /// Replaces a failing hardware decoder with a CPU one for the same stream.
    /// </summary>
    private unsafe void ReinitDecoderCpu()
    {
        Logger.LogWarning("Hardware decoder failed - switching to CPU decoding", _config.Camera);
        var timeBase = _codecContext != null ? _codecContext->pkt_timebase : default;
        _isV4L2M2M = false;
        _initedHWFrame = false;
        OpenCpuDecoder(_sourceParameters, timeBase);
        consecutiveErrors = 0;
    }

    /// <summary>
    /// A frame in system memory: hardware surfaces are copied into the reusable software frame,
    /// which stays valid until the next call.
    /// </summary>
    public unsafe (DecodeStatus, nint) ToSoftwareFrame(nint framePtr)
    {
        var frame = (AVFrame*)framePtr;
        if (frame == null)
            return (DecodeStatus.Error, IntPtr.Zero);
        if (_hwtype == AVHWDeviceType.AV_HWDEVICE_TYPE_NONE || frame->format != (int)_hwPixFmt || frame->hw_frames_ctx == null)
            return (DecodeStatus.Success, framePtr);

        lock (_disposeLock)
        {
            if (_isDisposed)
                return (DecodeStatus.EOF, IntPtr.Zero);
            if (_reusableSoftwareFrame == null)
                _reusableSoftwareFrame = ffmpeg.av_frame_alloc();
            ffmpeg.av_frame_unref(_reusableSoftwareFrame);
            int ret = ffmpeg.av_hwframe_transfer_data(_reusableSoftwareFrame, frame, 0);
            if (ret < 0)
            {
                Logger.LogDebug("Frame transfer failed: " + FFmpegHelper.GetErrorMessage(ret), _config.Camera);
                return (DecodeStatus.Error, IntPtr.Zero);
            }
            ffmpeg.av_frame_copy_props(_reusableSoftwareFrame, frame);
            _initedHWFrame = true;
            return (DecodeStatus.Success, (nint)_reusableSoftwareFrame);
        }
    }

    private static void Check(int ret, string step)
    {
        if (ret < 0)
            throw new ApplicationException($"Video decoder {step} failed: {FFmpegHelper.GetErrorMessage(ret)}");
    }
}
