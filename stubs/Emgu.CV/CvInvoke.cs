// Stand-in for the Emgu.CV package over OpenCvSharp4: the CvInvoke functions the tree calls, each
// handed on to the OpenCvSharp.Cv2 function of the same OpenCV call. Outputs are written into the
// given Mat as OpenCV does (in place when it already has the right size and type).
using System.Drawing;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using Cv2 = OpenCvSharp.Cv2;

namespace Emgu.CV
{
    /// <summary>OpenCV's functions.</summary>
    public static class CvInvoke
    {
        public static void Resize(IInputArray src, IOutputArray dst, Size dsize, double fx = 0, double fy = 0, Inter interpolation = Inter.Linear)
        {
            using var s = src.GetInputArray();
            using var d = dst.GetOutputArray();
            Cv2.Resize(s, d, dsize.ToCv(), fx, fy, (OpenCvSharp.InterpolationFlags)interpolation);
        }

        public static void CvtColor(IInputArray src, IOutputArray dst, ColorConversion code, int dstCn = 0)
        {
            using var s = src.GetInputArray();
            using var d = dst.GetOutputArray();
            Cv2.CvtColor(s, d, (OpenCvSharp.ColorConversionCodes)code, dstCn);
        }

        public static void Rotate(IInputArray src, IOutputArray dst, RotateFlags rotateCode)
        {
            using var s = src.GetInputArray();
            using var d = dst.GetOutputArray();
            Cv2.Rotate(s, d, (OpenCvSharp.RotateFlags)rotateCode);
        }

        public static void Flip(IInputArray src, IOutputArray dst, FlipType flipType)
        {
            using var s = src.GetInputArray();
            using var d = dst.GetOutputArray();
            Cv2.Flip(s, d, (OpenCvSharp.FlipMode)flipType);
        }

        public static void Add(IInputArray src1, IInputArray src2, IOutputArray dst)
        {
            using var s1 = src1.GetInputArray();
            using var s2 = src2.GetInputArray();
            using var d = dst.GetOutputArray();
            Cv2.Add(s1, s2, d);
        }

        public static void Subtract(IInputArray src1, IInputArray src2, IOutputArray dst)
        {
            using var s1 = src1.GetInputArray();
            using var s2 = src2.GetInputArray();
            using var d = dst.GetOutputArray();
            Cv2.Subtract(s1, s2, d);
        }

        public static void Multiply(IInputArray src1, IInputArray src2, IOutputArray dst)
        {
            using var s1 = src1.GetInputArray();
            using var s2 = src2.GetInputArray();
            using var d = dst.GetOutputArray();
            Cv2.Multiply(s1, s2, d);
        }

        public static void Divide(IInputArray src1, IInputArray src2, IOutputArray dst)
        {
            using var s1 = src1.GetInputArray();
            using var s2 = src2.GetInputArray();
            using var d = dst.GetOutputArray();
            Cv2.Divide(s1, s2, d);
        }

        public static void BitwiseAnd(IInputArray src1, IInputArray src2, IOutputArray dst, IInputArray mask = null)
        {
            using var s1 = src1.GetInputArray();
            using var s2 = src2.GetInputArray();
            using var d = dst.GetOutputArray();
            using var m = mask?.GetInputArray();
            Cv2.BitwiseAnd(s1, s2, d, m);
        }

        /// <summary>Copies channels of src into channels of dst; fromTo holds (source, destination) index pairs, a source of -1 fills with zeros.</summary>
        public static void MixChannels(Mat src, Mat dst, int[] fromTo)
        {
            Cv2.MixChannels([src.CvMat], [dst.CvMat], fromTo);
        }

        public static void ExtractChannel(IInputArray src, IOutputArray dst, int coi)
        {
            using var s = src.GetInputArray();
            using var d = dst.GetOutputArray();
            Cv2.ExtractChannel(s, d, coi);
        }

        /// <summary>Decodes an encoded image (JPEG, PNG ...) into dst.</summary>
        public static void Imdecode(byte[] buf, ImreadModes loadType, Mat dst)
        {
            using var decoded = Cv2.ImDecode(buf, (OpenCvSharp.ImreadModes)loadType);
            decoded.CopyTo(dst.CvMat);
        }

        public static void CopyMakeBorder(IInputArray src, IOutputArray dst, int top, int bottom, int left, int right, BorderType bordertype, MCvScalar value = default)
        {
            using var s = src.GetInputArray();
            using var d = dst.GetOutputArray();
            Cv2.CopyMakeBorder(s, d, top, bottom, left, right, (OpenCvSharp.BorderTypes)bordertype, value.ToScalar());
        }

        public static void GaussianBlur(IInputArray src, IOutputArray dst, Size ksize, double sigmaX, double sigmaY = 0, BorderType borderType = BorderType.Reflect101)
        {
            using var s = src.GetInputArray();
            using var d = dst.GetOutputArray();
            Cv2.GaussianBlur(s, d, ksize.ToCv(), sigmaX, sigmaY, (OpenCvSharp.BorderTypes)borderType);
        }

        public static void Canny(IInputArray image, IOutputArray edges, double threshold1, double threshold2, int apertureSize = 3, bool l2Gradient = false)
        {
            using var s = image.GetInputArray();
            using var d = edges.GetOutputArray();
            Cv2.Canny(s, d, threshold1, threshold2, apertureSize, l2Gradient);
        }

        public static void Laplacian(IInputArray src, IOutputArray dst, DepthType ddepth, int ksize = 1, double scale = 1, double delta = 0, BorderType borderType = BorderType.Reflect101)
        {
            using var s = src.GetInputArray();
            using var d = dst.GetOutputArray();
            Cv2.Laplacian(s, d, (int)ddepth, ksize, scale, delta, (OpenCvSharp.BorderTypes)borderType);
        }

