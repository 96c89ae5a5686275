using AlmeLio.Objects;
using NAudio.Wave;

namespace AlmeLio.Sources.Audio.streams
{
    /// <summary>
    /// The audio of another microphone (the master): Start attaches to the master's source and
    /// passes its audio on. When the master's source finishes, the clone finishes as lost, so it
    /// reconnects (attaches again) once the master runs again.
    /// </summary>
    public class CloneStream : IAudioSource
    {
        private readonly Microphone _master;
        private IAudioSource _attached;
        private readonly object _lock = new object();

        public CloneStream(Microphone master)
        {
            _master = master;
        }

        public event DataAvailableEventHandler AudioAvailable;
        public event AudioFinishedEventHandler AudioFinished;
        public event Statics.ErrorHandler ErrorHandler;

        public string Source => _master.ObjectName;

        public WaveFormat RecordingFormat => (_attached ?? _master.Source)?.RecordingFormat;

        public bool IsAudio => true;

        public bool IsRunning => _attached != null;

        public void Start()
        {
            lock (_lock)
            {
                Detach();
                var source = _master.Source;
                if (source == null || !source.IsRunning)
                {
                    ErrorHandler?.Invoke("The microphone this one clones (" + _master.ObjectName + ") is not running");
                    AudioFinished?.Invoke(this, new PlayingFinishedEventArgs(ReasonToFinishPlaying.DeviceLost));
                    return;
                }
                _attached = source;
                source.AudioAvailable += MasterAudioAvailable;
                source.AudioFinished += MasterAudioFinished;
            }
        }

        public void Stop(ReasonToFinishPlaying res = ReasonToFinishPlaying.StoppedByUser)
        {
            lock (_lock)
            {
                if (_attached == null)
                    return;
                Detach();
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

        private void MasterAudioAvailable(object sender, DataAvailableEventArgs e)
        {
            AudioAvailable?.Invoke(this, e);
        }

        private void MasterAudioFinished(object sender, PlayingFinishedEventArgs e)
        {
            Stop(e.ReasonToFinishPlaying == ReasonToFinishPlaying.Restart ? ReasonToFinishPlaying.Restart : ReasonToFinishPlaying.DeviceLost);
        }

        private void Detach()
        {
            if (_attached == null)
                return;
            _attached.AudioAvailable -= MasterAudioAvailable;
            _attached.AudioFinished -= MasterAudioFinished;
            _attached = null;
        }

        public void Dispose()
        {
            lock (_lock)
                Detach();
        }
    }
}
