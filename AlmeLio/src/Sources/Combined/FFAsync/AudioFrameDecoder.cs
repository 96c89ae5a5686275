/*
 * Decodes compressed audio packets with FFmpeg and resamples each decoded frame to interleaved
 * 16-bit PCM at the target rate and channel count. The constructor allocates a reusable frame.
 * Initialize opens the decoder from stream parameters and builds the resampler. After that,
 * callers push packets with SendPacket, pull frames with ReceiveFrame and hand each one to Process
 * for a pooled byte buffer. Every native pointer is read and freed under _disposeLock, so Dispose
 * cannot free a context while a decode or resample call is using it. Process rebuilds the
 * resampler whenever a frame's rate, channel count or sample format differs from the one it was
 * built for.
 */
using AlmeLio.Enums;
using AlmeLio.Imaging;
using AlmeLio.Objects.Helpers;
using AlmeLio.Sources.Audio;
using AlmeLio.Utilities;
using Emgu.CV;
using Emgu.CV.Structure;
using FFmpeg.AutoGen;
using NAudio.Wave;
using System;
using System.Threading;
using static AlmeLio.YUVTools.Processing;

namespace AlmeLio.Sources.Combined.FFAsync
{
    public class AudioFrameDecoder : IDisposable
    {
        //Dispose lock
        private readonly Lock _disposeLock = new Lock();

        /// <summary>
        /// Only Channels and SampleRate are taken from this; the output sample format is fixed to
        /// 16-bit whatever bit depth the WaveFormat states.
        /// </summary>
        public readonly WaveFormat TargetFormat;

        /// <summary>
        /// Null before Initialize, after Dispose, and after a failed Initialize.
        /// </summary>
        public unsafe AVCodecContext* CodecContext
        {
            get { return _codecContext; }
        }

        //Bools
        private bool _isDisposed = false;
        public bool NeedStreamInfo = false;

        //Pointers
        private unsafe AVCodecContext* _codecContext;
        /// <summary>
        /// Scratch frame filled by each receive; ReceiveFrame hands out a new reference to its
        /// buffers rather than this frame itself.
        /// </summary>
        private unsafe AVFrame* _decodedFrame;
        private unsafe SwrContext* _swrContext;

        //Class
        private StreamConfiguration _config;

        //Source parameters the SwrContext was last configured for.
        private int _swrSampleRate;
        /// <summary>
        /// Only the channel count is recorded, so Process compares layouts by count alone.
        /// </summary>
        private int _swrChannels;
        private AVSampleFormat _swrSampleFmt;

        /// <summary>
        /// The codec context stays null until Initialize succeeds, so before then ReceiveFrame
        /// reports Error, SendPacket returns false and Flush does nothing.
        /// </summary>
        public unsafe AudioFrameDecoder(WaveFormat targetFormat, StreamConfiguration config)
        {
            _config = config;
            TargetFormat = targetFormat;
            _decodedFrame = ffmpeg.av_frame_alloc();
        }

        /// <summary>
        /// Any failure disposes the whole instance and rethrows. A second Initialize on the same
        /// object then throws ObjectDisposedException, so a new decoder is needed.
        /// </summary>
        public unsafe void Initialize(AVCodecParameters* codecParameters)
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(nameof(AudioFrameDecoder));
            }

