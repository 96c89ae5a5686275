using System.Globalization;
using AlmeLio.Server.WebRTC;
using AlmeLio.Objects.Helpers;
using AlmeLio.Sources;
using AlmeLio.Sources.Combined;
using AlmeLio.Sources.Combined.FFAsync;
using AlmeLio.Sources.Video;
using AlmeLio.Utilities;

namespace AlmeLio.Objects;

/// <summary>
/// The camera's video source: which one the settings choose, starting and stopping it, and the
/// connect, frame, finish and reconnect handling, as Microphone does for its audio source.
/// </summary>
public partial class Camera
{
    private VideoSourceFrameProcessor _frameProcessor;
    private RawMonitor _rawMonitor;
    private DateTime _lastPhotoSaved = DateTime.MinValue;
    private DateTime _lastFtpFrame = DateTime.MinValue;
    private Task _photoTask;

    /// <summary>
    /// The source that can write raw recordings: the raw monitor when one runs, else the video
    /// source when it supports it.
    /// </summary>
    internal IRawRecordSupport RawRecordSource => (_rawMonitor as IRawRecordSupport) ?? (Source as IRawRecordSupport);

    public void EnableDevice()
    {
        if (IsEnabled)
        {
            IsSetEnabled = true;
            RTCServer.SendToAll("enabled", "", this);
            return;
        }

        SetState(Enums.DeviceState.Starting);

        // Ensure epoch is synchronized at the start of enable
        SyncRunningEpoch();

        _reconnectTarget = DateTime.MinValue;

        _enabling = true;
        _sourceError = "";

        try
        {
            EnableCameraSource();
        }
        catch (Exception e)
        {
            Logger.LogException(e, this, "EnableDevice", false);
            SetState(Enums.DeviceState.Stopped);
            return;
        }
        finally
        {
            _enabling = false;
        }

        if (IsEnabled)
        {
            Logger.LogMessage("Enabled", this, "EnableDevice");
            _emitEnableEvent = true;
            Statics.SaveObjectsSchedule();
        }
    }

    public void DisableDevice()
    {
        _connecting = false;
        ErrorState = false;
        if (!IsEnabled)
        {
            RTCServer.SendToAll("disabled", "", this);
            SetState(Enums.DeviceState.Stopped);
            return;
        }

        _rtindex = 0;
        var disabledByEmpty = false;
        _disabling = true;

        try
        {
            _timelapse?.Close();
            StopRawMonitor();
            // A running source is stopped and SourcePlayingFinished finishes the disable.
            if (Source?.IsRunning is true)
            {
                SetState(Enums.DeviceState.Stopping);
                Source.Stop(ReasonToFinishPlaying.StoppedByUser);
            }
            else
            {
                StopSaving();
                IsEnabled = false;
                IsSetEnabled = false;
                SetState(Enums.DeviceState.Stopped);
                disabledByEmpty = true;
            }
        }
        catch (Exception e)
        {
            Logger.LogException(e, this, "DisableDevice", false);
            return;
        }
        finally
        {
            _disabling = false;
        }

        if (disabledByEmpty)
        {
            DoAlert("disable");
            RTCServer.SendToAll("disabled", "", this);

            Statics.SaveObjectsSchedule();
        }
    }

    /// <summary>
    /// Picks the source for the configured source type: image URLs for JPEG, the NDI reader for
    /// NDI, and the FFmpeg source for MJPEG and other network streams, files and local devices
    /// (ImageStream reads one whole image per request, which a multipart MJPEG stream never ends).
    /// </summary>
    private IVideoSource CreateSource()
    {
        switch (SourceType)
        {
            case Enums.DeviceTypesVideo.JPEG:
                return new ImageStream(this);
            case Enums.DeviceTypesVideo.NDI:
                return new NDIStream(this);
            default:
                var s = new AsyncMediaSourceAdapter(this);
                s.InitForCamera();
                return s;
        }
    }

