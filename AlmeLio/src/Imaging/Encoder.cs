/*
 * Encodes OpenCV Mat images through FFmpeg. The Mat's memory is wrapped, not copied, as the source
 * frame. The scaler converts it into the converted frame, the codec context turns that into
 * packets, and the packets are appended to one reusable MemoryStream. The six-argument Initialize
 * must have created the source frame, scaler and codec context before any encode, and
 * PrepareSourceFrame throws if the source frame is missing. Static helpers borrow an encoder from
 * EncoderPool and copy the output out before giving it back.
 */
using System.Buffers;
using System.Drawing;
using Emgu.CV;
using FFmpeg.AutoGen;
using static FFmpeg.AutoGen.AVPixelFormat;
using static FFmpeg.AutoGen.ffmpeg;
using AlmeLio;
using AlmeLio.Utilities;

namespace AlmeLio.Imaging;

public sealed unsafe partial class Encoder : IDisposable
{
    private AVCodec* _codec;
    private AVCodecContext* _codecContext;
    private AVPacket* _packet;
    private SwsContext* _swsContext;
    private AVFrame* _convertedFrame;
    private AVFrame* _sourceFrame;
    private int _srcWidth;
    private int _srcHeight;
    private int _dstWidth;
    private int _dstHeight;
    private int _quality;
    private AVPixelFormat _pixelFormat;
    private const int DSTAlign = 16;
    /// <summary>
    /// The spans and stream handed out by EncodeToSpan and EncodeToStream point into this buffer,
    /// so the next encode on the same instance overwrites them.
    /// </summary>
    private readonly MemoryStream _reusableStream = new(1024 * 100);
    private bool _isDisposed;

    public Encoder()
    {
    }

    public void Initialize(Size size, int quality)
    {
        // Source and destination share one size, so this setup converts the pixel format without
        // rescaling.
        Initialize(size.Width, size.Height, size.Width, size.Height, AV_PIX_FMT_YUV420P, quality);
    }

    public static byte[] EncodeStatic(Mat frame)
    {
        Encoder? encoder = null;
        try
        {
            encoder = EncoderPool.Pool.Get();
            // ToArray copies the bytes inside the try, before the finally block returns the
            // encoder to the pool for reuse.
            return encoder.EncodeSingleImage(frame, null);
        }
        finally
        {
            EncoderPool.Pool.Return(encoder);
        }
    }

    public static byte[] EncodeStatic(Mat frame, int width)
    {
        Encoder? encoder = null;
        try
        {
            encoder = EncoderPool.Pool.Get();
            return encoder.ResizeSingleImageToSpan(frame, width, 0, null).ToArray();
        }
        finally
        {
            EncoderPool.Pool.Return(encoder);
        }
    }

    public static void EncodeStaticToFile(Mat frame, int width, string path, int quality = 0, string? overlayText = null)
    {
        Encoder? encoder = null;
        try
        {
            encoder = EncoderPool.Pool.Get();
            File.WriteAllBytes(path, encoder.ResizeSingleImageToSpan(frame, width, quality, overlayText).ToArray());
        }
        finally
        {
            EncoderPool.Pool.Return(encoder);
        }
    }

    public static string EncodeStaticToBase64(ReadOnlySpan<byte> file, int width = 0, int quality = 0)
    {
        Encoder? encoder = null;
        try
        {
            // A width of 0 returns the input bytes unchanged as base64 and borrows no encoder,
            // which is why the finally block checks for null.
            if (width == 0)
            {
                return file.ToBase64StringPooled();
            }
            encoder = EncoderPool.Pool.Get();
            return encoder.ResizeSingleImageToSpan(file, width, quality).ToBase64StringPooled();
        }
        finally
        {
            if (encoder != null)
            {
                EncoderPool.Pool.Return(encoder);
            }
        }
    }

    public static void EncodeStaticToFile(Mat frame, Size sz, string path, int quality = 0, string? overlayText = null)
    {
        Encoder? encoder = null;
        try
        {
            encoder = EncoderPool.Pool.Get();
            File.WriteAllBytes(path, encoder.ResizeSingleImageToSpan(frame, sz, quality, overlayText).ToArray());
        }
        finally
        {
            EncoderPool.Pool.Return(encoder);
        }
    }

