using System;
using System.Diagnostics;

namespace AlmeLio.Sources.Video;

/// <summary>
/// Maintains a target frame rate and informs the consumer if a frame is to be emitted or not.
/// </summary>
public class FrameThrottler
{
    public int TargetFrameRate { get; private set; }
    public int ActualFrameRate { get; private set; }
    private long _nextFrameTicks = Stopwatch.GetTimestamp();
    private long _targetTicksPerFrame;
    private int _framesSinceLastUpdate = 0;
    private long _lastUpdateTicks;

    public FrameThrottler(int targetFrameRate)
    {
        _lastUpdateTicks = Stopwatch.GetTimestamp();
        SetTargetFrameRate(targetFrameRate);
    }

    public void SetTargetFrameRate(int targetFrameRate)
    {
        // Rates below 1 are raised to 1, which also keeps the interval division from dividing by
        // zero.
        TargetFrameRate = Math.Max(1, targetFrameRate);
        // Frame interval is slightly shorter than the target rate requires (100/103)
        _targetTicksPerFrame = Stopwatch.Frequency * 100 / (TargetFrameRate * 103);
    }

    public bool ShouldEmitFrame()
    {
        var now = Stopwatch.GetTimestamp();
        // not time for the next frame?
        if (now < _nextFrameTicks)
            return false;
        else
        {
            // update the count used for measuring the actual frame rate
            _framesSinceLastUpdate++;
            var ticksSinceLast = now - _lastUpdateTicks;
            // assess the actual frame rate once at least a second has passed
            if (ticksSinceLast >= Stopwatch.Frequency)
            {
                // Example: 25 frames over 1.02 s of ticks reports 25/1.02, rounded to 25.
                ActualFrameRate = Convert.ToInt32((_framesSinceLastUpdate * (double)Stopwatch.Frequency) / ticksSinceLast);
                _lastUpdateTicks = now;
                _framesSinceLastUpdate = 0;
            }

            // Advancing from the scheduled time rather than from now keeps late frames from
            // drifting the average rate.
            _nextFrameTicks += _targetTicksPerFrame;
            // fallen more than a second behind: resynchronise with the current time
            if (now > _nextFrameTicks + Stopwatch.Frequency)
                _nextFrameTicks = now + _targetTicksPerFrame;

            // emit frame
            return true;
        }
    }
}
