/*
 * Mixes audio from several capture sources into one 16-bit stream in the output format and hands
 * it to the owning compositor at a steady pace. AllAudioAvailable is subscribed to each source's
 * audio event. Its first call starts the mix timer, and every call writes the chunk into a
 * per-source ring buffer, converting the format when needed. On each tick, MixerTick works out
 * from elapsed time how many samples are owed, sums every buffer into one clipped block and passes
 * it to OnAudioAvailable. Reset stops the timer and drops all buffers, so the next chunk starts a
 * fresh clock.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using AlmeLio.Sources.Audio;
using AlmeLio.Talk;

namespace AlmeLio.Compositors
{
    internal sealed class AudioMixer : IDisposable
    {
        private readonly CompositorBase _owner;
        /// <summary>
        /// One ring buffer per source, keyed by the ID worked out in AllAudioAvailable; entries are
        /// added on first audio and removed only by Reset.
        /// </summary>
        private readonly ConcurrentDictionary<int, CamBuffer> _cams = new();
        private System.Threading.Timer? _timer;
        /// <summary>
        /// Flipped with CompareExchange, so when several sources deliver their first chunk at once,
        /// only one of them creates the timer.
        /// </summary>
        private int _timerStarted; // 0 = not started, 1 = started
        private bool _disposed;
        private const int TimerIntervalMs = 120;
        /// <summary>
        /// Samples, counting each channel, handed to the owner since the timer started; MixerTick
        /// compares this with the count that elapsed time calls for.
        /// </summary>
        private long _totalSamplesSent = 0;
        /// <summary>
        /// Stopwatch timestamp taken when the timer starts. Pacing is measured from it rather than
        /// from tick counts, so a late tick is made up by a larger block.
        /// </summary>
        private long _startTimestamp;
        private DateTime _lastLogTime = DateTime.UtcNow;
        private int _ticking; // reentry guard for MixerTick

        public AudioMixer(CompositorBase owner)
        {
            _owner = owner;
        }
        private long _bytesSinceLastLog = 0;

        /// <summary>
        /// Drops the chunk once the owner or mixer is shutting down, when all-audio mixing is off,
        /// when the sender is not an agent control, or when the chunk is empty, a single byte, or
        /// claims more bytes than its array holds.
        /// </summary>
        internal void AllAudioAvailable(object sender, DataAvailableEventArgs e)
        {
            if (_owner._isDisposed || _owner._isShuttingDown) return;
            if (!_owner._allAudio || _disposed) return;
            if (sender is not Objects.IAgentControl ctrl) return;
            if (e?.RawData == null || e.Format == null) return;
            if (e.BytesRecorded <= 1 || e.BytesRecorded > e.RawData.Length) return;

            // Even count so the write path can reinterpret bytes as whole shorts
            // (an odd count would split a sample across buffers and corrupt the stream).
            int read = e.BytesRecorded & ~1;

            // 1. Efficiently handle the timer with Interlocked
            if (Interlocked.CompareExchange(ref _timerStarted, 1, 0) == 0)
            {
                // The clock starts before the timer exists, so the first tick, 100 ms later,
                // already owes about 100 ms of samples (1600 at 16000 Hz mono).
                _startTimestamp = Stopwatch.GetTimestamp();
                _timer = new System.Threading.Timer(MixerTick, null, 100, TimerIntervalMs);
                _totalSamplesSent = 0;
                Utilities.Logger.LogDebug("[AudioMixer] Timer started.");
            }

            // 2. Identify and Store Data
            int camId = ctrl.ObjectTypeID == 2 ? ctrl.ObjectID : ctrl.ObjectID * -1;

            // Keys keep ObjectID for type ID 2 and negate it otherwise, so the same number from
            // the two kinds maps to separate buffers. Capacity is twice the output rate in
            // samples: at 16000 Hz that is 32000 shorts, or two seconds of mono.
            var camBuffer = _cams.GetOrAdd(camId, _ => new CamBuffer(Statics.OutFormat.SampleRate * 2));
            camBuffer.Write(e.RawData, e.BytesRecorded, e.Format);

            // 3. Logging Logic
            if (Utilities.Logger.LogLevel == Enums.LogLevels.Debug)
            {
                // The byte and time counters are mixer-wide, so the logged rate adds up every
                // source, and the log names whichever camera's chunk crossed the five-second mark.
                _bytesSinceLastLog += read;
                var now = DateTime.UtcNow;
                var elapsed = (now - _lastLogTime).TotalSeconds;
                if (elapsed >= 5.0)
                {
                    // 16-bit mono @ 16kHz = 2 bytes per sample
                    double actualHz = _bytesSinceLastLog / 2.0 / elapsed;

                    Utilities.Logger.LogDebug($"[AudioMixer] Cam: {ctrl.ObjectID} | Bytes: {_bytesSinceLastLog} | " +
                                       $"Actual Rate: {actualHz:F2}Hz | " +
                                       $"Buffer Count: {camBuffer.Count}");

                    _bytesSinceLastLog = 0;
                    _lastLogTime = now;
                }
            }
        }

        private void MixerTick(object? state)
        {
            if (_owner._isShuttingDown) return;
            if (!_owner._allAudio || _disposed) return;
            if (Interlocked.Exchange(ref _ticking, 1) == 1) return; // skip overlapping callbacks

            try
            {
                // High-precision elapsed time check
                double elapsedMs = Stopwatch.GetElapsedTime(_startTimestamp).TotalMilliseconds;

                long sampleRate = (long)Statics.OutFormat.SampleRate;
                long channels = (long)Statics.OutFormat.Channels;

                // Example: 250 ms since start at 16000 Hz mono gives 4000 samples; if 3500 were
                // already sent, diff is 500 and this tick mixes 500 samples.
                long targetSamples = (long)(elapsedMs * sampleRate * channels / 1000);
                long diff = targetSamples - _totalSamplesSent;

                if (diff <= 0) return;

                // When more than two seconds behind, the backlog is skipped: the counter jumps to
                // the target and nothing is sent this tick, so the output does not burst to catch
                // up.
                if (diff > sampleRate * channels * 2)
                {
                    _totalSamplesSent = targetSamples;
                    return;
                }

                int samplesToMix = (int)diff;
                // The pool may hand back a larger array that still holds old data, so the work is
                // limited to a span of exactly samplesToMix and cleared before buffers add into
                // it.
                short[] rentedMix = ArrayPool<short>.Shared.Rent(samplesToMix);
                Span<short> mixSpan = new(rentedMix, 0, samplesToMix);
                mixSpan.Clear();

                try
                {
                    // Mix all camera buffers
                    foreach (var kv in _cams)
                    {
                        // Each buffer adds its samples into the block; a buffer that is empty or
                        // not yet filled to its threshold adds nothing.
                        kv.Value.ReadAndMix(mixSpan);
                    }

                    // Convert 16-bit shorts to bytes and send immediately
                    int byteCount = samplesToMix * sizeof(short);
                    byte[] rentedBytes = ArrayPool<byte>.Shared.Rent(byteCount);
                    try
                    {
                        var byteSpan = MemoryMarshal.AsBytes(mixSpan);
                        byteSpan.CopyTo(new Span<byte>(rentedBytes));

                        // The byte array goes back to the pool as soon as this call returns, so
                        // OnAudioAvailable must copy any data it keeps.
                        _owner.OnAudioAvailable(new ReadOnlySpan<byte>(rentedBytes, 0, byteCount),
                                                Statics.OutFormat);
                    }
                    finally
                    {
                        ArrayPool<byte>.Shared.Return(rentedBytes);
                    }

                    // Advanced only after a successful send; if mixing or sending throws, the
                    // samples stay owed and the next tick covers them.
                    _totalSamplesSent += samplesToMix;
                }
                finally
                {
                    ArrayPool<short>.Shared.Return(rentedMix);
                }
            }
            catch (Exception ex)
            {
                Utilities.Logger.LogException(ex, "Mixer");
            }
            finally
            {
                // Released in finally, so an exception or early return cannot leave every later
                // tick skipped.
                Volatile.Write(ref _ticking, 0);
            }
        }

        /// <summary>
        /// Clearing _timerStarted lets the next AllAudioAvailable call create a new timer and
        /// restart the clock from zero.
        /// </summary>
        public void Reset()
        {
            // 1. Reset atomics
            Interlocked.Exchange(ref _timerStarted, 0);

            // 2. Hard-stop the timer
            _timer?.Change(Timeout.Infinite, Timeout.Infinite);
            _timer?.Dispose();
            _timer = null;

            // 3. Clear state
            foreach (var cam in _cams.Values) cam.Close();
            // Buffers are closed before removal, so a Write that already holds a reference drops
            // its data instead of filling a buffer no tick will read.
            _cams.Clear();
            _totalSamplesSent = 0;
            Utilities.Logger.LogDebug("[AudioMixer] Mixer reset and buffers cleared.");
        }

        public void Dispose()
        {
            // Set before Reset, so audio events and ticks arriving during teardown return early
            // instead of recreating the timer.
            _disposed = true;
            Reset();
        }

        /// <summary>
        /// Ring buffer of output-format 16-bit samples for one source, guarded by _sync. Writers
        /// add at _writeIndex, the mixer consumes from _readIndex, and _count holds how many
        /// samples lie between the two.
        /// </summary>
        private sealed class CamBuffer
        {
            public readonly short[] Buffer;
            private int _readIndex;
            private int _writeIndex;
            private int _count;
            private readonly Lock _sync = new();
            /// <summary>
            /// Built for the last input format that did not match the output; it is kept across
            /// writes and rebuilt when the input format changes.
            /// </summary>
            private WaveFormatConverter? _converter;
            private WaveFormat? _converterFrom;
            /// <summary>
            /// Once set, writes are ignored; set by Close or by a failed conversion.
            /// </summary>
            private bool _closed;

            public int Count => Volatile.Read(ref _count);
            /// <summary>
            /// False until 1120 samples have gathered, and false again whenever the buffer drains
            /// empty; while false, ReadAndMix contributes nothing.
            /// </summary>
            public bool IsBuffered { get; private set; } = false;

            public CamBuffer(int capacity)
            {
                Buffer = new short[capacity];
            }

            /// <summary>
            /// Compares formats field by field rather than by reference, so an equal format
            /// arriving in a new event object does not rebuild the converter.
            /// </summary>
            private static bool SameFormat(WaveFormat a, WaveFormat b) =>
                a != null && b != null && a.SampleRate == b.SampleRate && a.Channels == b.Channels &&
                a.BitsPerSample == b.BitsPerSample && a.Encoding == b.Encoding;

            /// <summary>
            /// Writes captured audio into the buffer, converting it to the output
            /// format when the camera's microphone produces something else. Doing
            /// the conversion here, while this buffer still knows which device it
            /// belongs to, keeps a device that capture could not convert out of the
            /// mix without silencing everyone else's.
            /// </summary>
            public void Write(byte[] raw, int byteCount, WaveFormat format)
            {
                using var s = _sync.EnterScope();
                if (_closed) return;

                var dest = Statics.OutFormat;

                // Matching rate and channels with 16-bit non-float data are copied as 16-bit samples
                // without conversion.
                if (format.SampleRate == dest.SampleRate &&
                    format.Channels == dest.Channels &&
                    format.BitsPerSample == 16 &&
                    format.Encoding != WaveFormatEncoding.IeeeFloat)
                {
                    // The cast reinterprets the bytes in place; the length is rounded down to even
                    // so the cast sees whole samples.
                    WriteSamples(MemoryMarshal.Cast<byte, short>(raw.AsSpan(0, byteCount & ~1)));
                    return;
                }

                try
                {
                    // Other sample sizes and float data are brought to 16-bit PCM first, the only
                    // input the converter reads.
                    if (format.BitsPerSample != 16 || format.Encoding == WaveFormatEncoding.IeeeFloat)
                    {
                        var pcm16 = new RawSourceWaveStream(raw, 0, byteCount, format).ToSampleProvider().ToWaveProvider16();
                        // Sized for 16-bit output as frames times channels times 2 bytes. For
                        // example, 800 bytes of 32-bit float stereo (BlockAlign 8) make 100
                        // frames, which gives 400 bytes.
                        raw = new byte[byteCount / format.BlockAlign * format.Channels * 2];
                        byteCount = pcm16.Read(raw);
                        format = pcm16.WaveFormat;
                    }

                    if (_converter == null || !SameFormat(_converterFrom!, format))
                    {
                        _converter?.Close();
                        _converter = new WaveFormatConverter(format, dest);
                        _converterFrom = format;
                    }

                    // Process returns the number of bytes it put in OutputBuffer, which is read
                    // only up to that count.
                    int produced = _converter.Process(raw.AsSpan(0, byteCount));
                    WriteSamples(MemoryMarshal.Cast<byte, short>(_converter.OutputBuffer.AsSpan(0, produced & ~1)));
                }
                catch (Exception ex)
                {
                    // A failed conversion closes this buffer for good: later writes from this
                    // source are dropped while others keep mixing, and samples already stored can
                    // still be read out.
                    _closed = true;
                    Utilities.Logger.LogException(ex, "Mixer: cannot convert " + format + ", device left out of the mix");
                }
            }

            public void Close()
            {
                using var s = _sync.EnterScope();
                _closed = true;
                _converter?.Close();
                _converter = null;
            }

            /// <summary>
            /// When the ring is full, the oldest samples are overwritten, so a source that outpaces
            /// the mixer loses its oldest audio, never its newest.
            /// </summary>
            public void WriteSamples(ReadOnlySpan<short> samples)
            {
                using var s = _sync.EnterScope();

                // Example: with capacity 32000, a 40000-sample write keeps only its last 32000
                // samples.
                if (samples.Length > Buffer.Length)
                {
                    // Keep only the most recent samples.
                    samples = samples.Slice(samples.Length - Buffer.Length);
                }

                // If this write would exceed the buffer, drop the oldest samples first.
                int free = Buffer.Length - _count;
                // Example: with capacity 32000 holding 31500, a 1000-sample write has 500 free, so
                // the read index moves forward 500 to drop the oldest samples.
                if (samples.Length > free)
                {
                    int drop = samples.Length - free;
                    _readIndex = (_readIndex + drop) % Buffer.Length;
                    _count -= drop;
                }

                // Copy possibly wrapping
                int firstPart = Math.Min(samples.Length, Buffer.Length - _writeIndex);
                samples.Slice(0, firstPart).CopyTo(Buffer.AsSpan(_writeIndex));
                if (samples.Length > firstPart)
                {
                    samples.Slice(firstPart).CopyTo(Buffer.AsSpan(0));
                }

                _writeIndex = (_writeIndex + samples.Length) % Buffer.Length;
                _count += samples.Length;

                // Fixed 1120 (70ms) threshold at 16kHz. Arbitrary, but it buys the
                // mixer a little headroom against jittery input devices.
                if (IsBuffered == false && _count >= 1120)
                    IsBuffered = true;
            }

            /// <summary>
            /// Adds up to outputDestination.Length stored samples onto the block in place and
            /// consumes them, returning the count; when fewer are stored, the block's tail is left
            /// as it was.
            /// </summary>
            public int ReadAndMix(Span<short> outputDestination)
            {
                using var s = _sync.EnterScope();
                if (_count == 0)
                {
                    // Draining empty re-arms the threshold, so after an underrun the source stays
                    // silent until 1120 new samples gather, rather than playing small fragments.
                    IsBuffered = false;
                    return 0;
                }

                if (IsBuffered == false)
                    return 0;

                int samplesToProcess = Math.Min(outputDestination.Length, _count);
                int processed = 0;

                while (processed < samplesToProcess)
                {
                    // How many can we grab before the ring buffer wraps?
                    int part = Math.Min(samplesToProcess - processed, Buffer.Length - _readIndex);

                    for (int i = 0; i < part; i++)
                    {
                        int mixed = outputDestination[processed + i] + Buffer[_readIndex + i];
                        // The sum is taken in int and clamped, so two loud sources clip at the
                        // 16-bit limits instead of wrapping to the opposite sign.
                        outputDestination[processed + i] = (short)Math.Clamp(mixed, short.MinValue, short.MaxValue);
                    }

                    processed += part;
                    _readIndex = (_readIndex + part) % Buffer.Length;
                }

                _count -= samplesToProcess;
                return samplesToProcess;
            }
        }
    }
}
