using System.Drawing;
using System.Globalization;
using AlmeLio.AI;
using AlmeLio.Dewarp.VirtualViewer;
using AlmeLio.Sources;
using AlmeLio.Sources.Combined.FFAsync;
using AlmeLio.Utilities;
using AlmeLio.YUVTools;
using Emgu.CV;

namespace AlmeLio.Objects;

/// <summary>
/// The frame path: each new frame is transformed, analysed, checked by the AI features,
/// timestamped, buffered for recording and handed to listeners; the last processed frame is kept
/// for readers.
/// </summary>
public partial class Camera
{
    /// <summary>
    /// Full-size frames from the main stream. A delegate rather than an event, because the raw
    /// readers test it for subscribers and pass it on to their frame queue.
    /// </summary>
    public NewFrameEventHandler NewRawFrame;

    /// <summary>
    /// Raised with each processed frame, and with a null frame while the camera connects or is
    /// off, so displays can show its state.
    /// </summary>
    public event NewFrameEventHandler NewFramePostProcessHandler;

    private readonly NewFrameEventArgs _rawFrameEventArgs = new();
    private readonly NewFrameEventArgs _postProcessEventArgs = new();
    private readonly HighResFrameHelper _highRes;
    private readonly System.Threading.Lock _aiFrameLock = new();
    private SharedAIFrame _aiFrame;
    private long _frameId;
    private double _zFactor = double.NaN;
    private Point _zPoint = new(-1, -1);

    /// <summary>
    /// Size of the last processed frame, 640 by 480 until the first frame arrives.
    /// </summary>
    public int Width { get; private set; } = 640;

    public int Height { get; private set; } = 480;

    /// <summary>
    /// Counts processed frames, so readers can skip work when nothing has changed.
    /// </summary>
    public long LastFrameVersion => _frameProcessor?.ProcessedFrameVersion ?? 0;

    public Enums.FitType FitType =>
        Enum.TryParse<Enums.FitType>(CameraObject.settings.fillmode, true, out var ft) ? ft : Enums.FitType.Inherit;

    public bool UsingVirtualCamera => CameraObject.dewarp.enabled && CameraObject.dewarp.mode == "VirtualCameras";

    public bool HasHDFrameSubscribers() => NewRawFrame != null;

    /// <summary>
    /// Digital zoom factor, kept in the settings so it survives a restart; 1 is no zoom.
    /// </summary>
    public double ZFactor
    {
        get
        {
            if (double.IsNaN(_zFactor))
                _zFactor = Math.Max(1, CameraObject.settings.zFactor);
            return _zFactor;
        }
        set
        {
            _zFactor = Math.Max(1, value);
            CameraObject.settings.zFactor = _zFactor;
        }
    }

