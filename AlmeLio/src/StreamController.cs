/*
 * Runs one media source, a live stream or a file, through a connect, read, decode and emit
 * pipeline, and starts a new attempt after each one ends when the configuration asks for it. Each
 * attempt opens a MediaSource and builds the decoders. It then starts a packet reader that fills
 * two bounded queues, and two consumers that decode them and raise FrameReady and AudioReady. A
 * shared seek-token object ties these together: Seek and the step methods replace it and record a
 * target, the reader performs the seek while holding both consumers' seek gates, and queued
 * packets carrying an older token are dropped. File playback is paced by an FFTimer and pausing
 * replays a captured frame; for HD sources the video decoder is created at a keyframe only while
 * decoded frames are wanted, and is released after a stretch of disuse.
 */
using FFmpeg.AutoGen;
using AlmeLio;
using AlmeLio.Objects;
using AlmeLio.RealTime;
using AlmeLio.Sources.Audio;
using AlmeLio.Sources.Combined.FFAsync;
using AlmeLio.Utilities;
using AlmeLio.YUVTools;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using AlmeLio.Objects.Helpers;
using Emgu.CV;
using System.Diagnostics;
using AlmeLio.Sources;

public class StreamController
{
    public int AudioOutputLatencyMs { get; set; } = 120;
    private readonly StreamConfiguration _config;
    private CancellationTokenSource? _cts;
    public MediaSource? _mediaSource;
    private VideoFrameDecoder? _videoDecoder;
    private AudioFrameDecoder? _audioDecoder;
    private FrameProcessor? _frameProcessor;
    private AudioFileVisualizer? _visualizer;
    public AudioFrameDecoder? AudioDecoder => _audioDecoder;
    /// <summary>
    /// Copy of the first processed frame after a pause or a seek landing. WaitForPauseAsync
    /// re-raises it through FrameReady while the video consumer is held. Both the write and the
    /// re-raise happen under _pauseFrameLock.
    /// </summary>
    private Mat? _pauseFrameMat;
    private readonly System.Threading.Lock _pauseFrameLock = new();
    /// <summary>
    /// Set by the Paused setter and by SeekToTimeAsync. HandleDecodedVideoFrame clears it once it
    /// has copied the next processed frame, then sets _isPauseFrameCaptured, which is what lets
    /// WaitForPauseAsync start holding the video consumer.
    /// </summary>
    private volatile bool _needsToCapturePauseFrame;
    private volatile bool _isPauseFrameCaptured;
    /// <summary>
    /// Backing field of Paused. The FFTimer keeps its own paused flag, which SeekToTimeAsync also
    /// sets directly, so the two are kept in step by the setter's check.
    /// </summary>
    private bool _paused;
    // HD decode gate. The HD stream is opened without a video decoder; the
    // decoder is created at a keyframe once somebody subscribes to decoded HD
    // frames (or the stream info is still needed). While the gate is closed,
    // HD video packets are not decoded. Audio keeps flowing.
    private bool _hdDecodeGateOpen;
    // After idling this long with nobody decoding, the HD decoder itself is
    // disposed. A later subscriber re-creates it at the next keyframe.
    private const int HdDecoderIdleReleaseSeconds = 20;
    /// <summary>
    /// Stopwatch timestamp of the first video packet that arrived while the HD decoder existed but
    /// was not wanted; 0 means the decoder is not idle.
    /// </summary>
    private long _hdDecoderIdleSince;
    // Suppresses immediate retry after a failed decoder init.
    private const int HdDecoderRetrySeconds = 10;
    /// <summary>
    /// Stopwatch timestamp before which no new HD decoder init is tried; 0 allows an attempt at the
    /// first keyframe.
    /// </summary>
    private long _hdDecoderNextRetry;
    // Tracks the LAST seek. Used to discard stale in-flight packets/frames after a seek.
    private object _currentSeekToken = new object();
    // Seek token captured when pausing; the pause frame is shown while it is still current.
    private object _pauseSeekToken;
    public bool NeedsHEVCFix;
    /// <summary>
    /// Raised on the video consumer thread with a processed frame, the reused no-decode placeholder
    /// or the stored pause frame, and also with visualizer frames, so the same Mat instance can be
    /// delivered more than once.
    /// </summary>
    public event Action<int, Mat>? FrameReady;
    private Mat? _noDecodeFrame;
    public event Action<int, ReadOnlySpan<byte>>? AudioReady;
    public event Action<int, StreamState, string>? StateChanged;
    public event Action<int, long>? TimeUpdate;
    /// <summary>
    /// Pending seek target in seconds, set from other threads by Seek, StepForward and
    /// StepBackward. Any negative value means none, and the read loop resets it to -1 once the seek
    /// it captured has run.
    /// </summary>
    private double _pendingSeekTargetSeconds = -1;
    /// <summary>
    /// PTS of the frame before the current one, in stream timebase units; StepBackward seeks to it.
    /// It stays -1 until two distinct PTS values have been seen.
    /// </summary>
    private long _previousVideoPts = (long)(-1);
    private long _currentVideoPts = (long)(-1);
    /// <summary>
    /// Last decoded audio PTS in audio timebase units, or the position a seek landed on; the audio
    /// step methods derive their targets from it.
    /// </summary>
    private long _currentAudioPts = (long)(-1);
    /// <summary>
    /// Set once the reader has queued the end-of-stream sentinel. SeekToTimeAsync clears it so
    /// reading can resume, and while it is set a playback reader idles instead of reading.
    /// </summary>
    private volatile bool _endOfStreamReached;
    // Frames actually emitted for the current connection attempt (reset at connection attempt start).
    private long _videoFramesEmitted;
    /// <summary>
    /// Recreated at each attempt start with the capacity fields as read at that moment, and
    /// disposed at the attempt's end, so both queues are null between attempts.
    /// </summary>
    private BlockingCollection<QueuedPacket>? _videoPacketQueue;
    private BlockingCollection<QueuedPacket>? _audioPacketQueue;
    // Separate gates so video and audio consumers don't serialize each other's queue drain.
    private readonly SemaphoreSlim _seekGateVideo = new SemaphoreSlim(1, 1);
    private readonly SemaphoreSlim _seekGateAudio = new SemaphoreSlim(1, 1);
    // True once the source has been confirmed as delivering media. While false,
    // a failed live attempt switches the preferred transport (tcp/udp).
    private volatile bool _mediaConfirmed;
    // Drop predicted frames until the next keyframe.
    // Set on live-video queue pressure and when an idle HD decoder is released.
    private volatile bool _videoDropUntilKeyframe;
    // Pipeline-pressure telemetry, aggregated per interval so a
    // sustained overflow storm cannot flood the activity log.
    private long _pressureLogLastTicks;
    /// <summary>
    /// Counts since the last pressure warning; both are reset each time one is written.
    /// </summary>
    private int _pressureOverflowDrops;
    private int _pressureShedTrips;
    private long _lastNoRecordLog;
    public int Level;
    public int AudioLevel;
    /// <summary>
    /// One-shot record request. The read loop swaps it to null atomically and invokes it when
    /// buffering reaches a video keyframe, so each assigned handler runs at most once.
    /// </summary>
    public EventHandler RecordRequestCallback;

    /// <summary>
    /// Counts one pressure event and writes a summary warning at most once every five seconds.
    /// Producer overflows come from the read loop when a live video packet finds the queue full.
    /// Shed trips come from the video consumer when it starts dropping to the next keyframe.
    /// Example: twelve overflows and three trips inside one window add up silently; one more
    /// overflow after five seconds logs 13 and 3, then zeroes both counters.
    /// </summary>
    private void LogVideoPressure(bool producerOverflow)
    {
        if (producerOverflow)
        {
            _pressureOverflowDrops++;
        }
        else
        {
            _pressureShedTrips++;
        }
        var now = Stopwatch.GetTimestamp();
        // Five seconds in Stopwatch ticks, since Stopwatch.Frequency is ticks per second.
        var interval = (long)(Stopwatch.Frequency * 5);
        if (now - _pressureLogLastTicks < interval)
        {
            return;
        }
        // The window restarts only when a warning is actually written.
        _pressureLogLastTicks = now;
        AlmeLio.Utilities.Logger.LogWarning(
            $"Video pipeline under pressure for {_config.Camera?.ObjectName}: " +
            $"{_pressureOverflowDrops} packet(s) dropped on queue overflow, " +
            $"{_pressureShedTrips} pressure-shed trip(s) — consumers (decode/motion/encode) are not keeping up; " +
            $"each trip freezes video until the next keyframe.",
            _config.Control);
        _pressureOverflowDrops = 0;
        _pressureShedTrips = 0;
    }
    private PacketBuffer? _packetBuffer;
    /// <summary>
    /// Decided per attempt. When false, the raw buffer receives nothing and record requests are not
    /// fired.
    /// </summary>
    private bool _packetBufferActive;
    /// <summary>
    /// One-shot native-size frame callback, taken with Interlocked.Exchange by the video consumer;
    /// _nativeFrameStampLocal travels with it.
    /// </summary>
    private Action<Mat>? _nativeFrameRequest;
    private DateTime? _nativeFrameStampLocal;

    /// <summary>
    /// Ask the video loop to deliver the next decoded frame at native size
    /// to the callback on the decode thread, once.
    /// </summary>
    public void RequestNativeFrame(Action<Mat> callback, DateTime? stampTimeLocal = null)
    {
        // The stamp is written before the callback is published by the full-fence exchange, so the
        // decode thread that takes this callback sees this stamp. A second request before the next
        // decoded frame replaces the first callback, which then never runs.
        _nativeFrameStampLocal = stampTimeLocal;
        Interlocked.Exchange(ref _nativeFrameRequest, callback);
    }

    public StreamController(StreamConfiguration config)
    {
        _config = config;
    }

