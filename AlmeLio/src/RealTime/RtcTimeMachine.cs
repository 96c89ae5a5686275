using System.Drawing;
using AlmeLio.Compositors;
using AlmeLio.Objects;
using AlmeLio.Server.WebRTC;
using AlmeLio.Sources;
using AlmeLio.Utilities;
using AlmeLio.YUVTools;
using Emgu.CV;
using Emgu.CV.Structure;
using NAudio.Wave;

namespace AlmeLio.RealTime;

/// <summary>
/// Replays the recordings of a layout's cameras on one session from a point in time, drawn like
/// the live view (grid, focus, zoom); every half second a timer moves the playback time on at the
/// chosen speed and each camera's TimeMachineConfig, kept at that time, delivers its frames
/// through StreamNewFrame.
/// </summary>
public class RtcTimeMachine : Compositor, IRTCTimeMachine
{
   private readonly Lock _frameLock = new();
   private readonly List<TimeMachineConfig> _configs = new();
   // last frame of each camera, for photos of the playback and zoom geometry
   private readonly Dictionary<IAgentControl, Mat> _lastFrames = new();
   private System.Timers.Timer? _timer;
   private int _processingTick;
   private DateTime _fromTime;
   private DateTime _fromTimeSetTime;
   private double _rate = 1;
   private bool _paused;

   public RtcTimeMachine(RTCSession session, Size streamSize, string jsonConfig, Bgr backColor, bool fillSpace,
      bool allAudio) : base(session, streamSize, jsonConfig, backColor, fillSpace, allAudio)
   {
      Session = session;
      _isTimeMachine = true;
      Start();
   }

   public Bgr BackBrush => _backBrush;

   public Size StreamSize => Size;

   /// <summary>Current playback position in ticks.</summary>
   public long CurrentTicks { get; private set; }

   /// <summary>Paused playback keeps its position; playing on continues from it.</summary>
   bool IRTCTimeMachine.Paused
   {
      get => _paused;
      set => SetPaused(value);
   }

   public void SetPaused(bool paused)
   {
      if (_paused == paused) return;
      if (paused)
         CurrentTicks = PlaybackTicks();
      else
         Restart(CurrentTicks);
      _paused = paused;
   }

   /// <summary>Playback speed (1 = real time); from the current position on.</summary>
   public double Rate
   {
      get => _rate;
      set
      {
         CurrentTicks = PlaybackTicks();
         Restart(CurrentTicks);
         _rate = Math.Max(0.1, value);
      }
   }

   /// <summary>Opens the recordings of the layout's cameras at ticks and starts playing.</summary>
   public async Task StartAt(long ticks)
   {
      foreach (var ctrl in DistinctControls ?? new List<IAgentControl>())
      {
         if (ctrl is Camera cam)
            _configs.Add(new TimeMachineConfig { Io = cam, Owner = this });
      }
      Restart(ticks);
      await ProcessAll(ticks).ConfigureAwait(false);
      _timer = new System.Timers.Timer(500);
      _timer.Elapsed += TimerElapsed;
      _timer.Start();
   }

   /// <summary>Moves playback to ticks and shows the frames there.</summary>
   public RtcTimeMachine Scrub(long ticks)
   {
      Restart(ticks);
      CurrentTicks = ticks;
      _ = ProcessAll(ticks);
      return this;
   }

   public TimeMachineConfig? ConfigOf(IAgentControl ctrl) => _configs.FirstOrDefault(c => c.Io == ctrl);

   /// <summary>A copy of the camera's last played frame, or null before one arrived.</summary>
   public Mat? LastFrame(IAgentControl ctrl)
   {
      using (_frameLock.EnterScope())
         return _lastFrames.TryGetValue(ctrl, out var f) ? f.Clone() : null;
   }

   /// <summary>Size of the camera's last played frame; empty before one arrived.</summary>
   public Size FrameSizeOf(IAgentControl ctrl)
   {
      using (_frameLock.EnterScope())
         return _lastFrames.TryGetValue(ctrl, out var f) ? Processing.RealSize(f) : Size.Empty;
   }

   public void StreamNewFrame(TimeMachineConfig control, NewFrameEventArgs e)
   {
      if (_isDisposed) return;
      // no frame means no recording at this time: the tile shows the camera's status
      if (e.Frame != null)
      {
         var cloned = e.Frame.Clone();
         Mat? old;
         using (_frameLock.EnterScope())
         {
            _lastFrames.TryGetValue(control.Io, out old);
            _lastFrames[control.Io] = cloned;
         }
         old?.Dispose();
      }
      NewFrameTimeMachineHandler(control, e);
   }

   internal override void OnAudioAvailable(ReadOnlySpan<byte> data, WaveFormat wf)
   {
      if (Resampler == null || Session?.Connection == null) return;
      if (wf.SampleRate != Statics.OutFormat.SampleRate || wf.Channels != Statics.OutFormat.Channels)
      {
         var converter = Resampler.GetConverter(wf);
         var converted = converter.Process(data);
         data = new ReadOnlySpan<byte>(converter.OutputBuffer, 0, converted);
      }
      if (!data.IsEmpty)
         Session?.Connection?.AddAudioSamples(data);
   }

   internal override void OnNewFrame(Mat frame, bool keyFrame)
   {
      try
      {
         Session?.Connection?.PushFrame(frame.DataPointer, Processing.RealSize(frame), frame.Step,
            Statics.Conf.ExactColor, Statics.AgentPixelFormat, keyFrame);
      }
      catch (Exception e)
      {
         Logger.LogException(e, null);
      }
   }

   public override async ValueTask DisposeAsync()
   {
      if (_isDisposed) return;
      if (_timer != null)
      {
         _timer.Stop();
         _timer.Elapsed -= TimerElapsed;
         _timer.Dispose();
      }
      // a tick still running finishes before the recordings are closed under it
      for (int waited = 0; Volatile.Read(ref _processingTick) == 1 && waited < 3000; waited += 10)
         await Task.Delay(10).ConfigureAwait(false);
      foreach (var config in _configs)
      {
         try
         {
            await config.CloseAsync().ConfigureAwait(false);
         }
         catch (Exception ex)
         {
            Logger.LogException(ex);
         }
      }
      await base.DisposeAsync().ConfigureAwait(false);
      using (_frameLock.EnterScope())
      {
         foreach (var f in _lastFrames.Values) f.Dispose();
         _lastFrames.Clear();
      }
   }

   private long PlaybackTicks()
   {
      if (_paused) return CurrentTicks;
      return (_fromTime + TimeSpan.FromTicks((long)((DateTime.UtcNow - _fromTimeSetTime).Ticks * _rate))).Ticks;
   }

   private void Restart(long ticks)
   {
      _fromTime = new DateTime(ticks);
      _fromTimeSetTime = DateTime.UtcNow;
   }

   private async Task ProcessAll(long ticks)
   {
      foreach (var config in _configs)
         await config.ProcessNext(ticks).ConfigureAwait(false);
   }

   /// <summary>A tick is skipped while the last one still runs, so the recordings are read in order.</summary>
   private async void TimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
   {
      if (_isDisposed || _paused) return;
      if (Interlocked.Exchange(ref _processingTick, 1) == 1) return;
      try
      {
         CurrentTicks = PlaybackTicks();
         await ProcessAll(CurrentTicks).ConfigureAwait(false);
      }
      catch (Exception ex)
      {
         Logger.LogException(ex);
      }
      finally
      {
         Interlocked.Exchange(ref _processingTick, 0);
      }
   }
}
