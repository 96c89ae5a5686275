/*
 * Holds the application's settings as plain mutable objects: one root class of scalar settings,
 * plus section classes for permissions, MQTT, RTMP, logging, cloud storage, several AI providers,
 * AI servers and models, RTMP servers and known devices. No code here reads files, checks values
 * or derives anything. Every member is a get/set pair over a backing field or an auto-property, so
 * the only behaviour is the values a new instance starts with. C# runs field initializers before
 * the constructor body, so wherever the two disagree, the constructor's value is what a new object
 * holds. The root constructor creates no section objects and only one list, so those members stay
 * null until a caller assigns them.
 */
using System;
using System.Collections.Generic;
using xColor = System.Drawing.Color;

namespace ConfigurationData
{
    /// <summary>
    /// Root settings object. Scalar settings sit in private fields behind pass-through properties
    /// that do no checking, so any value is stored as given, including null, negative or
    /// out-of-range numbers. Nested sections and lists are typed properties this class leaves
    /// unassigned. KnownDevices is the only collection given an instance up front.
    /// </summary>
    public class configuration
    {


        /// <summary>
        /// TrustedProxies and AllowedOrigins get their empty-string start only from these
        /// initializers, since the constructor never names them. Their text format is left entirely
        /// to the code that reads them.
        /// </summary>
        private string _TrustedProxies = "";
        /// <summary>
        /// Like every property in this file, the accessors neither trim nor validate. A caller can
        /// therefore assign null even though the field starts as an empty string, and readers
        /// cannot assume the initial value still holds.
        /// </summary>
        public string TrustedProxies { get { return _TrustedProxies; } set { _TrustedProxies = value; } }

        private string _AllowedOrigins = "";
        public string AllowedOrigins { get { return _AllowedOrigins; } set { _AllowedOrigins = value; } }

        /// <summary>
        /// Assigns starting values through the public properties. This body runs after every field
        /// initializer, so for members given a value in both places, such as
        /// StorageNotifyEmailLastSent, ArchiveCheckTimeStamp and DeepStackObjects, the value set
        /// here wins. Members not named here keep their initializer, or the type default (0, false
        /// or null) if they have none. Editing only a field initializer has no effect on a member
        /// that is also assigned here.
        /// </summary>
        public configuration()
        {
            Version = 0;
            // Each extension list is one string with lowercase entries separated by '|' and no
            // leading dots. Splitting the video list on '|' gives ten entries and the audio list
            // seven. A new extension must be added without a dot and with the same separator, or a
            // split-based lookup will not match it.
            FileVideoExtensions = "mp4|h264|mkv|avi|mov|wmv|flv|f4v|webm|hevc";
            FileAudioExtensions = "mp3|aac|ogg|wav|flac|aiff|pcm";
            // Language, DefaultFont and Codec start as marker words ("NotSet", "unset", "Unset")
            // rather than empty strings. The spelling and casing differ between them, so any check
            // for "not chosen yet" has to compare against the exact text used for that particular
            // setting.
            Language = "NotSet";
            Voice = "";
            AutoSchedule = true;
            RunTimes = 0;
            // JPEGQuality 80 sits on the usual 0 to 100 JPEG quality scale. The setter does not
            // clamp it, so a value outside that range is stored unchanged.
            JPEGQuality = 80;
            DefaultFont = "unset";
            MJPEGStreamInterval = 20;
            // The alert templates carry brace-wrapped tokens such as {EVENT}, {SERVER} and {NAME},
            // and nothing in this class substitutes them, so they are stored verbatim. The mail
            // body also contains <br/> tags and an {AI} token. The SMS template is the same text
            // without the line breaks, the {AI} token and the trailing link.
            MailAlertSubject = "{EVENT}: {SERVER} {NAME}";
            MailAlertBody = "{EVENT} at {DATE} {TIME}: {SERVER} {NAME} {RECORDED} {PLUGIN} {TAGS}<br/>{AI}<br/>https://www.vendor.example";
            SMSAlert = "{EVENT} at {DATE} {TIME}: {SERVER} {NAME} {RECORDED} {PLUGIN} {TAGS}";
            SMTPFromAddress = "";
            SMTPUsername = "";
            SMTPPassword = "";
            SMTPServer = "";
            // 587 is the standard SMTP submission port, paired here with SMTPSSL set true.
            // SMTPValidateCertificate is not set in the constructor and keeps its true
            // initializer. SMTPOauthToken is not set at all, so it starts as null.
            SMTPPort = 587;
            SMTPFullSizeImages = false;
            SMTPEmbedImages = true;
            UseSMTP = false;
            WebRTCLogger = false;
            SMTPSSL = true;
            // This is a comma-separated list of host:port entries, and each default entry uses
            // port 19302. Splitting on ',' yields three servers. The field initializer for
            // _STUNServers is an empty string, but that is replaced here.
            STUNServers = "stun.l.google.com:19302,stun1.l.google.com:19302,stun2.l.google.com:19302";
            DefaultrecordOnAlert = false;
            DefaultrecordOnDetect = true;
            NotifyOnDisconnect = false;
            NotifyEndpoint = "";
            MachineName = "";
            CommsServer = "";
            MaxCPU = 99;
            MinimumFramerate = 1;
            UniqueID = "";
            LocalUsername = "";
            LocalPassword = "";
            StreamFPS = 15;
            MjpegFPS = 10;
            MaintainAR = true;
            FillMode = "";
            VideoBackground = "";
            MaxControlsPerColumn = 4;
            // TimestampFormatter uses .NET composite format syntax. {0:G} formats argument 0 with
            // the general date and long time pattern of the current culture, and the trailing
            // space is part of the stored string, so it ends up in any text produced from it.
            TimestampFormatter = "{0:G} ";
            TimestampLocation = 1;
            TimestampFontSize = 10;
            TimestampFontSizeAuto = true;
            // Timestamp colours are stored as comma-separated decimal components, not as Color
            // values, so readers have to split and parse them. The outline starts with an empty
            // colour string and size 0, which differ from the filled fore and back colours.
            TimestampForeColor = "228,231,238";
            TimestampBackColor = "12,18,28";
            TimestampShowBack = true;
            TimestampOpacity = 8;
            TimestampOutlineColor = "";
            TimestampOutlineSize = 0;
            TimestampMigrationVer = 0;
            UseGPU = false;
            DefaultGPUDecoder = "";
            DefaultGPUDevice = "";
            DefaultGPUEncoder = "";
            Priority = 32768;
            AutoSkip = true;
            PlayAll = false;
            Codec = "Unset";
            IOTMode = false;
            LocalNotifications = true;
            ScannedNetwork = false;
            CycleDelay = 0;
            Armed = true;
            VLCDir = "";
            FFMPEG_DIR = "";
            FFmpegGPL = false;
            APIPassword = false;
            // Both MJPEG sizes are WIDTHxHEIGHT text, 1920x1080 for the maximum and 320x240 for
            // the default. Splitting on 'x' gives the two numbers; nothing here checks that the
            // default fits within the maximum.
            MaxMJPEGSize = "1920x1080";
            DefaultMJPEGSize = "320x240";
            ArmDelay = 15;
            // TURN defaults put the listener on 3478, the standard STUN/TURN port, and a relay
            // range from 50000 to 50100, a span of 100 between the bounds. Nothing keeps the
            // minimum at or below the maximum. The address, public IP and auth secret start as
            // empty strings.
            TurnServerState = 0;
            TurnServerPort = 3478;
            TurnServerMinPort = 50000;
            TurnServerMaxPort = 50100;
            TurnServerAddress = "";
            TurnPublicIP = "";
            TurnAuthSecret = "";
            EnableZeroConf = true;
            // BindInterface "*" and ServerPort 8090 repeat their field initializers, and WANPort
            // and SSLServerPort start at 0. Because the constructor assigns them again, changing
            // only the initializer would not change the value a new instance carries.
            BindInterface = "*";
            ServerPort = 8090;
            WANPort = 0;
            SSLServerPort = 0;
            SSLCert = "";
            SSLPassword = "";
            // DisarmCode gets the same fixed value from both the field initializer and this line.
            // Editing one copy without the other leaves this constructor copy in force on every
            // new instance.
            DisarmCode = "1234";
            StorageNotifyEmail = "";
            StorageNotifyEmailLimit = 75;
            // These DateTime values replace different ones set by the field initializers, so a new
            // instance reports the constructor's values. Each has Kind Unspecified, as does any
            // DateTime built from year, month and day alone. Comparing them with UTC or local
            // times therefore applies no offset conversion.
            StorageNotifyEmailLastSent = new DateTime(2001, 1, 1);
            ArchiveCheckTimeStamp = new DateTime(2001, 1, 1);
            DriveFullEmailLastSent = new DateTime(2001, 1, 1);
            StorageNotifyEmailIntervalHours = 12;
            // The retry delay of 30 and timeout of 10 are the same numbers configurationAIServer
            // gives each of its entries. Changing one set of defaults does not change the other.
            DeepStackAIURL = "";
            DeepStackAIRetryDelay = 30;
            DeepStackAIAPIKey = "";
            // This comma-separated class list is overwritten further down, where DeepStackObjects
            // is assigned an empty string. The later assignment wins, so a new instance holds ""
            // rather than this list or the identical list in the field initializer.
            DeepStackObjects = "person,bicycle,car,motorcycle,airplane,bus,train,truck,boat,traffic light,fire hydrant,stop sign,parking meter,bench,bird,cat,dog,horse,sheep,cow,elephant,bear,zebra,giraffe,backpack,umbrella,handbag,tie,suitcase,frisbee,skis,snowboard,sports ball,kite,baseball bat,baseball glove,skateboard,surfboard,tennis racket,bottle,wine glass,cup,fork,knife,spoon,bowl,banana,apple,sandwich,orange,broccoli,carrot,hot dog,pizza,donot,cake,chair,couch,potted plant,bed,dining table,toilet,tv,laptop,mouse,remote,keyboard,cell phone,microwave,oven,toaster,sink,refrigerator,book,clock,vase,scissors,teddy bear,hair dryer,toothbrush";
            DeepStackModelEndpoint = "/v1/vision/detection";
            DeepStackTimeout = 10;
            AddToDatabase = true;
            ONVIFDetectors = "";
            ONVIFDetectorLogging = false;
            // MaxStreamSize is a label such as "720p", not WIDTHxHEIGHT text like MaxMJPEGSize, so
            // the two need different parsing. HiDPIStreaming is likewise a word, "Off", rather
            // than a bool.
            MaxStreamSize = "720p";
            HiDPIStreaming = "Off";
            EnforceLicenseCapLocally = false;
            PlateRecognizerToken = "";
            PlateRecognizerPlateList = "";
            PlateRecognizerPlateReloadInterval = 30;
            PlateRecognizerConfig = "";
            PlateRecognizerRegions = "";
            PlateRecognizerNormalize = true;
            // The plate-reader URL is the only plate setting with a non-empty default, and it ends
            // in '/'. The token, plate list, config and regions start empty, the reload interval
            // starts at 30 and normalisation starts on.
            PlateRecognizerPlateURL = "https://api.platerecognizer.com/v1/plate-reader/";
            AccessSessionTimeoutMinutes = 0;
            StorageCheckIntervalMinutes = 60;
            StorageRunGC = false;
            UseOpenCVTextRendering = false;
            ExperimentalFeatures = false;
            BlockExternalAccess = false;
            McpEnabled = true;
            AutoLockTags = "";
            ArmProfileID = "";
            DisarmProfileID = "";
            LastProfileID = 0;
            // Filters holds the text of an empty JSON array, "[]", rather than an empty string. A
            // reader that parses it as JSON on a new instance therefore gets an empty array
            // instead of a parse error.
            Filters = "[]";
            HDUID = "";
            License = "";
            // The display formats use uppercase tokens (YYYY, DD, A), unlike the {0:G} composite
            // string in TimestampFormatter. The two styles are not interchangeable, so a value
            // moved from one setting to the other would be read under the wrong rules.
            TimeFormat = "MMM DD YYYY h:mm:ss A";
            TimeFormatSmall = "MMM DD h:mm A";
            DateFormat = "MMM DD YYYY";
            CultureCode = "";
            PTT = false;
            MaxAlerts = 100;
            SignalRConnectTimeout = 120;
            SignalRTransportType = 0;
            SignalRCommsLogging = false;
            MaxViews = 9;
            MaxPlans = 9;
            WaitForRemoteConnection = false;
            NDIGroups = "";
            NDIExtraIPs = "";
            NDIShowLocal = true;
            Logo = "";
            ShowLogo = false;
            ShowHelp = true;
            ShowRemote = true;
            ShowLicensing = true;
            InfoText = "";
            MaxSessions = 0;
            SkipToContent = false;
            EnableUpdateCheck = true;
            HighPerfResize = false;
            SSLOnly = false;
            AudioOutDevice = "Auto";
            NestConfig = "";
            ONVIFDiscovery = true;
            ProductName = "Agent";
            RecordingTags = "";
            ImageTags = "";
            UserIdent = "";
            DefaultManufacturer = "";
            // This is the second assignment to DeepStackObjects in this constructor. It runs after
            // the earlier one and after the field initializer, leaving the property empty on every
            // new instance.
            DeepStackObjects = "";
            ExactColor = false;
            TurnOnly = false;
            RepairDatabase = false;
            ResizeFilePlayback = true;
            ForceH264 = false;
            WebRTCUseGPU = false;
            ONNXShardSize = 5;
            Tuning = -1;
            BetaTrack = false;
        }
        private string _UserIdent = "";