    public unsafe ReadOnlySpan<byte> EncodeToSpan(Mat mat, string? overlayText = null)
    {
        if (_isDisposed) throw new ObjectDisposedException(nameof(Encoder));
        // Overlay text is drawn only on single-channel Mats, the planar layout PrepareSourceFrame
        // handles; other Mats ignore the text.
        if (!string.IsNullOrEmpty(overlayText) && mat.NumberOfChannels == 1)
        {
            YuvDrawing.DrawText(mat, [overlayText], Enums.OverlayLocation.BottomMiddle);
        }
        // Truncating instead of replacing the stream keeps the grown buffer and drops the previous
        // frame's bytes.
        _reusableStream.SetLength(0);
        PrepareSourceFrame(mat);
        EncodeFrame(_sourceFrame, _reusableStream);
        // GetBuffer can be longer than the data written, so the span is cut to Length.
        return new ReadOnlySpan<byte>(_reusableStream.GetBuffer(), 0, (int)_reusableStream.Length);
    }

    public unsafe Stream EncodeToStream(Mat mat, string? overlayText = null)
    {
        if (_isDisposed) throw new ObjectDisposedException(nameof(Encoder));
        if (!string.IsNullOrEmpty(overlayText) && mat.NumberOfChannels == 1)
        {
            YuvDrawing.DrawText(mat, [overlayText], Enums.OverlayLocation.BottomMiddle);
        }
        _reusableStream.SetLength(0);
        PrepareSourceFrame(mat);
        EncodeFrame(_sourceFrame, _reusableStream);
        // Rewound so the caller reads from the start; the stream still belongs to this encoder.
        _reusableStream.Position = 0;
        return _reusableStream;
    }

    public byte[] Encode(Mat mat, string? overlayText = null)
    {
        return EncodeToSpan(mat, overlayText).ToArray();
    }

    public ReadOnlySpan<byte> ResizeSingleImageToSpan(Mat mat, int width, int quality = 0, string? overlayText = null)
    {
        Size originalSize = YUVTools.Processing.RealSize(mat);
        double aspectRatio = originalSize.Width / (double)originalSize.Height;
        // Both sizes are rounded up to even, which 4:2:0 chroma planes need. Example: a 1920x1080
        // image at width 641 gives 641/1.777… = 360.56, truncated to 360, then 361 & ~1 = 360, and
        // the width becomes 642.
        int height = ((int)(width / aspectRatio) + 1) & ~1;
        width = (width + 1) & ~1;
        Size targetSize = new(width, height);
        return ResizeSingleImageToSpan(mat, targetSize, quality, overlayText);
    }

    public ReadOnlySpan<byte> ResizeSingleImageToSpan(string path, Size targetSize, int quality = 0)
    {
        byte[] bytes = File.ReadAllBytes(path);
        var decoder = DecoderPool.Pool.Get();
        try
        {
            var mat = decoder.DecodeSingleImage(bytes);
            // Encoding finishes inside the try, so the decoder goes back to the pool only after
            // the output exists.
            return EncodeSingleImageToSpan(mat, targetSize, quality);
        }
        finally
        {
            DecoderPool.Pool.Return(decoder);
        }
    }

    public ReadOnlySpan<byte> ResizeSingleImageToSpan(ReadOnlySpan<byte> imageData, int width, int quality = 0)
    {
        var decoder = DecoderPool.Pool.Get();
        try
        {
            var mat = decoder.DecodeSingleImage(imageData);
            Size originalSize = YUVTools.Processing.RealSize(mat);
            double aspectRatio = originalSize.Width / (double)originalSize.Height;
            // Unlike the Mat overload, the height here is only truncated and not rounded to even;
            // 1000 wide from 1920x1080 gives 562.
            Size targetSize = new(width, (int)(width / aspectRatio));
            return EncodeSingleImageToSpan(mat, targetSize, quality);
        }
        finally
        {
            DecoderPool.Pool.Return(decoder);
        }
    }

    public ReadOnlySpan<byte> EncodeSingleImageToSpan(Mat mat, int quality, string? overlayText = null)
    {
        // The Mat's own size is the target, so nothing is resized.
        return EncodeSingleImageToSpan(mat, YUVTools.Processing.RealSize(mat), quality, overlayText);
    }

    public ReadOnlySpan<byte> EncodeSingleImageToSpan(Mat mat, string? overlayText = null)
    {
        return EncodeSingleImageToSpan(mat, YUVTools.Processing.RealSize(mat), 0, overlayText);
    }

    public byte[] EncodeSingleImage(Mat mat, Size targetSize, int quality, string? overlayText = null)
    {
        return EncodeSingleImageToSpan(mat, targetSize, quality, overlayText).ToArray();
    }

    public byte[] EncodeSingleImage(Mat mat, int quality, string? overlayText = null)
    {
        return EncodeSingleImageToSpan(mat, quality, overlayText).ToArray();
    }

    public byte[] EncodeSingleImage(Mat mat, string? overlayText = null)
    {
        return EncodeSingleImageToSpan(mat, overlayText).ToArray();
    }

