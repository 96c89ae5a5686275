/*
 * Turns a still image, read from a local file or fetched over HTTP, into a video feed. Initialize
 * copies camera settings into fields, and Start launches StreamingWorkerLoop under the lock. The
 * loop calls FetchAndDecodeFrameAsync whenever ShouldEmitFrame allows, repeating the last decoded
 * frame until the reload interval elapses. Stop cancels the loop's token, and the loop's finally
 * block raises PlayingFinished with the stored reason. GetFrame uses the same fetch path for a
 * one-off image without starting the loop.
 */
using AlmeLio.Objects;
using System;
using System.Buffers;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using AlmeLio.Utilities;

namespace AlmeLio.Sources.Video;

internal class ImageStream : VideoBase, IVideoSource
{
    private Camera _source;
    private int _reloadInterval;
    private string _url;
    private Task _streamingTask;
    private string _login;
    private int _requestTimeout;
    private string _password;
    private bool _useHttp10;
    public AutoResetEvent ExitEvent;
    private CancellationTokenSource _cancellationTokenSource;
    private bool _appendFake;
    /// <summary>
    /// Taken from the decoder pool in the constructor and handed back in Dispose; shared by the
    /// streaming loop and GetFrame.
    /// </summary>
    private readonly Imaging.Decoder _decoder;

    private static readonly Random _random = new();
    private const int MaxImageBytes = 33554432;    // 32 MB - max expected image size
    /// <summary>
    /// Used only for local files. ArrayPool.Create keeps arrays up to 32 MB, and larger requests
    /// are allocated without pooling.
    /// </summary>
    private static readonly ArrayPool<byte> _filePool = ArrayPool<byte>.Create(
        maxArrayLength: MaxImageBytes,    // 32 MB - max expected file size
        maxArraysPerBucket: 16);     // allow a few concurrent cameras

    /// <summary>
    /// Starts at MinValue, so the first loop pass always fetches instead of repeating an empty
    /// frame.
    /// </summary>
    private DateTime _lastFrameTimestamp = DateTime.MinValue;

    public ImageStream(Camera source) : base(source, "ImageStream")
    {
        _source = source;
        Initialize();
        _decoder = Imaging.DecoderPool.Pool.Get();
    }

    public void Initialize()
    {
        var s = _source.CameraObject.settings;

        // Credentials
        _login = s.login;
        _password = s.password;

        // Templated connection options
        var cookies = s.cookies ?? "";
        // The [USERNAME], [PASSWORD] and [CHANNEL] placeholders in the cookie and header templates
        // are replaced with the login, the password and the PTZ channel.
        cookies = cookies.Replace("[USERNAME]", _login).Replace("[PASSWORD]", _password).Replace("[CHANNEL]", s.ptzchannel);
        var headers = s.headers ?? "";
        headers = headers.Replace("[USERNAME]", _login).Replace("[PASSWORD]", _password).Replace("[CHANNEL]", s.ptzchannel);
        _cookies = cookies;
        _headers = headers;

        // The configured timeout goes through ClampTimeout with bounds of 1000 and 45 000.
        _requestTimeout = RealTime.FFmpegBase.ClampTimeout(s.timeout, 1000, 45_000);
        _useHttp10 = s.usehttp10;
        _userAgent = s.useragent;
        // A value of zero or less turns off frame reuse, so every emitted frame triggers a fresh
        // fetch.
        _reloadInterval = s.imagereloadinterval;
        _appendFake = s.appendfake;
    }

    public IWebProxy Proxy { get; set; }
    public event Statics.ErrorHandler ErrorHandler;
    public event NewFrameEventHandler NewFrame;
    public event SourceFinishedEventHandler PlayingFinished;

    public virtual string Source
    {
        get
        {
            return _source?.CameraObject?.settings?.substream ?? "";
        }
    }

    public bool IsRunning => Helper.TaskRunning(_streamingTask);

    /// <summary>
    /// Get a single frame from the specified URL without starting a continuous stream.
    /// </summary>
    public async Task<Emgu.CV.Mat> GetFrame(string url, CancellationToken ct)
    {
        try
        {
            // Surrounding quotes are stripped. Any failure is logged, reported through
            // ErrorHandler and returned as null.
            return await FetchAndDecodeFrameAsync(url.Trim('"'), ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex.Message, _source, false, nameof(GetFrame));
            ErrorHandler?.Invoke($"Failed to get frame: {ex.Message}");
            return null;
        }
    }

