using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using AlmeLio.Analytics;
using AlmeLio.Objects;
using AlmeLio.Server.WebRTC;
using AlmeLio.SignalR;
using AlmeLio.SQL;
using AlmeLio.Utilities;

namespace AlmeLio.Server
{
    public static partial class JsonProcessor
    {
        #region analytics

        // The commands LoadAnalytics answers, which only an admin session may run.
        private static bool AnalyticsCommand(string command) =>
            command != null && (command.StartsWith("analytics", StringComparison.Ordinal) || command == "showanalytics" || command == "editanalytics");

        // A number for JSON; NaN and infinity become 0, a missing value null.
        private static string JsonNumber(double? v) =>
            v == null ? "null" : double.IsFinite(v.Value) ? v.Value.ToString("0.###", CultureInfo.InvariantCulture) : "0";

        // Queues a source row for the camera, zone or line when the store does not know it yet.
        private static void AddMissingSource(ConfigurationData.objectsCamera camera, int kind, string key, int number, string name,
            HashSet<(string, int, string)> have, List<AnalyticsSourceRow> unlisted)
        {
            var id = (camera.analytics?.ident ?? "", kind, key ?? "");
            if (id.Item1 == "" || !have.Add(id))
                return;
            unlisted.Add(new AnalyticsSourceRow
            {
                CameraIdent = id.Item1,
                Kind = kind,
                SourceKey = key ?? "",
                Number = number,
                Name = name ?? "",
                CameraName = camera.name ?? "",
            });
        }

        // One end coordinate (x, y, x2 or y2, in percent) of trip wire i; null when there is none.
        private static JsonNode LineCoordinate(int i, string coord, ref JsonArray lines)
        {
            if (lines == null || i < 0 || i >= lines.Count || lines[i] is not JsonObject line)
                return null;
            var v = line[coord];
            return v is JsonValue jv && double.TryParse(jv.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d)
                ? JsonValue.Create(d) : null;
        }

        #endregion

        #region forms

        // Gives the zone picker entries of a form the names of the camera's zones.
        private static void AddZonePickerNames(JsonNode response, ConfigurationData.objectsCamera cam)
        {
            var names = cam?.detector?.zonenames ?? new List<string>();
            foreach (var sec in response?["sections"]?.AsArray() ?? new JsonArray())
                foreach (var entry in sec?["items"]?.AsArray() ?? new JsonArray())
                    if (entry is JsonObject o && (o["type"]?.ToString() ?? "").StartsWith("Zone", StringComparison.Ordinal))
                        o["zoneNames"] = new JsonArray(names.Select(n => (JsonNode)JsonValue.Create(n ?? "")).ToArray());
        }

        // The zone names posted with the form entry bound to bindto; null when there is none.
        private static List<string> ReadZoneNames(JsonNode d, string bindto)
        {
            foreach (var sec in d?["sections"]?.AsArray() ?? new JsonArray())
                foreach (var entry in sec?["items"]?.AsArray() ?? new JsonArray())
                    if (entry is JsonObject o && o["bindto"]?.ToString() == bindto && o["zoneNames"] is JsonArray names)
                        return names.Select(n => n?.ToString() ?? "").ToList();
            return null;
        }

        // A plugin configuration form holding the one setting bound to bindto.
        private static string BuildPluginConfiguration(string bindto, JsonNode value)
        {
            var item = new JsonObject { ["bindto"] = bindto ?? "", ["value"] = value?.DeepClone() };
            var form = new JsonObject { ["sections"] = new JsonArray(new JsonObject { ["items"] = new JsonArray(item) }) };
            return form.ToJsonString();
        }

        /// <summary>
        /// The API description for the web client: the commands the API takes, with their tier,
        /// arguments and description. Without full, the configure tier is left out.
        /// </summary>
        internal static string BuildApijson(bool full, string lc)
        {
            var list = RelayApi.Catalog
                .Where(c => full || c.Tier != RelayApi.ScopeConfigure)
                .Select(c => new { cmd = c.Cmd, tier = c.Tier, args = c.Args, desc = c.Desc });
            return JsonSerializer.Serialize(new { full, commands = list });
        }

