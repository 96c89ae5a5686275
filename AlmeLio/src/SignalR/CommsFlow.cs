#if !UNITY
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using AlmeLio.Server;
using AlmeLio.Server.WebRTC;
using AlmeLio.Utilities;
using AlmeLio.Objects.Helpers;

namespace AlmeLio.SignalR
{
    public static partial class CommsFlow
    {
        public static bool HasConnected;

        // Central-relay endpoints: raw JSON, or a gzipped body for larger payloads.
        private const string TemplateMessageRaw = "agentHub/messages";
        private const string TemplateMessageGzip = "agentHub/process";

        // inbound messages over 10 MiB are dropped; outbound messages up to 9 MiB go over the hub,
        // anything else goes through the relay, gzipped from 4 KiB up
        private const int MaxReceivedMessageLength = 10 * 1024 * 1024;
        private const int MaxHubSendLength = 9 * 1024 * 1024;
        private const int CompressThreshold = 4096;

        private static bool _sendPushEvents;
        public static string ConnectionID => _manager.IsConnected ? (_connectionID ?? "") : "";

        public static bool SendPushEvents
        {
            get
            {
                return _sendPushEvents && _manager.IsConnected;
            }
        }

        private static int _userID;
        private static string _connectionID;
        private static Task sigrManager;

        // the last payloads we sent, so the next update can go out as a delta
        private static string _sentCommands;
        private static string _sentProfiles;

        // a server key the comms server rejects as unknown - we drop it and register with the
        // account once more, but only after the first attempt, so we cannot loop on it
        private static bool _serverKeyRetried;

        // the comms server asked for a rehome and we are between tearing down and reconnecting
        private static volatile bool _rehomePending;

        // hub send attempts the server throttled in a row - the resolved server sheds load. past the
        // limit the cached IP is dropped and the connection rebuilt so comms moves to another server
        private static int _consecutiveBackpressure;
        private const int MaxConsecutiveBackpressure = 3;

        public static void Disconnect()
        {
            _manager.ReconnectBlocked = true;
        }

        public static bool Connected => _manager.IsConnected;

        public static void Init()
        {
            // subscribed = config holds a license and the license cache confirms it
            Statics.Subscribed = !string.IsNullOrEmpty(Statics.Conf.License) && LicenseCache.Check();

            _manager.MessageReceived += _manager_MessageReceived;
            _manager.ReconnectBlocked = false;
            IsRegistered = false;

            // monitor task: resolves the comms server, owns the connection and the ping keepalive.
            // If it dies, log it so the loss of comms leaves a trace.
            sigrManager = _manager.StartAsync()
                .ContinueWith(t => {
                    if (t.Exception != null)
                        Logger.LogException(t.Exception.GetBaseException());
                    Logger.LogError("Connection monitor task FAULTED - remote access is down until Agent is restarted");
                }, TaskContinuationOptions.OnlyOnFaulted);
        }

        private static void _manager_MessageReceived(string json)
        {
            if (string.IsNullOrEmpty(json))
                return; // heartbeat
            if (Statics.Conf.SignalRCommsLogging)
                Logger.LogSystem("SigR Recv: " + json);
            MessageReceived(json);
        }

        private static void ProcessAlexa(JsonNode json)
        {
            var header = json["directive"]?["header"];
            var endpoint = json["directive"]?["endpoint"];
            var payload = json["directive"]?["payload"];
            var id = payload?["sessionId"]?.ToString();
            var sdp = payload?["offer"]?["value"]?.ToString();
            if (header == null || endpoint == null || string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(sdp))
                return;

            //build answer
            var header2 = header.DeepClone();
            header2.AsObject()["name"] = JsonValue.Create("AnswerGeneratedForSession");

            var outJson = new JsonObject {
                ["event"] =
                    new JsonObject {
                        ["header"] = header2,
                        ["endpoint"] = endpoint.DeepClone(),
                        ["payload"] =
                            new JsonObject {
                                ["answer"] = new JsonObject {
                                                ["format"] = JsonValue.Create("SDP"),
                                                ["value"] = JsonValue.Create("sdp_goes_here")
                                            }
                            }
                    }
            };
            var g = Guid.Empty;
            if (Guid.TryParse(id, out g)) {
                var ice = json["IceConfig"]?.ToString();
                var dOut = new JsonObject { ["action"] = JsonValue.Create("sdpreply"), ["json"] = outJson };
                Task.Run(() => RTCServer.ProcessAlexa(g, ice, sdp, dOut)).ConfigureAwait(false);
            }
        }