        public string UserIdent { get { return _UserIdent; } set { _UserIdent = value; } }

        /// <summary>
        /// The analytics settings below are set only by their initializers: the device and LPR
        /// model ident are empty, both GPU flags are false, analytics is enabled and retention is
        /// 90. None of them appears in the constructor, so edits to these initializers take effect
        /// directly.
        /// </summary>
        private string _AnalyticsDevice = "";
        public string AnalyticsDevice { get { return _AnalyticsDevice; } set { _AnalyticsDevice = value; } }

        /// <summary>
        /// FaceModelIdent starts with a fixed identifier string while LPRModelIdent starts empty.
        /// The constructor touches neither.
        /// </summary>
        private string _FaceModelIdent = "c607d3e9-4a18-4dd5-ba43-72ad860e3bc4";
        public string FaceModelIdent { get { return _FaceModelIdent; } set { _FaceModelIdent = value; } }
        private string _LPRModelIdent = "";
        public string LPRModelIdent { get { return _LPRModelIdent; } set { _LPRModelIdent = value; } }

        private bool _AnalyticsUseGPU = false;
        public bool AnalyticsUseGPU { get { return _AnalyticsUseGPU; } set { _AnalyticsUseGPU = value; } }

        private bool _AnalyticsGPUChecked = false;
        public bool AnalyticsGPUChecked { get { return _AnalyticsGPUChecked; } set { _AnalyticsGPUChecked = value; } }

        /// <summary>
        /// _DefaultGPUDevice has no initializer and is null until the constructor sets it to an
        /// empty string. Its expression-bodied accessors behave exactly like the block-bodied ones
        /// elsewhere.
        /// </summary>
        private string _DefaultGPUDevice;
        public string DefaultGPUDevice { get => _DefaultGPUDevice; set => _DefaultGPUDevice = value; }

        private bool _ForceH264 = false;

        public bool ForceH264 { get { return _ForceH264; } set { _ForceH264 = value; } }
        private bool _BetaTrack;

        public bool BetaTrack { get { return _BetaTrack; } set { _BetaTrack = value; } }

        private bool _AnalyticsEnabled = true;
        public bool AnalyticsEnabled { get { return _AnalyticsEnabled; } set { _AnalyticsEnabled = value; } }

        private int _AnalyticsRetentionDays = 90;
        public int AnalyticsRetentionDays { get { return _AnalyticsRetentionDays; } set { _AnalyticsRetentionDays = value; } }

        private string _DefaultCameraUsername = "";
        /// <summary>Default username for ONVIF camera discovery. Used when discovered cameras need authentication.</summary>
        public string DefaultCameraUsername { get { return _DefaultCameraUsername; } set { _DefaultCameraUsername = value; } }

        private string _DefaultCameraPassword = "";
        /// <summary>Default password for ONVIF camera discovery. Used when discovered cameras need authentication.</summary>
        public string DefaultCameraPassword { get { return _DefaultCameraPassword; } set { _DefaultCameraPassword = value; } }

        /// <summary>
        /// This is the only list the class creates itself, so entries can be added to KnownDevices
        /// on a new instance straight away. The setter swaps the whole reference, so anyone still
        /// holding the old list keeps seeing the old contents, and assigning null here is accepted.
        /// </summary>
        private List<configurationKnownDevice> _KnownDevices = new List<configurationKnownDevice>();
        public List<configurationKnownDevice> KnownDevices { get { return _KnownDevices; } set { _KnownDevices = value; } }

        private bool _WebRTCUseGPU;

        public bool WebRTCUseGPU { get => _WebRTCUseGPU; set => _WebRTCUseGPU = value; }
        /// <summary>
        /// Version starts at 0 through the constructor. Nothing in this class compares it or raises
        /// it.
        /// </summary>
        private int _Version;
        public int Version { get { return _Version; } set { _Version = value; } }
        private string _FileVideoExtensions;
        public string FileVideoExtensions { get { return _FileVideoExtensions; } set { _FileVideoExtensions = value; } }
        private string _FileAudioExtensions;
        public string FileAudioExtensions { get { return _FileAudioExtensions; } set { _FileAudioExtensions = value; } }

