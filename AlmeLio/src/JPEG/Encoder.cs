/*
 * Encodes raw frames to JPEG bytes with FFmpeg's MJPEG encoder. Every constructor goes through
 * init, which opens a codec fixed to full-range YUV420P at the target size. init also builds a
 * scaler from the source size and pixel format to that target, and allocates the reusable
 * converted frame and packet. Encode scales each source frame into the converted frame, sends it
 * and appends every ready packet to a stream; Flush drains what remains, and Dispose frees the
 * native objects. The EncodeStatic helpers create a one-off encoder per image and dispose it after
 * that single encode.
 */
using Emgu.CV;
using FFmpeg.AutoGen;
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using ffmpeg = FFmpeg.AutoGen.ffmpeg;

namespace AlmeLio.JPEG
{
    public unsafe partial class Encoder : IDisposable
    {
        private AVCodec* codec;
        private AVCodecContext* codecContext;
        private AVPacket* pkt;
        private AVPixelFormat fmt;
        private SwsContext* pConvertCtx;
        /// <summary>
        /// Reused for every frame; its buffer is allocated once in init at the target size.
        /// </summary>
        private AVFrame* convertedFrame;
        private bool _autoFlush = true;
        /// <summary>
        /// Row alignment for the converted frame's buffer, passed to av_frame_get_buffer.
        /// </summary>
        private static int DSTAlign = 16;

        /// <summary>
        /// Source and target share one size, so the scaler does no resizing.
        /// </summary>
        public Encoder(Size sz, int quality = 0, bool autoFlush = true)
        {
            _autoFlush = autoFlush;
            init(sz.Width, sz.Height, sz.Width, sz.Height, AVPixelFormat.AV_PIX_FMT_YUV420P, quality);
        }

        public Encoder(AVFrame* frame, Size sz, AVPixelFormat sourceFormat, int quality = 0)
        {
            // The given frame supplies only the source size; every frame later passed to Encode
            // must match that size and sourceFormat.
            init(frame->width, frame->height, sz.Width, sz.Height, sourceFormat, quality);
        }

        public Encoder(Mat m, Size targetSize, int quality = 0)
        {
            // The source size comes from RealSize rather than the Mat's own dimensions, and the
            // Mat's data is treated as YUV420P.
            var sz = AlmeLio.YUVTools.Processing.RealSize(m);
            init(sz.Width, sz.Height, targetSize.Width, targetSize.Height, AVPixelFormat.AV_PIX_FMT_YUV420P, quality);
        }