        private static void ProcessGoogle(JsonNode json)
        {
            var ice = json["iceConfig"]?.ToString();
            var sdp = json["sdp"]?.ToString();
            // object id / type arrive as JSON strings from some senders and as numbers from others
            if (!TryGetJsonInt(json, "oid", out int oid))
                return;
            var id = Guid.Empty;
            if (Guid.TryParse(json["id"]?.ToString(), out id)) {
                Task.Run(() => RTCServer.ProcessGoogleHome(id, oid, ice, sdp)).ConfigureAwait(false);
            }
        }

        private static void MessageReceived(string msg)
        {
            // the comms server has spoken to us, so be sure the website client is up
            WsWrapper.WebsiteLive = true;

            try {
                if (msg.Length > MaxReceivedMessageLength) {
                    Logger.LogError("SignalR message exceeded maximum length");
                    return;
                }

                var json = Json.Parse(msg);
                if (json == null)
                    return;

                // the central relay sends errors as part of the message to the client
                if (json["error"] != null) {
                    if (json["message"] != null) {
                        var err = json["message"].ToString();
                        Logger.LogError("SignalR- error message: " + err);
                    }

                    if (json["stackTrace"] != null) {
                        var err = json["stackTrace"].ToString();
                        Logger.LogError("SignalR- stack trace: " + err);
                    }

                    _manager.RetryConnecting(true);


                    return;
                }

                if (json["directive"] != null) {
                    if (Statics.Conf.BlockExternalAccess)
                        return;
                    ProcessAlexa(json);
                    return;
                }


                string command = json["command"]?.ToString();


                string user = "";


                switch (command) {
                    case "googleHomeConnect": // sent with new offer
                        Logger.LogDebug("Google Home Start Streaming: " + System.Text.Json.JsonSerializer.Serialize(json));
                        if (Statics.Conf.BlockExternalAccess) {
                            Logger.LogError("External access is blocked in settings");
                            break;
                        }
                        ProcessGoogle(json);
                        break;
                    case "googleHomeStop":
                        Logger.LogDebug("Google Home Stop Streaming");
                        break;
                    case "register":
                        _sendPauseUntil = DateTime.MinValue;
                        _consecutiveBackpressure = 0; // fresh connection, clean send slate

                        _sendPushEvents = false; // clear until we can confirm our registration
                        if (json["serverless"] != null) {
                            if (string.IsNullOrEmpty(json["connectionId"]?.ToString())) {
                                Logger.LogError("Missing connectionId");
                                _manager.RetryConnecting(TimeSpan.FromMinutes(10));
                                return;
                            }
                            _connectionID = json["connectionId"].ToString();
                        } else
                            _connectionID = _manager.ConnectionId;
                        Register();
                        break;
                    case "rehome":
                        // The comms server is shedding this connection - move to another one
                        // after a random pause, so it sheds a slice of agents at a time rather
                        // than the whole fleet reconnecting in a few seconds.
                        if (!_rehomePending) {
                            _rehomePending = true;
                            // slot window in seconds; the move is spread randomly across it
                            int window = TryGetJsonInt(json, "window", out var w) && w > 0 ? w : 60;
                            var slot = TimeSpan.FromSeconds(Random.Shared.Next(0, window));
                            Logger.LogSystem($"Comms server requested rehome - moving to a new server in {slot.TotalSeconds:F0}s");
                            _ = Task.Run(async () => {
                                try {
                                    await Task.Delay(slot).ConfigureAwait(false);
                                    _manager.Rehome();
                                } finally {
                                    _rehomePending = false;
                                }
                            });
                        }
                        break;
                    case "serverKey":
                        // An invalid answer means the comms server refused the key we are holding -
                        // drop it and register with the account again, once.
                        if (json["status"]?.ToString() == "invalid") {
                            if (!string.IsNullOrEmpty(Statics.ServerKey)) {
                                Logger.LogSystem("The comms server rejected this server's key (revoked or unknown) - clearing it and registering with the account again.");
                                Statics.SaveServerKey("");
                            }
                            if (!_serverKeyRetried) {
                                _serverKeyRetried = true;
                                Register();
                            } else {
                                _manager.RetryConnecting(true);
                            }
                        }
                        break;
                    case "shutdown":
                        string shutmsg = "unspecified";
                        if (json["reason"] != null)
                            shutmsg = json["reason"].ToString();
                        Logger.LogSystem(
                            "Website access is being closed remotely. Reason: " + shutmsg);

                        user = "unknown";
                        if (json["username"] != null) {
                            user = json["username"].ToString();
                            Logger.LogSystem("Account: " + user);
                            Statics.AccountName = user;
                        }


                        Statics.Subscribed = false;
                        LicenseCache.Reset();
                        Disconnect();

                        shutmsg = shutmsg.ToLowerInvariant();
                        switch (shutmsg) {
                            case "trial_expired":
                                // Expired trial - keep the id so the licence can return
                                Statics.Expired = true;
                                break;
                            case "unknown_server":
                                // Server the comms server does not recognise for the account -
                                // keep the id so it can be licensed and reconnect.
                                Logger.LogError("This server is not licensed to the account. Add a license for it at https://www.selvirel.com/manage (server ID " + Statics.Conf.UniqueID + ") and reconnect.");
                                break;
                            case "update_required":
                                Logger.LogError("This server previously connected with a newer Agent DVR that holds a server key; this build cannot. Update Agent DVR to reconnect.");
                                break;
                            case "remove":
                                // Removed from the account, so clear the account details
                                Statics.Conf.UserIdent = "";
                                Statics.AccountName = "";
                                Statics.SaveConfig(true);
                                break;
                            default:
                                break;
                        }

                        // only notify and report error if the user does not have a license with no comms
                        if (!Statics.HasPerpetualLicense) {
                            // tell local clients as well
                            RTCServer.SendToAll("local-message", shutmsg, (Objects.IAgentControl)null);
                            Logger.LogError(shutmsg);
                        } else {
                            // they do have that license so notify
                            Logger.LogError("Your license doesn't include selvirel website access - port forward your server for direct remote access.");
                        }

                        break;
                    case "registerResult":
                        TryGetJsonBool(json, "loginFailed", out var dropped);
                        _sendPushEvents = false; // refreshed by the flag in the result below
                        _manager.ReconnectBlocked = false;

                        Logger.LogSystem(json["message"]?.ToString()?.ToLowerInvariant() ?? "", "SignalR");

                        if (dropped) {
                            Disconnect();
                            //no license
                            Logger.LogSystem("No license");
                            _userID = 0;
                            _sendPushEvents = false;
                            _manager.Stop(false);

                            Statics.Subscribed = false;
                            LicenseCache.Reset();
                        } else {
                            // connected
                            HasConnected = true;

                            if (json["events"] != null) {
                                TryGetJsonBool(json, "events", out _sendPushEvents);
                                Logger.LogMessage("Push Messages: " + _sendPushEvents);
                            } else {
                                Logger.LogMessage("No events key");
                            }

                            if (!TryGetJsonInt(json, "userID", out _userID))
                                _userID = 0;

                            if (json["username"] != null) {
                                Statics.AccountName = json["username"].ToString();
                                Logger.LogSystem("Welcome: " + Statics.AccountName);
                            }


                            if (json["emailAddress"] != null) {
                                Statics.EmailAddress = json["emailAddress"].ToString();
                                Statics.MobileNumber = json["mobileNumber"]?.ToString();
                            }

                            // the comms server may issue this server its own key to hold going forward
                            var serverKeyAnswer = json["serverKey"]?.ToString();
                            if (!string.IsNullOrEmpty(serverKeyAnswer)) {
                                Statics.SaveServerKey(serverKeyAnswer);
                                Logger.LogSystem("The comms server issued this server its own key; it now authenticates with that instead of the account identifier.");
                            }
                            _serverKeyRetried = false;



                            IsRegistered = true;

                            Statics.Expired = false;
                            Statics.LicenseValid = true;
                            Statics.Subscribed = true;
                            LicenseCache.Set();

                            if (Statics.Conf.BlockExternalAccess)
                                Logger.LogError("Connected - external access blocked in config. Enable in Settings.");
                            else
                                Logger.LogSystem("Connected - access this server remotely via https://www.selvirel.com/");

                            RTCServer.SendToAll("servicesconnected", "", "");
                            Statics.SaveConfig(true);
                            // a successful registration clears the backoff
                            _manager.ResetReconnect();
                        }

                        break;
                    case "offer":
                        if (Statics.Conf.BlockExternalAccess) {
                            Logger.LogError("External access attempt blocked - unblock in Server Settings/ General for remote access.");
                            break;
                        }

                        if (Guid.TryParse(json["sessionID"]?.ToString(), out Guid sessionId2)) {
                            string from = json["from"]?.ToString();
                            string ice = json["IceConfig"]?.ToString();
                            string sdpOf = json["desc"]?["sdp"]?.ToString();
                            user = "unknown (web)";
                            string ip = "";
                            string accessMask = null;
                            if (json["username"] != null)
                                user = json["username"].ToString();
                            if (json["ipAddress"] != null)
                                ip = json["ipAddress"].ToString();
                            if (json["accessMask"] != null) accessMask = json["accessMask"]?.ToString();
                            string maxH264Profile = "";
                            if (json["maxH264Profile"] != null) maxH264Profile = json["maxH264Profile"]?.ToString() ?? "";
                            RTCServer.ProcessOffer(sessionId2, from, ice, sdpOf, user, ip, accessMask, maxH264Profile);
                        }

                        break;
                    case "pong":

                        // the site has confirmed our registration is still live
                        _manager.LastPong = DateTime.UtcNow;

                        if (TryGetJsonBool(json, "events", out var pongEv)) {
                            if (pongEv != _sendPushEvents)
                                Logger.LogMessage("Set send events to " + pongEv);
                            _sendPushEvents = pongEv;
                        }

                        break;
                    case "onicecandidate":
                        if (!Statics.Conf.BlockExternalAccess) {
                            if (Guid.TryParse(json["sessionID"]?.ToString(), out Guid sessionICE)) {
                                var cand = json["candidate"];
                                if (cand == null || !TryGetJsonInt(cand, "sdpMLineIndex", out int sdpMLineIndex))
                                    break;

                                var sdpMid = cand["sdpMid"]?.ToString();
                                var candidate = cand["candidate"]?.ToString();
                                Task.Run(() => {
                                    RTCServer.ProcessCandidate(sdpMLineIndex, sdpMid, candidate, sessionICE);
                                });
                            }
                        }
                        break;

                    case "onicecandidates":
                        if (!Statics.Conf.BlockExternalAccess) {
                            if (Guid.TryParse(json["sessionID"]?.ToString(), out Guid sessionICEs)) {
                                var cands = json["candidates"]?.AsArray() ?? new JsonArray();
                                foreach (var cand in cands) {
                                    if (!TryGetJsonInt(cand, "sdpMLineIndex", out int sdpMLineIndex))
                                        continue;
                                    var sdpMid = cand["sdpMid"]?.ToString();
                                    var candidate = cand["candidate"]?.ToString();
                                    Task.Run(() => RTCServer.ProcessCandidate(sdpMLineIndex, sdpMid, candidate, sessionICEs));
                                }
                            }
                        }
                        break;
                    case "api":
                        RelayApi.Handle(json);
                        break;
                    case "action":
                        if (Statics.Conf.BlockExternalAccess) {
                            Logger.LogError("External access is blocked in settings");
                            break;
                        }
                        var action = json["action"]?.ToString();

                        if (string.IsNullOrWhiteSpace(action))
                            return;


                        var cmds = action.Split(',');
                        List<Objects.IAgentControl> cs = new List<Objects.IAgentControl>();


                        switch (cmds[0]) {
                            case "command":
                                string cmd1 = json["run_command"]?.ToString();
                                if (cmd1 == null)
                                    cmd1 = "";
                                if (cmd1.StartsWith("executecmd", StringComparison.OrdinalIgnoreCase))
                                    _ = Statics.ExecuteUserCommand("command.cgi?cmd=" + cmd1);
                                else
                                    _ = Statics.ProcessCommand("command.cgi?cmd=" + cmd1);
                                break;
                            case "arm_server":
                                if (json["parameter"] != null) {
                                    if (int.TryParse(json["parameter"].ToString(), out int profId))
                                        Statics.ApplyProfile(profId);
                                }
                                Statics.Armed = true;
                                break;
                            case "disarm_server":
                                Statics.Armed = false;
                                break;
                            case "set_profile":
                                if (json["parameter"] != null) {
                                    if (int.TryParse(json["parameter"].ToString(), out int profId2))
                                        Statics.ApplyProfile(profId2);
                                }
                                break;
                        }

                        if (json["id"] != null) {
                            if (!TryGetJsonInt(json, "id", out int objectId))
                                break;
                            int objectTypeId = 2;
                            if (json["ot"] != null && !TryGetJsonInt(json, "ot", out objectTypeId))
                                break;
                            var c = Statics.GetControl(objectTypeId, objectId);
                            

                            if (c != null)
                                cs.Add(c);
                        }


                        if (json["location"] != null) {
                            var loc = json["location"].ToString().ToLowerInvariant().Trim();
                            var l = Statics.Locations.FirstOrDefault(p => p.name.ToLowerInvariant() == loc);
                            if (l != null) {
                                int locInd = Statics.Locations.IndexOf(l);
                                var objsloc = Statics.Controls.Where(p => p.LocationIndex == locInd).ToList();
                                cs.AddRange(objsloc);
                            }
                        }

                        if (json["group"] != null) {
                            var group = json["group"].ToString().ToLowerInvariant().Trim();
                            var objsgroup = Statics.Controls.Where(p =>
                                ("," + p.AccessGroups.ToLowerInvariant() + ",").Contains("," + group + ",")).ToList();
                            cs.AddRange(objsgroup);
                        }

                        if (json["name"] != null) {
                            var name = json["name"].ToString().ToLowerInvariant().Trim();
                            var obj = Statics.Controls.FirstOrDefault(p => p.ObjectName.ToLowerInvariant() == name);
                            if (obj != null) {
                                cs.Add(obj);
                            }
                        }
                        foreach (var c in cs) {
                            if (c != null) {
                                switch (cmds[0]) {
                                    case "take_photo":
                                        if (c is not Objects.Camera cc)
                                            continue;
                                        cc.SaveFrame(null, "manual", cc.CameraObject.savelocal.ftp);
                                        break;
                                    case "enable":
                                        c.Enable();
                                        break;
                                    case "disable":
                                        c.Disable();
                                        break;
                                    case "alert":
                                        _ = c.DoAlert("alert");
                                        break;
                                    case "arm":
                                        c.Arm();
                                        break;
                                    case "disarm":
                                        c.DisArm();
                                        break;
                                    case "detect_on":
                                        c.Detect = true;
                                        break;
                                    case "detect_off":
                                        c.Detect = false;
                                        break;
                                }
                            }
                        }

                        break;
                }
            }
            catch (Exception ex) {
                Logger.LogException(ex);
            }
        }

