using System.Drawing;
using Emgu.CV;
using Emgu.CV.CvEnum;
using FFmpeg.AutoGen;
using static FFmpeg.AutoGen.ffmpeg;

namespace AlmeLio.Imaging;

/// <summary>
/// Image decoding (the rest of the class is in JPEG/Decoder.cs). Still images of any format the
/// linked FFmpeg decodes are turned into YUV420P Mats: one 8-bit plane 1.5 times the picture
/// height. DecodeSingleImage returns a Mat over the decoder's own buffer, valid until the next
/// decode; callers that keep it Clone it.
/// </summary>
public unsafe partial class Decoder
{
    private Mat _mat;
    private int _convWidth;
    private int _convHeight;
    private AVPixelFormat _convFormat = AVPixelFormat.AV_PIX_FMT_NONE;

    public Mat Decode(byte[] data)
    {
        return DecodeSingleImage(data);
    }

    /// <summary>
    /// A length of zero or less decodes the whole array.
    /// </summary>
    public Mat DecodeSingleImage(byte[] data, int length = 0)
    {
        if (length <= 0 || length > data.Length)
            length = data.Length;
        return DecodeSingleImage(new ReadOnlySpan<byte>(data, 0, length));
    }

    public Mat DecodeSingleImage(ReadOnlySpan<byte> data)
    {
        EnsureNotDisposed();
        AVFrame* frame = DecodeToFrame(data);
        if (frame == null)
            throw new ApplicationException("Could not decode image.");

        try
        {
            var format = (AVPixelFormat)frame->format;
            if (!_initializedConversion || _convWidth != frame->width || _convHeight != frame->height || _convFormat != format)
            {
                FreeConversion();
                SetupConversion(format, frame->width, frame->height, AVPixelFormat.AV_PIX_FMT_YUV420P);
                _convWidth = frame->width;
                _convHeight = frame->height;
                _convFormat = format;
                // The Mat wraps the packed planes: the luma plane then the two chroma planes.
                _mat = new Mat(frame->height * 3 / 2, frame->width, DepthType.Cv8U, 1, _pConvertedFrameBuffer, dstLinesize[0]);
            }

            sws_scale(_pConvertContext, frame->data, frame->linesize, 0, frame->height, dstData, dstLinesize);
            return _mat;
        }
        finally
        {
            av_frame_unref(frame);
        }
    }

    /// <summary>
    /// Decodes into a new 4-channel BGRA Mat the caller owns, keeping any transparency. Returns
    /// null when the data holds no picture.
    /// </summary>
    public Mat DecodeSingleImageBgra(byte[] data)
    {
        EnsureNotDisposed();
        AVFrame* frame = DecodeToFrame(data);
        if (frame == null)
            return null;

        SwsContext* sws = null;
        try
        {
            sws = sws_getContext(frame->width, frame->height, (AVPixelFormat)frame->format,
                frame->width, frame->height, AVPixelFormat.AV_PIX_FMT_BGRA, SWS_BILINEAR, null, null, null);
            if (sws == null)
                return null;

            var mat = new Mat(frame->height, frame->width, DepthType.Cv8U, 4);
            var dst = new byte_ptrArray4();
            var dstStride = new int_array4();
            dst[0] = (byte*)mat.DataPointer;
            dstStride[0] = mat.Step;
            sws_scale(sws, frame->data, frame->linesize, 0, frame->height, dst, dstStride);
            return mat;
        }
        finally
        {
            if (sws != null)
                sws_freeContext(sws);
            av_frame_unref(frame);
        }
    }

    /// <summary>
    /// The picture type by its leading bytes, for the types a browser shows; null for anything
    /// else.
    /// </summary>
    public static string GetBrowserMimeType(byte[] data)
    {
        return DetectCodec(data) switch
        {
            AVCodecID.AV_CODEC_ID_MJPEG => "image/jpeg",
            AVCodecID.AV_CODEC_ID_PNG => "image/png",
            AVCodecID.AV_CODEC_ID_GIF => "image/gif",
            AVCodecID.AV_CODEC_ID_WEBP => "image/webp",
            AVCodecID.AV_CODEC_ID_BMP => "image/bmp",
            _ => null
        };
    }

