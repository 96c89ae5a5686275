/*
 * Wraps an FFmpeg video decoder context: callers push packets with SendPacket and pull frames with
 * ReceiveFrame, and both run under the same lock as Dispose and Flush, so native pointers are not
 * freed mid-call. SendPacket counts consecutive failures, falls back to a CPU decoder when a
 * hardware or V4L2M2M decoder keeps failing, and returns a reconnect code after repeated software
 * errors. ShouldEmitFrame rate-limits output through a FrameThrottler whose target is rechecked at
 * most once per second and lowered one step at a time while CPU load is high. Stream health
 * counters get rejected packets and decoded keyframes, but only for live cameras.
 */
using System.Diagnostics;
using AlmeLio.Objects;
using AlmeLio.Sources.Video;
using AlmeLio.Utilities;
using FFmpeg.AutoGen;

namespace AlmeLio.Sources.Combined.FFAsync;

public partial class VideoFrameDecoder : IDisposable
{
    #region Fields

    #region Private Fields

    /// <summary>
    /// Native decoder context; null before creation and after Dispose, and checked by every public
    /// entry point before use.
    /// </summary>
    private unsafe AVCodecContext* _codecContext;
    /// <summary>
    /// Single frame reused by every ReceiveFrame call; the pointer handed out stays valid only
    /// until the next call unrefs it.
    /// </summary>
    private unsafe AVFrame* _decodedFrame;

    // Rate limiting via FrameThrottler
    private FrameThrottler _throttler;

    private unsafe AVCodecParameters* _sourceParameters;
    private AVCodecContext_get_format _getFormatCallback;

    private const int CodecFlagEmuEdge = 1 << 14; // 16384 <AV_CODEC_FLAG_EMU_EDGE>

    /// <summary>
    /// Explicit thread count; zero or less lets GenerateVideoContext choose from playback or HD
    /// settings, and LowDelay forces it to 1.
    /// </summary>
    private int _threadCount;
    internal AVHWDeviceType _hwtype = AVHWDeviceType.AV_HWDEVICE_TYPE_NONE;

    private AVPixelFormat _hwPixFmt;

    private const int AvCodecHwConfigMETHODHwDeviceCtx = 0x01; // AV_CODEC_HW_CONFIG_METHOD_HW_DEVICE_CTX

    private bool _initedHWFrame;
    private unsafe AVFrame* _reusableSoftwareFrame;
    private StreamConfiguration _config;
    /// <summary>
    /// Through ReceiveFrame this can only change from true to false, and it stays false once any
    /// frame arrives without a timestamp.
    /// </summary>
    public bool HasValidPTS; // Track if we have valid PTS from the source
    private unsafe AVCodec* _chosenCodec;
    private bool _isV4L2M2M;
    private AVPixelFormat _swPixFmt;

    /// <summary>
    /// Limits send-packet logging to one message per error streak; it is cleared together with
    /// consecutiveErrors on the next successful send.
    /// </summary>
    private bool _loggedError;
    private int consecutiveErrors;

    private bool _isDisposed;
    private readonly Lock _disposeLock = new Lock();

    // CPU throttling state
    private long _lastThrottleCheck;
    /// <summary>
    /// Frames per second subtracted from the target because of high CPU; each UpdateTargetFrameRate
    /// call changes it by at most one.
    /// </summary>
    private int _throttleAdjust;
    private bool _cpuThrottleActive;
    private bool _cpuThrottleAtFloor;

    private static readonly SemaphoreSlim _hwInitGate = new SemaphoreSlim(1, 1);

    internal static readonly long TicksPerSecond = System.Diagnostics.Stopwatch.Frequency;

