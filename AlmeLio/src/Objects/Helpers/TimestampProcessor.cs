/*
 * Draws a text overlay into planar YUV frames. A template made of the formatter and the append
 * text holds {KEY} placeholders and a .NET date format, and each frame fills it in. The filled
 * text is rasterized into straight-alpha RGBA with background, outline halo and glyph fill,
 * converted to YUV plus alpha in a pooled array, and blended into the luma and chroma planes at
 * the configured overlay location. RenderTimestamp must run before FormatTimestamp, because it
 * builds the cached template that FormatTimestamp reads. The four-argument TimestampFrame formats
 * and renders at most once per wall-clock second; other frames in that second reuse the render
 * through BlitCached. _cache and _rentedYuv are instance state that no call locks.
 */
using System;
using System.Buffers;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using AlmeLio.Utilities;
using AlmeLio.YUVTools;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Util;
using SixLabors.Fonts;
using ConfigurationData;

namespace AlmeLio.Objects.Helpers
{
    public class TimestampProcessor : IDisposable
    {
        private Camera _camera;
        private bool disposedValue;

        private readonly ArrayPool<YuvA> _yuvPool = ArrayPool<YuvA>.Shared;
        /// <summary>
        /// YUV+alpha copy of the current overlay, row-major with the overlay width as stride. Its
        /// length may exceed the overlay because sizes round up to a power of two, so
        /// _cache.PixelCount, not Length, bounds the used part.
        /// </summary>
        private YuvA[] _rentedYuv;

        /// <summary>
        /// ThreadStatic fields start null on every thread, so each thread lazily creates its own
        /// builder and FormatTimestamp calls on different threads do not share one.
        /// </summary>
        [ThreadStatic]
        private static StringBuilder _sbTs;

        /// <summary>
        /// Records what _rentedYuv holds: the text, the image width and style key it was rendered
        /// for, and its pixel size and count. A PixelCount of 0 means there is nothing to draw.
        /// </summary>
        private TimestampCache _cache;
        /// <summary>
        /// Formatter and append text joined by a newline, rebuilt only when either raw input
        /// changes.
        /// </summary>
        private string _cachedFormatTemplate;
        private string _lastRawFormatter;
        private string _lastAppend;
        /// <summary>
        /// Wall-clock second of the last frame whose text was formatted; -1 forces formatting on
        /// the first frame.
        /// </summary>
        private long _lastWallSecond = -1;

        public TimestampProcessor(Camera camera)
        {
            _camera = camera;
        }

        public void TimestampFrame(Mat image)
        {
            // Live path: the current local time shifted by the camera's timestamp offset in hours
            // (an offset of 2 turns 10:00 into 12:00), plus the source's adjusted frame rate, or 0
            // without a source.
            TimestampFrame(
                image,
                DateTime.Now.AddHours(Convert.ToDouble(_camera.CameraObject.settings.timestampoffset)),
                _camera.Source?.AdjustedFrameRate ?? 0,
                true);
        }

        public void TimestampFrame(Mat image, DateTime datetime, double framerate, bool isLive)
        {
            var style = new Statics.TimestampStyle(_camera.CameraObject);
            // A Location of 0 disables the overlay. RenderTimestamp also refreshes the template
            // and returns false when both the formatter and the append text are empty.
            if (style.Location == 0 || !RenderTimestamp(style.Formatter))
                return;

            // Whole seconds since DateTime's epoch. At 25 fps, 25 frames in one second share this
            // value, so only the first is formatted and rendered and the other 24 are blitted.
            // Fields below one second in the format therefore hold still within that second.
            long wallSecond = datetime.Ticks / TimeSpan.TicksPerSecond;
            if (wallSecond == _lastWallSecond)
            {
                BlitCached(image, style);
                return;
            }

            _lastWallSecond = wallSecond;

            // Luma picture size, used for {RES} and for placement.
            System.Drawing.Size resolution = Processing.RealSize(image);
            string ts = FormatTimestamp(resolution, framerate, datetime, isLive);
            TimestampFrame(image, _camera.CameraObject, ts, style);
        }

