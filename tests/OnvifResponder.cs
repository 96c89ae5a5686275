using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace Tests;

/// <summary>
/// A small ONVIF camera on 127.0.0.1 for the tests: the device, media, PTZ, imaging and events
/// services over SOAP 1.2 (HttpListener), with WS-Security UsernameToken checks against its
/// own clock, and a WS-Discovery responder on UDP 3702 that answers probes with its address.
/// Every authorised request body is kept in <see cref="Requests"/>.
/// </summary>
internal sealed class OnvifResponder : IDisposable
{
    public const string User = "admin";
    public const string Password = "secret";
    private static readonly XNamespace S = "http://www.w3.org/2003/05/soap-envelope";
    private static readonly XNamespace Tt = "http://www.onvif.org/ver10/schema";
    private static readonly XNamespace Tds = "http://www.onvif.org/ver10/device/wsdl";
    private static readonly XNamespace Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
    private static readonly XNamespace Wsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
    private static readonly XNamespace Wsa = "http://www.w3.org/2005/08/addressing";
    private static readonly XNamespace Wsnt = "http://docs.oasis-open.org/wsn/b-2";
    private static readonly XNamespace Ter = "http://www.onvif.org/ver10/error";

    private readonly HttpListener _http = new();
    private readonly CancellationTokenSource _stop = new();
    private UdpClient _discovery;

    public int Port { get; }
    public string DeviceUrl => $"http://127.0.0.1:{Port}/onvif/device_service";

    /// <summary>How far the clock the device reports is from the real one; tokens are checked against the real one.</summary>
    public TimeSpan ReportedClockOffset { get; set; }

    /// <summary>Answers GetServices with a fault, as older devices do, leaving GetCapabilities.</summary>
    public bool WithoutGetServices { get; set; }

    public ConcurrentQueue<XElement> Requests { get; } = new();
    public int RejectedTokens;
    public float Brightness = 40, Contrast = 50;
    private readonly ConcurrentQueue<XElement> _notifications = new();

    public OnvifResponder()
    {
        Port = HttpStandIn.FreePort();
        _http.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _http.Start();
        _ = Task.Run(Serve);
    }

    public IEnumerable<XElement> Received(string name) => Requests.Where(r => r.Name.LocalName == name);

    /// <summary>Hands out one motion notification on the next PullMessages.</summary>
    public void QueueMotion(bool active) => QueueEvent("tns1:RuleEngine/CellMotionDetector/Motion", "IsMotion", active ? "true" : "false");

