/*
 * Applies client commands that change saved state: recording flags, media import, camera sharing,
 * configuration uploads, discovered-camera handling, copying sections between cameras, global
 * tuning and settings, and plugin configuration. One switch on the command name sends each case to
 * its own block. Every block works on the shared global configuration in Statics.Conf and on
 * helpers elsewhere in the partial class. The settings-style cases snapshot the fields they care
 * about, overwrite the configuration from the JSON with PopulateObject, and then compare each
 * snapshot against the new value. Only settings that really changed restart or reinitialise the
 * matching subsystem, and connected clients are told about it through RTCServer broadcasts.
 */
using AlmeLio.FFmpegHelpers;
using AlmeLio.Utilities;
using AlmeLio.ZeroConf;
using MimeKit;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ConfigurationData;
using AlmeLio.Enums;

namespace AlmeLio.Server
{
    /// <summary>
    /// Handles processing of JSON utility commands from remote clients.
    /// </summary>
    public static partial class JsonProcessor
    {
        /// <summary>
        /// Processes a JSON utility command and returns the response.
        /// </summary>
        /// <param name="command">The command name (should already be lowercase).</param>
        /// <param name="data">The parsed JSON data from the client.</param>
        /// <param name="io">The target object (camera, microphone, etc.) if applicable.</param>
        /// <param name="lang">The language used for localized responses.</param>
        /// <param name="objectTypeId">The type of the target object (1 = microphone, 2 = camera).</param>
        /// <returns>The command result, or an unhandled result if the command is unknown.</returns>
        private static async Task<CommandResult> SaveUtility(string command, JsonNode data, int oid, int objectTypeId, string lang, WebRTC.RTCSession session, Objects.IAgentControl io)
        {
            // The response starts as the shared ok payload, and each case replaces it with an
            // error, a message or a reload instruction. A case that only breaks therefore still
            // reports success to the client.
            var response = ok;
            var apply = false;
            var jpeg = false;
            var mjpeg = false;
            switch (command)
            {
                case "setflags":
                    {
                        // Convert.ToBoolean on a null string returns false, so any flag the client
                        // leaves out is cleared rather than kept.
                        var watched = Convert.ToBoolean(data["watched"]?.ToString());
                        var containsalert = Convert.ToBoolean(data["containsAlert"]?.ToString());
                        var containsai = Convert.ToBoolean(data["containsAI"]?.ToString());
                        var locked = Convert.ToBoolean(data["locked"]?.ToString());
                        Statics.FileUpdateFlags(data["filename"]?.ToString(), watched, containsalert, containsai, locked);
                    }
                    break;
                case "importcontent":
                    {
                        var path = data["path"]?.ToString();
                        // Directory.Exists returns false for a null or empty path, so a missing
                        // "path" key gives the foldernotfound error.
                        if (!Directory.Exists(path))
                        {
                            response = FormatResponse(ResponseErrorTemplate, "foldernotfound", lang);
                        }
                        else if (MediaImporter.TryImport(path, io))
                        {
                            response = FormatResponse(ResponseMessageTemplate, "importstarted", lang);
                        }
                        else
                        {
                            response = FormatResponse(ResponseErrorTemplate, "importerbusy", lang);
                        }
                    }
                    break;
                case "addtodatabase":
                    {
                        // Make and model are both required. If either is missing, or the target is
                        // not a camera, the case breaks silently and the client still receives ok.
                        var make = data["make"]?.ToString();
                        var model = data["model"]?.ToString();
                        if (string.IsNullOrEmpty(make) || string.IsNullOrEmpty(model))
                            break;
                        var camera = io as Objects.Camera;
                        if (camera == null)
                            break;
                        var source = "";
                        // The source index maps to a stream type label: 0 gives JPEG, 1 gives
                        // MJPEG and 2 gives FFMPEG. Any other index leaves the label empty, and
                        // nothing is shared.
                        if (camera.CameraObject.settings.sourceindex == 0)
                        {
                            source = "JPEG";
                        }
                        if (camera.CameraObject.settings.sourceindex == 1)
                        {
                            source = "MJPEG";
                        }
                        if (camera.CameraObject.settings.sourceindex == 2)
                        {
                            source = "FFMPEG";
                        }
                        if (string.IsNullOrEmpty(source))
                            break;
                        // The substream is shared first and then the main stream, each under the
                        // same source label, make and model.
                        ShareCam(camera.CameraObject.settings.substream, camera, source, make, model);
                        ShareCam(camera.CameraObject.settings.mainstream, camera, source, make, model);
                    }
                    break;
                case "setobjectsxml":
                    {
                        // The filename decides the path taken below: a .zip name goes through
                        // archive extraction, and any other name is treated as a single XML
                        // upload.
                        var filename = data["filename"]?.ToString().Trim();
                        // Strip .bak suffix repeatedly to support .bak.bak etc
                        while (filename.EndsWith(".bak"))
                            filename = filename[..^4];
                        if (filename.EndsWith(".zip"))
                        {
                            // Zip file upload - extract and process each file
                            var zipBytes = DecodeBase64Upload(data["zipData"]?.ToString(), 100 * 1024 * 1024, "configuration zip");
                            using var zipStream = new MemoryStream(zipBytes);
                            using var archive = new ZipArchive(zipStream, ZipArchiveMode.Read);
                            long totalExtracted = 0;
                            foreach (var entry in archive.Entries)
                            {
                                // Directory entries in a zip have an empty Name, so only real
                                // files get past this check.
                                if (string.IsNullOrEmpty(entry.Name))
                                    continue; // Skip directories
                                if (entry.Length > MaxConfigZipEntryBytes)
                                    throw new InvalidOperationException("configuration zip entry is too large.");
                                // The running total counts uncompressed sizes across all files
                                // processed so far. An archive can fail partway through after
                                // earlier entries were already extracted or uploaded.
                                totalExtracted += entry.Length;
                                if (totalExtracted > MaxConfigZipExtractedBytes)
                                    throw new InvalidOperationException("configuration zip is too large.");
                                var entryPath = entry.FullName;
                                // Either separator counts, so archives built on Windows and on
                                // other systems both route nested files to the media folders.
                                if (entryPath.Contains('/') || entryPath.Contains('\\'))
                                {
                                    // Subdirectory file - extract media content to its folder
                                    var topFolder = entryPath.Split('/', '\\')[0];
                                    string basePath;
                                    // The top folder is matched case-insensitively. Only four
                                    // media folders are accepted, and entries under any other
                                    // folder are skipped rather than rejected.
                                    switch (topFolder.ToLower())
                                    {
                                        case "floorplans":
                                            basePath = Statics.AppDataPath + "Floorplans";
                                            break;
                                        case "commands":
                                            basePath = Statics.AppDataPath + "Commands";
                                            break;
                                        case "overlays":
                                            basePath = Statics.AppDataPath + "Overlays";
                                            break;
                                        case "sounds":
                                            basePath = Statics.AppDataPath + "sounds";
                                            break;
                                        default:
                                            continue;
                                    }
                                    // The folder name and its separator are removed. For example,
                                    // "Floorplans/level1/plan.png" has a top folder of ten
                                    // characters, so the relative path becomes "level1/plan.png"
                                    // under the Floorplans base.
                                    var relativePath = entryPath[(topFolder.Length + 1)..];
                                    // The relative path is resolved against the chosen base
                                    // through ArchiveHelpers.GetSafePath before anything is
                                    // written.
                                    var targetPath = AlmeLio.Utilities.ArchiveHelpers.GetSafePath(basePath, relativePath);
                                    var targetDir = Path.GetDirectoryName(targetPath);
                                    // Nested folders inside the archive may not exist yet, so they
                                    // are created before extraction. Existing files are
                                    // overwritten.
                                    if (!Directory.Exists(targetDir))
                                        Directory.CreateDirectory(targetDir);
                                    entry.ExtractToFile(targetPath, true);
                                }
                                else
                                {
                                    // File at root of zip — treat as config XML
                                    string content;
                                    using (var entryStream = entry.Open())
                                    using (var reader = new StreamReader(entryStream, Encoding.UTF8))
                                        content = reader.ReadToEnd();
                                    // Root-level files are read as UTF-8 text and passed to
                                    // UploadFile under their own entry name, so one archive can
                                    // replace several XML files.
                                    response = await UploadFile(entryPath, content).ConfigureAwait(false);
                                    // This break leaves only the foreach loop. It stops processing
                                    // further entries, and the check below then sees the same
                                    // error and skips the reload broadcast.
                                    if (response.Contains("error"))
                                        break;
                                }
                            }
                        }
                        else
                        {
                            // Regular XML file upload
                            var xml = data["xml"]?.ToString().Trim();
                            // For a plain upload, the filename left after .bak stripping decides
                            // which file UploadFile writes.
                            response = await UploadFile(filename, xml).ConfigureAwait(false);
                        }
                        if (response.Contains("error"))
                            break;
                        // Every connected client is told to reload, but only when no upload
                        // reported an error.
                        WebRTC.RTCServer.SendToAll("reload", "");
                    }
                    break;
                case "applydiscovered":
                {
                    // Fingerprints are compared without regard to case, and duplicates in the
                    // client lists collapse into one entry.
                    var addFps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var n in data["add"]?.AsArray() ?? new JsonArray())
                        if (n is not null) addFps.Add(n.ToString());
                    var ignoreFps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var n in data["ignore"]?.AsArray() ?? new JsonArray())
                        if (n is not null) ignoreFps.Add(n.ToString());
                    // Default camera credentials are saved only when the client sends at least one
                    // of the two keys. A key that is missing while the other is present is stored
                    // as an empty string.
                    if (data["username"] != null || data["password"] != null)
                    {
                        Statics.Conf.DefaultCameraUsername = data["username"]?.ToString() ?? "";
                        Statics.Conf.DefaultCameraPassword = data["password"]?.ToString() ?? "";
                        Statics.SaveConfig(false);
                    }
                    var candidates = GetNewCandidates();
                    // Candidates listed under "ignore" are marked as known with the ignored state
                    // before any additions happen.
                    foreach (var c in candidates.Where(x => ignoreFps.Contains(x.Fingerprint)))
                        SetKnown(c, "ignored");
                    // The add filter reads the same candidates list and does not consult the
                    // ignore set.
                    var toAdd = candidates.Where(x => addFps.Contains(x.Fingerprint)).ToList();
                    // AutoAddDiscoveredCameras is called only when at least one fingerprint
                    // matched a current candidate.
                    if (toAdd.Count > 0)
                        AutoAddDiscoveredCameras(lang, toAdd);
                    response = ok;
                    break;
                }
                case "copysections":
                {
                    // Convert.ToInt32 on a null string gives 0. Object type 2 selects cameras,
                    // matching the object type convention used by the plugin case below.
                    var fromId = Convert.ToInt32(data["fromid"]?.ToString());
                    var from = Statics.GetControl(2, fromId);
                    if (from != null)
                    {
                        foreach (var toidNode in data["cameras"]?.AsArray() ?? new JsonArray())
                        {
                            // Target ids that do not resolve to a camera are skipped silently, and
                            // the response stays ok.
                            var toId = Convert.ToInt32(toidNode?.ToString());
                            var to = Statics.GetControl(2, toId);
                            if (to != null)
                            {
                                var sectionsToCopy = new System.Collections.Generic.List<string>();
                                // The section list is rebuilt for each target camera from the same
                                // JSON array.
                                foreach (var s in data["sections"]?.AsArray() ?? new JsonArray())
                                    sectionsToCopy.Add(s?.ToString()!);
                                foreach (var section in sectionsToCopy)
                                {
                                    // Entries starting with "Merge_" are flags rather than
                                    // sections. For example, ["PTZ", "Merge_PTZ"] results in one
                                    // call, CopySection(from, to, "PTZ", true), while ["PTZ"]
                                    // alone copies PTZ with merge set to false.
                                    if (!section.StartsWith("Merge_"))
                                        DeviceCopier.CopySection(from, to, section, sectionsToCopy.Contains("Merge_" + section));
                                }
                                // Each target refreshes its resources once, after all of its
                                // sections have been copied.
                                to.UpdateResources();
                            }
                        }
                    }
                    response = ok;
                    break;
                }
                case "configuretuning":
                    {
                        // Snapshot current MQTT settings. We need these AFTER PopulateObject
                        // to decide whether the connection settings actually changed.
                        var _priorMqttServer = Statics.Conf.MQTT.Server;
                        var _priorMqttPort   = Statics.Conf.MQTT.Port;
                        // The port is an integer concatenated into the string. The signature
                        // changes whenever server, port, username or password changes.
                        var _priorMqttSig    = _priorMqttServer + _priorMqttPort
                                               + Statics.Conf.MQTT.Username + Statics.Conf.MQTT.Password;

                        PopulateObject(data, Statics.Conf);

                        // Re-apply the derived fields so they reflect the client's new
                        // Tuning selection.
                        int fps = 10;
                        Statics.Conf.HighPerfResize = false;
                        // Tuning 0 gives 30 fps, 1 gives 15 fps, and 2 gives 10 fps with
                        // high-performance resizing. Any other value keeps the 10 fps default with
                        // resizing off, because HighPerfResize is reset to false before the
                        // switch.
                        switch (Statics.Conf.Tuning)
                        {
                            case 0:
                                fps = 30;
                                break;
                            case 1:
                                fps = 15;
                                break;
                            case 2:
                                fps = 10;
                                Statics.Conf.HighPerfResize = true;
                                break;
                        }
                        Statics.Conf.StreamFPS = fps;
                        // Inited is set so that the configuration counts as initialised once a
                        // tuning choice has been saved.
                        Statics.Conf.Inited = true;

                        // Entering a server while MQTT is disabled enables it together
                        // with HA Discovery.
                        bool autoEnabled = false;
                        // MQTT is auto-enabled only when it was disabled and a non-blank server is
                        // now set, so an empty server never turns it on.
                        if (!string.IsNullOrWhiteSpace(Statics.Conf.MQTT.Server) && !Statics.Conf.MQTT.Enable)
                        {
                            Statics.Conf.MQTT.Enable      = true;
                            Statics.Conf.MQTT.HADiscovery = true;
                            autoEnabled = true;
                        }

                        var _newMqttSig = Statics.Conf.MQTT.Server
                                        + Statics.Conf.MQTT.Port
                                        + Statics.Conf.MQTT.Username
                                        + Statics.Conf.MQTT.Password;

                        // The gateway restarts when MQTT was just auto-enabled, or when it is
                        // enabled and the connection signature changed. Init runs on the thread
                        // pool so the response is not delayed.
                        if (autoEnabled || (Statics.Conf.MQTT.Enable && _newMqttSig != _priorMqttSig))
                        {
                            _ = Task.Run(() => MQTT.MQTTGateway.Init());
                        }

                        Statics.SaveConfig();
                        // SaveConfig runs before TriggerDeviceCheck, so the device check sees the
                        // persisted tuning.
                        TriggerDeviceCheck();
                        response = ok;
                    }
                    break;
                case "settings":
                    {
                        //first store some values if we need to check if stuff has changed
                        string machineName = Statics.Conf.MachineName;
                        bool ptt = Statics.Conf.PTT;
                        bool notifyend = Statics.Conf.NotifyOnDisconnect;
                        string notifyendpoint = Statics.Conf.NotifyEndpoint;
                        bool enablezeroconf = Statics.Conf.EnableZeroConf;
                        string bindinterface = Statics.Conf.BindInterface;
                        int port = Statics.Conf.ServerPort;
                        string disarmcode = Statics.Conf.DisarmCode;
                        int sslport = Statics.Conf.SSLServerPort;
                        // The certificate path is snapshotted with surrounding quotes removed.
                        string ssl = Statics.Conf.SSLCert.Trim('"');
                        string sslpassword = Statics.Conf.SSLPassword;
                        int MaxViews = Statics.Conf.MaxViews;
                        int MaxPlans = Statics.Conf.MaxPlans;
                        int priority = Statics.Conf.Priority;
                        var signalRLog = Statics.Conf.Logging.SignalR;
                        var transportType = Statics.Conf.SignalRTransportType;
                        // NDI settings are compared as one concatenated string, so a change to any
                        // of the three fields triggers a single reinitialisation.
                        var ndisettings = Statics.Conf.NDIShowLocal.ToString() + Statics.Conf.NDIGroups + Statics.Conf.NDIExtraIPs;
                        bool blockexternal = Statics.Conf.BlockExternalAccess;
                        var productname = Statics.Conf.ProductName;
                        var timeFormat = Statics.Conf.TimeFormat;
                        var timeFormatSmall = Statics.Conf.TimeFormatSmall;
                        // Snapshot the tag lists so each is only reapplied when it changes.
                        var recordingTags = Statics.Conf.RecordingTags;
                        var imageTags     = Statics.Conf.ImageTags;

                        int turnMinP = Statics.Conf.TurnServerMinPort;
                        int turnMaxP = Statics.Conf.TurnServerMaxPort;

                        var geminiKey = Statics.Conf.Gemini.APIKey;

                        var license = Statics.Conf.License;

                        // The SMTP signature folds all eight mail fields, including UseSMTP, into
                        // one string. It is compared after PopulateObject to decide whether to
                        // send a test mail.
                        string smtpSettings = Statics.Conf.SMTPFromAddress + Statics.Conf.SMTPFullSizeImages + Statics.Conf.SMTPPassword + Statics.Conf.SMTPPort +
                                              Statics.Conf.SMTPServer + Statics.Conf.SMTPSSL + Statics.Conf.SMTPUsername + Statics.Conf.UseSMTP;

                        // The broader MQTT signature also covers protocol, QoS, keep-alive,
                        // certificate validation, enable and Home Assistant discovery fields, so a
                        // change to any of them reconnects the gateway.
                        var mqttSig = Statics.Conf.MQTT.Server + Statics.Conf.MQTT.Port + Statics.Conf.MQTT.Username + Statics.Conf.MQTT.Password + Statics.Conf.MQTT.ClientID +
                               Statics.Conf.MQTT.Protocol + Statics.Conf.MQTT.ProtocolVersion + Statics.Conf.MQTT.QoS + Statics.Conf.MQTT.WillDelay + Statics.Conf.MQTT.KeepAlive + Statics.Conf.MQTT.ALPNProtocol +
                               Statics.Conf.MQTT.ValidateCertificate + Statics.Conf.MQTT.Enable + Statics.Conf.MQTT.HADiscovery + Statics.Conf.MQTT.HADiscoveryPrefix;

                        int ffmpegLogLevel = Statics.Conf.Logging.LogFFMPEGLevel;

                        var FFmpegGPL_before = Statics.Conf.FFmpegGPL;
                        var betaBefore = Statics.Conf.BetaTrack;

                        // Everything before this line captures old values. Everything after
                        // compares against the values the client just sent.
                        PopulateObject(data, Statics.Conf);

                        if (betaBefore != Statics.Conf.BetaTrack)
                        {
                            // The getter is read and its value discarded, so only the getter's own
                            // work runs when the update track changes.
                            _ = Statics.LatestVersion;
                        }

                        //FFmpeg variant change needs the process restarted. If a download
                        //is still running, revert and warn the user; otherwise restart when
                        //the new variant is already on disk, or download it first.
                        bool ffmpegVariantChanged = FFmpegGPL_before != Statics.Conf.FFmpegGPL;
                        if (ffmpegVariantChanged)
                        {
                            bool wantGpl = Statics.Conf.FFmpegGPL;
                            // While a variant download is running, the client's choice is reverted
                            // and saved, and all clients are told the switch is busy.
                            if (FindFFmpegBase.VariantDownloadActive)
                            {
                                Statics.Conf.FFmpegGPL = FFmpegGPL_before;
                                Statics.SaveConfig();
                                WebRTC.RTCServer.SendToAll("broadcast", LocRm.GetString("ffmpegvariantbusy"));
                            }
                            else
                            {
                                // The new variant is saved before any restart, so the restarted
                                // process starts with the chosen build.
                                Statics.SaveConfig();
                                var alreadyOnDisk = FindFFmpegBase.VariantInstalled(wantGpl);
                                Logger.LogSystem($"FFmpeg build variant changed to {(wantGpl ? "GPL" : "LGPL")} - " +
                                    (alreadyOnDisk ? "already on disk, restarting to apply." : "downloading before restart."), "SaveSettings");
                                if (alreadyOnDisk)
                                {
                                    WebRTC.RTCServer.SendToAll("broadcast", LocRm.GetString("ffmpegvariantrestart"));
                                    // The two-second delay gives the broadcast time to reach
                                    // clients before RestartWatcher runs. The continuation is not
                                    // awaited, so the response returns first.
                                    Task.Delay(2000).ContinueWith(_ => Statics.RestartWatcher());
                                }
                                else
                                {
                                    WebRTC.RTCServer.SendToAll("broadcast", LocRm.GetString("ffmpegvariantdownloading"));
                                    _ = Task.Run(async () =>
                                    {
                                        try
                                        {
                                            var outcome = await FindFFmpegBase.DownloadVariantAsync(wantGpl);
                                            // Ok gives success. Busy maps to the busy message key.
                                            // Any other outcome leaves the key null, which falls
                                            // back to the generic download-failure message below.
                                            var (dllOk, errorCode) = (outcome == FindFFmpegBase.VariantDownloadOutcome.Ok, outcome == FindFFmpegBase.VariantDownloadOutcome.Busy ? "ffmpegvariantbusy" : null);
                                            if (!dllOk)
                                                WebRTC.RTCServer.SendToAll("broadcast", LocRm.GetString(errorCode ?? "ffmpegdownloadfail"));
                                            else
                                            {
                                                // Downloaded: restart to apply it, as when it was already on disk.
                                                WebRTC.RTCServer.SendToAll("broadcast", LocRm.GetString("ffmpegvariantrestart"));
                                                await Task.Delay(2000);
                                                Statics.RestartWatcher();
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // Exceptions inside the background download are caught
                                            // here, because nothing awaits this task. They are
                                            // logged and broadcast as a download failure.
                                            Logger.LogError(ex.ToString(), "FFmpeg", nameof(SaveUtility));
                                            WebRTC.RTCServer.SendToAll("broadcast", LocRm.GetString("ffmpegdownloadfail"));
                                        }
                                    });
                                }
                            }
                        }

                        //email not valid, reset to blank
                        if (!Extensions.IsValidEmail(Statics.Conf.StorageNotifyEmail))
                            Statics.Conf.StorageNotifyEmail = "";

                        // Push-to-talk changes are pushed to every client straight away as "true"
                        // or "false".
                        if (ptt != Statics.Conf.PTT)
                        {
                            WebRTC.RTCServer.SendToAll("ptt", Statics.Conf.PTT ? "true" : "false");
                        }

                        // The ZeroConf service starts or stops only on a change, so saving with
                        // the same value does not restart it.
                        if (enablezeroconf != Statics.Conf.EnableZeroConf)
                        {
                            if (Statics.Conf.EnableZeroConf)
                                ZCSVC.Init();
                            else
                                ZCSVC.DeInit();
                        }

                        if (port != Statics.Conf.ServerPort)
                        {
                            // port.txt records the server port in the media XML folder.
                            var mediaXmlDir = Statics.AppPathNonDebug + "Media" + Statics.DS + "XML" + Statics.DS;
                            // The port is written with the invariant culture, so the file always
                            // contains plain digits, for example "8090".
                            Statics.SaveFileWithPermissions(mediaXmlDir, "port.txt", Statics.Conf.ServerPort.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        }

                        // A change to the port, bind interface, SSL port, certificate or
                        // certificate password rebinds the web server. Each of these affects the
                        // listening endpoint or its TLS setup.
                        if (port != Statics.Conf.ServerPort || bindinterface != Statics.Conf.BindInterface || sslport != Statics.Conf.SSLServerPort || ssl != Statics.Conf.SSLCert || sslpassword != Statics.Conf.SSLPassword)
                        {
                            //reset local reachable ips
                            Statics.ResetIPAddressCache();
                            //restart web server
                            Statics.LocalServer?.Restart(Statics.Conf.ServerPort);
                        }

                        //reset main agent page mjpeg size
                        Statics.ResetMJPEGSizes();

                        //auto correct incorrect disarm codes
                        if (!int.TryParse(Statics.Conf.DisarmCode, out _) || Statics.Conf.DisarmCode.Length != 4)
                            Statics.Conf.DisarmCode = "1234";

                        // storage-check interval floor
                        if (Statics.Conf.StorageCheckIntervalMinutes < 1)
                            Statics.Conf.StorageCheckIntervalMinutes = 60;


                        //see if smtp settings have changed so we can test them
                        var newSmtpSettings = Statics.Conf.SMTPFromAddress + Statics.Conf.SMTPFullSizeImages + Statics.Conf.SMTPPassword + Statics.Conf.SMTPPort +
                                              Statics.Conf.SMTPServer + Statics.Conf.SMTPSSL + Statics.Conf.SMTPUsername + Statics.Conf.UseSMTP;
                        // A test mail is sent only when the mail settings changed and SMTP is
                        // enabled. Turning SMTP off produces no test.
                        if (newSmtpSettings != smtpSettings)
                        {
                            if (Statics.Conf.UseSMTP)
                            {
                                _ = Task.Run(() => TestSMTP());
                            }
                        }
                        var newMqttSettings = Statics.Conf.MQTT.Server + Statics.Conf.MQTT.Port + Statics.Conf.MQTT.Username + Statics.Conf.MQTT.Password + Statics.Conf.MQTT.ClientID +
                                              Statics.Conf.MQTT.Protocol + Statics.Conf.MQTT.ProtocolVersion + Statics.Conf.MQTT.QoS + Statics.Conf.MQTT.WillDelay + Statics.Conf.MQTT.KeepAlive + Statics.Conf.MQTT.ALPNProtocol +
                                              Statics.Conf.MQTT.ValidateCertificate + Statics.Conf.MQTT.Enable + Statics.Conf.MQTT.HADiscovery + Statics.Conf.MQTT.HADiscoveryPrefix;

                        // The culture is applied before saving, so later localised text uses the
                        // newly selected culture code.
                        Statics.SetCulture(Statics.Conf.CultureCode);

                        // Corrections made above, such as the blank email, disarm code and storage
                        // interval, are persisted by this save.
                        Statics.SaveConfig();

                        //mqtt settings changed (incl. HA discovery prefix) - reconnect and republish discovery.
                        if (newMqttSettings != mqttSig)
                        {
                            // The gateway is reinitialised after the save, in the background, so
                            // the new connection reads the stored settings.
                            _ = Task.Run(() => MQTT.MQTTGateway.Init());
                        }

                        //logging settings may have changed
                        var logs = Statics.Conf.Logging;
                        // The log level takes effect at once. Syslog is reinitialised with the
                        // current values whenever it is enabled, even if they did not change.
                        Logger.LogLevel = (LogLevels)logs.LogLevel;
                        if (logs.SyslogEnabled)
                            Logger.InitializeSyslog(logs.SyslogServer, logs.SyslogPort, logs.SyslogFacility, logs.SyslogAppName);
                        else
                            Logger.IsSyslogEnabled = false;

                        //update the installation on portal
                        if (Statics.Subscribed)
                        {
                            bool reRegister = false;
                            // A portal re-registration is needed when the machine name,
                            // notification endpoint, disconnect notification or disarm code
                            // changed. The disarm comparison uses the code after auto-correction.
                            if (Statics.Conf.MachineName != machineName
                                || Statics.Conf.NotifyEndpoint != notifyendpoint
                                || Statics.Conf.NotifyOnDisconnect != notifyend
                                || Statics.Conf.DisarmCode != disarmcode)
                            {
                                reRegister = true;
                            }

                            // The portal connection is rebuilt when its transport type or its
                            // logging setting changes.
                            if (Statics.Conf.SignalRTransportType != transportType || Statics.Conf.Logging.SignalR != signalRLog)
                            {
                                AlmeLio.SignalR.CommsFlow.Reconnect();
                            }

                            if (reRegister)
                            {
                                AlmeLio.SignalR.CommsFlow.Register();
                            }

                        }

                        if (ffmpegLogLevel != Statics.Conf.Logging.LogFFMPEGLevel)
                        {
                            // The FFmpeg log level is reapplied only when it changed.
                            FFmpegHelper.SetFfmpegLogging(Statics.Conf.Logging.LogFFMPEGLevel);
                        }

                        var ndisettingsnew = Statics.Conf.NDIShowLocal.ToString() + Statics.Conf.NDIGroups + Statics.Conf.NDIExtraIPs;
                        if (ndisettings != ndisettingsnew)
                        {
                            NDI.Helper.ReInit();
                        }

                        if (Statics.Conf.MaxViews != MaxViews || Statics.Conf.MaxPlans != MaxPlans || blockexternal != Statics.Conf.BlockExternalAccess)
                        {
                            // Changes to view or plan limits, or to external access blocking, make
                            // the client reload its pages.
                            response = "{\"actionResult\":\"reload\"}";
                        }

                        if (Statics.Conf.Priority != priority)
                        {
                            // If the OS rejects the new process priority, the configuration
                            // reverts to the previous priority value.
                            if (!PriorityHelper.SetPriority((ProcessPriorityClass)Statics.Conf.Priority))
                                Statics.Conf.Priority = priority;
                        }

                        //producttype or license changed
                        if (license != Statics.Conf.License || productname != Statics.Conf.ProductName)
                        {
                            response = "{\"actionResult\":\"reload\"}"; //just reloads all the pages

                            // A non-blank license is checked against the portal. A blank license
                            // is treated as signing out, which clears the account state and
                            // disconnects.
                            if (!string.IsNullOrEmpty(Statics.Conf.License.Trim()))
                            {
                                //check the new license on portal
                                Statics.ResetLicenseValidCheck();
                                Statics.GetLicense(lang, out bool failure);
                                if (failure)
                                {
                                    // A failed license check clears the identity and subscription,
                                    // disconnects the portal link, saves, and tells the client to
                                    // show the failure.
                                    Statics.Conf.UserIdent = "";
                                    Statics.Subscribed = false;
                                    Statics.AccountName = "";
                                    Statics.Expired = false;
                                    Statics.Rebrand = false;
                                    AlmeLio.SignalR.CommsFlow.Disconnect();
                                    Statics.SaveConfig();
                                    response = "{\"actionResult\":\"showlicensefailure\"}";
                                }
                                else
                                {
                                    Statics.Expired = false;
                                    // A valid license reapplies the streaming limits, saves, and
                                    // then reconnects or disconnects depending on whether remote
                                    // connection is allowed.
                                    Statics.Streaming.ApplyToConfig(true);
                                    Statics.SaveConfig();
                                    if (!Statics.NoRemoteConnection)
                                        AlmeLio.SignalR.CommsFlow.Reconnect();
                                    else
                                        AlmeLio.SignalR.CommsFlow.Disconnect();
                                }
                            }
                            else
                            {
                                Statics.Conf.UserIdent = "";
                                Statics.Subscribed = false;
                                Statics.AccountName = "";
                                // Signing out also resets perks and the license cache, then
                                // reapplies streaming limits without a license.
                                Statics.ResetPerks();
                                Statics.Expired = false;
                                LicenseCache.Reset();
                                Statics.Streaming.ApplyToConfig(true);
                                AlmeLio.SignalR.CommsFlow.Disconnect();
                                Statics.SaveConfig();
                            }

                        }

                        //timestamp format changed, reload the pages
                        if (timeFormat != Statics.Conf.TimeFormat || timeFormatSmall != Statics.Conf.TimeFormatSmall)
                        {
                            response = "{\"actionResult\":\"reload\"}";
                        }

                        if (recordingTags != Statics.Conf.RecordingTags)
                        {
                            // The database tag list is refreshed only when the recording tags
                            // change.
                            AlmeLio.SQL.AgentDatabase.Database.SetRecordingTags();
                        }

                        if (imageTags != Statics.Conf.ImageTags)
                        {
                            // Image tags are refreshed the same way, independently of recording
                            // tags.
                            AlmeLio.SQL.AgentDatabase.Database.SetImageTags();
                        }


                        //gemini key changed, reset connection
                        if (geminiKey != Statics.Conf.Gemini.APIKey)
                        {
                            // Gemini is reset only when the API key changes, so the next request
                            // uses the new key.
                            AI.LLMs.Gemini.Reset();
                        }

                        if (Statics.Conf.TurnServerMinPort != turnMinP || Statics.Conf.TurnServerMaxPort != turnMaxP)
                        {
                            // The TURN range is validated only when either bound changed. For
                            // example, min 1000 with max 2000 fails the 1024 floor, and both
                            // bounds reset to 50000–50100. Max equal to min also resets them.
                            if (Statics.Conf.TurnServerMaxPort <= Statics.Conf.TurnServerMinPort || Statics.Conf.TurnServerMinPort < 1024 || Statics.Conf.TurnServerMaxPort > 65535)
                            {
                                Statics.Conf.TurnServerMinPort = 50000;
                                Statics.Conf.TurnServerMaxPort = 50100;
                            }
                        }

                        // Restart the embedded TURN listener so TURN-related settings apply.
                        WebRTC.RTCServer.RestartTurnServer();
                    }
                    break;
                case "editpluginconfiguration":
                {
                    if (io.Plugin is null)
                        break;

                    // The whole JSON body becomes the plugin configuration string.
                    var newconfig = JsonSerializer.Serialize(data);

                    // Type 1 stores the string in the microphone settings and type 2 in the camera
                    // settings. Any other type skips storage but still passes the configuration to
                    // the plugin.
                    switch (objectTypeId)
                    {
                        case 1:
                            ((ConfigurationData.objectsMicrophone)io.DataObject).settings.pluginconfig = newconfig;
                            break;
                        case 2:
                            ((ConfigurationData.objectsCamera)io.DataObject).settings.pluginconfig = newconfig;
                            break;
                    }

                    // The plugin is reached by reflection through a public method named
                    // SetConfiguration, with the JSON string as its single argument. Plugins
                    // without that method get only the stored configuration.
                    if (io.Plugin.GetType().GetMethod("SetConfiguration") is { } setCfg)
                    {
                        setCfg.Invoke(io.Plugin, [newconfig]);
                    }
                }
                break;
                default:
                    // Unknown commands return Unhandled instead of ok, marking the command as not
                    // handled by this method.
                    return CommandResult.Unhandled;
            }
            if (apply)
            {
                io?.Apply();
            }
            // The final response string goes back together with the two image flags.
            return CommandResult.Ok(response, jpeg, mjpeg);
        }

    }
}
