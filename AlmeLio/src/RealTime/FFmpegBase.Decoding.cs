using AlmeLio.Sources.Audio;
using AlmeLio.Utilities;
using FFmpeg.AutoGen;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;

namespace AlmeLio.RealTime
{
    public unsafe abstract partial class FFmpegBase
    {
        private readonly Queue<NewPacketEventArgs> _rawBuffer = new();
        private const int BufferSrcFlagKeepRef = 8; // AV_BUFFERSRC_FLAG_KEEP_REF

        protected FFmpegBase(string objectName, string classType)
        {
            _objectName = objectName;
            ClassType = classType;
        }

        /// <summary>
        /// Packets kept for the pre-record time (the control's buffer seconds), oldest first; each
        /// holds its own reference of the packet.
        /// </summary>
        public Queue<NewPacketEventArgs> RawBuffer => _rawBuffer;

        /// <summary>
        /// Frees every native object the reader or writer holds; safe to call more than once.
        /// An output context has its file closed first.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            _disposed = true;
            if (_formatContext != null)
            {
                var ctx = _formatContext;
                _formatContext = null;
                if (ctx->oformat != null)
                {
                    if ((ctx->oformat->flags & ffmpeg.AVFMT_NOFILE) == 0 && ctx->pb != null)
                        ffmpeg.avio_closep(&ctx->pb);
                    ffmpeg.avformat_free_context(ctx);
                }
                else
                {
                    ffmpeg.avformat_close_input(&ctx);
                }
            }
            _videoStream = null;
            _audioStream = null;

            if (_videoCodecContext != null)
            {
                var c = _videoCodecContext;
                _videoCodecContext = null;
                ffmpeg.avcodec_free_context(&c);
            }
            if (_audioCodecContext != null)
            {
                var c = _audioCodecContext;
                _audioCodecContext = null;
                ffmpeg.avcodec_free_context(&c);
            }

            FreeFrame(ref _audioFrame);
            FreeFrame(ref _videoFrame);
            FreeFrame(ref _hwFrame);
            FreeFrame(ref _filterFrame);
            FreeFrame(ref _filteredFrame);
            _initedHWFrame = false;

            FreeConversion();
            if (_swrContext != null)
            {
                var s = _swrContext;
                ffmpeg.swr_free(&s);
                _swrContext = null;
            }
            DestroyFilterGraph();
            _videoFramePool?.Dispose();
            _videoFramePool = null;
            if (_convHandle.IsAllocated)
                _convHandle.Free();

            if (disposing)
            {
                ClearRawBuffer();
            }
        }

        /// <summary>
        /// A frame in the encoder's sample format, rate and channel layout for one codec frame of
        /// samples (20 ms where the codec takes any frame size); with allocateBuffer its sample
        /// buffers are allocated too.
        /// </summary>
        internal static AVFrame* AllocAudioFrame(AVCodecContext* codecContext, bool allocateBuffer)
        {
            AVFrame* frame = ffmpeg.av_frame_alloc();
            if (frame == null)
                throw new ApplicationException("Cannot allocate an audio frame.");
            frame->format = (int)codecContext->sample_fmt;
            frame->sample_rate = codecContext->sample_rate;
            frame->nb_samples = codecContext->frame_size > 0 ? codecContext->frame_size : Math.Max(1, codecContext->sample_rate / 50);
            int ret = ffmpeg.av_channel_layout_copy(&frame->ch_layout, &codecContext->ch_layout);
            if (ret >= 0 && allocateBuffer)
                ret = ffmpeg.av_frame_get_buffer(frame, 0);
            if (ret < 0)
            {
                ffmpeg.av_frame_free(&frame);
                throw new ApplicationException("Cannot allocate an audio frame (" + ret + ").");
            }
            return frame;
        }

        private static void FreeFrame(ref AVFrame* frame)
        {
            if (frame == null)
                return;
            var f = frame;
            frame = null;
            ffmpeg.av_frame_free(&f);
        }

        private void FreeConversion()
        {
            if (_pConvertContext != null)
            {
                ffmpeg.sws_freeContext(_pConvertContext);
                _pConvertContext = null;
            }
            if (_pConvertedFrameBuffer != 0)
            {
                Marshal.FreeHGlobal(_pConvertedFrameBuffer);
                _pConvertedFrameBuffer = 0;
            }
            _sizeInited = false;
        }