        // Send the state and record the command and profile lists once the comms server has
        // taken them, so a failed send is retried in full on the next update.
        private static async Task SendStatePayload(JsonObject d, string commandsJson, string profilesJson)
        {
            if (await Send(d).ConfigureAwait(false)) {
                if (commandsJson != null) _sentCommands = commandsJson;
                if (profilesJson != null) _sentProfiles = profilesJson;
            }
        }

        // profiles by name - the comms server reports live state in names rather than ids
        private static string GetProfilesJson()
        {
            try {
                return JsonSerializer.Serialize(Statics.Profiles?.Select(p => p.name ?? "").ToList() ?? new List<string>());
            } catch {
                return "[]";
            }
        }

        // the friendly command names this server accepts
        private static string GetCommandsJson()
        {
            try {
                return JsonSerializer.Serialize(Helper.CommandFriendlyOptions());
            } catch {
                return "[]";
            }
        }

        public static void UpdateObjects()
        {
            if (_manager.IsConnected) {
                // re-roll where this server sits in the comms server's 180s ping cycle, so a fleet
                // that connected together (or on an aligned clock) stops sending pings in lockstep
                Statics.NextPingTarget = DateTime.UtcNow.AddSeconds(180 + Random.Shared.Next(180));

                var objs = JsonProcessor.GetObjectsListJson();
                var commandsJson = GetCommandsJson();
                var profilesJson = GetProfilesJson();

                JsonObject d = new JsonObject {
                    ["action"] = JsonValue.Create("ping"),
                    ["auth"] = JsonValue.Create(Statics.Identifier),
                    ["armed"] = JsonValue.Create(Statics.Conf.Armed),
                    ["profileid"] = JsonValue.Create(Statics.LastProfile),
                    ["objects"] = Json.Parse(objs),
                    ["active"] = JsonValue.Create(Statics.Controls.Count(p => p.IsEnabled)),
                    ["diskfree"] = JsonValue.Create(Statics.Stats.Space ?? "-"),
                    // the website uses it to arm and disarm this server with a profile
                    ["disarmCode"] = JsonValue.Create(Statics.Conf.DisarmCode ?? "")
                };

                // the command list and the profile list only change when the config does, so
                // each one rides with the message once and drops out until it changes again
                var sentCommands = commandsJson != _sentCommands ? commandsJson : null;
                var sentProfiles = profilesJson != _sentProfiles ? profilesJson : null;
                if (sentCommands != null) d["commands"] = Json.Parse(sentCommands);
                if (sentProfiles != null) d["profiles"] = Json.Parse(sentProfiles);

                // recorded only once the comms server has taken it, so a failed send is retried
                // in full on the next update rather than leaving the website showing a stale list
                if (sentCommands != null || sentProfiles != null)
                    _ = SendStatePayload(d, sentCommands, sentProfiles);
                else
                    _ = Send(d);
            }
        }