    // Health instrumentation
    private StreamHealth Health {
        get {
            // Health tracking applies only to live cameras; playback, file sources and a missing
            // camera yield null, which the null-conditional calls skip.
            if (_config.Camera == null || _config.IsPlayback || _config.IsFileSource) return null;
            return _config.Camera.StreamHealth;
        }
    }
    /// <summary>
    /// Stores the health object's tag for this HD or SD stream in the codec context's opaque field;
    /// skipped when there is no health object or no context.
    /// </summary>
    private unsafe void TagHealth() {
        var h = Health;
        if (h != null && _codecContext != null)
            _codecContext->opaque = h.Tag(_config.IsHDSource);
    }

    private int TargetFrameRate {
        get {
            // Playback and camera-less streams use the global stream rate; a camera that is
            // recording and not raw-recording uses its recording maximum, and otherwise its live
            // maximum.
            if (_config.IsPlayback || _config.Camera == null)
                return Statics.StreamFPS;
            int fps = _config.Camera.CameraObject.settings.maxframerate;
            if (_config.Camera.Recording && !_config.Camera.IsRawRecording)
                fps = _config.Camera.CameraObject.settings.maxframeraterecord;
            return fps;
        }
    }

    #endregion

    #region Public Readonly Fields

    public unsafe AVCodecContext* CodecContext => _codecContext;

    public int ActualFrameRate => _throttler.ActualFrameRate;

    #endregion

    #endregion

    /// <summary>
    /// At four times speed or faster the decoder discards non-reference frames, which cuts decoding
    /// work; below that every frame is decoded.
    /// </summary>
    public unsafe void SetFrameDroppingLevel(double playSpeed) {
        if (_codecContext == null)
            return;
        var discard = AVDiscard.AVDISCARD_DEFAULT;
        if (playSpeed >= 4)
            discard = AVDiscard.AVDISCARD_NONREF;
        _codecContext->skip_frame = discard;
    }

    /// <summary>
    /// Adds tolerance to bitrate, returns 0 for negative values or values above one billion, and
    /// otherwise applies a 2 MiB floor; e.g. 1,000,000 + 500,000 = 1,500,000, raised to 2,097,152.
    /// </summary>
    public unsafe double CalcMaxBitrate(AVCodecContext* ctx) {
        double maxBitrate = 0;
        try {
            maxBitrate = ctx->bit_rate + ctx->bit_rate_tolerance;
        } catch {
        }
        if (maxBitrate < 0 || maxBitrate > 1_000_000_000)
            return 0;
        return Math.Max(2 * 1024 * 1024, maxBitrate);
    }

    /// <summary>
    /// Builds a hardware frame pool at the stream's size on the context's device; returns 0 on
    /// success and -1 when the size is unknown or allocation or initialization fails.
    /// </summary>
    private unsafe int InitializeHardwareFrameContext(AVCodecContext* ctx, AVHWDeviceType hw, AVPixelFormat hwPixFmt) {
        if (ctx->width <= 0 || ctx->height <= 0)
            return -1;

        AVBufferRef* framesRef = ffmpeg.av_hwframe_ctx_alloc(ctx->hw_device_ctx);
        if (framesRef == null)
            return -1;

        var framesCtx = (AVHWFramesContext*)framesRef->data;
        framesCtx->format = hwPixFmt;
        framesCtx->sw_format = ChooseSwFmt(ctx);
        framesCtx->width = ctx->width;
        framesCtx->height = ctx->height;
        // Pool of 16 surfaces for frames of 1920x1080 pixels (2,073,600) or more, 8 below that.
        framesCtx->initial_pool_size = ctx->width * ctx->height >= 1920 * 1080 ? 16 : 8;

        if (ffmpeg.av_hwframe_ctx_init(framesRef) < 0) {
            ffmpeg.av_buffer_unref(&framesRef);
            return -1;
        }

        // The context takes its own reference before the local one is released, so the pool lives
        // on with the context.
        ctx->hw_frames_ctx = ffmpeg.av_buffer_ref(framesRef);
        ffmpeg.av_buffer_unref(&framesRef);
        _swPixFmt = framesCtx->sw_format;
        return 0;
    }

