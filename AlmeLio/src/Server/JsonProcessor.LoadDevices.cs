/*
 * Handles device-related client commands: adding and testing sources, building or updating cameras
 * from the setup wizard, network and single-device scans, make/model search lists, cloud provider
 * authorisation, ONVIF, stream-service and P2P discovery, and acting on auto-discovered devices.
 * LoadDevices reads its parameters from the raw query string with GetInt and Statics.GetVar,
 * changes shared static state (Statics.Conf, JsonProcessor scan fields,
 * CameraScanner.DeviceScanner) and builds a JSON reply by hand or with JsonSerializer. Scans are
 * started by one command that returns {"running":true} at once, and a separate results command is
 * polled until "finished" turns true. Commands that match no case return CommandResult.Unhandled;
 * every other case falls through to CommandResult.Ok.
 */
namespace AlmeLio.Server
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Globalization;
    using System.Linq;
    using System.Text.Json;
    using System.Threading.Tasks;
    using AlmeLio.Cloud;
    using AlmeLio.Objects;
    using AlmeLio.Onvif;
    using AlmeLio.Utilities.Discovery;

    public static partial class JsonProcessor
    {
        /// <summary>
        /// Picks a case by command and returns the JSON reply. Several cases overwrite ot and oid
        /// with values from fullcmd, lc selects the language for LocRm strings, session is used by
        /// createfromwizard and loadapi, and io is the control that getaimodels and onvifdiscover
        /// act on. result starts empty, so any case that never assigns it replies with an empty
        /// string.
        /// </summary>
        private static async Task<CommandResult> LoadDevices(string command, int oid, int ot, string lc, string fullcmd, string body, WebRTC.RTCSession session, IAgentControl io)
        {
            string result = "";
            bool refreshconfig = false;
            bool handled = false;
            // Prebuilt error reply; the localized text goes through JsonSerializer so quotes or
            // backslashes in the translation stay valid JSON.
            string objectnotfound = "{\"status\":" + JsonSerializer.Serialize(LocRm.GetString("objectnotfound", lc)) + "}";
            string response = "";
            // -1 means "no PTZ definition matched"; only the wizard's PTZ lookup raises it, and a
            // value above -1 turns on the internal PTZ settings.
            int ptzID = -1;
            string tmp;
            switch (command)
            {
                #region adddevice
                // Creates a blank source of the requested kind and tells the client to open its
                // editor. The flags count as true only when their value is exactly "1"; a missing
                // or different value is false.
                case "adddevice":
                    ot = GetInt(fullcmd, "ot", -1);
                    int sourceTypeID = GetInt(fullcmd, "sourceTypeID", -1);
                    var alerts = Statics.GetVar(fullcmd, "alerts", null) == "1";
                    var record = Statics.GetVar(fullcmd, "record", null) == "1";
                    var resize = Statics.GetVar(fullcmd, "resize", null) == "1";
                    var raw = Statics.GetVar(fullcmd, "raw", null) == "1";

                    IAgentControl source = null; // Represents either a Camera or Microphone

                    // ot 1 makes a microphone and ot 2 a camera; any other value leaves source
                    // null and the reply becomes objectnotfound with handled left false.
                    switch (ot)
                    {
                        case 1:
                            // sourceTypeID is cast straight to the audio device enum, so the
                            // caller must send a valid enum number.
                            source = Statics.NewMicrophone((Enums.DeviceTypesAudio)sourceTypeID);
                            var mic = (Microphone)source;
                            mic.MicrophoneObject.alerts.active = alerts;
                            // recordmode 0 when recording was requested and 2 otherwise; the
                            // detector runs if either alerts or recording is wanted, so alerts
                            // alone still enable detection.
                            mic.MicrophoneObject.detector.recordmode = record ? 0 : 2;
                            mic.MicrophoneObject.detector.enabled = alerts || record;
                            break;

                        case 2:
                            source = Statics.NewCamera((Enums.DeviceTypesVideo)sourceTypeID);
                            var add = (Camera)source;
                            add.CameraObject.alerts.active = alerts;
                            // Same mapping as the microphone: for example alerts=0, record=1 gives
                            // recordmode 0 and detector type "Simple", while both off gives
                            // recordmode 2 and "None".
                            add.CameraObject.detector.recordmode = record ? 0 : 2;
                            add.CameraObject.detector.type = alerts || record ? "Simple" : "None";
                            // The raw flag only picks the encoder method; GPU encoding is switched
                            // on for every new camera regardless.
                            add.CameraObject.gpuNew.encoderMethod = raw ? "Raw Record" : "Encode";
                            add.CameraObject.gpuNew.gpuEncode = true;
                            add.CameraObject.settings.resize = resize;
                            break;
                    }

                    if (source != null)
                    {
                        // The reply carries the new object's type and id so the client can open
                        // its edit view; handled is set only on this success path.
                        result = "{\"actionResult\":\"editsource\",\"typeID\":" + source.ObjectTypeID + ",\"ID\":" + source.ObjectID + "}";
                        handled = true;
                    }
                    else
                    {
                        result = objectnotfound;
                    }

                    break;
                #endregion

                #region Testsource
                // Runs a connection test against a URL with credentials. Progress goes out to
                // every RTC client as sourceTestUpdate events rather than in the reply, so result
                // stays empty here.
                case "testsource":
                    ot = GetInt(fullcmd, "ot", -1);
                    GetInt(fullcmd, "channel", 0);
                    string url = Statics.GetVar(fullcmd, "url", null);
                    string username = Statics.GetVar(fullcmd, "username", null);
                    string password = Statics.GetVar(fullcmd, "password", null);

                    // makemodel uses the form "make:model"; only the part before the first colon
                    // is required.
                    string[] mm = Statics.GetVar(fullcmd, "makemodel", null).Split(':');
                    string make = mm[0].Trim();
                    if (mm.Length > 1) { string model = mm[1].Trim().ToUpper(); }

                    int mmidType;
                    // An mmid containing an underscore has the form "type_key". In that case no
                    // stream test runs: type 9 sends a statusUpdate "OK" to all clients and any
                    // other type does nothing. For example "9_sub" sends the update, while "4"
                    // goes on to the stream test.
                    string[] mmid = Statics.GetVar(fullcmd, "mmid", null).Split('_');
                    if (mmid.Length > 1)
                    {
                        if (int.TryParse(mmid[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out mmidType) && mmidType == 9)
                        {
                            WebRTC.RTCServer.SendToAll("statusUpdate", "OK");
                        }
                        break;
                    }

                    // The Message handler is attached before Start so that no progress message
                    // raised during start-up is missed.
                    Sources.Combined.TestStream testStream = new(url, username, password);
                    testStream.Message += (object sender, Sources.MessageEventArgs mev) =>
                    {
                        WebRTC.RTCServer.SendToAll("sourceTestUpdate", mev.Message); //send a notification
                    };
                    // A localized "testing" notice goes out before the stream starts, so clients
                    // see activity at once.
                    WebRTC.RTCServer.SendToAll("sourceTestUpdate", LocRm.GetString("testing", lc));
                    testStream.Start();
                    break;
                #endregion

                #region createfromwizard
                // Creates a camera from the wizard's chosen stream, or updates the one named by
                // oid. The device scanner is stopped first so it does not keep probing while the
                // chosen stream is applied. Only ot 2 (camera) does anything; other types still
                // get the createFromWizard reply.
                case "createfromwizard":
                    CameraScanner.DeviceScanner.Stop();
                    ot = GetInt(fullcmd, "ot", -1);

                    // Stays false unless oid names an existing camera, which decides whether the
                    // creation-time defaults below are applied.
                    bool isUpdate = false;
                    var createAlerts = Statics.GetVar(fullcmd, "alerts", null) == "1";
                    var createRecord = Statics.GetVar(fullcmd, "record", null) == "1";
                    var createResize = Statics.GetVar(fullcmd, "resize", null) == "1";
                    // Same "1"-means-true convention as adddevice.
                    var createRaw = Statics.GetVar(fullcmd, "raw", null) == "1";

                    Camera createdCamera = null;
                    if (ot == 2) // Only handling camera for now
                    {
                        int createdChannel = GetInt(fullcmd, "channel", 0);
                        string createdUrl = Statics.GetVar(fullcmd, "url", null);
                        string createdUsername = Statics.GetVar(fullcmd, "username", null);
                        string createdPassword = Statics.GetVar(fullcmd, "password", null);
                        // oid is optional: empty means create a new camera. Non-numeric text sets
                        // validOid false, which skips every creation step below, and the reply
                        // then still reports the incoming oid.
                        string oidText = Statics.GetVar(fullcmd, "oid", null);
                        string decoder = Statics.GetVar(fullcmd, "decoder", "");
                        string[] mmArr = Statics.GetVar(fullcmd, "makemodel", null).Split(':');
                        string createdMake = mmArr[0].Trim();
                        string createdModel = "";
                        if (mmArr.Length > 1) { createdModel = mmArr[1].Trim().ToUpper(); }
                        bool validOid = true;
                        if (!string.IsNullOrEmpty(oidText))
                        {
                            validOid = int.TryParse(oidText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var creatoid);
                            if (validOid)
                            {
                                // GetControl with type 2 looks up a camera; a null result (no such
                                // id) leaves isUpdate false and a new camera is created later.
                                createdCamera = (Camera)Statics.GetControl(2, creatoid);
                                isUpdate = createdCamera != null;
                            }
                        }

                        int sourceType;
                        if (validOid)
                        {
                            // Detect ONVIF devices
                            string[] mmoptions = Statics.GetVar(fullcmd, "mmid", null).Split('_');
                            if (mmoptions.Length > 1)
                            {
                                if (int.TryParse(mmoptions[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out sourceType) && sourceType == 9)
                                {
                                    // Type 9 builds a new ONVIF camera, or points an existing
                                    // camera's sourceindex at 9.
                                    if (createdCamera == null)
                                        createdCamera = Statics.NewCamera(Enums.DeviceTypesVideo.ONVIF);
                                    else
                                        createdCamera.CameraObject.settings.sourceindex = sourceType;
                                    createdCamera.CameraObject.settings.login = createdUsername;
                                    createdCamera.CameraObject.settings.password = createdPassword;
                                    // rtspmode and rtspmodenew are both set so the numeric and
                                    // text transport settings agree on TCP.
                                    createdCamera.CameraObject.settings.rtspmode = 1; //RTP / TCP
                                    createdCamera.CameraObject.settings.rtspmodenew = "tcp";
                                    // For ONVIF the entered URL is kept as the device identity and
                                    // the part after the underscore picks the stream, for example
                                    // "9_sub" stores "sub"; ptzprovider -5 selects ONVIF PTZ.
                                    createdCamera.CameraObject.settings.onvifident = createdUrl;
                                    createdCamera.CameraObject.settings.substream = mmoptions[1]; //mainstream / substream key
                                    createdCamera.CameraObject.ptzprovider = -5; //onvif
                                    // oid is overwritten so the reply carries the id of the camera
                                    // actually created or updated.
                                    oid = createdCamera.ObjectID;
                                }
                            }
                            else if (int.TryParse(mmoptions[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int mmidValue) && Uri.TryCreate(createdUrl, UriKind.Absolute, out var uri))
                            {
                                // Finds the manufacturer whose URL list holds this id, then the
                                // matching URL entry itself; either lookup may come back null, in
                                // which case nothing happens.
                                var pmatch = Statics.Sources.FirstOrDefault(p => p.url.Any(q => q.id == mmidValue));
                                var mmovrurl = pmatch?.url?.FirstOrDefault(p => p.id == mmidValue);
                                if (mmovrurl != null)
                                {
                                    var cookies = "";
                                    var channel = -1;
                                    // The device type for a new camera comes from the URL entry's
                                    // Source, not from the request.
                                    sourceType = Statics.GetSourceType(mmovrurl.Source);
                                    string address;
                                    // URLDiscovery resolves the concrete stream address for this
                                    // entry, channel and login. It is disposed before the camera
                                    // is touched, and a null address aborts the whole step, so an
                                    // update leaves the existing camera unchanged.
                                    using (var discoverer = new URLDiscovery(uri, createdUsername, createdPassword, lc))
                                    {
                                        DiscoveryPair addr = await discoverer.GetAddr(mmovrurl, createdChannel, createdUsername, createdPassword).ConfigureAwait(false);
                                        address = addr?.Address?.ToString();
                                    }

                                    if (address != null)
                                    {
                                        if (createdCamera == null)
                                            createdCamera = Statics.NewCamera((Enums.DeviceTypesVideo)sourceType);
                                        else
                                            createdCamera.CameraObject.settings.sourceindex = sourceType;
                                        oid = createdCamera.ObjectID;
                                        // The resolved stream address is stored in the substream
                                        // setting, together with the URL entry's cookies and the
                                        // login.
                                        createdCamera.CameraObject.settings.substream = address;
                                        createdCamera.CameraObject.settings.cookies = mmovrurl.Cookies;
                                        createdCamera.CameraObject.settings.login = createdUsername;
                                        createdCamera.CameraObject.settings.password = createdPassword;

                                        // StartsWith("http") also matches https, so either scheme
                                        // takes the URL's port as the PTZ port; other schemes
                                        // leave ptzport as it was.
                                        if (createdUrl.StartsWith("http"))
                                        {
                                            createdCamera.CameraObject.settings.ptzport = uri.Port;
                                        }

                                        // Only the exact value "vlc" selects the VLC decoder; any
                                        // other value, including the empty default, clears the
                                        // setting.
                                        if (decoder == "vlc")
                                        {
                                            createdCamera.CameraObject.gpuNew.decoder = "VLC";
                                        }
                                        else
                                        {
                                            createdCamera.CameraObject.gpuNew.decoder = "";
                                        }

                                        // Alert, recording and encoder defaults are applied only
                                        // to a new camera, so rerunning the wizard on an existing
                                        // camera keeps those settings.
                                        if (!isUpdate)
                                        {
                                            createdCamera.CameraObject.alerts.active = createAlerts;
                                            createdCamera.CameraObject.detector.recordmode = createRecord ? 0 : 2;
                                            createdCamera.CameraObject.detector.type = (createAlerts || createRecord) ? "Simple" : "None";
                                            createdCamera.CameraObject.gpuNew.encoderMethod = createRaw ? "Raw Record" : "Encode";
                                            createdCamera.CameraObject.gpuNew.gpuEncode = true;
                                            createdCamera.CameraObject.settings.resize = createResize;
                                        }

                                        // flags is a comma-separated list matched
                                        // case-insensitively; empty items are skipped. For example
                                        // "fba,,x" sets forcebasic and ignores the rest.
                                        if (!string.IsNullOrEmpty(mmovrurl.flags))
                                        {
                                            var fs = mmovrurl.flags.Split(',');
                                            foreach (var f in fs)
                                            {
                                                if (!string.IsNullOrEmpty(f))
                                                {
                                                    if (f.ToUpper() == "FBA")
                                                    {
                                                        createdCamera.CameraObject.settings.forcebasic = true;
                                                    }
                                                }
                                            }
                                        }

                                        // PTZ lookup: entryIndex is the position of the matched
                                        // make entry inside the chosen PTZ definition.
                                        int entryIndex = 0;
                                        string createdModelLower = createdModel.ToLower();
                                        string createdMakeLower = createdMake.ToLower();

                                        bool foundPTZMatch = false;
                                        // Every entry whose Name equals the make
                                        // (case-insensitive) records its id and index as a
                                        // fallback; an entry whose Model also equals the requested
                                        // model, or equals the URL entry's version, ends both
                                        // loops. With no exact hit, the last make-only match wins.
                                        // For example with entries [X/"A1", X/"B2"] and model
                                        // "B2", index 1 is chosen and the search stops.
                                        for (int g = 0; g < Statics.PTZs.Count; g++)
                                        {
                                            var PTZ = Statics.PTZs[g];
                                            for (int z = 0; z < PTZ.Makes.Count; z++)
                                            {
                                                var pPTZ = PTZ.Makes[z];
                                                if (string.Equals(pPTZ.Name, createdMakeLower, StringComparison.InvariantCultureIgnoreCase))
                                                {
                                                    //store the index of the make.
                                                    ptzID = PTZ.id;
                                                    entryIndex = z;

                                                    string mpm = pPTZ.Model.ToLower();
                                                    if (mpm == createdModelLower)
                                                    {
                                                        ptzID = PTZ.id;
                                                        entryIndex = z;
                                                        foundPTZMatch = true;
                                                        break;
                                                    }

                                                    // The second test compares the URL entry's version
                                                    // with the entry's Model; an exact hit on either
                                                    // stops the search.
                                                    if (mmovrurl.version.ToLower() == mpm)
                                                    {
                                                        ptzID = PTZ.id;
                                                        entryIndex = z;
                                                        foundPTZMatch = true;
                                                        break;
                                                    }
                                                }
                                            }

                                            // Leaves the outer loop once the inner loop has found
                                            // an exact match; a make-only match keeps searching
                                            // later definitions.
                                            if (foundPTZMatch)
                                            {
                                                break;
                                            }
                                        }

                                        // A make-only match is enough to switch to the internal
                                        // PTZ database (provider -9). The channel is stored as
                                        // invariant-culture text, and the camera login doubles as
                                        // the PTZ login.
                                        if (ptzID > -1)
                                        {
                                            createdCamera.CameraObject.ptzprovider = -9; //internal db
                                            createdCamera.CameraObject.ptz = ptzID;
                                            createdCamera.CameraObject.ptzentryindex = entryIndex;
                                            createdCamera.CameraObject.settings.ptzchannel = createdChannel.ToString(CultureInfo.InvariantCulture);
                                            createdCamera.CameraObject.settings.ptzusername = createdUsername;
                                            createdCamera.CameraObject.settings.ptzpassword = createdPassword;
                                        }

                                        // When channel is zero or above, the camera's paired
                                        // microphone is reused, or a new one is created with
                                        // alerts off and linked through micpair. The microphone is
                                        // then flagged needsupdate so the new source settings are
                                        // applied.
                                        if (channel > -1)
                                        {
                                            var finalMic = (Microphone)createdCamera.PairedControl;
                                            if (finalMic == null)
                                            {
                                                finalMic = Statics.NewMicrophone((Enums.DeviceTypesAudio)channel);
                                                finalMic.MicrophoneObject.alerts.active = false;
                                                finalMic.MicrophoneObject.detector.recordmode = 0;
                                                createdCamera.CameraObject.settings.micpair = finalMic.ObjectID;
                                            }
                                            finalMic.MicrophoneObject.settings.sourceindex = channel;
                                            finalMic.MicrophoneObject.settings.sourcename = cookies;
                                            finalMic.MicrophoneObject.settings.needsupdate = true;
                                        }

                                        // "unlisted" anywhere in makemodel, in any case, marks a
                                        // stream the user found without a catalogue entry.
                                        bool IsUnlisted = Statics.GetVar(fullcmd, "makemodel", null).Contains("unlisted", StringComparison.OrdinalIgnoreCase);
                                        // The add-to-database prompt is raised only when the
                                        // configuration allows it, the make is unlisted and the
                                        // prompt has not been shown yet. The requesting session id
                                        // is stored when a session exists, tying the prompt to
                                        // that session.
                                        createdCamera.PromptAdd = Statics.Conf.AddToDatabase & IsUnlisted && !createdCamera.PromptAddShown;
                                        if (createdCamera.PromptAdd && session != null)
                                            createdCamera.PromptAddSession = session.SessionID;
                                    }
                                }
                            }
                        }
                    }

                    // An enabled camera is restarted with the new settings and a disabled one is
                    // enabled. handled and refreshconfig are set only here, so a wizard run that
                    // built nothing reports unhandled.
                    if (createdCamera != null)
                    {
                        // An enabled camera is restarted with the new settings (Disable(true)
                        // requests a restart); otherwise it is enabled.
                        if (createdCamera.IsEnabled)
                            createdCamera.Disable(true);
                        else
                            createdCamera.Enable();


                        handled = true;
                        refreshconfig = true;
                    }

                    // The reply is built on every path. isUpdate is written as lower-case JSON
                    // true/false; for example an updated camera 5 gives
                    // {"actionResult":"createFromWizard","typeID":2,"id":5,"isUpdate":true}.
                    result = "{\"actionResult\":\"createFromWizard\",\"typeID\":" + ot + ",\"id\":" + oid + ",\"isUpdate\":" + isUpdate.ToString().ToLowerInvariant() + "}";
                    createdCamera = null;
                    break;
                #endregion

                // ScanResults is replaced before the running check, so a repeat request during a
                // scan starts the collected list afresh and still replies {"running":true}.
                case "scannetwork":
                    JsonProcessor.ScanResults = [];
                    if (JsonProcessor._scanner?.Running ?? false)
                    {
                        result = "{\"running\":true}";
                        break;
                    }

                    // Both handlers are attached before Scan starts. Found devices are added to
                    // ScanResults; on finish the list is copied with ToList into
                    // Statics.NetworkDeviceList, and all clients are told the scan is complete.
                    JsonProcessor._scanner = new NetworkScanner(30);
                    JsonProcessor._scanner.DeviceFound += (object sender, DeviceFoundEventArgs e) =>
                    {
                        JsonProcessor.ScanResults.Add(e.Device);
                    };
                    JsonProcessor._scanner.ScanFinished += (object sender, EventArgs e) =>
                    {
                        Statics.NetworkDeviceList = new ConfigurationData.devices() { device = JsonProcessor.ScanResults.ToList() };
                        WebRTC.RTCServer.SendToAll("statusUpdate", "NetworkScanComplete");

                        // On Windows an empty result also broadcasts a translation key so clients
                        // can suggest turning on network discovery.
                        if (Statics.IsWindows && Statics.NetworkDeviceList.device.Count == 0)
                        {
                            WebRTC.RTCServer.SendToAll("broadcasttranslate", "b.EnableNetworkDiscovery");
                        }
                    };
                    JsonProcessor._scanner.Scan();
                    result = "{\"running\":true}";
                    break;

                // Stops the current scanner if one exists; with none it just replies ok.
                case "cancelScanNetwork":
                    JsonProcessor._scanner?.Stop();
                    result = ok;
                    break;

                case "getscannetworkresults":
                    _ = JsonProcessor._scanner;
                    // A missing scanner counts as not running, so the reply reports finished.
                    bool running = JsonProcessor._scanner?.Running ?? false;

                    // The reply is assembled by hand; Serialize quotes and escapes each string
                    // field, while port is written as a bare number.
                    result = "{\"finished\":" + (!running).ToString().ToLowerInvariant();
                    result += ",\"results\":[";
                    // Doubled braces are literal braces in string.Format, and every entry ends
                    // with a comma that is trimmed at the end.
                    string template = "{{\"deviceName\":{0},\"IPAddress\":{1},\"MAC\":{2},\"port\":{3},\"webServer\":{4}}},";

                    IEnumerable<ConfigurationData.device> devices;
                    // While scanning, the live ScanResults list is read; after the scan, the
                    // finished snapshot in NetworkDeviceList is read instead.
                    if (!running) { var r = Statics.NetworkDeviceList?.device; devices = r; } else { var r = JsonProcessor.ScanResults; devices = r; }
                    if (devices != null)
                    {
                        result = devices.Aggregate(result, (current, dev) =>
                            current + string.Format(template,
                            JsonSerializer.Serialize(dev.hostname),
                            JsonSerializer.Serialize(dev.ipaddress),
                            JsonSerializer.Serialize(""),
                            dev.port,
                            JsonSerializer.Serialize(dev.webserver)));

                    }

                    // Trim only strips the trailing comma, because the string begins with '{';
                    // with no devices the reply is {"finished":true,"results":[]}.
                    result = result.Trim(',');
                    result += "]}";
                    break;

                // Starts a scan of one device for working stream URLs. It needs an absolute URL
                // and a make, and replies with a localized error when either is missing.
                case "scandevice":
                    if (!Uri.TryCreate(Statics.GetVar(fullcmd, "url", null), UriKind.Absolute, out var url2))
                    {
                        result = "{\"error\":" + JsonSerializer.Serialize(LocRm.GetString("invalidurl", lc)) + "}";
                        break;
                    }

                    string[] mm2 = Statics.GetVar(fullcmd, "makemodel", null).Split(':');
                    string make2 = mm2[0].Trim();
                    if (string.IsNullOrEmpty(make2))
                    {
                        result = "{\"error\":" + JsonSerializer.Serialize(LocRm.GetString("choosemake", lc)) + "}";
                        break;
                    }

                    string model2 = "";
                    if (mm2.Length > 1) { model2 = mm2[1].Trim().ToUpper(); }

                    // "unlisted" skips the catalogue lookup and sends a null manufacturer. A make
                    // that is not in Statics.Sources becomes "" with a null manufacturer; a known
                    // one takes the catalogue's spelling.
                    ConfigurationData.ManufacturersManufacturer pmatch2 = null;
                    if (!string.IsNullOrEmpty(make2) && make2.ToLowerInvariant() != "unlisted")
                    {
                        pmatch2 = Statics.Sources.FirstOrDefault(p => string.Equals(p.name, make2, StringComparison.OrdinalIgnoreCase));
                        make2 = pmatch2 != null ? pmatch2.name : "";
                    }

                    // Every setting is written onto the single static DeviceScanner before
                    // ScanCamera, so a later scandevice replaces the settings of the previous one.
                    CameraScanner.DeviceScanner.Channel = JsonProcessor.GetInt(fullcmd, "channel", 0);
                    CameraScanner.DeviceScanner.Make = make2;
                    CameraScanner.DeviceScanner.Model = model2;
                    CameraScanner.DeviceScanner.Username = Statics.GetVar(fullcmd, "username", null);
                    CameraScanner.DeviceScanner.Password = Statics.GetVar(fullcmd, "password", null);
                    CameraScanner.DeviceScanner.Uri = url2;
                    CameraScanner.DeviceScanner.ScanCamera(pmatch2, lc);
                    result = "{\"running\":true}";
                    break;
                case "stopscandevice":
                    CameraScanner.DeviceScanner.Stop();
                    result = ok;
                    break;
                // finished mirrors the scanner's Running flag. A null result list yields an empty
                // array; otherwise each hit is written with its type, real and display URL, and
                // the mmid the wizard sends back to createfromwizard.
                case "getscandeviceresults":

                    result = "{\"finished\":" + (!CameraScanner.DeviceScanner.Running).ToString().ToLower();
                    result += ",\"results\":[";

                    if (CameraScanner.DeviceScanResults != null)
                    {
                        string template2 = "{{\"type\":{0},\"URL\":{1},\"displayURL\":{2},\"mmid\":{3}}},";
                        result = CameraScanner.DeviceScanResults.Aggregate(result, (current, dev) =>
                            current + string.Format(template2,
                            JsonSerializer.Serialize(dev.Source),
                            JsonSerializer.Serialize(dev.URL),
                            JsonSerializer.Serialize(dev.DisplayURL),
                            JsonSerializer.Serialize(dev.ID)));

                        result = result.Trim(',');
                    }

                    result += "]}";
                    break;

                // Builds the suggestion list of combined make/model entries. The search has
                // hyphens removed, is upper-cased and split on spaces into terms that
                // MakeModel.Contains tests. For example "hik-vision 2cd" gives the terms
                // "HIKVISION" and "2CD".
                case "loadmakesmodels":
                    string search = Statics.GetVar(fullcmd, "search", null);
                    response = "{\"makes\": [";
                    string[] s = search.Replace("-", "").ToUpper().Trim().Split(' ');
                    string makes = "";
                    int count = 0;
                    bool first = true;
                    string fmake = "";
                    foreach (Statics.MakeModel cctv in Statics.MakeModelsList)
                    {
                        if (cctv.Contains(s))
                        {
                            var tmake = JsonSerializer.Serialize(cctv.Text) + ",";
                            // Duplicates are caught by looking for the serialized text plus its
                            // comma inside the list built so far.
                            if (!makes.Contains(tmake))
                            {
                                makes += tmake;
                                // fmake starts as the make of the first match and is replaced by
                                // any matched make whose upper-case name equals the first search
                                // term.
                                if (first)//place unlisted ahead of first model
                                {
                                    first = false;
                                    fmake = cctv.Make;
                                }
                                if (cctv.MakeUc == s[0])
                                    fmake = cctv.Make;
                                count++;
                            }

                        }
                        // count is checked after each add, so up to 31 distinct entries are
                        // returned before the loop stops.
                        if (count > 30)//limit to 30
                            break;
                    }

                    // A "<make>: Unlisted" entry is put first when any make was chosen, and a
                    // plain "Unlisted" entry always ends the list, so the array is never empty.
                    if (fmake != "")
                        makes = "\"" + fmake + ": Unlisted\"," + makes;
                    makes += "\"Unlisted\"";

                    response += makes;
                    result = response + "]}";
                    break;
                // Make-only suggestions: each make is compared with hyphens and spaces removed and
                // upper-cased, and the search text must appear inside it. For example "axis"
                // becomes "AXIS" and matches "Axis Communications". An empty search matches every
                // make, up to the 31-entry limit.
                case "loadmakes":
                    search = Statics.GetVar(fullcmd, "search", null);
                    response = "{\"makes\": [";
                    string strmake = search.Replace("-", "").ToUpper().Trim();
                    makes = "";
                    count = 0;
                    first = true;
                    foreach (string cctv in Statics.MakesList)
                    {
                        if (cctv.Replace("-", "").Replace(" ", "").ToUpper().Contains(strmake))
                        {
                            var tmake = JsonSerializer.Serialize(cctv) + ",";
                            if (!makes.Contains(tmake))
                            {
                                makes += tmake;
                                if (first)
                                {
                                    first = false;
                                }
                                count++;
                            }

                        }
                        if (count > 30)//limit to 30
                            break;
                    }

                    // Trim drops the trailing comma; with no match the reply is {"makes": []}.
                    response += makes.Trim(',');
                    result = response + "]}";
                    break;
                // Model suggestions for the given make, using the same normalising, duplicate
                // check and 31-entry limit as loadmakes.
                case "loadmodels":
                    search = Statics.GetVar(fullcmd, "search", null);
                    string modelMake = Statics.GetVar(fullcmd, "make", null);
                    response = "{\"models\": [";
                    strmake = search.Replace("-", "").ToUpper().Trim();
                    string models = "";
                    count = 0;
                    first = true;
                    foreach (string cctv in Statics.ModelsList(modelMake))
                    {
                        if (cctv.Replace("-", "").Replace(" ", "").ToUpper().Contains(strmake))
                        {
                            string tmodel = JsonSerializer.Serialize(cctv) + ",";
                            if (!models.Contains(tmodel))
                            {
                                models += tmodel;
                                if (first)
                                {
                                    first = false;
                                }
                                count++;
                            }

                        }
                        if (count > 30)//limit to 30
                            break;
                    }

                    response += models.Trim(',');
                    result = response + "]}";
                    break;
                #region apijson
                // The API description is built in its fuller form when the session has no access
                // mask.
                case "loadapi":
                    result = Server.JsonProcessor.BuildApijson(session.AccessMask == null, lc);
                    break;
                #endregion

                #region isenabledcloud
                // Looks up a cloud provider by name and returns its settings UI built around its
                // auth URL; an unknown name returns the localized "failed" error.
                case "getcloudconfig":
                    ICloudProviderAsync cprovider = CloudGateway.GetProvider(Statics.GetVar(fullcmd, "provider", null));
                    if (cprovider == null)
                    {
                        result = "{\"error\":" + JsonSerializer.Serialize(LocRm.GetString("failed", lc)) + "}";
                        break;
                    }
                    result = cprovider.UI(cprovider.AuthURL, lc);
                    break;
                #endregion
                #region Authorise
                // Saves cloud settings and then authorises or resets the provider. The first
                // switch stores URL and credentials for nextcloud and s3, and the second decides
                // the outcome. The placeholder "NOTCHANGED" keeps the stored encrypted password or
                // secret, and new values are encrypted with the configuration's UniqueID.
                case "authorise":
                    string provider = Statics.GetVar(fullcmd, "provider", null);
                    string resultformat = "{{\"provider\":\"{0}\",\"url\":\"{1}\",\"message\":\"{2}\",\"error\":\"{3}\"}}";

                    string aresult = "";
                    string message = "";
                    string err = "";
                    string code = Statics.GetVar(fullcmd, "code", null).Trim();
                    string newusername = Statics.GetVar(fullcmd, "username", null).Trim();
                    string newpassword = Statics.GetVar(fullcmd, "password", null).Trim();

                    ICloudProviderAsync provider_ = CloudGateway.GetProvider(provider);
                    if (provider_ == null)
                    {
                        result = "{\"error\":" + JsonSerializer.Serialize(LocRm.GetString("failed", lc)) + "}";
                        break;
                    }

                    // Provider names are compared in lower case, so "S3" and "s3" take the same
                    // branch; other providers skip this storing step.
                    switch (provider.ToLower())
                    {
                        case "nextcloud":
                            Statics.Conf.Cloud.NextCloudURL = Statics.GetVar(fullcmd, "url", null).Trim();
                            Statics.Conf.Cloud.NextCloudUsername = newusername;
                            if (newpassword != "NOTCHANGED")
                                Statics.Conf.Cloud.NextCloudPassword = EncDec.EncryptData(newpassword, Statics.Conf.UniqueID);
                            // Clearing the URL resets the provider, which is how a user
                            // disconnects it.
                            if (string.IsNullOrEmpty(Statics.Conf.Cloud.NextCloudURL))
                                provider_.Reset();
                            break;
                        case "s3":
                            Statics.Conf.Cloud.S3URL = Statics.GetVar(fullcmd, "url", null).Trim();
                            Statics.Conf.Cloud.S3 = Statics.GetVar(fullcmd, "accessid", null).Trim();
                            var secret = Statics.GetVar(fullcmd, "secret", null).Trim();
                            if (secret != "NOTCHANGED")
                                Statics.Conf.Cloud.S3SecretKey = EncDec.EncryptData(secret, Statics.Conf.UniqueID);
                            Statics.Conf.Cloud.S3Region = Statics.GetVar(fullcmd, "region", null).Trim();
                            Statics.Conf.Cloud.S3BucketName = Statics.GetVar(fullcmd, "bucket", null).Trim();
                            if (string.IsNullOrEmpty(Statics.Conf.Cloud.S3URL))
                                provider_.Reset();
                            break;
                    }

                    switch (provider.ToLower())
                    {
                        // The outcome branches all follow one pattern: an empty login, URL or code
                        // resets the provider and reports "authorised", a successful Authorise
                        // reports "authorised", and a failure sets err.
                        case "opendrive":
                            if (string.IsNullOrEmpty(newusername) && string.IsNullOrEmpty(newpassword))
                            {
                                provider_.Reset();
                                message = LocRm.GetString("authorised", lc);
                            }
                            else if (provider_.Authorise(code, newusername, newpassword))
                                message = LocRm.GetString("authorised", lc);
                            else
                                err = LocRm.GetString("failed", lc);
                            break;
                        case "nextcloud":
                            if (string.IsNullOrEmpty(Statics.Conf.Cloud.NextCloudURL))
                            {
                                provider_.Reset();
                                message = LocRm.GetString("authorised", lc);
                            }
                            else if (provider_.Authorise(code, newusername, newpassword))
                                message = LocRm.GetString("authorised", lc);
                            else
                                err = LocRm.GetString("failed", lc);
                            break;
                        case "s3":
                            if (string.IsNullOrEmpty(Statics.Conf.Cloud.S3URL))
                            {
                                provider_.Reset();
                                message = LocRm.GetString("authorised", lc);
                            }
                            else if (provider_.Authorise(code, newusername, newpassword))
                                message = LocRm.GetString("authorised", lc);
                            else
                                err = LocRm.GetString("failed", lc);
                            break;
                        // Any other provider is treated as a code-based flow: an empty code resets
                        // it, otherwise the code is passed to Authorise.
                        default:
                            if (string.IsNullOrEmpty(code))
                            {
                                provider_.Reset();
                                message = LocRm.GetString("authorised", lc);
                            }
                            else if (provider_.Authorise(code, newusername, newpassword))
                                message = LocRm.GetString("authorised", lc);
                            else
                                err = LocRm.GetString("failed", lc);
                            break;
                    }

                    // The configuration is saved on every path past the provider lookup, whether
                    // or not authorisation succeeded.
                    Statics.SaveConfig();

                    // The url field is always empty because aresult is never changed; the doubled
                    // braces in the format are literal braces.
                    result = string.Format(resultformat, provider, aresult, message, err);
                    break;
                #endregion
                #region getaimodels
                // The "invalidurl" error is the default reply and is replaced only when io is a
                // camera whose object provider is an ObjectRecognizer; that recognizer's GetModels
                // text becomes the reply.
                case "getaimodels":
                    result = JsonProcessor.FormatResponse(JsonProcessor.commandError, "invalidurl", lc);
                    if (io is Camera aiCamera)
                    {
                        if (aiCamera.ObjectController?.ObjectProvider is AI.ObjectRecognizers.ObjectRecognizer rec)
                        {
                            result = await rec.GetModels();
                        }
                    }
                    break;
                #endregion
                // Needs stored Nest credentials: their project_id and client_id are put into a
                // partner-connection consent link, which is returned as a JSON string under "uri".
                case "getnesturi":
                    if (string.IsNullOrEmpty(Statics.Conf.NestConfig))
                    {
                        result = JsonProcessor.FormatResponse(JsonProcessor.commandError, "addnest", lc);
                        break;
                    }

                    var auth = Utilities.Json.Deserialize<NestAuth>(Statics.Conf.NestConfig);
                    result = "{\"uri\":" + JsonSerializer.Serialize($"https://nestservices.google.com/partnerconnections/{auth.web.project_id}/auth?redirect_uri=https://www.google.com&access_type=offline&prompt=consent&client_id={auth.web.client_id}&response_type=code&scope=https://www.googleapis.com/auth/sdm.service") + "}";
                    break;
                #region onvifdiscover
                // Reads an ONVIF device's media profiles and lists its streams as choices. A port
                // that does not parse becomes 0. A timeout that does not parse becomes 15, but an
                // absent timeout uses the default "0", so it stays 0. For example "abc" gives 15
                // while a missing value gives 0.
                case "onvifdiscover":
                    string onvifUsername = Statics.GetVar(fullcmd, "un", null);
                    string onvifPassword = Statics.GetVar(fullcmd, "pwd", null);
                    string surl = Statics.GetVar(fullcmd, "surl", null);
                    if (!int.TryParse(Statics.GetVar(fullcmd, "port", "0"), out int oport))
                        oport = 0;
                    if (!int.TryParse(Statics.GetVar(fullcmd, "httpport", "0"), out int ohport))
                        ohport = 0;
                    if (!int.TryParse(Statics.GetVar(fullcmd, "timeout", "0"), out int timeout))
                        timeout = 15;
                    if (!surl.Contains("://"))
                        surl = "http://" + surl;
                    if (!Uri.TryCreate(surl, UriKind.Absolute, out var uri7))
                    {
                        result = "{\"error\":" + JsonSerializer.Serialize(LocRm.GetString("invalidurl", lc)) + "}";
                        break;
                    }
                    int camAdded = 0;
                    var orr = "";

                    var onvifdevice = new ONVIFDevice(surl, onvifUsername, onvifPassword, oport, ohport, timeout);
                    try
                    {
                        List<ONVIFDevice.AgentMediaProfile> mediaProfiles = await onvifdevice.Profiles().ConfigureAwait(false);
                        // Zero profiles is turned into an exception so it goes through the same
                        // catch-and-report path as a connection failure.
                        if (mediaProfiles.Count == 0)
                        {
                            throw new ApplicationException("Failed to connect");
                        }

                        // The target io must be a camera: its ONVIF pan/tilt and zoom speeds are
                        // set to 100 when the device reports default movement vectors.
                        var settings = ((Camera)io).CameraObject.settings.onvif;
                        if (onvifdevice.OnvifPTZ?.DefaultPTVector != null)
                        {
                            settings.panspeed = 100;
                            settings.tiltspeed = 100;
                        }
                        if (onvifdevice.OnvifPTZ?.DefaultZVector != null)
                        {
                            settings.zoomspeed = 100;
                        }

                        var options = new List<OnvifOption>();
                        // i counts every profile, including those without a URI, so each option's
                        // index stays its position in mediaProfiles. For example [no URI,
                        // 1920x1080] gives a single option with index 1.
                        int i = 0;
                        foreach (var profile in mediaProfiles)
                        {
                            if (!string.IsNullOrEmpty(profile.uri))
                            {
                                // The summary shows "WxH: uri" when a resolution is known and just
                                // the URI otherwise; size is the pixel count used for sorting.
                                string summary = (!(profile.resolution == Size.Empty)) ? $"{profile.resolution.Width}x{profile.resolution.Height}: {profile.uri}" : profile.uri;
                                options.Add(new() { index = i, summary = summary, size = profile.resolution.Width * profile.resolution.Height });
                            }
                            i++;
                        }

                        // Options are listed smallest resolution first; camAdded counts how many
                        // were written.
                        options = options.OrderBy(p => p.size).ToList();
                        foreach (var option in options)
                        {
                            result += string.Format(optionTemplate, JsonSerializer.Serialize(option.summary), JsonSerializer.Serialize(option.index));
                            camAdded++;
                        }
                    }
                    catch (Exception ef)
                    {
                        Utilities.Logger.LogException(ef, null, "LoadDiscovery");
                    }
                    finally
                    {
                        // LastConnectError is read before Close so the reason for a failed
                        // connection can still be reported; the finally block runs on both success
                        // and failure.
                        orr = onvifdevice.LastConnectError;
                        onvifdevice.Close();
                        onvifdevice = null;
                    }

                    // No usable profile means an error reply, using the device's own error text or
                    // the localized "failed".
                    if (camAdded == 0)
                    {
                        if (string.IsNullOrEmpty(orr))
                            orr = LocRm.GetString("failed", lc);
                        result = "{\"error\":" + JsonSerializer.Serialize(orr) + "}";
                        break;
                    }

                    // Wraps the comma-joined options, for example {"list":[{...},{...}]}.
                    result = "{\"list\":[" + result.Trim(',') + "]}";
                    onvifdevice = null;
                    break;
                #endregion onvifdiscover
                #region listdiscovered
                // Lists discovered devices not yet added or ignored, using the JsonNode types so
                // every value is escaped. defaultLoginSet is true when either a default camera
                // username or password is configured.
                case "listdiscovered":
                    var entries = new System.Text.Json.Nodes.JsonArray();
                    foreach (var c in JsonProcessor.GetNewCandidates())
                    {
                        entries.Add(new System.Text.Json.Nodes.JsonObject {
                            ["id"]   = c.Fingerprint,
                            ["name"] = JsonProcessor.DiscoveredDisplayName(c),
                            ["type"] = c.Type.ToString(),
                            ["url"]  = JsonProcessor.DiscoveredAddress(c),
                        });
                    }

                    bool defaultLoginSet = !string.IsNullOrEmpty(Statics.Conf.DefaultCameraUsername)
                                        || !string.IsNullOrEmpty(Statics.Conf.DefaultCameraPassword);

                    var listResult = new System.Text.Json.Nodes.JsonObject();
                    listResult["devices"] = entries;
                    listResult["defaultLoginSet"] = defaultLoginSet;
                    result = listResult.ToJsonString();
                    break;
                #endregion
                #region adddiscovered
                // Adds every new discovered camera in one step and replies ok.
                case "addalldiscovered":
                    JsonProcessor.AutoAddDiscoveredCameras(lc);
                    result = JsonProcessor.ok;
                    break;
                #endregion
                #region ignorediscovered
                // Marks each device currently reported as new with the "ignored" state, so it is
                // no longer listed as new.
                case "ignorealldiscovered":
                    foreach (var c in JsonProcessor.GetNewCandidates())
                        JsonProcessor.SetKnown(c, "ignored");
                    result = JsonProcessor.ok;
                    break;
                #endregion
                #region checkdevices
                // Sends the new-device notification at once, then refreshes NDI streaming and
                // notifies again on a background task; the reply does not wait for that task.
                case "checkdevices":
                    Utilities.Logger.LogMessage("[devices] checkdevices command received from client", null, "LoadDiscovery");
                    JsonProcessor.NotifyNewDevices();
                    Task.Run(() =>
                    {
                        JsonProcessor.RefreshNdiStreaming();
                        JsonProcessor.NotifyNewDevices();
                    });
                    result = JsonProcessor.ok;
                    break;
                #endregion
                #region nestdiscover
                case "nestdiscover":
                    // Reuses the url variable declared in testsource, which is legal because all
                    // switch sections share one scope.
                    url = Statics.GetVar(fullcmd, "url", null);
                    if (!Uri.TryCreate(url, UriKind.Absolute, out var nestUri))
                    {
                        result = "{\"error\":" + JsonSerializer.Serialize(LocRm.GetString("invalidurl", lc)) + "}";
                        break;
                    }

                    try
                    {
                        // The lookup returns a JSON-encoded string, so the surrounding quotes and
                        // escape backslashes are stripped. For example "[{\"n\":1}]" becomes
                        // [{"n":1}], which is wrapped as {"list":[{"n":1}]}.
                        tmp = await Statics.GetNestStreamUri(url).ConfigureAwait(false);
                        result = tmp;
                        result = result.Trim('"').Replace("\\", "");
                        // An empty or "[]" answer means nothing was found and gives the localized
                        // "failed" error; an answer that already contains an "error" key is passed
                        // on unchanged.
                        if (result == "" || result == "[]")
                        {
                            result = "{\"error\":" + JsonSerializer.Serialize(LocRm.GetString("failed", lc)) + "}";
                            break;
                        }

                        if (!result.Contains("\"error\""))
                        {
                            result = "{\"list\":" + result.Trim(',') + "}";
                        }
                    }
                    catch (Exception ex)
                    {
                        Utilities.Logger.LogException(ex, null, "LoadDiscovery");
                    }
                    break;
                #endregion nestdiscover
                #region p2pdiscover
                // Logs into the P2P camera service and lists the account's cameras. Every mdl
                // value takes the same branch, because the named case shares its body with
                // default.
                case "p2pdiscover":
                    string mdl = Statics.GetVar(fullcmd, "mdl", null);
                    string un = Statics.GetVar(fullcmd, "un", null);
                    string pwd = Statics.GetVar(fullcmd, "pwd", null);
                    string p2pid = Statics.GetVar(fullcmd, "p2pid", null);
                    string p2pkey = Statics.GetVar(fullcmd, "p2pkey", null);
                    try
                    {
                        switch (mdl)
                        {
                            case "WYZECAM":
                            default:
                                var res = await P2P.WyzeCam.API.Login(un, pwd, p2pid, p2pkey, "").ConfigureAwait(false);
                                // A positive errorCode returns the service's own description as
                                // the error; the break leaves only the inner switch.
                                if (res.errorCode > 0)
                                {
                                    result = "{\"error\":" + JsonSerializer.Serialize(res.description) + "}";
                                    break;
                                }

                                if (res.access_token != null)
                                {
                                    List<P2P.WyzeCam.Models.WyzeCamera> data = await P2P.WyzeCam.API.GetCameraList(res).ConfigureAwait(false);
                                    // Each camera is offered as "nickname (mac)", used as both
                                    // value and text.
                                    foreach (P2P.WyzeCam.Models.WyzeCamera camera in data)
                                    {
                                        var name = $"{camera.nickname} ({camera.mac})";
                                        result += "{\"value\":" + JsonSerializer.Serialize(name) + ",\"text\":" + JsonSerializer.Serialize(name) + "},";
                                    }

                                    result = "{\"list\":[" + result.Trim(',') + "]}";
                                    break;
                                }

                                // A login without an error code and without an access token still
                                // counts as failure.
                                result = "{\"error\":" + JsonSerializer.Serialize(LocRm.GetString("failed", lc)) + "}";
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Utilities.Logger.LogException(ex, null, "LoadDiscovery");
                    }

                    break;
                #endregion p2pdiscover

                default:
                    return CommandResult.Unhandled;
            }

            // handled is true only after adddevice succeeds or the wizard produces a camera, and
            // refreshconfig only in the wizard case.
            return JsonProcessor.CommandResult.Ok(result, handled, refreshconfig);
        }
    }
}
