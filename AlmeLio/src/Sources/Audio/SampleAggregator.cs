using NAudio.Dsp;
using NAudio.Wave;

namespace AlmeLio.Sources.Audio;

/// <summary>
///     Passes samples through from a source and, while PerformFFT is set, raises FftCalculated
///     with a Hamming-windowed FFT of every fftLength samples of the first channel.
/// </summary>
public class SampleAggregator : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly Complex[] _fftBuffer;
    private readonly int _fftLength;
    private readonly int _m;
    private readonly int _channels;
    private int _fftPos;

    public event EventHandler<FftEventArgs> FftCalculated;

    public bool PerformFFT { get; set; }

    /// <param name="source">Samples to pass through</param>
    /// <param name="fftLength">FFT size, a power of two</param>
    public SampleAggregator(ISampleProvider source, int fftLength = 1024)
    {
        if ((fftLength & (fftLength - 1)) != 0 || fftLength < 2)
            throw new ArgumentException("FFT Length must be a power of two");

        _source = source;
        _channels = source.WaveFormat.Channels;
        _fftLength = fftLength;
        _m = (int)Math.Log(fftLength, 2.0);
        _fftBuffer = new Complex[fftLength];
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public int Read(Span<float> buffer)
    {
        var samplesRead = _source.Read(buffer);
        // Only the first channel of each interleaved frame feeds the FFT.
        for (var n = 0; n < samplesRead; n += _channels)
            Add(buffer[n]);
        return samplesRead;
    }

    private void Add(float value)
    {
        if (!PerformFFT || FftCalculated == null)
            return;

        _fftBuffer[_fftPos].X = (float)(value * FastFourierTransform.HammingWindow(_fftPos, _fftLength));
        _fftBuffer[_fftPos].Y = 0;
        _fftPos++;
        if (_fftPos >= _fftLength)
        {
            _fftPos = 0;
            FastFourierTransform.FFT(true, _m, _fftBuffer);
            FftCalculated?.Invoke(this, new FftEventArgs(_fftBuffer));
        }
    }
}