    private AVFrame* PrepareSourceFrame(Mat m)
    {
        if (_sourceFrame == null)
            throw new ApplicationException("Source frame not initialized");

        // The frame points straight at the Mat's pixels, so the Mat must stay alive and unchanged
        // until EncodeFrame has run.
        byte* rgb24 = (byte*)m.DataPointer;

        _sourceFrame->data[0] = rgb24;
        _sourceFrame->linesize[0] = m.Step;
        // A single-channel Mat is read as a stacked planar 4:2:0 buffer: _srcHeight luma rows,
        // then U, then V at half the stride. Example: Step 640 and _srcHeight 480 put U at offset
        // 307200 and V at 307200 + 320*240 = 384000.
        if (m.NumberOfChannels == 1)
        {
            int lumaStr = m.Step;
            int chromaStrU = m.Step / 2;
            int chromaStrV = m.Step / 2;
            int lumaSize = (lumaStr) * _srcHeight;
            int chromaSize = (chromaStrU) * (_srcHeight / 2);

            _sourceFrame->data[0] = rgb24;
            _sourceFrame->data[1] = rgb24 + lumaSize;
            _sourceFrame->data[2] = rgb24 + lumaSize + chromaSize;
            _sourceFrame->linesize[0] = lumaStr;
            _sourceFrame->linesize[1] = chromaStrU;
            _sourceFrame->linesize[2] = chromaStrV;
        }
        return _sourceFrame;
    }

    private void EncodeFrame(AVFrame* frame, MemoryStream ms)
    {
        // Converts the whole source frame, in both size and pixel format, into the frame the codec
        // expects.
        sws_scale(_swsContext, frame->data, frame->linesize, 0, frame->height, _convertedFrame->data, _convertedFrame->linesize);

        if (avcodec_send_frame(_codecContext, _convertedFrame) < 0)
        {
            throw new ApplicationException("Error sending frame to codec.");
        }

        // Drains every packet the codec has ready; the loop ends when receive returns an error
        // code, such as when the codec needs more input. Each packet is unreferenced after it is
        // copied so that _packet can be reused.
        while (avcodec_receive_packet(_codecContext, _packet) >= 0)
        {
            ms.Write(new ReadOnlySpan<byte>(_packet->data, _packet->size));
            av_packet_unref(_packet);
        }
    }

    private static (int min, int max) MapUserQualityToQScaleRange(int quality)
    {
        // Values below 1, such as the default 0, fall back to the configured JPEG quality, and the
        // clamp then applies to that value as well.
        if (quality < 1) quality = Statics.Conf.JPEGQuality;
        quality = Math.Clamp(quality, 1, 100);

        // Maps quality 1..100 onto one FFmpeg qscale value, where higher quality gives a lower
        // value: 100 gives 1, 80 gives 1 + 6 = 7, and 1 gives 1 + round(29.7) = 31. Min and max
        // are equal, so the scale is fixed.
        int q = 1 + (int)Math.Round((100 - quality) / 100.0 * 30.0);
        int min = q;
        int max = q;

        return (min, max);
    }

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_isDisposed)
            return;

        ReleaseUnmanagedResources();

        _reusableStream.Dispose();

        _isDisposed = true;
    }

    private void ReleaseUnmanagedResources()
    {
        ReleaseScaler();
        ReleaseCodec();
    }

    private void ReleaseCodec()
    {
        if (_codecContext != null && _packet != null)
        {
            // Sending a null frame puts the codec into draining mode, and the packets left in it
            // are received and thrown away before the context is freed.
            avcodec_send_frame(_codecContext, null); // flush encoder

            while (avcodec_receive_packet(_codecContext, _packet) == 0)
            {
                av_packet_unref(_packet);
            }
        }
        if (_convertedFrame != null)
        {
            // The free functions take a pointer to a pointer, and a class field's address can't be
            // taken without pinning, so a local copy is passed; nulling the field afterwards makes
            // a repeat release harmless.
            AVFrame* convertedFrame = _convertedFrame;
            av_frame_free(&convertedFrame);
            _convertedFrame = null;
        }

        if (_packet != null)
        {
            AVPacket* packet = _packet;
            av_packet_free(&packet);
            _packet = null;
        }

        if (_codecContext != null)
        {
            AVCodecContext* codecContext = _codecContext;
            avcodec_free_context(&codecContext);
            _codecContext = null;
        }
    }

    private void ReleaseScaler()
    {

        if (_sourceFrame != null)
        {
            AVFrame* sourceFrame = _sourceFrame;
            av_frame_free(&sourceFrame);
            _sourceFrame = null;
        }


        if (_swsContext != null)
        {
            // sws_freeContext takes the pointer itself and cannot clear the field, so the field is
            // nulled here.
            sws_freeContext(_swsContext);
            _swsContext = null;
        }
    }
}
