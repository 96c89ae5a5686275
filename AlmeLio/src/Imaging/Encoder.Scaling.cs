using System.Drawing;
using Emgu.CV;
using FFmpeg.AutoGen;
using static FFmpeg.AutoGen.AVPixelFormat;
using static FFmpeg.AutoGen.ffmpeg;

namespace AlmeLio.Imaging;

public sealed unsafe partial class Encoder
{
    /// <summary>
    /// Sets the encoder up for frames of the source size and format, scaled to the target size.
    /// The same settings again keep the current codec and scaler.
    /// </summary>
    public void Initialize(int srcWidth, int srcHeight, int dstWidth, int dstHeight, AVPixelFormat sourceFormat, int quality)
    {
        if (_isDisposed) throw new ObjectDisposedException(nameof(Encoder));
        if (_codecContext != null && _srcWidth == srcWidth && _srcHeight == srcHeight && _dstWidth == dstWidth &&
            _dstHeight == dstHeight && _pixelFormat == sourceFormat && _quality == quality)
            return;

        ReleaseUnmanagedResources();

        _srcWidth = srcWidth;
        _srcHeight = srcHeight;
        _dstWidth = dstWidth;
        _dstHeight = dstHeight;
        _pixelFormat = sourceFormat;
        _quality = quality;

        _codec = avcodec_find_encoder(AVCodecID.AV_CODEC_ID_MJPEG);
        if (_codec == null)
            throw new ApplicationException("JPEG encoder not found.");

        _codecContext = avcodec_alloc_context3(_codec);
        if (_codecContext == null)
            throw new ApplicationException("Could not allocate codec context.");

        _codecContext->width = dstWidth;
        _codecContext->height = dstHeight;
        _codecContext->time_base = new AVRational { num = 1, den = 25 };
        _codecContext->pix_fmt = AV_PIX_FMT_YUV420P;
        _codecContext->color_range = AVColorRange.AVCOL_RANGE_JPEG; // Full range

        var qm = MapUserQualityToQScaleRange(quality);
        _codecContext->qmin = qm.min;
        _codecContext->qmax = qm.max;

        if (avcodec_open2(_codecContext, _codec, null) < 0)
            throw new ApplicationException("Could not open codec.");

        _packet = av_packet_alloc();
        if (_packet == null)
            throw new ApplicationException("Could not allocate AVPacket.");

        _convertedFrame = av_frame_alloc();
        if (_convertedFrame == null)
            throw new ApplicationException("Could not allocate converted frame.");
        _convertedFrame->format = (int)AV_PIX_FMT_YUV420P;
        _convertedFrame->color_range = AVColorRange.AVCOL_RANGE_JPEG;
        _convertedFrame->width = dstWidth;
        _convertedFrame->height = dstHeight;
        if (av_frame_get_buffer(_convertedFrame, DSTAlign) < 0)
            throw new ApplicationException("Could not allocate buffer for converted frame.");

        _sourceFrame = av_frame_alloc();
        if (_sourceFrame == null)
            throw new ApplicationException("Could not allocate source frame.");
        _sourceFrame->format = (int)sourceFormat;
        _sourceFrame->width = srcWidth;
        _sourceFrame->height = srcHeight;

        // Camera YUV is video range; BGR and grey pictures are full range. The JPEG is written
        // full range either way.
        bool srcFullRange = sourceFormat != AV_PIX_FMT_YUV420P;
        _swsContext = Decoder.CreateScaler(srcWidth, srcHeight, sourceFormat, srcFullRange, dstWidth, dstHeight, AV_PIX_FMT_YUV420P, true, SWS_BILINEAR);
    }

    public static byte[] EncodeStatic(Mat frame, Size size)
    {
        Encoder? encoder = null;
        try
        {
            encoder = EncoderPool.Pool.Get();
            return encoder.EncodeSingleImage(frame, size, 0);
        }
        finally
        {
            EncoderPool.Pool.Return(encoder);
        }
    }

    public ReadOnlySpan<byte> EncodeSingleImageToSpan(Mat mat, Size targetSize, int quality, string? overlayText = null)
    {
        Size src = YUVTools.Processing.RealSize(mat);
        if (targetSize.IsEmpty)
            targetSize = src;
        Initialize(src.Width, src.Height, targetSize.Width, targetSize.Height, SourceFormat(mat), quality);
        return EncodeToSpan(mat, overlayText);
    }

    public ReadOnlySpan<byte> ResizeSingleImageToSpan(Mat mat, Size targetSize, int quality = 0, string? overlayText = null)
    {
        return EncodeSingleImageToSpan(mat, targetSize, quality, overlayText);
    }

    /// <summary>
    /// One channel is a packed YUV420P picture, three are BGR and four BGRA.
    /// </summary>
    private static AVPixelFormat SourceFormat(Mat mat) => mat.NumberOfChannels switch
    {
        3 => AV_PIX_FMT_BGR24,
        4 => AV_PIX_FMT_BGRA,
        _ => AV_PIX_FMT_YUV420P
    };
}
