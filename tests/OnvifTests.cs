using System.Buffers.Binary;
using System.Drawing;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using AlmeLio;
using AlmeLio.Enums;
using AlmeLio.Imaging;
using AlmeLio.Objects;
using AlmeLio.Onvif;
using AlmeLio.PTZController;
using AlmeLio.Server;
using AlmeLio.YUVTools;
using ConfigurationData;
using Emgu.CV.Structure;
using Xunit;

namespace Tests;

/// <summary>
/// ONVIF devices and PTZ: a small ONVIF camera on 127.0.0.1 (OnvifResponder) found, connected,
/// moved and read by the program's own classes; VISCA and OSC moves caught on local sockets.
/// </summary>
[Collection("Statics")]
public class OnvifTests
{
    private static readonly XNamespace Tt = "http://www.onvif.org/ver10/schema";

    // A camera of the responder, as the ONVIF set-up leaves it: its device address and login,
    // ONVIF PTZ.
    private static Camera OnvifCamera(OnvifResponder device, Action<objectsCamera> setup = null)
    {
        var cam = Statics.NewCamera(DeviceTypesVideo.File);
        var oc = cam.CameraObject;
        oc.settings.onvifident = device.DeviceUrl;
        oc.settings.login = OnvifResponder.User;
        oc.settings.password = OnvifResponder.Password;
        oc.ptzprovider = (int)PTZ.PTZProvider.Onvif;
        setup?.Invoke(oc);
        return cam;
    }

    private static void Remove(Camera cam)
    {
        if (cam.IsEnabled)
        {
            cam.Disable();
            CameraTests.WaitFor(() => !cam.IsEnabled, 10);
        }
        Statics.Controls.Remove(cam);
        cam.Dispose();
    }

    [Fact]
    public async Task DiscoveryFindsTheDevice()
    {
        using var device = new OnvifResponder();
        device.StartDiscovery();
        await Discovery.Discover(3, true, false);
        Assert.Contains(Discovery.DiscoveredDevices, d => d.XAddresses.Contains(device.DeviceUrl) && d.Mfr == "TestCam" && d.Model == "T100");
    }

    // The camera's ONVIF connect of the API: its profiles by resolution, with the stream address
    // pointed at the RTSP port given.
    [Fact]
    public async Task ConnectListsTheProfilesWithTheirStreams()
    {
        using var device = new OnvifResponder();
        var cam = OnvifCamera(device);
        try
        {
            string reply = await JsonProcessor.LoadJson(cam.ObjectID, 2, "en", "onvifdiscover",
                $"onvifdiscover&un={OnvifResponder.User}&pwd={OnvifResponder.Password}&surl={device.DeviceUrl}&port=8554&timeout=5", "");
            var list = JsonNode.Parse(reply)!["list"]!.AsArray();
            Assert.Equal(2, list.Count);
            Assert.Equal("640x360: rtsp://127.0.0.1:8554/sub", list[0]!["text"]!.ToString());
            Assert.Equal(1, (int)list[0]!["value"]!);
            Assert.Equal("1920x1080: rtsp://127.0.0.1:8554/main", list[1]!["text"]!.ToString());
        }
        finally
        {
            Remove(cam);
        }
    }

    // A device whose clock is off refuses tokens stamped with the time it reports; the client
    // then stamps them with the host clock once, and the device takes that.
    [Fact]
    public async Task TokenRefusedOnTheDeviceClockIsRetriedOnTheHostClock()
    {
        using var device = new OnvifResponder { ReportedClockOffset = TimeSpan.FromHours(2) };
        var onvif = new ONVIFDevice(device.DeviceUrl, OnvifResponder.User, OnvifResponder.Password);
        try
        {
            var profiles = await onvif.Profiles();
            Assert.Equal(2, profiles.Count);
            Assert.Equal("rtsp://127.0.0.1:554/main", profiles[0].uri);
            Assert.Equal(1, device.RejectedTokens);
        }
        finally
        {
            onvif.Close();
        }
    }

