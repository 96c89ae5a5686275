/*
 * Runs one configured audio input: it builds an audio source from the settings, takes each
 * incoming frame, and turns it into level readings, a spectrum, detection and alert events, speech
 * recognition input and recorded buffer data. EnableMicrophoneSource picks and starts the source
 * and wires its events. SourceAudioAvailable runs the optional plugin, the recognizer, the NAudio
 * sample channel and the FFT aggregator; reading through the aggregator fires the volume meter
 * callback, which feeds the Levels setter where detection happens. ProcessAlert handles the
 * resulting alerts. SourcePlayingFinished, DisableDevice and IntermittentTickAsync handle
 * stopping, restarting and reconnect timing through shared flags such as _connecting,
 * _needAnalyzer and _pluginUpdate.
 */
using System.Xml.Serialization;
using AlmeLio.AI.Audio;
using AlmeLio.Sources;
using AlmeLio.Sources.Audio.streams;
using AlmeLio.Sources.Combined;
using AlmeLio.Sources.Combined.FFAsync;
using AlmeLio.Sources.Video;
using AlmeLio.Enums;
using AlmeLio.Utilities;
namespace AlmeLio.Objects;

using System.Collections.Generic;
using System;
using System.Drawing;
using Math = System.Math;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AI;
using Emgu.CV;
using global::FFmpeg.AutoGen;
using Helpers;
using Imaging;
using MailKit;
using Microsoft.Extensions.Logging;
using MimeKit;
using MQTT;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Server.WebRTC;
using Sources.Audio;
using SignalR;
using Sources;
using Sources.Audio.streams;
using Sources.Combined;
using Sources.Combined.FFAsync;
using Sources.Video;
using SQL;
using Utilities;
using static AlmeLio.Utilities.PluginHelper.PluginConfig;

/// <summary>
/// Almost every setting is read from or written to MicrophoneObject, so replacing it through
/// DataObject changes the control's behaviour at once. Audio can be handed to a paired camera, and
/// while one is paired this control neither records nor buffers frames itself.
/// </summary>
public class Microphone : AgentControlBase, IAgentControl, IDisposable, IAsyncTickable
{
    public static Supports[] SupportedPluginTypes = [Supports.Audio];
    /// <summary>
    /// Backing configuration for nearly every property here; the Dir getter writes a corrected
    /// directoryIndex back into it.
    /// </summary>
    public ConfigurationData.objectsMicrophone MicrophoneObject;
    /// <summary>
    /// Built once in the constructor; SourceAudioAvailable passes frames to it only when listening
    /// is enabled and the listen mode or an AI trigger allows it.
    /// </summary>
    private readonly AudioRecognizer _recognizer;

    /// <summary>
    /// Cleared on every source enable; together with loopfile, it decides whether an end-of-stream
    /// restarts playback in SourcePlayingFinished.
    /// </summary>
    private bool _isDirectoryPlayback;

    /// <summary>
    /// MinValue means no sound period is open; the Levels setter sets it on the first in-range
    /// level and resets it after motiontimeout seconds of out-of-range levels.
    /// </summary>
    private System.DateTime _soundFirstDetected;
    /// <summary>
    /// Time of the latest in-range level; it measures both the silence timeout and the length of a
    /// sound period for the "detected" alert mode.
    /// </summary>
    private System.DateTime _soundLastDetected;
    public string AISummary;
    /// <summary>
    /// Length of the current frame after the plugin may have replaced its bytes.
    /// </summary>
    private int byteLength;
    public int CloudUploadCounter;
    private SampleAggregator _aggregator;
    /// <summary>
    /// One instance is refilled by SetData for each frame raised through AudioAvailable, so its
    /// contents change with the next frame.
    /// </summary>
    private readonly DataAvailableEventArgs dataAvailableEventArgs = new();
    /// <summary>
    /// One second of audio in the source's format, built on the first frame after each enable; the
    /// sample channel and aggregator read from it.
    /// </summary>
    private BufferedWaveProvider _bwpsamples;
    private HashSet<string> _findObjectSet;
    /// <summary>
    /// The array is replaced when the channel count changes; volatile makes other threads read the
    /// latest reference.
    /// </summary>
    private volatile float[] _levels;
    /// <summary>
    /// A future time until which AITriggered is true; MinValue keeps it false.
    /// </summary>
    private System.DateTime _lastAudioAITriggered = System.DateTime.MinValue;
    /// <summary>
    /// Holds up to one second of samples at the source rate; the aggregator reads into a slice of
    /// it.
    /// </summary>
    private float[] _sampbuff;
    private SampleChannel _sampleChannel;
    /// <summary>
    /// Each read of Fft moves this one second ahead; until it passes, the volume meter callback
    /// does not raise NewFramePostProcessHandler, and spectrum updates come from the FFT callback
    /// instead.
    /// </summary>
    private System.DateTime _spectrumGenerateTarget = System.DateTime.MinValue;
    /// <summary>
    /// 64 spectrum bins filled on a log scale by FillFftBinsLog and reset to zero results on each
    /// EnableDevice.
    /// </summary>
    private FFTResult[] _fftResults = new FFTResult[64];


    /// <summary>
    /// The recognizer exists before init runs, and the housekeeping registration comes last, after
    /// the control is fully set up.
    /// </summary>
    public Microphone(ConfigurationData.objectsMicrophone m)
    {
        AgentControl = this;
        MicrophoneObject = m;
        _recognizer = new AudioRecognizer(this);
        init();
        HousekeepingService.Instance.Register(this);
    }

    public IAudioSource Source { get; private set; }

    public int IconIndex => MicrophoneObject.settings.iconindex;

    public string PushTemplate => MicrophoneObject.alerts.pushtemplate;

    public string DeviceType => "Microphone";
    public int ObjectTypeID => 1;

    public AlertResetMode AlertResetMode => (AlertResetMode)MicrophoneObject.alerts.resetmode;
    public int BufferSeconds => MicrophoneObject.recorder.buffer;

    public object DataObject
    {
        get => MicrophoneObject;
        set => MicrophoneObject = (ConfigurationData.objectsMicrophone)value;
    }

    public int ObjectID => MicrophoneObject.id;

    public string CloudFolder => MicrophoneObject.settings.cloudprovider.remoteFolder;

    /// <summary>
    /// Every write persists the object schedule, including writes made during enable and disable.
    /// </summary>
    public bool IsSetEnabled
    {
        get => MicrophoneObject.settings.active;
        set
        {
            MicrophoneObject.settings.active = value;
            Statics.SaveObjectsSchedule();
        }
    }

    public bool Talking { get; set; }