        public static int CountNonZero(IInputArray arr)
        {
            using var s = arr.GetInputArray();
            return Cv2.CountNonZero(s);
        }

        public static void MeanStdDev(IInputArray arr, ref MCvScalar mean, ref MCvScalar stdDev, IInputArray mask = null)
        {
            using var s = arr.GetInputArray();
            using var m = mask?.GetInputArray();
            Cv2.MeanStdDev(s, out OpenCvSharp.Scalar cvMean, out OpenCvSharp.Scalar cvStdDev, m);
            mean = MCvScalar.From(cvMean);
            stdDev = MCvScalar.From(cvStdDev);
        }

        /// <summary>Finds the contours of the non-zero areas of a binary image.</summary>
        public static void FindContours(IInputOutputArray image, VectorOfVectorOfPoint contours, IOutputArray hierarchy, RetrType mode, ChainApproxMethod method, Point offset = default)
        {
            using var s = image.GetInputArray();
            Cv2.FindContours(s, out OpenCvSharp.Point[][] found, out OpenCvSharp.HierarchyIndex[] tree,
                (OpenCvSharp.RetrievalModes)mode, (OpenCvSharp.ContourApproximationModes)method, offset.ToCv());
            contours.Contours = found;
            if (hierarchy != null)
            {
                using var h = OpenCvSharp.Mat.FromArray(Array.ConvertAll(tree, t => new OpenCvSharp.Vec4i(t.Next, t.Previous, t.Child, t.Parent)));
                using var d = hierarchy.GetOutputArray();
                h.CopyTo(d);
            }
        }

        public static double ArcLength(VectorOfPoint curve, bool isClosed) => Cv2.ArcLength(curve.Points, isClosed);

        public static void ApproxPolyDP(VectorOfPoint curve, VectorOfPoint approxCurve, double epsilon, bool closed)
        {
            approxCurve.Points = Cv2.ApproxPolyDP(curve.Points, epsilon, closed);
        }

        public static Rectangle BoundingRectangle(VectorOfPoint points) => Cv2.BoundingRect(points.Points).ToDrawing();

        /// <summary>Draws a rectangle; a negative thickness fills it.</summary>
        public static void Rectangle(IInputOutputArray img, Rectangle rect, MCvScalar color, int thickness = 1)
        {
            using var d = img.GetInputOutputArray();
            Cv2.Rectangle(d, rect.ToCv(), color.ToScalar(), thickness);
        }

        public static Mat GetStructuringElement(MorphShapes shape, Size ksize, Point anchor)
        {
            return new Mat(Cv2.GetStructuringElement((OpenCvSharp.MorphShapes)shape, ksize.ToCv(), anchor.ToCv()));
        }

        public static void Dilate(IInputArray src, IOutputArray dst, IInputArray element, Point anchor, int iterations, BorderType borderType, MCvScalar borderValue)
        {
            using var s = src.GetInputArray();
            using var d = dst.GetOutputArray();
            using var e = element?.GetInputArray();
            Cv2.Dilate(s, d, e, anchor.ToCv(), iterations, (OpenCvSharp.BorderTypes)borderType, borderValue.ToScalar());
        }

        /// <summary>The 2x3 similarity transform (rotation, uniform scale, translation) from one point set to another; empty when none is found.</summary>
        public static Mat EstimateAffinePartial2D(VectorOfPointF from, VectorOfPointF to, IOutputArray inliers, RobustEstimationAlgorithm method, double ransacReprojThreshold, int maxIters, double confidence, int refineIters)
        {
            using var f = OpenCvSharp.InputArray.Create(from.Points);
            using var t = OpenCvSharp.InputArray.Create(to.Points);
            using var i = inliers?.GetOutputArray();
            var m = Cv2.EstimateAffinePartial2D(f, t, i, (OpenCvSharp.RobustEstimationAlgorithms)method, ransacReprojThreshold, (ulong)maxIters, confidence, (ulong)refineIters);
            return new Mat(m ?? new OpenCvSharp.Mat());
        }

        public static void WarpAffine(IInputArray src, IOutputArray dst, IInputArray mapMatrix, Size dsize, Inter interpMethod = Inter.Linear, Warp warpMethod = Warp.Default, BorderType borderMode = BorderType.Constant, MCvScalar borderValue = default)
        {
            using var s = src.GetInputArray();
            using var d = dst.GetOutputArray();
            using var m = mapMatrix.GetInputArray();
            Cv2.WarpAffine(s, d, m, dsize.ToCv(), (OpenCvSharp.InterpolationFlags)((int)interpMethod | (int)warpMethod), (OpenCvSharp.BorderTypes)borderMode, borderValue.ToScalar());
        }

        /// <summary>The 3x3 perspective transform that maps four source points onto four destination points.</summary>
        public static Mat GetPerspectiveTransform(PointF[] src, PointF[] dest)
        {
            return new Mat(Cv2.GetPerspectiveTransform(Array.ConvertAll(src, p => p.ToCv()), Array.ConvertAll(dest, p => p.ToCv())));
        }

        public static void WarpPerspective(IInputArray src, IOutputArray dst, IInputArray mapMatrix, Size dsize, Inter interpolationType = Inter.Linear, Warp warpType = Warp.Default, BorderType borderMode = BorderType.Constant, MCvScalar borderValue = default)
        {
            using var s = src.GetInputArray();
            using var d = dst.GetOutputArray();
            using var m = mapMatrix.GetInputArray();
            Cv2.WarpPerspective(s, d, m, dsize.ToCv(), (OpenCvSharp.InterpolationFlags)((int)interpolationType | (int)warpType), (OpenCvSharp.BorderTypes)borderMode, borderValue.ToScalar());
        }
    }
}
