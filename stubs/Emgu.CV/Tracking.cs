// Stand-in for the Emgu.CV package over OpenCvSharp4: the object trackers. Emgu.CV.TrackerCSRT hands
// on to OpenCvSharp's TrackerCSRT (opencv_contrib tracking). OpenCvSharp has no legacy MOSSE tracker,
// so Emgu.CV.Legacy.TrackerMOSSE is the MOSSE correlation filter (minimum output sum of squared
// error) written here with OpenCvSharp's DFT functions.
using System.Drawing;
using OpenCvSharp;

namespace Emgu.CV
{
    /// <summary>A single-object tracker.</summary>
    public abstract class Tracker : IDisposable
    {
        internal OpenCvSharp.Tracker CvTracker;

        /// <summary>Starts tracking the object inside boundingBox of image.</summary>
        public void Init(Mat image, Rectangle boundingBox) => CvTracker.Init(image.CvMat, boundingBox.ToCv());

        /// <summary>Finds the object in the next frame; false when it is lost.</summary>
        public bool Update(Mat image, out Rectangle boundingBox)
        {
            var r = new Rect();
            var found = CvTracker.Update(image.CvMat, ref r);
            boundingBox = r.ToDrawing();
            return found;
        }

        public void Dispose() => CvTracker.Dispose();
    }

    /// <summary>The discriminative correlation filter tracker with channel and spatial reliability.</summary>
    public class TrackerCSRT : Tracker
    {
        public TrackerCSRT()
        {
            CvTracker = OpenCvSharp.Tracking.TrackerCSRT.Create();
        }
    }
}

namespace Emgu.CV.Legacy
{
    /// <summary>A single-object tracker of OpenCV's legacy tracking API.</summary>
    public abstract class Tracker : IDisposable
    {
        /// <summary>Starts tracking the object inside boundingBox of image.</summary>
        public abstract bool Init(Mat image, Rectangle boundingBox);

        /// <summary>Finds the object in the next frame; false when it is lost.</summary>
        public abstract bool Update(Mat image, out Rectangle boundingBox);

        public abstract void Dispose();
    }

    /// <summary>
    /// The MOSSE tracker: a correlation filter H = A / B, trained on the object patch and random
    /// small rotations and scalings of it so that correlating the patch gives a Gaussian peak at its
    /// centre; each frame the peak of the response moves the box, and the filter adapts.
    /// </summary>
    public class TrackerMOSSE : Tracker
    {
        private const double LearningRate = 0.125;
        private const double MinPeakToSidelobe = 7.0;
        private const double Eps = 1e-5;
        private const int Perturbations = 8;

        private OpenCvSharp.Size _size;
        private Point2f _center;
        private OpenCvSharp.Mat _window = new();
        private OpenCvSharp.Mat _goal = new();
        private OpenCvSharp.Mat _a;
        private OpenCvSharp.Mat _b;
        private OpenCvSharp.Mat _filter = new();
        private readonly Random _random = new();

        public override bool Init(Mat image, Rectangle boundingBox)
        {
            if (boundingBox.Width < 1 || boundingBox.Height < 1) return false;
            _size = new OpenCvSharp.Size(Cv2.GetOptimalDFTSize(boundingBox.Width), Cv2.GetOptimalDFTSize(boundingBox.Height));
            _center = new Point2f(boundingBox.X + boundingBox.Width / 2f, boundingBox.Y + boundingBox.Height / 2f);
            Cv2.CreateHanningWindow(_window, _size, MatType.CV_32F);

            // The wanted response: a Gaussian peak (sigma 2) at the patch centre.
            using (var g = new OpenCvSharp.Mat(_size, MatType.CV_32F, Scalar.All(0)))
            {
                g.Set(_size.Height / 2, _size.Width / 2, 1f);
                Cv2.GaussianBlur(g, g, new OpenCvSharp.Size(-1, -1), 2.0);
                Cv2.Normalize(g, g, 1, 0, NormTypes.MinMax);
                Cv2.Dft(g, _goal, DftFlags.ComplexOutput);
            }

            using var patch = Patch(image);
            _a = new OpenCvSharp.Mat(_size, MatType.CV_32FC2, Scalar.All(0));
            _b = new OpenCvSharp.Mat(_size, MatType.CV_32FC2, Scalar.All(0));
            for (int i = 0; i <= Perturbations; i++)
            {
                using var sample = i == 0 ? patch.Clone() : Perturb(patch);
                using var f = Spectrum(sample);
                Accumulate(f, 1.0);
            }
            UpdateFilter();
            return true;
        }