        #endregion

        #region files and grabs

        // Matches the rows of the given devices; adds one pair of values per device.
        private static string MatchSourcePredicate(IEnumerable<(int oid, int ot, string name)> devices, List<object> args)
        {
            var parts = new List<string>();
            foreach (var (oid, ot, _) in devices)
            {
                parts.Add("(ObjectId = ? AND ObjectTypeId = ?)");
                args.Add(oid);
                args.Add(ot);
            }
            return parts.Count == 0 ? "0" : "(" + string.Join(" OR ", parts) + ")";
        }

        // Rows whose tags contain the text (any part of a tag).
        private static string HasTagSql(string tag, List<object> args)
        {
            args.Add((tag ?? "").ToLowerInvariant());
            return "instr(lower(ifnull(Tags,'')), ?) > 0";
        }

        /// <summary>
        /// The grabs of the requested cameras, newest first, narrowed by the request's filter:
        /// location and access group of the camera, date range or time of day, and the tags of
        /// each grab (the camera's name counts as a tag).
        /// </summary>
        private static async Task<List<GrabEntry>> GetGrabsFiltered(PhotosWindowRequest req)
        {
            var f = req.filter;
            var idxs = new List<GrabIndex>();
            var names = new Dictionary<int, string>();
            foreach (var o in req.objects ?? Array.Empty<SpanReqObject>())
            {
                if (o.ot != 2 || names.ContainsKey(o.oid)) continue;
                var ctl = Statics.GetControl(2, o.oid);
                if (ctl == null) continue;
                if (f?.loclist?.Length > 0 && !f.loclist.Contains(ctl.LocationIndex)) continue;
                if (f?.grouplist?.Length > 0)
                {
                    var g = ctl.AccessGroups ?? "";
                    if (g == "" || !g.ToLowerInvariant().Split(',').Any(x => f.grouplist.Contains(x.Trim()))) continue;
                }
                var idx = GetGrabIndex(o.oid);
                if (idx == null) continue;
                names[o.oid] = (ctl.ObjectName ?? "").ToLowerInvariant();
                idxs.Add(idx);
            }
            if (idxs.Count == 0)
                return new List<GrabEntry>();
            var list = MergeGrabIndexes(idxs);
            if (f == null)
                return list;

            var tagSets = f.TagSets;
            var classMembers = f.ClassMembers;
            Dictionary<int, Dictionary<string, string>> tags = null;
            if (tagSets.Count > 0 || classMembers != null)
            {
                tags = new Dictionary<int, Dictionary<string, string>>();
                foreach (var oid in names.Keys)
                {
                    var m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var r in await AgentDatabase.Database.GetImageTagsAsync(oid).ConfigureAwait(false))
                        m[r.Name] = r.Tags ?? "";
                    tags[oid] = m;
                }
            }

            return list.Where(e =>
            {
                long ms = (e.TicksUtc - JsEpochTicks) / TimeSpan.TicksPerMillisecond;
                if (!f.timeonly)
                {
                    if (f.fromMs >= 0 && ms < f.fromMs) return false;
                    if (f.toMs >= 0 && ms > f.toMs) return false;
                }
                else if (f.fromMin >= 0 || f.toMin >= 0)
                {
                    int mod = (int)(((ms + f.todOffsetMin * 60000L) / 60000L) % 1440);
                    if (mod < 0) mod += 1440;
                    if (f.fromMin >= 0 && f.toMin >= 0)
                    {
                        if (f.fromMin <= f.toMin ? (mod < f.fromMin || mod > f.toMin) : (mod < f.fromMin && mod > f.toMin))
                            return false;
                    }
                    else if (f.fromMin >= 0 ? mod < f.fromMin : mod > f.toMin)
                        return false;
                }
                if (tags == null)
                    return true;
                tags[e.Oid].TryGetValue(e.Name, out var t);
                var labels = (t ?? "").ToLowerInvariant().Split(',').Select(x => x.Trim()).Where(x => x != "").ToList();
                if (classMembers != null && !labels.Any(classMembers.Contains))
                    return false;
                if (tagSets.Count > 0)
                {
                    labels.Add(names[e.Oid]);
                    bool hit = f.tagsand ? tagSets.All(set => set.Any(labels.Contains)) : tagSets.Any(set => set.Any(labels.Contains));
                    if (hit == f.tagsinvert) return false;
                }
                return true;
            }).ToList();
        }

