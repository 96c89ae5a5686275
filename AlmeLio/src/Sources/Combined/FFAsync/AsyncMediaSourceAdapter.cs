/*
 * Connects a camera or microphone to the video and audio source interfaces by driving a
 * DualStreamManager, which runs a primary SD stream and, for cameras recording the raw main
 * stream, a second HD stream. The constructors only store the control; InitForCamera or
 * InitForMicrophone must then build the configurations and the manager, or Start does nothing.
 * Start launches the manager under a shared cancellation token, and Stop aborts the manager and
 * cancels that token. Primary-stream state changes keep _isRunning in step and raise
 * PlayingFinished and AudioFinished with the matching reason. SD frames and audio are relayed as
 * events, HD frames go to the camera, and record requests pass straight to the manager.
 */
using AlmeLio.Objects;
using AlmeLio.Sources.Audio;
using AlmeLio.Sources.Video;
using AlmeLio.Talk;
using AlmeLio.Utilities;
using Emgu.CV;
using AlmeLio.Enums;
using NAudio.Wave;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace AlmeLio.Sources.Combined.FFAsync
{
    public class AsyncMediaSourceAdapter : IVideoSource, IAudioSource, IRawRecordSupport
    {
        private DualStreamManager _dualStreamManager;
        private StreamConfiguration _primaryConfig;

        /// <summary>
        /// Written by Start, Stop and the primary state callback and read by Tick; volatile makes
        /// each read see the latest write.
        /// </summary>
        private volatile bool _isRunning;
        /// <summary>
        /// Recreated by Start once cancelled. After Dispose clears it, Start becomes a no-op.
        /// </summary>
        private CancellationTokenSource _masterCts = new CancellationTokenSource();
        private IAgentControl _control;
        /// <summary>
        /// Reason reported when the primary stream next reaches Stopped; Stop sets it and Start
        /// resets it.
        /// </summary>
        private ReasonToFinishPlaying _reasonToFinish = ReasonToFinishPlaying.StoppedByUser;
        private Task _runTask = Task.CompletedTask;

        public DualStreamManager DualStreamManager => _dualStreamManager;


        public void ReinitSize()
        {
            _primaryConfig.SizeInited = false;
        }


        public WaveFormat RecordingFormat { get; private set; } = Statics.OutFormat;

        /// <summary>
        /// The result comes from the manager unchanged.
        /// </summary>
        public bool RequestRecord(EventHandler callback)
        {
            return _dualStreamManager.RequestRecord(callback);
        }

        public void CancelRecordRequest()
        {
            _dualStreamManager?.CancelRecordRequest();
        }

        public void EnsureHdStream()
        {
            _dualStreamManager?.EnsureHdStream();
        }

         private NewFrameEventArgs _sdFrameEventArgs = new NewFrameEventArgs();
        public event NewFrameEventHandler NewFrame;
        public event NewFrameEventHandler NewHDFrame;
        public event SourceFinishedEventHandler PlayingFinished;
        public event DataAvailableEventHandler AudioAvailable;
        public event AudioFinishedEventHandler AudioFinished;
        public event Statics.ErrorHandler ErrorHandler;

        public AsyncMediaSourceAdapter(Camera camera)
        {
            _control = camera;
        }

        /// <summary>
        /// Builds the SD configuration from the camera's substream settings. ThreadCount is clamped
        /// to 0–8 (12 becomes 8, −1 becomes 0). NoDecode is set when the decoder is NONE, and a
        /// decoder of CPU or NONE leaves GPU decoding off.
        /// </summary>
        public void InitForCamera()
        {
            var camera = _control as Camera;
            var primaryConfig = new StreamConfiguration()
            {
                Id = camera.ObjectID,
                Name = camera.ObjectName,
                Source = camera.CameraObject.settings.substream,
                SourceOverride = camera.CameraObject.settings.substreamoverride,
                Type = (DeviceTypesVideo)camera.CameraObject.settings.sourceindex,
                PreferTcp = camera.PreferTCP,
                AudioEnabled = !camera.CameraObject.settings.ignoreaudio,
                IsHDSource = false,
                NoDecode = camera.CameraObject.gpuNew.decoder == "NONE",
                GpuDecoderDevice = camera.CameraObject.gpuNew.decodeDevice,
                GpuDecoderName = camera.CameraObject.gpuNew.gpuDecoder,
                GpuDecodingEnabled = !"CPU,NONE".Contains(camera.CameraObject.gpuNew.decoder),
                PlaySpeed = 1.0,
                ThreadCount = Math.Min(8, Math.Max(0, camera.CameraObject.settings.threadcount)),
                Control = camera,
                LowDelay = camera.LowDelay,
                FFMPEGBuffer = camera.CameraObject.settings.ffmpegbuffer,
            };
            _primaryConfig = primaryConfig;

            StreamConfiguration hdConfig = null;
            // An HD stream is only considered when raw main-stream recording is requested and a
            // main stream is configured.
            if (camera.RecordOriginRequested == RecordingOrigin.RawMain && !string.IsNullOrEmpty(camera.CameraObject.settings.mainstream))
            {
                // ShallowCopy lets HD inherit every SD setting; only source, override and the HD
                // flag change.
                hdConfig = primaryConfig.ShallowCopy();
                hdConfig.Source = camera.CameraObject.settings.mainstream;
                hdConfig.SourceOverride = camera.CameraObject.settings.mainstreamoverride;
                hdConfig.IsHDSource = true;
                // When main and sub resolve to the same source and override, no second stream is
                // opened and the manager runs SD alone.
                if (hdConfig.Source == primaryConfig.Source &&
                  hdConfig.SourceOverride == primaryConfig.SourceOverride)
                {
                    hdConfig = null;
                }
            }
            var config = new DualStreamConfiguration()
            {
                Control = camera,
                SdStreamConfig = primaryConfig,
                HdStreamConfig = hdConfig
            };

            _dualStreamManager = new DualStreamManager(config);
            Init(config);
        }

        public AsyncMediaSourceAdapter(Microphone mic)
        {
            _control = mic;
          
        }

        /// <summary>
        /// Builds an audio-only configuration from the microphone's source settings, with no HD
        /// stream.
        /// </summary>
        public void InitForMicrophone()
        {
            var camera = _control as Microphone;
            DeviceTypesAudio audioType = (DeviceTypesAudio)camera.MicrophoneObject.settings.sourceindex;

            var primaryConfig = new StreamConfiguration()
            {
                Id = camera.ObjectID,
                Name = camera.ObjectName,
                Source = camera.MicrophoneObject.settings.sourcename,
                AudioType = audioType,
                PreferTcp = camera.PreferTCP,
                Control = camera,
                LowDelay = camera.LowDelay,
                PlaySpeed = 1.0,
            };
            _primaryConfig = primaryConfig;

            var config = new DualStreamConfiguration()
            {
                Control = camera,
                SdStreamConfig = primaryConfig,
                HdStreamConfig = null
            };

            _dualStreamManager = new DualStreamManager(config);
            Init(config);
        }

        /// <summary>
        /// The HD frame handler is attached only when an HD configuration exists.
        /// </summary>
        private void Init(DualStreamConfiguration config)
        {
            _dualStreamManager.SdFrameReady += OnSdFrameReady;
            _dualStreamManager.PrimaryStateChanged += OnPrimaryStateChanged;
            _dualStreamManager.AudioReady += OnControllerAudioReady;

            if (config.HdStreamConfig != null)
            {
                _dualStreamManager.HdFrameReady += OnHdFrameReady;
            }
        }

        /// <summary>
        /// Returns silently when not initialised, disposed or already running. _isRunning is set
        /// before StartAsync, so a repeated Start returns at once.
        /// </summary>
        public void Start()
        {
            if (_dualStreamManager == null || _isDisposed || _masterCts == null) return;
            if (_isRunning) return;
            
            _isRunning = true;
            _reasonToFinish = ReasonToFinishPlaying.StoppedByUser;

            // A token cancelled by Stop cannot be reused, so the next run gets a fresh one.
            if (_masterCts.IsCancellationRequested)
            {
                _masterCts = new CancellationTokenSource();
            }
            _runTask = _dualStreamManager.StartAsync(_masterCts.Token);
        }
        public string GPUSummary => _primaryConfig?.GPUSummary ?? "";

        /// <summary>
        /// Does not wait for the run to end; PlayingFinished arrives later through the Stopped
        /// state, carrying the reason stored here.
        /// </summary>
        public void Stop(ReasonToFinishPlaying res = ReasonToFinishPlaying.StoppedByUser)
        {
            if (!_isRunning) return;
            _isRunning = false;
            _reasonToFinish = res;

            // The shared token is cancelled here. A later Start replaces it with a fresh token.
            _dualStreamManager.Abort();
            _masterCts?.Cancel();
        }

        /// <summary>
        /// Only stops, with Restart as the reason later reported in PlayingFinished.
        /// </summary>
        public void Restart()
        {
            Stop(ReasonToFinishPlaying.Restart);
        }

        /// <summary>
        /// Forwards ticks to the manager only while running.
        /// </summary>
        public void Tick()
        {
            if (_isRunning)
            {
                _dualStreamManager?.Tick();
            }
        }

        private bool _isDisposed;
        /// <summary>
        /// Cancels the token, detaches every handler, disposes the manager and only then disposes
        /// the token source, so the manager is torn down before its token goes away.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;

            // Takes the token and clears the field in one step.
            var cts = Interlocked.Exchange(ref _masterCts, null);
            cts?.Cancel();

            if (_dualStreamManager != null)
            {
                _dualStreamManager.SdFrameReady -= OnSdFrameReady;
                _dualStreamManager.PrimaryStateChanged -= OnPrimaryStateChanged;
                _dualStreamManager.AudioReady -= OnControllerAudioReady;
                _dualStreamManager.HdFrameReady -= OnHdFrameReady;

                _dualStreamManager.Dispose();
            }

            cts?.Dispose();
            _converter?.Dispose();
        }

        #region IVideoSource/ISource Members

        public string Source => _primaryConfig.Source;
        public bool IsRunning => _isRunning;
        public bool IsRealFrame => true;
        /// <summary>
        /// Frame rate of the SD controller, or 0 when there is none.
        /// </summary>
        public int AdjustedFrameRate => _dualStreamManager?.SDController?.ActualFrameRate ?? 0;
        public bool IsAudio => _primaryConfig.AudioEnabled;

        #endregion

        /// <summary>
        /// Raised with the camera or microphone as the sender.
        /// </summary>
        private void OnSdFrameReady(int streamId, Mat frame)
        {
            _sdFrameEventArgs.SetData(frame);
            NewFrame?.Invoke(_control, _sdFrameEventArgs);
        }

        /// <summary>
        /// HD frames are not raised as NewHDFrame; they are handed to the camera's raw-frame path.
        /// </summary>
        private void OnHdFrameReady(int streamId, Mat frame)
        {
            (_control as Camera).RaiseNewRawFrame(frame);
        }

        private DataAvailableEventArgs _dataAvailableEventArgs = new DataAvailableEventArgs();
        private WaveFormatConverter _converter;

        private double lastPlaySpeed = 1;

        /// <summary>
        /// Forwards each decoded chunk to AudioAvailable tagged with RecordingFormat, reusing one
        /// args instance that SetData refills per chunk.
        /// </summary>
        private void OnControllerAudioReady(int streamId, ReadOnlySpan<byte> audioData)
        {
            double playSpeed = 1;
            if (playSpeed != 1)
            {
                if (_converter == null || playSpeed != lastPlaySpeed)
                {
                    var newFormat = new WaveFormat(Convert.ToInt32(RecordingFormat.SampleRate / playSpeed), RecordingFormat.Channels);
                    _converter = new WaveFormatConverter(RecordingFormat, newFormat);
                    lastPlaySpeed = playSpeed;
                }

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
        /// Streaming marks the source running. EOF, Stopped and Failed clear it, so a later Start
        /// can proceed, and each raises both finish events: EOF with EndOfStreamReached, Stopped
        /// with the reason stored by Stop, and Failed with SourceError.
        /// </summary>
        private void OnPrimaryStateChanged(int streamId, StreamState state, string message)
        {
            switch (state)
            {
                case StreamState.Streaming:     _isRunning = true; break;
                case StreamState.EOF:
                    _isRunning = false;
                    PlayingFinished?.Invoke(this, new PlayingFinishedEventArgs(ReasonToFinishPlaying.EndOfStreamReached));
                    AudioFinished?.Invoke(this, new PlayingFinishedEventArgs(ReasonToFinishPlaying.EndOfStreamReached));
                    break;
                case StreamState.Stopped:
                    _isRunning = false;
                    PlayingFinished?.Invoke(this, new PlayingFinishedEventArgs(_reasonToFinish));
                    AudioFinished?.Invoke(this, new PlayingFinishedEventArgs(_reasonToFinish));
                    break;
                case StreamState.Failed:
                    _isRunning = false;
                    PlayingFinished?.Invoke(this, new PlayingFinishedEventArgs(ReasonToFinishPlaying.SourceError));
                    AudioFinished?.Invoke(this, new PlayingFinishedEventArgs(ReasonToFinishPlaying.SourceError));
                    break;
            }
        }

        /// <summary>
        /// Requires InitForCamera or InitForMicrophone to have created the manager; the level is
        /// passed through unchanged.
        /// </summary>
        public void SetMotionLevel(int level)
        {
            _dualStreamManager.Level = level;
        }

        /// <summary>
        /// Same precondition as SetMotionLevel; sets the manager's audio level.
        /// </summary>
        public void SetAudioLevel(int level)
        {
            _dualStreamManager.AudioLevel = level;
        }
    }
}