    public bool Listening { get; set; }

    /// <summary>
    /// Reads true when the recorder flag is set or when detector.recordmode is 6; the setter only
    /// writes the flag, so with record mode 6 assigning false still reads back true.
    /// </summary>
    public bool ForcedRecording
    {
        get => MicrophoneObject.recorder.recording || MicrophoneObject.detector.recordmode == 6;
        set
        {
            MicrophoneObject.recorder.recording = value;
            Statics.SaveObjectsSchedule();
        }
    }


    public string ObjectName => MicrophoneObject.name;

    public bool CanTalk => false;

    public bool CanListen => true;

    /// <summary>
    /// False while a camera is paired, which matches SourceAudioAvailable skipping CheckRecord and
    /// WriteBuffer in that case.
    /// </summary>
    public bool CanRecord => PairedControl == null && IsEnabled;

    public bool CanGrab => false;

    public bool HasFiles => true;

    public bool CanEnable => true;

    public bool SavingTimeLapse => false;


    public bool Messaging
    {
        get => MicrophoneObject.settings.messaging;
        set => MicrophoneObject.settings.messaging = value;
    }

    /// <summary>
    /// An error state takes precedence over the enabled state when picking the icon.
    /// </summary>
    public string Icon
    {
        get
        {
            if (ErrorState)
                return "alert-circle";
            if (IsSetEnabled)
                return "volume-high";
            return "volume-off";
        }
    }

    public string Color => MicrophoneObject?.settings?.color ?? "";

    public int MinimumIntervalAlert
    {
        get => MicrophoneObject.alerts.minimuminterval;
        set => MicrophoneObject.alerts.minimuminterval = value;
    }

    public long UsedBytes
    {
        get => MicrophoneObject.settings.usedbytes;
        set => MicrophoneObject.settings.usedbytes = value;
    }

    public bool PreferTCP
    {
        get => MicrophoneObject.settings.prefer_tcp;
        set => MicrophoneObject.settings.prefer_tcp = value;
    }

    public bool HTTPTunneling
    {
        get => MicrophoneObject.settings.http_tunneling;
        set => MicrophoneObject.settings.http_tunneling = value;
    }

    public bool LowDelay
    {
        get => MicrophoneObject.settings.low_delay;
        set => MicrophoneObject.settings.low_delay = value;
    }

    /// <summary>
    /// False only when sourceindex is 4; DisableDevice stops the source and Dispose disposes it
    /// only when this is true.
    /// </summary>
    internal override bool OwnsMediaSource => MicrophoneObject.settings.sourceindex != 4;

    /// <summary>
    /// Finds the camera configuration whose micpair equals this object's id, then the live control
    /// with type 2 and that id, and returns it only if it is a Camera. It is recomputed with linear
    /// scans on every access.
    /// </summary>
    public IAgentControl PairedControl {
        get
        {
            var c = Statics.Cameras.FirstOrDefault(p => p.settings.micpair == ObjectID);
            if (c != null)
            {
                var c1 = Statics.Controls.FirstOrDefault(p=>p.ObjectTypeID==2 && p.ObjectID == c.id);
                if (c1 != null)
                    return c1 as Camera;
            }

            return null;
        }
    }

    /// <summary>
    /// True until the time set by TriggerAudio passes.
    /// </summary>
    private bool AITriggered => System.DateTime.UtcNow < _lastAudioAITriggered;

    public double MinSensitivity
    {
        get => MicrophoneObject.detector.minsensitivity;
        set => MicrophoneObject.detector.minsensitivity = value;
    }

    public double MaxSensitivity
    {
        get => MicrophoneObject.detector.maxsensitivity;
        set => MicrophoneObject.detector.maxsensitivity = value;
    }

    public float Gain
    {
        get => MicrophoneObject.detector.gain;
        set => MicrophoneObject.detector.gain = value;
    }

    public string PluginName => !string.IsNullOrEmpty(MicrophoneObject.settings.plugin)
        ? MicrophoneObject.settings.plugin
        : "None";

    public bool MQTTPush
    {
        get => MicrophoneObject.settings.mqttpush;
        set => MicrophoneObject.settings.mqttpush = value;
    }
    
    public bool GeoFenceEvents
    {
        get => MicrophoneObject.settings.geofenceevents;
        set => MicrophoneObject.settings.geofenceevents = value;
    }


    public bool HasAudio => true;

    public bool PushEnabled
    {
        get => MicrophoneObject.alerts.push;
        set => MicrophoneObject.alerts.push = value;
    }

    public string Location
    {
        get
        {
            if (MicrophoneObject.locationIndex < 0 || MicrophoneObject.locationIndex >= Statics.Locations.Count)
                return null;
            return Statics.Locations[MicrophoneObject.locationIndex].name;
        }
    }

    public int ReconnectStrategy => MicrophoneObject.settings.reconnectstrategy;

    public bool StorageManagement => MicrophoneObject.settings.storagemanagement.enabled;

    public bool Archive
    {
        get => MicrophoneObject.settings.storagemanagement.archive;
        set => MicrophoneObject.settings.storagemanagement.archive = value;
    }

    public int MaxAge => MicrophoneObject.settings.storagemanagement.maxage;

    public int MaxSize => MicrophoneObject.settings.storagemanagement.maxsize;

    public DeviceTypesAudio SourceType => (DeviceTypesAudio)MicrophoneObject.settings.sourceindex;

    /// <summary>
    ///     Gets the human readable source type name.
    ///     Converts enum names (e.g., "FFMPEG") to user-friendly names (e.g., "network microphone").
    /// </summary>
    public string SourceTypeName =>
        SourceType.ToString().ToLowerInvariant() switch
        {
            "local" => "local device",
            "ffmpeg" => "network microphone",
            "wavstream" => "wave",
            var s => s // Return the lowercase enum name directly for other types
        };

    public int TriggeredDuration => MicrophoneObject.recorder.triggeredduration;
    public int ReconnectInterval => MicrophoneObject.settings.reconnectinterval;

    public ISource MediaSource => Source;

    public string MediaURL => MicrophoneObject.settings.sourcename;

    /// <summary>
    /// Taking the larger of the two values keeps the maximum valid when the settings are reversed:
    /// maxrecordtime 10 and minrecordtime 30 give MaxRecordTime 30 and MinRecordTime 10.
    /// </summary>
    public int MaxRecordTime => Math.Max(MicrophoneObject.recorder.maxrecordtime, MicrophoneObject.recorder.minrecordtime);

    public int MinRecordTime =>
        Math.Min(MicrophoneObject.recorder.maxrecordtime, MicrophoneObject.recorder.minrecordtime);

