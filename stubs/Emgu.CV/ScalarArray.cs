// Stand-in for the Emgu.CV package over OpenCvSharp4: a scalar passed where OpenCV takes an array
// (for example the second operand of CvInvoke.Subtract/Divide/Multiply/Add).
using Emgu.CV.Structure;

namespace Emgu.CV
{
    /// <summary>A scalar used as an input array.</summary>
    public class ScalarArray : IInputArray, IDisposable
    {
        private readonly OpenCvSharp.Scalar _value;

        public ScalarArray(MCvScalar scalar)
        {
            _value = scalar.ToScalar();
        }

        public ScalarArray(double scalar)
        {
            _value = new OpenCvSharp.Scalar(scalar);
        }

        public OpenCvSharp.InputArray GetInputArray() => OpenCvSharp.InputArray.Create(_value);

        public void Dispose()
        {
        }
    }
}