        /// <summary>
        /// Finds the streams of the opened input and opens a decoder for the best video stream
        /// and, unless audio is ignored, the best audio stream. With GPU use on, the video decoder
        /// gets the first hardware device that can be created for it.
        /// </summary>
        internal virtual void SetupFormat()
        {
            Throw("FIND_STREAM_INFO", ffmpeg.avformat_find_stream_info(_formatContext, null));

            int videoIndex = ffmpeg.av_find_best_stream(_formatContext, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, null, 0);
            int audioIndex = _ignoreAudio ? -1 : ffmpeg.av_find_best_stream(_formatContext, AVMediaType.AVMEDIA_TYPE_AUDIO, -1, -1, null, 0);

            if (videoIndex >= 0)
            {
                _videoStream = _formatContext->streams[videoIndex];
                OpenVideoDecoder();
            }
            if (audioIndex >= 0)
            {
                _audioStream = _formatContext->streams[audioIndex];
                AVCodec* codec = ffmpeg.avcodec_find_decoder(_audioStream->codecpar->codec_id);
                if (codec != null)
                {
                    _audioCodecContext = ffmpeg.avcodec_alloc_context3(codec);
                    Throw("AUDIO_PARAMETERS", ffmpeg.avcodec_parameters_to_context(_audioCodecContext, _audioStream->codecpar));
                    _audioCodecContext->pkt_timebase = _audioStream->time_base;
                    if (Log("OPEN_AUDIO_CODEC", ffmpeg.avcodec_open2(_audioCodecContext, codec, null)))
                    {
                        var c = _audioCodecContext;
                        ffmpeg.avcodec_free_context(&c);
                        _audioCodecContext = null;
                        _audioStream = null;
                    }
                }
                else
                {
                    _audioStream = null;
                }
            }

            if (_videoStream == null && _audioStream == null)
                throw new ApplicationException("No usable video or audio streams were found.");

            hasValidPTS = true;
            needVideoStreamInfo = _videoStream != null;
            needAudioStreamInfo = _audioStream != null;
            _sizeInited = false;
        }

        private void OpenVideoDecoder()
        {
            _videoCodec = ffmpeg.avcodec_find_decoder(_videoStream->codecpar->codec_id);
            if (_videoCodec == null)
                throw new ApplicationException("Cannot find a codec to decode the video stream.");

            _videoCodecContext = ffmpeg.avcodec_alloc_context3(_videoCodec);
            Throw("VIDEO_PARAMETERS", ffmpeg.avcodec_parameters_to_context(_videoCodecContext, _videoStream->codecpar));
            _videoCodecContext->pkt_timebase = _videoStream->time_base;
            if (_lowDelay)
                _threadCount = 1;
            if (_threadCount > 0)
                _videoCodecContext->thread_count = _threadCount;
            if (_useGpu)
                SetupHardwareDecoder();

            int ret = ffmpeg.avcodec_open2(_videoCodecContext, _videoCodec, null);
            if (ret < 0 && _hwtype != AVHWDeviceType.AV_HWDEVICE_TYPE_NONE)
            {
                // The hardware device took the open down; decode on the CPU instead.
                Logger.LogMessage("Hardware decoder failed, using CPU decoding", _control);
                var c = _videoCodecContext;
                ffmpeg.avcodec_free_context(&c);
                _hwtype = AVHWDeviceType.AV_HWDEVICE_TYPE_NONE;
                _videoCodecContext = ffmpeg.avcodec_alloc_context3(_videoCodec);
                Throw("VIDEO_PARAMETERS", ffmpeg.avcodec_parameters_to_context(_videoCodecContext, _videoStream->codecpar));
                _videoCodecContext->pkt_timebase = _videoStream->time_base;
                ret = ffmpeg.avcodec_open2(_videoCodecContext, _videoCodec, null);
            }
            Throw("OPEN_VIDEO_CODEC", ret);
        }

        private void SetupHardwareDecoder()
        {
            for (int i = 0; ; i++)
            {
                AVCodecHWConfig* config = ffmpeg.avcodec_get_hw_config(_videoCodec, i);
                if (config == null)
                    return;
                if ((config->methods & AvCodecHwConfigMETHODHwDeviceCtx) == 0)
                    continue;

                AVBufferRef* device = null;
                if (ffmpeg.av_hwdevice_ctx_create(&device, config->device_type, null, null, 0) < 0)
                    continue;

                _hwtype = config->device_type;
                _hwPixFmt = config->pix_fmt;
                _videoCodecContext->hw_device_ctx = ffmpeg.av_buffer_ref(device);
                ffmpeg.av_buffer_unref(&device);
                _getFormatCallback = (ctx, formats) =>
                {
                    for (var f = formats; *f != AVPixelFormat.AV_PIX_FMT_NONE; f++)
                    {
                        if (*f == _hwPixFmt)
                            return *f;
                    }
                    return *formats;
                };
                _videoCodecContext->get_format = _getFormatCallback;
                Logger.LogMessage("Using hardware decoder " + ffmpeg.av_hwdevice_get_type_name(_hwtype), _control);
                return;
            }
        }