    /// <summary>
    /// Built as the media directory entry, then "audio", then the object's directory, each followed
    /// by the separator.
    /// </summary>
    public string Folder => Dir.Entry + "audio" + Statics.DS + MicrophoneObject.directory + Statics.DS;

    /// <summary>
    /// Falls back to the first media directory when the stored index matches none, and stores that
    /// ID back. First throws if no media directories are configured.
    /// </summary>
    public ConfigurationData.configurationDirectory Dir
    {
        get
        {
            var dir = Statics.Conf.MediaDirectories.FirstOrDefault(p => p.ID == MicrophoneObject.settings.directoryIndex) ??
                      Statics.Conf.MediaDirectories.First();
            MicrophoneObject.settings.directoryIndex = dir.ID;
            return dir;
        }
    }

    public string ObjectDirectory => MicrophoneObject.directory;

    public int ActivityTimeout => MicrophoneObject.detector.motiontimeout;

    public int InactiveRecordTime => MicrophoneObject.recorder.inactiverecord;

    /// <summary>
    /// Only a real change arms or disarms and sends the MQTT "alertsarmed" event; this setter does
    /// not save the schedule.
    /// </summary>
    public bool Alerts
    {
        get => MicrophoneObject.alerts.active;
        set
        {
            if (value != MicrophoneObject.alerts.active)
            {
                if (value)
                    Arm();
                else
                    DisArm();

                if (MicrophoneObject.settings.mqttpush)
                    MQTTGateway.ProcessEvent(this, "alertsarmed", value ? "true" : "false");
            }
        }
    }


    public RecordMode RecordMode
    {
        get => (RecordMode)MicrophoneObject.detector.recordmode;
        set => MicrophoneObject.detector.recordmode = (int)value;
    }

    /// <summary>
    /// Writes the same detector flag as MotionDetector, but also publishes "detectorenabled" over
    /// MQTT when mqttpush is on.
    /// </summary>
    public bool Detect
    {
        get => MicrophoneObject.detector.enabled;
        set
        {
            MicrophoneObject.detector.enabled = value;

            if (MicrophoneObject.settings.mqttpush)
                MQTTGateway.ProcessEvent(this, "detectorenabled", value ? "true" : "false");
        }
    }

    public bool Connected => IsSetEnabled && !_connecting && !ErrorState;

    /// <summary>
    /// The getter maps the flags to a mode name: enabled with detection, a RecordMode of Manual and
    /// no forced recording gives "Monitor", because "Modect" needs Alert or Detect mode. The setter
    /// enables the device before changing flags, and strings it does not recognize are ignored.
    /// </summary>
    public string Function
    {
        get
        {
            var function = "None";

            if (IsSetEnabled)
            {
                function = "Monitor";
                if (Detect)
                {
                    if (ForcedRecording)
                        function = "Redect";
                    else if (RecordMode == RecordMode.Alert || RecordMode == RecordMode.Detect)
                        function = "Modect";
                }
                else if (ForcedRecording)
                {
                    function = "Record";
                }
            }

            return function;
        }
        set
        {
            switch (value.ToLowerInvariant())
            {
                //None
                case "none":
                    Disable(false);
                    break;
                //Monitor
                case "monitor":
                    Enable();
                    Detect = false;
                    ForcedRecording = false;
                    break;
                //Modect
                case "modect":
                    Enable();
                    // Modect always sets Detect mode, whereas "redect" and "record" only replace a
                    // Disabled mode.
                    RecordMode = RecordMode.Detect;
                    Detect = true;
                    ForcedRecording = false;
                    break;
                //Redect
                case "redect":
                    Enable();
                    Detect = true;
                    if (RecordMode == RecordMode.Disabled)
                        RecordMode = RecordMode.Detect;

                    ForcedRecording = true;
                    // Saving is started immediately here; the "record" case sets ForcedRecording
                    // without calling StartSaving.
                    StartSaving("", false, false);
                    break;
                //Record
                case "record":
                    Enable();
                    Detect = false;
                    if (RecordMode == RecordMode.Disabled)
                        RecordMode = RecordMode.Manual;

                    ForcedRecording = true;
                    break;
            }
        }
    }

    public bool UploadCloudRecordings => MicrophoneObject.settings.cloudprovider.recordings;

    public bool FTPRecordings => MicrophoneObject.recorder.ftpenabled;
    public string FTPRecordingIdent => MicrophoneObject.recorder.ftpidentrecordings;

    /// <summary>
    /// Schedule state is held by _schedule rather than by the configuration object.
    /// </summary>
    public bool ScheduleActive
    {
        get => _schedule.ScheduleActive;
        set => _schedule.ScheduleActive = value;
    }

    public bool PluginEnabled
    {
        get => MicrophoneObject.settings.pluginenabled;
        set => MicrophoneObject.settings.pluginenabled = value;
    }

    public int ReconnectCount => _reconnectCount;

    public bool SaveThumbs => false;

    public bool MotionDetector
    {
        get => MicrophoneObject.detector.enabled;
        set => MicrophoneObject.detector.enabled = value;
    }

    public int LocationIndex
    {
        get => MicrophoneObject.locationIndex;
        set => MicrophoneObject.locationIndex = value;
    }

    public int AlertGroupIndex
    {
        get => MicrophoneObject.alertGroupIndex;
        set => MicrophoneObject.alertGroupIndex = value;
    }

    public string AccessGroups => MicrophoneObject.settings.accessgroups;

    public string AlertGroup => MicrophoneObject.alerts.groupname;

    public bool Active => MicrophoneObject.settings.active;


    /// <summary>
    /// Empty while not recording, and also when reading the writer throws.
    /// </summary>
    public string CurrentRecordingFilename
    {
        get
        {
            try
            {
                return Recording ? CurrentWriter?.Filename ?? "" : "";
            }
            catch
            {
                return "";
            }
        }
    }