    /// <summary>
    /// Frees any existing context and clears _isV4L2M2M, then allocates a fresh context for the
    /// codec ID and sets its threading; throws when no decoder exists for the ID.
    /// </summary>
    private unsafe void GenerateVideoContext(AVCodecID codec) {
        _isV4L2M2M = false;
        if (_codecContext != null) {
            var ctx = _codecContext;
            ffmpeg.avcodec_free_context(&ctx);
            _codecContext = null;
        }

        _chosenCodec = ffmpeg.avcodec_find_decoder(codec);
        if (_chosenCodec == null)
            throw new ApplicationException("Cannot find a codec to decode the video stream.");

        _codecContext = ffmpeg.avcodec_alloc_context3(_chosenCodec);

        // Frame threading holds frames back per thread, so low-delay mode forces a single thread
        // and overrides any earlier count.
        if (_config.LowDelay)
            _threadCount = 1;

        if (_threadCount > 0) {
            _codecContext->thread_count = _threadCount;
        } else if (_config.IsPlayback) {
            // Playback sizes threads by pixel count: 3840x2160 (8,294,400) gives 8, 2560x1440
            // (3,686,400) gives 4, 1920x1080 gives 2. An unknown size uses the core count clamped
            // to 2..8, and every result is capped at the core count.
            long pixels = _sourceParameters != null ? (long)_sourceParameters->width * _sourceParameters->height : 0;
            int threads = pixels == 0
                ? Math.Clamp(Environment.ProcessorCount, 2, 8)
                : pixels >= 7_000_000 ? 8 : pixels >= 3_500_000 ? 4 : pixels >= 1_900_000 ? 2 : 1;
            _codecContext->thread_count = Math.Min(threads, Environment.ProcessorCount);
        } else if (_config.IsHDSource) {
            long pixels = _sourceParameters != null ? (long)_sourceParameters->width * _sourceParameters->height : 0;
            // HD live sources use a smaller table that tops out at 4 threads; other live sources
            // keep the context's default.
            int threads = pixels >= 7_000_000 ? 4 : pixels >= 3_500_000 ? 3 : pixels >= 1_900_000 ? 2 : 1;
            _codecContext->thread_count = Math.Min(threads, Environment.ProcessorCount);
        }

        _codecContext->thread_type = ffmpeg.FF_THREAD_FRAME;
        ffmpeg.av_opt_set_int(_codecContext, "refcounted_frames", 1, 0);
    }

    /// <summary>
    /// Returns 0 on success, EAGAIN or EOF unchanged, a negative code for a skipped packet, 1 after
    /// a CPU fallback and resend, or 2 on the 31st consecutive software error as a reconnect
    /// signal. Returns EOF once disposed.
    /// </summary>
    public unsafe int SendPacket(AVPacket* packet) {
        lock (_disposeLock) {
            if (_isDisposed || _codecContext == null)
                return ffmpeg.AVERROR_EOF;

            int ret = ffmpeg.avcodec_send_packet(_codecContext, packet);
            if (ret == 0) {
                consecutiveErrors = 0;
                _loggedError = false;
                return 0;
            }

            // EAGAIN means frames must be received first; neither it nor EOF touches the error
            // count.
            if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN))
                return ret;
            if (ret == ffmpeg.AVERROR_EOF)
                return ret;

            if (ret == ffmpeg.AVERROR_INVALIDDATA)
                Health?.OnPacketRejected(_config.IsHDSource);

            // Hardware or V4L2M2M decoders tolerate up to five invalid-data rejections in a row,
            // logging once. A sixth rejection, or any other error, rebuilds the decoder on the
            // CPU.
            if (_codecContext->hw_device_ctx != null || _isV4L2M2M) {
                consecutiveErrors++;
                if (ret == ffmpeg.AVERROR_INVALIDDATA && consecutiveErrors <= 5) {
                    if (!_loggedError) {
                        _loggedError = true;
                        Logger.LogWarning($"HW decoder rejected packet ({FFmpegHelper.GetErrorMessage(ret)}) — skipping (transient, {consecutiveErrors}/5)", _config.Camera);
                    }
                    return ret;
                }

                // The same packet is resent after the rebuild; its result is ignored, and 1 tells
                // the caller the fallback happened.
                ReinitDecoderCpu();
                if (packet != null)
                    ffmpeg.avcodec_send_packet(_codecContext, packet);
                return 1;
            }

