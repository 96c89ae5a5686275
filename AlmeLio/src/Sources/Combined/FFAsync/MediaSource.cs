using FFmpeg.AutoGen;
using AlmeLio.RealTime;
using AlmeLio.Objects.Helpers;
using AlmeLio.Utilities;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using AlmeLio;

namespace AlmeLio.Sources.Combined.FFAsync
{
    public partial class MediaSource : SourceConfigurator
    {
        /// <summary>
        /// Counts transport fallback wins per control and fingerprint across all instances. A
        /// non-saved transport is persisted only after it has won twice in a row.
        /// </summary>
        private static readonly ConcurrentDictionary<string, int> _fallbackWins = new();

        internal AvInterruptCb _interruptCallback;
        internal AVIOInterruptCB_callback_func _aviocb;

        private volatile bool _abort;
        private volatile bool _forceAbort;
        private GCHandle _interruptCallbackHandle;
        private long _lastPacketTimestamp;
        private StreamController _controller;

        private int _videoStreamIndex = -1;
        private int _audioStreamIndex = -1;

        private readonly Lock _formatContextLock = new();

        public unsafe AVStream* VideoStream = null;
        public unsafe AVStream* AudioStream = null;

        // Grace window after Dispose() begins for FFmpeg to break out of blocked syscalls.
        private const int CloseGraceMs = 500;
        private long _closeGraceDeadline;  // Stopwatch tick deadline, 0 = inactive

        // Whether this player needs video or audio stream info (codec context).
        public bool NeedVideoStreamInfo;
        public bool NeedAudioStreamInfo;

        private bool _httpSource;

        private const int EAGAIN = 11;
        private const int EINTR = 4;  // Linux and Windows errno.h

        // Byte size of the main input as seen by FFmpeg when it opened (0 if unknown / live).
        private long _openByteSize;

        // Container duration (seconds) captured at open time. Frozen here so that timestamp seeks 
        // continue to work even when the pipeline replaces / clears _formatContext.
        private double _openDurationSeconds;


        // Dispose flag, lock
        private bool _isDisposed;
        private readonly Lock _disposeLock = new();

        // Auto-connect transport search
        // How the source actually connected.
        internal bool TransportSearch { get; private set; }
        internal string ConnectedTransport { get; private set; }

        public unsafe MediaSource(StreamConfiguration config, StreamController controller)
        {
            _config = config;
            _controller = controller;
            AlmeLio.Objects.IAgentControl control = config.Camera;
            _control = control ?? config.Microphone;
            _httpTunneling = _control.HTTPTunneling;
            TransportSearch = TransportSearchAllowed(_control);
            _prefertcp = TransportSearch ? _config.PreferTcp : _control.PreferTCP;

            // Try the other transports too while searching, or when auto-switch is off.
            bool tryAll = TransportSearch || !AutoSwitchEnabled(_control);
            // The preferred RTSP transport is always tried first unless tunnelling puts "http"
            // ahead of it. With tunnelling on and tryAll set, the order is http, tcp, udp when TCP
            // is preferred.
            List<string> modes = new List<string> { _prefertcp ? "tcp" : "udp" };
            if (tryAll)
            {
                modes.Add(_prefertcp ? "udp" : "tcp");
                if (_httpTunneling)
                    modes.Insert(0, "http");
                else
                    modes.Add("http");
            }
            else if (_httpTunneling)
            {
                // Without a search and with auto-switch on, tunnelling means only "http" is tried.
                modes = new List<string> { "http" };
            }
            _rtspModes = modes.ToArray();

            // The timeout is clamped to between 1000 and 45000 ms. The microsecond copy is what
            // the interrupt callback compares against.
            _timeout = ClampTimeout(_control.TimeoutMilliseconds, 1000, 45000);
            _timeoutMicroSeconds = _timeout * 1000;

            if (config.Camera != null)
            {
                var settings = config.Camera.CameraObject.settings;
                _isAudio = false;
                _cookies = settings.cookies;
                _ignoreAudio = settings.ignoreaudio;
                _userAgent = settings.useragent ?? "";
                _headers = settings.headers ?? "";
                _threadCount = Math.Min(8, Math.Max(0, settings.threadcount));
                _options = settings.ffmpegoptions ?? "";
                _username = settings.login ?? "";
                _password = settings.password ?? "";
            }
            if (config.Microphone != null)
            {
                _isAudio = true;
                _username = config.Microphone.MicrophoneObject.settings.username;
                _password = config.Microphone.MicrophoneObject.settings.password;
            }

            _interruptCallback = new AvInterruptCb(InterruptCallback);
            // The delegate is pinned with a GCHandle so that the function pointer handed to FFmpeg
            // stays valid. It must not be freed while any context still holds _aviocb.
            _interruptCallbackHandle = GCHandle.Alloc(_interruptCallback);
            _aviocb = new AVIOInterruptCB_callback_func
            {
                Pointer = Marshal.GetFunctionPointerForDelegate(_interruptCallback)
            };
        }