    private void Start(string url)
    {
        using (_lock.EnterScope())
        {
            if (IsRunning)
                return;

            _url = url.Trim('"');
            _res = ReasonToFinishPlaying.DeviceLost;

            _cancellationTokenSource = new CancellationTokenSource();
            // The async method is called directly rather than through Task.Run, so it runs on the
            // calling thread, inside the lock, until its first await.
            _streamingTask = StreamingWorkerLoop(_cancellationTokenSource.Token);
        }
    }

    /// <summary>
    /// Stop the video source.
    /// </summary>
    public void Stop(ReasonToFinishPlaying res)
    {
        using (_lock.EnterScope())
        {
            // With no loop running there is no finally block to raise PlayingFinished, so it is
            // raised here.
            if (!IsRunning)
            {
                PlayingFinished?.Invoke(this, new PlayingFinishedEventArgs(res));
                return;
            }

            _res = res;
            // The reason is stored before cancelling so that the loop's finally block reports it.
            _cancellationTokenSource?.Cancel();
        }
    }

    public void Restart()
    {
        Stop(ReasonToFinishPlaying.Restart);
    }

    private async Task StreamingWorkerLoop(CancellationToken token)
    {
        var errorCount = 0;
        var lastFrame = new Emgu.CV.Mat();
        try
        {
            while (!token.IsCancellationRequested && !Statics.ShuttingDown)
            {
                if (!ShouldEmitFrame())
                {
                    // When it is not yet time for a frame, the loop polls again after 50 ms.
                    await Task.Delay(50, token);
                    continue;
                }

                try
                {
                    // Repeat the last frame until the reload interval has passed
                    if (_reloadInterval > 0 && lastFrame != null &&
                        (DateTime.UtcNow - _lastFrameTimestamp).TotalSeconds < _reloadInterval)
                    {
                        // With an interval of 5, every frame emitted within 5 seconds of the last
                        // successful fetch reuses lastFrame.
                        _newFrameEventArgs.SetData(lastFrame);
                        NewFrame?.Invoke(_control, _newFrameEventArgs);
                        continue;
                    }

                    var frame = await FetchAndDecodeFrameAsync(_url, token).ConfigureAwait(false);
                    if (frame != null)
                    {
                        // Copying into lastFrame keeps a single Mat that is reused for repeats and
                        // disposed when the loop ends.
                        frame.CopyTo(lastFrame);
                        _lastFrameTimestamp = DateTime.UtcNow;
                        _newFrameEventArgs.SetData(lastFrame);
                        NewFrame?.Invoke(_control, _newFrameEventArgs);
                        // A successful fetch resets the count of consecutive errors.
                        errorCount = 0;
                    }

                    await Task.Delay(20, token).ConfigureAwait(false);
                }
                catch (ThreadAbortException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    ErrorHandler?.Invoke(ex.Message);
                    errorCount++;
                    // The fourth consecutive failure ends the stream with DeviceLost; earlier
                    // failures retry after 250 ms.
                    if (errorCount > 3)
                    {
                        _res = ReasonToFinishPlaying.DeviceLost;
                        return;
                    }

                    await Task.Delay(250, token).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            _cancellationTokenSource?.Dispose();
            // Raised on every exit path, whether the loop ends by cancellation, by shutdown or
            // after too many errors.
            PlayingFinished?.Invoke(this, new PlayingFinishedEventArgs(_res));
            ExitEvent?.Set();
            lastFrame?.Dispose();
        }
    }

    // Fetch one frame (local file or HTTP) and decode it.
    private async Task<Emgu.CV.Mat> FetchAndDecodeFrameAsync(string url, CancellationToken cancellationToken)
    {
        byte[] buffer;
        int bytesRead;

        // An existing file path is read from disk; anything else is treated as a URL.
        if (File.Exists(url))
        {
            // Local file — read into a pooled buffer.
            buffer = null;
            bytesRead = 0;
            try
            {
                var numTries = 0;
                // Up to 10 open attempts are made 500 ms apart, so a file held by another process
                // is waited on for about 5 seconds.
                while (numTries < 10)
                {
                    numTries++;

                    try
                    {
                        using (FileStream fs = File.Open(url, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            if (fs.Length > int.MaxValue)
                                throw new InvalidDataException("File is too large to buffer in memory.");

                            var length = (int)fs.Length;
                            // Rent can return an array larger than length, so bytesRead, not
                            // buffer.Length, is passed to the decoder.
                            buffer = _filePool.Rent(length);
                            await fs.ReadExactlyAsync(buffer, 0, length, cancellationToken).ConfigureAwait(false);
                            bytesRead = length;
                            break;
                        }
                    }
                    catch (IOException)
                    {
                        // The file is in use by another process. Wait and retry.
                        if (buffer is not null)
                        {
                            _filePool.Return(buffer);
                            buffer = null;
                        }
                        await Task.Delay(500, cancellationToken).ConfigureAwait(false);
                    }
                }

                // Reached when every attempt failed or the file is empty.
                if (buffer == null || bytesRead == 0)
                    throw new ApplicationException("Failed to load image data from file.");

                return _decoder.DecodeSingleImage(buffer, bytesRead);
            }
            finally
            {
                // The buffer is returned here whether decoding succeeded or threw.
                if (buffer != null)
                    _filePool.Return(buffer);
            }
        }
        else
        {
            // HTTP source — response read into a buffer sized from the remote
            // Content-Length (when present, up to the maximum image size) and
            // returned to the pool at the end.
            var requestUrl = BuildRequestUrl(url);
            var co = new ConnectionOptions
            {
                source = requestUrl,
                cookies = _cookies,
                headers = _headers,
                userAgent = _userAgent,
                username = _login,
                password = _password,
                useHttp10 = _useHttp10,
                requestTimeout = _requestTimeout,
                trustAllCertificates = !_source.CameraObject.settings.validatecertificate,
            };

            using (var responseStream = await co.GetStreamAsync(cancellationToken).ConfigureAwait(false))
            {
                // The initial size is the Content-Length capped at 32 MB, or 64 KB when the length
                // is missing or zero.
                buffer = ArrayPool<byte>.Shared.Rent(
                    co.ContentLength is > 0 ? (int)Math.Min(co.ContentLength.Value, MaxImageBytes) : 65536);
                try
                {
                    bytesRead = 0;
                    while (true)
                    {
                        // A full buffer doubles in size, capped at 32 MB, so 65 536 bytes grows to
                        // 131 072. Once 32 MB are held and the buffer is full, reading stops with
                        // an error.
                        if (bytesRead == buffer.Length)
                        {
                            if (bytesRead >= MaxImageBytes)
                                throw new InvalidDataException("Image is too large to buffer in memory.");

                            // More data arrived than the buffer holds; grow it.
                            var bigger = ArrayPool<byte>.Shared.Rent(Math.Min(buffer.Length * 2, MaxImageBytes));
                            Buffer.BlockCopy(buffer, 0, bigger, 0, bytesRead);
                            ArrayPool<byte>.Shared.Return(buffer);
                            buffer = bigger;
                        }

                        int n = await responseStream.ReadAsync(buffer, bytesRead, buffer.Length - bytesRead, cancellationToken).ConfigureAwait(false);
                        // A zero-byte read marks the end of the response body.
                        if (n == 0) break;
                        bytesRead += n;
                    }

                    if (bytesRead == 0)
                        throw new ApplicationException("Failed to load image data from stream.");

                    return _decoder.DecodeSingleImage(buffer, bytesRead);
                }
                finally
                {
                    if (buffer != null)
                        ArrayPool<byte>.Shared.Return(buffer);
                }
            }
        }
    }

    private string BuildRequestUrl(string baseUrl)
    {
        var url = Tokenise(baseUrl);

        if (_appendFake)
        {
            var fake = $"fake={_random.Next()}";
            // The cache-busting parameter is joined with '&' if the URL already has a query, and
            // with '?' otherwise.
            url += url.Contains("?") ? "&" + fake : "?" + fake;
        }

        return url;
    }

    public void Tick()
    {
    }

    public void Start()
    {
        // The substream setting holds the file path or URL.
        Start(Source.Trim('"'));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Returns the decoder that was taken in the constructor.
            Imaging.DecoderPool.Pool.Return(_decoder);
            _cancellationTokenSource?.Dispose();
        }

        base.Dispose(disposing);
    }
}
