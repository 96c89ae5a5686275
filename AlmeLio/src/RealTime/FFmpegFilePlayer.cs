/*
 * Plays a recorded media file through FFmpeg and turns it into audio buffers, video frames and
 * time updates. The constructor resolves the file path and an optional start position from motion
 * data. Start runs DoStart on a thread-pool task, which opens the input with an interrupt callback
 * and hands off to SetupFormat. The packet loop in ReadFramesFile decodes audio into 16-bit PCM
 * for AudioAvailable, scales and transforms video into FrameProcessor, and paces itself against a
 * stopwatch. Play, Pause, Seek, MoveFrame, PlaySpeed, Stop and Restart are called from other
 * threads and only set shared fields (_paused, _seekTarget, _frameOffset, _abort, _res), which the
 * loop polls.
 */
using NAudio.Dsp;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Emgu.CV;
using Emgu.CV.Structure;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using FFmpeg.AutoGen;
using AlmeLio.RealTime;
using AlmeLio.Sources;
using AlmeLio.Sources.Audio;
using AlmeLio.Sources.Video;
using AlmeLio.Objects;
using AlmeLio.SQL;
using AlmeLio.Objects.Helpers;
using AlmeLio.Talk;
using AlmeLio.YUVTools;

using System.Runtime.InteropServices;
using AVFormatContext = FFmpeg.AutoGen.AVFormatContext;
using System.Collections.Generic;
using System.Linq;
using AlmeLio.Imaging;
using ConfigurationData;
using System.Collections.Concurrent;
using AlmeLio.Server.WebRTC;
using AlmeLio.Server;
using System.Text;
using AlmeLio.Utilities;
using System.Threading.Tasks;

namespace AlmeLio.RealTime
{
  public partial class FFmpegFilePlayer : VideoBase
  {
    /// <summary>
    /// Raised with the exception message when DoStart fails to open or set up the file.
    /// </summary>
    public event Statics.ErrorHandler ErrorHandler;
    private readonly string _source;
    private SampleAggregator _aggregator;

    private int _audioStreamIndex;
    private int _videoStreamIndex;
    public ManualResetEvent ExitEvent;
    /// <summary>
    /// InterruptCb aborts blocking FFmpeg I/O once no packet has arrived for more than this many
    /// seconds.
    /// </summary>
    private readonly int _timeoutSeconds = 10;
    private bool _applyTransformsToPlayback;

    private BufferedWaveProvider _bwpsamples;
    private WaveFormatConverter _converter;
    private unsafe AVInputFormat* _inputFormat;
    public long DurationSeconds;
    public bool OneShot;
    private bool _paused;
    private float[] _sampbuff;
    /// <summary>
    /// Presentation time in ms at which the stopwatch was last restarted; pacing compares (_ptsBase
    /// - _ptsadjust) / PlaySpeed with the stopwatch's elapsed ms.
    /// </summary>
    private double _ptsadjust;
    private double _framerate;
    private SampleChannel _sampleChannel;
    private Thread _thread;
    /// <summary>
    /// Pending seek position in ms; -1 means none. While it holds any other value, decoded frames
    /// are not enqueued and the pause loop does not hold.
    /// </summary>
    private double _seekTarget = -1;
    private Camera _camera;
    private bool _timestampFrames;
    /// <summary>
    /// Frame-step request: negative seeks back to the older entry of _lastFrameTimes, positive
    /// re-seeks to the current _ptsBase. It is reset to 0 before each pause wait, so setting it
    /// ends a pause.
    /// </summary>
    private int _frameOffset;
    /// <summary>
    /// Time in ms of the latest timing-stream packet (or of the last frame decoded by CatchUp).
    /// </summary>
    private double _ptsBase;
    /// <summary>
    /// Only read when transforms are applied: 1 flips horizontally, 2 vertically, 3 both. _spin
    /// rotates clockwise at 90 and counter-clockwise at 270.
    /// </summary>
    private int _flipmode;
    private int _spin;
    /// <summary>
    /// Hours added to _timeStart when burning timestamps into frames.
    /// </summary>
    private double _timestampOffset;
    private DateTime _timeStart;
    public IAgentControl AgentControl;
    public readonly AgentFile AF;
    private Bgr _backBrush;
    /// <summary>
    /// When true, ReadFramesFile calls Dispose after raising the finish events.
    /// </summary>
    private bool _disposeOnExit;
    private DateTime _pausedTime = DateTime.MinValue;
    private DateTime _unpausedTime = DateTime.MinValue;

    public bool Dark = true;
    /// <summary>
    /// A zero value is ignored so the pacing division never divides by zero. The setter signals
    /// _clock in every case, so a pacing wait ends at once and the new speed takes effect on the
    /// next packet.
    /// </summary>
    public double PlaySpeed
    {
      get
      {
        return _playSpeed;
      }
      set
      {
        if (value != 0)
        {
          _playSpeed = value;
        }
        try
        {
          ((EventWaitHandle)_clock)?.Set();
        }
        catch { }
      }
    }
    /// <summary>
    /// The speed the current audio _converter was built for; a mismatch rebuilds it.
    /// </summary>
    public double _lastPlaySpeed = 1;

