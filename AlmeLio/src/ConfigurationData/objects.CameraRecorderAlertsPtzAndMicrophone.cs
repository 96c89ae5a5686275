namespace ConfigurationData
{
    /// <summary>
    /// 🎥 Camera | Recorder
    /// </summary>
    public class objectsCameraRecorder
    {
        /// <summary>
        /// Some members are assigned twice (trigger, ftpfilename). The later assignment is the one
        /// that takes effect, and both write the same empty string.
        /// </summary>
        public objectsCameraRecorder()
        {
            savethumbs = true;
            recording = false;
            // minrecordtime and maxrecordtime are in seconds, so the defaults give a range of 10
            // to 900 seconds, which is 15 minutes.
            minrecordtime = 10;
            maxrecordtime = 900;
            // Composite format pattern: index 0 is formatted as a timestamp, for example
            // 2024-05-01_13-45-07_123, and {id} is a separate token. Both file name patterns share
            // this timestamp layout.
            filename = "{id}_{0:yyyy-MM-dd_HH-mm-ss_fff}";
            timelapsefilename = "TimeLapse_{id}_{0:yyyy-MM-dd_HH-mm-ss_fff}";
            trigger = "";
            ftpfilename = "";
            timelapseenabled = false;
            timelapseusephotourl = false;
            // With timelapsesave at 60 seconds and timelapseframerate at 5 frames per second, each
            // saved segment plays back at the rate of 5 frames per second.
            timelapsesave = 60; // seconds
            timelapseframerate = 5; // frame(s) per second
            // -1 is the default; its meaning is not defined here.
            profile = -1;
            quality = 8;
            trigger = "";
            ftpenabled = false;
            ftpfilename = "";
            ftpcountermax = 20;
            buffer = 0;
            // A double, starting at 1.0.
            adaptiveframeratedefault = 1.0;
            applyTransformsToPlayback = false;
            applyDigitalZoom = false;
            generatePTS = false;
            // Seconds by the same convention as the other durations here, defaulting to 15.
            triggeredduration = 15;
            resize = 0;
            aidescribe = false;
            exactColor = false;
        }

        /// <summary>
        /// Pixel-accurate JPEG colour for snapshots. UI label: "Exact color".
        /// </summary>
        public bool exactColor { get; set; }

        /// <summary>
        /// Describe the action in the frame using the camera's OpenAI settings.
        /// </summary>
        public bool aidescribe { get; set; }

        /// <summary>
        /// Defaults to true.
        /// </summary>
        public bool savethumbs { get; set; }

        /// <summary>
        /// Master recording switch.
        /// </summary>
        public bool recording { get; set; }

        /// <summary>Inactivity record time (Seconds)</summary>
        public int inactiverecord { get; set; }

        /// <summary>Minimum record time (Seconds)</summary>
        public int minrecordtime { get; set; }

        /// <summary>Maximum record time (Seconds)</summary>
        public int maxrecordtime { get; set; }
        public string filename { get; set; }
        public string timelapsefilename { get; set; }

        /// <summary>
        /// timelapse and timelapseframes are never set by the constructor and start at 0.
        /// </summary>
        public double timelapse { get; set; }

        public double timelapseframes { get; set; }

        public bool timelapseenabled { get; set; }

        public bool timelapseusephotourl { get; set; }

        /// <summary>
        /// Time lapse save interval in seconds.
        /// </summary>
        public int timelapsesave { get; set; }

        /// <summary>
        /// Timelapse output frames per second. Default is 5
        /// </summary>
        public int timelapseframerate { get; set; }
        /// <summary>
        /// Defaults to -1 in the constructor.
        /// </summary>
        public int profile { get; set; }
        /// <summary>
        /// Defaults to 8.
        /// </summary>
        public int quality { get; set; }

        /// <summary>
        /// List of camera objects which control this camera's recording.
        /// </summary>
        public string trigger { get; set; }
        public bool ftpenabled { get; set; }
        public string ftpfilename { get; set; }
        /// <summary>
        /// Defaults to 20, the same value used by the microphone recorder and the cloud provider
        /// countermax.
        /// </summary>
        public int ftpcountermax { get; set; }

        /// <summary>
        /// Defaults to 0.
        /// </summary>
        public int buffer { get; set; }
        public double adaptiveframeratedefault { get; set; }
        public bool applyTransformsToPlayback { get; set; }
        public bool applyDigitalZoom { get; set; }
        public bool generatePTS { get; set; }
        public int triggeredduration { get; set; }
        public int resize { get; set; }
    }
    /// <summary>
    /// ⚠️ Camera | Alerts
    /// </summary>
    public class objectsCameraAlerts
    {
        public objectsCameraAlerts()
        {
            // The alert starts inactive, because active is never set here and a bool defaults to
            // false. minimuminterval is also left at 0.
            resetmode = 0;
            groupname = "";
            trigger = "";
            playsound = "";
            push = true;
            pushvideo = false;
            pushaudio = false;
            // Brace tokens are substituted at send time. {AI} is what distinguishes this template
            // from the microphone one, which has no AI description.
            pushtemplate = "{TIME} {TAGS} {NAME} {AI}";
            aidescribe = false;
            // Only meaningful when aidescribe is on, which is off by default.
            aiframes = 3;
            videopreview = true;
            zone = "";
            executefile = "";
            arguments = "";
            // Empty means any mode, as the property states.
            mode = "";
            // 0 fires immediately, per the property comment.
            debounce = 0;
        }

        /// <summary>
        /// File to run when alert triggers
        /// </summary>
        public string executefile { get; set; }

        /// <summary>
        /// Arguments to run when alert triggers
        /// </summary>
        public string arguments { get; set; }

        /// <summary>
        /// Minimum interval between executing each action
        /// </summary>
        public int minimuminterval { get; set; }

        /// <summary>
        /// Option controls behaviour of minimumInterval timer
        /// </summary>
        public int resetmode { get; set; }

        /// <summary>
        /// Alert threshold — detections required before the alert fires. 0 fires immediately.
        /// </summary>
        public int debounce { get; set; }

        /// <summary>
        /// Name of group this alert belongs to. Used to control frequency of
        /// executions.
        /// </summary>
        public string groupname { get; set; }

        /// <summary>
        /// Controls whether this alert is active
        /// </summary>
        public bool active { get; set; }

        /// <summary>
        /// Detection modes that will trigger this event; empty = any mode.
        /// </summary>
        public string mode { get; set; }

        /// <summary>
        /// List of camera objects which control this alert.
        /// </summary>
        public string trigger { get; set; }

        /// <summary>
        /// Name of file to play when alert is triggered
        /// </summary>
        public string playsound { get; set; }

        /// <summary>
        /// Controls whether push notifications will be sent when this alert fires
        /// </summary>
        public bool push { get; set; }

        /// <summary>Attach a video clip to the push notification</summary>
        public bool pushvideo { get; set; }

        /// <summary>
        /// Template for the push notification.
        /// </summary>
        public string pushtemplate { get; set; }

        /// <summary>
        /// Defaults to false.
        /// </summary>
        public bool pushaudio { get; set; }

        /// <summary>
        /// Add an AI description of the triggering frame to the alert.
        /// </summary>
        public bool aidescribe { get; set; }

        /// <summary>Number of frames sent for the AI description</summary>
        public int aiframes { get; set; }

        /// <summary>
        /// Controls whether the video preview is included in the ⚠️ alert
        /// </summary>
        public bool videopreview { get; set; }

        /// <summary>
        /// Zones which control this camera's alert. Leave blank for anywhere in frame
        /// </summary>
        public string zone { get; set; }
    }

    /// <summary>
    /// ✅ Camera | ⏱ Alert Events
    /// </summary>
    public class objectsCameraAlerteventsEntry
    {
        /// <summary>
        /// Parameters default to empty strings rather than null, so entries created in code never
        /// carry null parameters.
        /// </summary>
        public objectsCameraAlerteventsEntry()
        {
            param1 = "";
            param2 = "";
            param3 = "";
            param4 = "";
            type = "";
        }
        public string type { get; set; }
        public string param1 { get; set; }
        public string param2 { get; set; }
        public string param3 { get; set; }
        public string param4 { get; set; }
    }
    public class objectsCameraAlertevents
    {
        /// <summary>
        /// No constructor, so this list is null until assigned or deserialized. Check for null
        /// before enumerating it.
        /// </summary>
        public System.Collections.Generic.List<objectsCameraAlerteventsEntry> entries { get; set; }
    }

    /// <summary>
    /// ✅ Camera | Tasks
    /// </summary>
    public class objectsCameraTasksEntry
    {
        /// <summary>
        /// Set to an empty string by the constructor.
        /// </summary>
        public string name { get; set; }

        public objectsCameraTasksEntry()
        {
            name = "";
        }
    }
    public class objectsCameraTasks
    {
        /// <summary>
        /// Null until assigned; there is no constructor.
        /// </summary>
        public System.Collections.Generic.List<objectsCameraTasksEntry> entries { get; set; }
    }

    /// <summary>
    /// ✅ Camera | PTZ | 🕑 Schedule
    /// </summary>
    public class objectsCameraPtzscheduleEntry
    {
        public objectsCameraPtzscheduleEntry()
        {
            // Everything defaults to 0; the meaning of nonzero values is not defined here.
            repeat = 0;
            count = 0;
            timetype = 0;
            // new DateTime() is DateTime.MinValue, used as the default time.
            time = new System.DateTime();
            offset = 0;
            // The default "0,1,2,3,4,5,6" lists every weekday index, so a new entry runs every
            // day.
            daysofweek = "0,1,2,3,4,5,6"; // All days of the week
            active = true; // Schedule is active by default
            command = "";
            // A fresh GUID string on every construction. objectsScheduleEntry.ptzscheduleid refers
            // to this value, so it must be kept when re-saving.
            id = System.Guid.NewGuid().ToString();
        }

        /// <summary>
        /// command for PTZ event
        /// </summary>
        public string command { get; set; }

        /// <summary>
        /// Time of each PTZ event
        /// </summary>
        public System.DateTime time { get; set; }

        /// <summary>
        /// Integer default 0; no meaning is defined here.
        /// </summary>
        public int repeat { get; set; }

        /// <summary>
        /// Repeat count for schedule
        /// </summary>
        public int count { get; set; }

        /// <summary>
        /// Type of time value
        /// </summary>
        public int timetype { get; set; }

        /// <summary>
        /// Offset for time calculation
        /// </summary>
        public int offset { get; set; }

        /// <summary>
        /// Active days of week for schedule represented by a comma list
        /// </summary>
        public string daysofweek { get; set; }

        /// <summary>
        /// Indicates whether schedule is active
        /// </summary>
        public bool active { get; set; }
        /// <summary>
        /// Set to a new GUID in the constructor. A deserialized value replaces it, so stored
        /// entries keep their id.
        /// </summary>
        public string id { get; set; }
    }
    public class objectsCameraPtzschedule
    {
        /// <summary>
        /// Null unless assigned; the constructor does not create it.
        /// </summary>
        public System.Collections.Generic.List<objectsCameraPtzscheduleEntry> entries { get; set; }

        /// <summary>
        /// Controls whether PTZ schedule is active
        /// </summary>
        public bool active { get; set; }

        /// <summary>
        /// Defaults to false.
        /// </summary>
        public bool suspend { get; set; }

        public objectsCameraPtzschedule()
        {
            // The only default set here. active and suspend stay false, and entries stays null.
            movementsuspend = 10;
        }

        /// <summary>
        /// Defaults to 10.
        /// </summary>
        public int movementsuspend { get; set; }
    }

    /// <summary>
    /// Patrol entry: a PTZ command and a delay in seconds.
    /// </summary>
    public class objectsCameraPtzpatrolEntry
    {
        public objectsCameraPtzpatrolEntry()
        {
            command = "";
        }
        public string command { get; set; }
        /// <summary>
        /// Seconds, per the class summary. Defaults to 0 because the constructor does not set it.
        /// </summary>
        public int delay { get; set; }
    }
    public class objectsCameraPtzpatrol
    {
        public objectsCameraPtzpatrol()
        {
            // entries is left null here.
            active = false;
        }
        public System.Collections.Generic.List<objectsCameraPtzpatrolEntry> entries { get; set; }

        /// <summary>
        /// Controls whether PTZ patrol is active
        /// </summary>
        public bool active { get; set; }
    }

    /// <summary>
    /// 🔉 Microphone
    /// </summary>
    public class objectsMicrophoneSettingsStoragemanagement
    {
        /// <summary>
        /// maxsize and maxage are not set and stay at 0.
        /// </summary>
        public objectsMicrophoneSettingsStoragemanagement()
        {
            enabled = false;
            archive = false;
        }

        public bool enabled { get; set; }
        public int maxsize { get; set; }
        public int maxage { get; set; }
        public bool archive { get; set; }
    }
    public class objectsMicrophoneSettingsCloudprovider
    {
        public objectsMicrophoneSettingsCloudprovider()
        {
            provider = "";
            recordings = false;
            // Brace tokens are substituted into the upload path.
            path = "{MEDIATYPE}/{NAME}/";
            recordingfilename = "";
            // Default remote folder, with a trailing slash.
            remoteFolder = "Agent/";
            // Defaults to 20.
            countermax = 20;
        }
        public string provider { get; set; }
        public bool recordings { get; set; }
        public string path { get; set; }
        public string recordingfilename { get; set; }
        public string remoteFolder { get; set; }
        public int countermax { get; set; }
    }
    public class objectsMicrophoneSettings
    {
        /// <summary>
        /// Assigned by an initializer and empty by default.
        /// </summary>
        public string transportverified { get; set; } = "";

        /// <summary>
        /// storagemanagement and cloudprovider are not created here and stay null until assigned or
        /// deserialized.
        /// </summary>
        public objectsMicrophoneSettings()
        {
            namevaluesettings = "";

            playspeed = 1;

            // -1 is the default; its meaning is not defined here.
            iconindex = -1;

            // ✅ Mic | General
            volume = 50;
            autoswitchtransport = true;
            // A float that defaults to 1.0, which is unity gain.
            gain = 1f;          // 1.0f;

            messaging = true;
            // -1 is the default order.
            order = -1;
            displaymode = 0;
            audiostreamindex = 0;
            findbeststream = true;

            // The three colours are "R,G,B" decimal strings, not hex as in the camera overlays.
            audioforecolor = "50,160,255";
            audiobackcolor = "22,22,22";
            audiolimitcolor = "255,0,0"; // Red
            color = "";

            // ✅ Mic Settings
            ndilevel = 80;
            // Defaults to "tcp".
            rtspmodenew = "tcp";
            ffmpegoptions = "";
            vlcoptions = "";
            accessgroups = "";
            // timeout is in milliseconds, so 8000 is 8 seconds, and analyzeduration defaults to
            // 2000.
            timeout = 8000;                 // ms
            analyzeduration = 2000;         // ms
            decoder = "ffmpeg";
            mqttpush = false;
            geofenceevents = true;
            reconnectstrategy = 0;
            directoryIndex = 0;
            plugin = "";
            pluginconfig = "";
            pluginenabled = true;
            schedule = false;
            loopfile = false;

            // ✅ Mic | Alert Events
            smsnumber = "";
            emailaddress = "";
            sourcename = "";
            deviceout = "";

            // ✅ Settings | Network (stream)
            username = "";
            // Stored as a plain string field in these settings.
            password = "";

            emailondisconnect = "";
            // prefer_tcp defaults to true, matching rtspmodenew "tcp".
            prefer_tcp = true;
            http_tunneling = false;

            // ✅ Storage Management
            usedbytes = 0;
        }
        public bool autoswitchtransport { get; set; }
        public bool validatecertificate { get; set; }
        /// <summary>
        /// A long so the byte count can exceed the int range.
        /// </summary>
        public long usedbytes { get; set; }

        /// <summary>
        /// Defaults to 1.
        /// </summary>
        public int playspeed { get; set; }

        public int sourceindex { get; set; }

        /// <summary>
        /// Defaults to -1.
        /// </summary>
        public int iconindex { get; set; }
        public int samples { get; set; }
        public int bits { get; set; }
        public int channels { get; set; }
        public bool needsupdate { get; set; }

        /// <summary>Controls whether stream is active</summary>
        public bool active { get; set; }

        /// <summary>Comma separated list of phone numbers for notification of alert event</summary>
        public string smsnumber { get; set; }
        public string namevaluesettings { get; set; }

        /// <summary>Comma separated list of email addresses for notification of alert event</summary>
        public string emailaddress { get; set; }

        public string sourcename { get; set; }

        public string deviceout { get; set; }

        /// <summary>
        /// Number between 0-100 indicating percentage volume of stream
        /// </summary>
        public int volume { get; set; }

        /// <summary>
        /// Controls audio gain
        /// </summary>
        public float gain { get; set; }

        public bool messaging { get; set; }

        /// <summary>
        /// Controls the order streams are displayed
        /// </summary>
        public int order { get; set; }

        public int displaymode { get; set; }

        /// <summary>
        /// Select audio stream from source input. Default = 0
        /// </summary>
        public int audiostreamindex { get; set; }

        /// <summary>
        /// Attempt to analyse the input stream and select the best audio stream
        /// </summary>
        public bool findbeststream { get; set; }

        /// <summary>
        /// Color of audio drawn in the level display
        /// </summary>
        public string audioforecolor { get; set; }

        /// <summary>
        /// Color of background audio chart
        /// </summary>
        public string audiobackcolor { get; set; }

        /// <summary>
        /// Color of audio drawn above the limit
        /// </summary>
        public string audiolimitcolor { get; set; }

        public string color { get; set; }

        /// <summary>
        /// Defaults to 80.
        /// </summary>
        public int ndilevel { get; set; }

        /// <summary>
        /// Prefer TCP transport for RTSP audio sources. Default true.
        /// </summary>
        public bool prefer_tcp { get; set; }

        /// <summary>
        /// Enable HTTP tunneling for RTSP audio sources
        /// </summary>
        public bool http_tunneling { get; set; }

        public string rtspmodenew { get; set; }
        public bool low_delay { get; set; }

        /// <summary>
        /// Username (if applicable) to connect to this stream
        /// </summary>
        public string username { get; set; }

        /// <summary>
        /// Password (if applicable) to connect to this stream
        /// </summary>
        public string password { get; set; }
        public bool deletewav { get; set; }
        public bool decompress { get; set; }
        public bool notifyondisconnect { get; set; }
        public string emailondisconnect { get; set; }

        /// <summary>
        /// FFmpeg options string
        /// </summary>
        public string ffmpegoptions { get; set; }
        public string vlcoptions { get; set; }

        /// <summary>
        /// Interval between connection attempts in seconds
        /// </summary>
        public int reconnectinterval { get; set; }

        /// <summary>
        /// Comma list of groups which can access this stream. Leave blank if no group restrictions exist
        /// </summary>
        public string accessgroups { get; set; }

        /// <summary>
        /// Connection timeout in milliseconds (ms)
        /// </summary>
        public int timeout { get; set; }

        /// <summary>
        /// Stream analyzeduration in milliseconds
        /// </summary>
        public int analyzeduration { get; set; }

        public string decoder { get; set; }

        public bool mqttpush { get; set; }

        public bool geofenceevents { get; set; }

        /// <summary>
        /// Defaults to 0.
        /// </summary>
        public int reconnectstrategy { get; set; }

        /// <summary>
        /// Container for storage management settings for all media from stream
        /// </summary>
        public objectsMicrophoneSettingsStoragemanagement storagemanagement { get; set; }

        public int directoryIndex { get; set; }

        public string plugin { get; set; }

        public string pluginconfig { get; set; }

        public bool pluginenabled { get; set; }

        public bool schedule { get; set; }

        public bool loopfile { get; set; }

        /// <summary>
        /// Cloud provider container for uploading media from stream
        /// </summary>
        public objectsMicrophoneSettingsCloudprovider cloudprovider { get; set; }
    }

    /// <summary>
    /// 🪫 Microphone | Detector
    /// </summary>
    public class objectsMicrophoneDetector
    {
        /// <summary>
        /// sensitivity, nosoundinterval and soundinterval are not set and start at 0.
        /// </summary>
        public objectsMicrophoneDetector()
        {
            maxsensitivity = 100;
            // Defaults to -1, while the shared schedule entry defaults its minimum to 20.
            minsensitivity = -1;
            // Defaults to -1.
            recordmode = -1;
            gain = 1f;  // 1.0f;
            enabled = true;
            // Defaults to 3.
            motiontimeout = 3;
        }

        public int sensitivity { get; set; }

        /// <summary>
        /// Declared as double, like the schedule entry's sensitivity bounds.
        /// </summary>
        public double maxsensitivity { get; set; }

        public double minsensitivity { get; set; }

        public int nosoundinterval { get; set; }

        public int soundinterval { get; set; }

        public bool recordondetect { get; set; }

        public bool recordonalert { get; set; }

        public int recordmode { get; set; }

        /// <summary>
        /// Controls audio gain
        /// </summary>
        public float gain { get; set; }

        /// <summary>
        /// Controls whether detector is active
        /// </summary>
        public bool enabled { get; set; }

        public int motiontimeout { get; set; }
    }

    /// <summary>
    /// 📳 Microphone | Recorder
    /// </summary>
    public class objectsMicrophoneRecorder
    {
        /// <summary>
        /// Several members are assigned twice. The later value wins: format ends up "mp3" and
        /// ftpidentrecordings ends up "notset". Reordering these lines changes the defaults.
        /// </summary>
        public objectsMicrophoneRecorder()
        {
            recording = false;
            // Same timestamp pattern as the camera recorder.
            filename = "{id}_{0:yyyy-MM-dd_HH-mm-ss_fff}";
            trigger = "";
            format = "";
            ftpfilename = "";
            ftpidentrecordings = "";
            minrecordtime = 0;
            trigger = "";
            buffer = 0;
            // This assignment overrides the empty string set earlier.
            format = "mp3";
            triggeredduration = 15;
            ftpenabled = false;
            ftpfilename = "";
            ftpcountermax = 20;
            // This assignment overrides the earlier empty string, so the default is "notset".
            ftpidentrecordings = "notset";
        }

        /// <summary>
        /// Controls whether recording is active for this microphone
        /// </summary>
        public bool recording { get; set; }

        /// <summary>
        /// Controls how microphone recordings are named
        /// </summary>
        public string filename { get; set; }

        /// <summary>
        /// Inactivity time in seconds
        /// </summary>
        public int inactiverecord { get; set; }

        /// <summary>
        /// Minimum record time (Seconds)
        /// </summary>
        public int minrecordtime { get; set; }

        /// <summary>
        /// Maximum record time (Seconds)
        /// </summary>
        public int maxrecordtime { get; set; }

        /// <summary>
        /// List of microphone objects which control this recorder.
        /// </summary>
        public string trigger { get; set; }

        /// <summary>
        /// Defaults to 0.
        /// </summary>
        public int buffer { get; set; }

        /// <summary>
        /// The audio encoding format used for this microphone&apos;s recordings
        /// </summary>
        public string format { get; set; }

        /// <summary>
        /// 🔒 Triggered Duration
        /// </summary>
        public int triggeredduration { get; set; }
        public bool ftpenabled { get; set; }
        public string ftpfilename { get; set; }
        public int ftpcountermax { get; set; }
        public string ftpidentrecordings { get; set; }
    }
    /// <summary>
    /// ⚠️ Microphone | Alerts
    /// </summary>
    public class objectsMicrophoneAlerts
    {
        /// <summary>
        /// minimuminterval is not set and stays 0, and active stays false.
        /// </summary>
        public objectsMicrophoneAlerts()
        {
            resetmode = 0;
            groupname = "";
            trigger = "";
            push = true;
            executefile = "";
            arguments = "";
            mode = "";
            // Has no {AI} token, unlike the camera alert template.
            pushtemplate = "{TIME} {TAGS} {NAME}";
        }

        /// <summary>
        /// File to run when alert triggers
        /// </summary>
        public string executefile { get; set; }

        /// <summary>
        /// Arguments to run when alert triggers
        /// </summary>
        public string arguments { get; set; }

        /// <summary>
        /// Minimum interval between executing each action
        /// </summary>
        public int minimuminterval { get; set; }

        /// <summary>
        /// Option controls behaviour of minimumInterval timer
        /// </summary>
        public int resetmode { get; set; }

        /// <summary>
        /// Name of group this action belongs to. Used to control frequency of executions
        /// </summary>
        public string groupname { get; set; }

        /// <summary>
        /// Controls whether this alert is active
        /// </summary>
        public bool active { get; set; }

        /// <summary>
        /// Defaults to an empty string.
        /// </summary>
        public string mode { get; set; }

        /// <summary>
        /// List of microphone objects which control this alert
        /// </summary>
        public string trigger { get; set; }

        /// <summary>
        /// Controls whether push notifications will be sent when this alert fires
        /// </summary>
        public bool push { get; set; }

        /// <summary>
        /// Template for push notifications
        /// </summary>
        public string pushtemplate { get; set; }
    }

    /// <summary>
    /// ✅ Microphone | ⏱ Alert Events
    /// </summary>
    public class objectsMicrophoneAlerteventsEntry
    {
        public objectsMicrophoneAlerteventsEntry()
        {
            param1 = "";
            param2 = "";
            param3 = "";
            param4 = "";
            type = "";
        }
        public string type { get; set; }
        public string param1 { get; set; }
        public string param2 { get; set; }
        public string param3 { get; set; }
        public string param4 { get; set; }
    }
    public class objectsMicrophoneAlertevents
    {
        /// <summary>
        /// Null until assigned.
        /// </summary>
        public System.Collections.Generic.List<objectsMicrophoneAlerteventsEntry> entries { get; set; }
    }

    /// <summary>
    /// 👨‍ Microphone | Tasks
    /// </summary>
    public class objectsMicrophoneTasksEntry
    {
        public string name { get; set; }
        public objectsMicrophoneTasksEntry()
        {
            name = "";
        }
    }
    public class objectsMicrophoneTasks
    {
        /// <summary>
        /// Null until assigned.
        /// </summary>
        public System.Collections.Generic.List<objectsMicrophoneTasksEntry> entries { get; set; }
    }

    public class objectsMicrophoneListen
    {
        public string device { get; set; } = "";

        /// <summary>
        /// usegpu is not set and stays false.
        /// </summary>
        public objectsMicrophoneListen()
        {
            enabled = false;
            findobject = "";
            confidence = 60;
            // Defaults to 2, while camera detectors default to 1.
            mode = 2;
            overlay = false;
            overlayall = false;
        }

        /// <summary>
        /// Controls whether task is enabled
        /// </summary>
        public bool enabled { get; set; }

        /// <summary>
        /// Comma list of transcription keywords to find
        /// </summary>
        public string findobject { get; set; }

        /// <summary>
        /// Minimum transcription confidence percentage required to report a detection.
        /// </summary>
        public int confidence { get; set; }

        public int mode { get; set; }

        /// <summary>
        /// Overlay search terms in captions
        /// </summary>
        public bool overlay { get; set; }

        /// <summary>
        /// Overlay full transcript in captions
        /// </summary>
        public bool overlayall { get; set; }

        public bool usegpu { get; set; }
    }
    // Schedule
    public class objectsMicrophoneSchedule
    {
        /// <summary>
        /// Defaults to false.
        /// </summary>
        public bool active { get; set; }
    }

    /// <summary>
    /// ✅ Microphone
    /// </summary>
    public class objectsMicrophone
    {
        /// <summary>
        /// None of the child settings objects are created here, so settings, detector and the rest
        /// are null on a new object. Check for null before dereferencing them.
        /// </summary>
        public objectsMicrophone()
        {
            newrecordingcount = 0;
            deleted = false;
            surfaceID = 0;
            // Index defaults are -1, which represents no location or alert group.
            locationIndex = -1;
            // An index into the alert group entries; -1 is the default.
            alertGroupIndex = -1;
            name = "";
            notes = "";
            description = "";
            directory = "";
        }

        public objectsMicrophoneSettings settings { get; set; }
        public objectsMicrophoneDetector detector { get; set; }
        public objectsMicrophoneRecorder recorder { get; set; }
        public objectsMicrophoneAlerts alerts { get; set; }
        public objectsMicrophoneAlertevents alertevents { get; set; }
        public objectsMicrophoneTasks tasks { get; set; }

        public objectsMicrophoneListen listen { get; set; }

        public objectsMicrophoneSchedule schedule { get; set; }

        /// <summary>
        /// Internal ID
        /// </summary>
        public int id { get; set; }

        /// <summary>
        /// Name of the stream
        /// </summary>
        public string name { get; set; }

        public string notes { get; set; }
        public string description { get; set; }

        /// <summary>
        /// Name of directory where this microphone's recordings will be stored
        /// </summary>
        public string directory { get; set; }
        /// <summary>
        /// Layout fields that default to 0.
        /// </summary>
        public int x { get; set; }
        public int y { get; set; }
        public int width { get; set; }
        public int height { get; set; }
        public int newrecordingcount { get; set; }
        public bool deleted { get; set; }
        /// <summary>
        /// Defaults to 0.
        /// </summary>
        public int surfaceID { get; set; }

        public int locationIndex { get; set; }

        public int alertGroupIndex { get; set; }
    }
}
