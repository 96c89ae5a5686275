using System.Collections.Concurrent;
using System.Drawing;
using System.Runtime.InteropServices;
using AlmeLio.Objects;
using AlmeLio.Objects.Helpers;
using AlmeLio.Utilities;
using AlmeLio.YUVTools;
using Emgu.CV;
using Emgu.CV.CvEnum;
using FFmpeg.AutoGen;

namespace AlmeLio.Sources.Combined.FFAsync;

public partial class FrameProcessor
{
    private const int BufferSrcFlagKeepRef = 8; // AV_BUFFERSRC_FLAG_KEEP_REF

    /// <summary>
    /// Frames waiting for EnqueueFrame's delivery thread; past this many, callers see IsBusy
    /// and drop frames.
    /// </summary>
    private const int MaxQueuedFrames = 8;
    private static readonly BlockingCollection<(Mat frame, NewFrameEventHandler handler, IAgentControl sender, int frameRate)> _frameQueue = new(MaxQueuedFrames);
    private static Thread _deliveryThread;
    private static readonly Lock _deliveryLock = new();

    public FrameProcessor(StreamConfiguration config, MediaSource source)
    {
        _config = config;
        _source = source;
        _targetFormat = AVPixelFormat.AV_PIX_FMT_YUV420P;
        _videoFilterString = PrepareVideoFilterString(config.Camera?.CameraObject?.settings?.ffmpegfilter);
        if (config.Camera != null)
        {
            _transformsProcessor = new TransformsProcessor(config.Camera);
            _timestampProcessor = _transformsProcessor.TimestampProcessor;
        }
    }

    /// <summary>
    /// True while the delivery queue is full.
    /// </summary>
    public static bool IsBusy => _frameQueue.Count >= MaxQueuedFrames;

    /// <summary>
    /// Hands a copy of the frame to the handler on the shared delivery thread, so a reader is
    /// not held up by slow listeners. The frame is dropped when the queue is full.
    /// </summary>
    public static void EnqueueFrame(Mat frame, NewFrameEventHandler handler, int frameRate, bool displayFrame, IAgentControl sender = null)
    {
        if (frame == null || handler == null || frame.IsEmpty)
            return;
        var copy = MatPool.Rent(frame.Rows, frame.Cols, frame.NumberOfChannels);
        frame.CopyTo(copy);
        if (!_frameQueue.TryAdd((copy, handler, sender, frameRate)))
        {
            MatPool.Return(copy);
            return;
        }
        using (_deliveryLock.EnterScope())
        {
            if (_deliveryThread == null)
            {
                _deliveryThread = new Thread(DeliverFrames) { IsBackground = true, Name = "FrameDelivery" };
                _deliveryThread.Start();
            }
        }
    }