    /// <summary>
    /// A scaler between two sizes and formats. scaleMode holds the SWS_* flags (0 picks
    /// bilinear); the full-range flags set the source and target range so JPEG-range and
    /// video-range YUV convert correctly.
    /// </summary>
    public static SwsContext* CreateScaler(int srcWidth, int srcHeight, AVPixelFormat srcFormat, bool srcFullRange,
        int dstWidth, int dstHeight, AVPixelFormat dstFormat, bool dstFullRange, int scaleMode)
    {
        int flags = scaleMode > 0 ? scaleMode : SWS_BILINEAR;
        SwsContext* ctx = sws_getContext(srcWidth, srcHeight, srcFormat, dstWidth, dstHeight, dstFormat, flags, null, null, null);
        if (ctx == null)
            throw new ApplicationException("Could not initialize the conversion context.");

        int* invTable;
        int* table;
        int srcRange, dstRange, brightness, contrast, saturation;
        if (sws_getColorspaceDetails(ctx, &invTable, &srcRange, &table, &dstRange, &brightness, &contrast, &saturation) >= 0)
        {
            var inv = *(int_array4*)invTable;
            var coefficients = *(int_array4*)table;
            sws_setColorspaceDetails(ctx, ref inv, srcFullRange ? 1 : 0, ref coefficients, dstFullRange ? 1 : 0, brightness, contrast, saturation);
        }
        return ctx;
    }

    private static AVCodecID DetectCodec(ReadOnlySpan<byte> d)
    {
        if (d.Length >= 3 && d[0] == 0xFF && d[1] == 0xD8 && d[2] == 0xFF)
            return AVCodecID.AV_CODEC_ID_MJPEG;
        if (d.Length >= 8 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
            return AVCodecID.AV_CODEC_ID_PNG;
        if (d.Length >= 6 && d[0] == 'G' && d[1] == 'I' && d[2] == 'F' && d[3] == '8')
            return AVCodecID.AV_CODEC_ID_GIF;
        if (d.Length >= 12 && d[0] == 'R' && d[1] == 'I' && d[2] == 'F' && d[3] == 'F' && d[8] == 'W' && d[9] == 'E' && d[10] == 'B' && d[11] == 'P')
            return AVCodecID.AV_CODEC_ID_WEBP;
        if (d.Length >= 2 && d[0] == 'B' && d[1] == 'M')
            return AVCodecID.AV_CODEC_ID_BMP;
        if (d.Length >= 4 && ((d[0] == 'I' && d[1] == 'I' && d[2] == 42 && d[3] == 0) || (d[0] == 'M' && d[1] == 'M' && d[2] == 0 && d[3] == 42)))
            return AVCodecID.AV_CODEC_ID_TIFF;
        return AVCodecID.AV_CODEC_ID_NONE;
    }

    /// <summary>
    /// Sends the data as one padded packet and receives the picture into _frame. JPEG goes
    /// through the decoder's own MJPEG context; other types get a context for the call.
    /// </summary>
    private AVFrame* DecodeToFrame(ReadOnlySpan<byte> data)
    {
        var codecId = DetectCodec(data);
        if (codecId == AVCodecID.AV_CODEC_ID_NONE)
            throw new NotSupportedException("Unknown image format.");

        AVCodecContext* ctx = _codecContext;
        bool ownContext = codecId != AVCodecID.AV_CODEC_ID_MJPEG;
        if (ownContext)
        {
            AVCodec* codec = avcodec_find_decoder(codecId);
            if (codec == null)
                throw new NotSupportedException("No decoder for " + codecId);
            ctx = avcodec_alloc_context3(codec);
            if (ctx == null || avcodec_open2(ctx, codec, null) < 0)
            {
                avcodec_free_context(&ctx);
                throw new ApplicationException("Could not open decoder for " + codecId);
            }
        }

        try
        {
            // av_new_packet adds the zeroed padding the decoders read past the end.
            if (av_new_packet(_packet, data.Length) < 0)
                throw new ApplicationException("Could not allocate packet.");
            data.CopyTo(new Span<byte>(_packet->data, data.Length));
            _packet->flags |= AV_PKT_FLAG_KEY;

            int ret = avcodec_send_packet(ctx, _packet);
            av_packet_unref(_packet);
            if (ret < 0)
                return null;

            ret = avcodec_receive_frame(ctx, _frame);
            if (ret == AVERROR(EAGAIN))
            {
                // Decoders that hold a frame back give it up on a flush.
                avcodec_send_packet(ctx, null);
                ret = avcodec_receive_frame(ctx, _frame);
                avcodec_flush_buffers(ctx);
            }
            return ret < 0 ? null : _frame;
        }
        finally
        {
            if (ownContext)
                avcodec_free_context(&ctx);
        }
    }

    private void FreeConversion()
    {
        _mat?.Dispose();
        _mat = null;
        if (_pConvertedFrameBuffer != nint.Zero)
        {
            System.Runtime.InteropServices.Marshal.FreeHGlobal(_pConvertedFrameBuffer);
            _pConvertedFrameBuffer = nint.Zero;
        }
        if (_pConvertContext != null)
        {
            sws_freeContext(_pConvertContext);
            _pConvertContext = null;
        }
        _initializedConversion = false;
    }
}
