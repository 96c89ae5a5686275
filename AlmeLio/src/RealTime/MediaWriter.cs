using AlmeLio.Objects;
using AlmeLio.Utilities;
using Emgu.CV;
using FFmpeg.AutoGen;
using NAudio.Wave;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;

namespace AlmeLio.RealTime
{
    /// <summary>
    /// Encodes YUV420P frames and 16-bit PCM audio into a file or a stream URL (recordings,
    /// timelapse, RTMP). Timestamps are Stopwatch ticks; the first one written is time zero. A
    /// timelapse spaces its frames evenly at the frame rate instead.
    /// </summary>
    public unsafe class MediaWriter : RecorderBase
    {
        /// <summary>
        /// False for a stream URL (no file to measure, low-latency encoding).
        /// </summary>
        public bool IsFile { get; set; } = true;

        /// <summary>
        /// Container name (for example "flv"); empty picks it from the file extension.
        /// </summary>
        public string UseContainer { get; set; }

        /// <summary>
        /// Encoder full name from the encoder list; a hardware encoder is tried first and the
        /// software one used when it cannot be opened.
        /// </summary>
        public string HWEncoder { get; set; }

        /// <summary>
        /// Format of the PCM given to WriteAudio; Statics.OutFormat when not set.
        /// </summary>
        public WaveFormat SourceFormat { get; set; }

        public int Timeout = 15000;

        private readonly Lock _writeLock = new();
        private bool _opened;
        private bool _closed;
        private int _width;
        private int _height;
        private int _framerate = 1;
        private long _startTimestamp = -1;
        private long _lastVideoPts = -1;
        private long _audioSamples = -1;
        private int _audioFrameSize;
        private int _audioSampleRate;
        private AVAudioFifo* _fifo;
        private AVPacket* _pkt;
        private SwsContext* _frameScaler;
        private Size _scalerSize;
        private int _scalerChannels;

        public MediaWriter(IAgentControl io, bool isFile) : base(io?.ObjectName, "Media Writer")
        {
            _control = io;
            IsFile = isFile;
        }

        public MediaWriter(string type, string name) : base(name, type)
        {
        }

        public override bool IsRaw => false;

        public override int Duration
        {
            get
            {
                if (IsTimelapse)
                    return (int)(FramesWritten / _framerate);
                double video = _lastVideoPts / 1000d;
                double audio = _audioSampleRate > 0 && _audioSamples > 0 ? _audioSamples / (double)_audioSampleRate : 0;
                return (int)Math.Round(Math.Max(0, Math.Max(video, audio)));
            }
        }

        public override int DisplayDuration => IsTimelapse ? (int)((DateTime.UtcNow.Ticks - CreatedDate) / TimeSpan.TicksPerSecond) : Duration;