            consecutiveErrors++;
            if (!_loggedError) {
                _loggedError = true;
                Logger.LogError($"Got {ret} from send_packet", (IAgentControl)_config.Camera, false);
            }

            if (consecutiveErrors > 30) {
                Logger.LogError("Too many consecutive send_packet errors, reconnecting", (IAgentControl)_config.Camera, false);
                return 2;
            }

            return ret;
        }
    }

    /// <summary>
    /// Decodes into the shared _decodedFrame and returns its pointer with Success. Corrupt frames
    /// and frames whose size differs from the context report Error instead.
    /// </summary>
    public unsafe (DecodeStatus, nint) ReceiveFrame() {
        lock (_disposeLock) {
            if (_isDisposed || _codecContext == null || _decodedFrame == null)
                return (DecodeStatus.EOF, IntPtr.Zero);

            ffmpeg.av_frame_unref(_decodedFrame);
            int ret = ffmpeg.avcodec_receive_frame(_codecContext, _decodedFrame);

            if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN))
                return (DecodeStatus.NeedMoreData, IntPtr.Zero);
            if (ret == ffmpeg.AVERROR_EOF)
                return (DecodeStatus.EOF, IntPtr.Zero);
            if (ret < 0) {
                Logger.LogDebug("Decode Error: " + FFmpegHelper.GetErrorMessage(ret), _config.Camera);
                return (DecodeStatus.Error, IntPtr.Zero);
            }

            if ((_decodedFrame->flags & ffmpeg.AV_FRAME_FLAG_CORRUPT) == ffmpeg.AV_FRAME_FLAG_CORRUPT)
                return (DecodeStatus.Error, IntPtr.Zero);

            if (_decodedFrame->pict_type == AVPictureType.AV_PICTURE_TYPE_I || (_decodedFrame->flags & ffmpeg.AV_FRAME_FLAG_KEY) != 0)
                Health?.OnKeyframeDecoded(_config.IsHDSource);

            if (_decodedFrame->height != _codecContext->height || _decodedFrame->width != _codecContext->width) {
                Logger.LogDebug("Resolution Change", _config.Camera);
                return (DecodeStatus.Error, IntPtr.Zero);
            }

            // A known best-effort timestamp overwrites pts; e.g. unset pts with best effort 9000
            // is returned as pts 9000.
            if (_decodedFrame->best_effort_timestamp != ffmpeg.AV_NOPTS_VALUE)
                _decodedFrame->pts = _decodedFrame->best_effort_timestamp;

            HasValidPTS = HasValidPTS && _decodedFrame->pts != ffmpeg.AV_NOPTS_VALUE;
            return (DecodeStatus.Success, (nint)_decodedFrame);
        }
    }

    /// <summary>
    /// Sends a null packet to start draining, discards up to 64 frames, then flushes. Exceptions
    /// are swallowed so that Dispose carries on; Dispose calls this only for contexts with a
    /// hardware device.
    /// </summary>
    private unsafe void DrainForTeardown() {
        if (_codecContext == null)
            return;
        try {
            ffmpeg.avcodec_send_packet(_codecContext, null);
            AVFrame* frame = ffmpeg.av_frame_alloc();
            try {
                for (int i = 0; i < 64; i++) {
                    int ret = ffmpeg.avcodec_receive_frame(_codecContext, frame);
                    ffmpeg.av_frame_unref(frame);
                    if (ret == ffmpeg.AVERROR_EOF || ret == ffmpeg.AVERROR(ffmpeg.EAGAIN) || ret < 0)
                        break;
                }
            } finally {
                ffmpeg.av_frame_free(&frame);
            }
            ffmpeg.avcodec_flush_buffers(_codecContext);
        } catch {
        }
    }

    /// <summary>
    /// Releases resources in order (drain, decoded frame, context, reusable software frame) under
    /// the lock, so an in-flight SendPacket or ReceiveFrame finishes first; repeated calls return
    /// at once.
    /// </summary>
    public unsafe void Dispose() {
        lock (_disposeLock) {
            if (_isDisposed)
                return;

            if (_codecContext != null && _codecContext->hw_device_ctx != null)
                DrainForTeardown();

            if (_decodedFrame != null) {
                var frame = _decodedFrame;
                ffmpeg.av_frame_free(&frame);
                _decodedFrame = null;
            }

            if (_codecContext != null) {
                var ctx = _codecContext;
                ffmpeg.avcodec_free_context(&ctx);
                _codecContext = null;
            }

            if (_reusableSoftwareFrame != null) {
                var frame = _reusableSoftwareFrame;
                ffmpeg.av_frame_free(&frame);
                _reusableSoftwareFrame = null;
            }

            _isDisposed = true;
        }
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Rechecks the target at most once per Stopwatch second, so the CPU adjustment moves about 1
    /// fps per second while frames flow.
    /// </summary>
    public bool ShouldEmitFrame() {
        if (Stopwatch.GetTimestamp() > _lastThrottleCheck + TicksPerSecond) {
            UpdateTargetFrameRate();
            _lastThrottleCheck = Stopwatch.GetTimestamp();
        }
        return _throttler.ShouldEmitFrame();
    }

    /// <summary>
    /// While CPU is high the reduction grows by one per call, up to target-1, and it shrinks by one
    /// per call afterwards. The result never drops below the configured minimum: e.g. target 15
    /// with reduction 4 gives 11, and reduction 12 gives 3, which is raised to a minimum of 5.
    /// </summary>
    private void UpdateTargetFrameRate() {
        int target = TargetFrameRate;
        if (Statics.HighCpu) {
            if (_throttleAdjust < target - 1)
                _throttleAdjust++;
        } else if (_throttleAdjust > 0) {
            _throttleAdjust--;
        }

        int effective = Math.Max(Statics.Conf.MinimumFramerate, target - _throttleAdjust);

        // _cpuThrottleActive and _cpuThrottleAtFloor make each warning log once per throttling
        // episode; both clear when the reduction returns to zero.
        if (_throttleAdjust > 0 && !_cpuThrottleActive) {
            _cpuThrottleActive = true;
            Logger.LogWarning($"High CPU: reducing target framerate from {target}fps by 1fps/s (minimum {Statics.Conf.MinimumFramerate}fps) until CPU recovers", _config.Camera);
        } else if (_throttleAdjust == 0 && _cpuThrottleActive) {
            _cpuThrottleActive = false;
            _cpuThrottleAtFloor = false;
            Logger.LogMessage($"CPU recovered: target framerate restored to {target}fps", _config.Camera);
        }

        if (_cpuThrottleActive && !_cpuThrottleAtFloor && effective <= Statics.Conf.MinimumFramerate) {
            _cpuThrottleAtFloor = true;
            Logger.LogWarning($"High CPU: target framerate is now at the configured minimum ({effective}fps)", _config.Camera);
        }

        // The throttler is updated only when the effective rate actually changes.
        if (_throttler.TargetFrameRate != effective)
            _throttler.SetTargetFrameRate(effective);
    }

    /// <summary>
    /// Drops the frames and packets buffered in the decoder; does nothing once disposed.
    /// </summary>
    public unsafe void Flush() {
        if (_codecContext != null) {
            lock (_disposeLock) {
                if (_isDisposed)
                    return;
                ffmpeg.avcodec_flush_buffers(_codecContext);
            }
        }
    }
}