    /// <summary>
    /// ReadFramesFile reads this on the next timing-stream packet; a nonzero value also breaks out
    /// of a pause.
    /// </summary>
    public void MoveFrame(int offset)
    {
      _frameOffset = offset;
    }
    /// <summary>
    /// _speed is the speed the pacing code last saw; when PlaySpeed differs, the stopwatch and
    /// audio converter are reset.
    /// </summary>
    double _playSpeed = 1;
    double _speed = 1;
    private float[] _levels;

    /// <summary>
    /// The two previous _ptsBase values, [0] older than [1]; stepping back one frame seeks to [0].
    /// </summary>
    private double[] _lastFrameTimes = new double[2];

    /// <summary>
    /// Sixteen spectrum bins smoothed by AggregatorFftCalculated and drawn by the spectrum
    /// analyser.
    /// </summary>
    public FFTResult[] FFT = new FFTResult[16];
    /// <summary>
    /// Rolling peak levels from the Levels setter, trimmed to at most 99 entries.
    /// </summary>
    public List<float> LevelHistory = new List<float>();

    public Size FitSize = Size.Empty;

    private bool _disposed;
    /// <summary>
    /// With SkipToContent and allowSkipToContent, the start position is set to the first motion
    /// point, but no later than 5 s before the end. Example: p = 0.25, duration 10 s gives min(5,
    /// 2.5) = 2.5, which the cast to long truncates to 2, so _seekTarget = 2000 ms. Any failure
    /// falls back to 0, which still counts as a pending seek to the start.
    /// </summary>
    public unsafe FFmpegFilePlayer(IAgentControl io, AgentFile af, Bgr backBrush, bool allowSkipToContent, bool disposeOnExit) : base("Playback", "FileStream")
    {
      _backBrush = backBrush;
      AgentControl = io;
      AF = af;

      _source = io.GetFilePath(af);
      _inputFormat = null;

      _res = ReasonToFinishPlaying.EndOfStreamReached;
      _useGpu = Statics.Conf.UseGPU;
      _disposeOnExit = disposeOnExit;

      for (int i = 0; i < FFT.Length; i++)
      {
        FFT[i] = new FFTResult(0);
      }

      if (Statics.Conf.SkipToContent && allowSkipToContent) //only for motion detected files
      {
        try
        {
          var p = af.AlertData.FirstMotionPercent(Convert.ToInt32(af.TriggerLevel));
          _seekTarget = (long)Math.Max(0, Math.Min(af.DurationSeconds - 5, p * af.DurationSeconds)) * 1000;
        }
        catch (Exception ex)
        {
          Logger.LogException(ex, null);
          _seekTarget = 0;
        }
      }
    }
    /// <summary>
    /// Target is in ms, the unit the loop compares with _ptsBase.
    /// </summary>
    public void SetSeekTarget(long target)
    {
      _seekTarget = target;
    }
    /// <summary>
    /// The getter returns a lazily created one-element array until the setter has been called.
    /// </summary>
    public float[] Levels
    {
      get
      {
        return _levels ?? (_levels = new float[1]);
      }
      set
      {
        // The backing array is reallocated only when the channel count changes; otherwise values
        // are copied into the existing one.
        if (_levels == null || value.Length != _levels.Length)
        {
          _levels = new float[value.Length];
        }
        for (var i = 0; i < value.Length; i++)
        {
          // Scales the incoming array in place by the control's gain and caps each level at 1.
          value[i] = Math.Min(1, value[i] * (AgentControl?.Gain) ?? 1);
        }
        value.CopyTo(_levels, 0);
        LevelHistory.Add(value.Max());
        // Keeps the history below 100 entries by dropping the oldest.
        while (LevelHistory.Count >= 100)
          LevelHistory.RemoveAt(0);
      }
    }
    public bool IsAudioOnly { get; private set; }
    public WaveFormat RecordingFormat { get; private set; }
    /// <summary>
    /// Counts the starting phase as running, so Start, Restart and Stop treat a start in progress
    /// as active.
    /// </summary>
    public bool IsRunning
    {
      get
      {
        lock (_lock)
          return _running || _starting;
      }
    }
    /// <summary>
    /// FFmpeg polls this during blocking I/O; returning 1 cancels the call. A stall longer than
    /// _timeoutSeconds records DeviceLost, but only when no abort was already requested, so a
    /// reason set by Stop or Restart is kept.
    /// </summary>
    public unsafe int InterruptCb(void* ctx)
    {
      if ((DateTime.UtcNow - _lastPacket).TotalSeconds > _timeoutSeconds || _abort)
      {
        if (!_abort)
        {
          _res = ReasonToFinishPlaying.DeviceLost;
          _abort = true;
        }
        return 1;
      }
      return 0;
    }
    public event NewFrameEventHandler NewFrame;
    public event SourceFinishedEventHandler PlayingFinished;
    public event TimeUpdateEventHandler TimeUpdate;
    public event DataAvailableEventHandler AudioAvailable;
    public event AudioFinishedEventHandler AudioFinished;

