using NAudio.Dsp;
using System;

namespace AlmeLio.AI.Audio
{
    /// <summary>
    /// The sound classifier's front end: 16 kHz mono samples in, log-mel frames out. Each frame is
    /// a 25 ms periodic Hann window every 10 ms, the magnitude of its 512-point FFT, weighted into
    /// 64 mel bands from 125 Hz to 7500 Hz and logged with an offset of 0.001. Frames are laid out
    /// one after another (band fastest), so 96 frames make one model patch.
    /// </summary>
    public sealed class AudioFeatureBuffer
    {
        private const int SampleRate = 16000;
        private const int FftLength = 512;
        private const int FftOrder = 9;
        private const double MelMinHz = 125;
        private const double MelMaxHz = 7500;
        private const float LogOffset = 0.001f;
        private const int PatchFrames = 96;

        private readonly int _hop;
        private readonly int _window;
        private readonly int _bands;
        private readonly float[] _samples;
        private int _sampleCount;
        private readonly float[] _hann;
        private readonly float[][] _melWeights;
        private readonly Complex[] _fft = new Complex[FftLength];
        private readonly float[] _magnitude = new float[FftLength / 2 + 1];

        private int _sourceRate;
        private double _position;
        private float _lastSample;
        private bool _hasLast;

        /// <summary>Log-mel frames waiting to be read, from index 0.</summary>
        public float[] OutputBuffer { get; }

        /// <summary>How many floats of <see cref="OutputBuffer"/> hold frames.</summary>
        public int OutputCount { get; private set; }

        public AudioFeatureBuffer(int hop = 160, int window = 400, int melBands = 64)
        {
            _hop = hop;
            _window = window;
            _bands = melBands;
            _samples = new float[window];
            // Room for two patches, so the reader can always take a whole one before it is full.
            OutputBuffer = new float[PatchFrames * 2 * melBands];

            _hann = new float[window];
            for (int i = 0; i < window; i++)
            {
                _hann[i] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / window));
            }

            // Triangular bands evenly spaced on the mel scale; the DC bin takes no part.
            int bins = FftLength / 2 + 1;
            double melLow = HzToMel(MelMinHz);
            double melHigh = HzToMel(MelMaxHz);
            _melWeights = new float[melBands][];
            for (int b = 0; b < melBands; b++)
            {
                double lower = melLow + (melHigh - melLow) * b / (melBands + 1);
                double centre = melLow + (melHigh - melLow) * (b + 1) / (melBands + 1);
                double upper = melLow + (melHigh - melLow) * (b + 2) / (melBands + 1);
                _melWeights[b] = new float[bins];
                for (int k = 1; k < bins; k++)
                {
                    double mel = HzToMel(k * (SampleRate / 2.0) / (bins - 1));
                    double w = Math.Min((mel - lower) / (centre - lower), (upper - mel) / (upper - centre));
                    _melWeights[b][k] = (float)Math.Max(0, w);
                }
            }
        }

        private static double HzToMel(double hz) => 1127.0 * Math.Log(1.0 + hz / 700.0);

        /// <summary>
        /// The samples at 16 kHz, by linear interpolation that carries on across calls; already
        /// 16 kHz input is returned as it is.
        /// </summary>
        public float[] Resample(float[] mono, int srcRate)
        {
            if (srcRate == SampleRate || srcRate <= 0 || mono == null || mono.Length == 0)
            {
                return mono ?? Array.Empty<float>();
            }
            if (srcRate != _sourceRate)
            {
                _sourceRate = srcRate;
                _position = 0;
                _hasLast = false;
            }

            // The input seen as the last sample of the previous call followed by this one.
            int offset = _hasLast ? 1 : 0;
            int length = mono.Length + offset;
            float At(int k) => k < offset ? _lastSample : mono[k - offset];

            double step = (double)srcRate / SampleRate;
            int count = _position > length - 1 ? 0 : (int)Math.Floor((length - 1 - _position) / step) + 1;
            var output = new float[count];
            for (int i = 0; i < count; i++)
            {
                double p = _position + i * step;
                int k = (int)p;
                double frac = p - k;
                output[i] = k + 1 < length ? (float)(At(k) + (At(k + 1) - At(k)) * frac) : At(k);
            }

            _position = _position + count * step - (length - 1);
            _lastSample = mono[mono.Length - 1];
            _hasLast = true;
            return output;
        }

        /// <summary>
        /// Takes up to <paramref name="count"/> samples, making a frame for each window filled;
        /// returns how many were taken, fewer when the output is full and must be read first.
        /// </summary>
        public int Write(float[] buf, int offset, int count)
        {
            int taken = 0;
            while (true)
            {
                if (_sampleCount == _window)
                {
                    if (OutputCount + _bands > OutputBuffer.Length)
                    {
                        break;
                    }
                    MakeFrame();
                    Array.Copy(_samples, _hop, _samples, 0, _window - _hop);
                    _sampleCount -= _hop;
                }
                if (taken >= count)
                {
                    break;
                }
                int n = Math.Min(_window - _sampleCount, count - taken);
                Array.Copy(buf, offset + taken, _samples, _sampleCount, n);
                _sampleCount += n;
                taken += n;
            }
            return taken;
        }

        /// <summary>Drops the first <paramref name="n"/> floats of the output.</summary>
        public void ConsumeOutput(int n)
        {
            n = Math.Clamp(n, 0, OutputCount);
            Array.Copy(OutputBuffer, n, OutputBuffer, 0, OutputCount - n);
            OutputCount -= n;
        }

        private void MakeFrame()
        {
            for (int i = 0; i < FftLength; i++)
            {
                _fft[i].X = i < _window ? _samples[i] * _hann[i] : 0f;
                _fft[i].Y = 0f;
            }
            FastFourierTransform.FFT(true, FftOrder, _fft);
            for (int k = 0; k < _magnitude.Length; k++)
            {
                // The forward transform here divides by its length; that is undone.
                _magnitude[k] = MathF.Sqrt(_fft[k].X * _fft[k].X + _fft[k].Y * _fft[k].Y) * FftLength;
            }
            for (int b = 0; b < _bands; b++)
            {
                float sum = 0f;
                var w = _melWeights[b];
                for (int k = 0; k < _magnitude.Length; k++)
                {
                    sum += _magnitude[k] * w[k];
                }
                OutputBuffer[OutputCount + b] = MathF.Log(sum + LogOffset);
            }
            OutputCount += _bands;
        }
    }
}
