/*
 * Encodes video into an animated GIF through FFmpeg, using the RGB8 pixel format and a codec time
 * base of 1/framerate. AddVideoStream opens the encoder through GetVideoCodec and
 * TryOpenVideoCodec, then creates the output stream with the codec's time base and extradata.
 * OpenVideo copies the codec parameters onto the stream. Close starts DoClose on a worker task,
 * which flushes the encoder under _writeLock, disposes the native state and signals
 * RecordingClosed for anyone waiting. InterruptCb lets FFmpeg abandon blocking I/O once no packet
 * activity has occurred for Timeout milliseconds.
 */
using FFmpeg.AutoGen;
using System;
using System.Diagnostics;
using System.Threading;
using AlmeLio.Objects;
using AlmeLio.Utilities;

namespace AlmeLio.RealTime
{
    unsafe class GifWriter : FFmpegBase
    {
        bool _closing;
        public string MediaContains { get; set; }
        public long FramesWritten { get; set; }
        readonly Lock _writeLock = new Lock();
        public readonly AutoResetEvent RecordingClosed = new AutoResetEvent(false);
        public int Timeout = 5000;

        AVPacket* _pkt;
        int _width;
        int _height;
        int _framerate;
        bool _opened;
        int _frameNumber;

        public GifWriter(IAgentControl io) : base(io.ObjectName, "Gif Writer")
        {
        }

        /// <summary>
        /// Elapsed milliseconds are (now - _lastPacket) * 1000 / Stopwatch.Frequency; for example,
        /// a 60000000-tick gap at a frequency of 10000000 is 6000 ms, which is over 5000, so it
        /// returns 1. Once _abort is set, every later call returns 1 straight away.
        /// </summary>
        public int InterruptCb(void* ctx)
        {
            if ((Stopwatch.GetTimestamp() - _lastPacket) * 1000 / Stopwatch.Frequency > Timeout || _abort)
            {
                if (!_abort)
                {
                    Logger.LogError("Writer Timeout");
                }
                Logger.LogError("Aborting Writer");
                _abort = true;
                return 1;
            }
            return 0;
        }

        public string Filename { get; set; }
        public bool Closed => !_opened;
        /// <summary>
        /// Returns at once and runs only the first time; callers that need the file finished should
        /// wait on RecordingClosed.
        /// </summary>
        public void Close()
        {
            if (_closing)
            {
                return;
            }
            _closing = true;
            System.Threading.Tasks.Task.Run(() =>
            {
                DoClose();
            });
        }

        void DoClose()
        {
            // Taking _writeLock keeps the flush and disposal from overlapping with any other
            // holder of the lock.
            using (_writeLock.EnterScope())
            {
                try
                {
                    if (_opened)
                    {
                        Flush();
                    }
                } catch (Exception e)
                {
                    Logger.LogException(e);
                }
                _opened = false;
                Dispose();
            }
            RecordingClosed.Set();

        }
        public void Free()
        {
            RecordingClosed?.Dispose();
        }
        protected override void Dispose(bool disposing)
        {
            if (_pkt != null)
            {
                // av_packet_free needs the address of a pointer variable, so a local copy is freed
                // and the field is then cleared so a second dispose skips it.
                AVPacket* p = _pkt;
                ffmpeg.av_packet_free(&p);
                _pkt = null;
            }
            base.Dispose(disposing);
        }

        void Flush()
        {
            if (_opened && _videoStream != null && _videoCodecContext != null)
            {
                // Refreshing the activity time gives the flush a full Timeout window before
                // InterruptCb aborts it.
                _lastPacket = Stopwatch.GetTimestamp();
                AVPacket* op = ffmpeg.av_packet_alloc();

                // A null frame puts the encoder into draining mode. The loop then writes each
                // remaining packet until receive or write returns an error, EAGAIN or EOF.
                int ret = ffmpeg.avcodec_send_frame(_videoCodecContext, null); // EOS
                while (ret >= 0)
                {
                    ret = ffmpeg.avcodec_receive_packet(_videoCodecContext, op);
                    if (ret == 0 && op->size > 0)
                    {
                        // Packets come out in the codec time base of 1/framerate and are rescaled
                        // to the stream's time base before being written.
                        AdjustTimeStamps(op, _videoCodecContext->time_base, _videoStream->time_base);
                        op->stream_index = _videoStream->index;
                        ret = ffmpeg.av_interleaved_write_frame(_formatContext, op);
                    }
                }
                ffmpeg.av_packet_unref(op);
                ffmpeg.av_packet_free(&op);
            }
        }

