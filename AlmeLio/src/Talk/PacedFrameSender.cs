using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using AlmeLio.Utilities;

namespace AlmeLio.Talk;

/// <summary>
/// Sends pre-formed frames at a fixed real-time cadence from a dedicated
/// background thread.
///
/// Why pacing matters: if frames are written immediately when they arrive from
/// the capture pipeline (which produces them in faster-than-realtime bursts), the
/// camera's playback buffer can overflow and audio gets dropped.
///
/// Usage:
/// 1. Construct with the send callback and the inter-frame interval in milliseconds.
/// 2. Call Start() to begin the pacing thread.
/// 3. Call Enqueue() from the audio capture callback (any thread) to hand off a
///    fully-formed frame.  Never blocks.
/// 4. Call Dispose() to stop the thread and clear the queue.
///
/// Thread schedule: Stopwatch-based absolute timing with a capped Thread.Sleep.
/// Falling more than 400 ms behind resets the clock so a long GC pause or I/O
/// stall doesn't trigger a catch-up burst.
/// </summary>
internal sealed class PacedFrameSender : IDisposable
{
    /// <summary>
    /// Invoked only on the pacer thread, one frame at a time.
    /// </summary>
    private readonly Action<byte[]> _send;
    private readonly Action<Exception>? _onError;
    private readonly int _frameMs;
    private readonly int _maxQueuedFrames;
    private readonly ConcurrentQueue<byte[]> _queue = new();
    private Thread? _thread;
    private volatile bool _running;

    /// <param name="send">
    /// Called from the pacer thread for each frame in order. Exceptions are
    /// caught, passed to the <paramref name="onError"/> callback, and stop the loop.
    /// </param>
    /// <param name="frameMs">
    /// Inter-frame interval in milliseconds (minimum 1).
    /// </param>
    /// <param name="maxQueuedFrames">
    /// Back-pressure ceiling: when the queue grows above this size, the oldest
    /// frames are dropped to keep real-time pace (minimum 1).
    /// </param>
    /// <param name="onError">
    /// Invoked on the pacer thread when <paramref name="send"/> throws (e.g.
    /// the camera closed the socket). Fires at most once per pacer lifetime.
    /// </param>
    public PacedFrameSender(
        Action<byte[]> send,
        int frameMs = 20,
        int maxQueuedFrames = 20,
        Action<Exception>? onError = null)
    {
        _send = send ?? throw new ArgumentNullException(nameof(send));
        // A 0 or negative interval would make every deadline equal and send frames with no gap.
        _frameMs = Math.Max(1, frameMs);
        _maxQueuedFrames = Math.Max(1, maxQueuedFrames);
        _onError = onError;
    }

    /// <summary>Start the background pacing thread.</summary>
    public void Start()
    {
        // A second Start call does nothing while the sender runs; after Dispose a new thread can
        // be started.
        if (_running) return;
        _running = true;
        _thread = new Thread(Loop) { IsBackground = true, Name = "PacedFrameSender" };
        _thread.Start();
    }

    /// <summary>Hand off a frame for transmission. Safe to call from any thread.</summary>
    public void Enqueue(byte[] frame)
    {
        // Frames handed in before Start or after Dispose are discarded.
        if (!_running || frame == null) return;
        _queue.Enqueue(frame);
        // Drop oldest frames if backing up (keep real-time pace)
        while (_queue.Count > _maxQueuedFrames && _queue.TryDequeue(out _)) { }
    }

    /// <summary>
    /// Deadlines are absolute multiples of _frameMs from the start, so error from sleep overshoot
    /// does not add up.
    /// </summary>
    private void Loop()
    {
        var sw = Stopwatch.StartNew();
        long frameIndex = 0;

        while (_running)
        {
            frameIndex++;
            // With 20 ms frames, frame 50 is due 1000 ms after the start, however late the earlier
            // frames went out.
            long nextDeadlineMs = frameIndex * _frameMs;
            // Sleeps of 1 ms or less, and lateness down to -400 ms, fall through and send at once;
            // this is what lets slightly late frames catch up.
            long sleepMs = nextDeadlineMs - sw.ElapsedMilliseconds;

            if (sleepMs > 1)
                // Coarse sleep towards the deadline, capped at 40 ms.
                Thread.Sleep((int)Math.Min(sleepMs, 40));
            else if (sleepMs < -400)
                // Fell way behind (GC stall, camera burst): reset clock so we
                // don't send a burst to "catch up".
                frameIndex = sw.ElapsedMilliseconds / _frameMs;

            // Re-check _running after sleeping: Dispose() sets _running=false without
            // necessarily waiting for Join; checking here prevents us from trying to
            // send on a torn-down stream in the window between deadline and exit.
            if (!_running) break;

            // Drain overflow then dequeue one frame for this tick.
            while (_queue.Count > _maxQueuedFrames && _queue.TryDequeue(out _)) { }

            // At most one frame is sent per tick; an empty queue simply skips that tick.
            if (_queue.TryDequeue(out var frame))
            {
                try
                {
                    _send(frame);
                }
                catch (Exception ex)
                {
                    // Socket closed / write failure: stop the loop cleanly and
                    // report the error once.
                    if (_running)
                    {
                        // Cleared before the callback so Enqueue drops new frames at once and
                        // onError fires only once.
                        _running = false;
                        try { _onError?.Invoke(ex); }
                        catch (Exception cbEx) { Logger.LogException(cbEx, "PacedFrameSender onError"); }
                    }
                    // The loop ends after any send failure even if _running was already false.
                    break;
                }
            }
        }
    }

    /// <summary>
    /// It may return before the thread exits, because the join is limited to 500 ms; the loop's
    /// _running check covers that gap.
    /// </summary>
    public void Dispose()
    {
        _running = false;
        var t = _thread;
        _thread = null;
        // Don't join when disposed from the pacer thread itself (e.g. from onError).
        if (t != null && t != Thread.CurrentThread)
        {
            try { t.Join(500); } catch { }
        }
        // Runs after the join, so frames still queued are discarded and never sent.
        _queue.Clear();
    }
}
