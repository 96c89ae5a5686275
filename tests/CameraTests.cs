using System.Drawing;
using System.IO.Pipes;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using AlmeLio;
using AlmeLio.Analyzers;
using AlmeLio.Enums;
using AlmeLio.FFmpegHelpers;
using AlmeLio.LocalServer;
using AlmeLio.Objects;
using AlmeLio.RealTime;
using AlmeLio.Sources.Combined;
using AlmeLio.Sources.Video;
using AlmeLio.SQL;
using AlmeLio.Utilities;
using AlmeLio.YUVTools;
using ConfigurationData;
using Emgu.CV;
using Emgu.CV.Structure;
using FFmpeg.AutoGen;
using Xunit;

namespace Tests;

/// <summary>
/// A camera reading a local video file, started the way the program starts its cameras, with
/// its own source, frame path, detector and writers, its media in a folder of its own.
/// </summary>
[Collection("Statics")]
public class CameraTests
{
    // Frame i of the test videos: a white square over grey, sliding to and fro or standing
    // still.
    private static Mat Picture(int i, bool moving)
    {
        var frame = Processing.CreateMat(new Size(320, 240), new Bgr(128, 128, 128));
        int x = moving ? Math.Abs(i * 8 % 400 - 200) : 100;
        Processing.FillRectangle(frame, new Rectangle(x, 60, 120, 120), new Bgr(255, 255, 255));
        return frame;
    }

    // Frame i of a counting video: a white bar three pixels further right each frame.
    private static Mat Counting(int i)
    {
        var frame = Processing.CreateMat(new Size(320, 240), new Bgr(128, 128, 128));
        Processing.FillRectangle(frame, new Rectangle(i * 3, 60, 20, 120), new Bgr(255, 255, 255));
        return frame;
    }

    // The number of a counting video's frame, read back from where its bar stands.
    private static int FrameNumber(Mat frame)
    {
        var row = new byte[320];
        Marshal.Copy(frame.DataPointer + 120 * frame.Step, row, 0, row.Length);
        return (int)Math.Round(Array.FindIndex(row, y => y > 190) / 3.0);
    }

    internal static string VideoFile(bool moving) => VideoFile(i => Picture(i, moving), false);

    // A four-second video of 100 frames at 25 fps: H.264 written with the program's own writer,
    // whose rate of 50 gives one keyframe for the whole file (so the file reader must lose no
    // packet), or raw MJPEG, JPEG frames one after another with no timestamps (its reader takes
    // them at its usual 25 fps).
    internal static string VideoFile(Func<int, Mat> picture, bool mjpeg)
    {
        var path = Path.Combine(Path.GetTempPath(), $"camtest-{Guid.NewGuid():N}" + (mjpeg ? ".mjpeg" : ".mkv"));
        using var file = mjpeg ? File.Create(path) : null;
        var writer = new MediaWriter("Generic", "CameraTests");
        if (!mjpeg)
            writer.Open(path, 320, 240, AVCodecID.AV_CODEC_ID_H264, 50, AVCodecID.AV_CODEC_ID_NONE, 8);
        for (int i = 0; i < 100; i++)
        {
            using var frame = picture(i);
            if (mjpeg)
                file.Write(AlmeLio.Imaging.Encoder.EncodeStatic(frame));
            else
                writer.WriteFrame(frame, 0, i * System.Diagnostics.Stopwatch.Frequency / 25);
        }
        writer.Close();
        return path;
    }

    internal static Camera StartCamera(bool moving, Action<objectsCamera> setup = null)
    {
        var media = new configurationDirectory
        {
            ID = Statics.Conf.MediaDirectories.Max(d => d.ID) + 1,
            Entry = Path.Combine(Path.GetTempPath(), $"camtest-{Guid.NewGuid():N}") + Path.DirectorySeparatorChar
        };
        Statics.Conf.MediaDirectories.Add(media);

        var cam = Statics.NewCamera(DeviceTypesVideo.File);
        var oc = cam.CameraObject;
        oc.settings.directoryIndex = media.ID;
        oc.settings.substream = VideoFile(moving);
        oc.settings.loopfile = true;
        oc.detector.type = "Simple";
        oc.detector.enabled = true;
        setup?.Invoke(oc);
        cam.Enable();
        return cam;
    }