        /// <summary>
        /// IPCameraTimeout has no initializer and is absent from the constructor, so it starts at
        /// 0. A reader that treats it as a duration gets zero unless a value has been assigned.
        /// </summary>
        private int _IPCameraTimeout;
        public int IPCameraTimeout { get { return _IPCameraTimeout; } set { _IPCameraTimeout = value; } }
        private string _Language;
        public string Language { get { return _Language; } set { _Language = value; } }
        private string _Voice;
        public string Voice { get { return _Voice; } set { _Voice = value; } }
        private bool _AutoSchedule;
        public bool AutoSchedule { get { return _AutoSchedule; } set { _AutoSchedule = value; } }
        /// <summary>
        /// LastScheduleTickUtc is a long with no initializer and no constructor value, so it starts
        /// at 0. No other member of this class reads or writes it.
        /// </summary>
        private long _LastScheduleTickUtc;
        public long LastScheduleTickUtc { get { return _LastScheduleTickUtc; } set { _LastScheduleTickUtc = value; } }
        private int _RunTimes;
        public int RunTimes { get { return _RunTimes; } set { _RunTimes = value; } }
        private int _JPEGQuality;
        public int JPEGQuality { get { return _JPEGQuality; } set { _JPEGQuality = value; } }
        private string _DefaultManufacturer;
        public string DefaultManufacturer { get { return _DefaultManufacturer; } set { _DefaultManufacturer = value; } }
        /// <summary>
        /// The initializer and the constructor both give "unset", so this marker survives an edit
        /// to either one alone.
        /// </summary>
        private string _DefaultFont = "unset";
        public string DefaultFont { get { return _DefaultFont; } set { _DefaultFont = value; } }
        private int _MJPEGStreamInterval;
        public int MJPEGStreamInterval { get { return _MJPEGStreamInterval; } set { _MJPEGStreamInterval = value; } }
        // Email
        private string _MailAlertSubject;
        public string MailAlertSubject { get { return _MailAlertSubject; } set { _MailAlertSubject = value; } }
        private string _MailAlertBody;
        public string MailAlertBody { get { return _MailAlertBody; } set { _MailAlertBody = value; } }
        private string _SMSAlert;
        public string SMSAlert { get { return _SMSAlert; } set { _SMSAlert = value; } }
        /// <summary>
        /// SMTPOauthToken is never assigned in this class. Unlike the other SMTP strings, which the
        /// constructor sets to empty text, it starts as null.
        /// </summary>
        private string _SMTPOauthToken;
        public string SMTPOauthToken { get { return _SMTPOauthToken; } set { _SMTPOauthToken = value; } }
        private string _SMTPFromAddress;
        public string SMTPFromAddress { get { return _SMTPFromAddress; } set { _SMTPFromAddress = value; } }
        private string _SMTPUsername;
        public string SMTPUsername { get { return _SMTPUsername; } set { _SMTPUsername = value; } }
        private string _SMTPPassword;
        public string SMTPPassword { get { return _SMTPPassword; } set { _SMTPPassword = value; } }
        private string _SMTPServer;
        public string SMTPServer { get { return _SMTPServer; } set { _SMTPServer = value; } }
        private int _SMTPPort;
        public int SMTPPort { get { return _SMTPPort; } set { _SMTPPort = value; } }
        private bool _SMTPFullSizeImages;
        public bool SMTPFullSizeImages { get { return _SMTPFullSizeImages; } set { _SMTPFullSizeImages = value; } }
        private bool _SMTPEmbedImages;
        public bool SMTPEmbedImages { get { return _SMTPEmbedImages; } set { _SMTPEmbedImages = value; } }
        /// <summary>
        /// SMTPValidateCertificate gets its true value only from this initializer, because the
        /// constructor does not name it.
        /// </summary>
        private bool _SMTPValidateCertificate = true;
        public bool SMTPValidateCertificate { get { return _SMTPValidateCertificate; } set { _SMTPValidateCertificate = value; } }
        private bool _UseSMTP;
        public bool UseSMTP { get { return _UseSMTP; } set { _UseSMTP = value; } }
        private bool _WebRTCLogger;        
        public bool WebRTCLogger { get { return _WebRTCLogger; } set { _WebRTCLogger = value; } }
        private bool _SMTPSSL;
        public bool SMTPSSL { get { return _SMTPSSL; } set { _SMTPSSL = value; } }
        private bool _ResizeFilePlayback = true;
        public bool ResizeFilePlayback { get { return _ResizeFilePlayback; } set { _ResizeFilePlayback = value; } }
        private string _STUNServers = "";
        public string STUNServers { get { return _STUNServers; } set { _STUNServers = value; } }
        private bool _DefaultrecordOnAlert;
        public bool DefaultrecordOnAlert { get { return _DefaultrecordOnAlert; } set { _DefaultrecordOnAlert = value; } }
        private bool _DefaultrecordOnDetect = true;
        public bool DefaultrecordOnDetect { get { return _DefaultrecordOnDetect; } set { _DefaultrecordOnDetect = value; } }
        private bool _NotifyOnDisconnect;
        public bool NotifyOnDisconnect { get { return _NotifyOnDisconnect; } set { _NotifyOnDisconnect = value; } }
        private string _NotifyEndpoint;
        public string NotifyEndpoint { get { return _NotifyEndpoint; } set { _NotifyEndpoint = value; } }
        
        private string _MachineName;
        public string MachineName { get { return _MachineName; } set { _MachineName = value; } }
        private string _CommsServer;
        public string CommsServer { get { return _CommsServer; } set { _CommsServer = value; } }
        private int _MaxCPU;
        public int MaxCPU { get { return _MaxCPU; } set { _MaxCPU = value; } }
        private int _MinimumFramerate;
        public int MinimumFramerate { get { return _MinimumFramerate; } set { _MinimumFramerate = value; } }
        private string _UniqueID;
        public string UniqueID { get { return _UniqueID; } set { _UniqueID = value; } }
        private string _LocalUsername;
        public string LocalUsername { get { return _LocalUsername; } set { _LocalUsername = value; } }
        private string _LocalPassword;
        public string LocalPassword { get { return _LocalPassword; } set { _LocalPassword = value; } }
        private bool _ExactColor = false;
        public bool ExactColor { get { return _ExactColor; } set { _ExactColor = value; } }
        private int _StreamFPS;
        public int StreamFPS { get { return _StreamFPS; } set { _StreamFPS = value; } }
        private int _MjpegFPS;
        public int MjpegFPS { get { return _MjpegFPS; } set { _MjpegFPS = value; } }
        private bool _MaintainAR;
        public bool MaintainAR { get { return _MaintainAR; } set { _MaintainAR = value; } }
        private string _FillMode;
        public string FillMode { get { return _FillMode; } set { _FillMode = value; } }
        private string _VideoBackground;
        public string VideoBackground { get { return _VideoBackground; } set { _VideoBackground = value; } }
        private int _MaxControlsPerColumn;
        public int MaxControlsPerColumn { get { return _MaxControlsPerColumn; } set { _MaxControlsPerColumn = value; } }
        