        /// <summary>
        /// FFmpeg interrupt callback: aborts blocking output when nothing was written for Timeout
        /// ms, or once aborted.
        /// </summary>
        public int InterruptCb(void* ctx)
        {
            if ((Stopwatch.GetTimestamp() - _lastPacket) * 1000 / Stopwatch.Frequency > Timeout || _abort)
            {
                if (!_abort)
                    Logger.LogError("Writer Timeout", _control);
                _abort = true;
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Creates the output with a video stream (unless videoCodec is NONE) and an audio stream
        /// (unless audioCodec is NONE). Quality is 1 to 10 (higher is better) or, above 10, a CRF
        /// value.
        /// </summary>
        public void Open(string filename, int width, int height, AVCodecID videoCodec, int framerate, AVCodecID audioCodec, int quality)
        {
            using (_writeLock.EnterScope())
            {
                if (_opened || _closed)
                    throw new InvalidOperationException("The writer was already opened.");

                Filename = filename;
                CreatedDate = DateTime.UtcNow.Ticks;
                // Encoders need even sizes.
                _width = width + (width & 1);
                _height = height + (height & 1);
                _framerate = Math.Max(1, framerate);
                _lastPacket = Stopwatch.GetTimestamp();

                try
                {
                    AVFormatContext* ctx = null;
                    Throw("ALLOC_OUTPUT", ffmpeg.avformat_alloc_output_context2(&ctx, null, string.IsNullOrEmpty(UseContainer) ? null : UseContainer, filename));
                    _formatContext = ctx;

                    _interruptCallback = InterruptCb;
                    _interruptCallbackAddress = Marshal.GetFunctionPointerForDelegate(_interruptCallback);
                    _aviocb = new AVIOInterruptCB_callback_func { Pointer = _interruptCallbackAddress };
                    ctx->interrupt_callback.callback = _aviocb;
                    ctx->interrupt_callback.opaque = null;

                    var contains = new List<string>();
                    if (videoCodec != AVCodecID.AV_CODEC_ID_NONE)
                    {
                        AddVideoStream(videoCodec, quality);
                        contains.Add("video");
                        FrameSize = new Size(_width, _height);
                    }
                    if (audioCodec != AVCodecID.AV_CODEC_ID_NONE)
                    {
                        AddAudioStream(audioCodec);
                        contains.Add("audio");
                    }
                    if (contains.Count == 0)
                        throw new ApplicationException("No stream to write.");
                    MediaContains = string.Join(",", contains);

                    if ((ctx->oformat->flags & ffmpeg.AVFMT_NOFILE) == 0)
                    {
                        AVIOContext* pb = null;
                        Throw("AVIO_OPEN", ffmpeg.avio_open2(&pb, filename, ffmpeg.AVIO_FLAG_WRITE, &ctx->interrupt_callback, null));
                        ctx->pb = pb;
                    }

                    Throw("WRITE_HEADER", ffmpeg.avformat_write_header(ctx, null));
                    _pkt = ffmpeg.av_packet_alloc();
                    _opened = true;
                }
                catch
                {
                    _closed = true;
                    base.Dispose();
                    throw;
                }
            }
            RaiseOpened();
        }

        /// <summary>
        /// Encodes one frame (YUV420P, or BGR with three channels), scaled to the writer size.
        /// Returns false when the frame could not be written.
        /// </summary>
        public bool WriteFrame(Mat frame, int level, long timestamp)
        {
            using (_writeLock.EnterScope())
            {
                if (!_opened || _closed || _videoCodecContext == null || frame == null || frame.IsEmpty)
                    return false;
                try
                {
                    if (_startTimestamp < 0)
                        _startTimestamp = timestamp;

                    long pts = IsTimelapse
                        ? FramesWritten * 1000 / _framerate
                        : (timestamp - _startTimestamp) * 1000 / Stopwatch.Frequency;
                    // Frames arriving within the same millisecond still need rising timestamps.
                    if (pts <= _lastVideoPts)
                        pts = _lastVideoPts + 1;

                    Throw("MAKE_WRITABLE", ffmpeg.av_frame_make_writable(_videoFrame));
                    ScaleInto(frame, _videoFrame);
                    _videoFrame->pts = pts;
                    EncodeAndWrite(_videoCodecContext, _videoStream, _videoFrame);

                    _lastVideoPts = pts;
                    FramesWritten++;
                    AddLevel(true, level);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, _control, "WriteFrame");
                    return false;
                }
            }
            RaiseUpdated();
            return true;
        }

        /// <summary>
        /// Queues 16-bit interleaved PCM in SourceFormat and encodes every whole codec frame. A
        /// negative level is not recorded.
        /// </summary>
        public bool WriteAudio(byte[] data, int length, long timestamp, int level)
        {
            using (_writeLock.EnterScope())
            {
                if (!_opened || _closed || _audioCodecContext == null || data == null || length <= 0)
                    return false;
                try
                {
                    var src = SourceFormat ?? Statics.OutFormat;
                    if (_startTimestamp < 0)
                        _startTimestamp = timestamp;

                    int inSamples = length / (2 * src.Channels);
                    var c = _audioCodecContext;
                    int maxOut = (int)ffmpeg.av_rescale_rnd(ffmpeg.swr_get_delay(_swrContext, src.SampleRate) + inSamples, c->sample_rate, src.SampleRate, AVRounding.AV_ROUND_UP);
                    byte** outData = null;
                    int outLinesize;
                    Throw("SAMPLES_ALLOC", ffmpeg.av_samples_alloc_array_and_samples(&outData, &outLinesize, c->ch_layout.nb_channels, Math.Max(1, maxOut), c->sample_fmt, 0));
                    try
                    {
                        int converted;
                        fixed (byte* p = data)
                        {
                            byte* input = p;
                            converted = ffmpeg.swr_convert(_swrContext, outData, maxOut, &input, inSamples);
                        }
                        Throw("SWR_CONVERT", converted);
                        if (converted > 0)
                            ffmpeg.av_audio_fifo_write(_fifo, (void**)outData, converted);
                    }
                    finally
                    {
                        ffmpeg.av_freep(&outData[0]);
                        ffmpeg.av_freep(&outData);
                    }

                    // The sample clock follows the given timestamps; it is moved only when it has
                    // drifted more than half a second from them.
                    long expected = (timestamp - _startTimestamp) * c->sample_rate / Stopwatch.Frequency;
                    int queued = ffmpeg.av_audio_fifo_size(_fifo);
                    if (_audioSamples < 0 || Math.Abs(expected - (_audioSamples + queued)) > c->sample_rate / 2)
                        _audioSamples = Math.Max(_audioSamples, expected - queued);
                    _audioSamples = Math.Max(0, _audioSamples);

                    while (ffmpeg.av_audio_fifo_size(_fifo) >= _audioFrameSize)
                    {
                        Throw("MAKE_WRITABLE", ffmpeg.av_frame_make_writable(_audioFrame));
                        ffmpeg.av_audio_fifo_read(_fifo, (void**)&_audioFrame->data, _audioFrameSize);
                        _audioFrame->nb_samples = _audioFrameSize;
                        _audioFrame->pts = _audioSamples;
                        _audioSamples += _audioFrameSize;
                        EncodeAndWrite(_audioCodecContext, _audioStream, _audioFrame);
                        FramesWritten++;
                    }
                    AddLevel(false, level);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, _control, "WriteAudio");
                    return false;
                }
            }
            RaiseUpdated();
            return true;
        }

