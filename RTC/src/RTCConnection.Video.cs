using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.FFmpeg;

namespace RTC
{
    public unsafe partial class RTCConnection
    {
        private readonly object _videoLock = new object();
        private readonly string _gpuEncoder;
        private readonly int _framerate;
        private readonly int _level;
        private readonly FFmpegVideoEncoder _encoderSetup = new FFmpegVideoEncoder();
        private readonly Stopwatch _clock = Stopwatch.StartNew();

        private AVCodecContext* _ctx;
        private AVFrame* _frame;
        private AVFrame* _swFrame;
        private AVFrame* _hwFrame;
        private AVPacket* _packet;
        private SwsContext* _sws;
        private Size _encodedSize = Size.Empty;
        private bool _gpuFailed, _encoderFailed, _rateCapped;
        private long _lastPts = -1, _sentPts = -1;
        private volatile int _bitrate;
        private volatile bool _bitratePending;

        // frame rate measured over the last second of encoded frames
        private int _encodedFrames;
        private long _statsStart;

        /// <summary>
        /// Encodes one picture and sends it to the viewer. data points at the pixels of a size
        /// picture with rows of step bytes; for YUV420P and NV12 the chroma planes follow the luma
        /// plane in the same buffer. A picture of a new size restarts the encoder. keyFrame asks for
        /// an IDR picture. exactColor converts with accurate rounding and full chroma when the
        /// encoder needs another pixel format.
        /// </summary>
        public void PushFrame(nint data, Size size, int step, bool exactColor, AVPixelFormat pixelFormat, bool keyFrame = false)
        {
            if (_closed == 1 || !IsNegotiatedH264 || data == IntPtr.Zero || size.Width < 2 || size.Height < 2)
                return;

            lock (_videoLock)
            {
                if (_closed == 1 || _encoderFailed)
                    return;
                ApplyPendingBitrate();
                if (_ctx == null || size != _encodedSize)
                {
                    CloseEncoder();
                    if (!OpenEncoder(size))
                        return;
                    keyFrame = true;
                }

                var input = InputFrame(data, size, step, pixelFormat);
                AVFrame* toEncode = input;
                var swFormat = _hwFrame != null ? AVPixelFormat.AV_PIX_FMT_NV12 : _ctx->pix_fmt;
                if (pixelFormat != swFormat || _hwFrame != null)
                {
                    if (pixelFormat != swFormat)
                    {
                        int flags = exactColor
                            ? ffmpeg.SWS_BICUBIC | ffmpeg.SWS_ACCURATE_RND | ffmpeg.SWS_FULL_CHR_H_INT
                            : ffmpeg.SWS_FAST_BILINEAR;
                        _sws = ffmpeg.sws_getCachedContext(_sws, size.Width, size.Height, pixelFormat, size.Width, size.Height, swFormat, flags, null, null, null);
                        if (_sws == null)
                        {
                            Log("error", "WebRTC: no conversion from " + pixelFormat + " to " + swFormat);
                            return;
                        }
                        ffmpeg.sws_scale(_sws, input->data, input->linesize, 0, size.Height, _swFrame->data, _swFrame->linesize);
                        toEncode = _swFrame;
                    }
                    if (_hwFrame != null)
                    {
                        int up = ffmpeg.av_hwframe_transfer_data(_hwFrame, toEncode, 0);
                        if (up < 0)
                        {
                            Log("error", "WebRTC: upload to the GPU failed: " + GPUEncoders.ErrorText(up));
                            return;
                        }
                        toEncode = _hwFrame;
                    }
                }

                long pts = (long)(_clock.Elapsed.TotalSeconds * _framerate);
                if (pts <= _lastPts)
                    pts = _lastPts + 1;
                _lastPts = pts;
                toEncode->pts = pts;
                toEncode->pict_type = keyFrame ? AVPictureType.AV_PICTURE_TYPE_I : AVPictureType.AV_PICTURE_TYPE_NONE;

                int ret = ffmpeg.avcodec_send_frame(_ctx, toEncode);
                if (ret < 0)
                {
                    Log("error", "WebRTC: encoding failed: " + GPUEncoders.ErrorText(ret));
                    return;
                }
                SendPackets();
            }
        }