        public static void Close()
        {
            _manager.Stop(true);
        }

        /// <summary>
        /// User-initiated reconnect (the "Refresh remote access" button). Refreshes the comms
        /// server placement and reconnects.
        /// </summary>
        public static void Reconnect()
        {
            // an explicit reconnect should take fresh placement for once, in case the server
            // that was resolved before has since been shut down for another
            _manager.ForceCommsServerRefresh();
            _manager.RetryConnecting(false);
        }

        public static async Task SendEvent(string eventType, Objects.IAgentControl c, string imgBase64,
            string videoBase64, string msg, string channel = "Alert", bool bypassAlertsToggle = false, string aiDescription = null)
        {
            if (!_sendPushEvents || (!bypassAlertsToggle && !c.PushEnabled) || !_manager.IsConnected) {
                if (!_pushBlockedMessage)
                    Logger.LogWarning($"Push blocked (Send:{_sendPushEvents}, Enabled:{c.PushEnabled}, Connected: {_manager.IsConnected})", c);
                _pushBlockedMessage = true;
                return;
            }

            _pushBlockedMessage = false;

            // [Object Name][Time][Type]
            DateTime.Now.ToString("t");
            JsonObject o = new JsonObject();

            // Normally, Alerts use PushTemplate. If we are bypassing the Alert toggle, check if a custom message was sent.
            // Also populate the message if the template is empty
            var pushMsg = "";
            if (bypassAlertsToggle && !string.IsNullOrEmpty(msg)) {
                pushMsg = msg;
            }

            if (string.IsNullOrEmpty(pushMsg)) {
                pushMsg = c.PushTemplate;
            }

            if (aiDescription != null) {
                pushMsg = pushMsg.Replace("{AI}", aiDescription, StringComparison.OrdinalIgnoreCase);
            }

            pushMsg = AlertProcessor.Merge(pushMsg, c, msg, "", false, "", "", "", "", eventType).Trim();

            o["action"] = JsonValue.Create("event2");
            o["auth"] = JsonValue.Create(Statics.Identifier);

            o["event"] = JsonValue.Create(eventType);
            o["device"] = JsonValue.Create(pushMsg);
            o["oid"] = JsonValue.Create(c.ObjectID);
            o["ot"] = JsonValue.Create(c.ObjectTypeID);

            o["img"] = JsonValue.Create(imgBase64);
            o["video"] = JsonValue.Create(videoBase64);
            o["channel"] = JsonValue.Create(channel);

            await Send(o);

            if (eventType == "alert") {
                var onAlert = Callbacks.Alert;
                if (onAlert != null) onAlert(c, new Callbacks.StringEventArgs(imgBase64));
            }
        }

