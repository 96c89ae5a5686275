/*
 * Captures audio through WASAPI, either system playback via loopback when Source is "loopback" or
 * a capture device whose ID equals Source, and raises AudioAvailable with a copy of each recorded
 * buffer. Stop and Restart store a reason in _res before asking the capture to stop, and
 * WaveIn_RecordingStopped reads that field when it raises AudioFinished, so the reason must be
 * written first. Start disposes any earlier capture and builds a new one, so the source can be
 * started again after it stops.
 */
using AlmeLio.Sources;
using AlmeLio.Sources.Audio;
using AlmeLio.Statics;
using AlmeLio.Utilities;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.Linq;

namespace Agent.Sources.Audio.streams
{
    public class WasapiStream : IAudioSource
    {
        private string _source;
        private bool _isRunning = false;
        private WasapiCapture waveIn;
        /// <summary>
        /// Reason reported by AudioFinished; written by Stop and Restart, and replaced by
        /// DeviceLost when recording stops with an exception.
        /// </summary>
        private ReasonToFinishPlaying _res;
        private bool _disposed;

        public bool IsAudio { get => true; }
        public WaveFormat RecordingFormat { get; private set; }

        public virtual string Source { get => _source; set => _source = value; }
        public bool IsRunning => _isRunning;

        public event DataAvailableEventHandler AudioAvailable;
        public event AudioFinishedEventHandler AudioFinished;
        public event ErrorHandler ErrorHandler;

        public WasapiStream(string source)
        {
            _source = source;
        }

        public void Start()
        {
            if (!IsRunning)
            {
                try
                {
                    // Releases the capture left from an earlier run before a new one replaces it.
                    waveIn?.Dispose();
                    if (Source == "loopback")
                    {
                        waveIn = new WasapiLoopbackCapture();
                    }
                    else
                    {
                        var enumerator = new MMDeviceEnumerator();
                        var devices = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
                        // Falls back to the first active capture device when no ID matches Source;
                        // it is null only when no capture device is active.
                        MMDevice selectedDevice = devices.FirstOrDefault();

                        foreach (var device in devices)
                        {
                            if (device.ID == Source)
                            {
                                selectedDevice = device;
                                break;
                            }
                        }

                        if (selectedDevice == null)
                            return;

                        waveIn = new WasapiCapture(selectedDevice);
                    }

                    waveIn.RecordingStopped += WaveIn_RecordingStopped;
                    // Read before the DataAvailable handler is attached, because every event
                    // passes this format along.
                    RecordingFormat = waveIn.WaveFormat;
                    waveIn.DataAvailable += (s, a) =>
                        AudioAvailable?.Invoke(this, new DataAvailableEventArgs((byte[])a.Buffer.Clone(), a.BytesRecorded, RecordingFormat));

                    waveIn.StartRecording();
                    // Set only after StartRecording returns; if any step throws, the exception is
                    // logged and the source stays not running.
                    _isRunning = true;
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, null, "Start", false);
                }
            }
        }

        /// <summary>
        /// Runs on every stop, including Restart and device errors. A device error is passed to
        /// ErrorHandler and reported as DeviceLost; any other stop reports the reason stored last.
        /// </summary>
        private void WaveIn_RecordingStopped(object sender, StoppedEventArgs e)
        {
            _isRunning = false;
            if (e.Exception != null)
            {
                ErrorHandler?.Invoke(e.Exception.Message);
                _res = ReasonToFinishPlaying.DeviceLost;
            }
            AudioFinished?.Invoke(this, new PlayingFinishedEventArgs(_res));
        }

        public void Stop(ReasonToFinishPlaying res)
        {
            _res = res;
            // When nothing is recording, AudioFinished is raised here directly, so callers still
            // hear about the stop.
            if (IsRunning)
                waveIn?.StopRecording();
            else
                AudioFinished?.Invoke(this, new PlayingFinishedEventArgs(_res));
        }

        public void Restart()
        {
            // Restart only stops recording with the Restart reason; starting again is left to
            // whoever handles AudioFinished.
            if (!IsRunning)
                return;

            _res = ReasonToFinishPlaying.Restart;
            waveIn?.StopRecording();
        }

        public void Tick()
        {
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated Dispose calls return here, so the capture is disposed once.
            if (_disposed)
                return;

            if (disposing)
            {
                waveIn?.Dispose();
                waveIn = null;
            }

            _disposed = true;
        }
    }
}