    // A device without GetServices gives its service addresses through GetCapabilities.
    [Fact]
    public async Task DeviceWithoutGetServicesConnectsThroughItsCapabilities()
    {
        using var device = new OnvifResponder { WithoutGetServices = true };
        var onvif = new ONVIFDevice(device.DeviceUrl, OnvifResponder.User, OnvifResponder.Password);
        try
        {
            Assert.True(await onvif.SelectProfile(1, false));
            Assert.Equal("sub", onvif.Profile.token);
            Assert.Single(device.Received("GetCapabilities"));
            Assert.Single(device.Received("GetConfigurations"));
        }
        finally
        {
            onvif.Close();
        }
    }

    // A camera's ONVIF device on HTTPS with a self-signed certificate is reached while the
    // camera's settings leave the certificate unchecked, and not once they ask for it to be checked.
    [Fact]
    public async Task OnvifChecksTheCertificateOnlyWhenTheCameraAsks()
    {
        int reached = 0;
        using var listener = CameraTests.SelfSignedHttps(() => Interlocked.Increment(ref reached));
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        async Task<int> Requests(bool validate)
        {
            Volatile.Write(ref reached, 0);
            var cam = Statics.NewCamera(DeviceTypesVideo.File);
            cam.CameraObject.settings.onvifident = $"https://127.0.0.1:{port}/onvif/device_service";
            cam.CameraObject.settings.onvif.timeout = 5;
            cam.CameraObject.settings.validatecertificate = validate;
            try
            {
                await cam.OnvifDevice.Profiles();
                return Volatile.Read(ref reached);
            }
            finally
            {
                cam.OnvifDevice.Close();
                Remove(cam);
            }
        }
        Assert.True(await Requests(false) > 0);
        Assert.Equal(0, await Requests(true));
    }

    [Fact]
    public async Task OnvifPtzMovesAndGoesToAPreset()
    {
        using var device = new OnvifResponder();
        var cam = OnvifCamera(device);
        try
        {
            await cam.PTZ.Move(PtzCommand.Left, true, 1);
            var move = Assert.Single(device.Received("ContinuousMove"));
            var panTilt = move.Descendants(Tt + "PanTilt").Single();
            Assert.True(float.Parse(panTilt.Attribute("x")!.Value, CultureInfo.InvariantCulture) < 0);
            Assert.Equal("0", panTilt.Attribute("y")!.Value);

            Assert.Contains(cam.PTZ.PTZCommands, c => c.Name == "Front door");
            cam.PTZ.Command("Front door");
            Assert.True(CameraTests.WaitFor(() => device.Received("GotoPreset").Any(r => r.Elements().Any(e => e.Name.LocalName == "PresetToken" && e.Value == "2"))));
            Assert.Equal("Front door", cam.PTZ.ActivePreset);
        }
        finally
        {
            Remove(cam);
        }
    }

    // The imaging form: the device's settings are read, the posted value is set and all of them
    // are written back.
    [Fact]
    public async Task ImagingFormSavesOntoTheDevice()
    {
        using var device = new OnvifResponder();
        var cam = OnvifCamera(device);
        try
        {
            Assert.True(await cam.OnvifDevice.SelectProfile(0, false));
            var form = new JsonObject
            {
                ["sections"] = new JsonArray(new JsonObject { ["items"] = new JsonArray(new JsonObject { ["bindto"] = "Brightness", ["value"] = 70 }) })
            };
            await JsonProcessor.LoadJson(cam.ObjectID, 2, "en", "editonvifimaging", "editonvifimaging", form.ToJsonString());
            Assert.Equal(70, device.Brightness);
            Assert.Equal(50, device.Contrast);
            Assert.Single(device.Received("SetImagingSettings"));
        }
        finally
        {
            Remove(cam);
        }
    }

