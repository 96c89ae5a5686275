using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using Emgu.CV;
using FFmpeg.AutoGen;

namespace AlmeLio.FFmpeg
{
    /// <summary>
    /// Converts between pixel formats through libswscale, renting the scaler for the exact size,
    /// format and mode combination from SwsContextManager.
    /// </summary>
    public static class ColorConverter
    {
        /// <summary>
        /// Converts an image between pixel formats (by default BGR24 to YUV420P) using a pooled SwsContext.
        /// </summary>
        public static unsafe void Convert(Mat source,Mat target, int scaleMode,
            AVPixelFormat sourceFormat = AVPixelFormat.AV_PIX_FMT_BGR24,
            AVPixelFormat targetFormat = AVPixelFormat.AV_PIX_FMT_YUV420P)
        {
            Size sourceSize = source.Size;
            // Non-BGR24 frames are stored as Mats whose shape differs from the picture size, so
            // the real width and height come from RealSize.
            if (sourceFormat != AVPixelFormat.AV_PIX_FMT_BGR24)
                sourceSize = YUVTools.Processing.RealSize(source);

            Size targetSize = target.Size;
            if (targetFormat != AVPixelFormat.AV_PIX_FMT_BGR24)
                targetSize = YUVTools.Processing.RealSize(target);

            //Create the key
            var key = new ConversionParams(
                sourceSize.Width,
                sourceSize.Height,
                sourceFormat,
                targetSize.Width,
                targetSize.Height,
                targetFormat,
                scaleMode
            );

            //Get from pool (or create new instance)
            SwsContext* swsContext = SwsContextManager.Instance.Rent(key);

            try
            {
                /* Set up the plane pointers and line sizes over the source image data. */
                byte_ptrArray4 srcData = new();
                int_array4 srcLinesize = new();

                // Line sizes are computed with no padding, so the Mat buffer must be tightly
                // packed with planes back to back.
                ffmpeg.av_image_fill_linesizes(ref srcLinesize, sourceFormat, sourceSize.Width);

                byte* srcBuf = (byte*)source.DataPointer;

                // Splits the single contiguous buffer into per-plane pointers; for YUV420P that
                // gives the Y plane, then U, then V.
                ffmpeg.av_image_fill_pointers(ref srcData, sourceFormat, sourceSize.Height, srcBuf, ref srcLinesize);

                /* Then, set up the destination plane pointers */
                byte_ptrArray4 dstData = new();
                int_array4 dstLinesize = new();

                ffmpeg.av_image_fill_linesizes(ref dstLinesize, targetFormat, targetSize.Width);
                byte* dstBuf = (byte*)target.DataPointer;
                ffmpeg.av_image_fill_pointers(ref dstData, targetFormat, targetSize.Height, dstBuf, ref dstLinesize);

                // Finally, scale the data
                ffmpeg.sws_scale(swsContext, srcData, srcLinesize, 0, sourceSize.Height, dstData, dstLinesize);

            } finally
            {
                // Return the context to pool
                SwsContextManager.Instance.Return(key, swsContext);
            }
        }
    }
}
