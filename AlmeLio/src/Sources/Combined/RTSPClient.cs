/*
 * Pulls audio and video from an RTSP camera and manages the FFmpeg decoders used to decode them.
 * Start launches Run on a background task; Run connects with RtspClientSharp over TCP or UDP,
 * routes each received frame to RtspClient_FrameReceived, and blocks until receiving ends. Run
 * then frees the codec and scaler contexts and raises both finished events with the reason stored
 * in _res. Stop and Restart only set that reason and cancel the shared CancellationTokenSource.
 * InitAudio and InitVideo choose a decoder from the raw frame's type.
 */
using AlmeLio.Objects;
using AlmeLio.RealTime;
using AlmeLio.Sources.Audio;
using AlmeLio.Sources.Video;
using AlmeLio.Utilities;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Util;
using FFmpeg.AutoGen;
using RtspClientSharp;
using RtspClientSharp.RawFrames;
using RtspClientSharp.RawFrames.Audio;
using RtspClientSharp.RawFrames.Video;
using RtspClientSharp.Rtsp;
using System;
using System.Buffers;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using RtspClient = RtspClientSharp.RtspClient;

namespace AlmeLio.Sources.Combined
{
	public partial class RTSPClient : VideoBase, IVideoSource, ISource, IDisposable, IAudioSource
	{
		public event DataAvailableEventHandler AudioAvailable;
		public event AudioFinishedEventHandler AudioFinished;

		public event Statics.ErrorHandler? ErrorHandler;
		public event NewFrameEventHandler NewFrame;

		public event SourceFinishedEventHandler? PlayingFinished;

		public string Source => "RTSP Client";
		public NAudio.Wave.WaveFormat RecordingFormat => Statics.OutFormat;

		public bool IsRunning => _running;

		/// <summary>
		/// The receive timeout for RTP data. It is derived in the constructor.
		/// </summary>
		private readonly int _timeoutMilliSeconds;
		private readonly int _connectMilliSeconds;

		private CancellationTokenSource cancellationTokenSource;

		private readonly Objects.Camera _source;

		byte[] _extraVideoData = Array.Empty<byte>();
		byte[] _extraAudioData = Array.Empty<byte>();

		private byte[] _ffmpegBuffer;
		private byte[] _ourBuffer;

		private Mat? _reusableBuffer;

		unsafe AVCodec* VideoCodec = null;
		unsafe AVCodec* AudioCodec = null;

		public unsafe RTSPClient(Objects.Camera source) : base(source,
			"RTSP Client: " + source.ObjectName)
		{
			
			// Both timeouts come from the same configured value but are passed different bounds:
			// 1000–45000 ms for receiving and 5000–25000 ms for connecting.
			_timeoutMilliSeconds =
				FFmpegBase.ClampTimeout(source.CameraObject.settings.timeout, 1000, 45000);
			_connectMilliSeconds = FFmpegBase.ClampTimeout(source.CameraObject.settings.timeout, 5000, 25000);

			_ignoreAudio = source.CameraObject.settings.ignoreaudio;
			// DeviceLost is the default reason, so a session that ends without Stop or Restart is
			// reported as a lost device.
			_res = ReasonToFinishPlaying.DeviceLost;

			_source = source;
		}

		/// <summary>
		/// Only sets the reason and cancels. Run sees the cancellation, ends the session and
		/// reports Restart. If nothing is running, the token source is null and Start later resets
		/// the reason anyway.
		/// </summary>
		public void Restart()
		{
			_res = ReasonToFinishPlaying.Restart;
			cancellationTokenSource?.Cancel();
		}

		public void Start()
		{
			// This is double-checked locking. The unlocked check is a fast exit, and the check
			// under _lock stops two callers from both launching Run.
			if (IsRunning)
				return;
			using (_lock.EnterScope()) //should prevent starting one more RTSPClient 
			{
				if (IsRunning)
					return;
				_running = true;
				_res = ReasonToFinishPlaying.DeviceLost;
				cancellationTokenSource = new CancellationTokenSource();
				// Run executes on the thread pool, so Start returns at once. _running stays true
				// until Run finishes.
				Task.Run(Run).ConfigureAwait(false);
			}
		}

