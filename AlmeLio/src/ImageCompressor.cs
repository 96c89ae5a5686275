using System;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using SkiaSharp;
using AlmeLio.Utilities;

namespace AlmeLio
{
    class ImageCompressor
    {

        /// <summary>
        /// Compresses all the Mat into a byte array using SkiaSharp
        /// </summary>
        /// <param name="m">The Mat image</param>
        /// <param name="quality">Quality of image (between 0 and 100)</param>
        /// <returns>Byte Array image</returns>
        public static byte[] Compress(Mat m, int quality, SKEncodedImageFormat format = SKEncodedImageFormat.Webp)
        {
            // Only 3- and 4-channel Mats are handled; any other count logs an error and returns
            // null, which callers must handle.
            switch (m.NumberOfChannels)
            {
                case 3:
                    using (Mat img = new Mat(m.Height, m.Width, DepthType.Cv8U, 4))
                    {
                        // Pairs of source and destination channels: 0→0, 1→1, 2→2. Destination
                        // channel 3 keeps the opaque value set beforehand.
                        img.SetTo(new MCvScalar(0, 0, 0, 255));
                        int[] mixingTable = new[] { 0, 0, 1, 1, 2, 2 };
                        CvInvoke.MixChannels(m, img, mixingTable);
                        return GetBytes(img, quality, format);
                    }
                case 4:
                    return GetBytes(m, quality, format);
                default:
                    Logger.LogError("Unsupported number of channels in compressor: " + m.NumberOfChannels,
                        null, false, "Compress");
                    return null;
            }
        }

        /// <summary>
        /// Returns the bytes of the image using SKBitmap. SkiaSharp requires a 4-channel Mat (bgra).
        /// </summary>
        private static byte[] GetBytes(Mat m, int quality, SKEncodedImageFormat format = SKEncodedImageFormat.Webp)
        {
            // Reads the Mat as 8-bit BGRA, using m.Step as the row stride. A 640x480 frame gives
            // 640*480*4 = 1,228,800 bytes.
            SKImageInfo imageInfo = new SKImageInfo(m.Width, m.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
            using (var data = SKData.Create(m.DataPointer, m.Width * m.Height * 4))
            {
                using (var image = SKImage.FromPixels(imageInfo, data, m.Step))
                {
                    return image.Encode(format, quality).ToArray();
                }
            }
        }
    }
}
