/*
 * Runs the per-frame geometry pipeline on single-channel planar YUV Mats in a fixed order:
 * optional resize to the configured size, a 90 or 270 degree rotation, an in-place flip, and
 * optional dewarp. Steps that produce new pixels write into two reusable buffers, chosen so that a
 * step never writes the Mat it reads. The whole pipeline runs under one lock. The returned Mat is
 * either the caller's input or one of those buffers, so its contents change on the next call. The
 * class also creates the DewarperHelper and TimestampProcessor for the same camera.
 */
using System;
using System.Drawing;
using System.Threading;
using AlmeLio.Dewarp;
using AlmeLio.Utilities;
using AlmeLio.YUVTools;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Util;
using static AlmeLio.Statics;

namespace AlmeLio.Objects.Helpers
{
    public class TransformsProcessor : IDisposable
    {

        public Dewarp.DewarperHelper DewarperHelper
        {
            get { return _dewarperHelper; }
        }
        private Dewarp.DewarperHelper _dewarperHelper;

        public TimestampProcessor TimestampProcessor
        {
            get { return _timestampProcessor; }
        }

        private TimestampProcessor _timestampProcessor;
        #region transform processor
        private Camera _camera;
        /// <summary>
        /// Ping-pong targets: resize always writes _bufferA, and later steps take whichever buffer
        /// is not the current frame.
        /// </summary>
        private Mat _bufferA = new Mat();
        private readonly Mat _bufferB = new Mat();
        /// <summary>
        /// Serializes pipeline calls and disposal, because both buffers are shared across calls.
        /// </summary>
        private readonly Lock _lock = new Lock();

        public TransformsProcessor(Camera camera)
        {
            _camera = camera;
            _dewarperHelper = new DewarperHelper(camera);
            _timestampProcessor = new TimestampProcessor(camera);
        }

        #region image pipeline
        public Mat ProcessImagePipeline(Mat inputFrame, bool resize, bool dewarp)
        {
            return ProcessImagePipeline(inputFrame, resize, dewarp, _camera.CameraObject.flipmode, _camera.CameraObject.spin);
        }

        public Mat ProcessImagePipeline(Mat inputFrame, bool resize, bool dewarp, int flip, int spin)
        {
            Mat activeFrame;
            using (_lock.EnterScope())
            {
                activeFrame = inputFrame;

                // Picks a target other than the current frame: A while the frame is still the
                // input or lives in B, otherwise B. Resize into A, then rotate into B, then dewarp
                // into A.
                Func<Mat> getBuffer = () => (activeFrame.Equals(inputFrame) || activeFrame.Equals(_bufferB) ? _bufferA : _bufferB);


                // Resize
                if (resize)
                {
                    System.Drawing.Size currentSize = Processing.RealSize(activeFrame);
                    System.Drawing.Size calc = Helper.CalcResizeSize(true, currentSize, new System.Drawing.Size(_camera.CameraObject.settings.resizewidth, _camera.CameraObject.settings.resizeheight));

                    // When the computed size already matches, no copy is made and the input stays
                    // the active frame.
                    if (!calc.Equals(currentSize))
                    {
                        System.Drawing.Size yuvSize = calc.ToYUVSize();
                        // Single-channel 8-bit Mat sized to hold the YUV planes for the computed
                        // picture size.
                        _bufferA.Create(yuvSize.Height, yuvSize.Width, DepthType.Cv8U, 1);
                        Mat resizeTarget = _bufferA;
                        Processing.Resize(activeFrame, resizeTarget);
                        activeFrame = resizeTarget;
                    }
                }


                // Spin
                if (spin == 90 || spin == 270)
                {
                    Mat buf = getBuffer();
                    if (Rotate(activeFrame, buf, _camera.CameraObject.spin))
                        activeFrame = buf;
                }

                // Flip
                Flip(activeFrame, flip);

                // Dewarp
                if (dewarp)
                {
                    Mat buf = getBuffer();
                    if (Dewarp(activeFrame, buf, _dewarperHelper, true))
                        activeFrame = buf;
                }

                return activeFrame;
            }
        }

        #region transforms
        #region flip

        public void Flip(Mat source, int flipmode)
        {
            // <summary> Flip mode: 0 none, 1 flip horizontal, 2 flip vertical, 3 flip both</summary>

            switch (flipmode)
            {
                case 1: CvInvoke.Flip(source, source, FlipType.Horizontal); break;
                case 2: Processing.FlipVertical(source); break;
                case 3:
                    CvInvoke.Flip(source, source, FlipType.Horizontal);
                    Processing.FlipVertical(source);
                    break;
                default:
                    break;
            }
        }
        #endregion
        #region rotate

        /// <summary>
        /// Sizes the destination for a quarter turn of a planar YUV frame and rotates into it; any
        /// other angle returns false, so the caller keeps its frame. A 1920x1080 picture gets 2880
        /// rows by 1080 columns, that is 1920 luma rows plus 960 chroma rows, 1080 wide.
        /// </summary>
        public bool Rotate(Mat source, Mat destination, int spinAngle)
        {
            switch (spinAngle)
            {
                case 90:
                case 270:
                    Size size = Processing.RealSize(source);
                    int realWidth = size.Width * 3 / 2;
                    // Odd sizes round up to even: a picture 1081 high rotates into 1082 columns.
                    if (realWidth % 2 != 0) realWidth++;
                    int realHeight = size.Height;
                    if (realHeight % 2 != 0) realHeight++;
                    var newResultSize = new Size(realHeight, realWidth);

                    destination.Create(newResultSize.Height, newResultSize.Width, DepthType.Cv8U, 1);

                    var flag = spinAngle == 90 ? RotateFlags.Rotate90Clockwise : RotateFlags.Rotate90CounterClockwise;
                    Processing.Rotate(source, destination, flag);
                    return true;
                default:
                    return false;
            }

        }
        #endregion
        #region dewarp

        /// <summary>
        /// Initializes the dewarper from the source to learn the output size, reallocates the
        /// destination only when its size differs, and then dewarps into it. When disabled it
        /// returns false and touches nothing.
        /// </summary>
        public bool Dewarp(Mat source, Mat destination, DewarperHelper dewarper, bool enabled)
        {
            if (!enabled)
                return false;

            Size outSize = dewarper.Dewarper.Init(source).ToYUVSize();
            if (!destination.Size.Equals(outSize))
                destination.Create(outSize.Height, outSize.Width, DepthType.Cv8U, 1);

            dewarper.Process(source, destination);
            return true;
        }
        #endregion
        #endregion
        #endregion
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Buffers are freed under the lock, so a pipeline call already running
                    // finishes before they are released.
                    using (_lock.EnterScope())
                    {
                        _bufferA.Dispose();
                        _bufferB.Dispose();
                    }
                }

                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        #endregion
        private bool _disposed;
    }
}
