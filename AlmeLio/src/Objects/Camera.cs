using System.Drawing;
using AlmeLio.AI;
using AlmeLio.Analytics;
using AlmeLio.Analyzers;
using AlmeLio.MQTT;
using AlmeLio.Objects.Helpers;
using AlmeLio.Server.WebRTC;
using AlmeLio.Sources;
using AlmeLio.Sources.Audio;
using AlmeLio.Sources.Combined;
using AlmeLio.Sources.Combined.FFAsync;
using AlmeLio.Sources.Video;
using AlmeLio.Utilities;
using Emgu.CV;
using FFmpeg.AutoGen;
using static AlmeLio.Utilities.PluginHelper.PluginConfig;

namespace AlmeLio.Objects;

/// <summary>
/// A video device: owns its video source, the frame path (transforms, timestamp, motion analysis,
/// AI), recording through the write buffer, snapshots, timelapse and uploads.
/// </summary>
public partial class Camera : AgentControlBase, IAgentControl, IDisposable, IAsyncTickable
{
    public ConfigurationData.objectsCamera CameraObject;

    public Camera(ConfigurationData.objectsCamera c)
    {
        AgentControl = this;
        CameraObject = c;
        StreamHealth = new StreamHealth(this);
        Transformer = new TransformsProcessor(this);
        TokenHelper = new TokenHelper(this);
        _highRes = new HighResFrameHelper(this);
        _timelapse = new TimelapseController(this);
        _timelapsePhotos = new TimelapsePhotoController(this);
        UpdateUseRawMonitor();
        init();
        CreateAI();
        HousekeepingService.Instance.Register(this);
    }

    public IVideoSource Source { get; private set; }

    public ISource MediaSource => Source;

    public StreamHealth StreamHealth { get; }

    public TransformsProcessor Transformer { get; }

    public TokenHelper TokenHelper { get; }

    public int IconIndex => CameraObject.settings.iconindex;

    public string PushTemplate => CameraObject.alerts.pushtemplate;

    public string DeviceType => "Camera";
    public int ObjectTypeID => 2;

    public Enums.AlertResetMode AlertResetMode => (Enums.AlertResetMode)CameraObject.alerts.resetmode;
    public int BufferSeconds => CameraObject.recorder.buffer;

    public object DataObject
    {
        get => CameraObject;
        set => CameraObject = (ConfigurationData.objectsCamera)value;
    }

    public int ObjectID => CameraObject.id;

    public string ObjectName => CameraObject.name;

    public string CloudFolder => CameraObject.settings.cloudprovider.remoteFolder;

    public bool IsSetEnabled
    {
        get => CameraObject.settings.active;
        set
        {
            CameraObject.settings.active = value;
            Statics.SaveObjectsSchedule();
        }
    }

    public bool Talking { get; set; }

    public bool Listening { get; set; }

    public bool ForcedRecording
    {
        // Record mode 6 always counts as forced recording, whatever the stored recording flag is.
        get => CameraObject.recorder.recording || CameraObject.detector.recordmode == 6;
        set
        {
            CameraObject.recorder.recording = value;
            Statics.SaveObjectsSchedule();
        }
    }

    /// <summary>
    /// A camera can talk only while it runs and has a talk model set; "None" and empty mean it has
    /// no speaker channel.
    /// </summary>
    public bool CanTalk => IsEnabled && !string.IsNullOrEmpty(CameraObject.settings.audiomodel) && CameraObject.settings.audiomodel != "None";

    public bool CanListen => HasAudio;

    public bool CanRecord => IsEnabled;

    public bool HasFiles => true;

    public bool CanEnable => true;

    public bool Messaging
    {
        get => CameraObject.settings.messaging;
        set => CameraObject.settings.messaging = value;
    }

    public string Icon
    {
        get
        {
            if (ErrorState)
                return "alert-circle";
            if (IsSetEnabled)
                return "video";
            return "video-off";
        }
    }

    public string Color => CameraObject?.settings?.color ?? "";

    public int MinimumIntervalAlert
    {
        get => CameraObject.alerts.minimuminterval;
        set => CameraObject.alerts.minimuminterval = value;
    }

    public long UsedBytes
    {
        get => CameraObject.settings.usedbytes;
        set => CameraObject.settings.usedbytes = value;
    }

    public bool PreferTCP
    {
        get => CameraObject.settings.prefer_tcp;
        set => CameraObject.settings.prefer_tcp = value;
    }