        /// <summary>Points the reused input frame at the caller's planes (FFmpeg copies them on send).</summary>
        private AVFrame* InputFrame(nint data, Size size, int step, AVPixelFormat pixelFormat)
        {
            var planes = new byte_ptrArray4();
            var linesizes = new int_array4();
            bool planarYuv = pixelFormat == AVPixelFormat.AV_PIX_FMT_YUV420P || pixelFormat == AVPixelFormat.AV_PIX_FMT_NV12;
            // The planes of YUV420P and NV12 lie one after the other with rows of step bytes, so
            // the layout is that of a picture step pixels wide; packed formats have one plane.
            ffmpeg.av_image_fill_arrays(ref planes, ref linesizes, (byte*)data, pixelFormat, planarYuv ? step : size.Width, size.Height, 1);
            if (!planarYuv)
                linesizes[0] = step;
            for (uint i = 0; i < 4; i++)
            {
                _frame->data[i] = planes[i];
                _frame->linesize[i] = linesizes[i];
            }
            _frame->width = size.Width;
            _frame->height = size.Height;
            _frame->format = (int)pixelFormat;
            return _frame;
        }

        private void SendPackets()
        {
            while (ffmpeg.avcodec_receive_packet(_ctx, _packet) == 0)
            {
                try
                {
                    var bytes = new byte[_packet->size];
                    Marshal.Copy((IntPtr)_packet->data, bytes, 0, _packet->size);
                    long pts = _packet->pts == ffmpeg.AV_NOPTS_VALUE ? _lastPts : _packet->pts;
                    long frames = _sentPts < 0 ? 1 : Math.Max(1, pts - _sentPts);
                    _sentPts = pts;
                    _pc.SendVideo((uint)(frames * 90000 / _framerate), bytes);
                    CountEncodedFrame();
                }
                finally
                {
                    ffmpeg.av_packet_unref(_packet);
                }
            }
        }

        private void CountEncodedFrame()
        {
            _encodedFrames++;
            long now = _clock.ElapsedMilliseconds;
            if (now - _statsStart < 1000)
                return;
            int fps = (int)Math.Round(_encodedFrames * 1000.0 / (now - _statsStart));
            EncoderStatistics = new VideoEncoderStatistics(_encodedSize.Width, _encodedSize.Height, fps, VideoCodecsEnum.H264);
            _encodedFrames = 0;
            _statsStart = now;
        }

        /// <summary>
        /// Opens the GPU encoder when one is named and works, else libx264, for pictures of size.
        /// </summary>
        private bool OpenEncoder(Size size)
        {
            AVFrame* hwFrame = null;
            if (_gpuEncoder != "" && !_gpuFailed)
            {
                _ctx = GPUEncoders.Init(_encoderSetup, _gpuEncoder, size.Width, size.Height, _framerate, out hwFrame, out _);
                if (_ctx == null)
                {
                    _gpuFailed = true;
                    Log("warn", "WebRTC: GPU encoder " + _gpuEncoder + " could not be opened, using libx264");
                }
            }
            if (_ctx == null)
                _ctx = OpenSoftwareEncoder(size);
            if (_ctx == null)
            {
                _encoderFailed = true;
                return false;
            }
            _hwFrame = hwFrame;
            _encodedSize = size;
            _frame = ffmpeg.av_frame_alloc();
            _packet = ffmpeg.av_packet_alloc();
            _swFrame = ffmpeg.av_frame_alloc();
            _swFrame->format = (int)(_hwFrame != null ? AVPixelFormat.AV_PIX_FMT_NV12 : _ctx->pix_fmt);
            _swFrame->width = size.Width;
            _swFrame->height = size.Height;
            ffmpeg.av_frame_get_buffer(_swFrame, 0);
            // a GPU encoder takes the cap as it is, it is not reopened for one
            _rateCapped = _bitrate > 0 || _gpuEncoder != "" && !_gpuFailed;
            _bitrateController.CalculateMaxBitrate(size.Width, size.Height, _framerate, VideoCodecsEnum.H264);
            _statsStart = _clock.ElapsedMilliseconds;
            _encodedFrames = 0;
            Log("info", "WebRTC: encoding " + size.Width + "x" + size.Height + " at " + _framerate + " fps with " + (_gpuEncoder != "" && !_gpuFailed ? _gpuEncoder : "libx264"));
            return true;
        }