        public static async Task<bool> Send(JsonNode message)
        {
            if (!_manager.IsConnected || string.IsNullOrEmpty(_connectionID))
                return false;

            // the comms server has told us to back off (429/503), once its wait is up
            if (DateTime.UtcNow < _sendPauseUntil)
                return false;

            string action = message["action"]?.ToString() ?? "?";
            string msg = null;

            try {
                message.AsObject()["fromConnectionID"] = _connectionID;
                msg = System.Text.Json.JsonSerializer.Serialize(message);
                if (string.IsNullOrEmpty(msg))
                    return false;

                var maxLength = msg.Length;

                // under the hub send limit, so it can go as a hub invocation over the connection
                // we already have open. Anything larger, or any other hub result, goes through the
                // relay endpoint below.
                if (maxLength <= MaxHubSendLength) {
                    switch (await _manager.InvokeProcessJsonAsync(msg, TimeSpan.FromSeconds(8)).ConfigureAwait(false)) {
                        case ConnectionManager.HubSendResult.Sent:
                            // the comms server took it - it is not shedding this server's sends
                            _consecutiveBackpressure = 0;
                            return true;
                        case ConnectionManager.HubSendResult.Uncertain:
                            // the invocation could not confirm delivery - sending the same message
                            // through the relay as well could deliver it twice
                            return false;
                    }
                }

                bool gzipped = maxLength >= CompressThreshold;
                var body = gzipped ? Statics.CompressBytes(msg) : Encoding.UTF8.GetBytes(msg);

                HttpClient client;
                lock (_clientLock) {
                    // a new comms server needs a new client - the BaseAddress cannot be changed,
                    // so without this the client keeps sending to the old one for the session
                    if (_client == null || _lastCommsServer != Statics.Conf.CommsServer) {
                        _client?.Dispose();
                        // pooled connections are recycled after 5 minutes
                        _client = new HttpClient(new SocketsHttpHandler {
                            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                        });
                        _client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", $"AgentDVR/{Statics.ProductVersion} ({RuntimeInformation.OSDescription})");
                        _client.Timeout = TimeSpan.FromMilliseconds(8000);
                        _client.BaseAddress = new Uri(Statics.Conf.CommsServer);
                        _lastCommsServer = Statics.Conf.CommsServer;
                    }

                    client = _client;
                }

                using (var content = new ByteArrayContent(body)) {
                    var template = TemplateMessageGzip;
                    if (gzipped) {
                        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                        content.Headers.ContentEncoding.Add("gzip");
                    } else {
                        template = TemplateMessageRaw;
                        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json") {
                            CharSet = "utf-8"
                        };
                    }

                    using (HttpResponseMessage res = await client.PostAsync(template, content).ConfigureAwait(false)) {
                        if (!res.IsSuccessStatusCode) {
                            if (res.StatusCode == System.Net.HttpStatusCode.TooManyRequests || res.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable) {
                                // 429/503: the comms server is shedding this server - backing off is the contract, not a failure
                                var wait = GetRetryAfter(res) ?? TimeSpan.FromSeconds(30);
                                if (wait > TimeSpan.FromMinutes(5)) wait = TimeSpan.FromMinutes(5);
                                wait += TimeSpan.FromMilliseconds(Random.Shared.Next(0, 15000));
                                _sendPauseUntil = DateTime.UtcNow + wait;

                                var detail = await GetFailureDetail(res).ConfigureAwait(false);
                                Logger.LogWarning($"Send: server backpressure {(int)res.StatusCode} on '{action}' - pausing sends for {wait.TotalSeconds:F0}s{detail}");

                                // repeated throttling means the resolved server is the one shedding load -
                                // cheaper to abandon it than to keep pausing against it
                                if (++_consecutiveBackpressure >= MaxConsecutiveBackpressure) {
                                    Logger.LogWarning($"Send: {_consecutiveBackpressure} consecutive backpressure responses - re-resolving comms server and reconnecting");
                                    _consecutiveBackpressure = 0;
                                    _manager.ForceCommsServerRefresh();
                                    _manager.RetryConnecting(TimeSpan.FromSeconds(Random.Shared.Next(15, 270)));
                                }
                            } else {
                                var detail = await GetFailureDetail(res).ConfigureAwait(false);
                                Logger.LogError($"Send failed: {(int)res.StatusCode} {res.StatusCode} on '{action}', {msg.Length} chars / {body.Length} bytes sent (gzip:{gzipped}){detail}");
                            }
                        } else {
                            _consecutiveBackpressure = 0;
                        }

                        return res.IsSuccessStatusCode;
                    }
                }
            }
            catch (OperationCanceledException) {
                //currently send timeout is 8 seconds, it will wait this long for a response from the central service
                Logger.LogWarning($"Send timeout (>8s) on '{action}', payload {msg?.Length ?? 0} bytes");
            }
            catch (Exception ex) {
                Logger.LogException(ex);
            }