    public bool HTTPTunneling
    {
        get => CameraObject.settings.http_tunneling;
        set => CameraObject.settings.http_tunneling = value;
    }

    public bool LowDelay
    {
        get => CameraObject.settings.low_delay;
        set => CameraObject.settings.low_delay = value;
    }

    public double MinSensitivity
    {
        get => CameraObject.detector.minsensitivity;
        set => CameraObject.detector.minsensitivity = value;
    }

    public double MaxSensitivity
    {
        get => CameraObject.detector.maxsensitivity;
        set => CameraObject.detector.maxsensitivity = value;
    }

    public float Gain
    {
        get => CameraObject.detector.gain;
        set => CameraObject.detector.gain = value;
    }

    public string PluginName => !string.IsNullOrEmpty(CameraObject.settings.plugin)
        ? CameraObject.settings.plugin
        : "None";

    public bool MQTTPush
    {
        get => CameraObject.settings.mqttpush;
        set => CameraObject.settings.mqttpush = value;
    }

    /// <summary>
    /// A camera carries audio through its paired microphone.
    /// </summary>
    public bool HasAudio => Microphone != null;

    public bool PushEnabled
    {
        get => CameraObject.alerts.push;
        set => CameraObject.alerts.push = value;
    }

    public string Location
    {
        get
        {
            if (CameraObject.locationIndex < 0 || CameraObject.locationIndex >= Statics.Locations.Count)
                return null;
            return Statics.Locations[CameraObject.locationIndex].name;
        }
    }

    public int ReconnectStrategy => CameraObject.settings.reconnectstrategy;

    public bool StorageManagement => CameraObject.settings.storagemanagement.enabled;

    public bool Archive
    {
        get => CameraObject.settings.storagemanagement.archive;
        set => CameraObject.settings.storagemanagement.archive = value;
    }

    public int MaxAge => CameraObject.settings.storagemanagement.maxage;

    public int MaxSize => CameraObject.settings.storagemanagement.maxsize;

    public Enums.DeviceTypesVideo SourceType => (Enums.DeviceTypesVideo)CameraObject.settings.sourceindex;

    /// <summary>
    /// The source type as a readable name: the lowercase enum name, with a few spelled out.
    /// </summary>
    public string SourceTypeName =>
        SourceType.ToString().ToLowerInvariant() switch
        {
            "local" => "local device",
            "ffmpeg" => "network camera",
            "onvif" => "onvif camera",
            var s => s
        };

    public int TriggeredDuration => CameraObject.recorder.triggeredduration;
    public int ReconnectInterval => CameraObject.settings.reconnectinterval;

    public string MediaURL => CameraObject.settings.substream;

    /// <summary>
    /// The ONVIF device service address, which discovery matches against found devices.
    /// </summary>
    public override string ServiceURL => CameraObject.settings.onvifident;

    /// <summary>
    /// The high-resolution snapshot address used for photos, when one is set.
    /// </summary>
    public string PhotoURL => CameraObject.savelocal.photourl;

    /// <summary>
    /// The min and max properties swap the configured values when they are reversed.
    /// </summary>
    public int MaxRecordTime => Math.Max(CameraObject.recorder.maxrecordtime, CameraObject.recorder.minrecordtime);

    public int MinRecordTime => Math.Min(CameraObject.recorder.maxrecordtime, CameraObject.recorder.minrecordtime);

    public string Folder => Dir.Entry + "video" + Statics.DS + CameraObject.directory + Statics.DS;

    public ConfigurationData.configurationDirectory Dir
    {
        get
        {
            // An unknown directory index falls back to the first media directory and saves that ID
            // back.
            var dir = Statics.Conf.MediaDirectories.FirstOrDefault(p => p.ID == CameraObject.settings.directoryIndex) ??
                      Statics.Conf.MediaDirectories.First();
            CameraObject.settings.directoryIndex = dir.ID;
            return dir;
        }
    }

    public string ObjectDirectory => CameraObject.directory;

    public int ActivityTimeout => CameraObject.detector.motiontimeout;

    public int InactiveRecordTime => CameraObject.recorder.inactiverecord;

