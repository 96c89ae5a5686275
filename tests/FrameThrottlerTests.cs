using System.Diagnostics;
using AlmeLio.Sources.Video;
using Xunit;

namespace Tests;

public class FrameThrottlerTests
{
    [Fact]
    public void EmitsFramesAtTheTargetRate()
    {
        var throttler = new FrameThrottler(20);
        var sw = Stopwatch.StartNew();
        int emitted = 0;
        while (sw.ElapsedMilliseconds < 500)
        {
            if (throttler.ShouldEmitFrame())
                emitted++;
            Thread.Sleep(1);
        }
        // 20 fps (a little faster, 100/103 of the interval) for half a second.
        Assert.InRange(emitted, 8, 14);
    }
}