        // GPU
        private bool _UseGPU;
        public bool UseGPU { get { return _UseGPU; } set { _UseGPU = value; } }
        private string _DefaultGPUDecoder;
        public string DefaultGPUDecoder { get { return _DefaultGPUDecoder; } set { _DefaultGPUDecoder = value; } }
        private string _DefaultGPUEncoder;
        public string DefaultGPUEncoder { get { return _DefaultGPUEncoder; } set { _DefaultGPUEncoder = value; } }
        private int _Priority;
        public int Priority { get { return _Priority; } set { _Priority = value; } }
        private bool _AutoSkip;
        public bool AutoSkip { get { return _AutoSkip; } set { _AutoSkip = value; } }
        private bool _PlayAll;
        public bool PlayAll { get { return _PlayAll; } set { _PlayAll = value; } }
        private string _Codec;
        public string Codec { get { return _Codec; } set { _Codec = value; } }
        private bool _IOTMode;
        public bool IOTMode { get { return _IOTMode; } set { _IOTMode = value; } }
        private bool _LocalNotifications;
        public bool LocalNotifications { get { return _LocalNotifications; } set { _LocalNotifications = value; } }
        private bool _ScannedNetwork;
        public bool ScannedNetwork { get { return _ScannedNetwork; } set { _ScannedNetwork = value; } }
        private int _CycleDelay;
        public int CycleDelay { get { return _CycleDelay; } set { _CycleDelay = value; } }
        private bool _Armed;
        public bool Armed { get { return _Armed; } set { _Armed = value; } }
        private string _VLCDir = "";
        public string VLCDir { get { return _VLCDir; } set { _VLCDir = value; } }
        private string _FFMPEG_DIR;
        public string FFMPEG_DIR { get { return _FFMPEG_DIR; } set { _FFMPEG_DIR = value; } }
        private bool _FFmpegGPL;
        public bool FFmpegGPL { get { return _FFmpegGPL; } set { _FFmpegGPL = value; } }
        private bool _APIPassword;
        public bool APIPassword { get { return _APIPassword; } set { _APIPassword = value; } }
        // Max Size
        private string _MaxMJPEGSize;
        public string MaxMJPEGSize { get { return _MaxMJPEGSize; } set { _MaxMJPEGSize = value; } }
        private string _DefaultMJPEGSize;
        public string DefaultMJPEGSize { get { return _DefaultMJPEGSize; } set { _DefaultMJPEGSize = value; } }
        private int _ArmDelay;
        public int ArmDelay { get { return _ArmDelay; } set { _ArmDelay = value; } }
        // TURN SERVER
        private int _TurnServerState;
        public int TurnServerState { get { return _TurnServerState; } set { _TurnServerState = value; } }
        private int _TurnServerPort;
        public int TurnServerPort { get { return _TurnServerPort; } set { _TurnServerPort = value; } }
        private bool _TurnOnly = false;
        public bool TurnOnly { get { return _TurnOnly; } set { _TurnOnly = value; } }
        private int _TurnServerMinPort;
        public int TurnServerMinPort { get { return _TurnServerMinPort; } set { _TurnServerMinPort = value; } }
        private int _TurnServerMaxPort;
        public int TurnServerMaxPort { get { return _TurnServerMaxPort; } set { _TurnServerMaxPort = value; } }
        private string _TurnServerAddress;
        public string TurnServerAddress { get { return _TurnServerAddress; } set { _TurnServerAddress = value; } }
        /// <summary>
        /// TurnServerAddressCustom, TurnServerUsername and TurnServerPassword have no initializer
        /// and are absent from the constructor. They start null, while the neighbouring TURN
        /// strings start empty, so string checks on them must allow for null.
        /// </summary>
        private string _TurnServerAddressCustom;
        public string TurnServerAddressCustom { get { return _TurnServerAddressCustom; } set { _TurnServerAddressCustom = value; } }
        private string _TurnServerUsername;
        public string TurnServerUsername { get { return _TurnServerUsername; } set { _TurnServerUsername = value; } }
        private string _TurnServerPassword;
        public string TurnServerPassword { get { return _TurnServerPassword; } set { _TurnServerPassword = value; } }
        private string _TurnPublicIP;
        public string TurnPublicIP { get { return _TurnPublicIP; } set { _TurnPublicIP = value; } }
        private string _TurnAuthSecret;
        public string TurnAuthSecret { get { return _TurnAuthSecret; } set { _TurnAuthSecret = value; } }

        private bool _EnableZeroConf = true;
        public bool EnableZeroConf { get { return _EnableZeroConf; } set { _EnableZeroConf = value; } }
        private string _BindInterface = "*";
        public string BindInterface { get { return _BindInterface; } set { _BindInterface = value; } }
        /// <summary>
        /// Port values are plain ints stored without checks. Anything outside 1 to 65535, including
        /// 0 and negatives, passes through the setter unchanged. SSLServerPort and WANPort start at
        /// 0 both here and in the constructor.
        /// </summary>
        private int _ServerPort = 8090;
        public int ServerPort { get { return _ServerPort; } set { _ServerPort = value; } }
        private int _WANPort;
        public int WANPort { get { return _WANPort; } set { _WANPort = value; } }
        // SSL
        private int _SSLServerPort = 0;
        public int SSLServerPort { get { return _SSLServerPort; } set { _SSLServerPort = value; } }
        private string _SSLCert = "";
        public string SSLCert { get { return _SSLCert; } set { _SSLCert = value; } }
        private string _SSLPassword = "";
        public string SSLPassword { get { return _SSLPassword; } set { _SSLPassword = value; } }

        private string _DisarmCode = "1234";
        public string DisarmCode { get { return _DisarmCode; } set { _DisarmCode = value; } }

        // Storage
        private string _StorageNotifyEmail = "";
        public string StorageNotifyEmail { get { return _StorageNotifyEmail; } set { _StorageNotifyEmail = value; } }
        private int _StorageNotifyEmailLimit = 75;
        public int StorageNotifyEmailLimit { get { return _StorageNotifyEmailLimit; } set { _StorageNotifyEmailLimit = value; } }
        /// <summary>
        /// These three initializer dates never survive construction. The constructor body runs
        /// after them and assigns different DateTime values to all three properties.
        /// </summary>
        private DateTime _StorageNotifyEmailLastSent = new DateTime(1970, 1, 1);
        public DateTime StorageNotifyEmailLastSent { get { return _StorageNotifyEmailLastSent; } set { _StorageNotifyEmailLastSent = value; } }
        private DateTime _ArchiveCheckTimeStamp = new DateTime(2000, 1, 1);
        public DateTime ArchiveCheckTimeStamp { get { return _ArchiveCheckTimeStamp; } set { _ArchiveCheckTimeStamp = value; } }
        private DateTime _DriveFullEmailLastSent = new DateTime(2000, 1, 1);
        public DateTime DriveFullEmailLastSent { get { return _DriveFullEmailLastSent; } set { _DriveFullEmailLastSent = value; } }
        private int _StorageNotifyEmailIntervalHours = 12;
        public int StorageNotifyEmailIntervalHours { get { return _StorageNotifyEmailIntervalHours; } set { _StorageNotifyEmailIntervalHours = value; } }
        // AI
        private string _DeepStackAIURL = "";
        public string DeepStackAIURL { get { return _DeepStackAIURL; } set { _DeepStackAIURL = value; } }
        private int _DeepStackAIRetryDelay = 30;
        public int DeepStackAIRetryDelay { get { return _DeepStackAIRetryDelay; } set { _DeepStackAIRetryDelay = value; } }
        private string _DeepStackAIAPIKey = "";
        public string DeepStackAIAPIKey { get { return _DeepStackAIAPIKey; } set { _DeepStackAIAPIKey = value; } }
        /// <summary>
        /// This is the same list the constructor first assigns. Both are overwritten by the
        /// constructor's final empty-string assignment, so neither copy is what a new instance
        /// carries.
        /// </summary>
        private string _DeepStackObjects = "person,bicycle,car,motorcycle,airplane,bus,train,truck,boat,traffic light,fire hydrant,stop sign,parking meter,bench,bird,cat,dog,horse,sheep,cow,elephant,bear,zebra,giraffe,backpack,umbrella,handbag,tie,suitcase,frisbee,skis,snowboard,sports ball,kite,baseball bat,baseball glove,skateboard,surfboard,tennis racket,bottle,wine glass,cup,fork,knife,spoon,bowl,banana,apple,sandwich,orange,broccoli,carrot,hot dog,pizza,donot,cake,chair,couch,potted plant,bed,dining table,toilet,tv,laptop,mouse,remote,keyboard,cell phone,microwave,oven,toaster,sink,refrigerator,book,clock,vase,scissors,teddy bear,hair dryer,toothbrush";
        public string DeepStackObjects { get { return _DeepStackObjects; } set { _DeepStackObjects = value; } }
        private string _DeepStackModelEndpoint = "/v1/vision/detection";
        public string DeepStackModelEndpoint { get { return _DeepStackModelEndpoint; } set { _DeepStackModelEndpoint = value; } }
        private int _DeepStackTimeout = 10;
        public int DeepStackTimeout { get { return _DeepStackTimeout; } set { _DeepStackTimeout = value; } }
        private int _ONNXShardSize = 5;
        public int ONNXShardSize { get { return _ONNXShardSize; } set { _ONNXShardSize = value; } }
        private bool _AddToDatabase = true;
        public bool AddToDatabase { get { return _AddToDatabase; } set { _AddToDatabase = value; } }

        private string _ONVIFDetectors = "";
        public string ONVIFDetectors { get { return _ONVIFDetectors; } set { _ONVIFDetectors = value; } }
        private bool _ONVIFDetectorLogging = false;
        public bool ONVIFDetectorLogging { get { return _ONVIFDetectorLogging; } set { _ONVIFDetectorLogging = value; } }

        private string _MaxStreamSize = "720p";
        public string MaxStreamSize { get { return _MaxStreamSize; } set { _MaxStreamSize = value; } }
        // Resolution aware streaming
        private string _HiDPIStreaming = "Off";
        public string HiDPIStreaming { get { return _HiDPIStreaming; } set { _HiDPIStreaming = value; } }

        private bool _EnforceLicenseCapLocally = false;
        public bool EnforceLicenseCapLocally { get { return _EnforceLicenseCapLocally; } set { _EnforceLicenseCapLocally = value; } }

