using System.Diagnostics;
using NAudio.Dsp;

namespace AlmeLio.Sources.Audio;

/// <summary>
///     FFT event args
/// </summary>
public class FftEventArgs : EventArgs
{
    /// <summary>Creates a new FftEventArgs instance</summary>
    /// <param name="result">FFT results</param>
    [DebuggerStepThrough]
    public FftEventArgs(Complex[] result)
    {
        Result = result;
    }

    /// <summary>
    ///     The FFT results
    /// </summary>
    public Complex[] Result { get; private set; }
}