        /// <summary>
        /// Drains the encoders, finishes the file and raises RecordingClosed. Later calls do
        /// nothing.
        /// </summary>
        public override void Close()
        {
            bool wasOpen;
            using (_writeLock.EnterScope())
            {
                if (_closed)
                    return;
                _closed = true;
                wasOpen = _opened;
                if (_opened)
                {
                    try
                    {
                        if (_videoCodecContext != null)
                            EncodeAndWrite(_videoCodecContext, _videoStream, null);
                        if (_audioCodecContext != null)
                            EncodeAndWrite(_audioCodecContext, _audioStream, null);
                        Log("WRITE_TRAILER", ffmpeg.av_write_trailer(_formatContext));
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex, _control, "Close");
                    }
                    _opened = false;
                }
                base.Dispose();
            }
            if (wasOpen)
                RaiseClosed();
        }

        public override void Dispose()
        {
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (_pkt != null)
            {
                var p = _pkt;
                ffmpeg.av_packet_free(&p);
                _pkt = null;
            }
            if (_fifo != null)
            {
                ffmpeg.av_audio_fifo_free(_fifo);
                _fifo = null;
            }
            if (_frameScaler != null)
            {
                ffmpeg.sws_freeContext(_frameScaler);
                _frameScaler = null;
            }
            base.Dispose(disposing);
        }

        private void EncodeAndWrite(AVCodecContext* c, AVStream* stream, AVFrame* frame)
        {
            int ret = ffmpeg.avcodec_send_frame(c, frame);
            if (ret == ffmpeg.AVERROR_EOF)
                return;
            Throw("SEND_FRAME", ret);
            while (true)
            {
                ret = ffmpeg.avcodec_receive_packet(c, _pkt);
                if (ret == ffmpeg.AVERROR(ffmpeg.EAGAIN) || ret == ffmpeg.AVERROR_EOF)
                    break;
                Throw("RECEIVE_PACKET", ret);
                AdjustTimeStamps(_pkt, c->time_base, stream->time_base);
                _pkt->stream_index = stream->index;
                _lastPacket = Stopwatch.GetTimestamp();
                Throw("WRITE_FRAME", ffmpeg.av_interleaved_write_frame(_formatContext, _pkt));
            }
        }