    /// <summary>
    /// Only clears the flag; the pause loops poll it every 100–200 ms.
    /// </summary>
    public void Play()
    {
      _paused = false;
    }
    /// <summary>
    /// Starts playback if needed, then pauses, so the loop seeks, shows the frame at the target and
    /// holds it. Signalling _clock ends a pacing wait so the seek is handled at once.
    /// </summary>
    public void Seek(int time)
    {
      _seekTarget = time;
      Start();
      _paused = true;
      try
      {
        ((EventWaitHandle)_clock)?.Set();
      }
      catch { }
    }
    public void Pause()
    {
      _paused = true;
    }
    /// <summary>
    /// The check under _lock makes repeated calls while running or starting no-ops. DoStart runs on
    /// the thread pool, so Start returns before the file is opened. _starting is cleared in finally
    /// even when DoStart fails.
    /// </summary>
    public void Start()
    {
      lock (_lock)
      {
        if (_running || _starting)
          return;

        _starting = true;
        _paused = false;
      }
      var _ = Task.Run(() =>
      {
        try
        {
          DoStart();
        }
        finally
        {
          lock (_lock)
          {
            _starting = false;
          }
        }
      }
        ).ConfigureAwait(false);
    }

    /// <summary>
    /// Opens the file and prepares shared state before SetupFormat. For cameras, burned-in
    /// timestamps are only enabled for MKV files with a timestamp location and formatter
    /// configured. The start time comes from the AgentFile's UTC ticks, falling back to the file's
    /// creation time.
    /// </summary>
    private unsafe void DoStart()
    {
      try
      {
        if (!File.Exists(_source))
        {
          throw new ApplicationException("File not found");
        }

        var fi = new FileInfo(_source);
        var ext = fi.Extension.Trim('.').ToUpper();

        if (AgentControl is Camera cam)
        {
          _camera = cam;
          _timestampFrames = ext == "MKV";
          if (_timestampFrames)
          {
            if (_camera.CameraObject.settings.timestamplocation == 0 || string.IsNullOrEmpty(_camera.CameraObject.settings.timestampformatter))
            {
              _timestampFrames = false;
            }
          }
          _applyTransformsToPlayback = _camera.CameraObject.recorder.applyTransformsToPlayback;
        }

        _timeStart = fi.CreationTime;
        if (AF != null)
        {
          _timeStart = new DateTime(AF.CreatedDateTicksUTC).ToLocalTime();
        }
        // The input format is looked up by the upper-cased file extension.
        _inputFormat = ffmpeg.av_find_input_format(ext);
        AVDictionary* options = null;
        _abort = false;
        _res = ReasonToFinishPlaying.EndOfStreamReached;
        var source = _source;
        options = SetStreamDictionary(options, "", "", "", false, ref source, 0);
        _abort = false;
        // Create Format Context and init to null (calls avformat_open_input in the future)
        var pFormatContext = ffmpeg.avformat_alloc_context();
        // Reset before opening so InterruptCb's timeout counts from now and not from an earlier
        // run.
        _lastPacket = DateTime.UtcNow;

        // The delegate is kept in a field so it stays alive while FFmpeg holds the native function
        // pointer made from it.
        _interruptCallback = InterruptCb;
        _interruptCallbackAddress = Marshal.GetFunctionPointerForDelegate(_interruptCallback);
        _aviocb = new AVIOInterruptCB_callback_func() { Pointer = _interruptCallbackAddress };
        pFormatContext->interrupt_callback.callback = _aviocb;
        pFormatContext->interrupt_callback.opaque = null;
        pFormatContext->flags |= ffmpeg.AVFMT_FLAG_FAST_SEEK;
        ffmpeg.av_format_inject_global_side_data(pFormatContext);
        Throw("OPEN_INPUT", ffmpeg.avformat_open_input(&pFormatContext, _source, _inputFormat, &options));
        _formatContext = pFormatContext;
        SetupFormat();
      }
      catch (Exception e)
      {
        // An MKV that FFmpeg reports as invalid data is logged and broadcast with a localized
        // message before the general failure path. The error handler and both finish events are
        // raised with the current _res.
        if (_source.EndsWith(".mkv") && e.Message.Contains("Invalid data found when processing input"))
        {
          Logger.LogError(LocRm.GetString("recordneedsencode"));
          RTCServer.SendToAll("broadcast", LocRm.GetString("recordneedsencode"));
        }
        ErrorHandler?.Invoke(e.Message);
        PlayingFinished?.Invoke(this, new PlayingFinishedEventArgs(_res));
        AudioFinished?.Invoke(this, new PlayingFinishedEventArgs(_res));
        _abort = true;
      }
    }

    /// <summary>
    /// Runs only when something listens to NewFrame. The FFT result is folded into the FFT.Length
    /// bins over its first half: with 1024 values, count = 1024 / 2 / 16 = 32, so bins start at 0,
    /// 32, …, 480. Each bin sums GetYPosPC over indices i to i + count and divides by count. One
    /// minus that, capped at 1, adjusts the bin.
    /// </summary>
    private void AggregatorFftCalculated(object sender, FftEventArgs e)
    {
      var nf = NewFrame;
      if (nf != null)
      {
        var res = new List<Complex>(e.Result);
        var count = res.Count / 2 / FFT.Length;
        for (var i = 0; i < res.Count / 2; i += count)
        {
          var v = 0.0f;
          for (var j = 0; j <= count; j++)
          {
            v += res[i + j].GetYPosPC();
          }
          var bin = i / count;
          var val = 1.0f - Math.Min(1, v / count);
          FFT[bin].Adjust(val);
        }

        // The 480×480 image is disposed when the method returns, after the NewFrame handlers have
        // run.
        using var mode = Processing.CreateMat(new Size(480, 480), new Bgr(20, 20, 20));
        {

          // Microphones get their own visualization; other controls get a spectrum analyser drawn
          // white on red.
          if (AgentControl is Microphone mic)
          {
            ImageHelpers.DrawAudioVisualizationYUV(mode, mic, mode.Rectangle(), this);
          }
          else
          {
            var foreBrush = new Bgr(255, 255, 255);
            var backBrush = new Bgr(255, 0, 0);
            ImageHelpers.DrawSpectrumAnalyserImageYUV(mode, FFT, mode.Rectangle(), foreBrush, backBrush);
          }
          var a = new NewFrameEventArgs(mode);
          nf(AgentControl, a);
        }
      }
    }

