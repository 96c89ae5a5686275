using Emgu.CV;
using FFmpeg.AutoGen;
using System.Drawing;

namespace AlmeLio.Utilities
{
    public static partial class PreviewGenerator
    {
        /// <summary>
        /// Scales a decoded frame into outMat as YUV420 of outSize (the Y plane, then U and V).
        /// The scaler is kept in *sws and made again only when the frame's size or format changes;
        /// the caller frees it. False when the frame can't be converted.
        /// </summary>
        private static unsafe bool ConvertFrame(SwsContext** sws, AVFrame* frame, Mat outMat, Size outSize)
        {
            if (frame->width <= 0 || frame->height <= 0)
                return false;
            *sws = ffmpeg.sws_getCachedContext(*sws, frame->width, frame->height, (AVPixelFormat)frame->format,
                outSize.Width, outSize.Height, AVPixelFormat.AV_PIX_FMT_YUV420P, ffmpeg.SWS_BILINEAR, null, null, null);
            if (*sws == null)
                return false;

            byte* p = (byte*)outMat.DataPointer;
            int w = outSize.Width, h = outSize.Height;
            var data = new byte_ptrArray4();
            var linesize = new int_array4();
            data[0] = p;
            data[1] = p + w * h;
            data[2] = data[1] + w / 2 * (h / 2);
            linesize[0] = w;
            linesize[1] = linesize[2] = w / 2;
            return ffmpeg.sws_scale(*sws, frame->data, frame->linesize, 0, frame->height, data, linesize) > 0;
        }
    }
}