        /// <summary>
        ///     init method that sets up the encoder
        /// </summary>
        /// <param name="srcW"></param>
        /// <param name="srcH"></param>
        /// <param name="dstW"></param>
        /// <param name="dstH"></param>
        /// <param name="format"></param>
        /// <param name="quality"></param>
        /// <exception cref="ApplicationException"></exception>
        private void init(int srcW, int srcH, int dstW, int dstH, AVPixelFormat format, int quality = 0)
        {
            // The normalized format is what the scaler reads; the second result is discarded.
            fmt = format.NormalizePixelFormat(out _);

            codec = ffmpeg.avcodec_find_encoder(AVCodecID.AV_CODEC_ID_MJPEG);
            if (codec == null)
            {
                throw new ApplicationException("JPEG encoder not found.");
            }

            codecContext = ffmpeg.avcodec_alloc_context3(codec);
            if (codecContext == null)
            {
                throw new ApplicationException("Could not allocate codec context.");
            }

            codecContext->width = dstW;
            codecContext->height = dstH;
            // A time base must be set before avcodec_open2 will accept the context.
            codecContext->time_base = new AVRational { num = 1, den = 25 };
            codecContext->pix_fmt = AVPixelFormat.AV_PIX_FMT_YUV420P;
            codecContext->color_range = AVColorRange.AVCOL_RANGE_JPEG; // Full range

            // Setting qmin and qmax to the same value pins the quantizer, so every frame is
            // encoded at that one level.
            var qm = MapUserQualityToQScaleRange(quality);
            codecContext->qmax = qm.qmax;
            codecContext->qmin = qm.qmin;

            // The return code is not checked, so an encoder without this option simply keeps its
            // defaults.
            ffmpeg.av_opt_set(codecContext->priv_data, "preset", "ultrafast", 0);

            // One sws pass converts from the source format and scales from srcW x srcH to the
            // target size at the same time.
            pConvertCtx = ffmpeg.sws_getContext(srcW, srcH, fmt,
                codecContext->width, codecContext->height, AVPixelFormat.AV_PIX_FMT_YUV420P,
                ffmpeg.SWS_FAST_BILINEAR, null, null, null);
            if (pConvertCtx == null)
            {
                throw new ApplicationException("Could not initialize the conversion context.");
            }

            convertedFrame = ffmpeg.av_frame_alloc();
            if (convertedFrame == null)
            {
                throw new ApplicationException("Could not allocate converted frame.");
            }

            convertedFrame->format = (int)AVPixelFormat.AV_PIX_FMT_YUV420P;
            convertedFrame->color_range = AVColorRange.AVCOL_RANGE_JPEG; // Full range
            convertedFrame->width = dstW;
            convertedFrame->height = dstH;

            if (ffmpeg.av_frame_get_buffer(convertedFrame, DSTAlign) < 0)
            {
                throw new ApplicationException("Could not allocate buffer for converted frame.");
            }

            if (ffmpeg.avcodec_open2(codecContext, codec, null) < 0)
            {
                throw new ApplicationException("Could not open codec.");
            }

            pkt = ffmpeg.av_packet_alloc();
            if (pkt == null)
            {
                throw new ApplicationException("Could not allocate AVPacket.");
            }
        }

        /// <summary>
        /// Clamps to 60..100 and maps that linearly onto qscale 10..2, where a lower qscale means
        /// higher quality. For example, 0 or 60 gives 10, 80 gives round(10 - 0.5 * 8) = 6, and 100
        /// gives 2. Both ends of the range get the same value.
        /// </summary>
        private static (int qmin, int qmax) MapUserQualityToQScaleRange(int quality)
        {
            quality = Math.Clamp(quality, 60, 100);
            const int MinQuality = 2;
            const int MaxQuality = 10;

            var normalized = (quality - 60) / 40.0;
            var qmax = (int)Math.Round(MaxQuality - (normalized * (MaxQuality - MinQuality)));
            var qmin = qmax;

            return (qmin, qmax);            
        }

        /// <summary>
        ///     Static method that encodes a Mat into a byte array, ideal for single frames.  For Multiple frames, use the instance method.
        /// </summary>
        /// <param name="m"></param>
        /// <returns></returns>
        /// <exception cref="ApplicationException"></exception>
        public static byte[] EncodeStatic(Mat m)
        {
            using (var encoder = new Encoder(m, 0, AVPixelFormat.AV_PIX_FMT_YUV420P))
            {
                return encoder.Encode(m, "");
            }
        }


        public static byte[] EncodeStatic(Mat m, int width)
        {
            var mSz = AlmeLio.YUVTools.Processing.RealSize(m);
            // Keeps the aspect ratio and rounds to the nearest whole number, then bumps odd
            // heights because YUV420P halves the chroma height. For example, 1920x1080 at width
            // 333 gives 187.3, which rounds to 187 and is bumped to 188.
            var height = Convert.ToInt32((Convert.ToDouble(mSz.Height) / Convert.ToDouble(mSz.Width)) * width);
            // check height is divisible by 2
            if (height % 2 != 0)
            {
                height += 1;
            }

            return EncodeStatic(m, new Size(width, height));
        }


        public static byte[] EncodeStatic(Mat m, AVPixelFormat fmt = AVPixelFormat.AV_PIX_FMT_YUV420P, int quality = 0)
        {
            using (var encoder = new Encoder(m, quality, fmt))
            {
                return encoder.Encode(m, "");
            }
        }

