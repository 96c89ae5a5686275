/*
 * Sends PCM to a HikVision camera as G.711 mu-law through the ISAPI two-way audio endpoints. On
 * start it closes and then reopens the channel, and gets a Digest header for the audioData URI. It
 * then writes a hand-built PUT request over a raw TCP connection and checks the camera's status
 * line, so the base class can stream 160-byte encoded packets. The channel commands and the Digest
 * probes go through a static HttpClient, which all instances share. Stopping disposes the codec
 * and closes the channel.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using AlmeLio.Objects;
using AlmeLio.Sources.Audio.codecs;
using AlmeLio.Utilities;

namespace AlmeLio.Talk
{
    /// <summary>
    /// Encodes incoming PCM as G.711 mu-law and streams it to a HikVision camera over
    /// ISAPI two-way audio: authenticate via Digest, open the channel, then PUT the
    /// G.711 audioData stream. The channel is closed again when the talk session stops.
    /// </summary>
    internal class TalkHikVision : HttpStreamTalkBase
    {
        private readonly int _port;


        private readonly string _server;
        private readonly string _username;
        private readonly string _password;

        private const string _openChannel = "/ISAPI/System/TwoWayAudio/channels/{0}/open";
        private const string _closeChannel = "/ISAPI/System/TwoWayAudio/channels/{0}/close";
        private const string _urlTalk = "/ISAPI/System/TwoWayAudio/channels/{0}/audioData";

        private readonly string _serverURL;
        private readonly int _channel;
        private MuLawChatCodec _muLawCodec;

        // Static HttpClient, shared across all instances
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        public TalkHikVision(string server, int port, int channel,
            string username, string password, ITalkSource audioSource, Objects.Camera cam) : base(audioSource, cam, null)
        {
            _server = server;
            _port = port;
            // A channel of zero or a negative number becomes 1.
            _channel = Math.Max(1, channel);
            _username = username;
            _password = password;
            // This base URL is used only by the HttpClient requests. The raw socket connects with
            // _server and _port directly.
            _serverURL = $"http://{_server}:{port}";
        }

        // Audio is sent as 160-byte G.711 mu-law packets on the audioData endpoint.
        protected override int PacketSize => 160;

        protected override int Encode(ReadOnlySpan<byte> pcm, Span<byte> dest)
        {
            // Encode reports the whole destination as filled, so each packet's byte count comes
            // from PacketSize rather than from the PCM length.
            _muLawCodec.Encode(pcm, dest);
            return dest.Length;
        }

        protected override void OnStart()
        {
            // The codec is created on each start and disposed on stop, so Encode depends on
            // OnStart having run first.
            _muLawCodec = new MuLawChatCodec();

            //clear the channel logic
            CloseChannel();
            if (!OpenChannel())
                throw new Exception("HikVision Talk: Could not open channel.");

            string url = String.Format(_urlTalk, _channel);

            // 1. Get the digest header
            string digestHeader = GetDigestHeaderAsync("PUT", url).GetAwaiter().GetResult();
            if (String.IsNullOrEmpty(digestHeader))
                throw new Exception("HikVision Talk: Failed to get digest authentication for audio stream.");

            //Since we must send HTTP chunk encoding/headers, do the session TCP connect
            //directly
            _client = Connect(_server, _port, 5000);
            // With 10-second timeouts, a stalled camera makes the writes or the response read fail
            // instead of blocking forever.
            _client.ReceiveTimeout = 10000;
            _client.SendTimeout = 10000;

            _avstream = _client.GetStream();

            // 2. Send the request headers with the digest header
            string talkPost = $"PUT {url} HTTP/1.1\r\n" +
                $"Host: {_server}:{_port}\r\n" +
                $"Authorization: {digestHeader}\r\n" +
                "Connection: keep-alive\r\n" +
                "Content-Encoding: identity\r\n" +
                "Content-Length: 999999999\r\n" +
                "\r\n";

            byte[] payload = Encoding.UTF8.GetBytes(talkPost);
            _avstream.Write(payload, 0, payload.Length);

            // 3. Read the response
            byte[] readBuffer = new byte[4096];
            // A single read of up to 4096 bytes is parsed, and the status line is expected in that
            // first segment.
            int read = _avstream.Read(readBuffer, 0, readBuffer.Length);
            string response = Encoding.UTF8.GetString(readBuffer, 0, read).Trim();
            Utilities.Logger.LogDebug("HikVision Talk Stream Response: " + response);

            // A 2xx here means the camera accepted the audio stream;
            // anything else (401, 400, 404…) means it didn't and outbound talk won't work.
            string statusLine = response.Split(new[] { '\r', '\n' })[0];
            var parts = statusLine.Split(' ');
            if (parts.Length < 2 || !parts[1].StartsWith('2'))
                throw new ApplicationException("HikVision Talk: camera rejected the audio stream (" + statusLine + ").");
        }

        protected override void OnStopExtra()
        {
            // The null-conditional dispose lets a stop follow a start that failed before the codec
            // was created. The close result is not checked.
            _muLawCodec?.Dispose();
            _muLawCodec = null;
            CloseChannel();
        }



        private bool OpenChannel()
            => ChannelOperate(String.Format(_openChannel, _channel));

        private bool CloseChannel()
            => ChannelOperate(String.Format(_closeChannel, _channel));

        private bool ChannelOperate(string op)
            => SendAuthenticatedPutAsync(op).GetAwaiter().GetResult();

        /// <summary>
        /// Sends two requests, the Digest probe and then the authenticated PUT. Any exception,
        /// including a non-2xx status raised by EnsureSuccessStatusCode, is logged and turned into
        /// false.
        /// </summary>
        private async Task<bool> SendAuthenticatedPutAsync(string op)
        {
            try
            {
                string digest = await GetDigestHeaderAsync("PUT", op).ConfigureAwait(false);
                if (String.IsNullOrEmpty(digest))
                    return false;

                using var request = new HttpRequestMessage(HttpMethod.Put, _serverURL + op);
                request.Headers.Add("Authorization", digest);

                var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Utilities.Logger.LogDebug($"HikVision Command: {op}: {content.Trim()}");

                return true;
            }
            catch (Exception ex)
            {
                Utilities.Logger.LogError($"Failed ChannelOperate for {op}: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The probe is sent unauthenticated with the same method and path. Only a 401 carrying a
        /// WWW-Authenticate header yields a challenge, and every failure path returns null.
        /// </summary>
        private async Task<string> GetDigestHeaderAsync(string method, string op)
        {
            try
            {
                // Step 1: Probe to get challenge
                using var probeRequest = new HttpRequestMessage(new HttpMethod(method), _serverURL + op);

                var probeResponse = await _httpClient.SendAsync(probeRequest).ConfigureAwait(false);
                if (probeResponse.StatusCode != System.Net.HttpStatusCode.Unauthorized ||
                    !probeResponse.Headers.WwwAuthenticate.Any())
                {
                    Utilities.Logger.LogError("Server did not issue a valid Digest challenge.");
                    return null;
                }

                // First throws when none of the challenges uses the Digest scheme, for example
                // when only Basic is offered. The catch below turns that into null.
                var challenge = probeResponse.Headers.WwwAuthenticate.First(h => h.Scheme == "Digest");

                string realm = Helper.GrabHeaderVar("realm", challenge.Parameter);
                string nonce = Helper.GrabHeaderVar("nonce", challenge.Parameter);
                string qop = (Helper.GrabHeaderVar("qop", challenge.Parameter) ?? "auth")
                    .Split(',')[0].Trim(); // e.g. "auth,auth-int" -> "auth"
                string opaque = Helper.GrabHeaderVar("opaque", challenge.Parameter);

                // The client nonce is a random integer from 123400 up to, but not including,
                // 9999999, written in decimal.
                string cnonce = RandomNumberGenerator.GetInt32(123400, 9999999).ToString();
                string nc = "00000001";

                // Step 2: Compute digest using qop
                string ha1 = Helper.CalculateMd5Hash($"{_username}:{realm}:{_password}");
                string ha2 = Helper.CalculateMd5Hash($"{method}:{op}");
                string response = Helper.CalculateMd5Hash($"{ha1}:{nonce}:{nc}:{cnonce}:{qop}:{ha2}");
                // Step 3: Build digest header
                string header = $"Digest username=\"{_username}\", realm=\"{realm}\", nonce=\"{nonce}\", uri=\"{op}\", qop={qop}, nc={nc}, cnonce=\"{cnonce}\", response=\"{response}\"";
                // The opaque value is echoed back only when the challenge contained one.
                if (!String.IsNullOrEmpty(opaque))
                    header += $", opaque=\"{opaque}\"";

                return header;
            }
            catch (Exception ex)
            {
                Utilities.Logger.LogError($"Failed to get digest header for {op}: " + ex.Message);
                return null;
            }
        }




    }
}
