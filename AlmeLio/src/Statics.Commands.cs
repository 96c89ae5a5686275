using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using AlmeLio.Enums;
using AlmeLio.Objects;
using AlmeLio.RealTime;
using AlmeLio.Utilities;
using ConfigurationData;

namespace AlmeLio
{
    public static partial class Statics
    {
        #region command requests

        /// <summary>
        /// The name/value pairs of a command's query text ("cmd=x&amp;oid=1" or
        /// "command.cgi?cmd=x&amp;oid=1"), URL-decoded; names compare regardless of case.
        /// </summary>
        public class QueryTable
        {
            private readonly Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);

            public static QueryTable Parse(string query)
            {
                var t = new QueryTable();
                query ??= "";
                int q = query.IndexOf('?');
                if (q >= 0)
                    query = query.Substring(q + 1);
                foreach (var part in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = part.IndexOf('=');
                    // A part without "=" (the command name in "getobject&oid=1") names no value.
                    if (eq <= 0)
                        continue;
                    t._values.TryAdd(WebUtility.UrlDecode(part.Substring(0, eq)), WebUtility.UrlDecode(part.Substring(eq + 1)));
                }
                return t;
            }

            public string this[string name] => _values.TryGetValue(name, out var v) ? v : null;
        }

        /// <summary>A value of the command; def (or "" when def is null) when it is not there.</summary>
        public static string GetVar(QueryTable req, string name, string def = "")
        {
            return req?[name] ?? def ?? "";
        }

        public static readonly string OK = "{\"status\":\"ok\"}";
        public static readonly string NotFound = "{\"error\":\"Command not found\",\"type\":\"CommandNotFound\"}";

        /// <summary>A failed command's reply: the reason, or the kind of error when none is given.</summary>
        public static string NOK(APIErrorType type, string message = null)
        {
            return "{\"error\":" + JsonSerializer.Serialize(message ?? type.ToString()) + ",\"type\":\"" + type + "\"}";
        }