        void OpenVideo()
        {
            // This must run after the codec is opened and the stream exists, so the muxer sees the
            // final width, height, pixel format and extradata.
            ffmpeg.avcodec_parameters_from_context(_videoStream->codecpar, _videoCodecContext);
        }

        void GetVideoCodec(AVCodecID baseCodec)
        {
            _videoCodec = ffmpeg.avcodec_find_encoder(baseCodec);
            // Only a single attempt is made; failure raises an exception, so AddVideoStream never
            // continues with a null codec context.
            if (TryOpenVideoCodec(baseCodec, null))
            {
                Logger.LogMessage("Using CPU encoder");
                return;
            }
            throw new Exception("Failed opening any codec");
        }

        bool TryOpenVideoCodec(AVCodecID baseCodec, string encoder)
        {
            try
            {
                _videoCodecContext = ffmpeg.avcodec_alloc_context3(_videoCodec);
                ffmpeg.av_opt_set(_videoCodecContext->priv_data, "preset", "dither", 0);

                _videoCodecContext->codec_id = baseCodec;
                _videoCodecContext->codec_type = AVMediaType.AVMEDIA_TYPE_VIDEO;

                _videoCodecContext->width = _width;
                _videoCodecContext->height = _height;
                _videoCodecContext->time_base.num = 1;
                _videoCodecContext->time_base.den = _framerate;
                _videoCodecContext->pix_fmt = AVPixelFormat.AV_PIX_FMT_RGB8;

                // Containers that keep codec headers globally need the codec to emit them into
                // extradata instead of in-band.
                if ((_formatContext->oformat->flags & ffmpeg.AVFMT_GLOBALHEADER) == ffmpeg.AVFMT_GLOBALHEADER)
                {
                    _videoCodecContext->flags |= ffmpeg.AV_CODEC_FLAG_GLOBAL_HEADER;
                }

                // Throw turns a negative open result into an exception, which the catch below logs
                // before the context is freed and the method returns false.
                Throw("Open Codec", ffmpeg.avcodec_open2(_videoCodecContext, _videoCodec, null));

                return true;
            } catch (Exception e)
            {
                Logger.LogException(e);
            }
            fixed (AVCodecContext** c = &_videoCodecContext)
            {
                ffmpeg.avcodec_free_context(c);

            }
            _videoCodecContext = null;
            return false;
        }

        void AddVideoStream(AVCodecID codecId)
        {
            GetVideoCodec(codecId);

            _videoStream = ffmpeg.avformat_new_stream(_formatContext, null);

            if (_videoStream == null)
            {
                throw new Exception("Failed creating new video stream.");
            }
            // The stream starts with the codec's 1/framerate time base. The muxer may still change
            // it when the header is written, which is why Flush rescales every packet.
            _videoStream->time_base.num = _videoCodecContext->time_base.num;
            _videoStream->time_base.den = _videoCodecContext->time_base.den;
            if (_videoCodecContext->extradata_size > 0)
            {
                _videoStream->codecpar->extradata_size = _videoCodecContext->extradata_size;
                // The copy is allocated with AV_INPUT_BUFFER_PADDING_SIZE extra bytes, because
                // FFmpeg readers may read past the end of extradata.
                _videoStream->codecpar->extradata =
                    (byte*)ffmpeg.av_malloc((ulong)_videoCodecContext->extradata_size + ffmpeg.AV_INPUT_BUFFER_PADDING_SIZE);
                for (int i = 0; i < _videoCodecContext->extradata_size; i++)
                {
                    _videoStream->codecpar->extradata[i] = _videoCodecContext->extradata[i];
                }
            }
        }
    }
}
