/*
 * Scales and composites planar YUV 4:2:0 frames held in single-channel 8-bit Mats. Each Mat holds
 * the full-size Y plane followed by quarter-size U and V planes, so luma height is two thirds of
 * the row count. ResizeArea zooms a crop rectangle up to a new frame of the same size, choosing by
 * configuration between floating-point bilinear sampling and nearest-neighbour sampling.
 * ResizeInto draws a whole source into a rectangle of an existing target, using cached fixed-point
 * sample tables and an ExecutionContext whose row methods run in parallel: Y first, then U, then
 * V, with optional alpha and opacity blending.
 */
using System.Drawing;
using AlmeLio.Objects;
using AlmeLio.Utilities;
using Emgu.CV;
using Emgu.CV.CvEnum;

namespace AlmeLio.YUVTools;

public class YuvResizerBilinear
{
    /// <summary>
    /// Shared by every ResizeInto call. Tables are looked up by output width, horizontal scale,
    /// output height and vertical scale, so repeated draws with the same geometry can reuse them.
    /// </summary>
    static PrecomputedIndicesCache indicesCache = new PrecomputedIndicesCache();

    /// <summary>
    /// Scales a region of a yuv frame up to the full frame size, using bilinear
    /// or nearest-neighbour sampling depending on configuration
    /// </summary>
    public static Mat ResizeArea(Mat frame, Rectangle sRect)
    {
        if (Statics.Conf.HighPerfResize)
            return ResizeAreaHighPerf(frame, sRect);
        else
            return ResizeAreaBilinear(frame, sRect);
    }