    // Waits with the devices' housekeeping ticking, as the program's housekeeping service does.
    internal static bool WaitFor(Func<bool> done, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            if (done())
                return true;
            HousekeepingService.Instance.TickAllAsync(CancellationToken.None).Wait();
            Thread.Sleep(100);
        }
        return done();
    }

    internal static void Stop(Camera cam)
    {
        cam.Disable();
        WaitFor(() => !cam.IsEnabled, 10);
        Statics.Controls.Remove(cam);
        cam.Dispose();
    }

    [Fact]
    public void DeliversFramesFromAVideoFile()
    {
        var cam = StartCamera(true);
        try
        {
            Assert.True(WaitFor(() => cam.LastFrameVersion > 10));
            using var frame = new Mat();
            Assert.True(cam.GetLastFrame(frame));
            Assert.Equal(new Size(320, 240), frame.RealSize());
            Assert.Equal((320, 240), (cam.Width, cam.Height));
        }
        finally
        {
            Stop(cam);
        }
    }

    // Played once (no loop), a file gives every one of its frames in turn at its own rate, up
    // to its last, and the camera stops at its end.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void PlaysAFileOnceAtItsOwnRate(bool mjpeg)
    {
        var shown = new List<(int number, long time)>();
        var cam = StartCamera(true, oc =>
        {
            oc.settings.substream = VideoFile(Counting, mjpeg);
            oc.settings.loopfile = false;
            oc.settings.maxframerate = 50;
        });
        IVideoSource source = null;
        try
        {
            Assert.True(WaitFor(() =>
            {
                if (source == null && cam.Source != null)
                {
                    source = cam.Source;
                    source.NewFrame += (_, e) => shown.Add((FrameNumber(e.Frame), System.Diagnostics.Stopwatch.GetTimestamp()));
                }
                return shown.Count > 0 && !cam.IsEnabled;
            }));
            // From the first frame seen once the test had hold of the source.
            int first = shown[0].number;
            Assert.InRange(first, 0, 10);
            Assert.Equal(Enumerable.Range(first, 100 - first), shown.Select(f => f.number));
            double seconds = (shown[^1].time - shown[0].time) / (double)System.Diagnostics.Stopwatch.Frequency;
            Assert.InRange(seconds / (shown.Count - 1), 0.036, 0.05);
        }
        finally
        {
            Stop(cam);
        }
    }

    // A camera on a local MJPEG stream (multipart JPEG over HTTP, as an IP camera serves it).
    [Fact]
    public void DeliversFramesFromALocalMjpegStream()
    {
        int p = HttpStandIn.FreePort();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{p}/");
        server.Start();
        _ = Task.Run(async () =>
        {
            var ctx = await server.GetContextAsync();
            ctx.Response.ContentType = "multipart/x-mixed-replace; boundary=frame";
            try
            {
                for (int i = 0; ; i++)
                {
                    using var frame = Picture(i, true);
                    var jpeg = AlmeLio.Imaging.Encoder.EncodeStatic(frame);
                    await ctx.Response.OutputStream.WriteAsync(Encoding.ASCII.GetBytes($"--frame\r\nContent-Type: image/jpeg\r\nContent-Length: {jpeg.Length}\r\n\r\n"));
                    await ctx.Response.OutputStream.WriteAsync(jpeg);
                    await ctx.Response.OutputStream.WriteAsync(Encoding.ASCII.GetBytes("\r\n"));
                    await Task.Delay(40);
                }
            }
            catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException)
            {
            }
        });

        var cam = Statics.NewCamera(DeviceTypesVideo.MJPEG);
        cam.CameraObject.settings.substream = $"http://127.0.0.1:{p}/video.mjpg";
        cam.Enable();
        try
        {
            Assert.True(WaitFor(() => cam.LastFrameVersion > 10));
            Assert.Equal((320, 240), (cam.Width, cam.Height));
        }
        finally
        {
            Stop(cam);
        }
    }

    // A DVR channel of the Qt504 model, relayed to its pipe: the DVR answers the login and the
    // setup packet, then sends the channel's stream once the channel is asked for.
    [Fact]
    public void DvrChannelIsRelayedToItsPipeAfterTheLogin()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var stream = Encoding.ASCII.GetBytes("the channel's stream");
        TcpClient device = null;
        _ = Task.Run(() =>
        {
            device = listener.AcceptTcpClient();
            var s = device.GetStream();
            s.ReadExactly(new byte[144]);
            s.Write(new byte[532]);
            s.ReadExactly(new byte[88]);
            s.Write(new byte[532]);
            s.ReadExactly(new byte[60]);
            s.Write(new byte[124]);
            s.Write(stream);
        });
        var pipe = new NamedPipe("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, 0, "admin", "secret", DVRModel.Qt504);
        pipe.Start();
        try
        {
            using var client = new NamedPipeClientStream(".", pipe.PipeName, PipeDirection.In);
            client.Connect(5000);
            var relayed = new byte[stream.Length];
            client.ReadExactly(relayed);
            Assert.Equal(stream, relayed);
        }
        finally
        {
            pipe.Stop();
            device?.Dispose();
            listener.Stop();
        }
    }

    // The web server's MJPEG stream of a camera, at the camera's own size: its grey picture
    // fills the frame from edge to edge.
    [Fact]
    public async Task MjpegStreamFillsItsFrameAtTheCamerasProportions()
    {
        int port = HttpStandIn.FreePort();
        var server = new AgentDVRServer();
        var cam = StartCamera(false);
        try
        {
            Assert.True(WaitFor(() => cam.LastFrameVersion > 0));
            server.Start(port);
            using var http = new HttpClient();
            using var body = await http.GetStreamAsync($"http://127.0.0.1:{port}/video.mjpg?oid={cam.ObjectID}");
            var head = new List<byte>();
            while (!Encoding.ASCII.GetString(head.ToArray()).EndsWith("\r\n\r\n"))
                head.Add((byte)body.ReadByte());
            var jpeg = new byte[int.Parse(Encoding.ASCII.GetString(head.ToArray()).Split("Content-length: ")[1].Trim())];
            await body.ReadExactlyAsync(jpeg);

            using var frame = AlmeLio.Imaging.Decoder.DecodeStatic(jpeg);
            Assert.Equal(new Size(320, 240), frame.RealSize());
            var row = new byte[320];
            Marshal.Copy(frame.DataPointer + 30 * frame.Step, row, 0, row.Length);
            Assert.All(new[] { row[2], row[160], row[317] }, y => Assert.InRange(y, 110, 150));
        }
        finally
        {
            server.Stop();
            Stop(cam);
        }
    }

    [Fact]
    public void DetectsMotionAndRaisesItsAlert()
    {
        var cam = StartCamera(true, oc =>
        {
            oc.alerts.active = true;
            oc.alerts.mode = "detected";
        });
        try
        {
            Assert.True(WaitFor(() => cam.AlertCount > 0));
            Assert.True(cam.AnalyzerLevel > 0);
        }
        finally
        {
            Stop(cam);
        }
    }

    // The same camera on a picture that does not change: the detector settles and no alert is
    // raised.
    [Fact]
    public void StillPictureRaisesNoAlert()
    {
        var cam = StartCamera(false, oc =>
        {
            oc.alerts.active = true;
            oc.alerts.mode = "detected";
        });
        try
        {
            Assert.True(WaitFor(() => cam.LastFrameVersion > 10));
            var until = DateTime.UtcNow.AddSeconds(4);
            WaitFor(() => DateTime.UtcNow > until);
            Assert.Equal(0, cam.AlertCount);
        }
        finally
        {
            Stop(cam);
        }
    }

    // A Hikvision camera that ends its event stream (as it does when it restarts) has the stream
    // opened again, so its motion events keep coming.
    [Fact]
    public void HikvisionEventStreamIsOpenedAgainWhenTheCameraEndsIt()
    {
        int port = HttpStandIn.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        int streams = 0;
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); }
                catch { return; }
                if (ctx.Request.Url!.AbsolutePath == "/ISAPI/Event/notification/alertStream")
                {
                    Interlocked.Increment(ref streams);
                    ctx.Response.ContentType = "multipart/mixed; boundary=boundary";
                    await ctx.Response.OutputStream.WriteAsync(Encoding.ASCII.GetBytes(
                        "--boundary\r\nContent-Type: application/xml\r\n\r\n<EventNotificationAlert><eventType>VMD</eventType><eventState>active</eventState></EventNotificationAlert>\r\n"));
                }
                else
                    ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        });
        var cam = Statics.NewCamera(DeviceTypesVideo.File);
        cam.CameraObject.settings.substream = $"http://127.0.0.1:{port}/video";
        cam.CameraObject.detector.hikvisionPort = port;
        var hikvision = new MotionHikvision(cam);
        try
        {
            hikvision.Initialise();
            Assert.True(WaitFor(() => Volatile.Read(ref streams) >= 2, 15));
        }
        finally
        {
            hikvision.Close();
            listener.Stop();
            Statics.Controls.Remove(cam);
            cam.Dispose();
        }
    }

    // A Hikvision camera on HTTPS with a self-signed certificate is reached while its settings
    // leave the certificate unchecked, and refused once they ask for it to be checked.
    [Fact]
    public async Task HikvisionChecksTheCertificateOnlyWhenTheCameraAsks()
    {
        using var listener = SelfSignedHttps();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        async Task<bool> Connects(bool validate)
        {
            var cam = Statics.NewCamera(DeviceTypesVideo.File);
            cam.CameraObject.settings.substream = $"http://127.0.0.1:{port}/video";
            cam.CameraObject.settings.validatecertificate = validate;
            cam.CameraObject.detector.hikvisionSSL = true;
            cam.CameraObject.detector.hikvisionPort = port;
            var hikvision = new MotionHikvision(cam);
            try
            {
                hikvision.Initialise();
                return await hikvision.TestConnectionAsync();
            }
            finally
            {
                hikvision.Close();
                Statics.Controls.Remove(cam);
                cam.Dispose();
            }
        }
        Assert.True(await Connects(false));
        Assert.False(await Connects(true));
    }

    // An HTTPS server on 127.0.0.1 with a self-signed certificate that answers each request with
    // an empty 200; reached is called for each request that comes through the handshake.
    internal static TcpListener SelfSignedHttps(Action reached = null)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch { return; }
                _ = Task.Run(async () =>
                {
                    using (client)
                    using (var ssl = new SslStream(client.GetStream()))
                    {
                        try
                        {
                            await ssl.AuthenticateAsServerAsync(certificate);
                            var reader = new StreamReader(ssl, Encoding.ASCII, false, 1024, true);
                            if (await reader.ReadLineAsync() == null)
                                return;
                            while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                            reached?.Invoke();
                            await ssl.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                        }
                        catch
                        {
                            // a client that refuses the certificate closes the connection
                        }
                    }
                });
            }
        });
        return listener;
    }

    [Fact]
    public void RecordsAClipOfTheMotion()
    {
        var cam = StartCamera(true, oc =>
        {
            oc.detector.recordmode = (int)RecordMode.Detect;
            oc.recorder.minrecordtime = 1;
            oc.recorder.maxrecordtime = 3;
            oc.recorder.inactiverecord = 1;
        });
        try
        {
            Assert.True(WaitFor(() => cam.Recording));
            Assert.True(WaitFor(() => !cam.Recording && Directory.Exists(cam.Folder) &&
                                      Directory.GetFiles(cam.Folder, "*" + cam.FileExtension).Any(f => new FileInfo(f).Length > 1000)));
        }
        finally
        {
            Stop(cam);
        }
    }

    [Fact]
    public void SavesASnapshotToItsFolder()
    {
        var cam = StartCamera(true);
        try
        {
            Assert.True(WaitFor(() => cam.LastFrameVersion > 0));
            var path = cam.SaveFrame("manual", false);
            Assert.StartsWith(cam.Folder + "grabs", path);
            Assert.True(new FileInfo(path).Length > 0);
        }
        finally
        {
            Stop(cam);
        }
    }

    // A camera whose stream is not up yet (an ONVIF camera still choosing its profile, or one
    // that could not) declines a raw recording, so the recorder encodes instead.
    [Fact]
    public void SourceNotYetStreamingDeclinesARawRecording()
    {
        var cam = Statics.NewCamera(DeviceTypesVideo.File);
        try
        {
            var source = new AlmeLio.Sources.Combined.FFAsync.AsyncMediaSourceAdapter(cam);
            source.InitForCamera();
            Assert.False(source.RequestRecord((_, _) => { }));
            source.Dispose();
        }
        finally
        {
            Statics.Controls.Remove(cam);
            cam.Dispose();
        }
    }
}
