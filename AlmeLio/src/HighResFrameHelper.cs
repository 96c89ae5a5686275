/*
 * Produces a processed high-resolution still for a camera by fetching a JPEG from its photo URL,
 * falling back to a supplied frame or the camera's last frame. GetHighResFrame asks
 * GetHighResSourceAsync for a source, which under one lock applies a failure backoff, serves a
 * copy of a cached image under one second old, or joins the single shared fetch task. The fetch
 * goes through a semaphore that serializes use of the lazily created image stream, swaps its
 * result into the cache and clears the in-flight task. Reset and Close cancel that fetch, and
 * Close also releases the cache and the stream.
 */
using AlmeLio;
using AlmeLio.Enums;
using AlmeLio.Objects;
using AlmeLio.Objects.Helpers;
using AlmeLio.YUVTools;
using Emgu.CV;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using static System.Net.Mime.MediaTypeNames;

public sealed class HighResFrameHelper
{

    private readonly Lock _highResLock = new();
    /// <summary>
    /// When true, the next fetch calls Initialize on the image stream; it starts true so the first
    /// fetch initializes.
    /// </summary>
    private bool _resetImageStream = true;

    /// <summary>
    /// Per-fetch source with a five-second timeout; Reset and Close cancel it, which ends the fetch
    /// without counting as a failure.
    /// </summary>
    private CancellationTokenSource _fetchCts;

    /// <summary>
    /// The cache owns this image and readers get clones; its timestamp decides the one-second reuse
    /// window.
    /// </summary>
    private Mat _cachedHighResSource;
    private long _cachedHighResTicks;
    /// <summary>
    /// Callers that arrive while a fetch runs await this task instead of starting another.
    /// </summary>
    private Task<Mat> _inFlightHighResTask;

    private AlmeLio.Sources.Video.ImageStream _imgStream;
    private readonly SemaphoreSlim _imgStreamGate = new(1, 1);
    private readonly TimeSpan _jpegFetchTimeout = TimeSpan.FromSeconds(5);
    private readonly Camera _cam;
    private readonly TransformsProcessor _transformsProcessor;
    public bool JpegFailed { get; private set; }
    private long _lastFailureTicks = 0;
    /// <summary>
    /// Backoff length in Stopwatch ticks; the default of 10 seconds gives 10 × Stopwatch.Frequency.
    /// </summary>
    private readonly long _retryIntervalTicks;

    public HighResFrameHelper(Camera cam, int retryIntervalSeconds = 10)
    {
        _cam = cam;
        _transformsProcessor = new TransformsProcessor(cam);

        // A zero or negative interval falls back to 10 seconds.
        if (retryIntervalSeconds <= 0) retryIntervalSeconds = 10;
        _retryIntervalTicks = Stopwatch.Frequency * retryIntervalSeconds;
    }

    public void Reset()
    {
        lock (_highResLock)
        {
            _resetImageStream = true;
            JpegFailed = false;
            _lastFailureTicks = 0;
            // Zeroing the cache time makes the cached image fail the one-second age check, so the
            // next request fetches anew.
            _cachedHighResTicks = 0;

            _fetchCts?.Cancel();
        }
    }

    public void Close()
    {
        // Stop background work first (don't block here)
        lock (_highResLock)
        {
            _fetchCts?.Cancel();
        }

        // Holding the gate keeps a running fetch off the stream while it is disposed below; the
        // wait is capped at one second.
        bool gateAcquired = _imgStreamGate.Wait(millisecondsTimeout: 1000);

        try
        {
            Mat cached;
            AlmeLio.Sources.Video.ImageStream imgStream;

            lock (_highResLock)
            {
                cached = _cachedHighResSource;
                _cachedHighResSource = null;

                imgStream = gateAcquired ? _imgStream : null;
                _imgStream = null;
                _resetImageStream = true;

                _inFlightHighResTask = null;
                _fetchCts?.Dispose();
                _fetchCts = null;
            }

            // The cached image is disposed after the lock is released.
            cached?.Dispose();

            // Only dispose _imgStream if we are not currently using it.
            imgStream?.Dispose();
        }
        finally
        {
            if (gateAcquired)
                _imgStreamGate.Release();
        }
    }