    /// <summary>
    /// Zooms sRect up to the full luma size with bilinear sampling, plane by plane. Each output
    /// pixel maps back to a fractional source position, reads its 2x2 neighbourhood and blends it.
    /// Plane offsets are width times height, so rows are taken as packed with no padding. Returns a
    /// new Mat; the source is only read.
    /// </summary>
    public static unsafe Mat ResizeAreaBilinear(Mat frame, Rectangle sRect)
    {
        int srcWidth = frame.Cols;
        // Luma height comes from the 3/2 layout; e.g. 1620 rows hold a 1080-line Y plane.
        int srcHeight = frame.Rows * 2 / 3;

        // sRect is in luma coordinates and must lie fully inside the Y plane.
        if (sRect.X < 0 || sRect.Y < 0 ||
            sRect.Right > srcWidth || sRect.Bottom > srcHeight)
            throw new ArgumentException("sRect is out of frame bounds.");

        // Create a new frame to hold the resized YUV420 data.
        Mat newFrame = new Mat(srcHeight * 3 / 2, srcWidth, DepthType.Cv8U, 1);

        // Source Y, U, and V plane pointers.
        byte* pSrc = (byte*)frame.DataPointer;
        int srcYStride = frame.Step;
        byte* pSrcY = pSrc;
        byte* pSrcU = pSrcY + (srcWidth * srcHeight);
        byte* pSrcV = pSrcU + ((srcWidth / 2) * (srcHeight / 2));

        // Destination Y, U, and V plane pointers.
        byte* pDst = (byte*)newFrame.DataPointer;
        int dstYStride = newFrame.Step;
        byte* pDstY = pDst;
        byte* pDstU = pDstY + (srcWidth * srcHeight);
        byte* pDstV = pDstU + ((srcWidth / 2) * (srcHeight / 2));

        // Compute scale factors for destination from source.
        double scaleX = sRect.Width / (double)srcWidth;
        // These are source pixels per output pixel; zooming a 960-wide region of a 1920-wide frame
        // gives 0.5.
        double scaleY = sRect.Height / (double)srcHeight;

        // --- Process Y channel with bilinear interpolation ---

        // Precompute horizontal indices and weights for Y.
        int[] xIndicesY = new int[srcWidth];
        float[] xWeightsY = new float[srcWidth];
        for (int outX = 0; outX < srcWidth; outX++)
        {
            // Output pixel centres are mapped to source centres. With sRect.X=100 and scale 0.5,
            // outX=0 gives 99.75, which floors to 99 and is clamped to 100 with weight -0.25. The
            // Right-2 clamp keeps xIdx+1 inside the rectangle, so edge weights can fall outside
            // 0..1.
            double srcX = sRect.X + (outX + 0.5) * scaleX - 0.5;
            int xIdx = (int)Math.Floor(srcX);
            if (xIdx < sRect.Left) xIdx = sRect.Left;
            if (xIdx > sRect.Right - 2) xIdx = sRect.Right - 2;
            xIndicesY[outX] = xIdx;
            xWeightsY[outX] = (float)(srcX - xIdx);
        }
        // Precompute vertical indices and weights for Y.
        int[] yIndicesY = new int[srcHeight];
        float[] yWeightsY = new float[srcHeight];
        for (int outY = 0; outY < srcHeight; outY++)
        {
            double srcY = sRect.Y + (outY + 0.5) * scaleY - 0.5;
            int yIdx = (int)Math.Floor(srcY);
            if (yIdx < sRect.Top) yIdx = sRect.Top;
            if (yIdx > sRect.Bottom - 2) yIdx = sRect.Bottom - 2;
            yIndicesY[outY] = yIdx;
            yWeightsY[outY] = (float)(srcY - yIdx);
        }
        // Process each row of the Y channel.
        for (int outY = 0; outY < srcHeight; outY++)
        {
            int yIdx = yIndicesY[outY];
            float wY = yWeightsY[outY];
            byte* dstRow = pDstY + (outY * srcWidth);
            for (int outX = 0; outX < srcWidth; outX++)
            {
                int xIdx = xIndicesY[outX];
                float wX = xWeightsY[outX];
                // Rows are indexed by srcWidth rather than Step, matching the packed-plane layout
                // above.
                byte v00 = pSrcY[yIdx * srcWidth + xIdx];
                byte v01 = pSrcY[yIdx * srcWidth + (xIdx + 1)];
                byte v10 = pSrcY[(yIdx + 1) * srcWidth + xIdx];
                byte v11 = pSrcY[(yIdx + 1) * srcWidth + (xIdx + 1)];
                float topInterp = v00 * (1 - wX) + v01 * wX;
                float bottomInterp = v10 * (1 - wX) + v11 * wX;
                float final = Math.Clamp(topInterp * (1 - wY) + bottomInterp * wY, 0f, 255f);
                // Adding 0.5 before truncation rounds to nearest; the blend is clamped to 0..255
                // because edge weights may extrapolate.
                dstRow[outX] = (byte)(final + 0.5f);
            }
        }

        // --- Process U and V channels with bilinear interpolation ---

        Rectangle rUV = new Rectangle(sRect.X / 2, sRect.Y / 2, sRect.Width / 2, sRect.Height / 2);
        // Chroma planes are half size in both axes, so the crop is halved too; odd coordinates
        // round down, e.g. X=101 becomes 50.
        int uvWidth = srcWidth / 2;
        int uvHeight = srcHeight / 2;
        double scaleX_UV = rUV.Width / (double)uvWidth;
        double scaleY_UV = rUV.Height / (double)uvHeight;

        // Precompute horizontal indices and weights for UV.
        int[] xIndicesUV = new int[uvWidth];
        float[] xWeightsUV = new float[uvWidth];
        for (int outX = 0; outX < uvWidth; outX++)
        {
            double srcX = rUV.X + (outX + 0.5) * scaleX_UV - 0.5;
            int xIdx = (int)Math.Floor(srcX);
            if (xIdx < rUV.Left) xIdx = rUV.Left;
            if (xIdx > rUV.Right - 2) xIdx = rUV.Right - 2;
            xIndicesUV[outX] = xIdx;
            xWeightsUV[outX] = (float)(srcX - xIdx);
        }
        // Precompute vertical indices and weights for UV.
        int[] yIndicesUV = new int[uvHeight];
        float[] yWeightsUV = new float[uvHeight];
        for (int outY = 0; outY < uvHeight; outY++)
        {
            double srcY = rUV.Y + (outY + 0.5) * scaleY_UV - 0.5;
            int yIdx = (int)Math.Floor(srcY);
            if (yIdx < rUV.Top) yIdx = rUV.Top;
            if (yIdx > rUV.Bottom - 2) yIdx = rUV.Bottom - 2;
            yIndicesUV[outY] = yIdx;
            yWeightsUV[outY] = (float)(srcY - yIdx);
        }
        // Process U channel.
        for (int outY = 0; outY < uvHeight; outY++)
        {
            int yIdx = yIndicesUV[outY];
            float wY = yWeightsUV[outY];
            byte* dstRow = pDstU + (outY * uvWidth);
            for (int outX = 0; outX < uvWidth; outX++)
            {
                int xIdx = xIndicesUV[outX];
                float wX = xWeightsUV[outX];
                byte v00 = pSrcU[yIdx * uvWidth + xIdx];
                byte v01 = pSrcU[yIdx * uvWidth + (xIdx + 1)];
                byte v10 = pSrcU[(yIdx + 1) * uvWidth + xIdx];
                byte v11 = pSrcU[(yIdx + 1) * uvWidth + (xIdx + 1)];
                float topInterp = v00 * (1 - wX) + v01 * wX;
                float bottomInterp = v10 * (1 - wX) + v11 * wX;
                float final = Math.Clamp(topInterp * (1 - wY) + bottomInterp * wY, 0f, 255f);
                dstRow[outX] = (byte)(final + 0.5f);
            }
        }
        // Process V channel.
        for (int outY = 0; outY < uvHeight; outY++)
        {
            // V reuses the U tables because both planes have the same geometry.
            int yIdx = yIndicesUV[outY];
            float wY = yWeightsUV[outY];
            byte* dstRow = pDstV + (outY * uvWidth);
            for (int outX = 0; outX < uvWidth; outX++)
            {
                int xIdx = xIndicesUV[outX];
                float wX = xWeightsUV[outX];
                byte v00 = pSrcV[yIdx * uvWidth + xIdx];
                byte v01 = pSrcV[yIdx * uvWidth + (xIdx + 1)];
                byte v10 = pSrcV[(yIdx + 1) * uvWidth + xIdx];
                byte v11 = pSrcV[(yIdx + 1) * uvWidth + (xIdx + 1)];
                float topInterp = v00 * (1 - wX) + v01 * wX;
                float bottomInterp = v10 * (1 - wX) + v11 * wX;
                float final = Math.Clamp(topInterp * (1 - wY) + bottomInterp * wY, 0f, 255f);
                dstRow[outX] = (byte)(final + 0.5f);
            }
        }
        return newFrame;
    }