        private void ScaleInto(Mat frame, AVFrame* target)
        {
            Size size = YUVTools.Processing.RealSize(frame);
            int channels = frame.NumberOfChannels;
            if (_frameScaler == null || size != _scalerSize || channels != _scalerChannels)
            {
                if (_frameScaler != null)
                    ffmpeg.sws_freeContext(_frameScaler);
                var format = channels == 3 ? AVPixelFormat.AV_PIX_FMT_BGR24 : AVPixelFormat.AV_PIX_FMT_YUV420P;
                _frameScaler = Imaging.Decoder.CreateScaler(size.Width, size.Height, format, channels == 3,
                    _width, _height, (AVPixelFormat)target->format, false, ffmpeg.SWS_BILINEAR);
                _scalerSize = size;
                _scalerChannels = channels;
            }

            var data = new byte_ptrArray4();
            var linesize = new int_array4();
            byte* p = (byte*)frame.DataPointer;
            int step = frame.Step;
            data[0] = p;
            linesize[0] = step;
            if (channels == 1)
            {
                // Packed YUV420P: the luma plane, then U and V at half stride and half height.
                data[1] = p + step * size.Height;
                data[2] = data[1] + step / 2 * (size.Height / 2);
                linesize[1] = linesize[2] = step / 2;
            }
            ffmpeg.sws_scale(_frameScaler, data, linesize, 0, size.Height, target->data, target->linesize);
        }

        private AVCodec* FindVideoEncoder(AVCodecID codecId, out bool hardware)
        {
            hardware = false;
            if (!string.IsNullOrEmpty(HWEncoder))
            {
                var info = EncoderInfo.FindEncoder(HWEncoder);
                if (info.SoftwareCodec == codecId && !string.IsNullOrEmpty(info.HWName))
                {
                    var hw = ffmpeg.avcodec_find_encoder_by_name(info.HWName);
                    if (hw != null)
                    {
                        hardware = true;
                        return hw;
                    }
                }
            }
            return SoftwareEncoder(codecId);
        }

        private static AVCodec* SoftwareEncoder(AVCodecID codecId)
        {
            string name = codecId switch
            {
                AVCodecID.AV_CODEC_ID_H264 => FFmpegHelpers.FindFFmpegBase.SoftwareH264Encoder,
                AVCodecID.AV_CODEC_ID_HEVC => FFmpegHelpers.FindFFmpegBase.SoftwareHEVCEncoder,
                _ => ""
            };
            AVCodec* codec = string.IsNullOrEmpty(name) ? null : ffmpeg.avcodec_find_encoder_by_name(name);
            return codec != null ? codec : ffmpeg.avcodec_find_encoder(codecId);
        }

        private void AddVideoStream(AVCodecID codecId, int quality)
        {
            AVCodec* codec = FindVideoEncoder(codecId, out bool hardware);
            if (codec == null)
                throw new ApplicationException("No encoder available for " + codecId);

            if (!TryOpenVideoCodec(codec, quality))
            {
                if (!hardware)
                    throw new ApplicationException("Failed opening encoder " + Marshal.PtrToStringAnsi((IntPtr)codec->name));
                Logger.LogMessage("Hardware encoder failed, using software", _control);
                codec = SoftwareEncoder(codecId);
                if (codec == null || !TryOpenVideoCodec(codec, quality))
                    throw new ApplicationException("Failed opening any encoder for " + codecId);
            }

            _videoStream = ffmpeg.avformat_new_stream(_formatContext, null);
            if (_videoStream == null)
                throw new ApplicationException("Failed creating new video stream.");
            _videoStream->time_base = _videoCodecContext->time_base;
            _videoStream->avg_frame_rate = _videoCodecContext->framerate;
            Throw("PARAMETERS", ffmpeg.avcodec_parameters_from_context(_videoStream->codecpar, _videoCodecContext));

            _videoFrame = ffmpeg.av_frame_alloc();
            _videoFrame->format = (int)_videoCodecContext->pix_fmt;
            _videoFrame->width = _width;
            _videoFrame->height = _height;
            Throw("FRAME_BUFFER", ffmpeg.av_frame_get_buffer(_videoFrame, 0));
        }