    public bool Alerts
    {
        get => CameraObject.alerts.active;
        set
        {
            if (value != CameraObject.alerts.active)
            {
                if (value)
                    Arm();
                else
                    DisArm();

                if (CameraObject.settings.mqttpush)
                    MQTTGateway.ProcessEvent(this, "alertsarmed", value ? "true" : "false");
            }
        }
    }

    public Enums.RecordMode RecordMode
    {
        get => (Enums.RecordMode)CameraObject.detector.recordmode;
        set => CameraObject.detector.recordmode = (int)value;
    }

    public bool Detect
    {
        get => CameraObject.detector.enabled;
        set
        {
            CameraObject.detector.enabled = value;
            _needAnalyzer = true;
            if (CameraObject.settings.mqttpush)
                MQTTGateway.ProcessEvent(this, "detectorenabled", value ? "true" : "false");
        }
    }

    public bool Connected => IsSetEnabled && !_connecting && !ErrorState;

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
                    else if (RecordMode == Enums.RecordMode.Alert || RecordMode == Enums.RecordMode.Detect)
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
                case "none":
                    Disable(false);
                    break;
                case "monitor":
                    Enable();
                    Detect = false;
                    ForcedRecording = false;
                    break;
                case "modect":
                    Enable();
                    RecordMode = Enums.RecordMode.Detect;
                    Detect = true;
                    ForcedRecording = false;
                    break;
                case "redect":
                    Enable();
                    Detect = true;
                    if (RecordMode == Enums.RecordMode.Disabled)
                        RecordMode = Enums.RecordMode.Detect;
                    ForcedRecording = true;
                    StartSaving("", false, false);
                    break;
                case "record":
                    Enable();
                    Detect = false;
                    if (RecordMode == Enums.RecordMode.Disabled)
                        RecordMode = Enums.RecordMode.Manual;
                    ForcedRecording = true;
                    break;
            }
        }
    }

    public bool UploadCloudRecordings => CameraObject.settings.cloudprovider.recordings;

    public bool FTPRecordings => CameraObject.recorder.ftpenabled;
    public string FTPRecordingIdent => CameraObject.ftp.identrecordings;

    public bool FTPEnabled => CameraObject.ftp.enabled;

    public int FTPFileCounterMax => CameraObject.ftp.countermax;

    public string FTPFilename => CameraObject.ftp.filename;

    public bool ScheduleActive
    {
        get => _schedule.ScheduleActive;
        set => _schedule.ScheduleActive = value;
    }

    public bool PluginEnabled
    {
        get => CameraObject.settings.pluginenabled;
        set => CameraObject.settings.pluginenabled = value;
    }

    public int ReconnectCount => _reconnectCount;

    public bool SaveThumbs => CameraObject.recorder.savethumbs;

    public int LocationIndex
    {
        get => CameraObject.locationIndex;
        set => CameraObject.locationIndex = value;
    }

    public int AlertGroupIndex
    {
        get => CameraObject.alertGroupIndex;
        set => CameraObject.alertGroupIndex = value;
    }

    public string AccessGroups => CameraObject.settings.accessgroups;

    public string AlertGroup => CameraObject.alerts.groupname;

    public bool Active => CameraObject.settings.active;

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
    /// The camera triggers AI on motion when any of its AI features is switched on.
    /// </summary>
    public bool AITrigger => CameraObject.objectdetect.enabled || CameraObject.face.enabled || CameraObject.lpr.enabled || CameraObject.openai.enabled;

    /// <summary>
    /// Raw recordings keep the stream as it is in Matroska; encoded ones are MP4.
    /// </summary>
    public string FileExtension => RecordOriginRequested == Enums.RecordingOrigin.Encode ? ".mp4" : ".mkv";
    public string Filename => CameraObject.recorder.filename;

    /// <summary>
    /// Motion levels are fractions of the frame (0 to 1); the trigger band comes from the detector
    /// sensitivities as percentages.
    /// </summary>
    public double TriggerLevel => CameraObject?.detector?.minsensitivity ?? 0;

    public double TriggerLevelMax => CameraObject?.detector?.maxsensitivity ?? 100d;

    public string[] Tasks
    {
        get => (CameraObject.tasks.entries ?? []).Select(p => p.name).ToArray();
        set => CameraObject.tasks.entries = value.Select(p => new ConfigurationData.objectsCameraTasksEntry { name = p }).ToList();
    }

    public string[] PluginEvents => Plugin == null ? null : _pluginConfig.PluginEvents;

    public int TimeoutMilliseconds => CameraObject.settings.timeout;

    public event DataAvailableEventHandler AudioAvailable;
    public event PlayingFinishedEventHandler PlayingFinished;

    public string CurrentSourceFilename { get; set; }

    /// <summary>
    /// The recording origin asked for in the settings: "Raw Record" records the main stream,
    /// "Raw Live" the live stream, anything else encodes the processed frames.
    /// </summary>
    public Enums.RecordingOrigin RecordOriginRequested =>
        CameraObject.gpuNew.encoderMethod switch
        {
            "Raw Record" => Enums.RecordingOrigin.RawMain,
            "Raw Live" => Enums.RecordingOrigin.RawSub,
            _ => Enums.RecordingOrigin.Encode
        };

    /// <summary>
    /// The origin the current recording actually uses; the raw writers set it when they take
    /// over a recording.
    /// </summary>
    public Enums.RecordingOrigin RecordOrigin { get; set; } = Enums.RecordingOrigin.Encode;

    public bool IsRawRecording => Recording && CurrentWriter is { IsRaw: true };

    /// <summary>
    /// The video codec recordings and timelapses are encoded with.
    /// </summary>
    public AVCodecID EncodeCodec => AVCodecID.AV_CODEC_ID_H264;

    public AVCodecID EncodeAudioCodec => AVCodecID.AV_CODEC_ID_AAC;

    /// <summary>
    /// The GPU encoder in use when GPU encoding is on, and the error it last reported.
    /// </summary>
    public string GPUEncoder => CameraObject.gpuNew.gpuEncode ? CameraObject.gpuNew.gpuEncoder : "";

    public string GPUEncodeError { get; set; } = "";

    public bool UseRawMonitor { get; private set; }

    /// <summary>
    /// A raw monitor is used when raw main-stream recording is asked for and a main stream that
    /// differs from the live stream is set.
    /// </summary>
    public void UpdateUseRawMonitor()
    {
        var s = CameraObject.settings;
        UseRawMonitor = RecordOriginRequested == Enums.RecordingOrigin.RawMain && !string.IsNullOrEmpty(s.mainstream) &&
                        (s.mainstream != s.substream || s.mainstreamoverride != s.substreamoverride);
    }

    public bool HasRawStream => UseRawMonitor && (Source is AsyncMediaSourceAdapter || _rawMonitor != null);

    /// <summary>
    /// Set when the camera was added or its address changed, so the first connection offers to
    /// add the camera to the shared database. PromptAddSession names the session that asked.
    /// </summary>
    public bool PromptAdd { get; set; }
    public bool PromptAddShown { get; set; }
    public Guid PromptAddSession { get; set; }

    public object Plugin
    {
        get
        {
            if (_pluginUpdate && !string.IsNullOrEmpty(CameraObject.settings.plugin))
            {
                _pluginErrCount = 0;
                try
                {
                    Plugin = PluginHelper.InitPlugin(CameraObject.settings.plugin, this, null,
                        CameraObject.settings.pluginconfig, Supports.Video, out _pluginConfig);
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

    public void Arm()
    {
        CameraObject.alerts.active = true;
    }

    public void DisArm()
    {
        CameraObject.alerts.active = false;
    }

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

    public void GroupAlert()
    {
        ActivityDetected = true;
        // Record mode 4 starts a recording on a group alert only if the camera is not already
        // recording.
        if (CameraObject.detector.recordmode == 4 && !Recording)
            StartSaving("group alert");
    }

    public void SetConnecting()
    {
        _connecting = true;
        RTCServer.SendToAll("connecting", "", this);
    }

    /// <summary>
    /// Releases the ONVIF device and PTZ controller, when the camera has them.
    /// </summary>
    partial void ClosePTZ();

    public void Dispose()
    {
        Dispose(true);
    }

    /// <summary>
    /// Disposal runs only once; the housekeeping registration is removed first so no tick runs
    /// during teardown.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (_disposed)
            return;

        if (disposing)
        {
            HousekeepingService.Instance.Unregister(this);
            StopSource();
            Source?.Dispose();
            _timelapse?.Dispose();
            _timelapsePhotos?.Dispose();
            CloseAnalyzer();
            DisposeAI();
            ClosePTZ();
            _highRes.Close();
            _frameProcessor?.Dispose();
            Transformer.Dispose();
            Release();
        }

        _disposed = true;
    }
}
