/*
 * Maps a user quality setting to an encoder CRF value in two ways. CalculateCRF interpolates
 * linearly within a per-codec range and returns -1 for codecs without a range; CalcCRF applies one
 * fixed scale that does not depend on the codec.
 */
namespace AlmeLio.RealTime;

using global::FFmpeg.AutoGen;
using System;
using System.Collections.Generic;

internal class CRFCalculator
{
    private static readonly Dictionary<AVCodecID, (int Min, int Max)> crfRanges = new() {
            { AVCodecID.AV_CODEC_ID_H264, (18, 40) },      // [x264], 0-51
            { AVCodecID.AV_CODEC_ID_HEVC, (18, 36) },      // [x265], 0-51
            { AVCodecID.AV_CODEC_ID_VP8, (10, 42) },       // [libvpx-vp8], 0-63
            { AVCodecID.AV_CODEC_ID_VP9, (20, 42) },       // [libvpx-vp9], 0-63
            { AVCodecID.AV_CODEC_ID_AV1, (20, 50) }        // [libaom-av1], 0-63
        };

    /// <summary>
    /// Scale 10 gives the range minimum (highest quality) and 0 the maximum. For example, H.264 at
    /// scale 7 gives 18 + (int)(22 * 0.3) = 18 + 6 = 24, because the cast truncates 6.6.
    /// </summary>
    public static int CalculateCRF(AVCodecID codecId, int qualityScale)
    {
        if (!crfRanges.TryGetValue(codecId, out var range)) {
            return -1; // means not set or unsupported codec
        }

        int minCRF = range.Min;
        int maxCRF = range.Max;

        // Linear interpolation between minCRF and maxCRF
        int crf = minCRF + (int)((maxCRF - minCRF) * ((10 - qualityScale) / 10.0));

        // Clamping keeps scales outside 0 to 10 within the codec's range.
        return Math.Clamp(crf, minCRF, maxCRF);
    }

    public static int CalcCRF(int quality)
    {
        // Quality 1 gives 40 and quality 10 gives 18. Quality 5 gives 40 - 9.78 = 30.22, which
        // rounds to 30.
        return Convert.ToInt32(40.0 - (quality - 1) * 2.4444444444444446);
    }
}
