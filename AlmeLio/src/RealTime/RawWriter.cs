using AlmeLio.Objects;
using AlmeLio.Objects.Helpers;
using AlmeLio.Sources;
using AlmeLio.Sources.Audio;
using AlmeLio.Sources.Combined.FFAsync;
using AlmeLio.Utilities;
using FFmpeg.AutoGen;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;

namespace AlmeLio.RealTime
{
    /// <summary>
    /// Records a camera's packets as they arrive, without re-encoding. Writing starts with the
    /// buffered packets (the pre-record time) from the first video keyframe and goes on with new
    /// ones on a thread of its own until Close.
    /// </summary>
    public unsafe class RawWriter : RecorderBase
    {
        private readonly StreamController _controller;
        private readonly IMediaProvider _provider;
        private readonly ConcurrentQueue<RawBufferPacket> _incoming = new();
        private readonly bool _generatePts;
        private readonly Lock _writeLock = new();
        private AVPacket* _pkt;
        private int _inVideoIndex = -1;
        private int _inAudioIndex = -1;
        private AVRational _inVideoTimeBase;
        private AVRational _inAudioTimeBase;
        private bool _gotKeyFrame;
        private long _firstTimestamp = -1;
        private long _firstVideoDts = ffmpeg.AV_NOPTS_VALUE;
        private long _firstAudioDts = ffmpeg.AV_NOPTS_VALUE;
        private long _lastVideoDts = long.MinValue;
        private long _lastAudioDts = long.MinValue;
        private long _lastWrittenTimestamp;
        private volatile bool _stop;
        private Thread _thread;
        private bool _opened;
        private bool _closed;

        public bool Failed { get; private set; }

        public override bool IsRaw => true;

        public override int Duration => _firstTimestamp < 0 ? 0 : (int)Math.Round((_lastWrittenTimestamp - _firstTimestamp) / (double)Stopwatch.Frequency);

        public RawWriter(StreamController controller, Camera camera, bool generatePts, WriteRequest wr) : this(camera, generatePts, wr)
        {
            _controller = controller;
        }

        /// <summary>
        /// Recorder for a source that raises its packets itself; the file is opened from the
        /// source's streams at once.
        /// </summary>
        internal RawWriter(IMediaProvider provider, Camera camera, bool generatePts, WriteRequest wr) : this(camera, generatePts, wr)
        {
            _provider = provider;
            var source = provider as FFmpegBase;
            if (source == null)
                throw new ArgumentException("The source has no streams to record.");
            Open(source._videoStream, source._audioStream, source._audioCodecContext, source._ignoreAudio);
        }

        private RawWriter(Camera camera, bool generatePts, WriteRequest wr) : base(camera?.ObjectName, "Raw Writer")
        {
            _control = camera;
            _generatePts = generatePts;
            Filename = wr.Path;
            Tags = wr.Tags;
            if (wr.OpenedCallback != null)
                RecordingOpened += wr.OpenedCallback;
            if (wr.ClosedCallback != null)
                RecordingClosed += wr.ClosedCallback;
            if (wr.UpdateCallback != null)
                RecordingUpdated += wr.UpdateCallback;
        }

