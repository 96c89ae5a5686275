/*
 * Serves camera, detector and desktop snapshots as encoded images, and falls back to embedded
 * placeholder JPEGs when a camera is missing, disabled, in error or has no frame yet.
 * LoadStaticImages must run first: it fills two caches, keyed by the resource name after
 * ".images.", with decoded Mats and raw bytes, and GetImage and GetImageBytes read from them.
 * Camera frames are rented from YUVTools.MatPool as single-channel YUV420 buffers, and every
 * rented Mat is handed back in a finally block. Desktop capture goes through a callback:
 * GetDesktopImage raises RequestDesktop under a lock and then reads the shared field that
 * SetDesktopImage writes, so it only sees an image stored before Invoke returns.
 */
using ColorConverter = AlmeLio.FFmpeg.ColorConverter;
using CvEnum = Emgu.CV.CvEnum;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using AlmeLio.Objects;
using AlmeLio.Utilities;
using Emgu.CV;
using Emgu.CV.Structure;

namespace AlmeLio.Imaging
{
    /// <summary>
    /// Provides helper methods for image operations.
    /// </summary>
    public class ImageHelpers
    {
        /// <summary>
        /// Retrieves the bytes of a resource by its name.
        /// </summary>
        /// <param name="name">The name of the resource.</param>
        /// <returns>
        /// A byte array containing the resource data.
        /// </returns>
        public static byte[] GetBytes(string name)
        {
            // Prepends ".images." to the name; LoadStaticImages strips the same marker, so a name
            // such as "cam_removed.jpg" means the same resource in both places.
            return Helper.GetResourceBytes(".images." + name);
        }

        /// <summary>
        /// Returns null when the path contains a parent-directory segment in either separator
        /// style; GetImageBytesFromPath then runs the same check again.
        /// </summary>
        public static byte[] GetFileBytesSafe(string filepath)
        {
            if (filepath.Contains("../") || filepath.Contains("..\\"))
                return null;
            else
                return GetImageBytesFromPath(filepath);
        }

        /// <summary>
        /// Files over 104,857,600 bytes are never read, which also keeps the int cast of the length
        /// at read time within range.
        /// </summary>
        private const long MaxImageFileBytes = 100 * 1024 * 1024; // 100MB safety limit

        /// <summary>
        /// Written by SetDesktopImage and read by GetDesktopImage; volatile so a write made on
        /// another thread is seen by the reader.
        /// </summary>
        private static volatile byte[] _desktopImage;

