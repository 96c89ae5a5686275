// Stand-in for the Emgu.CV package over OpenCvSharp4: Emgu's Mat as a thin wrapper around an
// OpenCvSharp.Mat (a cv::Mat). A Mat over caller memory (the IntPtr constructors) only points at that
// memory and never frees it; a Mat over a region of another Mat shares that Mat's data.
using System.Drawing;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;

namespace Emgu.CV
{
    /// <summary>An n-channel image or matrix (cv::Mat).</summary>
    public class Mat : IInputOutputArray, IDisposable
    {
        internal readonly OpenCvSharp.Mat CvMat;
        private bool _disposed;

        /// <summary>An empty Mat; the functions it is passed to as output allocate it.</summary>
        public Mat()
        {
            CvMat = new OpenCvSharp.Mat();
        }

        /// <summary>A Mat that allocates rows x cols elements of the given depth and channel count.</summary>
        public Mat(int rows, int cols, DepthType type, int channels)
        {
            CvMat = new OpenCvSharp.Mat(rows, cols, MatTypeOf(type, channels));
        }

        /// <summary>A Mat that allocates size.Height x size.Width elements of the given depth and channel count.</summary>
        public Mat(Size size, DepthType type, int channels)
            : this(size.Height, size.Width, type, channels)
        {
        }

        /// <summary>A Mat header over memory the caller owns; step is the row length in bytes.</summary>
        public Mat(int rows, int cols, DepthType type, int channels, IntPtr data, int step)
        {
            CvMat = OpenCvSharp.Mat.FromPixelData(rows, cols, MatTypeOf(type, channels), data, step);
        }

        /// <summary>A Mat header over memory the caller owns; step is the row length in bytes.</summary>
        public Mat(Size size, DepthType type, int channels, IntPtr data, int step)
            : this(size.Height, size.Width, type, channels, data, step)
        {
        }

        /// <summary>A Mat over a region of another Mat, sharing its data.</summary>
        public Mat(Mat mat, Rectangle roi)
        {
            CvMat = new OpenCvSharp.Mat(mat.CvMat, roi.ToCv());
        }

        internal Mat(OpenCvSharp.Mat mat)
        {
            CvMat = mat;
        }

        internal static OpenCvSharp.MatType MatTypeOf(DepthType depth, int channels) => OpenCvSharp.MatType.MakeType((int)depth, channels);

        /// <summary>The native cv::Mat, or IntPtr.Zero once disposed.</summary>
        public IntPtr Ptr => _disposed ? IntPtr.Zero : CvMat.CvPtr;

        /// <summary>Address of the first element.</summary>
        public IntPtr DataPointer => CvMat.Data;

        /// <summary>Bytes per row.</summary>
        public int Step => (int)CvMat.Step();

        public Size Size => new Size(CvMat.Cols, CvMat.Rows);
        public int Width => CvMat.Cols;
        public int Height => CvMat.Rows;
        public int Rows => CvMat.Rows;
        public int Cols => CvMat.Cols;
        public int NumberOfChannels => CvMat.Channels();
        public DepthType Depth => (DepthType)CvMat.Depth();
        /// <summary>True when the Mat holds no data (or is disposed).</summary>
        public bool IsEmpty => _disposed || CvMat.Empty();
        public bool IsContinuous => CvMat.IsContinuous();

        /// <summary>Number of elements (rows x cols).</summary>
        public long Total => CvMat.Total();

        /// <summary>A deep copy with its own data.</summary>
        public Mat Clone() => new Mat(CvMat.Clone());

        /// <summary>Copies the data into m (reallocated when its size or type differ), optionally only where mask is non-zero.</summary>
        public void CopyTo(IOutputArray m, IInputArray mask = null)
        {
            using var dst = m.GetOutputArray();
            using var msk = mask?.GetInputArray();
            CvMat.CopyTo(dst, msk);
        }

        /// <summary>Converts the elements to another depth (keeping the channel count) as alpha * x + beta.</summary>
        public void ConvertTo(IOutputArray m, DepthType rtype, double alpha = 1, double beta = 0)
        {
            using var dst = m.GetOutputArray();
            CvMat.ConvertTo(dst, (int)rtype, alpha, beta);
        }

        /// <summary>Allocates the data unless the Mat already has this size and type.</summary>
        public void Create(int rows, int cols, DepthType type, int channels)
        {
            CvMat.Create(rows, cols, MatTypeOf(type, channels));
        }

        /// <summary>Sets every element to value.</summary>
        public void SetTo(MCvScalar value)
        {
            CvMat.SetTo(value.ToScalar());
        }

        public OpenCvSharp.InputArray GetInputArray() => OpenCvSharp.InputArray.Create(CvMat);
        public OpenCvSharp.OutputArray GetOutputArray() => OpenCvSharp.OutputArray.Create(CvMat);
        public OpenCvSharp.InputOutputArray GetInputOutputArray() => OpenCvSharp.InputOutputArray.Create(CvMat);

        /// <summary>Releases the header; the data goes with it only when this Mat allocated it.</summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            CvMat.Dispose();
        }
    }
}
