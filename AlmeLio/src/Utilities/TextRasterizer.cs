using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using SixLabors.Fonts;

namespace AlmeLio.Utilities
{
    /// <summary>
    /// Renders text into an anti-aliased 8-bit coverage mask using SixLabors.Fonts. The glyph
    /// path is enumerated through IGlyphRenderer, and the signed area of every line segment is
    /// accumulated into a float buffer that is then prefix-summed one row at a time. Coverage is
    /// the absolute winding sum, so holes in letters like "9" or "O" are preserved. The result
    /// feeds Dilate to fatten the strokes into outlines.
    ///
    /// The accumulation sweep assumes every ink pixel's area lies inside the grid. Text placed at
    /// the edge of the video would push ink off-grid, so the path is translated inward by its
    /// measured ink margins before rasterization.
    /// </summary>
	public static class TextRasterizer
	{
		// Collectors that grew beyond this are dropped so a spike's oversized capacity is not kept for the lifetime of the thread.
		private const int MaxRetainedEdges = 16384;

		/// <summary>
		/// Each thread keeps its own collector, so renders on different threads never share an edge
		/// list.
		/// </summary>
		[ThreadStatic]
		private static EdgeCollector t_collector;

		public static void Render(byte[] mask, int width, int height, string text, Font font, float x, float y)
		{
			// Empty text, a missing font or a non-positive size leaves the mask untouched.
			if (string.IsNullOrEmpty(text) || font == null || width <= 0 || height <= 0)
			{
				return;
			}

			EdgeCollector collector = t_collector ?? (t_collector = new EdgeCollector());
			// The collector is reused across calls, so edges and bounds from the previous render
			// must be cleared first.
			collector.Reset();
			try
			{
				RenderEdges(collector, mask, width, height, text, font, x, y);
			}
			finally
			{
				// Runs even when rendering throws. Dropping the collector means the next call
				// starts again with a 256-edge list.
				if (collector.Edges.Capacity > MaxRetainedEdges) t_collector = null;
			}
		}
		
