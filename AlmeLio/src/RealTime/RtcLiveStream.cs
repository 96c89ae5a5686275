/*
 * Two Compositor subclasses that differ only in where the composited output goes.
 * GenericLiveStream raises events carrying each frame and each audio block, converting audio to
 * Statics.OutFormat first and reusing one event-args object per kind, so handlers run
 * synchronously and must finish before the next call. RtcLiveStream skips the events and writes
 * frames and audio straight to the session's WebRTC connection. Both call Start in their
 * constructors, so composition begins as soon as the object exists.
 */
using System.Drawing;
using AlmeLio.Compositors;
using AlmeLio.Server.WebRTC;
using AlmeLio.Utilities;
using AlmeLio.YUVTools;
using Emgu.CV;
using Emgu.CV.Structure;
using NAudio.Wave;

namespace AlmeLio.RealTime;

public class GenericLiveStream : Compositor, IAsyncDisposable
{
   public event Sources.NewFrameEventHandler? NewFrameHandler;
   public event Sources.Audio.DataAvailableEventHandler? NewAudioHandler;
   /// <summary>
   /// Reused for every frame and audio block instead of being allocated per call; handlers must not
   /// keep the args beyond their own call.
   /// </summary>
   private Sources.NewFrameEventArgs _newFrameEventArgs = new();
   private Sources.Audio.DataAvailableEventArgs _dataAvailableEventArgs = new();

   public GenericLiveStream(Size streamSize, string jsonConfig,
      Bgr backColor, bool fillSpace,
      Objects.IAgentControl? main, bool allAudio) : base(streamSize, jsonConfig, backColor, fillSpace, allAudio)
   {
      Start();
      SetMainObject(main, -1);
   }

   internal override void OnAudioAvailable(ReadOnlySpan<byte> data, WaveFormat wf)
   {
      // With no subscriber, the resampling step is skipped.
      if (NewAudioHandler == null)
         return;

      var convertedData = data;

      // Audio goes through the converter only if the sample rate or channel count differs from
      // OutFormat; matching input passes through unchanged.
      if (wf.SampleRate != Statics.OutFormat.SampleRate
          || wf.Channels != Statics.OutFormat.Channels)
      {
         var converter = Resampler.GetConverter(wf);
         var converted = converter.Process(data);

         convertedData = new ReadOnlySpan<byte>(converter.OutputBuffer, 0, converted);
         // Relabels the block as OutFormat so the handler reads the converted bytes with their new
         // format.
         wf = Statics.OutFormat;
      }

      if (!convertedData.IsEmpty)
      {  // set the data
         _dataAvailableEventArgs.SetData(convertedData, wf);
         // Wait for the event handler to finish before rotating the buffer, otherwise we could be mangling the send.
         NewAudioHandler.Invoke(null, _dataAvailableEventArgs);
      }
   }

   internal override void OnNewFrame(Mat frame, bool keyFrame)
   {  // set the data
      _newFrameEventArgs.SetData(frame);
      // Wait for the event handler to finish before rotating the buffer, otherwise we could be mangling the composite.
      NewFrameHandler?.Invoke(null, _newFrameEventArgs);
   }

   public override async ValueTask DisposeAsync()
   {
      // A second DisposeAsync returns here, so StopControls and the base dispose run only once.
      if (_isDisposed) return; // already disposed

      _isDisposed = true;

      StopControls();

      await base.DisposeAsync();

      GC.SuppressFinalize(this);
   }
}

public class RtcLiveStream : Compositor
{
   public RtcLiveStream(RTCSession session, Size streamSize, string jsonConfig,
      Bgr backColor, bool fillSpace, bool allAudio) : base(session, streamSize, jsonConfig, backColor, fillSpace,
      allAudio)
   {
      Session = session;
      Start();
   }

   public RtcLiveStream(RTCSession session, Size streamSize, List<Objects.IAgentControl> ctrls,
      Bgr backColor, bool allAudio) : base(session, streamSize, ctrls, backColor, allAudio)
   {
      Session = session;
      Start();
   }

   /// <summary>
   /// This stream skips idle frames, which the base Compositor checks.
   /// </summary>
   internal override bool SkipIdleFrames => true;

   internal override void OnAudioAvailable(ReadOnlySpan<byte> data, WaveFormat wf)
   {
      // Without a resampler or a live connection, the audio is dropped before any conversion.
      if (Resampler == null || Session?.Connection == null) return;

      var convertedData = data;

      if (wf.SampleRate != Statics.OutFormat.SampleRate
          || wf.Channels != Statics.OutFormat.Channels)
      {
         var converter = Resampler.GetConverter(wf);
         var converted = converter.Process(convertedData);

         convertedData = new ReadOnlySpan<byte>(converter.OutputBuffer, 0, converted);
      }

      if (!convertedData.IsEmpty)
         Session?.Connection?.AddAudioSamples(convertedData);
   }

   internal override void OnNewFrame(Mat frame, bool keyFrame)
   {  // Only push to the RTC connection directly!
      // Catching here logs a failed push, so the exception never reaches the base Compositor that
      // called OnNewFrame.
      try
      {
         Session?.Connection?.PushFrame(frame.DataPointer,
            Processing.RealSize(frame),
            frame.Step,
            Statics.Conf.ExactColor,
            Statics.AgentPixelFormat,
            keyFrame);
      }
      catch (Exception e)
      {
         Logger.LogException(e, null);
      }
   }
}