        /// <summary>
        /// Sets up the resampler from the decoder's audio to 16-bit interleaved PCM in the given
        /// format.
        /// </summary>
        internal void initSWR(WaveFormat format)
        {
            AVChannelLayout outLayout = default;
            ffmpeg.av_channel_layout_default(&outLayout, format.Channels);
            SwrContext* swr = null;
            Throw("SWR_ALLOC", ffmpeg.swr_alloc_set_opts2(&swr, &outLayout, AVSampleFormat.AV_SAMPLE_FMT_S16, format.SampleRate,
                &_audioCodecContext->ch_layout, _audioCodecContext->sample_fmt, _audioCodecContext->sample_rate, 0, null));
            _swrContext = swr;
            Throw("SWR_INIT", ffmpeg.swr_init(swr));
        }

        /// <summary>
        /// Brings a decoded frame into system memory (from a hardware surface) and through the
        /// configured video filter. The result stays in the same frame.
        /// </summary>
        internal AVFrame* GetFrame(AVFrame* frame, out AVPixelFormat format)
        {
            if (_hwtype != AVHWDeviceType.AV_HWDEVICE_TYPE_NONE && frame->format == (int)_hwPixFmt && frame->hw_frames_ctx != null)
            {
                if (_hwFrame == null)
                    _hwFrame = ffmpeg.av_frame_alloc();
                ffmpeg.av_frame_unref(_hwFrame);
                if (ffmpeg.av_hwframe_transfer_data(_hwFrame, frame, 0) >= 0)
                {
                    ffmpeg.av_frame_copy_props(_hwFrame, frame);
                    ffmpeg.av_frame_unref(frame);
                    ffmpeg.av_frame_move_ref(frame, _hwFrame);
                    _initedHWFrame = true;
                }
            }

            if (!string.IsNullOrWhiteSpace(_videoFilterString))
                FilterFrame(frame);

            format = (AVPixelFormat)frame->format;
            return frame;
        }

        private void FilterFrame(AVFrame* frame)
        {
            try
            {
                var args = $"video_size={frame->width}x{frame->height}:pix_fmt={frame->format}:time_base=1/1000:pixel_aspect=1/1";
                if (_filterGraph == null || args != _currentInputArguments || _currentFilterString != _videoFilterString)
                {
                    DestroyFilterGraph();
                    CreateFilterGraph(args);
                }

                Throw("BUFFERSRC", ffmpeg.av_buffersrc_add_frame_flags(_sourceFilter, frame, BufferSrcFlagKeepRef));
                if (_filteredFrame == null)
                    _filteredFrame = ffmpeg.av_frame_alloc();
                if (ffmpeg.av_buffersink_get_frame(_sinkFilter, _filteredFrame) >= 0)
                {
                    ffmpeg.av_frame_unref(frame);
                    ffmpeg.av_frame_move_ref(frame, _filteredFrame);
                }
            }
            catch (Exception ex)
            {
                // A filter that does not work is dropped so the picture keeps coming.
                LogError("Video filter failed: " + ex.Message);
                _videoFilterString = "";
                DestroyFilterGraph();
            }
        }

        private void CreateFilterGraph(string args)
        {
            _filterGraph = ffmpeg.avfilter_graph_alloc();
            _currentInputArguments = args;
            _currentFilterString = _videoFilterString;

            AVFilterContext* source = null;
            AVFilterContext* sink = null;
            Throw("FILTER_SOURCE", ffmpeg.avfilter_graph_create_filter(&source, ffmpeg.avfilter_get_by_name("buffer"), "in", args, null, _filterGraph));
            Throw("FILTER_SINK", ffmpeg.avfilter_graph_create_filter(&sink, ffmpeg.avfilter_get_by_name("buffersink"), "out", null, null, _filterGraph));
            _sourceFilter = source;
            _sinkFilter = sink;

            _sourceOutput = ffmpeg.avfilter_inout_alloc();
            _sourceOutput->name = ffmpeg.av_strdup("in");
            _sourceOutput->filter_ctx = source;
            _sourceOutput->pad_idx = 0;
            _sourceOutput->next = null;

            _sinkInput = ffmpeg.avfilter_inout_alloc();
            _sinkInput->name = ffmpeg.av_strdup("out");
            _sinkInput->filter_ctx = sink;
            _sinkInput->pad_idx = 0;
            _sinkInput->next = null;

            var inputs = _sinkInput;
            var outputs = _sourceOutput;
            int ret = ffmpeg.avfilter_graph_parse_ptr(_filterGraph, _videoFilterString, &inputs, &outputs, null);
            _sinkInput = inputs;
            _sourceOutput = outputs;
            Throw("FILTER_PARSE", ret);
            Throw("FILTER_CONFIG", ffmpeg.avfilter_graph_config(_filterGraph, null));
        }

