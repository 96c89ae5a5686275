using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using AlmeLio.Compositors;
using AlmeLio.Server.WebRTC;
using AlmeLio.Sources;
using AlmeLio.Sources.Audio;
using AlmeLio.Sources.Combined.FFAsync;
using AlmeLio.Utilities;
using AlmeLio.YUVTools;
using Emgu.CV;
using Emgu.CV.Structure;

namespace AlmeLio.RealTime;

/// <summary>
/// Bridges one recorded file to one browser session: the player thread composites frames into a
/// double buffer and a separate emitter task pushes the latest composite at Framerate.
/// </summary>
public class RtcFilePlayer
{
   // Ensures we close exactly once, even if called multiple times
   private int _closed;

   // Tracks last time we sent "timeupdate" to the browser (UI only)
   private long _lastTimeUpdate = Stopwatch.GetTimestamp();

   /// <summary>
   /// Guards the swap of _writeBuffer and _readBuffer, their reallocation and their release, so the
   /// emitter never pushes a buffer that is being resized or returned to the pool.
   /// </summary>
   private readonly Lock _lock = new();
   private long _positionMs; // Last playhead position in ms, written from the player thread.

   // Tracks when to clear the write buffer after zoom factor changes (2 frames to clear both buffers)
   private int _pendingZoomClears;

   private bool _saveFrame;

   // Internal EMGU frame buffers, reused across frames
   private Mat? _writeBuffer, _readBuffer;

   // Prevent duplicate "play end" messages to the client
   private bool _sentPlayEnd;

   // Stop flag so we can shut down cleanly
   private volatile bool _stopped;
   private bool _zPointNotSet = true;

   private Size _currentBufferSize = Size.Empty;

   // Zoom tracking for resetting clear counter
   private double _lastZFactor = 1.0;

   // Geometry of the last zoomed frame, used for panning
   private Helper.ZoomGeometry? _zoomGeometry;

   private CancellationTokenSource? _emitterCts;

   internal Task? Emitter;
   internal AudioResampler? Resampler = new();

   public Point ZPointRequest = Point.Empty;

   public int Framerate { get; set; } = Statics.StreamFPS;

   public RTCSession Session { get; set; }

   public AsyncFileSourceAdapter Player { get; private set; }

   /// <summary>
   /// Rates below 0.1 are raised to 0.1, so zero or negative input still plays forward slowly
   /// instead of stalling.
   /// </summary>
   public void SetPlaybackRate(double rate)
   {
      Player.PlaySpeed = Math.Max(0.1, rate);
   }

   public void StepForward()
   {
      Player.StepForward();
   }

   public void StepBackward()
   {
      Player.StepBackward();
   }

   public Size FitSize
   {
      get => Player.FitSize;
      set
      {
         // Reinitialising the source is skipped when the size is unchanged, so repeated layout
         // updates with the same size cost nothing.
         if (Player.FitSize.Equals(value)) return;
         Player.FitSize = value;
         Player.ReinitSize();
      }
   }

   public Size ViewSize { get; set; }

   public double ZFactor { get; set; } = 1;

   public Point ZPoint
   {
      get => _zPoint;
      set
      {
         if (value.X < 0) value.X = 0;
         if (value.Y < 0) value.Y = 0;
         // Clamps to the last frame size seen; before the first frame Width and Height are 0, so
         // any point collapses to the origin.
         if (value.X > Width) value.X = Width;
         if (value.Y > Height) value.Y = Height;
         _zPoint = value;
      }
   }