    /// <summary>
    /// Centre of the digital zoom in frame coordinates; the stored "-1,-1" means the frame centre.
    /// </summary>
    public Point ZPoint
    {
        get
        {
            if (_zPoint.X < 0 || _zPoint.Y < 0)
            {
                var parts = (CameraObject.settings.zPoint ?? "").Split(',');
                if (parts.Length == 2 && int.TryParse(parts[0], CultureInfo.InvariantCulture, out var x) &&
                    int.TryParse(parts[1], CultureInfo.InvariantCulture, out var y) && x >= 0 && y >= 0)
                    return new Point(x, y);
                return new Point(Width / 2, Height / 2);
            }
            return _zPoint;
        }
        set
        {
            _zPoint = value;
            CameraObject.settings.zPoint = value.X.ToString(CultureInfo.InvariantCulture) + "," + value.Y.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Size of the frames the source delivers, before transforms; empty until the first frame.
    /// </summary>
    public Size NativeSize { get; private set; } = Size.Empty;

    /// <summary>
    /// Zooms the live view by z (negative zooms out), between 1 and ZFactorMax. The first zoom in
    /// centres on the point at xpc, ypc (fractions of the view); back at 1 the centre resets. With
    /// virtual cameras the view under the point zooms instead.
    /// </summary>
    public void DigitalZoom(double xpc, double ypc, double z)
    {
        if (UsingVirtualCamera && Transformer.DewarperHelper.Dewarper is VirtualCameraManager vcm)
        {
            vcm.DigitalZoom(xpc, ypc, z);
            return;
        }

        if (ZFactor == 1 && z > 0)
        {
            var view = ViewRectangleAdjust(Width, Height);
            ZPoint = new Point(view.X + Convert.ToInt32(xpc * view.Width), view.Y + Convert.ToInt32(ypc * view.Height));
        }

        ZFactor = Math.Min(Math.Max(1, ZFactor + z), Statics.ZFactorMax);

        if (ZFactor == 1)
            ZPoint = new Point(Width / 2, Height / 2);
    }

    /// <summary>
    /// Moves the zoom centre by a pan step, keeping it inside the frame.
    /// </summary>
    public void ApplyPanDelta(double dx, double dy)
    {
        var p = ZPoint;
        ZPoint = new Point(
            Math.Clamp(Convert.ToInt32(p.X + dx), 0, Width),
            Math.Clamp(Convert.ToInt32(p.Y + dy), 0, Height));
    }

    /// <summary>
    /// The part of a width by height picture the digital zoom shows: ZPoint scaled to that size
    /// as the centre, 1/ZFactor of each side, kept inside the picture with even sides.
    /// </summary>
    public Rectangle ViewRectangleAdjust(int width, int height)
    {
        var z = ZFactor;
        if (z <= 1 || Width <= 0 || Height <= 0)
            return new Rectangle(0, 0, width, height);
        var w = Math.Max(2, (int)(width / z)) & ~1;
        var h = Math.Max(2, (int)(height / z)) & ~1;
        var p = ZPoint;
        var cx = p.X * width / Width;
        var cy = p.Y * height / Height;
        var x = Math.Clamp(cx - w / 2, 0, width - w) & ~1;
        var y = Math.Clamp(cy - h / 2, 0, height - h) & ~1;
        return new Rectangle(x, y, w, h);
    }

    /// <summary>
    /// Copies the last processed frame into destination, resized by the mode. False when no frame
    /// has been processed yet.
    /// </summary>
    public bool GetLastFrame(Mat destination, Enums.ResizeMode resizeMode = Enums.ResizeMode.Native)
    {
        return _frameProcessor != null && _frameProcessor.GetLastFrame(destination, resizeMode);
    }

    /// <summary>
    /// Copies the analyzer's last detector frame (the motion mask) into destination.
    /// </summary>
    public bool GetLastDetectorFrame(Mat destination)
    {
        return Analyzer?.GetLastFrame(destination) ?? false;
    }

    /// <summary>
    /// A frame from the photo URL when asked for and available, otherwise frameToUseInstead or the
    /// last frame; the caller owns the returned Mat.
    /// </summary>
    public Task<Mat> GetHighResFrame(bool usePhotoURL, Mat frameToUseInstead = null, Enums.ResizeMode resizeMode = Enums.ResizeMode.Native)
    {
        return _highRes.GetHighResFrame(usePhotoURL, frameToUseInstead, resizeMode);
    }

    /// <summary>
    /// The frame the AI features work on. All of them share one pooled copy of the frame being
    /// processed; the copy is made by the first caller for that frame and each caller releases its
    /// reference.
    /// </summary>
    public SharedAIFrame AcquireAIFrame(Mat frame)
    {
        using (_aiFrameLock.EnterScope())
        {
            var id = Interlocked.Read(ref _frameId);
            if (_aiFrame != null && _aiFrame.FrameId == id && _aiFrame.Frame != null)
                return _aiFrame.AddRef();

            var copy = MatPool.Rent(frame.Rows, frame.Cols, frame.NumberOfChannels);
            frame.CopyTo(copy);
            // The camera keeps the creator's reference until the next frame replaces it.
            _aiFrame?.Release();
            _aiFrame = new SharedAIFrame(copy, id);
            return _aiFrame.AddRef();
        }
    }

    public string FormatTimestamp(Size resolution, double framerate, DateTime time, bool isLive)
    {
        var tp = Transformer.TimestampProcessor;
        tp.RenderTimestamp(new Statics.TimestampStyle(CameraObject).Formatter);
        return tp.FormatTimestamp(resolution, framerate, time, isLive);
    }

    /// <summary>
    /// Hands a full-size main-stream frame to the raw frame listeners.
    /// </summary>
    public void RaiseNewRawFrame(Mat frame)
    {
        var handler = NewRawFrame;
        if (handler == null || frame == null)
            return;
        _rawFrameEventArgs.SetData(frame);
        try
        {
            handler(this, _rawFrameEventArgs);
        }
        catch (Exception ex)
        {
            Logger.LogException(ex, this, "RaiseNewRawFrame", false);
        }
    }

    /// <summary>
    /// Runs one frame through the pipeline on the frame processor's thread and returns the
    /// processed frame, which may be one of the transform buffers.
    /// </summary>
    internal Mat ProcessNewFrame(Mat frame)
    {
        if (frame == null || frame.IsEmpty)
            return null;
        try
        {
            Interlocked.Increment(ref _frameId);
            NativeSize = frame.RealSize();
            var processed = Transformer.ProcessImagePipeline(frame, false, CameraObject.dewarp.enabled);

            var size = processed.RealSize();
            Width = size.Width;
            Height = size.Height;

            RunPlugin(processed);

            var level = 0;
            if (Detect)
                level = Analyse(processed);

            CheckAI(processed);

            Transformer.TimestampProcessor.TimestampFrame(processed);

            CheckRecord();
            WriteBuffer?.BufferFrame(processed, level);

            _postProcessEventArgs.SetData(processed, FitType);
            _postProcessEventArgs.AdjustedFrameRate = Source?.AdjustedFrameRate ?? 0;
            NewFramePostProcessHandler?.Invoke(this, _postProcessEventArgs);

            return processed;
        }
        catch (Exception ex)
        {
            Logger.LogException(ex, this, "ProcessNewFrame", false);
            return null;
        }
    }

    /// <summary>
    /// Video plugins see each frame in place; after three failures in a row the plugin is no
    /// longer called until it is rebuilt.
    /// </summary>
    private void RunPlugin(Mat frame)
    {
        if (!CameraObject.settings.pluginenabled)
            return;
        var plugin = Plugin;
        if (plugin == null || _pluginErrCount >= 3)
            return;
        var pluginType = plugin.GetType();
        try
        {
            var size = frame.RealSize();
            pluginType.GetMethod("ProcessVideoFrame")?.Invoke(plugin, [frame.DataPointer, size.Width, size.Height, frame.Step]);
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
