/*
 * Resizes and composites planar YUV 4:2:0 frames held in single-channel Emgu CV Mats whose row
 * count is 1.5 times the luma height: Y rows first, then U and V at half stride. ResizeRegionInto
 * wraps matching sub-rectangles of each plane as Mats over the existing buffers and lets
 * CvInvoke.Resize write straight into the target. ResizeArea validates its input and stretches a
 * source rectangle over the destination's whole luma area. ResizeInto scales a whole source into a
 * rectangle. When it gets an alpha Mat or an opacity below 100, it blends using its own
 * fixed-point bilinear luma and nearest-sample chroma loops, driven by coordinate tables from a
 * static cache shared by all calls. Otherwise it hands the work to ResizeRegionInto.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace AlmeLio.YUVTools
{
    public class YuvResizer
    {
        /// <summary>
        /// Resizes the region defined by sRect in the source (host) YUV Mat and writes it into the full
        /// luma area of a destination YUV Mat of the same size.
        /// </summary>
        /// <param name="sourceFrame">Source Mat containing the YUV frame (full-resolution: height = 1.5×rows).</param>
        /// <param name="destinationFrame">
        /// Destination Mat; it must have the same dimensions as the source Mat. For 4:2:0,
        /// the chroma dimensions are assumed to be (width/2)×(height/2).
        /// </param>
        /// <param name="sRect">
        /// The region in the source Mat to resize. (Must be within the source frame's bounds for the luma dimensions: 
        /// width × (2/3 × height).)
        /// </param>
        public static void ResizeArea(Mat sourceFrame, Mat destinationFrame, Rectangle sRect)
        {
            if (destinationFrame == null)
                throw new ArgumentNullException(nameof(destinationFrame));

            // The target rectangle is built from the source's dimensions, so a smaller destination
            // would be written out of range.
            if (destinationFrame.Rows != sourceFrame.Rows || destinationFrame.Cols != sourceFrame.Cols)
                throw new ArgumentException("Destination Mat has incorrect dimensions.", nameof(destinationFrame));

            // Ensure sRect falls within the source frame's available region.
            int srcWidth = sourceFrame.Cols;
            // Luma height is two thirds of the row count. A 1080-line frame is stored as 1620
            // rows, and 1620 * 2 / 3 = 1080.
            int srcHeight_Y = (sourceFrame.Rows * 2) / 3;
            // Here an out-of-range sRect throws, whereas ResizeRegionInto would clip it quietly.
            if (sRect.X < 0 || sRect.Y < 0 || sRect.Right > srcWidth || sRect.Bottom > srcHeight_Y)
                throw new ArgumentException("sRect is out of source frame bounds.", nameof(sRect));

            ResizeRegionInto(
                sourceFrame,
                sRect,
                destinationFrame,
                new Rectangle(0,0,srcWidth,srcHeight_Y));
        }


        /// <summary>
        /// Stretches sRect of the source into rec of the target, plane by plane. Bad or degenerate
        /// rectangles return without writing anything.
        /// </summary>
        public static unsafe void ResizeRegionInto(
            Mat source, Rectangle sRect,
            Mat target, Rectangle rec)
        {
            int srcWidth = source.Cols;
            int srcElemRows = source.Rows;
            int srcHeight_Y = (srcElemRows * 2) / 3;
            int tgtElemRows = target.Rows;
            int tgtWidth = target.Cols;
            int tgtHeight_Y = (tgtElemRows * 2) / 3;

            // A rec outside the target's luma area is ignored rather than reported.
            if (rec.X < 0 || rec.Y < 0 ||
                rec.Right > tgtWidth || rec.Bottom > tgtHeight_Y)
                return;

            // Clips sRect to the source luma, then clears the low bit of each field, so
            // (3,5,101,51) becomes (2,4,100,50) and the halved chroma coordinates are whole
            // numbers.
            sRect = Rectangle.Intersect(sRect, new Rectangle(0, 0, srcWidth, srcHeight_Y));
            sRect = new Rectangle(
                sRect.X & ~1, sRect.Y & ~1,
                sRect.Width & ~1, sRect.Height & ~1);

            // Only the size of rec is rounded to even. rec.X and rec.Y are used as given.
            int recW = rec.Width & ~1;
            int recH = rec.Height & ~1;
            // A width or height of 1 rounds to 0 and ends here.
            if (sRect.Width <= 0 || sRect.Height <= 0 || recW <= 0 || recH <= 0)
                return;

            int srcYStride = source.Step;
            int tgtYStride = target.Step;
            int srcUStride = srcYStride / 2;
            int tgtUStride = tgtYStride / 2;

            byte* srcPtr = (byte*)source.DataPointer;
            // U starts after srcHeight_Y luma rows, and V starts after a further srcHeight_Y / 2
            // rows of half stride. With stride 1920 and 1080 luma rows, U is at byte 2,073,600 and
            // V is 518,400 bytes later. The long casts keep these offsets from overflowing int.
            byte* srcU = (byte*)((nint)srcPtr + (long)srcYStride * srcHeight_Y);
            byte* srcV = (byte*)((nint)srcU  + (long)srcUStride * (srcHeight_Y / 2));

            byte* tgtPtr = (byte*)target.DataPointer;
            byte* tgtU = (byte*)((nint)tgtPtr + (long)tgtYStride * tgtHeight_Y);
            byte* tgtV = (byte*)((nint)tgtU  + (long)tgtUStride * (tgtHeight_Y / 2));

            ResizePlaneRegion(
                srcPtr, srcYStride, sRect.X, sRect.Y, sRect.Width, sRect.Height,
                tgtPtr, tgtYStride, rec.X, rec.Y, recW, recH,
                LumaInterpolation(sRect.Width, sRect.Height, recW, recH));

            // The chroma planes have half the resolution on both axes, so every luma coordinate
            // and size is halved. An odd rec.X or rec.Y truncates.
            int srcUvX = sRect.X >> 1, srcUvY = sRect.Y >> 1;
            int srcUvW = sRect.Width >> 1, srcUvH = sRect.Height >> 1;
            int tgtUvX = rec.X  >> 1, tgtUvY = rec.Y  >> 1;
            int tgtUvW = recW >> 1, tgtUvH = recH >> 1;

            // U and V always use linear interpolation, whatever LumaInterpolation picks for Y.
            ResizePlaneRegion(
                srcU, srcUStride, srcUvX, srcUvY, srcUvW, srcUvH,
                tgtU, tgtUStride, tgtUvX, tgtUvY, tgtUvW, tgtUvH,
                Inter.Linear);

            ResizePlaneRegion(
                srcV, srcUStride, srcUvX, srcUvY, srcUvW, srcUvH,
                tgtV, tgtUStride, tgtUvX, tgtUvY, tgtUvW, tgtUvH,
                Inter.Linear);
        }


        /// <summary>
        /// Linear is chosen only when the source is less than twice the destination on both axes.
        /// Otherwise Area averaging is used: 1000x600 to 800x500 picks Linear, and 1920 to 800 wide
        /// picks Area.
        /// </summary>
        private static Inter LumaInterpolation(int srcW, int srcH, int dstW, int dstH)
        {
            if (srcW < (dstW << 1) && srcH < (dstH << 1))
                return Inter.Linear;
            return Inter.Area;
        }

        /// <summary>
        /// Builds Mat headers over the plane memory at the given offset and stride, so Resize
        /// writes directly into the target's buffer region. The headers are disposed when the
        /// method returns.
        /// </summary>
        private static unsafe void ResizePlaneRegion(
            byte* src, int srcStride, int sx, int sy, int sw, int sh,
            byte* dst, int dstStride, int dx, int dy, int dw, int dh,
            Inter interpolation)
        {
            using var src1 = new Mat(sh, sw, DepthType.Cv8U, 1, (nint)(src + (long)sy * srcStride + sx), srcStride);
            using var dst1  = new Mat(dh, dw, DepthType.Cv8U, 1, (nint)(dst  + (long)dy * dstStride + dx), dstStride);
            CvInvoke.Resize(src1, dst1, dst1.Size, interpolation: interpolation);
        }



        // ── Pre-computed coordinate tables ──
        private static PrecomputedIndicesCache indicesCache = new PrecomputedIndicesCache();

        /// <summary>
        /// Scales the whole source luma area into rec and blends it with what the target already
        /// holds, using an optional alpha Mat and an opacity percentage.
        /// </summary>
        public static unsafe void ResizeInto(
            Mat source, Mat target,
            Rectangle rec,
            Mat? alphaChannel = null, int opacity = 100)
        {
            // The alpha Mat must hold one byte per source luma pixel. Any other size returns
            // without drawing.
            if (alphaChannel is not null)
            {
                int expectedAlphaH = (source.Rows * 2) / 3;
                if (alphaChannel.Cols != source.Cols || alphaChannel.Rows != expectedAlphaH)
                    return;
            }

            int tgtWidth = target.Cols;
            int tgtHeight_Y = (target.Rows * 2) / 3;
            int srcW = source.Cols;
            int srcH_Y = (source.Rows * 2) / 3;

            // A rec outside the target is dropped silently.
            if (rec.X < 0 || rec.Y < 0 ||
                rec.X + rec.Width > tgtWidth || rec.Y + rec.Height > tgtHeight_Y)
                return;

            // Width and height are rounded down to even numbers. A size of 1 becomes 0 and
            // returns.
            int rw = rec.Width;
            if ((rw & 1) != 0) rw--;
            int rh = rec.Height;
            if ((rh & 1) != 0) rh--;
            if (rw <= 0 || rh <= 0) return;

            var adjRec = new Rectangle(rec.X, rec.Y, rw, rh);

            // Source pixels per target pixel: a 1920-wide source drawn into 640 columns gives 3.0.
            float scaleX = (float)srcW / rw;
            float scaleY = (float)srcH_Y / rh;

            int srcYStride = source.Step;
            int tgtYStride = target.Step;
            int srcUStride = srcYStride / 2;
            int tgtUStride = tgtYStride / 2;
            int srcYSize   = srcYStride * srcH_Y;
            int tgtYSize   = tgtYStride * tgtHeight_Y;

            byte* srcYPtr = (byte*)source.DataPointer;
            byte* tgtYPtr = (byte*)target.DataPointer;
            byte* srcUPtr = srcYPtr + srcYSize;
            byte* srcVPtr = srcUPtr + srcUStride * (srcH_Y / 2);
            byte* tgtUPtr = tgtYPtr + tgtYSize;
            byte* tgtVPtr = tgtUPtr + tgtUStride * (tgtHeight_Y / 2);

            byte* alphaPtr    = alphaChannel != null ? (byte*)alphaChannel.DataPointer : null;
            int alphaStride   = alphaChannel != null ? alphaChannel.Step : 0;
            // Maps a percentage to 0–255 after clamping to 0–100. For example, 50 gives 127,
            // because 127.5 is truncated.
            int globalA       = (int)(255f * Math.Clamp(opacity / 100f, 0f, 1f));

            // Without an alpha Mat and at full opacity, there is nothing to blend, so the OpenCV
            // path is used.
            bool hasAlpha = alphaPtr != null || globalA < 255;
            if (!hasAlpha)
            {
                ResizeRegionInto(source, new Rectangle(0, 0, srcW, srcH_Y), target, rec);
                return;
            }

            // ── Resolve pre-computed coordinate tables (cached) ──
            var info = indicesCache.GetOrAddIndices(rw, scaleX, rh, scaleY);
            // Half-size tables with the same scale serve the chroma planes. Only their X indices
            // are read, because chroma rows are computed directly.
            var info2 = indicesCache.GetOrAddIndices(rw >> 1, scaleX, rh >> 1, scaleY);
            int[] xIdxY = info.XIndices;
            int[] xWtsY = info.XWeights;
            int[] yIdxY = info.YIndices;
            int[] yWtsY = info.YWeights;
            int[] xIdxUV = info2.XIndices;

            // Rows are processed in parallel from 1,048,576 target pixels upward, so 1280x820
            // (1,049,600) qualifies. Each row writes only its own target bytes.
            bool useParallel = (long)rw * rh >= 1_048_576; // 1M pixels

            // ── Y-plane: fixed-point bilinear ──
            Action<int> doY = y =>
            {
                // y1 is the next source row, clamped at the bottom edge. wy is the share of y1,
                // out of 256.
                int y0 = yIdxY[y], y1 = y0 + 1;
                if (y1 >= srcH_Y) y1 = srcH_Y - 1;
                int wy   = yWtsY[y];
                int wy1  = 256 - wy;

                int tgtRowOff = (y + adjRec.Y) * tgtYStride + adjRec.X;
                byte* tp = tgtYPtr + tgtRowOff;
                int srcRow0 = y0 * srcYStride;
                int srcRow1 = y1 * srcYStride;
                // Alpha is taken from the nearest source row and column, not interpolated.
                int sy = (int)(y * scaleY);
                if (sy >= srcH_Y) sy = srcH_Y - 1;
                int alphaYBase = sy * alphaStride;

                for (int x = 0; x < rw; x++)
                {
                    int x0 = xIdxY[x], x1 = x0 + 1;
                    if (x1 >= srcW) x1 = srcW - 1;
                    int wx  = xWtsY[x];
                    int wx1 = 256 - wx;

                    byte p00 = srcYPtr[srcRow0 + x0];
                    byte p01 = srcYPtr[srcRow0 + x1];
                    byte p10 = srcYPtr[srcRow1 + x0];
                    byte p11 = srcYPtr[srcRow1 + x1];

                    // Fixed-point bilinear with weights out of 256, where +128 rounds. For
                    // example, p00=100, p01=200, wx=64 gives (100*192 + 200*64 + 128) >> 8 = 125.
                    int top = (p00 * wx1 + p01 * wx + 128) >> 8;
                    int bot = (p10 * wx1 + p11 * wx + 128) >> 8;
                    int raw = (top * wy1 + bot * wy + 128) >> 8;

                    if (alphaPtr == null && globalA >= 255)
                    {
                        // fast path: no alpha, full opacity
                        tp[x] = (byte)raw;
                    }
                    else
                    {
                        int sx = (int)(x * scaleX);
                        if (sx >= srcW) sx = srcW - 1;
                        int aSrc = alphaPtr != null
                            ? alphaPtr[alphaYBase + sx]
                            : 255;
                        // Combines pixel alpha and global opacity: aSrc 200 with globalA 127 gives
                        // (25400 + 127) / 255 = 100.
                        int a = (aSrc * globalA + 127) / 255;
                        // Full alpha overwrites the target pixel. Zero alpha leaves it untouched.
                        if (a >= 255)
                            tp[x] = (byte)raw;
                        else if (a > 0)
                        {
                            int inv = 255 - a;
                            // For example, raw 200 over target 50 at a=100 gives (20000 + 7750 +
                            // 128) >> 8 = 108.
                            tp[x] = (byte)((raw * a + tp[x] * inv + 128) >> 8);
                        }
                    }
                }
            };

            if (useParallel)
                Parallel.For(0, rh, doY);
            else
                for (int y = 0; y < rh; y++) doY(y);

            // ── UV-plane: nearest-sample pick ──
            int recX_U2   = adjRec.X >> 1;
            int recY_U2   = adjRec.Y >> 1;
            int recW_U2   = rw >> 1;

            Action<int> doUV = uy =>
            {
                // Chroma rows keep the luma scale, because both axes are halved. The row is
                // clamped to the last chroma row.
                int sy2 = (int)(uy * scaleY);
                if (sy2 >= srcH_Y / 2) sy2 = srcH_Y / 2 - 1;
                byte* srcURow = srcUPtr + sy2 * srcUStride;
                byte* srcVRow = srcVPtr + sy2 * srcUStride;

                byte* tgtURow = tgtUPtr + (uy + recY_U2) * tgtUStride + recX_U2;
                byte* tgtVRow = tgtVPtr + (uy + recY_U2) * tgtUStride + recX_U2;

                // alpha row base for UV
                int aUVBase0 = (sy2 * 2) * alphaStride;
                // These are the two alpha rows under this chroma row. Together with columns sx and
                // sx+1 they form the 2x2 luma block it covers.
                int aUVBase1 = (sy2 * 2 + 1) * alphaStride;

                for (int ux = 0; ux < recW_U2; ux++)
                {
                    // Chroma is sampled at the nearest position from the table, with no
                    // interpolation.
                    int srcXb = xIdxUV[ux];
                    byte u = srcURow[srcXb];
                    byte v = srcVRow[srcXb];

                    if (alphaPtr == null && globalA >= 255)
                    {
                        tgtURow[ux] = u;
                        tgtVRow[ux] = v;
                    }
                    else
                    {
                        int sx = srcXb << 1;
                        int aSum = 255;
                        if (alphaPtr != null)
                        {
                            // Averages the 2x2 alpha block: 255, 255, 0, 0 gives 510 >> 2 = 127.
                            aSum = alphaPtr[aUVBase0 + sx] + alphaPtr[aUVBase0 + sx + 1]
                                 + alphaPtr[aUVBase1 + sx] + alphaPtr[aUVBase1 + sx + 1];
                            aSum >>= 2;
                        }
                        int a = (aSum * globalA + 127) / 255;
                        if (a >= 255)
                        {
                            tgtURow[ux] = u;
                            tgtVRow[ux] = v;
                        }
                        else if (a > 0)
                        {
                            int inv = 255 - a;
                            tgtURow[ux] = (byte)((u * a + tgtURow[ux] * inv + 128) >> 8);
                            tgtVRow[ux] = (byte)((v * a + tgtVRow[ux] * inv + 128) >> 8);
                        }
                    }
                }
            };

            // rh is even, so the chroma planes get exactly half as many rows.
            int rhUV = rh >> 1;
            if (useParallel)
                Parallel.For(0, rhUV, doUV);
            else
                for (int uy = 0; uy < rhUV; uy++) doUV(uy);
        }



        /// <summary>
        /// Fills the rectangle at (0,0) sized by Processing.RealSize. With no alpha and opacity
        /// 100, the call goes through ResizeRegionInto.
        /// </summary>
        public static void ResizeInto(Mat source, Mat target)
        {
            Size s = Processing.RealSize(target);
            ResizeInto(source, target, new Rectangle(0,0,s.Width,s.Height));
        }
    }
}
