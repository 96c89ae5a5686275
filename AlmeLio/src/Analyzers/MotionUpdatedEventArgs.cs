/*
 * Carries one tracked movement step: pixel count, angle and the start and end points used for
 * wire-crossing tests.
 */
namespace AlmeLio.Analyzers
{
    using Emgu.CV;
    using Emgu.CV.Structure;
    using System.Drawing;

    public class MotionUpdatedEventArgs(int pixels, int angle, Point from, Point to) : EventArgs
    {
        public int Pixels = pixels;
        public int Angle = angle;
        public Point From = from;
        public Point To = to;
    }
}