    /// <summary>
    /// Forwards to the current attempt's media source only. After connecting, the loop treats
    /// Aborted as a failed connect, and the HD read loop cancels its attempt when it sees Aborted.
    /// </summary>
    public void Abort()
    {
        _mediaSource?.Abort();
    }

    public bool IsRunning
    {
        get
        {
            // Volatile.Read because StartAsync publishes the task from another thread. Before any
            // start the field holds a completed task, so IsRunning is false.
            var t = Volatile.Read(ref _runTask);
            return t != null && !t.IsCompleted && !t.IsCanceled && !t.IsFaulted;
        }
    }

    private Task _hdDecoderDisposeTask = Task.CompletedTask;
    private Task _runTask = Task.CompletedTask;

    public Task StartAsync(CancellationToken externalToken)
    {
        if (IsRunning)
        {
            throw new InvalidOperationException("Stream already running.");
        }

        // A first start passes because _cts is null. A later start passes only when the previous
        // token source was cancelled; otherwise the controller refuses reuse.
        if (_cts?.IsCancellationRequested == false)
        {
            throw new ApplicationException("Do not reuse the streamcontroller");
        }
        // Linked so that cancelling either the caller's token or this source stops the run.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(externalToken);

        // ProcessingLoopAsync runs synchronously up to its first await, so the Connecting state is
        // raised on the caller's thread before this returns.
        _runTask = ProcessingLoopAsync(_cts.Token);
        return _runTask;
    }
    private readonly FFTimer _ff = new FFTimer();

    /// <summary>
    /// Setting the speed also passes it to the current decoder's frame-dropping level; live sources
    /// are reset to 1.0 on connect.
    /// </summary>
    public double PlaySpeed { get => _ff.PlaySpeed;
        set{
            _ff.PlaySpeed = value;
            _videoDecoder?.SetFrameDroppingLevel(value);

        }
    }

    public MediaSource? MediaSource => _mediaSource;

    /// <summary>
    /// Throttles TimeUpdate to one event per Stopwatch.Frequency / 5 ticks, so at most five per
    /// second. The throttle is shared by the audio and video paths.
    /// </summary>
    private long _lastTimeUpdate = Stopwatch.GetTimestamp();
    private readonly NewPacketEventArgs _newPacketEventArgs = new NewPacketEventArgs();
    /// <summary>
    /// Read when each attempt builds its queues and by the read loop's backpressure checks. Live
    /// consumers start dropping above 80 percent, so 30 gives a threshold of 24 queued packets.
    /// </summary>
    public int VIDEO_BUFFER_CAPACITY = 30;

    public int AUDIO_BUFFER_CAPACITY = 30;