   /// <summary>
   /// Visible source region for the current zoom, placed so ZPoint keeps the same relative position
   /// inside the view as inside the frame. Example: Width 1000, ZFactor 2, ZPoint.X 250 gives a
   /// width of 500 and x = 250 - 125 = 125.
   /// </summary>
   internal Rectangle ViewRectangle
   {
      get
      {
         var viewWidth = Convert.ToInt32(Width / ZFactor);
         var viewHeight = Convert.ToInt32(Height / ZFactor);
         var xRatio = Width > 0 ? Convert.ToDouble(Math.Max(0, ZPoint.X)) / Width : 0;
         var x = ZPoint.X - Convert.ToInt32(xRatio * viewWidth);
         var yRatio = Height > 0 ? Convert.ToDouble(Math.Max(0, ZPoint.Y)) / Height : 0;
         var y = ZPoint.Y - Convert.ToInt32(yRatio * viewHeight);
         return new Rectangle(x, y, viewWidth, viewHeight);
      }
   }

   private int Width;
   private int Height;
   private Point _zPoint = Point.Empty;

   public RtcFilePlayer(RTCSession session, Objects.IAgentControl ctrl, SQL.AgentFile af, Size availableSize, int offsetTimeMS)
   {
      _closed = 0;

      _sentPlayEnd = false;
      Session = session;
      ViewSize = availableSize;

      Player = new AsyncFileSourceAdapter(ctrl, af, availableSize, Session.BackgroundColor, offsetTimeMS);

      Player.NewFrame += PlayerNewFrame;
      Player.AudioAvailable += PlayerAudioAvailable;
      Player.TimeUpdate += PlayerTimeUpdate;
      Player.PlayingFinished += Player_PlayingFinished;
   }

   private void Player_PlayingFinished(object? sender, PlayingFinishedEventArgs e)
   {
      // Send play end to stop the media manager
      if (e.ReasonToFinishPlaying == ReasonToFinishPlaying.EndOfStreamReached && !_sentPlayEnd)
      {
         _sentPlayEnd = true;
         Session?.Connection?.DataChannelSendText("serverdata", "{\"handler\":\"playend\"}");
      }
   }

   private void PlayerTimeUpdate(long time)
   {
      Interlocked.Exchange(ref _positionMs, time);
      // Throttles "timeupdate" messages to at most one per 100 ms, while _positionMs is still
      // updated on every call.
      if (Stopwatch.GetTimestamp() > _lastTimeUpdate + Stopwatch.Frequency * 0.1)
      {
         _lastTimeUpdate = Stopwatch.GetTimestamp();
         Session?.Connection?.DataChannelSendText("serverdata",
            @"{""handler"":""timeupdate"",""time"":" + time + "}");
      }
   }

   /// <summary>
   ///    Zoom In/Out by z-factor
   /// </summary>
   /// <param name="c"></param>
   /// <param name="xpc">Point of Interest in X Axis Percentage</param>
   /// <param name="ypc">Point of Interest in Y Axis Percentage</param>
   /// <param name="z">Z Factor</param>
   public void DigitalZoom(Objects.Camera c, double xpc, double ypc, double z)
   {
      // On the first zoom in, the point of interest is turned from view percentages into frame
      // pixels, measured against the whole frame because the factor is still 1.
      if (ZFactor == 1 && z > 0) // Zooming In First Time
      {
         var rectangle = ViewRectangle;
         ZPoint = new Point(rectangle.X + Convert.ToInt32(xpc * rectangle.Width),
            rectangle.Y + Convert.ToInt32(ypc * rectangle.Height));
      }

      // Keeps the factor between 1 and Statics.ZFactorMax; a negative z at factor 1 stays at 1.
      ZFactor = Math.Min(Math.Max(1, ZFactor + z), Statics.ZFactorMax);

      // Returning to factor 1 recentres the point, so the next first zoom starts from a full view.
      if (ZFactor == 1) ZPoint = new Point(Width / 2, Height / 2);
   }