    /// <summary>
    /// Feeds the meter's per-channel peaks into Levels, which applies gain and records history.
    /// </summary>
    private void SampleChannelPreVolumeMeter(object sender, StreamVolumeEventArgs e)
    {
      Levels = e.MaxSampleValues;
    }


    /// <summary>
    /// Main decode loop, run until _abort or shutdown. Each packet goes through the audio branch,
    /// the video branch, pause handling, and then timing and seeking on the timing stream. On exit
    /// it frees the FFmpeg buffers, raises an empty NewFrame and both finish events, and optionally
    /// disposes.
    /// </summary>
    private unsafe void ReadFramesFile()
    {
      //Pump all frames from the file and blit to the control
      // acquire frames from video source
      _pConvertedFrameBuffer = IntPtr.Zero;
      _pConvertContext = null;
      _sizeInited = false;
      byte[] sampleBuffer1 = null;
      byte[] sampleBuffer2 = null;
      var sw = Stopwatch.StartNew();
      int error = 0;

      //Which time base to use
      var vs = _videoStream != default ? _videoStream : _audioStream; // We use video timebase if we can
      // Packets from this stream drive pacing, TimeUpdate and seeks; the video stream is preferred
      // and audio is used for audio-only files.
      var timeIndex = _videoStream != default ? _videoStreamIndex : _audioStreamIndex;
      var audioErr = false;
      double lastTime = 0;
      // Pacing waits on this event so the PlaySpeed setter and Seek can wake the loop early.
      _clock = new AutoResetEvent(false);
      if (_audioCodecContext != default)
      {
        // Allocate a buffer for the max amount of bytes we expect to get from 1s of audio
        if (sampleBuffer1 == null)
        {
          // sampleBuffer1 collects one packet's converted audio and is sized for one second of
          // RecordingFormat. sampleBuffer2 receives swr output, at least 192000 bytes or
          // sample_rate × 4.
          sampleBuffer1 = new byte[RecordingFormat.AverageBytesPerSecond];
          sampleBuffer2 = new byte[Math.Max(192000, _audioCodecContext->sample_rate * 4)]; //vorbis exceeds
        }
      }
      // Allocate audio frame
      var pFrame = ffmpeg.av_frame_alloc();

      // decode frames
      var tFrame = ffmpeg.av_frame_alloc();

      // store compressed bytes in the AVPacket
      var pPacket = ffmpeg.av_packet_alloc();
      try
      {
        do
        {
          // A true result from Log ends the loop and marks it aborted, which is how end of file
          // stops playback.
          if (Log("READ_FRAME", ffmpeg.av_read_frame(_formatContext, pPacket)))
          {
            ffmpeg.av_packet_unref(pPacket);
            _abort = true;
            break;
          }

          // A corrupt packet also stops playback, keeping the current _res.
          if ((pPacket->flags & ffmpeg.AV_PKT_FLAG_CORRUPT) == ffmpeg.AV_PKT_FLAG_CORRUPT)
          {
            ffmpeg.av_packet_unref(pPacket);
            break;
          }

          // Handlers are read once per packet so unsubscribing mid-packet does not affect the
          // branch checks below.
          var nf = NewFrame;
          var ad = AudioAvailable;

          // Each packet read refreshes the stall timer checked by InterruptCb.
          _lastPacket = DateTime.UtcNow;
          var pts = pPacket->pts;

          var hadPaused = false;
          // audio slice begin
          if (ad != null && _audioStream != default && pPacket->stream_index == _audioStream->index && !audioErr)
          {
            var retVal = 0;
            // Only the first of the 32 pinned plane pointers is set: the output is packed into
            // sampleBuffer2.
            fixed (byte** outBuffer = new byte*[32])
            fixed (byte* samples = &sampleBuffer2[0])
            {
              outBuffer[0] = samples;

              if (ffmpeg.avcodec_send_packet(_audioCodecContext, pPacket) == 0)
              {
                while (true)
                {
                  error = ffmpeg.avcodec_receive_frame(_audioCodecContext, pFrame);
                  // EAGAIN means the decoder needs another packet before it can return a frame.
                  if (Math.Abs(error) == ffmpeg.EAGAIN)
                  {
                    break;
                  }
                  if (error < 0)
                  {
                    Logger.LogDebug("Error decoding: " + error.ToString(), null, "ReadFramesFile");
                    break;
                  }
                  // Frames with decode errors or no samples are dropped.
                  if (pFrame->decode_error_flags > 0 || pFrame->nb_samples <= 0)
                  {
                    ffmpeg.av_frame_unref(pFrame);
                  }
                  else
                  {
                    if (pFrame->best_effort_timestamp != ffmpeg.AV_NOPTS_VALUE)
                    {
                      //Some codecs cannot provide timestamps on open - these only provide BET.
                      pFrame->pts = pFrame->best_effort_timestamp;
                    }
                    // Once a non-positive PTS is seen, hasValidPTS stays false.
                    hasValidPTS = hasValidPTS && pFrame->pts > 0;

                    pts = pFrame->pts;

                    // Codec parameters are copied back to the stream once, on the first good
                    // frame.
                    if (needAudioStreamInfo)
                    {
                      Logger.LogDebug("avcodec_parameters_from_context", _control, "ReadFramesFile");
                      ffmpeg.avcodec_parameters_from_context(_audioStream->codecpar, _audioCodecContext);
                      needAudioStreamInfo = false;
                    }
                    // Convert from the native ffmpeg sample rate/channels/sample format to the project standard
                    var convertedSamples = 0;
                    try
                    {
                      // The resampler is created lazily on the first decoded audio frame,
                      // targeting RecordingFormat.
                      if (_swrContext == default)
                      {
                        initSWR(RecordingFormat);
                      }
                      fixed (byte** inData = pFrame->data.ToArray())
                      {
                        // Output is capped at RecordingFormat.SampleRate samples per channel, i.e.
                        // one second of audio per call.
                        convertedSamples = ffmpeg.swr_convert(_swrContext, outBuffer, RecordingFormat.SampleRate, inData, pFrame->nb_samples);
                      }
                    }
                    catch (Exception ex)
                    {
                      Logger.LogException(ex, null);
                      // The break leaves the receive loop; audioErr keeps later audio packets out
                      // of this branch.
                      audioErr = true; break;
                    }

                    //Copy the underlying byte[] - wav is 16 bit so send a byte[] to NAudio.
                    if (convertedSamples > 0)
                    {
                      // Two bytes per 16-bit sample per channel: 1024 stereo samples give 4096
                      // bytes, appended at offset retVal.
                      var numBytes = convertedSamples * 2 * RecordingFormat.Channels;
                      Buffer.BlockCopy(sampleBuffer2, 0, sampleBuffer1, retVal, numBytes);
                      retVal += numBytes;
                    }
                    ffmpeg.av_frame_unref(pFrame);
                    if (_abort || Statics.ShuttingDown)
                    {
                      break;
                    }
                  }
                }
              }
              // Each packet's audio is copied into a new array sized exactly to the bytes
              // produced.
              if (retVal > 0)
              {
                var ret = new byte[retVal];
                Buffer.BlockCopy(sampleBuffer1, 0, ret, 0, retVal);

                // Read pre-amp levels;
                if (IsAudioOnly)
                {
                  var bwp = _bwpsamples;
                  if (bwp != null)
                  {
                    bwp.AddSamples(ret, 0, ret.Length);
                    _aggregator.Read(_sampbuff, 0, ret.Length / 2);
                  }
                }

                // At speeds other than 1, audio is resampled to SampleRate / PlaySpeed, e.g. 44100
                // at 2× becomes 22050 Hz, halving the bytes. The event still reports
                // RecordingFormat, so the shorter buffer plays faster.
                if (PlaySpeed != 1)
                {
                  if (_converter == null || (PlaySpeed != _lastPlaySpeed))
                  {
                    var newFormat = new WaveFormat(Convert.ToInt32(RecordingFormat.SampleRate / PlaySpeed), RecordingFormat.Channels); ;
                    _converter = new WaveFormatConverter(RecordingFormat, newFormat, null);
                    _lastPlaySpeed = PlaySpeed;
                  }
                  ret = _converter.Process(ret, retVal);

                  retVal = ret.Length;
                  ad.Invoke(this, new DataAvailableEventArgs(ret, retVal, RecordingFormat));
                }
                else
                {
                  ad.Invoke(this, new DataAvailableEventArgs(ret, retVal, RecordingFormat));
                }
              }
            }
          }


          // video slice begins
          if (nf != default && _videoStream != default && pPacket->stream_index == _videoStream->index && ffmpeg.avcodec_send_packet(_videoCodecContext, pPacket) == 0)
          {
            while (true)
            {
              error = ffmpeg.avcodec_receive_frame(_videoCodecContext, tFrame);
              if (Math.Abs(error) == ffmpeg.EAGAIN)
              {
                break;
              }
              if (error < 0)
              {
                break;
              }

              if (tFrame->best_effort_timestamp != ffmpeg.AV_NOPTS_VALUE)
              {
                //Some codecs cannot provide timestamps on open - these only provide BET. It must come in base time.
                tFrame->pts = tFrame->best_effort_timestamp;
              }
              hasValidPTS = hasValidPTS && tFrame->pts >= 0; // Only mark as invalid if PTS is actually invalid, and not just zero.
              pts = tFrame->pts;

              if (needVideoStreamInfo)
              {
                ffmpeg.avcodec_parameters_from_context(_videoStream->codecpar, _videoCodecContext);
                needVideoStreamInfo = false;
              }
              // fill to yuv420 picture buffer

              tFrame = GetFrame(tFrame, out srcFmt);

              // Frames that ShouldEmitFrame rejects or that carry decode errors or the corrupt
              // flag are dropped without disturbing pacing.
              if (!ShouldEmitFrame() || tFrame->decode_error_flags > 0 || (tFrame->flags & ffmpeg.AV_FRAME_FLAG_CORRUPT) == ffmpeg.AV_FRAME_FLAG_CORRUPT)
              {
                ffmpeg.av_frame_unref(tFrame);
                continue;
              }

              // The conversion context and output size are set up from the first usable frame. An
              // ApplicationException here turns GPU use off globally and is rethrown, ending
              // playback with SourceError. Pacing restarts from this frame.
              if (!_sizeInited)
              {
                try
                {
                  InitSize(srcFmt, System.Drawing.Size.Empty, 1, tFrame); 
                }
                catch (ApplicationException)
                {
                  Statics.Conf.UseGPU = false;
                  throw;
                }
                sw.Restart();
                _ptsadjust = _ptsBase;
              }


              // When FrameProcessor is busy, the frame is skipped before scaling so decoding keeps
              // pace with the file.
              if (FrameProcessor.IsBusy)
              {
                _lastVideoFrame = DateTime.UtcNow;
                continue;
              }

              // Converts to the output buffer, which the Mat then wraps at _finalSize.
              Throw("SWS_SCALE", ffmpeg.sws_scale(_pConvertContext, tFrame->data, tFrame->linesize, 0, _videoCodecContext->height, dstData, dstLinesize));
              var mat = Processing.CreateMat(_pConvertedFrameBuffer, dstLinesize, _finalSize.Width, _finalSize.Height);
              if (_applyTransformsToPlayback)
              {
                mat.RealSize();
                switch (_spin)
                {
                  case 90:
                    mat = mat.Rotate(Emgu.CV.CvEnum.RotateFlags.Rotate90Clockwise);
                    mat.RealSize();
                    break;
                  case 270:
                    mat = mat.Rotate(Emgu.CV.CvEnum.RotateFlags.Rotate90CounterClockwise);
                    mat.RealSize();
                    break;
                }
                switch (_flipmode)
                {
                  case 1:
                    CvInvoke.Flip(mat, mat, Emgu.CV.CvEnum.FlipType.Horizontal);
                    break;
                  case 2:
                    mat.FlipVertical();
                    break;
                  case 3:
                    CvInvoke.Flip(mat, mat, Emgu.CV.CvEnum.FlipType.Horizontal);
                    mat.FlipVertical();
                    break;
                }
              }
              if (_timestampFrames)
              {
                // The burned-in time is the start time plus the hour offset plus _ptsBase in ms: a
                // 12:00:00 start with _ptsBase 65000 shows 12:01:05.
                mat = TimestampFrame(mat, _timeStart.AddHours(_timestampOffset).AddMilliseconds(_ptsBase));
              }

              // Frames are only shown when no seek is pending. OneShot stops after the first shown
              // frame and reports StoppedByUser.
              if (_seekTarget == -1)
              {
                FrameProcessor.EnqueueFrame(mat, nf, 0, false);
                if (OneShot)
                {
                  _abort = true;
                  _res = ReasonToFinishPlaying.StoppedByUser;
                }
              }
              _frameOffset = 0;
              // While paused, the same frame is re-enqueued every 200 ms so viewers keep an image.
              // The wait ends on play, abort, shutdown, a frame step or a seek.
              while (_paused && !_abort && !Statics.ShuttingDown && _frameOffset == 0 && _seekTarget == -1)
              {
                hadPaused = true;
                Task.Delay(200).Wait();
                FrameProcessor.EnqueueFrame(mat, nf, 0, false);
              }
              // Restarting the stopwatch after a pause keeps the paused time from counting as lag.
              if (hadPaused)
              {
                sw.Restart();
                _ptsadjust = _ptsBase;
                _lastPacket = DateTime.UtcNow;
              }

              ffmpeg.av_frame_unref(tFrame);

              if (_abort || Statics.ShuttingDown)
              {
                break;
              }

              _lastVideoFrame = DateTime.UtcNow;
            }

          }

          // Audio-only files have no frame loop, so pause and OneShot are handled here per packet.
          if (IsAudioOnly)
          {
            if (OneShot)
            {
              _abort = true;
              _res = ReasonToFinishPlaying.StoppedByUser;
            }
            else
            {

              _frameOffset = 0;
              while (_paused && !_abort && !Statics.ShuttingDown && _frameOffset == 0 && _seekTarget == -1)
              {
                hadPaused = true;
                Task.Delay(100).Wait();
              }
              if (hadPaused)
              {
                sw.Restart();
              }
            }
          }

          // Only timing-stream packets with a positive PTS update the clock. The time is converted
          // to ms: with time base 1/90000, pts 180000 gives 2000 ms. It uses pts, which the
          // branches above may have replaced with the last decoded frame's PTS.
          if (pPacket->stream_index == timeIndex)
          {
            if (pPacket->pts > 0 && pPacket->pts < long.MaxValue)
            {
              _lastFrameTimes[0] = _lastFrameTimes[1];
              _lastFrameTimes[1] = _ptsBase;
              _ptsBase = (long)(pts * ((double)vs->time_base.num / vs->time_base.den) * 1000); // we do this in MS

              if (hadPaused)
              {
                _ptsadjust = _ptsBase;
              }
              if (_frameOffset < 0)
              {
                _seekTarget = _lastFrameTimes[0];
              }
              if (_frameOffset > 0)
              {
                _seekTarget = _ptsBase;
              }
              if (_seekTarget > -1)
              {
                // A target earlier than the current position is moved 500 ms earlier. It is then
                // converted to stream units: 10000 ms at time base 1/90000 gives 900000. Flag 1 is
                // AVSEEK_FLAG_BACKWARD.
                var target = _seekTarget < _ptsBase ? _seekTarget - 500 : _seekTarget; //the correct frame is always before, since you get a separate I frame to start the group, and most requests will be later in GOP
                var seekPosition = Convert.ToDouble(Math.Max(0, target)) / 1000 * (vs->time_base.den / (double)vs->time_base.num);

                Log("SEEK_FILE", ffmpeg.avformat_seek_file(_formatContext, timeIndex, long.MinValue, (long)seekPosition, long.MaxValue, 1)); 
                // Flushing both decoders drops frames buffered from before the seek.
                if (_videoStream != default)
                {
                  ffmpeg.avcodec_flush_buffers(_videoCodecContext);
                }
                if (_audioStream != default)
                {
                  ffmpeg.avcodec_flush_buffers(_audioCodecContext);
                }
                // Decodes forward from the keyframe until the target time. Afterwards the pacing
                // restarts and the pending seek is cleared so frames are enqueued again.
                CatchUp(_videoStream != default ? _videoStream : _audioStream, _seekTarget);

                if (_abort)
                {
                  break;
                }
                sw.Restart();
                _ptsadjust = _ptsBase;
                _seekTarget = -1;
              }

              //adjust how long we wait before decoding next frame
              lastTime = sw.ElapsedMilliseconds;
              // Wait time is the media time since the last reset, scaled by speed, minus elapsed
              // real time. Example: _ptsBase 5040, _ptsadjust 5000, speed 1, elapsed 10 gives 30
              // ms; at speed 2 it gives 10 ms.
              var br = Math.Max(0, (_ptsBase - _ptsadjust) / PlaySpeed - lastTime);

              // Waits apply only once video size is set up or the file is audio-only. Waits of
              // 1500–10000 ms are not slept but move _ptsadjust forward instead. Longer ones are
              // ignored.
              if (IsAudioOnly || _sizeInited)
              {
                if (br > 0 && br < 1500)
                {
                  //Legit wait time (not seeking)
                  _clock?.WaitOne((int)br);
                }
                else if (br > 0 && br < 10000)
                {
                  //Shit's slow
                  _ptsadjust += br;
                }
              }

              // A speed change resets pacing from the current position and discards the audio
              // converter so it is rebuilt at the new rate.
              if (PlaySpeed != _speed)
              {
                _speed = PlaySpeed;
                sw.Restart();
                _ptsadjust = _ptsBase;
                _converter?.Close();
                _converter = null;
              }

              // Reports the position in ms.
              TimeUpdate?.Invoke(this, new TimeUpdateEventArgs((int)_ptsBase));
            }
          }

          ffmpeg.av_packet_unref(pPacket);
          // OneShot playback is also capped at about 3 seconds of stopwatch time.
          if (OneShot && sw.ElapsedMilliseconds > 3000)
          {
            _abort = true;
            _res = ReasonToFinishPlaying.StoppedByUser;
          }
        } while (!_abort && !Statics.ShuttingDown);
      }
      catch (AccessViolationException ex)
      {
        Logger.LogException(ex, null);
        _res = ReasonToFinishPlaying.SourceError;
        Logger.LogMessage("Turning off GPU for playback", null, "ReadFramesFile");
        Statics.Conf.UseGPU = false;
      }
      catch (Exception ex)
      {
        Logger.LogException(ex, null);
        _res = ReasonToFinishPlaying.SourceError;
      }

      // Cleanup runs after any exit from the loop, including exceptions. The empty
      // NewFrameEventArgs signals end of video to listeners before the finish events.
      ffmpeg.av_frame_free(&pFrame);
      ffmpeg.av_frame_free(&tFrame);
      ffmpeg.av_packet_free(&pPacket);
      NewFrame?.Invoke(AgentControl, new NewFrameEventArgs());
      PlayingFinished?.Invoke(this, new PlayingFinishedEventArgs(_res));
      AudioFinished?.Invoke(this, new PlayingFinishedEventArgs(_res));
      if (_disposeOnExit)
      {
        Dispose();
      }
      _running = false;
    }