        private static void RenderEdges(EdgeCollector collector, byte[] mask, int width, int height, string text, Font font, float x, float y)
        {
            // The path is laid out at the desired point; the measured ink margins are corrected below.
            var options = new TextOptions(font)
            {
                FallbackFontFamilies = FontUtilities.FallbackFamilies,
                ColorFontSupport = ColorFontSupport.None,
                Origin = new Vector2(x, y),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top
            };
            // Edges arrive in absolute pixel coordinates that already include the origin (x, y).
            TextRenderer.RenderTextTo(collector, text, options);

            // Text with no outlines, such as only spaces, returns before the accumulator is
            // touched.
            if (collector.Edges.Count == 0) return;

            // The shift is only ever inward. If the ink starts at 7 while x is 10, everything
            // moves right by 3, so the ink begins at x. Ink that starts right of x is not moved.
            float pxLeft = collector.HasBounds ? MathF.Max(0f, x - collector.Bounds.Left) : 0f;
            float pxTop = collector.HasBounds ? MathF.Max(0f, y - collector.Bounds.Top) : 0f;

            // Translate into the measured-ink coordinate space and bound the work once.
            var edges = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(collector.Edges);
            // Each edge is packed as (x0, y0, x1, y1), so one add shifts both endpoints.
            var shift = new Vector4(pxLeft, pxTop, pxLeft, pxTop);
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            foreach (ref Vector4 e in edges)
            {
                e += shift;
                if (e.X < minX) minX = e.X; if (e.Z < minX) minX = e.Z;
                if (e.X > maxX) maxX = e.X; if (e.Z > maxX) maxX = e.Z;
                if (e.Y < minY) minY = e.Y; if (e.W < minY) minY = e.W;
                if (e.Y > maxY) maxY = e.Y; if (e.W > maxY) maxY = e.W;
            }

            // Returning here, before the accumulator is taken, keeps the retained buffer in place
            // when the ink lies wholly above or below the grid.
            int r0 = Math.Max(0, (int)MathF.Floor(minY));
            int r1 = Math.Min(height, (int)MathF.Ceiling(maxY));
            if (r0 >= r1) return;

            // Two spare columns per row hold coverage that spills past the right edge; the shift
            // above keeps ink inside the drawable area.
            int stride = width + 2;
            // One column of slack before the ink and three after cover every cell DrawLine can
            // write, including the spare columns. Accumulate then sums and zeroes all of them.
            int minPx = Math.Max(0, (int)MathF.Floor(Math.Clamp(minX, 0f, width)) - 1);
            int maxPx = Math.Min(stride, (int)MathF.Ceiling(Math.Clamp(maxX, 0f, width)) + 3);

            int required = stride * height;
            float[] acc = t_acc;
            // The field is cleared while the buffer is in use. If drawing throws, a partly written
            // buffer is never reused, and the next call allocates a zeroed one.
            t_acc = null;
            bool rented = false;
            if (acc == null || acc.Length < required)
            {
                // MaxRetainedAcc is 262144 floats (1 MiB). At 1280x720 the need is 1282 * 720 =
                // 923040 floats, so the buffer is rented and not kept.
                if (required <= MaxRetainedAcc)
                {
                    acc = new float[required];
                }
                else
                {
                    acc = System.Buffers.ArrayPool<float>.Shared.Rent(required);
                    // A new array is already zeroed, but a rented one may hold old values.
                    acc.AsSpan(0, required).Clear();
                    rented = true;
                }
            }

            foreach (ref Vector4 e in edges) DrawLine(acc, width, height, stride, e.X, e.Y, e.Z, e.W);
            Accumulate(acc, stride, mask, width, r0, r1, minPx, maxPx);
            if (rented)
            {
                // Rented buffers go back to the pool instead of being kept. The clear above runs
                // again on the next rent.
                System.Buffers.ArrayPool<float>.Shared.Return(acc);
                return;
            }
            // Accumulate has zeroed every cell DrawLine wrote, so the kept buffer is all zero
            // again.
            t_acc = acc;
        }

        // Prefix-sums the edge contributions into coverage and stamps the mask in one pass, streaming
        // acc once per row. The accumulator is zeroed as it is read, so the next render starts from
        // zeroed memory and no clearing pass is needed anywhere else.
		private const int MaxRetainedAcc = 1 << 18;

		[ThreadStatic]
		private static float[] t_acc;

