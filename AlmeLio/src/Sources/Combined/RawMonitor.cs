/*
 * Pulls a camera's main stream through FFmpeg, keeps each received packet in a raw buffer for
 * recording, and decodes video only when stream parameters are still unknown or frame listeners
 * exist. Start runs DoStart on a pool task. DoStart resolves the URL, from an ONVIF profile or an
 * override when the source index is 9, builds the options and any Basic auth header, opens the
 * input with an interrupt callback, and calls SetupFormat. ReadFramesRaw loops over packets until
 * _abort or shutdown, then calls Cleanup. _abort, _res and _lastPacket are shared between the
 * loop, the FFmpeg interrupt callback and Stop/Restart, and Cleanup raises PlayingFinished once
 * before detaching every handler.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Drawing;
using System.Reflection;
using System.Text;
using FFmpeg.AutoGen;
using System.Runtime.InteropServices;
using AlmeLio.Utilities;
using AlmeLio.YUVTools;
using AlmeLio.RealTime;
using AlmeLio.Objects;
using AlmeLio.Objects.Helpers;
using Emgu.CV;
using AlmeLio.Onvif;
using System.Net;
using System.Linq;
using AlmeLio.Sources.Video;
using AlmeLio.Sources.Combined.FFAsync;
using AlmeLio.Dewarp;

namespace AlmeLio.Sources.Combined
{
    internal partial class RawMonitor : VideoBase, IMediaProvider, IRawRecordSupport
    {
        /// <summary>
        /// One-shot handler stored by RequestRecord; the read loop invokes it after the next packet
        /// is buffered, then clears it.
        /// </summary>
        public event EventHandler RecordRequestCallback;

        private Camera _camera;
        /// <summary>
        /// Static, so it applies to every instance: after a start or a video gap, decoded frames
        /// are not converted for this many seconds.
        /// </summary>
        public static int DecodeTimeOffsetSeconds = 2;

        private readonly unsafe AVInputFormat* _inputFormat;
        public AutoResetEvent FrameEvent;
        private Thread _thread;
        private bool _failed = false;
        private string _rtspMode = "udp";
        /// <summary>
        /// Tag passed to BufferPacket for video packets; _audiolevel tags all other packets.
        /// </summary>
        private int _level;
        private int _audiolevel;
        public bool NeedsHEVCFix { get; set; } = false;

        /// <summary>
        /// Time before which decoded frames are skipped rather than converted; pushed ahead
        /// whenever video resumes after a gap.
        /// </summary>
        private DateTime _targetStreamTime = DateTime.UtcNow;
        /// <summary>
        /// Reset on construction and on Start, and set true once a packet survives the error,
        /// corruption and ignored-audio checks.
        /// </summary>
        public bool gotFrame = false;
        private DewarperHelper _dewarper;

        public event Statics.ObjectErrorHandler ErrorHandler;
        public event SourceFinishedEventHandler PlayingFinished;

        /// <summary>
        /// Token from the previous Tokenise call, fed back on the next start and replaced only when
        /// a new non-empty token comes back.
        /// </summary>
        private string _lastToken = "";

        /// <summary>
        /// Copies the connection settings once at construction, so later edits to the camera
        /// settings take effect only on a new instance.
        /// </summary>
        public unsafe RawMonitor(Camera camera, string rtspMode) :
            base(camera, $"Reader: {camera.ObjectName}")
        {
            _control = _camera = camera;
            _inputFormat = null;
            _rtspMode = rtspMode;

            _cookies = _camera.CameraObject.settings.cookies;
            _ignoreAudio = camera.CameraObject.settings.ignoreaudio;

            _dewarper = new(camera);

            // The configured timeout passes through ClampTimeout with bounds 1000 and 45000 ms and
            // is stored in microseconds, e.g. 10000 ms becomes 10,000,000 µs, the unit InterruptCb
            // compares against.
            int timeoutMS = FFmpegBase.ClampTimeout(_camera.CameraObject.settings.timeout, 1000, 45000);
            _timeoutMicroSeconds = (timeoutMS * 1000);
            _userAgent = _camera.CameraObject.settings.useragent;
            _headers = _camera.CameraObject.settings.headers;
            _lowDelay = _camera.CameraObject.settings.low_delay;
            _options = _camera.CameraObject.settings.ffmpegoptions;
            _videoFilterString = (_camera.CameraObject.settings.ffmpegfilter ?? "").Trim();

            UseRecordFrameRate = true;
        
            gotFrame = false;
        }

        /// <summary>
        /// Start Recording
        /// </summary>
        public void Start()
        {
            // The check and the setting of _starting share one lock, so two quick Start calls
            // cannot both launch DoStart.
            lock (_lock)
            {
                if (_running || _starting)
                    return;

                _starting = true;
                _abort = false;
                gotFrame = false;
            }
            // run on other thread
            Task.Run((() => {
                // _starting is cleared in finally even if DoStart throws, so IsRunning cannot stay
                // true from a failed start.
                try
                {
                    DoStart();
                }
                finally
                {
                    lock (_lock)
                    {
                        _starting = false;
                    }
                }
            })).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the source URL
        /// </summary>
        public string Source
        {
            get
            {
                // DoStart sets _overrideURL for ONVIF sources; otherwise the trimmed mainstream
                // setting is used, or an empty string when it is null.
                if (!string.IsNullOrEmpty(_overrideURL))
                    return _overrideURL;
                return (_camera.CameraObject.settings.mainstream ?? "").Trim();
            }
        }

        /// <summary>
        /// Returns the username for authentication
        /// </summary>
        public string Username => _camera.CameraObject.settings.login;

        /// <summary>
        /// Returns the password for authentication
        /// </summary>
        public string Password => _camera.CameraObject.settings.password;

        /// <summary>
        /// Returns the source name
        /// </summary>
        public string SourceName => _camera.CameraObject.name;

        /// <summary>
        /// Returns the running status of this video source object
        /// </summary>
        public bool IsRunning
        {
            get
            {
                lock (_lock)
                {
                    return _running || _starting;
                }
            }
        }

        /// <summary>
        /// Returns the failed status of this Raw source object
        /// </summary>
        public bool Failed => _failed;

        /// <summary>
        /// Restart the raw ssource
        /// </summary>
        public void Restart()
        {
            if (!IsRunning)
                return;
            // Only flags the loop to exit; the Restart reason reaches listeners through
            // PlayingFinished when Cleanup runs.
            _res = ReasonToFinishPlaying.Restart;
            _abort = true;
        }

        /// <summary>
        /// Stop recording
        /// </summary>
        public void Stop(ReasonToFinishPlaying res)
        {
            _res = res;
            // While running, only the abort flag is set and the read loop calls Cleanup on exit;
            // when not running, Cleanup is called directly, so listeners see PlayingFinished
            // exactly once.
            if (IsRunning) {
                _abort = true;
                return;
            }
            Cleanup();
        }

        /// <summary>
        /// Called by FFmpeg during blocking I/O; a non-zero return makes the pending call fail,
        /// which is how both Stop and a stalled stream break out of reads.
        /// </summary>
        public unsafe int InterruptCb(void* ctx)
        {
            // Elapsed milliseconds are scaled to microseconds: with a 10,000,000 µs timeout and 12
            // s since the last packet, 12,000,000 > 10,000,000, so the reason becomes DeviceLost
            // and the call is aborted.
            if (((DateTime.UtcNow - _lastPacket).TotalMilliseconds * 1000) > _timeoutMicroSeconds)
            {
                _res = ReasonToFinishPlaying.DeviceLost;
                _abort = true;
            }

            return _abort ? 1 : 0;
        }

        /// <summary>
        /// Abort with an invalid URL
        /// </summary>
        /// <param name="source"></param>
        private void Abort(string source)
        {
            ErrorHandler?.Invoke(this, $"Invalid Source ({source})");
            // Raises PlayingFinished directly with the current _res, not through Cleanup, so
            // handlers are not detached here.
            PlayingFinished?.Invoke(this, new PlayingFinishedEventArgs(_res));
            _abort = true;
            _failed = true;
            Logger.LogError("Record source failed.");
        }
        /// <summary>
        /// Main thread start
        /// </summary>
        private unsafe void DoStart()
        {
            AVDictionary* options = null;
            _overrideURL = null;

            bool cleanupStream = false;

            // An empty mainstream setting fails before any ONVIF or URL handling.
            if (string.IsNullOrEmpty(_camera.CameraObject.settings.mainstream))
            {
                Abort("");
                return;
            }

            // For source index 9 the mainstream setting holds a profile index, not a URL.
            if (_camera.CameraObject.settings.sourceindex == 9)
            {
                // if possible grab the cached MS feed URL
                var device = _camera.OnvifDevice;
                if (device != null)
                {
                    // A non-numeric or negative value becomes 0, and values past the end pick the
                    // last profile: "3" with two loaded profiles selects profiles[1].
                    if (!int.TryParse(_camera.CameraObject.settings.mainstream, out var index))
                        index = 0;
                    index = Math.Max(0, index);
                    var profiles = device.LoadedProfiles;
                    if (profiles?.Count > 0)
                        _overrideURL = profiles[Math.Min(index, profiles.Count - 1)].uri;

                    // A mainstream override containing a colon replaces the profile URI.
                    if ((_camera.CameraObject.settings.mainstreamoverride ?? "").Contains(":"))
                        _overrideURL = _camera.CameraObject.settings.mainstreamoverride;
                }
            }

            // Surrounding whitespace and double quotes are stripped so a pasted quoted URL still
            // parses.
            string mediaURL = Source.Trim().Trim('"');

            if (string.IsNullOrEmpty(mediaURL))
            {
                Abort("");
                return;
            }

            // handle "header" links
            mediaURL = Tokenise(mediaURL, _lastToken, out var lastToken);
            // An empty token from Tokenise keeps the previous one instead of erasing it.
            if (!string.IsNullOrEmpty(lastToken))
                _lastToken = lastToken;

            _abort = false;
           
            // Default reason for any failure from here on unless a later step sets another.
            _res = ReasonToFinishPlaying.DeviceLost;

            string scontext = "";
            if (_inputFormat == null)
            {
                int pos = mediaURL.IndexOf(":", StringComparison.Ordinal);
                // pos < 1 covers both no colon and a colon at the start, so a scheme of at least
                // one character is required.
                if (pos < 1)
                {
                    LogError($"Invalid Media URL for raw stream ({mediaURL})", false);
                    Abort(mediaURL);
                    return;
                }
                // For a URL containing ":@", a Basic Authorization header built from the camera
                // login and password is appended unless the headers already contain one; Trim(',')
                // drops the leading comma when _headers was empty.
                if ( mediaURL.IndexOf(":@") != -1 && !_headers.Contains("authorization", StringComparison.OrdinalIgnoreCase))
                {
                    string login = Convert.ToBase64String(Encoding.UTF8.GetBytes(Username + ":" + Password));
                    _headers = (_headers + ",Authorization: Basic " + login).Trim(',');
                }

                scontext = mediaURL.ToLower().Substring(0, pos);
                options = SetStreamDictionary(options, scontext, Username, Password, _lowDelay, ref mediaURL, _camera.CameraObject.settings.maxbitrateraw);
            }

            // flags
            _abort = false;

            long timeoutMS = _timeoutMicroSeconds;

            // The delegate is kept in a field so it is not garbage-collected while native code
            // holds its function pointer.
            _interruptCallback = InterruptCb;
            _interruptCallbackAddress = Marshal.GetFunctionPointerForDelegate(_interruptCallback);
            _aviocb = new AVIOInterruptCB_callback_func { Pointer = _interruptCallbackAddress };

            AVFormatContext* context = GenerateContext();

            if (cleanupStream)
                context->flags |= ffmpeg.AVFMT_FLAG_CUSTOM_IO;

            Logger.LogMessage($"Set Raw RTSP Mode to {_rtspMode}", _control);
            // These options are set after SetStreamDictionary, so they override any value it
            // placed under the same keys.
            ffmpeg.av_dict_set(&options, "rtsp_transport", _rtspMode, 0);
            ffmpeg.av_dict_set(&options, "rtpflags", "send_bye", 0);

            try
            {
                Throw("OPEN_INPUT", ffmpeg.avformat_open_input(&context, mediaURL, _inputFormat, &options));

                // we now have a new context
                _formatContext = context;

                // Once the input is open, the timeout is raised to at least 5 s for SetupFormat;
                // the finally block restores the configured value.
                _timeoutMicroSeconds = Math.Max(_timeoutMicroSeconds, 5000000);

                SetupFormat();
            }
            catch (Exception e)
            {
                if (context == null)
                {
                    ffmpeg.avformat_free_context(context);
                    _formatContext = null;
                }

                ErrorHandler?.Invoke(this, e.Message);

                // A user stop keeps its reason; any other failure is reported as SourceError and
                // marks the source failed.
                if (_res != ReasonToFinishPlaying.StoppedByUser)
                {
                    _res = ReasonToFinishPlaying.SourceError;
                    _failed = true;
                }

                Cleanup();
            }
            finally
            {
                // Runs on success and failure alike, so the raised timeout never outlives setup.
                _timeoutMicroSeconds = timeoutMS;
            }
        }

        private unsafe AVFormatContext* GenerateContext()
        {
            AVFormatContext* context = ffmpeg.avformat_alloc_context();
            // Resetting _lastPacket makes the interrupt timeout count from now instead of from a
            // previous session's last packet.
            _lastPacket = DateTime.UtcNow;
            context->interrupt_callback.callback = _aviocb;
            context->interrupt_callback.opaque = null;

            ffmpeg.av_format_inject_global_side_data(context);

            return context;
        }

        /// <summary>
        /// Returns false and drops the callback when the source is not running, since no packet
        /// loop would ever invoke it.
        /// </summary>
        public bool RequestRecord(Enums.RecordingOrigin origin, System.EventHandler callback)
        {
            if (IsRunning)
            {
                RecordRequestCallback = callback;
                return true;
            }
            RecordRequestCallback = null;
            return false;
        }

        public RawWriter CreateWriter(WriteRequest wr)
        {
            _camera.RecordOrigin = Enums.RecordingOrigin.RawMain;

            // are we generating (instead of replacing) PTS on the raw stream
            bool generatePts = _camera.CameraObject.recorder.generatePTS || !hasValidPTS;

            // PTS are generated instead of reused when the recorder asks for it or when any
            // decoded frame had a PTS of zero or less.
            return new RawWriter(this, _camera, generatePts, wr);
        }

        /// <summary>
        /// Listen for frame data and buffer it locally. Also handles grabbing
        /// the current frame (if requested) and passing it to the frame handler.
        /// </summary>
        private unsafe void ReadFramesRaw()
        {
            // MinValue makes the first video packet look like a gap, so _targetStreamTime is set
            // before any conversion.
            _lastVideoFrame = DateTime.MinValue;
            _firstTimestamp = 0;
            _clock = new AutoResetEvent(initialState: false);
            FrameEvent = new AutoResetEvent(false);

            ClearRawBuffer();
            AVPacket* pPacket = ffmpeg.av_packet_alloc();
            AVFrame* srcFrame = ffmpeg.av_frame_alloc();

            try
            {
                do
                {
                    int err;

                    do
                    {
                        // EAGAIN is retried at once without waiting, until data arrives, an abort
                        // or shutdown, or another result.
                        err = ffmpeg.av_read_frame(_formatContext, pPacket);
                    } while (!_abort && !Statics.ShuttingDown && err == ffmpeg.AVERROR(ffmpeg.EAGAIN));

                    // Any read error ends the loop; the packet is released first because the break
                    // skips the unref at the bottom.
                    if (Log("AV_READ_FRAME", err))
                    {
                        ffmpeg.av_packet_unref(pPacket);
                        break;
                    }

                    // success, clear fail
                    _failed = false;

                    // A corrupt packet also ends the loop, handing control to Cleanup and the
                    // PlayingFinished listeners.
                    if ((pPacket->flags & ffmpeg.AV_PKT_FLAG_CORRUPT) == ffmpeg.AV_PKT_FLAG_CORRUPT)
                    {
                        // likely a stream restart, short-circuit to outer restart/recovery
                        ffmpeg.av_packet_unref(pPacket);
                        break;
                    }

                    // With audio ignored, non-video packets are dropped before decoding and before
                    // buffering, so recordings get none.
                    if (_ignoreAudio && pPacket->stream_index != _videoStream->index)
                    {
                        ffmpeg.av_packet_unref(pPacket);
                        continue;
                    }

                    gotFrame = true;
                    // Decoding is skipped while stream info is known and no NewRawFrame listener
                    // is attached; packets are still buffered below.
                    if (needVideoStreamInfo || _camera?.NewRawFrame != null)
                    {
                        if (_videoStream != null && pPacket->stream_index == _videoStream->index)
                        {
                            // After more than 2 s without a shown frame, conversion waits another
                            // DecodeTimeOffsetSeconds: a frame at 12:00:00 after a gap sets the
                            // target to 12:00:02.
                            if (_lastVideoFrame < DateTime.UtcNow.AddSeconds(-2))
                                _targetStreamTime = DateTime.UtcNow.AddSeconds(DecodeTimeOffsetSeconds);

                            err = ffmpeg.avcodec_send_packet(_videoCodecContext, pPacket);
                            if (err == 0)
                            {
                                while (true)
                                {
                                    err = ffmpeg.avcodec_receive_frame(_videoCodecContext, srcFrame);

                                    // AVERROR(EAGAIN) is negative, so the absolute value matches
                                    // it; the decoder needs another packet.
                                    if (Math.Abs(err) == ffmpeg.EAGAIN)
                                        break;

                                    // Other negative results, including end of stream, end this
                                    // packet's receive loop only.
                                    if (err < 0)
                                    {
                                        Logger.LogDebug("Error decoding: " + err);
                                        break;
                                    }

                                    if (srcFrame->best_effort_timestamp != ffmpeg.AV_NOPTS_VALUE)
                                        srcFrame->pts = srcFrame->best_effort_timestamp;

                                    // A size change throws; the outer catch records SourceError
                                    // and the loop exits, as the converter and buffers were sized
                                    // for the old resolution.
                                    if (srcFrame->height != _videoCodecContext->height ||
                                        srcFrame->width != _videoCodecContext->width)
                                    {
                                        // Actual encoded frame size has changed
                                        ffmpeg.av_frame_unref(srcFrame);
                                        throw new ApplicationException($"Resolution changed from {_videoCodecContext->width}x{_videoCodecContext->height} to {srcFrame->width}x{srcFrame->height}");
                                    }

                                    if ((srcFrame->flags & ffmpeg.AV_FRAME_FLAG_CORRUPT) == ffmpeg.AV_FRAME_FLAG_CORRUPT)
                                    {
                                        Logger.LogDebug("Corrupt frame (raw)", _control);
                                        ffmpeg.av_frame_unref(srcFrame);
                                        ffmpeg.av_packet_unref(pPacket);
                                        break;
                                    }

                                    // Once any frame has a PTS of zero or less this stays false
                                    // for the whole session.
                                    hasValidPTS = hasValidPTS && srcFrame->pts > 0;
                                    // Codec parameters are copied into the stream once, on the
                                    // first good decoded frame, and then this branch stops forcing
                                    // decoding.
                                    if (needVideoStreamInfo)
                                    {
                                        // Set copy of parameters
                                        ffmpeg.avcodec_parameters_from_context(_videoStream->codecpar, _videoCodecContext);
                                        needVideoStreamInfo = false;
                                    }

                                    // GetFrame may return a different frame object and reports its
                                    // pixel format through srcFmt, which InitSize uses.
                                    srcFrame = GetFrame(srcFrame, out srcFmt);

                                    if (ShouldEmitFrame())
                                    {
                                        if (!_sizeInited)
                                            InitSize(srcFmt, Size.Empty, 1, srcFrame);

                                        // Frames arriving before the target time or while
                                        // FrameProcessor is busy are dropped, not queued, but
                                        // still refresh _lastVideoFrame.
                                        if (DateTime.UtcNow > _targetStreamTime && !FrameProcessor.IsBusy)
                                        {
                                            // Convert the frame to our preferred format AND resolution.
                                            err = ffmpeg.sws_scale(_pConvertContext,
                                                srcFrame->data, srcFrame->linesize, 0, _videoCodecContext->height,
                                                dstData, dstLinesize);

                                            Throw("SWS_SCALE", err);

                                            var mat = YUVTools.Processing.CreateMat(_pConvertedFrameBuffer, dstLinesize, _finalSize.Width, _finalSize.Height);
                                            // Dewarping applies only to the converted copy sent to
                                            // FrameProcessor; the buffered packets stay untouched.
                                            if (_camera.CameraObject.dewarp.applymain)
                                                mat = _dewarper.Process(mat);

                                            FrameProcessor.EnqueueFrame(mat, _camera.NewRawFrame, AdjustedFrameRate, displayFrame: true, sender: _camera);
                                        }
                                        _lastVideoFrame = DateTime.UtcNow;
                                        ffmpeg.av_frame_unref(srcFrame);

                                        // Leaves the receive loop early; the outer loop condition
                                        // then ends reading.
                                        if (_abort || Statics.ShuttingDown)
                                            break;
                                    }
                                }
                            }
                        }
                    }
                    // Every kept packet is buffered whether or not it was decoded, tagged with the
                    // motion level for video and the audio level otherwise.
                    BufferPacket(pPacket, _videoStream != null && pPacket->stream_index == _videoStream->index ? _level : _audiolevel);
                    CheckSleep(pPacket, pPacket->pts, _videoStream);

                    // Fires after this packet is buffered, then cleared so the request is served
                    // only once.
                    if (RecordRequestCallback != null)
                    {
                        RecordRequestCallback(this, EventArgs.Empty);
                        RecordRequestCallback = null;
                    }

                    // Wakes any thread waiting on FrameEvent after each kept packet.
                    FrameEvent.Set();

                    // Refreshes the time InterruptCb measures the timeout from.
                    _lastPacket = DateTime.UtcNow;
                    // unref shared packet
                    ffmpeg.av_packet_unref(pPacket);

                } while (!_abort && !Statics.ShuttingDown);
            }
            catch (AccessViolationException ave)
            {
                Logger.LogException(ave, _control);
                // Exceptions only set the reason; execution falls through to free the packet and
                // frame and run Cleanup.
                _res = ReasonToFinishPlaying.SourceError;
            }
            catch (Exception e)
            {
                Logger.LogException(e, _control);
                _res = ReasonToFinishPlaying.SourceError;
            }

            // free our packets
            ffmpeg.av_packet_free(&pPacket);
            ffmpeg.av_frame_free(&srcFrame);

            // flag finished / do cleanup
            Cleanup();
            // Cleared after Cleanup, so IsRunning reports true until handlers have been notified.
            _running = false;
            Logger.LogMessage("Exit", _control);
        }

        /// <summary>
        /// Set the param level
        /// </summary>
        /// <param name="level"></param>
        public void SetMotionLevel(int level)
        {
            // Takes effect from the next buffered video packet.
            _level = level;
        }

        /// <summary>
        /// Set the audio level
        /// </summary>
        /// <param name="level"></param>
        public void SetAudioLevel(int level)
        {
            _audiolevel = level;
        }

        /// <summary>
        /// Handlers are nulled after the PlayingFinished call, so a second Cleanup or Abort raises
        /// nothing to detached listeners; FrameEvent is closed and nulled before Dispose.
        /// </summary>
        private void Cleanup()
        {
            ClearRawBuffer();
            PlayingFinished?.Invoke(this, new PlayingFinishedEventArgs(_res));
            PlayingFinished = null;
            RecordRequestCallback = null;
            ErrorHandler = null;
            FrameEvent?.Close();
            FrameEvent = null;
            Dispose();
        }

        public void Tick()
        {
            // not required
        }
    }
}
