using NAudio.Wave;
using System.Linq;

namespace AlmeLio.Sources.Audio.streams
{
    /// <summary>
    /// A class for playing back from a NAudio sound source
    /// </summary>
    public class ExternalAudioStream : IAudioSource
    {
        #region Private fields

        private bool _listening;
        public readonly AlmeLio.Objects.Microphone Microphone;
        private BufferedWaveProvider _waveProvider = null;
        public BufferedWaveProvider WaveOutProvider { get; set; }
        private bool _running;
        private WaveFormat _inFormat;
        private bool _disposed;

        #endregion

        public bool IsAudio => true;

        public event DataAvailableEventHandler AudioAvailable;
        public event LevelChangedEventHandler LevelChanged;
        public event AudioFinishedEventHandler AudioFinished;
        public event Statics.ErrorHandler ErrorHandler;

        public virtual string Source => Microphone.ObjectName;


        public bool Listening
        {
            set {
				// Listening stays off until a recording format is known, because the output buffer
				// is built from that format.
				if (RecordingFormat == null)
				{
					// if we don't know the recording format, we can't process the data
					// so we can't listen
					_listening = false;
                    return;
                }

				// Every set throws away the current output provider, so turning listening on again
				// starts with an empty buffer.
				if (WaveOutProvider != null)
				{
					if (WaveOutProvider.BufferedBytes > 0)
						WaveOutProvider.ClearBuffer();
					WaveOutProvider = null;
				}

                if(value)
                {
                    // Holds 500 ms; when full, new audio is dropped so the writer never blocks.
                    WaveOutProvider = new BufferedWaveProvider(RecordingFormat, System.TimeSpan.FromMilliseconds(500))
                    {
                        DiscardOnBufferOverflow = true
                    };

                }
                _listening = value;
            }
            get
            {
                // This reads true only while the stream is running, even if listening was switched
                // on.
                if (IsRunning && _listening)
                {
                    return true;
                }
                return false;
            }
        }

        public bool IsRunning => _running;
        private ReasonToFinishPlaying _res = ReasonToFinishPlaying.StoppedByUser;

        public ExternalAudioStream(AlmeLio.Objects.Microphone source)
        {
            Microphone = source;
        }

        public void Start()
        {
            if(!IsRunning)
            {
                // raise event to high level instant
                Callbacks.StartDevice?.Invoke(this, System.EventArgs.Empty);
                _running = true; 
            }
        }

        public void PlayFinished(ReasonToFinishPlaying res)
        {
            _res = res;
            Cleanup();
        }

        public void Stop(ReasonToFinishPlaying res)
        {
            _res = res;
            // When running, finishing is left to the external stop handler; when already stopped,
            // AudioFinished is raised here straight away.
            if(IsRunning)
            {
                // raise event to high level instant
                Callbacks.StopDevice?.Invoke(this, new Callbacks.StopRequestEventArgs(res));
                _running = false;    
            }
            else
            {
                AudioFinished?.Invoke(this, new PlayingFinishedEventArgs(res));
            }
        }
        // external add frame
        public void AddFrame(byte[] data)
        {
            // Frames that arrive while the stream is stopped are dropped, not queued.
            if(_running)
            {
                AudioAvailable?.Invoke(this, new DataAvailableEventArgs(data, data.Length, RecordingFormat));    
            }
        }

        /// <summary>
        /// Called after each tick
        /// </summary>
        public void Tick()
        {
            Callbacks.Tick?.Invoke(this, System.EventArgs.Empty);
        }


        public void Restart()
        {
            Stop(ReasonToFinishPlaying.Restart);
        }

        private void Cleanup()
        {
            _running = false;

            if (_waveProvider != null && _waveProvider.BufferedBytes > 0)
                _waveProvider.ClearBuffer();
            _waveProvider = null;

            // The output provider is cleared but kept, so a listener holding it keeps the same
            // instance.
            if (WaveOutProvider != null && WaveOutProvider.BufferedBytes > 0)
                WaveOutProvider.ClearBuffer();

            AudioFinished?.Invoke(this, new PlayingFinishedEventArgs(_res));
        }


        public WaveFormat RecordingFormat => _inFormat; 

        public WaveFormat InFormat
        {
            get
            {
                return _inFormat;
            }
            set
            {
                // Setting the format also copies its sample rate and channel count into the
                // microphone settings.
                _inFormat = value;
                Microphone.MicrophoneObject.settings.samples = value.SampleRate;
                Microphone.MicrophoneObject.settings.channels = value.Channels;
            }
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Dispose implementation
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Only marks the object disposed; no resources are released here.
            if (_disposed)
                return;

            _disposed = true;
        }
    }
}
