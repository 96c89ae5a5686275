namespace AlmeLio.Enums
{
    /// <summary>
    /// Why the server shuts down; passed through Threads.ShutDown to the shutdown callback.
    /// </summary>
    public enum ShutdownReason
    {
        ServiceStop,
        Restart,
        InstallUpdate,
        InstallPlugins
    }

    /// <summary>
    /// Host platform as the start-up detects it.
    /// </summary>
    public enum Platforms
    {
        Windows32,
        Windows64,
        Linux64,
        LinuxARM,
        LinuxARM64,
        OSX64,
        OSXARM64,
        Ubuntu,
        Raspberry
    }

    /// <summary>
    /// Logging.LogLevel in the configuration. The settings list numbers the levels from 1 in
    /// this order; the default configuration stores 4 (Info).
    /// </summary>
    public enum LogLevels
    {
        Quiet = 1,
        Error,
        Warning,
        Info,
        Debug
    }

    /// <summary>
    /// Frame size asked of a camera for the AI services (resizemode; the default 2 is Medium).
    /// Small, Medium and Large cap the width at 480, 800 and 1280.
    /// </summary>
    public enum ResizeMode
    {
        Native,
        Small,
        Medium,
        Large
    }

    /// <summary>
    /// How a frame is fitted into its target rectangle.
    /// </summary>
    public enum FitType
    {
        Fill,
        Center,
        NativeCenter,
        Zoom,
        AspectFit,
        Stretch,
        /// <summary>Use the viewer's own fit.</summary>
        Inherit
    }

    /// <summary>
    /// Camera settings.sourceindex. 0 to 2 are the JPEG, MJPEG and FFMPEG sources of the
    /// camera database; 9 is ONVIF (its wizard choices are "9_key"). 10 is sorted after
    /// every other camera when the objects load.
    /// </summary>
    public enum DeviceTypesVideo
    {
        JPEG = 0,
        MJPEG = 1,
        FFMPEG = 2,
        /// <summary>A network camera added by its stream address.</summary>
        NETWORK = FFMPEG,
        Local = 3,
        File = 4,
        NDI = 5,
        DVR = 6,
        Nest = 7,
        Redirect = 8,
        ONVIF = 9,
        RTSP = 11,
        HLS = 12,
        MPEG = 13
    }

    /// <summary>
    /// Microphone settings.sourceindex. 0 is the computer's device, 4 the paired camera's
    /// audio, 5 (sorted last when the objects load) a clone of another microphone. WASAPI (7)
    /// and MP3 (8) are retired and moved on load to Local and FFMPEG (network microphone).
    /// </summary>
    public enum DeviceTypesAudio
    {
        Local = 0,
        FFMPEG = 1,
        File = 2,
        WavStream = 3,
        Camera = 4,
        Clone = 5,
        iSpyServer = 6,
        WASAPI = 7,
        MP3 = 8,
        NDI = 9
    }

    /// <summary>
    /// ObjectTypeID of a device: 1 microphone, 2 camera.
    /// </summary>
    public enum ObjectType
    {
        Microphone = 1,
        Camera = 2,
        DVR = 3
    }

    /// <summary>
    /// detector.recordmode. The wizard stores 0 when recording is wanted and 2 when not; old
    /// configurations map recordondetect to 0 and recordonalert to 1. 4 records on a group
    /// alert, 6 is always forced recording.
    /// </summary>
    public enum RecordMode
    {
        Detect = 0,
        OnMotion = Detect,
        Alert = 1,
        Manual = 2,
        GroupDetect = 3,
        GroupAlert = 4,
        Disabled = 5,
        Constant = 6
    }

    /// <summary>
    /// alerts.resetmode; 0 is the default.
    /// </summary>
    public enum AlertResetMode
    {
        MinimumInterval,
        /// <summary>An alert stays raised while activity goes on and ends after the idle timeout.</summary>
        IdleTimeout
    }

    /// <summary>
    /// Which stream a recording comes from.
    /// </summary>
    public enum RecordingOrigin
    {
        Encode,
        RawMain,
        RawSub
    }

    /// <summary>
    /// Run state of a device's source.
    /// </summary>
    public enum DeviceState
    {
        Stopped,
        Starting,
        Running,
        Stopping,
        CoolingDown
    }

    /// <summary>
    /// What AgentControlBase.Reconcile asks the device to do.
    /// </summary>
    public enum ReconcileAction
    {
        None,
        Start,
        Stop,
        StopForRestart,
        ForceStopped
    }

    /// <summary>
    /// A PTZ move, in the order of the PTZ database's commands; "ispydir_N" sends N.
    /// </summary>
    public enum PtzCommand
    {
        Center,
        Left,
        UpLeft,
        Right,
        UpRight,
        Up,
        Down,
        DownLeft,
        DownRight,
        Stop,
        ZoomIn,
        ZoomOut,
        FocusNear,
        FocusFar
    }

    /// <summary>
    /// ONVIF PTZ space. The preferred model is not set anywhere, so Velocity, the first, is
    /// tried first.
    /// </summary>
    public enum ONVIFPTZModel
    {
        Velocity,
        Relative
    }

    /// <summary>
    /// Audio encoding of an ONVIF backchannel.
    /// </summary>
    public enum ONVIFTalkEncoder
    {
        None,
        G711,
        G726,
        AAC,
        AACLATM,
        PCMU,
        PCMA
    }

    /// <summary>
    /// detector.wirecountmode and wirealertmode; both default to 3 (Both).
    /// </summary>
    public enum TripWireMode
    {
        None,
        Left,
        Right,
        Both,
        /// <summary>Counts both directions and draws them as one sum.</summary>
        Total
    }

    /// <summary>
    /// detector.tracker, stored by name.
    /// </summary>
    public enum TrackerModel
    {
        CSRT,
        MOSSE
    }

    /// <summary>
    /// settings.timestamplocation; 0 draws no timestamp, 1 is the default place.
    /// </summary>
    public enum OverlayLocation
    {
        None,
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight,
        TopMiddle,
        BottomMiddle,
        Middle
    }

    /// <summary>
    /// settings.fontalign; 0 is the default.
    /// </summary>
    public enum Align
    {
        Left,
        Middle,
        Right
    }

    /// <summary>
    /// detector.alertcondition, compared with alertcount; the default 1 with a count of 0
    /// alerts when anything is found.
    /// </summary>
    public enum AlertCondition
    {
        Equals,
        MoreThan,
        LessThan
    }

    /// <summary>
    /// objectsScheduleEntry.typeid of the entries that act on an action: a rule's window
    /// opens with 9 and closes with 10, a timed rule runs with 29.
    /// </summary>
    public enum ScheduleActionTypes
    {
        EnableAction = 9,
        DisableAction = 10,
        RunAction = 29,
        RunSubRoutine = 30,
        RunSubRoutineBlocking = 31
    }

    /// <summary>
    /// When an AI check runs (objectdetect, face, lpr and openai mode): 0 on each detection,
    /// 1 after an alert, 2 on its interval; the command setaimode names them detected, alert,
    /// interval (and none).
    /// </summary>
    public enum GeminiMode
    {
        Always,
        AfterAlert,
        Interval
    }

    /// <summary>
    /// flipmode and settings.ptzflipmode: 0 none, 1 horizontal, 2 vertical, 3 both.
    /// </summary>
    public enum ImageFlipMode
    {
        None,
        Horizontal,
        Vertical,
        Both
    }

    /// <summary>
    /// settings.usehdmode; 0 (the default) never switches to the main stream, and the ONVIF
    /// set-up stores 2 when the camera has a separate main and sub stream.
    /// </summary>
    public enum UseHDMode
    {
        Max = 1,
        Auto = 2
    }

    /// <summary>
    /// openai.provider; 0 takes the first configured provider.
    /// </summary>
    public enum AIProvider
    {
        None,
        OpenAI,
        Claude,
        Gemini,
        vLLM,
        Ollama,
        LMStudio
    }

    /// <summary>
    /// Error kinds of the device command answers.
    /// </summary>
    public enum APIErrorType
    {
        DeviceNotFound,
        DeviceTypeInvalid,
        EntryNotFound,
        ActionNotFound,
        CommandFailed,
        FeatureBlocked,
        FeatureInUse,
        FeatureNotConfigured,
        FeatureNotEnabled,
        SystemDisarmed
    }

    /// <summary>
    /// Conf.TurnServerState; 0 is the default.
    /// </summary>
    public enum TURNServerState
    {
        Automatic,
        Enabled,
        Disabled
    }

    /// <summary>
    /// Which part of a user's settings is saved.
    /// </summary>
    public enum UserSettingsType
    {
        Views,
        Plans,
        Filters,
        KeyMap
    }

    /// <summary>
    /// Permissions given to a file the server writes or runs.
    /// </summary>
    public enum FilePermissionsType
    {
        ReadWrite,
        Execute
    }

    /// <summary>
    /// DVR protocol, stored by name in settings.dvrmodel.
    /// </summary>
    public enum DVRModel
    {
        MobilePort,
        MediaPort,
        MediaPortWithHeader,
        Qt504,
        DVR8104Mobile,
        CnmClassic,
        Talos,
        Visionari,
        SwannMedia,
        SwannDVR8,
        mEye,
        DVR9106
    }
}
