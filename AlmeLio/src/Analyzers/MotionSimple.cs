/*
 * Measures motion as the share of detector-area pixels that a background subtractor marks as
 * foreground in each frame. Process rebuilds the subtractor when settings change or it is missing.
 * It feeds the subtractor the preprocessed frame, writing into a reusable single-channel mask, and
 * stores that mask as the last frame for GetMotionMask. Close disposes the subtractor and mask and
 * runs only once.
 */
using System;
using Emgu.CV;
using Emgu.CV.CvEnum;
using AlmeLio.Objects;
using AlmeLio.YUVTools;

namespace AlmeLio.Analyzers
{
    public class MotionSimple : AnalyzerBase, IAnalyzer
    {
        IBackgroundSubtractor _fgDetector = null;
        /// <summary>
        /// Set by Close; from then on Process returns at once, and Close does nothing if called
        /// again.
        /// </summary>
        bool _closing;
        Mat _motionFrame;
        public string DetectorType;
        public bool _initialised = false;
        public MotionSimple(Camera camera) : base(camera) { }
        public override bool GetMotionMask(Mat destination)
        {
            return GetLastFrame(destination);
        }
        public override void Close()
        {
            if (_closing) return;
            _closing = true;
            _motionFrame?.Dispose();
            _motionFrame = null;
            (_fgDetector as IDisposable)?.Dispose();
            _fgDetector = null;
            _initialised = false;
            base.Close();
        }
        public void Initialise()
        {
            (_fgDetector as IDisposable)?.Dispose();
            _fgDetector = GetSubtractor();
            _initialised = true;
        }
        public void Process(Mat frame)
        {
            if (_closing) return;
            if (!FindObjects()) return;
            if (IsModified() || !_initialised || _fgDetector == null) Initialise();

            Mat preProcessed = null;
            try
            {
                preProcessed = PreProcess(frame, true);
                var size = preProcessed.Size;
                // The mask is reallocated only when the preprocessed size changes, for example
                // after a resolution change.
                if (_motionFrame == null || !_motionFrame.Size.Equals(size))
                {
                    _motionFrame?.Dispose();
                    _motionFrame = new Mat(size.Height, size.Width, DepthType.Cv8U, 1);
                }
                _fgDetector.Apply(preProcessed, _motionFrame);
            }
            finally { if (preProcessed != null) MatPool.Return(preProcessed); }

            Tags = Camera.DetectorAreaName;
            var pixels = MaskArea; // the detector-masked pixels
            // For example, 1,200 foreground pixels over a MaskArea of 40,000 give a Level of 0.03.
            // A zero area gives 0 rather than dividing by zero.
            Level = pixels > 0 ? (float)((double)CvInvoke.CountNonZero(_motionFrame) / pixels) : 0;
            Tags = "";

            SetLastFrame(_motionFrame);
        }
    }
}
