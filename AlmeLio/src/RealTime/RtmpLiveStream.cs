/*
 * Compositor that sends its rendered video, and optionally mixed audio, to an RTMP server as FLV
 * through MediaWriter, and reconnects with growing delays after failures. OnNewFrame and
 * OnAudioAvailable copy incoming data into pooled buffers and put it on two bounded queues, but
 * only while a connection is live. Start runs Stream on a background task. That loop opens a
 * writer, seeds one still image, then drains video before audio and pads audio gaps with silence
 * until it is cancelled, the maximum duration passes, or a write throws. Each connection ends by
 * clearing both queues and closing the writer, and StopAsync cancels the loop and awaits it.
 */
using System.Collections.Concurrent;
using Emgu.CV;
using FFmpeg.AutoGen;
using NAudio.Wave;
using Logger = AlmeLio.Utilities.Logger;

namespace AlmeLio.RealTime;

public class RtmpLiveStream : Compositors.Compositor
{
    /// <summary>
    /// Passed to MediaWriter as SourceFormat: 8000 Hz, 16-bit, mono.
    /// </summary>
    private static WaveFormat OutFormat = new(8000, 16, 1);
    
    // Reconnect backoff in seconds, indexed by failed attempts; holds at the last value.
    private static readonly int[] ReconnectDelays = [5, 10, 30, 60, 90, 120, 150, 180];
    /// <summary>
    /// Integer division, so on a 10 MHz Stopwatch this is 10,000 and SilenceDurationTicks is
    /// 1,000,000.
    /// </summary>
    private static readonly long TicksPerMillisecond = System.Diagnostics.Stopwatch.Frequency / 1000;
    private static long SilenceDurationTicks = 100 * TicksPerMillisecond; // 100ms
    
    public bool Streaming { get; private set; }
    private readonly Statics.Resolution _resolution;
    /// <summary>
    /// Set when a connection attempt throws; cleared once a writer opens.
    /// </summary>
    public bool Failed;
    /// <summary>
    /// True from Start until the Stream task begins running.
    /// </summary>
    public bool Starting;
    /// <summary>
    /// Assigned by RTMPLiveStreamManager and used to look streams up and in log messages.
    /// </summary>
    public string Ident;
    public Objects.IAgentControl ctrl;
    private ConfigurationData.configurationRTMPServer _cfg;
    private Task _streamer;
    private CancellationTokenSource _cancellationTokenSource;
    private MediaWriter _mediaWriter;
    private readonly int _crf;
    /// <summary>
    /// Sized in Start and written repeatedly as padding audio.
    /// </summary>
    private byte[] silence;
    private ConcurrentQueue<DataPacket> AudioQueue = new();
    private ConcurrentQueue<DataPacket> VideoQueue = new();

    // Bounded backlog — if the RTMP server/network stalls, keep near-live by dropping the oldest
    // packets instead of growing until OutOfMemory.
    private const int MAX_VIDEO_QUEUE = 64;
    private const int MAX_AUDIO_QUEUE = 50;
    /// <summary>
    /// Shared by both queues: drops are summed and reported at most once every 5 seconds.
    /// </summary>
    private long _queueDropLogTicks;
    private int _queueDropCount;

    // Gate on whether a live output is connected; cleared on disconnect/shutdown so the renderer
    // and audio mixer stop feeding into queues nobody dequeues.
    private volatile bool _connected;

    /// <summary>
    /// Clamps the frame rate to at least 1, records the active source on the config as
    /// "typeID,objectID" and saves the configuration.
    /// </summary>
    public RtmpLiveStream(Statics.Resolution r, Objects.IAgentControl c, ConfigurationData.configurationRTMPServer cfg) : base(null,r.Size,[c],Statics.DefaultBackground, cfg.Audio && cfg.AllAudio)
    {
        cfg.ActiveConfig = c.ObjectTypeID + "," + c.ObjectID;
        _resolution = r;
        _crf = Statics.RTMPQuality(cfg.Quality);
        Framerate = Math.Max(1, cfg.Framerate);
        ctrl = c;
        _cfg = cfg;
        SelectFirst();
        Statics.SaveConfig();
    }
    /// <summary>
    /// Same as the other constructor, but for a layout given as JSON; ctrl stays null, which the
    /// manager reports as a "View".
    /// </summary>
    public RtmpLiveStream(Statics.Resolution r, string jsonConfig, ConfigurationData.configurationRTMPServer cfg) : base(null,r.Size,jsonConfig,Statics.DefaultBackground,false, cfg.Audio && cfg.AllAudio)
    {
        cfg.ActiveConfig = jsonConfig;
        _resolution = r;
        Framerate = Math.Max(1, cfg.Framerate);
        _crf = Statics.RTMPQuality(cfg.Quality);
        _cfg = cfg;
        ctrl = null;
        SelectFirst();
        Statics.SaveConfig();
    }