        /// <summary>
        /// Runs a device command given as query text, for example "&amp;cmd=recordstop&amp;ot=2&amp;oid=1"
        /// (MQTT, the relay's actions and the MCP client send these). Returns the reply and
        /// whether the command changed what the scheduler works from.
        /// </summary>
        public static Task<(string, bool)> ProcessCommand(string url)
        {
            var req = QueryTable.Parse(url);
            var cmd = GetVar(req, "cmd", "");
            if (!int.TryParse(GetVar(req, "ot", "0"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int ot))
                ot = 0;
            return DoCommand(cmd, (ObjectType)ot, GetVar(req, "oid", "0"), req);
        }

        public static IAgentControl GetControl(ObjectType otid, string oid)
        {
            return int.TryParse(oid, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id) ? GetControl((int)otid, id) : null;
        }

        // False, with the error in result, when there is no such device or it is off and must be on.
        private static bool CheckDevice(IAgentControl io, bool mustBeOn, ref string result)
        {
            if (io == null)
            {
                result = NOK(APIErrorType.DeviceNotFound);
                return false;
            }
            if (mustBeOn && !io.IsEnabled)
            {
                result = NOK(APIErrorType.FeatureNotEnabled, "Switch the device on");
                return false;
            }
            return true;
        }

        // As above, and the device must be of the object type given (1 microphone, 2 camera).
        private static bool CheckDevice(IAgentControl io, int objectTypeId, bool mustBeOn, ref string result)
        {
            if (!CheckDevice(io, mustBeOn, ref result))
                return false;
            if (io.ObjectTypeID != objectTypeId)
            {
                result = NOK(APIErrorType.DeviceTypeInvalid);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The devices a command without a device is for: those in any of the access groups of
        /// "group" (csv) and in "location" (a name or an index); every device without either.
        /// </summary>
        public static List<IAgentControl> FilterTarget(QueryTable req)
        {
            var groups = GetVar(req, "group", "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            var location = GetVar(req, "location", "").Trim();
            int locationIndex = -1;
            if (location != "" && !(int.TryParse(location, NumberStyles.Integer, CultureInfo.InvariantCulture, out locationIndex) && locationIndex >= 0 && locationIndex < Locations.Count))
                locationIndex = Locations.FindIndex(l => string.Equals(l.name, location, StringComparison.OrdinalIgnoreCase));
            return Controls.ToList().Where(c =>
            {
                if (location != "" && c.LocationIndex != locationIndex)
                    return false;
                if (groups.Length == 0)
                    return true;
                var own = (c.AccessGroups ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                return own.Any(g => groups.Contains(g, StringComparer.OrdinalIgnoreCase));
            }).ToList();
        }

        #endregion

        #region objects

        /// <summary>
        /// Adds a new camera of the given source type to the objects and starts its control
        /// (switched off until configured). Its id follows the highest in use.
        /// </summary>
        public static Camera NewCamera(DeviceTypesVideo type)
        {
            var oc = NewObject<objectsCamera>();
            oc.id = Cameras.Count == 0 ? 1 : Cameras.Max(c => c.id) + 1;
            oc.name = "Camera " + oc.id.ToString(CultureInfo.InvariantCulture);
            oc.directory = NewDirectory();
            oc.settings.sourceindex = (int)type;
            oc.settings.active = false;
            Cameras.Add(oc);
            var cam = new Camera(oc);
            Controls.Add(cam);
            SetObjectsUpdated();
            return cam;
        }

        /// <summary>As NewCamera, for a microphone of the given source type.</summary>
        public static Microphone NewMicrophone(DeviceTypesAudio type)
        {
            var om = NewObject<objectsMicrophone>();
            om.id = Microphones.Count == 0 ? 1 : Microphones.Max(c => c.id) + 1;
            om.name = "Microphone " + om.id.ToString(CultureInfo.InvariantCulture);
            om.directory = NewDirectory();
            om.settings.sourceindex = (int)type;
            om.settings.active = false;
            om.recorder.maxrecordtime = 900;
            Microphones.Add(om);
            var mic = new Microphone(om);
            Controls.Add(mic);
            SetObjectsUpdated();
            return mic;
        }

        // A device's own media folder name: eight letters no other device uses.
        private static string NewDirectory()
        {
            const string letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            string d;
            do
            {
                d = new string(Enumerable.Range(0, 8).Select(_ => letters[Random.Shared.Next(letters.Length)]).ToArray());
            } while (Cameras.Any(c => string.Equals(c.directory, d, StringComparison.OrdinalIgnoreCase)) || Microphones.Any(m => string.Equals(m.directory, d, StringComparison.OrdinalIgnoreCase)));
            return d;
        }

        // A config object with every section made, each with the defaults of its constructor.
        private static T NewObject<T>() where T : new()
        {
            var o = new T();
            FillSections(o, 0);
            return o;
        }

        private static void FillSections(object o, int depth)
        {
            if (o == null || depth > 8)
                return;
            foreach (var p in o.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                var t = p.PropertyType;
                if (!p.CanRead || !p.CanWrite || p.GetIndexParameters().Length > 0 || t == typeof(string) || t.IsValueType || t.IsAbstract || t.IsArray)
                    continue;
                var v = p.GetValue(o);
                if (v == null)
                {
                    if (t.GetConstructor(Type.EmptyTypes) == null)
                        continue;
                    v = Activator.CreateInstance(t);
                    p.SetValue(o, v);
                }
                if (t.Namespace == typeof(objectsCamera).Namespace)
                    FillSections(v, depth + 1);
            }
        }

        #endregion

        #region profiles

        /// <summary>
        /// Puts every device back to the state the profile at index ind saved (what runs, what
        /// records and alerts, detector settings, PTZ schedule entries and actions).
        /// </summary>
        public static void ApplyProfile(int ind)
        {
            if (ind < 0 || ind >= Profiles.Count)
                return;
            foreach (var pe in Profiles[ind].entry ?? new List<objectsProfilesProfileEntry>())
            {
                var c = GetControl(pe.objecttypeid, pe.objectid);
                if (c == null)
                    continue;
                c.RecordMode = (RecordMode)pe.recordmode;
                c.Alerts = pe.alerts_enabled;
                c.ForcedRecording = pe.forced_record;
                c.PluginEnabled = pe.plugin_enabled;
                c.Detect = pe.detector_enabled;
                c.PushEnabled = pe.push_enabled;
                c.Messaging = pe.messaging_enabled;
                c.MinimumIntervalAlert = pe.minimum_interval;
                if (c is Camera cam)
                {
                    var o = cam.CameraObject;
                    o.recorder.ftpenabled = pe.ftp_enabled;
                    o.savelocal.enabled = pe.photos_enabled;
                    o.recorder.timelapseenabled = pe.timelapse_enabled;
                    o.face.enabled = pe.face_enabled;
                    o.objectdetect.enabled = pe.object_enabled;
                    o.openai.enabled = pe.aiscene_enabled;
                    o.ftp.enabled = pe.ftp_photos_enabled;
                    o.lpr.enabled = pe.lpr_enabled;
                    o.settings.cloudprovider.recordings = pe.cloud_enabled;
                    o.settings.cloudprovider.images = pe.cloud_photos_enabled;
                    if (!string.IsNullOrEmpty(pe.objectdetect_model_endpoint))
                        o.objectdetect.modelEndpoint = pe.objectdetect_model_endpoint;
                    o.objectdetect.confidence = pe.objectdetect_confidence;
                    o.detector.minsensitivity = pe.detector_min_sensitivity;
                    o.detector.maxsensitivity = pe.detector_max_sensitivity;
                    o.detector.gain = pe.detector_gain;
                    if (!string.IsNullOrEmpty(pe.detector_type))
                        o.detector.type = pe.detector_type;
                    foreach (var ps in pe.ptz_schedule ?? new List<objectsProfilesProfilePTZScheduleEntry>())
                    {
                        var e = o.ptzschedule.entries.FirstOrDefault(x => x.id == ps.id);
                        if (e != null)
                            e.active = ps.active;
                    }
                }
                if (c is Microphone mic)
                {
                    mic.MicrophoneObject.detector.minsensitivity = pe.detector_min_sensitivity;
                    mic.MicrophoneObject.detector.maxsensitivity = pe.detector_max_sensitivity;
                    mic.MicrophoneObject.detector.gain = pe.detector_gain;
                }
                if (!string.IsNullOrEmpty(pe.action_config))
                {
                    try
                    {
                        foreach (var a in JsonNode.Parse(pe.action_config)?.AsArray() ?? new JsonArray())
                        {
                            var act = Actions.FirstOrDefault(x => x.ident == a?["ident"]?.ToString());
                            if (act != null)
                                act.active = a["active"]?.GetValue<bool>() ?? act.active;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex, c, "ApplyProfile");
                    }
                }
                // The enabled state goes last, so a device starts with its profile's settings.
                if (pe.enabled && !c.IsSetEnabled)
                    c.Enable();
                else if (!pe.enabled && c.IsSetEnabled)
                    c.Disable();
                c.UpdateResources();
            }
            LastProfile = ind;
            SaveObjectsSchedule();
            SetObjectsUpdated();
        }

        #endregion

        #region streams and imports

        /// <summary>True while ImportFolder runs.</summary>
        public static bool ImporterRunning;

        /// <summary>
        /// Adds recordings to a device: those in its own folder that the database does not hold
        /// yet or, with from, the recordings in that folder, copied in under the device's file
        /// names. Each is analysed as a new recording would be.
        /// </summary>
        public static async Task ImportFolder(IAgentControl io, string from = null)
        {
            try
            {
                var dir = new DirectoryInfo(from ?? io.Folder);
                if (!dir.Exists)
                    return;
                foreach (var src in dir.GetFiles())
                {
                    if (ShuttingDown)
                        break;
                    var ext = src.Extension.Trim('.').ToLowerInvariant();
                    if (ext != "mp4" && ext != "mkv" && ext != "mp3")
                        continue;
                    var fi = src;
                    if (from != null)
                    {
                        string template = io is Camera c ? c.CameraObject.recorder.filename : (io as Microphone)?.MicrophoneObject.recorder.filename;
                        var target = Helper.GenerateFilename(io, template, src.Extension, src.CreationTime);
                        if (File.Exists(target))
                            continue;
                        File.Copy(src.FullName, target);
                        fi = new FileInfo(target);
                    }
                    else if (await SQL.AgentDatabase.Database.GetAgentFileAsync(io.ObjectID, io.ObjectTypeID, fi.Name).ConfigureAwait(false) != null)
                        continue;
                    var af = GenerateAgentFile(io, fi);
                    af.CreatedDateTicksUTC = src.CreationTimeUtc.Ticks;
                    await FFmpegFileAnalyzer.Analyze(io, af).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, io, "ImportFolder");
            }
            finally
            {
                ImporterRunning = false;
            }
        }

        #endregion

        #region device flags

        /// <summary>The device switches and mode changes of the command API.</summary>
        public static class Commands
        {
            /// <summary>
            /// Applies one switch (alerton, recordconstant, snapshot, ...) to the device named by
            /// otid and oid or, without one, to the devices of the request's group and location.
            /// </summary>
            public static async Task SetFlag(string cmd, ObjectType otid, string oid, QueryTable req)
            {
                var io = GetControl(otid, oid);
                var targets = io != null ? new List<IAgentControl> { io } : FilterTarget(req);
                string c = cmd.ToLowerInvariant();
                bool on = c.EndsWith("on", StringComparison.Ordinal);
                bool changed = false;
                foreach (var t in targets)
                {
                    var cam = t as Camera;
                    var mic = t as Microphone;
                    switch (c)
                    {
                        case "applyscheduletodevice":
                            await t.ApplySchedule().ConfigureAwait(false);
                            break;
                        case "scheduleon":
                        case "scheduleoff":
                            t.ScheduleActive = on;
                            changed = true;
                            break;
                        case "switchon":
                            t.Enable();
                            break;
                        case "switchoff":
                            t.Disable();
                            break;
                        case "alerton":
                        case "alertoff":
                            t.Alerts = on;
                            changed = true;
                            break;
                        case "detectoron":
                        case "detectoroff":
                            t.Detect = on;
                            changed = true;
                            break;
                        case "recordonalerton":
                            t.RecordMode = RecordMode.Alert;
                            changed = true;
                            break;
                        case "recordondetecton":
                            t.RecordMode = RecordMode.Detect;
                            changed = true;
                            break;
                        case "recordconstant":
                            t.RecordMode = RecordMode.Constant;
                            changed = true;
                            break;
                        case "recordingoff":
                            t.RecordMode = RecordMode.Disabled;
                            changed = true;
                            break;
                        case "record":
                            t.RecordSwitch(true);
                            break;
                        case "recordstop":
                            t.RecordSwitch(false);
                            break;
                        case "detect":
                            t.SetDetectedExternal();
                            break;
                        case "alert":
                            await t.DoAlert("alert").ConfigureAwait(false);
                            break;
                        case "snapshot":
                            cam?.SaveFrame("manual", cam.CameraObject.savelocal.ftp);
                            break;
                        case "cloudrecordingson":
                        case "cloudrecordingsoff":
                            if (cam != null) cam.CameraObject.settings.cloudprovider.recordings = on;
                            if (mic != null) mic.MicrophoneObject.settings.cloudprovider.recordings = on;
                            changed = true;
                            break;
                        case "cloudphotoson":
                        case "cloudphotosoff":
                            if (cam != null) cam.CameraObject.settings.cloudprovider.images = on;
                            changed = true;
                            break;
                        case "objectdetecton":
                        case "objectdetectoff":
                            if (cam != null) cam.CameraObject.objectdetect.enabled = on;
                            changed = true;
                            break;
                        case "lpron":
                        case "lproff":
                            if (cam != null) cam.CameraObject.lpr.enabled = on;
                            changed = true;
                            break;
                        case "facedetecton":
                        case "facedetectoff":
                            if (cam != null) cam.CameraObject.face.enabled = on;
                            changed = true;
                            break;
                        case "soundon":
                        case "soundoff":
                            if (mic != null) mic.MicrophoneObject.listen.enabled = on;
                            changed = true;
                            break;
                        case "savelocalon":
                        case "savelocaloff":
                            if (cam != null) cam.CameraObject.savelocal.enabled = on;
                            changed = true;
                            break;
                        case "ftpphotoson":
                        case "ftpphotosoff":
                            if (cam != null) cam.CameraObject.ftp.enabled = on;
                            changed = true;
                            break;
                        case "ftprecordingson":
                        case "ftprecordingsoff":
                            if (cam != null) cam.CameraObject.recorder.ftpenabled = on;
                            if (mic != null) mic.MicrophoneObject.recorder.ftpenabled = on;
                            changed = true;
                            break;
                        case "timelapseon":
                        case "timelapseoff":
                            if (cam != null) cam.CameraObject.recorder.timelapseenabled = on;
                            changed = true;
                            break;
                        case "gpuencodeon":
                        case "gpuencodeoff":
                            if (cam != null) cam.CameraObject.gpuNew.gpuEncode = on;
                            changed = true;
                            break;
                        case "resettripwires":
                            cam?.ResetAnalyzer();
                            break;
                    }
                    if (changed)
                        t.UpdateResources();
                }
                if (changed)
                {
                    SaveObjectsSchedule();
                    SetObjectsUpdated();
                }
            }

            /// <summary>Applies the schedule of each device whose schedule is on.</summary>
            public static void ApplySchedule(List<IAgentControl> targets)
            {
                foreach (var t in targets.Where(t => t.ScheduleActive))
                    _ = t.ApplySchedule();
            }

            /// <summary>Switches the devices on or off.</summary>
            public static void SwitchObjects(bool on, List<IAgentControl> targets)
            {
                foreach (var t in targets)
                {
                    if (on)
                        t.Enable();
                    else
                        t.Disable();
                }
            }
        }

        #endregion
    }
}
