using System.Drawing;
using System.Globalization;
using AlmeLio.Utilities;
using AlmeLio.YUVTools;
using Emgu.CV;
using Emgu.CV.Structure;
using SixLabors.Fonts;
using Font = SixLabors.Fonts.Font;

namespace AlmeLio.Imaging
{
    /// <summary>
    /// A single cell of a contact sheet: a JPEG thumbnail plus the caption to print on it (typically
    /// an elapsed-time offset like "T+01:23"). The JPEG may be null, which renders a dark cell that
    /// keeps the grid aligned (e.g. a camera that had no frame at that slot at all).
    /// </summary>
    public sealed class ContactSheetTile
    {
        public ContactSheetTile(byte[] jpeg, string caption)
        {
            // A null JPEG is stored as empty, which decodes to nothing and renders as a dark cell.
            Jpeg = jpeg ?? Array.Empty<byte>();
            Caption = caption ?? "";
        }
        /// <summary>
        /// A tile captioned with its offset into the recording ("T+01:23") and the clock time it shows.
        /// </summary>
        public ContactSheetTile(byte[] jpeg, double seconds, DateTime at)
            : this(jpeg, "T+" + TimeSpan.FromSeconds(Math.Max(0, Math.Floor(seconds))).ToString(seconds >= 3600 ? @"h\:mm\:ss" : @"mm\:ss", CultureInfo.InvariantCulture)
                         + "  " + at.ToString("HH:mm:ss", CultureInfo.InvariantCulture))
        {
        }
        public byte[] Jpeg { get; }
        public string Caption { get; }
    }

    /// <summary>
    /// Renders a grid of keyframe thumbnails with their captions into a single JPEG.
    /// </summary>
    public static class ContactSheet
    {
        private const int CaptionBarHeight = 20;
        private const float CaptionTextSize = 13f;
        private const int CaptionBarAlpha = 170;

        private static readonly Lazy<Font> CaptionFont = new(() =>
        {
            try
            {
                return FontUtilities.EmbeddedFamily?.CreateFont(CaptionTextSize);
            }
            catch (Exception ex)
            {
                // Captions are best-effort: no caption font means an uncaptioned (still useful) sheet.
                Logger.LogException(ex, "ContactSheet font");
                return null;
            }
        });

        /// <summary>
        /// Composes a contact sheet. Image slots take the aspect ratio of the first decoded frame
        /// (4:3 if none decodes) and the tile width is <paramref name="maxWidth"/> divided by the
        /// number of columns, at least 64 pixels.
        /// </summary>
        public static byte[] Compose(IReadOnlyList<ContactSheetTile> tiles, int maxWidth = 1024, int quality = 80)
        {
            if (tiles == null || tiles.Count == 0)
                throw new ArgumentException("At least one tile is required.", nameof(tiles));

            // One tile gives 1 column, up to 4 give 2, up to 9 give 3, and more give 4. For
            // example, 5 tiles give 3 columns and 2 rows, and maxWidth 1024 then gives tileW 341.
            int cols = tiles.Count <= 4 ? (tiles.Count == 1 ? 1 : 2) : tiles.Count <= 9 ? 3 : 4;
            int rows = (tiles.Count + cols - 1) / cols;
            int tileW = Math.Max(64, maxWidth / cols);
            float imageAspect = 4f / 3f; // used when no frame decodes

            var decoded = new Mat[tiles.Count];
            Mat sheet = null;
            try
            {
                Decoder decoder = DecoderPool.Pool.Get();
                try
                {
                    for (int i = 0; i < tiles.Count; i++)
                    {
                        decoded[i] = SafeDecode(decoder, tiles[i].Jpeg);
                        // The aspect ratio stays at its 4:3 default until a decoded frame with a
                        // positive height sets it, so later frames are fitted into the first
                        // frame's shape.
                        if (decoded[i] != null && imageAspect == 4f / 3f)
                        {
                            Size first = Processing.RealSize(decoded[i]);
                            if (first.Height > 0)
                                imageAspect = (float)first.Width / first.Height;
                        }
                    }
                }
                finally { DecoderPool.Pool.Return(decoder); }

                // Example: tileW 341 with a 16:9 first frame gives 341 / 1.778 ≈ 192 rows per
                // cell, and the cell is never shorter than 48.
                int imageH = Math.Max(48, (int)Math.Round(tileW / imageAspect));
                var letterbox = new Bgr(40, 40, 40);
                var captionTextColor = new Bgr(255, 255, 255);
                Font font = CaptionFont.Value;
                sheet = Processing.CreateMatFromMatPool(new Size(cols * tileW, rows * imageH), new Bgr(0, 0, 0));

                for (int i = 0; i < tiles.Count; i++)
                {
                    int x = (i % cols) * tileW;
                    int y = (i / cols) * imageH;

                    Mat frame = decoded[i];
                    if (frame != null)
                    {
                        Size f = Processing.RealSize(frame);
                        float scale = Math.Min((float)tileW / f.Width, (float)imageH / f.Height);
                        // The fitted size keeps the frame's aspect ratio inside the cell and is at
                        // least 2 pixels, one chroma sample.
                        int w = Math.Max(2, (int)Math.Round(f.Width * scale));
                        int h = Math.Max(2, (int)Math.Round(f.Height * scale));
                        YuvResizer.ResizeInto(frame, sheet,
                            new Rectangle(x + (tileW - w) / 2 & ~1, y + (imageH - h) / 2 & ~1, w, h));
                    }
                    else
                    {
                        Processing.Fill(sheet, new Rectangle(x, y, tileW, imageH), letterbox);
                    }

                    // The bar is darkened on every cell, even one without a caption or font, so
                    // all cells look the same.
                    Shade(sheet, new Rectangle(x, y + imageH - CaptionBarHeight, tileW, CaptionBarHeight),
                          alpha: CaptionBarAlpha);
                    if (font != null && !string.IsNullOrEmpty(tiles[i].Caption))
                    {
                        YuvDrawing.DrawTextAt(sheet, new Point(x + 5, y + imageH - CaptionBarHeight + 3),
                                            tiles[i].Caption, font, captionTextColor);
                    }
                }

                Encoder encoder = EncoderPool.Pool.Get();
                try
                {
                    // Quality is clamped to the range 1 to 100 before encoding.
                    return encoder.EncodeSingleImage(sheet, Math.Clamp(quality, 1, 100));
                }
                finally { EncoderPool.Pool.Return(encoder); }
            }
            finally
            {
                MatPool.Return(sheet);
                // Decoded frames are disposed here whether composition succeeds or throws.
                foreach (Mat m in decoded) m?.Dispose();
            }
        }

