/*
 * Places a single outgoing SIP call over UDP and reports where to send talk audio. The constructor
 * fixes the request URI and destination. Call starts a background task that resolves the host,
 * sends the INVITE, then runs the receive loop and the retransmit loop side by side. Challenges
 * trigger a digest-authenticated INVITE, rejections raise CallFailed, and the first 2xx has its
 * SDP parsed and raises CallEstablished. _sync guards dialog state shared with Hangup, and Dispose
 * sends BYE, cancels both loops and closes the socket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Logger = AlmeLio.Utilities.Logger;

namespace AlmeLio.Talk
{
    /// <summary>
    /// Minimal SIP client (RFC 3261) for devices that negotiate talk with an
    /// INVITE.
    ///
    /// Deliberately small: one call at a time, UDP transport, G.711 only, no
    /// registration. It retransmits the INVITE until a final response,
    /// answers 401/407 challenges with digest authentication, and hangs up
    /// with BYE.
    /// </summary>
    internal class SipUserAgent : IDisposable
    {
        /// <summary>
        /// Port used when neither the URI nor the caller gives one.
        /// </summary>
        private const int DefaultSipPort = 5060;
        /// <summary>
        /// Budget for INVITE retransmission delays across all attempts, authenticated retries
        /// included.
        /// </summary>
        private const int FinalResponseTimeoutMs = 15000;
        /// <summary>
        /// Allows two authenticated retries; a third challenge fails the call.
        /// </summary>
        private const int MaxAuthAttempts = 2;

        private readonly string _username;
        private readonly string _password;
        private readonly string _requestUri;
        private readonly string _remoteHost;
        private readonly int _remotePort;

        private UdpClient _udp;
        private IPAddress _localIp;
        private int _localSipPort;
        /// <summary>
        /// Guards the dialog fields shared by the receive loop, the retransmit loop and Hangup.
        /// </summary>
        private readonly Lock _sync = new Lock();
        /// <summary>
        /// Cancelled by Dispose to end both loops.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private bool _disposed;

        /// <summary>
        /// The Call-ID and From tag stay fixed for the whole dialog, across re-sent INVITEs, ACKs
        /// and BYE.
        /// </summary>
        private readonly string _callId = Guid.NewGuid().ToString("N");
        private readonly string _fromTag = Guid.NewGuid().ToString("N")[..10];
        /// <summary>
        /// Taken from the 200 OK, so it carries the device's tag, and reused for BYE.
        /// </summary>
        private string _toHeader;
        private string _fromHeader;
        /// <summary>
        /// Goes up once per INVITE and BYE; ACKs reuse the number of the response they answer.
        /// </summary>
        private int _cseq;
        private string _inviteBranch;
        /// <summary>
        /// The exact text that RetransmitInviteAsync resends; _finalReceived stops that resending.
        /// </summary>
        private string _lastInvite;
        private bool _established;
        private bool _finalReceived;
        private int _authAttempts;
        private int _localRtpPort;

        /// <summary>
        /// CallEstablished gives the RTP destination and the chosen payload type (0 or 8). All
        /// three events are raised from the background call task.
        /// </summary>
        public event Action<IPEndPoint, int> CallEstablished;
        public event Action<string> CallFailed;
        public event Action CallEnded;

        /// <summary>
        /// Builds a user agent for the device. The host/port come from the
        /// stream URL; an explicit sip: <paramref name="targetUri"/> overrides
        /// the request URI and destination.
        /// </summary>
        public SipUserAgent(string host, int sipPort, string username,
            string password, string targetUri = null)
        {
            _username = username ?? "";
            _password = password ?? "";

            // Example: "sip:door@host:5062;transport=udp" drops "sip:", the user part and the
            // parameters, leaving "host:5062", so the host is "host" and the port 5062. Without a
            // numeric port, the whole remainder is the host and 5060 is used.
            if (!string.IsNullOrWhiteSpace(targetUri) &&
                targetUri.Trim().StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
            {
                _requestUri = targetUri.Trim();
                // Destination still comes from the URI host when it is one.
                string authority = _requestUri.Substring(4);
                int at = authority.IndexOf('@');
                if (at >= 0) authority = authority[(at + 1)..];
                int semi = authority.IndexOf(';');
                if (semi >= 0) authority = authority[..semi];
                int colon = authority.LastIndexOf(':');
                if (colon > 0 && int.TryParse(authority[(colon + 1)..], out int p))
                {
                    _remoteHost = authority[..colon];
                    _remotePort = p;
                }
                else
                {
                    _remoteHost = authority;
                    _remotePort = DefaultSipPort;
                }
            }
            else
            {
                // Without a sip: target the request URI is just the host, and a non-positive port
                // falls back to 5060.
                _remoteHost = host;
                _remotePort = sipPort > 0 ? sipPort : DefaultSipPort;
                _requestUri = "sip:" + host;
            }
        }

        /// <summary>
        /// Places the call. <paramref name="localRtpPort"/> is the port our
        /// RTP sender listens on; it is advertised in the INVITE offer.
        /// Returns immediately; <see cref="CallEstablished"/> or
        /// <see cref="CallFailed"/> reports the outcome.
        /// </summary>
        public void Call(int localRtpPort)
        {
            // Stored before the task starts because SendInvite reads it for the SDP m= line.
            _localRtpPort = localRtpPort;
            // Fire-and-forget: exceptions become CallFailed, except after Dispose has cancelled,
            // when they are dropped.
            _ = Task.Run(async () =>
            {
                try
                {
                    await RunCallAsync().ConfigureAwait(false);
                }
                catch (Exception ex) when (!_cts.IsCancellationRequested)
                {
                    Logger.LogException(ex, "SIP call failed.");
                    Fail("SIP call failed: " + ex.Message);
                }
            });
        }

        private async Task RunCallAsync()
        {
            // Names go through DNS and the first IPv4 address is used; only IPv4 is accepted,
            // matching the IP4 addresses in the SDP offer.
            if (!IPAddress.TryParse(_remoteHost, out IPAddress remote))
            {
                var addrs = await Dns.GetHostAddressesAsync(_remoteHost).ConfigureAwait(false);
                remote = addrs.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                         ?? throw new ApplicationException("SIP: no IPv4 address for " + _remoteHost);
            }

            // Connecting fixes the destination for every Send and, as with any connected UDP
            // socket, limits receives to datagrams from that endpoint.
            _udp = new UdpClient(0);
            _udp.Connect(new IPEndPoint(remote, _remotePort));
            _localSipPort = ((IPEndPoint)_udp.Client.LocalEndPoint).Port;
            _localIp = ((IPEndPoint)_udp.Client.LocalEndPoint).Address;

            // Local address as the device will see it.
            if (_localIp.Equals(IPAddress.Any))
            {
                // Connecting a datagram socket sends nothing but makes the OS choose the outgoing
                // interface, whose address then goes into Via, Contact, From and SDP.
                using (var probe = new Socket(AddressFamily.InterNetwork,
                           SocketType.Dgram, ProtocolType.Udp))
                {
                    probe.Connect(remote, _remotePort);
                    _localIp = ((IPEndPoint)probe.LocalEndPoint).Address;
                }
            }

            // From is built once; an empty username uses a fixed user part instead.
            _fromHeader = $"<sip:{(string.IsNullOrEmpty(_username) ? "agentdvr" : Uri.EscapeDataString(_username))}@{_localIp}>;tag={_fromTag}";
            // The INVITE goes out before both loops start. The call task then stays pending until
            // Dispose cancels the receive loop or the socket fails.
            SendInvite(authHeader: null);

            // Receive loop and the invite guard run concurrently.
            await Task.WhenAll(ReceiveLoopAsync(), RetransmitInviteAsync()).ConfigureAwait(false);
        }

        private void SendInvite(string authHeader)
        {
            using (_sync.EnterScope())
            {
                // Every INVITE, authenticated retries included, is a new transaction with the next
                // CSeq and a fresh branch. Resetting _finalReceived lets the retransmit loop
                // resend it.
                _cseq++;
                _inviteBranch = NewBranch();
                _finalReceived = false;
                // The offer lists PCMU then PCMA at 20 ms per packet on the port passed to Call.
                // The o= line uses the current Unix time as session id and the CSeq as version.
                string sdp =
                    "v=0\r\n" +
                    $"o=- {DateTimeOffset.UtcNow.ToUnixTimeSeconds()} {_cseq} IN IP4 {_localIp}\r\n" +
                    "s=AgentDVR Talk\r\n" +
                    $"c=IN IP4 {_localIp}\r\n" +
                    "t=0 0\r\n" +
                    $"m=audio {_localRtpPort} RTP/AVP 0 8\r\n" +
                    "a=rtpmap:0 PCMU/8000\r\n" +
                    "a=rtpmap:8 PCMA/8000\r\n" +
                    "a=ptime:20\r\n" +
                    "a=sendrecv\r\n";

                var sb = new StringBuilder();
                sb.Append($"INVITE {_requestUri} SIP/2.0\r\n");
                sb.Append($"Via: SIP/2.0/UDP {_localIp}:{_localSipPort};branch={_inviteBranch};rport\r\n");
                sb.Append("Max-Forwards: 70\r\n");
                sb.Append($"From: {_fromHeader}\r\n");
                sb.Append($"To: <{_requestUri}>\r\n");
                sb.Append($"Call-ID: {_callId}@{_localIp}\r\n");
                sb.Append($"CSeq: {_cseq} INVITE\r\n");
                sb.Append($"Contact: <sip:{(string.IsNullOrEmpty(_username) ? "agentdvr" : Uri.EscapeDataString(_username))}@{_localIp}:{_localSipPort}>\r\n");
                sb.Append("User-Agent: AgentDVR\r\n");
                sb.Append("Allow: INVITE, ACK, BYE, CANCEL, OPTIONS\r\n");
                // The authorization line is built without CRLF, so the terminator is added here.
                if (authHeader != null) sb.Append(authHeader);
                if (authHeader != null) sb.Append("\r\n");
                sb.Append("Content-Type: application/sdp\r\n");
                // The length counts the UTF-8 bytes of the SDP, the same encoding Send transmits.
                sb.Append($"Content-Length: {Encoding.UTF8.GetByteCount(sdp)}\r\n\r\n");
                sb.Append(sdp);

                _lastInvite = sb.ToString();
                Send(_lastInvite);
                Logger.LogDebug($"SIP: sent INVITE (CSeq {_cseq}) to {_requestUri}", null, "SendInvite");
            }
        }

        private async Task RetransmitInviteAsync()
        {
            // Delays double from 500 ms to a 4 s cap, so resends fall at 0.5, 1.5, 3.5, 7.5, 11.5
            // and 15.5 s of delay, six in all, and the loop then ends because 15500 >= 15000.
            int elapsed = 0;
            int interval = 500;
            while (!_cts.IsCancellationRequested && elapsed < FinalResponseTimeoutMs)
            {
                try { await Task.Delay(interval, _cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }

                elapsed += interval;
                interval = Math.Min(interval * 2, 4000);

                using (_sync.EnterScope())
                {
                    // Resending stops once the dialog is established or a final response has been
                    // seen for the current INVITE.
                    if (_established || _finalReceived) return;
                    // Unreliable transport: retransmit until a final response.
                    if (_lastInvite != null) Send(_lastInvite);
                }
            }

            // Reports a timeout only when nothing was established and Dispose has not run; a loop
            // ended by a final response returns earlier and never gets here.
            if (!_established && !_cts.IsCancellationRequested)
                Fail($"SIP: no answer from {_remoteHost}:{_remotePort} after {FinalResponseTimeoutMs / 1000}s.");
        }

        private async Task ReceiveLoopAsync()
        {
            while (!_cts.IsCancellationRequested)
            {
                UdpReceiveResult result;
                // Any receive error, including cancellation and a disposed socket, ends the loop
                // without reporting.
                try { result = await _udp.ReceiveAsync(_cts.Token).ConfigureAwait(false); }
                catch (Exception) { break; }

                try
                {
                    // A bad message is logged and skipped, so one malformed datagram does not end
                    // the loop.
                    string message = Encoding.UTF8.GetString(result.Buffer);
                    HandleMessage(message);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, "SIP: error handling message.");
                }
            }
        }

        private void HandleMessage(string message)
        {
            // Datagrams with no lines are ignored.
            ParseMessage(message, out string startLine, out Dictionary<string, string> headers, out string body);
            if (startLine == null) return;

            // Responses begin with the version; anything else is treated as a request from the
            // device.
            if (startLine.StartsWith("SIP/2.0 ", StringComparison.OrdinalIgnoreCase))
            {
                HandleResponse(startLine, headers, body);
                return;
            }

            // Requests from the device: BYE ends the call, OPTIONS is
            // answered, a second INVITE is refused; anything else is ignored.
            string method = startLine.Split(' ')[0].ToUpperInvariant();
            // Only the method token is used; ACK, CANCEL and any other method get no reply.
            switch (method)
            {
                case "BYE":
                    RespondToRequest(headers, 200, "OK");
                    // Clearing _established makes a later Hangup send no BYE.
                    lock (_sync) { _established = false; }
                    Logger.LogMessage("SIP: peer ended the call (BYE).", null, "HandleMessage");
                    CallEnded?.Invoke();
                    break;
                case "OPTIONS":
                    RespondToRequest(headers, 200, "OK");
                    break;
                case "INVITE":
                    RespondToRequest(headers, 486, "Busy Here");
                    break;
                default:
                    break;
            }
        }

        private void HandleResponse(string statusLine, Dictionary<string, string> headers, string body)
        {
            // The status is the second space-separated token, so "SIP/2.0 486 Busy Here" gives
            // 486; unparsable lines are dropped.
            string[] parts = statusLine.Split(' ');
            if (parts.Length < 2 || !int.TryParse(parts[1], out int status))
                return;

            // Only responses whose CSeq method is INVITE are handled, so the 200 OK to a BYE is
            // ignored.
            string cseq = Get(headers, "CSeq") ?? "";
            if (!cseq.EndsWith("INVITE", StringComparison.OrdinalIgnoreCase))
                return;

            if (status < 200)
            {
                Logger.LogDebug($"SIP: provisional {status}", null, "HandleResponse");
                return;
            }

            // Set for challenges, rejections and 2xx alike.
            using (_sync.EnterScope()) _finalReceived = true;

            if (status == 401 || status == 407)
            {
                // Challenge: ACK it, then retry with credentials (RFC 3261 sec 22).
                SendAck(headers, toResponse: true);
                // Without a username no digest can be computed, so the call fails instead of
                // retrying.
                if (string.IsNullOrEmpty(_username))
                {
                    Fail("SIP: device requires authentication but no username is configured.");
                    return;
                }
                // Counts challenges: the first two get an authenticated retry and the third fails.
                if (++_authAttempts > MaxAuthAttempts)
                {
                    Fail("SIP: authentication failed (check credentials).");
                    return;
                }

                // A 401 carries WWW-Authenticate and is answered with Authorization; a 407 uses
                // the Proxy- pair.
                string challenge = Get(headers, status == 401 ? "WWW-Authenticate" : "Proxy-Authenticate");
                string authHeader = BuildAuthorizationHeader(challenge,
                    status == 401 ? "Authorization" : "Proxy-Authorization");
                if (authHeader == null)
                {
                    Fail("SIP: unsupported authentication challenge.");
                    return;
                }
                SendInvite(authHeader);
                return;
            }

            // Redirects and errors are ACKed with the INVITE's branch and end the attempt. The
            // reason phrase is rejoined, so "SIP/2.0 486 Busy Here" fails with "SIP: call rejected
            // with 486 Busy Here".
            if (status >= 300)
            {
                SendAck(headers, toResponse: true);
                Fail($"SIP: call rejected with {status} {(parts.Length > 2 ? string.Join(' ', parts.Skip(2)) : "")}".Trim());
                return;
            }

            // 200 OK: dialog established. Confirm with ACK and learn where RTP goes.
            bool first;
            using (_sync.EnterScope())
            {
                // Every 2xx is ACKed, but only the first goes on to parse SDP and raise
                // CallEstablished.
                first = !_established;
                _established = true;
                // The To from the 200 OK carries the device's tag, which BYE must echo; if it is
                // absent, the earlier value stays.
                _toHeader = Get(headers, "To") ?? _toHeader;
            }
            SendAck(headers, toResponse: false, contact: Get(headers, "Contact"));

            if (!first) return; // Retransmitted 200 OK.

            // An unusable answer raises CallFailed but leaves the dialog established, so Dispose
            // still sends BYE.
            if (!TryParseSdpAnswer(body, out IPEndPoint rtpTarget, out int payloadType, out string why))
            {
                Fail("SIP: call answered but SDP was unusable: " + why);
                return;
            }

            Logger.LogMessage(
                $"SIP: call established with {_remoteHost}; audio to {rtpTarget} (PT {payloadType}).",
                null, "HandleResponse");
            CallEstablished?.Invoke(rtpTarget, payloadType);
        }

        private bool TryParseSdpAnswer(string sdp, out IPEndPoint rtpTarget,
            out int payloadType, out string why)
        {
            rtpTarget = null;
            payloadType = -1;
            why = null;
            // Every failure returns false with a reason in why, which the caller puts into
            // CallFailed.
            if (string.IsNullOrWhiteSpace(sdp)) { why = "no SDP in 200 OK"; return false; }

            string connection = null;
            int mediaPort = -1;
            List<int> payloads = null;
            bool inAudio = false;
            // Splitting on LF and trimming CR lets both CRLF and bare-LF bodies parse.
            foreach (string raw in sdp.Split('\n'))
            {
                string line = raw.TrimEnd('\r').Trim();
                // Each m= line opens a media section; if several audio sections appear, the last
                // one with a numeric port wins.
                if (line.StartsWith("m=", StringComparison.Ordinal))
                {
                    inAudio = line.StartsWith("m=audio", StringComparison.OrdinalIgnoreCase);
                    if (inAudio)
                    {
                        string[] f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (f.Length >= 4 && int.TryParse(f[1], out int p))
                        {
                            mediaPort = p;
                            // Numeric formats after the protocol token are kept, so "m=audio 4000
                            // RTP/AVP 8 0 101" gives port 4000 and [8, 0, 101].
                            payloads = f.Skip(3).Select(x => int.TryParse(x, out int pt) ? pt : -1)
                                        .Where(pt => pt >= 0).ToList();
                        }
                    }
                }
                else if (line.StartsWith("c=IN IP4 ", StringComparison.OrdinalIgnoreCase))
                {
                    // A /ttl suffix is cut off. The first c= seen is kept unless a later one
                    // appears inside an audio section, which replaces it.
                    string v = line[9..].Split('/')[0].Trim();
                    if (connection == null || inAudio) connection = v;
                }
            }

            // mediaPort stays -1 without a usable m=audio line; 0 means the device declined audio.
            if (mediaPort <= 0) { why = mediaPort == 0 ? "device rejected the audio stream (port 0)" : "no m=audio line"; return false; }
            if (string.IsNullOrEmpty(connection) || !IPAddress.TryParse(connection, out IPAddress addr))
            { why = "no usable c= connection address"; return false; }

            // First G.711 format in the answer's order.
            payloadType = payloads != null
                ? payloads.FirstOrDefault(pt => pt == RtpTalkBase.PayloadTypePCMU
                                             || pt == RtpTalkBase.PayloadTypePCMA, -1)
                : -1;
            // With [8, 0, 101], the answer's order picks 8, so PCMA is sent. When neither 0 nor 8
            // is present, the error lists the formats the answer offered.
            if (payloadType < 0)
            { why = "no G.711 in answer (formats: " + string.Join(",", payloads ?? new List<int>()) + ")"; return false; }

            rtpTarget = new IPEndPoint(addr, mediaPort);
            return true;
        }

        private void SendAck(Dictionary<string, string> headers, bool toResponse, string contact = null)
        {
            // The ACK reuses the response's CSeq number with method ACK; if CSeq is missing, 1 is
            // assumed.
            string cseqNum = (Get(headers, "CSeq") ?? "1 INVITE").Split(' ')[0];
            // To is copied from the response so the device's tag is echoed.
            string to = Get(headers, "To") ?? "<" + _requestUri + ">";
            string uri = _requestUri;
            // An ACK for a non-2xx belongs to the INVITE transaction and reuses its branch; an ACK
            // for a 2xx is a new transaction with a fresh branch.
            string branch = toResponse ? _inviteBranch : NewBranch();

            // For a 200 OK to INVITE, the ACK goes to the URI in the Contact
            // header of the 2xx; an angle-bracketed URI is taken from between
            // the brackets, otherwise everything before the first ';'.
            if (!toResponse && !string.IsNullOrEmpty(contact))
            {
                // Examples: "<sip:door@host:5070>;expires=60" yields "sip:door@host:5070", and
                // "sip:door@host;transport=udp" yields "sip:door@host".
                int lt = contact.IndexOf('<');
                int gt = contact.IndexOf('>');
                string candidate = lt >= 0 && gt > lt
                    ? contact[(lt + 1)..gt]
                    : contact.Split(';')[0].Trim();
                // A candidate not starting with sip: leaves the request URI unchanged. Either way
                // the datagram goes to the connected destination; only the request line differs.
                if (candidate.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)) uri = candidate;
            }

            var sb = new StringBuilder();
            sb.Append($"ACK {uri} SIP/2.0\r\n");
            sb.Append($"Via: SIP/2.0/UDP {_localIp}:{_localSipPort};branch={branch};rport\r\n");
            sb.Append("Max-Forwards: 70\r\n");
            sb.Append($"From: {_fromHeader}\r\n");
            sb.Append($"To: {to}\r\n");
            sb.Append($"Call-ID: {_callId}@{_localIp}\r\n");
            sb.Append($"CSeq: {cseqNum} ACK\r\n");
            sb.Append("Content-Length: 0\r\n\r\n");
            Send(sb.ToString());
        }

        private void RespondToRequest(Dictionary<string, string> requestHeaders, int status, string reason)
        {
            var sb = new StringBuilder();
            sb.Append($"SIP/2.0 {status} {reason}\r\n");
            // Headers missing from the request are left out. Only the first Via is available,
            // because parsing keeps the first of any repeated header.
            foreach (string name in new[] { "Via", "From", "To", "Call-ID", "CSeq" })
            {
                string v = Get(requestHeaders, name);
                if (v != null) sb.Append($"{name}: {v}\r\n");
            }
            sb.Append("Content-Length: 0\r\n\r\n");
            Send(sb.ToString());
        }

        /// <summary>Hangs the call up politely with BYE.</summary>
        public void Hangup()
        {
            try
            {
                using (_sync.EnterScope())
                {
                    // BYE is sent only for an established dialog with an open socket, so a second
                    // call, or one after a peer BYE, does nothing.
                    if (!_established || _udp == null) return;
                    // BYE is a new request, so it takes the next CSeq and a fresh branch.
                    _cseq++;
                    var sb = new StringBuilder();
                    sb.Append($"BYE {_requestUri} SIP/2.0\r\n");
                    sb.Append($"Via: SIP/2.0/UDP {_localIp}:{_localSipPort};branch={NewBranch()};rport\r\n");
                    sb.Append("Max-Forwards: 70\r\n");
                    sb.Append($"From: {_fromHeader}\r\n");
                    // To falls back to the bare request URI, without the device's tag, when no 200
                    // OK recorded one.
                    sb.Append($"To: {_toHeader ?? "<" + _requestUri + ">"}\r\n");
                    sb.Append($"Call-ID: {_callId}@{_localIp}\r\n");
                    sb.Append($"CSeq: {_cseq} BYE\r\n");
                    sb.Append("Content-Length: 0\r\n\r\n");
                    Send(sb.ToString());
                    _established = false;
                }
                Logger.LogDebug("SIP: sent BYE.", null, "Hangup");
            }
            catch (Exception ex)
            {
                // Errors are logged, never thrown, so Dispose can always go on after Hangup.
                Logger.LogException(ex, "SIP: BYE failed.");
            }
        }

        private void Send(string message)
        {
            byte[] data = Encoding.UTF8.GetBytes(message);
            // Before RunCallAsync creates the socket, or after Dispose clears it, messages are
            // dropped without error.
            _udp?.Send(data, data.Length);
        }

        private void Fail(string reason)
        {
            // Only logs and raises CallFailed; it does not hang up, cancel the loops or close the
            // socket.
            Logger.LogError(reason, null);
            CallFailed?.Invoke(reason);
        }

        /// <summary>
        /// z9hG4bK is the RFC 3261 prefix marking a branch as unique per transaction; 12 hex
        /// characters follow.
        /// </summary>
        private static string NewBranch() =>
            "z9hG4bK" + Guid.NewGuid().ToString("N")[..12];

        private static void ParseMessage(string message, out string startLine,
            out Dictionary<string, string> headers, out string body)
        {
            // The first blank line separates headers from body; with none, the whole text is the
            // header block and the body is empty.
            int split = message.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            string head = split >= 0 ? message[..split] : message;
            body = split >= 0 ? message[(split + 4)..] : "";

            string[] lines = head.Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0) { startLine = null; headers = null; return; }
            startLine = lines[0];
            // Names compare case-insensitively, and TryAdd keeps the first value of a repeated
            // header, so later Via lines are discarded.
            headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in lines.Skip(1))
            {
                int colon = line.IndexOf(':');
                // Lines with no colon or an empty name are skipped.
                if (colon <= 0) continue;
                string name = ExpandCompactHeader(line[..colon].Trim());
                string value = line[(colon + 1)..].Trim();
                headers.TryAdd(name, value);
            }
        }

        /// <summary>RFC 3261 compact header forms.</summary>
        private static string ExpandCompactHeader(string name)
        {
            // Compact single-letter names map to full names; any other name is returned unchanged
            // and still matches case-insensitively.
            return name.ToLowerInvariant() switch
            {
                "v" => "Via",
                "f" => "From",
                "t" => "To",
                "i" => "Call-ID",
                "m" => "Contact",
                "c" => "Content-Type",
                "l" => "Content-Length",
                _ => name
            };
        }

        private static string Get(Dictionary<string, string> headers, string name)
        {
            // Null when parsing produced no headers or the header is absent.
            return headers != null && headers.TryGetValue(name, out string v) ? v : null;
        }

        private string BuildAuthorizationHeader(string challenge, string headerName)
        {
            // A null result here is reported by the caller as an unsupported challenge.
            if (string.IsNullOrEmpty(challenge)) return null;

            string realm = GrabVar("realm", challenge) ?? "";
            string nonce = GrabVar("nonce", challenge);
            string opaque = GrabVar("opaque", challenge);
            string algorithm = GrabVar("algorithm", challenge);
            string qop = GrabVar("qop", challenge);
            // qop="auth,auth-int" selects the auth form; qop="auth-int" alone falls back to the
            // form without qop.
            bool wantsAuth = qop != null && qop.Split(',').Any(x => x.Trim().Equals("auth", StringComparison.OrdinalIgnoreCase));

            // SIP does not use Basic (RFC 3261 sec 22.1); only Digest is answered.
            if (challenge.TrimStart().StartsWith("Basic", StringComparison.OrdinalIgnoreCase))
                return null;

            if (string.IsNullOrEmpty(nonce)) return null;

            string uri = _requestUri;
            // HA1 = H(user:realm:password) and HA2 = H(INVITE:uri), where uri is the request URI
            // sent on the INVITE line.
            string ha1 = Hash($"{_username}:{realm}:{_password}", algorithm);
            string ha2 = Hash($"INVITE:{uri}", algorithm);
            string response, extra = "";
            if (wantsAuth)
            {
                const string nc = "00000001";
                string cnonce = Guid.NewGuid().ToString("N")[..16];
                // With qop=auth the response is H(HA1:nonce:nc:cnonce:auth:HA2); nc is fixed at
                // 00000001 and cnonce is 16 fresh hex characters.
                response = Hash($"{ha1}:{nonce}:{nc}:{cnonce}:auth:{ha2}", algorithm);
                extra = $", qop=auth, nc={nc}, cnonce=\"{cnonce}\"";
            }
            else
            {
                // Without qop the response is H(HA1:nonce:HA2).
                response = Hash($"{ha1}:{nonce}:{ha2}", algorithm);
            }

            // Quotes in the username are backslash-escaped. The algorithm is echoed unquoted and
            // opaque is echoed quoted, each only when the challenge had it.
            string header = $"{headerName}: Digest username=\"{_username.Replace("\"", "\\\"")}\", realm=\"{realm}\", nonce=\"{nonce}\", uri=\"{uri}\", response=\"{response}\"{extra}";
            if (!string.IsNullOrEmpty(algorithm)) header += ", algorithm=" + algorithm;
            if (!string.IsNullOrEmpty(opaque)) header += $", opaque=\"{opaque}\"";
            return header;
        }

        private static string Hash(string input, string algorithm)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(input);
            // Any algorithm starting with SHA-256 uses SHA-256, while null, MD5 or anything else
            // uses MD5. The output is lowercase hex of 64 or 32 characters.
            byte[] digest = algorithm != null && algorithm.StartsWith("SHA-256", StringComparison.OrdinalIgnoreCase)
                ? SHA256.HashData(bytes)
                : MD5.HashData(bytes);
            return Convert.ToHexStringLower(digest);
        }

        /// <summary>
        /// Pulls a value out of an authentication challenge; a match that is
        /// part of a longer token (such as "proxy-realm") is rejected.
        /// </summary>
        private static string GrabVar(string name, string header)
        {
            // Only the first occurrence is examined: when it belongs to a longer token the result
            // is null rather than a later match, so "nonce" found inside "cnonce=" is rejected.
            int idx = header.IndexOf(name + "=", StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return null;
            // Reject matches that are part of a longer token (proxy-realm, qop-options).
            if (idx > 0 && (char.IsLetterOrDigit(header[idx - 1]) || header[idx - 1] == '-'))
                return null;
            int start = idx + name.Length + 1;
            if (start >= header.Length) return null;
            // Quoted values run to the next quote, so realm="cam" gives cam and an unclosed quote
            // gives null. Unquoted values stop at a comma or space, so algorithm=MD5, gives MD5.
            if (header[start] == '"')
            {
                start++;
                int end = header.IndexOf('"', start);
                return end < 0 ? null : header[start..end];
            }
            int stop = start;
            while (stop < header.Length && header[stop] != ',' && header[stop] != ' ') stop++;
            return header[start..stop];
        }

        public void Dispose()
        {
            // Repeat calls return at once.
            if (_disposed) return;
            _disposed = true;
            try
            {
                // BYE needs the socket and the established state, so it goes first; cancelling
                // then ends both loops before the socket and the token source are disposed.
                Hangup();
                _cts.Cancel();
                _udp?.Dispose();
                _udp = null;
                _cts.Dispose();
            }
            catch (Exception ex)
            {
                // Teardown errors are logged, not thrown.
                Logger.LogException(ex, "SIP: dispose error.");
            }
        }
    }
}