        // The auto-switch master toggle and the per-source verified fingerprint live
        // on the control settings. Audio lives on the Camera for video and on the
        // Microphone with its own settings for audio.

        private static bool AutoSwitchEnabled(AlmeLio.Objects.IAgentControl c)
        {
            if (c is AlmeLio.Objects.Camera cam)
                return cam.CameraObject.settings.autoswitchtransport;
            if (c is AlmeLio.Objects.Microphone mic)
                return mic.MicrophoneObject.settings.autoswitchtransport;

            return false;
        }

        private static string TransportFingerprint(AlmeLio.Objects.IAgentControl c)
        {
            // The fingerprint covers the source selection plus the current PreferTCP and
            // HTTPTunneling values. Changing any of these forces a new transport search.
            string src = c is AlmeLio.Objects.Camera cam
                ? $"{cam.CameraObject.settings.sourceindex}|{cam.CameraObject.settings.substream}|{cam.CameraObject.settings.substreamoverride}"
                : c is AlmeLio.Objects.Microphone mic
                    ? $"{mic.MicrophoneObject.settings.sourceindex}|{mic.MicrophoneObject.settings.sourcename}"
                    : null;

            if (src == null)
                return null;

            return Helper.CalculateMd5Hash(
                $"{src}|{c.PreferTCP}|{c.HTTPTunneling}");
        }

        private static string GetTransportVerified(AlmeLio.Objects.IAgentControl c)
        {
            if (c is AlmeLio.Objects.Camera cam)
                return cam.CameraObject.settings.transportverified;
            if (c is AlmeLio.Objects.Microphone mic)
                return mic.MicrophoneObject.settings.transportverified;

            return null;
        }

        private static void SetTransportVerified(AlmeLio.Objects.IAgentControl c, string fingerprint)
        {
            if (c is AlmeLio.Objects.Camera cam)
                cam.CameraObject.settings.transportverified = fingerprint;
            else if (c is AlmeLio.Objects.Microphone mic)
                mic.MicrophoneObject.settings.transportverified = fingerprint;
        }

        internal static bool TransportSearchAllowed(AlmeLio.Objects.IAgentControl c)
        {
            if (!AutoSwitchEnabled(c))
                return false;
            string fp = TransportFingerprint(c);
            // A null fingerprint belongs to a control that is neither camera nor microphone, and
            // it always searches.
            return fp == null || fp != GetTransportVerified(c);
        }