    private void EnableCameraSource()
    {
        UpdateUseRawMonitor();

        // A new source is built on every enable, so setting changes since the last run apply.
        if (Source != null)
        {
            Source.NewFrame -= SourceNewFrame;
            Source.PlayingFinished -= SourcePlayingFinished;
            Source.ErrorHandler -= SourceErrorHandler;
            Source.Dispose();
        }

        Logger.LogMessage("Start video: " + SourceTypeName, this, "EnableCameraSource");
        Source = CreateSource();

        _frameProcessor ??= new VideoSourceFrameProcessor(this);

        _lastframeEvent = DateTime.MinValue;
        _firstframeEvent = DateTime.MinValue;
        ActivityDetected = false;
        LastAlerted = DateTime.MinValue;
        AlertCount = 0;
        RecordOrigin = RecordOriginRequested == Enums.RecordingOrigin.Encode ? Enums.RecordingOrigin.Encode : RecordOrigin;

        Source.NewFrame -= SourceNewFrame;
        Source.NewFrame += SourceNewFrame;
        Source.PlayingFinished -= SourcePlayingFinished;
        Source.PlayingFinished += SourcePlayingFinished;
        Source.ErrorHandler -= SourceErrorHandler;
        Source.ErrorHandler += SourceErrorHandler;

        _connecting = true;
        RTCServer.SendToAll("connecting", "", this);

        try
        {
            Source.Start();
        }
        catch (Exception ex)
        {
            Logger.LogException(ex, this, "EnableCameraSource", false);
        }

        // Sources other than the FFmpeg one have no main stream of their own, so a raw monitor
        // reads it for raw recordings and full-size frames.
        if (UseRawMonitor && Source is not AsyncMediaSourceAdapter)
            StartRawMonitor();

        _needAnalyzer = true;
        ResetAI();

        IsSetEnabled = true;
        _pluginUpdate = true;
        IsEnabled = true;
        _sourceError = "";

        RTCServer.SendToAll("enabled", "", this);

        ConnectAudio();

        _enabling = false;
    }

    private void StartRawMonitor()
    {
        StopRawMonitor();
        _rawMonitor = new RawMonitor(this, CameraObject.settings.rtspmodenew);
        try
        {
            _rawMonitor.Start();
        }
        catch (Exception ex)
        {
            Logger.LogException(ex, this, "StartRawMonitor", false);
        }
    }

    private void StopRawMonitor()
    {
        var rm = _rawMonitor;
        _rawMonitor = null;
        if (rm == null)
            return;
        try
        {
            rm.Stop(ReasonToFinishPlaying.StoppedByUser);
            rm.Dispose();
        }
        catch (Exception ex)
        {
            Logger.LogException(ex, this, "StopRawMonitor", false);
        }
    }

    /// <summary>
    /// Used at disposal: the source is stopped without the finish handling.
    /// </summary>
    private void StopSource()
    {
        StopRawMonitor();
        if (Source == null)
            return;
        Source.NewFrame -= SourceNewFrame;
        Source.PlayingFinished -= SourcePlayingFinished;
        Source.ErrorHandler -= SourceErrorHandler;
        if (Source.IsRunning)
            Source.Stop(ReasonToFinishPlaying.StoppedByUser);
    }

    private void SourceErrorHandler(string message)
    {
        _sourceError = message;
        Logger.LogError(Source + ":" + message, this, false, "SourceErrorHandler");
        RTCServer.InvalidateStatus(this);
    }

    private void SourceNewFrame(IAgentControl sender, NewFrameEventArgs e)
    {
        ErrorState = false;

        _rtindex = 0;

        if (!IsEnabled) return;

        _lastframeEvent = DateTime.UtcNow;
        // A frame arriving after more than two reconnect attempts raises the reconnect alert
        // before the counter is reset below.
        if (_reconnectCount > 2)
            DoAlert("reconnect");
        // The first frame after a connect finishes the connection.
        if (_connecting)
        {
            _connecting = false;
            SetState(Enums.DeviceState.Running);
            _autoReconnectTarget = DateTime.MinValue;
            if (_emitEnableEvent)
                DoAlert("enable");
            _emitEnableEvent = false;
            RTCServer.SendToAll("connected", "", this);
            if (PromptAdd)
            {
                // The offer to add the camera to the shared database is made once, to the session
                // that set the camera up.
                PromptAdd = false;
                PromptAddShown = true;
                var session = RTCServer.Sessions.FirstOrDefault(s => s.SessionID == PromptAddSession);
                if (session != null)
                    RTCServer.SendEventToSession(session, "promptadd", ObjectName, ObjectID.ToString(CultureInfo.InvariantCulture));
            }
        }

        _reconnectCount = 0;

        if (_firstframeEvent == DateTime.MinValue)
            _firstframeEvent = DateTime.UtcNow;

        if (_updateResources)
        {
            _updateResources = false;
            _sourceError = "";
            UpdatePlugin();
        }

        // Processing runs on the frame processor's own thread; only the newest frame is kept.
        _frameProcessor?.OnNewFrameReceived(sender, e);
    }

