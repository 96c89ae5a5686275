using System;
using SD = System.Drawing;

namespace AlmeLio.Analytics;

/// <summary>
/// Cheap clothing descriptor: normalised colour and brightness histograms of a person,
/// one for the top half and one for the bottom.
///
/// 64 colour cells and 8 brightness bins per part, each part normalised by its own
/// sample count. Colour is what distinguishes clothes - shape is barely there at this size.
/// </summary>
internal static class AppearanceDescriptor
{
    private const int ColourBins = 64;
    private const int BrightBins = 8;
    private const int PartLength = ColourBins + BrightBins;   // 72

    public const int Length = PartLength * 2;                  // 144

    /// <summary>
    /// Descriptor for a box in full-resolution I420, top half then bottom half.
    /// Null when the frame is malformed or the box is too small to say anything about.
    ///
    /// Reads nothing beyond the frame: the box is clipped to it first, and the buffer is
    /// checked against the given <paramref name="width"/> and <paramref name="height"/>
    /// rather than derived from the rectangle.
    /// </summary>
    public static float[] Compute(ReadOnlySpan<byte> i420, int width, int height, SD.Rectangle box)
    {
        // Width and height must be even, because the chroma planes are exactly half size; the
        // length check covers Y plus both chroma planes, e.g. 640x480 needs 460800 bytes.
        if (width <= 0 || height <= 0 || (width & 1) != 0 || (height & 1) != 0 || i420.Length < width * height * 3 / 2)
        {
            return null;
        }

        box.Intersect(new SD.Rectangle(0, 0, width, height));
        // Below 8x16 the band and the two halves would cover only a few chroma samples.
        if (box.Width < 8 || box.Height < 16)
        {
            return null;
        }

        // Band rather than the whole box: the body's own middle columns are sampled so
        // the background on either side of it stays out of the descriptor.
        int x0 = box.X + box.Width / 5;
        // The band drops a fifth of the width from each side: a 100-wide box at X=0 samples
        // columns 20 to 80.
        int x1 = box.Right - box.Width / 5;

        var d = new float[Length];
        // The top part spans 10% to 50% of the height and the bottom part 50% to 90%, leaving out
        // the head and the feet.
        Part(i420, width, height, x0, x1, box.Y + box.Height / 10, box.Y + box.Height / 2, d, 0);
        Part(i420, width, height, x0, x1, box.Y + box.Height / 2, box.Y + box.Height * 9 / 10, d, PartLength);
        return d;
    }

    /// <summary>I420: Y plane on top, then U, then V, each at half resolution.</summary>
    private static void Part(ReadOnlySpan<byte> i420, int width, int height, int x0, int x1, int y0, int y1, float[] d, int offset)
    {
        // Chroma offsets use cw as the row stride, which only holds because the width was checked
        // to be even.
        var cw = width / 2;
        var ch = height / 2;
        var yPlane = width * height;
        var uPlane = yPlane + cw * ch;

        var col0 = x0 / 2;
        // At least one column and one row are always sampled, and the upper bound is clamped to
        // the chroma plane.
        var col1 = Math.Min(cw, Math.Max(col0 + 1, x1 / 2));
        var row0 = y0 / 2;
        var row1 = Math.Min(ch, Math.Max(row0 + 1, y1 / 2));

        // Sample on a grid so cost stays flat whatever the box size, and so that edges
        // taken from different boxes fall at the same fractions of the body.
        var stepX = Math.Max(1, (col1 - col0) / 16);
        // About 16 columns by 20 rows of samples: a 200x400 box has chroma spans of roughly 60 and
        // 80, giving steps of 3 and 4.
        var stepY = Math.Max(1, (row1 - row0) / 20);

        var n = 0;
        for (var row = row0; row < row1; row += stepY)
        {
            for (var col = col0; col < col1; col += stepX)
            {
                var u = i420[yPlane + row * cw + col];
                var v = i420[uPlane + row * cw + col];
                // The luma sample is the top-left pixel of the 2x2 block that this chroma sample
                // covers.
                var yy = i420[(row * 2) * width + col * 2];

                // Chroma around 128, coarsened. No RGB conversion needed: this only has
                // to be consistent between detections, not colorimetrically correct.
                var ubin = Math.Clamp((u - 96) >> 3, 0, BrightBins - 1);
                // Chroma values 96 to 159 map to bins 0 to 7 in steps of 8, and anything outside
                // is clamped to the end bins. The 8x8 grid fills the 64 colour cells.
                var vbin = Math.Clamp((v - 96) >> 3, 0, BrightBins - 1);
                d[offset + ubin * BrightBins + vbin]++;

                var bright = yy >> 5;  // 0..7
                // A byte shifted right by 5 is 0 to 7, so it always falls inside the 8 brightness
                // bins.
                d[offset + ColourBins + bright]++;
                n++;
            }
        }

        if (n == 0)
        {
            return;
        }

        // After this, each part's colour cells sum to 1 and its brightness bins sum to 1.
        for (var i = 0; i < PartLength; i++)
        {
            d[offset + i] /= n;
        }
    }

    /// <summary>
    /// Bhattacharyya coefficient between two descriptors, blended 0.3 colour / 0.2
    /// brightness per half, capped at 1 with 1 identical. Zero when either is missing or
    /// the shapes disagree - which is what lets a detector that has no descriptor fall
    /// back to geometry alone without special-casing.
    /// </summary>
    public static double Similarity(float[] a, float[] b)
    {
        if (a is null || b is null || a.Length != Length || b.Length != Length)
        {
            return 0;
        }

        var score = 0.0;
        for (var half = 0; half < 2; half++)
        {
            var offset = half * PartLength;

            var colour = 0.0;
            for (var i = 0; i < ColourBins; i++)
            {
                colour += Math.Sqrt(a[offset + i] * b[offset + i]);
            }

            var bright = 0.0;
            for (var i = ColourBins; i < PartLength; i++)
            {
                bright += Math.Sqrt(a[offset + i] * b[offset + i]);
            }

            // Each coefficient is at most 1 for normalised parts, so two halves at most give 2 x
            // (0.3 + 0.2) = 1.
            score += 0.3 * colour + 0.2 * bright;
        }

        return Math.Min(1, score);
    }

    /// <summary>
    /// Step the stored descriptor toward what was just seen by a fixed fraction.
    ///
    /// This is a <i>blend</i>, not a pick: the memory follows the person across several
    /// looks rather than being replaced by whichever crop came last.
    /// </summary>
    public static void Blend(float[] memory, float[] seen, float step)
    {
        // Both arrays must have the same length. With step 0.2, a cell at 0.5 that sees 1.0 moves
        // to 0.6.
        for (var i = 0; i < memory.Length; i++)
        {
            memory[i] += (seen[i] - memory[i]) * step;
        }
    }
}