    /// <summary>
    /// Returns a one-element array until the first meter reading arrives.
    /// </summary>
    public float[] Levels
    {
        get => _levels ?? (_levels = new float[1]); 
        // Scales the caller's array in place by the detector gain, capped at 1, then copies it:
        // with gain 2, samples 0.3 and 0.7 become 0.6 and 1. The loudest channel goes into
        // HistoryBuffer before the detection checks, which run only when the detector is enabled.
        set
        {
            if (_levels == null || value.Length != _levels.Length)
                _levels = new float[value.Length];
            for (var index = 0; index < value.Length; index++)
                value[index] = Math.Min(1, value[index] * MicrophoneObject.detector.gain);
            value.CopyTo(_levels, 0);
            HistoryBuffer.Add(value.Max());

            if (!MicrophoneObject.detector.enabled)
                return;

            // The loudest channel as a percentage, compared inclusively with the sensitivity
            // range: with minsensitivity 20 and maxsensitivity 100, a level of 0.35 gives 35 and
            // counts as sound.
            var lvl = _levels.Max() * 100;

            if (lvl >= MicrophoneObject.detector.minsensitivity && lvl <= MicrophoneObject.detector.maxsensitivity)
            {
                _soundLastDetected = System.DateTime.UtcNow;
                if (_soundFirstDetected == System.DateTime.MinValue)
                    _soundFirstDetected = System.DateTime.UtcNow;
                DoAlert("detected");
            }
            else
            {
                // A sound period closes only after at least one second of out-of-range levels:
                // motiontimeout 0 still waits 1000 ms, and motiontimeout 5 waits 5000 ms.
                if (_soundFirstDetected != System.DateTime.MinValue)
                    if ((System.DateTime.UtcNow - _soundLastDetected).TotalMilliseconds >
                        Math.Max(1, MicrophoneObject.detector.motiontimeout) * 1000)
                    {
                        _soundFirstDetected = System.DateTime.MinValue;
                        DoAlert("detectedstopped");
                    }
            }

            // Evaluated on every meter update, so the alert condition is checked again each time
            // it still holds. With soundinterval 3, a period that opened at t=0 and last saw sound
            // at t=3.2 raises "alert". The "notdetected" mode instead alerts once nosoundinterval
            // seconds pass since the last in-range level.
            switch (MicrophoneObject.alerts.mode)
            {
                case "detected":
                    if ((System.DateTime.UtcNow - _firstframeEvent).TotalMilliseconds < 1000)
                        break; //avoid false alarms
                    if (_soundFirstDetected != System.DateTime.MinValue)
                        if ((_soundLastDetected - _soundFirstDetected).TotalSeconds >=
                            MicrophoneObject.detector.soundinterval)
                            DoAlert("alert");
                    break;
                case "notdetected":
                    if ((System.DateTime.UtcNow - _soundLastDetected).TotalSeconds >
                        MicrophoneObject.detector.nosoundinterval)
                        DoAlert("alert");
                    break;
            }
        }
    }

    public bool AITrigger => false;

    /// <summary>
    /// The getter reloads the plugin only when _pluginUpdate is set and a plugin name is
    /// configured. The reload resets the error count and goes through the setter, which disposes
    /// the previous instance. With no name configured, the flag is cleared and the existing
    /// instance is returned unchanged.
    /// </summary>
    public object Plugin {
        get
        {
            if (_pluginUpdate && !string.IsNullOrEmpty(MicrophoneObject.settings.plugin))
            {
                _pluginErrCount = 0;
                try
                {
                    Plugin = PluginHelper.InitPlugin(MicrophoneObject.settings.plugin, null, this,
                        MicrophoneObject.settings.pluginconfig, Supports.Audio,
                        out _pluginConfig);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, this, "Plugin", false);
                    _plugin = null;
                }
            }

            _pluginUpdate = false;