    /// <summary>
    /// Nearest-neighbour variant of the zoom: each output pixel copies one source pixel, with no
    /// blending. Luma height comes from Processing.RealSize here instead of the row count.
    /// </summary>
    public static unsafe Mat ResizeAreaHighPerf(Mat frame, Rectangle sRect)
    {
        int srcWidth = frame.Cols;
        int srcHeight = Processing.RealSize(frame).Height;

        if (sRect.X < 0 || sRect.Y < 0 || sRect.Right > srcWidth || sRect.Bottom > srcHeight)
            throw new ArgumentException("sRect is out of frame bounds.");

        Mat newFrame = new Mat(srcHeight * 3 / 2, srcWidth, DepthType.Cv8U, 1);
        byte* pSrc = (byte*)frame.DataPointer;
        int srcYStride = frame.Step;
        byte* pSrcY = pSrc;
        byte* pSrcU = pSrcY + (srcWidth * srcHeight);
        byte* pSrcV = pSrcU + ((srcWidth / 2) * (srcHeight / 2));
        byte* pDst = (byte*)newFrame.DataPointer;
        int dstYStride = newFrame.Step;
        byte* pDstY = pDst;
        byte* pDstU = pDstY + (srcWidth * srcHeight);
        byte* pDstV = pDstU + ((srcWidth / 2) * (srcHeight / 2));
        double scaleX = sRect.Width / (double)srcWidth;
        double scaleY = sRect.Height / (double)srcHeight;

        // Precompute horizontal indices for Y
        int[] xIndices = new int[srcWidth];
        for (int x = 0; x < srcWidth; x++)
        {
            // Truncating x*scaleX repeats source pixels; with X=100 and scale 0.5, outputs 0, 1, 2
            // and 3 read 100, 100, 101 and 101. The largest index, X+(int)((W-1)*Width/W), stays
            // below sRect.Right.
            xIndices[x] = sRect.X + (int)(x * scaleX);
        }

        // Precompute vertical indices for Y
        int[] yIndices = new int[srcHeight];
        for (int y = 0; y < srcHeight; y++)
        {
            yIndices[y] = sRect.Y + (int)(y * scaleY);
        }

        // Optimized Y channel resize with precomputed indices
        for (int outY = 0; outY < srcHeight; outY++)
        {
            int sampleY = yIndices[outY];
            // Each output row reads from one whole source row, sampleY, so only the column lookup
            // is left in the inner loop.
            byte* srcRow = pSrcY + (sampleY * srcWidth);
            byte* dstRow = pDstY + (outY * srcWidth);

            for (int outX = 0; outX < srcWidth; outX++)
            {
                dstRow[outX] = srcRow[xIndices[outX]];
            }
        }

        // UV processing
        Rectangle rUV = new Rectangle(sRect.X / 2, sRect.Y / 2, sRect.Width / 2, sRect.Height / 2);
        int uvWidth = srcWidth / 2;
        int uvHeight = srcHeight / 2;
        double scaleX_UV = rUV.Width / (double)uvWidth;
        double scaleY_UV = rUV.Height / (double)uvHeight;

        // Precompute indices for UV
        int[] xIndicesUV = new int[uvWidth];
        for (int x = 0; x < uvWidth; x++)
        {
            // Chroma uses the halved crop and plane sizes, as in the bilinear path.
            xIndicesUV[x] = rUV.X + (int)(x * scaleX_UV);
        }

        int[] yIndicesUV = new int[uvHeight];
        for (int y = 0; y < uvHeight; y++)
        {
            yIndicesUV[y] = rUV.Y + (int)(y * scaleY_UV);
        }

        // Optimized U channel resize
        for (int outY = 0; outY < uvHeight; outY++)
        {
            int sampleY = yIndicesUV[outY];
            byte* srcRow = pSrcU + (sampleY * uvWidth);
            byte* dstRow = pDstU + (outY * uvWidth);

            for (int outX = 0; outX < uvWidth; outX++)
            {
                dstRow[outX] = srcRow[xIndicesUV[outX]];
            }
        }

        // Optimized V channel resize
        for (int outY = 0; outY < uvHeight; outY++)
        {
            int sampleY = yIndicesUV[outY];
            byte* srcRow = pSrcV + (sampleY * uvWidth);
            byte* dstRow = pDstV + (outY * uvWidth);

            for (int outX = 0; outX < uvWidth; outX++)
            {
                dstRow[outX] = srcRow[xIndicesUV[outX]];
            }
        }

        return newFrame;
    }

