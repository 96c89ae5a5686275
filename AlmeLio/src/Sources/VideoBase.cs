using AlmeLio.Objects;
using AlmeLio.RealTime;
using AlmeLio.Sources.Audio;
using AlmeLio.Sources.Video;
using AlmeLio.Utilities;
using FFmpeg.AutoGen;
using System;
using System.Diagnostics;

namespace AlmeLio.Sources
{
    /// <summary>
    /// Base of the video sources that read through FFmpeg or deliver pictures of their own. It
    /// holds the frame rate limit (the camera's frame rate, or its record frame rate while it
    /// records), the reusable event arguments and the source events.
    /// </summary>
    public abstract class VideoBase : FFmpegBase
    {
        private readonly FrameThrottler _throttler;
        private long _lastThrottleCheck;

        internal readonly NewFrameEventArgs _newFrameEventArgs = new();
        internal readonly DataAvailableEventArgs _dataAvailableEventArgs = new();

        /// <summary>
        /// Sources time out on wall-clock time, unlike the writers.
        /// </summary>
        internal new DateTime _lastPacket;
        internal new DateTime _lastVideoFrame;

        /// <summary>
        /// Limit frames to the camera's record frame rate while it records.
        /// </summary>
        public bool UseRecordFrameRate { get; set; }

        public event NewFrameEventHandler NewFrame;
        public event Statics.ErrorHandler ErrorHandler;
        public event SourceFinishedEventHandler PlayingFinished;

        protected VideoBase(IAgentControl source, string name) : base(source?.ObjectName ?? name, name)
        {
            _control = source;
            rtspModes = ["tcp", "udp"];
            _throttler = new FrameThrottler(TargetFrameRate);
        }

        protected VideoBase(string name) : base(name, name)
        {
            rtspModes = ["tcp", "udp"];
            _throttler = new FrameThrottler(TargetFrameRate);
        }

        public bool IsRealFrame => true;

        public int AdjustedFrameRate => _throttler.ActualFrameRate;

        private int TargetFrameRate
        {
            get
            {
                if (_control is not Camera camera)
                    return Statics.StreamFPS;
                var settings = camera.CameraObject.settings;
                return UseRecordFrameRate && camera.Recording ? settings.maxframeraterecord : settings.maxframerate;
            }
        }

        /// <summary>
        /// True when a frame may go out now; the target rate follows the settings, checked once
        /// a second.
        /// </summary>
        public bool ShouldEmitFrame()
        {
            if (Stopwatch.GetTimestamp() > _lastThrottleCheck + Stopwatch.Frequency)
            {
                _lastThrottleCheck = Stopwatch.GetTimestamp();
                int target = TargetFrameRate;
                if (_throttler.TargetFrameRate != target)
                    _throttler.SetTargetFrameRate(target);
            }
            return _throttler.ShouldEmitFrame();
        }

        /// <summary>
        /// Index of the best stream of the type in the opened input, or -1; with select set it
        /// also becomes the stream that is read.
        /// </summary>
        internal unsafe int FindStream(AVMediaType type, bool select)
        {
            int index = ffmpeg.av_find_best_stream(_formatContext, type, -1, -1, null, 0);
            if (index >= 0 && select)
            {
                if (type == AVMediaType.AVMEDIA_TYPE_VIDEO)
                    _videoStream = _formatContext->streams[index];
                else if (type == AVMediaType.AVMEDIA_TYPE_AUDIO)
                    _audioStream = _formatContext->streams[index];
            }
            return index;
        }

        /// <summary>
        /// Replaces [TOKEN] in the URL with a token fetched for the camera.
        /// </summary>
        internal string Tokenise(string url)
        {
            return Tokenise(url, null, out _);
        }

        /// <summary>
        /// As Tokenise(url), reporting the fetched token; when none can be fetched the last one is
        /// used again.
        /// </summary>
        internal string Tokenise(string url, string lastToken, out string token)
        {
            token = null;
            if (string.IsNullOrEmpty(url) || !url.Contains("[TOKEN]", StringComparison.Ordinal))
                return url;
            try
            {
                var settings = (_control as Camera)?.CameraObject.settings;
                var tokeniser = new Tokeniser(url, settings?.login, settings?.password, settings?.validatecertificate ?? false);
                tokeniser.Populate().GetAwaiter().GetResult();
                token = tokeniser.Token;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, _control, "Tokenise");
            }
            return url.Replace("[TOKEN]", token ?? lastToken ?? "");
        }
    }
}
