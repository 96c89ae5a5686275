// Stand-in for the Emgu.CV package over OpenCvSharp4: the array interfaces that CvInvoke takes.
// Each hands out the matching OpenCvSharp proxy, which the caller disposes after the call.
namespace Emgu.CV
{
    /// <summary>Something that can be read as a cv::InputArray.</summary>
    public interface IInputArray
    {
        OpenCvSharp.InputArray GetInputArray();
    }

    /// <summary>Something that can be written as a cv::OutputArray.</summary>
    public interface IOutputArray : IInputArray
    {
        OpenCvSharp.OutputArray GetOutputArray();
    }

    /// <summary>Something that is read and written in place (cv::InputOutputArray).</summary>
    public interface IInputOutputArray : IOutputArray
    {
        OpenCvSharp.InputOutputArray GetInputOutputArray();
    }
}
