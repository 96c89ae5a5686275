using System;
using System.Drawing;
using System.Threading;
using AlmeLio.Objects;
using AlmeLio.Utilities;
using Emgu.CV;
using Emgu.CV.CvEnum;

namespace AlmeLio.Sources.Video;

/// <summary>
/// Screen capture source. Each frame is asked of the host through Callbacks.RequestScreenArea
/// (screen index from the source setting, area from desktoparea as "x,y,width,height", empty for
/// the whole screen); the host answers by handing the BGR24 pixels to SetFrame.
/// </summary>
public class DesktopStream : VideoBase, IVideoSource
{
    public new event NewFrameEventHandler NewFrame;
    public new event SourceFinishedEventHandler PlayingFinished;
    public new event Statics.ErrorHandler ErrorHandler;

    private readonly ConfigurationData.objectsCamera _source;
    private readonly Callbacks.RequestScreenAreaEventArgs _request = new();
    private CancellationTokenSource _cts;
    private System.Threading.Tasks.Task _task;
    private Mat _frame;

    public DesktopStream(Camera source) : base(source, "DesktopStream")
    {
        _source = source.CameraObject;
    }

    public string Source => _source.settings.substream;

    public bool IsRunning => Helper.TaskRunning(_task);

    public void Start()
    {
        using (_lock.EnterScope())
        {
            if (IsRunning)
                return;
            _res = ReasonToFinishPlaying.StoppedByUser;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            _task = System.Threading.Tasks.Task.Run(() => Capture(token));
        }
    }

    public void Stop(ReasonToFinishPlaying res = ReasonToFinishPlaying.StoppedByUser)
    {
        _res = res;
        if (IsRunning)
            _cts?.Cancel();
        else
            PlayingFinished?.Invoke(this, new PlayingFinishedEventArgs(res));
    }

    public void Restart()
    {
        Stop(ReasonToFinishPlaying.Restart);
    }

    public void Tick()
    {
    }

    private void Capture(CancellationToken token)
    {
        try
        {
            if (!int.TryParse(_source.settings.substream, out int screen))
                screen = 0;
            var area = Rectangle.Empty;
            var parts = (_source.settings.desktoparea ?? "").Split(',');
            if (parts.Length == 4 && int.TryParse(parts[0], out int x) && int.TryParse(parts[1], out int y) &&
                int.TryParse(parts[2], out int w) && int.TryParse(parts[3], out int h))
                area = new Rectangle(x, y, w, h);

            while (!token.WaitHandle.WaitOne(10) && !Statics.ShuttingDown)
            {
                if (!ShouldEmitFrame())
                    continue;
                _request.SetData(screen, _source.settings.desktopmouse, area, Size.Empty);
                Callbacks.RequestScreenArea?.Invoke(this, _request);
            }
        }
        catch (Exception ex)
        {
            Logger.LogException(ex, _control, nameof(Capture));
            ErrorHandler?.Invoke(ex.Message);
            _res = ReasonToFinishPlaying.DeviceLost;
        }
        PlayingFinished?.Invoke(this, new PlayingFinishedEventArgs(_res));
    }

    /// <summary>
    /// The host's answer to RequestScreenArea: BGR24 pixels of the requested area, passed on as
    /// a YUV420P frame.
    /// </summary>
    public void SetFrame(IntPtr pixels, Size size, int stride)
    {
        // The I420 conversion needs even sides; an odd last row or column is left off.
        var even = new Size(size.Width & ~1, size.Height & ~1);
        if (_frame == null || _frame.Cols != even.Width || _frame.Rows != even.Height * 3 / 2)
        {
            _frame?.Dispose();
            _frame = new Mat(even.Height * 3 / 2, even.Width, DepthType.Cv8U, 1);
        }
        using (var bgr = new Mat(even, DepthType.Cv8U, 3, pixels, stride))
        {
            CvInvoke.CvtColor(bgr, _frame, ColorConversion.Bgr2YuvI420);
        }
        _newFrameEventArgs.SetData(_frame);
        NewFrame?.Invoke(_control, _newFrameEventArgs);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _cts?.Cancel();
            _frame?.Dispose();
            _frame = null;
        }
        base.Dispose(disposing);
    }
}
