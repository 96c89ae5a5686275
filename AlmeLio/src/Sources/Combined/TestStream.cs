/*
 * Checks whether an FFmpeg input opens and holds a video stream, reporting through Message: "OK"
 * when video is found, otherwise an error text or nothing. Start runs DoStart on the thread pool,
 * and any exception there is sent as a message before Cleanup disposes the object. DoStart builds
 * an option dictionary, opens the input, and for RTSP and RTMP prefixes retries with each
 * transport in rtspModes, then probes stream info. GenerateContext installs InterruptCb, which
 * makes blocking FFmpeg calls abort once the time since _lastPacket passes the timeout.
 */
using FFmpeg.AutoGen;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using IO = System.IO;
using AlmeLio.Utilities;
using AlmeLio.Sources.Video;
using AlmeLio.RealTime;
using Timer = System.Timers.Timer;

namespace AlmeLio.Sources.Combined
{

    /// <summary>
    /// Check FFMpeg string isvalid
    /// </summary>
    internal class TestStream : VideoBase
    {
        readonly string _username;
        readonly string _password;
        readonly string _url;

        public event MessageEventHandler Message;

        public TestStream(string url, string username, string password) : base("Test: " + url)
        {
            _username = username;
            _password = password;
            _url = url;
            
            var timeout = 15000;
            
            // The 15,000 ms timeout becomes 15,000,000 µs, the unit InterruptCb compares against.
            _timeoutMicroSeconds = timeout * 1000;
            // Fixed defaults: no user agent, no extra headers, no low-delay mode, one thread,
            // normal speed and no extra options.
            _userAgent = "";
            _headers = "";
            _lowDelay = false;
            _threadCount = 1;
            playSpeed = 1;
            _options = "";
        }

        public void Start()
        {
            // Not awaited, so Start returns at once and the result arrives only through Message.
            Task.Run(() =>
            {
                try
                {
                    DoStart();
                }
                catch (Exception ex)
                {
                    Message?.Invoke(this, new MessageEventArgs(ex.Message));
                    Cleanup();
                }
            }).ConfigureAwait(false);
        }

        public unsafe int InterruptCb(void* ctx)
        {

            var now = DateTime.UtcNow;
            // The elapsed time in microseconds; a tick is 100 ns, so 20,000,000 ticks give
            // 2,000,000 µs.
            var nowMicro = (now - _lastPacket).Ticks / 10;

            // Returning 1 makes FFmpeg abort the blocking call, and the reason is recorded as
            // DeviceLost.
            if (nowMicro > _timeoutMicroSeconds)
            {
                _res = ReasonToFinishPlaying.DeviceLost;
                _abort = true;
            }
            return _abort ? 1 : 0;
        }