    /// <summary>Hands out one notification on the next PullMessages: a topic and one data item.</summary>
    public void QueueEvent(string topic, string item, string value) => _notifications.Enqueue(
        new XElement(Wsnt + "NotificationMessage",
            new XElement(Wsnt + "Topic", new XAttribute("Dialect", "http://www.onvif.org/ver10/tev/topicExpression/ConcreteSet"),
                topic),
            new XElement(Wsnt + "Message",
                new XElement(Tt + "Message", new XAttribute("UtcTime", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")), new XAttribute("PropertyOperation", "Changed"),
                    new XElement(Tt + "Source", new XElement(Tt + "SimpleItem", new XAttribute("Name", "VideoSourceConfigurationToken"), new XAttribute("Value", "vs1"))),
                    new XElement(Tt + "Data", new XElement(Tt + "SimpleItem", new XAttribute("Name", item), new XAttribute("Value", value)))))));

    /// <summary>Answers WS-Discovery probes (multicast on each interface, and unicast) with this device.</summary>
    public void StartDiscovery()
    {
        _discovery = new UdpClient(AddressFamily.InterNetwork);
        _discovery.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _discovery.Client.Bind(new IPEndPoint(IPAddress.Any, 3702));
        foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            foreach (var ua in nic.GetIPProperties().UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address)))
                try { _discovery.JoinMulticastGroup(IPAddress.Parse("239.255.255.250"), ua.Address); } catch (SocketException) { }
        _ = Task.Run(async () =>
        {
            while (!_stop.IsCancellationRequested)
            {
                UdpReceiveResult r;
                try { r = await _discovery.ReceiveAsync(_stop.Token); } catch { return; }
                XDocument probe;
                try { probe = XDocument.Parse(Encoding.UTF8.GetString(r.Buffer)); } catch { continue; }
                if (probe.Descendants().All(e => e.Name.LocalName != "Probe"))
                    continue;
                XNamespace a = "http://schemas.xmlsoap.org/ws/2004/08/addressing", d = "http://schemas.xmlsoap.org/ws/2005/04/discovery";
                var id = probe.Descendants().FirstOrDefault(e => e.Name.LocalName == "MessageID")?.Value;
                var reply = new XElement(S + "Envelope",
                    new XElement(S + "Header", new XElement(a + "Action", "http://schemas.xmlsoap.org/ws/2005/04/discovery/ProbeMatches"), new XElement(a + "RelatesTo", id)),
                    new XElement(S + "Body", new XElement(d + "ProbeMatches", new XElement(d + "ProbeMatch",
                        new XElement(a + "EndpointReference", new XElement(a + "Address", "urn:uuid:5f1d0f5e-test-camera")),
                        new XElement(d + "Types", "dn:NetworkVideoTransmitter"),
                        new XElement(d + "Scopes", "onvif://www.onvif.org/name/TestCam onvif://www.onvif.org/hardware/T100"),
                        new XElement(d + "XAddrs", DeviceUrl),
                        new XElement(d + "MetadataVersion", 1)))));
                var bytes = Encoding.UTF8.GetBytes(reply.ToString(SaveOptions.DisableFormatting));
                try { await _discovery.SendAsync(bytes, bytes.Length, r.RemoteEndPoint); } catch (SocketException) { }
            }
        });
    }

    private async Task Serve()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try { ctx = await _http.GetContextAsync(); } catch { return; }
            _ = Task.Run(() => Answer(ctx));
        }
    }

    private async Task Answer(HttpListenerContext ctx)
    {
        try
        {
            var doc = XDocument.Load(ctx.Request.InputStream);
            var header = doc.Root!.Element(S + "Header");
            var request = doc.Root.Element(S + "Body")!.Elements().First();
            XElement answer;
            if (request.Name.LocalName != "GetSystemDateAndTime" && !Authorised(header))
            {
                Interlocked.Increment(ref RejectedTokens);
                answer = new XElement(S + "Fault",
                    new XElement(S + "Code", new XElement(S + "Value", "s:Sender"), new XElement(S + "Subcode", new XElement(S + "Value", "ter:NotAuthorized"))),
                    new XElement(S + "Reason", new XElement(S + "Text", "Sender not authorized")));
                await Reply(ctx, answer, 400, new XAttribute(XNamespace.Xmlns + "ter", Ter.NamespaceName));
                return;
            }
            Requests.Enqueue(request);
            if (WithoutGetServices && request.Name.LocalName == "GetServices")
            {
                await Reply(ctx, new XElement(S + "Fault",
                    new XElement(S + "Code", new XElement(S + "Value", "s:Receiver"), new XElement(S + "Subcode", new XElement(S + "Value", "ter:ActionNotSupported"))),
                    new XElement(S + "Reason", new XElement(S + "Text", "GetServices is not supported"))), 500, new XAttribute(XNamespace.Xmlns + "ter", Ter.NamespaceName));
                return;
            }
            answer = new XElement(request.Name.Namespace + (request.Name.LocalName + "Response"), await Content(request, ctx.Request.Url!.AbsolutePath));
            await Reply(ctx, answer, 200);
        }
        catch (Exception ex)
        {
            ctx.Response.StatusCode = 500;
            await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(ex.Message));
            ctx.Response.Close();
        }
    }

    private static async Task Reply(HttpListenerContext ctx, XElement body, int status, params object[] rootAttributes)
    {
        var envelope = new XElement(S + "Envelope", new XAttribute(XNamespace.Xmlns + "s", S.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "tt", Tt.NamespaceName), rootAttributes, new XElement(S + "Body", body));
        var bytes = Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting));
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/soap+xml; charset=utf-8";
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    // PasswordDigest = Base64(SHA-1(nonce + created + password)), created within 5 minutes of the real clock.
    private bool Authorised(XElement header)
    {
        var token = header?.Element(Wsse + "Security")?.Element(Wsse + "UsernameToken");
        if (token == null || token.Element(Wsse + "Username")?.Value != User)
            return false;
        var nonce = Convert.FromBase64String(token.Element(Wsse + "Nonce")!.Value);
        var created = token.Element(Wsu + "Created")!.Value;
        var expected = Convert.ToBase64String(SHA1.HashData(nonce.Concat(Encoding.UTF8.GetBytes(created)).Concat(Encoding.UTF8.GetBytes(Password)).ToArray()));
        var at = DateTime.Parse(created, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        return token.Element(Wsse + "Password")!.Value == expected && (at - DateTime.UtcNow).Duration() < TimeSpan.FromMinutes(5);
    }

    private string Service(string path) => $"http://127.0.0.1:1/onvif/{path}"; // a port the device is not reached on

    private static XElement T(string name, object content) => new(Tt + name, content);

    private async Task<object> Content(XElement request, string path)
    {
        XNamespace ns = request.Name.Namespace;
        string token = request.Elements().FirstOrDefault(e => e.Name.LocalName == "ProfileToken")?.Value;
        switch (request.Name.LocalName)
        {
            case "GetSystemDateAndTime":
                var now = DateTime.UtcNow + ReportedClockOffset;
                return new XElement(Tds + "SystemDateAndTime", T("DateTimeType", "Manual"), T("DaylightSavings", "false"),
                    T("UTCDateTime", new object[] { T("Time", new[] { T("Hour", now.Hour), T("Minute", now.Minute), T("Second", now.Second) }),
                                                    T("Date", new[] { T("Year", now.Year), T("Month", now.Month), T("Day", now.Day) }) }));
            case "GetServices":
                return new[] { ("ver10/device/wsdl", "device_service"), ("ver10/media/wsdl", "media"), ("ver20/ptz/wsdl", "ptz"), ("ver20/imaging/wsdl", "imaging"), ("ver10/events/wsdl", "events") }
                    .Select(s => new XElement(Tds + "Service", new XElement(Tds + "Namespace", "http://www.onvif.org/" + s.Item1), new XElement(Tds + "XAddr", Service(s.Item2))));
            case "GetCapabilities":
                return new XElement(ns + "Capabilities", new[] { ("Media", "media"), ("PTZ", "ptz"), ("Imaging", "imaging"), ("Events", "events") }
                    .Select(c => T(c.Item1, T("XAddr", Service(c.Item2)))));
            case "GetDeviceInformation":
                return new[] { new XElement(Tds + "Manufacturer", "TestCam"), new XElement(Tds + "Model", "T100") };
            case "GetProfiles":
                return new[] { ("main", 1920, 1080), ("sub", 640, 360) }.Select(p => new XElement(ns + "Profiles", new XAttribute("token", p.Item1),
                    T("Name", p.Item1),
                    T("VideoSourceConfiguration", new object[] { new XAttribute("token", "vsc"), T("Name", "vsc"), T("UseCount", 2), T("SourceToken", "vs1") }),
                    T("VideoEncoderConfiguration", new object[] { new XAttribute("token", "enc_" + p.Item1), T("Name", p.Item1), T("Encoding", "H264"),
                        T("Resolution", new[] { T("Width", p.Item2), T("Height", p.Item3) }) })));
            case "GetStreamUri":
                return new XElement(ns + "MediaUri", T("Uri", $"rtsp://127.0.0.1:554/{token}"), T("InvalidAfterConnect", "false"), T("InvalidAfterReboot", "false"), T("Timeout", "PT0S"));
            case "GetSnapshotUri":
                return new XElement(ns + "MediaUri", T("Uri", $"http://127.0.0.1:1/snapshot/{token}.jpg"));
            case "GetAudioDecoderConfigurations":
            case "GetNodes":
                return null;
            case "GetConfigurations":
                return new XElement(ns + "PTZConfiguration", new XAttribute("token", "ptz0"), T("Name", "ptz0"), T("UseCount", 2), T("NodeToken", "node0"), T("DefaultPTZTimeout", "PT5S"));
            case "GetConfigurationOptions":
                XElement Space(string name, bool twoD) => T(name, new object[] { T("URI", "http://www.onvif.org/ver10/tptz/" + (twoD ? "PanTiltSpaces" : "ZoomSpaces") + "/VelocityGenericSpace"),
                    T("XRange", new[] { T("Min", -1), T("Max", 1) }), twoD ? T("YRange", new[] { T("Min", -1), T("Max", 1) }) : null });
                return new XElement(ns + "PTZConfigurationOptions", T("Spaces", new[] { Space("ContinuousPanTiltVelocitySpace", true), Space("ContinuousZoomVelocitySpace", false) }), T("PTZTimeout", new[] { T("Min", "PT1S"), T("Max", "PT60S") }));
            case "GetPresets":
                return new[] { ("1", "Gate"), ("2", "Front door") }.Select(p => new XElement(ns + "Preset", new XAttribute("token", p.Item1), T("Name", p.Item2)));
            case "ContinuousMove":
            case "Stop":
            case "GotoPreset":
            case "GotoHomePosition":
            case "Move":
            case "RemovePreset":
                return null;
            case "SetPreset":
                return new XElement(ns + "PresetToken", "3");
            case "GetMoveOptions":
                return new XElement(ns + "MoveOptions", T("Continuous", T("Speed", new[] { T("Min", -1), T("Max", 1) })));
            case "GetImagingSettings":
                return new XElement(ns + "ImagingSettings", T("Brightness", Brightness), T("Contrast", Contrast), T("IrCutFilter", "AUTO"));
            case "GetOptions":
                return new XElement(ns + "ImagingOptions", T("Brightness", new[] { T("Min", 0), T("Max", 100) }));
            case "SetImagingSettings":
                var settings = request.Elements().First(e => e.Name.LocalName == "ImagingSettings");
                Brightness = float.Parse(settings.Element(Tt + "Brightness")!.Value, CultureInfo.InvariantCulture);
                Contrast = float.Parse(settings.Element(Tt + "Contrast")!.Value, CultureInfo.InvariantCulture);
                return null;
            case "CreatePullPointSubscription":
                return new object[] { new XElement(ns + "SubscriptionReference", new XElement(Wsa + "Address", $"http://127.0.0.1:1/onvif/subscription/1")),
                    new XElement(Wsnt + "CurrentTime", DateTime.UtcNow), new XElement(Wsnt + "TerminationTime", DateTime.UtcNow.AddMinutes(1)) };
            case "PullMessages":
                var pulled = new List<XElement>();
                for (int wait = 0; wait < 10 && pulled.Count == 0; wait++)
                {
                    while (_notifications.TryDequeue(out var n))
                        pulled.Add(n);
                    if (pulled.Count == 0)
                        await Task.Delay(100);
                }
                return new object[] { new XElement(ns + "CurrentTime", DateTime.UtcNow), new XElement(ns + "TerminationTime", DateTime.UtcNow.AddMinutes(1)), pulled };
            case "Renew":
            case "Unsubscribe":
                return null;
        }
        throw new InvalidOperationException("not answered here: " + request.Name.LocalName + " at " + path);
    }

    public void Dispose()
    {
        _stop.Cancel();
        _http.Close();
        _discovery?.Dispose();
    }
}
