using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using AlmeLio.Objects;
using AlmeLio.SignalR;
using AlmeLio.Utilities;
using RTC;
using SIPSorcery.Net;

namespace AlmeLio.Server.WebRTC
{
    /// <summary>
    /// The WebRTC side of the server: the viewers' sessions (made from their offers), the events
    /// pushed to them over each session's "serverdata" data channel, their live and recorded
    /// streams, and the TURN relay.
    /// </summary>
    public static partial class RTCServer
    {
        private const string EventChannel = "serverdata";

        private static readonly ConcurrentDictionary<Guid, RTCSession> _sessions = new ConcurrentDictionary<Guid, RTCSession>();
        private static TurnServerManager? _turnServer;
        private static readonly object _turnLock = new object();

        /// <summary>The sessions open now.</summary>
        public static ICollection<RTCSession> Sessions => _sessions.Values;

        public static int SessionCount => _sessions.Count;

        #region events

        public static void SendToAll(string evt, string msg, IAgentControl ctrl)
        {
            SendToAll(evt, msg, "", ctrl);
        }

        /// <summary>
        /// Sends an event to every session; with a control, only to the sessions that may see it.
        /// data is JSON (or empty) and goes into the event as it is.
        /// </summary>
        public static void SendToAll(string evt, string msg = "", string data = "", IAgentControl ctrl = null)
        {
            string json = EventJson(evt, msg, data, ctrl);
            foreach (var session in _sessions.Values)
            {
                if (ctrl == null || CanAccess(session.AccessMask, ctrl))
                    Send(session, json);
            }
        }

        /// <summary>Sends an event to the sessions of admins (no access mask).</summary>
        public static void SendToAdmins(string evt, string msg, string data = "")
        {
            string json = EventJson(evt, msg, data, null);
            foreach (var session in _sessions.Values.Where(s => s.AccessMask == null))
                Send(session, json);
        }

        /// <summary>
        /// Sends an event to the admin session used last, so one admin is asked rather than all;
        /// false when no admin is connected.
        /// </summary>
        public static bool SendToActiveAdmin(string evt, string msg)
        {
            var session = _sessions.Values.Where(s => s.AccessMask == null).OrderByDescending(s => s.LastActivity).FirstOrDefault();
            if (session == null)
                return false;
            Send(session, EventJson(evt, msg, "", null));
            return true;
        }

        public static void SendEventToSession(RTCSession session, string evt, string msg, string data)
        {
            if (session != null)
                Send(session, EventJson(evt, msg, data, null));
        }

        /// <summary>Has every live view showing the control redraw its status.</summary>
        public static void InvalidateStatus(IAgentControl ctrl)
        {
            foreach (var session in _sessions.Values)
                session.LiveStream?.MarkStatusDirty(ctrl);
        }

        private static string EventJson(string evt, string msg, string data, IAgentControl ctrl)
        {
            var sb = new StringBuilder();
            sb.Append("{\"handler\":").Append(JsonSerializer.Serialize(evt ?? ""));
            sb.Append(",\"msg\":").Append(JsonSerializer.Serialize(msg ?? ""));
            if (ctrl != null)
                sb.Append(",\"ot\":").Append(ctrl.ObjectTypeID).Append(",\"oid\":").Append(ctrl.ObjectID);
            if (!string.IsNullOrEmpty(data))
                sb.Append(",\"data\":").Append(data);
            sb.Append('}');
            return sb.ToString();
        }

        private static void Send(RTCSession session, string json)
        {
            try
            {
                session.Connection.DataChannelSendText(EventChannel, json);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "RTCServer.Send");
            }
        }

        #endregion

        #region access

        /// <summary>
        /// Whether a viewer with the access mask (a comma list of access groups; null for an admin)
        /// may see the control: the control must carry one of the mask's groups.
        /// </summary>
        internal static bool CanAccess(string accessMask, IAgentControl ctrl)
        {
            if (accessMask == null)
                return true;
            var groups = (ctrl?.AccessGroups ?? "").ToLowerInvariant().Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            var mask = accessMask.ToLowerInvariant().Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            return groups.Any(g => mask.Contains(g));
        }

        /// <summary>The controls a viewer with the access mask may see.</summary>
        internal static List<IAgentControl> AllowedControls(string accessMask)
        {
            return Statics.Controls.Where(c => CanAccess(accessMask, c)).ToList();
        }

        #endregion

        #region sessions