        private string _PlateRecognizerToken = "";
        public string PlateRecognizerToken { get { return _PlateRecognizerToken; } set { _PlateRecognizerToken = value; } }
        private string _PlateRecognizerPlateList = "";
        public string PlateRecognizerPlateList { get { return _PlateRecognizerPlateList; } set { _PlateRecognizerPlateList = value; } }
        private int _PlateRecognizerPlateReloadInterval = 30;
        public int PlateRecognizerPlateReloadInterval { get { return _PlateRecognizerPlateReloadInterval; } set { _PlateRecognizerPlateReloadInterval = value; } }
        private string _PlateRecognizerConfig = "";
        public string PlateRecognizerConfig { get { return _PlateRecognizerConfig; } set { _PlateRecognizerConfig = value; } }
        private string _PlateRecognizerRegions = "";
        public string PlateRecognizerRegions { get { return _PlateRecognizerRegions; } set { _PlateRecognizerRegions = value; } }
        private bool _PlateRecognizerNormalize = true;
        public bool PlateRecognizerNormalize { get { return _PlateRecognizerNormalize; } set { _PlateRecognizerNormalize = value; } }
        private string _PlateRecognizerPlateURL = "https://api.platerecognizer.com/v1/plate-reader/";
        public string PlateRecognizerPlateURL { get { return _PlateRecognizerPlateURL; } set { _PlateRecognizerPlateURL = value; } }

        /// <summary>
        /// AccessSessionTimeoutMinutes and StorageCheckIntervalMinutes are ints with no lower
        /// bound. Their starting values of 0 and 60 come from both the initializer and the
        /// constructor.
        /// </summary>
        private int _AccessSessionTimeoutMinutes = 0;
        public int AccessSessionTimeoutMinutes { get { return _AccessSessionTimeoutMinutes; } set { _AccessSessionTimeoutMinutes = value; } }
        private int _StorageCheckIntervalMinutes = 60;
        public int StorageCheckIntervalMinutes { get { return _StorageCheckIntervalMinutes; } set { _StorageCheckIntervalMinutes = value; } }
        private bool _StorageRunGC = false;
        public bool StorageRunGC { get { return _StorageRunGC; } set { _StorageRunGC = value; } }
        private bool _UseOpenCVTextRendering = false;
        public bool UseOpenCVTextRendering { get { return _UseOpenCVTextRendering; } set { _UseOpenCVTextRendering = value; } }
        private bool _ExperimentalFeatures = false;
        public bool ExperimentalFeatures { get { return _ExperimentalFeatures; } set { _ExperimentalFeatures = value; } }
        private bool _BlockExternalAccess = false;
        public bool BlockExternalAccess { get { return _BlockExternalAccess; } set { _BlockExternalAccess = value; } }
        private bool _McpEnabled = true;
        public bool McpEnabled { get { return _McpEnabled; } set { _McpEnabled = value; } }
        private string _AutoLockTags = "";
        public string AutoLockTags { get { return _AutoLockTags; } set { _AutoLockTags = value; } }
        private string _ArmProfileID = "";
        public string ArmProfileID { get { return _ArmProfileID; } set { _ArmProfileID = value; } }
        private string _DisarmProfileID = "";
        public string DisarmProfileID { get { return _DisarmProfileID; } set { _DisarmProfileID = value; } }
        /// <summary>
        /// LastProfileID is an int while ArmProfileID and DisarmProfileID are strings. Nothing here
        /// converts between them or keeps them consistent.
        /// </summary>
        private int _LastProfileID = 0;
        public int LastProfileID { get { return _LastProfileID; } set { _LastProfileID = value; } }
        private string _Filters = "[]";
        public string Filters { get { return _Filters; } set { _Filters = value; } }
        private string _HDUID = "";
        public string HDUID { get { return _HDUID; } set { _HDUID = value; } }
        private string _License = "";
        public string License { get { return _License; } set { _License = value; } }
        private string _TimeFormat = "MMM DD YYYY h:mm:ss A";
        public string TimeFormat { get { return _TimeFormat; } set { _TimeFormat = value; } }
        private string _TimeFormatSmall = "MMM DD h:mm A";
        public string TimeFormatSmall { get { return _TimeFormatSmall; } set { _TimeFormatSmall = value; } }
        private string _DateFormat = "MMM DD YYYY";
        public string DateFormat { get { return _DateFormat; } set { _DateFormat = value; } }
        private string _CultureCode = "";
        public string CultureCode { get { return _CultureCode; } set { _CultureCode = value; } }
        private bool _PTT = false;
        public bool PTT { get { return _PTT; } set { _PTT = value; } }

        private int _MaxAlerts = 100;
        public int MaxAlerts { get { return _MaxAlerts; } set { _MaxAlerts = value; } }

        /// <summary>
        /// The SignalR connect timeout of 120, transport type 0 and logging off are each set
        /// identically by the initializer and the constructor.
        /// </summary>
        private int _SignalRConnectTimeout = 120;
        public int SignalRConnectTimeout { get { return _SignalRConnectTimeout; } set { _SignalRConnectTimeout = value; } }

        private int _SignalRTransportType = 0;
        public int SignalRTransportType { get { return _SignalRTransportType; } set { _SignalRTransportType = value; } }

        private bool _SignalRCommsLogging = false;
        public bool SignalRCommsLogging { get { return _SignalRCommsLogging; } set { _SignalRCommsLogging = value; } }

        private int _MaxViews = 9;
        public int MaxViews { get { return _MaxViews; } set { _MaxViews = value; } }

        private int _MaxPlans = 9;
        public int MaxPlans { get { return _MaxPlans; } set { _MaxPlans = value; } }

        // timestamp formatter
        private string _TimestampFormatter = "{0:G} ";
        public string TimestampFormatter { get { return _TimestampFormatter; } set { _TimestampFormatter = value; } }
        private int _TimestampLocation = 1;
        public int TimestampLocation { get { return _TimestampLocation; } set { _TimestampLocation = value; } }
        private int _TimestampFontSize = 10;
        public int TimestampFontSize { get { return _TimestampFontSize; } set { _TimestampFontSize = value; } }
        private bool _TimestampFontSizeAuto = true;
        public bool TimestampFontSizeAuto { get { return _TimestampFontSizeAuto; } set { _TimestampFontSizeAuto = value; } }

        private bool _WaitForRemoteConnection = false;
        public bool WaitForRemoteConnection { get { return _WaitForRemoteConnection; } set { _WaitForRemoteConnection = value; } }

        private string _NDIGroups = "";
        public string NDIGroups { get { return _NDIGroups; } set { _NDIGroups = value; } }
        private string _NDIExtraIPs = "";
        public string NDIExtraIPs { get { return _NDIExtraIPs; } set { _NDIExtraIPs = value; } }

        private bool _NDIShowLocal = true;
        public bool NDIShowLocal { get { return _NDIShowLocal; } set { _NDIShowLocal = value; } }

        private string _TimestampForeColor = "228,231,238"; // teal-slate #e4e7ee
        public string TimestampForeColor { get { return _TimestampForeColor; } set { _TimestampForeColor = value; } }

        private string _TimestampBackColor = "12,18,28"; // dark navy #0c121c
        public string TimestampBackColor { get { return _TimestampBackColor; } set { _TimestampBackColor = value; } }

        private bool _TimestampShowBack = true;
        public bool TimestampShowBack { get { return _TimestampShowBack; } set { _TimestampShowBack = value; } }
        private int _TimestampOpacity = 8;
        public int TimestampOpacity { get { return _TimestampOpacity; } set { _TimestampOpacity = value; } }
        private string _TimestampOutlineColor = "";
        public string TimestampOutlineColor { get { return _TimestampOutlineColor; } set { _TimestampOutlineColor = value; } }
        private int _TimestampOutlineSize = 0;
        public int TimestampOutlineSize { get { return _TimestampOutlineSize; } set { _TimestampOutlineSize = value; } }
        private int _TimestampMigrationVer = 0;
        public int TimestampMigrationVer { get { return _TimestampMigrationVer; } set { _TimestampMigrationVer = value; } }

        private string _Logo = "";

        public string Logo { get => _Logo; set => _Logo = value; }

        /// <summary>
        /// ShowLogo, ShowHelp, ShowRemote and ShowLicensing have no initializers. The constructor
        /// sets ShowLogo to false and the other three to true.
        /// </summary>
        private bool _ShowLogo;
        public bool ShowLogo { get { return _ShowLogo; } set { _ShowLogo = value; } }
        private bool _ShowHelp;
        public bool ShowHelp { get { return _ShowHelp; } set { _ShowHelp = value; } }
        private bool _ShowRemote;
        public bool ShowRemote { get { return _ShowRemote; } set { _ShowRemote = value; } }
        private bool _ShowLicensing;
        public bool ShowLicensing { get { return _ShowLicensing; } set { _ShowLicensing = value; } }
        private string _InfoText;
        public string InfoText { get { return _InfoText; } set { _InfoText = value; } }

        private int _MaxSessions;
        public int MaxSessions { get { return _MaxSessions; } set { _MaxSessions = value; } }

        private bool _SkipToContent;
        public bool SkipToContent { get { return _SkipToContent; } set { _SkipToContent = value; } }

