/*
 * Turns raw PCM audio bytes into a rendered 480x480 level or spectrum image for each FFT the audio
 * produces, raising NewFrame with it. Bytes pushed in through ProcessAudio land in a one-second
 * buffered provider, which feeds a SampleChannel and then the aggregator. Reading from the
 * aggregator pulls samples through that chain, so each read raises the per-channel peak callback,
 * which updates Levels and HistoryBuffer, and the FFT callback, which draws and publishes the
 * frame. One pooled Mat and one event-args object are reused for every frame until Dispose returns
 * the Mat to the pool.
 */
using AlmeLio.Imaging;
using AlmeLio.Objects;
using AlmeLio.Objects.Helpers;
using AlmeLio.Sources.Audio;
using AlmeLio.Utilities;
using AlmeLio.YUVTools;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using static AlmeLio.YUVTools.Processing;

namespace AlmeLio.Sources.Combined.FFAsync
{
    //Mimics AudioSourceLocal functionality to visualize recordings on timeline
    internal class AudioFileVisualizer : IDisposable
    {
        //Dispose lock
        private readonly Lock _disposeLock = new Lock();

        /// <summary>
        /// Pre-filled with zero results in the constructor so a renderer can read all 16 bins
        /// before the first FFT arrives; later FFTs overwrite them in place.
        /// </summary>
        public FFTResult[] FFT { get; private set; } = new FFTResult[16];

        //HistoryBuffer for histogram
        public readonly AudioHistoryBuffer HistoryBuffer = new AudioHistoryBuffer(100);

        public WaveFormat RecordingFormat { get; private set; }

        private StreamConfiguration _config;
        private Mat matAudio;
        private BufferedWaveProvider _bwpsamples;
        private float[] _sampbuff;
        private SampleChannel _sampleChannel;
        private float[] _levels;
        private SampleAggregator _aggregator;
        private IAgentControl _control;
        /// <summary>
        /// Reused for every frame, so handlers receive the same args and the same Mat each time,
        /// redrawn on the next FFT.
        /// </summary>
        private NewFrameEventArgs _newFrameEventArgs = new NewFrameEventArgs();

        private bool _isDisposed = false;

        public AudioFileVisualizer(StreamConfiguration config, WaveFormat wf)
        {
            _config = config;
            _control = config.Microphone;

            RecordingFormat = wf;
            // Holds one second of input; with DiscardOnBufferOverflow, bytes that do not fit are
            // dropped instead of raising an exception.
            _bwpsamples = new BufferedWaveProvider(RecordingFormat, TimeSpan.FromSeconds(1)) { DiscardOnBufferOverflow = true };
            // One second's worth of float slots; this length caps how many samples a single
            // ProcessAudio read can pull.
            _sampbuff = new float[RecordingFormat.SampleRate];
            _sampleChannel = new SampleChannel(_bwpsamples);
            _sampleChannel.PreVolumeMeter += SampleChannelPreVolumeMeter;
            _aggregator = new SampleAggregator(_sampleChannel, 1024)
            {
                PerformFFT = true
            };
            _aggregator.FftCalculated += AggregatorFftCalculated;

            for (var i = 0; i < FFT.Length; i++)
                FFT[i] = new FFTResult(0f);
        }

        /// <summary>
        /// Queues the bytes, then reads one float per two input bytes, capped at the buffer length.
        /// For example, 3200 bytes reads 1600 samples, while 200000 bytes at 48000 Hz is capped at
        /// 48000.
        /// </summary>
        public void ProcessAudio(ReadOnlyMemory<byte> audioSpan)
        {
            if (_bwpsamples != null)
            {
                // When the memory is backed by an array, its segment is passed directly and no
                // copy is made.
                if (MemoryMarshal.TryGetArray(audioSpan, out var AVSourceBuffer))
                {
                    _bwpsamples.AddSamples(AVSourceBuffer.Array, AVSourceBuffer.Offset, AVSourceBuffer.Count);
                }
                else
                {
                    var temp = audioSpan.ToArray();
                    _bwpsamples.AddSamples(temp, 0, temp.Length);
                }
                //this will trigger the underlying FFT event
                _aggregator.Read(_sampbuff.AsSpan(0, Math.Min(audioSpan.Length / 2, _sampbuff.Length)));
            }
        }

        public float[] Levels
        {
            get
            {
                // Before any audio arrives the getter returns a single zero level.
                if (_levels == null)
                    _levels = new float[1];
                return _levels;
            }
            set
            {
                // The storage is reallocated only when the channel count changes.
                if (_levels == null || value.Length != _levels.Length)
                    _levels = new float[value.Length];

                // Scales the incoming array in place and clamps it to 1. For example, a peak of
                // 0.6 with gain 2 becomes 1, and with no control the gain is 1.
                for (int n = 0; n < value.Length; n++)
                    value[n] = Math.Min(1, value[n] * (_control?.Gain ?? 1));

                value.CopyTo(_levels, 0);
                // The history records the loudest channel after gain is applied.
                HistoryBuffer.Add(value.Max());
            }
        }

        private NewFrameEventHandler NewFrameEvent;
        public event NewFrameEventHandler NewFrame
        {
            add => NewFrameEvent += value;
            remove => NewFrameEvent -= value;
        }

        void AggregatorFftCalculated(object sender, FftEventArgs e)
        {
            // Taking a local copy means a handler removed between the null check and the call
            // cannot cause a null invoke.
            var fh = NewFrameEvent;
            if (fh != null)
            {
                // The bins are recomputed and the image drawn only when at least one NewFrame
                // handler is attached.
                Helper.FillFftBinsLog(e.Result, FFT);

                // The Mat is taken from the pool once and then only repainted with the dark
                // background on later frames.
                if (matAudio == null)
                    matAudio = CreateMatFromMatPool(new System.Drawing.Size(480, 480), new Bgr(20, 20, 20));
                else
                    matAudio.Fill(new Bgr(20, 20, 20));

                if (_config.Microphone != null)
                {
                    AudioRenderer.VisualizeFile(matAudio, _config.Microphone, matAudio.Rectangle(), this);
                }
                else
                {
                    // With no microphone control, a plain spectrum of the 16 bins is drawn instead
                    // of the file visualisation.
                    var c = new Bgr(255, 255, 255);
                    var cp = new Bgr(255, 0, 0);
                    AudioRenderer.DrawSpectrumAnalyserImageYUV(matAudio, FFT, matAudio.Rectangle(), 50, 100, c, cp, true);
                }

                _newFrameEventArgs.SetData(matAudio);
                // The sender is the microphone control, not this visualizer.
                fh(_control, _newFrameEventArgs);
            }
        }

        private void SampleChannelPreVolumeMeter(object sender, StreamVolumeEventArgs e)
        {
            // Raised while the aggregator reads, carrying the peak of each channel over the
            // samples just read.
            Levels = e.MaxSampleValues;
        }

        /// <summary>
        /// Idempotent under the lock. It returns the Mat to the pool and unhooks both callbacks so
        /// later reads no longer update levels or render.
        /// </summary>
        public void Dispose()
        {
            lock (_disposeLock)
            {
                if (_isDisposed)
                    return;

                if (matAudio != null)
                    MatPool.Return(matAudio);

                if (_aggregator != null)
                {
                    _sampleChannel.PreVolumeMeter -= SampleChannelPreVolumeMeter;
                    _aggregator.FftCalculated -= AggregatorFftCalculated;
                    _aggregator = null;
                }

                _isDisposed = true;
            }
            GC.SuppressFinalize(this);
        }
    }
}