        /// <summary>
        /// Reuses the overlay rendered earlier in the same second. It re-renders only when the
        /// image width changed or the frame is now smaller than the overlay, and then formats fresh
        /// text from the current local time and the live frame rate.
        /// </summary>
        private void BlitCached(Mat image, Statics.TimestampStyle style)
        {
            Size resolution = Processing.RealSize(image);
            if (_cache.Width != image.Width ||
                resolution.Width < _cache.Size.Width ||
                resolution.Height < _cache.Size.Height)
            {
                string ts = FormatTimestamp(resolution, _camera.Source?.AdjustedFrameRate ?? 0, DateTime.Now, true);
                _cache = PreRenderTimestamp(image.Width, ts, _camera.CameraObject, style);
            }

            // Nothing was rendered (for example no font), or no buffer has been rented yet.
            if (_cache.PixelCount == 0 || _rentedYuv == null)
                return;

            Point location = Drawing.GetOverlayLocation(resolution, _cache.Size, (Enums.OverlayLocation)style.Location);
            var rec = new Rectangle(location, _cache.Size);
            // Opacity times 10 is a percentage: 7 becomes 70, which BlendYuvA turns into 0.7.
            BlendYuvA(image, _rentedYuv, rec, style.Opacity * 10);
        }

        /// <summary>
        /// Rebuilds the template only when the formatter or the camera's append text differs by
        /// string equality from the last values seen. Unchanged settings therefore cost two
        /// comparisons per frame. The return value tells whether there is any text to draw.
        /// </summary>
        internal bool RenderTimestamp(string rawFmt)
        {
            string rawAppend = _camera.CameraObject.settings.timestampappend;
            if (rawFmt != _lastRawFormatter || rawAppend != _lastAppend)
            {
                _cachedFormatTemplate = PrepareTemplate(rawFmt, rawAppend);
                _lastRawFormatter = rawFmt;
                _lastAppend = rawAppend;
            }
            return !string.IsNullOrEmpty(_cachedFormatTemplate);
        }

        /// <summary>
        /// Fills the template in two passes. First each key in Statics.FormatterKeys is replaced by
        /// its live or non-live value. Then the result is used as a composite format string with
        /// the time as argument 0, so date parts are written as items such as {0:HH:mm:ss}.
        /// </summary>
        internal string FormatTimestamp(Size resolution, double framerate, DateTime time, bool isLive)
        {
            var sb = _sbTs ?? (_sbTs = new StringBuilder(256));
            sb.Clear();
            sb.Append(_cachedFormatTemplate);

            foreach (var key in Statics.FormatterKeys)
            {
                string value = isLive
                    ? getFormatterValueLive(key, resolution, framerate)
                    : getFormatterValue(key, resolution, framerate);
                // Values are substituted before string.Format runs, so braces inside a value such
                // as a camera name are parsed as format items too.
                sb.Replace(key, value);
            }

            // If the text is not a valid format string (an unmatched brace, or an index above 0),
            // the text with placeholders filled is returned unformatted.
            try { return string.Format(Statics.Culture, sb.ToString(), time); }
            catch { return sb.ToString(); }
        }