        /// <summary>
        /// _EnableUpdateCheck has no initializer, so the true it holds on a new instance comes only
        /// from the constructor. Removing that line would leave it false.
        /// </summary>
        private bool _EnableUpdateCheck;
        public bool EnableUpdateCheck { get { return _EnableUpdateCheck; } set { _EnableUpdateCheck = value; } }

        private bool _HighPerfResize = false;
        public bool HighPerfResize { get { return _HighPerfResize; } set { _HighPerfResize = value; } }

        private bool _SSLOnly = false;
        public bool SSLOnly { get { return _SSLOnly; } set { _SSLOnly = value; } }

        /// <summary>
        /// AudioOutDevice has no initializer. The constructor sets it to the word "Auto" rather
        /// than an empty string, so "not chosen" is spelled differently here than for most other
        /// text settings.
        /// </summary>
        private string _AudioOutDevice;
        public string AudioOutDevice { get { return _AudioOutDevice; } set { _AudioOutDevice = value; } }

        private string _NestConfig;
        public string NestConfig { get { return _NestConfig; } set { _NestConfig = value; } }

        private bool _ONVIFDiscovery = true;
        public bool ONVIFDiscovery { get { return _ONVIFDiscovery; } set { _ONVIFDiscovery = value; } }

        /// <summary>
        /// ProductName, RecordingTags and ImageTags have no initializers. The constructor gives
        /// them "Agent" and two empty strings, so they hold null only if a caller assigns null.
        /// </summary>
        private string _ProductName;
        public string ProductName { get { return _ProductName; } set { _ProductName = value; } }

        private string _RecordingTags;
        public string RecordingTags { get { return _RecordingTags; } set { _RecordingTags = value; } }
        private string _ImageTags;
        public string ImageTags { get { return _ImageTags; } set { _ImageTags = value; } }

        private bool _RepairDatabase = false;
        public bool RepairDatabase { get { return _RepairDatabase; } set { _RepairDatabase = value; } }

        private int _Tuning = -1;
        public int Tuning { get { return _Tuning; } set { _Tuning = value; } }

        /// <summary>
        /// The root constructor does not create these section objects, so each is null on a new
        /// configuration until assigned. Each section class below has its own defaults, but those
        /// only exist once an instance of that class is created and assigned here.
        /// </summary>
        public configurationPermissions Permissions { get; set; }
        public configurationMQTT MQTT { get; set; }
        public configurationRTMP RTMP { get; set; }
        public configurationLogging Logging { get; set; }
        public configurationCloud Cloud { get; set; }
        public configurationOpenAI OpenAI { get; set; }
        public configurationDeepSeek DeepSeek { get; set; }
        public configurationClaude Claude { get; set; }
        public configurationGemini Gemini { get; set; }
        public configurationVLLM VLLM { get; set; }
        public configurationOllama Ollama { get; set; }
        public configurationLMStudio LMStudio { get; set; }


        /// <summary>
        /// These lists are also null on a new instance, unlike KnownDevices. Adding to one before
        /// it has been assigned throws a NullReferenceException.
        /// </summary>
        public List<configurationAIServer> AIServers { get; set; }
        public List<configurationAIModel> AIModels { get; set; }

        public List<configurationRTMPServer> RTMPServers { get; set; }

        public List<configurationServer> FTPServers { get; set; }

        public List<configurationDirectory> MediaDirectories { get; set; }

        public List<configurationUser> Users { get; set; }

        public configurationLDAP LDAP { get; set; }

        public configurationOAuth2 OAUTH2 { get; set; }

        public configurationSection Sections { get; set; }

        public configurationDoubleTake DoubleTake { get; set; }

        /// <summary>
        /// Inited has no initializer and is not set by the constructor, so it starts false. Nothing
        /// in this class sets it.
        /// </summary>
        public bool Inited { get; set; }
    }

    /// <summary>
    /// Holds a single string. Its constructor sets Cloud to "all", so a new instance never starts
    /// with null here.
    /// </summary>
    public class configurationPermissions
    {
        public configurationPermissions()
        {
            Cloud = "all";
        }

        private string _Cloud;
        public string Cloud { get => _Cloud; set => _Cloud = value; }
    }

    /// <summary>
    /// MQTT connection settings. The defaults are port 1883, the standard unencrypted MQTT port,
    /// keep-alive 30, QoS 0 and will delay 0. Protocol and ALPNProtocol start as the string "None"
    /// and ProtocolVersion starts at -1, all stored as given for readers to interpret.
    /// </summary>
    public class configurationMQTT
    {
        /// <summary>
        /// ValidateCertificate and HADiscoveryPrefix get their defaults only from initializers.
        /// HADiscovery has neither an initializer nor a constructor value, so it starts false.
        /// </summary>
        bool _ValidateCertificate = true;

        public bool ValidateCertificate { get { return _ValidateCertificate; } set { _ValidateCertificate = value; } }
        public configurationMQTT()
        {
            Enable = false;
            // Username, Password, Server and ClientID start as empty strings, so a new instance
            // gives readers empty text rather than null until values are assigned.
            Username = "";
            Password = "";
            Server = "";
            ClientID = "";
            Port = 1883;
            KeepAlive = 30;
            Protocol = "None";
            ALPNProtocol = "None";
            Stats = false;
            // QoS 0 is MQTT's at-most-once level. MQTT defines only levels 0, 1 and 2, but the
            // setter does not restrict the int to them.
            QoS = 0;
            WillDelay = 0;
            ProtocolVersion = -1;
        }
        private string _HADiscoveryPrefix = "homeassistant";

        public string HADiscoveryPrefix { get { return _HADiscoveryPrefix; } set { _HADiscoveryPrefix = value; } }
        private bool _Enable;
        public bool Enable { get { return _Enable; } set { _Enable = value; } }
        private bool _HADiscovery;
        public bool HADiscovery { get { return _HADiscovery; } set { _HADiscovery = value; } }
        private string _Username;
        public string Username { get { return _Username; } set { _Username = value; } }
        private string _Password;
        public string Password { get { return _Password; } set { _Password = value; } }
        private string _Server;
        public string Server { get { return _Server; } set { _Server = value; } }
        private string _ClientID;
        public string ClientID { get { return _ClientID; } set { _ClientID = value; } }
        private int _Port;
        public int Port { get { return _Port; } set { _Port = value; } }
        private int _KeepAlive;
        public int KeepAlive { get { return _KeepAlive; } set { _KeepAlive = value; } }
        private string _Protocol;
        public string Protocol { get { return _Protocol; } set { _Protocol = value; } }
        private string _ALPNProtocol;
        public string ALPNProtocol { get { return _ALPNProtocol; } set { _ALPNProtocol = value; } }
        private bool _Stats;
        public bool Stats { get { return _Stats; } set { _Stats = value; } }
        private int _QoS;
        public int QoS { get { return _QoS; } set { _QoS = value; } }
        private int _WillDelay;
        public int WillDelay { get { return _WillDelay; } set { _WillDelay = value; } }
        private int _ProtocolVersion;
        public int ProtocolVersion { get { return _ProtocolVersion; } set { _ProtocolVersion = value; } }
    }

    /// <summary>
    /// Settings for a single outgoing stream. Resolution is WIDTHxHEIGHT text, and the other
    /// defaults are MaxDuration 900, Framerate 15 and Quality 8, with audio and GPU off and
    /// GpuIndex 0. configurationRTMPServer repeats these members and defaults for list entries,
    /// adding ident, AllAudio, GPUEncoder, ActiveConfig and StreamOnLoad, but it has no Gpu string.
    /// </summary>
    public class configurationRTMP
    {
        public configurationRTMP()
        {
            // 854x480 is close to a 16:9 shape: 854 divided by 480 is about 1.779, against 16/9 at
            // about 1.778.
            Resolution = "854x480";
            URL = "";
            StreamKey = "";
            MaxDuration = 900;
            Framerate = 15;
            Audio = false;
            Quality = 8;
            UseGpu = false;
            Gpu = "";
            GpuIndex = 0;
        }
        private string _Resolution;
        public string Resolution { get { return _Resolution; } set { _Resolution = value; } }
        private string _URL;
        public string URL { get { return _URL; } set { _URL = value; } }
        private string _StreamKey;
        public string StreamKey { get { return _StreamKey; } set { _StreamKey = value; } }
        private int _MaxDuration;
        public int MaxDuration { get { return _MaxDuration; } set { _MaxDuration = value; } }
        private int _Framerate;
        public int Framerate { get { return _Framerate; } set { _Framerate = value; } }
        private bool _Audio;
        public bool Audio { get { return _Audio; } set { _Audio = value; } }
        private int _Quality;
        public int Quality { get { return _Quality; } set { _Quality = value; } }
        private bool _UseGpu;
        public bool UseGpu { get { return _UseGpu; } set { _UseGpu = value; } }
        private string _Gpu;
        public string Gpu { get { return _Gpu; } set { _Gpu = value; } }
        private int _GpuIndex;
        public int GpuIndex { get { return _GpuIndex; } set { _GpuIndex = value; } }
    }

