using AlmeLio.Objects;
using AlmeLio.Sources.Audio;
using FFmpeg.AutoGen;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Threading;

namespace AlmeLio.RealTime
{
  public partial class FFmpegFilePlayer
  {
    /// <summary>
    /// Opens the file's streams, prepares audio output (with the level and spectrum meters for
    /// audio-only files) and the camera's playback transforms, then starts the read loop.
    /// </summary>
    internal override unsafe void SetupFormat()
    {
      base.SetupFormat();

      _videoStreamIndex = _videoStream != null ? _videoStream->index : -1;
      _audioStreamIndex = _audioStream != null ? _audioStream->index : -1;
      IsAudioOnly = _videoStream == null;
      DurationSeconds = _formatContext->duration > 0 ? _formatContext->duration / ffmpeg.AV_TIME_BASE : 0;
      if (_videoStream != null && _videoStream->avg_frame_rate.den > 0)
        _framerate = ffmpeg.av_q2d(_videoStream->avg_frame_rate);

      if (_audioCodecContext != null)
      {
        RecordingFormat = new WaveFormat(_audioCodecContext->sample_rate, 16, Math.Min(2, _audioCodecContext->ch_layout.nb_channels));
        if (IsAudioOnly)
        {
          _bwpsamples = new BufferedWaveProvider(RecordingFormat) { DiscardOnBufferOverflow = true, ReadFully = false };
          _sampleChannel = new SampleChannel(_bwpsamples);
          _sampleChannel.PreVolumeMeter += SampleChannelPreVolumeMeter;
          _aggregator = new SampleAggregator(_sampleChannel, 1024) { PerformFFT = true };
          _aggregator.FftCalculated += AggregatorFftCalculated;
          _sampbuff = new float[RecordingFormat.AverageBytesPerSecond / 2];
        }
      }

      if (_camera != null && _applyTransformsToPlayback)
      {
        _flipmode = _camera.CameraObject.flipmode;
        _spin = _camera.CameraObject.spin;
      }
      if (_camera != null)
        _timestampOffset = Convert.ToDouble(_camera.CameraObject.settings.timestampoffset);

      _running = true;
      _thread = new Thread(ReadFramesFile) { IsBackground = true, Name = "FFmpegFilePlayer" };
      _thread.Start();
    }
  }
}