    /// <summary>
    /// Returns the image unchanged when there is no camera or timestamps are not configured;
    /// otherwise it draws onto and returns the same image. The opacity setting is scaled by 10
    /// before blending.
    /// </summary>
    public Mat TimestampFrame(Mat image, DateTime dt)
    {
      var settings = _camera?.CameraObject;

      if (settings == null)
      {
        return image;
      }

      if (settings.settings.timestamplocation != 0 && !string.IsNullOrEmpty(settings.settings.timestampformatter))
      {
        var timestr = _camera.FormatTimestamp(image.Size, _framerate, dt, false);

        var timepic = image.TimestampYUV(timestr, _camera.CameraObject, out var mask, false);
        if (timepic != null)
        {
          var tpoint = Drawing.GetOverlayLocation(image.RealSize(), timepic.RealSize(), (Enums.OverlayLocation)_camera.CameraObject.settings.timestamplocation);
          YuvResizer.ResizeInto(timepic, image, new Rectangle(tpoint, timepic.RealSize()), mask, false, _camera.CameraObject.settings.timestampopacity * 10);
        }
      }
      return image;
    }


    /// <summary>
    /// Reads packets after a seek, keeping only those of seekStream; others, including audio for
    /// the skipped span, are discarded. When the decoder returns EAGAIN on send, it drains decoded
    /// frames and resends the same packet. It stops on a read or send error, at end of file, or
    /// once ProcessDecodedFrames reports the target reached.
    /// </summary>
    private unsafe void CatchUp(AVStream* seekStream, double seekTarget)
    {
      // Catch up - read frames until we get the last frame
      double t = _lastFrameTimes[0];
      var decCtx = _videoCodecContext != default ? _videoCodecContext : _audioCodecContext; //decoder to use
      var pPacket = ffmpeg.av_packet_alloc();
      if (pPacket == null)
      {
        Logger.LogError("Failed to allocate packet.");
        return;
      }
      while (!_abort && !Statics.ShuttingDown)
      {
        var ret = ffmpeg.av_read_frame(_formatContext, pPacket);
        if (ret < 0)
        {
          Logger.LogError($"Error catchup seeking: {ret}");
          break;
        }

        if (pPacket->stream_index != seekStream->index)
        {
          ffmpeg.av_packet_unref(pPacket);
          continue;
        }

        while (true)
        {
          if ((ret = ffmpeg.avcodec_send_packet(decCtx, pPacket)) == ffmpeg.AVERROR(ffmpeg.EAGAIN))
          {
            ProcessDecodedFrames(decCtx, seekStream, ref t, seekTarget);
            continue;
          }
          break;
        }

        ffmpeg.av_packet_unref(pPacket);

        if (ret < 0)
        {
          Logger.LogError($"Error catchup sending: {ret}");
          break;
        }

        if (!ProcessDecodedFrames(decCtx, seekStream, ref t, seekTarget))
        {
          break;
        }
      }

      ffmpeg.av_packet_unref(pPacket);
      ffmpeg.av_packet_free(&pPacket);
    }

