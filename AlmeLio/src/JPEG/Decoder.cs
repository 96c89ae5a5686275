/*
 * Wraps an FFmpeg MJPEG decoder that turns JPEG bytes into decoded frames. The constructor opens
 * the codec and allocates one frame and one packet that every decode reuses. Dispose releases
 * these together with any conversion context and buffer that SetupConversion created. The static
 * helpers build a throwaway decoder per call: one hands back a cloned Mat, the other a raw frame
 * kept alive past disposal.
 */
using System;
using System.Runtime.InteropServices;
using Emgu.CV;
using FFmpeg.AutoGen;
using ffmpeg = FFmpeg.AutoGen.ffmpeg;

namespace AlmeLio.Imaging
{
    public unsafe partial class Decoder : IDisposable
    {
        private AVCodecContext* _codecContext;
        private AVFrame*        _frame;
        internal AVPacket*      _packet;
        private SwsContext*     _pConvertContext;
        /// <summary>
        /// Unmanaged buffer owned by this instance, allocated by SetupConversion and freed with
        /// FreeHGlobal in Dispose.
        /// </summary>
        private nint            _pConvertedFrameBuffer = nint.Zero;

        private byte_ptrArray4 dstData;
        private int_array4     dstLinesize;
        /// <summary>
        /// An alignment of 1 packs rows with no padding, so a 640-pixel-wide BGR24 row takes
        /// exactly 1920 bytes.
        /// </summary>
        private static int     DSTAlign = 1;

        private bool _initializedConversion;
        private bool _disposed;
        /// <summary>
        /// When set, Dispose leaves _frame allocated so that a frame already handed out stays
        /// valid.
        /// </summary>
        private bool _keepFrame;

        /// <summary>
        /// Each failure throws; the codec is opened before the frame and packet are allocated.
        /// </summary>
        public Decoder()
        {
            AVCodec* codec = ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_MJPEG);
            if (codec == null)
            {
                throw new Exception("MJPEG codec not found.");
            }

            _codecContext = ffmpeg.avcodec_alloc_context3(codec);
            if (_codecContext == null)
            {
                throw new Exception("Could not allocate codec context.");
            }

            if (ffmpeg.avcodec_open2(_codecContext, codec, null) < 0)
            {
                throw new Exception("Could not open codec.");
            }

            _frame = ffmpeg.av_frame_alloc();
            if (_frame == null)
            {
                throw new Exception("Could not allocate AVFrame.");
            }

            _packet = ffmpeg.av_packet_alloc();
            if (_packet == null)
            {
                throw new Exception("Could not allocate AVPacket.");
            }
        }

        public static Mat DecodeStatic(byte[] data)
        {
            using (var decoder = new Decoder())
            {
                var mat = decoder.Decode(data);
                // Cloned inside the using block so the returned Mat owns its data after the
                // decoder is disposed.
                return mat.Clone();
            }
        }

        public static AVFrame* DecodeFrameStatic(byte[] jpegData)
        {
            using (var decoder = new Decoder())
            {
                // The caller takes ownership of the returned frame and has to free it with
                // av_frame_free, since Dispose now skips it.
                decoder._keepFrame = true;
                var frame = decoder.DecodeFrame(jpegData);
                return frame;
            }
        }

        /// <summary>
        /// Returns this decoder's own _frame, so each call overwrites what the previous one
        /// returned; null means the codec produced no frame for this packet.
        /// </summary>
        public AVFrame* DecodeFrame(byte[] jpegData)
        {
            using (var decoder = new Decoder())
            {
                // The packet borrows the pinned array instead of copying it, so its data pointer
                // is valid only inside this block.
                fixed (byte* ptr = jpegData)
                {
                    _packet->data = ptr;
                    _packet->size = jpegData.Length;

                    // Send the packet to the codec
                    int response = ffmpeg.avcodec_send_packet(_codecContext, _packet);
                    if (response < 0)
                    {
                        throw new ApplicationException("Error sending packet to codec.");
                    }

                    // Receive the decoded frame from the codec
                    response = ffmpeg.avcodec_receive_frame(_codecContext, _frame);
                    if (response == ffmpeg.AVERROR_EOF || response == ffmpeg.EAGAIN)
                    {
                        return null; // End of stream or no frame available
                    }

                    if (response < 0)
                    {
                        throw new ApplicationException("Error receiving frame from codec.");
                    }

                    return _frame; // Return the decoded frame
                }
            }
        }

        private void SetupConversion(AVPixelFormat srcFmt, int width, int height,
            AVPixelFormat targetFormat)
        {
            _pConvertContext = ffmpeg.sws_getContext(width, height,
                srcFmt, width,
                height, targetFormat,
                ffmpeg.SWS_FAST_BILINEAR, null, null, null);
            if (_pConvertContext == null)
            {
                throw new Exception("Could not initialize SWS context for conversion.");
            }

            // Size of one tightly packed image at DSTAlign 1; av_image_fill_arrays then splits the
            // buffer below into planes and fills dstData and dstLinesize.
            int size = ffmpeg.av_image_get_buffer_size(targetFormat, width, height, DSTAlign);

            _pConvertedFrameBuffer = Marshal.AllocHGlobal(size);
            if (ffmpeg.av_image_fill_arrays(ref dstData, ref dstLinesize, (byte*)_pConvertedFrameBuffer,
                    targetFormat, width, height, DSTAlign) < 0)
            {
                throw new Exception("av_image_fill_arrays failed.");
            }

            _initializedConversion = true;
        }

        private void EnsureNotDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException("Decoder");
        }

        /// <summary>
        /// Safe to call twice. Pointers are copied to locals because the free functions take a
        /// pointer to the pointer and null it.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            if (_pConvertedFrameBuffer != nint.Zero)
            {
                Marshal.FreeHGlobal(_pConvertedFrameBuffer);
                _pConvertedFrameBuffer = nint.Zero;
            }

            if (_pConvertContext != null)
            {
                ffmpeg.sws_freeContext(_pConvertContext);
                _pConvertContext = null;
            }

            // A frame handed out through DecodeFrameStatic is skipped here.
            if (_frame != null && !_keepFrame)
            {
                var frame = _frame;
                ffmpeg.av_frame_free(&frame);
                _frame = null;
            }

            if (_packet != null)
            {
                var packet = _packet;
                ffmpeg.av_packet_free(&packet);
                _packet = null;
            }

            if (_codecContext != null)
            {
                var codecContext = _codecContext;
                ffmpeg.avcodec_free_context(&codecContext);
                _codecContext = null;
            }

            _disposed = true; // Mark as disposed
        }
    }
}