            return false;
        }

        // A 429/503 whose body is HTML is a front-door block (Cloudflare's WAF/rate limiting,
        // not the comms server) - the status alone hides it, so gather the cheap answers.
        private static DateTime _lastFailureDetailUtc = DateTime.MinValue;
        private static readonly TimeSpan FailureDetailInterval = TimeSpan.FromMinutes(5);

        private static async Task<string> GetFailureDetail(HttpResponseMessage res)
        {
            // only gather the detail once every few minutes
            if (DateTime.UtcNow - _lastFailureDetailUtc < FailureDetailInterval)
                return "";
            _lastFailureDetailUtc = DateTime.UtcNow;

            try {
                var sb = new StringBuilder();
                void AddDetail(string name, string value)
                {
                    if (!string.IsNullOrEmpty(value))
                        sb.Append(sb.Length == 0 ? " [" : ", ").Append(name).Append('=').Append(value);
                }
                // the server header names the front door - "cloudflare", or an Azure header set
                AddDetail("server", res.Headers.Server?.ToString());
                AddDetail("cf-ray", HeaderValue(res, "CF-Ray"));
                AddDetail("cf-mitigated", HeaderValue(res, "cf-mitigated"));
                AddDetail("via", HeaderValue(res, "Via"));
                // the body is usually HTML, so flatten the whitespace before the shortener sees it
                var body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(body)) {
                    body = string.Join(" ", body.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
                    AddDetail("body", "\"" + body.Shorten(200, true) + "\"");
                }
                return sb.Length == 0 ? " [no response detail]" : sb.Append(']').ToString();
            } catch {
                return "";
            }
        }