        internal static void ConfirmTransport(AlmeLio.Objects.IAgentControl c, string transport)
        {
            if (!AutoSwitchEnabled(c))
                return;
            string fp = TransportFingerprint(c);
            if (fp == null || fp == GetTransportVerified(c))
                return;
            // "saved" is true when the transport that connected differs from what the current
            // settings would pick first. For example, "udp" is saved when TCP is preferred or
            // tunnelling is on.
            bool saved = transport switch
            {
                "tcp" => !(c.PreferTCP && !c.HTTPTunneling),
                "udp" => c.PreferTCP || c.HTTPTunneling,
                "http" => !c.HTTPTunneling,
                _ => false
            };
            if (saved)
            {
                string key = $"{c.ObjectTypeID}|{c.ObjectID}|{fp}";
                // The first win only logs and returns without marking the fingerprint verified, so
                // the next connect searches again and can reach the second win.
                if (_fallbackWins.AddOrUpdate(key, 1, (_, n) => n + 1) < 2)
                {
                    Logger.LogMessage(
                        $"Connected using {transport.ToUpperInvariant()} after the saved transport failed - will save {transport.ToUpperInvariant()} for this source if this happens again.",
                        c, "ConfirmTransport");
                    return;
                }
                // The counter is reset once the transport is persisted, so a later change has to
                // win twice again.
                _fallbackWins.TryRemove(key, out _);
                if (transport == "http")
                {
                    c.HTTPTunneling = true;
                }
                else
                {
                    c.PreferTCP = transport == "tcp";
                    c.HTTPTunneling = false;
                }
                Logger.LogWarning($"Source connects using {transport.ToUpperInvariant()} transport - saved as the transport for this source.", c, "Unknown");
            }
            // The fingerprint is recomputed after PreferTCP or HTTPTunneling may have changed.
            // Storing the old one would never match and would search forever.
            SetTransportVerified(c, TransportFingerprint(c));
            Statics.SaveObjectsSchedule();
        }

        /// <summary>FFmpeg timebase as a plain rational, for converting a frame PTS to TimeSpan.</summary>
        public unsafe AVRational VideoStreamTimeBase =>
            VideoStream == null ? default : VideoStream->time_base;

        public unsafe AVRational AudioStreamTimeBase =>
            AudioStream == null ? default : AudioStream->time_base;

        private static readonly AVRational AV_TIME_BASE_Q = new AVRational { num = 1, den = 1000000 };

        /// <summary>Average frame rate of the video stream (avg_frame_rate)</summary>
        public unsafe AVRational AverageFrameRate =>
            VideoStream == null ? default : VideoStream->avg_frame_rate;

        public int VideoStreamIndex => _videoStreamIndex;
        public int AudioStreamIndex => _audioStreamIndex;

        public bool Aborted => _abort;

        /// <summary>Starts the close-time grace window: FFmpeg stops aborting so a blocked network read can 
        /// fail normally.</summary>
        private void BeginCloseGrace()
        {
            // Sets a deadline in Stopwatch ticks. For example, with a 10 MHz frequency, 500 ms
            // adds 5,000,000 ticks.
            Interlocked.Exchange(ref _closeGraceDeadline,
                Stopwatch.GetTimestamp() + Stopwatch.Frequency * CloseGraceMs / 1000);
        }

        /// <summary>Ends the close-time grace window immediately for a fast disconnect / restart. No 500ms wait.</summary>
        private void EndCloseGrace()
        {
            Interlocked.Exchange(ref _closeGraceDeadline, 0);
        }

        /// Internal function that FFmpeg uses to check on us. Possibly from another thread
        private unsafe int InterruptCallback(void* opaque)
        {
            long grace = Interlocked.Read(ref _closeGraceDeadline);
            // While a close grace deadline is set, the timeout and abort flags are ignored. The
            // callback interrupts only once the deadline passes.
            if (grace != 0)
                return Stopwatch.GetTimestamp() >= grace ? 1 : 0;   // grace mode
            // Converts elapsed ticks to microseconds before dividing, to keep precision. The
            // interval is measured from the last packet or KeepAlive.
            long microSecondsElapsed = (Stopwatch.GetTimestamp() - _lastPacketTimestamp)
               * 1000000L / Stopwatch.Frequency;
            if (_forceAbort || _abort || microSecondsElapsed > _timeoutMicroSeconds)
            {
                // Only a timeout sets DeviceLost. An explicit abort keeps whatever Reason was
                // already set.
                if (!_abort && !_forceAbort)
                {
                    Reason = ReasonToFinishPlaying.DeviceLost;
                    _abort = true;
                }
                Logger.LogDebug($"Aborting ({_timeoutMicroSeconds}) "+(_config.IsHDSource?"HD":"SD"), _control, "InterruptCallback");
                return 1;
            }
            return 0;
        }