    /// <summary>
    /// Constrains the given rectangle to fit entirely within the outer rectangle.
    /// If the rectangle is too large to fit in either dimension, it will be shrunk to the bounds.
    /// </summary>
    /// <param name="inner">The rectangle to constrain.</param>
    /// <param name="outer">The outer boundary rectangle.</param>
    /// <returns>A constrained rectangle that fits within the bounds.</returns>
    public static Rectangle ConstrainRectangle(Rectangle inner, Rectangle outer)
    {
        // Determine the allowed position for the left and top edges.
        int x = Math.Max(outer.Left, Math.Min(inner.Left, outer.Right - inner.Width));
        // Example: inner (90,10,30,20) within outer (0,0,100,50) gives x = max(0, min(90, 70)) =
        // 70, so the rectangle slides left to (70,10,30,20). An inner wider than outer gets x =
        // outer.Left and its width shrunk to outer.Width.
        int y = Math.Max(outer.Top, Math.Min(inner.Top, outer.Bottom - inner.Height));
        // Shrink the dimensions if necessary.
        int width = Math.Min(inner.Width, outer.Width);
        int height = Math.Min(inner.Height, outer.Height);
        return new Rectangle(x, y, width, height);
    }

    /// <summary>
    /// Draws the whole source frame into rectangle rec of target, in place, with fixed-point
    /// bilinear scaling; only pixels inside rec are written. An optional alpha Mat at source luma
    /// size gives per-pixel coverage, and opacity (0..100) scales it further.
    /// </summary>
    public static unsafe void ResizeInto(Mat source, Mat target, Rectangle rec, Mat? alphaChannel = null, bool highPerf = false, int opacity = 100)
    {
        // An alpha Mat whose size differs from the source luma size makes the call return without
        // drawing anything.
        if (alphaChannel != null)
        {
            int expectedAlphaHeight = (int)(source.Rows * 2.0 / 3.0);
            if (alphaChannel.Cols != source.Cols || alphaChannel.Rows != expectedAlphaHeight)
                return; // Invalid alpha channel dimensions
        }

        int targetWidth = target.Cols;
        int targetHeight = (int)(target.Rows * 2.0 / 3.0);

        var ex = new ExecutionContext
        {
            srcW = source.Cols,
            srcH = (int)(source.Rows * 2.0 / 3.0)
        };

        // A rec that spills out of the target luma area is slid and shrunk to fit rather than
        // rejected.
        if (rec.X < 0 || rec.Y < 0 ||
            rec.X + rec.Width > targetWidth ||
            rec.Y + rec.Height > targetHeight)
        {
            rec = ConstrainRectangle(rec, new Rectangle(0, 0, targetWidth, targetHeight));
        }

        ex.recWidth = rec.Width;
        int recHeight = rec.Height;

        // Ensure even dimensions
        if ((ex.recWidth & 1) != 0) ex.recWidth -= 1;
        // Width and height are made even so the chroma rectangle is exactly half the luma one;
        // e.g. 97x55 becomes 96x54, with 48x27 chroma.
        if ((recHeight & 1) != 0) recHeight -= 1;

        // These are source pixels per target pixel; drawing 1920 wide into 96 gives 20. Chroma
        // reuses the same ratios below, since halving both sides leaves them unchanged.
        float scaleXf = (float)ex.srcW / ex.recWidth;
        float scaleYf = (float)ex.srcH / recHeight;

        ex.srcYStride = source.Step;
        ex.tgtYStride = target.Step;
        // Unlike ResizeArea, plane sizes here use the row step, and chroma strides are half the
        // luma step.
        int srcYPlaneSize = ex.srcYStride * ex.srcH;
        int tgtYPlaneSize = ex.tgtYStride * targetHeight;

        ex.srcUStride = ex.srcYStride / 2;
        ex.tgtUStride = ex.tgtYStride / 2;
        ex.srcVStride = ex.srcUStride;
        ex.tgtVStride = ex.tgtUStride;

        int srcUPlaneSize = ex.srcUStride * (ex.srcH / 2);
        int tgtUPlaneSize = ex.tgtUStride * (targetHeight / 2);

        // Set up pointers
        byte* pSrc = (byte*)source.DataPointer;
        byte* pTgt = (byte*)target.DataPointer;

        ex.srcYPtr = pSrc;
        ex.srcUPtr = ex.srcYPtr + srcYPlaneSize;
        ex.srcVPtr = ex.srcUPtr + srcUPlaneSize;

        ex.tgtYPtr = pTgt;
        ex.tgtUPtr = ex.tgtYPtr + tgtYPlaneSize;
        ex.tgtVPtr = ex.tgtUPtr + tgtUPlaneSize;

        ex.alphaPtr = alphaChannel != null ? (byte*)alphaChannel.DataPointer : null;

        ex.recX = rec.X;
        ex.recY = rec.Y;
        // Opacity is clamped to 0..100 and mapped onto 0..255; 100 gives 255 and 50 gives 127.
        ex.globalOpacityInt = (int)(255f * Math.Clamp(opacity / 100f, 0f, 1f));

        // Get cached Y indices
        var yIndicesData = indicesCache.GetOrAddIndices(ex.recWidth, scaleXf, recHeight, scaleYf);
        ex.xIndices = yIndicesData.XIndices;
        ex.xWeights = yIndicesData.XWeights;
        ex.yIndices = yIndicesData.YIndices;
        ex.yWeights = yIndicesData.YWeights;

        // Get cached UV indices
        ex.recW_U = ex.recWidth / 2;
        int recHeight_U = recHeight / 2;
        var uvIndicesData = indicesCache.GetOrAddIndices(ex.recW_U, scaleXf, recHeight_U, scaleYf);
        ex.xIndicesUV = uvIndicesData.XIndices;
        ex.xWeightsUV = uvIndicesData.XWeights;
        ex.yIndicesUV = uvIndicesData.YIndices;
        ex.yWeightsUV = uvIndicesData.YWeights;

        // Chroma placement is the luma rec halved.
        ex.recX_U = ex.recX / 2;
        ex.recY_U = ex.recY / 2;

        // Process Y channel
        Parallel.For(0, recHeight, ex.ProcessYRow);

        // Process U and V channels
        Parallel.For(0, recHeight_U, ex.ProcessURow);
        // Each row call writes only its own destination row and reads shared state without
        // changing it, so rows can run in parallel. Each Parallel.For returns only after all its
        // rows finish, so the planes complete in the order Y, U, V.
        Parallel.For(0, recHeight_U, ex.ProcessVRow);
    }