        private static string HeaderValue(HttpResponseMessage res, string name)
            => res.Headers.TryGetValues(name, out var values) ? string.Join(",", values) : null;

        // a heavily throttled server may not send a delta-seconds framing - fall back to the date form
        private static TimeSpan? GetRetryAfter(HttpResponseMessage res)
        {
            var ra = res.Headers.RetryAfter;
            if (ra == null) return null;
            if (ra.Delta.HasValue) return ra.Delta.Value;
            if (ra.Date.HasValue) {
                var d = ra.Date.Value - DateTimeOffset.UtcNow;
                return d > TimeSpan.Zero ? d : TimeSpan.Zero;
            }
            return null;
        }

        private static bool TryGetJsonInt(JsonNode node, string name, out int value)
        {
            value = 0;
            return int.TryParse(node?[name]?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        private static bool TryGetJsonBool(JsonNode node, string name, out bool value)
        {
            value = false;
            return bool.TryParse(node?[name]?.ToString(), out value);
        }

        private static HttpClient _client;
        private static readonly System.Threading.Lock _clientLock = new System.Threading.Lock();
        public static double WelcomeTimeout = 2;
        private static ConnectionManager _manager = new ConnectionManager();
        public static bool IsRegistered;
        private static readonly Guid _createGuid = Guid.NewGuid();
        private static bool _pushBlockedMessage;
        private static string _lastCommsServer = "";
        private static DateTime _sendPauseUntil = DateTime.MinValue;
    }
}
#endif
