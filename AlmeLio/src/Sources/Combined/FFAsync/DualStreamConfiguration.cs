using AlmeLio.Objects;
using AlmeLio.Utilities;
using Emgu.CV;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace AlmeLio.Sources.Combined.FFAsync
{
    /// <summary>
    /// Holds the control plus the SD and HD stream configs; Camera is null when the control is not
    /// a Camera.
    /// </summary>
    public class DualStreamConfiguration
    {
        public IAgentControl Control { get; set; }
        public Camera Camera
        {
            get
            {
                return Control as Camera;
            }
        }
        public StreamConfiguration SdStreamConfig { get; set; }
        public StreamConfiguration HdStreamConfig { get; set; }
    }

    /// <summary>
    /// Runs the SD stream as the primary one; if it stops or fails the whole manager shuts down,
    /// while HD either runs always or connects on demand.
    /// </summary>
    public class DualStreamManager : IDisposable
    {
        private readonly DualStreamConfiguration _config;
        private StreamController _sdController;
        private StreamController _hdController;
        private CancellationTokenSource _cts;

        public StreamState SdStreamState { get; private set; }
        public StreamState HdStreamState { get; private set; }

        public StreamController SDController { get { return _sdController; } }
        public StreamController HDController { get { return _hdController; } }

        public event Action<int, Mat> SdFrameReady;
        public event Action<int, Mat> HdFrameReady;
        public event Action<int, ReadOnlySpan<byte>> AudioReady;
        public event Action<int, StreamState, string> PrimaryStateChanged;

        //- On-demand HD stream -
        // Connection is tied to need (active overlay subscribers, an active or pending
        // recording) - the SD stream stays up while the HD stream connects only when
        // frames are wanted.
        private const int HdIdleDisconnectSeconds = 30;
        /// <summary>
        /// A pending recording waits this long for the HD stream before moving to the SD stream.
        /// </summary>
        private const int HdRecordConnectFallbackSeconds = 20;
        private readonly Lock _hdGate = new Lock();
        private CancellationTokenSource _hdCts;
        private CancellationToken _startToken = CancellationToken.None;
        private Task _sdRunTask = Task.CompletedTask;
        private Task _hdRunTask = Task.CompletedTask;
        /// <summary>
        /// Stopwatch timestamp when HD became unneeded; 0 means not idling.
        /// </summary>
        private long _hdIdleSince;
        /// <summary>
        /// Stopwatch timestamp when a record request was latched on a not-yet-streaming HD stream;
        /// 0 means none.
        /// </summary>
        private long _hdRecordPendingSince;

        private bool HdOnDemand
        {
            get { return _config.Camera?.CameraObject.settings.hdondemand ?? false; }
        }
        //-------------------------------------
        public DualStreamManager(DualStreamConfiguration config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        /// <summary>
        /// One-shot; a second call throws. The linked token is kept so on-demand HD starts share
        /// its cancellation.
        /// </summary>
        public async Task StartAsync(CancellationToken externalToken)
        {
            if (_cts != null)
                throw new ApplicationException("Do not reuse the stream manager");
            var cts = CancellationTokenSource.CreateLinkedTokenSource(externalToken);
            var token = cts.Token;
            _cts = cts;
            _startToken = token;

            //want to ensure ASC profile is selected before starting stream
            if (_config.SdStreamConfig != null)
            {
                if (_config.SdStreamConfig.Control is Camera cam)
                {
                    // For cameras with source index 9 the ONVIF profile is selected before any
                    // stream opens; failure marks SD failed and startup stops.
                    if (cam.CameraObject.settings.sourceindex == 9)
                    {
                        try
                        {
                            int pindex = 0;
                            int.TryParse(cam.CameraObject.settings.substream, out pindex);
                            bool rok = false;
                            if (cam.OnvifDevice != null)
                                rok = await cam.OnvifDevice.SelectProfile(pindex, cam.CameraObject.settings.onvif.forcereload).ConfigureAwait(false);
                            if (!rok)
                            {
                                OnPrimaryStateChanged(_config.SdStreamConfig.Id, StreamState.Failed, "Couldn't get ONVIF device");
                                return;
                            }
                            //- With fewer than two media profiles there is no separate HD
                            // stream - the HD stream is dropped and recording uses the
                            // live stream.
                            else if (cam.OnvifDevice.LoadedProfiles.Count < 2)
                            {
                                if (_config.HdStreamConfig != null && cam.OnvifDevice.Initialized)
                                    Logger.LogWarning("Camera reports a single ONVIF media profile - recording will use the live stream", cam);
                                _config.HdStreamConfig = null;
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.LogException(e, cam);
                            OnPrimaryStateChanged(_config.SdStreamConfig.Id, StreamState.Failed, "Couldn't select ONVIF device");
                            return;
                        }
                    }
                }
            }
            //-----

            if (_isDisposed || token.IsCancellationRequested)
            {
                cts.Cancel();
                if (!_isDisposed && _config.SdStreamConfig != null)
                {
                    OnPrimaryStateChanged(_config.SdStreamConfig.Id, StreamState.Stopped, "Cancelled during startup");
                }
                return;
            }

            if (_config.SdStreamConfig != null)
            {
                // SD never reconnects by itself; its Stopped/Failed state cancels the manager
                // instead.
                _config.SdStreamConfig.AutoReconnect = false;
                _sdController = new StreamController(_config.SdStreamConfig);
                _sdController.StateChanged += OnPrimaryStateChanged;
                _sdController.FrameReady += (id, mat) => SdFrameReady?.Invoke(id, mat);
                _sdController.AudioReady += (id, data) => AudioReady?.Invoke(id, data);
                _sdRunTask = _sdController.StartAsync(token); // fire and forget
            }
            // Always-on HD only when not on demand; it reconnects by itself.
            if (_config.HdStreamConfig != null && !HdOnDemand)
            {
                _config.HdStreamConfig.AutoReconnect = true;
                _hdController = new StreamController(_config.HdStreamConfig);
                _hdController.StateChanged += OnHdStateChanged;
                _hdController.FrameReady += (id, mat) => HdFrameReady?.Invoke(id, mat);
                _hdRunTask = _hdController.StartAsync(token); // fire and forget
            }
        }

        //-- On-demand HD stream -

        /// <summary>
        /// Connects the HD stream when one is needed but the stream is currently down.
        /// A no-op whenever the stream is already connecting or running.
        /// </summary>
        public void EnsureHdStream()
        {
            if (!HdOnDemand || _isDisposed || _config.HdStreamConfig == null)
                return;
            using (_hdGate.EnterScope())
            {
                // A request while idling resets the idle timer.
                _hdIdleSince = 0;
                // Only starts HD when SD is up, since SD going down ends the manager.
                if (_hdController == null || !_hdController.IsRunning)
                {
                    // No point connecting it if the SD stream is already gone.
                    if (_sdController?.IsRunning == true)
                        StartHdLocked();
                }
            }
        }

        /// <summary>
        /// Drives HD connection liveness. A recording or a pending recording request
        /// holds the HD stream, with a fallback to the live stream when the HD one does
        /// not connect in time. Otherwise the stream lingers briefly while overlay
        /// subscribers keep coming and disconnects once idle.
        /// </summary>
        public void Tick()
        {
            if (!HdOnDemand || _isDisposed || _config.HdStreamConfig == null)
                return;
            var cam = _config.Camera;
            if (cam == null)
                return;
            using (_hdGate.EnterScope())
            {
                var hd = _hdController;
                // A latched callback on the HD controller means a recording is still waiting for
                // its first HD frame.
                bool recordPending = hd?.RecordRequestCallback != null;
                if (!recordPending)
                    _hdRecordPendingSince = 0;

                if (recordPending || cam.Recording || cam.HasHDFrameSubscribers())
                {
                    _hdIdleSince = 0;
                    if (hd == null || !hd.IsRunning)
                    {
                        if (_sdController?.IsRunning == true)
                            StartHdLocked();
                    }

                    // The HD stream never connected while a recording was pending - satisfy
                    // the request from the live stream instead of waiting forever.
                    hd = _hdController;
                    // Fallback needs a recorded pending time; requests latched while HD was
                    // already streaming carry 0 and never fall back here.
                    if (hd != null && recordPending &&
                        HdStreamState != StreamState.Streaming &&
                        _hdRecordPendingSince != 0 &&
                        Stopwatch.GetTimestamp() - _hdRecordPendingSince > Stopwatch.Frequency * HdRecordConnectFallbackSeconds)
                    {
                        // Exchange takes the callback atomically so a stream thread cannot consume
                        // it at the same moment.
                        var pending = Interlocked.Exchange(ref hd.RecordRequestCallback, null);
                        _hdRecordPendingSince = 0;
                        if (pending != null && _sdController?.IsRunning == true)
                        {
                            Logger.LogWarning("HD stream unavailable for recording - falling back to the live stream", _config.Control);
                            _sdController.RecordRequestCallback = pending;
                        }
                    }
                }
                else if (hd != null && _hdCts != null)
                {
                    if (_hdIdleSince == 0)
                        _hdIdleSince = Stopwatch.GetTimestamp();
                    else if (Stopwatch.GetTimestamp() - _hdIdleSince > Stopwatch.Frequency * HdIdleDisconnectSeconds)
                        StopHdLocked("idle for " + HdIdleDisconnectSeconds + "s");
                }
            }
        }

        /// <summary>
        /// Drops any latched recording request that never completed on either stream -
        /// called when a recording thread gives up, so a request from a failed start can't
        /// latch onto a later frame and start a phantom recording.
        /// </summary>
        public void CancelRecordRequest()
        {
            // Not taken under _hdGate; the callbacks are cleared with atomic exchanges instead.
            _hdRecordPendingSince = 0;
            var hd = _hdController;
            if (hd != null)
                Interlocked.Exchange(ref hd.RecordRequestCallback, null);
            var sd = _sdController;
            if (sd != null)
                Interlocked.Exchange(ref sd.RecordRequestCallback, null);
        }

        // HD stream startup - caller holds _hdGate.
        private void StartHdLocked()
        {
            if (_isDisposed)
                return;
            var cfg = _config.HdStreamConfig;
            if (cfg == null)
                return;
            if (_hdController != null && _hdController.IsRunning)
                return;

            //- Tied to the manager's start token so the HD stream is cancelled together
            // with the manager, and never started once the manager is shutting down.
            var externalToken = _startToken;
            // A token that cannot be cancelled means StartAsync never ran, so HD is not started
            // then either.
            if (!externalToken.CanBeCanceled || externalToken.IsCancellationRequested)
                return;

            EventHandler recordCallback = null;
            // A stopped controller is replaced, not restarted; its handler is detached so stale
            // state events do not overwrite HdStreamState.
            if (_hdController != null)
            {
                _hdController.StateChanged -= OnHdStateChanged;
                // Carry over any latched record request so a pending recording survives
                // a dropped connection.
                recordCallback = Interlocked.Exchange(ref _hdController.RecordRequestCallback, null);
            }
            // Reconnect automatically with a short delay.
            cfg.AutoReconnect = true;
            cfg.HDReconnectDelaySeconds = 2;
            var cts = CancellationTokenSource.CreateLinkedTokenSource(externalToken);
            var hd = new StreamController(cfg);
            hd.StateChanged += OnHdStateChanged;
            hd.FrameReady += (id, mat) => HdFrameReady?.Invoke(id, mat);
            if (recordCallback != null)
                hd.RecordRequestCallback = recordCallback;
            // Fields are set before StartAsync so state events from the new run are seen against
            // the new controller.
            _hdCts = cts;
            _hdController = hd;
            _hdIdleSince = 0;
            Logger.LogDebug("Connecting on-demand HD stream", _config.Control);
            _hdRunTask = hd.StartAsync(cts.Token);
        }

        // HD stream teardown - caller holds _hdGate. The controller detaches and the
        // stream is aborted; the reconnect loop is cancelled and the
        // CancellationTokenSource is disposed once the run task completes.
        private void StopHdLocked(string reason)
        {
            var hd = _hdController;
            if (hd == null)
                return;
            Logger.LogDebug("Disconnecting on-demand HD stream (" + reason + ")", _config.Control);
            var hdCts = _hdCts;
            _hdCts = null;
            _hdController = null;
            _hdIdleSince = 0;
            // Cancel first so the reconnect loop cannot bring the stream back after Abort.
            try { hdCts?.Cancel(); } catch { }
            hd.Abort();
            hd.StateChanged -= OnHdStateChanged;
            HdStreamState = StreamState.Stopped;
            if (hdCts != null)
            {
                // The token source is disposed only after the run task ends, so the task never
                // touches a disposed source.
                _hdRunTask.ContinueWith(_ =>
                {
                    try { hdCts.Dispose(); } catch { }
                }, TaskScheduler.Default);
            }
        }
        //-------------------------------------

        //sets audio level on controller
        public int AudioLevel
        {
            get
            {
                return _sdController?.AudioLevel ?? 0;
            }
            set
            {
                if (_sdController != null)
                    _sdController.AudioLevel = value;
                if (_hdController != null)
                    _hdController.AudioLevel = value;
            }
        }

        public int Level
        {
            get
            {
                return _sdController?.Level ?? 0;
            }
            set
            {
                if (_sdController != null)
                    _sdController.Level = value;
                if (_hdController != null)
                    _hdController.Level = value;
            }
        }

        /// <summary>
        /// Stops both streams without unsubscribing handlers or marking the manager disposed.
        /// </summary>
        public void Abort()
        {
            try
            {
                _hdCts?.Cancel();
            }
            catch
            {
            }
            _sdController?.Abort();
            _hdController?.Abort();
        }

        private void OnPrimaryStateChanged(int id, StreamState state, String message)
        {
            try
            {
                Logger.LogDebug("Controller " + "SD" + " State Changed: " + state.ToString() + " (" + message + ")", _config.Control);
                SdStreamState = state;
                // SD ending takes HD and the shared token down with it.
                if (state == StreamState.Stopped || state == StreamState.Failed)
                {
                    _hdController?.Abort();
                    _cts?.Cancel(); // fail-fast shutdown
                    _cts = null;
                }
                PrimaryStateChanged?.Invoke(id, state, message);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "OnPrimaryStateChanged failed");
            }
        }
        private void OnHdStateChanged(int id, StreamState state, String message)
        {
            Logger.LogDebug("Controller " + "HD" + " State Changed: " + state.ToString() + " (" + message + ")", _config.Control);
            HdStreamState = state;
        }

        private bool _isDisposed = false;
        /// <summary>
        /// Only unsubscribes and cancels; controllers are not aborted here.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
                return;

            if (_sdController != null)
            {
                _sdController.StateChanged -= OnPrimaryStateChanged;
            }
            if (_hdController != null)
            {
                _hdController.StateChanged -= OnHdStateChanged;
            }
            try
            {
                _hdCts?.Cancel();
            }
            catch
            {
            }
            _cts?.Dispose();
            _cts = null;

            _isDisposed = true;
        }

        /// <summary>
        /// Returns false only when SD is not running; otherwise the callback is always latched on
        /// some controller.
        /// </summary>
        public bool RequestRecord(EventHandler callback)
        {
            //logic moved out from camera class, as now have dual streams
            if (SDController != null && SDController.IsRunning)
            {
                // Only RawMain recordings go to the HD stream; all others use SD.
                if (_config.Camera != null && _config.Camera.RecordOriginRequested == AlmeLio.Enums.RecordingOrigin.RawMain)
                {
                    // Recordings ride the live stream otherwise.
                    if (HdOnDemand && _config.HdStreamConfig != null)
                    {
                        // On-demand HD stream - connect it if it isn't up, and latch
                        // the request; handed over on a later HD frame. The timer also
                        // falls back to the live stream if this one never connects.
                        using (_hdGate.EnterScope())
                        {
                            StartHdLocked();
                            var hd = _hdController;
                            if (hd != null)
                            {
                                hd.RecordRequestCallback = callback;
                                // The fallback clock starts only when HD is not yet streaming; a
                                // streaming HD is expected to consume the request itself.
                                _hdRecordPendingSince = HdStreamState == StreamState.Streaming
                                    ? 0
                                    : Stopwatch.GetTimestamp();
                                return true;
                            }
                        }
                    }
                    else if (HDController != null && HDController.IsRunning)
                    {
                        //At main stream request handled on HD stream instance
                        HDController.RecordRequestCallback = callback;
                        return true;
                    }
                }
                SDController.RecordRequestCallback = callback;
                return true;
            }

            return false;
        }
    }
}
