/*
 * Draws analytics overlays into a packed buffer of three bytes per pixel, stored in blue, green,
 * red order. Blank creates a uniformly filled buffer and Dim scales every byte down in place. Heat
 * upsamples a 64 by 48 grid of values into a blue-to-red colour ramp, and Paths draws polylines
 * given as byte coordinates, each ending in a marker. Every draw blends into the existing pixels
 * through Mix, so whatever is drawn later covers what was drawn earlier.
 */
using System;
using System.Collections.Generic;

namespace AlmeLio.Analytics
{
    internal static class AnalyticsRender
    {
        public static byte[] Blank(int width, int height)
        {
            // Three bytes per pixel; the loop steps by three and writes the same fixed triple at
            // every pixel.
            byte[] buffer = new byte[width * height * 3];
            for (int i = 0; i < buffer.Length; i += 3)
            {
                buffer[i] = 26;
                buffer[i + 1] = 22;
                buffer[i + 2] = 20;
            }
            return buffer;
        }

        public static void Dim(byte[] bgr, double keep)
        {
            if (bgr == null)
            {
                return;
            }
            // Factor is in 256ths and clamped to 0..256, so the result stays within a byte. For
            // example, keep 0.5 gives 128 and byte 200 becomes 200*128>>8 = 100, while keep 1
            // gives 256 and leaves bytes unchanged.
            int factor = (int)Math.Round(Math.Clamp(keep, 0d, 1d) * 256d);
            for (int i = 0; i < bgr.Length; i++)
            {
                bgr[i] = (byte)(bgr[i] * factor >> 8);
            }
        }

        public static bool Heat(byte[] bgr, int width, int height, float[] grid, bool log = false)
        {
            // The grid is read row-major as 64 columns by 48 rows; any entries past that count are
            // ignored.
            int columns = 64;
            int rows = 48;
            if (bgr == null || grid == null || width <= 0 || height <= 0 || bgr.Length < width * height * 3 || grid.Length < columns * rows)
            {
                return false;
            }

            // Only positive finite cells count towards scaling; zero, negative, NaN and infinite
            // cells are later given level 0 and left undrawn.
            List<float> values = new List<float>();
            for (int i = 0; i < columns * rows; i++)
            {
                if (grid[i] > 0f && !float.IsNaN(grid[i]) && !float.IsInfinity(grid[i]))
                {
                    values.Add(grid[i]);
                }
            }
            if (values.Count == 0)
            {
                return false;
            }
            values.Sort();
            // The 95th percentile becomes the linear-mode scale, so the top values saturate. With
            // 100 values the index is floor(95) = 95; with one value Math.Min keeps it at index 0.
            float high = values[Math.Min(values.Count - 1, (int)Math.Floor(values.Count * 0.95))];
            if (!(high > 0f))
            {
                return false;
            }
            float min = values[0];
            float max = values[values.Count - 1];
            // A zero range means all positive values are equal; log mode then gives each of them
            // level 1.
            double logRange = max > min ? Math.Log((double)(max / min)) : 0d;

            float[] level = new float[columns * rows];
            for (int i = 0; i < columns * rows; i++)
            {
                float value = grid[i];
                if (!(value > 0f) || float.IsNaN(value) || float.IsInfinity(value))
                {
                    level[i] = 0f;
                }
                else if (log)
                {
                    // Log mode maps min to 0.15 and max to 1. With min 1 and max 100, a value of
                    // 10 gives log(10)/log(100) = 0.5, which becomes 0.5*0.85+0.15 = 0.575.
                    level[i] = (float)Math.Clamp((logRange > 0d ? Math.Log((double)(value / min)) / logRange : 1d) * 0.85 + 0.15, 0d, 1d);
                }
                else
                {
                    // Linear mode takes the square root of value over the percentile and caps it
                    // at 1, so a quarter of high maps to 0.5.
                    level[i] = (float)Math.Min(1d, Math.Sqrt((double)(value / high)));
                }
            }

            for (int y = 0; y < height; y++)
            {
                // Pixel centres are mapped into grid space for bilinear sampling. With height 480,
                // y=0 gives -0.45, so cellY is -1 and fracY is 0.55; both rows clamp to 0, which
                // repeats the edge row.
                double gridY = (y + 0.5) * rows / height - 0.5;
                int cellY = (int)Math.Floor(gridY);
                double fracY = gridY - cellY;
                int row0 = Math.Clamp(cellY, 0, rows - 1);
                int row1 = Math.Clamp(cellY + 1, 0, rows - 1);
                for (int x = 0; x < width; x++)
                {
                    double gridX = (x + 0.5) * columns / width - 0.5;
                    int cellX = (int)Math.Floor(gridX);
                    double fracX = gridX - cellX;
                    int col0 = Math.Clamp(cellX, 0, columns - 1);
                    int col1 = Math.Clamp(cellX + 1, 0, columns - 1);
                    double v = (level[row0 * columns + col0] * (1d - fracX) + level[row0 * columns + col1] * fracX) * (1d - fracY)
                             + (level[row1 * columns + col0] * (1d - fracX) + level[row1 * columns + col1] * fracX) * fracY;
                    // Near-zero levels leave the pixel untouched.
                    if (!(v <= 0.004))
                    {
                        // Hue runs over sectors 0..4, which is 0..240 degrees divided by 60. Level
                        // 1 gives hue 0 (pure red) and level 0 gives hue 4 (pure blue). Level 0.5
                        // gives hue 2, where chroma is 0, so the result is pure green.
                        double hue = 240d * (1d - v) / 60d;
                        double chroma = 1d - Math.Abs(hue % 2d - 1d);
                        double red = hue < 1d ? 1d : hue < 2d ? chroma : 0d;
                        double green = hue < 1d ? chroma : hue < 3d ? 1d : chroma;
                        double blue = hue < 2d ? 0d : hue < 3d ? chroma : 1d;
                        // Opacity ramps in over levels 0..0.08 and then grows with the level:
                        // level 1 gives 0.85, and level 0.04 gives 0.5*0.322 ≈ 0.16.
                        double alpha = Math.Min(1d, v / 0.08) * (0.3 + 0.55 * v);
                        int index = (y * width + x) * 3;
                        bgr[index] = Mix(bgr[index], blue * 255d, alpha);
                        bgr[index + 1] = Mix(bgr[index + 1], green * 255d, alpha);
                        bgr[index + 2] = Mix(bgr[index + 2], red * 255d, alpha);
                    }
                }
            }
            return true;
        }

