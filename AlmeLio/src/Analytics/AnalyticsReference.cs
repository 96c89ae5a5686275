using AlmeLio.Utilities;
using Emgu.CV;
using Emgu.CV.CvEnum;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace AlmeLio.Analytics
{
    /// <summary>
    /// A still of each analytics camera's picture, kept at <appdata>\XML\analytics-reference\<ident>.jpg,
    /// that heat maps and paths are drawn over when there is no live picture (emailed reports, an
    /// offline camera). It is taken from the camera's frame the first time analytics runs on it,
    /// and again when asked for.
    /// </summary>
    internal static class AnalyticsReference
    {
        private const int MaxWidth = 960;
        private const int Quality = 85;
        private const double Keep = 0.6;
        private static readonly Regex IdentPattern = new Regex("^[A-Za-z0-9_-]{1,64}$", RegexOptions.CultureInvariant);
        private static readonly ConcurrentDictionary<string, bool> _asked = new ConcurrentDictionary<string, bool>(StringComparer.Ordinal);
        // Cameras known to have a reference, so the frame loop does not look for the file on every frame.
        private static readonly ConcurrentDictionary<string, bool> _have = new ConcurrentDictionary<string, bool>(StringComparer.Ordinal);

        public static string FolderPath => Path.Combine(Statics.AppDataPath, "XML", "analytics-reference");

        private static string FileOf(string ident) =>
            ident != null && IdentPattern.IsMatch(ident) ? Path.Combine(FolderPath, ident + ".jpg") : null;

        /// <summary>When the camera's reference was taken (UTC); null when it has none.</summary>
        public static DateTime? Taken(string ident)
        {
            var file = FileOf(ident);
            return file != null && File.Exists(file) ? File.GetLastWriteTimeUtc(file) : null;
        }

        /// <summary>The reference as a data:image/jpeg;base64 URI; "" when there is none.</summary>
        public static string DataUri(string ident)
        {
            var jpeg = Read(ident);
            return jpeg == null ? "" : "data:image/jpeg;base64," + Convert.ToBase64String(jpeg);
        }

        /// <summary>Asks for a new reference from the camera's next frame.</summary>
        public static void Ask(string ident)
        {
            if (FileOf(ident) != null) _asked[ident] = true;
        }

        public static bool Asked(string ident) => ident != null && _asked.ContainsKey(ident);

        public static void Unask(string ident)
        {
            if (ident != null) _asked.TryRemove(ident, out _);
        }

        /// <summary>True when the camera's next frame should be taken: asked for, or there is none yet.</summary>
        public static bool Wanted(string ident)
        {
            if (FileOf(ident) == null) return false;
            if (Asked(ident)) return true;
            if (_have.ContainsKey(ident)) return false;
            if (Taken(ident) == null) return true;
            _have[ident] = true;
            return false;
        }

        /// <summary>Takes the frame (I420 or BGR) as the camera's reference and answers the request.</summary>
        public static void Capture(string ident, Mat frame)
        {
            var file = FileOf(ident);
            if (file == null || frame == null || frame.IsEmpty) return;
            try
            {
                using var bgr = new Mat();
                if (frame.NumberOfChannels == 1)
                {
                    CvInvoke.CvtColor(frame, bgr, ColorConversion.Yuv2BgrI420);
                }
                else if (frame.NumberOfChannels == 3)
                {
                    frame.CopyTo(bgr);
                }
                else
                {
                    return;
                }

                using var small = new Mat();
                var source = bgr;
                if (bgr.Width > MaxWidth)
                {
                    CvInvoke.Resize(bgr, small, new Size(MaxWidth, Math.Max(2, bgr.Height * MaxWidth / bgr.Width)), 0, 0, Inter.Area);
                    source = small;
                }

                var pixels = new byte[source.Width * source.Height * 3];
                for (int y = 0; y < source.Height; y++)
                {
                    Marshal.Copy(source.DataPointer + y * source.Step, pixels, y * source.Width * 3, source.Width * 3);
                }

                Directory.CreateDirectory(FolderPath);
                File.WriteAllBytes(file + ".tmp", Jpeg(pixels, source.Width, source.Height));
                File.Move(file + ".tmp", file, true);
                _have[ident] = true;
                Unask(ident);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Analytics reference");
            }
        }

        /// <summary>A heat map over the camera's dimmed reference (or a blank picture); null when the grid holds nothing.</summary>
        public static byte[] HeatJpeg(string ident, float[] grid, bool log)
        {
            var (bgr, w, h) = Background(ident);
            return AnalyticsRender.Heat(bgr, w, h, grid, log) ? Jpeg(bgr, w, h) : null;
        }

        /// <summary>The paths over the camera's dimmed reference (or a blank picture); null when none could be drawn.</summary>
        public static byte[] PathsJpeg(string ident, IReadOnlyList<(byte[], string)> paths)
        {
            var (bgr, w, h) = Background(ident);
            return AnalyticsRender.Paths(bgr, w, h, paths) > 0 ? Jpeg(bgr, w, h) : null;
        }

        private static byte[] Read(string ident)
        {
            var file = FileOf(ident);
            try
            {
                return file != null && File.Exists(file) ? File.ReadAllBytes(file) : null;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Analytics reference");
                return null;
            }
        }

        // The reference's pixels (BGR, dimmed so drawings stand out), or a blank 16:9 picture.
        private static (byte[] Bgr, int Width, int Height) Background(string ident)
        {
            var jpeg = Read(ident);
            if (jpeg != null)
            {
                using var decoded = SKBitmap.Decode(jpeg);
                if (decoded != null)
                {
                    using var bgra = decoded.Copy(SKColorType.Bgra8888);
                    var raw = new byte[bgra.Width * bgra.Height * 4];
                    Marshal.Copy(bgra.GetPixels(), raw, 0, raw.Length);
                    var bgr = new byte[bgra.Width * bgra.Height * 3];
                    for (int i = 0, j = 0; j < bgr.Length; i += 4, j += 3)
                    {
                        bgr[j] = raw[i];
                        bgr[j + 1] = raw[i + 1];
                        bgr[j + 2] = raw[i + 2];
                    }
                    AnalyticsRender.Dim(bgr, Keep);
                    return (bgr, bgra.Width, bgra.Height);
                }
            }
            return (AnalyticsRender.Blank(MaxWidth, MaxWidth * 9 / 16), MaxWidth, MaxWidth * 9 / 16);
        }

        private static byte[] Jpeg(byte[] bgr, int width, int height)
        {
            var raw = new byte[width * height * 4];
            for (int i = 0, j = 0; j < width * height * 3; i += 4, j += 3)
            {
                raw[i] = bgr[j];
                raw[i + 1] = bgr[j + 1];
                raw[i + 2] = bgr[j + 2];
                raw[i + 3] = 255;
            }
            using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque));
            Marshal.Copy(raw, 0, bitmap.GetPixels(), raw.Length);
            using var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, Quality);
            return data.ToArray();
        }
    }
}