        /// <summary>
        /// Decodes one tile; a corrupt frame degrades to an aligned dark cell rather than failing
        /// the whole sheet.
        /// </summary>
        private static Mat SafeDecode(Decoder decoder, byte[] jpeg)
        {
            try
            {
                // The clone keeps the image valid after the pooled decoder is returned, before any
                // drawing starts.
                return jpeg == null || jpeg.Length == 0 ? null : decoder.DecodeSingleImage(jpeg)?.Clone();
            }
            catch { return null; } // degrade to a dark cell; never fail the sheet
        }

        /// <summary>
        /// Darkens a region toward black by <paramref name="alpha"/>/255, in integer space, on the
        /// luma plane and both half-resolution chroma planes.
        /// </summary>
        private static unsafe void Shade(Mat yuv, Rectangle rect, int alpha)
        {
            Processing.BgrToYuv(new Bgr(0, 0, 0), out byte ky, out byte ku, out byte kv);
            int step = yuv.Step;
            // The buffer holds the luma plane followed by two quarter-size chroma planes, so its
            // row count is 3/2 of the image height and the luma height is Rows * 2 / 3.
            int h = yuv.Rows * 2 / 3; // height of the luma plane
            rect = Rectangle.Intersect(rect, new Rectangle(0, 0, yuv.Width, h));
            // Bounds are snapped to even pixels so each 2x2 luma block maps onto exactly one
            // chroma sample.
            int x0 = rect.X & ~1, y0 = rect.Y & ~1, x1 = rect.Right & ~1, y1 = rect.Bottom & ~1;
            if (x1 <= x0 || y1 <= y0) return;

            int a = 255 - alpha;
            byte* yp = (byte*)yuv.DataPointer;
            // U starts right after the luma plane and V right after U; each chroma row is half the
            // luma stride.
            byte* up = yp + step * h, vp = up + (step / 2) * (h / 2);

            for (int row = y0; row < y1; row++)
            {
                byte* r = yp + row * step;
                // Integer blend toward the black value: with alpha 170, a = 85, so a sample keeps
                // a third of itself and takes two thirds of black.
                for (int col = x0; col < x1; col++) r[col] = (byte)((ky * alpha + r[col] * a) / 255);
            }

            for (int yc = y0 / 2; yc < y1 / 2; yc++)
            {
                byte* ru = up + yc * (step / 2), rv = vp + yc * (step / 2);
                for (int xc = x0 / 2; xc < x1 / 2; xc++)
                {
                    ru[xc] = (byte)((ku * alpha + ru[xc] * a) / 255);
                    rv[xc] = (byte)((kv * alpha + rv[xc] * a) / 255);
                }
            }
        }
    }
}
