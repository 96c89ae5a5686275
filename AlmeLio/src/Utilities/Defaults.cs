using FFmpeg.AutoGen;

namespace AlmeLio.Utilities
{
    /// <summary>
    /// Defaults the frame pipeline shares (imported with using static).
    /// </summary>
    public static class Defaults
    {
        /// <summary>
        /// Maps FFmpeg's deprecated full-range ("J") pixel formats to their plain formats; isFullRange
        /// tells that the samples use the full 0-255 range.
        /// </summary>
        public static AVPixelFormat NormalizePixelFormat(this AVPixelFormat format, out bool isFullRange)
        {
            isFullRange = true;
            switch (format)
            {
                case AVPixelFormat.AV_PIX_FMT_YUVJ420P:
                    return AVPixelFormat.AV_PIX_FMT_YUV420P;
                case AVPixelFormat.AV_PIX_FMT_YUVJ422P:
                    return AVPixelFormat.AV_PIX_FMT_YUV422P;
                case AVPixelFormat.AV_PIX_FMT_YUVJ444P:
                    return AVPixelFormat.AV_PIX_FMT_YUV444P;
                case AVPixelFormat.AV_PIX_FMT_YUVJ440P:
                    return AVPixelFormat.AV_PIX_FMT_YUV440P;
                case AVPixelFormat.AV_PIX_FMT_YUVJ411P:
                    return AVPixelFormat.AV_PIX_FMT_YUV411P;
                default:
                    isFullRange = false;
                    return format;
            }
        }
    }
}