    /// <summary>
    /// Runs connection attempts until cancelled, or stops after the first attempt when
    /// AutoReconnect is off. Each attempt resets per-attempt state, connects, builds decoders, runs
    /// the three workers until all finish and maps the source's finish reason to a state. It then
    /// tears everything down in a fixed order before deciding whether to wait and retry.
    /// StateChanged reports Connecting, Streaming and Reconnecting as they happen, and the final
    /// state once after the loop.
    /// </summary>
    private async Task ProcessingLoopAsync(CancellationToken token)
    {
        if (_config.IsPlayback)
        {
            AlmeLio.Utilities.Logger.LogMessage($"[playback-trace] ProcessingLoop entered: {_config.Name} (decoder-gate build)", _config.Control);
        }

        StateChanged?.Invoke(_config.Id, StreamState.Connecting, "Stream starting...");
        // finalState is not reset per attempt, so a reason the switch does not map leaves whatever
        // an earlier attempt or exception set.
        var finalState = StreamState.Stopped;
        string finalMessage = "Stream Stopped";

        _endOfStreamReached = false;
        // Clears any pause left from an earlier run and resets the timer's paused flag with it.
        Paused = false;
        while (!token.IsCancellationRequested)
        {
            // Per-attempt resets. The frame count feeds the seek-to-EOF log, and the HD gate and
            // timers start closed so a new connection creates its decoder at its first wanted
            // keyframe.
            Interlocked.Exchange(ref _videoFramesEmitted, 0);
            _mediaConfirmed = false;
            _videoDropUntilKeyframe = false;
            _hdDecodeGateOpen = false;
            _hdDecoderIdleSince = 0;
            _hdDecoderNextRetry = 0;

            _videoPacketQueue = new BlockingCollection<QueuedPacket>(new ConcurrentQueue<QueuedPacket>(), boundedCapacity: VIDEO_BUFFER_CAPACITY);
            _audioPacketQueue = new BlockingCollection<QueuedPacket>(new ConcurrentQueue<QueuedPacket>(), boundedCapacity: AUDIO_BUFFER_CAPACITY);
            // A fresh raw packet buffer per attempt, disposed in cleanup; only live camera streams
            // feed it.
            _packetBuffer = new PacketBuffer(_config.Control, false);
            // Live camera streams keep their packets for raw recording.
            _packetBufferActive = _config.Camera != null && !_config.IsPlayback;
            Task videoProducer = Task.CompletedTask;
            Task audioConsumer = Task.CompletedTask;
            Task videoConsumer = Task.CompletedTask;
            finalMessage = "Stream Stopped";
            // Workers receive the source itself, so that a decoder stall or an HD abort can cancel
            // this attempt and lead to a reconnect without cancelling the outer run token.
            using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            var attemptToken = attemptCts.Token;

            // An exception escaping the attempt is rethrown after cleanup.
            object? capturedException = null;
            // The inner catches take every exception thrown by the attempt body, so this outer
            // catch only receives exceptions thrown by those handlers themselves. It holds the
            // exception until the cleanup below has run.
            try
            {
                try
                {
                    _mediaSource = new MediaSource(_config, this);
                    // Connect honours the attempt token; an OperationCanceledException here ends
                    // the attempt as Stopped through the catch below.
                    await _mediaSource.ConnectAsync(attemptToken).ConfigureAwait(false);
                    if (_mediaSource.Aborted)
                        throw new ApplicationException("Connect was aborted");

                    // Only live sources report connection health, together with the transport that
                    // actually connected.
                    if (!_config.IsPlayback && !_mediaSource._isFile)
                        _config.Camera?.StreamHealth.OnConnected(_config.IsHDSource,
                            _mediaSource.ConnectedTransport);

                    // Live sources play at 1x speed.
                    if (!_mediaSource._isFile)
                    {
                        PlaySpeed = 1.0;
                    }

                    bool hadVideoStream = false;

                    // HD sources create their video decoder lazily in the
                    // video consumer, once somebody needs decoded frames.
                    unsafe
                    {
                    // HD sources still set hadVideoStream, so the video consumer runs and decides
                    // per packet whether a decoder is needed. Other sources get their decoder and
                    // frame processor here.
                    if (_mediaSource.VideoStream != null &&
                        _mediaSource.VideoStream->codecpar != null)
                    {
                        hadVideoStream = true;
                        if (!_config.IsHDSource)
                        {
                            _videoDecoder = new VideoFrameDecoder(_config);
                            _videoDecoder.Initialize(_mediaSource.VideoStream->codecpar, _mediaSource.VideoStreamTimeBase);
                            _frameProcessor = new FrameProcessor(_config, _mediaSource);
                        }
                    }

                    if (_mediaSource.AudioStream != null &&
                        _mediaSource.AudioStream->codecpar != null)
                    {
                        _audioDecoder = new AudioFrameDecoder(Statics.OutFormat, _config);
                        _audioDecoder.Initialize(_mediaSource.AudioStream->codecpar);
                        // Audio-only playback gets a visualizer, whose frames are re-raised
                        // through FrameReady by _visualizer_NewFrame.
                        if (_videoDecoder == null && _config.IsPlayback)
                        {
                            _visualizer = new AudioFileVisualizer(_config, _audioDecoder.TargetFormat);
                            _visualizer.NewFrame += _visualizer_NewFrame;
                        }
                    }
                    }

                    // The precedence groups as (no video and no audio) or aborted, so an abort
                    // fails the attempt even when streams were found.
                    if (!hadVideoStream && _audioDecoder == null || _mediaSource.Aborted)
                    {
                        throw new ApplicationException("No usable video or audio streams were found.");
                    }

                    _packetBuffer.DeepCopy = _mediaSource.IsV4l2;

                    StateChanged?.Invoke(_config.Id, StreamState.Streaming, "Connection successful.");

                    // Start independent tasks
                    videoProducer = Task.Factory.StartNew(() => ReadPacketsLoopAsync(attemptCts), attemptToken, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();

                    // Unwrap turns the Task<Task> returned by StartNew with an async delegate into
                    // the task of the whole loop. LongRunning only governs the thread each loop
                    // starts on, since its awaits resume on the thread pool.
                    videoConsumer = Task.CompletedTask;
                    audioConsumer = Task.CompletedTask;
                    // Without an audio decoder the reader frees audio packets as unknown streams,
                    // so no audio consumer is needed.
                    if (_audioDecoder != null)
                    {
                        audioConsumer = Task.Factory.StartNew(() => ProcessAudioPacketsLoop(attemptCts), attemptToken, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
                    }

                    if (hadVideoStream)
                    {
                        videoConsumer = Task.Factory.StartNew(() => ProcessVideoPacketsLoop(attemptCts), attemptToken, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
                    }

                    // Wait for all workers to finish
                    await Task.WhenAll(videoProducer, audioConsumer, videoConsumer).ConfigureAwait(false);

                    // Reached when all three workers finished without throwing; the reason the
                    // source recorded picks the state. Example: a live connection timeout on a
                    // non-HD source that allows transport search, before media was confirmed,
                    // flips PreferTcp so the next attempt tries the other transport.
                    var currentReason = _mediaSource.Reason;
                    switch (currentReason)
                    {
                        case ReasonToFinishPlaying.EndOfStreamReached:
                            finalState = StreamState.EOF; break;
                        case ReasonToFinishPlaying.ConnectionTimeout:
                        case ReasonToFinishPlaying.CorruptPacket:
                            if (!_mediaConfirmed && !_config.IsPlayback && !_config.IsHDSource &&
                                _mediaSource.TransportSearch)
                            {
                                _config.PreferTcp = !_config.PreferTcp;
                                AlmeLio.Utilities.Logger.LogDebug($"Trying with prefer_tcp set to {_config.PreferTcp}", _config.Control);
                            }
                            finalState = StreamState.Failed; break;
                    }


                }
                catch (OperationCanceledException)
                {
                    finalState = StreamState.Stopped;
                }
                catch (Exception ex)
                {
                    finalState = StreamState.Failed;
                    finalMessage = ex.Message;
                    AlmeLio.Utilities.Logger.LogException(ex, _config.Control);
                }
            }
            catch (Exception ex)
            {
                capturedException = ex;
            }

            // Cancel first so the reader stops adding, then free what is queued so no packet sits
            // in a queue while the workers wind down.
            attemptCts.Cancel();   // stop the remaining workers
            ClearPacketQueues();

            // Cleanup lingering worker tasks
            try
            {
                // Worker failures after cancellation are ignored; the attempt's outcome is already
                // decided by now.
                await Task.WhenAll(videoProducer, audioConsumer, videoConsumer)
                          .ConfigureAwait(false);
            }
            catch
            {
                /* suppress secondary exceptions */
            }
            try
            {
                // Idle-decoder disposals run as a continuation chain; waiting here keeps them from
                // overlapping the teardown below and the next attempt.
                await _hdDecoderDisposeTask.ConfigureAwait(false);
            }
            catch { }
            _hdDecoderDisposeTask = Task.CompletedTask;
            // The frame processor and decoders go before the media source whose streams they were
            // built from.
            _frameProcessor?.Dispose();
            _frameProcessor = null;
            _videoDecoder?.Dispose();
            _videoDecoder = null;
            _audioDecoder?.Dispose();
            _audioDecoder = null;
            _noDecodeFrame?.Dispose();
            _noDecodeFrame = null;
            // Cleared again because the reader could still have queued a packet between the first
            // clear and its exit.
            ClearPacketQueues();
            _packetBuffer?.Dispose();
            _packetBuffer = null;
            _mediaSource?.Disconnect();
            _mediaSource?.Dispose();
            _mediaSource = null;

            if (_visualizer != null)
            {
                _visualizer.NewFrame -= _visualizer_NewFrame;
            }
            _visualizer?.Dispose();
            _visualizer = null;

            // The queues are disposed last, after every worker has stopped and the packets left in
            // them have been freed.
            _audioPacketQueue?.Dispose();
            _audioPacketQueue = null;
            _videoPacketQueue?.Dispose();
            _videoPacketQueue = null;

            if (capturedException != null)
            {
                // ExceptionDispatchInfo rethrows with the original stack trace and ends the run
                // without a final state event.
                if (capturedException is Exception ex)
                    ExceptionDispatchInfo.Capture(ex).Throw();
                else
                    throw (Exception)capturedException;
            }

            
            // Without AutoReconnect the loop ends after one attempt, whatever its outcome.
            if (!_config.AutoReconnect || token.IsCancellationRequested)
                break;

            // The wait length and its doubling come from HDReconnectDelaySeconds for every kind of
            // source.
            StateChanged?.Invoke(_config.Id, StreamState.Reconnecting, $"Will attempt to reconnect in {_config.HDReconnectDelaySeconds} seconds...");
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(_config.HDReconnectDelaySeconds), token).ConfigureAwait(false);
                // Doubled after each wait and capped at 60. Example: starting at 2 gives waits of
                // 2, 4, 8, 16, 32, 60 and 60 seconds. A decoded HD frame resets it to 2.
                _config.HDReconnectDelaySeconds = Math.Min(_config.HDReconnectDelaySeconds * 2, 60);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            if (token.IsCancellationRequested)
                break;
        }
        // Reports the last attempt's state once; the run's token source is disposed here rather
        // than in StartAsync.
        StateChanged?.Invoke(_config.Id, finalState, finalMessage);
        _cts.Dispose();
    }

    public event AlmeLio.Sources.NewPacketEventHandler NewPacket;

    /// <summary>
    /// The sentinel carries the current seek token, so a seek after EOF makes it stale and the
    /// consumers skip it. The flag keeps a second call from queuing another pair.
    /// </summary>
    private void SetEOF()
    {
        // Push an end-of-stream sentinel once so the consumers drain their decoders.
        if (!_endOfStreamReached)
        {
            var sentinel = new QueuedPacket { ptr = IntPtr.Zero, seekToken = _currentSeekToken };
            TryAddSentinel(_videoPacketQueue, sentinel);
            TryAddSentinel(_audioPacketQueue, sentinel);
            _endOfStreamReached = true;
        }
    }

    /// <summary>
    /// Skips queues that are null or closed. A full queue gives up its oldest packet, which is
    /// freed, to make room for the sentinel.
    /// </summary>
    private void TryAddSentinel(BlockingCollection<QueuedPacket> queue, QueuedPacket sentinel)
    {
        if (queue == null || queue.IsAddingCompleted)
            return;
        try
        {
            if (queue.TryAdd(sentinel))
                return;
            if (queue.TryTake(out var dropped))
                FreePacket(ref dropped);
            queue.TryAdd(sentinel);
        }
        catch (InvalidOperationException)
        {
            // adding completed / collection disposed — nothing to do
        }
    }
    /// <summary>
    /// The read thread. Each outer round honours pause for non-HD files, runs a pending seek, idles
    /// after playback EOF and waits for queue room. The inner loop then reads, classifies and
    /// enqueues packets until EOF, cancellation or a new seek request.
    /// </summary>
    private async Task ReadPacketsLoopAsync(CancellationTokenSource sourceToken)
    {

        while (!sourceToken.Token.IsCancellationRequested)
        {

            var token = sourceToken.Token;
            // Live sources and HD files keep reading while paused; their consumers do the waiting.
            if (_mediaSource._isFile && !_config.IsHDSource)
            {
                await WaitForPauseAsync(token, false).ConfigureAwait(false);
            }

            // Seeks requested from other threads run here, on the reading thread. One requested
            // while a seek runs stays pending for the next round.
            var seekTarget = _pendingSeekTargetSeconds;
            if (seekTarget >= 0)
            {
                // For video files the seek reads and decodes on this thread until it lands on its
                // target. The next round then resumes normal reading from wherever the demuxer
                // stopped.
                await SeekToTimeAsync(seekTarget, token).ConfigureAwait(false);
                Interlocked.CompareExchange(ref _pendingSeekTargetSeconds, -1, seekTarget);
                continue;
            }

            // After EOF the loop idles at 10 ms instead of exiting, so a later seek can resume
            // reading from the same source. Only playback seeks: a device's file ends here.
            if (_endOfStreamReached)
            {
                // A non-playback source ending here stops its reader; the consumers have received
                // the sentinel and the attempt then finishes.
                if (!_config.IsPlayback)
                    break;
                await Task.Delay(10, token).ConfigureAwait(false);
                continue;
            }
            nint packetIntPtr = 0;

            // Bounded backpressure: wait until the video consumer has room.
            while (_videoPacketQueue.Count >= VIDEO_BUFFER_CAPACITY && !token.IsCancellationRequested)
            {
                // Task.Delay with the token throws on cancellation, which ends the reader task as
                // canceled.
                await Task.Delay(10, token).ConfigureAwait(false);
            }

            // Reached when the attempt was cancelled during the wait. The sentinel lets any
            // consumer still running drain and exit.
            if (sourceToken.IsCancellationRequested)
            {
                SetEOF();
                break;
            }
            // Read packets until end of stream, cancellation or a pending seek.
            while (!token.IsCancellationRequested && !sourceToken.IsCancellationRequested && !_endOfStreamReached && _pendingSeekTargetSeconds < 0)
            {
                // Re-check the queue fill before every read (a file's audio queue too, so its end
                // sentinel finds room), and a seek asked for meanwhile: a packet read now would
                // carry the new seek token though it comes from the old position.
                while ((_videoPacketQueue.Count >= VIDEO_BUFFER_CAPACITY || _mediaSource._isFile && _audioPacketQueue.Count >= AUDIO_BUFFER_CAPACITY) && !token.IsCancellationRequested)
                {
                    await Task.Delay(10, token).ConfigureAwait(false);
                }
                if (_pendingSeekTargetSeconds >= 0)
                    break;
                // For HD sources an abort from outside ends only this attempt.
                if (_config.IsHDSource && _mediaSource.Aborted)
                {
                    sourceToken.Cancel();
                    break;
                }
                // ReadPacket hands over an owned AVPacket pointer, or zero at end of stream or on
                // a read error.
                packetIntPtr = _mediaSource.ReadPacket();
                // The packet is stamped with the seek token current at read time, so a seek
                // request that replaces the token afterwards makes it stale before it is ever
                // decoded.
                var ptr = new QueuedPacket
                {
                    ptr = packetIntPtr,
                    seekToken = _currentSeekToken,
                };

                try
                {
                    // No packet: end of stream or read error — emit the EOF sentinel. A file
                    // keeps its attempt: the consumers play out what is queued and report EOF.
                    if (packetIntPtr == IntPtr.Zero)
                    {
                        // A live source cancels its attempt, so the consumers stop and the outer
                        // loop may reconnect. A file leaves its consumers running to play out the
                        // queue.
                        if (!sourceToken.IsCancellationRequested && !_mediaSource._isFile)
                        {
                            sourceToken.Cancel();
                        }
                        SetEOF();
                        break;
                    }

                    unsafe
                    {
                    var avPacket = (AVPacket*)(packetIntPtr);

                    // Flags are read here while the reader still owns the packet; once enqueued, a
                    // consumer may free it at any time.
                    ptr.corrupt = ((*avPacket).flags & ffmpeg.AV_PKT_FLAG_CORRUPT) == ffmpeg.AV_PKT_FLAG_CORRUPT;
                    ptr.isAudio = (*avPacket).stream_index == _mediaSource.AudioStreamIndex;
                    ptr.isVideo = (*avPacket).stream_index == _mediaSource.VideoStreamIndex;
                    ptr.isKey = ptr.isVideo && (((*avPacket).flags & ffmpeg.AV_PKT_FLAG_KEY) != 0);
                    ptr.streamIndex = (*avPacket).stream_index;

                    // HD sources keep video packets even without a decoder, because their decoder
                    // is created later. For other sources, video without a decoder and audio
                    // without one fall to the free branch.
                    if ((_videoDecoder != null || _config.IsHDSource) && (*avPacket).stream_index == _mediaSource.VideoStreamIndex)
                    {
                        ptr.timebase = _mediaSource.VideoStreamTimeBase;
                    }
                    else if (_audioDecoder != null && (*avPacket).stream_index == _mediaSource.AudioStreamIndex)
                    {
                        ptr.timebase = _mediaSource.AudioStreamTimeBase;
                    }
                    else
                    {
                        // Unknown stream (metadata/data streams): nobody consumes it, free it now.
                        FFmpeg.AutoGen.ffmpeg.av_packet_free(&avPacket);
                        // The pointer is zeroed after the free, and continue skips buffering and
                        // enqueueing.
                        ptr.ptr = IntPtr.Zero;
                        continue;
                    }
                    }

                    // Populate Raw Packet Buffer before the consumers may free the packet
                    if (_packetBufferActive)
                    {
                        _packetBuffer.BufferPacket(packetIntPtr, ptr.isVideo ? Level : AudioLevel);
                        // A latched record request starts on a video keyframe (any packet for
                        // audio-only sources), so the recording begins with a decodable picture.
                        if (RecordRequestCallback != null && (ptr.isKey || _mediaSource.VideoStreamIndex < 0))
                            Interlocked.Exchange(ref RecordRequestCallback, null)?.Invoke(this, EventArgs.Empty);
                    }

                    // A file waits for room and drops nothing: it plays at its own pace.
                    int wait = _mediaSource._isFile ? Timeout.Infinite : 0;
                    if (ptr.isVideo)
                    {
                        // With a zero timeout a full live queue rejects the packet at once. It is
                        // freed and counted as a producer overflow instead of blocking the reader.
                        if (!_videoPacketQueue.TryAdd(ptr, wait, token))
                        {
                            LogVideoPressure(true);
                            FreePacket(ref ptr);
                        }
                    }
                    else
                    {
                        // Audio overflow on a live source is dropped without a log.
                        if (!_audioPacketQueue.TryAdd(ptr, wait, token))
                        {
                            FreePacket(ref ptr);
                        }
                    }
                    
                }
                catch (OperationCanceledException)
                {
                    // A packet that was not yet enqueued is still owned here, so it is freed
                    // before rethrowing; the reader task then ends as canceled.
                    FreePacket(ref ptr);
                    throw;
                }
                catch (InvalidOperationException) // Fired on queue.close()
                {
                    // TryAdd throws InvalidOperationException, or its ObjectDisposedException
                    // subclass, once the queue is closed; the reader then returns quietly.
                    if (sourceToken.IsCancellationRequested)
                    {
                        ClearPacketQueues();
                    }
                    return;

                }
                catch (Exception ex)
                {
                    AlmeLio.Utilities.Logger.LogException(ex, _config.Control);
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// Takes the struct by ref so the caller's copy is zeroed and a second call on it does nothing.
    /// </summary>
    private unsafe void FreePacket(ref QueuedPacket qp)
    {
        if (qp.ptr != IntPtr.Zero)
        {
            var avp = (AVPacket*)qp.ptr;
            ffmpeg.av_packet_free(&avp);
            qp.ptr = IntPtr.Zero;
        }
    }
    /// <summary>
    /// Copied by value through the queues. ptr owns one AVPacket until freed, and zero marks the
    /// end-of-stream sentinel.
    /// </summary>
    private struct QueuedPacket
    {
        public IntPtr ptr;
        public AVRational timebase;
        public bool isAudio;
        public bool corrupt;
        public bool isVideo;
        public bool isKey;
        public int streamIndex;
        // Seek generation current when the packet was read; consumers drop
        // packets whose generation is no longer current.
        public object seekToken;
    }

    /// <summary>
    /// Converts a timestamp to seconds from the stream start, clamped at zero. Example: pts 135000
    /// with start 90000 and timebase 1/90000 gives 45000/90000 = 0.5 s. A missing pts gives 0, and
    /// a pts before the start gives 0 rather than a negative time.
    /// </summary>
    private double PtsSecondsNormalized(long packetPTS, AVRational tb, long streamStartTime)
    {
        if (packetPTS == ffmpeg.AV_NOPTS_VALUE)
            return 0;

        // Normalize to start at 0
        if (streamStartTime != ffmpeg.AV_NOPTS_VALUE)
            packetPTS = packetPTS - streamStartTime;

        double result = packetPTS * ffmpeg.av_q2d(tb);

        return result < 0 ? 0 : result;
    }

    /// <summary>
    /// Paces, converts and emits one decoded audio frame. For files the timer wait is taken from
    /// the frame's PTS before conversion and awaited after it. The PCM comes in an ArrayPool buffer
    /// that this method returns on every path, and the caller frees the AVFrame.
    /// </summary>
    private async Task HandleDecodedAudioFrame(AVRational timebase, nint framePtr, CancellationToken token)
    {
        var framePTS = 0;
        (byte[], int) result;
        unsafe
        {
        var frame = (AVFrame*)framePtr;
        // Live audio is not paced; it is converted and emitted as fast as packets decode.
        if (_mediaSource._isFile)
        {
            var ptsSeconds = PtsSecondsNormalized((*frame).pts, timebase, _mediaSource.AudioStreamStartTime);
            // Only the audio-only file stream drives the timer
            if (_mediaSource._isAudio)
            {
                if (!_ff.Inited) // init the first time
                {
                    _ff.Init(ptsSeconds);
                }
            }
            else
            {
                // Audio of a video file is dropped until the video has started the timer.
                if (!_ff.Inited)
                {
                    // Returns before conversion, so no PCM buffer is rented and _currentAudioPts
                    // is not updated for these frames.
                    return;
                }
            }

            // WaitTimeMS turns the PTS into a delay, which is awaited only when it is positive.
            framePTS = _ff.WaitTimeMS(ptsSeconds);
            // Only an audio-only file reports playback time from audio; video files report it from
            // the video path.
            if (TimeUpdate != null && _mediaSource._isAudio &&
                Stopwatch.GetTimestamp() > _lastTimeUpdate + Stopwatch.Frequency / 5)
            {
                TimeUpdate?.Invoke(_config.Id, (long)(ptsSeconds * 1000));
                _lastTimeUpdate = Stopwatch.GetTimestamp();
            }
        }

        // Process returns a rented buffer with its used length, or a null buffer, which ends the
        // method with nothing to return.
        result = _audioDecoder.Process(frame);
        _currentAudioPts = (*frame).pts;
        }
        if (framePTS > 0)
        {
            // The delay runs while the caller holds the audio seek gate, so a long wait also
            // postpones a seek.
            await Task.Delay(framePTS, token).ConfigureAwait(false);
        }

        if (result.Item1 == null)
            return;

        var pcmByte = result.Item1;
        var pcmLen = result.Item2;

        if (pcmLen == 0)
        {
            ArrayPool<byte>.Shared.Return(pcmByte, false);
            return;
        }
        try
        {
            var span = new ReadOnlyMemory<byte>(pcmByte, 0, pcmLen);
            // HD sources decode audio but never emit it or feed the visualizer.
            if (!_config.IsHDSource)
            {
                _visualizer?.ProcessAudio(span);
                // The span is only valid during the call, since the buffer goes back to the pool
                // right after; handlers must copy what they keep.
                AudioReady?.Invoke(_config.Id, span.Span);
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(pcmByte, false);
        }
    }

    /// <summary>
    /// framePtr is the video decoder's own frame: its next ReceiveFrame releases it, so nobody
    /// frees it. Pacing happens here, on the consumer thread, so a long wait holds the video seek
    /// gate and delays any seek.
    /// </summary>
    private async Task HandleDecodedVideoFrame(AVRational timebase, nint framePtr, CancellationToken token)
    {
        var waitMs = 0;
        double ptsSeconds = 0;
        unsafe
        {
        var frame = (AVFrame*)framePtr;
        // The previous PTS moves only when the PTS changes, so a repeated frame does not make
        // StepBackward target the current frame. Example: frames at 3000 then 6000 leave previous
        // at 3000 and current at 6000.
        if (_currentVideoPts != frame->pts)
        {
            _previousVideoPts = _currentVideoPts;
        }
        _currentVideoPts = frame->pts;
        if (_mediaSource._isFile)
        {
            ptsSeconds = PtsSecondsNormalized(frame->pts, timebase, _mediaSource.VideoStreamStartTime);
            // Until the timer starts, non-I frames return here without being shown or counted, so
            // file playback begins on a keyframe.
            if (!_ff.Inited)
            {
                // The playback timer starts on a keyframe.
                if (frame->pict_type != AVPictureType.AV_PICTURE_TYPE_I)
                {
                    return;
                }
                _ff.Init(ptsSeconds);
            }
            waitMs = _ff.WaitTimeMS(ptsSeconds);
        }
        }
        if (waitMs > 0)
        {
            await Task.Delay(waitMs, token).ConfigureAwait(false);
        }

        // Frames the decoder chooses not to emit have still updated PTS tracking and pacing above.
        if (!_videoDecoder.ShouldEmitFrame())
            return;

        if (_mediaSource._isFile && TimeUpdate != null &&
            Stopwatch.GetTimestamp() > _lastTimeUpdate + Stopwatch.Frequency / 5)
        {
            TimeUpdate?.Invoke(_config.Id, (long)(ptsSeconds * 1000));
            _lastTimeUpdate = Stopwatch.GetTimestamp();
        }

        try
        {
            // The placeholder is built once per attempt. The same Mat is raised for every decoded
            // frame until attempt cleanup disposes it.
            if (_config.NoDecode)
            {
                if (_noDecodeFrame == null)
                {
                    _noDecodeFrame = AlmeLio.YUVTools.Processing.CreateMat(new Size(420, 240), Statics.DefaultBackground);
                    if (_config.Camera?.CameraObject != null)
                    {
                        AlmeLio.Utilities.YuvDrawing.DrawText(_noDecodeFrame, LocRm.GetString("nodecode"), _config.Camera.CameraObject.settings);
                    }
                }
                FrameReady?.Invoke(_config.Id, _noDecodeFrame);
                Interlocked.Increment(ref _videoFramesEmitted);
                return;
            }

            // On any status other than Success the frame is skipped without being counted.
            var (status, softwareFramePtr) = _videoDecoder.ToSoftwareFrame(framePtr);
            if (status != DecodeStatus.Success)
                return;

            unsafe
            {
            var softwareFrame = (AVFrame*)softwareFramePtr;
            // Taking the request with Exchange runs each callback for at most one frame, even
            // while RequestNativeFrame is called concurrently.
            var nativeRequest = Interlocked.Exchange(ref _nativeFrameRequest, null);
            if (nativeRequest != null)
            {
                Mat? nativeMat = null;
                try
                {
                    // A conversion failure is logged and the callback still runs, with null, so
                    // the requester gets a call even when conversion fails.
                    nativeMat = _frameProcessor.ConvertNative(softwareFrame, ActualFrameRate, _nativeFrameStampLocal);
                }
                catch (Exception ex)
                {
                    AlmeLio.Utilities.Logger.LogException(ex, "NativeFrameCapture");
                }
                try
                {
                    try
                    {
                        nativeRequest(nativeMat);
                    }
                    catch (Exception ex)
                    {
                        AlmeLio.Utilities.Logger.LogException(ex, "NativeFrameCallback");
                    }
                }
                finally
                {
                    // The native Mat is disposed once the callback returns, so the callback must
                    // copy anything it keeps.
                    nativeMat?.Dispose();
                }
            }

            // For live sources ptsSeconds stays 0, so the processor receives 0 ms.
            var mat = _frameProcessor.Process(softwareFrame, ActualFrameRate, (int)(ptsSeconds * 1000), _videoDecoder.CodecContext);
            if (mat != null)
            {
                if (_needsToCapturePauseFrame)
                {
                    using (_pauseFrameLock.EnterScope())
                    {
                        // Reuses the stored Mat when the size matches and clones otherwise, so
                        // repeated pauses at one size cost one copy per capture.
                        if (_pauseFrameMat == null || _pauseFrameMat.Size != mat.Size)
                        {
                            _pauseFrameMat?.Dispose();
                            _pauseFrameMat = mat.Clone();
                        }
                        else
                        {
                            mat.CopyTo(_pauseFrameMat);
                        }
                    }
                    // Published after the copy and outside the lock; WaitForPauseAsync then
                    // re-raises the stored frame.
                    _isPauseFrameCaptured = true;
                    _needsToCapturePauseFrame = false;
                }
                FrameReady?.Invoke(_config.Id, mat);
                Interlocked.Increment(ref _videoFramesEmitted);
            }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AlmeLio.Utilities.Logger.LogException(ex, _config.Control, nameof(HandleDecodedVideoFrame));
        }
    }

    /// <summary>
    /// The audio consumer. For each queued packet it waits out a pause, takes the audio seek gate,
    /// and drops stale packets or, for live sources, backlogged ones. It then sends the packet and
    /// converts every frame it yields. The gate is held across decoding and pacing, so
    /// SeekToTimeAsync cannot flush the decoder mid-packet, and the finally frees the packet on
    /// every path, skips included.
    /// </summary>
    private async Task ProcessAudioPacketsLoop(CancellationTokenSource sourceToken)
    {
        var token = sourceToken.Token;
        try
        {
            foreach (var item in _audioPacketQueue.GetConsumingEnumerable(token))
            {
                await WaitForPauseAsync(token, false).ConfigureAwait(false);
                var gateTaken = false;
                try
                {
                    try
                    {
                        // The gate is taken after the pause wait, so a seek can proceed while this
                        // consumer is paused.
                        await _seekGateAudio.WaitAsync(token).ConfigureAwait(false);
                        gateTaken = true;

                        // Stale packet from before the last seek
                        if (item.seekToken != _currentSeekToken)
                            continue;

                        // Live audio falling behind: drop rather than add latency
                        if (!_mediaSource._isFile && _audioPacketQueue.Count > (int)(AUDIO_BUFFER_CAPACITY * .8))
                            continue;

                        // Frames are received only when SendPacket returned true.
                        var sent = false;
                        if (item.ptr == IntPtr.Zero)
                        {
                            // End-of-stream sentinel: drain the decoder
                            if (_mediaSource._isFile)
                            {
                                unsafe
                                {
                                // A null packet puts the decoder into draining mode, so the
                                // receive loop below empties its buffered frames.
                                sent = _audioDecoder.SendPacket(null);
                                }
                                while (sent)
                                {
                                    var (status, framePtr) = _audioDecoder.ReceiveFrame();
                                    if (status != DecodeStatus.Success)
                                    {
                                        if (status == DecodeStatus.Error)
                                        {
                                            AlmeLio.Utilities.Logger.LogError("Decoder error while draining audio at EOF", _config.Control);
                                        }
                                        // Raised when the drain runs out, after the last frames
                                        // have been paced and emitted.
                                        if (_config.IsPlayback)
                                            StateChanged?.Invoke(_config.Id, StreamState.EOF, "Playback finished.");
                                        break;
                                    }
                                    try
                                    {
                                        await HandleDecodedAudioFrame(_mediaSource.AudioStreamTimeBase, framePtr, token).ConfigureAwait(false);
                                    }
                                    finally
                                    {
                                        unsafe
                                        {
                                        var decodedFrame = (AVFrame*)framePtr;
                                        ffmpeg.av_frame_free(&decodedFrame);
                                        }
                                    }
                                }
                            }
                            // A device's file ends with its attempt, which reports EOF once.
                            if (!_config.IsPlayback)
                                break;
                            // Playback keeps the consumer alive so that a later seek can resume
                            // it; the sentinel itself needs no freeing.
                            continue;
                        }

                        unsafe
                        {
                        sent = _audioDecoder.SendPacket((AVPacket*)item.ptr);
                        }
                        while (sent)
                        {
                            var (status, framePtr) = _audioDecoder.ReceiveFrame();
                            if (status != DecodeStatus.Success)
                                break;

                            // While the source asks for stream info, the decoder's actual
                            // parameters are copied back into the stream's codecpar after the
                            // first decoded frame, and the request is cleared.
                            if (_mediaSource.NeedAudioStreamInfo)
                            {
                                unsafe
                                {
                                ffmpeg.avcodec_parameters_from_context(_mediaSource.AudioStream->codecpar, _audioDecoder.CodecContext);
                                }
                                _mediaSource.NeedAudioStreamInfo = false;
                            }
                            try
                            {
                                await HandleDecodedAudioFrame(_mediaSource.AudioStreamTimeBase, framePtr, token).ConfigureAwait(false);
                            }
                            finally
                            {
                                unsafe
                                {
                                var decodedFrame = (AVFrame*)framePtr;
                                ffmpeg.av_frame_free(&decodedFrame);
                                }
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                        AlmeLio.Utilities.Logger.LogException(ex, _config.Control, nameof(ProcessAudioPacketsLoop));
                    }
                }
                finally
                {
                    if (gateTaken)
                    {
                        _seekGateAudio.Release();
                    }
                    // Runs for stale, dropped and decoded packets alike, so each queued packet is
                    // freed here.
                    if (item.ptr != IntPtr.Zero)
                    {
                        unsafe
                        {
                        var avPacket = (AVPacket*)item.ptr;
                        ffmpeg.av_packet_free(&avPacket);
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { /* normal cancel */ }
        catch (Exception ex)
        {
            // Anything other than a normal cancel is logged and ends this consumer without
            // cancelling the attempt.
            AlmeLio.Utilities.Logger.LogException(ex, _config.Control, nameof(ProcessAudioPacketsLoop));
            AlmeLio.Utilities.Logger.LogError("Fatal error in ProcessAudioPacketsLoop: " + ex, _config.Control);
        }
    }


    private void _visualizer_NewFrame(AlmeLio.Objects.IAgentControl sender, NewFrameEventArgs e)
    {
        // Re-raised under this stream's id, so audio-only playback shows the visualizer's frames
        // as video.
        FrameReady?.Invoke(_config.Id, e.Frame);
    }

    /// <summary>
    /// Pausing asks the video path to capture the next processed frame and pins the current seek
    /// token; WaitForPauseAsync holds only while that token is still current.
    /// </summary>
    public bool Paused
    {
        get => _paused;
        set
        {
            // The early exit needs the timer to agree as well, so repeating the current value
            // still pushes it to the timer when the two differ.
            if (_paused == value && _paused == _ff.Paused)
                return;

            _paused = value;
            if (_paused)
            {
                _needsToCapturePauseFrame = true;
                _isPauseFrameCaptured = false;
                _pauseSeekToken = _currentSeekToken;
            }
            else
            {
                _isPauseFrameCaptured = false;
            }

            _ff.Paused = value;
        }
    }

    /// <summary>
    /// Holds a consumer or the reader while paused. The video consumer returns at once until a
    /// pause frame exists, so it keeps decoding until one frame has been captured, then re-raises
    /// that frame every 100 ms. Live sources wait with a blocking handle wait and files with
    /// Task.Delay, and each round calls KeepAlive on the source.
    /// </summary>
    private async Task WaitForPauseAsync(CancellationToken token, bool isVideo)
    {
        // A seek while paused changes the seek token and ends the wait; so does one still pending.
        while (Paused && _currentSeekToken == _pauseSeekToken && _pendingSeekTargetSeconds < 0 && !token.IsCancellationRequested)
        {
            if (isVideo)
            {
                if (!_isPauseFrameCaptured)
                {
                    // Returning lets the consumer decode the next packet, whose processed frame
                    // becomes the pause frame.
                    return;
                }
                using (_pauseFrameLock.EnterScope())
                {
                    FrameReady?.Invoke(_config.Id, _pauseFrameMat);
                }
            }
            if (_mediaSource != null && !_mediaSource._isFile)
            {
                // Blocks the thread for up to 100 ms. It returns early on cancellation without
                // throwing, and the loop condition then ends the wait.
                LiveWait(100, token);
            }
            else
            {
                // Task.Delay throws on cancellation, which ends the calling loop through its
                // cancel handler.
                await Task.Delay(100, token).ConfigureAwait(false);
            }

            _mediaSource?.KeepAlive();

        }
    }

    // Cancellable blocking wait: returns early when the token is cancelled.
    private static void LiveWait(int milliseconds, CancellationToken token) =>
        token.WaitHandle.WaitOne(milliseconds);

    /// <summary>
    /// Brings up the video decoder on demand.
    /// Returns true when a decoder is ready. Safe to retry: nothing is left
    /// half-initialized on failure.
    /// </summary>
    private unsafe bool EnsureVideoDecoder()
    {
        // An existing decoder is reused as is.
        if (_videoDecoder != null)
        {
            return true;
        }
        var source = _mediaSource;
        if (source == null || source.VideoStream == null || source.VideoStream->codecpar == null)
        {
            return false;
        }

        VideoFrameDecoder? decoder = null;
        FrameProcessor? processor = null;
        try
        {
            decoder = new VideoFrameDecoder(_config);
            decoder.Initialize(source.VideoStream->codecpar, source.VideoStreamTimeBase);
            processor = new FrameProcessor(_config, source);
            // The fields are set only after both objects were built, so a failure leaves both null
            // and the next keyframe can try again.
            _frameProcessor = processor;
            _videoDecoder = decoder;
            return true;
        }
        catch (Exception ex)
        {
            Logger.LogException(ex, _config.Control, nameof(EnsureVideoDecoder));
            try { processor?.Dispose(); } catch { }
            try { decoder?.Dispose(); } catch { }
            _frameProcessor = null;
            _videoDecoder = null;
            return false;
        }
    }

    /// <summary>
    /// Disposes the video decoder of an idle HD stream (no raw-frame
    /// subscribers for a while). The connection stays open; a later subscriber
    /// re-creates the decoder and waits for the next keyframe to sync.
    /// </summary>
    private void ReleaseIdleVideoDecoder()
    {
        // The fields are cleared on the consumer thread first, so the loop at once sees no decoder
        // and waits for a keyframe; the objects are disposed later on the pool.
        var decoder = _videoDecoder;
        var processor = _frameProcessor;
        _videoDecoder = null;
        _frameProcessor = null;
        _hdDecoderIdleSince = 0;
        _videoDropUntilKeyframe = true;
        if (decoder == null && processor == null)
        {
            return;
        }
        // Chaining onto the previous disposal runs disposals one at a time in order, and gives
        // attempt cleanup a single task to await.
        _hdDecoderDisposeTask = _hdDecoderDisposeTask.ContinueWith(_ =>
        {
            try { processor?.Dispose(); decoder?.Dispose(); }
            catch (Exception ex) { Logger.LogException(ex, _config.Control, nameof(ReleaseIdleVideoDecoder)); }
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// The video consumer. For each packet it waits out a pause, takes the video seek gate and
    /// drops stale packets. For live sources it sheds load to the next keyframe; for HD sources it
    /// opens or closes the decode gate. It then sends the packet and emits its frames. A decoder
    /// that neither accepts nor yields, or yields without end, cancels the attempt. The finally
    /// frees each packet, and the pause frame is disposed when the consumer exits.
    /// </summary>
    private async Task ProcessVideoPacketsLoop(CancellationTokenSource sourceToken)
    {
        var token = sourceToken.Token;
        try
        {
            try
            {
                foreach (var item in _videoPacketQueue.GetConsumingEnumerable(token))
                {
                    await WaitForPauseAsync(token, true).ConfigureAwait(false);
                    var gateTaken = false;
                    try
                    {
                        try
                        {
                            await _seekGateVideo.WaitAsync(token).ConfigureAwait(false);
                            gateTaken = true;

                            // Stale packet from before the last seek
                            if (item.seekToken != _currentSeekToken)
                                continue;

                            // Live video: decode only from a keyframe after a drop.
                            if (!_mediaSource._isFile && item.ptr != IntPtr.Zero)
                            {
                                // The keyframe check comes first, so the pressure check never
                                // sheds a keyframe. Example: with capacity 30, a non-key packet
                                // arriving with 25 still queued sets the drop flag, and decoding
                                // resumes at the next keyframe.
                                if (item.isKey)
                                {
                                    // Keyframe re-syncs the decoder; resume decoding from it.
                                    _videoDropUntilKeyframe = false;
                                }
                                else if (_videoDropUntilKeyframe)
                                {
                                    // Predicted frames are undecodable against a missing reference.
                                    continue;
                                }
                                else if (_videoPacketQueue.Count > (int)(VIDEO_BUFFER_CAPACITY * .8))
                                {
                                    // Queue pressure: skip to the next keyframe.
                                    _videoDropUntilKeyframe = true;
                                    LogVideoPressure(false);
                                    continue;
                                }
                            }
                            var result = 0;

                            if (item.ptr == IntPtr.Zero) // end-of-stream sentinel: drain the decoder
                            {
                                // An HD file without a decoder skips the drain, and playback EOF
                                // is then not raised here.
                                if (_mediaSource._isFile && _videoDecoder != null)
                                {
                                    unsafe
                                    {
                                    result = _videoDecoder.SendPacket(null);
                                    }
                                    while (true)
                                    {
                                        var (status, framePtr) = _videoDecoder.ReceiveFrame();
                                        if (status != DecodeStatus.Success)
                                            break;

                                        await HandleDecodedVideoFrame(_mediaSource.VideoStreamTimeBase, framePtr, token).ConfigureAwait(false);
                                    }

                                    if (_config.IsPlayback)
                                        StateChanged?.Invoke(_config.Id, StreamState.EOF, "Playback finished.");
                                }
                                // A device's file ends with its attempt, which reports EOF once.
                                if (!_config.IsPlayback)
                                    break;
                                continue;
                            }

                            // Non-HD sources always decode. HD ones decode while there are
                            // raw-frame subscribers or the source still needs stream info.
                            var wanted = !_config.IsHDSource || _config.Camera.HasHDFrameSubscribers() || _mediaSource.NeedVideoStreamInfo;
                            if (_config.IsHDSource)
                            {
                                // The gate change is logged once per transition, not once per
                                // packet.
                                if (wanted != _hdDecodeGateOpen)
                                {
                                    _hdDecodeGateOpen = wanted;
                                    AlmeLio.Utilities.Logger.LogDebug($"HD decode gate {(wanted ? "OPEN (subscriber present)" : "CLOSED (no raw-frame subscribers)")} for {_config.Camera?.ObjectName}", _config.Control);
                                }
                                if (wanted)
                                {
                                    _hdDecoderIdleSince = 0;
                                    // A decoder is created only on a keyframe and after the retry
                                    // back-off. Example: an init failure at time t blocks new
                                    // attempts until t + 10 s, and the next try happens on the
                                    // first keyframe after that.
                                    if (_videoDecoder == null)
                                    {
                                        // The decoder is created at a keyframe.
                                        if (!item.isKey)
                                            wanted = false;
                                        else if (Stopwatch.GetTimestamp() < _hdDecoderNextRetry)
                                            wanted = false; // back off after a failed init
                                        else if (!EnsureVideoDecoder())
                                        {
                                            _hdDecoderNextRetry = Stopwatch.GetTimestamp() + (long)(Stopwatch.Frequency * HdDecoderRetrySeconds);
                                            wanted = false;
                                        }
                                    }
                                }
                                else if (_videoDecoder != null)
                                {
                                    // The first unwanted packet stamps the idle start, and release
                                    // happens on the first packet after 20 s, so a decoder is only
                                    // released while packets keep arriving.
                                    if (_hdDecoderIdleSince == 0)
                                        _hdDecoderIdleSince = Stopwatch.GetTimestamp();
                                    else if (Stopwatch.GetTimestamp() - _hdDecoderIdleSince > Stopwatch.Frequency * HdDecoderIdleReleaseSeconds)
                                    {
                                        AlmeLio.Utilities.Logger.LogDebug($"Releasing idle HD decoder for {_config.Camera?.ObjectName} ({HdDecoderIdleReleaseSeconds}s with no raw-frame subscribers)", _config.Control);
                                        ReleaseIdleVideoDecoder();
                                    }
                                }
                            }

                            // Unwanted packets are skipped but still freed in the finally; they
                            // are already in the raw buffer if buffering is on.
                            if (!wanted)
                                continue;

                            unsafe
                            {
                            result = _videoDecoder.SendPacket((AVPacket*)item.ptr);
                            }

                            // Decoder input full: drain frames, then resend the same packet.
                            while (result == ffmpeg.AVERROR(ffmpeg.EAGAIN))
                            {
                                // Frames are drained to free decoder input, up to 100 per round.
                                // None drained means the decoder refuses both input and output,
                                // and 100 or more is treated as a runaway. Either case cancels the
                                // attempt so the outer loop can reconnect.
                                var drained = 0;
                                while (drained < 100)
                                {
                                    var (status, framePtr) = _videoDecoder.ReceiveFrame();
                                    if (status != DecodeStatus.Success)
                                        break;
                                    drained++;
                                    await HandleDecodedVideoFrame(_mediaSource.VideoStreamTimeBase, framePtr, token).ConfigureAwait(false);
                                }
                                if (drained == 0 || drained >= 100)
                                {
                                    AlmeLio.Utilities.Logger.LogError($"Decoder deadlock/loop detected (Drained: {drained}). Forcing reconnect.", _config.Control);
                                    sourceToken.Cancel();
                                    return;
                                }
                                unsafe
                                {
                                result = _videoDecoder.SendPacket((AVPacket*)item.ptr);
                                }
                            }

                            if (result == 2) // Too Many Errors
                            {
                                AlmeLio.Utilities.Logger.LogError("Too many errors. Forcing reconnect.", _config.Control);
                                sourceToken.Cancel();
                                return;
                            }

                            // Cap on frames received per packet.
                            var received = 0;

                            // A negative send result other than EAGAIN skips receiving; the packet
                            // is still freed in the finally.
                            while (result >= 0 && received < 100)
                            {
                                var (status, framePtr) = _videoDecoder.ReceiveFrame();
                                if (status != DecodeStatus.Success)
                                    break;

                                received++;
                                // The frame that satisfies the stream-info request is not emitted.
                                // Remaining frames wait in the decoder for the next packet's
                                // receive loop.
                                if (_mediaSource.NeedVideoStreamInfo)
                                {
                                    unsafe
                                    {
                                    ffmpeg.avcodec_parameters_from_context(_mediaSource.VideoStream->codecpar, _videoDecoder.CodecContext);
                                    }
                                    _mediaSource.NeedVideoStreamInfo = false;
                                    break;
                                }
                                await HandleDecodedVideoFrame(_mediaSource.VideoStreamTimeBase, framePtr, token).ConfigureAwait(false);
                                // Written for every emitted HD frame, so the next reconnect after
                                // a working session starts from the shortest wait.
                                if (_config.IsHDSource)
                                {
                                    // Decoding works: reset the reconnect back-off.
                                    _config.HDReconnectDelaySeconds = 2;
                                }
                            }
                            // A packet that yields 100 frames is treated as a runaway decoder, and
                            // the attempt is cancelled.
                            if (received >= 100)
                            {
                                AlmeLio.Utilities.Logger.LogError("Post-send decoder safety limit reached. Forcing reconnect.", _config.Control);
                                sourceToken.Cancel();
                                return;
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation ends the foreach; the finally still releases the gate
                            // and frees this packet.
                            break;
                        }
                        catch (Exception ex)
                        {
                            AlmeLio.Utilities.Logger.LogException(ex, _config.Control, nameof(ProcessVideoPacketsLoop));
                        }
                    }
                    finally
                    {
                        if (gateTaken)
                        {
                            _seekGateVideo.Release();
                        }
                        if (item.ptr != IntPtr.Zero)
                        {
                            unsafe
                            {
                            var avPacket = (AVPacket*)item.ptr;
                            ffmpeg.av_packet_free(&avPacket);
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { /* normal cancel */ }
            catch (Exception ex)
            {
                AlmeLio.Utilities.Logger.LogException(ex, _config.Control, nameof(ProcessVideoPacketsLoop));
                AlmeLio.Utilities.Logger.LogError("Fatal error in ProcessVideoPacketsLoop: " + ex, _config.Control);
            }
        }
        finally
        {
            // Each attempt's video consumer captures its own pause frame.
            _pauseFrameMat?.Dispose();
            _pauseFrameMat = null;
        }
    }

    /// <summary>
    /// Runs on the read thread with both consumers held out. It replaces the seek token,
    /// repositions the demuxer with fallbacks, clears the queues and flushes the decoders.
    /// Audio-only files just re-time the clock. Video files are read and decoded forward until the
    /// first frame at or after the target, which is emitted and starts the timer. Live sources
    /// return at once.
    /// </summary>
    private async Task SeekToTimeAsync(double targetSeconds, CancellationToken token, bool subtractBuffer = false)
    {
        if (!_mediaSource._isFile)
        {
            return;
        }

        // Both the video and the audio consumer are held while seeking
        await _seekGateVideo.WaitAsync(token).ConfigureAwait(false);
        // Gates are taken video first, then audio. If the audio wait is cancelled, the video gate
        // is given back before rethrowing.
        try
        {
            await _seekGateAudio.WaitAsync(token).ConfigureAwait(false);
        }
        catch
        {
            _seekGateVideo.Release();
            throw;
        }
        try
        {
            try
            {
                // Abandon all in-flight packets/frames from the previous read position.
                _currentSeekToken = new object();
                // A new token makes every queued packet stale, even before the queues are cleared.
                _endOfStreamReached = false;

                double actualSeekTime = targetSeconds;
                // With subtractBuffer the landing point moves half a second earlier, floored at 0.
                // Example: 10 s becomes 9.5 s, and 0.3 s becomes 0.
                actualSeekTime = (subtractBuffer) ? Math.Max(0, targetSeconds - .5) : targetSeconds;

                // Fallback order: a timestamp seek, then a byte-estimate seek for a video file
                // with a positive target, otherwise back to the start, first by timestamp for
                // positive targets and then raw. Example: a failed seek to 30 s on an audio-only
                // file tries Seek(0), then SeekToStartRaw. If both fail, the seek is abandoned and
                // the finally releases the gates.
                if (!_mediaSource.Seek(actualSeekTime))
                {
                    // Timestamp seek failed: try a byte-estimate seek, else restart from the beginning.
                    if (actualSeekTime > 0 && !_mediaSource._isAudio
                        && _mediaSource.SeekByteEstimate(actualSeekTime))
                    {
                        AlmeLio.Utilities.Logger.LogMessage($"Timestamp seek to {targetSeconds:0.0}s failed on '{_config.Name}' (index-less recording?) — byte-estimate seek, hunting to target.", _config.Control);
                    }
                    else if (!(actualSeekTime > 0 && _mediaSource.Seek(0)) && !_mediaSource.SeekToStartRaw())
                    {
                        AlmeLio.Utilities.Logger.LogError("Seek Failed", _config.Control);
                        return;
                    }
                    else
                    {
                        // Landed at the start — restart accounting from there.
                        actualSeekTime = 0;
                        // Both are reset so the forward hunt stops at the first frame instead of
                        // searching for the old target from the start.
                        targetSeconds = 0;
                    }
                }

                // Cleared after repositioning, so nothing from the old position can reach a
                // consumer.
                ClearPacketQueues();
                _videoDecoder?.Flush();
                _audioDecoder?.Flush();
                if (_mediaSource._isAudio)
                {
                    unsafe
                    {
                    // Milliseconds are rescaled to the audio timebase. Example: 12.5 s is 12500
                    // ms, which at 1/44100 becomes 551250; the timer is then initialised with that
                    // value converted back to seconds.
                    _currentAudioPts = ffmpeg.av_rescale_q((long)(actualSeekTime * 1000), new AVRational() { num = 1, den = 1000 }, _mediaSource.AudioStream->time_base);
                    TimeUpdate?.Invoke(_config.Id, (long)(actualSeekTime * 1000));
                    _ff.Init(_currentAudioPts * ffmpeg.av_q2d(_mediaSource.AudioStream->time_base));
                    }
                    // While paused, hold again at the new position with the clock stopped.
                    if (Paused)
                    {
                        // Re-pinning the pause token keeps WaitForPauseAsync holding after the
                        // seek instead of letting playback run on.
                        _pauseSeekToken = _currentSeekToken;
                        _ff.Paused = true;
                    }
                    return;
                }

                // Decode forward from the keyframe until the first frame at or after the target.
                long lastPtsBeforeSeekTarget = ffmpeg.AV_NOPTS_VALUE;
                // Guards the single retry from the start when the hunt overshoots to end of file.
                var restartedFromStart = false;
                while (!token.IsCancellationRequested)
                {
                    // Packets are read directly here, not through the queues, because the
                    // consumers are held by the gates.
                    var packetPtr = _mediaSource.ReadPacket();
                    var seekPacket = InspectPacket(packetPtr);

                    if (seekPacket.ptr == IntPtr.Zero)
                    {
                        // Overshot to the end: retry once from the start.
                        if (!restartedFromStart && actualSeekTime > 0)
                        {
                            if (_mediaSource.Seek(0) || _mediaSource.SeekToStartRaw())
                            {
                                AlmeLio.Utilities.Logger.LogWarning($"Seek to {targetSeconds:0.0}s on '{_config.Name}' overshot to EOF — retrying from start (byte-level if needed).", _config.Control);
                                restartedFromStart = true;
                                actualSeekTime = 0;
                                targetSeconds = 0;
                                ClearPacketQueues();
                                _videoDecoder?.Flush();
                                _audioDecoder?.Flush();
                                lastPtsBeforeSeekTarget = ffmpeg.AV_NOPTS_VALUE;
                                continue;
                            }
                        }
                        // Counts frames emitted since the attempt began, not since this seek.
                        var emitted = _videoDecoder != null ? Interlocked.Read(ref _videoFramesEmitted) : 0;
                        if (_videoDecoder != null && emitted == 0)
                        {
                            AlmeLio.Utilities.Logger.LogError($"Seek to {targetSeconds:0.0}s on '{_config.Name}' reached EOF without emitting any frame — playback will be blank. Likely an unseekable/index-less recording.", _config.Control);
                        }
                        else
                        {
                            AlmeLio.Utilities.Logger.LogMessage($"Seek to {targetSeconds:0.0}s reached EOF on '{_config.Name}' (emitted {emitted} frame(s)).", _config.Control);
                        }
                        // The sentinels carry the new seek token, so the consumers accept them and
                        // drain once the gates are released.
                        SetEOF();
                        // Reports the end position as the configured duration in milliseconds,
                        // when one is known.
                        if (_config.DurationSeconds > 0)
                        {
                            TimeUpdate?.Invoke(_config.Id, _config.DurationSeconds * 1000);
                        }
                        StateChanged?.Invoke(_config.Id, StreamState.EOF, "End of file reached");
                        return;
                    }

                    // Audio and other packets met during the hunt are freed and skipped; audio
                    // resumes with the packets read after landing.
                    if (!seekPacket.isVideo)
                    {
                        unsafe
                        {
                        var avPacket = (AVPacket*)packetPtr;
                        ffmpeg.av_packet_free(&avPacket);
                        }
                        seekPacket.ptr = IntPtr.Zero;
                        continue;
                    }

                    int sendResult;
                    unsafe
                    {
                    sendResult = _videoDecoder.SendPacket((AVPacket*)seekPacket.ptr);
                    }
                    try
                    {
                        while (true)
                        {
                            var (decodeStatus, framePtr) = _videoDecoder.ReceiveFrame();
                            // When the decoder has no frame and the last send was refused with
                            // EAGAIN, the same packet is resent; if it is accepted, receiving
                            // continues.
                            if (decodeStatus != DecodeStatus.Success && sendResult == ffmpeg.AVERROR(ffmpeg.EAGAIN))
                            {
                                unsafe
                                {
                                sendResult = _videoDecoder.SendPacket((AVPacket*)seekPacket.ptr);
                                }
                                if (sendResult == 0)
                                    continue;
                            }
                            if (decodeStatus != DecodeStatus.Success)
                                break;

                            double ptsSeconds;
                            long framePts;
                            unsafe
                            {
                            var frame = (AVFrame*)framePtr;
                            ptsSeconds = PtsSecondsNormalized(frame->pts, _mediaSource.VideoStreamTimeBase, _mediaSource.VideoStreamStartTime);
                            framePts = frame->pts;
                            }
                            // Frames before the target are decoded and discarded; the decoder
                            // releases each one on the next ReceiveFrame.
                            if (ptsSeconds < targetSeconds)
                            {
                                lastPtsBeforeSeekTarget = framePts;
                                continue;
                            }

                            _currentVideoPts = framePts;
                            // Example: a 10 s target with frames at 9.96 s and 10.0 s leaves the
                            // previous PTS at the 9.96 s frame, so StepBackward returns to it.
                            // With no earlier frame, the previous PTS equals the current one.
                            _previousVideoPts = lastPtsBeforeSeekTarget != ffmpeg.AV_NOPTS_VALUE ? lastPtsBeforeSeekTarget : _currentVideoPts;
                            _ff.Init(ptsSeconds);
                            // Forces a capture so the landing frame becomes the pause frame.
                            _needsToCapturePauseFrame = true;
                            await HandleDecodedVideoFrame(_mediaSource.VideoStreamTimeBase, framePtr, token).ConfigureAwait(false);

                            // While paused, reject frames produced before this seek, and hold
                            // again on the landing frame with the clock stopped.
                            if (Paused)
                            {
                                // While paused, a fresh token marks anything queued before landing
                                // as stale and is pinned as the new pause token.
                                _currentSeekToken = new object();
                                _pauseSeekToken = _currentSeekToken;
                                _ff.Paused = true;
                            }
                            // Returning frees the landing packet in the finally below; the read
                            // loop then continues from where the hunt stopped reading.
                            ClearPacketQueues();
                            return;
                        }
                    }
                    finally
                    {
                        unsafe
                        {
                        // Freed after all its frames were received, whether the hunt continues,
                        // lands or fails.
                        var avPacket = (AVPacket*)seekPacket.ptr;
                        ffmpeg.av_packet_free(&avPacket);
                        }
                        seekPacket.ptr = IntPtr.Zero;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the read loop clears the pending target
                // and carries on.
                AlmeLio.Utilities.Logger.LogException(ex, _config.Control, nameof(SeekToTimeAsync));
            }
        }
        finally
        {
            _seekGateVideo.Release();
            _seekGateAudio.Release();
        }
    }

    /// <summary>
    /// Sentinels have zero pointers and are simply removed.
    /// </summary>
    private unsafe void ClearPacketQueues()
    {
        // Frees the packets still held by the queues; the queues themselves stay usable.
        if (_audioPacketQueue != null)
        {
            while (_audioPacketQueue.TryTake(out var qp))
            {
                if (qp.ptr != IntPtr.Zero)
                {
                    var avPacket = (AVPacket*)qp.ptr;
                    ffmpeg.av_packet_free(&avPacket);
                    qp.ptr = IntPtr.Zero;
                }
            }
        }

        if (_videoPacketQueue != null)
        {
            while (_videoPacketQueue.TryTake(out var qp))
            {
                if (qp.ptr != IntPtr.Zero)
                {
                    var avPacket = (AVPacket*)qp.ptr;
                    ffmpeg.av_packet_free(&avPacket);
                    qp.ptr = IntPtr.Zero;
                }
            }
        }
    }


    /// <summary>
    /// Without a decoder both report a fixed value: PTS counts as valid and the frame rate as 0.
    /// </summary>
    public bool HasValidPTS => _videoDecoder?.HasValidPTS ?? true;
    public int ActualFrameRate => _videoDecoder?.ActualFrameRate ?? 0;

    /// <summary>
    /// Replacing the token also ends a pause hold at once, since WaitForPauseAsync compares against
    /// the pinned token; the target is whole seconds only.
    /// </summary>
    public void Seek(int timeSeconds)
    {
        // Invalidate in-flight packets immediately; the read loop performs the seek.
        _currentSeekToken = new object();
        _pendingSeekTargetSeconds = timeSeconds;
    }
    /// <summary>
    /// Steps only while paused on a file. Video targets one timebase unit past the current frame,
    /// so the hunt lands on the next frame. Example: with a stream start of 0, PTS 3000 at 1/90000
    /// targets 3001/90000 s, just past the current frame's 3000/90000 s.
    /// </summary>
    public unsafe void StepForward()
    {
        if (!Paused || !_mediaSource._isFile)
        {
            return;
        }
        if(_mediaSource._isAudio)
        {
            // Audio steps half a second forward from the last decoded audio position.
            _pendingSeekTargetSeconds = Math.Max(0, _currentAudioPts * ffmpeg.av_q2d(_mediaSource.AudioStream->time_base) + .5);
            _currentSeekToken = new object();
            return;
        }
        _pendingSeekTargetSeconds = Math.Max(0, ((_currentVideoPts) + 1) * ffmpeg.av_q2d(_mediaSource.VideoStream->time_base));
        _currentSeekToken = new object();
    }
    /// <summary>
    /// Video targets the earlier frame recorded in _previousVideoPts; audio re-seeks to the last
    /// decoded audio position.
    /// </summary>
    public unsafe void StepBackward()
    {
        if (!Paused || !_mediaSource._isFile)
        {
            return;
        }
        if (_mediaSource._isAudio)
        {
            _pendingSeekTargetSeconds = Math.Max(0, _currentAudioPts * ffmpeg.av_q2d(_mediaSource.AudioStream->time_base));
            _currentSeekToken = new object();
            return;
        }
        _pendingSeekTargetSeconds = Math.Max(0, (_previousVideoPts) * ffmpeg.av_q2d(_mediaSource.VideoStream->time_base));
        _currentSeekToken = new object();
    }

    // -------------------------------------------------------------------------
    // Packet-level pre-buffer API
    // -------------------------------------------------------------------------

    public ConcurrentQueue<RawBufferPacket> RawBuffer => _packetBuffer?.RawBuffer;

    /// <summary>
    /// Creates a writer from the current attempt's media source, which exists only while an attempt
    /// runs.
    /// </summary>
    public AlmeLio.RealTime.RawWriter CreateWriter(WriteRequest wr)
    {
        AlmeLio.Utilities.Logger.LogMessage(
            _config.IsHDSource ? "Creating Raw Writer (HD)" : "Creating Raw Writer (SD)", _config.Control);
        return _mediaSource.CreateWriter(this, wr);
    }

    /// <summary>
    /// Classifies a packet as the read loop does, but without the HD case and without freeing
    /// unknown streams; the seek hunt frees every packet it gets from here itself.
    /// </summary>
    private unsafe QueuedPacket InspectPacket(nint packetIntPtr)
    {
        var item = new QueuedPacket();
        item.ptr = packetIntPtr;
        item.seekToken = _currentSeekToken;
        if (packetIntPtr == IntPtr.Zero)
            return item;
        var avPacket = (AVPacket*)packetIntPtr;
        item.corrupt = ((*avPacket).flags & ffmpeg.AV_PKT_FLAG_CORRUPT) == ffmpeg.AV_PKT_FLAG_CORRUPT;
        item.isAudio = (*avPacket).stream_index == _mediaSource.AudioStreamIndex;
        item.isVideo = (*avPacket).stream_index == _mediaSource.VideoStreamIndex;
        item.isKey = item.isVideo && (((*avPacket).flags & ffmpeg.AV_PKT_FLAG_KEY) != 0);
        item.streamIndex = (*avPacket).stream_index;

        if (_videoDecoder != null && (*avPacket).stream_index == _mediaSource.VideoStreamIndex)
        {
            item.timebase = _mediaSource.VideoStreamTimeBase;
        }
        else if (_audioDecoder != null && (*avPacket).stream_index == _mediaSource.AudioStreamIndex)
        {
            item.timebase = _mediaSource.AudioStreamTimeBase;
        }

        return item;
    }
}
