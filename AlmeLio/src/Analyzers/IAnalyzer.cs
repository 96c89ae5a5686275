/*
 * Contract for a frame analyzer that takes Mat frames, exposes a float level and rectangle
 * regions, and copies its last frame and motion mask into Mats the caller supplies.
 */
using AlmeLio.Objects;
using Emgu.CV;
using System.Drawing;

namespace AlmeLio.Analyzers
{
    public interface IAnalyzer
    {
        public void Process(Mat mat);

        public float Level { get; }

        public void UpdateConfig(Size sz);

        public void Initialise();

        public void Close();

        public void SetDetected();

        public bool GetLastFrame(Mat destination);

        public bool GetMotionMask(Mat destination);

        public List<Rectangle> Regions { get; }

        public Size MotionFrameSize { get; }
    }
}