        /// <summary>
        /// Creates the file with a copy of each source stream and starts writing. Audio parameters
        /// come from the audio decoder when there is one, as they are complete only after
        /// decoding starts.
        /// </summary>
        public void Open(AVStream* videoStream, AVStream* audioStream, AVCodecContext* audioCodec, bool ignoreAudio)
        {
            using (_writeLock.EnterScope())
            {
                if (_opened || _closed)
                    throw new InvalidOperationException("The writer was already opened.");
                try
                {
                    AVFormatContext* ctx = null;
                    Throw("ALLOC_OUTPUT", ffmpeg.avformat_alloc_output_context2(&ctx, null, null, Filename));
                    _formatContext = ctx;

                    var contains = new List<string>();
                    if (videoStream != null)
                    {
                        _videoStream = ffmpeg.avformat_new_stream(ctx, null);
                        Throw("PARAMETERS", ffmpeg.avcodec_parameters_copy(_videoStream->codecpar, videoStream->codecpar));
                        _videoStream->codecpar->codec_tag = 0;
                        _videoStream->time_base = videoStream->time_base;
                        _videoStream->avg_frame_rate = videoStream->avg_frame_rate;
                        _inVideoIndex = videoStream->index;
                        _inVideoTimeBase = videoStream->time_base;
                        FrameSize = new Size(videoStream->codecpar->width, videoStream->codecpar->height);
                        contains.Add("video");
                    }
                    if (audioStream != null && !ignoreAudio)
                    {
                        _audioStream = ffmpeg.avformat_new_stream(ctx, null);
                        if (audioCodec != null)
                            Throw("PARAMETERS", ffmpeg.avcodec_parameters_from_context(_audioStream->codecpar, audioCodec));
                        else
                            Throw("PARAMETERS", ffmpeg.avcodec_parameters_copy(_audioStream->codecpar, audioStream->codecpar));
                        _audioStream->codecpar->codec_tag = 0;
                        _audioStream->time_base = audioStream->time_base;
                        _inAudioIndex = audioStream->index;
                        _inAudioTimeBase = audioStream->time_base;
                        contains.Add("audio");
                    }
                    if (contains.Count == 0)
                        throw new ApplicationException("No stream to record.");
                    MediaContains = string.Join(",", contains);
                    // Without video, recording starts at the first packet.
                    _gotKeyFrame = _videoStream == null;

                    if ((ctx->oformat->flags & ffmpeg.AVFMT_NOFILE) == 0)
                    {
                        AVIOContext* pb = null;
                        Throw("AVIO_OPEN", ffmpeg.avio_open(&pb, Filename, ffmpeg.AVIO_FLAG_WRITE));
                        ctx->pb = pb;
                    }
                    Throw("WRITE_HEADER", ffmpeg.avformat_write_header(ctx, null));
                    _pkt = ffmpeg.av_packet_alloc();
                    _opened = true;
                    CreatedDate = DateTime.UtcNow.Ticks;
                }
                catch
                {
                    Failed = true;
                    _closed = true;
                    base.Dispose();
                    throw;
                }
            }

            if (_provider != null)
            {
                // Packets already buffered first, then each new one as the source raises it.
                foreach (var e in _provider.RawBuffer.ToArray())
                    Enqueue(e.Packet, e.Level, e.TimeStamp);
                _provider.NewPacket += ProviderNewPacket;
            }

            _thread = new Thread(WriteLoop) { IsBackground = true, Name = "RawWriter " + Path.GetFileName(Filename) };
            _thread.Start();
            RaiseOpened();
        }

        private void ProviderNewPacket(object sender, NewPacketEventArgs e)
        {
            Enqueue(e.Packet, e.Level, e.TimeStamp);
        }

        /// <summary>
        /// Takes a reference of a source packet, which the source keeps and frees.
        /// </summary>
        private void Enqueue(nint packet, int level, long timestamp)
        {
            if (_stop || packet == IntPtr.Zero)
                return;
            var copy = ffmpeg.av_packet_alloc();
            if (ffmpeg.av_packet_ref(copy, (AVPacket*)packet) < 0)
            {
                ffmpeg.av_packet_free(&copy);
                return;
            }
            _incoming.Enqueue(new RawBufferPacket { Packet = copy, Level = level, TimeStamp = timestamp });
        }

        private void WriteLoop()
        {
            try
            {
                while (!_stop)
                {
                    if (!WriteAvailable())
                        Thread.Sleep(10);
                }
                // Whatever arrived before the stop is still written.
                WriteAvailable();
            }
            catch (Exception ex)
            {
                Failed = true;
                Logger.LogException(ex, _control, "RawWriter");
            }
        }

        /// <summary>
        /// Writes every packet waiting; false when there was none.
        /// </summary>
        private bool WriteAvailable()
        {
            bool any = false;
            // The controller's buffer hands over packets this writer then owns.
            var queue = _controller != null ? _controller.RawBuffer : _incoming;
            while (queue != null && queue.TryDequeue(out var rbp))
            {
                any = true;
                try
                {
                    if (!Failed)
                        WritePacket(rbp);
                }
                finally
                {
                    AVPacket* p = rbp.Packet;
                    ffmpeg.av_packet_free(&p);
                }
            }
            if (any)
                RaiseUpdated();
            return any;
        }