    /// <summary>
    /// Drains every frame the decoder has ready. Each PTS is converted to ms, shifted into
    /// _lastFrameTimes and written to both _ptsBase and _ptsadjust. Returns false once a frame
    /// reaches seekTarget or allocation fails, and true when the decoder needs more input or
    /// reports an error. The frame that reaches the target is consumed here, so display resumes
    /// with the next decoded frame.
    /// </summary>
    private unsafe bool ProcessDecodedFrames(AVCodecContext* ctx, AVStream* seekStream, ref double t, double seekTarget)
    {
      var frame = ffmpeg.av_frame_alloc();
      if (frame == null)
      {
        Logger.LogError("Failed to allocate frame.");
        return false;
      }

      while (true)
      {
        var error = ffmpeg.avcodec_receive_frame(ctx, frame);
        if (Math.Abs(error) == ffmpeg.EAGAIN)
        {
          break;
        }

        if (error < 0)
        {
          Logger.LogDebug("Error decoding: " + error.ToString(), null, "ProcessDecodedFrames");
          break;
        }

        var pts = frame->best_effort_timestamp == ffmpeg.AV_NOPTS_VALUE ? frame->pts : frame->best_effort_timestamp;
        if (pts != ffmpeg.AV_NOPTS_VALUE)
        {
          _lastFrameTimes[0] = _lastFrameTimes[1];
          _lastFrameTimes[1] = t;
          t = (long)(pts * ((double)seekStream->time_base.num / seekStream->time_base.den) * 1000);
          _ptsBase = _ptsadjust = t;
          if (t >= seekTarget)
          {
            ffmpeg.av_frame_free(&frame);
            return false;
          }
        }

        ffmpeg.av_frame_unref(frame);
      }
      ffmpeg.av_frame_free(&frame);
      return true;
    }
    /// <summary>
    /// Checked again under _lock so concurrent calls dispose only once. Handlers are unhooked and
    /// events cleared so no callbacks arrive afterwards. ExitEvent is set before closing to release
    /// any waiter. base.Dispose runs outside the lock.
    /// </summary>
    public override void Dispose()
    {
      if (_disposed)
        return;
      lock (_lock)
      {
        if (_disposed)
          return;
        if (_aggregator != null)
        {
          _sampleChannel.PreVolumeMeter -= SampleChannelPreVolumeMeter;
          _aggregator.FftCalculated -= AggregatorFftCalculated;
        }
        try
        {
          _converter?.Close();
          _converter = null;
        }catch (Exception excep)
        {
          Logger.LogException(excep, null);
        }
        if (ExitEvent != null)
        {
          ExitEvent.Set();
          ExitEvent.Close();
          ExitEvent = null;
        }
        NewFrame = null;
        PlayingFinished = null;
        TimeUpdate = null;
        AudioAvailable = null;
        AudioFinished = null;
        _disposed = true;

      }
      base.Dispose();
    }

    /// <summary>
    /// Does nothing when not running. Otherwise the loop exits at its next check and reports
    /// Restart.
    /// </summary>
    public void Restart()
    {
      if (!IsRunning)
        return;

      _res = ReasonToFinishPlaying.Restart;
      _abort = true;
    }
    /// <summary>
    /// When playback is not running, the loop will not raise the finish events, so they are raised
    /// here with the given reason.
    /// </summary>
    public void Stop(ReasonToFinishPlaying res)
    {
      _res = res;
      _abort = true;

      if (!IsRunning)
      {

        PlayingFinished?.Invoke(this, new PlayingFinishedEventArgs(_res));
        AudioFinished?.Invoke(this, new PlayingFinishedEventArgs(_res));
      }

    }
  }
}
