/*
 * Builds the HTML option lists, encrypted JSON replies and file responses for the web server, and
 * attaches the runtime handlers that forward microphone, camera and status events to MQTT.
 * LoadScans and LoadEvents add their handlers with +=. LoadEvents also starts storage maintenance,
 * the NDIDLL refresh and device caching. Most Get* methods read shared collections on Statics and
 * format entries through optionTemplate, OptionEncoder or OptionEncoderLong. They then wrap the
 * markup in a JSON string, optionally Base64-encode it, pass it to Encryption.EncryptMessage,
 * URL-encode it and prefix it with Json.passSub[false]. The ONVIF helpers share ProcessScanForType
 * and the OnvifOption size field to rank scan rows, and ServerStreamFile relies on IsWithinFolder
 * for paths outside the recent add-on and export lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AlmeLio.Utilities;

namespace AlmeLio.Server
{

    public static partial class JsonProcessor
    {
        /// <summary>
        /// Subscribes to the gateway's discovery event; each update replaces
        /// Statics.NetworkDeviceList, which GetNetworkCameraOptions and ProcessScanForType read
        /// later. Calling this more than once adds another handler, so the body would then run once
        /// per call on every update.
        /// </summary>
        public static void LoadScans()
        {
            AlmeLio.MQTT.MQTTGateway.OnDiscoveryUpdated += (sender, e) =>
            {
                // ToList materialises ScanResults into a new list when the event fires, so the
                // stored list itself is a snapshot until the next discovery update replaces it.
                Statics.NetworkDeviceList =
                    new ConfigurationData.devices()
                    { device = ScanResults.ToList() };

                // Broadcasts statusUpdate through RTCServer.SendToAll before the empty-result
                // hint, so the hint always follows the status message.
                WebRTC.RTCServer.SendToAll("statusUpdate", "NetworkScanComplete", null);

                // The hint goes out only on Windows and only when the new list holds zero devices;
                // elsewhere an empty scan produces just the status update.
                if (Statics.IsWindows)
                    if (Statics.NetworkDeviceList.device.Count == 0) // No network DVR devices discovered
                        WebRTC.RTCServer.SendToAll("broadcasttranslate", "b.EnableNetworkDiscovery", null); // Hint network discovery isn't enabled, if not on Linux
            };
        }

        /// <summary>
        /// The static initializer reads MQTTGateway.Instance once, when the class is first
        /// initialised; every handler in LoadEvents publishes through this stored reference.
        /// </summary>
        private static AlmeLio.MQTT.IMqttPublisher _mqttPub = AlmeLio.MQTT.MQTTGateway.Instance;

        /// <summary>
        /// Routes a single refresh by entity type: 2 refreshes camera eid, 1 refreshes microphone
        /// eid, and any other type is ignored without error.
        /// </summary>
        public static void RefreshNdiStreaming(int entityType, int eid)
        {
            switch (entityType)
            {
                case 2:
                    NDIDLL.RefreshCamera(eid);
                    break;
                case 1:
                    NDIDLL.RefreshMic(eid);
                    break;
            }
        }

        /// <summary>
        /// Refreshes every camera, then every microphone in Statics through NDIDLL. LoadEvents
        /// calls this only after NDIDLL.LoadDLL leaves a non-zero handle in NDIDLL.dll.
        /// </summary>
        public static void RefreshNdiStreaming()
        {
            Statics.Cameras.ForEach(p =>
            {
                NDIDLL.RefreshCamera(p);
            });
            Statics.Microphones.ForEach(p =>
            {
                NDIDLL.RefreshMic(p);
            });

        }
        /// <summary>
        /// Attaches the handlers that turn microphone, camera, status and cache events into MQTT
        /// publishes or cache rebuilds. It then starts storage health tracking, the mount
        /// maintainer, the NDIDLL refresh and device caching, in that order. Handlers are added
        /// with +=, so a second call would publish each event twice.
        /// </summary>
        public static void LoadEvents()
        {
            MicrophoneStreamer.OnMicActive += (mic) =>
            {
                // The publish task is discarded with _ =, so the handler returns at once and a
                // failing task is not observed here. audioActive and audioInactive send the same
                // freshly created, unset payload type and differ only in the route name.
                _ = _mqttPub.PublishAsync(mic, "audioActive", new ConfigurationData.objectsMicrophone.objectsMicrophoneAudioactive(), AlertPriority.Low);
            };
            MicrophoneStreamer.OnMicInactive += (mic) =>
            {
                _ = _mqttPub.PublishAsync(mic, "audioInactive", new ConfigurationData.objectsMicrophone.objectsMicrophoneAudioactive(), AlertPriority.Low);
            };
            // The alert text is copied into both alert and current, and audioTransitions is always
            // the string "0".
            MicrophoneStreamer.OnAVTransition += (string alert, Objects.IAgentControl iac) =>
                _ = _mqttPub.PublishAsync(iac, "audioTransition", new ConfigurationData.objectsMicrophone.objectsMicrophoneAudiotransition { alert = alert, audioTransitions = "0", current = alert }, AlertPriority.Low);
            MicrophoneStreamer.OnAVVolume += (double avg, Objects.IAgentControl iac) =>
            {
                // The number format is chosen before the guards. With ConversionFloat equal to 1,
                // an average of 12.345 becomes "12.35" (N2); otherwise it becomes "12" (N0). Both
                // formats follow the current culture, so group separators can appear from 1000
                // upward.
                var arg = Statics.ConversionFloat == 1 ? "N2" : "N0";
                // Volume is published only for Microphone instances that are valid (Invalid 0) and
                // have audioactivation switched on; volume events from any other IAgentControl are
                // dropped.
                if (iac is Objects.Microphone mc)
                    if (mc.Invalid == 0)
                        if (mc.MicrophoneObject.settings.audioactivation != 0)
                            _ = _mqttPub.PublishAsync(iac, "analogValue", new ConfigurationData.objectsMicrophone.objectsMicrophoneAnalogvalue { ref_name = "analogValue", current = avg.ToString(arg) }, AlertPriority.Low);
            };
            // Type 1 is matched against Statics.Microphones and type 2 against Statics.Cameras. A
            // known object is published with its own statuscontroleitem.current, so the status
            // string passed in is used only for unknown ids and for every other type.
            Interfaces.StatusChanged += (int objectId, int objectTypeId, string status, string reason) =>
            {
                if (objectTypeId == 1)
                {
                    if (Statics.Microphones.Any(p => p.id == objectId))
                    {
                        // The Any check above ensures GetMicrophone is called only for an id
                        // present in the list; the camera branch follows the same pattern.
                        var mic = Statics.GetMicrophone(objectId);
                        _ = _mqttPub.PublishCoreStatus(mic, mic.statuscontroleitem.current, reason);
                    }
                    else
                        _ = _mqttPub.PublishCoreStatus(objectId, objectTypeId, status, reason);

                }
                else if (objectTypeId == 2)
                {
                    if (Statics.Cameras.Any(p => p.id == objectId))
                    {
                        var cam = Statics.GetCamera(objectId);
                        _ = _mqttPub.PublishCoreStatus(cam, cam.statuscontroleitem.current, reason);
                    }
                    else
                        _ = _mqttPub.PublishCoreStatus(objectId, objectTypeId, status, reason);
                }
                else
                    _ = _mqttPub.PublishCoreStatus(objectId, objectTypeId, status, reason);
            };
            // Null-conditional access lets an event raised without an alert still publish, with
            // snapshot, trigger and prediction all passed as null.
            Camera.RaiseRemoteEvent += (cw, alert, type, isVariable) =>
            {
                _ = _mqttPub.PublishCameraImage(cw, alert?.Snapshot, alert?.trigger, alert?.ImagePrediction);
            };
            // Whenever a named list changes, MakeCache is called directly inside the handler for
            // that same cache name.
            DataCache.ListUpdated +=
                (cachename) => DataCache.MakeCache(cachename);

            // Logs each gateway request route and passes the DETAILED_DEBUG key along with the
            // message.
            AlmeLio.MQTT.MQTTGateway.OnRequest += (route) =>
            {
                Utilities.Logger.Log($"nanoMQ: Request detected on '{route}'. Use DETAILED_DEBUG=1 for more info (optional).", null, "DETAILED_DEBUG", false);
            };
            // Storage health is initialised before the maintainer starts. The maintainer runs on
            // the thread pool and its task is not awaited, so LoadEvents continues immediately.
            AlmeLio.Objects.StorageHealth.Init();
            _ = Task.Run(AlmeLio.Utilities.StorageMountMaintainer.Run);

            // Only the two listed type strings publish; any other type is ignored, and value is
            // not used in either case. Both publishes report detections as "N/A".
            AlmeLio.Objects.Microphone.RemoteMicEvent += (mic, type, value) =>
            {
                switch (type)
                {
                    case "audioDetected":
                        _ = _mqttPub.PublishAsync(mic, "audioDetectedBegin", new ConfigurationData.objectsMicrophone.objectsMicrophoneAudiodetection { detections = "N/A", ref_name = "audioDetectedBegin" }, AlertPriority.Low);
                        break;
                    case "audioDetectedEnd":
                        _ = _mqttPub.PublishAsync(mic, "audioDetectedEnd", new ConfigurationData.objectsMicrophone.objectsMicrophoneAudiodetection { detections = "N/A", ref_name = "audioDetectedEnd" }, AlertPriority.Low);
                        break;
                }
            };

            // The library is loaded before any refresh; if loading leaves dll at IntPtr.Zero, no
            // camera or microphone refresh is attempted.
            NDIDLL.LoadDLL();
            if (NDIDLL.dll != IntPtr.Zero)
                RefreshNdiStreaming();

            // Runs last, after every handler above is already attached.
            NotifyNewDevices();

        }
        /// <summary>
        /// Rebuilds the DirectShow device cache, then calls MediaChanged on the microphone and
        /// camera servers. An exception is logged and swallowed, so LoadEvents never fails here,
        /// but any later call in the try is skipped after a throw.
        /// </summary>
        private static void NotifyNewDevices()
        {
            try
            {
                DirectShowDevice.CacheInit();
                MicrophoneServer.MediaChanged();
                CameraServer.MediaChanged();


            }
            catch (Exception ex)
            {
                AlmeLio.Utilities.Logger.LogException(ex);
            }
        }

        public static bool Ready = false;
        private static readonly string optionTemplate = @"<option value={0}>{1}</option>";
        private readonly static string optionTemplateInfo = @"<option value={0} data-type='info' data-value={1}>{2}</option>";


        /// <summary>
        /// Builds the option list for one ONVIF device port: one entry describing the device, then
        /// the profile rows from ProcessScanForType for types 1, 2, 3, 4, 6 and 99. Those rows
        /// cover every ONVIF device in Statics.NetworkDeviceList, not only _nd. Entries are ordered
        /// by size, largest first, behind a leading PortScan option whose value is "false".
        /// </summary>
        private static string GetOnvifOption(ConfigurationData.devicePort _nd, Optional<bool> trim = null)
        {
            var op = new List<OnvifOption>();
            // A missing MAC, brand or address falls back to an empty string, "Unknown" and
            // "Unknown" respectively; a present MAC keeps a leading space so the label joins
            // cleanly.
            var macString = string.IsNullOrEmpty(_nd.mac) ? "" : " " + _nd.mac;
            var brandString = string.IsNullOrEmpty(_nd.brand) ? "Unknown" : _nd.brand;
            var portString = (_nd.address == null ? "Unknown" : _nd.address.IP) + ":" + _nd.port.ToString();
            // The first profile's endpoint is the displayed address; with no profiles, or a null
            // endpoint, the ip:port text is shown instead.
            var endpointString = _nd.profiles.FirstOrDefault()?.Endpoint;
            if (endpointString == null)
                endpointString = portString;
            else
            {
                if (trim != null && trim.Value)
                {
                    var pos = endpointString.IndexOf(portString);
                    if (pos > -1)
                        endpointString = endpointString.Substring(0, pos) + portString;
                }
            }
            var h = new Dictionary<string, string>();
            // On Windows an empty ServicePath is looked up through TryFindDevice and written back
            // into _nd, so a found path stays on the shared scan object for later calls.
            if (Statics.IsWindows)
                if (string.IsNullOrEmpty(_nd.ServicePath))
                    _nd.ServicePath = OnvifDiscovery.Win32.Misc.TryFindDevice(_nd);
            if (!string.IsNullOrEmpty(_nd.ServicePath))
                h.Add("ServicePath", _nd.ServicePath);
            // The device entry's value is "serverident,ip,port". Its size is the summed length of
            // brand, port and endpoint text, which ranks it against the scan rows.
            op.Add(new OnvifOption
            {
                option = OptionEncoder(Statics.ServerIdent + "," + _nd.address?.IP + "," + _nd.port.ToString(), macString + " : " + brandString + " : " + portString, endpointString + " v" + (string.IsNullOrEmpty(_nd.version) ? "Unknown" : _nd.version), h),
                size = CalculateOptionSize(brandString, portString, endpointString)
            });
            // Each call walks the whole scan list again with addendpoint false, so row
            // descriptions show ip:port rather than each profile's endpoint. Results are appended
            // in type order before the final sort.
            var t = ProcessScanForType(1, op, false);
            op.AddRange(t);
            t = ProcessScanForType(2, op, false);
            op.AddRange(t);
            t = ProcessScanForType(3, op, false);
            op.AddRange(t);
            t = ProcessScanForType(4, op, false);
            op.AddRange(t);
            t = ProcessScanForType(6, op, false);
            op.AddRange(t);
            t = ProcessScanForType(99, op, false);
            op.AddRange(t);
            // OrderByDescending is a stable sort, so rows of equal size keep the type order in
            // which they were added.
            return $"<option value=\"false\">PortScan</option>" + string.Join(" ", op.OrderByDescending(p => p.size).Select(p => p.option));
        }
        /// <summary>
        /// Returns the manual for ident as Base64 JSON {msg, current}, encrypted with
        /// EncryptMessage. Unlike the option builders, this result is neither URL-encoded nor
        /// prefixed with Json.passSub.
        /// </summary>
        public static string GetHelp(string ident)
        {
            var html = Utilities.LifeCycle.ReadManual(ident);

            // ReadManual marks a missing manual with the string "false" in Item1. In that case a
            // fixed help text is sent, and current echoes the requested ident instead of Item2.
            if (html.Item1 == "false")
            {
                var msg = "<h1>Object: " + ident + "</h1>\r\n<p>We cannot serve the objects manual, as none was found. This is default behaviour, when you have either forgot to change the object ident (avtech16 is the default) or put a manual online yourself. To modify this value head over to your settings page, select the object you would like to configure the information for. Then select (expand) the (click to edit) option to make the fields for your object appear. Head down to the 'ident' field and replace the value with the ident of your device and it will load the manual you specified.</p>\r\n<h2>Additional information:</h2>\r\n<strong>Did you know that if you reupload your manual while using an existimg ident CoreDVR auto-updates and then resends it to your browser!</strong>";
                var data = AlmeLio.Utilities.Json.Serialize(new { msg, current = ident });
                return Utilities.Encryption.EncryptMessage(Extensions.ToBase64(data));
            }
            return Utilities.Encryption.EncryptMessage(Extensions.ToBase64(AlmeLio.Utilities.Json.Serialize(new { msg = html.Item1, current = html.Item2 })));
        }
        /// <summary>
        /// These three methods pass straight through to AIShared and add no wrapping of their own.
        /// </summary>
        public static string GetModels()
        {
            return AI.AIShared.GetModels();
        }
        public static string GetModels(string ident)
        {
            return AI.AIShared.GetModels(ident);
        }
        public static string GetServers()
        {
            return AI.AIShared.GetServers();
        }

        /// <summary>
        /// Follows the same layout as GetOnvifOption. The header dictionary stays empty, no
        /// ServicePath lookup is made, and every scan row is built with addendpoint set so rows
        /// describe each profile's own endpoint.
        /// </summary>
        private static string GetOnvifAMT(ConfigurationData.devicePort _nd, Optional<bool> trim = null)
        {
            var h = new Dictionary<string, string>();
            var op = new List<OnvifOption>();
            var macString = string.IsNullOrEmpty(_nd.mac) ? "" : " " + _nd.mac;
            var brandString = string.IsNullOrEmpty(_nd.brand) ? "Unknown" : _nd.brand;
            var portString = (_nd.address == null ? "Unknown" : _nd.address.IP) + ":" + _nd.port.ToString();
            // First() requires at least one profile; with an empty list it throws
            // InvalidOperationException instead of falling back to ip:port.
            var endpointString = _nd.profiles.First().Endpoint;
            if (endpointString == null)
                endpointString = portString;
            else
            {
                if (trim != null && trim.Value)
                {
                    var pos = endpointString.IndexOf(portString);
                    if (pos > -1)
                        endpointString = endpointString.Substring(0, pos) + portString;
                }
            }
            op.Add(new OnvifOption
            {
                option = OptionEncoder(Statics.ServerIdent + "," + _nd.address?.IP + "," + _nd.port, macString + " : " + brandString + " : " + portString, endpointString + " v" + (string.IsNullOrEmpty(_nd.version) ? "Unknown" : _nd.version), h),
                size = CalculateOptionSize(brandString, portString, endpointString)
            });
            var t = ProcessScanForType(1, op, false, true);
            op.AddRange(t);
            t = ProcessScanForType(2, op, false, true);
            op.AddRange(t);
            t = ProcessScanForType(3, op, false, true);
            op.AddRange(t);
            t = ProcessScanForType(4, op, false, true);
            op.AddRange(t);
            t = ProcessScanForType(6, op, false, true);
            op.AddRange(t);
            t = ProcessScanForType(99, op, false, true);
            op.AddRange(t);
            return $"<option value=\"false\">PortScan</option>" + string.Join(" ", op.OrderByDescending(p => p.size).Select(p => p.option));
        }

        /// <summary>
        /// Returns only the device entry, with no scan rows and no PortScan placeholder, so the
        /// sort runs over a single element.
        /// </summary>
        private static string GetOnvifPTZ(ConfigurationData.devicePort _nd)
        {
            var op = new List<OnvifOption>();
            var macString = string.IsNullOrEmpty(_nd.mac) ? "" : " " + _nd.mac;
            var brandString = string.IsNullOrEmpty(_nd.brand) ? "Unknown" : _nd.brand;
            var portString = (_nd.address == null ? "Unknown" : _nd.address.IP) + ":" + _nd.port.ToString();
            var endpointString = _nd.profiles.FirstOrDefault()?.Endpoint;
            if (endpointString == null)
                endpointString = portString;
            var h = new Dictionary<string, string>();
            // Only a null ServicePath triggers the Windows lookup; an empty string is left as it
            // is and then adds no header.
            if (Statics.IsWindows)
                if (_nd.ServicePath == null)
                    _nd.ServicePath = OnvifDiscovery.Win32.Misc.TryFindDevice(_nd);
            if (!string.IsNullOrEmpty(_nd.ServicePath))
                h.Add("ServicePath", _nd.ServicePath);
            op.Add(new OnvifOption
            {
                option = OptionEncoder(Statics.ServerIdent + "," + _nd.address?.IP + "," + _nd.port.ToString(), macString + " : " + brandString + " : " + portString, endpointString + " v" + (string.IsNullOrEmpty(_nd.version) ? "Unknown" : _nd.version), h),
                size = CalculateOptionSize(brandString, portString, endpointString)
            });

            return string.Join(" ", op.OrderByDescending(p => p.size).Select(p => p.option));
        }
        /// <summary>
        /// Builds one option per speech localization. The selected one is the localization whose
        /// name equals the gateway's VoskClient.Model after both sides are lower-cased and trimmed.
        /// If the gateway instance is not an MQTTGateway, the comparison value is an empty string.
        /// </summary>
        public static string GetLocalizations()
        {
            var ig = new System.Text.StringBuilder();
            var lzs = Statics.GetLocalizations();
            var id = -1;
            foreach (var ld in lzs)
            {
                ig.Append($"<option value=\"{ld.name}\" {(ld.name.ToLower().Trim() == ((AlmeLio.MQTT.MQTTGateway.Instance as AlmeLio.MQTT.MQTTGateway)?.VoskClient.Model ?? "").ToLower().Trim() ? "selected" : "")}>{ld.name} {ld.flag}</option>\r\n");
                // After the loop, id holds the last localization's id, or -1 when the list is
                // empty; it is reported as installed.
                id = ld.id;
            }
            // The JSON is encrypted as UTF-8 bytes with no Base64 step. The option HTML is
            // URL-encoded inside the JSON, and then the whole encrypted reply is URL-encoded
            // again.
            return Json.passSub[false] + System.Net.WebUtility.UrlEncode(Encryption.EncryptMessage(System.Text.Encoding.UTF8.GetBytes($"{{\"willadd\": false, \"installed\": \"{id}\", \"modellist\": \"{System.Net.WebUtility.UrlEncode(ig.ToString())}\" }}")));
        }

        /// <summary>
        /// Returns the WebStatus.html resource from Statics.GetResource unchanged.
        /// </summary>
        public static string GetStatusHTML()
        {
            return Statics.GetResource("WebStatus.html");
        }
        /// <summary>
        /// Groups ONVIF devices from the last scan into optgroups, one per device whose first port
        /// has profiles, each holding GetOnvifOption output for its ports.
        /// </summary>
        public static string GetNetworkCameraOptions()
        {
            var _ncl = new StringBuilder();
            // Only devices with at least one port are used. Ordering by a bool puts devices whose
            // first port has a known brand first, because true sorts above false in descending
            // order.
            foreach (var _item in Statics.NetworkDeviceList.device.Where(p => (p.ports.Length > 0))
            .OrderByDescending(p => p.ports.First().brand != "Unknown"))
            {
                var nd = _item.ports.FirstOrDefault();
                // Only the first port decides whether the device counts as ONVIF; its other ports
                // are included below without their own type check.
                if (nd.type == null || !nd.type.Contains("onvif"))
                    continue;
                // The optgroup opens and closes on the same first-port profile test, so the tags
                // stay balanced even when later ports lack profiles.
                if (nd.profiles != null)
                    if (nd.profiles.Count > 0)
                        _ncl.Append($"<optgroup label=\"{nd.mac} {nd.brand} {nd.address?.IP}:{nd.port}\">\r\n");
                // The first port is rendered once with trim, and again untrimmed in the loop if it
                // has profiles. Every GetOnvifOption call also appends scan rows for all ONVIF
                // devices.
                var options = GetOnvifOption(_item.ports.First(), new Optional<bool>(true));
                foreach (var _nd in _item.ports)
                {
                    if (_nd.profiles != null)
                        if (_nd.profiles.Count > 0)
                            options += GetOnvifOption(_nd);
                }
                // Each GetOnvifOption string starts with a PortScan option of value "false". The
                // rewrite makes every such placeholder selected and disabled, so no device row is
                // preselected.
                _ncl.Append(options.Replace("value=\"false\"", "selected disabled  value=\"false\""));
                if (nd.profiles != null)
                    if (nd.profiles.Count > 0)
                        _ncl.Append($"</optgroup>\r\n");
            }

            // An empty builder means no device passed the filters, and a single placeholder option
            // with value false is returned instead.
            if (_ncl.Length == 0)
                _ncl.Append($"<option value=false>No ONVIF compatible network devices found.</option>\r\n");
            // No Base64 step here. current is the streamer's address:onvifPort and media is its
            // profileToken; the html is URL-encoded inside the JSON, and the encrypted reply is
            // URL-encoded again.
            return Json.passSub[false] + System.Net.WebUtility.UrlEncode(Encryption.EncryptMessage($"{{\"html\": \"{System.Net.WebUtility.UrlEncode(_ncl.ToString())}\", \"current\": \"{CameraStreamer.GetString("address")}:{CameraStreamer.GetString("onvifPort")}\", \"media\": \"{CameraStreamer.GetString("profileToken")}\" }}"));
        }

        /// <summary>
        /// Builds one OnvifOption per ONVIF device in the scan list. Each holds option rows for
        /// every profile whose Type has the flag (OnvifDeviceType)type, and the endpoint rules
        /// below decide which endpoint text counts toward size.
        /// </summary>
        private static List<OnvifOption> ProcessScanForType(int type, List<OnvifOption> op, bool ptz, bool addendpoint = false)
        {
            var _op = new List<OnvifOption>();
            // Uses the same device order as GetNetworkCameraOptions: only devices with ports,
            // known brands first.
            foreach (var _item in Statics.NetworkDeviceList.device.Where(p => (p.ports.Length > 0))
            .OrderByDescending(p => p.ports.First().brand != "Unknown"))
            {
                var nd = _item.ports.First();
                if (nd.type == null || !nd.type.Contains("onvif"))
                    continue;
                // The MAC prefix here is ": " rather than the single space used in the device
                // entry.
                var macString = string.IsNullOrEmpty(nd.mac) ? "" : ": " + nd.mac;
                var portString = (nd.address == null ? "Unknown" : nd.address.IP) + ":" + nd.port.ToString();
                var brandString = string.IsNullOrEmpty(nd.brand) ? "Unknown" : nd.brand;
                var endpointString = nd.profiles.FirstOrDefault()?.Endpoint;
                // For type 1, a non-null endpoint is kept only when it ends with
                // onvif/media_service or onvif/event_service; any other endpoint becomes ip:port.
                // A null endpoint stays null and counts as empty text for size.
                if (type == 1) // Onvif micstream
                    if (endpointString != null)
                        if (!endpointString.EndsWith("onvif/media_service"))
                        {
                            if (!endpointString.EndsWith("onvif/event_service"))
                                endpointString = portString;
                        }
                        else if (endpointString == null)
                            endpointString = portString;
                // For types 2, 3, 4 and 6, a non-null endpoint ending with onvif/device_service or
                // onvif/media_service is kept, and anything else becomes ip:port. On Windows a
                // device_service endpoint also sets WindowsDeviceServiceDetected on the shared
                // scan object.
                if (type == 2 || type == 3 || type == 4 || type == 6)
                    if (endpointString != null)
                        if (!endpointString.EndsWith("onvif/device_service"))
                        {
                            if (!endpointString.EndsWith("onvif/media_service"))
                                endpointString = portString;
                        }
                        else if (Statics.IsWindows)
                            nd.WindowsDeviceServiceDetected = true;
                // For type 99 only a device_service endpoint is kept; any other non-null endpoint
                // becomes ip:port and, on Windows, sets WindowsDeviceServiceDetected.
                if (type == 99)
                    if (endpointString != null)
                        if (!endpointString.EndsWith("onvif/device_service"))
                        {
                            endpointString = portString;
                            if (Statics.IsWindows)
                                nd.WindowsDeviceServiceDetected = true;
                        }

                var option = new StringBuilder();
                // Each matching profile yields one option valued "serverident,ip,port,token", with
                // the token URL-encoded. A comma inside the token becomes %2C and so cannot add a
                // field to the comma-joined value.
                foreach (var trackID in nd.profiles.Where(p => (p.Type.HasFlag((OnvifDeviceType)type))))
                {
                    // Without addendpoint the description ends with ip:port and the MAC; with it,
                    // the profile's own endpoint takes the place of ip:port.
                    if (addendpoint == false)
                    {
                        option.Append(OptionEncoder(Statics.ServerIdent + "," + nd.address?.IP + "," + nd.port + "," + System.Net.WebUtility.UrlEncode(trackID.ProfileToken), brandString + " : " + trackID.ProfileToken + " : " + trackID.ResWidth + "x" + trackID.ResHeight + " @ " + trackID.FPS + "fps", portString + " : " + macString, null));
                        continue;
                    }
                    option.Append(OptionEncoder(Statics.ServerIdent + "," + nd.address?.IP + "," + nd.port + "," + System.Net.WebUtility.UrlEncode(trackID.ProfileToken), brandString + " : " + trackID.ProfileToken + " : " + trackID.ResWidth + "x" + trackID.ResHeight + " @ " + trackID.FPS + "fps", trackID.Endpoint + " : " + macString, null));
                }
                var text = option.ToString();
                // The two size calls differ only in the endpoint, so calLength equals the endpoint
                // length: "H:80" gives 4 and a null endpoint gives 0. A device with no matching
                // profile still adds an entry whose option text is empty.
                var calLength = CalculateOptionSize(brandString, portString, endpointString ?? "") - CalculateOptionSize(brandString, portString, "");
                _op.Add(new OnvifOption
                {
                    option = text,
                    size = calLength
                });
            }
            return _op;
        }
        /// <summary>
        /// Lists this server's RTMP entries. Each value is the serialised URL, stream key and ID
        /// div, and each label is the ident. When none match, one option with the server name as
        /// value and the server ident as label is used instead. The reply JSON is Base64-encoded
        /// before encryption and reports ServerName as current.
        /// </summary>
        public static string GetAgentOptions()
        {
            var _ol = new StringBuilder();
            foreach (var trackID in Statics.RTMPServerList.Where(p => p.ident == Statics.ServerIdent))
            {
                _ol.Append(string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(trackID.URL + trackID.StreamKey + "<div class=\"m-1\">ID: " + trackID.ident + "</div>"), System.Text.Json.JsonSerializer.Serialize(trackID.ident)));
            }
            if (_ol.Length == 0) _ol.AppendLine(string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(Statics.ServerName), System.Text.Json.JsonSerializer.Serialize(Statics.ServerIdent)));
            return Json.passSub[false] + System.Net.WebUtility.UrlEncode(Encryption.EncryptMessage(Extensions.ToBase64($"{{\"html\": \"{System.Net.WebUtility.UrlEncode(_ol.ToString())}\", \"current\": \"{Statics.ServerName}\" }}")));
        }

        /// <summary>
        /// Distinct drops repeated device names, and each name serves as both value and label.
        /// current reports the server name, not a device.
        /// </summary>
        public static string GetMicrophoneOptions()
        {
            var _ol = new StringBuilder();
            foreach (var d in Statics.WaveInFactoryProducts.Distinct())
                _ol.Append(string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(d), System.Text.Json.JsonSerializer.Serialize(d)));

            return Json.passSub[false] + System.Net.WebUtility.UrlEncode(Encryption.EncryptMessage(Extensions.ToBase64($"{{\"html\": \"{System.Net.WebUtility.UrlEncode(_ol.ToString())}\", \"current\": \"{Statics.ServerName}\" }}")));
        }
        /// <summary>
        /// Uses the same list and fallback as GetAgentOptions. It differs in the div class, the
        /// missing Base64 step, and current, which is the streamer's rtmpAddress setting.
        /// </summary>
        public static string GetRTMPServers()
        {
            var _ol = new StringBuilder();
            foreach (var trackID in Statics.RTMPServerList.Where(p => p.ident == Statics.ServerIdent))
            {
                _ol.Append(string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(trackID.URL + trackID.StreamKey + "<div class=\"m-2\">ID: " + trackID.ident + "</div>"), System.Text.Json.JsonSerializer.Serialize(trackID.ident)));
            }
            if (_ol.Length == 0) _ol.AppendLine(string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(Statics.ServerName), System.Text.Json.JsonSerializer.Serialize(Statics.ServerIdent)));
            return Json.passSub[false] + System.Net.WebUtility.UrlEncode(Encryption.EncryptMessage($"{{\"html\": \"{System.Net.WebUtility.UrlEncode(_ol.ToString())}\", \"current\": \"{CameraStreamer.GetString("rtmpAddress")}\" }}"));
        }
        /// <summary>
        /// Lists camera names as both value and label, in Statics.Cameras order, with no deleted or
        /// invalid filter.
        /// </summary>
        public static string GetChannels()
        {
            var _ol = new StringBuilder();
            foreach (var _c in Statics.Cameras.Select(p => p.name))
            {
                _ol.Append(string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(_c), System.Text.Json.JsonSerializer.Serialize(_c)));
            }
            // The HTML is escaped by hand for the JSON string. Backslashes are doubled first, then
            // each quote and apostrophe gets one backslash, so value="A" becomes value=\"A\". In
            // the reverse order the backslashes just added for the quotes would be doubled too.
            return Json.passSub[false] + System.Net.WebUtility.UrlEncode(Encryption.EncryptMessage($"{{\"html\": \"{_ol.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("'", "\\'")}\" }}"));
        }

        /// <summary>
        /// Lists the layouts of the layout set whose ident matches. When none does, it falls back
        /// to the set bound to the first screen (eid equal to that screen's id, etid 0), which
        /// requires Statics.Screen.objectsScreen to hold at least one screen.
        /// </summary>
        public static string GetLayouts(string ident, string selected)
        {
            var _ol = new StringBuilder();
            var scrn = new ConfigurationData.objectsScreen();
            var current = Statics.Layouts.FirstOrDefault(p => p.ident == ident);
            if (current == null)
            {
                scrn = Statics.Screen.objectsScreen[0];
                current = Statics.Layouts.Where(p => p.eid == scrn.id && p.etid == 0).FirstOrDefault();
            }
            foreach (var l in current.Layouts)
            {
                _ol.Append(string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(l.name), System.Text.Json.JsonSerializer.Serialize(l.ident)));
            }

            // Only single quotes are escaped before the HTML is placed in the JSON string, and
            // there is no Base64 step.
            return Json.passSub[false] + System.Net.WebUtility.UrlEncode(Encryption.EncryptMessage($"{{\"html\": \"{_ol.Replace("'", "\\'")}\" }}"));
        }

        /// <summary>
        /// Returns an option list of the local AI entry and the known AI servers, with one marked
        /// SELECTED, plus the visible text of that option as current. The SELECTED marker goes into
        /// the {0} value slot of optionTemplate, and later steps find the selection by searching
        /// the HTML for that word.
        /// </summary>
        public static string GetServer(string id)
        {
            var ol = new StringBuilder();

            // Normalize empty → "-1" (local server)
            if (string.IsNullOrEmpty(id)) id = "-1";

            // Force local if AI services are disabled or host unreachable
            var noAI =
                (Statics.Conf.AI_service ?? 0) == 0 ||
                string.IsNullOrEmpty(Statics.Conf.AI_service_host) ||
                !Extensions.IsHostReachable(Statics.Conf.AI_service_host);

            // With AI disabled, no host set, or an unreachable host, any requested id is replaced
            // by -1, so Local is selected and reported as current.
            if (noAI) id = "-1";

            // Always include Local first
            var localSel = string.Equals(id, "-1", StringComparison.OrdinalIgnoreCase) ? "SELECTED" : "";
            // Local's label is the localized localai_option string, with "Local" as the fallback
            // text.
            ol.Append(string.Format(optionTemplate, localSel, LocRm.GetWebString("localai_option", Statics.Conf.Language, "Local")));

            // Iterate known servers
            int found = 0;
            foreach (var s in Statics.AIServerList)
            {
                // Entries that are null, or whose ident does not parse as an int, are skipped and
                // not counted. found counts every parsed entry, shown or not.
                if (s == null || !int.TryParse(s.ident, out var n)) continue;
                found++;

                var isChosen = string.Equals(id, n.ToString(), StringComparison.OrdinalIgnoreCase);

                // Reachable if same ident as "Local" (n == -1) or service on and host reachable
                var reachable =
                    n == -1 ||
                    ((s.enabled ?? 0) == 1 &&
                     !string.IsNullOrWhiteSpace(s.AI_service_host) &&
                     Extensions.IsHostReachable(s.AI_service_host));

                if (reachable || isChosen /* always include the currently selected one */)
                {
                    // A server gets the check mark only when it is enabled and reachable, so a
                    // chosen but unreachable server shows the cross. The ident -1 entry counts as
                    // reachable but still needs enabled 1 for the check mark. Name and location
                    // are HTML-encoded.
                    var flag = (s.enabled ?? 0) == 1 && reachable ? "&nbsp;✅ " : "✖️ ";
                    ol.Append(string.Format(
                        optionTemplate,
                        isChosen ? "SELECTED" : "",
                        flag + System.Net.WebUtility.HtmlEncode(s.name) + " (" + System.Net.WebUtility.HtmlEncode(s.location) + ")"
                    ));
                }
            }

            // If id didn’t match anything in the list, highlight Local instead
            var anySelected = ol.ToString().Contains("SELECTED", StringComparison.OrdinalIgnoreCase);
            string current;

            // No SELECTED anywhere means id matched neither -1 nor any listed server. The list is
            // rebuilt with Local selected, or with only the *No server* placeholder when no entry
            // parsed; current is Local in both cases.
            if (!anySelected)
            {
                // We *know* local exists because we always add it
                ol.Length = 0;
                ol.Append(string.Format(optionTemplate, "SELECTED", LocRm.GetWebString("localai_option", Statics.Conf.Language, "Local")));
                if (found == 0)
                {
                    // If we never found any servers, make it a clear placeholder
                    ol.Length = 0;
                    ol.Append(string.Format(optionTemplate, "SELECTED", "*No server*"));
                }
                current = LocRm.GetWebString("localai_option", Statics.Conf.Language, "Local");
            }
            else
            {
                // Extracts the text of the first SELECTED option. For "<option
                // value=SELECTED>Local</option>", s1 is "<option value=" with no '>', so e1 is -1
                // and current falls back to the localized Local. For a later server, e2 is the '>'
                // right after SELECTED and e3 the closing tag, so current becomes e.g. "✖️ Name
                // (Room)", flag included.
                var list = ol.ToString();
                var pos = list.IndexOf("SELECTED", StringComparison.OrdinalIgnoreCase);
                if (pos >= 0)
                {
                    var s1 = list.Substring(0, pos);
                    var s2 = list.Substring(pos);
                    var e1 = s1.IndexOf(">", StringComparison.OrdinalIgnoreCase);
                    var e2 = s2.IndexOf(">", StringComparison.OrdinalIgnoreCase);
                    var e3 = s2.IndexOf("</option>", StringComparison.OrdinalIgnoreCase);

                    if (e1 > -1 && e2 > -1 && e3 > -1)
                        current = s2.Substring(e2 + 1, e3 - (e2 + 1));
                    else
                        current = LocRm.GetWebString("localai_option", Statics.Conf.Language, "Local");
                }
                else
                    current = LocRm.GetWebString("localai_option", Statics.Conf.Language, "Local");
            }

            // ol and current are placed into the JSON text as they are, with no escaping and no
            // Base64 step before encryption.
            return Json.passSub[false] + System.Net.WebUtility.UrlEncode(
                Encryption.EncryptMessage($"{{\"html\": \"{ol}\", \"current\": \"{current}\" }}")
            );
        }


        /// <summary>
        /// Turns detector entries into camera options, with the name as value and the ident as
        /// label. Entries with trackedobjectexpiry of -2 or less are dropped, as are those with no
        /// camera, an invalid camera, or deleted set to anything but false. The raw HTML is
        /// returned without encryption.
        /// </summary>
        public static string GetCameraOptions(List<ConfigurationData.objectsCameraDetector> snapCams)
        {
            var _ol = new StringBuilder();
            foreach (var _c in snapCams.Where(p => p.trackedobjectexpiry > -2))
            {
                var cam = _c?.Camera;
                if (cam == null || cam.invalid == 1 || cam.deleted != false) continue;
                _ol.Append(string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(cam.name), System.Text.Json.JsonSerializer.Serialize(cam.ident)));
            }
            return _ol.ToString();
        }

        /// <summary>
        /// Builds the option HTML for an action editor. ofor picks the source list (1 and 2
        /// cameras, 3 microphones), and currentcam, unless null or -999, is left out of it.
        /// currentcam then chooses the output: above 0 with ofor 1 or 2 gives grouped lists, -999
        /// gives a comma list of idents from _ol2, and anything else goes to the selecttype switch.
        /// </summary>
        public static string GetObjectOptions(Nullable<int> currentcam, string selecttype, List<ConfigurationData.objectsActionsEntry> _ol2, int ofor, string poptions = "", bool useIdent = false)
        {
            var _ol = new StringBuilder();
            if (ofor == 1)
            {
                // A camera qualifies when it is not deleted and is either valid or has sourceindex
                // 5; the sourceindex test parses its ToString value through Extensions.ToInt.
                foreach (var opt in Statics.Cameras.Where(p => p.deleted == false && (p.invalid == 0 || Extensions.ToInt(p.settings.sourceindex.ToString()) == 5)
                && ((currentcam == null || currentcam == -999) || p.id != currentcam)))
                    _ol.Append(string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(opt.ID), System.Text.Json.JsonSerializer.Serialize(opt.name)));
            }
            else if (ofor == 2)
            {
                foreach (var opt in Statics.Cameras.Where(p => p.deleted == false && (p.invalid == 0 || Extensions.ToInt(p.settings.sourceindex.ToString()) == 5)
                && ((currentcam == null || currentcam == -999) || p.id != currentcam)))
                    _ol.Append(string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(opt.ID), System.Text.Json.JsonSerializer.Serialize(opt.name)));
            }
            else if (ofor == 3)
            {
                foreach (var opt in Statics.Microphones.Where(p => p.deleted == false && p.invalid == 0 && ((currentcam == null || currentcam == -999) || p.id != currentcam)))
                    _ol.Append(string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(opt.ID), System.Text.Json.JsonSerializer.Serialize(opt.name)));
            }

            var preopt = _ol.ToString();
            _ol.Clear();
            // A null currentcam makes currentcam > 0 false through the lifted comparison, so null
            // never reaches the grouped branches.
            if (currentcam > 0 && ofor == 1)
            {
                _ol.Append($"<optgroup label=\"{LocRm.GetString("ObjectManagement")}\">");
                _ol.Append(preopt);
                _ol.Append($"</optgroup>");
                _ol.Append($"<optgroup label=\"{LocRm.GetString("Audio")}\">");
                // The Audio group lists cameras whose settings.license is -1 with values "2,id"
                // and microphones with values "1,id", the same 2 and 1 pairing RefreshNdiStreaming
                // uses.
                foreach (var opt in Statics.Cameras.Where(p => p.deleted == false && p.invalid == 0 && p.settings.license == -1 && ((currentcam == null || currentcam == -999) || p.id != currentcam)))
                    _ol.Append(string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize("2," + opt.id.ToString()), System.Text.Json.JsonSerializer.Serialize(opt.name)));
                foreach (var opt in Statics.Microphones.Where(p => p.deleted == false && p.invalid == 0 && ((currentcam == null || currentcam == -999) || p.id != currentcam)))
                {
                    _ol.Append(string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize("1," + opt.id.ToString()), System.Text.Json.JsonSerializer.Serialize(opt.name)));
                }
                _ol.Append($"</optgroup>");
            }
            else if (currentcam > 0 && ofor == 2)
            {
                _ol.Append($"<optgroup label=\"{LocRm.GetString("ObjectManagement")}\">");
                _ol.Append(preopt);
                _ol.Append($"</optgroup>");
                _ol.Append($"<optgroup label=\"{LocRm.GetString("Audio")}\">");
                foreach (var opt in Statics.Cameras.Where(p => p.deleted == false && p.invalid == 0 && p.settings.license == -1 && ((currentcam == null || currentcam == -999) || p.id != currentcam)))
                    _ol.Append(string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize("2," + opt.id.ToString()), System.Text.Json.JsonSerializer.Serialize(opt.name)));
                foreach (var opt in Statics.Microphones.Where(p => p.deleted == false && p.invalid == 0 && ((currentcam == null || currentcam == -999) || p.id != currentcam)))
                    _ol.Append(string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize("1," + opt.id.ToString()), System.Text.Json.JsonSerializer.Serialize(opt.name)));
                _ol.Append($"</optgroup>");
            }
            else if (currentcam == -999)
            {
                // Only TR and TA entries contribute, each ident JSON-quoted and followed by a
                // comma. Idents a and b give "a","b" once the trailing comma is removed below;
                // with no entries the result stays empty.
                foreach (var _c in _ol2.Where(p => (p.type == "TR" || p.type == "TA")))
                    _ol.Append(System.Text.Json.JsonSerializer.Serialize(_c.ident) + ",");
                if (_ol.Length > 0)
                    _ol.Length--;
            }
            else
            {
                // Any selecttype other than the two preset cases returns the source list
                // unchanged; the listed action names and default behave the same.
                switch (selecttype)
                {
                    case "TakeImages_X_Files":
                    case "PostAction":
                    case "PreAction":
                    case "Action":
                    case "DeclareAlertLevel":
                    case "MQTT_Payload":
                    case "MQTT_Subscribe":
                        _ol.Append(preopt);
                        break;
                    case "hotkeygroup":
                        // With useIdent, preset values are "p_" plus the ident, led by the server
                        // as "p_"+ServerIdent. Without it, values are positional: the server is
                        // p_0 and server-wide presets (empty camident) follow as p_1, p_2 and so
                        // on, so the numbers shift when presets are added or removed.
                        if (useIdent)
                        {
                            _ol.Append(string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize("p_" + Statics.ServerIdent), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("Preset") + " " + Statics.ServerName)));
                            foreach (var preset in Statics.Presets.Where(p => p.camident == string.Empty))
                                _ol.Append(string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize("p_" + preset.ident), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("Preset") + " " + preset.name)));
                        }
                        else
                        {
                            _ol.Append(string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize("p_0"), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("Preset") + " " + Statics.ServerName)));
                            int x = 1;
                            foreach (var preset in Statics.Presets.Where(p => p.camident == string.Empty))
                                _ol.Append(string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize("p_" + x++), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("Preset") + " " + preset.name)));
                        }
                        break;
                    // Works like hotkeygroup but without the server entry, so positional numbering
                    // starts at p_1.
                    case "hotkey":
                        if (useIdent)
                        {
                            foreach (var preset in Statics.Presets.Where(p => p.camident == string.Empty))
                                _ol.Append(string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize("p_" + preset.ident), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("Preset") + " " + preset.name)));
                        }
                        else
                        {
                            int x = 1;
                            foreach (var preset in Statics.Presets.Where(p => p.camident == string.Empty))
                                _ol.Append(string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize("p_" + x++), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("Preset") + " " + preset.name)));
                        }
                        break;
                    default:
                        _ol.Append(preopt);
                        break;
                }
            }


            return _ol.ToString();
        }


        /// <summary>
        /// Lists non-deleted objects by id, valued by GetIdent() and labelled "id name". Cameras
        /// are built first but returned after the microphones.
        /// </summary>
        public static string GetObjectsSwitcher(string cur)
        {
            var ol = new StringBuilder();
            foreach (var cam in Statics.Cameras.Where(p => p.deleted == false).OrderBy(p => p.id))
                ol.Append(string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(cam.GetIdent()), System.Text.Json.JsonSerializer.Serialize($"{cam.id} {cam.name}")));

            var last = ol.ToString();
            ol = new StringBuilder();
            foreach (var m in Statics.Microphones.Where(p => p.deleted == false).OrderBy(p => p.id))
                ol.Append(string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(m.GetIdent()), System.Text.Json.JsonSerializer.Serialize($"{m.id} {m.name}")));

            return ol.ToString() + last;
        }

        /// <summary>
        /// Runs Sources.SourceTest on a temporary GenericWMObject for the given id and type, and
        /// returns {result} as Base64 JSON without encryption. The result text is inserted without
        /// JSON escaping.
        /// </summary>
        public static string TestStatic(Remote.WMObject objectType, int objectID)
        {
            return Extensions.ToBase64($"{{\"result\": \"{Sources.SourceTest(new GenericWMObject(objectID, (int)objectType).Source, 1, new StringBuilder())}\"}}");
        }
        /// <summary>
        /// Appends lifecycle action options for a camera or microphone to _ol and returns it; any
        /// other object type returns _ol unchanged. Each value is key.Replace(key, X), which yields
        /// X for any non-empty key; a null or empty key makes Replace throw. showAll adds the less
        /// common actions, and several entries are for cameras only.
        /// </summary>
        public static string GetLifecycleMethods(Remote.WMObject objectType, int objectID, string _ol, string key, bool showAll)
        {
            var ol = _ol;
            object obj = objectType switch
            {
                Remote.WMObject.Camera => Statics.GetCamera(objectID),
                Remote.WMObject.Microphone => Statics.GetMicrophone(objectID),
                _ => null
            };
            // obj is null when the type is neither Camera nor Microphone, or when the lookup
            // yields null; then nothing is appended.
            if (obj != null)
            {
                if (obj is ConfigurationData.objectsCamera cam)
                    if (cam.detector.detectorpoi != null)
                        if (cam.detector.detectorpoi.Count > 0)
                        {
                            var detectorpoi = cam.detector.detectorpoi.Where(p => p.deleted == false);
                            if (detectorpoi != null && detectorpoi.Any())
                            {
                                // Each non-deleted POI becomes poi_<name>, with spaces turned into
                                // underscores in the value. The label turns underscores back into
                                // spaces and adds X_not_overlapping when exclusionzonemask is 0 or
                                // 2.
                                foreach (var poi in detectorpoi)
                                    ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "poi_" + poi.name.Replace(" ", "_"))), System.Text.Json.JsonSerializer.Serialize($"PropertyOfInterest {poi.name.Replace("_", " ")}{(2 == poi.exclusionzonemask || 0 == poi.exclusionzonemask ? " " + LocRm.GetString("X_not_overlapping") : "")}"));
                            }
                        }

                ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "TakeImages_X_Files")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("TakeImages_X_Files")));
                if (objectType == Remote.WMObject.Camera)
                    ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, GetMaskType())), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("ExclusionMask")));
                if (objectType == Remote.WMObject.Camera)
                    ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "PTZ_ResetHome")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("GotoHomePosition")));
                if (objectType == Remote.WMObject.Camera)
                    ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "PTZ_CycleTours")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("StartCameraTour")));
                if (objectType == Remote.WMObject.Camera)
                    ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "PTZ_ResetHome")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("GotoHomePosition")));
                if (objectType == Remote.WMObject.Camera)
                    ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, $"CamPersistenceOff")), System.Text.Json.JsonSerializer.Serialize($"{LocRm.GetString("OnCheck")} {LocRm.GetString("Restart")} {LocRm.GetString("OfCameraPersistence")} 5s"));
                if (objectType == Remote.WMObject.Camera)
                    ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, $"CamPersistenceOn")), System.Text.Json.JsonSerializer.Serialize($"{LocRm.GetString("OnCheck")} {LocRm.GetString("Restart")} {LocRm.GetString("OfCameraPersistence")} 60s"));
                ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "AutoMaskEnable")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("EnableAutoMask")));
                ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "AutoMaskDisable")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("DisableAutoMask")));
                ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "AutoMaskPause")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("PauseAutoMask")));
                ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "AutoMaskClear")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("ResetAutoMask")));
                ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "AutomaticMaskLight")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("AutoMaskLightMask")));
                ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "AutomaticMaskModerate")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("AutoMaskModerateMask")));
                ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "AutomaticMaskHeavy")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("AutoMaskHeavyMask")));
                ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "AutoMaskLearning_clear")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("AutoMaskLearning_clear")));
                ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "AutoMaskLearning_initial")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("AutoMaskLearning_initial")));
                ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "AutoMaskLearning_learning")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("AutoMaskLearning_learning")));
                ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "AutoMaskLearning_detected")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("AutoMaskLearning_detected")));
                ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "AutoMaskLearning_testing")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("AutoMaskLearning_testing")));
                ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "VolumeAdjust_-50")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("VolumeAdjust_-50")));
                ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "VolumeAdjust_-20")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("VolumeAdjust_-20")));
                ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "VolumeAdjust_+20")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("VolumeAdjust_+20")));
                ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "VolumeAdjust_+50")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("VolumeAdjust_+50")));
                ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "Conversion_IMP")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("Conversion_IMP")));
                ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "Conversion_METRIC")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("Conversion_METRIC")));
                ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "DeclareAlertLevel")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("DeclareAlertLevel")));
                ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "PlayAudio")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("AudioPlay")));
                ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "mqtt-off")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("mqtt-off")));
                ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "MQTT_Payload")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("MQTT_Payload")));
                ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "MQTT_Subscribe")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("MQTT_Subscribe")));
                // The value embeds the current Statics.AudioGain, e.g. AUDIO_ADJ_STEP_2 for a gain
                // of 2, so the stored action carries the gain in effect when the list was built.
                ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, $"AUDIO_ADJ_STEP_{Statics.AudioGain}")), System.Text.Json.JsonSerializer.Serialize($"{LocRm.GetString("AUDIO_ADJ_STEP")} (+-0.1)"));
                // The four autofocus entries need both a camera and showAll.
                if (objectType == Remote.WMObject.Camera && showAll)
                    ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "PTZ_AutoFocusOn")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("PTZ_AutoFocusOn")));
                if (objectType == Remote.WMObject.Camera && showAll)
                    ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "PTZ_AutoFocusOff")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("PTZ_AutoFocusOff")));
                if (objectType == Remote.WMObject.Camera && showAll)
                    ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "PTZ_AutoFocusOnOff")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("PTZ_AutoFocusOnOff")));
                if (objectType == Remote.WMObject.Camera && showAll)
                    ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "PTZ_AutoFocus")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("PTZ_AutoFocus")));
                ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "camrec-off")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("camrec-off")));
                if (showAll)
                    ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "camrec-on")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("camrec-on")));
                if (showAll)
                    ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "SnapShot")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("SnapShot")));
                ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "micrec-off")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("micrec-off")));
                if (showAll)
                    ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "micrec-on")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("micrec-on")));
                if (objectType == Remote.WMObject.Camera)
                    ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "IrCutFilterOn")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("IrCutFilterOn")));
                if (objectType == Remote.WMObject.Camera)
                    ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "IrCutFilterOff")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("IrCutFilterOff")));
                ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "PTZ_RestartCamera")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("PTZ_RestartCamera")));
                ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "PTZ_HardReset")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("PTZ_HardReset")));
                if (objectType == Remote.WMObject.Camera)
                    ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "PTZ_ReInitCamera")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("PTZ_ReInitCamera")));
                if (showAll)
                    ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "PTZ_ToggleMask")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("PTZ_ToggleMask")));
                if (showAll)
                    ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "StartAnalytics")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("StartAnalytics")));
                if (showAll)
                    ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "Prediction_Record")), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("Prediction_Record")));
                if (showAll)
                    ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "AudioActivation_0")), System.Text.Json.JsonSerializer.Serialize($"{LocRm.GetString("AudioActivation_0")} | {LocRm.GetString("AudioDetection")}"));
                if (showAll)
                    ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "AudioActivation_1")), System.Text.Json.JsonSerializer.Serialize($"{LocRm.GetString("AudioActivation_1")} | {LocRm.GetString("AudioDetection")}"));
                if (showAll)
                    ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "Reset_Virtual_Input")), System.Text.Json.JsonSerializer.Serialize($"{LocRm.GetString("Reset_Virtual_Input")}"));
                if (showAll)
                    ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "Send_Virtual_Input")), System.Text.Json.JsonSerializer.Serialize($"{LocRm.GetString("Send_Virtual_Input")}"));
                if (showAll)
                    ol += string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key.Replace(key, "RESET_INACTION_TIMER")), System.Text.Json.JsonSerializer.Serialize($"{LocRm.GetString("RESET_INACTION_TIMER")}"));
            }
            return ol;
        }
        /// <summary>
        /// Lists valid, non-deleted cameras or microphones, labelled by name. Each value is the
        /// localized type word plus the id, or plus the ident when useIdent is set. Any other type
        /// returns an empty string.
        /// </summary>
        public static string GetObjectsForType(int objectTypeID, bool useIdent)
        {
            var ol = new StringBuilder();
            switch ((OTID)objectTypeID)
            {
                case OTID.Camera:
                    foreach (var cam in from c in Statics.Cameras.Where(p => p.deleted == false && p.invalid == 0) select c)
                        if (!useIdent)
                            ol.Append(string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("Camera") + " " + cam.id.ToString()), System.Text.Json.JsonSerializer.Serialize(cam.name)));
                        else
                            ol.Append(string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("Camera") + " " + cam.ident), System.Text.Json.JsonSerializer.Serialize(cam.name)));
                    break;
                case OTID.Microphone:
                    foreach (var mic in from m in Statics.Microphones.Where(p => p.deleted == false && p.invalid == 0) select m)
                        if (!useIdent)
                            ol.Append(string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("Microphone") + " " + mic.id.ToString()), System.Text.Json.JsonSerializer.Serialize(mic.name)));
                        else
                            ol.Append(string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("Microphone") + " " + mic.ident), System.Text.Json.JsonSerializer.Serialize(mic.name)));
                    break;
            }
            return ol.ToString();
        }
        /// <summary>
        /// Returns the five fixed schedule trigger types, each valued by its key and labelled by
        /// its localized text.
        /// </summary>
        public static string GetSchedTypes()
        {
            var ol = new StringBuilder();
            ol.Append(string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize("AlertBegin"), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("AlertBegin"))));
            ol.Append(string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize("AlertMiddle"), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("AlertMiddle"))));
            ol.Append(string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize("AlertEnd"), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("AlertEnd"))));
            ol.Append(string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize("Interval"), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("Interval"))));
            ol.Append(string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize("Weekly"), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("Weekly"))));
            return ol.ToString();
        }

        /// <summary>
        /// Lists valid, non-deleted camera or microphone names, then the server name as a final
        /// entry, with each value equal to its label. Any other type gives an empty html field
        /// inside the encrypted reply.
        /// </summary>
        public static string GetObjectList(Remote.WMObject objectType)
        {
            var ol = new StringBuilder();
            switch (objectType)
            {
                case Remote.WMObject.Camera:
                    {
                        var _ol = new List<string>();
                        foreach (var cam in from c in Statics.Cameras.Where(p => p.deleted == false && p.invalid == 0) select c)
                            _ol.Add(cam.name);
                        _ol.Add(Statics.ServerName);
                        foreach (var key in _ol)
                            ol.Append(string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key), System.Text.Json.JsonSerializer.Serialize(key)));
                    }
                    break;
                case Remote.WMObject.Microphone:
                    {
                        var _ol = new List<string>();
                        foreach (var mic in from m in Statics.Microphones.Where(p => p.deleted == false && p.invalid == 0) select m)
                            _ol.Add(mic.name);
                        _ol.Add(Statics.ServerName);
                        foreach (var key in _ol)
                            ol.Append(string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(key), System.Text.Json.JsonSerializer.Serialize(key)));
                    }
                    break;
            }
            // Single quotes are escaped, and the HTML goes into the JSON without Base64.
            return Json.passSub[false] + System.Net.WebUtility.UrlEncode(Encryption.EncryptMessage($"{{\"html\": \"{ol.Replace("'", "\\'")}\" }}"));
        }
        /// <summary>
        /// Only the local server ident gets preset options: the server entry first, then
        /// server-wide presets with an empty camident. Any other ident returns an empty html field.
        /// </summary>
        public static string GetPresetOptions(string ident)
        {
            var ol = new StringBuilder();
            if (ident == Statics.ServerIdent)
            { 
                ol.Append(string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize("p_" + Statics.ServerIdent), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("Preset") + " "+ Statics.ServerName)));
                foreach (var preset in Statics.Presets.Where(p => p.camident == string.Empty))
                    ol.Append(string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize("p_" + preset.ident), System.Text.Json.JsonSerializer.Serialize(LocRm.GetString("Preset") + " " + preset.name)));
            }
            return Json.passSub[false] + System.Net.WebUtility.UrlEncode(Encryption.EncryptMessage(Extensions.ToBase64($"{{\"html\": \"{ol}\" }}")));
        }
        /// <summary>
        /// Lists the zone maps of one camera, valued by zone id. An unknown camera id returns a
        /// bare empty string, while a non-camera type returns an encrypted reply with empty html.
        /// </summary>
        public static string GetZoneNames(Remote.WMObject objectType, int objectID)
        {
            var ol = new StringBuilder();
            switch (objectType)
            {
                case Remote.WMObject.Camera:
                    {
                        var cam = Statics.Cameras.FirstOrDefault(p => p.id == objectID);
                        if (cam != null)
                        {
                            foreach (var ddi in cam.detector.zonemaps)
                                ol.Append(string.Format(optionTemplate, System.Text.Json.JsonSerializer.Serialize(ddi.id.ToString()), System.Text.Json.JsonSerializer.Serialize(ddi.name)));
                            // break leaves the switch so the filled list is wrapped below.
                            break;
                        }
                        return "";
                    }
            }
            return Json.passSub[false] + System.Net.WebUtility.UrlEncode(Encryption.EncryptMessage(Extensions.ToBase64($"{{\"html\": \"{ol}\" }}")));
        }

        /// <summary>
        /// Each location becomes a long option whose payload is a small JSON object with latitude
        /// and longitude; the name appears unescaped in all three text slots.
        /// </summary>
        public static string GetLocations()
        {
            var ol = new List<string>();
            foreach (var loc in Statics.Locations.location)
            {
                var nm = $"{loc.name}";
                var option = OptionEncoderLong(nm, $"{nm}", nm, $"{{\"latitude\": {loc.latitude}, \"longitude\": {loc.longitude}}}");
                ol.Add(option);
            }

            var html = string.Join("\r\n", ol);
            return Json.passSub[false] + System.Net.WebUtility.UrlEncode(Encryption.EncryptMessage(Extensions.ToBase64($"{{\"html\": \"{html}\" }}")));
        }
        /// <summary>
        /// Lists hardware monitors with their width and height as payload. On non-Windows hosts it
        /// also adds a fixed X11 Display entry of 1920x1080.
        /// </summary>
        public static string GetMonitorInfo()
        {
            var ol = new List<string>();
            var monitors = MonitorDevice.GetHardwrareMonitors("CoreDVR");
            foreach (var mon in monitors)
            {
                // UrlEncode writes spaces as '+'; replacing them gives the %20 form, so "Left
                // Screen" becomes "Left%20Screen".
                var monName = System.Net.WebUtility.UrlEncode(mon.Name).Replace("+", "%20");
                var option = OptionEncoderLong(monName, $"{monName}", monName, $"{{\"width\": {mon.Width}, \"height\": {mon.Height}}}");
                ol.Add(option);
            }

            if (!Statics.IsWindows)
            {
                var x11Option = OptionEncoderLong("X11 Display", "X11 Display", "X11 Display", "{\"width\": 1920, \"height\": 1080}");
                ol.Add(x11Option);
            }

            var html = string.Join("\r\n", ol);
            return Json.passSub[false] + System.Net.WebUtility.UrlEncode(Encryption.EncryptMessage(Extensions.ToBase64($"{{\"html\": \"{html}\" }}")));
        }

        /// <summary>
        /// Lists transcoder device names, skipping null or empty ones, with each name filling every
        /// slot.
        /// </summary>
        public static string GetVideoDevices()
        {
            var ol = new List<string>();
            foreach (var nm in FFInterop.MediaTranscoder.GetDeviceNames().Where(p => !string.IsNullOrEmpty(p)))
            {
                var option = OptionEncoderLong(nm, $"{nm}", nm, nm);
                ol.Add(option);
            }
            var html = string.Join("\r\n", ol);
            return Json.passSub[false] + System.Net.WebUtility.UrlEncode(Encryption.EncryptMessage(Extensions.ToBase64($"{{\"html\": \"{html}\" }}")));
        }
        /// <summary>
        /// Lists location names matching q, compared case-insensitively after trimming, so q " Ga "
        /// becomes "ga". With includeCollection 1, an Uncategorized entry may lead and every match
        /// is listed; otherwise at most limit matches are emitted.
        /// </summary>
        public static string GetLocationNames(int includeCollection, string q = null, int limit = 100)
        {
            var ol = new List<string>();
            var term = (q ?? "").Trim().ToLowerInvariant();
            if (includeCollection == 1)
            {
                // Uncategorized is added when the term is empty or occurs in either the localized
                // word or the English "uncategorized".
                if (term == "" || LocRm.GetWebString("Uncategorized", Statics.Conf.Language).ToLowerInvariant().Contains(term)
                               || "uncategorized".Contains(term))
                    ol.Add(OptionEncoderLong(LocRm.GetWebString("Uncategorized", Statics.Conf.Language), "Uncategorized", "Uncategorized", "Uncategorized"));
                foreach (var loc in Statics.Locations.location.ToList())
                {
                    if (term != "" && !loc.name.ToLowerInvariant().Contains(term)) continue;
                    ol.Add(OptionEncoderLong(loc.name, $"{loc.name}", loc.name, loc.name));
                }
            }

            // limit applies only on this path. With limit 2 and five matches, two options are
            // emitted; a limit of 0 or less emits none, because the break runs before the first
            // add.
            int emitted = 0;
            if (includeCollection != 1)
            foreach (var loc in Statics.Locations.location.ToList())
            {
                if (term != "" && !loc.name.ToLowerInvariant().Contains(term)) continue;
                if (emitted >= limit) break;
                ol.Add(OptionEncoderLong(loc.name, $"{loc.name}", loc.name, loc.name));
                emitted++;
            }
            var html = string.Join("\r\n", ol);
            return Json.passSub[false] + System.Net.WebUtility.UrlEncode(Encryption.EncryptMessage(Extensions.ToBase64($"{{\"html\": \"{html}\" }}")));
        }

        /// <summary>
        /// Search analytics data source rows
        /// </summary>
        private static string GetAnalyticsDatasources(int kind, string qstr, int limit = 10)
        {
            // Fetches rows from the analytics store and maps null camera idents and keys to empty
            // strings. Rows are ordered by camera ident, then kind, then key, with the text keys
            // compared ignoring case. Take(limit) caps the list again after sorting, so at most
            // limit rows appear even if the store returns more. Returns raw option HTML for
            // callers to wrap.
            var ol = new StringBuilder();
            var rows = AlmeLio.Analytics.AnalyticsEnums.GetAnalyticsDatasources(Statics.Conf.ServerGuid, kind, qstr, limit)
                .Select(s => (camIdent: s.CameraIdent ?? "", kind: s.Kind, key: s.SourceKey ?? ""))
                .OrderBy(x => x.camIdent, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.kind)
                .ThenBy(x => x.key, StringComparer.OrdinalIgnoreCase)
                .Take(limit);
            // The option value is "cam:kind:key", and the payload comes from FormatDatasourceJson.
            foreach (var r in rows)
                ol.Append(OptionEncoderLong(r.camIdent, $"{r.camIdent}:{r.kind}:{r.key}", r.camIdent, FormatDatasourceJson(r.camIdent, r.kind, r.key)));
            return ol.ToString();
        }

        /// <summary>
        /// Expects a URL-encoded JSON object with ident and q properties; GetProperty throws
        /// KeyNotFoundException if either is missing. Lists the camera's analytics sources of kind
        /// 0 whose stored type value is an AnalyticsDetectedObject carrying the ImageObject flag.
        /// </summary>
        public static string FilterAnalyticsDatasources(string oq)
        {
            oq = System.Web.HttpUtility.UrlDecode(oq);
            var camIdent = System.Text.Json.JsonDocument.Parse(oq).RootElement.GetProperty("ident").ToString();
            var qstr = System.Text.Json.JsonDocument.Parse(oq).RootElement.GetProperty("q").ToString() ?? "";
            var ol = new StringBuilder();
            var sources = AlmeLio.Analytics.AnalyticsEnums.GetAnalyticsDatasources(Statics.Conf.ServerGuid, camIdent, qstr, 0);
            var detectors = sources.Where(p => p.Kind == 0).Select(p => {
                    // A source whose type lookup is not an AnalyticsDetectedObject maps to null
                    // and is removed by the Where that follows.
                    if (AlmeLio.Analytics.AnalyticsEnums.GetAnalyticsSourceValue(Statics.Conf.ServerGuid, p.Number , AlmeLio.Analytics.AnalyticsSources.type) is not AlmeLio.Analytics.AnalyticsPackets.AnalyticsDetectedObject packet)
                        return null;
                        
                    return new { p.CameraIdent, p.CameraName, p.Kind, p.Number, packetType = packet.type };
                    }).Where(p => p != null && p.packetType.HasFlag(AlmeLio.DetectedObjectType.ImageObject)).ToList();

            // Build options
            int startIndex = 0;
            // Each remaining detector yields one option valued "ident:camera name", with its
            // number as the datasource key.
            for (int i = startIndex; i < detectors.Count; i++)
            {
                var r = detectors[i];
                ol.Append(OptionEncoderLong(
                    r.CameraIdent,
                    $"{r.CameraIdent}:{r.CameraName}",
                    r.CameraIdent,
                    FormatDatasourceJson(r.CameraIdent, r.Kind, r.Number.ToString())
                ));
            }
            return Json.passSub[false] + System.Net.WebUtility.UrlEncode(
                Encryption.EncryptMessage(Extensions.ToBase64($"{{\"html\": \"{ol}\" }}"))
            );
        }

        /// <summary>
        /// Lists CoreAI-format models from Statics.AIModelList, keeping the first model per name
        /// and leaving out the default CoreAI ident. Each option carries the model's serialised
        /// config in a config attribute, HTML-encoded and then encrypted.
        /// </summary>
        public static string GetAnalyticsModels()
        {
            var gpu_Cards = "AI.END.GPU_CARDS";
            var useGPU = Statics.Conf.AI_service == 1 && (Statics.Conf.HardwareAccelerationGPU ?? 0) == 1;

            var ol = new StringBuilder();
            foreach (var aiModel in Statics.AIModelList.DistinctBy(p => p.name).Where(p => p.format == "CoreAI" && p.ident != ConfigurationData.AIDefaults.DefaultIdentCoreAI))
            {
                var isDefault = aiModel.ident == ConfigurationData.AIDefaults.DefaultIdentCoreAI;
                // Missing parameters are replaced with an empty dictionary on the shared model
                // object, so the change stays in AIModelList.
                if (aiModel.parameters == null) aiModel.parameters = new();
                var defaultIdent = isDefault ? "nopasteboard" : aiModel.ident;
                var nameText = $"{aiModel.ident} : vtrem {AlmeLio.Analytics.Sources.GetAnalysisVersion()} : {aiModel.name}";
                // When both GPU acceleration and the AI service are on, an AI.END.GPU_CARDS key
                // with a null value is added to the shared parameters. The ContainsKey test stops
                // repeated calls from adding the same key twice, which would throw.
                if (useGPU)
                    if (!aiModel.parameters.ContainsKey(gpu_Cards))
                        aiModel.parameters.Add(gpu_Cards, null);
                var modelConfig = System.Text.Json.JsonSerializer.Serialize(aiModel, Json.Options);
                // The JSON is HTML-encoded before encryption, so the decrypted text arrives with
                // &quot; and similar entities in place of quotes.
                modelConfig = System.Web.HttpUtility.HtmlEncode(modelConfig);
                modelConfig = Encryption.EncryptMessage(modelConfig);
                // deleted prints False when the model's flag is null, and cardHtml is always the
                // literal loading.
                ol.Append($"<option value=\"{aiModel.ident}\" deleted=\"{aiModel.deleted ?? false}\" config=\"{modelConfig}\" cardHtml=\"loading\" defaultIdent=\"{defaultIdent}\">{nameText}</option>");
            }
            return Json.passSub[false] + System.Net.WebUtility.UrlEncode(Encryption.EncryptMessage(Extensions.ToBase64($"{{\"html\": \"{ol}\" }}")));
        }

        /// <summary>
        /// Lists non-deleted cameras sorted by name ignoring case, valued by GetIdent() and
        /// labelled by name.
        /// </summary>
        public static string GetCamerasForDatasourceFilter()
        {
            var ol = new StringBuilder();
            foreach (var cam in Statics.Cameras.Where(p => p.deleted == false).OrderBy(p => p.name, StringComparer.OrdinalIgnoreCase))
                ol.Append(string.Format(
                    optionTemplate,
                    System.Text.Json.JsonSerializer.Serialize(cam.GetIdent()),
                    System.Text.Json.JsonSerializer.Serialize(cam.name)
                ));

            return Json.passSub[false] + System.Net.WebUtility.UrlEncode(Encryption.EncryptMessage(
                Extensions.ToBase64($"{{\"html\": \"{ol}\"}}")
            ));
        }

        /// <summary>
        /// Gathers datasource options from up to three places. Detector POIs come in for source 0
        /// or -1, SourceTest-capable cameras and microphones for source 0 or 1, and stored
        /// analytics rows for every source, which is passed on as their kind. A poiType of -1 keeps
        /// all POI types.
        /// </summary>
        public static string GetAnalyticsDatasourcesForOC(int source, int poiType, string qstr, int limit = 10)
        {
            var ol = new StringBuilder();

            // Collect detector sources
            if (source == 0 || source == -1)
            foreach (var cam in Statics.Cameras)
                {
                    // This section walks all of Statics.Cameras, deleted ones included; cameras
                    // without a POI list are skipped.
                    if (cam.detector.detectorpoi == null)
                        continue;
                    foreach (var p in cam.detector.detectorpoi.Where(x => x.deleted == false))
                    {
                        if (poiType != -1)
                            if ((int)p.type != poiType)
                                continue;

                        // A whitespace-only query passes the first test but fails the second, so "
                        // " filters nothing. Any other query is trimmed and matched as a
                        // case-insensitive substring of the name.
                        if (!string.IsNullOrEmpty(qstr))
                            if (!string.IsNullOrWhiteSpace(qstr) && !p.name.Contains(qstr.Trim(), StringComparison.OrdinalIgnoreCase))
                                continue;

                        // POI options use kind 0xFE and a payload of "pid,type,name", and carry
                        // the POI's icon and color.
                        ol.Append(OptionEncoderLongWithIcon(
                            p.name,
                            p.name + ":" + p.pid.ToString(),
                            cam.name,
                            FormatDatasourceJson(cam.GetIdent(), 0xFE, $"{p.pid},{(int)p.type},{p.name}"),
                            p.icon,
                            p.color
                        ));
                    }
                }

            // Collect SourceTest sources
            if (source == 0 || source == 1)
                foreach (var sourceObj in from objtype in AlmeLio.Remote.ConfValues where objtype.Value.HasFlag(AlmeLio.Remote.WMSources.SourceTest) select objtype.Key)
                {
                    // ConfValues decides which object types take part; only Camera and Microphone
                    // produce rows, and other keys add nothing.
                    switch (sourceObj)
                    {
                        case Remote.WMObject.Camera:
                            foreach (var cam in Statics.Cameras.Where(p => p.deleted == false).OrderBy(c => c.name, StringComparer.OrdinalIgnoreCase))
                            {
                                if (!string.IsNullOrEmpty(qstr))
                                    if (!string.IsNullOrWhiteSpace(qstr) && !cam.name.Contains(qstr.Trim(), StringComparison.OrdinalIgnoreCase))
                                        continue;
                                // SourceTest rows use kind 0xFD with the object id as key, listing
                                // non-deleted objects sorted by name.
                                ol.Append(OptionEncoderLong(
                                 cam.name,
                                 cam.name + ":" + cam.id.ToString(),
                                 cam.name,
                                 FormatDatasourceJson(cam.GetIdent(), 0xFD, $"{cam.id}")
                                ));
                            }
                            break;
                        case Remote.WMObject.Microphone:
                            foreach (var cam in Statics.Microphones.Where(p => p.deleted == false).OrderBy(c => c.name, StringComparer.OrdinalIgnoreCase))
                            {
                                if (!string.IsNullOrEmpty(qstr))
                                    if (!string.IsNullOrWhiteSpace(qstr) && !cam.name.Contains(qstr.Trim(), StringComparison.OrdinalIgnoreCase))
                                        continue;
                                ol.Append(OptionEncoderLong(
                                 cam.name,
                                 cam.name + ":" + cam.id.ToString(),
                                 cam.name,
                                 FormatDatasourceJson(cam.GetIdent(), 0xFD, $"{cam.id}")
                                ));
                            }
                            break;
                    }
                }

            // Query and append analytics datasources
            ol.Append(GetAnalyticsDatasources(source, qstr, limit));

            // All three sections share one builder, so the reply lists POIs first, then SourceTest
            // objects, then analytics rows.
            return Json.passSub[false] + System.Net.WebUtility.UrlEncode(
                Encryption.EncryptMessage(Extensions.ToBase64($"{{\"html\": \"{ol}\"}}"))
            );
        }

        /// <summary>
        /// Collects the same POI and SourceTest options as GetAnalyticsDatasourcesForOC, but
        /// without a POI type filter and without stored analytics rows.
        /// </summary>
        public static string GetDatasourcesForType(int source, string qstr)
        {
            var ol = new StringBuilder();

            // Collect detector sources
            if (source == 0 || source == -1)
                foreach (var cam in Statics.Cameras)
                {
                    if (cam.detector.detectorpoi == null)
                        continue;
                    foreach (var p in cam.detector.detectorpoi.Where(x => x.deleted == false))
                    {
                        if (!string.IsNullOrEmpty(qstr))
                            if (!string.IsNullOrWhiteSpace(qstr) && !p.name.Contains(qstr.Trim(), StringComparison.OrdinalIgnoreCase))
                                continue;

                        ol.Append(OptionEncoderLongWithIcon(
                            p.name,
                            p.name + ":" + p.pid.ToString(),
                            cam.name,
                            FormatDatasourceJson(cam.GetIdent(), 0xFE, $"{p.pid},{(int)p.type},{p.name}"),
                            p.icon,
                            p.color
                        ));
                    }
                }

            // Collect SourceTest sources
            if (source == 0 || source == 1)
                foreach (var sourceObj in from objtype in AlmeLio.Remote.ConfValues where objtype.Value.HasFlag(AlmeLio.Remote.WMSources.SourceTest) select objtype.Key)
                {
                    switch (sourceObj)
                    {
                        case Remote.WMObject.Camera:
                            foreach (var cam in Statics.Cameras.Where(p => p.deleted == false).OrderBy(c => c.name, StringComparer.OrdinalIgnoreCase))
                            {
                                if (!string.IsNullOrEmpty(qstr))
                                    if (!string.IsNullOrWhiteSpace(qstr) && !cam.name.Contains(qstr.Trim(), StringComparison.OrdinalIgnoreCase))
                                        continue;
                                ol.Append(OptionEncoderLong(
                                 cam.name,
                                 cam.name + ":" + cam.id.ToString(),
                                 cam.name,
                                 FormatDatasourceJson(cam.GetIdent(), 0xFD, $"{cam.id}")
                                ));
                            }
                            break;
                        case Remote.WMObject.Microphone:
                            foreach (var cam in Statics.Microphones.Where(p => p.deleted == false).OrderBy(c => c.name, StringComparer.OrdinalIgnoreCase))
                            {
                                if (!string.IsNullOrEmpty(qstr))
                                    if (!string.IsNullOrWhiteSpace(qstr) && !cam.name.Contains(qstr.Trim(), StringComparison.OrdinalIgnoreCase))
                                        continue;
                                ol.Append(OptionEncoderLong(
                                 cam.name,
                                 cam.name + ":" + cam.id.ToString(),
                                 cam.name,
                                 FormatDatasourceJson(cam.GetIdent(), 0xFD, $"{cam.id}")
                                ));
                            }
                            break;
                    }
                }
            return Json.passSub[false] + System.Net.WebUtility.UrlEncode(
                Encryption.EncryptMessage(Extensions.ToBase64($"{{\"html\": \"{ol}\"}}"))
            );
        }

        public static string GetDatasourcesForCam(string cam, string qstr)
        {
            var ol = new StringBuilder();
            // Collect detector sources
            foreach (var c in Statics.Cameras.Where(p => p.GetIdent() == cam))
            {
                // Only cameras whose GetIdent() equals cam are scanned. Their non-deleted POIs are
                // listed sorted by name and filtered by qstr as in the other datasource methods.
                if (c.detector.detectorpoi == null)
                    continue;
                foreach (var p in c.detector.detectorpoi.Where(x => x.deleted == false).OrderBy(x => x.name, StringComparer.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrEmpty(qstr))
                        if (!string.IsNullOrWhiteSpace(qstr) && !p.name.Contains(qstr.Trim(), StringComparison.OrdinalIgnoreCase))
                            continue;

                    ol.Append(OptionEncoderLongWithIcon(
                        p.name,
                        p.name + ":" + p.pid.ToString(),
                        c.name,
                        FormatDatasourceJson(c.GetIdent(), 0xFE, $"{p.pid},{(int)p.type},{p.name}"),
                        p.icon,
                        p.color
                    ));
                }
            }
            return Json.passSub[false] + System.Net.WebUtility.UrlEncode(
                Encryption.EncryptMessage(Extensions.ToBase64($"{{\"html\": \"{ol}\"}}"))
            );
        }


        /// <summary>
        /// Lists remote servers from the RTMP list, ordered by RemoteName; DistinctBy keeps the
        /// first entry per ident in that order. Labels show the name and host, and the value is the
        /// ident.
        /// </summary>
        public static string GetServerList()
        {
            var ol = new List<string>();
            foreach (var nm in Statics.RTMPServerList.Where(p => p.ident != Statics.ServerIdent)
                .OrderBy(p => p.RemoteName)
                .DistinctBy(p => p.ident))
            {
                var option = OptionEncoderLong(nm.name + $" ({nm.host ?? ""})", $"{nm.ident}", nm.name + $" ({nm.host ?? ""})", nm.ident);
                ol.Add(option);
            }
            var html = string.Join("\r\n", ol);
            return Json.passSub[false] + System.Net.WebUtility.UrlEncode(Encryption.EncryptMessage(Extensions.ToBase64($"{{\"html\": \"{html}\" }}")));
        }

        /// <summary>
        /// A null filter gives an empty list; otherwise all layouts of every layout set with that
        /// ident are listed.
        /// </summary>
        public static string GetLayoutList(string filter)
        {
            var ol = new List<string>();
            if (filter != null)
                foreach (var nm in Statics.Layouts.Where(p => p.ident == filter).SelectMany(p => p.Layouts))
                {
                    var option = OptionEncoderLong(nm.name + $" ({nm.ident ?? ""})", $"{nm.ident}", nm.name + $" ({nm.ident ?? ""})", nm.ident);
                    ol.Add(option);
                }
            var html = string.Join("\r\n", ol);
            return Json.passSub[false] + System.Net.WebUtility.UrlEncode(Encryption.EncryptMessage(Extensions.ToBase64($"{{\"html\": \"{html}\" }}")));
        }

        /// <summary>
        /// Each known MQTT topic serves as value, label and payload at once.
        /// </summary>
        public static string GetMQTTTopics()
        {
            var ol = new List<string>();
            foreach (var nm in Statics.MQTTTopicList)
            {
                var option = OptionEncoderLong(nm, $"{nm}", nm, nm);
                ol.Add(option);
            }
            var html = string.Join("\r\n", ol);
            return Json.passSub[false] + System.Net.WebUtility.UrlEncode(Encryption.EncryptMessage(Extensions.ToBase64($"{{\"html\": \"{html}\" }}")));
        }

        /// <summary>
        /// Serves a file to the HTTP client. A path equal to an add-on DLL or export file written
        /// within the last Settings_StorageMaxAge days goes to WebServer.ServeFile. Any other path
        /// must lie inside Statics.RealPath or gets a 404. Every path returns an empty string, and
        /// the response is dealt with here.
        /// </summary>
        public static string ServerStreamFile(System.Net.HttpListenerContext context, string file)
        {
            // With Settings_StorageMaxAge at 30, only files last written in the past 30 days
            // qualify; older files are not matched and fall through to the folder check.
            var agentFiles = Directory.GetFiles($@"{Statics.RealPath}/Add-ons", "*.dll").Where(
                    p => new FileInfo(p).LastWriteTime > DateTime.Now.AddDays(-Statics.Conf.Settings_StorageMaxAge)).ToList();
            agentFiles.AddRange(Directory.GetFiles($@"{Statics.RealPath}/Exports", "*").Where(
                    p => new FileInfo(p).LastWriteTime > DateTime.Now.AddDays(-Statics.Conf.Settings_StorageMaxAge)));
            // The match is an exact string comparison against the full paths returned by
            // Directory.GetFiles.
            foreach (var agentFile in agentFiles)
                if (file == agentFile)
                {
                    WebServer.ServeFile(agentFile!, context!);
                    return "";
                }
            // This check runs only after the add-on and export match, so those listed files are
            // served without it.
            if (!IsWithinFolder(file, Statics.RealPath))
            {
                context!.Response.StatusCode = 404;
                context.Response.Close();
                return "";
            }
            string normalizedPath = "";
            int status = 200;
            string contentType = "";
            // OpenFile gets the path with "?bdn" removed and fills normalizedPath, status and
            // contentType; fileSize and the stream come from OpenFileRead on the original path.
            var fHandle = WebServer.OpenFile(file.Replace("?bdn", ""), ref normalizedPath, ref status, ref contentType);
            long fileSize = Extensions.OpenFileRead(file, out var fileStream);
            string fileName = Path.GetFileName(normalizedPath);

            // A normalized path of exactly LICENSE gets a Third-Party-Notices disposition and the
            // response is closed with no body. Every other file is streamed as an attachment named
            // after its normalized path.
            if (normalizedPath != "LICENSE")
            {
                context!.Response.ContentLength64 = fileSize;
                context.Response.Headers["Content-Disposition"] = "attachment; filename=" + fileName;

                fileStream!.CopyTo(context.Response.OutputStream);

                fileStream.Close();
                fileStream.Dispose();
            }
            else
            {
                context!.Response.ContentLength64 = -1;
                context.Response.Headers["Content-Disposition"] = "attachment; filename=Third-Party-Notices";
                context.Response.Close();
            }

            return "";
        }

        /// <summary>
        /// Reads user and password from a JSON query and checks them through NetworkConnect against
        /// the server GUID and the offline user list, which is empty when unset. When encrypted is
        /// false, the query is URL-decoded and decrypted first; when true, it is parsed as given.
        /// The reply is single-quoted Success or Failed text, not strict JSON.
        /// </summary>
        public static string Login(string oq, bool encrypted)
        {
            oq = encrypted ? oq : Encryption.DecryptMessage(System.Web.HttpUtility.UrlDecode(oq));
            var _cl1 = System.Text.Json.JsonDocument.Parse(oq).RootElement.GetProperty("user").ToString();
            var _cl2 = System.Text.Json.JsonDocument.Parse(oq).RootElement.GetProperty("password").ToString();
            var _cl = new Remote.NetworkConnect(_cl1, _cl2, Statics.Conf.ServerGuid).Login(out var ul, Statics.Conf.Offline_Users?.ToList() ?? new List<string>());
            return _cl.Item1 ? "{'Login':'Success'}" : "{'Login':'Failed'}";
        }

        /// <summary>
        /// Starts MQTTGateway.Init on the thread pool after a 1 ms delay and returns without
        /// waiting, so the reply does not show whether Init succeeds.
        /// </summary>
        public static string WatchdogMQTT(string r)
        {
            Task.Run(async () =>
            {
                await Task.Delay(1);
                await AlmeLio.MQTT.MQTTGateway.Init();
            });

            return "{'result':'true'}";
        }
        /// <summary>
        /// Schedules Updater.Restart in the same way, so the reply is sent before the restart runs;
        /// OTARestartCore below does exactly the same.
        /// </summary>
        public static string RestartCore(string r)
        {
            Task.Run(async () =>
            {
                await Task.Delay(1);
                Utilities.Updater.Restart();
            });

            return "{'result':'true'}";
        }
        public static string OTARestartCore(string r)
        {
            Task.Run(async () =>
            {
                await Task.Delay(1);
                Utilities.Updater.Restart();
            });

            return "{'result':'true'}";
        }
        /// <summary>
        /// Like WatchdogMQTT, it reruns MQTTGateway.Init in the background and returns at once.
        /// </summary>
        public static string RestartMQTT(string r)
        {
            Task.Run(async () =>
            {
                await Task.Delay(1);
                await AlmeLio.MQTT.MQTTGateway.Init();
            });

            return "{'result':'true'}";
        }

        /// <summary>
        /// Sends WsWrapper's test message and always replies with result true.
        /// </summary>
        public static string MQTTTestMessage(string msg)
        {
            Utilities.WsWrapper.SendTestMessage();
            return "{'result':'true'}";
        }


        /// <summary>
        /// Holds one rendered option block plus the size that the ONVIF option builders use to
        /// order blocks, largest first.
        /// </summary>
        public sealed class OnvifOption
        {
            public string option;
            public int size;
        }

        /// <summary>
        /// Returns the summed character length of the three texts; "Brand", "H:80" and "" give 9.
        /// </summary>
        private static int CalculateOptionSize(string a, string b, string c)
        {
            return a.Length + b.Length + c.Length;
        }

        /// <summary>
        /// Tests whether path resolves inside baseFolder. An empty baseFolder means the current
        /// directory, and an empty path is never inside.
        /// </summary>
        private static bool IsWithinFolder(string path, string baseFolder)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            var root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            // The trailing separator keeps sibling names from matching: root /data/ rejects
            // /database/x, which a plain prefix test would accept.
            if (!Path.EndsInDirectorySeparator(root))
                root += Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(path);
            // The comparison ignores case on Windows and is exact elsewhere; relative parts such
            // as .. are resolved by GetFullPath before the test.
            return full.StartsWith(root, Statics.IsWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }

        /// <summary>
        /// Clears the IPTV screens for gid while holding IPTVInterop.screenLock. If no lock object
        /// exists yet, an empty byte array is created first and used as the lock.
        /// </summary>
        public static void RefreshScreen(string gid)
        {
            if (IPTVInterop.screenLock == null)
                IPTVInterop.screenLock = Array.Empty<byte>();
            lock (IPTVInterop.screenLock)
            {
                IPTVInterop.ClearScreens(gid);
            }
        }
    }
}