    /// <summary>
    /// Returns false when the previous streamer task is still running. Otherwise it starts a new
    /// loop with a fresh token and starts the compositor.
    /// </summary>
    public bool Start()
    {
        // 0.1 s times sample rate times 2 bytes per 16-bit sample, for example 1600 bytes at 8000
        // Hz.
        var duration = (int)(0.1 * Statics.OutFormat.SampleRate * 2);
        silence = new byte[duration]; // 100ms of silence, 16 bit

        if (Utilities.Helper.TaskRunning(_streamer))
            return false; 
        _cancellationTokenSource = new CancellationTokenSource();
        _streamer = Task.Run(() => Stream(_cancellationTokenSource.Token));
        Starting = true;
        base.Start(); //compositor
        return true;
    }
    /// <summary>
    /// Cancels the token and waits for the loop to exit. Disposing and nulling the token source
    /// also makes OnNewFrame return early afterwards.
    /// </summary>
    public async Task StopAsync()
    {
        if (_cancellationTokenSource != null && !_cancellationTokenSource.IsCancellationRequested)
        {
            _cancellationTokenSource.Cancel();
        }

        if (_streamer != null)
        {
            try { await _streamer; }
            catch (OperationCanceledException) { }
        }

        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = null;

        Statics.SaveConfig();
    }

