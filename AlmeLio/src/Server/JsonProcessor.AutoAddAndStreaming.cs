/*
 * Handles what happens after devices are discovered, and serves the streaming commands sent by
 * client sessions. A device-notification callback and NotifyNewDevices count pending discovered
 * candidates and ask a connected admin session to open its discovery dialog.
 * AutoAddDiscoveredCameras then creates a camera for each chosen candidate, gives it a unique
 * name, points it at its local, NDI or ONVIF source, saves, enables and announces the new cameras.
 * The flags _notifying and _addingDiscovered coordinate these paths, so no prompt is sent while an
 * add is running. LoadStreaming maps streaming command strings onto RTCServer and
 * RTMPLiveStreamManager calls and returns a CommandResult.
 */
using AlmeLio.Server.WebRTC;
using AlmeLio.Utilities;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Unicode;
using System.Web;
using AlmeLio.Enums;
using FluentFTP;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Makaretu.Dns;
using System.Drawing;
using System.Globalization;
using AlmeLio.Objects;
using AlmeLio.Onvif;
using AlmeLio.RealTime;

namespace AlmeLio.Server
{
    public static partial class JsonProcessor
    {
        /// <summary>
        /// Always returns 0, and the empty catch keeps any exception from leaving the callback.
        /// Only interface arrival and removal lead to OnLocalDevicesChanged; every other action is
        /// ignored.
        /// </summary>
        private static int CmNotifyCallback(IntPtr hNotify, IntPtr context, int action, IntPtr eventData, uint eventDataSize)
        {
            try
            {
                if (action == CM_NOTIFY_ACTION_DEVICEINTERFACEARRIVAL || action == CM_NOTIFY_ACTION_DEVICEINTERFACEREMOVAL)
                {
                    Logger.LogMessage($"[devices] USB device interface {(action == CM_NOTIFY_ACTION_DEVICEINTERFACEARRIVAL ? "arrival" : "removal")}");
                    OnLocalDevicesChanged();
                }
            }
            catch { }
            return 0;
        }