    private static void DeliverFrames()
    {
        foreach (var item in _frameQueue.GetConsumingEnumerable())
        {
            try
            {
                var args = new NewFrameEventArgs(item.frame) { AdjustedFrameRate = item.frameRate };
                item.handler(item.sender, args);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, item.sender, "DeliverFrames");
            }
            finally
            {
                MatPool.Return(item.frame);
            }
        }
    }

    /// <summary>
    /// Converts a decoded frame to a YUV420P Mat of the configured size, through the video
    /// filter, the camera's transforms (for live video, or for playback when set) and the
    /// timestamp overlay where it is not in the picture yet. The Mat is reused for the next frame.
    /// </summary>
    public unsafe Mat Process(AVFrame* frame, int frameRate, int positionMs, AVCodecContext* codecContext)
    {
        using (_disposeLock.EnterScope())
        {
            if (_isDisposed || frame == null)
                return null;

            frame = FilterFrame(frame);
            EnsureSize(frame);

            ffmpeg.sws_scale(_swsContext, frame->data, frame->linesize, 0, frame->height, dstData, dstLinesize);
            var mat = _reusableMat;

            var camera = _config.Camera;
            if (camera == null)
                return mat;

            if (!_config.IsPlayback || _config.ApplyTransformsToPlayback)
            {
                bool dewarp = _config.IsHDSource ? camera.CameraObject.dewarp.applymain : camera.CameraObject.dewarp.enabled;
                mat = _transformsProcessor.ProcessImagePipeline(mat, false, dewarp);
            }

            if (!_config.IsPlayback)
            {
                _timestampProcessor.TimestampFrame(mat);
            }
            else if (_config.IsRawRecording)
            {
                // Raw recordings carry no overlay, so playback draws the time they were taken.
                var at = _config.TimeStart.ToLocalTime()
                    .AddHours(Convert.ToDouble(camera.CameraObject.settings.timestampoffset))
                    .AddMilliseconds(positionMs);
                _timestampProcessor.TimestampFrame(mat, at, frameRate, false);
            }
            return mat;
        }
    }

    /// <summary>
    /// A new Mat at the frame's own size with the camera's transforms and a timestamp (the given
    /// local time, or now); the caller disposes it.
    /// </summary>
    public unsafe Mat ConvertNative(AVFrame* frame, int frameRate, DateTime? stampTimeLocal)
    {
        using (_disposeLock.EnterScope())
        {
            if (_isDisposed || frame == null)
                return null;

            var format = ((AVPixelFormat)frame->format).NormalizePixelFormat(out bool fullRange);
            fullRange |= IsFullRange(frame);
            int width = frame->width & ~1;
            int height = frame->height & ~1;
            var native = new Mat(height * 3 / 2, width, DepthType.Cv8U, 1);
            SwsContext* sws = Imaging.Decoder.CreateScaler(frame->width, frame->height, format, fullRange,
                width, height, AVPixelFormat.AV_PIX_FMT_YUV420P, false, ffmpeg.SWS_BILINEAR);
            try
            {
                byte* p = (byte*)native.DataPointer;
                var data = new byte_ptrArray4();
                var linesize = new int_array4();
                data[0] = p;
                data[1] = p + width * height;
                data[2] = data[1] + width / 2 * (height / 2);
                linesize[0] = width;
                linesize[1] = linesize[2] = width / 2;
                ffmpeg.sws_scale(sws, frame->data, frame->linesize, 0, frame->height, data, linesize);
            }
            finally
            {
                ffmpeg.sws_freeContext(sws);
            }

            var camera = _config.Camera;
            if (camera == null)
                return native;

            var result = _transformsProcessor.ProcessImagePipeline(native, false, camera.CameraObject.dewarp.enabled);
            if (!ReferenceEquals(result, native))
            {
                // The pipeline answered with one of its own buffers, which it reuses.
                native.Dispose();
                native = result.Clone();
            }
            if (stampTimeLocal.HasValue)
                _timestampProcessor.TimestampFrame(native, stampTimeLocal.Value, frameRate, false);
            else
                _timestampProcessor.TimestampFrame(native);
            return native;
        }
    }

    /// <summary>
    /// Sets the scaler up again when the frame's size, format or range differ from the last one.
    /// </summary>
    private unsafe void EnsureSize(AVFrame* frame)
    {
        var size = new Size(frame->width, frame->height);
        var format = (AVPixelFormat)frame->format;
        bool fullRange = IsFullRange(frame);
        if (_config.SizeInited && _swsContext != null && size == _srcSize && format == _lastSrcFormat && fullRange == _lastSrcFullRange)
            return;
        InitSize(size, format, fullRange, out _);
    }

    /// <summary>
    /// Runs the frame through the configured video filter; without one, or when the filter gives
    /// nothing, the frame is used as it is.
    /// </summary>
    private unsafe AVFrame* FilterFrame(AVFrame* frame)
    {
        if (string.IsNullOrWhiteSpace(_videoFilterString))
            return frame;
        try
        {
            InitializeFilterGraph(frame);
            if (ffmpeg.av_buffersrc_add_frame_flags(_sourceFilter, frame, BufferSrcFlagKeepRef) < 0)
                return frame;
            if (_filteredFrame == null)
                _filteredFrame = ffmpeg.av_frame_alloc();
            ffmpeg.av_frame_unref(_filteredFrame);
            return ffmpeg.av_buffersink_get_frame(_sinkFilter, _filteredFrame) >= 0 ? _filteredFrame : frame;
        }
        catch (Exception ex)
        {
            // A filter that does not work is dropped so the picture keeps coming.
            Logger.LogError("Video filter failed: " + ex.Message, _config.Control);
            _videoFilterString = "";
            DestroyFiltergraph();
            return frame;
        }
    }

    /// <summary>
    /// The buffer source arguments for frames like this one.
    /// </summary>
    private unsafe string ComputeFrameFilterArguments(AVFrame* frame)
    {
        return $"video_size={frame->width}x{frame->height}:pix_fmt={frame->format}:time_base=1/1000:pixel_aspect=1/1";
    }

    /// <summary>
    /// Frees the graph. The in/out lists were freed by avfilter_graph_parse already.
    /// </summary>
    private unsafe void DestroyFiltergraph()
    {
        if (_filterGraph != null)
        {
            var g = _filterGraph;
            ffmpeg.avfilter_graph_free(&g);
            _filterGraph = null;
        }
        _sinkInput = null;
        _sourceOutput = null;
        _sourceFilter = null;
        _sinkFilter = null;
        _currentFilterString = null;
    }
}