        private void DestroyFilterGraph()
        {
            if (_sinkInput != null)
            {
                var i = _sinkInput;
                ffmpeg.avfilter_inout_free(&i);
                _sinkInput = null;
            }
            if (_sourceOutput != null)
            {
                var o = _sourceOutput;
                ffmpeg.avfilter_inout_free(&o);
                _sourceOutput = null;
            }
            if (_filterGraph != null)
            {
                var g = _filterGraph;
                ffmpeg.avfilter_graph_free(&g);
                _filterGraph = null;
            }
            _sourceFilter = null;
            _sinkFilter = null;
            _currentInputArguments = null;
            _currentFilterString = "";
        }

        /// <summary>
        /// Sets up the conversion of frames like this one to a packed YUV420P picture of the
        /// target size (the source size when empty) in dstData. scaleMode holds the SWS_* flags.
        /// </summary>
        internal void InitSize(AVPixelFormat sourceFormat, Size targetSize, int scaleMode, AVFrame* frame)
        {
            var source = new Size(frame->width, frame->height);
            if (source.Width == 0 || source.Height == 0)
                throw new ApplicationException("Size is empty");

            var target = targetSize.IsEmpty ? source : targetSize;
            // The packed picture needs even sides.
            _finalSize = new Size(Math.Max(2, target.Width & ~1), Math.Max(2, target.Height & ~1));

            FreeConversion();
            _targetFormat = AVPixelFormat.AV_PIX_FMT_YUV420P;
            var format = sourceFormat.NormalizePixelFormat(out bool fullRange);
            fullRange |= IsFullRange || frame->color_range == AVColorRange.AVCOL_RANGE_JPEG;
            _pConvertContext = Imaging.Decoder.CreateScaler(source.Width, source.Height, format, fullRange,
                _finalSize.Width, _finalSize.Height, _targetFormat, false, scaleMode);

            int size = ffmpeg.av_image_get_buffer_size(_targetFormat, _finalSize.Width, _finalSize.Height, 1);
            if (size <= 0)
                throw new ApplicationException("Couldn't get frame buffer size");
            _pConvertedFrameBuffer = Marshal.AllocHGlobal(size);
            Throw("FILL_ARRAYS", ffmpeg.av_image_fill_arrays(ref dstData, ref dstLinesize, (byte*)_pConvertedFrameBuffer,
                _targetFormat, _finalSize.Width, _finalSize.Height, 1));
            _sizeInited = true;
        }

        /// <summary>
        /// Keeps a reference of the packet in RawBuffer, drops what is older than the control's
        /// buffer seconds (at least 2) and raises NewPacket.
        /// </summary>
        internal void BufferPacket(AVPacket* packet, int level)
        {
            var copy = ffmpeg.av_packet_alloc();
            if (ffmpeg.av_packet_ref(copy, packet) < 0)
            {
                ffmpeg.av_packet_free(&copy);
                return;
            }
            var args = new NewPacketEventArgs((nint)copy, level);
            lock (_rawBuffer)
            {
                _rawBuffer.Enqueue(args);
                long then = Stopwatch.GetTimestamp() - Math.Max(2, _control?.BufferSeconds ?? 2) * Stopwatch.Frequency;
                while (_rawBuffer.Count > 0 && _rawBuffer.Peek().TimeStamp < then)
                {
                    var old = (AVPacket*)_rawBuffer.Dequeue().Packet;
                    ffmpeg.av_packet_free(&old);
                }
            }
            NewPacket?.Invoke(this, args);
        }

        internal void ClearRawBuffer()
        {
            lock (_rawBuffer)
            {
                while (_rawBuffer.Count > 0)
                {
                    var p = (AVPacket*)_rawBuffer.Dequeue().Packet;
                    ffmpeg.av_packet_free(&p);
                }
            }
        }

        /// <summary>
        /// For sources read faster than real time (files, playlists), waits until the packet's
        /// time is due; a jump of more than five seconds restarts the timing from this packet.
        /// </summary>
        internal void CheckSleep(AVPacket* packet, long pts, AVStream* stream)
        {
            if (!_checkSleep || stream == null || packet->stream_index != stream->index || pts == ffmpeg.AV_NOPTS_VALUE)
                return;

            if (_firstTimestamp == 0)
            {
                _firstTimestamp = pts;
                start = Stopwatch.GetTimestamp();
                return;
            }

            double mediaMs = (pts - _firstTimestamp) * ffmpeg.av_q2d(stream->time_base) * 1000;
            double wallMs = (Stopwatch.GetTimestamp() - start) * 1000d / Stopwatch.Frequency;
            double wait = mediaMs - wallMs;
            if (wait > 5000 || wait < -5000)
            {
                _firstTimestamp = pts;
                start = Stopwatch.GetTimestamp();
            }
            else if (wait > 0)
            {
                if (_clock != null)
                    _clock.WaitOne((int)wait);
                else
                    Thread.Sleep((int)wait);
            }
        }
    }
}