        internal static void NotifyNewDevices()
        {
            // CompareExchange sets _notifying to 1 only when it was 0, so a call made while
            // another is running returns at once. The finally block clears the flag on every exit
            // path, including the early returns below.
            if (Interlocked.CompareExchange(ref _notifying, 1, 0) == 1) return;
            try
            {
                // Runs before the config check, so cameras are tagged with discovered UUIDs even
                // when the configuration is not yet initialised.
                TagCamerasWithDiscoveredUuids();
                if (!Statics.Conf.Inited)
                {
                    Logger.LogDebug("[devices] NotifyNewDevices: skipped (config not inited)");
                    return;
                }
                // Skipped while AutoAddDiscoveredCameras holds _addingDiscovered, so the admin is
                // not prompted about candidates that are being added at that moment.
                if (Volatile.Read(ref _addingDiscovered) == 1)
                {
                    Logger.LogDebug("[devices] NotifyNewDevices: skipped (add in progress)");
                    return;
                }
                // These counts feed only the debug line below. Whether a prompt is sent depends
                // solely on the pending list.
                int onvifCount = EnumerateOnvifCandidates(true).Count;
                int ndiCount = NDI.Helper.DiscoveredSources().Count;
                int ndiStreamingCount = _ndiStreaming.Count;
                int ndiCandidateCount = EnumerateNdiCandidates(true, true).Count;
                int mfLocalCount = EnumerateLocalCandidates(true).Count;
                int existingDeviceCount = DeviceList.VideoDevices.Count();
                List<DiscoveredCandidate> pending = GetNewCandidates();
                Logger.LogDebug($"[devices] NotifyNewDevices: pending={pending.Count} (onvif={onvifCount}, ndi={ndiCandidateCount}/{ndiCount} disc/{ndiStreamingCount} streaming, local={mfLocalCount}/{existingDeviceCount} devs), onvifDiscovered={Discovery.DiscoveredDevices.Count}");
                // With no new candidates, no message is sent.
                if (pending.Count == 0) return;

                // Ask any active admin to open its discovery dialog instead of auto-adding.
                bool delivered = RTCServer.SendToActiveAdmin("newonvifdevices", pending.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // This method never adds cameras itself. If no admin session is connected, the
                // prompt is dropped and only logged.
                Logger.LogDebug($"[devices] NotifyNewDevices: prompt {(delivered ? "sent to admin" : "NOT sent — no admin session connected")}");
            }
            catch (Exception e) { Logger.LogException(e); }
            finally { Volatile.Write(ref _notifying, 0); }
        }

        /// <summary>
        /// Exchange stores 1 and returns the old value, so a second concurrent call sees 1 and
        /// returns without doing anything. The finally block resets the flag to 0 even when an
        /// exception is logged.
        /// </summary>
        internal static async Task AutoAddDiscoveredCameras(string lc, List<DiscoveredCandidate>? only = null)
        {
            if (Interlocked.Exchange(ref _addingDiscovered, 1) == 1) return;
            try
            {
                // Passing a list uses exactly those candidates. Passing null recomputes them, and
                // an empty result ends the method before anything is saved or sent.
                List<DiscoveredCandidate> candidates = only ?? GetNewCandidates();
                if (candidates.Count == 0) return;

                List<int> addedIds = new List<int>();
                foreach (DiscoveredCandidate cand in candidates)
                {
                    Camera? cam;
                    // A candidate whose camera cannot be created, whether by exception or null, is
                    // skipped. Such a candidate never reaches addedIds, so it is neither saved nor
                    // enabled.
                    try { cam = Statics.NewCamera(cand.Type); }
                    catch (Exception e) { Logger.LogException(e); continue; }
                    if (cam == null) continue;
                    ConfigurationData.objectsCameraSettings settings = cam.CameraObject.settings;

                    // The name falls back from the candidate name, to the host for ONVIF, to the
                    // source for other types. If all are blank, the camera keeps its default name.
                    string baseName = !string.IsNullOrWhiteSpace(cand.Name)
                                      ? cand.Name
                                      : cand.Type == DeviceTypesVideo.ONVIF ? cand.Host : cand.Source;
                    if (!string.IsNullOrWhiteSpace(baseName))
                    {
                        string final = baseName;
                        int n = 1;
                        // The check is case-insensitive and excludes the new camera itself.
                        // Example: base "Door" with "door" and "Door (2)" already present tries
                        // "Door (2)" first (n goes from 1 to 2), then settles on "Door (3)".
                        while (Statics.Controls.Any(p => p.ObjectID != cam.ObjectID &&
                                                         string.Equals(p.ObjectName, final, StringComparison.OrdinalIgnoreCase)))
                            final = baseName + " (" + (++n) + ")";
                        cam.CameraObject.name = final;
                    }

                    // Local and NDI candidates only need their source identifier in substream.
                    // Every other type is configured as ONVIF.
                    switch (cand.Type)
                    {
                        case DeviceTypesVideo.Local:
                            settings.substream = cand.Source;
                            break;
                        case DeviceTypesVideo.NDI:
                            settings.substream = cand.Source;
                            break;
                        default:
                            await ConfigureOnvifCamera(cam, cand).ConfigureAwait(false);
                            break;
                    }
                    // The id is recorded even if ONVIF setup failed, because ConfigureOnvifCamera
                    // logs its own exceptions instead of throwing.
                    addedIds.Add(cam.ObjectID);
                }

                // Objects are saved once after the loop rather than per camera. The
                // editcurrentview message after this block is sent regardless, with an empty id
                // list when nothing was added.
                if (addedIds.Count > 0)
                {
                    Statics.SaveObjects(true);
                    foreach (int id in addedIds)
                    {
                        try
                        {
                            IAgentControl c = Statics.GetControl(2, id);
                            // Each camera is looked up again by id after saving and enabled only
                            // if it is not already. A failure for one id is logged and does not
                            // stop the rest.
                            if (c != null && !c.IsEnabled) c.Enable();
                        }
                        catch (Exception e) { Logger.LogException(e); }
                    }
                    // Broadcast to every session, not just the admin, and only when at least one
                    // camera was added.
                    RTCServer.SendToAll("objectsupdated");
                }

                // Let the admin show the Edit Views screen for the new cameras.
                RTCServer.SendToActiveAdmin("editcurrentview", string.Join(",", addedIds));
            }
            catch (Exception e) { Logger.LogException(e); }
            finally { Interlocked.Exchange(ref _addingDiscovered, 0); }
        }

        /// <summary>
        /// Fills in credentials, RTSP transport, the ONVIF URL and the UUID before contacting the
        /// device, so these values stay even if the profile query fails. It then probes media
        /// profiles to choose sub and main streams, and PTZ speeds. Exceptions are logged rather
        /// than thrown, and the device is closed on every path.
        /// </summary>
        private static async Task ConfigureOnvifCamera(Camera cam, DiscoveredCandidate cand)
        {
            // Null defaults become empty strings, so the ONVIFDevice below is always given
            // non-null credentials.
            string user = Statics.Conf.DefaultCameraUsername ?? "";
            string pass = Statics.Conf.DefaultCameraPassword ?? "";
            ConfigurationData.objectsCameraSettings settings = cam.CameraObject.settings;
            settings.login = user;
            settings.password = pass;
            settings.rtspmode = 1;
            settings.rtspmodenew = "tcp";
            settings.onvifident = cand.Url;
            settings.deviceuuid = cand.Uuid ?? "";

            // -5 is the provider value that the setaudio command below checks to report a camera
            // as ONVIF.
            cam.CameraObject.ptzprovider = -5;
            cam.CameraObject.gpuNew.gpuEncode = true;
            cam.CameraObject.gpuNew.encoderMethod = "Raw Record";

            ONVIFDevice? dev = null;
            try
            {
                dev = new ONVIFDevice(cand.Url, user, pass);
                List<ONVIFDevice.AgentMediaProfile>? profiles = await dev.Profiles(false).ConfigureAwait(false);
                if (profiles != null && profiles.Count > 0)
                {
                    int subIdx = -1, mainIdx = -1;
                    int minFs = int.MaxValue;
                    int maxFs = -1;
                    // Profiles without a URI are ignored. Because of <= and >=, ties go to the
                    // later index. Example: sizes [100, 400, 100] give subIdx 2 and mainIdx 1.
                    for (int i = 0; i < profiles.Count; i++)
                    {
                        ONVIFDevice.AgentMediaProfile p = profiles[i];
                        if (string.IsNullOrEmpty(p.uri))
                            continue;
                        int fs = p.FrameSize;
                        if (fs <= minFs) { minFs = fs; subIdx = i; }
                        if (fs >= maxFs) { maxFs = fs; mainIdx = i; }
                    }
                    // If no profile has a URI, substream, mainstream and usehdmode are left
                    // unchanged. With a single usable profile, both indexes are equal, so
                    // usehdmode is 0 and mainstream is not set.
                    if (subIdx >= 0)
                    {
                        settings.substream = subIdx.ToString(CultureInfo.InvariantCulture);
                        if (mainIdx >= 0 && mainIdx != subIdx)
                        {
                            settings.mainstream = mainIdx.ToString(CultureInfo.InvariantCulture);
                            settings.usehdmode = 2;
                        }
                        else
                            settings.usehdmode = 0;
                    }

                    ConfigurationData.objectsCameraSettingsOnvif onvif = settings.onvif;
                    // Speeds are set only when the device reports default vectors. This sits
                    // inside the profiles branch, so a device with no profiles gets no speed
                    // changes.
                    if (dev.OnvifPTZ?.DefaultPTVector != null)
                    {
                        onvif.panspeed = 100;
                        onvif.tiltspeed = 100;
                    }
                    if (dev.OnvifPTZ?.DefaultZVector != null)
                        onvif.zoomspeed = 100;
                }
            }
            catch (Exception e) { Logger.LogException(e); }
            finally { dev?.Close(); }
        }

        /// <summary>
        /// Switches on the command name. Commands not listed here return CommandResult.Unhandled
        /// with no response. Some handled cases, such as playpause, playpauselive, or patrol on a
        /// non-camera, leave resp empty. Only the patrol cases set saveObjects.
        /// </summary>
        private static async Task<CommandResult> LoadStreaming(string command, int oid, int ot, string lc, string fullcmd, string data, RTCSession session, IAgentControl? io)
        {
            string resp = "";
            bool saveObjects = false, updateOnline = false;

            string objectNotFound = "{\"status\":" + JsonSerializer.Serialize(LocRm.GetString("ok", lc)) + "}";
            string objectNotFound2 = "{\"status\":" + JsonSerializer.Serialize(LocRm.GetString("objectnotfound", lc)) + "}";
            switch (command)
            {
                case "playback":
                    // This error remains unless the file exists on disk and FileSetWatched also
                    // returns a record for it.
                    resp = "{\"error\":\"File not found\"}";
                    if (io != null)
                    {
                        string fn = Statics.GetVar(fullcmd, "filename");
                        if (System.IO.File.Exists(await Helper.GetFilePath(io, fn).ConfigureAwait(false)))
                        {
                            double playRate = GetDouble(fullcmd, "rate", 1);
                            int playMaxWidth = GetInt(fullcmd, "maxWidth", 1280);
                            int playMaxHeight = GetInt(fullcmd, "maxHeight", 1280);
                            int offset = GetInt(fullcmd, "offset", 0);
                            double playDpr = GetDouble(fullcmd, "dpr", 1);
                            // When the query gives no values, the requested box is 1280x1280 at
                            // dpr 1. The reply returns the fitted size, not the requested one.
                            Size sz = Statics.Streaming.FitSize(new Size(playMaxWidth, playMaxHeight), playDpr, session);
                            SQL.AgentFile? f = await Statics.FileSetWatched(fn).ConfigureAwait(false);
                            session.Language = lc;
                            if (f != null)
                            {
                                ConnectedUser.Audit($"User '{session.Username}' started playback of '{fn}' on '{io.ObjectName}' with session {session.SessionID}");
                                await RTCServer.AddFileStream(session, io, f, playRate, sz, offset).ConfigureAwait(false);
                                resp = $"{{\"width\":{sz.Width},\"height\":{sz.Height}}}";
                            }
                            else resp = "{\"error\":\"File not found\"}";
                        }
                    }
                    break;

                case "timeline-spans":
                    resp = await GetTimelineSpans(data).ConfigureAwait(false);
                    break;
                
                case "stream-scrub":
                    // Ticks must be a plain invariant-culture integer. Anything else returns an
                    // error before the session is touched.
                    if (!long.TryParse(Statics.GetVar(fullcmd, "ticks"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long scrubTicks))
                    {
                        resp = FormatResponse(commandError, "Invalid ticks");
                        break;
                    }
                    var scrubDecoder = RTCServer.ScrubTimeMachine(session, scrubTicks);
                    // When ScrubTimeMachine returns null, the response stays empty.
                    if (scrubDecoder != null)
                        resp = scrubDecoder.JsonDescription;
                    break;

                case "stream-files":
                    string fill = Statics.GetVar(fullcmd, "fill", "auto");
                    bool allAudio = Statics.GetVar(fullcmd, "allaudio", "0") == "1";
                    bool fillSpace = fill == "fill";
                    double dpr2 = GetDouble(fullcmd, "rate", 1);
                    if (!long.TryParse(Statics.GetVar(fullcmd, "ticks"), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long ticks))
                    {
                        resp = FormatResponse(commandError, "Invalid ticks");
                        break;
                    }
                    string backColorStr = "#141414";
                    int maxWidth2 = 640;
                    int maxHeight2 = 480;
                    double dpr3 = 1.0;
                    // All three values sit in one try block, so a bad or missing maxWidth also
                    // leaves maxHeight and backColor at their defaults, 480 and "#141414".
                    JsonNode parsedData2 = GetJsonObject(data);
                    try
                    {
                        maxWidth2 = Convert.ToInt32(parsedData2["maxWidth"]!.ToString());
                        maxHeight2 = Convert.ToInt32(parsedData2["maxHeight"]!.ToString());
                        backColorStr = parsedData2["backColor"]!.ToString();
                    }
                    catch { }
                    // dpr is parsed in its own try, so its failure does not affect the sizes read
                    // above.
                    try { dpr3 = Convert.ToDouble(parsedData2["dpr"]!.ToString(), System.Globalization.CultureInfo.InvariantCulture); } catch { }
                    // Any file playback for the session is stopped before the timeline player
                    // starts.
                    await RTCServer.StopFilePlayer(session).ConfigureAwait(false);
                    Size viewportSize2 = Statics.Streaming.FitSize(new Size(maxWidth2, maxHeight2), dpr3, session);
                    session.ViewportSize = viewportSize2;
                    System.Drawing.Color backColor2 = Statics.FromHtml(backColorStr);
                    // Bgr takes blue, green and red in that order, so the Color components are
                    // passed reversed.
                    session.BackgroundColor = new Bgr(backColor2.B, backColor2.G, backColor2.R);
                    session.Language = lc;
                    var dec2 = await RTCServer.AddTimeMachine(session, data, viewportSize2.Width, viewportSize2.Height, session.AccessMask, fillSpace, ticks, allAudio).ConfigureAwait(false);
                    if (dec2 != null)
                    {
                        // The ticks value is treated as DateTime ticks for the audit text.
                        ConnectedUser.Audit($"User '{session.Username}' started timeline playback at {new DateTime(ticks):yyyy-MM-dd HH:mm:ss} with session {session.SessionID}");
                        resp = dec2.JsonDescription;
                    }
                    else
                        resp = FormatResponse(commandError, "Failed to start playback");
                    break;

                case "stopplayback":
                    await RTCServer.StopFilePlayer(session).ConfigureAwait(false);
                    resp = ok;
                    break;

                case "playpause":
                    bool playingPlay = Statics.GetVar(fullcmd, "state") == "play";
                    RTCServer.PlayPause(session, playingPlay);
                    break;

                case "playpauselive":
                    bool playing = Statics.GetVar(fullcmd, "state") == "play";
                    RTCServer.PlayPauseLive(session, playing);
                    break;

                case "photoplayback":
                    bool isTimeMachine = Statics.GetVar(fullcmd, "isTimeMachine", "false") == "true";
                    // A non-camera io becomes null through the as cast and is passed on as such.
                    if (RTCServer.PhotoPlayback(session, io as Camera, isTimeMachine))
                        resp = ok;
                    else
                        resp = "{\"error\":\"File not found\"}";
                    break;

                case "gettimemachineevent":
                    resp = RTCServer.GetTimeMachineEvent(session, io as Camera) ?? "{\"error\":\"File not found\"}";
                    break;

                case "seek":
                    // A missing time defaults to 0.
                    int time = GetInt(fullcmd, "time", 0);
                    RTCServer.SeekFileStream(session, time);
                    resp = ok;
                    break;

                case "stream":
                    string fill2 = Statics.GetVar(fullcmd, "fill", "auto");
                    fillSpace = fill2 == "fill";
                    allAudio = Statics.GetVar(fullcmd, "allaudio", "0") == "1";
                    string backColorStr2 = "#141414";
                    int maxWidth = 640;
                    int maxHeight = 480;
                    double dpr = 1.0;
                    // The same parsing as stream-files, except that the sizes use the invariant
                    // culture and dpr is read only when the key is present.
                    JsonNode parsedData = GetJsonObject(data);
                    try
                    {
                        maxWidth = Convert.ToInt32(parsedData["maxWidth"]!.ToString(), System.Globalization.CultureInfo.InvariantCulture);
                        maxHeight = Convert.ToInt32(parsedData["maxHeight"]!.ToString(), System.Globalization.CultureInfo.InvariantCulture);
                        backColorStr2 = parsedData["backColor"]!.ToString();
                    }
                    catch { }
                    try
                    {
                        if (parsedData["dpr"] != null)
                            dpr = Convert.ToDouble(parsedData["dpr"]!.ToString(), System.Globalization.CultureInfo.InvariantCulture);
                    }
                    catch { }
                    await RTCServer.StopFilePlayer(session).ConfigureAwait(false);
                    Size viewportSize = Statics.Streaming.FitSize(new Size(maxWidth, maxHeight), dpr, session);
                    session.ViewportSize = viewportSize;
                    System.Drawing.Color backColor = Statics.FromHtml(backColorStr2);
                    session.BackgroundColor = new Bgr(backColor.B, backColor.G, backColor.R);
                    session.Language = lc;
                    IRtcLivePlayer? dec = await RTCServer.AddStream(session, data, viewportSize.Width, viewportSize.Height, session.AccessMask, fillSpace, allAudio);

                    // When AddStream returns no player, the reply is the plain ok.
                    resp = dec?.JsonDescription ?? ok;
                    break;

                case "enable-patrol":
                    // When io is not a camera, resp stays empty and nothing is saved.
                    Camera? cam1 = io as Camera;
                    if (cam1 == null)
                        break;
                    cam1.CameraObject.ptzpatrol.active = true;
                    saveObjects = true;
                    resp = ok;
                    break;

                case "disable-patrol":
                    Camera? cam2 = io as Camera;
                    if (cam2 == null)
                        break;
                    cam2.CameraObject.ptzpatrol.active = false;
                    saveObjects = true;
                    resp = ok;
                    break;

                case "start-rtmp":
                    // In restricted mode, no server lookup or stream start happens.
                    if (Statics.Restricted)
                    {
                        resp = FormatResponse(commandError, "featureblocked2", lc);
                        break;
                    }

                    string ident = Statics.GetVar(fullcmd, "ident", "");
                    ConfigurationData.configurationRTMPServer? svr = null;
                    // An empty ident selects the first configured server. An unknown ident yields
                    // null and the configurertmp error.
                    if (ident != "")
                        svr = Statics.Conf.RTMPServers.FirstOrDefault(osi => osi.ident == ident);
                    else
                        svr = Statics.Conf.RTMPServers.FirstOrDefault();

                    if (svr == null || String.IsNullOrEmpty(svr.URL))
                    {
                        resp = FormatResponse(commandError, "configurertmp", lc);
                        break;
                    }

                    // ok is set before the device check and replaced by an error when no device
                    // was given.
                    resp = ok;
                    if (io == null)
                    {
                        resp = FormatResponse(commandError, "selectadevice", lc);
                        break;
                    }

                    // The output size comes from the server's Resolution setting through RTMPSize.
                    await RTMPLiveStreamManager.AddStream(new RtmpLiveStream(Statics.RTMPSize(svr.Resolution), io, svr), svr).ConfigureAwait(false);
                    break;

                case "start-rtmp-view":
                    if (Statics.Restricted)
                    {
                        // This case replies with a bare {"error":...} object instead of
                        // FormatResponse.
                        resp = "{\"error\":" + JsonSerializer.Serialize(LocRm.GetString("featureblocked2", lc))  + "}";
                        break;
                    }

                    string ident2 = Statics.GetVar(fullcmd, "ident", "");
                    ConfigurationData.configurationRTMPServer? svr2 = null;
                    if (ident2 != "")
                        svr2 = Statics.Conf.RTMPServers.FirstOrDefault(osi => osi.ident == ident2);
                    else
                        svr2 = Statics.Conf.RTMPServers.FirstOrDefault();

                    if (svr2 == null || String.IsNullOrEmpty(svr2.URL))
                    {
                        resp = "{\"error\":" + JsonSerializer.Serialize(LocRm.GetString("ConfigureRTMP", lc))  + "}";
                        break;
                    }

                    resp = ok;
                    // A negative index means data itself must be a layout carrying isLayout.
                    // Without that key, the case ends with ok and no stream is started.
                    int ind = GetInt(fullcmd, "ind", -1);
                    // pass a layout
                    if (ind < 0)
                    {
                        JsonNode jnx = GetJsonObject(data);
                        var isLayout = jnx["isLayout"];
                        if (isLayout == null)
                            break;
                        await RTMPLiveStreamManager.AddStream(new RtmpLiveStream(Statics.RTMPSize(svr2.Resolution), data, svr2), svr2).ConfigureAwait(false);
                        break;
                    }
                    JsonNode jn = GetJsonObject(Statics.UserSettings("").Views);
                    // Only the upper bound needs checking here, because negative values took the
                    // layout branch above.
                    if (ind >= jn.AsArray().Count)
                    {
                        resp = FormatResponse(commandError, "Invalid view index");
                        break;
                    }
                    // The chosen saved view is serialized and replaces data, so the stream gets a
                    // view definition instead of the client's request body.
                    data = JsonSerializer.Serialize(jn[ind]);
                    await RTMPLiveStreamManager.AddStream(new RtmpLiveStream(Statics.RTMPSize(svr2.Resolution), data, svr2), svr2).ConfigureAwait(false);
                    break;

                case "stop-rtmp":
                    // A missing ident is passed on as an empty string.
                    await RTMPLiveStreamManager.StopStream(Statics.GetVar(fullcmd, "ident", "")).ConfigureAwait(false);
                    resp = ok;
                    break;

                case "audio-stream":
                    if (io != null)
                    {
                        session.Language = lc;
                        // Only the single selected device is given to AddAudioStream.
                        RTCServer.AddAudioStream(session, new List<IAgentControl>() { io });
                    }
                    resp = ok;
                    break;

                case "stream-restore":
                    // A null control restores the normal layout, while stream-max passes io to
                    // focus that one stream.
                    RTCServer.FocusStream(session, null);
                    resp = ok;
                    break;

                case "stream-max":
                    RTCServer.FocusStream(session, io);
                    resp = ok;
                    break;

                case "setaudio":
                    // pos defaults to -1. The value goes through Convert.ToInt32 without a
                    // TryParse guard.
                    int pos = Convert.ToInt32(Statics.GetVar(fullcmd, "pos", "-1"));
                    RTCServer.FocusAudio(session, io, pos);
                    // keep the push-to-talk leg following the newly-focused camera
                    if (io is Camera)
                        session?.RetargetTalk(oid);
                    if (io is Camera cam)
                        {
                        // Each PTZ command name is JSON-serialized into both placeholders of
                        // optionTemplate. The joined string is trimmed of commas at its ends
                        // before being wrapped in the array.
                        string elements = cam.PTZ.PTZCommands.ToList().
                                            Aggregate("", (string current, PTZController.PTZCommand extcmd) => current + string.Format(optionTemplate,
                                                                                                                                            (JsonSerializer.Serialize(extcmd.Name)),
                                                                                                                                            (JsonSerializer.Serialize(extcmd.Name))));
                        bool onvif = cam.CameraObject.ptzprovider == -5;
                        // angles is true for any camera that is not ONVIF, and for ONVIF cameras
                        // only when their onvif.angular setting is on.
                        resp = "{\"elements\":[" + elements.Trim(',') + "],\"isOnvif\":" + (onvif ? "true" : "false") + ",\"angles\":" + (!onvif || cam.CameraObject.settings.onvif.angular ? "true" : "false") + ",\"focus\":" + (cam.PTZ.CanFocus ? "true" : "false") + "}";
                        }
                    else
                        resp = ok;
                    break;

                case "settimemachinerate":
                    double rate = Convert.ToDouble(Statics.GetVar(fullcmd, "rate"), System.Globalization.CultureInfo.InvariantCulture);
                    RTCServer.SetTimeMachinePlaybackSpeed(session, rate);
                    // Despite its name, objectNotFound holds a status object with the localized
                    // "ok" text.
                    resp = objectNotFound;
                    break;

                case "streamstop":
                    // All of the session's streams are removed, not just the focused one.
                    await RTCServer.RemoveStreams(session).ConfigureAwait(false);
                    resp = ok;
                    break;

                case "getstreamingstatus":
                    // RTMPLiveStreamManager.SummaryList is placed as the servers value without
                    // further wrapping.
                    resp = "{\"servers\":" + RTMPLiveStreamManager.SummaryList + "}";
                    break;
                
                default:
                    // Returned instead of a response for any command this switch does not list.
                    return CommandResult.Unhandled;
            }

            return CommandResult.Ok(resp, saveObjects, updateOnline);
        }
    }
}
