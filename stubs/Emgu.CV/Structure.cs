// Stand-in for the Emgu.CV package over OpenCvSharp4: the Emgu.CV.Structure value types the tree
// uses (Bgr, MCvScalar, MCvObjectDetection); they turn into OpenCvSharp.Scalar / Rect at the calls.
using System.Drawing;

namespace Emgu.CV.Structure
{
    /// <summary>A colour in blue, green, red order.</summary>
    public struct Bgr
    {
        public Bgr(double blue, double green, double red)
        {
            Blue = blue;
            Green = green;
            Red = red;
        }

        public double Blue { get; set; }
        public double Green { get; set; }
        public double Red { get; set; }
    }

    /// <summary>Up to four doubles (cv::Scalar).</summary>
    public struct MCvScalar
    {
        public double V0;
        public double V1;
        public double V2;
        public double V3;

        public MCvScalar(double v0, double v1 = 0, double v2 = 0, double v3 = 0)
        {
            V0 = v0;
            V1 = v1;
            V2 = v2;
            V3 = v3;
        }

        internal OpenCvSharp.Scalar ToScalar() => new OpenCvSharp.Scalar(V0, V1, V2, V3);

        internal static MCvScalar From(OpenCvSharp.Scalar s) => new MCvScalar(s.Val0, s.Val1, s.Val2, s.Val3);
    }

    /// <summary>One hit of HOGDescriptor.DetectMultiScale: its rectangle and SVM score.</summary>
    public struct MCvObjectDetection
    {
        public Rectangle Rect;
        public float Score;
    }
}
