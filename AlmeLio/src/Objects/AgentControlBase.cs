/*
 * Shared per-device control logic that an IAgentControl delegates to. It tracks run state,
 * reconciles the requested enabled flag against the running source, schedules reconnects, gates
 * alerts and drives recording. Recording moves in stages: StartSaving claims SaveRequested,
 * CheckWriter later starts a thread running OpenWriter or CloseWriter, and the write buffer's
 * opened, updated and closed callbacks store the file record, upload it and raise the recording
 * alerts. CheckEnableDisable, CheckReconnect and CheckRecord act on timestamps held in fields, so
 * they only work when called repeatedly. One lock guards the save claim and a static lock guards
 * an enable-rate window shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using AlmeLio.AI;
using AlmeLio.Cloud;
using AlmeLio.FFmpegHelpers;
using AlmeLio.Imaging;
using AlmeLio.Objects.Helpers;
using AlmeLio.RealTime;
using AlmeLio.Server;
using AlmeLio.Server.WebRTC;
using AlmeLio.Sources;
using AlmeLio.SQL;
using AlmeLio.Utilities;
using Emgu.CV;
using FFmpeg.AutoGen;

namespace AlmeLio.Objects;

public class AgentControlBase
{
  /// <summary>
  /// Seconds that RecordFailed keeps reporting true after a failure is flagged.
  /// </summary>
  private const int RecordFailDelay = 30;
  /// <summary>
  /// The device this instance serves; init and nearly every member dereference it, so it must be
  /// assigned before init runs.
  /// </summary>
  internal IAgentControl AgentControl;
  internal ScheduleController _schedule;
  private FTPController _ftp;

  internal IRecorder CurrentWriter;
  /// <summary>
  /// The one background thread that opens or closes the writer; CheckWriter starts a new one only
  /// when Helper.ThreadRunning reports this one as not running.
  /// </summary>
  internal Thread _writerThread;

  /// <summary>
  /// Position in the reconnect delay table; NextReconnectTarget advances it and clamps it at the
  /// last index.
  /// </summary>
  internal int _rtindex;
  /// <summary>
  /// Reconnect attempts counted by CheckReconnect; the second raises "disconnect" and the third
  /// raises "reconnectfailed".
  /// </summary>
  internal int _reconnectCount;
  /// <summary>
  /// _raiseStop asks CheckReconnect to emit one "alertstopped" once MinimumInterval has passed
  /// since LastAlerted.
  /// </summary>
  internal bool _raiseStop, _needAnalyzer;
  internal volatile bool _connecting;
  internal bool _disposed, _enabling, _disabling, _emitEnableEvent;
  internal FrameBufferController WriteBuffer { get; private set; }

  internal object _plugin;
  internal AlmeLio.Utilities.PluginHelper.PluginConfig _pluginConfig;
  internal int _pluginErrCount;
  internal TimelapseController _timelapse;
  internal TimelapsePhotoController _timelapsePhotos;

  public FTPController FTP => _ftp;

  public event FileCreatedEventHandler NewFileAdded;
  public string ErrorMessage => _sourceError;
  public bool IsConnecting => _connecting;

  public int AlertCount { get; set; }

  public void UpdatePlugin()
  {
    _pluginUpdate = true;
  }

  private volatile bool _errorState;
  public bool ErrorState
  {
    get => _errorState;
    set => _errorState = value;
  }

  private volatile bool _isEnabled;
  public bool IsEnabled
  {
    get => _isEnabled;
    set => _isEnabled = value;
  }
  /// <summary>
  /// Volatile because readers on other threads check State and the divergence logic without taking
  /// a lock.
  /// </summary>
  private volatile Enums.DeviceState _deviceState = Enums.DeviceState.Stopped;
  public Enums.DeviceState State => _deviceState;
  private DateTime _stateEntered = DateTime.UtcNow;

  /// <summary>
  /// A repeated state is ignored, so _stateEntered keeps the time the state was first entered;
  /// CheckStateDivergence uses it to tell how long Starting or Stopping has been held.
  /// </summary>
  internal void SetState(Enums.DeviceState state)
  {
    var prior = _deviceState;
    if(prior == state) return;
    _deviceState = state;
    _stateEntered = DateTime.UtcNow;
    Logger.LogMessage($"State {prior} -> {state} [setEnabled={AgentControl?.IsSetEnabled}, enabled={_isEnabled}, connecting={_connecting}, error={ErrorState}, epochStale={EpochStale}, sourceRunning={AgentControl?.MediaSource?.IsRunning}]", AgentControl);
  }

  private string _lastDivergence = "";

  /// <summary>
  /// Compares the recorded state with the enabled flag and the time spent in the state. A message
  /// is logged only when the divergence text changes, so a lasting mismatch is logged once, and a
  /// return to "" clears it silently so that a later mismatch is logged again.
  /// </summary>
  private void CheckStateDivergence()
  {
    var s = _deviceState;
    var age = (DateTime.UtcNow - _stateEntered).TotalSeconds;
    string d = "";
    if(s == Enums.DeviceState.Stopped && _isEnabled)
      d = "Stopped but IsEnabled";
    else if(s == Enums.DeviceState.Running && !_isEnabled)
      d = "Running but !IsEnabled";
    else if(s == Enums.DeviceState.Starting && age > 120)
      d = "Starting held >120s";
    else if(s == Enums.DeviceState.Stopping && age > 60)
      d = "Stopping held >60s";
    if(d != _lastDivergence)
    {
      _lastDivergence = d;
      if(d != "")
        Logger.LogMessage($"State divergence: {d} [state={s}, setEnabled={AgentControl.IsSetEnabled}, connecting={_connecting}, error={ErrorState}, epochStale={EpochStale}, sourceRunning={AgentControl.MediaSource?.IsRunning}]", AgentControl);
    }
  }
  public DateTime LastFrameEvent => _lastframeEvent;

  /// <summary>
  /// Must run before SetTags, Recording, the schedule members or FTP are used, because those
  /// members dereference the objects created here.
  /// </summary>
  internal void init()
  {
    _schedule = new ScheduleController(AgentControl);
    WriteBuffer = new FrameBufferController(AgentControl);
    _ftp = new FTPController(AgentControl);
  }

  public void SetTags(string tags)
  {
    if(!string.IsNullOrEmpty(tags))
      WriteBuffer.SetTags(tags);
  }

  public virtual string ServiceURL => "";

  /// <summary>
  /// Reconnect delays in seconds. The index clamps at the last entry, so the elastic table yields
  /// 2, 5, 10, 10, … and the immediate table yields 1, 1, 10, 10, ….
  /// </summary>
  internal static readonly int[] ReconnectTargetsElastic = [2, 5, 10];
  internal static readonly int[] ReconnectTargetsImmediate = [1, 1, 10];

  /// <summary>
  /// Reading this property has a side effect: each read returns the current delay and moves the
  /// index one step forward.
  /// </summary>
  public int NextReconnectTarget
  {
    get
    {
      // A ReconnectStrategy of 1 picks the immediate table; any other value picks the elastic one.
      var schedule = AgentControl.ReconnectStrategy == 1 ? ReconnectTargetsImmediate : ReconnectTargetsElastic;
      var capped = Math.Min(_rtindex, schedule.Length - 1);
      _rtindex = Math.Min(capped + 1, schedule.Length - 1);
      var target = schedule[capped];
      Logger.LogMessage("Reconnecting in " + target + "s", AgentControl);
      return target;
    }
  }

  /// <summary>
  /// Reports true for RecordFailDelay seconds after being set true. Example: set at 12:00:00, it
  /// reads true until 12:00:30; the first read after that resets the timestamp to MinValue and
  /// returns false.
  /// </summary>
  public bool RecordFailed
  {
    get
    {
      if(_lastRecordFailed != DateTime.MinValue)
        if(_lastRecordFailed > DateTime.UtcNow.AddSeconds(-RecordFailDelay))
          return true;
      _lastRecordFailed = DateTime.MinValue;
      return false;
    }
    set
    {
      if(value)
      {
        Logger.LogMessage($"Record failed, blocking reattempt for {RecordFailDelay} seconds", AgentControl);
        _lastRecordFailed = DateTime.UtcNow;
      }
      else
        _lastRecordFailed = DateTime.MinValue;
    }
  }
  public void Release()
  {
    FTP?.Close();
  }
  public void SetDetectedExternal()
  {
    WriteBuffer?.SetDetectedExternal();
  }

  public void ReloadSchedule()
  {
    _schedule.ReloadSchedule();
  }

  public bool ScheduleActiveEntry(ConfigurationData.objectsScheduleEntry entry)
  {
    return _schedule.ActiveEntry(entry);
  }

  public async Task<bool> ApplySchedule()
  {
    return await _schedule.ApplySchedule().ConfigureAwait(false);
  }

  public async Task<bool> ApplySchedule(DateTime? sinceUtc)
  {
    return await _schedule.ApplySchedule(sinceUtc).ConfigureAwait(false);
  }

  public bool Recording => WriteBuffer.Recording;


  /// <summary>
  /// Calls a public ProcessAgentEvent(string) method on the plugin by reflection. It returns ""
  /// when there is no plugin, no such method, or a null result, and also when the call throws,
  /// after logging the exception.
  /// </summary>
  internal string SendPluginEvent(string ev)
  {
    try
    {
      if(_plugin == null) return "";
      return _plugin.GetType().GetMethod("ProcessAgentEvent")?.Invoke(_plugin, new object[] { ev })?.ToString() ?? "";
    }
    catch(Exception ex)
    {
      Logger.LogException(ex, AgentControl);
    }
    return "";
  }

  /// <summary>
  /// True while the last activity lies within ActivityTimeout seconds. Setting false moves the
  /// timestamp to MinValue, so the property reads false at once.
  /// </summary>
  public bool ActivityDetected
  {
    get => (DateTime.UtcNow - _activityDetected).TotalSeconds < AgentControl.ActivityTimeout;
    set
    {
      if(value)
        _activityDetected = DateTime.UtcNow;
      else
        _activityDetected = DateTime.MinValue;
    }
  }

  /// <summary>
  /// Uses the alert group's interval when AlertGroupIndex points at an existing group, otherwise
  /// the device's own MinimumIntervalAlert.
  /// </summary>
  internal int MinimumInterval
  {
    get
    {
      if(AgentControl.AlertGroupIndex > -1 && Statics.AlertGroups.Count > AgentControl.AlertGroupIndex)
        return Statics.AlertGroups[AgentControl.AlertGroupIndex].minimumInterval;
      return AgentControl.MinimumIntervalAlert;
    }
  }

  internal DateTime LastAlerted { get; set; } = DateTime.MinValue;

  /// <summary>
  /// False while LastAlerted is MinValue, because the elapsed time is then far larger than any
  /// interval.
  /// </summary>
  public bool Alerted => (DateTime.UtcNow - LastAlerted).TotalSeconds < MinimumInterval;


  private DateTime _lastLog = DateTime.MinValue;
  private string _lastLogMessage = "";

  /// <summary>
  /// Drops a message that repeats the previous one within 2 seconds; a different message is logged
  /// at once and becomes the new comparison point.
  /// </summary>
  private void LogThrottle(string reason)
  {
    if((DateTime.UtcNow - _lastLog).TotalSeconds < 2 && _lastLogMessage == reason)
      return;
    _lastLog = DateTime.UtcNow;
    _lastLogMessage = reason;
    Logger.LogDebug(reason, AgentControl);
  }

  /// <summary>
  /// The base version merges nothing; subclasses can override it to absorb an alert that would
  /// otherwise be blocked by the interval.
  /// </summary>
  protected virtual bool TryMergePendingAlert(string tags, string aijson, string msg, string filename, IAgentControl source,
    string trackedZones, Mat processedFrame, string sourceEvent)
  {
    return false;
  }

  protected virtual bool HasPendingAlert => false;

  /// <summary>
  /// The Task.Yield makes the rest of the method run asynchronously, so the caller gets its task
  /// back before any gating happens. The reason is compared case-insensitively. The method returns
  /// true when the event is merged or passed on to ProcessAlert, and false when it is blocked.
  /// </summary>
  public async Task<bool> DoAlert(string reason, string tags = "", string aijson = "", string msg = "", string filename = "", IAgentControl source = null,
    List<AlertTag> alertTags = null, string trackedZones = null, Mat processedFrame = null, string sourceEvent = null)
  {
    await Task.Yield();
    // Reasons other than "alert" are reported to AssistantRules before any gating; "alert" is
    // reported only after it passes every gate below.
    bool isAlert = reason.Equals("alert", StringComparison.OrdinalIgnoreCase);
    if(!isAlert)
      AssistantRules.Seen(AgentControl, reason, tags, alertTags);
    // Only "alert" and "detected" are gated here; every other reason, such as "disconnect" or
    // "recordingstarted", goes straight to ProcessAlert.
    switch(reason.ToLowerInvariant())
    {
      case "alert":
        // IdleTimeout mode: LastAlerted tracks the last active frame — refresh it and return.
        if (AgentControl.AlertResetMode == Enums.AlertResetMode.IdleTimeout && Alerted)
        {
          LastAlerted = DateTime.UtcNow;
          if (TryMergePendingAlert(tags, aijson, msg, filename, source, trackedZones, processedFrame, sourceEvent))
          {
            LogThrottle("Alert merged into pending alert");
            return true;
          }
          LogThrottle("Alert blocked by idle timeout");
          return false;
        }
        // This check comes after the idle-timeout branch, so in IdleTimeout mode a new alert
        // during an active window still refreshes LastAlerted even when alerts are switched off.
        if (!AgentControl.Alerts)
        {
          LogThrottle("Alerts blocked by settings");
          return false;
        }
        // Outside IdleTimeout mode the window is not refreshed here, so it runs a fixed
        // MinimumInterval from the last alert.
        if(Alerted)
        {
          if (TryMergePendingAlert(tags, aijson, msg, filename, source, trackedZones, processedFrame, sourceEvent))
          {
            LogThrottle("Alert merged into pending alert");
            return true;
          }
          LogThrottle("Alert blocked by timeout");
          return false;
        }
        if(!Helper.GroupAlertCheck(AgentControl.AlertGroupIndex))
        {
          LogThrottle("Alert blocked by group");
          return false;
        }
        // Counts only alerts that passed every gate above.
        AlertCount++;
        break;
      // Activity is recorded and the group is flagged before the 2-second notification check, so
      // recording and AI queueing still happen when the fan-out is skipped.
      case "detected":
        ActivityDetected = true;
        Helper.GroupSetDetected(AgentControl.AlertGroupIndex);
        switch(AgentControl.RecordMode)
        {
          case Enums.RecordMode.OnMotion:
          case Enums.RecordMode.GroupDetect:
            StartSaving("detected");
            break;
        }
        (AgentControl as Camera)?.QueueAI();
        // Skip the alert fan-out while the last activity notification is
        // less than 2 seconds old; ActivityDetected above is still set.
        if ((DateTime.UtcNow - _lastActivityNotification).TotalSeconds < 2)
          return false;
        break;
    }
    if(isAlert)
      AssistantRules.Seen(AgentControl, reason, tags, alertTags);
    // ToList hands ProcessAlert its own copy of the caller's alert tags.
    await AgentControl.ProcessAlert(
      reason,
      tags,
      aijson,
      msg,
      filename,
      source,
      alertTags?.ToList(),
      trackedZones,
      processedFrame,
      sourceEvent);
    return true;
  }
  
  /// <summary>
  /// Set by StartSaving, and cleared by OpenWriter (after opening or cancelling) and by
  /// RecorderRecordingClosed.
  /// </summary>
  internal bool SaveRequested
  {
    get => _saveRequested;
    set => _saveRequested = value;
  }

  // Set while OpenWriter is opening a writer so concurrent StartSaving
  // calls are rejected; the window expires after 10 seconds.
  private readonly System.Threading.Lock _recordStateLock = new System.Threading.Lock();
  private DateTime _writerOpeningUntil = DateTime.MinValue;
  private bool WriterOpening => _writerOpeningUntil > DateTime.UtcNow;
  private string SaveTags = "";

  /// <summary>
  /// Records a request only; the writer is opened later by CheckWriter. It returns without change
  /// when a save is already requested, a recording is running, or a writer is still opening. A
  /// microphone paired with a camera also forwards the request to that camera.
  /// </summary>
  internal void StartSaving(string tags = "", bool fromAlert = false, bool fromAIAlert = false)
  {
    // Atomically claim the SaveRequested slot so concurrent callers
    // cannot both pass the check; the first caller's tags are kept.
    using (_recordStateLock.EnterScope())
    {
      if(SaveRequested || Recording || WriterOpening) return;
      SaveRequested = true;
    }
    // Written after the lock is released; OpenWriter reads this value and resets it.
    SaveTags = tags;
    Logger.LogDebug($"From Alert: {fromAlert}, From AI Alert: {fromAIAlert}", AgentControl);
    _fromAlert = fromAlert;
    _fromAIAlert = fromAIAlert;
    if(AgentControl is Microphone mic && mic.PairedControl is Camera)
    {
      ((Camera)mic.PairedControl).StartSaving(tags, fromAlert, fromAIAlert);
    }
    else
    {
      RTCServer.SendToAll("recording", "", AgentControl);
    }
  }

  private DateTime _triggeredRecording = DateTime.MinValue;
  internal string TriggeredTags = "";
  /// <summary>
  /// True for TriggerDuration seconds after TriggerRecording; with TriggerDuration 30 and a trigger
  /// at 12:00:00, it holds until 12:00:30.
  /// </summary>
  internal bool TriggeredRecording => _triggeredRecording > DateTime.UtcNow.AddSeconds(-TriggerDuration);

  private bool _saveRequested;
  private bool _fromAlert;
  private bool _fromAIAlert;
  private int TriggerDuration;

  /// <summary>
  /// Starts nothing directly: CheckRecord sees TriggeredRecording and calls StartSaving, and the
  /// trigger also stops CheckRecord from ending the recording on inactivity. A timeout of 0 falls
  /// back to the device's TriggeredDuration.
  /// </summary>
  public void TriggerRecording(int timeout, string tags)
  {
    TriggerDuration = timeout == 0 ? AgentControl.TriggeredDuration : timeout;
    
    ActivityDetected = true;
    _triggeredRecording = DateTime.UtcNow;
    TriggeredTags = tags;
    SetTags(tags);
  }
  internal bool StopSaveRequested = false;
  private string StopSaveTags = "";
  private bool StopSaveWriteBuffer = true;

  /// <summary>
  /// Clients are told "recordingStop" on every call, but the stop request is stored only when
  /// recording and none is pending yet, so the first caller's tags and writeBuffer flag win.
  /// Clearing the trigger keeps CheckRecord from restarting the recording straight away.
  /// </summary>
  internal void StopSaving(bool writeBuffer = true, string tags = "")
  {
    RTCServer.SendToAll("recordingStop", "", AgentControl);
    if(Recording
       && !StopSaveRequested)
    {
      _triggeredRecording = DateTime.MinValue;
      TriggeredTags = "";
      StopSaveRequested = true;
      StopSaveTags = tags;
      StopSaveWriteBuffer = writeBuffer;
    }
  }

  /// <summary>
  /// Runs on the writer thread. StopSaveRequested is cleared only when Close reports success;
  /// otherwise the next CheckWriter call starts another close attempt.
  /// </summary>
  internal void CloseWriter()
  {
    if(WriteBuffer.Close(StopSaveWriteBuffer, StopSaveTags))
      StopSaveRequested = false;
  }

  internal DateTime _lastframeEvent = DateTime.MinValue;

  /// <summary>
  /// A pending stop takes priority over a pending save. A writer is opened only if a frame arrived
  /// within the last second, so a stalled source leaves the save request pending.
  /// </summary>
  internal void CheckWriter()
  {
    if(!Helper.ThreadRunning(_writerThread))
    {
      if(StopSaveRequested)
      {
        _writerThread = new Thread(CloseWriter);
        _writerThread.Start();
      }
      else
      {
        if(SaveRequested)
        {
          if(_lastframeEvent > DateTime.UtcNow.AddSeconds(-1))
          {
            _writerThread = new Thread(OpenWriter);
            _writerThread.Start();
          }
        }
      }
    }
  }

  private bool _loggedFFmpegWait;

  /// <summary>
  /// Does nothing until ffmpeg is found, logging the wait only once, then applies the action chosen
  /// by Reconcile.
  /// </summary>
  public void CheckEnableDisable()
  {
    CheckStateDivergence();
    if(!FindFFmpegBase.Found)
    {
      if(!_loggedFFmpegWait) Logger.LogError("Device waiting for ffmpeg", AgentControl, false);
      _loggedFFmpegWait = true;
      return;
    }
    var action = Reconcile(
      AgentControl.IsSetEnabled, AgentControl.IsEnabled,
      AgentControl.MediaSource?.IsRunning == true,
      OwnsMediaSource, EpochStale);
    switch(action)
    {
      case Enums.ReconcileAction.None:
        return;
      case Enums.ReconcileAction.Start:
      {
        // Cap enable attempts at MaxEnablesPerSecond per one-second window,
        // shared across all devices.
        using(_enableWindowLock.EnterScope())
        {
          // Example: starts at 0.2 s, 0.4 s and 0.6 s into a window pass, and a fourth at 0.8 s is
          // refused. The break leaves the switch without enabling; because Reconcile still returns
          // Start, the device is retried on a later call once the window has reset.
          var wallSeconds = (DateTime.UtcNow - _enableWindowStart).TotalSeconds;
          if(wallSeconds >= 1.0)
          {
            _enableWindowStart = DateTime.UtcNow;
            _enablesInCurrentWindow = 0;
          }
          if(_enablesInCurrentWindow >= MaxEnablesPerSecond)
            break;
          _enablesInCurrentWindow++;
        }
        PrivateEnable();
        break;
      }
      case Enums.ReconcileAction.Stop:
        Camera cam = AgentControl as Camera;
        if(cam != null) cam.StreamHealth.Reset();
        PrivateDisable();
        break;
      // The running epoch is synced before the source is stopped, so the next reconcile does not
      // issue the restart again. While an enable or disable is in progress nothing happens, the
      // epoch stays stale, and the restart is retried on a later call.
      case Enums.ReconcileAction.StopForRestart:
        if(!_enabling && !_disabling)
        {
          Logger.LogMessage("Restarting source (config changed)", AgentControl);
          SyncRunningEpoch();
          Camera camRestart = AgentControl as Camera;
          if(camRestart != null) camRestart.StreamHealth.Reset();
          AgentControl.MediaSource?.Stop(ReasonToFinishPlaying.Restart);
          break;
        }
        break;
      // Marking the device disabled and Stopped makes the next Reconcile return Start, because the
      // device is still requested to run.
      case Enums.ReconcileAction.ForceStopped:
        if(!_enabling && !_disabling)
        {
          Logger.LogMessage("Restarting device (config changed, source idle or shared)", AgentControl);
          var camForce = AgentControl as Camera;
          if(camForce != null) camForce.StreamHealth.Reset();
          AgentControl.IsEnabled = false;
          SetState(Enums.DeviceState.Stopped);
        }
        break;
    }
  }

  // Per-second enable rate-cap state, shared across all devices.
  private const int MaxEnablesPerSecond = 3;
  /// <summary>
  /// Static, so the window and its counter are shared by every instance; _enableWindowLock guards
  /// both.
  /// </summary>
  private static int _enablesInCurrentWindow = 0;
  private static DateTime _enableWindowStart = DateTime.MinValue;
  private static readonly System.Threading.Lock _enableWindowLock = new System.Threading.Lock();

  public void Enable()
  {
    AgentControl.IsSetEnabled = true;
  }

  /// <summary>
  /// With restart set, the device stays requested on, and the configuration epoch is bumped so
  /// reconciliation restarts it.
  /// </summary>
  public void Disable(bool restart = false)
  {
    if(restart)
    {
      RequestRestart();
      return;
    }
    AgentControl.IsSetEnabled = false;
  }

  /// <summary>
  /// RequestRestart increments _configEpoch and SyncRunningEpoch copies it into _runningEpoch;
  /// while they differ, EpochStale reports that the device runs on an outdated configuration.
  /// </summary>
  private int _configEpoch = 0;
  private int _runningEpoch = 0;

  internal bool EpochStale => Volatile.Read(ref _runningEpoch) != Volatile.Read(ref _configEpoch);

  internal void SyncRunningEpoch()
  {
    Volatile.Write(ref _runningEpoch, Volatile.Read(ref _configEpoch));
  }

  public void RequestRestart()
  {
    Interlocked.Increment(ref _configEpoch);
    Enable();
  }

  /// <summary>
  /// When overridden to false, a stale epoch leads to ForceStopped rather than stopping the media
  /// source.
  /// </summary>
  internal virtual bool OwnsMediaSource => true;

  /// <summary>
  /// A pure decision table. Examples: should run, enabled, source running, owned, stale gives
  /// StopForRestart; the same with the source idle gives ForceStopped; not wanted and already
  /// disabled gives None.
  /// </summary>
  public static Enums.ReconcileAction Reconcile(bool shouldRun, bool isEnabled, bool sourceRunning, bool ownsSource, bool epochStale)
  {
    if(!shouldRun)
      return isEnabled ? Enums.ReconcileAction.Stop : Enums.ReconcileAction.None;
    if(!isEnabled)
      return Enums.ReconcileAction.Start;
    if(epochStale)
      return (sourceRunning && ownsSource) ? Enums.ReconcileAction.StopForRestart : Enums.ReconcileAction.ForceStopped;
    return Enums.ReconcileAction.None;
  }

  /// <summary>
  /// Ignored while a transition is in progress, so disable and enable calls cannot overlap.
  /// </summary>
  private void PrivateDisable()
  {
    if(_enabling || _disabling)
      return;
    AgentControl.DisableDevice();
  }

  private void PrivateEnable()
  {
    if(_enabling || _disabling)
      return;
    AgentControl.EnableDevice();
  }

  internal DateTime _reconnectTarget = DateTime.MinValue;
  /// <summary>
  /// Once _reconnectTarget has passed and the source has stopped, it resets frame, activity and
  /// alert timestamps, counts the attempt, raises alerts on the second and third attempt, and
  /// re-enables the device. The same call also raises "alertstopped" and runs the periodic restart.
  /// </summary>
  internal void CheckReconnect()
  {
    var ctrl = AgentControl.MediaSource;
    if (ctrl != null && _reconnectTarget > DateTime.MinValue && _reconnectTarget < DateTime.UtcNow && !_enabling && !_disabling)
    {
      // The connecting state is shown from the second attempt on, so a single quick reconnect
      // stays quiet.
      if(_reconnectCount > 1)
        AgentControl.SetConnecting();
      if (!ctrl.IsRunning)
      {
        _lastframeEvent = DateTime.MinValue;
        _firstframeEvent = DateTime.MinValue;
        ActivityDetected = false;
        LastAlerted = DateTime.MinValue;
        _reconnectCount++;
        _needAnalyzer = true;
        if(_reconnectCount == 2)
        {
          DoAlert("disconnect");
          if(Recording)
          {
            // RecordSwitch(false) clears ForcedRecording, so it is saved and restored; CheckRecord
            // can then resume a forced recording once frames flow again.
            bool force = AgentControl.ForcedRecording;
            RecordSwitch(false, "", false);
            AgentControl.ForcedRecording = force;
          }
        }
        if(_reconnectCount == 3)
          DoAlert("reconnectfailed");
        
        if(!_enabling && !_disabling)
        {
          Logger.LogMessage("Reconnecting", AgentControl);
          // Clearing the target before EnableDevice means this branch will not run again until a
          // new target is set.
          _reconnectTarget = DateTime.MinValue;
          IsEnabled = false;
          AgentControl.EnableDevice();
          return;
        }

      }
    }
    else if (ctrl != null)
      ctrl.Tick();
    // Emits "alertstopped" only after the interval since the last alert has lapsed and no merged
    // alert is pending, then clears the flag so it fires once.
    if(LastAlerted != DateTime.MinValue && (DateTime.UtcNow - LastAlerted).TotalSeconds > MinimumInterval && _raiseStop && !HasPendingAlert)
    {
      DoAlert("alertstopped");
      _raiseStop = false;
    }
    // The first call arms the timer; on expiry the timer is re-armed, and the source restarts only
    // if a frame has arrived since the last reset.
    if(AgentControl.ReconnectInterval > 0 && AgentControl.IsEnabled)
    {
      if(_autoReconnectTarget == DateTime.MinValue)
        _autoReconnectTarget = DateTime.UtcNow.AddSeconds(AgentControl.ReconnectInterval);
      if(_autoReconnectTarget < DateTime.UtcNow)
      {
        _autoReconnectTarget = DateTime.UtcNow.AddSeconds(AgentControl.ReconnectInterval);
        if(_firstframeEvent != DateTime.MinValue)
          AgentControl.MediaSource?.Restart();
      }
    }
  }

  public bool UploadCloudNext { get; set; }
  public bool UploadFTPNext { get; set; }


  /// <summary>
  /// Runs on the writer thread. When it cancels, SaveRequested is cleared so a later StartSaving
  /// can claim the slot again.
  /// </summary>
  internal void OpenWriter()
  {
    if(Recording || RecordFailed || _nextSaveAttempt > DateTime.UtcNow)
    {
      using (_recordStateLock.EnterScope())
      {
        SaveRequested = false;
      }
      if(Recording) Logger.LogMessage("Cancel openwriter (already recording)");
      if(RecordFailed) Logger.LogMessage("Cancel openwriter (record failed)");
      if(_nextSaveAttempt > DateTime.UtcNow) Logger.LogMessage("Cancel openwriter (next save attempt in future)");
      return;
    }
    if(AgentControl.RecordMode == Enums.RecordMode.Disabled)
    {
      Logger.LogMessage("Recording blocked as record mode set to None", AgentControl);
      AgentControl.ForcedRecording = false;
      using (_recordStateLock.EnterScope())
      {
        SaveRequested = false;
      }
      return;
    }
    // Tags are taken and cleared before opening, so they belong to this recording only.
    string tags = SaveTags;
    SaveTags = "";
    string filename = Helper.GenerateFilename(AgentControl, AgentControl.Filename, AgentControl.FileExtension, DateTime.Now);
    _recordingStartTime = DateTime.UtcNow;
    Logger.LogMessage("StartSaving", AgentControl);
    // Hold the WriterOpening window from before Open starts so concurrent
    // StartSaving calls bounce off while we're still setting up.
    using (_recordStateLock.EnterScope())
    {
      // If no opened callback arrives, the 10-second window lets StartSaving claim again once it
      // lapses.
      _writerOpeningUntil = DateTime.UtcNow.AddSeconds(10);
    }
    try
    {
      if(Statics.IsNetworkPathWindows(AgentControl.Folder))
        Statics.CreateNetworkShare(AgentControl.Dir);
      if(!Directory.Exists(AgentControl.Folder))
        Directory.CreateDirectory(AgentControl.Folder);
      if (AgentControl as Camera is { } camera)
      {
        var codec = camera.Microphone is { IsEnabled: true, Source: not null } ? camera.EncodeAudioCodec : AVCodecID.AV_CODEC_ID_NONE;
        var width = camera.Width;
        var height = camera.Height;
        // resize is a percentage reduction, and odd results are rounded up to even. Example: width
        // 1366 with resize 50 gives 683, which becomes 684.
        if(camera.CameraObject.recorder.resize != 0)
        {
          width = Convert.ToInt32(width * ((100 - camera.CameraObject.recorder.resize) / 100.0));
          height = Convert.ToInt32(height * ((100 - camera.CameraObject.recorder.resize) / 100.0));
          if(width % 2 != 0)
            width++;
          if(height % 2 != 0)
            height++;
        }
        WriteBuffer.Open(filename, width, height, codec, tags, RecorderRecordingOpened, RecorderRecordingClosed, RecorderRecordingUpdated);
      }
      else
      {
        // Devices other than cameras record audio only; the codec follows the extension, and MP3
        // is the default for any other extension.
        AVCodecID codec = AVCodecID.AV_CODEC_ID_MP3;
        switch(AgentControl.FileExtension)
        {
          case ".wav":
            codec = AVCodecID.AV_CODEC_ID_PCM_S16LE;
            break;
          case ".ogg":
            codec = AVCodecID.AV_CODEC_ID_VORBIS;
            break;
        }
        WriteBuffer.Open(filename, codec, tags, RecorderRecordingClosed);
      }
      
      // The plugin's answer to "RecordingStart", when not empty, is applied as tags on the new
      // recording.
      var aiTags = SendPluginEvent("RecordingStart");
      if(!string.IsNullOrEmpty(aiTags))
        WriteBuffer.SetTags(aiTags);
    }
    catch(Exception ex)
    {
      // On failure the opening window is cleared and saving is held off for 5 seconds;
      // SaveRequested stays set, so the next OpenWriter run cancels while _nextSaveAttempt lies
      // ahead and clears it.
      using (_recordStateLock.EnterScope())
      {
        _writerOpeningUntil = DateTime.MinValue;
      }
      Logger.LogException(ex, AgentControl);
      _nextSaveAttempt = DateTime.UtcNow.AddSeconds(5);
      Logger.LogMessage("Retry in 5 seconds", AgentControl);
      StopSaving(true);
      return;
    }

    // Raised only after Open returns without throwing, with the filename generated above.
    AgentControl.DoAlert("recordingstarted", tags, "", "", filename, null, null, null, null, null);
    using (_recordStateLock.EnterScope())
    {
      SaveRequested = false;
    }
  }

  /// <summary>
  /// Clears the opening window, copies the alert origin onto the recorder and keeps it as
  /// CurrentWriter. For files that support playback, a database record is added in the background
  /// and stored as CurrentRecordingFile, which the updated and closed handlers then reuse.
  /// </summary>
  private void RecorderRecordingOpened(object sender, EventArgs e)
  {
    Logger.LogMessage("Recording Opened", AgentControl);
    // Clear the WriterOpening gate now that the writer is established.
    using (_recordStateLock.EnterScope())
    {
      _writerOpeningUntil = DateTime.MinValue;
    }
    // Tag the recorder with the alert flags before the file is added.
    if(sender is IRecorder recObj)
    {
      recObj.ContainsAIAlert = _fromAIAlert;
      // An AI alert also counts as a plain alert, and either kind adds the "alert" tag.
      recObj.ContainsAlert = _fromAIAlert || _fromAlert;
      if(_fromAIAlert || _fromAlert)
        Statics.MergeTags(recObj, "alert");
      CurrentWriter = recObj;
    }
    if(sender is not IRecorder rec)
      return;
    if(!rec.Filename.SupportsRecordingPlayback())
      return;
    var agentFile = Statics.GenerateAgentFile(AgentControl, rec);
    Task.Run(async () =>
    {
      if(!rec.SavedThumb && AgentControl.ObjectTypeID == 2)
        rec.SetMaxLevel(AgentControl, null, 0);
      agentFile.ID = await Statics.FileAdd(agentFile).ConfigureAwait(false);
      WriteBuffer.CurrentRecordingFile = agentFile;
      Logger.LogMessage("Recording Created", AgentControl);
      NewFileAdded?.Invoke(AgentControl, agentFile);
      RTCServer.SendToAll("recordStart", AgentControl.ObjectName, agentFile.JSONDescription, AgentControl);
    });
  }

  /// <summary>
  /// Refreshes the stored record's flags from the recorder. It does nothing until the opened
  /// handler's background task has set CurrentRecordingFile.
  /// </summary>
  private void RecorderRecordingUpdated(object sender, EventArgs e)
  {
    if(sender is not IRecorder rec)
      return;
    try
    {
      if(rec.Filename.SupportsRecordingPlayback() && WriteBuffer.CurrentRecordingFile != null)
      {
        var agentFile = Statics.UpdateFileFlagsFromRecorder(WriteBuffer.CurrentRecordingFile, rec);

        Task.Run(async () =>
        {
          await Statics.FileAdd(agentFile).ConfigureAwait(false);
          RTCServer.SendToAll("recordUpdate", AgentControl.ObjectName, agentFile.JSONDescription, AgentControl);
        });
      }
    }
    catch(Exception ex)
    {
      Logger.LogException(ex);
    }
  }

  /// <summary>
  /// Detaches all three handlers first, so a recorder reports to this instance only once. A file
  /// with more than 2 frames gets a thumbnail, plugin tags, a stored record and uploads; a shorter
  /// one is removed from the database and deleted from disk.
  /// </summary>
  private void RecorderRecordingClosed(object sender, EventArgs e)
  {
    if(sender is not IRecorder rec)
      return;
    Logger.LogMessage("Recording Closed", AgentControl);
    // Flag a failed raw writer on the write buffer.
    WriteBuffer.RawRecordFailed = false;
    if(sender is RawWriter rw && rw.Failed) WriteBuffer.RawRecordFailed = true;
    rec.RecordingClosed -= RecorderRecordingClosed;
    rec.RecordingOpened -= RecorderRecordingOpened;
    rec.RecordingUpdated -= RecorderRecordingUpdated;
    bool success = true;
    try
    {
      if(rec.FramesWritten > 2)
      {
        if(rec.MaxFrame != null)
        {
          ImageHelpers.SaveThumb((Camera)AgentControl, rec.Filename, rec.MaxFrame);
          rec.MaxFrame.Dispose();
          rec.MaxFrame = null;
        }
        string aiTags = SendPluginEvent("RecordingStop");
        if(!string.IsNullOrEmpty(aiTags))
          rec.Tags = aiTags;
        // A record created at open is updated; otherwise a new record is added and announced as a
        // new file.
        if(rec.Filename.SupportsRecordingPlayback() && WriteBuffer.CurrentRecordingFile != null)
        {
          var agentFile = WriteBuffer.CurrentRecordingFile;
          agentFile = Statics.UpdateFileFlagsFromRecorder(agentFile, rec, true);
          Task.Run(async () =>
          {
            await Statics.FileAdd(agentFile).ConfigureAwait(false);
            RTCServer.SendToAll("recordStop", AgentControl.ObjectName, agentFile.JSONDescription, AgentControl);
          });
        }
        else
        {
          var agentFile = Statics.GenerateAgentFile(AgentControl, rec);
          
          Task.Run(async () =>
          {
            await Statics.FileAdd(agentFile).ConfigureAwait(false);
            NewFileAdded?.Invoke(AgentControl, agentFile);
            RTCServer.SendToAll("newEvent", AgentControl.ObjectName, agentFile.JSONDescription, AgentControl);
          });
        }
        FileOperations.SetFilePermissions(rec.Filename);
        if(AgentControl.UploadCloudRecordings || AgentControl.UploadCloudNext)
        {
          if(!Statics.Restricted)
            CloudGateway.Upload(AgentControl, rec.Filename);
        }

        // The one-shot "next" upload flags are cleared whether or not an upload ran.
        AgentControl.UploadCloudNext = false;
        if(AgentControl.FTPRecordings || AgentControl.UploadFTPNext)
          FTP.FtpRecording(rec.Filename);
        AgentControl.UploadFTPNext = false;
      }
      else
      {
        try
        {
          rec.MaxFrame?.Dispose();
          rec.MaxFrame = null;
          Logger.LogMessage("File doesn't contain enough frames - deleting", AgentControl);
          AgentDatabase.Database.DeleteAgentFile(AgentControl.ObjectID, AgentControl.ObjectTypeID, Path.GetFileName(rec.Filename));
          success = false;
          if(File.Exists(rec.Filename))
          {
            var fn = rec.Filename;
            Task.Run(async () =>
            {
              // The delete waits 3 seconds, and a failure is logged rather than thrown.
              await Task.Delay(3000);
              try
              {
                File.Delete(fn);
              }
              catch(Exception ex)
              {
                Logger.LogException(ex, AgentControl);
              }
            });
          }
        }
        catch(Exception ex)
        {
          Logger.LogException(ex, AgentControl);
        }
      }
      if(success)
        AgentControl.DoAlert("recordingstopped", rec.Tags, "", "", rec.Filename, null, null, null, null, null);
      else
        AgentControl.DoAlert("recordingfailed", "", "", "", rec.Filename, null, null, null, null, null);
    }
    catch(Exception ex)
    {
      Logger.LogException(ex, AgentControl);
    }

    // Reset after every close so a new StartSaving can claim the slot.
    SaveRequested = StopSaveRequested = false;
    _fromAlert = _fromAIAlert = false;
    RTCServer.SendToAll("recordingStop", "", AgentControl);
  }

  public void GroupSetDetected()
  {
    ActivityDetected = true;
    if(AgentControl.RecordMode == Enums.RecordMode.GroupDetect)
      StartSaving("detected");
  }

  /// <summary>
  /// ForcedRecording is set first. With useInactivity the recording is not stopped here: activity
  /// is marked now, so CheckRecord ends it once InactiveRecordTime passes without activity.
  /// </summary>
  public string RecordSwitch(bool record, string tags = "", bool useInactivity = false)
  {
    AgentControl.ForcedRecording = record;
    if(!record)
    {
      if(useInactivity)
      {
        ActivityDetected = true;
        return "OK";
      }
      StopSaving(true, tags);
    }
    else
    {
      StartSaving(tags);
    }   
    return "OK";
  }

  internal bool _updateResources = true;
  /// <summary>
  /// Applies the Active setting, sends the device data to clients, and flags resources for refresh.
  /// </summary>
  public void Apply()
  {
    if(AgentControl.Active)
      AgentControl.Enable();
    else
      AgentControl.Disable();
    RTCServer.SendToAll("apply", "", JsonProcessor.GetObjectData(AgentControl), AgentControl);
    UpdateResources();
  }

  public void UpdateResources()
  {
    _updateResources = true;
  }

  public void UpdateSunRiseSchedule()
  {
    _schedule.UpdateSunRiseSchedule();
  }

  public List<ConfigurationData.objectsScheduleEntry> Schedule => _schedule.Schedule;

  internal DateTime _activityDetected = DateTime.MinValue;
  internal DateTime _lastActivityNotification = DateTime.MinValue;
  internal DateTime _lastMotionNotification = DateTime.MinValue;
  internal DateTime _lastAlerted = DateTime.MinValue;

  private DateTime _lastPush = DateTime.MinValue;
  internal bool _pluginUpdate = true;
  
  /// <summary>
  /// Returns true when the last allowed push is under 5 seconds old. Only allowed pushes move the
  /// timestamp, so a push at 0 s allows one at 6 s even if another was throttled at 3 s.
  /// </summary>
  public bool ThrottlePush()
  {
    bool notification =  (DateTime.UtcNow - _lastPush).TotalSeconds < 5;
    if (!notification)
      _lastPush = DateTime.UtcNow;
    if(notification)
      Logger.LogMessage("Push throttled (5 sec minimum interval)", AgentControl);
    return notification;
  }

  public string LastLog { get; set; } = "";

  internal DateTime _firstframeEvent = DateTime.MinValue;

  /// <summary>
  /// Starts at construction time, so OpenWriter's future-time check does not block the first save.
  /// </summary>
  internal DateTime _nextSaveAttempt = DateTime.UtcNow;
  /// <summary>
  /// When idle, it starts saving if a frame arrived within the last second and a trigger or forced
  /// recording is active. When recording, it stops after MaxRecordTime, or, if not forced or
  /// triggered, once MinRecordTime has passed with no activity for InactiveRecordTime. Example:
  /// with MinRecordTime 10 and InactiveRecordTime 5, a recording at 12 s whose last activity was 6
  /// s ago stops.
  /// </summary>
  public void CheckRecord()
  {
    if(!Recording)
    {
      if(_lastframeEvent > DateTime.UtcNow.AddSeconds(-1))
      {
        if(TriggeredRecording)
        {
          StartSaving(TriggeredTags);
        }
        else if(AgentControl.ForcedRecording)
        {
          StartSaving(TriggeredTags);
        }
      }
    }
    else
    {
      double time = (DateTime.UtcNow - _recordingStartTime).TotalSeconds;
      if(time > AgentControl.MaxRecordTime)
        StopSaving();
      else if(!AgentControl.ForcedRecording && time > AgentControl.MinRecordTime && (DateTime.UtcNow - _activityDetected).TotalSeconds > AgentControl.InactiveRecordTime)
      {
        if(!TriggeredRecording)
          StopSaving();
      }
    }
  }

  internal DateTime _recordingStartTime = DateTime.MinValue;
  internal DateTime _autoReconnectTarget = DateTime.MinValue;
  internal string _sourceError = "";
  internal DateTime _lastRecordFailed = DateTime.MinValue;
}