        /// <summary>
        /// Joins with a newline, which CreateTimestampRgba later splits into lines. "A" and "B"
        /// give "A\nB"; null and "B" give "B"; "A" and empty give "A".
        /// </summary>
        private string PrepareTemplate(string fmt, string append)
        {
            var sb = new StringBuilder(fmt ?? "");
            if (!string.IsNullOrEmpty(append))
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(append);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Values for live frames; REC and LEVEL read the camera's current recording state and
        /// analyzer level. FPS is rounded by Convert.ToInt32 (24.6 becomes 25) and is empty when
        /// the rate is 0. Unknown keys become empty text.
        /// </summary>
        private string getFormatterValueLive(string key, Size resolution, double framerate)
        {
            switch (key)
            {
                case "{FPS}": return framerate > 0 ? Helper.ZeroPad(Convert.ToInt32(framerate)) : "";
                case "{RES}": return $"{resolution.Width}x{resolution.Height}";
                case "{NAME}": return _camera.CameraObject.name;
                case "{REC}": return _camera.Recording ? "REC" : "";
                case "{LEVEL}": return _camera.AnalyzerLevel.ToString("0.##");
                case "{CPU}": return Statics.Stats.CPU;
                case "{MEMORY}": return Statics.Stats.Mem;
                case "{SPACE}": return Statics.Stats.Space;
                default: return "";
            }
        }

        /// <summary>
        /// Non-live variant: REC and LEVEL are always empty, and the other keys match the live
        /// version.
        /// </summary>
        private string getFormatterValue(string key, Size resolution, double framerate)
        {
            switch (key)
            {
                case "{FPS}": return framerate > 0 ? Helper.ZeroPad(Convert.ToInt32(framerate)) : "";
                case "{RES}": return $"{resolution.Width}x{resolution.Height}";
                case "{NAME}": return _camera.CameraObject.name;
                case "{REC}": return "";
                case "{LEVEL}": return "";
                case "{CPU}": return Statics.Stats.CPU;
                case "{MEMORY}": return Statics.Stats.Mem;
                case "{SPACE}": return Statics.Stats.Space;
                default: return "";
            }
        }

        /// <summary>
        /// Draws text that is already formatted, with the camera's current style. It skips the
        /// template and the per-second check.
        /// </summary>
        public void TimestampFrame(Mat image, ConfigurationData.objectsCamera CameraObject, string timestampText)
        {
            TimestampFrame(image, CameraObject, timestampText, new Statics.TimestampStyle(CameraObject));
        }

        private void TimestampFrame(Mat image, ConfigurationData.objectsCamera CameraObject, string timestampText, Statics.TimestampStyle style)
        {
            var resolution = Processing.RealSize(image);
            // Re-renders when the text, the image width or the style key differ from what the
            // cache holds; otherwise it blends the existing buffer.
            if (_cache.Text != timestampText || _cache.Width != image.Width || _cache.StyleKey != RenderKey(style, CameraObject))
            {
                _cache = PreRenderTimestamp(image.Width, timestampText, CameraObject, style);
            }

            if (_cache.PixelCount == 0 || _rentedYuv == null)
                return;

            Point location = Drawing.GetOverlayLocation(resolution, _cache.Size, (Enums.OverlayLocation)style.Location);
            var rec = new Rectangle(location, _cache.Size);
            BlendYuvA(image, _rentedYuv, rec, style.Opacity * 10);
        }

        /// <summary>
        /// Adds font family, bold, italic and alignment to the style's own key, so a change to any
        /// of them invalidates the cached render.
        /// </summary>
        private static string RenderKey(Statics.TimestampStyle style, objectsCamera camera)
        {
            var s = camera.settings;
            return $"{style.RenderKey}|{s.fontfamily}|{s.fontbold}|{s.fontitalic}|{s.fontalign}";
        }

        /// <summary>
        /// Rasterizes the text, converts it into _rentedYuv, and updates _cache in place, also
        /// returning it. On failure it still stores the text and width so the same inputs are not
        /// retried every frame, and sets PixelCount to 0 so nothing is drawn.
        /// </summary>
        private TimestampCache PreRenderTimestamp(
            int imageWidth,
            string text,
            ConfigurationData.objectsCamera camera,
            Statics.TimestampStyle style)
        {
            byte[] rgba = CreateTimestampRgba(imageWidth, text, camera, style, out Size tsSize);
            _cache.StyleKey = RenderKey(style, camera);

            if (rgba == null || tsSize.IsEmpty)
            {
                _cache.Text = text; _cache.Width = imageWidth;
                _cache.Size = Size.Empty; _cache.PixelCount = 0;
                return _cache;
            }

            int count = tsSize.Width * tsSize.Height;

            // Grows the pooled buffer only when the new overlay has more pixels. The new array is
            // rented before the old one is returned, with the size rounded up to a power of two:
            // 300x40 = 12000 pixels rents at least 16384.
            if (_rentedYuv == null || _rentedYuv.Length < count)
            {
                var old = _rentedYuv;
                _rentedYuv = _yuvPool.Rent(NextPow2(count));
                if (old != null) _yuvPool.Return(old, clearArray: false);
            }

            // Rows are independent, so tall overlays convert in parallel; below 24 rows the loop
            // stays serial.
            if (tsSize.Height < 24)
            {
                for (int y = 0; y < tsSize.Height; y++)
                    ConvertRow(rgba, y, tsSize.Width);
            }
            else
            {
                Parallel.For(0, tsSize.Height, y => ConvertRow(rgba, y, tsSize.Width));
            }

            _cache.Text = text;
            _cache.Width = imageWidth;
            _cache.Size = tsSize;
            _cache.PixelCount = count;
            return _cache;
        }

        /// <summary>
        /// Converts one RGBA row to YUV with the BT.601 limited-range integer formula and keeps
        /// alpha. White (255,255,255) gives Y 235, U 128, V 128; black gives Y 16.
        /// </summary>
        private void ConvertRow(byte[] rgba, int y, int width)
        {
            int rowBase = y * width;
            for (int x = 0; x < width; x++)
            {
                int p = (rowBase + x) * 4;
                int r = rgba[p], g = rgba[p + 1], b = rgba[p + 2];
                byte Y = (byte)(((66 * r + 129 * g + 25 * b + 128) >> 8) + 16);
                byte U = (byte)(((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128);
                byte V = (byte)(((112 * r - 94 * g - 18 * b + 128) >> 8) + 128);
                _rentedYuv[rowBase + x] = new YuvA(Y, U, V, rgba[p + 3]);
            }
        }

        /// <summary>
        /// Spreads the highest set bit of value-1 into all lower bits and then adds one. 12000
        /// becomes 11999, then 16383, then 16384; an exact power such as 4096 stays 4096.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int NextPow2(int value)
        {
            value--;
            value |= value >> 1;
            value |= value >> 2;
            value |= value >> 4;
            value |= value >> 8;
            value |= value >> 16;
            value++;
            return value;
        }

        /// <summary>
        /// Lays out the lines and builds a glyph coverage mask, an optional background mask and an
        /// outline halo, then composites them into straight RGBA of the returned size. It returns
        /// null with an empty size when no font is available.
        /// </summary>
        private byte[] CreateTimestampRgba(int imageWidth, string txt,
            objectsCamera camera, Statics.TimestampStyle style, out Size txtSize)
        {
            int fontSize = style.FontSizeFor(imageWidth);

            SixLabors.Fonts.Font font = Drawing.GetFont(
                camera.settings.fontfamily,
                fontSize,
                camera.settings.fontbold,
                camera.settings.fontitalic);
            if (font == null)
            {
                txtSize = Size.Empty;
                return null;
            }

            // Every newline style splits a line. Empty lines are kept, so they still add their
            // measured height.
            string[] lines = txt.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            int pad = Drawing.GetTextPadding(font);
            txtSize = Drawing.MeasureText(lines, font, pad, pad, out int[] lineWidths, out int[] lineHeights);

            // Rounding up to even sizes keeps the overlay aligned to the 2x2 chroma blocks used in
            // blending: 201x37 becomes 202x38.
            if (txtSize.Width % 2 != 0) txtSize.Width++;
            if (txtSize.Height % 2 != 0) txtSize.Height++;
            int width = txtSize.Width, height = txtSize.Height;

            Color fore = Drawing.GetColor(style.ForeColor, 100);
            Color back = Drawing.GetColor(style.BackColor, 100);
            Color outline = Drawing.GetColor(style.OutlineColor, 100);

            byte[] mask = new byte[width * height];       // glyph coverage
            bool[] backMask = style.ShowBack ? new bool[width * height] : null;

            int cursorY = 0;
            for (int i = 0; i < lines.Length; i++)
            {
                Point origin = new Point(0, cursorY);
                string line = lines[i];
                if (!string.IsNullOrEmpty(line))
                {
                    switch ((Enums.Align)camera.settings.fontalign)
                    {
                        case Enums.Align.Middle: origin.X = txtSize.Width / 2 - lineWidths[i] / 2; break;
                        case Enums.Align.Right: origin.X = txtSize.Width - lineWidths[i]; break;
                    }

                    if (backMask != null)
                    {
                        // clamp: lines extend by their own width, which
                        // can exceed max(lineWidths) used for padding.
                        int xEnd = Math.Min(width, origin.X + lineWidths[i]);
                        int yEnd = Math.Min(height, origin.Y + lineHeights[i]);
                        for (int yy = Math.Max(0, origin.Y); yy < yEnd; yy++)
                            for (int xx = Math.Max(0, origin.X); xx < xEnd; xx++)
                                backMask[yy * width + xx] = true;
                    }

                    // Glyphs are offset by half the padding on each axis inside their line box.
                    TextRasterizer.Render(mask, width, height, line, font,
                        origin.X + pad / 2f, origin.Y + pad / 2f);
                }
                // Lines stack by their measured heights, empty lines included.
                cursorY += lineHeights[i];
            }

            // The outline is the glyph mask dilated by half the outline size, rounded up:
            // OutlineSize 3 gives radius 2.
            byte[] halo = style.OutlineSize > 0
                ? TextRasterizer.Dilate(mask, width, height, (style.OutlineSize + 1) / 2)
                : null;

            // Slot order is back → halo → fill; halo shape is independent of fill alpha.
            var dst = new byte[width * height * 4];
            // A glyph pixel with 50% coverage, full fill alpha and nothing beneath it ends with
            // the fill color and alpha 128.
            for (int i = 0; i < width * height; i++)
            {
                float r = 0, g = 0, b = 0, a = 0;

                if (backMask != null && backMask[i])
                    Over(ref r, ref g, ref b, ref a, back, 1f);

                if (halo != null && halo[i] != 0)
                    Over(ref r, ref g, ref b, ref a, outline, halo[i] / 255f);

                if (mask[i] != 0)
                    Over(ref r, ref g, ref b, ref a, fore, mask[i] / 255f);

                int o = i * 4;
                dst[o + 0] = (byte)(r + .5f);
                dst[o + 1] = (byte)(g + .5f);
                dst[o + 2] = (byte)(b + .5f);
                dst[o + 3] = (byte)(a * 255f + .5f);
            }
            return dst;
        }

        // Straight-alpha Porter–Duff source-over: C = (Cs·αs + Cd·αd(1-αs))/αo.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void Over(ref float r, ref float g, ref float b, ref float a, Color c, float coverage)
        {
            // srcA combines edge coverage with the color's own alpha. Zero contributions return
            // early, which keeps outA above zero for the divisions below.
            float srcA = coverage * c.A / 255f;
            if (srcA <= 0f) return;
            float dstA = a * (1f - srcA);
            float outA = srcA + dstA;
            r = (c.R * srcA + r * dstA) / outA;
            g = (c.G * srcA + g * dstA) / outA;
            b = (c.B * srcA + b * dstA) / outA;
            a = outA;
        }

        /// <summary>
        /// Blends into a frame whose first two thirds of rows are luma and whose remaining rows
        /// hold a U plane followed by a V plane, each at half resolution and half stride. The
        /// overlay rectangle is clipped to the luma area and trimmed to even size so it covers
        /// whole 2x2 blocks.
        /// </summary>
        private void BlendYuvA(Mat target, YuvA[] sourceBuffer, Rectangle rec, int opacityPercent = 100)
        {
            if (sourceBuffer == null || rec.Width <= 0 || rec.Height <= 0)
                return;

            int tgtW = target.Cols;
            // Luma height: a frame of 1620 rows has 1080 luma rows.
            int tgtH = target.Rows * 2 / 3;

            var clampedRec = Rectangle.Intersect(rec, new Rectangle(0, 0, tgtW, tgtH));
            if ((clampedRec.Width & 1) == 1) clampedRec.Width--;
            if ((clampedRec.Height & 1) == 1) clampedRec.Height--;
            if (clampedRec.IsEmpty)
                return;

            float globalOpacity = Math.Clamp(opacityPercent, 0, 100) / 100f;
            // The source stride is the unclipped overlay width, so offsets after clipping still
            // index the full overlay.
            int srcWidth = rec.Width;

            int pairs = clampedRec.Height / 2;

            // Parallel only from about one million overlay pixels, such as 1024x1024.
            const long ParallelThreshold = 1024 * 1024;
            long work = (long)clampedRec.Width * clampedRec.Height;

            unsafe
            {
                void ProcessPairRow(int j)
                {
                    // Position of the clipped area inside the overlay. An overlay placed at Y -10
                    // and clipped to Y 0 starts reading at overlay row 10.
                    int srcRowTop = j * 2 + clampedRec.Y - rec.Y;
                    int srcRowBottom = srcRowTop + 1;
                    int yDstTop = clampedRec.Y + j * 2;

                    byte* dstYRowPtrTop = (byte*)target.DataPointer + yDstTop * target.Step + clampedRec.X;
                    byte* dstYRowPtrBottom = dstYRowPtrTop + target.Step;
                    // U row j of the block lies after the luma plane, with half stride and halved
                    // coordinates; the V plane starts a quarter of the luma plane later.
                    byte* dstUVRowBase = (byte*)target.DataPointer + tgtH * target.Step
                        + (clampedRec.Y / 2 + j) * (target.Step / 2) + clampedRec.X / 2;
                    byte* dstUPtr = dstUVRowBase;
                    byte* dstVPtr = dstUVRowBase + target.Step / 2 * tgtH / 2;

                    for (int x = 0; x < clampedRec.Width / 2; x++)
                    {
                        int srcColLeft = x * 2 + clampedRec.X - rec.X;

                        var topLeft = sourceBuffer[srcRowTop * srcWidth + srcColLeft];
                        var topRight = sourceBuffer[srcRowTop * srcWidth + srcColLeft + 1];
                        var bottomLeft = sourceBuffer[srcRowBottom * srcWidth + srcColLeft];
                        var bottomRight = sourceBuffer[srcRowBottom * srcWidth + srcColLeft + 1];

                        // Each 2x2 block writes one U and one V sample, taken from its top-left
                        // overlay pixel and weighted by that pixel's alpha.
                        int a = (int)(topLeft.A * globalOpacity);
                        if (a > 0)
                        {
                            dstUPtr[x] = (byte)((a * topLeft.U + (255 - a) * dstUPtr[x]) >> 8);
                            dstVPtr[x] = (byte)((a * topLeft.V + (255 - a) * dstVPtr[x]) >> 8);
                        }

                        a = (int)(topLeft.A * globalOpacity);
                        // Integer blend with weights a and 255-a, shifted right by 8. With a 128,
                        // overlay Y 200 over Y 100 gives (25600+12700)>>8 = 149.
                        if (a > 0) dstYRowPtrTop[x * 2] = (byte)((a * topLeft.Y + (255 - a) * dstYRowPtrTop[x * 2]) >> 8);

                        a = (int)(topRight.A * globalOpacity);
                        if (a > 0) dstYRowPtrTop[x * 2 + 1] = (byte)((a * topRight.Y + (255 - a) * dstYRowPtrTop[x * 2 + 1]) >> 8);

                        a = (int)(bottomLeft.A * globalOpacity);
                        if (a > 0) dstYRowPtrBottom[x * 2] = (byte)((a * bottomLeft.Y + (255 - a) * dstYRowPtrBottom[x * 2]) >> 8);

                        a = (int)(bottomRight.A * globalOpacity);
                        if (a > 0) dstYRowPtrBottom[x * 2 + 1] = (byte)((a * bottomRight.Y + (255 - a) * dstYRowPtrBottom[x * 2 + 1]) >> 8);
                    }
                }

                if (work >= ParallelThreshold)
                    Parallel.For(0, pairs, ProcessPairRow);
                else
                    for (int j = 0; j < pairs; j++)
                        ProcessPairRow(j);
            }
        }


        /// <summary>
        /// Only marks the instance disposed; the pooled buffer is released by Dispose().
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        /// <summary>
        /// Returns the pooled buffer and clears the reference, so a later render would rent a new
        /// one.
        /// </summary>
        public void Dispose()
        {
            if (_rentedYuv != null)
            {
                _yuvPool.Return(_rentedYuv, clearArray: false);
                _rentedYuv = null;
            }
            GC.SuppressFinalize(this);
        }

        private readonly struct YuvA
        {
            public readonly byte Y, U, V, A;
            public YuvA(byte y, byte u, byte v, byte a) { Y = y; U = u; V = v; A = a; }
        }

        private struct TimestampCache
        {
            public string Text;
            public int Width;
            public string StyleKey;
            public Size Size;
            public int PixelCount;
        }
    }
}
