using AlmeLio.Enums;
using AlmeLio.YUVTools;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Xunit;

namespace Tests;

public class ResizeModeTests
{
    // The AI settings store resizemode as an int (2 by default) and the AI controllers cast it
    // to ResizeMode before the frame is sized for the AI service.
    [Theory]
    [InlineData(0, 1920)]
    [InlineData(1, 480)]
    [InlineData(2, 800)]
    [InlineData(3, 1280)]
    public void ConfigResizeModeCapsTheFrameWidth(int resizemode, int width)
    {
        using var src = new Mat(1080 * 3 / 2, 1920, DepthType.Cv8U, 1);
        using var dst = new Mat();
        Processing.Resize(src, dst, (ResizeMode)resizemode);
        Assert.Equal(width, dst.Width);
        Assert.Equal(width * 9 / 16 * 3 / 2, dst.Height);
    }
}