        public override bool Update(Mat image, out Rectangle boundingBox)
        {
            using (var patch = Patch(image))
            using (var f = Spectrum(patch))
            using (var product = new OpenCvSharp.Mat())
            using (var response = new OpenCvSharp.Mat())
            {
                Cv2.MulSpectrums(f, _filter, product, DftFlags.None);
                Cv2.Dft(product, response, DftFlags.Inverse | DftFlags.Scale | DftFlags.RealOutput);
                Cv2.MinMaxLoc(response, out _, out double peak, out _, out OpenCvSharp.Point at);

                // Peak to sidelobe ratio: the peak against the response outside an 11x11 area round it.
                using var sidelobe = new OpenCvSharp.Mat(response.Size(), MatType.CV_8U, Scalar.All(255));
                Cv2.Rectangle(sidelobe, new OpenCvSharp.Rect(at.X - 5, at.Y - 5, 11, 11), Scalar.All(0), -1);
                Cv2.MeanStdDev(response, out Scalar mean, out Scalar stdDev, sidelobe);
                double psr = (peak - mean.Val0) / (stdDev.Val0 + Eps);
                if (psr < MinPeakToSidelobe)
                {
                    boundingBox = Box();
                    return false;
                }
                _center = new Point2f(_center.X + at.X - _size.Width / 2, _center.Y + at.Y - _size.Height / 2);
            }

            using (var patch = Patch(image))
            using (var f = Spectrum(patch))
            {
                Accumulate(f, LearningRate);
                UpdateFilter();
            }
            boundingBox = Box();
            return true;
        }

        private Rectangle Box() => new Rectangle((int)Math.Round(_center.X - _size.Width / 2f), (int)Math.Round(_center.Y - _size.Height / 2f), _size.Width, _size.Height);

        // The grey float patch of the filter's size round the current centre (borders replicated).
        private OpenCvSharp.Mat Patch(Mat image)
        {
            using var gray = new OpenCvSharp.Mat();
            var src = image.CvMat;
            if (src.Channels() == 3) Cv2.CvtColor(src, gray, ColorConversionCodes.BGR2GRAY);
            else if (src.Channels() == 4) Cv2.CvtColor(src, gray, ColorConversionCodes.BGRA2GRAY);
            else src.CopyTo(gray);
            using var sub = new OpenCvSharp.Mat();
            Cv2.GetRectSubPix(gray, _size, _center, sub);
            var patch = new OpenCvSharp.Mat();
            sub.ConvertTo(patch, MatType.CV_32F);
            return patch;
        }

        // A random rotation of up to 10 degrees and scaling of up to 10 % about the centre.
        private OpenCvSharp.Mat Perturb(OpenCvSharp.Mat patch)
        {
            double angle = (_random.NextDouble() - 0.5) * 20;
            double scale = 1 + (_random.NextDouble() - 0.5) * 0.2;
            using var m = Cv2.GetRotationMatrix2D(new Point2f(_size.Width / 2f, _size.Height / 2f), angle, scale);
            var warped = new OpenCvSharp.Mat();
            Cv2.WarpAffine(patch, warped, m, _size, InterpolationFlags.Linear, BorderTypes.Reflect);
            return warped;
        }

        // log, zero mean and unit variance, cosine window, then the DFT.
        private OpenCvSharp.Mat Spectrum(OpenCvSharp.Mat patch)
        {
            using var p = new OpenCvSharp.Mat();
            Cv2.Add(patch, Scalar.All(1), p);
            Cv2.Log(p, p);
            Cv2.MeanStdDev(p, out Scalar mean, out Scalar stdDev);
            p.ConvertTo(p, MatType.CV_32F, 1 / (stdDev.Val0 + Eps), -mean.Val0 / (stdDev.Val0 + Eps));
            Cv2.Multiply(p, _window, p);
            var f = new OpenCvSharp.Mat();
            Cv2.Dft(p, f, DftFlags.ComplexOutput);
            return f;
        }

        // A = (1 - rate) A + rate G F*,  B = (1 - rate) B + rate F F*  (rate 1 while training sums).
        private void Accumulate(OpenCvSharp.Mat f, double rate)
        {
            using var a = new OpenCvSharp.Mat();
            using var b = new OpenCvSharp.Mat();
            Cv2.MulSpectrums(_goal, f, a, DftFlags.None, true);
            Cv2.MulSpectrums(f, f, b, DftFlags.None, true);
            double keep = rate >= 1 ? 1 : 1 - rate;
            Cv2.AddWeighted(_a, keep, a, rate, 0, _a);
            Cv2.AddWeighted(_b, keep, b, rate, 0, _b);
        }

        // H = A / B; B = F F* is real, so both parts of A are divided by its real part.
        private void UpdateFilter()
        {
            var a = Cv2.Split(_a);
            var b = Cv2.Split(_b);
            try
            {
                Cv2.Add(b[0], Scalar.All(Eps), b[0]);
                Cv2.Divide(a[0], b[0], a[0]);
                Cv2.Divide(a[1], b[0], a[1]);
                Cv2.Merge(a, _filter);
            }
            finally
            {
                foreach (var m in a) m.Dispose();
                foreach (var m in b) m.Dispose();
            }
        }

        public override void Dispose()
        {
            _window.Dispose();
            _goal.Dispose();
            _a?.Dispose();
            _b?.Dispose();
            _filter.Dispose();
        }
    }
}
