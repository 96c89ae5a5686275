using AlmeLio.RealTime;
using NAudio.Wave;

namespace AlmeLio.Talk;

internal class WaveFormatConverter : FFmpegBase
{
    /// <summary>
    /// Source format of the audio being converted.
    /// </summary>
    public readonly WaveFormat FromFormat;

    private readonly WaveFormat _toFormat;

    public byte[] OutputBuffer { get; }

    /// <summary>
    /// Close simply disposes.
    /// </summary>
    public void Close() => Dispose();
}
