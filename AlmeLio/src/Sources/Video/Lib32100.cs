using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using AlmeLio.Objects;
using AlmeLio.Utilities;

namespace AlmeLio.Sources.Video;

/// <summary>
/// P2P video source connecting to the device over UDP
/// </summary>
internal class Lib32100 : VideoBase, IVideoSource
{
    // Private

    /// <summary>
    /// Size of bytes received from the device
    /// </summary>
    private const int BufSize = 1048576;

    /// <summary>
    /// Source configuration
    /// </summary>
    private readonly ConfigurationData.objectsCamera _source;

    private UdpClient _client;

    ///<summary>
    /// Worker task
    /// </summary>
    private Task _task;

    private ManualResetEvent _abortEV;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="source">Source configuration</param>
    public Lib32100(Objects.Camera source) : base(source, "P2P Stream")
    {
        _source = source.CameraObject;
    }

    /// <inheritdoc />
    public IWebProxy Proxy { get; set; }

    /// <summary>
    /// New frame event handler
    /// </summary>
    public event NewFrameEventHandler NewFrame;

    /// <summary>
    /// Stop event handler
    /// </summary>
    public event SourceFinishedEventHandler PlayingFinished;

    public string Source
    {
        get => _source.settings.substream;
    }

    public bool IsRunning => Helper.TaskRunning(_task);

    /// <summary>
    /// Start operation
    /// </summary>
    public void Start()
    {
        if (!IsRunning)
        {
            // Checked before any task starts so a missing address fails the caller at once instead
            // of in the worker.
            if (string.IsNullOrEmpty(_source.settings.substream))
            {
                // ReSharper disable once NotResolvedInText
                throw new ArgumentException("Video source is not specified.");
            }
            _res = ReasonToFinishPlaying.DeviceLost;

            _abortEV = new ManualResetEvent(false);
            _task = Task.Run(WorkerThread);
        }
    }

    /// <summary>
    /// Signal video source to stop its work. This target status is processed by video source.
    /// When operation is stopped PlayingFinished event is invoked
    /// </summary>
    public void Stop(ReasonToFinishPlaying res)
    {
        _res = res;

        if (IsRunning)
            _abortEV?.Set();
        else
            PlayingFinished?.Invoke(this, new PlayingFinishedEventArgs(_res));
    }

    public void Restart()
    {
        if (!IsRunning)
            return;
        _res = ReasonToFinishPlaying.Restart;
        _abortEV?.Set();
    }

    public event Statics.ErrorHandler ErrorHandler;

    /// <summary>
    /// Worker thread
    /// </summary>
    private void WorkerThread()
    {
        _res = ReasonToFinishPlaying.StoppedByUser;

        try
        {
            _client = new UdpClient();

            // UDP Connect only sets the default remote endpoint; no packets are exchanged, so
            // reaching the device is not verified here.
            _client.Connect(_source.settings.substream, _source.settings.p2pport);
        }
        catch (ApplicationException ex)
        {
            Logger.LogError(ex.Message);
        }
        catch (Exception ex)
        {
            Logger.LogException(ex);
            ErrorHandler?.Invoke(ex.Message);
            _res = ReasonToFinishPlaying.DeviceLost;
        }

        // The client is closed whether or not the connect succeeded, so the worker ends right
        // after connecting.
        try
        {
            _client?.Close();
        }
        catch (Exception ex)
        {
            Logger.LogException(ex);
        }

        _client?.Dispose();

        // Raised before the abort event is closed, so a Stop call running alongside can still
        // signal it.
        PlayingFinished?.Invoke(this, new PlayingFinishedEventArgs(_res));
        _abortEV?.Close();
    }

    public void Tick()
    {
    }
}
