/*
 * Provides the shared lifecycle for talk targets. The constructor fixes the target format (8 kHz,
 * 16-bit mono unless one is given) and builds a converter when the source format differs. Start
 * runs the subclass's OnStart and then subscribes to the audio source, and each audio block goes
 * to OnAudioAvailable, which can use ResampleAudio. Dispose unsubscribes and runs OnStop once.
 * Start and Dispose are serialized by one lock, and an error while starting or handling audio
 * disposes the object.
 */
using AlmeLio.Objects;
using AlmeLio.Sources.Audio;
using AlmeLio.Utilities;
using NAudio.Wave;
using System;
using NAudio.Utils;
using System.Threading;

namespace AlmeLio.Talk
{
    internal abstract class TalkBase : ITalkTarget, IDisposable
    {
        protected readonly ITalkSource _audioSource;
        protected readonly Lock _lock = new Lock();
        protected WaveFormat _waveFormat;
        protected WaveFormatConverter _converter;
        private int _gain = 10;
        private bool _bTalking;
        private bool _disposed;
        protected bool IsDisposed => _disposed;

        public bool Connected => _bTalking;

        public event EventHandler<string> TalkError;

        protected void RaiseTalkError(string message)
        {
            TalkError?.Invoke(this, message);
        }
        protected TalkBase(ITalkSource audioSource, Camera cam, WaveFormat wf = null)
        {          
            _waveFormat = wf ?? new WaveFormat(8000, 16, 1);
            _audioSource = audioSource;
            // A talk gain of 10 counts as unchanged audio: ResampleAudio skips ApplyGain in that
            // case.
            _gain = cam != null ? cam.CameraObject.settings.talkgain : 10;

            if (!audioSource.RecordingFormat.Equals(_waveFormat))
                _converter = new WaveFormatConverter(audioSource.RecordingFormat, _waveFormat, cam);
        }

        public void Start()
        {
            lock (_lock)
            {
                if (_disposed)
                    throw new ObjectDisposedException(GetType().Name);

                if (_bTalking)
                    return;

                try
                {
                    // OnStart runs before subscribing and before _bTalking is set, so a failing
                    // OnStart leaves nothing subscribed and Dispose skips the unsubscribe.
                    OnStart();
                    _audioSource.AudioAvailable += AudioSourceDataAvailable;
                    _bTalking = true;
                }
                catch (Exception e)
                {
                    Logger.LogException(e, null, nameof(Start));
                    // Disposing on failure makes the object unusable; a later Start throws
                    // ObjectDisposedException.
                    Dispose();
                    throw;
                }
            }
        }

        protected abstract void OnStart();

        private void AudioSourceDataAvailable(object sender, DataAvailableEventArgs e)
        {
            try
            {
                OnAudioAvailable(e);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, null, nameof(AudioSourceDataAvailable));
                Dispose();
            }
        }

        protected abstract void OnAudioAvailable(DataAvailableEventArgs e);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            lock (_lock)
            {
                if (_disposed)
                    return;

                if (disposing)
                {
                    // Only unsubscribe when Start completed, since that is the only path that
                    // subscribed.
                    if (_bTalking)
                        _audioSource.AudioAvailable -= AudioSourceDataAvailable;

                    OnStop();

                    _converter?.Dispose();
                }

                _bTalking = false;
                _disposed = true;
            }
        }

        protected abstract void OnStop();

        public Span<byte> ResampleAudio(DataAvailableEventArgs e)
        {
            var audioData = new Span<byte>(e.RawData, 0, e.BytesRecorded);

            var convertedData = audioData;
            if (!_audioSource.RecordingFormat.Equals(_waveFormat))
            {
                int bytesProcessed = _converter.Process(audioData);
                // The result is a view over the converter's OutputBuffer, not a copy.
                convertedData = new Span<byte>(_converter.OutputBuffer, 0, bytesProcessed);
            }

            if (_gain != 10)
                Helper.ApplyGain(convertedData, _gain);

            return convertedData;
        }

        /// <summary>
        /// Ensures a byte[] buffer can accommodate the additional data, resizing if necessary.
        /// </summary>
        /// <param name="buffer">The buffer to check/resize.</param>
        /// <param name="currentLength">Current valid data length in the buffer.</param>
        /// <param name="appendLength">Number of bytes that will be appended.</param>
        protected static void EnsureBufferCapacity(ref byte[] buffer, int currentLength, int appendLength)
        {
            if (currentLength < 0 || appendLength < 0)
                throw new ArgumentOutOfRangeException("Buffer lengths must be non-negative");

            // checked throws OverflowException instead of wrapping when the sum exceeds
            // int.MaxValue.
            int requiredLength = checked(currentLength + appendLength);
            if (requiredLength <= buffer.Length)
                return;

            // Growth at least doubles. With a 100-byte buffer, 80 bytes used and 50 to append, 130
            // bytes are needed and the buffer becomes Math.Max(130, 200) = 200 bytes. Array.Resize
            // keeps the existing contents.
            Array.Resize(ref buffer, Math.Max(requiredLength, buffer.Length * 2));
        }
    }
}