        private unsafe void DoStart()
        {
            AVDictionary* d=null;
            var videosource = _url.Trim().Trim('"');
           
            int checkprefixlength = videosource.IndexOf(":", StringComparison.Ordinal);
            if (checkprefixlength < 1)
            {
                LogError("Invalid Media URL (" + videosource + ")- Configure the Source Type on the General tab", false);
                Message?.Invoke(this, new MessageEventArgs("Missing :"));
                return;
            }

            // When the URL contains ":@" and no Authorization header exists yet, a Basic header
            // built from the stored username and password is appended, with stray commas trimmed.
            if (videosource.IndexOf(":@")!=-1 && !_headers.Contains("authorization", StringComparison.InvariantCultureIgnoreCase))
            {
                string authenticationHeader = Extensions.ToBase64StringPooled(Encoding.UTF8.GetBytes(_username + ":" + _password));
                _headers = (_headers + ",Authorization: Basic " + authenticationHeader).Trim(',');
            }

            var prefix = videosource.ToLower().Substring(0, checkprefixlength);

            // Builds the options for this prefix and these credentials; videosource is passed by
            // ref, so the URL opened below can differ from the trimmed input.
            d = SetStreamDictionary(d, prefix, _username, _password, true, ref videosource, 0);

            int rtspAttempt = 0;
            
            // Each pass tries one transport from rtspModes; only RTSP and RTMP prefixes move on to
            // the next after a failure, and any other prefix reports the error at once.
            while (true)
            {
                // A fresh context is made for each attempt, because a failed one is freed in the
                // catch.
                AVFormatContext* ic = GenerateContext();
                ffmpeg.av_dict_set(&d, "rtsp_transport", rtspModes[rtspAttempt], 0);
                ffmpeg.av_dict_set(&d, "rtpflags", "send_bye", 0);
                try
                {
                    // FFmpeg's log output is captured around the open call and passed to Throw
                    // along with the result code.
                    FFmpegHelper.BeginErrorCapture();
                    int r;
                    string ffErrs;
                    try
                    {
                        r = ffmpeg.avformat_open_input(&ic, videosource, null, &d);
                    }
                    finally
                    {
                        ffErrs = FFmpegHelper.EndErrorCaptureSuffix();
                    }

                    Throw("OPEN_INPUT", r, ffErrs);
                    // Stored only after a successful open, after which the loop ends.
                    _formatContext = ic;
                    break;
                }
                catch (Exception ex)
                {
                    if (ic != null)
                    {
                        ffmpeg.avformat_free_context(ic);
                        _formatContext=null;
                    }
                    
                    if (isRTSP(prefix))
                    {
                        rtspAttempt++;
                        if (rtspAttempt < rtspModes.Length)
                        {
                            continue;
                        }
                    }
                    Message?.Invoke(this,new MessageEventArgs(ex.Message));
                    Cleanup();
                    return;
                }
                
            }
            // Reset so stream probing gets its own full timeout window.
            _lastPacket = DateTime.UtcNow;
            // A failure here throws outside the retry loop, and Start's handler reports it and
            // cleans up.
            Throw("FIND_STREAM_INFO", ffmpeg.avformat_find_stream_info(_formatContext, null), "");

            var vi = FindStream(AVMediaType.AVMEDIA_TYPE_VIDEO, true);
            // When there is no video stream, no message is sent and the object is only cleaned up.
            if (vi > -1)
            {
                Message?.Invoke(this, new MessageEventArgs("OK"));
            }

            Cleanup();
        }

        private bool isRTSP(string prefix)
        {
            // The comparison is case-sensitive, but DoStart lowercases the prefix first.
            if (prefix=="rtsp" || prefix=="rtsps" || prefix=="rtmp" || prefix=="rtmps")
            {
                return true;
            }
            return false;
        }

        private unsafe AVFormatContext* GenerateContext()
        {
            AVFormatContext* ic = ffmpeg.avformat_alloc_context();

            _lastPacket = DateTime.UtcNow;
            // The delegate and its pointer are kept in fields so the delegate stays reachable
            // while FFmpeg holds the function pointer.
            _interruptCallback = InterruptCb;

            _interruptCallbackAddress = Marshal.GetFunctionPointerForDelegate(_interruptCallback);
            _aviocb = new AVIOInterruptCB_callback_func
            {
                Pointer = _interruptCallbackAddress
            };

            (*ic).interrupt_callback.callback = _aviocb;
            (*ic).interrupt_callback.opaque = null;
            // Raises the timeout to at least 15 s and to at least the context's
            // max_analyze_duration; for example, a value of 5,000,000 µs becomes 15,000,000.
            _timeoutMicroSeconds = Math.Max(_timeoutMicroSeconds, 15000000);
            _timeoutMicroSeconds = Math.Max(_timeoutMicroSeconds, (long)(*ic).max_analyze_duration);
            
            return ic;
        }

        /// <summary>
        /// Disposes the object; both the end of DoStart and Start's error path come here.
        /// </summary>
        private void Cleanup()
        {
            Dispose();
        }
    }
}