    public static void ResizeInto(Mat source, Mat target)
    {
        // Fills the target's whole area, as given by Processing.RealSize, with no alpha and full
        // opacity.
        Size s = Processing.RealSize(target);
        ResizeInto(source, target, new(0, 0, s.Width, s.Height), null, false);
    }

    /// <summary>
    /// Holds the per-call geometry, strides, plane pointers and sample tables that ResizeInto fills
    /// in before starting the parallel loops. The row methods read these fields and never assign
    /// them.
    /// </summary>
    private sealed unsafe class ExecutionContext
    {
        /// <summary>
        /// Source luma width and height; chroma bounds are found by halving them.
        /// </summary>
        public int srcW;
        public int srcH;
        public int recWidth;
        public int recX;
        public int recY;
        public int recW_U;
        public int recX_U;
        public int recY_U;

        public int srcYStride;
        public int srcUStride;
        public int srcVStride;
        public int tgtYStride;
        public int tgtUStride;
        public int tgtVStride;

        public byte* srcYPtr;
        public byte* srcUPtr;
        public byte* srcVPtr;
        public byte* tgtYPtr;
        public byte* tgtUPtr;
        public byte* tgtVPtr;
        public byte* alphaPtr;

        public int globalOpacityInt;

        /// <summary>
        /// Y and UV sample tables from indicesCache; each weight is paired with 256 minus the
        /// weight in the row blends.
        /// </summary>
        public int[] xIndices;
        public int[] xWeights;
        public int[] yIndices;
        public int[] yWeights;
        public int[] xIndicesUV;
        public int[] xWeightsUV;
        public int[] yIndicesUV;
        public int[] yWeightsUV;