		[MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.AggressiveOptimization)]
        private static void Accumulate(float[] acc, int stride, byte[] mask, int width, int r0, int r1, int c0, int c1)
        {
            // Columns past the grid edge still carry coverage from a glyph overhang; the accumulator
            // is zeroed as it is consumed, so dropping them here cannot corrupt later work.
            int wideEnd = Math.Min(c1, width);
            for (int row = r0; row < r1; row++)
            {
                var rowAcc = acc.AsSpan(row * stride, stride);
                var rowMask = mask.AsSpan(row * width, width);
                float sum = 0f;
                // Cells left of c0 were never written, so the running sum starts at zero there.
                int col = c0;

                if (Vector128.IsHardwareAccelerated)
                {
                    Vector128<float> total = Vector128<float>.Zero;
                    // The vector loop stops at wideEnd, which is at most width, so it never writes
                    // past the mask row. The scalar tail sweeps the spare columns.
                    for (; col + 16 <= wideEnd; col += 16)
                    {
                        var block = rowAcc.Slice(col, 16);
                        var a = PrefixSum(Vector128.Create<float>(block));
                        var b = PrefixSum(Vector128.Create<float>(block.Slice(4)));
                        var c = PrefixSum(Vector128.Create<float>(block.Slice(8)));
                        var d = PrefixSum(Vector128.Create<float>(block.Slice(12)));
                        // Cells are cleared right after they are loaded.
                        block.Clear();

                        // The carry is broadcast into all lanes. With a block of ones, a becomes
                        // 1..4, b becomes 5..8, and the total ends at 16.
                        a += total;
                        b += Last(a);
                        c += Last(b);
                        var e = d + Last(c);
                        total = Last(e);

                        // Coverage values lie in 0..255, so both narrowing steps keep them
                        // unchanged.
                        Vector128<byte> value = Vector128.Narrow(
                            Vector128.AsUInt16(Vector128.Narrow(Coverage(a), Coverage(b))),
                            Vector128.AsUInt16(Vector128.Narrow(Coverage(c), Coverage(e))));
                        Span<byte> dst = rowMask.Slice(col, 16);
                        // The stored value is the larger of old and new coverage, so text drawn
                        // twice into one mask only brightens.
                        Vector128.CopyTo(Vector128.Max(value, Vector128.Create<byte>(dst)), dst);
                    }
                    // All lanes of total hold the same running sum. It stays zero if no full block
                    // fit.
                    sum = total.ToScalar();
                }

                for (; col < c1; col++)
                {
                    sum += rowAcc[col];
                    rowAcc[col] = 0f;
                    if (col < width)
                    {
                        // The absolute value lets contours of either winding produce ink, and the
                        // cap handles overlaps. A sum of -0.5 gives 128.
                        byte value = (byte)(MathF.Min(1f, MathF.Abs(sum)) * 255f + 0.5f);
                        if (value > rowMask[col]) rowMask[col] = value;
                    }
                }
            }
        }

        /// <summary>
        /// The all-ones lanes keep the shifted values. The zero lanes drop what the shuffle
        /// repeated into lane 0 or 1.
        /// </summary>
        private static readonly Vector128<float> LaneMask1 = Vector128.AsSingle(Vector128.Create(0, -1, -1, -1));
        private static readonly Vector128<float> LaneMask2 = Vector128.AsSingle(Vector128.Create(0, 0, -1, -1));