        /// <summary>
        /// Makes a session for a viewer's offer and answers it; the answer goes back through the
        /// comms server to the sender when the offer came from there (from is set). A session
        /// with the same id is replaced. Returns the answer, or null when the offer can't be used.
        /// </summary>
        public static async Task<string> ProcessOffer(Guid id, string from, string ice, string sdp, string user, string ip, string accessMask, string maxH264Profile)
        {
            try
            {
                var session = NewSession(id, ice, maxH264Profile);
                session.Username = user ?? "";
                session.AccessMask = accessMask;
                session.isLocal = IsLocalAddress(ip);
                if (!string.IsNullOrEmpty(from))
                    session.Connection.OnIceCandidate += (mid, mline, candidate) => SendCandidate(id, from, mid, mline, candidate);

                string answer = await session.Connection.ProcessOffer(sdp).ConfigureAwait(false);
                if (answer == null)
                {
                    await CloseSession(session).ConfigureAwait(false);
                    return null;
                }
                if (!string.IsNullOrEmpty(from))
                {
                    await CommsFlow.Send(new JsonObject
                    {
                        ["action"] = JsonValue.Create("answer"),
                        ["auth"] = JsonValue.Create(Statics.Identifier),
                        ["to"] = JsonValue.Create(from),
                        ["sessionID"] = JsonValue.Create(id.ToString()),
                        ["desc"] = new JsonObject
                        {
                            ["type"] = JsonValue.Create("answer"),
                            ["sdp"] = JsonValue.Create(answer),
                        },
                    }).ConfigureAwait(false);
                }
                Logger.LogMessage("WebRTC: session " + id + " opened for " + session.Username + (string.IsNullOrEmpty(ip) ? "" : " (" + ip + ")"));
                Callbacks.RTCCreateConnection?.Invoke(session, EventArgs.Empty);
                return answer;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "ProcessOffer");
                return null;
            }
        }

        /// <summary>
        /// Answers a voice assistant's offer: the session shows the camera named by the endpoint id,
        /// and the answer is written into the prepared reply (dOut) and sent to the comms server.
        /// </summary>
        public static async Task ProcessAlexa(Guid id, string ice, string sdp, JsonObject dOut)
        {
            try
            {
                var evt = dOut["json"]?["event"];
                string endpointId = evt?["endpoint"]?["endpointId"]?.ToString() ?? "";
                string digits = new string(endpointId.Reverse().TakeWhile(char.IsDigit).Reverse().ToArray());
                if (!int.TryParse(digits, out int oid))
                {
                    Logger.LogError("Voice assistant: no camera in endpoint " + endpointId);
                    return;
                }
                string answer = await AnswerForCamera(id, ice, sdp, oid, "Voice assistant").ConfigureAwait(false);
                if (answer == null)
                    return;
                evt["payload"]["answer"]["value"] = JsonValue.Create(answer);
                await CommsFlow.Send(dOut).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "ProcessAlexa");
            }
        }

        /// <summary>Answers a smart display's offer for camera oid and sends the answer to the comms server.</summary>
        public static async Task ProcessGoogleHome(Guid id, int oid, string ice, string sdp)
        {
            try
            {
                string answer = await AnswerForCamera(id, ice, sdp, oid, "Smart display").ConfigureAwait(false);
                if (answer == null)
                    return;
                await CommsFlow.Send(new JsonObject
                {
                    ["action"] = JsonValue.Create("sdpreply"),
                    ["auth"] = JsonValue.Create(Statics.Identifier),
                    ["id"] = JsonValue.Create(id.ToString()),
                    ["sdp"] = JsonValue.Create(answer),
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "ProcessGoogleHome");
            }
        }

        public static void ProcessCandidate(int sdpMLineIndex, string sdpMid, string candidate, Guid id)
        {
            if (_sessions.TryGetValue(id, out var session))
                session.Connection.AddIceCandidate(sdpMLineIndex, sdpMid, candidate);
        }

        /// <summary>Ends a session: its streams stop and its connection closes.</summary>
        public static void BootSession(Guid id)
        {
            if (_sessions.TryGetValue(id, out var session))
            {
                Logger.LogMessage("WebRTC: session " + id + " of " + session.Username + " ended by an admin");
                _ = CloseSession(session);
            }
        }

        private static RTCSession NewSession(Guid id, string ice, string maxH264Profile)
        {
            if (_sessions.TryRemove(id, out var old))
                _ = CloseSession(old);

            string gpuEncoder = Statics.Conf.WebRTCUseGPU && Statics.GPUAvailable ? Statics.DefaultH264Encoder ?? "" : "";
            var connection = new RTCConnection(IceServers(ice), gpuEncoder, Statics.StreamFPS, maxH264Profile,
                Statics.OutFormat.SampleRate, Statics.OutFormat.Channels);
            var session = new RTCSession(id, connection);
            connection.OnDataMessage += (channel, text) =>
            {
                session.LastActivity = DateTime.UtcNow;
                _ = ProcessDataMessage(session, channel, text);
            };
            connection.OnClosed += (s, e) =>
            {
                if (_sessions.TryRemove(new KeyValuePair<Guid, RTCSession>(id, session)))
                {
                    Logger.LogMessage("WebRTC: session " + id + " closed");
                    _ = CloseSession(session);
                }
            };
            _sessions[id] = session;
            return session;
        }

        /// <summary>
        /// Runs a command the viewer sent on a data channel, in the form the relay takes
        /// ({"id", "cmd": "name&amp;arg=value", "oid", "ot", "data", "lc"}), through
        /// JsonProcessor.LoadJson with the session, and sends the reply ({"id", "response"}) back
        /// on that channel. Text that is no such command is left alone.
        /// </summary>
        private static async Task ProcessDataMessage(RTCSession session, string channel, string text)
        {
            try
            {
                JsonNode d;
                try
                {
                    d = JsonNode.Parse(text);
                }
                catch (JsonException)
                {
                    return;
                }
                string raw = (d as JsonObject)?["cmd"]?.ToString()?.Trim();
                if (string.IsNullOrEmpty(raw))
                    return;
                string cmd = raw;
                int cut = cmd.IndexOf('&');
                if (cut >= 0)
                    cmd = cmd.Substring(0, cut);
                int.TryParse(d["oid"]?.ToString(), out int oid);
                int.TryParse(d["ot"]?.ToString(), out int ot);
                var dataNode = d["data"];
                string data = dataNode is JsonValue value && value.TryGetValue(out string s) ? s : dataNode?.ToJsonString() ?? "";
                string lc = d["lc"]?.ToString() ?? session.Language;
                string response = await JsonProcessor.LoadJson(oid, ot, lc, cmd, raw, data, session).ConfigureAwait(false);
                var reply = new JsonObject { ["id"] = d["id"]?.DeepClone(), ["response"] = JsonValue.Create(response) };
                session.Connection.DataChannelSendText(channel, reply.ToJsonString());
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "RTCServer.ProcessDataMessage");
            }
        }

        private static async Task<string> AnswerForCamera(Guid id, string ice, string sdp, int oid, string user)
        {
            var camera = Statics.GetControl(2, oid);
            if (camera == null)
            {
                Logger.LogError(user + ": camera " + oid + " not found");
                return null;
            }
            var session = NewSession(id, ice, "");
            session.Username = user;
            string answer = await session.Connection.ProcessOffer(sdp).ConfigureAwait(false);
            if (answer == null)
            {
                await CloseSession(session).ConfigureAwait(false);
                return null;
            }
            var size = Statics.Streaming.FitSize(new System.Drawing.Size(1280, 720), false);
            session.ViewportSize = size;
            await StartLiveStream(session, new RealTime.RtcLiveStream(session, size, new List<IAgentControl> { camera }, session.BackgroundColor, false), camera).ConfigureAwait(false);
            Logger.LogMessage("WebRTC: " + user + " session " + id + " shows " + camera.ObjectName);
            return answer;
        }

        /// <summary>Stops a session's streams and talk and closes its connection.</summary>
        private static async Task CloseSession(RTCSession session)
        {
            _sessions.TryRemove(new KeyValuePair<Guid, RTCSession>(session.SessionID, session));
            try
            {
                session.StopTalk();
                await RemoveStreams(session).ConfigureAwait(false);
                await StopFilePlayer(session).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "CloseSession");
            }
            session.Connection.Close();
        }

        private static void SendCandidate(Guid id, string to, string sdpMid, int sdpMLineIndex, string candidate)
        {
            _ = CommsFlow.Send(new JsonObject
            {
                ["action"] = JsonValue.Create("onicecandidate"),
                ["auth"] = JsonValue.Create(Statics.Identifier),
                ["to"] = JsonValue.Create(to),
                ["sessionID"] = JsonValue.Create(id.ToString()),
                ["candidate"] = new JsonObject
                {
                    ["candidate"] = JsonValue.Create(candidate),
                    ["sdpMid"] = JsonValue.Create(sdpMid),
                    ["sdpMLineIndex"] = JsonValue.Create(sdpMLineIndex),
                },
            });
        }

        private static bool IsLocalAddress(string ip)
        {
            if (!IPAddress.TryParse(ip ?? "", out var address))
                return false;
            if (address.IsIPv4MappedToIPv6)
                address = address.MapToIPv4();
            return IPAddress.IsLoopback(address) || !PublicIPFinder.IsPublicIPAddress(address);
        }

        #endregion

        #region ICE and TURN

        /// <summary>
        /// The STUN/TURN servers of a connection: those the comms server sent with the offer (a JSON
        /// list of {urls, username, credential}, or an object holding it as iceServers), the
        /// configured STUN servers, the configured custom TURN server and the local TURN relay.
        /// </summary>
        private static List<RTCIceServer> IceServers(string ice)
        {
            var servers = new List<RTCIceServer>();
            try
            {
                var node = string.IsNullOrWhiteSpace(ice) ? null : JsonNode.Parse(ice);
                var list = node is JsonArray a ? a : node?["iceServers"] as JsonArray;
                foreach (var s in list ?? new JsonArray())
                {
                    var urls = s?["urls"] ?? s?["url"];
                    var all = urls is JsonArray ua ? ua.Select(u => u?.ToString()) : new[] { urls?.ToString() };
                    foreach (var url in all.Where(u => !string.IsNullOrEmpty(u)))
                        servers.Add(new RTCIceServer { urls = url, username = s["username"]?.ToString(), credential = s["credential"]?.ToString() });
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "IceServers");
            }

            foreach (var stun in (Statics.Conf.STUNServers ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                servers.Add(new RTCIceServer { urls = stun.StartsWith("stun:") ? stun : "stun:" + stun });

            if (!string.IsNullOrWhiteSpace(Statics.Conf.TurnServerAddressCustom))
                servers.Add(new RTCIceServer { urls = "turn:" + Statics.Conf.TurnServerAddressCustom.Trim(), username = Statics.Conf.TurnServerUsername, credential = Statics.Conf.TurnServerPassword });

            if (_turnServer != null && !string.IsNullOrEmpty(_turnAddress))
            {
                // time-limited credentials of the relay's static auth secret (TURN REST API):
                // user "expiry:name", password base64(HMAC-SHA1(secret, user))
                string username = DateTimeOffset.UtcNow.AddHours(24).ToUnixTimeSeconds() + ":agent";
                using var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(TurnSecret()));
                string credential = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(username)));
                servers.Add(new RTCIceServer { urls = "turn:" + _turnAddress + ":" + Statics.Conf.TurnServerPort, username = username, credential = credential });
            }
            return servers;
        }

        private static string _turnAddress = "";

        /// <summary>
        /// Starts the local TURN relay (RTC TurnServerManager) announcing ip, unless the relay
        /// is disabled in the settings.
        /// </summary>
        public static void InitialiseTURNServer(string ip)
        {
            lock (_turnLock)
            {
                if ((Enums.TURNServerState)Statics.Conf.TurnServerState == Enums.TURNServerState.Disabled)
                {
                    Logger.LogMessage("TURN server disabled");
                    return;
                }
                _turnServer?.Dispose();
                _turnAddress = ip ?? "";
                _turnServer = new TurnServerManager(Statics.AppPath, _turnAddress, Statics.Conf.TurnServerPort, Statics.Conf.TurnServerPort,
                    Statics.Conf.TurnServerMinPort, Statics.Conf.TurnServerMaxPort, TurnSecret());
                _turnServer.OnTurnServerOutput += (s, line) => Logger.LogDebug("TURN: " + line);
                _turnServer.Start();
            }
        }

        /// <summary>
        /// Applies the current TURN settings and address: starts, stops or restarts the relay as
        /// needed (a relay whose settings are unchanged keeps running).
        /// </summary>
        public static async Task RestartTurnServer()
        {
            string ip = await Statics.GetTURNServerIP().ConfigureAwait(false);
            lock (_turnLock)
            {
                if ((Enums.TURNServerState)Statics.Conf.TurnServerState == Enums.TURNServerState.Disabled)
                {
                    if (_turnServer != null)
                    {
                        _turnServer.Dispose();
                        _turnServer = null;
                        Logger.LogMessage("TURN server stopped");
                    }
                    return;
                }
                if (_turnServer == null)
                {
                    InitialiseTURNServer(ip);
                    return;
                }
                if (_turnServer.Restart(ip, Statics.Conf.TurnServerPort, Statics.Conf.TurnServerPort, Statics.Conf.TurnServerMinPort, Statics.Conf.TurnServerMaxPort, TurnSecret()))
                {
                    _turnAddress = ip;
                    Logger.LogMessage("TURN server restarted on " + ip);
                }
            }
        }

        /// <summary>The relay's static auth secret from the settings, made (and saved) on first use.</summary>
        private static string TurnSecret()
        {
            if (string.IsNullOrEmpty(Statics.Conf.TurnAuthSecret))
            {
                Statics.Conf.TurnAuthSecret = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                Statics.SaveConfigRequested = true;
            }
            return Statics.Conf.TurnAuthSecret;
        }

        #endregion
    }
}
