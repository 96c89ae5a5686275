using AlmeLio.Talk;
using NAudio.Wave;
using System;

namespace AlmeLio.Sources.Audio.streams
{
    /// <summary>
    /// Audio pushed in from outside (a browser's talk channel) through AddSamples, passed on to
    /// AudioAvailable in packets of PacketSize bytes of RecordingFormat.
    /// </summary>
    public class AudioInStream : ITalkSource
    {
        private readonly Lock _lock = new();
        private readonly DataAvailableEventArgs _dataAvailableEventArgs = new();
        private byte[] _buffer = [];
        private int _buffered;
        private bool _disposed;

        public event DataAvailableEventHandler AudioAvailable;

        public WaveFormat RecordingFormat { get; set; }

        /// <summary>
        /// Bytes per raised packet; zero or less passes every block on as it comes.
        /// </summary>
        public int PacketSize { get; set; }

        public BufferedWaveProvider WaveOutProvider { get; set; }

        public bool Listening { get; set; }

        public string Source => "Audio in";

        public bool IsAudio => true;

        public bool IsRunning => !_disposed;

        public void Start()
        {
        }

        public void Stop(ReasonToFinishPlaying res = ReasonToFinishPlaying.StoppedByUser)
        {
            using (_lock.EnterScope())
            {
                _buffered = 0;
            }
        }

        public void Restart()
        {
            Stop(ReasonToFinishPlaying.Restart);
        }

        public void AddSamples(ReadOnlySpan<byte> data)
        {
            using (_lock.EnterScope())
            {
                if (_disposed || data.IsEmpty)
                    return;

                if (PacketSize <= 0)
                {
                    Raise(data);
                    return;
                }

                if (_buffer.Length < _buffered + data.Length)
                    Array.Resize(ref _buffer, Math.Max(_buffered + data.Length, PacketSize * 2));
                data.CopyTo(_buffer.AsSpan(_buffered));
                _buffered += data.Length;

                int offset = 0;
                while (_buffered - offset >= PacketSize)
                {
                    Raise(_buffer.AsSpan(offset, PacketSize));
                    offset += PacketSize;
                }
                if (offset > 0)
                {
                    _buffer.AsSpan(offset, _buffered - offset).CopyTo(_buffer);
                    _buffered -= offset;
                }
            }
        }

        private void Raise(ReadOnlySpan<byte> packet)
        {
            WaveOutProvider?.AddSamples(packet.ToArray(), 0, packet.Length);
            _dataAvailableEventArgs.SetData(packet, RecordingFormat);
            AudioAvailable?.Invoke(this, _dataAvailableEventArgs);
        }

        public void Dispose()
        {
            using (_lock.EnterScope())
            {
                _disposed = true;
                _buffered = 0;
                AudioAvailable = null;
            }
        }
    }
}
