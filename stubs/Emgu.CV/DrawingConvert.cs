// Stand-in for the Emgu.CV package over OpenCvSharp4: conversions between the System.Drawing types
// that Emgu's API takes (Size, Point, PointF, Rectangle) and OpenCvSharp's own.
using System.Drawing;

namespace Emgu.CV
{
    internal static class DrawingConvert
    {
        internal static OpenCvSharp.Size ToCv(this Size s) => new OpenCvSharp.Size(s.Width, s.Height);
        internal static OpenCvSharp.Point ToCv(this Point p) => new OpenCvSharp.Point(p.X, p.Y);
        internal static OpenCvSharp.Point2f ToCv(this PointF p) => new OpenCvSharp.Point2f(p.X, p.Y);
        internal static OpenCvSharp.Rect ToCv(this Rectangle r) => new OpenCvSharp.Rect(r.X, r.Y, r.Width, r.Height);
        internal static Rectangle ToDrawing(this OpenCvSharp.Rect r) => new Rectangle(r.X, r.Y, r.Width, r.Height);
    }
}