    private void SourcePlayingFinished(object sender, PlayingFinishedEventArgs e)
    {
        StopSaving();
        _timelapse?.Close();

        var reason = e.ReasonToFinishPlaying;
        // When the user has disabled the device, any finish reason is treated as a user stop, so
        // no reconnect is set up.
        if (!IsSetEnabled)
            reason = ReasonToFinishPlaying.StoppedByUser;

        switch (reason)
        {
            case ReasonToFinishPlaying.DeviceLost:
            case ReasonToFinishPlaying.SourceError:
                ErrorState = true;
                SetState(Enums.DeviceState.CoolingDown);
                break;
            case ReasonToFinishPlaying.EndOfStreamReached:
            case ReasonToFinishPlaying.StoppedByUser:
                IsSetEnabled = false;
                IsEnabled = false;
                _enabling = false;
                _rtindex = 0;
                ErrorState = false;
                _connecting = false;
                _reconnectTarget = DateTime.MinValue;
                SetState(Enums.DeviceState.Stopped);
                StopRawMonitor();

                DoAlert("disable");
                RTCServer.SendToAll("disabled", "", this);
                break;
        }

        switch (e.ReasonToFinishPlaying)
        {
            case ReasonToFinishPlaying.DeviceLost:
            case ReasonToFinishPlaying.SourceError:
                _reconnectTarget = DateTime.UtcNow.AddSeconds(NextReconnectTarget);
                break;
            case ReasonToFinishPlaying.EndOfStreamReached:
                // A file that ends starts again when looping is on.
                if (reason == ReasonToFinishPlaying.EndOfStreamReached && CameraObject.settings.loopfile)
                {
                    Enable();
                    return;
                }
                break;
            case ReasonToFinishPlaying.Restart:
                _reconnectTarget = DateTime.UtcNow.AddSeconds(3);
                SetState(Enums.DeviceState.CoolingDown);
                break;
        }

        PlayingFinished?.Invoke(this, e);
    }

    public async Task IntermittentTickAsync(CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
            return;

        // Enable and disable checks run before writer and schedule checks, so each later step sees
        // the state for this tick.
        CheckEnableDisable();

        CheckWriter();
        await _schedule.CheckSchedule().ConfigureAwait(false);

        await FlushPendingAlert().ConfigureAwait(false);

        if (!IsSetEnabled)
            return;

        CheckReconnect();
        if (IsEnabled && !_connecting && !ErrorState)
        {
            _timelapse.CheckTimeLapse();
            _timelapsePhotos.CheckTimeLapse();
            CheckPhotos();
        }
    }

    /// <summary>
    /// Interval photos to the grabs folder and to FTP. Mode 0 takes them while motion is
    /// detected, mode 1 while alerted and mode 2 every intervalnew seconds (below 0 is off). The
    /// first two are spaced by minimumdelay seconds.
    /// </summary>
    private void CheckPhotos()
    {
        if (Helper.TaskRunning(_photoTask))
            return;

        var sl = CameraObject.savelocal;
        if (sl.enabled && PhotoDue(sl.mode, sl.intervalnew, sl.minimumdelay, ref _lastPhotoSaved))
        {
            _photoTask = Task.Run(() => SaveFrame(null, "", sl.ftp));
            return;
        }

        var ftp = CameraObject.ftp;
        if (ftp.enabled && PhotoDue(ftp.mode, ftp.intervalnew, ftp.minimumdelay, ref _lastFtpFrame))
            _photoTask = Task.Run(FTP.FtpLiveFrame);
    }

    private bool PhotoDue(int mode, double interval, double minimumDelay, ref DateTime last)
    {
        var wait = mode switch
        {
            0 when ActivityDetected => minimumDelay,
            1 when Alerted => minimumDelay,
            2 when interval >= 0 => interval,
            _ => -1d
        };
        if (wait < 0 || (DateTime.UtcNow - last).TotalSeconds < wait)
            return false;
        last = DateTime.UtcNow;
        return true;
    }
}