        public static int Paths(byte[] bgr, int width, int height, IReadOnlyList<(byte[], string)> paths)
        {
            if (bgr == null || paths == null || width <= 0 || height <= 0 || bgr.Length < width * height * 3)
            {
                return 0;
            }

            // Distinct names are sorted ordinally, so each name's palette colour does not depend
            // on list order; a null name counts as empty.
            List<string> names = new List<string>();
            foreach ((byte[], string) path in paths)
            {
                string name = path.Item2 ?? "";
                if (!names.Contains(name))
                {
                    names.Add(name);
                }
            }
            names.Sort(StringComparer.Ordinal);

            // Stroke radius scales with width: 1280 pixels gives 2, and anything at or below 640
            // gives 1.
            double radius = Math.Max(1d, width / 640d);
            int drawn = 0;
            // Drawing runs in reverse, so earlier list entries end up on top.
            for (int p = paths.Count - 1; p >= 0; p--)
            {
                byte[] points = paths[p].Item1;
                // Points are interleaved x,y bytes; each byte maps to a cell centre across the
                // full image, so 0 becomes 0.5/256 of the width.
                double X(int i)
                {
                    return (points[i] + 0.5) / 256d * width;
                }
                double Y(int i)
                {
                    return (points[i + 1] + 0.5) / 256d * height;
                }
                // At least two points are needed; a null or shorter array is skipped and not
                // counted.
                if (points != null && points.Length >= 4)
                {
                    (byte, byte, byte) colour = Palette[Math.Max(0, names.IndexOf(paths[p].Item2 ?? "")) % Palette.Length];
                    // Each segment joins the pair at i to the pair at i+2; i+3 < Length guarantees
                    // the second y exists, and a trailing odd byte is ignored.
                    for (int i = 0; i + 3 < points.Length; i += 2)
                    {
                        Line(bgr, width, height, X(i), Y(i), X(i + 2), Y(i + 2), radius, colour, 0.6);
                    }
                    // Index of the last complete pair: length 7 gives 7-2-1 = 4, and length 6 also
                    // gives 4.
                    int last = points.Length - 2 - points.Length % 2;
                    Disc(bgr, width, height, X(last), Y(last), radius * 3d, colour, 0.9);
                    drawn++;
                }
            }
            return drawn;
        }

