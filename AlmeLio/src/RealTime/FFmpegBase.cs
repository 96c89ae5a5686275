/*
 * Shared FFmpeg plumbing for the real-time readers and writers. It holds the native contexts,
 * frames, filter graph and timing fields that derived classes fill in, and it turns FFmpeg return
 * codes into messages, exceptions or log lines. SetStreamDictionary gathers input options into one
 * AVDictionary. It builds a fixed list, adds live-playlist entries, adds credentials to the URL by
 * scheme, then feeds that list and the user's option string through SetManualOptions, so later
 * entries replace earlier ones. Teardown runs through the Dispose(bool) override chain, with the
 * finalizer as a fallback. The helper base class supplies codec draining and packet timestamp
 * rescaling.
 */
using AlmeLio.Objects;
using AlmeLio.Server.WebRTC;
using AlmeLio.Sources;
using AlmeLio.Utilities;
using FFmpeg.AutoGen;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace AlmeLio.RealTime
{
    public unsafe abstract partial class FFmpegBase : FFmpegBaseHelpers, IDisposable
    {
        #region Constants

        /// <summary>
        /// One-millisecond time base (1/1000), used when rescaling timestamps to or from
        /// milliseconds.
        /// </summary>
        internal static AVRational msTimebase = new AVRational { num = 1, den = 1000 };
        /// <summary>
        /// Log still returns true for a code found in this list, but it writes nothing to the log.
        /// </summary>
        private static readonly int[] NOLOGCODES = new int[] { ffmpeg.EAGAIN, ffmpeg.AVERROR_EOF };
        #endregion

        #region Culture And Buffers

        /// <summary>
        /// Cdecl signature of an FFmpeg interrupt callback. A non-zero return asks a blocking
        /// FFmpeg call to give up, which is how GifWriter.InterruptCb, with the same shape, stops a
        /// stalled write.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public delegate int AvInterruptCb(void* ctx);

        internal AvInterruptCb _interruptCallback;
        internal IntPtr _interruptCallbackAddress;
        internal AVIOInterruptCB_callback_func _aviocb;

        internal AVFormatContext* _formatContext;
        internal AVPixelFormat srcFmt = AVPixelFormat.AV_PIX_FMT_NONE;
        public bool hasValidPTS = false;
        public bool needAudioStreamInfo = true;
        public bool needVideoStreamInfo = true;
        private bool _disposed = false;

        internal readonly Lock _lock = new Lock();

        internal AVFramePool _videoFramePool;

        internal AVInputFormat* _inputFormat;

        internal AVFrame* _audioFrame;
        internal AVFrame* _videoFrame;
        internal AVFrame* _hwFrame;

        internal AVCodec* _videoCodec;
        internal AVCodecContext* _videoCodecContext;

        internal AVCodecContext* _audioCodecContext;

        internal bool _sizeInited;

        internal nint _pConvertedFrameBuffer = 0;
        internal SwsContext* _pConvertContext = null;
        internal Size _finalSize = new Size();
        internal unsafe byte*[] audioChannels;
        internal int _threadCount = 1;
        internal bool _isM3U8 = false;
        internal double _ptsadjust;

        private AVPixelFormat _targetFormat = AVPixelFormat.AV_PIX_FMT_BGR24;

        internal AVHWDeviceType _hwtype = AVHWDeviceType.AV_HWDEVICE_TYPE_NONE;
        private const int AvCodecHwConfigMETHODHwDeviceCtx = 0x01;
        private AVCodecContext_get_format _getFormatCallback;
        internal GCHandle _convHandle;
        internal bool _useGpu = false;
        private AVPixelFormat _hwPixFmt;
        internal SwrContext* _swrContext;
        #endregion Culture And Buffers
        #region Current Tracking Stats
        internal long _firstTimestamp = 0;
        /// <summary>
        /// Holds a Stopwatch timestamp of the latest packet activity; GifWriter's interrupt check
        /// measures its timeout from this value.
        /// </summary>
        internal long _lastPacket;
        internal long _lastVideoFrame;
        internal long start;
        public event NewPacketEventHandler NewPacket;

        #endregion
        internal const int CodecFlagEmuEdge = 0x4000;

        internal int playSpeed = 0;
        internal int lastPlaySpeed = 0;
        internal string[] rtspModes = null;

        internal bool isFile = false;
        internal byte[] _audioBuffer;
        internal byte[] _convOut;

        #region Options
        internal IAgentControl _control;
        internal bool _generateThumbs;

        internal AVStream* _videoStream;
        internal AVStream* _audioStream;

        internal AVFilterGraph* _filterGraph;
        internal AVFilterContext* _sourceFilter;
        internal AVFilterContext* _sinkFilter;
        internal AVFilterInOut* _sinkInput;
        internal AVFilterInOut* _sourceOutput;
        internal string _currentFilterString = "";
        internal string _videoFilterString;
        string _currentInputArguments;
        public bool IsFullRange = false;
        public bool UseMemory = false;
        internal bool _ignoreAudio;
        internal volatile bool _starting = false;

        #endregion
        #region Control
        internal volatile bool _running = false;
        internal long _timeoutMicroSeconds;
        internal string _cookies;
        internal string _headers;
        internal string _userAgent;
        internal bool _lowDelay;
        internal string _options;
        internal string _overrideURL;
        internal bool _abort;
        internal bool _checkSleep;
        readonly string _objectName;
        internal ReasonToFinishPlaying _res = ReasonToFinishPlaying.Unknown;
        internal AutoResetEvent _clock;
        #endregion
        internal byte_ptrArray4 dstData;
        internal int_array4 dstLinesize;

        public string ClassType;

        private bool _initedHWFrame;
        private AVFrame* _filterFrame;
        private AVFrame* _filteredFrame;

        /// <summary>
        /// Builds a message prefixed with the method name from an FFmpeg return code. A
        /// non-negative code gives an empty string, which Throw and Log read as success. EAGAIN and
        /// -128 get fixed texts; any other negative code is looked up with av_strerror into a
        /// 1024-byte stack buffer.
        /// </summary>
        private string CheckError(string method, int code)
        {
            if (code < 0)
            {
                if (code == ffmpeg.AVERROR(ffmpeg.EAGAIN))
                {
                    return method + ": eagain";
                } else if (code == -128)
                {
                    return method + ": timed out";
                } else
                {
                    byte* buf = stackalloc byte[1024];
                    ffmpeg.av_strerror(code, buf, 1024);
                    string errstr = Marshal.PtrToStringAnsi((IntPtr)buf);
                    return method + ":" + errstr;
                }
            }
            return "";
        }
        /// <summary>
        /// Throws only for a negative code, with a message shaped as "code: ClassType:
        /// method:error" plus the detail, so a single call can guard any FFmpeg step whose failure
        /// should stop the caller.
        /// </summary>
        internal void Throw(string method, int code, string detail = "")
        {
            string err = CheckError(method, code);
            if (err != "")
            {
                throw new Exception($"{code}: {ClassType}: " + err + detail);
            }
        }
        /// <summary>
        /// Returns true for any negative code, so callers can branch on failure without throwing.
        /// </summary>
        internal bool Log(string method, int code)
        {
            string err = CheckError(method, code);
            if (err != "")
            {

                if (!NOLOGCODES.Contains(code))
                {
                    LogError(err);
                }
                return true;
            }
            return false;
        }

        internal void LogError(string err, bool sendToClients = false)
        {

            Logger.LogError(err, _control, sendToClients);
        }

        /// <summary>
        /// Values under 100 are taken as seconds and turned into milliseconds, then clamped to
        /// [min, max]. For example, 30 becomes 30000 and stays; 50 becomes 50000 and is clamped to
        /// 45000; 0 and negative inputs end at 1000.
        /// </summary>
        public static int ClampTimeout(int timeoutMilliseconds, int min = 1000, int max = 45000)
        {
            if (timeoutMilliseconds < 100)
            {
                timeoutMilliseconds *= 1000;
            }
            return Math.Min(max, Math.Max(min, timeoutMilliseconds));
        }
        /// <summary>
        /// Returns the dictionary that av_dict_set built, which may be a new allocation when
        /// options starts null, so callers must use the result rather than the pointer they passed.
        /// vss is rewritten in place when the scheme takes credentials.
        /// </summary>
        public AVDictionary* SetStreamDictionary(AVDictionary* options, string prefix, string username, string password, bool lowDelay, ref string vss, double maxBitrate = 0)
        {

            // The receive buffer is half the maximum bitrate, with a floor of 2097152 bytes. A
            // maxBitrate of 0 gives 2097152; a maxBitrate of 8000000 gives 4000000.
            int buffSize = (int)Math.Max(maxBitrate / 2.0, 2097152);

            List<string> manual = new List<string>() {
                "probesize=10485760", //10MB
                "analyzeduration=5000000", //5 secs
                "max_delay=10000000", //10 secs
                "overrun_nonfatal=1",
                "tcp_nodelay=1",
                "reorder_queue_size=16",
                "fifo_size=278876",
                "buffer_size=" + buffSize,
                "rw_timeout=" + _timeoutMicroSeconds,
                "timeout=" + _timeoutMicroSeconds,
                "stimeout=" + _timeoutMicroSeconds,
                "cookies=" + _cookies,
                "headers=" + _headers,
                "user_agent=" + _userAgent,
            };
            // These are added after the defaults, and av_dict_set replaces an existing key, so for
            // playlists probesize=32, analyzeduration=0 and max_delay=500000 win over the values
            // above.
            if (_isM3U8)
            {
                manual.AddRange(new string[] {
                    "probesize=32",
                    "analyzeduration=0",
                    "max_delay=500000",
                    "thread_queue_size=1024",
                    "seekable=0",
                    "http_persistent=1",
                    "http_multiple=1",
                    "ignore_io_errors=1",
                    "hls_flags=+delete_segments+append_list",
                    "hls_allow_cache=1",
                    "live_start_index=-3"
                });
            }
            // Starts true, is cleared for the HTTP and MMS schemes and for low-delay mode, and is
            // forced back to true for playlists below.
            _checkSleep = true;


            // Each listed scheme gets its credentials through AddAuth; only the HTTP and MMS group
            // also clears _checkSleep. Other prefixes leave the URL unchanged.
            switch (prefix)
            {
                case "https":
                case "http":
                case "mmsh":
                case "mms":
                    vss = vss.AddAuth(username, password);
                    _checkSleep = false;
                    break;
                case "rtsps":
                case "rtmps":
                    vss = vss.AddAuth(username, password);
                    break;
                case "rtsp":
                    vss = vss.AddAuth(username, password);
                    break;
                case "rtmp":
                    vss = vss.AddAuth(username, password);
                    break;
            }
            // Certificate checking follows the camera's validatecertificate setting. For a control
            // that is not a Camera the expression is not true, so tls_verify=0 is sent.
            manual.Add((_control as Camera)?.CameraObject.settings.validatecertificate == true ? "tls_verify=1" : "tls_verify=0");
            if (_lowDelay)
            {
                _checkSleep = false;
            }

            // Placed after the low-delay check, so a playlist keeps _checkSleep true even in
            // low-delay mode.
            if (_isM3U8)
            {
                _checkSleep = true;
            }
            // The user's option string is applied last, so any key it sets replaces the built-in
            // value.
            options = SetManualOptions(options, manual, prefix);
            options = SetManualOptions(options, _options, prefix);

            return options;
        }
        static readonly string[] NewLines = new string[] { "\n" };
        public AVDictionary* SetManualOptions(AVDictionary* options, string input, string prefix)
        {
            // Commas and CRLF both act as separators. "rtsp_transport=tcp, fflags=nobuffer"
            // becomes two entries, and the spaces are trimmed later, so a value cannot itself
            // contain a comma.
            input = input.Replace(",", "\n").Replace("\r\n", "\n");
            var l = input.Split(NewLines, StringSplitOptions.RemoveEmptyEntries).ToList();
            return SetManualOptions(options, l, prefix);
        }

        public AVDictionary* SetManualOptions(AVDictionary* options, List<string> opts, string prefix)
        {

            foreach (var o in opts)
            {
                if (string.IsNullOrEmpty(o))
                {
                    continue;
                }
                // Entries without '=' are skipped. The split is at the first '=', so "headers=a=b"
                // sets the key headers to "a=b".
                int eq = o.IndexOf('=');
                if (eq > -1)
                {
                    //Split string here, use the first portion we require by trimming starting spaces: 
                    string firstStr = o[..eq].Trim();
                    if (string.Equals(firstStr, "timeout", StringComparison.OrdinalIgnoreCase))
                    {
                        // For RTSP and RTMP schemes a user-supplied timeout is stored under
                        // stimeout instead. This also applies to the built-in "timeout=" entry,
                        // which ends up setting stimeout to the same value.
                        if (prefix == "rtsp" || prefix == "rtsps" || prefix == "rtmp" || prefix == "rtmps")
                        {
                            firstStr = "stimeout";
                        }
                    }
                    //Split string here, we check only the second portion as we start by trimming start spaces, and immediately check if the first portion has anything in it past the trim, we then follow through with our logic on what value for subsetStr that we want to save against: 
                    string subsetStr = o[(eq + 1)..].Trim();
                    // Entries with an empty key or value after trimming, such as "cookies=" when
                    // _cookies is empty, are dropped instead of being set.
                    if (!string.IsNullOrEmpty(firstStr) && !string.IsNullOrEmpty(subsetStr))
                    {
                        Logger.LogMessage("set " + firstStr + "=" + subsetStr, _control);
                        ffmpeg.av_dict_set(&options, firstStr, subsetStr, 0);
                    }
                }
            }
            return options;
        }
        /// <summary>
        /// Finalizer path: passes false to Dispose(bool) so overrides can tell they are not being
        /// called from Dispose().
        /// </summary>
        ~FFmpegBase()
        {
            Dispose(false);
        }
        /// <summary>
        /// Exceptions from Dispose(bool) are logged rather than rethrown, and finalization is
        /// suppressed either way, so the finalizer never repeats a teardown that failed part way.
        /// </summary>
        public virtual void Dispose()
        {
            try
            {
                Dispose(true);
            } catch (Exception e)
            {
                Logger.LogException(e, _control);
            }
            GC.SuppressFinalize(this);
        }
    }
    public abstract class FFmpegBaseHelpers
    {

        /// <summary>
        /// Puts the codec into draining mode by sending a null frame or packet, then pulls and
        /// discards pending output until an error, EOF or EAGAIN, and finally flushes internal
        /// buffers. Any exception is swallowed, so teardown can continue.
        /// </summary>
        protected static unsafe void DrainCodecForTeardown(AVCodecContext* ctx, bool isEncoder)
        {
            if (ctx == null)
            {
                return;
            }

            try
            {
                if (isEncoder)
                {
                    ffmpeg.avcodec_send_frame(ctx, null);
                    AVPacket* pkt = ffmpeg.av_packet_alloc();
                    try
                    {
                        // At most 64 outputs are pulled, which caps the work when a codec keeps
                        // producing data.
                        for (int i = 0; i < 64; i++)
                        {
                            int r = ffmpeg.avcodec_receive_packet(ctx, pkt);
                            ffmpeg.av_packet_unref(pkt);
                            if (r == ffmpeg.AVERROR_EOF || r == ffmpeg.AVERROR(ffmpeg.EAGAIN) || r < 0)
                            {
                                break;
                            }
                        }
                    } finally
                    {
                        ffmpeg.av_packet_free(&pkt);
                    }
                } else
                {
                    ffmpeg.avcodec_send_packet(ctx, null);
                    AVFrame* f = ffmpeg.av_frame_alloc();
                    try
                    {
                        for (int i = 0; i < 64; i++)
                        {
                            int r = ffmpeg.avcodec_receive_frame(ctx, f);
                            ffmpeg.av_frame_unref(f);
                            if (r == ffmpeg.AVERROR_EOF || r == ffmpeg.AVERROR(ffmpeg.EAGAIN) || r < 0)
                            {
                                break;
                            }
                        }
                    } finally
                    {
                        ffmpeg.av_frame_free(&f);
                    }
                }
                ffmpeg.avcodec_flush_buffers(ctx);
            } catch
            {
            }
        }

        /// <summary>
        /// Converts pts, dts and, when asked, duration from the codec time base to the stream time
        /// base, leaving AV_NOPTS_VALUE fields alone. For example, with a codec base of 1/25 and a
        /// stream base of 1/1000, pts 10 becomes 400.
        /// </summary>
        internal unsafe void AdjustTimeStamps(AVPacket* pkt, AVRational codecTimebase, AVRational streamTimebase, bool setDuration = true)
        {
            if (pkt->pts != ffmpeg.AV_NOPTS_VALUE)
            {
                pkt->pts = ffmpeg.av_rescale_q(pkt->pts, codecTimebase, streamTimebase);
            }
            if (pkt->dts != ffmpeg.AV_NOPTS_VALUE)
            {
                pkt->dts = ffmpeg.av_rescale_q(pkt->dts, codecTimebase, streamTimebase);
                if (pkt->pts != ffmpeg.AV_NOPTS_VALUE)
                {
                    // After rescaling, dts is capped at pts, because rounding could otherwise put
                    // decode time after presentation time.
                    pkt->dts = Math.Min(pkt->dts, pkt->pts);
                }
            }
            if (setDuration)
            {
                if (pkt->duration != ffmpeg.AV_NOPTS_VALUE)
                {
                    pkt->duration = ffmpeg.av_rescale_q(pkt->duration, codecTimebase, streamTimebase);
                }
            }
        }
    }
}
