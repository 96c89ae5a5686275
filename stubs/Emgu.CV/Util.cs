// Stand-in for the Emgu.CV package over OpenCvSharp4: the Emgu.CV.Util vectors the tree uses
// (std::vector<cv::Point>, std::vector<cv::Point2f>, std::vector<std::vector<cv::Point>>), held as
// managed arrays of OpenCvSharp points and handed to OpenCvSharp's array overloads.
using System.Drawing;

namespace Emgu.CV.Util
{
    /// <summary>A vector of integer points.</summary>
    public class VectorOfPoint : IDisposable
    {
        internal OpenCvSharp.Point[] Points;

        public VectorOfPoint()
        {
            Points = [];
        }

        internal VectorOfPoint(OpenCvSharp.Point[] points)
        {
            Points = points;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>A vector of float points.</summary>
    public class VectorOfPointF : IDisposable
    {
        internal readonly OpenCvSharp.Point2f[] Points;

        public VectorOfPointF(PointF[] values)
        {
            Points = Array.ConvertAll(values, p => p.ToCv());
        }

        public void Dispose()
        {
        }
    }

    /// <summary>A vector of point vectors, as FindContours fills it.</summary>
    public class VectorOfVectorOfPoint : IDisposable
    {
        internal OpenCvSharp.Point[][] Contours = [];

        public int Size => Contours.Length;

        /// <summary>The i-th vector.</summary>
        public VectorOfPoint this[int index] => new VectorOfPoint(Contours[index]);

        public void Dispose()
        {
        }
    }
}