        private bool TryOpenVideoCodec(AVCodec* codec, int quality)
        {
            AVCodecContext* c = ffmpeg.avcodec_alloc_context3(codec);
            c->codec_type = AVMediaType.AVMEDIA_TYPE_VIDEO;
            c->codec_id = codec->id;
            c->width = _width;
            c->height = _height;
            // Timestamps are in milliseconds, which suits frames arriving at an uneven rate.
            c->time_base = new AVRational { num = 1, den = 1000 };
            c->framerate = new AVRational { num = _framerate, den = 1 };
            c->gop_size = _framerate * 2;
            c->max_b_frames = 0;
            c->pix_fmt = AVPixelFormat.AV_PIX_FMT_YUV420P;
            if (codec->pix_fmts != null)
            {
                var first = codec->pix_fmts[0];
                bool yuv420 = false;
                for (var f = codec->pix_fmts; *f != AVPixelFormat.AV_PIX_FMT_NONE; f++)
                    yuv420 |= *f == AVPixelFormat.AV_PIX_FMT_YUV420P;
                if (!yuv420)
                    c->pix_fmt = first;
            }
            if ((_formatContext->oformat->flags & ffmpeg.AVFMT_GLOBALHEADER) != 0)
                c->flags |= ffmpeg.AV_CODEC_FLAG_GLOBAL_HEADER;

            // Quality 1..10 maps onto CRF 34..16; 0 takes the encoders' usual 23.
            int crf = quality > 10 ? quality : quality <= 0 ? 23 : 36 - quality * 2;
            string name = Marshal.PtrToStringAnsi((IntPtr)codec->name) ?? "";
            if (name.StartsWith("libx26") || name.StartsWith("libvpx") || name == "libsvtav1" || name == "libaom-av1")
            {
                ffmpeg.av_opt_set(c->priv_data, "crf", crf.ToString(), 0);
                if (name.StartsWith("libx26"))
                    ffmpeg.av_opt_set(c->priv_data, "preset", "veryfast", 0);
                if (!IsFile && name == "libx264")
                    ffmpeg.av_opt_set(c->priv_data, "tune", "zerolatency", 0);
            }
            else
            {
                // Other encoders get a bitrate: from 0.08 bits per pixel at CRF 34 to about 0.3 at
                // CRF 16.
                double bpp = 0.08 * Math.Pow(2, (34 - Math.Clamp(crf, 16, 40)) / 9.0);
                c->bit_rate = (long)(_width * (long)_height * _framerate * bpp);
            }

            if (ffmpeg.avcodec_open2(c, codec, null) < 0)
            {
                ffmpeg.avcodec_free_context(&c);
                return false;
            }
            _videoCodecContext = c;
            return true;
        }

        private void AddAudioStream(AVCodecID codecId)
        {
            var src = SourceFormat ?? Statics.OutFormat;
            AVCodec* codec = ffmpeg.avcodec_find_encoder(codecId);
            if (codec == null)
                throw new ApplicationException("No encoder available for " + codecId);

            AVCodecContext* c = ffmpeg.avcodec_alloc_context3(codec);
            _audioCodecContext = c;
            c->codec_type = AVMediaType.AVMEDIA_TYPE_AUDIO;
            c->sample_rate = src.SampleRate;
            ffmpeg.av_channel_layout_default(&c->ch_layout, src.Channels);
            c->sample_fmt = codec->sample_fmts != null ? codec->sample_fmts[0] : AVSampleFormat.AV_SAMPLE_FMT_FLTP;
            c->bit_rate = 32000L * src.Channels;
            c->time_base = new AVRational { num = 1, den = src.SampleRate };
            c->strict_std_compliance = ffmpeg.FF_COMPLIANCE_EXPERIMENTAL;
            if ((_formatContext->oformat->flags & ffmpeg.AVFMT_GLOBALHEADER) != 0)
                c->flags |= ffmpeg.AV_CODEC_FLAG_GLOBAL_HEADER;
            Throw("OPEN_AUDIO_CODEC", ffmpeg.avcodec_open2(c, codec, null));
            _audioSampleRate = c->sample_rate;

            _audioStream = ffmpeg.avformat_new_stream(_formatContext, null);
            if (_audioStream == null)
                throw new ApplicationException("Failed creating new audio stream.");
            _audioStream->time_base = c->time_base;
            Throw("PARAMETERS", ffmpeg.avcodec_parameters_from_context(_audioStream->codecpar, c));

            AVChannelLayout inLayout = default;
            ffmpeg.av_channel_layout_default(&inLayout, src.Channels);
            SwrContext* swr = null;
            Throw("SWR_ALLOC", ffmpeg.swr_alloc_set_opts2(&swr, &c->ch_layout, c->sample_fmt, c->sample_rate,
                &inLayout, AVSampleFormat.AV_SAMPLE_FMT_S16, src.SampleRate, 0, null));
            _swrContext = swr;
            Throw("SWR_INIT", ffmpeg.swr_init(swr));

            _audioFrame = AllocAudioFrame(c, true);
            _audioFrameSize = _audioFrame->nb_samples;
            _fifo = ffmpeg.av_audio_fifo_alloc(c->sample_fmt, c->ch_layout.nb_channels, _audioFrameSize * 4);
        }
    }
}
