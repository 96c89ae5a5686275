/*
 * Encodes a sequence of YUV420P frames into a file with a single video stream through FFmpeg, with
 * the container taken from the filename and the codec chosen by the caller: GIF, WebP, H.264, or
 * any encoder FFmpeg finds by ID. Open must come first. It allocates the output context, installs
 * the interrupt callback, builds the encoder through AddVideoStream, allocates one reusable frame
 * and writes the header. WriteFrame scales each input into that frame, stamps it on a millisecond
 * clock advanced by each frame's delay, and hands every ready packet to the muxer. Close runs
 * DoClose on a worker task, which flushes, writes the trailer, disposes and signals
 * RecordingClosed; Open, WriteFrame and DoClose share _writeLock.
 */
using FFmpeg.AutoGen;
using System.Diagnostics;
using AlmeLio.RealTime;
using Logger = AlmeLio.Utilities.Logger;


namespace AlmeLio;

// Video-only writer for animated GIF/WebP output, with an H.264 option.

    internal class AnimationWriter : FFmpegBase
    {
        /// <summary>
        /// Set by the first Close call. It makes later Close calls do nothing and makes WriteFrame
        /// return without encoding.
        /// </summary>
        bool _closing;
        /// <summary>
        /// Packet reused for every receive in WriteFrame. It is allocated at the end of a
        /// successful Open and freed in Dispose; Flush allocates its own packet.
        /// </summary>
        unsafe AVPacket* _pkt;
        /// <summary>
        /// Encoder and frame dimensions, rounded up to even values by Open.
        /// </summary>
        int _width, _height;
        /// <summary>
        /// Presentation time for the next frame in the codec's 1/1000 time base, equal to the sum
        /// of all clamped delays written so far.
        /// </summary>
        long _nextPtsMs;
        /// <summary>
        /// Incremented once per WriteFrame call that gets past sending and draining, not once per
        /// packet the muxer receives.
        /// </summary>
        public long FramesWritten { get; set; }
        /// <summary>
        /// Set when opening, writing the trailer or disposing fails. It is never cleared on this
        /// instance.
        /// </summary>
        public bool Failed { get; private set; }

        // True if the linked FFmpeg ships the libwebp_anim encoder or a generic WebP encoder.
        private static bool? _webpSupported;
        /// <summary>
        /// Probed once and cached in _webpSupported, so later reads don't query FFmpeg again.
        /// </summary>
        public static unsafe bool WebPSupported
        {
            get
            {
                _webpSupported ??= ffmpeg.avcodec_find_encoder_by_name("libwebp_anim") != null
                                   || ffmpeg.avcodec_find_encoder(AVCodecID.AV_CODEC_ID_WEBP) != null;
                return _webpSupported.Value;
            }
        }

        // True if an H.264 encoder is available.
        private static bool? _h264Supported;
        public static bool H264Supported
        {
            get
            {
                // Cached after the first read, like WebPSupported; it compares the configured
                // software H.264 encoder name rather than probing FFmpeg.
                _h264Supported ??= FFmpegHelpers.FindFFmpegBase.SoftwareH264Encoder != "";
                return _h264Supported.Value;
            }
        }

        /// <summary>
        /// Serializes Open, WriteFrame and DoClose, so a close can't free the contexts while a
        /// frame is mid-encode.
        /// </summary>
        readonly Lock _writeLock = new();
        /// <summary>
        /// Set by DoClose only after flush, trailer and disposal are done. Close returns at once,
        /// so callers that need the finished file wait on this.
        /// </summary>
        public readonly AutoResetEvent RecordingClosed = new AutoResetEvent(false);
        /// <summary>
        /// Milliseconds allowed since the last packet or Open before InterruptCb aborts blocking
        /// FFmpeg I/O.
        /// </summary>
        public int Timeout = 15000;
        public AnimationWriter(string name) : base(name,"Animation Writer") { }

        /// <summary>
        /// True only between a successful Open and DoClose; Flush, the trailer and WriteFrame all
        /// check it.
        /// </summary>
        private bool _opened;
        
        /// <summary>
        /// FFmpeg polls this during blocking I/O, and a return of 1 aborts that call. Elapsed time
        /// comes from Stopwatch ticks. For example, with a frequency of 10,000,000 and 200,000,000
        /// ticks since _lastPacket it is 20000 ms, which exceeds 15000 and aborts. Once _abort is
        /// set, every later poll returns 1 and only "Aborting Writer" is logged again.
        /// </summary>
        public unsafe int InterruptCb(void* ctx)
        {
            //timeout values should be set to a max runtime value + 5s to allow other cleanup tasks, but those occur on a separate thread and most encoding writes should complete within 1s
            if ((Stopwatch.GetTimestamp() - _lastPacket) * 1000 / Stopwatch.Frequency > Timeout || _abort) //exceeded write timeout
            {
                if (!_abort)
                    Logger.LogError("Writer Timeout"); // timeout
                Logger.LogError("Aborting Writer");
                _abort = true;
                return 1;
            }
            return 0;
        }
        public string Filename { get; set; }
        /// <summary>
        /// Mirrors only _opened, so it reads true before Open as well as after closing.
        /// </summary>
        public bool Closed => !_opened;

        /// <summary>
        /// Doesn't block; the close runs on a pool thread, and later calls are ignored.
        /// </summary>
        public void Close()
        {
            if (_closing) return;
            _closing = true;
            Task.Run(DoClose);
        }

        private unsafe void DoClose()
        {
            using (_writeLock.EnterScope())
            {
                try
                {
                    // Skipped when Open never completed, since there is no header to finish.
                    if (_opened)
                    {
                        // Drains frames still buffered in the encoder so they reach the file
                        // before the trailer finalizes it.
                        Flush();
                        
                        int retWriteTrailer = ffmpeg.av_write_trailer(_formatContext);
                        if (Log("WriteTrailer", retWriteTrailer))
                            Failed = true;
                    }
                }
                catch (Exception e)
                {
                    Logger.LogException(e);
                    Failed = true;
                }

                // Cleared even if the trailer failed, so Closed reports true and nothing writes to
                // the freed contexts.
                _opened = false;
                
                try
                {
                    Dispose();
                }
                catch (Exception e)
                {
                    Logger.LogException(e);
                    Failed = true;
                }
            }
            // Signalled after leaving the lock and after disposal, on success or failure.
            RecordingClosed.Set();
        }

        /// <summary>
        /// Releases only the wait handle; the FFmpeg resources are released by DoClose through
        /// Dispose.
        /// </summary>
        public void Free()
        {
            RecordingClosed?.Dispose();
        }

        /// <summary>
        /// Nulls _pkt after freeing it, so running Dispose again (Open's failure path, then
        /// DoClose) doesn't free the packet twice; the codec and format contexts are left to the
        /// base.
        /// </summary>
        protected override unsafe void Dispose(bool disposing)
        {
            if (_pkt != null)
            {
                var p = _pkt;
                ffmpeg.av_packet_free(&p);
                _pkt = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the file (its type from the extension) with one video stream of the codec.
        /// </summary>
        public unsafe void Open(string filename, int width, int height, AVCodecID codec)
        {
            using (_writeLock.EnterScope())
            {
                Filename = filename;
                // The YUV encoders need even sides.
                _width = width + (width & 1);
                _height = height + (height & 1);
                // Restarts the timeout clock so the interrupt callback measures from now during
                // file opening and header writing.
                _lastPacket = Stopwatch.GetTimestamp();
                try
                {
                    AVFormatContext* ctx = null;
                    Throw("ALLOC_OUTPUT", ffmpeg.avformat_alloc_output_context2(&ctx, null, null, filename));
                    _formatContext = ctx;
                    // The delegate is held in a field so it stays reachable while native code
                    // keeps its function pointer.
                    _interruptCallback = InterruptCb;
                    _interruptCallbackAddress = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(_interruptCallback);
                    _aviocb = new AVIOInterruptCB_callback_func { Pointer = _interruptCallbackAddress };
                    ctx->interrupt_callback.callback = _aviocb;

                    AddVideoStream(codec);
                    // Copies the opened encoder's settings, including any extradata, into the
                    // stream parameters that avformat_write_header reads.
                    Throw("PARAMETERS", ffmpeg.avcodec_parameters_from_context(_videoStream->codecpar, _videoCodecContext));

                    // One frame in the encoder's pixel format and size; every WriteFrame scales
                    // into it.
                    _videoFrame = ffmpeg.av_frame_alloc();
                    _videoFrame->format = (int)_videoCodecContext->pix_fmt;
                    _videoFrame->width = _width;
                    _videoFrame->height = _height;
                    Throw("FRAME_BUFFER", ffmpeg.av_frame_get_buffer(_videoFrame, 0));

                    // Formats flagged AVFMT_NOFILE do their own I/O. The others need an
                    // AVIOContext, opened with the interrupt callback so the timeout also covers
                    // file writes.
                    if ((ctx->oformat->flags & ffmpeg.AVFMT_NOFILE) == 0)
                    {
                        AVIOContext* pb = null;
                        Throw("AVIO_OPEN", ffmpeg.avio_open2(&pb, filename, ffmpeg.AVIO_FLAG_WRITE, &ctx->interrupt_callback, null));
                        ctx->pb = pb;
                    }
                    Throw("WRITE_HEADER", ffmpeg.avformat_write_header(ctx, null));
                    _pkt = ffmpeg.av_packet_alloc();
                    _nextPtsMs = 0;
                    _opened = true;
                }
                catch
                {
                    // _opened stays false, so later WriteFrame calls return without writing; the
                    // exception still reaches the caller.
                    Failed = true;
                    Dispose();
                    throw;
                }
            }
        }

        /// <summary>
        /// Encodes one YUV420P frame shown for delayMs before the next.
        /// </summary>
        public unsafe void WriteFrame(Emgu.CV.Mat yuv420, int delayMs)
        {
            using (_writeLock.EnterScope())
            {
                if (!_opened || _closing)
                    return;
                var size = YUVTools.Processing.RealSize(yuv420);
                if (_pConvertContext == null || _finalSize != size)
                {
                    if (_pConvertContext != null)
                        ffmpeg.sws_freeContext(_pConvertContext);
                    // Converts from the input size in YUV420P to the encoder's size and pixel
                    // format (RGB8 for GIF) with bicubic scaling; the previous context is freed
                    // first.
                    _pConvertContext = Imaging.Decoder.CreateScaler(size.Width, size.Height, AVPixelFormat.AV_PIX_FMT_YUV420P, false,
                        _width, _height, _videoCodecContext->pix_fmt, _videoCodecContext->pix_fmt != AVPixelFormat.AV_PIX_FMT_YUV420P, ffmpeg.SWS_BICUBIC);
                    _finalSize = size;
                }

                // The encoder may still reference the frame's buffers from the last send. This
                // gives the frame its own writable buffers before sws_scale overwrites them.
                Throw("MAKE_WRITABLE", ffmpeg.av_frame_make_writable(_videoFrame));
                var data = new byte_ptrArray4();
                var linesize = new int_array4();
                byte* p = (byte*)yuv420.DataPointer;
                int step = yuv420.Step;
                // Plane offsets from one base pointer. For example, with step 640 and height 480,
                // U starts at 307200, V at 307200 + 320*240 = 384000, and the chroma stride is
                // 320.
                data[0] = p;
                data[1] = p + step * size.Height;
                data[2] = data[1] + step / 2 * (size.Height / 2);
                linesize[0] = step;
                linesize[1] = linesize[2] = step / 2;
                ffmpeg.sws_scale(_pConvertContext, data, linesize, 0, size.Height, _videoFrame->data, _videoFrame->linesize);

                _videoFrame->pts = _nextPtsMs;
                // Delays of 100, 0 and 50 give pts 0, 100 and 101, leaving _nextPtsMs at 151.
                _videoFrame->duration = Math.Max(1, delayMs);
                _nextPtsMs += Math.Max(1, delayMs);

                Throw("SEND_FRAME", ffmpeg.avcodec_send_frame(_videoCodecContext, _videoFrame));
                // The encoder may hold frames back, so this writes every packet that is ready now,
                // possibly none; the rest come out in Flush.
                while (ffmpeg.avcodec_receive_packet(_videoCodecContext, _pkt) == 0)
                {
                    // The codec time base is 1/1000, while the stream's time base can be changed
                    // by the muxer in avformat_write_header, so both are passed.
                    AdjustTimeStamps(_pkt, _videoCodecContext->time_base, _videoStream->time_base, true);
                    _pkt->stream_index = _videoStream->index;
                    // Each packet restarts the interrupt timer, so the timeout measures time since
                    // the last output.
                    _lastPacket = Stopwatch.GetTimestamp();
                    Throw("WRITE_FRAME", ffmpeg.av_interleaved_write_frame(_formatContext, _pkt));
                }
                FramesWritten++;
            }
        }

        private unsafe void Flush()
        {
            // Guards against being called after a failed or partial Open, when the contexts may be
            // missing.
            if (!_opened || _videoStream == null || _videoCodecContext == null) return;
            _lastPacket = System.Diagnostics.Stopwatch.GetTimestamp();
            var pkt = ffmpeg.av_packet_alloc();
            // A null frame puts the encoder in drain mode. The loop ends when receive reports end
            // of stream or a write fails; a successful receive with an empty packet just loops
            // again.
            int ret = ffmpeg.avcodec_send_frame(_videoCodecContext, null);
            while (ret >= 0)
            {
                ret = ffmpeg.avcodec_receive_packet(_videoCodecContext, pkt);
                if (ret == 0 && pkt->size > 0)
                {
                    AdjustTimeStamps(pkt, _videoCodecContext->time_base, _videoStream->time_base, true);
                    pkt->stream_index = _videoStream->index;
                    _lastPacket = System.Diagnostics.Stopwatch.GetTimestamp();
                    ret = ffmpeg.av_interleaved_write_frame(_formatContext, pkt);
                }
            }
            ffmpeg.av_packet_unref(pkt);
            ffmpeg.av_packet_free(&pkt);
        }

        /// <summary>
        /// Picks the encoder, sets a 1/1000 time base so pts are milliseconds, opens it, then
        /// creates the stream. It reads _formatContext's output flags, so the output context must
        /// exist first.
        /// </summary>
        private unsafe void AddVideoStream(AVCodecID videoCodec)
        {
            if (videoCodec == AVCodecID.AV_CODEC_ID_WEBP)
            {
                // Dedicated animated-WebP encoder; fall back to the generic one.
                _videoCodec = ffmpeg.avcodec_find_encoder_by_name("libwebp_anim");
                if (_videoCodec == null)
                    _videoCodec = ffmpeg.avcodec_find_encoder(AVCodecID.AV_CODEC_ID_WEBP);
            }
            else if (videoCodec == AVCodecID.AV_CODEC_ID_H264)
            {
                // Use the configured H.264 encoder.
                _videoCodec = ffmpeg.avcodec_find_encoder_by_name(FFmpegHelpers.FindFFmpegBase.SoftwareH264Encoder);
            }
            else
            {
                _videoCodec = ffmpeg.avcodec_find_encoder(videoCodec);
            }

            // Thrown into Open's catch, which marks the writer failed, disposes and rethrows.
            if (_videoCodec == null) throw new Exception("No encoder available for " + videoCodec);

            _videoCodecContext = ffmpeg.avcodec_alloc_context3(_videoCodec);
            _videoCodecContext->codec_type = AVMediaType.AVMEDIA_TYPE_VIDEO;
            // Keeps the requested codec ID even when the encoder was found by name.
            _videoCodecContext->codec_id = videoCodec;
            _videoCodecContext->width = _width;
            _videoCodecContext->height = _height;
            _videoCodecContext->time_base.num = 1;
            _videoCodecContext->time_base.den = 1000;
            if (videoCodec == AVCodecID.AV_CODEC_ID_GIF)
            {
                // GIF uses the 8-bit RGB format, and the "dither" preset is applied through the
                // encoder's private options.
                _videoCodecContext->pix_fmt = AVPixelFormat.AV_PIX_FMT_RGB8;
                ffmpeg.av_opt_set(_videoCodecContext->priv_data, "preset", "dither", 0);
            }
            else if (videoCodec == AVCodecID.AV_CODEC_ID_H264)
            {
                _videoCodecContext->pix_fmt = AVPixelFormat.AV_PIX_FMT_YUV420P;
                // The frame rate is only a hint for rate control; actual timing comes from the
                // millisecond pts.
                _videoCodecContext->framerate.num = 30;
                _videoCodecContext->framerate.den = 1;
                ffmpeg.av_opt_set(_videoCodecContext->priv_data, "preset", "veryfast", 0);
                ffmpeg.av_opt_set(_videoCodecContext->priv_data, "tune", "zerolatency", 0);
                ffmpeg.av_opt_set(_videoCodecContext->priv_data, "crf", "26", 0);
                // Only encoders other than libx264 get the fixed 500000 bit rate; libx264 uses the
                // crf value set above.
                if (FFmpegHelpers.FindFFmpegBase.SoftwareH264Encoder != "libx264")
                {
                    // Encoders other than libx264 get a fixed bitrate
                    _videoCodecContext->bit_rate = 500000;
                }
            }
            else
            {
                // WebP and any other codec take YUV420P input with the "quality" option at 70.
                _videoCodecContext->pix_fmt = AVPixelFormat.AV_PIX_FMT_YUV420P;
                ffmpeg.av_opt_set(_videoCodecContext->priv_data, "quality", "70", 0);
            }

            // for other muxer
            if ((_formatContext->oformat->flags &
                   ffmpeg.AVFMT_GLOBALHEADER) ==
                  ffmpeg.AVFMT_GLOBALHEADER)
                _videoCodecContext->flags |= ffmpeg.AV_CODEC_FLAG_GLOBAL_HEADER;
            // Must run before the stream is created, because extradata only exists after the
            // encoder is opened.
            Throw("Open Codec", ffmpeg.avcodec_open2(_videoCodecContext, _videoCodec, null), "");

            _videoStream = ffmpeg.avformat_new_stream(_formatContext, null);
            if (_videoStream == null)
                throw new Exception("Failed creating new video stream.");
            // The stream starts with the codec's 1/1000 time base; the muxer may change it when
            // the header is written.
            _videoStream->time_base.num = _videoCodecContext->time_base.num;
            _videoStream->time_base.den = _videoCodecContext->time_base.den;
            if (_videoCodecContext -> extradata_size > 0)
            {
                _videoStream->codecpar->extradata_size = _videoCodecContext->extradata_size;
                // FFmpeg requires AV_INPUT_BUFFER_PADDING_SIZE spare bytes after extradata; only
                // the real bytes are copied.
                _videoStream->codecpar->extradata = (byte*)ffmpeg.av_malloc((ulong)_videoCodecContext->extradata_size + ffmpeg.AV_INPUT_BUFFER_PADDING_SIZE);
                for (int i = 0; i < _videoCodecContext->extradata_size; i++)
                {
                    _videoStream->codecpar->extradata[i] = _videoCodecContext->extradata[i];
                }
            }
        }

    }