        /// <summary>
        /// Takes a fixed-point bilinear sample for each pixel of one target luma row, then
        /// optionally blends it with what the target already holds.
        /// </summary>
        public void ProcessYRow(int outY)
        {
            int y0 = yIndices[outY];
            // The neighbour row and column are clamped to the last source row and column, so the
            // bottom and right edges reuse the edge pixel.
            int y1 = Math.Min(y0 + 1, srcH - 1);
            int wy = yWeights[outY];
            int wyInv = 256 - wy;
            byte* dstRow = tgtYPtr + ((outY + recY) * tgtYStride + recX);

            for (int outX = 0; outX < recWidth; outX++)
            {
                int x0 = xIndices[outX];
                int x1 = Math.Min(x0 + 1, srcW - 1);
                int wx = xWeights[outX];
                int wxInv = 256 - wx;

                byte p00 = srcYPtr[y0 * srcYStride + x0];
                byte p01 = srcYPtr[y0 * srcYStride + x1];
                byte p10 = srcYPtr[y1 * srcYStride + x0];
                byte p11 = srcYPtr[y1 * srcYStride + x1];

                // This is a rounded fixed-point lerp: p00=100, p01=200 and wx=64 give
                // (19200+12800+128)>>8 = 125, the same as 100*0.75 + 200*0.25.
                int top = (p00 * wxInv + p01 * wx + 128) >> 8;
                int bottom = (p10 * wxInv + p11 * wx + 128) >> 8;
                int value = (top * wyInv + bottom * wy + 128) >> 8;
                value = Math.Clamp(value, 0, 255);

                // With no alpha and full opacity, the sample simply replaces the target pixel.
                if (alphaPtr == null && globalOpacityInt == 255)
                {
                    dstRow[outX] = (byte)value;
                    continue;
                }

                int alpha = 255;
                if (alphaPtr != null)
                    alpha = alphaPtr[y0 * srcYStride + x0];
                // Per-pixel alpha times global opacity, rounded, in 0..255; e.g. alpha 255 at
                // opacity 50 (127) gives 127. A result of zero leaves the target pixel untouched.
                int effective = (alpha * globalOpacityInt + 127) / 255;
                if (effective <= 0)
                    continue;
                if (effective >= 255)
                {
                    dstRow[outX] = (byte)value;
                }
                else
                {
                    int inverse = 255 - effective;
                    // The shift by 8 approximates division by 255; value 200 over a target of 0 at
                    // 127 gives 25528>>8 = 99.
                    dstRow[outX] = (byte)((value * effective + dstRow[outX] * inverse + 128) >> 8);
                }
            }
        }

