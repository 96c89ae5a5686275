/*
 * Contract for a dewarper whose Init returns a Size from an image and which converts source Mats
 * into destination Mats, with PTZ movement and digital navigation and zoom.
 */
using Emgu.CV;
using System.Drawing;

namespace AlmeLio.Dewarp
{
    public interface IDewarper
    {
        public Size Init(Mat img);
        public void Process(Mat src, Mat dst);

        public bool SupportsPTZ { get; }

        public void MovePTZ(float yawDeg, float pitchDeg);

        public void DigitalNav(double x, double y, double xpc, double ypc, bool shift);

        public void DigitalZoom(double xpc, double ypc, double zoomFactor);
        public void DigitalZoom(double zoomFactor);
    }
}