        /// <summary>
        /// Paints an antialiased capsule around the segment, checking only the bounding box padded
        /// by radius plus one and clipped to the image.
        /// </summary>
        private static void Line(byte[] bgr, int width, int height, double x0, double y0, double x1, double y1, double radius, (byte, byte, byte) colour, double alpha)
        {
            double dx = x1 - x0;
            double dy = y1 - y0;
            double length = Math.Sqrt(dx * dx + dy * dy);
            int minX = (int)Math.Floor(Math.Min(x0, x1) - radius - 1d);
            int maxX = (int)Math.Ceiling(Math.Max(x0, x1) + radius + 1d);
            int minY = (int)Math.Floor(Math.Min(y0, y1) - radius - 1d);
            int maxY = (int)Math.Ceiling(Math.Max(y0, y1) + radius + 1d);
            minX = Math.Max(0, minX);
            minY = Math.Max(0, minY);
            maxX = Math.Min(width - 1, maxX);
            maxY = Math.Min(height - 1, maxY);
            if (minX > maxX || minY > maxY)
            {
                return;
            }

            double radiusSquared = radius * radius;
            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    // Projection onto the segment, clamped to 0..1, which rounds the ends; a
                    // zero-length segment measures distance to the single point, which is what
                    // Disc relies on.
                    double t = length <= 0d ? 0d : Math.Clamp(((x - x0) * dx + (y - y0) * dy) / (length * length), 0d, 1d);
                    double ex = x0 + dx * t - x;
                    double ey = y0 + dy * t - y;
                    double distanceSquared = ex * ex + ey * ey;
                    // radius² + radius is just under (radius+0.5)², the distance at which coverage
                    // reaches zero.
                    if (!(distanceSquared > radiusSquared + radius))
                    {
                        // Full coverage within radius-0.5, falling linearly to zero at radius+0.5.
                        double coverage = Math.Clamp(radius + 0.5 - Math.Sqrt(distanceSquared), 0d, 1d);
                        if (!(coverage <= 0d))
                        {
                            int index = (y * width + x) * 3;
                            bgr[index] = Mix(bgr[index], colour.Item1, alpha * coverage);
                            bgr[index + 1] = Mix(bgr[index + 1], colour.Item2, alpha * coverage);
                            bgr[index + 2] = Mix(bgr[index + 2], colour.Item3, alpha * coverage);
                        }
                    }
                }
            }
        }

        private static void Disc(byte[] bgr, int width, int height, double cx, double cy, double radius, (byte, byte, byte) colour, double alpha)
        {
            // A disc is drawn as a zero-length line.
            Line(bgr, width, height, cx, cy, cx, cy, radius, colour, alpha);
        }

        private static byte Mix(byte under, double over, double alpha)
        {
            // Linear blend with alpha clamped to 0..1. For example, under 100, over 200 and alpha
            // 0.25 give 125.
            return (byte)Math.Clamp((int)Math.Round(under + (over - under) * Math.Clamp(alpha, 0d, 1d)), 0, 255);
        }

        /// <summary>
        /// Each tuple is in buffer order: Item1 is written to the blue byte and Item3 to the red
        /// byte.
        /// </summary>
        private static readonly (byte, byte, byte)[] Palette = new (byte, byte, byte)[]
        {
            (233, 180, 86),
            (0, 159, 230),
            (115, 158, 0),
            (167, 121, 204),
            (66, 228, 240),
            (178, 114, 0),
            (0, 94, 213)
        };
    }
}