    /// <summary>
    /// Logging switches and syslog target. Syslog starts disabled with an empty server and port
    /// 514, the standard syslog port, and the facility is kept as the string "0" rather than a
    /// number. The FFmpeg, WebRTC and general log levels are plain ints whose scales this class
    /// does not define.
    /// </summary>
    public class configurationLogging
    {
        public configurationLogging()
        {
            Enabled = true;
            LogFFMPEGLevel = -8;
            LogWebRTCLevel = 4;
            MaxLogSize = 1000;
            SignalR = false;
            LogLevel = -1;
            SyslogAppName = "Agent DVR";
            SyslogFacility = "0";
            SyslogPort = 514;
            SyslogEnabled = false;
            SyslogServer = "";
            ONVIFDebug = false;
        }

        /// <summary>
        /// ONVIFDebug starts false from both the initializer and the constructor, so an edit to
        /// either one alone leaves the other in force.
        /// </summary>
        bool _ONVIFDebug = false;

        public bool ONVIFDebug { get { return _ONVIFDebug; } set { _ONVIFDebug = value; } }

        private bool _SyslogEnabled;
        public bool SyslogEnabled { get { return _SyslogEnabled; } set { _SyslogEnabled = value; } }
        private string _SyslogServer;
        public string SyslogServer { get { return _SyslogServer; } set { _SyslogServer = value; } }
        private int _SyslogPort;
        public int SyslogPort { get { return _SyslogPort; } set { _SyslogPort = value; } }
        private string _SyslogFacility;
        public string SyslogFacility { get { return _SyslogFacility; } set { _SyslogFacility = value; } }
        private string _SyslogAppName;
        public string SyslogAppName { get { return _SyslogAppName; } set { _SyslogAppName = value; } }
        private bool _Enabled;
        public bool Enabled { get { return _Enabled; } set { _Enabled = value; } }
        private int _LogFFMPEGLevel;
        public int LogFFMPEGLevel { get { return _LogFFMPEGLevel; } set { _LogFFMPEGLevel = value; } }
        private int _LogWebRTCLevel;
        public int LogWebRTCLevel { get { return _LogWebRTCLevel; } set { _LogWebRTCLevel = value; } }
        private int _MaxLogSize;
        public int MaxLogSize { get { return _MaxLogSize; } set { _MaxLogSize = value; } }
        private bool _SignalR;
        public bool SignalR { get { return _SignalR; } set { _SignalR = value; } }
        private int _LogLevel;
        public int LogLevel { get { return _LogLevel; } set { _LogLevel = value; } }

    }

    /// <summary>
    /// Cloud and service settings, all stored as text. Every entry starts as an empty string except
    /// S3Region and S3BucketName, so a new instance holds no nulls here. The validity markers
    /// NextCloudValid and S3Valid are strings, not bools.
    /// </summary>
    public class configurationCloud
    {
        public configurationCloud()
        {
            NextCloudURL = "";
            NextCloudUsername = "";
            NextCloudPassword = "";
            NextCloudValid = "";

            DropBox = "";
            Drive = "";
            YouTube = "";
            Flickr = "";
            OneDrive = "";
            OpenDrive = "";
            OneDriveBusiness = "";
            Box = "";
            Twitter = "";

            GoogleVisionAPI = "";
            Slack = "";
            GoogleNest = "";

            AmazonS3 = "";
            S3 = "";
            S3URL = "";
            S3SecretKey = "";
            S3Region = "us-east-1";
            S3BucketName = "AgentDVR";
            S3Valid = "";
        }
        private string _NextCloudURL;
        public string NextCloudURL { get { return _NextCloudURL; } set { _NextCloudURL = value; } }
        private string _NextCloudUsername;
        public string NextCloudUsername { get { return _NextCloudUsername; } set { _NextCloudUsername = value; } }
        private string _NextCloudPassword;
        public string NextCloudPassword { get { return _NextCloudPassword; } set { _NextCloudPassword = value; } }
        private string _NextCloudValid;
        public string NextCloudValid { get { return _NextCloudValid; } set { _NextCloudValid = value; } }
        private string _DropBox;
        public string DropBox { get { return _DropBox; } set { _DropBox = value; } }
        private string _Drive;
        public string Drive { get { return _Drive; } set { _Drive = value; } }
        private string _YouTube;
        public string YouTube { get { return _YouTube; } set { _YouTube = value; } }
        private string _Flickr;
        public string Flickr { get { return _Flickr; } set { _Flickr = value; } }
        private string _OneDrive;
        public string OneDrive { get { return _OneDrive; } set { _OneDrive = value; } }
        private string _OpenDrive;
        public string OpenDrive { get { return _OpenDrive; } set { _OpenDrive = value; } }
        private string _OneDriveBusiness;
        public string OneDriveBusiness { get { return _OneDriveBusiness; } set { _OneDriveBusiness = value; } }
        private string _Box;
        public string Box { get { return _Box; } set { _Box = value; } }
        private string _Twitter;
        public string Twitter { get { return _Twitter; } set { _Twitter = value; } }
        private string _GoogleVisionAPI;
        public string GoogleVisionAPI { get { return _GoogleVisionAPI; } set { _GoogleVisionAPI = value; } }
        private string _Slack;
        public string Slack { get { return _Slack; } set { _Slack = value; } }
        private string _GoogleNest;
        public string GoogleNest { get { return _GoogleNest; } set { _GoogleNest = value; } }
        private string _AmazonS3;
        public string AmazonS3 { get { return _AmazonS3; } set { _AmazonS3 = value; } }
        private string _S3;
        public string S3 { get { return _S3; } set { _S3 = value; } }
        private string _S3URL;
        public string S3URL { get { return _S3URL; } set { _S3URL = value; } }
        private string _S3SecretKey;
        public string S3SecretKey { get { return _S3SecretKey; } set { _S3SecretKey = value; } }
        private string _S3Region;
        public string S3Region { get { return _S3Region; } set { _S3Region = value; } }
        private string _S3BucketName;
        public string S3BucketName { get { return _S3BucketName; } set { _S3BucketName = value; } }
        private string _S3Valid;
        public string S3Valid { get { return _S3Valid; } set { _S3Valid = value; } }

    }

    /// <summary>
    /// Settings for a hosted model endpoint. URL is a full request path, APIKey starts empty and
    /// MaxTokens starts at 300. configurationDeepSeek has the same four members with the same 300
    /// cap.
    /// </summary>
    public class configurationOpenAI
    {
        public configurationOpenAI()
        {
            URL = "https://api.openai.com/v1/responses";
            APIKey = "";
            Model = "gpt-5.4-mini";
            MaxTokens = 300;
        }
        private string _URL;
        public string URL { get { return _URL; } set { _URL = value; } }
        private string _APIKey;
        public string APIKey { get { return _APIKey; } set { _APIKey = value; } }
        private string _Model;
        public string Model { get { return _Model; } set { _Model = value; } }
        private int _MaxTokens;
        public int MaxTokens { get { return _MaxTokens; } set { _MaxTokens = value; } }
    }

    public class configurationDeepSeek
    {
        public configurationDeepSeek()
        {
            URL = "https://api.deepseek.com/chat/completions";
            APIKey = "";
            Model = "deepseek-chat";
            MaxTokens = 300;
        }
        private string _URL;
        public string URL { get { return _URL; } set { _URL = value; } }
        private string _APIKey;
        public string APIKey { get { return _APIKey; } set { _APIKey = value; } }
        private string _Model;
        public string Model { get { return _Model; } set { _Model = value; } }
        private int _MaxTokens;
        public int MaxTokens { get { return _MaxTokens; } set { _MaxTokens = value; } }
    }

    /// <summary>
    /// Two strings: URL defaults to a local HTTP address on port 3000 ending in '/', and Password
    /// starts empty.
    /// </summary>
    public class configurationDoubleTake
    {
        public configurationDoubleTake()
        {
            URL = "http://localhost:3000/";
            Password = "";
        }

        private string _URL;
        public string URL { get { return _URL; } set { _URL = value; } }

        private string _Password;
        public string Password { get { return _Password; } set { _Password = value; } }
    }

    /// <summary>
    /// Same members as configurationOpenAI plus a Version string, all set in the constructor, with
    /// MaxTokens at 300.
    /// </summary>
    public class configurationClaude
    {
        public configurationClaude()
        {
            URL = "https://api.anthropic.com/v1/messages";
            APIKey = "";
            Version = "2023-06-01";
            Model = "claude-sonnet-4-6";
            MaxTokens = 300;
        }

        private string _URL;
        public string URL { get { return _URL; } set { _URL = value; } }
        private string _APIKey;
        public string APIKey { get { return _APIKey; } set { _APIKey = value; } }
        private string _Version;
        public string Version { get { return _Version; } set { _Version = value; } }
        private string _Model;
        public string Model { get { return _Model; } set { _Model = value; } }
        private int _MaxTokens;
        public int MaxTokens { get { return _MaxTokens; } set { _MaxTokens = value; } }
    }