   /// <summary>
   ///    Move Zoomed Area in a direction
   /// </summary>
   /// <param name="ctrl"></param>
   public void DigitalNav(Objects.Camera ctrl, double xpc, double ypc)
   {
      if (ZFactor == 1)
      {
         ZPoint = new Point(Width / 2, Height / 2);
         return;
      }

      // Panning uses the geometry of the last zoomed frame when there is one; the ratio fallback
      // below only runs before such a frame exists.
      var geometry = _zoomGeometry;
      if (geometry != null)
      {
         var delta = Helper.ZoomPanDelta(geometry, xpc, ypc);
         ZPoint = new Point(ZPoint.X + delta.X, ZPoint.Y + delta.Y);
         return;
      }

      // Scales the pan step by Z/(Z-1), with the divisor held at 0.05 or more so factors near 1
      // don't divide by zero. Example: Z = 2 gives a scale of 2.
      var zF = ZFactor / Math.Max(0.05, ZFactor - 1);
      var rect = ViewRectangle;
      var zPoint = new Point(ZPoint.X, ZPoint.Y);
      zPoint.Offset(Convert.ToInt32(xpc * rect.Width * zF),
         Convert.ToInt32(ypc * rect.Height * zF));
      ZPoint = zPoint;
   }

   public void Seek(int seconds)
   {
      Player.Seek(seconds);
   }

   public bool Playing => Player is { IsRunning: true };

   public void Start()
   {
      Player.Start();
      // Only the first Start creates the emitter, so calling Start again restarts the source
      // without adding a second push loop.
      if (_emitterCts == null)
      {
         _emitterCts = new CancellationTokenSource();
         Emitter = Task.Run(() => FrameEmitter(_emitterCts.Token));
      }
   }

   public void Play()
   {
      Player?.Play();
   }

   public void Pause()
   {
      Player?.Pause();
   }

   private void PlayerAudioAvailable(object? sender, DataAvailableEventArgs e)
   {
      if (Resampler == null) return;

      var data = new ReadOnlySpan<byte>(e.RawData, 0, e.BytesRecorded);

      // Audio already in the output rate and channel count is sent as it is; anything else goes
      // through a converter cached per input format.
      if (e.Format.SampleRate != Statics.OutFormat.SampleRate || e.Format.Channels != Statics.OutFormat.Channels)
      {
         var converter = Resampler.GetConverter(e.Format);
         var converted = converter.Process(data);
         data = new ReadOnlySpan<byte>(converter.OutputBuffer, 0, converted);
      }

      if (!data.IsEmpty)
         // Wait for AddAudioSamples to finish; buffer rotates after the call returns
         Session.Connection?.AddAudioSamples(data);
   }

   /// <summary>
   ///    Lazy-initializes the write/read buffers on the first frame (or when the required size changes).
   /// </summary>
   private void EnsureBuffersInitialized(Size requiredSize)
   {
      // Fast path without the lock; the check is repeated inside the lock before the buffers are
      // replaced.
      if (_writeBuffer != null && _readBuffer != null && _currentBufferSize == requiredSize) return;

      using (_lock.EnterScope())
      {
         if (_writeBuffer != null && _readBuffer != null && _currentBufferSize == requiredSize) return;

         // Both buffers are always created together, so one null check covers returning both to
         // the pool.
         if (_writeBuffer != null)
         {
            MatPool.Return(_writeBuffer);
            MatPool.Return(_readBuffer);
         }

         _writeBuffer = Processing.CreateMatFromMatPool(requiredSize, Session.BackgroundColor);
         _readBuffer = Processing.CreateMatFromMatPool(requiredSize, Session.BackgroundColor);
         _currentBufferSize = requiredSize;
         Logger.LogDebug(
            $"Playback composite {requiredSize.Width}x{requiredSize.Height} (ZFactor={ZFactor:F1}, ViewSize={ViewSize.Width}x{ViewSize.Height}, FitSize={(Player.FitSize.IsEmpty ? "empty" : Player.FitSize.ToString())})");
      }
   }