        public ReasonToFinishPlaying Reason = ReasonToFinishPlaying.DeviceLost;

        public void Abort()
        {
            _forceAbort = true;
        }

        /// <summary>
        /// Attempts to connect to the video or audio source.
        /// </summary>
        /// <param name="token">Cancellation token to stop connecting</param>
        /// <returns>Task</returns>
        public Task ConnectAsync(CancellationToken token)
        {
            return Task.Run(async () =>
            {
                long originalTimeoutMicroSeconds = _timeoutMicroSeconds;
                string connect = "";
                if (_config.IsPlayback)
                {
                    ConfigureAndOpenFile(_config.Source, _config.Ext);
                }
                else
                {
                    if (_config.Camera != null)
                        connect = await PrepareCameraConnectionAsync().ConfigureAwait(false);
                    else
                        connect = await PrepareMicrophoneConnectionAsync().ConfigureAwait(false);
                    // Opening and probing get at least 5 seconds, whatever the configured timeout.
                    // The original value is restored afterwards for reading.
                    _timeoutMicroSeconds = Math.Max(_timeoutMicroSeconds, 5000000);
                    // Quotes around the prepared URL are stripped, and a null result becomes an
                    // empty string.
                    ConfigureAndOpenURL((connect ?? "").Trim('\"'));
                    _timeoutMicroSeconds = originalTimeoutMicroSeconds;
                    // A device reading a file plays it as a file: paced by its timestamps and
                    // ending at its end.
                    if (_config.IsFileSource)
                    {
                        _isFile = true;
                        Reason = ReasonToFinishPlaying.EndOfStreamReached;
                    }
                }
                return;
            }, token);
        }

        /// <summary>
        /// Creates a new RawWriter instance to handle writing raw recordings.
        /// </summary>
        public unsafe RawWriter CreateWriter(StreamController controller, WriteRequest wr)
        {
            // Holding the format-context lock keeps the streams passed to the writer from being
            // cleared while it opens. Null is returned when no context is open.
            using (_formatContextLock.EnterScope())
            {
                // This only happens if the user wants to use a (Raw) profile to record video in an optimized format,
                // it is not the default or used by streaming server.
                _config.Camera.RecordOrigin = Enums.RecordingOrigin.RawSub;
                // PTS values are generated when the recorder setting demands it or the controller
                // has no valid PTS.
                bool generate = _config.Camera.CameraObject.recorder.generatePTS || !controller.HasValidPTS;

                if (_formatContext != null)
                {
                    RawWriter writer = new RawWriter(controller, _config.Camera, generate, wr);

                    AVCodecContext* audiocodec = null;
                    if (_controller.AudioDecoder != null)
                        audiocodec = _controller.AudioDecoder.CodecContext;

                    writer.Open(VideoStream, AudioStream, audiocodec, false);
                    return writer;
                }
            }
            return null;
        }