        // Inclusive prefix sum of four lanes in two shift/add steps.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static Vector128<float> PrefixSum(Vector128<float> x)
        {
            // For (a, b, c, d) this gives (a, a+b, b+c, c+d). The next step gives (a, a+b, a+b+c,
            // a+b+c+d).
            x += Vector128.Shuffle(x, Vector128.Create(0, 0, 1, 2)) & LaneMask1;
            x += Vector128.Shuffle(x, Vector128.Create(0, 0, 0, 1)) & LaneMask2;
            return x;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static Vector128<float> Last(Vector128<float> x) => Vector128.Shuffle(x, Vector128.Create(3, 3, 3, 3));

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static Vector128<int> Coverage(Vector128<float> sum) =>
            Vector128.ConvertToInt32(Vector128.Min(Vector128.Abs(sum), Vector128.Create(1f)) * 255f + Vector128.Create(0.5f));

        // Adds the signed area of one edge to the accumulator. Each row the edge crosses receives the
        // share of its height that falls into every cell; the prefix sum in Accumulate turns these
        // contributions into coverage.
        private static void DrawLine(float[] acc, int width, int height, int stride, float x0, float y0, float x1, float y1)
        {
            // Horizontal edges enclose no area.
            if (y0 == y1) return;

            float dir = 1f;
            // The endpoints are put in increasing y order. The original direction survives in the
            // sign of d, which keeps the winding intact.
            if (y0 > y1)
            {
                dir = -1f;
                (x0, x1) = (x1, x0);
                (y0, y1) = (y1, y0);
            }
            if (y1 <= 0f || y0 >= height) return;

            float dxdy = (x1 - x0) / (y1 - y0);
            float x = x0;
            // An edge starting above the grid is advanced to where it crosses y = 0.
            if (y0 < 0f) x -= y0 * dxdy;

            int rowStart = Math.Max(0, (int)MathF.Floor(y0));
            int rowEnd = Math.Min(height, (int)MathF.Ceiling(y1));
            for (int row = rowStart; row < rowEnd; row++)
            {
                int rowBase = row * stride;
                // This is the part of the edge's height inside this row. From y 2.25 to 5, row 2
                // gets 0.75.
                float dy = MathF.Min(row + 1, y1) - MathF.Max(row, y0);
                float xNext = x + dxdy * dy;
                float d = dy * dir;
                // Clamping folds ink left of the grid onto column 0 and ink right of it into the
                // spare columns. Every branch below still adds exactly d per row.
                float xa = Math.Clamp(x, 0f, width);
                float xb = Math.Clamp(xNext, 0f, width);
                float xMin = MathF.Min(xa, xb);
                float xMax = MathF.Max(xa, xb);
                float xMinFloor = MathF.Floor(xMin);
                int cellStart = (int)xMinFloor;
                float xMaxCeil = MathF.Ceiling(xMax);
                int cellEnd = (int)xMaxCeil;

                if (cellEnd <= cellStart + 1)
                {
                    // The segment stays within one cell.
                    float mid = 0.5f * (xa + xb) - xMinFloor;
                    // With xa = xb = 3.25, cell 3 gets 0.75d and cell 4 gets 0.25d.
                    acc[rowBase + cellStart] += d - d * mid;
                    acc[rowBase + cellStart + 1] += d * mid;
                }
                else
                {
                    // This branch needs the span to cross a cell boundary, so xMax > xMin and the
                    // division is finite.
                    float invSpan = 1f / (xMax - xMin);
                    float frac = xMin - xMinFloor;
                    // First is the triangle of area left in the first cell. Last is the matching
                    // piece in the final cell.
                    float first = 0.5f * invSpan * (1f - frac) * (1f - frac);
                    float lastFrac = xMax - xMaxCeil + 1f;
                    float last = 0.5f * invSpan * lastFrac * lastFrac;
                    acc[rowBase + cellStart] += d * first;
                    if (cellEnd == cellStart + 2)
                    {
                        acc[rowBase + cellStart + 1] += d * (1f - first - last);
                    }
                    else
                    {
                        // Second is the cumulative share through the second cell. Each further
                        // interior cell adds invSpan.
                        float second = invSpan * (1.5f - frac);
                        acc[rowBase + cellStart + 1] += d * (second - first);
                        for (int col = cellStart + 2; col < cellEnd - 1; col++)
                        {
                            acc[rowBase + col] += d * invSpan;
                        }
                        float covered = second + (cellEnd - cellStart - 3) * invSpan;
                        acc[rowBase + cellEnd - 1] += d * (1f - covered - last);
                    }
                    acc[rowBase + cellEnd] += d * last;
                }
                x = xNext;
            }
        }

        // Morphological dilation with an elliptical kernel; outline mode fattens the glyph mask with it.
        public static unsafe byte[] Dilate(byte[] mask, int width, int height, int radius)
		{
			// The input mask is never modified. A new array is always returned.
			byte[] dst = new byte[mask.Length];
			if (radius <= 0)
			{
				System.Array.Copy(mask, dst, mask.Length);
				return dst;
			}
			// Pinning lets both Mats wrap the arrays without copying. They are disposed before the
			// pins are released. The mask must hold width * height bytes.
			fixed (byte* src = mask, dstPtr = dst)
			using (var source = new Emgu.CV.Mat(height, width, Emgu.CV.CvEnum.DepthType.Cv8U, 1, (System.IntPtr)src, width))
			using (var target = new Emgu.CV.Mat(height, width, Emgu.CV.CvEnum.DepthType.Cv8U, 1, (System.IntPtr)dstPtr, width))
			using (var kernel = Emgu.CV.CvInvoke.GetStructuringElement(Emgu.CV.CvEnum.MorphShapes.Ellipse,
				new System.Drawing.Size(radius * 2 + 1, radius * 2 + 1), new System.Drawing.Point(-1, -1)))
			{
				// A zero border keeps the area outside the grid from adding ink at the edges.
				Emgu.CV.CvInvoke.Dilate(source, target, kernel, new System.Drawing.Point(-1, -1), 1,
					Emgu.CV.CvEnum.BorderType.Constant, new Emgu.CV.Structure.MCvScalar(0));
			}
			return dst;
		}

        /// <summary>
        /// Collects the glyph outlines as straight edges, flattening curves and closing every contour
        /// so that its accumulator contributions sum to zero.
        /// </summary>
        private sealed class EdgeCollector : IGlyphRenderer
        {
            public readonly List<Vector4> Edges = new List<Vector4>(256);
            public FontRectangle Bounds;
            public bool HasBounds;
            private Vector2 _start, _current;
            private bool _open;

            public void Reset()
            {
                Edges.Clear();
                _open = false;
                HasBounds = false;
            }

            public void BeginText(in FontRectangle bounds)
            {
                Bounds = bounds;
                // Zero-size bounds turn off the margin shift in RenderEdges.
                HasBounds = bounds.Width > 0 && bounds.Height > 0;
            }

            public void EndText() => Close();

            public bool BeginGlyph(in FontRectangle bounds, in GlyphRendererParameters parameters) => true;

            public void EndGlyph() => Close();

            public void BeginFigure() { }

            public void EndFigure() => Close();

            /// <summary>
            /// Underlines and other decorations are not collected.
            /// </summary>
            public TextDecorations EnabledDecorations() => TextDecorations.None;

            [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "IGlyphRenderer contract")]
            public void SetDecoration(TextDecorations textDecorations, Vector2 start, Vector2 end, float thickness) { }

            public void MoveTo(Vector2 point)
            {
                // A contour left open would keep a nonzero winding sum to the end of its rows and
                // smear coverage to the right edge.
                Close();
                _start = _current = point;
                _open = true;
            }

            public void LineTo(Vector2 point)
            {
                Add(_current, point);
                _current = point;
                _open = true;
            }

            public void QuadraticBezierTo(Vector2 secondControlPoint, Vector2 point)
            {
                // The number of segments grows with the square root of the curve's bend and is
                // capped at 64. A trace of 8 gives 5 segments.
                float trace = (_current - 2 * secondControlPoint + point).Length();
                int segments = Math.Clamp(1 + (int)MathF.Sqrt(trace * 2), 1, 64);
                // LineTo moves _current, so the curve's start is captured first.
                var p0 = _current;
                for (int i = 1; i <= segments; i++)
                {
                    float t = i / (float)segments, u = 1 - t;
                    LineTo(u * u * p0 + 2 * u * t * secondControlPoint + t * t * point);
                }
            }

            public void CubicBezierTo(Vector2 secondControlPoint, Vector2 thirdControlPoint, Vector2 point)
            {
                float trace = MathF.Max(
                    (_current - 2 * secondControlPoint + thirdControlPoint).Length(),
                    (secondControlPoint - 2 * thirdControlPoint + point).Length());
                int segments = Math.Clamp(1 + (int)MathF.Sqrt(trace * 3), 1, 64);
                var p0 = _current;
                for (int i = 1; i <= segments; i++)
                {
                    float t = i / (float)segments, u = 1 - t;
                    LineTo(u * u * u * p0 + 3 * u * u * t * secondControlPoint
                        + 3 * u * t * t * thirdControlPoint + t * t * t * point);
                }
            }

            private void Close()
            {
                // Repeated closes from EndFigure, EndGlyph and EndText do nothing once _open is
                // false.
                if (_open && _current != _start) Add(_current, _start);
                _current = _start;
                _open = false;
            }

            private void Add(Vector2 a, Vector2 b)
            {
                // DrawLine ignores horizontal edges, so they are not stored.
                if (a.Y != b.Y) Edges.Add(new Vector4(a.X, a.Y, b.X, b.Y));
            }
        }
	}
}
