// Stand-in for the Emgu.CV package over OpenCvSharp4: the Emgu.CV.CvEnum enums the tree uses, with
// OpenCV's own numbers, so a cast maps 1:1 onto OpenCvSharp's enums.
namespace Emgu.CV.CvEnum
{
    /// <summary>Element depth of a Mat (CV_8U ...).</summary>
    public enum DepthType
    {
        Cv8U = 0,
        Cv32F = 5,
        Cv64F = 6
    }

    /// <summary>Interpolation (cv::InterpolationFlags).</summary>
    public enum Inter
    {
        Nearest = 0,
        Linear = 1,
        Cubic = 2,
        Area = 3
    }

    /// <summary>Colour conversion codes (cv::ColorConversionCodes).</summary>
    public enum ColorConversion
    {
        Yuv2RgbI420 = 99,
        Yuv2BgrI420 = 101,
        Bgr2YuvI420 = 128,
        Bgra2YuvI420 = 130
    }

    /// <summary>cv::RotateFlags.</summary>
    public enum RotateFlags
    {
        Rotate90Clockwise = 0,
        Rotate90CounterClockwise = 2
    }

    /// <summary>Flip code of cv::flip: 0 flips around the x-axis, 1 around the y-axis.</summary>
    public enum FlipType
    {
        Vertical = 0,
        Horizontal = 1
    }

    /// <summary>cv::BorderTypes.</summary>
    public enum BorderType
    {
        Constant = 0,
        Reflect101 = 4,
        Default = 4
    }

    /// <summary>Contour retrieval mode (cv::RetrievalModes).</summary>
    public enum RetrType
    {
        External = 0
    }

    /// <summary>Contour approximation (cv::ContourApproximationModes).</summary>
    public enum ChainApproxMethod
    {
        ChainApproxSimple = 2
    }

    /// <summary>cv::ImreadModes.</summary>
    public enum ImreadModes
    {
        AnyColor = 4
    }

    /// <summary>Structuring element shapes (cv::MorphShapes).</summary>
    public enum MorphShapes
    {
        Ellipse = 2
    }

    /// <summary>Robust estimation methods (cv::RANSAC ...).</summary>
    public enum RobustEstimationAlgorithm
    {
        Ransac = 8
    }

    /// <summary>Warp flags added to the interpolation of WarpAffine/WarpPerspective.</summary>
    public enum Warp
    {
        Default = 0
    }
}