   private void PlayerNewFrame(object? sender, NewFrameEventArgs e)
   {
      if (_stopped) return;
      if (e.Frame == null) return;

      var frameSize = Processing.RealSize(e.Frame);

      var mat = e.Frame;

      // Width and Height follow every frame, so ZPoint clamping and ViewRectangle use the current
      // video size.
      Width = frameSize.Width;
      Height = frameSize.Height;

      var logicalSize = frameSize;
      // While zoomed, the composite fills the whole view; otherwise the frame scaled by the zoom
      // factor is capped at FitSize.
      if (ZFactor > 1 && !ViewSize.IsEmpty)
         logicalSize = ViewSize;
      else if (!Player.FitSize.Equals(Size.Empty))
         logicalSize = new Size(
            Math.Min(Convert.ToInt32(Convert.ToDouble(Width) * ZFactor), Player.FitSize.Width),
            Math.Min(Convert.ToInt32(Convert.ToDouble(Height) * ZFactor), Player.FitSize.Height)
         );

      // Round odd dimensions up to even.
      if (logicalSize.Width % 2 != 0) logicalSize.Width++;

      if (logicalSize.Height % 2 != 0) logicalSize.Height++;

      EnsureBuffersInitialized(logicalSize);

      if (_saveFrame)
      {
         _saveFrame = false;
         if (Player.AgentControl is Objects.Camera cw)
            cw.SaveFrame(mat, "playback", cw.CameraObject.savelocal.ftp);
      }

      // The initial zoom point is set once from the first frame, because frame dimensions are
      // unknown before then.
      if (_zPointNotSet)
      {
         if (ZPointRequest != Point.Empty)
            _zPoint = ZPointRequest;
         else
            _zPoint = new Point(Width / 2, Height / 2);

         _zPointNotSet = false;
      }

      // Zoom factor changed, but buffers are pooled and may be dirty from prior videos.
      // Always clear the destination buffer on a zoom-factor change, and one extra time per
      // buffer (double-buffered: _writeBuffer is clear, _readBuffer still holds the prior
      // factor's pixels) to eliminate whatever ghost/residual content that stale state causes.
      var zoomChanged = _lastZFactor != ZFactor;
      if (zoomChanged)
      {
         _lastZFactor = ZFactor;
         _pendingZoomClears = 2;
      }

      if (_pendingZoomClears > 0)
      {
         _pendingZoomClears--;
         Processing.Fill(_writeBuffer, Session.BackgroundColor);
      }

      // dstBox is the frame fitted and centred inside the composite at the current zoom factor.
      var imageRatioBox = Processing.RealSize(_writeBuffer);
      var dstBox = Statics.FitRect(new Rectangle(0, 0, imageRatioBox.Width, imageRatioBox.Height), frameSize,
         Enums.FitType.Center, ZFactor);

      try
      {
         if (ZFactor > 1)
         {
            var rect = Helper.ProjectZoom(dstBox, Processing.RealSize(mat), ZFactor, ZPoint);
            // Saved for DigitalNav so a pan is measured in the geometry actually drawn.
            _zoomGeometry = new Helper.ZoomGeometry(imageRatioBox, dstBox, rect, frameSize);
            YuvResizer.ResizeRegionInto(mat, rect, _writeBuffer, dstBox);
         }
         else
         {
            _zoomGeometry = null;
            YuvResizer.ResizeInto(mat, _writeBuffer, dstBox);
         }

         // Swapping only after the frame is fully drawn means the emitter always sees a finished
         // composite.
         using (_lock.EnterScope())
         {
            (_readBuffer, _writeBuffer) = (_writeBuffer, _readBuffer);
         }
      }
      catch (Exception exception)
      {
         Logger.LogException(exception, null);
      }
   }

   /// <summary>
   /// Pushes at a fixed rate even when the player delivers no new frames, so a paused video keeps
   /// showing its last composite; the time spent pushing is taken off the delay.
   /// </summary>
   internal async Task FrameEmitter(CancellationToken token)
   {
      var sw = new Stopwatch();
      while (!token.IsCancellationRequested && !_stopped)
      {
         sw.Restart();
         using (_lock.EnterScope())
         {
            var frame = _readBuffer;
            if (frame != null && !_stopped)
               try
               {
                  Session.Connection.PushFrame(frame.DataPointer, Processing.RealSize(frame), frame.Step,
                     Statics.Conf.ExactColor, Statics.AgentPixelFormat);
               }
               catch (Exception ex)
               {
                  Logger.LogException(ex, null);
                  // A failed push ends the emitter for good; playback keeps decoding but nothing
                  // more is sent.
                  break;
               }
         }

         var target = (int)(1000.0 / Framerate);
         var wait = Math.Max(0, target - (int)sw.ElapsedMilliseconds);
         try
         {
            await Task.Delay(wait, token).ConfigureAwait(false);
         }
         catch (OperationCanceledException)
         {
            break;
         }
      }
   }