        public void ProcessURow(int outY)
        {
            // U and V share one routine and differ only in plane pointers and strides.
            ProcessChromaRow(outY, srcUPtr, srcUStride, tgtUPtr, tgtUStride);
        }

        public void ProcessVRow(int outY)
        {
            ProcessChromaRow(outY, srcVPtr, srcVStride, tgtVPtr, tgtVStride);
        }

        /// <summary>
        /// Chroma counterpart of ProcessYRow on half-size planes, with bounds halved and alpha
        /// taken from the luma-sized alpha Mat.
        /// </summary>
        private void ProcessChromaRow(int outY, byte* srcPtr, int srcStride, byte* tgtPtr, int tgtStride)
        {
            int y0 = yIndicesUV[outY];
            int y1 = Math.Min(y0 + 1, srcH / 2 - 1);
            int wy = yWeightsUV[outY];
            int wyInv = 256 - wy;
            byte* dstRow = tgtPtr + ((outY + recY_U) * tgtStride + recX_U);

            for (int outX = 0; outX < recW_U; outX++)
            {
                int x0 = xIndicesUV[outX];
                int x1 = Math.Min(x0 + 1, srcW / 2 - 1);
                int wx = xWeightsUV[outX];
                int wxInv = 256 - wx;

                byte p00 = srcPtr[y0 * srcStride + x0];
                byte p01 = srcPtr[y0 * srcStride + x1];
                byte p10 = srcPtr[y1 * srcStride + x0];
                byte p11 = srcPtr[y1 * srcStride + x1];

                int top = (p00 * wxInv + p01 * wx + 128) >> 8;
                int bottom = (p10 * wxInv + p11 * wx + 128) >> 8;
                int value = (top * wyInv + bottom * wy + 128) >> 8;
                value = Math.Clamp(value, 0, 255);

                if (alphaPtr == null && globalOpacityInt == 255)
                {
                    dstRow[outX] = (byte)value;
                    continue;
                }

                int alpha = 255;
                if (alphaPtr != null)
                {
                    // Chroma alpha averages the 2x2 luma alpha block at twice the sampled chroma
                    // source position, in source coordinates.
                    int alphaY = y0 * 2;
                    int alphaX = x0 * 2;
                    if (alphaY + 1 < srcH && alphaX + 1 < srcW)
                    {
                        int row0 = alphaY * srcYStride + alphaX;
                        int row1 = (alphaY + 1) * srcYStride + alphaX;
                        alpha = (alphaPtr[row0] + alphaPtr[row0 + 1] + alphaPtr[row1] + alphaPtr[row1 + 1]) / 4;
                    }
                }
                // The same opacity scaling, skip on zero and blend as in the luma row.
                alpha = (alpha * globalOpacityInt + 127) / 255;

                if (alpha <= 0)
                    continue;
                if (alpha >= 255)
                {
                    dstRow[outX] = (byte)value;
                }
                else
                {
                    int inverse = 255 - alpha;
                    dstRow[outX] = (byte)((value * alpha + dstRow[outX] * inverse + 128) >> 8);
                }
            }
        }
    }
}