        private void WritePacket(RawBufferPacket rbp)
        {
            AVPacket* src = rbp.Packet;
            if (src == null)
                return;
            bool isVideo = src->stream_index == _inVideoIndex && _videoStream != null;
            bool isAudio = src->stream_index == _inAudioIndex && _audioStream != null;
            if (!isVideo && !isAudio)
                return;

            if (!_gotKeyFrame)
            {
                if (!isVideo || (src->flags & ffmpeg.AV_PKT_FLAG_KEY) == 0)
                    return;
                _gotKeyFrame = true;
            }
            if (_firstTimestamp < 0)
                _firstTimestamp = rbp.TimeStamp;

            using (_writeLock.EnterScope())
            {
                if (!_opened)
                    return;
                ffmpeg.av_packet_unref(_pkt);
                Throw("PACKET_REF", ffmpeg.av_packet_ref(_pkt, src));

                AVStream* outStream = isVideo ? _videoStream : _audioStream;
                AVRational inTb = isVideo ? _inVideoTimeBase : _inAudioTimeBase;
                if (_generatePts || _pkt->dts == ffmpeg.AV_NOPTS_VALUE && _pkt->pts == ffmpeg.AV_NOPTS_VALUE)
                {
                    // Arrival time in milliseconds stands in for the source timestamps.
                    long ms = (rbp.TimeStamp - _firstTimestamp) * 1000 / Stopwatch.Frequency;
                    _pkt->pts = _pkt->dts = ffmpeg.av_rescale_q(ms, msTimebase, outStream->time_base);
                    _pkt->duration = 0;
                }
                else
                {
                    if (_pkt->dts == ffmpeg.AV_NOPTS_VALUE)
                        _pkt->dts = _pkt->pts;
                    if (_pkt->pts == ffmpeg.AV_NOPTS_VALUE)
                        _pkt->pts = _pkt->dts;
                    // Both streams start at zero from their first packet.
                    ref long first = ref isVideo ? ref _firstVideoDts : ref _firstAudioDts;
                    if (first == ffmpeg.AV_NOPTS_VALUE)
                        first = _pkt->dts;
                    _pkt->pts -= first;
                    _pkt->dts -= first;
                    AdjustTimeStamps(_pkt, inTb, outStream->time_base);
                }

                // The muxer refuses timestamps that go backwards.
                ref long last = ref isVideo ? ref _lastVideoDts : ref _lastAudioDts;
                if (_pkt->dts <= last)
                {
                    long shift = last + 1 - _pkt->dts;
                    _pkt->dts += shift;
                    _pkt->pts = Math.Max(_pkt->pts + shift, _pkt->dts);
                }
                if (_pkt->pts < _pkt->dts)
                    _pkt->pts = _pkt->dts;
                last = _pkt->dts;

                _pkt->stream_index = outStream->index;
                _pkt->pos = -1;
                Throw("WRITE_FRAME", ffmpeg.av_interleaved_write_frame(_formatContext, _pkt));
            }

            _lastWrittenTimestamp = rbp.TimeStamp;
            if (isVideo)
                FramesWritten++;
            AddLevel(isVideo, rbp.Level);
        }

        /// <summary>
        /// Stops the writing thread, finishes the file and raises RecordingClosed. Later calls do
        /// nothing.
        /// </summary>
        public override void Close()
        {
            using (_writeLock.EnterScope())
            {
                if (_closed)
                    return;
                _closed = true;
            }

            if (_provider != null)
                _provider.NewPacket -= ProviderNewPacket;
            _stop = true;
            _thread?.Join(10000);

            bool wasOpen;
            using (_writeLock.EnterScope())
            {
                wasOpen = _opened;
                if (_opened)
                {
                    if (Log("WRITE_TRAILER", ffmpeg.av_write_trailer(_formatContext)))
                        Failed = true;
                    _opened = false;
                }
                while (_incoming.TryDequeue(out var rbp))
                {
                    AVPacket* p = rbp.Packet;
                    ffmpeg.av_packet_free(&p);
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
            base.Dispose(disposing);
        }
    }
}