            try
            {
                AVCodec* codec = ffmpeg.avcodec_find_decoder(codecParameters->codec_id);
                if (codec == null)
                {
                    throw new ApplicationException($"Could not find decoder for codec ID {codecParameters->codec_id}");
                }

                _codecContext = ffmpeg.avcodec_alloc_context3(codec);
                if (_codecContext == null)
                {
                    throw new ApplicationException("Failed to allocate codec context");
                }

                int response = ffmpeg.avcodec_parameters_to_context(_codecContext, codecParameters);
                if (response < 0)
                {
                    throw new ApplicationException($"Failed to copy codec parameters to context: {response}");
                }

                response = ffmpeg.avcodec_open2(_codecContext, codec, null);
                if (response < 0)
                {
                    throw new ApplicationException($"Failed to open codec: {response}");
                }

                // Applied only to live (non-playback) streams that have LowDelay set.
                if (!_config.IsPlayback && _config.LowDelay)
                {
                    _codecContext->flags |= ffmpeg.AV_CODEC_FLAG_LOW_DELAY;
                }

                // Taken because InitSwrFromSource requires the caller to hold this lock.
                lock (_disposeLock)
                {
                    InitSwrFromSource(_codecContext->ch_layout, _codecContext->sample_fmt, _codecContext->sample_rate);
                }
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        // Caller must hold _disposeLock.
        private unsafe void InitSwrFromSource(AVChannelLayout inLayout, AVSampleFormat inFmt, int inRate)
        {
            // An existing resampler is freed first. swr_free takes the address of a local copy and
            // nulls that copy, and the field is cleared separately.
            if (_swrContext != null)
            {
                SwrContext* toFree = _swrContext;
                ffmpeg.swr_free(&toFree);
                _swrContext = null;
            }

            _swrContext = ffmpeg.swr_alloc();
            if (_swrContext == null)
            {
                throw new ApplicationException("Failed to allocate SwrContext");
            }

            // Output uses the default layout for the target channel count in packed S16, which has
            // a single interleaved data plane; this is why Process passes one output pointer.
            AVChannelLayout out_layout = default;
            ffmpeg.av_channel_layout_default(&out_layout, TargetFormat.Channels);
            AVSampleFormat out_sample_f = AVSampleFormat.AV_SAMPLE_FMT_S16;
            int out_rate = TargetFormat.SampleRate;

            ffmpeg.av_opt_set_chlayout(_swrContext, "in_chlayout", &inLayout, 0);
            ffmpeg.av_opt_set_sample_fmt(_swrContext, "in_sample_fmt", inFmt, 0);
            ffmpeg.av_opt_set_int(_swrContext, "in_sample_rate", inRate, 0);
            ffmpeg.av_opt_set_chlayout(_swrContext, "out_chlayout", &out_layout, 0);
            ffmpeg.av_opt_set_sample_fmt(_swrContext, "out_sample_fmt", out_sample_f, 0);
            ffmpeg.av_opt_set_int(_swrContext, "out_sample_rate", out_rate, 0);

            // On failure the context is freed and the field nulled so Dispose cannot free it
            // twice, and the next Process call sees null and tries to rebuild.
            int response = ffmpeg.swr_init(_swrContext);
            if (response < 0)
            {
                SwrContext* toFree = _swrContext;
                ffmpeg.swr_free(&toFree);
                _swrContext = null;
                throw new ApplicationException($"swr_init failed: {response}");
            }

            // The source parameters are recorded only after swr_init succeeds.
            _swrSampleRate = inRate;
            _swrChannels = inLayout.nb_channels;
            _swrSampleFmt = inFmt;
        }

        /// <summary>
        /// Returns a newly allocated frame that shares the decoded buffers; the caller frees it
        /// with av_frame_free. EAGAIN maps to NeedMoreData, meaning another SendPacket is needed,
        /// and EOF maps to EOF once the decoder is drained.
        /// </summary>
        public unsafe (DecodeStatus status, IntPtr frame) ReceiveFrame()
        {
            lock (_disposeLock)
            {
                if (_isDisposed || _codecContext == null)
                {
                    return (DecodeStatus.Error, IntPtr.Zero);
                }

                int response = ffmpeg.avcodec_receive_frame(_codecContext, _decodedFrame);
                if (response == ffmpeg.AVERROR(ffmpeg.EAGAIN))
                {
                    return (DecodeStatus.NeedMoreData, IntPtr.Zero);
                }
                else if (response == ffmpeg.AVERROR_EOF)
                {
                    return (DecodeStatus.EOF, IntPtr.Zero);
                }
                else if (response < 0)
                {
                    Logger.LogDebug("Decode Error: " + FFmpegHelper.GetErrorMessage(response), _config.Camera);
                    return (DecodeStatus.Error, IntPtr.Zero);
                }

                // Prefers FFmpeg's best-effort timestamp and falls back to the raw pts when it is
                // unknown. The choice is written back to pts so consumers only read pts.
                long pts = _decodedFrame->best_effort_timestamp == ffmpeg.AV_NOPTS_VALUE
                    ? _decodedFrame->pts
                    : _decodedFrame->best_effort_timestamp;
                _decodedFrame->pts = pts;

                // Referencing into a separate frame keeps the returned data valid after the next
                // receive_frame, which unreferences _decodedFrame before refilling it.
                AVFrame* data = ffmpeg.av_frame_alloc();
                if (data == null)
                    return (DecodeStatus.Error, IntPtr.Zero);

                response = ffmpeg.av_frame_ref(data, _decodedFrame);

                if (response < 0)
                {
                    // The empty frame is freed so nothing leaks when referencing fails.
                    ffmpeg.av_frame_free(&data);
                    Logger.LogDebug("av_frame_ref failed: " + FFmpegHelper.GetErrorMessage(response), _config.Camera);
                    return (DecodeStatus.Error, IntPtr.Zero);
                }

                return (DecodeStatus.Success, (IntPtr)data);
            }
        }

        /// <summary>
        /// Resamples a decoded frame to 16-bit PCM in TargetFormat. The buffer is rented from
        /// ArrayPool&lt;byte&gt;.Shared and the caller returns it; the second value is the number of
        /// bytes filled. A change in the source layout rebuilds the resampler first.
        /// </summary>
        public unsafe (byte[], int) Process(AVFrame* frame)
        {
            lock (_disposeLock)
            {
                // Returns a null buffer in these cases, so callers must check for null before
                // returning the buffer to the pool.
                if (_isDisposed || frame == null || frame->nb_samples <= 0)
                    return (null, 0);

                var format = (AVSampleFormat)frame->format;
                if (_swrContext == null || frame->sample_rate != _swrSampleRate || frame->ch_layout.nb_channels != _swrChannels || format != _swrSampleFmt)
                    InitSwrFromSource(frame->ch_layout, format, frame->sample_rate);

                // Input samples still buffered in the resampler are added to the frame's samples
                // and rescaled to the target rate, rounding up. For example, 1024 samples at 44100
                // Hz with no delay converted to 48000 Hz gives 1114.56, rounded up to 1115.
                int maxOut = (int)ffmpeg.av_rescale_rnd(ffmpeg.swr_get_delay(_swrContext, frame->sample_rate) + frame->nb_samples,
                    TargetFormat.SampleRate, frame->sample_rate, AVRounding.AV_ROUND_UP);
                int bytesPerSample = 2 * TargetFormat.Channels;
                // Stereo gives 4 bytes per sample, so 1115 samples rent at least 4460 bytes.
                // Max(1, ...) keeps the rent size non-zero.
                var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(Math.Max(1, maxOut * bytesPerSample));
                int converted;
                fixed (byte* p = buffer)
                {
                    byte* output = p;
                    // The frame's data array is passed as its plane pointers, so both planar and
                    // packed input formats are accepted.
                    converted = ffmpeg.swr_convert(_swrContext, &output, maxOut, (byte**)&frame->data, frame->nb_samples);
                }
                // On a conversion error the rented buffer is still returned with a length of 0, so
                // the caller still owns it and must return it to the pool.
                if (converted < 0)
                {
                    Logger.LogDebug("Resample Error: " + FFmpegHelper.GetErrorMessage(converted), _config.Camera);
                    converted = 0;
                }
                return (buffer, converted * bytesPerSample);
            }
        }

        public unsafe void Flush()
        {
            lock (_disposeLock)
            {
                if (_isDisposed || _codecContext == null)
                    return;
                // Drops frames and state buffered inside the decoder so the following packets
                // decode with nothing carried over.
                ffmpeg.avcodec_flush_buffers(_codecContext);
            }
        }

        public unsafe bool SendPacket(AVPacket* packet)
        {
            lock (_disposeLock)
            {
                if (_isDisposed || _codecContext == null)
                    return false;
                // Only a return of 0 counts as accepted; EAGAIN, EOF and real errors all come back
                // as false without being told apart.
                return ffmpeg.avcodec_send_packet(_codecContext, packet) == 0;
            }
        }

        /// <summary>
        /// Frees the resampler, the scratch frame and the codec context in that order, under the
        /// lock. Frames returned by ReceiveFrame and buffers from Process are left to their
        /// callers.
        /// </summary>
        public unsafe void Dispose()
        {
            lock (_disposeLock)
            {
                if (_isDisposed) return;

                if (_swrContext != null)
                {
                    SwrContext* toFree = _swrContext;
                    ffmpeg.swr_free(&toFree);
                    _swrContext = null;
                }

                if (_decodedFrame != null)
                {
                    AVFrame* toFree = _decodedFrame;
                    ffmpeg.av_frame_free(&toFree);
                    _decodedFrame = null;
                }

                if (_codecContext != null)
                {
                    AVCodecContext* toFree = _codecContext;
                    ffmpeg.avcodec_free_context(&toFree);
                    _codecContext = null;
                }

                _isDisposed = true;
            }

            GC.SuppressFinalize(this);
        }
    }
}
