using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using AlmeLio.Utilities.Discovery;
using ConfigurationData;
using Xunit;

namespace Tests;

/// <summary>
/// The add-device wizard's camera scan: the camera database's addresses tried against a camera
/// served on this machine.
/// </summary>
public class DiscoveryTests
{
    [Fact]
    public async Task CameraScanFindsTheCamerasSnapshotAddress()
    {
        int port = HttpStandIn.FreePort();
        using var camera = new HttpListener();
        camera.Prefixes.Add($"http://127.0.0.1:{port}/");
        camera.Start();
        _ = Task.Run(async () =>
        {
            while (camera.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await camera.GetContextAsync(); } catch { return; }
                string path = ctx.Request.RawUrl!;
                if (path == "/snapshot.jpg?user=admin&pwd=s%3Acret")
                {
                    ctx.Response.ContentType = "image/jpeg";
                    ctx.Response.OutputStream.Write(new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
                }
                else if (path == "/login.htm")
                {
                    ctx.Response.ContentType = "text/html";
                    ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes("<html>sign in</html>"));
                }
                else
                    ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        });

        var make = new ManufacturersManufacturer
        {
            name = "Test",
            url = new List<ManufacturersManufacturerUrl>
            {
                new() { id = 1, prefix = "http://", url = "snapshot.jpg?user=[USERNAME]&pwd=[PASSWORD]", Source = "JPEG" },
                new() { id = 2, prefix = "http://", url = "login.htm", Source = "JPEG" },
                new() { id = 3, prefix = "http://", url = "cgi-bin/video.mjpg", Source = "MJPEG" },
            }
        };
        var scanner = CameraScanner.DeviceScanner;
        scanner.Uri = new Uri($"http://127.0.0.1:{port}/");
        scanner.Username = "admin";
        scanner.Password = "s:cret";
        scanner.Channel = 0;
        scanner.Make = "Test";
        scanner.Model = "";
        scanner.ScanCamera(make, "en");
        for (int i = 0; i < 100 && scanner.Running; i++)
            await Task.Delay(100);
        camera.Stop();

        Assert.False(scanner.Running);
        var found = Assert.Single(CameraScanner.DeviceScanResults);
        Assert.Equal(1, found.ID);
        Assert.Equal("JPEG", found.Source);
        Assert.Equal($"http://127.0.0.1:{port}/snapshot.jpg?user=admin&pwd=s%3Acret", found.URL);
        Assert.DoesNotContain("cret", found.DisplayURL);
    }

    [Fact]
    public async Task RtspAddressCountsOnlyWithTheRightDigestLogin()
    {
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        int port = ((IPEndPoint)server.LocalEndpoint).Port;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                try { client = await server.AcceptTcpClientAsync(); } catch { return; }
                _ = Task.Run(() => ServeRtsp(client, "cam", "n0nce", "admin", "secret"));
            }
        });

        var entry = new ManufacturersManufacturerUrl { id = 7, prefix = "rtsp://", url = "stream[CHANNEL]", Source = "FFMPEG", port = 554 };
        using (var right = new URLDiscovery(new Uri($"rtsp://127.0.0.1:{port}/"), "admin", "secret", "en"))
        {
            var pair = await right.GetAddr(entry, 1, "admin", "secret");
            Assert.NotNull(pair);
            Assert.Equal($"rtsp://admin:secret@127.0.0.1:{port}/stream1", pair.Address.ToString());
            Assert.Equal($"rtsp://admin:***@127.0.0.1:{port}/stream1", pair.DisplayAddress);
        }
        using (var wrong = new URLDiscovery(new Uri($"rtsp://127.0.0.1:{port}/"), "admin", "guess", "en"))
            Assert.Null(await wrong.GetAddr(entry, 1, "admin", "guess"));
        server.Stop();
    }

    // An RTSP camera that answers DESCRIBE of /stream1 with 200 only under a valid Digest login.
    private static async Task ServeRtsp(TcpClient client, string realm, string nonce, string user, string password)
    {
        using (client)
        {
            var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII);
            while (true)
            {
                string? line = await reader.ReadLineAsync();
                if (line == null)
                    return;
                var request = line.Split(' ');
                string? authorization = null;
                string cseq = "0";
                while (!string.IsNullOrEmpty(line = await reader.ReadLineAsync()))
                {
                    if (line.StartsWith("Authorization:"))
                        authorization = line.Substring(14).Trim();
                    if (line.StartsWith("CSeq:"))
                        cseq = line.Substring(5).Trim();
                }
                string uri = request[1];
                string Md5(string s) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(s)));
                string expected = Md5($"{Md5($"{user}:{realm}:{password}")}:{nonce}:{Md5($"DESCRIBE:{uri}")}");
                string answer;
                if (authorization == null || !authorization.Contains($"response=\"{expected}\""))
                    answer = $"RTSP/1.0 401 Unauthorized\r\nCSeq: {cseq}\r\nWWW-Authenticate: Digest realm=\"{realm}\", nonce=\"{nonce}\"\r\n\r\n";
                else if (uri.EndsWith("/stream1"))
                    answer = $"RTSP/1.0 200 OK\r\nCSeq: {cseq}\r\nContent-Type: application/sdp\r\nContent-Length: 0\r\n\r\n";
                else
                    answer = $"RTSP/1.0 404 Not Found\r\nCSeq: {cseq}\r\n\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(answer));
            }
        }
    }
}