        // The motion graph of a recording: its stored video and audio levels.
        private static async Task<string> GetGraph(string fn, IAgentControl io)
        {
            if (io == null || string.IsNullOrEmpty(fn))
                return "{\"error\":\"Invalid request\"}";
            var af = await AgentDatabase.Database.GetAgentFileAsync(io.ObjectID, io.ObjectTypeID, Path.GetFileName(fn)).ConfigureAwait(false);
            if (af == null)
                return "{\"error\":\"File not found\"}";
            var graph = af.GetAlertData();
            if (string.IsNullOrEmpty(graph) || !graph.TrimStart().StartsWith('{'))
                graph = "{}";
            return "{\"fn\":" + JsonSerializer.Serialize(af.Filename) + ",\"duration\":" + af.DurationSeconds.ToString(CultureInfo.InvariantCulture)
                   + ",\"trigger\":" + JsonNumber(af.TriggerLevel) + ",\"triggermax\":" + JsonNumber(af.TriggerLevelMax) + ",\"graph\":" + graph + "}";
        }

        // The frame with the most motion of a recording as a JPEG; empty when there is none.
        private static async Task<byte[]> LoadTileJpeg(int ot, int oid, string fn, int width)
        {
            try
            {
                if (Statics.GetControl(ot, oid) is not Camera cam || string.IsNullOrEmpty(fn))
                    return Array.Empty<byte>();
                var af = await AgentDatabase.Database.GetAgentFileAsync(oid, ot, fn).ConfigureAwait(false);
                if (af == null)
                    return Array.Empty<byte>();
                var r = await PreviewGenerator.SampleFrames(cam, af, 9, width).ConfigureAwait(false);
                return r.Frames.OrderByDescending(x => x.Motion).FirstOrDefault()?.Jpeg ?? Array.Empty<byte>();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "eventsheet " + fn);
                return Array.Empty<byte>();
            }
        }

        #endregion

        #region settings

        /// <summary>
        /// Restores a configuration file (config, objects or layouts, JSON or XML) into the XML
        /// folder and loads it. The reply holds "error" when the file is refused.
        /// </summary>
        private static async Task<string> UploadFile(string path, string content)
        {
            var name = Path.GetFileName(path ?? "").ToLowerInvariant();
            var ext = Path.GetExtension(name);
            var kind = Path.GetFileNameWithoutExtension(name);
            if ((ext != ".json" && ext != ".xml") || (kind != "config" && kind != "objects" && kind != "layouts") || string.IsNullOrWhiteSpace(content))
                return FormatResponse(ResponseErrorTemplate, "Not a configuration file: " + Path.GetFileName(path ?? ""));
            try
            {
                if (ext == ".json")
                    JsonNode.Parse(content);
                else
                    System.Xml.Linq.XDocument.Parse(content);
            }
            catch (Exception ex)
            {
                return FormatResponse(ResponseErrorTemplate, ex.Message);
            }
            var folder = Statics.AppDataPath + "XML" + Statics.DS;
            Directory.CreateDirectory(folder);
            // The other format of the same file goes, so the uploaded one is the one read.
            var other = folder + kind + (ext == ".json" ? ".xml" : ".json");
            if (File.Exists(other))
                File.Move(other, other + ".bak", true);
            await File.WriteAllTextAsync(folder + kind + ext, content).ConfigureAwait(false);
            switch (kind)
            {
                case "config":
                    await Statics.ReloadConfig().ConfigureAwait(false);
                    break;
                case "objects":
                    await Statics.LoadObjects().ConfigureAwait(false);
                    break;
            }
            return ok;
        }

        // Stand-in: the camera database the make and model would be shared with is an online
        // service, so the shared entry is only logged here.
        private static void ShareCam(string url, Camera camera, string source, string make, string model)
        {
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var u))
                return;
            // Only the path and query are shared, never the address or a login.
            Logger.LogMessage($"Camera database entry: {make} {model} {source} {u.Scheme}://[IP]{(u.IsDefaultPort ? "" : ":" + u.Port)}{u.PathAndQuery}", camera, "ShareCam");
        }

        // Sends a test mail to the sender address and tells the clients how it went.
        private static void TestSMTP()
        {
            bool sent = Mailer.Send(Statics.Conf.SMTPSSL, Statics.Conf.SMTPFromAddress, "SMTP test", "SMTP test", null, null, out string error);
            Mailer.Failed = !sent;
            if (sent)
                Logger.LogMessage("SMTP test sent to " + Statics.Conf.SMTPFromAddress, null, "TestSMTP");
            else
                Logger.LogError("SMTP test failed: " + error, null, false, "TestSMTP");
            RTCServer.SendToAll("broadcast", sent ? LocRm.GetString("smtptestsent") : LocRm.GetString("smtpconfigfailed") + ": " + error);
        }

        #endregion

        #region small utilities

        /// <summary>Imports recordings from a folder into a device, one import at a time.</summary>
        internal static class MediaImporter
        {
            public static bool Busy => Statics.ImporterRunning;

            /// <summary>Starts importing the recordings in path; false while another import runs.</summary>
            public static bool TryImport(string path, IAgentControl io)
            {
                if (io == null || Statics.ImporterRunning)
                    return false;
                Statics.ImporterRunning = true;
                _ = Statics.ImportFolder(io, path);
                return true;
            }
        }

        /// <summary>Edits of a form's JSON text.</summary>
        internal static class JsonModifier
        {
            /// <summary>Drops every object whose property name has the given value.</summary>
            public static string RemoveObjectByProperty(string json, string name, string value)
            {
                var root = JsonNode.Parse(json, null, FormOptions);
                Remove(root);
                return root?.ToJsonString() ?? json;

                void Remove(JsonNode n)
                {
                    if (n is JsonArray a)
                    {
                        for (int i = a.Count - 1; i >= 0; i--)
                        {
                            if (a[i] is JsonObject o && o[name]?.ToString() == value)
                                a.RemoveAt(i);
                            else
                                Remove(a[i]);
                        }
                    }
                    else if (n is JsonObject o)
                    {
                        foreach (var kv in o.ToList())
                        {
                            if (kv.Value is JsonObject c && c[name]?.ToString() == value)
                                o.Remove(kv.Key);
                            else
                                Remove(kv.Value);
                        }
                    }
                }
            }
        }

        /// <summary>The network path behind a mapped drive letter (Windows); other paths stay as they are.</summary>
        internal static class MappedDriveResolver
        {
            [System.Runtime.InteropServices.DllImport("mpr.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
            private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

            public static string GetUNCPath(string path)
            {
                if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(path) || path.Length < 2 || path[1] != ':')
                    return path;
                var sb = new StringBuilder(512);
                int len = sb.Capacity;
                if (WNetGetConnection(path.Substring(0, 2), sb, ref len) != 0)
                    return path;
                return sb.ToString().TrimEnd('\\') + path.Substring(2);
            }
        }

        #endregion
    }
}