        public static byte[] EncodeStatic(Mat m, Size sz)
        {
            // Quality 0 is clamped up to 60 by MapUserQualityToQScaleRange, which gives the
            // coarsest setting, qscale 10.
            using (var encoder = new Encoder(m, sz, 0))
            {
                return encoder.Encode(m, "");
            }
        }

        public static byte[] EncodeStatic(Mat m, Size sz, string overlayText, int quality)
        {
            using (var encoder = new Encoder(m, sz, quality))
            {
                return encoder.Encode(m, overlayText);
            }
        }

        /// <summary>
        /// Takes ownership of frame: it is freed in finally even when encoding throws, so the
        /// caller must neither use nor free it afterwards.
        /// </summary>
        public byte[] EncodeFrame(AVFrame* frame)
        {
            using (var ms = new MemoryStream())
            {
                try
                {
                    Encode(frame, ms);
                    Flush(ms);
                    return ms.ToArray();
                }
                finally
                {
                    if (frame != null)
                    {
                        ffmpeg.av_frame_free(&frame);
                    }
                }
            }
        }

        /// <summary>
        ///     Encodes an AVFrame into a MemoryStream.  The AVFrame is converted to the target format and size.
        ///     Use this method to encode multiple frames into a single MemoryStream and then call the Flush() method at the end.
        /// </summary>
        /// <param name="frame">AVFrame</param>
        /// <param name="ms">MemoryStream to write to</param>
        /// <exception cref="Exception"></exception>
        public void Encode(AVFrame* frame, MemoryStream ms)
        {
            if (pConvertCtx != null)
            {
                // The source frame is read from row 0 over its full height, so it must have the
                // size and format the scaler was built for; the output always goes into
                // convertedFrame.
                ffmpeg.sws_scale(pConvertCtx, (byte*[])frame->data, (int[])frame->linesize, 0, frame->height, (byte*[])convertedFrame->data,
                    (int[])convertedFrame->linesize);

                if (ffmpeg.avcodec_send_frame(codecContext, convertedFrame) < 0)
                {
                    throw new ApplicationException("Error sending frame to codec.");
                }
            }
            else
            {
                if (ffmpeg.avcodec_send_frame(codecContext, frame) < 0)
                {
                    throw new ApplicationException("Error sending frame to codec.");
                }
            }

            // Drains every packet that is ready now; each one is copied out and unreferenced so
            // pkt can be reused by the next receive.
            while (ffmpeg.avcodec_receive_packet(codecContext, pkt) >= 0)
            {
                ms.Write(new ReadOnlySpan<byte>(pkt->data, pkt->size));
                ffmpeg.av_packet_unref(pkt);
            }
        }

        /// <summary>
        ///     Flushes the encoder.  Call this method after encoding multiple frames.
        /// </summary>
        /// <param name="ms">MemoryStream to write to</param>
        public void Flush(MemoryStream ms)
        {
            // MJPEG holds no frames back, so the packets left are drained without a null frame,
            // which would end the stream and fail every later frame.
            while (ffmpeg.avcodec_receive_packet(codecContext, pkt) == 0)
            {
                ms.Write(new ReadOnlySpan<byte>(pkt->data, pkt->size));
                ffmpeg.av_packet_unref(pkt);
            }
        }

        /// <summary>
        /// The fixed blocks pass the fields' own addresses, so av_packet_free and
        /// avcodec_free_context set those fields to null.
        /// </summary>
        public void Dispose()
        {
            if (convertedFrame != null)
            {
                var frame = convertedFrame;
                ffmpeg.av_frame_free(&frame);
                convertedFrame = null;
            }

            if (pConvertCtx != null)
            {
                ffmpeg.sws_freeContext(pConvertCtx);
                pConvertCtx = null;
            }

            fixed (AVPacket** p = &pkt)
            {
                ffmpeg.av_packet_free(p);
            }

            fixed (AVCodecContext** c = &codecContext)
            {
                ffmpeg.avcodec_free_context(c);
            }
        }
    }
}