		unsafe void Run()
		{
			try
			{
				var source = new Uri(_source.CameraObject.settings.substream);
				var credentials = new NetworkCredential(_source.CameraObject.settings.login,
					_source.CameraObject.settings.password);

				CancellationToken token = cancellationTokenSource.Token;

				// TCP is the default transport. It is replaced by UDP only when prefer_tcp is
				// false.
				var connectionParameters = new ConnectionParameters(source, credentials)
				{
					ConnectTimeout = TimeSpan.FromMilliseconds(_connectMilliSeconds),
					RtpTransport = RtpTransportProtocol.TCP
				};

				if (!_source.CameraObject.settings.prefer_tcp)
				{
					connectionParameters.RtpTransport = RtpTransportProtocol.UDP;
				}

				connectionParameters.ReceiveTimeout = TimeSpan.FromMilliseconds(_timeoutMilliSeconds);
				connectionParameters.CancelTimeout = TimeSpan.FromSeconds(1);


				using (var rtspClient = new RtspClient(connectionParameters))
				{
					rtspClient.FrameReceived += RtspClient_FrameReceived;

					try
					{
						// Wait blocks this pool thread for the whole session. It wraps failures,
						// including cancellation, in AggregateException, so they land in the catch
						// below rather than the OperationCanceledException handler.
						rtspClient.ConnectAsync(token).Wait();
						rtspClient.ReceiveAsync(token).Wait();
					}
					catch (Exception ex)
					{
						// A cancelled session is an expected stop, so only failures that happen
						// without cancellation are logged as exceptions.
						if (!cancellationTokenSource.IsCancellationRequested)
						{
							Logger.LogException(ex);
						}

						Logger.LogMessage("Stopped");
					}

					// The handler is detached before the decoder contexts below are freed, so no
					// further frames reach them.
					rtspClient.FrameReceived -= RtspClient_FrameReceived;

					
					if (_videoCodecContext != null)
					{
						// avcodec_free_context needs the address of a pointer. A local copy gives
						// it one, and the field is then cleared by hand.
						AVCodecContext* codecContextCopy = _videoCodecContext;
						ffmpeg.avcodec_free_context(&codecContextCopy);
						_videoCodecContext = null;
					}


					if (_audioCodecContext != null)
					{
						AVCodecContext* codecContextCopy = _audioCodecContext;
						ffmpeg.avcodec_free_context(&codecContextCopy);
						_audioCodecContext = null;
					}


					if (_pConvertContext != null)
					{
						ffmpeg.sws_freeContext(_pConvertContext);
						_pConvertContext = null;
					}
					rtspClient.Dispose();

					_reusableBuffer?.Dispose();
					_reusableBuffer = null;
				}
			}
			catch (OperationCanceledException)
			{
				Logger.LogMessage("Connection Cancelled");
			}
			catch (Exception ex)
			{
				Logger.LogException(ex);
				ErrorHandler?.Invoke(ex.Message);
				_res = ReasonToFinishPlaying.DeviceLost;
			}


			// Listeners receive StoppedByUser (or the reason passed to Stop), Restart, or
			// DeviceLost.
			PlayingFinished?.Invoke(this,
				new PlayingFinishedEventArgs(_res));
			AudioFinished?.Invoke(this,
				new PlayingFinishedEventArgs(_res));
			
			// _running is cleared only after the events fire, so a Start called from a handler
			// returns without doing anything.
			_running = false;
			cancellationTokenSource.Dispose();
			cancellationTokenSource = null;
			
			_reusableBuffer?.Dispose();
			_reusableBuffer = null;
		}

		/// <summary>
		/// Maps the RtspClientSharp audio frame class to an FFmpeg decoder. Any other frame type
		/// throws.
		/// </summary>
		static unsafe AVCodec* DetectAudioCodecId(RawFrame frame)
		{
			if (frame is RawAACFrame)
				return ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_AAC);

			if (frame is RawG711AFrame)
				return ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_PCM_ALAW);

			if (frame is RawG711UFrame)
				return ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_PCM_MULAW);

			if (frame is RawG726Frame)
				return ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_ADPCM_G726);

			throw new ArgumentOutOfRangeException("frame");
		}

		static unsafe AVCodec* DetectVideoCodecId(RawFrame frame)
		{
			if (frame is RawJpegFrame)
			{
				return ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_MJPEG);
			}

			if (frame is RawH264Frame)
				return ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_H264);

			throw new ArgumentOutOfRangeException("frame");
		}

		private unsafe void InitAudio(RawFrame frame)
		{
			AudioCodec = DetectAudioCodecId(frame);

			// Stays 0 unless the frame is G.726, whose frames carry their own bit depth.
			int bitsPerCodedSample = 0;

			if (frame is RawG726Frame g726Frame)
				bitsPerCodedSample = g726Frame.BitsPerCodedSample;

			_audioCodecContext = ffmpeg.avcodec_alloc_context3(AudioCodec);
			// G.711 (pcma, pcmu) is 8000 Hz mono
			var codecId = (*AudioCodec).id;
			if (codecId == AVCodecID.AV_CODEC_ID_PCM_ALAW ||
			    codecId == AVCodecID.AV_CODEC_ID_PCM_MULAW)
			{
				(*_audioCodecContext).sample_rate = 8000;
				(*_audioCodecContext).ch_layout.nb_channels = 1;
			}
			(*_audioCodecContext).bits_per_coded_sample = bitsPerCodedSample;

			// open codec
			if (ffmpeg.avcodec_open2(_audioCodecContext, AudioCodec, null) < 0)
				throw new Exception("Failed opening audio codec");
		}

		/// <summary>
		/// No stream parameters are set. The decoder reads them from the H.264 or MJPEG data
		/// itself.
		/// </summary>
		private unsafe void InitVideo(RawFrame frame)
		{
			VideoCodec = DetectVideoCodecId(frame);

			_videoCodecContext = ffmpeg.avcodec_alloc_context3(VideoCodec);

			// open codec
			if (ffmpeg.avcodec_open2(_videoCodecContext, VideoCodec, null) < 0)
				throw new Exception("Failed opening video codec");
		}

		/// <summary>
		/// The reason defaults to StoppedByUser. When not running, the null token source makes this
		/// only update _res, which the next Start overwrites.
		/// </summary>
		public void Stop(ReasonToFinishPlaying res = ReasonToFinishPlaying.StoppedByUser)
		{
			_res = res;
			cancellationTokenSource?.Cancel();
		}

		/// <summary>
		/// Intentionally empty. Frames are pushed as they arrive rather than polled.
		/// </summary>
		public void Tick()
		{

			

		}
	}
}
