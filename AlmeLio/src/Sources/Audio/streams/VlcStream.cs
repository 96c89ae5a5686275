using AlmeLio.Objects;
using AlmeLio.Utilities;
using LibVLCSharp.Shared;
using NAudio.Wave;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace AlmeLio.Sources.Audio.streams
{
    /// <summary>
    /// A microphone's source address (settings.sourcename, with the options of
    /// settings.vlcoptions) played by the VLC library from VLCHelper.VLCLocation, its audio taken
    /// as 16-bit PCM at the microphone's sample rate and channel count.
    /// </summary>
    public class VlcStream : IAudioSource
    {
        private static readonly object InitLock = new object();
        private static bool _coreInitialized;

        private readonly Microphone _microphone;
        private readonly object _lock = new object();
        private LibVLC _libVlc;
        private MediaPlayer _player;
        private byte[] _buffer = Array.Empty<byte>();
        private readonly DataAvailableEventArgs _args = new DataAvailableEventArgs();
        // Kept here so the garbage collector leaves the callbacks VLC holds.
        private readonly MediaPlayer.LibVLCAudioPlayCb _play;
        private readonly MediaPlayer.LibVLCAudioPauseCb _pause = (_, _) => { };
        private readonly MediaPlayer.LibVLCAudioResumeCb _resume = (_, _) => { };
        private readonly MediaPlayer.LibVLCAudioFlushCb _flush = (_, _) => { };
        private readonly MediaPlayer.LibVLCAudioDrainCb _drain = _ => { };

        public VlcStream(Microphone microphone)
        {
            _microphone = microphone;
            var s = microphone.MicrophoneObject.settings;
            RecordingFormat = new WaveFormat(s.samples > 0 ? s.samples : 16000, 16, s.channels > 0 ? s.channels : 1);
            _play = Play;
        }

        public event DataAvailableEventHandler AudioAvailable;
        public event AudioFinishedEventHandler AudioFinished;
        public event Statics.ErrorHandler ErrorHandler;

        public string Source => _microphone.MicrophoneObject.settings.sourcename;

        public WaveFormat RecordingFormat { get; }

        public bool IsAudio => true;

        public bool IsRunning
        {
            get
            {
                lock (_lock)
                    return _player != null;
            }
        }

        public void Start()
        {
            lock (_lock)
            {
                if (_player != null)
                    return;
                lock (InitLock)
                {
                    if (!_coreInitialized)
                    {
                        // The location names the library's folder or the library itself.
                        string location = VLCHelper.VLCLocation;
                        Core.Initialize(File.Exists(location) ? Path.GetDirectoryName(location) : location);
                        _coreInitialized = true;
                    }
                }
                _libVlc = new LibVLC("--no-video", "--quiet");
                var options = (_microphone.MicrophoneObject.settings.vlcoptions ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
                using var media = new Media(_libVlc, Source, FromType.FromLocation, options);
                _player = new MediaPlayer(media);
                _player.SetAudioFormat("S16N", (uint)RecordingFormat.SampleRate, (uint)RecordingFormat.Channels);
                _player.SetAudioCallbacks(_play, _pause, _resume, _flush, _drain);
                _player.EndReached += (_, _) => Finish(ReasonToFinishPlaying.EndOfStreamReached);
                _player.EncounteredError += (_, _) =>
                {
                    ErrorHandler?.Invoke("VLC could not play " + Source);
                    Finish(ReasonToFinishPlaying.DeviceLost);
                };
                if (!_player.Play())
                {
                    ErrorHandler?.Invoke("VLC could not start " + Source);
                    Finish(ReasonToFinishPlaying.DeviceLost);
                }
            }
        }

        private void Play(IntPtr data, IntPtr samples, uint count, long pts)
        {
            int bytes = (int)count * RecordingFormat.BlockAlign;
            if (bytes <= 0)
                return;
            if (_buffer.Length < bytes)
                _buffer = new byte[bytes];
            Marshal.Copy(samples, _buffer, 0, bytes);
            _args.SetData(_buffer, bytes, RecordingFormat);
            AudioAvailable?.Invoke(this, _args);
        }

        // VLC's events come on its own thread, which must not stop the player itself.
        private void Finish(ReasonToFinishPlaying reason)
        {
            Task.Run(() => Stop(reason));
        }

        public void Stop(ReasonToFinishPlaying res = ReasonToFinishPlaying.StoppedByUser)
        {
            lock (_lock)
            {
                if (_player == null)
                    return;
                try
                {
                    _player.Stop();
                    _player.Dispose();
                    _libVlc.Dispose();
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, _microphone, nameof(VlcStream));
                }
                _player = null;
                _libVlc = null;
            }
            AudioFinished?.Invoke(this, new PlayingFinishedEventArgs(res));
        }

        public void Restart()
        {
            Stop(ReasonToFinishPlaying.Restart);
        }

        public void Tick()
        {
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