        private AVCodecContext* OpenSoftwareEncoder(Size size)
        {
            AVCodec* codec = ffmpeg.avcodec_find_encoder_by_name("libx264");
            if (codec == null)
                codec = ffmpeg.avcodec_find_encoder(AVCodecID.AV_CODEC_ID_H264);
            if (codec == null)
            {
                Log("error", "WebRTC: FFmpeg has no H.264 encoder");
                return null;
            }
            AVCodecContext* ctx = ffmpeg.avcodec_alloc_context3(codec);
            ctx->width = size.Width;
            ctx->height = size.Height;
            ctx->time_base = new AVRational { num = 1, den = _framerate };
            ctx->framerate = new AVRational { num = _framerate, den = 1 };
            ctx->codec_type = AVMediaType.AVMEDIA_TYPE_VIDEO;
            ctx->gop_size = _framerate < 5 ? 1 : _framerate * 10;
            ctx->pix_fmt = AVPixelFormat.AV_PIX_FMT_YUV420P;
            ctx->max_b_frames = 0;
            if (_bitrate > 0)
            {
                ctx->rc_max_rate = _bitrate;
                ctx->rc_buffer_size = _bitrate;
            }
            _encoderSetup.SetupH264Encoder(ctx, ultraFast: true, realTime: true);
            if (_level > 0)
                ctx->level = _level;
            // a requested key frame becomes an IDR picture a viewer can start decoding from
            ffmpeg.av_opt_set(ctx->priv_data, "forced-idr", "1", 0);
            int ret = ffmpeg.avcodec_open2(ctx, codec, null);
            if (ret < 0)
            {
                Log("error", "WebRTC: H.264 encoder could not be opened: " + GPUEncoders.ErrorText(ret));
                ffmpeg.avcodec_free_context(&ctx);
                return null;
            }
            return ctx;
        }

        /// <summary>
        /// Runs inside the bitrate controller's lock, so the new rate is only noted here and
        /// PushFrame applies it under its own lock.
        /// </summary>
        private void BitrateChanged(object sender, BitrateUpdateEventArgs e)
        {
            _bitrate = e.Bitrate;
            _bitratePending = true;
        }

        private void ApplyPendingBitrate()
        {
            if (!_bitratePending || _ctx == null)
                return;
            _bitratePending = false;
            // An encoder opened without a rate cap can't take one later: it is reopened with the
            // cap on this picture.
            if (_rateCapped)
                ApplyBitrate(_bitrate);
            else
                CloseEncoder();
        }

        /// <summary>Caps the encoder at bitrate (bits per second) with a one-second buffer; read by the encoder on its next picture.</summary>
        private void ApplyBitrate(int bitrate)
        {
            _ctx->rc_max_rate = bitrate;
            _ctx->rc_buffer_size = bitrate;
        }

        private void CloseVideo()
        {
            lock (_videoLock)
                CloseEncoder();
        }

        private void CloseEncoder()
        {
            if (_ctx != null)
            {
                var ctx = _ctx;
                ffmpeg.avcodec_free_context(&ctx);
                _ctx = null;
            }
            if (_frame != null)
            {
                var f = _frame;
                ffmpeg.av_frame_free(&f);
                _frame = null;
            }
            if (_swFrame != null)
            {
                var f = _swFrame;
                ffmpeg.av_frame_free(&f);
                _swFrame = null;
            }
            if (_hwFrame != null)
            {
                var f = _hwFrame;
                ffmpeg.av_frame_free(&f);
                _hwFrame = null;
            }
            if (_packet != null)
            {
                var p = _packet;
                ffmpeg.av_packet_free(&p);
                _packet = null;
            }
            if (_sws != null)
            {
                ffmpeg.sws_freeContext(_sws);
                _sws = null;
            }
            _encodedSize = Size.Empty;
            _sentPts = -1;
        }
    }
}
