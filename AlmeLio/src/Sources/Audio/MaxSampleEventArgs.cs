using System.Diagnostics;

namespace AlmeLio.Sources.Audio;

/// <summary>
///     Event Args for the maximum calculated event.
///     Note that in stereo files, MaxSample and MinSample values are alternating between left and right channels.
/// </summary>
public class MaxSampleEventArgs : EventArgs
{
    /// <summary>
    ///     Constructs a new instance of MaxSampleEventArgs
    /// </summary>
    /// <param name="minValue"></param>
    /// <param name="maxValue"></param>
    [DebuggerStepThrough]
    public MaxSampleEventArgs(float minValue , float maxValue)
    {
        MaxSample = maxValue;
        MinSample = minValue;
    }

    /// <summary>Maximum sample value in the last block (for the first channel in a stereo file)</summary>
    public float MaxSample { get; private set; }

    /// <summary>Minimum sample value in the last block (for the first channel in a stereo file)</summary>
    public float MinSample { get; private set; }
}
