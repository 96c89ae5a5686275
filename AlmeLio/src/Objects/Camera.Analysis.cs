using System.Drawing;
using AlmeLio.Analyzers;
using AlmeLio.Enums;
using AlmeLio.PTZController;
using AlmeLio.Sources;
using AlmeLio.Utilities;
using AlmeLio.YUVTools;
using Emgu.CV;

namespace AlmeLio.Objects;

/// <summary>
/// Motion analysis: the analyzer the detector type selects, its calibration period, detection
/// areas, the motion level and PTZ tracking of the motion.
/// </summary>
public partial class Camera
{
    // A motion centre within a tenth of the picture's width (height) of its middle is centred.
    private const float TrackCentred = 0.2f;
    private readonly System.Threading.Lock _analyzerLock = new();
    private DateTime _calibrateUntil = DateTime.MinValue;
    private PtzCommand _trackCommand = PtzCommand.Stop;
    private DateTime _trackStarted;
    // The last motion seen while tracking; MinValue when none since the camera went home.
    private DateTime _trackMotion = DateTime.MinValue;

    public IAnalyzer Analyzer { get; private set; }

    /// <summary>
    /// Motion level of the last analysed frame, 0 to 1.
    /// </summary>
    public float AnalyzerLevel => Analyzer?.Level ?? 0;

    public int AnalyzerLevelPercent => Convert.ToInt32(Math.Min(100f, AnalyzerLevel * 100f));

    /// <summary>
    /// True while the analyzer settles after a start or a change; levels are kept but raise no
    /// alerts.
    /// </summary>
    public bool Calibrating => _calibrateUntil > DateTime.UtcNow;

    /// <summary>
    /// Starts a calibration period of the detector's calibration delay in seconds.
    /// </summary>
    public void SetCalibrating()
    {
        _calibrateUntil = DateTime.UtcNow.AddSeconds(Math.Max(0, CameraObject.detector.calibrationdelay));
    }

    /// <summary>
    /// Name of the detection area in use, empty when the zone map is not one of the saved areas.
    /// </summary>
    public string DetectorAreaName =>
        CameraObject.detector.zonemaps?.entries?.FirstOrDefault(p => p.id == CameraObject.detector.zonemapid)?.name ?? "";

    /// <summary>
    /// Makes the saved area with this id the detector's zone map. Null when no area has that id.
    /// </summary>
    public ConfigurationData.objectsCameraDetectorZonemapsEntry SetArea(string id)
    {
        var area = CameraObject.detector.zonemaps?.entries?.FirstOrDefault(p => p.id == id);
        if (area == null)
            return null;
        CameraObject.detector.zonemap = area.map;
        CameraObject.detector.zonemapid = area.id;
        SetCalibrating();
        Statics.SaveObjectsSchedule();
        return area;
    }

    /// <summary>
    /// Rebuilds the analyzer from the current detector settings on the next frame.
    /// </summary>
    public void ResetAnalyzer()
    {
        _needAnalyzer = true;
    }

    /// <summary>
    /// Marks where activity was seen, in the coordinates of a frameSize picture, on the motion map
    /// of the recording in progress.
    /// </summary>
    public void UpdateRecordingArea(Rectangle area, Size frameSize)
    {
        WriteBuffer?.UpdateMotionMap(area, frameSize);
    }

    private IAnalyzer CreateAnalyzer()
    {
        switch ((CameraObject.detector.type ?? "").ToLowerInvariant())
        {
            case "simple":
                return new MotionSimple(this);
            case "speed":
                return new MotionSpeed(this);
            case "tracking":
                return new MotionTracking(this);
            case "tripwires":
                return new MotionTripWires(this);
            case "objects":
                return new ObjectFinder(this);
            case "people":
                return new PeopleFinder(this);
            case "onvif":
                return new MotionOnvif(this);
            case "reolink":
                return new MotionReolink(this);
            case "hikvision":
                return new MotionHikvision(this);
            default:
                // "None" and "mqtt" have no analyzer: motion comes from outside, if at all.
                return null;
        }
    }

    private void CloseAnalyzer()
    {
        IAnalyzer a;
        using (_analyzerLock.EnterScope())
        {
            a = Analyzer;
            Analyzer = null;
        }
        try
        {
            a?.Close();
        }
        catch (Exception ex)
        {
            Logger.LogException(ex, this, "CloseAnalyzer", false);
        }
    }

    /// <summary>
    /// Feeds the frame to the analyzer, rebuilding it first when asked, and returns the motion
    /// level in percent. The level also goes to a raw-recording source for its packet buffer.
    /// </summary>
    private int Analyse(Mat frame)
    {
        if (_needAnalyzer)
        {
            _needAnalyzer = false;
            CloseAnalyzer();
            var a = CreateAnalyzer();
            if (a != null)
            {
                a.UpdateConfig(frame.RealSize());
                a.Initialise();
            }
            using (_analyzerLock.EnterScope())
                Analyzer = a;
            SetCalibrating();
        }

        var analyzer = Analyzer;
        if (analyzer == null)
            return 0;

        analyzer.UpdateConfig(frame.RealSize());
        analyzer.Process(frame);
        Track(analyzer.Regions, frame.RealSize());

        var level = AnalyzerLevelPercent;
        (Source as IRawRecordSupport)?.SetMotionLevel(level);
        (_rawMonitor as IRawRecordSupport)?.SetMotionLevel(level);
        return level;
    }

    /// <summary>
    /// PTZ tracking, with autotrack on and a PTZ provider set: moves the camera toward the centre
    /// of the motion regions while it is off centre (the other way with autotrack reverse), each
    /// move for at most ptzmaxtrackdelay ms, and stops it when centred or still. With autohome on
    /// it then runs the home command once ptzautohomedelay seconds pass without motion.
    /// </summary>
    private void Track(List<Rectangle> regions, Size frameSize)
    {
        var s = CameraObject.settings;
        if (!s.ptzautotrack || CameraObject.ptzprovider == (int)PTZ.PTZProvider.None)
            return;
        var now = DateTime.UtcNow;
        var command = PtzCommand.Stop;
        if (regions?.Count > 0)
        {
            _trackMotion = now;
            // Nothing fixes a meaning for ptzautotrackmode, so both axes are followed whatever it
            // holds. x runs from -1 (left edge) to 1 (right), y from -1 (bottom) to 1 (top).
            var area = regions.Aggregate(Rectangle.Union);
            float x = (area.X + area.Width / 2f) * 2 / frameSize.Width - 1;
            float y = 1 - (area.Y + area.Height / 2f) * 2 / frameSize.Height;
            if (s.ptzautotrackreverse)
                (x, y) = (-x, -y);
            command = PTZ.Direction(Math.Abs(x) < TrackCentred ? 0 : Math.Sign(x), Math.Abs(y) < TrackCentred ? 0 : Math.Sign(y));
        }

        // A move that has run ptzmaxtrackdelay ms is stopped; the next frame may start another.
        if (command != PtzCommand.Stop && command == _trackCommand && (now - _trackStarted).TotalMilliseconds >= s.ptzmaxtrackdelay)
            command = PtzCommand.Stop;
        if (command != _trackCommand)
        {
            _trackCommand = command;
            _trackStarted = now;
            _ = PTZ.Move(command, false, 1);
        }

        if (s.ptzautohome && _trackMotion != DateTime.MinValue && (now - _trackMotion).TotalSeconds >= s.ptzautohomedelay)
        {
            _trackMotion = DateTime.MinValue;
            if (!string.IsNullOrEmpty(s.ptzautohomecommand))
                PTZ.Command(s.ptzautohomecommand, false);
        }
    }
}