    /// <summary>
    /// Unlike the other hosted providers, URL here holds only the host, with Version and Model kept
    /// as separate strings, so the full request address is not stored whole. MaxTokens starts at
    /// 2048, well above the 300 the others use.
    /// </summary>
    public class configurationGemini
    {
        public configurationGemini()
        {
            URL = "https://generativelanguage.googleapis.com";
            APIKey = "";
            Version = "v1beta";
            Model = "gemini-2.5-flash";
            MaxTokens = 2048;
        }

        private string _Version;
        public string Version { get { return _Version; } set { _Version = value; } }
        private string _URL;
        public string URL { get { return _URL; } set { _URL = value; } }
        private string _APIKey;
        public string APIKey { get { return _APIKey; } set { _APIKey = value; } }
        private string _Model;
        public string Model { get { return _Model; } set { _Model = value; } }
        private int _MaxTokens;
        public int MaxTokens { get { return _MaxTokens; } set { _MaxTokens = value; } }
    }

    /// <summary>
    /// Local-server settings declared with auto-property initializers instead of a constructor.
    /// configurationOllama and configurationLMStudio have the same seven members and the same
    /// defaults apart from URL: Model empty, Temperature 0.4, TopP 0.9, TopK 50 and MaxTokens 150,
    /// half the 300 of the hosted providers. Changing a default in one of these classes does not
    /// change the others.
    /// </summary>
    public class configurationVLLM
    {
        public string URL { get; set; } = "http://localhost:8000/v1/chat/completions";
        public string APIKey { get; set; } = "";
        public string Model { get; set; } = "";
        public float Temperature { get; set; } = 0.4f;
        public int MaxTokens { get; set; } = 150;
        public float TopP { get; set; } = 0.9f;
        public int TopK { get; set; } = 50;
    }

    /// <summary>
    /// Same shape as configurationVLLM. Its default URL targets a local port 11434 with a path
    /// ending in /api/chat instead of /v1/chat/completions.
    /// </summary>
    public class configurationOllama
    {
        public string URL { get; set; } = "http://localhost:11434/api/chat";
        public string APIKey { get; set; } = "";
        public string Model { get; set; } = "";
        public float Temperature { get; set; } = 0.4f;
        public int MaxTokens { get; set; } = 150;
        public float TopP { get; set; } = 0.9f;
        public int TopK { get; set; } = 50;
    }

    /// <summary>
    /// Same shape again. Its default URL differs from configurationVLLM's only in the port, 1234
    /// instead of 8000.
    /// </summary>
    public class configurationLMStudio
    {
        public string URL { get; set; } = "http://localhost:1234/v1/chat/completions";
        public string APIKey { get; set; } = "";
        public string Model { get; set; } = "";
        public float Temperature { get; set; } = 0.4f;
        public int MaxTokens { get; set; } = 150;
        public float TopP { get; set; } = 0.9f;
        public int TopK { get; set; } = 50;
    }

    /// <summary>
    /// One entry in AIServers. The constructor gives every string an empty value and sets
    /// RetryDelay to 30 and Timeout to 10. Unlike configurationAIModel, ident stays empty, so
    /// entries cannot be told apart by it until a caller assigns one.
    /// </summary>
    public class configurationAIServer
    {
        public configurationAIServer()
        {
            Name = "";
            URL = "";
            RetryDelay = 30;
            APIKey = "";
            Timeout = 10;
            ident = "";
        }
        private string _Name;
        private string _URL;
        private int _RetryDelay;
        private string _APIKey;
        private int _Timeout;
        private string _ident;

        public string Name { get { return _Name; } set { _Name = value; } }
        public string URL { get { return _URL; } set { _URL = value; } }
        public int RetryDelay { get { return _RetryDelay; } set { _RetryDelay = value; } }
        public string APIKey { get { return _APIKey; } set { _APIKey = value; } }
        public int Timeout { get { return _Timeout; } set { _Timeout = value; } }

        public string ident { get { return _ident; } set { _ident = value; } }
    }

    public class configurationAIModel
    {
        /// <summary>
        /// Each new model object draws a fresh random GUID in the 36-character hyphenated form, so
        /// in practice two new entries get different idents. Assigning ident afterwards replaces
        /// the generated one.
        /// </summary>
        public string ident { get; set; } = Guid.NewGuid().ToString();
        /// <summary>
        /// name, description and onnx have no defaults and start null, unlike classes, which starts
        /// as an empty string.
        /// </summary>
        public string name { get; set; }
        public string description { get; set; }
        public bool IsPrivate { get; set; } = true;
        // classes, comma separated list
        public string classes { get; set; } = "";
        public string onnx { get; set; }
        // Tensor layout: "NCHW" (channels-first, default) or "NHWC" (channels-last — BHWC/TF-Keras).
        public string layout { get; set; } = "NCHW";
        // Channel order: "RGB" / "BGR" / "GRAY".
        public string color { get; set; } = "RGB";
        // Scale pixel values to [0,1] before inference. 1 = yes (default), 0 = no.
        public int normalize01 { get; set; } = 1;
        /// <summary>
        /// letterbox starts true alongside the layout, colour and scaling options above. For
        /// layout, a 640x640 RGB input with batch 1 is shaped [1,3,640,640] under NCHW and
        /// [1,640,640,3] under NHWC. With normalize01 at 1, an 8-bit value of 255 becomes 1.0.
        /// </summary>
        public bool letterbox { get; set; } = true;
        // Default NMS IoU percent for decoder models (0–100). 0 = none, 100 = only exact
        // duplicates.
        public int defaultNms { get; set; } = 45;
        /// <summary>
        /// defaultNms is given as a percent, so 45 stands for an IoU of 0.45. Of two boxes
        /// overlapping at IoU 0.6, one would be dropped, while two boxes at 0.3 would both be kept.
        /// modelHasNms and isInternal have no default and start false.
        /// </summary>
        public bool modelHasNms { get; set; }
        public bool isInternal { get; set; }
        public string ModelType { get; set; } = "ObjectRecognition"; // ObjectRecognition, WildlifeRecognition
    }

    /// <summary>
    /// List-entry form of the RTMP settings. The constructor sets every member, with strings set to
    /// "" except Resolution, so a new entry holds no nulls. Its ident is empty rather than
    /// generated, so distinct idents must be assigned by the caller.
    /// </summary>
    public class configurationRTMPServer
    {
        public configurationRTMPServer()
        {
            Resolution = "854x480";
            URL = "";
            StreamKey = "";
            MaxDuration = 900;
            Framerate = 15;
            Audio = false;
            AllAudio = false;
            Quality = 8;
            GPUEncoder = "";
            UseGpu = false;
            GpuIndex = 0;
            ident = "";
            ActiveConfig = "";
            StreamOnLoad = false;
        }
        private string _Resolution;
        public string Resolution { get { return _Resolution; } set { _Resolution = value; } }
        private string _URL;
        public string URL { get { return _URL; } set { _URL = value; } }
        private string _StreamKey;
        public string StreamKey { get { return _StreamKey; } set { _StreamKey = value; } }
        private int _MaxDuration;
        public int MaxDuration { get { return _MaxDuration; } set { _MaxDuration = value; } }
        private int _Framerate;
        public int Framerate { get { return _Framerate; } set { _Framerate = value; } }
        private bool _Audio;
        public bool Audio { get { return _Audio; } set { _Audio = value; } }
        private bool _AllAudio;
        public bool AllAudio { get { return _AllAudio; } set { _AllAudio = value; } }
        private int _Quality;
        public int Quality { get { return _Quality; } set { _Quality = value; } }
        private string _GPUEncoder;
        public string GPUEncoder { get { return _GPUEncoder; } set { _GPUEncoder = value; } }
        private bool _UseGpu;
        public bool UseGpu { get { return _UseGpu; } set { _UseGpu = value; } }
        private int _GpuIndex;
        public int GpuIndex { get { return _GpuIndex; } set { _GpuIndex = value; } }
        private string _ident;
        public string ident { get { return _ident; } set { _ident = value; } }
        private string _ActiveConfig;
        public string ActiveConfig { get { return _ActiveConfig; } set { _ActiveConfig = value; } }
        private bool _StreamOnLoad;
        public bool StreamOnLoad { get { return _StreamOnLoad; } set { _StreamOnLoad = value; } }
    }

    /// <summary>
    /// Record kept in the root KnownDevices list. All six members are strings defaulting to "",
    /// including lastseen, so any time value is stored as text and must be parsed by whatever reads
    /// it.
    /// </summary>
    public class configurationKnownDevice
    {
        public string fingerprint { get; set; } = "";
        public string uuid { get; set; } = "";
        public string name { get; set; } = "";
        public string ipaddress { get; set; } = "";
        public string status { get; set; } = "";
        public string lastseen { get; set; } = "";
    }
}