            return _plugin;
        }
        // The previous plugin is disposed through a reflected Dispose method when one exists, and
        // any exception from it is swallowed.
        set
        {
            if (_plugin != null)
                try
                {
                    _plugin.GetType().GetMethod("Dispose")?.Invoke(_plugin, null);
                }
                catch
                {
                    // ignored
                }

            _plugin = value;
        }
    }

    public string FileExtension => $".{MicrophoneObject.recorder.format}";
    public string Filename => MicrophoneObject.recorder.filename;

    /// <summary>
    /// Reading this has a side effect: it suppresses spectrum notifications from the volume meter
    /// for the next second.
    /// </summary>
    public FFTResult[] Fft
    {
        get
        {
            _spectrumGenerateTarget = System.DateTime.UtcNow.AddSeconds(1);
            return _fftResults;
        }
    }

    public double TriggerLevel => MicrophoneObject?.detector?.minsensitivity ?? 0;

    /// <summary>
    /// The setter rebuilds the entries from names only, so any other fields of the existing task
    /// entries are dropped.
    /// </summary>
    public string[] Tasks
    {
        get => MicrophoneObject.tasks.entries.Select(p => p.name).ToArray();
        set
        {
            var items = new List<ConfigurationData.objectsMicrophoneTasksEntry>();
            foreach (var itm in value)
            {
                items.Add(new ConfigurationData.objectsMicrophoneTasksEntry { name = itm });
            }

            MicrophoneObject.tasks.entries = items;
        }
    }


    /// <summary>
    /// Reading the Plugin getter here can trigger a pending plugin reload.
    /// </summary>
    public string[] PluginEvents => Plugin == null ? null : _pluginConfig.PluginEvents;

    public int TimeoutMilliseconds => MicrophoneObject.settings.timeout;

    public double TriggerLevelMax => MicrophoneObject?.detector?.maxsensitivity ?? 100d;

    public event DataAvailableEventHandler AudioAvailable;
    public event DataAvailableEventHandler NewFrameHandler;
    public event AudioFrameEventHandler NewFramePostProcessHandler;
    public event LevelChangedEventHandler LevelChanged;

    public event PlayingFinishedEventHandler PlayingFinished;

    public string CurrentSourceFilename { get; set; }
    public RecordingOrigin RecordOrigin => RecordingOrigin.Encode;

    public bool FTPEnabled => MicrophoneObject.recorder.ftpenabled;

    public int FTPFileCounterMax => MicrophoneObject.recorder.ftpcountermax;

    public string FTPFilename => MicrophoneObject.recorder.ftpfilename;
    public AudioRecognizer AudioRecognizer => _recognizer;
    public double ZFactor { get; set; } = 1;

    /// <summary>
    /// Receives one value, the loudest scaled channel, per Levels update, with a capacity of 100
    /// passed to its constructor.
    /// </summary>
    public readonly AudioHistoryBuffer HistoryBuffer = new(100);

    public Point ZPoint { get; set; } = new(320, 240);

    /// <summary>
    /// While listening is enabled, every frame for the next given number of seconds goes to the
    /// recognizer, whatever the listen mode.
    /// </summary>
    public void TriggerAudio(int seconds)
    {
        _lastAudioAITriggered = System.DateTime.UtcNow.AddSeconds(seconds);
    }


    /// <summary>
    /// Handles each frame from the source. The order matters: connection state is updated first,
    /// then the plugin may replace the data, which the recognizer, analyzer, recorder buffer and
    /// AudioAvailable subscribers all use afterwards.
    /// </summary>
    private void SourceAudioAvailable(object sender, DataAvailableEventArgs e)
    {
        // A frame clears the error state and _rtindex even when the control is not enabled; the
        // rest of the processing needs IsEnabled.
        ErrorState = false;

        _rtindex = 0;

        if (!IsEnabled) return;

        _lastframeEvent = System.DateTime.UtcNow;
        // A "reconnect" alert is raised when more than two reconnect attempts came before this
        // frame; the count is then reset below.
        if (_reconnectCount > 2)
            DoAlert("reconnect");
        // The first frame after connecting marks the device Running, clears the auto-reconnect
        // target and raises the "enable" alert that EnableDevice deferred, once only.
        if (_connecting)
        {
            _connecting = false;
            SetState(DeviceState.Running);
            _autoReconnectTarget = System.DateTime.MinValue;
            if (_emitEnableEvent)
                DoAlert("enable");
            _emitEnableEvent = false;
            RTCServer.SendToAll("connected", "", this);
        }

        _reconnectCount = 0;


        // The first frame time gives the one-second guard against false "detected" alerts in the
        // Levels setter.
        if (_firstframeEvent == System.DateTime.MinValue)
            _firstframeEvent = System.DateTime.UtcNow;

        NewFrameHandler?.Invoke(this, e);

        var bytes = e.RawData;
        byteLength = e.BytesRecorded;

        if (_updateResources)
        {
            _updateResources = false;
            _sourceError = "";
            UpdatePlugin();
        }

        // The plugin may swap in a new buffer and length, and every later step in this method uses
        // them.
        if (MicrophoneObject.settings.pluginenabled)
            RunPlugin(ref bytes, ref byteLength, e.Format);

        // Mode 0 passes frames only while activity is detected, mode 1 only while alerted, and
        // mode 2 always; an active AI trigger overrides the mode.
        if (MicrophoneObject.listen.enabled)
        {
            if (AITriggered)
            {
                _recognizer.ProcessAudioFrame(bytes, e.Format.SampleRate, e.Format.Channels);
            }
            else
                switch (MicrophoneObject.listen.mode)
                {
                    case 0:
                        if (ActivityDetected)
                            _recognizer.ProcessAudioFrame(bytes, e.Format.SampleRate, e.Format.Channels);
                        break;
                    case 1:
                        if (Alerted)
                            _recognizer.ProcessAudioFrame(bytes, e.Format.SampleRate, e.Format.Channels);
                        break;
                    case 2:
                        _recognizer.ProcessAudioFrame(bytes, e.Format.SampleRate, e.Format.Channels);
                        break;
                }
        }


        // The analyzer chain needs the source's WaveFormat, which first arrives with a frame, so
        // it is built here once per enable.
        if (_needAnalyzer)
        {
            _needAnalyzer = false;
            // Holds one second of audio and drops overflow instead of throwing when reads fall
            // behind.
            _bwpsamples = new BufferedWaveProvider(e.Format, TimeSpan.FromSeconds(1))
            {
                DiscardOnBufferOverflow = true
            };
            _sampbuff = new float[e.Format.SampleRate];
            _sampleChannel = new SampleChannel(_bwpsamples);
            _sampleChannel.PreVolumeMeter += SampleChannelPreVolumeMeter;
            const int fftLength = 1024;
            // FFT over 1024 samples, disabled until the chain is fully wired.
            _aggregator = new SampleAggregator(_sampleChannel, fftLength) { PerformFFT = false };
            _aggregator.FftCalculated += AggregatorFftCalculated;
        }
        _aggregator.PerformFFT = true;

        _bwpsamples.AddSamples(bytes, 0, byteLength);
        // Reads byteLength / 2 floats, capped at the buffer size: a 3200-byte frame at 16000 Hz
        // reads 1600 floats. This read is what fires the volume meter and FFT callbacks, so Levels
        // is current on the next line.
        _aggregator.Read(_sampbuff.AsSpan(0, Math.Min(byteLength / 2, _sampbuff.Length)));


        var lvl = Levels.Max();

        // The level as a whole percentage capped at 100: 0.42 gives 42.
        var intlvl = Convert.ToInt32(Math.Min(100d, lvl * 100d));


        // With a paired camera, recording and buffering are left to it; the camera receives the
        // audio through AudioAvailable.
        if (PairedControl == null) {
            CheckRecord();
            WriteBuffer?.BufferFrame(bytes, byteLength, intlvl);
        }

        dataAvailableEventArgs.SetData(bytes, byteLength, e.Format, intlvl);
        AudioAvailable?.Invoke(this, dataAvailableEventArgs);
    }

    /// <summary>
    /// The peak of each channel goes through the Levels setter, which drives detection. The
    /// post-process notification here is skipped while Fft has been read within the last second.
    /// </summary>
    private void SampleChannelPreVolumeMeter(object sender, StreamVolumeEventArgs e)
    {
        Levels = e.MaxSampleValues;

        if (NewFramePostProcessHandler is { } handler && _spectrumGenerateTarget < System.DateTime.UtcNow)
            handler(this, EventArgs.Empty);
    }

    /// <summary>
    /// Calls the plugin's ProcessAudioFrame through reflection; V2Audio plugins also get the sample
    /// rate and channel count. Calls stop once three failures in a row are counted, and a success
    /// or a plugin reload resets the count. Plugin results are collected even after a failed call.
    /// </summary>
    private void RunPlugin(ref byte[] bytes, ref int bytesRecorded, WaveFormat format)
    {
        var plugin = Plugin;

        if (plugin != null && _pluginErrCount < 3 && plugin.GetType() is {} pluginType)
        {
            try
            {

                byte[] processed;
                if (_pluginConfig.V2Audio)
                        processed = (byte[])pluginType.GetMethod("ProcessAudioFrame")?.Invoke(plugin,
                            [bytes, bytesRecorded, format.SampleRate, format.Channels]);
                    else
                        processed = (byte[])pluginType.GetMethod("ProcessAudioFrame")?.Invoke(plugin, [bytes, bytesRecorded]);

                    // A null result from the plugin keeps the old bytes and length for all later
                    // processing of this frame.
                    if (processed != null)
                    {
                        bytes = processed;
                        bytesRecorded = bytes.Length;
                    }

                    _pluginErrCount = 0;
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, this, "RunPlugin", false);
                    _pluginErrCount++;
                    if (_pluginErrCount > 3)
                        Logger.LogError("Plugin is not working - disabling", this, false, "RunPlugin");
                }

                PluginHelper.GetResults(pluginType, plugin, this);
        }
    }

    /// <summary>
    /// The bins are filled only when someone subscribes to the post-process event.
    /// </summary>
    private void AggregatorFftCalculated(object sender, FftEventArgs e)
    {
        if (NewFramePostProcessHandler == null) return;

        Helper.FillFftBinsLog(e.Result, _fftResults);

        NewFramePostProcessHandler(this, EventArgs.Empty);
    }


    /// <summary>
    /// Splits on commas and drops empty entries without trimming, so "a, b" yields "a" and " b".
    /// </summary>
    public void UpdateFindObjectSet()
    {
        _findObjectSet = new HashSet<string>(MicrophoneObject.listen.findobject.Split([','], StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Built lazily; later configuration changes take effect only after UpdateFindObjectSet is
    /// called again.
    /// </summary>
    public HashSet<string> GetFindObjectSet()
    {
        if (_findObjectSet == null)
            UpdateFindObjectSet();
        return _findObjectSet;
    }

    /// <summary>
    /// Returns false only when the group check blocks an "alert"; every other path, including a
    /// caught exception, returns true. Reasons other than "alert", "detected" and "manualalert"
    /// skip the switch but still apply tags, run actions and publish to MQTT.
    /// </summary>
    public async Task<bool> ProcessAlert(string reason, string tags,string aijson, string msg, string filename,IAgentControl source=null, List<AI.AlertTag> alertTags=null,string trackingZones=null,Mat processedFrame=null, string sourceEvent=null)
    {

        var alertid = -1;
        try
        {
            var po = PairedControl;
            switch (reason.ToLowerInvariant())
            {
                case "alert":
                    {
                        // An "alert" blocked by its alert group stops here, before anything is
                        // recorded, pushed or stored.
                        if (!Helper.GroupAlert(AlertGroupIndex))
                            return false;
                        LastAlerted = System.DateTime.UtcNow;
                        if (po != null)
                        {
                            // The paired camera is told first, so it can record the alert with
                            // video.
                            msg = msg == "" ? "Alert" : msg;
                            po.DoAlert("alert", tags, aijson, msg, "", this, null, null, null, sourceEvent);
                        }
                        switch ((RecordMode)MicrophoneObject.detector.recordmode)
                        {
                            case RecordMode.Alert:
                            case RecordMode.GroupAlert:
                                // A non-empty AI payload is passed as the third argument of
                                // StartSaving.
                                StartSaving(tags, true,!string.IsNullOrEmpty(aijson));
                                break;
                            case RecordMode.Detect:
                                StartSaving(tags);
                                break;
                        }

                        if (MicrophoneObject.alerts.push && CommsFlow.SendPushEvents)
                        {
                            if (!ThrottlePush())
                                _ = CommsFlow.SendEvent("alert", this, "", "", LocRm.GetString("json.alert",Statics.Conf.Language), "Alert");
                        }
                        
                        msg = msg == "" ? "Alert" : msg;
                        _raiseStop = true;


                        // The returned id is passed to the actions below; reasons that store no
                        // alert pass -1.
                        alertid = await AgentDatabase.Database.AddAlert(this, reason,  msg, tags);

                        
                        SendPluginEvent("AudioAlert");

                        WriteBuffer.SetAlerted(!string.IsNullOrEmpty(aijson));

                        break;
                    }
                case "detected":
                    {
                        _lastActivityNotification = System.DateTime.UtcNow;
                        // The "sound_detected" event is sent at most once per 60 seconds:
                        // detections at 0 s and 30 s send one event, and the next goes out after
                        // 60 s.
                        if (_lastMotionNotification < System.DateTime.UtcNow.AddSeconds(-60))
                        {
                            await CommsFlow.SendEvent("sound_detected",this,"","","","Alert");
                            _lastMotionNotification = System.DateTime.UtcNow;
                        }
                        msg = msg == "" ? "Detected" : msg;
                        RTCServer.SendToAll(reason, ObjectName + ": " + msg, this);
                        po?.DoAlert("detected");
                        SendPluginEvent("AudioDetect");

                        break;
                    }
                case "manualalert":
                    {
                        LastAlerted = System.DateTime.UtcNow;
                        // Unlike "alert", the group check result is ignored, so a manual alert
                        // always goes ahead.
                        Helper.GroupAlert(MicrophoneObject.alertGroupIndex);
                        switch ((RecordMode)MicrophoneObject.detector.recordmode)
                        {
                            case RecordMode.Detect:
                            case RecordMode.Alert:
                            case RecordMode.GroupAlert:
                                // The paired camera is alerted only in Detect, Alert or GroupAlert
                                // mode, together with saving.
                                po?.DoAlert("manualalert");
                                StartSaving("manual alert");
                                break;
                        }

                        if (PushEnabled && CommsFlow.SendPushEvents)
                        {
                            if (!ThrottlePush())
                                await CommsFlow.SendEvent("alert", this,"","",LocRm.GetString("json.manualalert",Statics.Conf.Language), "Alert");
                        }
                        
                        msg = msg == "" ? "Manual Alert" : msg;


                        _raiseStop = true;

                        alertid = await AgentDatabase.Database.AddAlert(this, reason,  msg);
                        SendPluginEvent("ManualAlert");
                        break;
                    }
            }

            // Tags are applied after the switch, for every reason.
            if (!string.IsNullOrEmpty(tags))
                SetTags(tags);

            var actions = AlertProcessor.ActionList(reason, this);
            if (actions.Count > 0)
                AlertProcessor.AlertTask(actions, reason, msg, tags,aijson, this, source, filename, alertTags, alertid);

            if (MicrophoneObject.settings.mqttpush)
                MQTTGateway.ProcessEvent(this, reason);
        }
        catch (Exception ex)
        {
            Logger.LogException(ex, this, "ProcessAlert", false);
        }

        return true;
    }

    /// <summary>
    /// Marks activity, and in record mode 4 starts saving unless a recording is already running.
    /// </summary>
    public void GroupAlert()
    {
        ActivityDetected = true;
        if (MicrophoneObject.detector.recordmode == 4 && !Recording)
            StartSaving("group alert");
    }

    /// <summary>
    /// The name must be one of the configured tasks; the result is true only when actions for it
    /// exist and are started.
    /// </summary>
    public bool RunTask(string name)
    {
        var td = Tasks.FirstOrDefault(p => p == name);
        if (td == null)
            return false;
        var actions = AlertProcessor.ActionList(name, this);
        if (actions.Count > 0)
        {
            AlertProcessor.AlertTask(actions, name, name, name, "", this, null, "", null, null);
            return true;
        }

        return false;
    }

    /// <summary>
    /// If already enabled, this only re-sets the enabled flag and notifies clients. Otherwise the
    /// "enable" alert is deferred through _emitEnableEvent until SourceAudioAvailable receives the
    /// first frame.
    /// </summary>
    public void EnableDevice()
    {
        if (IsEnabled)
        {
            IsSetEnabled = true;
            RTCServer.SendToAll("enabled", "", this);
            return;
        }

        SetState(DeviceState.Starting);

        // Ensure epoch is synchronized at the start of enable
        SyncRunningEpoch();

        _reconnectTarget = System.DateTime.MinValue;

        _enabling = true;
        _sourceError = "";

        // Clears the spectrum so viewers do not show stale bins from a previous run.
        for (var i = 0; i < _fftResults.Length; i++)
        {
            _fftResults[i] = new FFTResult(0);
        }

        try
        {
            EnableMicrophoneSource();
            //bind to camera (used to encode video for this mic)
            if (PairedControl is Camera c)
            {
                // Removing before adding keeps a single subscription when enable runs more than
                // once.
                AudioAvailable -= c.MicrophoneAudioAvailable;
                AudioAvailable += c.MicrophoneAudioAvailable;

                c.Enable();
            }
        }
        catch (Exception e)
        {
            Logger.LogException(e, this, "EnableDevice", false);
            // A failed start leaves the device Stopped and skips saving the schedule.
            SetState(DeviceState.Stopped);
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

    /// <summary>
    /// An owned running source is only stopped here, with the state set to Stopping;
    /// SourcePlayingFinished clears the enabled flags when a StoppedByUser stop arrives. In every
    /// other case this method disables directly, raises the "disable" alert and saves.
    /// </summary>
    public void DisableDevice()
    {
        _connecting = false;
        ErrorState = false;
        if (!IsEnabled)
        {
            RTCServer.SendToAll("disabled", "", this);
            SetState(DeviceState.Stopped);
            return;
        }

        _rtindex = 0;
        var disabledByEmpty = false;
        _disabling = true;

        try
        {
            // The current analyzer objects are detached; the next enable builds new ones through
            // _needAnalyzer.
            if (_sampleChannel != null)
                _sampleChannel.PreVolumeMeter -= SampleChannelPreVolumeMeter;

            if (_aggregator != null)
                _aggregator.FftCalculated -= AggregatorFftCalculated;

            if (Source?.IsRunning is true)
            {
                if (PairedControl is Camera c)
                    AudioAvailable -= c.MicrophoneAudioAvailable;

                if (OwnsMediaSource)
                {
                    SetState(DeviceState.Stopping);
                    Source?.Stop(ReasonToFinishPlaying.StoppedByUser);
                }
                else
                {
                    IsEnabled = false;
                    IsSetEnabled = false;
                    SetState(DeviceState.Stopped);
                    disabledByEmpty = true;
                }
            }
            else
            {
                IsEnabled = false;
                IsSetEnabled = false;
                SetState(DeviceState.Stopped);
                disabledByEmpty = true;
            }
        }
        catch (Exception e)
        {
            Logger.LogException(e, this, "DisableDevice", false);
            // A failure returns before the disable alert and save, while the finally block still
            // clears _disabling.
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
    /// Picks a source by sourceindex, hooks its events, starts it if needed and marks the control
    /// enabled. Only TypeInitializationException and NullReferenceException are caught here; other
    /// exceptions reach EnableDevice's handler.
    /// </summary>
    private void EnableMicrophoneSource()
    {
        _isDirectoryPlayback = false;

        try
        {
            var dt = (DeviceTypesAudio)MicrophoneObject.settings.sourceindex;

            Logger.LogMessage("Start audio", this, "EnableMicrophoneSource");

            switch (dt)
            {
                case DeviceTypesAudio.Local:
                    //local device
                    Logger.LogMessage("Start local: " + Statics.Platform, this, "EnableMicrophoneSource");
                    Source = new AsyncMediaSourceAdapter(this);
                    ((AsyncMediaSourceAdapter)Source).InitForMicrophone();
                    break;
                case DeviceTypesAudio.FFMPEG:
                case DeviceTypesAudio.File:
                    // The VLC decoder is used only when VLC is available and the decoder setting
                    // is "VLC" in any case; otherwise network and file sources use the async
                    // adapter.
                    if (VLCHelper.VLCAvailable &&
                        MicrophoneObject.settings.decoder.ToUpperInvariant() == "VLC")
                        Source = new VlcStream(this);
                    else
                    {
                        //rtsp,file
                        Source = new AsyncMediaSourceAdapter(this);
                        ((AsyncMediaSourceAdapter)Source).InitForMicrophone();
                    }
                    break;
                case DeviceTypesAudio.Camera:
                    // A disabled camera is enabled first and this method returns at once, skipping
                    // the event wiring and the enabled flags for this call.
                    if (PairedControl is Camera camera)
                    {
                        if(!camera.IsEnabled)
                        {
                            camera.Enable();
                            return;
                        }

                        Source = camera.Source as IAudioSource;
                     }

                    break;
                case DeviceTypesAudio.Clone:
                    // sourcename holds the id of the microphone to clone; a non-numeric or unknown
                    // id leaves Source unchanged.
                    if (int.TryParse(MicrophoneObject.settings.sourcename, out var micID))
                    {
                        var m = (Microphone)Statics.GetControl(1, micID);
                        if (m != null)
                            Source = new CloneStream(m);
                    }

                    break;
                case DeviceTypesAudio.WavStream:
                    // The recording format comes from the configured sample rate and channel count
                    // rather than from the stream.
                    Source = new WavStream(MicrophoneObject.settings.sourcename, MicrophoneObject.settings.validatecertificate)
                    {
                        RecordingFormat =
                            new WaveFormat(MicrophoneObject.settings.samples, MicrophoneObject.settings.channels)
                    };
                    break;
                case DeviceTypesAudio.iSpyServer:
                    Source = new iSpyServerStream(MicrophoneObject.settings.sourcename)
                    {
                        RecordingFormat =
                            new WaveFormat(MicrophoneObject.settings.samples, MicrophoneObject.settings.channels)
                    };
                    break;
                case DeviceTypesAudio.NDI:
                    Source = new NDIStream(this);
                    break;
            }
        }
        catch (TypeInitializationException e)
        {
            Logger.LogException(e, this, "EnableMicrophoneSource", false);
            _enabling = false;
            return;
        }
        catch (NullReferenceException f)
        {
            Logger.LogException(f, this, "EnableMicrophoneSource", false);
            _enabling = false;

            return;
        }

        // Both times start at now, so the "notdetected" interval counts from enable, and the open
        // sound period is closed by the Levels setter after motiontimeout seconds of out-of-range
        // levels.
        _soundLastDetected = _soundFirstDetected = System.DateTime.UtcNow;


        var source = Source as IAudioSource;
        if (source != null)
        {
            _lastframeEvent = System.DateTime.MinValue;
            _firstframeEvent = System.DateTime.MinValue;
            ActivityDetected = false;
            LastAlerted = System.DateTime.MinValue;
            AlertCount = 0;
            //new listener
            source.AudioAvailable -= SourceAudioAvailable;
            source.AudioAvailable += SourceAudioAvailable;
            source.AudioFinished -= SourcePlayingFinished;
            source.AudioFinished += SourcePlayingFinished;
            source.ErrorHandler -= SourceErrorHandler;
            source.ErrorHandler += SourceErrorHandler;

            NewFramePostProcessHandler?.Invoke(this, EventArgs.Empty);
            _connecting = true;
            RTCServer.SendToAll("connecting", "", this);

            // A clone is started even when already running; other sources are started only when
            // stopped.
            if (!source.IsRunning || source is CloneStream)
                try
                {
                    source.Start();
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, this, "EnableMicrophoneSource", false);
                }
        }
        else
        {
            Logger.LogError("Source is null", this, false, "EnableMicrophoneSource");
        }

        // These run whether or not a source was created; the analyzer is rebuilt from the next
        // frame's format.
        _needAnalyzer = true;

        IsSetEnabled = true;
        _pluginUpdate = true;
        IsEnabled = true;
        _sourceError = "";

        RTCServer.SendToAll("enabled", "", this);

        _enabling = false;
    }

    private void SourceErrorHandler(string message)
    {
        // The message is kept for status reports and cleared on the next enable or resource
        // update.
        _sourceError = message;
        Logger.LogError(Source + ":" + message, this, false, "SourceErrorHandler");
        RTCServer.InvalidateStatus(this);
    }


    /// <summary>
    /// Saving stops first. The first switch uses an adjusted reason: any finish while the control
    /// is set disabled counts as StoppedByUser. A device loss puts non-camera sources into
    /// CoolingDown and camera-fed ones into Stopped.
    /// </summary>
    private void SourcePlayingFinished(object sender, PlayingFinishedEventArgs e)
    {
        StopSaving();
        var st = (DeviceTypesAudio)MicrophoneObject.settings.sourceindex;

        var reason = e.ReasonToFinishPlaying;
        if (!IsSetEnabled)
            reason = ReasonToFinishPlaying.StoppedByUser;

        switch (reason)
        {
            case ReasonToFinishPlaying.DeviceLost:
            case ReasonToFinishPlaying.SourceError:
                ErrorState = true;
                SetState(st != DeviceTypesAudio.Camera ? DeviceState.CoolingDown : DeviceState.Stopped);
                break;
            case ReasonToFinishPlaying.EndOfStreamReached:
            case ReasonToFinishPlaying.StoppedByUser:
                IsSetEnabled = false;
                IsEnabled = false;
                _enabling = false;
                _rtindex = 0;
                ErrorState = false;
                _connecting = false;
                _reconnectTarget = System.DateTime.MinValue;
                SetState(DeviceState.Stopped);

                DoAlert("disable");
                RTCServer.SendToAll("disabled", "", this);
                break;
        }

        // This switch reads the event's original reason, not the adjusted one, to schedule
        // reconnects or restarts.
        if (st != DeviceTypesAudio.Camera)
        {
            switch (e.ReasonToFinishPlaying)
            {
                case ReasonToFinishPlaying.DeviceLost:
                case ReasonToFinishPlaying.SourceError:
                    // Errors schedule a reconnect after NextReconnectTarget seconds.
                    _reconnectTarget = System.DateTime.UtcNow.AddSeconds(NextReconnectTarget);
                    break;
                case ReasonToFinishPlaying.EndOfStreamReached:
                case ReasonToFinishPlaying.StoppedByUser:
                    // Looping restarts only when the adjusted reason is still EndOfStreamReached,
                    // so a stream ending after the user disabled the control is not restarted. The
                    // return skips the level reset and the PlayingFinished event.
                    if (reason == ReasonToFinishPlaying.EndOfStreamReached &&
                        (MicrophoneObject.settings.loopfile || _isDirectoryPlayback))
                    {
                        Enable();
                        return;
                    }
                    break;
                case ReasonToFinishPlaying.Restart:
                    // A restart waits three seconds in CoolingDown before reconnecting.
                    _reconnectTarget = System.DateTime.UtcNow.AddSeconds(3);
                    SetState(DeviceState.CoolingDown);
                    break;
            }
        }


        // Levels are zeroed and LevelChanged is raised so listeners show silence after the stop.
        if (_levels != null)
        {
            for (var i = 0; i < _levels.Length; i++)
                _levels[i] = 0;
            LevelChanged?.Invoke(this, new LevelChangedEventArgs(_levels));
        }
        PlayingFinished?.Invoke(this, e);
    }

    public void SetConnecting()
    {
        NewFramePostProcessHandler?.Invoke(this, EventArgs.Empty);
        _connecting = true;
        RTCServer.SendToAll("connecting", "", this);
    }

    /// <summary>
    /// The order is enable/disable checks, the writer, then the schedule; reconnect checks run only
    /// while the control is set enabled. The post-process notification is raised each tick while
    /// disabled or connecting, when no frames arrive to trigger it.
    /// </summary>
    public async Task IntermittentTickAsync(CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
            return;

        CheckEnableDisable();

        CheckWriter();
        await _schedule.CheckSchedule().ConfigureAwait(false);

        if (!IsSetEnabled)
            NewFramePostProcessHandler?.Invoke(this, EventArgs.Empty);
        else
        {
            CheckReconnect();
            if (_connecting)
                NewFramePostProcessHandler?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Nothing to grab from an audio source, matching CanGrab being false.
    /// </summary>
    public void Grab()
    {
    }

    public void Arm()
    {
        MicrophoneObject.alerts.active = true;
    }

    public void DisArm()
    {
        MicrophoneObject.alerts.active = false;
    }

    public void Dispose()
    {
        Dispose(true);
    }

    /// <summary>
    /// Disposal runs only once. An owned source is disposed before Release, and the housekeeping
    /// registration is removed first so no tick runs during teardown.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (_disposed)
            return;

        if (disposing)
        {
            HousekeepingService.Instance.Unregister(this);
            if (OwnsMediaSource)
                Source?.Dispose();
            Release();
        }

        _disposed = true;
    }
}
