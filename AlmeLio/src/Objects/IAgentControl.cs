/*
 * Defines the control surface shared by device objects: enabling, arming, recording, alerting,
 * scheduling, storage limits, FTP and cloud upload settings, and plugin hooks. Alerts enter
 * through DoAlert or ProcessAlert, which take the same kinds of values: a reason and tags, AI
 * JSON, an optional source control, alert tags, tracked zones, a processed frame and a source
 * event. Three events report audio data, playback finishing and newly added files. The interface
 * extends IDisposable, so whoever holds an implementation must dispose it.
 */
using AlmeLio.AI;
using AlmeLio.Sources;
using AlmeLio.Sources.Audio;
using Emgu.CV;
using System.Drawing;

namespace AlmeLio.Objects
{
    public interface IAgentControl : IDisposable
    {
        event DataAvailableEventHandler AudioAvailable;
        /// <summary>
        /// The handler type used here passes the sender as an IAgentControl, not as an object.
        /// </summary>
        event PlayingFinishedEventHandler PlayingFinished;
        /// <summary>
        /// Handlers receive the control as sender and the new AgentFile as the event argument.
        /// </summary>
        event FileCreatedEventHandler NewFileAdded;

        int IconIndex { get; }
        Enums.RecordingOrigin RecordOrigin { get; }
        bool Alerted { get; }
        int AlertCount { get; }
        bool ThrottlePush();
        bool HasAudio { get; }
        int ObjectTypeID { get; }
        int ObjectID { get; }
        int ActivityTimeout { get; }
        string CurrentRecordingFilename { get; }
        string SourceTypeName { get; }
        string ErrorMessage { get; }
        string Location { get; }
        bool IsEnabled { get; set; }
        bool IsConnecting { get; }
        bool IsSetEnabled { get; set; }
        bool Talking { get; }
        bool Listening { get; }
        bool Recording { get; }
        string[] Tasks { get; set; }
        bool ForcedRecording { get; set; }
        bool PushEnabled { get; set; }
        bool CanTalk { get; }
        bool CanListen { get; }
        bool CanRecord { get; }
        bool CanEnable { get; }
        bool HasFiles { get; }
        bool SaveThumbs { get; }
        string ObjectName { get; }
        int LocationIndex { get; set; }
        int AlertGroupIndex { get; set; }
        bool FTPEnabled { get; }
        string FTPFilename { get; }
        int FTPFileCounterMax { get; }
        /// <summary>
        /// restart defaults to false, so a call written as Disable() makes no restart request.
        /// </summary>
        void Disable(bool restart = false);
        void Enable();
        bool AITrigger { get; }
        /// <summary>
        /// tag defaults to an empty string and useInactivity to false; the result is a string.
        /// </summary>
        string RecordSwitch(bool record, string tag = "", bool useInactivity = false);
        /// <summary>
        /// Only reason is required; tags, aijson, msg and filename default to empty strings, and
        /// source, alertTags, trackedZones, processedFrame and sourceEvent default to null, so
        /// implementations must accept every one of them missing.
        /// </summary>
        Task<bool> DoAlert(string reason, string tags = "", string aijson = "", string msg = "", string filename = "", IAgentControl source = null, List<AlertTag> alertTags = null, string trackedZones = null, Mat processedFrame = null, string sourceEvent = null);
        void Apply();
        Task<bool> ApplySchedule();
        /// <summary>
        /// Overload taking a nullable UTC time, so null is a legal argument that implementations
        /// must handle.
        /// </summary>
        Task<bool> ApplySchedule(DateTime? sinceUtc);
        void ReloadSchedule();
        /// <summary>
        /// True for an active schedule entry that belongs to this device.
        /// </summary>
        bool ScheduleActiveEntry(ConfigurationData.objectsScheduleEntry entry);
        object DataObject { get; set; }
        bool ErrorState { get; set; }
        bool ActivityDetected { get; set; }
        bool ScheduleActive { get; set; }
        string PluginName { get; }
        bool PluginEnabled { get; set; }
        string DeviceType { get; }
        bool Messaging { get; set; }
        string Folder { get; }
        string AccessGroups { get; }
        string AlertGroup { get; }
        string ObjectDirectory { get; }
        string Icon { get; }
        ConfigurationData.configurationDirectory Dir { get; }
        bool Archive { get; set; }
        bool StorageManagement { get; }
        int MaxSize { get; }
        int MaxAge { get; }
        long UsedBytes { get; set; }
        object Plugin { get; }
        void UpdatePlugin();
        void UpdateResources();
        void Arm();
        void DisArm();
        int BufferSeconds { get; }
        IAgentControl PairedControl { get; }
        Helpers.FTPController FTP { get; }
        ISource MediaSource { get; }
        Enums.AlertResetMode AlertResetMode { get; }
        string MediaURL { get; }
        string ServiceURL { get; }
        int ReconnectInterval { get; }
        int TriggeredDuration { get; }
        void TriggerRecording(int timeout, string tags);
        void SetConnecting();
        bool Alerts { get; set; }
        Enums.RecordMode RecordMode { get; set; }
        bool Detect { get; set; }
        string Function { get; set; }
        bool Connected { get; }
        double TriggerLevel { get; }
        double TriggerLevelMax { get; }
        void SetDetectedExternal();
        bool RunTask(string name);
        bool MQTTPush { get; set; }
        bool PreferTCP { get; set; }
        bool HTTPTunneling { get; set; }
        bool LowDelay { get; set; }
        int TimeoutMilliseconds { get; }
        void SetTags(string tags);
        string[] PluginEvents { get; }
        string Color { get; }
        void GroupAlert();
        void GroupSetDetected();
        void EnableDevice();
        void DisableDevice();
        int ReconnectStrategy { get; }
        string FileExtension { get; }
        string PushTemplate { get; }
        string Filename { get; }
        bool UploadCloudRecordings { get; }
        bool FTPRecordings { get; }
        string FTPRecordingIdent { get; }
        int MinimumIntervalAlert { get; set; }
        /// <summary>
        /// Unlike DoAlert, reason, tags, aijson, msg and filename all have no defaults here, and
        /// the zones parameter is named trackingZones; the remaining five parameters still default
        /// to null.
        /// </summary>
        Task<bool> ProcessAlert(string reason, string tags, string aijson, string msg, string filename, IAgentControl source = null, List<AlertTag> alertTags = null, string trackingZones = null, Mat processedFrame = null, string sourceEvent = null);
        bool Active { get; }
        /// <summary>
        /// The minimum and maximum sensitivity are separate settable doubles, and nothing in this
        /// interface keeps the minimum at or below the maximum.
        /// </summary>
        double MinSensitivity { get; set; }
        double MaxSensitivity { get; set; }
        float Gain { get; set; }
        void UpdateSunRiseSchedule();
        List<ConfigurationData.objectsScheduleEntry> Schedule { get; }
        double ZFactor { get; set; }
        Point ZPoint { get; set; }
        bool UploadCloudNext { get; set; }
        bool UploadFTPNext { get; set; }
        int ReconnectCount { get; }
        string CloudFolder { get; }
        int MinRecordTime { get; }
        int MaxRecordTime { get; }
        int InactiveRecordTime { get; }
        string CurrentSourceFilename { get; set; }
    }
}