   /// <summary>
   ///    Stops playback, waits for the frame emitter to finish and releases all resources.
   /// </summary>
   /// <param name="timeout">How long we wait on the frame emitter before going on with the close.</param>
   /// <param name="token">Cancels the timeout wait.</param>
   public async Task StopAsync(TimeSpan? timeout = null, CancellationToken token = default)
   {
      // Set before the source stops so that late frame callbacks return before touching buffers
      // about to be released.
      _stopped = true; // guard PlayerNewFrame immediately

      // Fire the source's own stop path first; CloseAsync below is idempotent.
      if (Player != null) await Player.StopAsync(ReasonToFinishPlaying.StoppedByUser).ConfigureAwait(false);

      _emitterCts?.Cancel();

      if (Emitter != null)
      {
         // With a timeout, close continues even if the emitter has not exited; cancelling the
         // token ends only that wait.
         var waitTask = timeout.HasValue ? Task.WhenAny(Emitter, Task.Delay(timeout.Value, token)) : Emitter;

         await waitTask.ConfigureAwait(false);
      }

      await CloseAsync().ConfigureAwait(false);
   }

   public void SaveFrame()
   {
      if (Player is { AgentControl: Objects.Camera cw })
      {
         // Tag MKV frames with their playhead time.
         DateTime? playbackTime = null;
         // Only MKV sources get a wall-clock tag, taken from the start time plus the last reported
         // playhead.
         if (Player.Source is { } src && src.EndsWith(".mkv", StringComparison.OrdinalIgnoreCase))
         {
            var t = Player.StartTimeUTC.AddMilliseconds(Interlocked.Read(ref _positionMs));
            playbackTime = t.ToLocalTime();
         }

         // When no native frame is delivered, the next composited frame is saved through
         // _saveFrame instead.
         if (Player.RequestNativeFrame(m =>
             {
                if (m != null)
                   cw.SaveFrame(m, "playback", cw.CameraObject.savelocal.ftp);
                else
                   _saveFrame = true;
             }, playbackTime))
         {
            // The playback display frame isn't produced until the next source pull;
            // step one frame so the snapshot renders even while paused.
            if (Player.Paused)
               Player.StepForward();
            return;
         }
      }

      // Reached when the control is not a Camera or the native request is refused; PlayerNewFrame
      // saves the next frame it sees.
      _saveFrame = true;
   }

   private async Task CloseAsync()
   {
      // Interlocked exchange makes close run at most once even if StopAsync is called from several
      // threads.
      if (Interlocked.Exchange(ref _closed, 1) == 1) return; // already closed

      if (Player != null)
      {
         // Handlers are removed before disposal so that no callback runs against buffers that are
         // being released.
         Player.NewFrame -= PlayerNewFrame;
         Player.AudioAvailable -= PlayerAudioAvailable;
         Player.TimeUpdate -= PlayerTimeUpdate;
         Player.PlayingFinished -= Player_PlayingFinished;
         await Player.DisposeAsync().ConfigureAwait(false);
         Player = null;

         using (_lock.EnterScope())
         {
            MatPool.Return(_writeBuffer);
            MatPool.Return(_readBuffer);
            _writeBuffer = null;
            _readBuffer = null;
            _currentBufferSize = Size.Empty;
         }

         Resampler?.Dispose();
         Resampler = null;
         _emitterCts?.Dispose();
         _emitterCts = null;
      }
   }
}