    [Fact]
    public void MotionEventRaisesTheCameraAlert()
    {
        using var device = new OnvifResponder();
        var media = new configurationDirectory
        {
            ID = Statics.Conf.MediaDirectories.Max(d => d.ID) + 1,
            Entry = Path.Combine(Path.GetTempPath(), $"onviftest-{Guid.NewGuid():N}") + Path.DirectorySeparatorChar
        };
        Statics.Conf.MediaDirectories.Add(media);
        var cam = OnvifCamera(device, oc =>
        {
            oc.settings.directoryIndex = media.ID;
            // a still picture, so the alert can only come from the device's motion event
            oc.settings.substream = CameraTests.VideoFile(false);
            oc.settings.loopfile = true;
            oc.detector.type = "onvif";
            oc.detector.enabled = true;
            oc.alerts.active = true;
            oc.alerts.mode = "detected";
        });
        try
        {
            cam.Enable();
            Assert.True(CameraTests.WaitFor(() => device.Received("PullMessages").Any(), 30));
            Assert.Equal(0, cam.AlertCount);
            device.QueueMotion(true);
            Assert.True(CameraTests.WaitFor(() => cam.AlertCount > 0, 30));
        }
        finally
        {
            Remove(cam);
        }
    }

    // A custom detector phrase written as the device sends it (Value="1") raises the alert.
    [Fact]
    public void CustomDetectorPhraseRaisesTheCameraAlert()
    {
        using var device = new OnvifResponder();
        var media = new configurationDirectory
        {
            ID = Statics.Conf.MediaDirectories.Max(d => d.ID) + 1,
            Entry = Path.Combine(Path.GetTempPath(), $"onviftest-{Guid.NewGuid():N}") + Path.DirectorySeparatorChar
        };
        Statics.Conf.MediaDirectories.Add(media);
        var detectors = Statics.Conf.ONVIFDetectors;
        Statics.Conf.ONVIFDetectors = "Name=\"Alarm\" Value=\"1\"";
        var cam = OnvifCamera(device, oc =>
        {
            oc.settings.directoryIndex = media.ID;
            oc.settings.substream = CameraTests.VideoFile(false);
            oc.settings.loopfile = true;
            oc.detector.type = "onvif";
            oc.detector.enabled = true;
            oc.alerts.active = true;
            oc.alerts.mode = "detected";
        });
        try
        {
            cam.Enable();
            Assert.True(CameraTests.WaitFor(() => device.Received("PullMessages").Any(), 30));
            device.QueueEvent("tns1:Device/Trigger/DigitalInput", "Alarm", "1");
            Assert.True(CameraTests.WaitFor(() => cam.AlertCount > 0, 30));
        }
        finally
        {
            Statics.Conf.ONVIFDetectors = detectors;
            Remove(cam);
        }
    }