    private async Task Stream(CancellationToken cancellationToken)
    {
        Streaming = true;
        Starting = false;
        try
        {
            // Adds a slash between the base URL and the stream key only when the URL doesn't
            // already end with one.
            var URL = _cfg.URL;
            if (!string.IsNullOrEmpty(_cfg.StreamKey))
            {
                if (!URL.EndsWith("/"))
                    URL += "/";
                URL += _cfg.StreamKey;
            }

            // Mask stream key in logs (show only server base)
            string maskedUrl = _cfg.URL ?? "";
            if (!string.IsNullOrEmpty(_cfg.StreamKey))
            {
                maskedUrl = maskedUrl.TrimEnd('/') + "/***";
            }
            else
            {
                // Strip trailing path segment (e.g. /live after rtmp://host:port)
                var trimmed = maskedUrl.TrimEnd('/');
                var lastSlash = trimmed.LastIndexOf('/');
                // Only strip if there's a path beyond the protocol (e.g. rtmp://host:port/live)
                if (lastSlash > maskedUrl.IndexOf("//", StringComparison.Ordinal) + 1)
                {
                    maskedUrl = maskedUrl.Substring(0, lastSlash) + "/***";
                }
            }

            Logger.LogSystem($"Starting RTMP stream to {Statics.MaskCredentials(maskedUrl)} Audio:{_cfg.Audio}", "Stream");

            // 0 = run until stopped.
            var dt = _cfg.MaxDuration == 0 ? DateTime.MaxValue : DateTime.UtcNow.AddSeconds(_cfg.MaxDuration);
            var reconnectIndex = 0;
            // Tells connected WebRTC clients the stream is playing; the finally block sends the
            // matching "playing":false.
            Server.WebRTC.RTCServer.SendToAll("rtmpUpdate", "", "{\"playing\":true}", null);

            // Track the last time we wrote an audio packet — generate silence to fill gaps
            var lastAudioPacketTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
            
            // Let a longer silence window if AllAudio is on — raw WASAPI packets are sparse/variable
            // and a constant-silence pad would waste bandwidth needlessly.
            long silenceAfterTicks = AllAudio ? SilenceDurationTicks * 4 : SilenceDurationTicks;

            while (!cancellationToken.IsCancellationRequested && DateTime.UtcNow < dt)
            {
                try
                {
                    // A new writer is created for each connection attempt; the finally block
                    // closes the previous one.
                    _mediaWriter = new MediaWriter("Generic", "RTMPLiveStream") { IsFile = false, UseContainer = "flv", HWEncoder = _cfg.GPUEncoder, SourceFormat = OutFormat };
                    _mediaWriter.Open(URL, _resolution.Width, _resolution.Height, AVCodecID.AV_CODEC_ID_H264, _cfg.Framerate, AVCodecID.AV_CODEC_ID_AAC, _crf);

                    // Emptied before _connected lets the callbacks enqueue again, so nothing from
                    // an earlier connection is sent.
                    ClearAudioQueue();
                    ClearVideoQueue();
                    _connected = true;

                    Failed = false;
                    // Runs again on every reconnect, after the writer is ready.
                    base.Start(); //call compositor's start method
                
                    // on a disconnection, when we get past here restart the entire thing

                    // Process frames and maintain stream
                    var writtenFrame = false;

                    //seed our video with an image
                    var image = Imaging.ImageHelpers.GetImage("stream.jpg");
                    var output = YUVTools.Processing.Resize(image, _resolution.Size, false);
                    VideoQueue.Enqueue(new DataPacket(output));

                    // A successful open resets the backoff, as does every successful write below.
                    reconnectIndex = 0;
                    
                    while (!cancellationToken.IsCancellationRequested && DateTime.UtcNow < dt)
                    {
                        //video first
                        if (VideoQueue.TryDequeue(out var data))
                        {
                            // A false return is turned into an exception, so the catch below
                            // schedules a reconnect.
                            if (!_mediaWriter.WriteFrame(data.Video, 0, data.Timestamp))
                                throw new Exception("Failed writing video");
                            writtenFrame = true;
                            reconnectIndex = 0;
                            data.Dispose();
                        }
                        var didAudio = false;
                        
                        // Audio is written only after at least one video frame, and only when
                        // audio is enabled in the config.
                        if (writtenFrame && _cfg.Audio && AudioQueue.TryDequeue(out var audio))
                        {
                            if (!_mediaWriter.WriteAudio(audio.Audio, audio.Length, audio.Timestamp, -1))
                                throw new Exception("Failed writing audio");

                            didAudio = true;
                            reconnectIndex = 0;
                            lastAudioPacketTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
                            audio.Dispose();
                        }
                        
                        // No audio packet this iteration — check if we need to pad silence
                        if (writtenFrame && !didAudio)
                        {
                            var currentTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
                            var timeSinceLastAudio = currentTimestamp - lastAudioPacketTimestamp;
                            var overThreshold = timeSinceLastAudio > silenceAfterTicks;
                            
                            // Only write fake silence if we've gone without real audio for longer than the threshold
                            while (overThreshold && timeSinceLastAudio > SilenceDurationTicks)
                            {
                                var silenceTimestamp = lastAudioPacketTimestamp + SilenceDurationTicks;
                                _mediaWriter.WriteAudio(silence, silence.Length, silenceTimestamp, -1);
                                lastAudioPacketTimestamp = silenceTimestamp;
                                timeSinceLastAudio = currentTimestamp - lastAudioPacketTimestamp;
                            }
                        }

                        // Sleeps 5 ms only when there is no video and no audio that would be sent
                        // right now; audio waiting for the first frame doesn't keep the loop
                        // spinning.
                        var nothingQueued = VideoQueue.IsEmpty && !(writtenFrame && _cfg.Audio && !AudioQueue.IsEmpty);

                        if (nothingQueued)
                        {
                            await Task.Delay(5, cancellationToken);
                            continue;
                        }

                        cancellationToken.ThrowIfCancellationRequested();
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation leaves the reconnect loop straight away, after the finally
                    // block runs.
                    break;
                }
                catch (Exception e)
                {
                    Failed = true;
                    // Each failure moves one step further along ReconnectDelays.
                    reconnectIndex++;
                    Logger.LogException(e, type: "Stream");
                }
                finally
                {
                    // Cleared first so the callbacks stop enqueuing before the queues are emptied
                    // and the writer closes.
                    _connected = false;
                    StopControls();
                    _mediaWriter?.Close();
                    ClearAudioQueue();
                    ClearVideoQueue();
                }

                if (!cancellationToken.IsCancellationRequested && DateTime.UtcNow < dt)
                {
                    var delay = ReconnectDelays[Math.Min(ReconnectDelays.Length - 1, reconnectIndex)];
                    Logger.LogMessage("Reconnecting RTMP Stream in " + delay + " seconds", null, "Stream");

                    // Cancellation during this wait throws into the outer catch, which logs it and
                    // ends the task.
                    await Task.Delay(delay * 1000, cancellationToken);
                }
                
            }
        }
        catch (OperationCanceledException)
        {
            // Task was cancelled
            Logger.LogSystem("RTMP stream reconnection cancelled.", "Stream");
        }
        catch (Exception e)
        {
            Logger.LogException(e, type: "Stream");
        }
        finally
        {
            // Reached on every exit, so Streaming goes false and clients are told the stream
            // stopped.
            Streaming = false;
            Server.WebRTC.RTCServer.SendToAll("rtmpUpdate", "", "{\"playing\":false}", null);
        }
    }

    private void ClearAudioQueue()
    {
        lock (AudioQueue)
        {
            // Each drained packet is disposed so its pooled buffer goes back to the pool.
            while (AudioQueue.TryDequeue(out var x))
                x.Dispose();
        }
    }
    
    private void ClearVideoQueue()
    {
        lock (VideoQueue)
        {
            while (VideoQueue.TryDequeue(out var x))
                x.Dispose();
        }
    }

    // Drop the oldest packets until there is room for a new one. Applied on enqueue rather than
    // rely solely on frame-rate gating, so a stalled RTMP server or network can't grow the queue
    // without bound until OutOfMemory. Disposes what it drops to recycle the pooled buffers.
    private void DropOldestIfFull(ConcurrentQueue<DataPacket> queue, int max)
    {
        while (queue.Count >= max && queue.TryDequeue(out var old))
        {
            old.Dispose();
            _queueDropCount++;
        }
        var now = System.Diagnostics.Stopwatch.GetTimestamp();
        // Frequency*5 ticks is five seconds; the counter resets after each warning.
        if (_queueDropCount > 0 && now - _queueDropLogTicks >= System.Diagnostics.Stopwatch.Frequency * 5)
        {
            _queueDropLogTicks = now;
            Logger.LogWarning($"RTMP stream '{Ident}' backlogged: dropped {_queueDropCount} stale packet(s) to stay near live — the RTMP server/network is not keeping up", ctrl, "Unknown");
            _queueDropCount = 0;
        }
    }

    /// <summary>
    /// Dropped when audio is off, no connection is live, or there is no Resampler.
    /// </summary>
    internal override void OnAudioAvailable(ReadOnlySpan<byte> data, WaveFormat wf)
    {
        if (!_cfg.Audio) return;
        if (!_connected) return; // no live output — nothing is dequeueing
        if (Resampler == null) return;
        
        var newBuffer = data;
        // Converts only when the sample rate or channel count differs from Statics.OutFormat; the
        // bit depth isn't compared.
        if (wf.SampleRate != Statics.OutFormat.SampleRate || wf.Channels != Statics.OutFormat.Channels)
        {
            var converter = Resampler.GetConverter(wf);
            var count = converter.Process(data);
            newBuffer = new ReadOnlySpan<byte>(converter.OutputBuffer, 0, count);
        }

        if (!newBuffer.IsEmpty)
        {
            DropOldestIfFull(AudioQueue, MAX_AUDIO_QUEUE);
            // The rented array can be longer than the data, so the packet records the valid byte
            // count in Length.
            var rentedBuffer = System.Buffers.ArrayPool<byte>.Shared.Rent(newBuffer.Length);
            newBuffer.CopyTo(rentedBuffer);

            var packet = new DataPacket(rentedBuffer, newBuffer.Length);
            AudioQueue.Enqueue(packet);
        }
    }

    /// <summary>
    /// The frame is copied into a pooled Mat of the same size and channel count, and the queue owns
    /// that copy. Errors are logged and the frame is skipped.
    /// </summary>
    internal override void OnNewFrame(Mat frame, bool keyFrame)
    {
        if (_cancellationTokenSource == null || _cancellationTokenSource.IsCancellationRequested) return;
        if (!_connected) return; // no live output — nothing is dequeueing
        try
        {
            DropOldestIfFull(VideoQueue, MAX_VIDEO_QUEUE);
            var nmat = YUVTools.MatPool.Rent(frame.Height, frame.Width, frame.NumberOfChannels);
            frame.CopyTo(nmat);
            VideoQueue.Enqueue(new DataPacket(nmat));
        }
        catch (Exception e)
        {
            Logger.LogException(e, type: "OnNewFrame");
        }
    }
    
    /// <summary>
    /// Holds one audio buffer or one video Mat from a pool, stamped with the Stopwatch tick at
    /// creation, until it is disposed.
    /// </summary>
    class DataPacket : IDisposable
    {
        public byte[] Audio;
        public Mat Video;
        public int Length;
        public long Timestamp;
        private bool _isDisposed;
        
        public DataPacket(byte[] audio, int length)
        {
            Audio = audio;
            Length = length;
            Timestamp = System.Diagnostics.Stopwatch.GetTimestamp();
        }
        public DataPacket(Mat video)
        {
            Video = video;
            Timestamp = System.Diagnostics.Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Return the pooled buffers; later calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;
            if (Audio != null)
            {
                System.Buffers.ArrayPool<byte>.Shared.Return(Audio);
                Audio = null;
            }
            if (Video != null)
            {
                YUVTools.MatPool.Return(Video);
                Video = null;
            }
        }
    }
}
