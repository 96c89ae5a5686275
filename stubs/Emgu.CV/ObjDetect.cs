// Stand-in for the Emgu.CV package over OpenCvSharp4: CascadeClassifier and HOGDescriptor, handed on
// to OpenCvSharp's classes of the same name (cv::CascadeClassifier, cv::HOGDescriptor).
using System.Drawing;
using Emgu.CV.Structure;

namespace Emgu.CV
{
    /// <summary>A Haar/LBP cascade loaded from an XML file.</summary>
    public class CascadeClassifier : IDisposable
    {
        private readonly OpenCvSharp.CascadeClassifier _classifier;

        public CascadeClassifier(string fileName)
        {
            _classifier = new OpenCvSharp.CascadeClassifier(fileName);
            if (_classifier.Empty())
            {
                _classifier.Dispose();
                throw new ArgumentException("Unable to load the cascade classifier from " + fileName, nameof(fileName));
            }
        }

        /// <summary>The rectangles of the objects found in image, between minSize and maxSize (an empty size is no limit).</summary>
        public Rectangle[] DetectMultiScale(Mat image, double scaleFactor = 1.1, int minNeighbors = 3, Size minSize = default, Size maxSize = default)
        {
            var found = _classifier.DetectMultiScale(image.CvMat, scaleFactor, minNeighbors, 0, minSize.ToCv(), maxSize.ToCv());
            return Array.ConvertAll(found, r => r.ToDrawing());
        }

        public void Dispose() => _classifier.Dispose();
    }

    /// <summary>A HOG descriptor with a linear SVM for sliding-window detection.</summary>
    public class HOGDescriptor : IDisposable
    {
        private readonly OpenCvSharp.HOGDescriptor _hog = new();

        /// <summary>The coefficients of the people detector trained for 64x128 windows.</summary>
        public static float[] GetDefaultPeopleDetector() => OpenCvSharp.HOGDescriptor.DefaultPeopleDetector;

        public void SetSVMDetector(float[] detector) => _hog.SetSVMDetector(detector);

        /// <summary>The windows over all scales whose SVM score passes hitThreshold, grouped, each with its score.</summary>
        public MCvObjectDetection[] DetectMultiScale(Mat image, double hitThreshold = 0, Size winStride = default, Size padding = default, double scale = 1.05, int finalThreshold = 2)
        {
            var found = _hog.DetectMultiScale(image.CvMat, out double[] weights, hitThreshold,
                winStride.IsEmpty ? null : winStride.ToCv(), padding.IsEmpty ? null : padding.ToCv(), scale, finalThreshold);
            var result = new MCvObjectDetection[found.Length];
            for (int i = 0; i < found.Length; i++)
                result[i] = new MCvObjectDetection { Rect = found[i].ToDrawing(), Score = (float)weights[i] };
            return result;
        }

        public void Dispose() => _hog.Dispose();
    }
}