    [Fact]
    public async Task ViscaMoveReachesTheCamerasSocket()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var cam = Statics.NewCamera(DeviceTypesVideo.File);
        cam.CameraObject.ptzprovider = (int)PTZ.PTZProvider.VISCA;
        cam.CameraObject.settings.ptzviscaaddress = "127.0.0.1";
        cam.CameraObject.settings.ptzviscaport = ((IPEndPoint)listener.LocalEndpoint).Port;
        var received = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var buffer = new byte[9];
            for (int n = 0; n < buffer.Length;)
                n += await stream.ReadAsync(buffer.AsMemory(n));
            await stream.WriteAsync(new byte[] { 0x90, 0x41, 0xFF }); // ACK
            return buffer;
        });
        try
        {
            await cam.PTZ.Move(PtzCommand.Up, true, 1);
            Assert.Equal(new byte[] { 0x81, 0x01, 0x06, 0x01, 0x10, 0x10, 0x03, 0x01, 0xFF }, await received.WaitAsync(TimeSpan.FromSeconds(10)));
        }
        finally
        {
            listener.Stop();
            Remove(cam);
        }
    }

    // The generic HTTP PTZ entry: a move and its stop are sent to the camera's web server.
    [Fact]
    public async Task HttpMoveAndStopReachTheCamerasWebServer()
    {
        using var web = new HttpStandIn();
        web.Files["/ptz.cgi"] = [];
        var cam = Statics.NewCamera(DeviceTypesVideo.MJPEG);
        cam.CameraObject.settings.substream = web.Url + "video.mjpg";
        cam.CameraObject.settings.ptzport = web.Port;
        cam.CameraObject.ptzprovider = (int)PTZ.PTZProvider.InternalDB;
        cam.CameraObject.ptz = Statics.PTZs.Single(p => p.Makes.Any(m => m.Name == "Generic")).id;
        try
        {
            await cam.PTZ.Move(PtzCommand.Left, true, 1);
            await cam.PTZ.Move(PtzCommand.Stop, true, 1);
            Assert.Equal(new[] { "/ptz.cgi?move=left", "/ptz.cgi?move=stop" }, web.Requests);
        }
        finally
        {
            Remove(cam);
        }
    }

    // An OSC 1.0 message: the address and type tags, zero-terminated and padded to 4 bytes, then
    // big-endian int32 arguments.
    private static (string address, int[] args) ReadOsc(byte[] packet)
    {
        int pos = 0;
        string Text()
        {
            int end = Array.IndexOf(packet, (byte)0, pos);
            var s = Encoding.ASCII.GetString(packet, pos, end - pos);
            pos = (end + 4) & ~3;
            return s;
        }
        var address = Text();
        var tags = Text();
        var args = new List<int>();
        foreach (var tag in tags.Skip(1))
        {
            Assert.Equal('i', tag);
            args.Add(BinaryPrimitives.ReadInt32BigEndian(packet.AsSpan(pos, 4)));
            pos += 4;
        }
        return (address, args.ToArray());
    }

    [Fact]
    public async Task OscMoveReachesTheCamerasSocket()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var cam = Statics.NewCamera(DeviceTypesVideo.File);
        cam.CameraObject.ptzprovider = (int)PTZ.PTZProvider.OSC;
        cam.CameraObject.settings.ptzoscaddress = "127.0.0.1";
        cam.CameraObject.settings.ptzoscport = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
        cam.CameraObject.settings.ptzoscchannel = 2;
        try
        {
            await cam.PTZ.Move(PtzCommand.Left, true, 0.5f);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var connected = ReadOsc((await udp.ReceiveAsync(cts.Token)).Buffer);
            Assert.Equal("/OBSBOT/WebCam/General/Connected", connected.address);
            var move = ReadOsc((await udp.ReceiveAsync(cts.Token)).Buffer);
            Assert.Equal("/OBSBOT/WebCam/General/SetGimbalLeft", move.address);
            Assert.Equal(new[] { 2, 50 }, move.args);
        }
        finally
        {
            Remove(cam);
        }
    }

    // A schedule entry's repeats run on past midnight into the next day, and only on the
    // repeat times of its window.
    [Fact]
    public void ScheduleEntryRunsOnItsRepeatsPastMidnight()
    {
        var friday = DateTime.Today.AddDays(((int)DayOfWeek.Friday - (int)DateTime.Today.DayOfWeek + 7) % 7);
        var entry = new objectsCameraPtzscheduleEntry { active = true, daysofweek = "5", time = friday.AddHours(23), repeat = 600, count = 8 };
        Assert.True(PTZHub.CheckRunPTZEntry(entry, friday.AddHours(23)));
        Assert.True(PTZHub.CheckRunPTZEntry(entry, friday.AddDays(1).AddMinutes(20)));
        Assert.False(PTZHub.CheckRunPTZEntry(entry, friday.AddDays(1).AddMinutes(15)));
        Assert.False(PTZHub.CheckRunPTZEntry(entry, friday.AddDays(1).AddMinutes(30)));
        Assert.False(PTZHub.CheckRunPTZEntry(entry, friday.AddDays(7).AddHours(-1)));
    }
}
