/*
 * Renders a frame into encoded image bytes and writes per-camera thumbnail files. GetJpegBytes
 * scales the source into a target-sized Mat, either stretched or letterboxed by aspect ratio, and
 * passes it to Imaging.Encoder.EncodeStatic for the returned bytes. SaveThumb calls it twice, once
 * for a large centred thumbnail and once for a small stretched one, both written into the camera's
 * thumbs folder.
 */
using System.Drawing;
using AlmeLio.Objects;
using AlmeLio.Server.WebRTC;
using AlmeLio.Utilities;
using Emgu.CV;
using Emgu.CV.Structure;

namespace AlmeLio.YUVTools
{
    internal class JPEG
    {
        public static byte[] GetJpegBytes(Mat src, Size sz, bool center = false)
        {
            Size realSize = Processing.RealSize(src);
            using Mat output = Processing.CreateMat(sz, new Bgr(20, 20, 20));
            Rectangle rect;
            if (center)
            {
                // The source is fitted to the target width first, then to the height if it comes
                // out too tall; e.g. a 640x480 source into 160x90 gives height 120 > 90, so the
                // result is 120x90 centred at (20,0).
                double aspectRatio = Convert.ToDouble(realSize.Height) / Convert.ToDouble(realSize.Width);
                int newWidth = sz.Width;
                int newHeight = Convert.ToInt32(sz.Width * aspectRatio);
                if (newHeight > sz.Height)
                {
                    newHeight = sz.Height;
                    newWidth = Convert.ToInt32(sz.Height / aspectRatio);
                }
                rect = new Rectangle((sz.Width - newWidth) / 2, (sz.Height - newHeight) / 2, newWidth, newHeight);
            }
            else
            {
                // Without centring, the whole source is scaled to fill the target rectangle.
                rect = new Rectangle(0, 0, sz.Width, sz.Height);
            }
            YuvResizer.ResizeInto(src, output, rect);
            return Imaging.Encoder.EncodeStatic(output, sz);
        }

        public static void SaveThumb(Camera io, string filename, Mat? bmp)
        {
            if (!io.SaveThumbs || bmp == null) return;
            try
            {
                var fn = new FileInfo(filename);
                byte[] data = GetJpegBytes(bmp, bmp.Size, true);
                Directory.CreateDirectory(io.Folder + "thumbs");
                string f = io.Folder + "thumbs" + Statics.DS + fn.Name.ReplaceExtension("_large.jpg");
                File.WriteAllBytes(f, data);
                FileOperations.SetFilePermissions(f);
                // The small thumbnail is stretched to 96x72 without keeping the aspect ratio.
                data = GetJpegBytes(bmp, new Size(96, 72), false);
                string g = io.Folder + "thumbs" + Statics.DS + fn.Name.ReplaceExtension(".jpg");
                File.WriteAllBytes(g, data);
                FileOperations.SetFilePermissions(g);
            }
            catch (IOException ioex) when ((ioex.HResult & 0xFFFF) == 0x27 || (ioex.HResult & 0xFFFF) == 0x70)
            {
                // Two low-word HResult codes also trigger a disk-space warning on the broadcast
                // channel before logging. Any other exception is only logged, so a failed
                // thumbnail never reaches the caller.
                RTCServer.SendToAll("broadcast", "Disk Error - Check disk space", null);
                Logger.LogException(ioex, io);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, io);
            }
        }
    }
}
