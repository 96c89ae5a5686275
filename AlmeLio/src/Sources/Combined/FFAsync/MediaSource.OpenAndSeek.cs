using FFmpeg.AutoGen;
using AlmeLio.Utilities;
using System;
using System.Diagnostics;
using System.IO;

namespace AlmeLio.Sources.Combined.FFAsync
{
    public partial class MediaSource
    {
        /// <summary>
        /// Opens a recording or media file for playback. A file normally ends at its end, so that
        /// is the reason reported unless something else stops it; the configured start position
        /// is sought at once.
        /// </summary>
        private unsafe void ConfigureAndOpenFile(string source, string ext)
        {
            _isFile = true;
            Reason = ReasonToFinishPlaying.EndOfStreamReached;
            var path = source.Trim('"');
            if (!File.Exists(path))
                throw new ApplicationException("File not found");

            AVDictionary* options = null;
            OpenInput(path, null, &options);

            _openByteSize = _formatContext->pb != null ? Math.Max(0, ffmpeg.avio_size(_formatContext->pb)) : 0;
            _openDurationSeconds = _formatContext->duration > 0
                ? _formatContext->duration / (double)ffmpeg.AV_TIME_BASE
                : _config.DurationSeconds;
            _config.DurationSeconds = (long)_openDurationSeconds;

            if (_config.SeekTargetMS > 0)
                Seek(_config.SeekTargetMS / 1000d);
        }

        /// <summary>
        /// Connects to a camera or microphone URL or device. RTSP tries each transport of the
        /// search order until one opens; the one that did is kept in ConnectedTransport.
        /// </summary>
        private unsafe void ConfigureAndOpenURL(string url)
        {
            if (string.IsNullOrEmpty(url))
                throw new ApplicationException("No source configured");

            AVDictionary* options = _config.Camera != null ? ConfigureCameraInput(url) : ConfigureMicrophoneInput(url);

            int colon = url.IndexOf(':');
            string prefix = colon > 1 ? url.Substring(0, colon).ToLowerInvariant() : "";
            _httpSource = prefix is "http" or "https";
            if (!_isDevice && !_customIO)
            {
                double maxBitrate = 0;
                if (_config.Camera != null)
                    maxBitrate = _config.IsHDSource ? _config.Camera.CameraObject.settings.maxbitrateraw : _config.Camera.CameraObject.settings.maxbitrate;
                // Low delay (fflags nobuffer) would throw away the packets read while probing, and
                // a file has no delay to save.
                options = SetStreamDictionary(options, prefix, _username, _password, _config.LowDelay && !_config.IsFileSource, ref url, _config.IsPlayback, maxBitrate);
            }

            bool rtsp = prefix is "rtsp" or "rtsps";
            var modes = rtsp ? _rtspModes : new[] { "" };
            Exception last = null;
            foreach (var mode in modes)
            {
                if (_abort || _forceAbort)
                    break;
                AVDictionary* attempt = null;
                ffmpeg.av_dict_copy(&attempt, options, 0);
                if (mode != "")
                {
                    ffmpeg.av_dict_set(&attempt, "rtsp_transport", mode, 0);
                    ffmpeg.av_dict_set(&attempt, "rtpflags", "send_bye", 0);
                }
                try
                {
                    OpenInput(url, _inputFormat, &attempt);
                    ConnectedTransport = mode == "" ? prefix : mode;
                    last = null;
                    break;
                }
                catch (Exception ex)
                {
                    last = ex;
                    Logger.LogDebug($"Connect{(mode == "" ? "" : " (" + mode + ")")} failed: {ex.Message}", _control, "ConfigureAndOpenURL");
                }
                finally
                {
                    ffmpeg.av_dict_free(&attempt);
                }
            }
            ffmpeg.av_dict_free(&options);

            if (last != null)
            {
                // A connection the interrupt callback gave up on is a timeout.
                if (_abort && !_forceAbort)
                    Reason = ReasonToFinishPlaying.ConnectionTimeout;
                throw last;
            }
            if (_formatContext == null)
                throw new ApplicationException("Connect was aborted");
            _hasConnected = true;
        }

        /// <summary>
        /// Opens the input with the options, reads the stream information and picks the first
        /// video (cameras only) and audio (when enabled) streams.
        /// </summary>
        private unsafe void OpenInput(string url, AVInputFormat* format, AVDictionary** options)
        {
            AVFormatContext* ctx = GenerateContext();
            int ret;
            string errors;
            FFmpegHelper.BeginErrorCapture();
            try
            {
                ret = ffmpeg.avformat_open_input(&ctx, url, format, options);
            }
            finally
            {
                errors = FFmpegHelper.EndErrorCaptureSuffix();
            }
            if (ret < 0)
            {
                // avformat_open_input frees the context when it fails.
                throw new ApplicationException(FFmpegHelper.GetErrorMessage(ret) + errors);
            }

            ret = ffmpeg.avformat_find_stream_info(ctx, null);
            if (ret < 0)
            {
                ffmpeg.avformat_close_input(&ctx);
                throw new ApplicationException("Could not read the stream information: " + FFmpegHelper.GetErrorMessage(ret));
            }

            using (_formatContextLock.EnterScope())
            {
                _formatContext = ctx;
                _videoStreamIndex = -1;
                _audioStreamIndex = -1;
                FindStreams(ctx);
                VideoStream = _videoStreamIndex >= 0 ? ctx->streams[_videoStreamIndex] : null;
                AudioStream = _audioStreamIndex >= 0 && !_ignoreAudio ? ctx->streams[_audioStreamIndex] : null;
                if (AudioStream == null)
                    _audioStreamIndex = -1;
            }
            // Only a picture size the probe left unknown is taken from the first decoded frame
            // (which is then not shown: a file's only keyframe would be lost).
            NeedVideoStreamInfo = VideoStream != null && VideoStream->codecpar->width <= 0;
            NeedAudioStreamInfo = AudioStream != null;
            _lastPacketTimestamp = Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Moves a file to the keyframe at or before the time (seconds from its start).
        /// </summary>
        public unsafe bool Seek(double seconds)
        {
            using (_formatContextLock.EnterScope())
            {
                int index = SeekStreamIndex;
                if (_formatContext == null || index < 0)
                    return false;
                AVStream* stream = _formatContext->streams[index];
                long target = ffmpeg.av_rescale_q((long)(Math.Max(0, seconds) * ffmpeg.AV_TIME_BASE), AV_TIME_BASE_Q, stream->time_base);
                if (stream->start_time != ffmpeg.AV_NOPTS_VALUE)
                    target += stream->start_time;
                int ret = ffmpeg.avformat_seek_file(_formatContext, index, long.MinValue, target, target, 0);
                _lastPacketTimestamp = Stopwatch.GetTimestamp();
                return ret >= 0;
            }
        }

        /// <summary>
        /// Closes the input. Blocked network reads get the close grace time to fail on their own.
        /// </summary>
        public unsafe void Disconnect()
        {
            BeginCloseGrace();
            try
            {
                using (_formatContextLock.EnterScope())
                {
                    if (_formatContext != null)
                    {
                        var ctx = _formatContext;
                        _formatContext = null;
                        VideoStream = null;
                        AudioStream = null;
                        ffmpeg.avformat_close_input(&ctx);
                    }
                }
            }
            finally
            {
                EndCloseGrace();
            }
        }
    }
}
