/*
 * Plays back a recorded AgentFile by driving a StreamController and re-raising its decoded frames,
 * audio chunks, time updates and end-of-play notices as this adapter's own events. A constructor
 * builds the StreamConfiguration, optionally fills it from a file and picks a start offset, then
 * creates the controller and subscribes to it through Init. Start launches the controller's run
 * task under a fresh cancellation token, and StopAsync cancels that token and awaits the task.
 * Start refuses to run while an earlier token is still held, so PlayFile always stops first,
 * reloads the file settings and then starts again. The reason recorded by StopAsync is the one the
 * Stopped state later reports through PlayingFinished and AudioFinished.
 */
using AlmeLio.Objects;
using AlmeLio.Sources.Audio;
using AlmeLio.SQL;
using AlmeLio.Talk;
using AlmeLio.Utilities;
using Emgu.CV;
using Emgu.CV.Structure;
using AlmeLio.Enums;
using NAudio.Wave;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace AlmeLio.Sources.Combined.FFAsync
{
    public class AsyncFileSourceAdapter : IAsyncDisposable
    {
        /// <summary>
        /// The controller decodes and paces the file; this adapter configures it and relays its
        /// events.
        /// </summary>
        private StreamController _streamController;
        private StreamConfiguration _streamConfig;

        /// <summary>
        /// Non-null exactly while a run is active: Start sets it and StopAsync clears it, both
        /// under _lifecycleLock.
        /// </summary>
        private CancellationTokenSource _masterCts;
        private readonly Lock _lifecycleLock = new();
        /// <summary>
        /// Holds the controller's running loop so StopAsync can await its end.
        /// </summary>
        private Task _runTask = Task.CompletedTask;
        /// <summary>
        /// Read by OnControllerStateChanged when the controller reports Stopped. StopAsync writes
        /// it before cancelling, so the reported reason matches the stop that caused it.
        /// </summary>
        private ReasonToFinishPlaying _reasonToFinish = ReasonToFinishPlaying.StoppedByUser;

        public StreamController StreamManager => _streamController;
        public WaveFormat RecordingFormat { get; private set; } = Statics.OutFormat;
        public event NewFrameEventHandler NewFrame;
        public event SourceFinishedEventHandler PlayingFinished;
        public event DataAvailableEventHandler AudioAvailable;
        public event AudioFinishedEventHandler AudioFinished;
        public event Action<long> TimeUpdate;
        public event Statics.ErrorHandler ErrorHandler;
        public event NewPacketEventHandler NewPacket;
        public event EventHandler RecordRequestCallback;
        /// <summary>
        /// One args object is reused for every frame; SetData refills it on each callback.
        /// </summary>
        private NewFrameEventArgs _frameEventArgs = new NewFrameEventArgs();

        public IAgentControl AgentControl;
        public DateTime StartTimeUTC => _streamConfig.TimeStart;
        public DateTime EndTimeUTC => StartTimeUTC + TimeSpan.FromSeconds(_streamConfig.DurationSeconds);
        public bool IsRunning => _streamController?.IsRunning ?? false;

        /// <summary>
        /// Reads as Size.Empty and ignores writes when there is no configuration.
        /// </summary>
        public Size FitSize
        {
            get => _streamConfig?.FitSize ?? Size.Empty;
            set
            {
                if (_streamConfig != null)
                {
                    _streamConfig.FitSize = value;
                }
            }
        }

        /// <summary>
        /// Speed the current _converter was built for; a different PlaySpeed makes the audio
        /// handler build a new converter.
        /// </summary>
        private double lastPlaySpeed = 1;

        /// <summary>
        /// Builds a configuration with no file loaded: seek 0, one decoder thread and FitSize as
        /// given. The controller is created and subscribed but not started; a file is supplied
        /// later through PlayFile.
        /// </summary>
        public AsyncFileSourceAdapter(IAgentControl io, Size fitSize, Bgr backgroundColor)
        {
            AgentControl = io;

            _streamConfig = new StreamConfiguration()
            {
                GpuDecoderDevice = Statics.GetPlatformDefaultDevice(),
                GpuDecodingEnabled = Statics.Conf.UseGPU,
                GpuDecoderName = Statics.GetPlatformDefaultDecoder(),
                AudioEnabled = true,
                Type = DeviceTypesVideo.File,
                IsPlayback = true,
                ThreadCount = 1,
                Control = io,
                FitSize = fitSize
            };
            _streamConfig.SeekTargetMS = 0;
            _streamController = new StreamController(_streamConfig);

            Init();
        }

        /// <summary>
        /// Builds the configuration for af and the start offset. FitSize is kept only when
        /// ResizeFilePlayback is on, otherwise Size.Empty.
        /// </summary>
        public AsyncFileSourceAdapter(IAgentControl io, AgentFile af, Size fitSize, Bgr backgroundColor, int offsetTimeMS)
        {
            AgentControl = io;

            _streamConfig = new StreamConfiguration()
            {
                GpuDecoderDevice = Statics.GetPlatformDefaultDevice(),
                GpuDecodingEnabled = Statics.Conf.UseGPU,
                GpuDecoderName = Statics.GetPlatformDefaultDecoder(),
                AudioEnabled = true,
                Type = DeviceTypesVideo.File,
                IsPlayback = true,
                Control = io,
                FitSize = Statics.Conf.ResizeFilePlayback ? fitSize : Size.Empty,
            };
            
            // InitFile resets SeekTargetMS to 0, so the caller's offset must be applied after it.
            if (af != null)
            {
                InitFile(af);
            }

            _streamConfig.SeekTargetMS = offsetTimeMS;

            // Skipping to content only happens when the caller gave no offset and a file exists.
            if (Statics.Conf.SkipToContent && offsetTimeMS == 0 && af != null)
            {
                try
                {
                    // Seconds to skip = the fraction returned by FirstMotionPercent times the file
                    // duration; with a 60 s file and 0.3 this is 18.
                    var skipTime = Helper.FirstMotionPercent(af.GetAlertData(), Convert.ToInt32(af.TriggerLevel)) * af.DurationSeconds;
                    // Clamped to [0, duration − 5] and cast to long before scaling, so fractional
                    // seconds are dropped: 18.7 s gives 18000 ms, 0.95 of a 60 s file (57 s) is
                    // capped to 55000 ms, and files under 5 s start at 0.
                    _streamConfig.SeekTargetMS = (long)Math.Max(0, Math.Min(af.DurationSeconds - 5, skipTime)) * 1000;
                }
                catch (Exception ex)
                {
                    // Any failure while computing the skip falls back to playing from the start.
                    Logger.LogException(ex);
                    _streamConfig.SeekTargetMS = 0;
                }
            }
            // The controller is created only after the start offset is settled.
            _streamController = new StreamController(_streamConfig);
            Init();
        }

        /// <summary>
        /// Copies the file's identity, resolved path, start time, duration and extension into the
        /// shared configuration and resets the seek target, so callers set SeekTargetMS afterwards.
        /// </summary>
        private void InitFile(AgentFile af)
        {
            _af = af;

            _streamConfig.SeekTargetMS = 0;
            _streamConfig.IsTimelapse = _af.IsTimelapse;

            _streamConfig.Id = _af.ID;
            _streamConfig.Name = _af.Name;
            // Surrounding double quotes are stripped so FileInfo and the decoder get a bare path.
            _streamConfig.Source = Helper.GetFilePath(_streamConfig.Control, af).Trim('\"');
            var f = new FileInfo(_streamConfig.Source);
            // AF returns _af, assigned just above, so this is the file passed in.
            _streamConfig.TimeStart = new DateTime(AF.CreatedDateTicksUTC, DateTimeKind.Utc);
            _streamConfig.DurationSeconds = AF.DurationSeconds;
            _streamConfig.Ext = f.Extension;

            // For files owned by a camera, .mkv sources are flagged as raw recordings and the
            // camera's playback-transform setting is copied.
            if (_streamConfig.Control is Camera cam)
            {
                _streamConfig.IsRawRecording = _streamConfig.Source.EndsWith(".mkv");
                _streamConfig.ApplyTransformsToPlayback = cam.CameraObject.recorder.applyTransformsToPlayback;
            }
        }

        /// <summary>
        /// Waits for any current run to finish before reloading, because Start throws while the
        /// previous token is still held.
        /// </summary>
        public async Task PlayFile(AgentFile af, int seekMS)
        {
            await StopAsync(ReasonToFinishPlaying.StoppedByUser).ConfigureAwait(false);

            InitFile(af);

            // Offsets under one second start from the beginning: 800 becomes 0, 1500 stays 1500.
            if (seekMS < 1000)
                seekMS = 0;

            _streamConfig.SeekTargetMS = seekMS;
            Start();
        }

        public double PlaySpeed
        {
            get => _streamController.PlaySpeed;
            set => _streamController.PlaySpeed = value;
        }

        public void Seek(int timeSeconds)
        {
            _streamController.Seek(timeSeconds);
        }

        public void StepBackward()
        {
            _streamController.StepBackward();
        }

        public void StepForward()
        {
            _streamController.StepForward();
        }

        /// <summary>
        /// Clears SizeInited on the shared configuration so the output size is worked out again.
        /// </summary>
        public void ReinitSize()
        {
            _streamConfig.SizeInited = false;
        }

        /// <summary>
        /// Reads the field once, so the check and the call use the same controller; returns false
        /// without calling back when nothing is running.
        /// </summary>
        public bool RequestNativeFrame(Action<Mat> callback, DateTime? stampTimeLocal = null)
        {
            var controller = _streamController;
            if (controller == null || !controller.IsRunning)
                return false;
            controller.RequestNativeFrame(callback, stampTimeLocal);
            return true;
        }

        /// <summary>
        /// Wires controller events to this adapter's relays; DisposeAsync removes the same four
        /// handlers.
        /// </summary>
        private void Init()
        {
            _streamController.FrameReady += OnControllerFrameReady;
            _streamController.AudioReady += OnControllerAudioReady;
            _streamController.StateChanged += OnControllerStateChanged;
            _streamController.TimeUpdate += _streamController_TimeUpdate;
        }

        /// <summary>
        /// Drops the stream id and passes only the time value on.
        /// </summary>
        private void _streamController_TimeUpdate(int arg1, long time)
        {
            TimeUpdate?.Invoke(time);
        }

        public void Play()
        {
            _streamController.Paused = false;
        }

        public bool Paused => _streamController.Paused;

        public void Pause()
        {
            _streamController.Paused = true;
        }

        public AgentFile AF => _af;

        /// <summary>
        /// Throws ApplicationException if the previous run was not stopped. Resetting the reason
        /// keeps an earlier stop's reason from being reported for this run.
        /// </summary>
        public void Start()
        {
            using (_lifecycleLock.EnterScope())
            {
                if (_masterCts != null)
                    throw new ApplicationException("File source not stopped");
                _masterCts = new CancellationTokenSource();
                _reasonToFinish = ReasonToFinishPlaying.StoppedByUser;
                _runTask = _streamController.StartAsync(_masterCts.Token);
            }
        }

        /// <summary>
        /// Swaps out the token and run task under the lock, then cancels and awaits outside it.
        /// When nothing is running it only records the reason; a concurrent second call finds the
        /// token already cleared and returns without waiting.
        /// </summary>
        public async Task StopAsync(ReasonToFinishPlaying res = ReasonToFinishPlaying.StoppedByUser)
        {
            CancellationTokenSource cts;
            Task runTask;
            using (_lifecycleLock.EnterScope())
            {
                _reasonToFinish = res;
                cts = _masterCts;
                runTask = _runTask;
                _masterCts = null;
            }

            if (cts != null)
            {
                cts.Cancel();
                await runTask.ConfigureAwait(false);
                // The token source is disposed only after the run task has finished.
                cts.Dispose();
            }
        }

        public void Tick()
        {
        }

        /// <summary>
        /// Handlers are detached before stopping, so the Stopped state produced by this stop
        /// reaches no subscriber; the audio converter, if one was built, is then released.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (_streamController != null)
            {
                _streamController.FrameReady -= OnControllerFrameReady;
                _streamController.AudioReady -= OnControllerAudioReady;
                _streamController.StateChanged -= OnControllerStateChanged;
                _streamController.TimeUpdate -= _streamController_TimeUpdate;
            }
            await StopAsync(ReasonToFinishPlaying.StoppedByUser).ConfigureAwait(false);

            
            _converter?.Dispose();
        }

        #region IVideoSource /ISource interface
        /// <summary>
        /// Reports the loaded file's Filename, not the resolved path held in the configuration.
        /// </summary>
        public string Source => _af.Filename;
        public bool IsRealFrame => true;
        /// <summary>
        /// 0 when there is no controller.
        /// </summary>
        public int AdjustedFrameRate => _streamController?.ActualFrameRate ?? 0;
        public bool IsAudio => false;


        public bool NeedsHEVCFix { get; set; }
        #endregion

        #region Event Handler

        /// <summary>
        /// Raised with AgentControl as the sender, not this adapter.
        /// </summary>
        private void OnControllerFrameReady(int streamId, Mat frame)
        {
            _frameEventArgs.SetData(frame);
            NewFrame?.Invoke(AgentControl, _frameEventArgs);
        }

        private WaveFormatConverter _converter;
        private AgentFile _af;

        private DataAvailableEventArgs _dataAvailableEventArgs = new DataAvailableEventArgs();
        /// <summary>
        /// At PlaySpeed 1 chunks pass through unchanged. Otherwise they are resampled to SampleRate
        /// / PlaySpeed but still tagged with RecordingFormat; for example at 16000 Hz and speed 2
        /// the target is 8000 Hz, about half the samples, so played at 16000 Hz the audio runs
        /// twice as fast.
        /// </summary>
        private void OnControllerAudioReady(int streamId, ReadOnlySpan<byte> audioData)
        {
            if (PlaySpeed != 1)
            {
                if (_converter == null || PlaySpeed != lastPlaySpeed)
                {
                    var newFormat = new WaveFormat(Convert.ToInt32(RecordingFormat.SampleRate / PlaySpeed), RecordingFormat.Channels);
                    _converter = new WaveFormatConverter(RecordingFormat, newFormat);
                    lastPlaySpeed = PlaySpeed;
                }

                // Process returns how many bytes of OutputBuffer are valid; only that many are
                // forwarded.
                var count = _converter.Process(audioData);
                var outputSpan = (ReadOnlySpan<byte>)_converter.OutputBuffer.AsSpan(0, count);

                _dataAvailableEventArgs.SetData(outputSpan, RecordingFormat);
                AudioAvailable?.Invoke(this, _dataAvailableEventArgs);
            }
            else
            {
                _dataAvailableEventArgs.SetData(audioData, RecordingFormat);
                AudioAvailable?.Invoke(this, _dataAvailableEventArgs);
            }
        }

        /// <summary>
        /// EOF is folded into Stopped with EndOfStreamReached, so both raise the same pair of
        /// events. Failed always reports SourceError, and other states raise nothing. The EOF
        /// reason persists until the next Start or StopAsync overwrites it.
        /// </summary>
        private void OnControllerStateChanged(int id, StreamState state, string message)
        {
            if (state == StreamState.EOF)
            {
                state = StreamState.Stopped;
                _reasonToFinish = ReasonToFinishPlaying.EndOfStreamReached;
            }

            switch (state)
            {
                case StreamState.Stopped:
                    PlayingFinished?.Invoke(this, new PlayingFinishedEventArgs(_reasonToFinish));
                    AudioFinished?.Invoke(this, new PlayingFinishedEventArgs(_reasonToFinish));
                    break;
                case StreamState.Failed:
                    PlayingFinished?.Invoke(this, new PlayingFinishedEventArgs(ReasonToFinishPlaying.SourceError));
                    AudioFinished?.Invoke(this, new PlayingFinishedEventArgs(ReasonToFinishPlaying.SourceError));
                    break;
            }
        }
        #endregion
    }
    
}
