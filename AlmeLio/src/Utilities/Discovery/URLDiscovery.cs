using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AlmeLio.Utilities.Discovery
{
    /// <summary>
    /// A stream address that answered, and the same address with its password hidden for display.
    /// </summary>
    public class DiscoveryPair
    {
        public DiscoveryPair(Uri address, string displayAddress)
        {
            Address = address;
            DisplayAddress = displayAddress;
        }

        public Uri Address { get; }
        public string DisplayAddress { get; }
    }

    /// <summary>
    /// Turns an entry of the camera database (prefix, path with [USERNAME], [PASSWORD] and
    /// [CHANNEL], port) into the stream address of one camera and checks that the camera answers
    /// it: an HTTP address must give a 2xx answer that is not a text page, an RTSP address a 200
    /// to DESCRIBE (with Basic or Digest login), any other address must accept a connection.
    /// </summary>
    public class URLDiscovery : IDisposable
    {
        private const int TimeoutMs = 5000;
        private readonly Uri _uri;
        private readonly string _username;
        private readonly string _password;
        private readonly string _lc;
        private readonly ImpatientHttpClient _client;

        /// <param name="uri">The camera's address as the user gave it; its host, and its port where the scheme matches, are used.</param>
        public URLDiscovery(Uri uri, string username, string password, string lc)
        {
            _uri = uri;
            _username = username ?? "";
            _password = password ?? "";
            _lc = lc;
            _client = new ImpatientHttpClient(TimeoutMs, _username.Length > 0 ? new NetworkCredential(_username, _password) : null, true);
        }

        /// <summary>
        /// The address of the entry for this camera, channel and login, or null when the camera
        /// does not answer it.
        /// </summary>
        public async Task<DiscoveryPair> GetAddr(ConfigurationData.ManufacturersManufacturerUrl entry, int channel, string username, string password)
        {
            username ??= _username;
            password ??= _password;
            Uri address = BuildAddress(entry, channel, username, password, false);
            if (address == null)
                return null;
            string display = BuildAddress(entry, channel, username, password, true).ToString();
            try
            {
                bool ok = address.Scheme switch
                {
                    "http" or "https" => await ProbeHttp(address).ConfigureAwait(false),
                    "rtsp" => await ProbeRtsp(address, username, password).ConfigureAwait(false),
                    _ => await ProbeConnect(address).ConfigureAwait(false)
                };
                if (ok)
                    return new DiscoveryPair(address, display);
            }
            catch (Exception ex)
            {
                Logger.LogDebug($"{LocRm.GetString("failed", _lc, "Failed")}: {display} ({ex.Message})", null, nameof(URLDiscovery));
            }
            return null;
        }

        private Uri BuildAddress(ConfigurationData.ManufacturersManufacturerUrl entry, int channel, string username, string password, bool hidePassword)
        {
            string scheme = (entry.prefix ?? "").Replace("://", "").Trim().ToLowerInvariant();
            if (scheme.Length == 0)
                scheme = _uri.Scheme;
            string pass = hidePassword && password.Length > 0 ? "***" : password;
            string path = (entry.url ?? "").Replace("[USERNAME]", Uri.EscapeDataString(username))
                .Replace("[PASSWORD]", hidePassword ? pass : Uri.EscapeDataString(pass))
                .Replace("[CHANNEL]", channel.ToString());

            int port;
            if (scheme == _uri.Scheme && !_uri.IsDefaultPort)
                port = _uri.Port;
            else if (entry.port > 0)
                port = entry.port;
            else
                port = scheme switch { "http" => 80, "https" => 443, "rtsp" => 554, "rtmp" => 1935, _ => _uri.Port };

            string userInfo = "";
            // HTTP sources send the login themselves; the other schemes carry it in the address.
            if (scheme != "http" && scheme != "https" && username.Length > 0)
                userInfo = Uri.EscapeDataString(username) + ":" + (hidePassword ? pass : Uri.EscapeDataString(password)) + "@";

            string text = scheme + "://" + userInfo + _uri.Host + ":" + port + (path.StartsWith('/') ? "" : "/") + path;
            return Uri.TryCreate(text, UriKind.Absolute, out var result) ? result : null;
        }

        private async Task<bool> ProbeHttp(Uri address)
        {
            using var response = await _client.GetAsync(address, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return false;
            // A login or error page is text; an image, a stream or a playlist is not.
            string type = response.Content.Headers.ContentType?.MediaType ?? "";
            return !type.StartsWith("text/", StringComparison.OrdinalIgnoreCase)
                && !type.Equals("application/json", StringComparison.OrdinalIgnoreCase)
                && !type.Equals("application/xml", StringComparison.OrdinalIgnoreCase);
        }

        private static async Task<bool> ProbeConnect(Uri address)
        {
            using var tcp = new TcpClient();
            using var cts = new CancellationTokenSource(TimeoutMs);
            await tcp.ConnectAsync(address.Host, address.Port, cts.Token).ConfigureAwait(false);
            return true;
        }

        private static async Task<bool> ProbeRtsp(Uri address, string username, string password)
        {
            using var tcp = new TcpClient();
            using var cts = new CancellationTokenSource(TimeoutMs);
            await tcp.ConnectAsync(address.Host, address.Port, cts.Token).ConfigureAwait(false);
            using var stream = tcp.GetStream();
            string requestUri = address.GetComponents(UriComponents.SchemeAndServer | UriComponents.PathAndQuery, UriFormat.UriEscaped);

            var (status, headers) = await Describe(stream, requestUri, 1, null, cts.Token).ConfigureAwait(false);
            if (status == 401 && username.Length > 0 && headers.TryGetValue("www-authenticate", out var challenge))
                (status, _) = await Describe(stream, requestUri, 2, Authorization(challenge, username, password, requestUri), cts.Token).ConfigureAwait(false);
            return status == 200;
        }

        private static async Task<(int status, Dictionary<string, string> headers)> Describe(NetworkStream stream, string requestUri, int cseq, string authorization, CancellationToken token)
        {
            string request = $"DESCRIBE {requestUri} RTSP/1.0\r\nCSeq: {cseq}\r\nAccept: application/sdp\r\n" +
                             (authorization != null ? $"Authorization: {authorization}\r\n" : "") + "\r\n";
            byte[] bytes = Encoding.ASCII.GetBytes(request);
            await stream.WriteAsync(bytes, token).ConfigureAwait(false);

            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var sb = new StringBuilder();
            var buffer = new byte[4096];
            while (!sb.ToString().Contains("\r\n\r\n"))
            {
                int n = await stream.ReadAsync(buffer, token).ConfigureAwait(false);
                if (n == 0)
                    break;
                sb.Append(Encoding.ASCII.GetString(buffer, 0, n));
            }
            string text = sb.ToString();
            int end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            string[] lines = (end >= 0 ? text.Substring(0, end) : text).Split("\r\n");
            string[] statusLine = lines[0].Split(' ');
            if (statusLine.Length < 2 || !statusLine[0].StartsWith("RTSP/") || !int.TryParse(statusLine[1], out int status))
                throw new InvalidDataException("no RTSP answer");
            for (int i = 1; i < lines.Length; i++)
            {
                int c = lines[i].IndexOf(':');
                if (c > 0)
                    headers.TryAdd(lines[i].Substring(0, c).Trim(), lines[i].Substring(c + 1).Trim());
            }
            // A refusal's body is read past, so that the next answer on the connection starts
            // clean; the SDP of a 200 is not needed.
            if (status != 200 && end >= 0 && headers.TryGetValue("content-length", out var cl) && int.TryParse(cl, out int length))
            {
                int left = length - (text.Length - end - 4);
                while (left > 0)
                {
                    int n = await stream.ReadAsync(buffer.AsMemory(0, Math.Min(buffer.Length, left)), token).ConfigureAwait(false);
                    if (n == 0)
                        break;
                    left -= n;
                }
            }
            return (status, headers);
        }

        private static string Authorization(string challenge, string username, string password, string requestUri)
        {
            if (challenge.StartsWith("Basic", StringComparison.OrdinalIgnoreCase))
                return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));

            string realm = Helper.GrabHeaderVar("realm", challenge);
            string nonce = Helper.GrabHeaderVar("nonce", challenge);
            string ha1 = Helper.CalculateMd5Hash($"{username}:{realm}:{password}");
            string ha2 = Helper.CalculateMd5Hash($"DESCRIBE:{requestUri}");
            string digest = $"Digest username=\"{username}\", realm=\"{realm}\", nonce=\"{nonce}\", uri=\"{requestUri}\"";
            if ((Helper.GrabHeaderVar("qop", challenge) ?? "").Contains("auth", StringComparison.OrdinalIgnoreCase))
            {
                string cnonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));
                return digest + $", response=\"{Helper.CalculateMd5Hash($"{ha1}:{nonce}:00000001:{cnonce}:auth:{ha2}")}\", qop=auth, nc=00000001, cnonce=\"{cnonce}\"";
            }
            return digest + $", response=\"{Helper.CalculateMd5Hash($"{ha1}:{nonce}:{ha2}")}\"";
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
