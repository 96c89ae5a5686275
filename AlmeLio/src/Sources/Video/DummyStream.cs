/*
 * Produces a synthetic video feed. A background task builds one still frame, either a configured
 * image file scaled to the dummy size or a solid colour taken from the substream setting. It then
 * re-emits that frame through NewFrame whenever ShouldEmitFrame allows, checking every 20 ms.
 * Start launches the task and Stop signals it through the abort event. The task raises
 * PlayingFinished with the recorded reason when it exits.
 */
using System;
using System.Threading;
using AlmeLio.Objects;
using AlmeLio.Utilities;

namespace AlmeLio.Sources.Video;

internal class DummyStream : VideoBase, IVideoSource
{
    public event NewFrameEventHandler NewFrame;
    public event SourceFinishedEventHandler PlayingFinished;
    public event Statics.ErrorHandler ErrorHandler;
    private readonly ConfigurationData.objectsCamera _source;
    private ManualResetEventSlim _abortEvent;
    private System.Threading.Tasks.Task _task;
    private string _col;
    private string _image;
    private Emgu.CV.Mat _img;
    private int _lastWidth;
    private int _lastHeight;

    public DummyStream(Camera source) : base(source, "DummyStream")
    {
        _source = source.CameraObject;
    }

    public virtual string Source
    {
        get
        {
            // Reports "None" when the camera has no configuration object.
            return _source != null ? _source.name : "None";
        }
    }

    public bool IsRunning
    {
        get
        {
            return Helper.TaskRunning(_task);
        }
    }

    public void Start()
    {
        if (IsRunning)
            return;
        // IsRunning is checked again inside the lock so that two concurrent Start calls cannot
        // both launch a task.
        using (_lock.EnterScope())
        {
            if (IsRunning)
                return;
            _running = true;
            // DeviceLost is the default reason; the worker replaces it with StoppedByUser as soon
            // as it begins.
            _res = ReasonToFinishPlaying.DeviceLost;
            _abortEvent = new(false);
            _task = System.Threading.Tasks.Task.Run(StreamDummy);
        }
    }

    public void Stop(ReasonToFinishPlaying res)
    {
        _res = res;
        // When no task is running, nothing else would raise PlayingFinished, so it is raised here.
        // Otherwise the worker raises it on exit with the stored reason.
        if (IsRunning)
            _abortEvent?.Set();
        else
            PlayingFinished?.Invoke(this, new PlayingFinishedEventArgs(res));
    }

    public void Restart()
    {
    }

    private void StreamDummy()
    {
        Imaging.Decoder decoder = null;
        try
        {
            _res = ReasonToFinishPlaying.StoppedByUser;
            // An empty colour setting is filled with white before the first image is built.
            if (string.IsNullOrEmpty(_source.settings.substream))
                _source.settings.substream = "255,255,255";

            try
            {

                decoder = Imaging.DecoderPool.Pool.Get();
                CreateImage(decoder);

                // Each pass waits up to 20 ms on the abort event, so Stop or shutdown ends the
                // loop within roughly that time.
                while (!_abortEvent.Wait(20) && !Statics.ShuttingDown)
                {
                    if (ShouldEmitFrame())
                    {
                        _newFrameEventArgs.SetData(_img);
                        NewFrame?.Invoke(_control, _newFrameEventArgs);
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.LogException(ex, null, nameof(StreamDummy));
                ErrorHandler?.Invoke(ex.Message);
                // Any failure while building or emitting frames ends the stream with DeviceLost
                // instead of StoppedByUser.
                _res = ReasonToFinishPlaying.DeviceLost;
            }
        }
        finally
        {
            if (decoder != null)
                Imaging.DecoderPool.Pool.Return(decoder);
            _abortEvent?.Dispose();
        }

        // Raised after the decoder has been returned, and before the frame is disposed.
        PlayingFinished?.Invoke(this, new PlayingFinishedEventArgs(_res));
        _img?.Dispose();
        _img = null;
    }

    private void CreateImage(Imaging.Decoder decoder)
    {
        // Each dimension is clamped to 32..4096 before MakeEven; for example, a width of 10
        // becomes 32 and a width of 5000 becomes 4096.
        System.Drawing.Size sz = Helper.MakeEven(Math.Min(4096, Math.Max(32, _source.settings.dummywidth)), Math.Min(4096, Math.Max(32, _source.settings.dummyheight)));
        bool recreate = _lastWidth != sz.Width || _lastHeight != sz.Height;
        _lastWidth = sz.Width;
        _lastHeight = sz.Height;

        if (!string.IsNullOrEmpty(_source.settings.image))
        {
            // Reloading is skipped when the same file is already loaded at the same size.
            if (_source.settings.image == _image && !recreate && _img != null)
                return;

            _img?.Dispose();
            _img = null;
            try
            {
                var img = System.IO.File.ReadAllBytes(_source.settings.image.Trim('"'));
                var b = decoder.DecodeSingleImage(img);
                // The decoded image is resized into a white frame of the clamped size.
                _img = YUVTools.Processing.CreateMat(sz, new Emgu.CV.Structure.Bgr(255, 255, 255));
                YUVTools.YuvResizer.ResizeInto(b, _img);
                _image = _source.settings.image;
                return;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, null, nameof(CreateImage));
            }
        }

        // Reached when no image is set or loading it failed; clearing the setting makes later
        // calls take the colour path.
        _source.settings.image = "";
        recreate |= _source.settings.substream != _col;
        if (!recreate && _img != null)
            return;

        string c = _source.settings.substream;
        // A colour string without exactly three comma-separated parts falls back to white, and the
        // accepted value is written back to the setting.
        if (string.IsNullOrEmpty(c) || c.Split(',').Length != 3)
            c = "255,255,255";
        var bgr = Utilities.Drawing.GetBgr(c);
        _img = YUVTools.Processing.CreateMat(sz, bgr);
        _col = _source.settings.substream = c;
    }

    public void Tick()
    {
    }
}