        public void KeepAlive()
        {
            _lastPacketTimestamp = Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// HTTP stall watchdog, driven once per pump iteration by StreamController. A healthy HTTPS
        /// connection either delivers data or completes the read with an error; when neither
        /// happens inside the connect timeout, the TLS/HTTP2 stream has stalled silently and
        /// the keep-alive interrupt callback never runs. Reconnect instead of going quiet forever.
        /// </summary>
        internal void CheckHttpStall()
        {
            if (!_httpSource || _isFile || _abort || _forceAbort)
                return;
            long microSecondsElapsed = (Stopwatch.GetTimestamp() - _lastPacketTimestamp)
                * 1000000L / Stopwatch.Frequency;
            // The same timeout as the interrupt callback is used, but this check runs from the
            // pump loop because a silent stall never invokes the callback.
            if (microSecondsElapsed <= _timeoutMicroSeconds)
                return;
            Reason = ReasonToFinishPlaying.DeviceLost;
            _abort = true;
            Logger.LogMessage("HTTP source stopped delivering data - reconnecting", _control, "CheckHttpStall");
        }

        private unsafe AVFormatContext* GenerateContext()
        {
            AVFormatContext* ctx = ffmpeg.avformat_alloc_context();

            if (ctx == null)
                throw new ApplicationException("Could not allocate FFmpeg format context.");

            // The timestamp is reset before the callback is attached. A stale value would abort
            // the open immediately.
            _lastPacketTimestamp = Stopwatch.GetTimestamp();
            ctx->interrupt_callback.callback = _aviocb;
            ctx->interrupt_callback.opaque = null;
            // Tag the context so the custom HTTP protocol can attribute this source's keep-alive data to
            // the main or sub stream. Playback / file / snapshot opens stay untagged (default main),
            if (_config.Camera != null && !_config.IsPlayback && !_config.IsFileSource)
                ctx->opaque = _config.Camera.StreamHealth.Tag(_config.IsHDSource);
            return ctx;
        }

        /// <summary>
        /// Attempts to read a packet from the video or audio source.
        /// </summary>
        /// <returns>Returns 0 if read, an FFmpeg error code otherwise.</returns>
        private unsafe int TryReadPacket(out IntPtr packetPtr)
        {
            packetPtr = IntPtr.Zero;
           
            // Aborted or closed sources report EOF so callers stop reading.
            if (_formatContext == null || _abort || _forceAbort)
                return ffmpeg.AVERROR_EOF;
            var packet = ffmpeg.av_packet_alloc();
            if (packet == null)
                return ffmpeg.AVERROR(ffmpeg.ENOMEM);

            int error = ffmpeg.av_read_frame(_formatContext, packet);
            if (error < 0)
            {
                // The packet is freed on failure, so the caller only ever owns successfully read
                // packets.
                ffmpeg.av_packet_free(&packet);
                return error;
            }

            // Each successful read refreshes the stall timer used by both the interrupt callback
            // and CheckHttpStall.
            _lastPacketTimestamp = Stopwatch.GetTimestamp();
            packetPtr = (IntPtr)packet;

            return 0;
        }
        // Make sure to always check for Zero
        public nint ReadPacket()
        {
            // A zero return means either EOF, an error or an abort. Callers must free any non-zero
            // packet.
            if (_abort) return IntPtr.Zero;
            int err = TryReadPacket(out IntPtr packetPtr);
            if (err == 0)
                return packetPtr;
            return IntPtr.Zero;
        }
        /// <summary>
        /// Seeks prefer the video stream and fall back to audio. The value is -1 when neither
        /// exists.
        /// </summary>
        public int SeekStreamIndex => _videoStreamIndex != -1 ? _videoStreamIndex : _audioStreamIndex;

        /// <summary>
        /// Estimated timestamp seek by byte position
        /// </summary>
        public unsafe bool SeekByteEstimate(double targetSeconds)
        {
            if (_formatContext == null || !_isFile || _formatContext->pb == null)
                return false;
            if (targetSeconds <= 0 || _openByteSize <= 0 || _openDurationSeconds <= 0)
                return false;

            // Assumes a roughly constant bitrate. For example, 100 MB over 1000 s gives 100 KB/s,
            // so a 600 s target lands near 57 MB after the 0.95 margin.
            double bytesPerSecond = (double)_openByteSize / _openDurationSeconds;
            long fileSize = ffmpeg.avio_size(_formatContext->pb);
            if (fileSize <= 0) fileSize = _openByteSize;

            double seekTarget = targetSeconds * bytesPerSecond * 0.95;
           
            // Capped at 98% of the file so the seek never lands at or past the end.
            long target = (long)Math.Min(seekTarget, fileSize * 0.98);

            if (target < 0)
                target = 0;

            if (ffmpeg.avio_seek(_formatContext->pb, target, 0 /* SEEK_SET */) < 0)
                return false;
            // After a manual avio_seek, stale EOF and error flags are cleared and the demuxer
            // buffers flushed. Otherwise reads would keep failing from the old position.
            _formatContext->pb->eof_reached = 0;
            _formatContext->pb->error = 0;
            ffmpeg.avformat_flush(_formatContext);
            // Refreshes the stall timer so a slow seek is not mistaken for a lost connection.
            _lastPacketTimestamp = Stopwatch.GetTimestamp();
            return true;
        }

        /// <summary>
        /// Seek raw-data recording back to its start for playback of new recording. Backwards,
        /// no demuxer probe: the raw side car is video only and needs none.
        /// </summary>
        public unsafe bool SeekToStartRaw()
        {
            if (_formatContext == null || !_isFile || _formatContext->pb == null)
                return false;
            if (ffmpeg.avio_seek(_formatContext->pb, 0, 0 /* SEEK_SET */) < 0)
                return false;
            _formatContext->pb->eof_reached = 0;
            _formatContext->pb->error = 0;
            ffmpeg.avformat_flush(_formatContext);
            _lastPacketTimestamp = Stopwatch.GetTimestamp();
            return true;
        }

        /// <summary>
        /// Finds the first video and audio streams in the context.
        /// </summary>
        /// <param name="ctx">FFmpeg format context.</param>
        private unsafe void FindStreams(AVFormatContext* ctx)
        {
            for (int i = 0; i < (int)ctx->nb_streams; i++)
            {
                AVStream* st = ctx->streams[i];
                // Only the first stream of each type is taken. Video is taken only for cameras and
                // audio only when enabled.
                if (st->codecpar->codec_type == AVMediaType.AVMEDIA_TYPE_VIDEO && _videoStreamIndex == -1 && _config.Camera != null)
                    _videoStreamIndex = i;
                else if (st->codecpar->codec_type == AVMediaType.AVMEDIA_TYPE_AUDIO && _audioStreamIndex == -1 && _config.AudioEnabled)
                    _audioStreamIndex = i;
            }

        }
        public unsafe long FormatStartTime => _formatContext == null ? ffmpeg.AV_NOPTS_VALUE: _formatContext->start_time;
        public unsafe long VideoStreamStartTime
        {
            get
            {
                if (_videoStreamIndex != -1 && _formatContext != null)
                {
                    AVStream* st = _formatContext->streams[_videoStreamIndex];
                    if (st->start_time != ffmpeg.AV_NOPTS_VALUE)
                    {
                        return st->start_time;
                    }
                }
                // Returns 0 rather than AV_NOPTS_VALUE when no start time is known, so callers can
                // subtract it directly.
                return 0;
            }
        }

        public unsafe long AudioStreamStartTime
        {
            get
            {
                if (_audioStreamIndex != -1 && _formatContext != null)
                {
                    AVStream* st = _formatContext->streams[_audioStreamIndex];
                    if (st->start_time != ffmpeg.AV_NOPTS_VALUE)
                    {
                        return st->start_time;
                    }
                }
                return 0;
            }
        }

        public void Dispose()
        {
            using (_disposeLock.EnterScope())
            {
                if (_isDisposed)
                    return;

                // Frees the delegate pin. FFmpeg must no longer call the interrupt callback after
                // this point.
                if (_interruptCallbackHandle.IsAllocated)
                    _interruptCallbackHandle.Free();

                // Writer is freed by the owner (BufferPacket.Stop), or by PlayBack for playback packets
                pipe?.Stop();
                pipe = null;

                _isDisposed = true;
            }
            GC.SuppressFinalize(this);
        }


        /// <summary> 
        /// Signature of interrupt callback
        /// </summary> 
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public unsafe delegate int AvInterruptCb(void* ctx);
    }
}