        /// <summary>
        /// Returns null only for a rejected path; an oversized file or any open or read failure
        /// yields the "cam_removed.jpg" placeholder bytes instead.
        /// </summary>
        public static byte[] GetImageBytesFromPath(string filepath)
        {
            if (filepath.Contains("../") || filepath.Contains("..\\"))
                return null;
            try
            {
                // FileShare.ReadWrite lets the file be opened while another process still has it
                // open for writing.
                using var fs = File.Open(filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                if (fs.Length > MaxImageFileBytes)
                {
                    Logger.LogError("Image file is too large: " + filepath, null, false);
                    return GetBytes("cam_removed.jpg");
                }
                var bytes = new byte[fs.Length];
                // ReadExactly throws if the stream ends before Length bytes are read, and the
                // catch below turns that into the placeholder.
                fs.ReadExactly(bytes, 0, (int)fs.Length);
                return bytes;
            }
            catch
            {
                return GetBytes("cam_removed.jpg");
            }
        }

        /// <summary>
        /// Retrieves a detector image for a camera.
        /// </summary>
        /// <param name="encoder">The encoder.</param>
        /// <param name="cameraId">The ID of the camera.</param>
        /// <param name="sz">The size of the image.</param>
        /// <param name="quality">The quality of the image. Default is 0.</param>
        /// <returns>A byte array containing the detector image data.</returns>        
        public static ReadOnlySpan<byte> GetDetectorImage(
            Encoder encoder,
            int cameraId,
            Size sz,
            int quality = 0
            )
        {
            // All five Mats start as null and are passed to MatPool.Return in finally, so on an
            // early exit that call also receives the ones never rented.
            Mat sourceFrame = null;
            Mat liveSource = null;
            Mat detectorFrame = null;
            Mat detectorVisual = null;
            Mat detectorVisualBlue = null;

            try
            {
                // A control that exists but is not a Camera makes this cast throw, which the catch
                // below turns into the removed placeholder.
                var motionSource = (Camera)Statics.GetControl(2, cameraId);

                if (motionSource == null)
                {
                    return GetImageBytes("cam_removed.jpg");
                }

                // The error check comes before the enabled check here, so a disabled camera in
                // error shows "connecting"; GetLiveImage checks the other way round.
                if (motionSource.ErrorState)
                {
                    return GetImageBytes("cam_connecting.jpg");
                }

                if (!motionSource.IsEnabled)
                {
                    return GetImageBytes("cam_offline.jpg");
                }

                // The source is rented as one channel at the camera's native size, and the
                // conversion below reads it as YUV420P.
                sourceFrame = YUVTools.MatPool.Rent(motionSource.Height, motionSource.Width, 1);
                motionSource.GetLastFrame(sourceFrame, Enums.ResizeMode.Native);

                if (sourceFrame.IsEmpty)
                {
                    return GetImageBytes("cam_connecting.jpg");
                }

                // A height of 0 means "derive it from the width". For example, a 1920x1080 camera
                // with width 640 gives 1080*640/1920 = 360, which MakeEven then adjusts along with
                // the width.
                if (sz.Height == 0)
                {
                    sz = Utilities.Helper.MakeEven(sz.Width, (motionSource.Height * sz.Width / motionSource.Width));
                }

                // Three-channel BGR buffer at the output size; the converter writes straight into
                // it, and the same Mat is later encoded.
                liveSource = YUVTools.MatPool.Rent(sz.Height, sz.Width, 3);

                // Always convert source to a BGR Mat
                // In an ideal world we can show the detector viewer in a live video format
                // However that needs some more work to figure out, we don't have a timestamp to allow
                // WebRTC to properly sync
                ColorConverter.Convert(sourceFrame, liveSource, 1, global::FFmpeg.AutoGen.AVPixelFormat.AV_PIX_FMT_YUV420P,
                    global::FFmpeg.AutoGen.AVPixelFormat.AV_PIX_FMT_BGR24);

                // Without an analyzer there is no detector frame, so the plain converted live
                // image is returned.
                if (motionSource.Analyzer == null)
                {
                    return encoder.EncodeSingleImageToSpan(liveSource, quality);
                }

                // Sized to the analyzer's motion frame, not to the camera or output size.
                detectorFrame = YUVTools.MatPool.Rent(motionSource.Analyzer.MotionFrameSize.Height, motionSource.Analyzer.MotionFrameSize.Width, 1);
                bool frameAvailable = motionSource.GetLastDetectorFrame(detectorFrame);

                // Because this returns early, frameAvailable is always true by the time the
                // overlay condition is tested.
                if (!frameAvailable)
                {
                    return GetImageBytes("cam_offline.jpg");
                }

                // The overlay is built only for single-channel frames from a "Simple" detector;
                // any other detector falls through and returns the live image unchanged.
                if (frameAvailable && detectorFrame.NumberOfChannels == 1 && motionSource.CameraObject.detector.type == "Simple")
                {
                    // NOTE: we may want to take a clean frame from the camera for this
                    // At present, we use the source frame that detection was performed on
                    // The underlying issue is small regions in the source/motion frames

                    detectorVisual = YUVTools.MatPool.Rent(sz.Height, sz.Width, 3);
                    // Receives the red-stripped copy of detectorVisual, at the same output size.
                    detectorVisualBlue = YUVTools.MatPool.Rent(sz.Height, sz.Width, 3);

                    // Convert using our built-in FFMPEG based converter
                    ColorConverter.Convert(detectorFrame, detectorVisual, 1, global::FFmpeg.AutoGen.AVPixelFormat.AV_PIX_FMT_GRAY8,
                        global::FFmpeg.AutoGen.AVPixelFormat.AV_PIX_FMT_BGR24);

                    // Remove red tint and tone down green tint
                    using (ScalarArray sa = new(new MCvScalar(0, 0, 255)))
                    {
                        // With 8-bit saturation, a gray pixel of 200 becomes BGR (200,200,200) and
                        // then (200,200,0), so only the blue and green channels carry the detector
                        // values.
                        CvInvoke.Subtract(detectorVisual, sa, detectorVisualBlue);
                    }

                    // Disposed in finally so the native scalar is released even if Divide or
                    // Subtract throws.
                    ScalarArray sa2 = new(2);
                    try
                    {
                        // The overlay is divided in place and then subtracted from the live frame
                        // with saturation. Bright detector pixels darken the live image, while
                        // zero-valued pixels leave it unchanged.
                        CvInvoke.Divide(detectorVisualBlue, sa2, detectorVisualBlue);
                        CvInvoke.Subtract(liveSource, detectorVisualBlue, liveSource);
                    }
                    finally
                    {
                        sa2.Dispose();

                    }
                }

                // Both the overlay path and the no-overlay path encode liveSource here.
                return encoder.EncodeSingleImageToSpan(liveSource, quality);
            }
            catch (Exception ex)
            {
                // Any failure is logged and yields the removed placeholder; the finally block
                // still returns every rented Mat.
                Logger.LogException(ex);
                return GetImageBytes("cam_removed.jpg");
            }
            finally
            {
                YUVTools.MatPool.Return(sourceFrame);
                YUVTools.MatPool.Return(liveSource);
                YUVTools.MatPool.Return(detectorFrame);
                YUVTools.MatPool.Return(detectorVisual);
                YUVTools.MatPool.Return(detectorVisualBlue);
            }
        }

        /// <summary>
        /// Gets the live image bytes from the specified camera and resizes it to the desired size.
        /// </summary>
        /// <param name="encoder">The encoder to use.</param>
        /// <param name="cameraId">The ID of the camera.</param>
        /// <param name="sz">The desired size of the live image.</param>
        /// <param name="quality">The quality of the JPEG encoding. -1 to use jpeg quality value</param>
        /// <returns>The byte array containing the encoded JPEG image of the live image.</returns>
        public static ReadOnlySpan<byte> GetLiveImage(
            Encoder encoder,
            int cameraId,
            Size sz, int quality = -1,
            bool applyZoom = false)
        {
            // -1 is a sentinel that is replaced by the configured JPEG quality.
            if (quality == -1)
            {
                quality = Statics.Conf.JPEGQuality;
            }

            // A 0x0 size returns null rather than a placeholder; a width with height 0 is handled
            // below instead.
            if (sz.Equals(Size.Empty))
            {
                return null;
            }

            Mat innerFrame = null;
            Mat zoomedMat = null;

            try
            {
                var camera = (Camera)Statics.GetControl(2, cameraId);

                if (camera == null)
                {
                    return GetImageBytes("cam_removed.jpg");
                }

                if (!camera.IsEnabled)
                {
                    return GetImageBytes("cam_offline.jpg");
                }

                if (camera.ErrorState)
                {
                    return GetImageBytes("cam_connecting.jpg");
                }

                // One-channel frame at the camera's native size; the encoder does the resize to
                // sz.
                innerFrame = YUVTools.MatPool.Rent(camera.Height, camera.Width, numChannels: 1);
                camera.GetLastFrame(innerFrame, Enums.ResizeMode.Native);

                if (innerFrame.IsEmpty)
                {
                    return GetImageBytes("cam_connecting.jpg");
                }

                if (sz.Height == 0)
                {
                    // No MakeEven step here, unlike the detector path. A 1280x720 camera with
                    // width 500 gives 720*500/1280 = 281 after integer division.
                    sz = new Size(sz.Width, (camera.Height * sz.Width / camera.Width));
                }

                if (applyZoom)
                {

                    Size realSize = YUVTools.Processing.RealSize(innerFrame);

                    // The crop rectangle comes from the camera's view adjustment, applied to the
                    // frame's real dimensions.
                    Rectangle cropRectangle = camera.ViewRectangleAdjust(realSize.Width, realSize.Height);

                    // Same rows and columns as innerFrame, so the cropped area is scaled back up
                    // to the full frame size before it is encoded at sz.
                    zoomedMat = YUVTools.MatPool.Rent(innerFrame.Rows, innerFrame.Cols, 1);
                    YUVTools.YuvResizer.ResizeArea(innerFrame, zoomedMat, cropRectangle);

                    return encoder.EncodeSingleImageToSpan(zoomedMat, sz, quality);
                }

                return encoder.EncodeSingleImageToSpan(innerFrame, sz, quality);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                return GetImageBytes("cam_removed.jpg");
            }
            finally
            {
                YUVTools.MatPool.Return(innerFrame);
                YUVTools.MatPool.Return(zoomedMat);
            }
        }

        /// <summary>
        /// Tiles every control into a grid on a background-colored canvas and encodes it; the
        /// result is null for an empty list or on any failure.
        /// </summary>
        public static ReadOnlySpan<byte> GetLiveImage(Encoder encoder, List<IAgentControl> cams, Size sz, bool maintainAR, string col)
        {
            if (cams.Count == 0)
            {
                return null;
            }

            Mat bm = null;
            Mat frame = null;
         
            try
            {
                // Columns are ceil(sqrt(n)) and rows are ceil(n/columns). For 5 cameras that is 3
                // columns and 2 rows, and each tile is sz.Width/3 by sz.Height/2.
                int gridSize = (int)Math.Ceiling(Math.Sqrt(cams.Count));
                int gridRowHeight = (int)Math.Ceiling((double)cams.Count / gridSize);
                int w = sz.Width / gridSize;
                int h = sz.Height / gridRowHeight;
                Color c = col.ToColor();
                // Bgr takes its channels in blue, green, red order, so the parsed color is
                // reordered here.
                Bgr backGround = new(c.B, c.G, c.R);

                bm = YUVTools.Processing.CreateMatFromMatPool(sz, backGround);

                // Calculate max sizes
                int maxW = 1920;
                // The shared frame buffer starts at 1920x1080 and grows to the largest camera
                // width and height, so one rented Mat serves every camera.
                int maxH = 1080;
                foreach (var cam in cams)
                {
                    var cc = cam as Camera;
                    if (cc != null)
                    {
                        maxW = Math.Max(maxW, cc.Width);
                        maxH = Math.Max(maxH, cc.Height);
                    }
                }
                frame = YUVTools.MatPool.Rent(maxH, maxW, numChannels: 1);
                int gridPointX = 0;
                int gridPointY = 0;


                Mat displayBitmap;
                foreach (var cam in cams)
                {
                    Enums.FitType fit = Enums.FitType.NativeCenter;
                    // Wraps to the next row once the column index reaches the column count.
                    if (gridSize == gridPointX)
                    {
                        gridPointY++;
                        gridPointX = 0;
                    }

                    var cc = cam as Camera; //no clone needed, we don't dispose of it

                    if (cc == null)
                    {
                        displayBitmap = GetImage("cam_removed.jpg");
                    }
                    else if (!cc.IsEnabled)
                    {
                        displayBitmap = GetImage("cam_offline.jpg");
                    }
                    else if (cc.ErrorState)
                    {
                        displayBitmap = GetImage("cam_connecting.jpg");
                    }
                    else
                    {                   
                        // The same frame Mat is overwritten for each camera, which works because
                        // each frame is drawn into bm before the next read.
                        cc.GetLastFrame(frame, Enums.ResizeMode.Native);
                        if (frame.IsEmpty)
                        {
                            displayBitmap = GetImage("cam_connecting.jpg");
                        }
                        else
                        {
                            displayBitmap = frame;
                            // Placeholders keep NativeCenter; live frames are aspect-fitted or
                            // stretched depending on maintainAR.
                            fit = maintainAR ? Enums.FitType.AspectFit : Enums.FitType.Stretch;
                        }
                    }
              
                    var x = gridPointX * w;
                    var y = gridPointY * h;

                    Rectangle r = new(x, y, w, h);
                    // The tile is filled first so any area outside the fitted image rectangle
                    // shows the background color.
                    YUVTools.Processing.Fill(bm, r, backGround);
                    Rectangle imageRect = Statics.FitRect(r, YUVTools.Processing.RealSize(displayBitmap), fit);
                    YUVTools.YuvResizer.ResizeInto(displayBitmap, bm, imageRect);
                    gridPointX++;
                }

                // Encoded with the encoder's default quality; there is no quality parameter in
                // this overload.
                return encoder.EncodeSingleImageToSpan(bm);
            }
            catch (Exception ex)
            {
                // Unlike the single-camera overload, a failure here returns null (after finally)
                // rather than a placeholder.
                Logger.LogException(ex);
            }
            finally
            {
                YUVTools.MatPool.Return(bm);
                YUVTools.MatPool.Return(frame);
            }
            
            return null;
        }

        /// <summary>
        /// Serialises GetDesktopImage so one request's clear, invoke and read of _desktopImage
        /// cannot interleave with another's.
        /// </summary>
        private static object ImageLock = new object();

        /// <summary>
        /// Wraps the caller's BGR buffer with the given stride, so the buffer must stay valid for
        /// the whole call. It is converted to I420 and encoded with a pooled encoder.
        /// </summary>
        public static void SetDesktopImage(IntPtr frame, Size sz, int stride)
        {
            Encoder encoder = EncoderPool.Pool.Get();
            Mat mat = null;
            try
            {
                using (Mat m = new Mat(sz, CvEnum.DepthType.Cv8U, 3, frame, stride))
                {
                    // I420 stores height*3/2 rows of width bytes in one channel; for example,
                    // 1280x720 becomes 1080 rows of 1280.
                    mat = YUVTools.MatPool.Rent(sz.Height * 3 / 2, sz.Width, numChannels: 1);
                    // OpenCV's BGR-to-I420 conversion requires even dimensions, so odd sizes go
                    // through the FFmpeg-based converter instead.
                    if ((sz.Width & 1) == 0 && (sz.Height & 1) == 0) //Width and height is even
                    {
                        CvInvoke.CvtColor(m, mat, CvEnum.ColorConversion.Bgr2YuvI420);
                    }
                    else
                    {
                        ColorConverter.Convert(m, mat, 1, global::FFmpeg.AutoGen.AVPixelFormat.AV_PIX_FMT_BGR24,
                            global::FFmpeg.AutoGen.AVPixelFormat.AV_PIX_FMT_YUV420P);
                    }
                    _desktopImage = encoder.EncodeSingleImage(mat);
                }
            }
            finally
            {
                YUVTools.MatPool.Return(mat);
                // The encoder goes back to the pool even when conversion or encoding throws.
                EncoderPool.Pool.Return(encoder);
            }
        }

        public static ReadOnlySpan<byte> GetDesktopImage(int oid, Size finalSize)
        {
            var conf2 = Statics.Cameras.FirstOrDefault(p => p.id == oid);
            if (conf2 == null)
            {
                return null;
            }

            // The camera's substream setting selects the screen; a non-numeric value, or one at or
            // past Screens.Count, falls back to screen 0.
            if (!int.TryParse(conf2.settings.substream, out int sindex))
            {
                sindex = 0;
            }

            if (Statics.Screens.Count <= sindex)
            {
                sindex = 0;
            }

            lock (ImageLock)
            {
                // Cleared first so an image left over from an earlier request is not returned when
                // the handler produces nothing.
                _desktopImage = null;
                Callbacks.RequestDesktop.Invoke(null, new Callbacks.RequestDesktopEventArgs(sindex, finalSize));
                if (_desktopImage != null)
                {
                    return _desktopImage;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the shared cached Mat itself, or logs and returns null; callers must not dispose
        /// it, or later lookups would get a dead Mat.
        /// </summary>
        internal static Mat GetImage(string name)
        {
            if (ImageLookup.TryGetValue(name, out Mat value))
            {
                return value;
            }
            Logger.LogError("Couldn't get image " + name + " (not found)");
            return null;
        }

        /// <summary>
        /// Byte counterpart of GetImage, serving the original JPEG bytes from the resource cache.
        /// </summary>
        internal static byte[] GetImageBytes(string name)
        {
            if (ImageLookupBytes.TryGetValue(name, out byte[] value))
            {
                return value;
            }
            Logger.LogError("Couldn't get image " + name + " (not found)");
            return null;
        }

        /// <summary>
        /// Gets or sets the cache dictionary for image lookup.
        /// </summary>
        private static readonly Dictionary<string, Mat> ImageLookup = new Dictionary<string, Mat>();
        /// <summary>
        /// Filled together with ImageLookup under the same keys, one entry per loaded resource.
        /// </summary>
        private static readonly Dictionary<string, byte[]> ImageLookupBytes = new Dictionary<string, byte[]>();

        /// <summary>
        /// Loads static images from the resources.
        /// </summary>
        public static void LoadStaticImages()
        {
            Logger.LogDebug("Loading static images");
            try
            {
                // Only resources ending in ".jpg" are loaded.
                var names = typeof(Helper).Assembly.GetManifestResourceNames().Where(s => s.EndsWith(".jpg")).ToList();
                Decoder decoder = null;
                try
                {
                    decoder = DecoderPool.Pool.Get();
                    foreach (var name in names)
                    {
                        Logger.LogDebug("Load " + name);

                        byte[] wholeImage = Helper.GetResourceBytes(name);
                        // Cloned so the cached Mat does not depend on the decoder's output once
                        // the decoder goes back to the pool and is reused.
                        var mat = decoder.DecodeSingleImage(wholeImage).Clone();
                        Logger.LogDebug($"Size {YUVTools.Processing.RealSize(mat)}");
                        // Keeps the text after ".images." (8 characters), so
                        // "X.images.cam_offline.jpg" becomes "cam_offline.jpg". Add throws on a
                        // duplicate key, so a second load ends in the catch below.
                        var imageName = name.Substring(name.IndexOf(".images.", StringComparison.Ordinal) + 8);
                        ImageLookup.Add(imageName, mat);
                        ImageLookupBytes.Add(imageName, wholeImage);
                    }
                }
                finally
                {
                    // The decoder is returned to the pool even if a resource fails part-way
                    // through the loop.
                    if (decoder != null)
                    {
                        DecoderPool.Pool.Return(decoder);
                    }
                }
            }
            catch
            {
                // Any failure lands here; entries loaded before it stay cached, and only this
                // message is logged.
                Logger.LogError("If you are on Windows 7 / Windows N you may need to install the Media Feature Pack for this to work.");
            }
        }

        /// <summary>
        /// Saves a thumbnail image.
        /// </summary>
        /// <param name="io">The camera on which to save the thumb.</param>
        /// <param name="filename">The filename of the original image.</param>
        /// <param name="bmp">The thumbnail image to be saved.</param>
        public static void SaveThumb(Camera io, string filename, Emgu.CV.Mat bmp)
        {
            // Does nothing when thumbnails are disabled for the camera or there is no image.
            if (!io.SaveThumbs || bmp == null)
            {
                return;
            }
            try
            {
                FileInfo fileInfo = new FileInfo(filename);
                Directory.CreateDirectory(io.Folder + "thumbs");
                // io.Folder is joined without a separator, so "clip.mp4" becomes Folder + "thumbs"
                // + DS + "clip_large.jpg", encoded at 320, then "clip.jpg" at 96.
                string text = io.Folder + "thumbs" + Statics.DS + fileInfo.Name.ReplaceExtension("_large.jpg");

                Encoder.EncodeStaticToFile(bmp, 320, text);
                Utilities.FileOperations.SetFilePermissions(text);

                text = io.Folder + "thumbs" + Statics.DS + fileInfo.Name.ReplaceExtension(".jpg");
                Encoder.EncodeStaticToFile(bmp, 96, text);
                Utilities.FileOperations.SetFilePermissions(text);
            }
            catch (IOException ex) when ((ex.HResult & 0xFFFF) == 39 || (ex.HResult & 0xFFFF) == 112)
            {
                // 39 for Linux, 112 for Windows
                Server.WebRTC.RTCServer.SendToAll("broadcast", "Disk Error - Check disk space");
                // Only the low 16 bits of HResult are compared. On a match, every client gets the
                // disk-error broadcast; any other exception is swallowed without logging.
                Logger.LogException(ex, io, nameof(SaveThumb), false);
            }
            catch
            {
            }
        }
    }
}