    public async Task<Mat> GetHighResFrame(bool useJpegURL, Mat frameToUseInstead = null, ResizeMode resizeMode = ResizeMode.Native)
    {
        var working = new Mat();
        bool jpegSucceeded = false;

        try
        {
            var purl = _cam.PhotoURL;

            // Get the working source (prefetched / cached / fallback)
            using var jpegMat = await GetHighResSourceAsync(useJpegURL, purl).ConfigureAwait(false);
            // A null source covers JPEG use being off, no URL, backoff, cancellation or failure;
            // the fallback below then fills working.
            if (jpegMat != null)
            {
                Processing.Resize(jpegMat, working, resizeMode);
                var proc = _transformsProcessor.ProcessImagePipeline(working, false, _cam.CameraObject.dewarp.enabled);
                // If the pipeline returns a different Mat, working is replaced by a clone of it
                // and the old buffer is disposed, so the caller gets a single Mat it owns.
                if (proc != working)
                {
                    var moved = proc.Clone();
                    working.Dispose();
                    working = moved;
                }

                _transformsProcessor.TimestampProcessor.TimestampFrame(working);
                jpegSucceeded = true;
            }

            if (!jpegSucceeded)
            {
                // Fallback to frame to use instead if provided
                if (frameToUseInstead != null)
                {
                    Processing.Resize(frameToUseInstead, working, resizeMode);
                }
                else
                {
                    _cam.GetLastFrame(working, resizeMode);
                }
            }

            return working;
        }
        catch
        {
            // On success the caller owns working, so it is disposed only on an exception.
            working.Dispose();
            throw;
        }
    }


    private async Task<Mat> GetHighResSourceAsync(bool useJpegURL, string purl)
    {
        if (!useJpegURL || string.IsNullOrEmpty(purl))
            return null;

        long now = Stopwatch.GetTimestamp();

        Task<Mat> myTask;

        lock (_highResLock)
        {
            // Still inside backoff window?
            if (JpegFailed && (now - _lastFailureTicks) < _retryIntervalTicks)
            {
                return null; // immediately fallback to last frame
            }

            // Serve clone of cache if recent
            if (_cachedHighResSource != null && (now - _cachedHighResTicks) < (Stopwatch.Frequency))
            {
                return _cachedHighResSource.Clone();
            }

            if (_inFlightHighResTask == null || _inFlightHighResTask.IsCompleted)
            {
                _fetchCts?.Dispose();
                // The new source times out after five seconds, which surfaces as cancellation
                // rather than as a failure.
                _fetchCts = new CancellationTokenSource(_jpegFetchTimeout);
                _inFlightHighResTask = FetchHighResAndCacheAsync(purl, _fetchCts.Token);
            }

            myTask = _inFlightHighResTask;
        }

        // Wait for it outside the lock
        var mat = await myTask.ConfigureAwait(false);
        if (mat == null) return null;

        // Return a clone so the cached one stays safe for other readers
        lock (_highResLock)
        {
            // The fetched Mat is the cache object itself, so a fresh clone is taken under the
            // lock; the result is null if Close cleared the cache meanwhile.
            return _cachedHighResSource?.Clone();
        }
    }

    private async Task<Mat> FetchHighResAndCacheAsync(string purl, CancellationToken ct)
    {
        try
        {
            var mat = await FetchHighResFromJpegAsync(purl, ct).ConfigureAwait(false);
            if (mat == null)
            {
                MarkAsFailed();
                return null;
            }

            Mat old = null;
            lock (_highResLock)
            {
                JpegFailed = false;
                old = _cachedHighResSource;
                // The new image replaces the cache and clears the failure flag; the previous image
                // is disposed once the lock is released.
                _cachedHighResSource = mat;
                _cachedHighResTicks = Stopwatch.GetTimestamp();
            }
            old?.Dispose();
            return mat;
        }
        catch (OperationCanceledException)
        {
            // It's a manual stop or a timeout - Don't treat as failure.
            return null;
        }
        catch
        {
            MarkAsFailed();
            return null;
        }
        finally
        {
            lock (_highResLock)
            {
                // Clearing the task lets a later request, after the cache ages out, start a new
                // fetch.
                _inFlightHighResTask = null;
            }
        }
    }

    private void MarkAsFailed()
    {
        lock (_highResLock)
        {
            JpegFailed = true;
            // This time starts the backoff window checked in GetHighResSourceAsync.
            _lastFailureTicks = Stopwatch.GetTimestamp();
            _resetImageStream = true; // Reset for a fresh start after the retry cooldown
        }
    }

    private async Task<Mat> FetchHighResFromJpegAsync(string purl, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(purl))
            return null;

        // Waiting with the token means a cancel or timeout while queued throws
        // OperationCanceledException, which the caller treats as a non-failure.
        await _imgStreamGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _imgStream ??= new AlmeLio.Sources.Video.ImageStream(_cam);

            bool shouldInit;
            lock (_highResLock)
            {
                // Reading and clearing the flag together under the lock means each reset triggers
                // a single Initialize.
                shouldInit = _resetImageStream;
                if (_resetImageStream) _resetImageStream = false;
            }

            if (shouldInit)
            {
                _imgStream.Initialize();
            }

            // IMPORTANT: clone outside any lock, and dispose _imgStream safely elsewhere
            var m = await _imgStream.GetFrame(purl, ct).ConfigureAwait(false);
            // A null frame gives a null result, which the caller records as a failure.
            return m?.Clone();
        }
        finally
        {
            _imgStreamGate.Release();
        }
    }

}
