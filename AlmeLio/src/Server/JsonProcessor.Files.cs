/*
 * Handles one group of JSON commands: analytics settings saves, assistant rule commands, face and
 * frame uploads, and the file and photo grid queries with their bulk delete, archive, lock and
 * unlock operations. A handler returns CommandResult.Unhandled when the command is not one of its
 * own. The file queries share BuildFilesWhereAsync, which builds a parameterised where clause;
 * each query then appends its own time bounds, converted from JavaScript milliseconds to ticks.
 * Bulk operations validate and count the files first and reply with the total at once. The work
 * itself then runs on a background task that broadcasts filesopprogress and filesopcomplete. Grab
 * caches kept under _grabLock are swept once they have been idle for ten minutes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Web;
using AlmeLio.Analytics;
using AlmeLio.AI.ONNX;
using AlmeLio.Objects;
using AlmeLio.Server.WebRTC;
using AlmeLio.SQL;
using AlmeLio.Utilities;

namespace AlmeLio.Server
{
    public static partial class JsonProcessor
    {
        /// <summary>
        /// Reads the class list of the internal model that has the fixed ident, splits it on
        /// commas, trims and lowercases each entry, and drops blanks and duplicates. A missing
        /// model or a null class string gives an empty list. For example, "Car, person,Person,"
        /// becomes ["car","person"].
        /// </summary>
        private static List<string> AnalyticsClasses() => (ModelDefinition.InternalModels.FirstOrDefault(p => p.ident == "bef9b4c4-2c1e-48d0-98fd-91b13b4285ec")?.classes ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim().ToLowerInvariant()).Where(x => x.Length > 0).Distinct().ToList();

        //analytics commands

        static CommandResult SaveAnalytics(string command, JsonNode d, int oid, int ot, string lc, RTCSession session, IAgentControl io)
        {
            // Every command the switch below handles is in this list, so none of them runs while
            // AnalyticsRunner.Allowed is false; the caller gets the subscriptionrequired error
            // instead.
            if (command == "saveanalytics" || command == "editanalytics" || command == "saveanalyticsdashboards" || command == "saveanalyticscounters" || command == "saveanalyticsalerts" || command == "testanalyticsalert" || command == "saveanalyticssales" || command == "saveanalyticssalesdata")
                if (!Analytics.AnalyticsRunner.Allowed) return CommandResult.Ok(FormatResponse(ResponseErrorTemplate, "subscriptionrequired", lc, null, null), false);
            switch (command)
            {
                case "saveanalytics":
                    // Copies the payload's fields onto the global configuration and then persists
                    // it.
                    PopulateObject(d, Statics.Conf);
                    Statics.SaveConfig(true, null);
                    return CommandResult.Ok(ok, false);
                case "saveanalyticsdashboards":
                    return CommandResult.Ok(AnalyticsDashboards.Save(d), false);
                case "saveanalyticscounters":
                    return CommandResult.Ok(AnalyticsCounters.Save(d), false);
                case "saveanalyticsalerts":
                    return CommandResult.Ok(AnalyticsAlerts.Save(d), false);
                case "saveanalyticssales":
                    return CommandResult.Ok(AnalyticsSales.Instance.SaveSets(d), false);
                case "saveanalyticssalesdata":
                    return CommandResult.Ok(AnalyticsSales.Instance.Put(d, false), false);
                case "testanalyticsalert":
                    return CommandResult.Ok(AnalyticsAlerts.TestRule(d["alert"]), false);
                case "editanalytics":
                    // A missing or non-numeric ident leaves camId at 0, so the lookup searches for
                    // a camera with id 0 and replies objectnotfound unless one exists.
                    int.TryParse(d["ident"]?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var camId);
                    var cam = Statics.Cameras.FirstOrDefault(c => c.id == camId);
                    if (cam == null)
                        return CommandResult.Ok(FormatResponse(ResponseErrorTemplate, "objectnotfound", lc, null, null), false);
                    // Created before the old tripwires are read, so the next line never
                    // dereferences a null analytics block.
                    cam.analytics ??= new ConfigurationData.objectsCameraAnalytics();
                    var oldTripwires = cam.analytics.tripwires;
                    // The active flag is captured here and written back after PopulateObject, so
                    // an analytics edit cannot switch the camera on or off even if the payload
                    // carries that field.
                    var active = cam.settings.active;
                    PopulateObject(d, cam);
                    cam.settings.active = active;
                    var tripwiresArray = false;
                    // A blank value, or one that parses to a JSON array, is accepted. Invalid JSON
                    // or any other JSON shape leaves tripwiresArray false, and the parse exception
                    // is swallowed.
                    try { tripwiresArray = string.IsNullOrWhiteSpace(cam.analytics.tripwires) || JsonNode.Parse(cam.analytics.tripwires) is JsonArray; } catch { }
                    // Rejected tripwire input falls back to the value held before the edit; the
                    // previous value is also passed to WithLineIds as its second argument.
                    cam.analytics.tripwires = Analytics.AnalyticsIdentity.WithLineIds(tripwiresArray ? cam.analytics.tripwires ?? "" : oldTripwires ?? "", oldTripwires);
                    // Zone names sit under sections[].items[].zoneNames, and entry 0 goes to zone
                    // 1. Only the first nine are used: twelve names set zones 1 to 9, and three
                    // names set zones 1 to 3.
                    foreach (var section in d["sections"]?.AsArray() ?? new JsonArray())
                        foreach (var item in section?["items"]?.AsArray() ?? new JsonArray())
                            if (item is JsonObject && item["zoneNames"] is JsonArray names)
                                for (int z = 1; z <= 9 && z <= names.Count; z++)
                                    Analytics.AnalyticsRunner.SetZoneName(cam, z, names[z - 1]?.ToString() ?? "");
                    Analytics.AnalyticsRunner.Ident(cam);
                    // The true second argument asks for objects to be saved, as saveObjects does
                    // in SaveRecording; the reply tells the client to reload analytics.
                    return CommandResult.Ok("{\"actionResult\":\"reloadAnalytics\"}", true);
            }
            // Commands not named in the switch fall through to Unhandled.
            return CommandResult.Unhandled;
        }

        /*
         * Assistant Rule Handlers
         */

        private static Task<CommandResult> LoadAssistantRules(string command, int oid, int ot, string lc, string fullcmd, string data, RTCSession session, IAgentControl io)
        {
            // Each case does its work synchronously and wraps the reply in a completed task.
            switch (command)
            {
                case "createrule": return Task.FromResult(CommandResult.Ok(AlmeLio.Objects.Helpers.AssistantRules.Create(data), false));
                case "getruleoptions":
                    {
                        var devices = new List<IAgentControl>();
                        // The devices variable is a comma list; entries are trimmed and empty ones
                        // dropped. Each id is resolved, and unresolved ids or duplicates are
                        // skipped.
                        foreach (var devId in Statics.GetVar(fullcmd, "devices").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                        {
                            var devControl = AlmeLio.Objects.Helpers.AssistantRules.ResolveDevice(JsonValue.Create(devId));
                            if (devControl != null && !devices.Contains(devControl)) devices.Add(devControl);
                        }
                        // When no id resolves, the options are built for the device the command
                        // came from; if there is none either, the list stays empty.
                        if (devices.Count == 0 && io != null) devices.Add(io);
                        return Task.FromResult(CommandResult.Ok(AlmeLio.Objects.Helpers.RuleOptions.Json(devices), false));
                    }
                case "deleteassistantrule":
                    // Delete's result is ignored, so the client is told to reload the
                    // AssistantRules section whether or not the rule existed; deleterule below
                    // reports a missing rule instead.
                    AlmeLio.Objects.Helpers.AssistantRules.Delete(Statics.GetVar(fullcmd, "ident"), true);
                    return Task.FromResult(CommandResult.Ok("{\"actionResult\":\"reloadsection\",\"cmd\":\"getSettings\",\"ident\":\"AssistantRules\"}", false));
                case "listrules": return Task.FromResult(CommandResult.Ok(AlmeLio.Objects.Helpers.AssistantRules.ListJson(), false));
                case "getrule":
                    {
                        var ident = Statics.GetVar(fullcmd, "ident");
                        return Task.FromResult(CommandResult.Ok(AlmeLio.Objects.Helpers.AssistantRules.GetJson(ident), false));
                    }
                case "deleterule":
                    {
                        var ident = Statics.GetVar(fullcmd, "ident");
                        return Task.FromResult(CommandResult.Ok(AlmeLio.Objects.Helpers.AssistantRules.Delete(ident, true) ? ok : "{\"error\":\"Rule not found\"}", false));
                    }
                case "resumerule":
                case "pauserule":
                    {
                        var ident = Statics.GetVar(fullcmd, "ident");
                        // pauserule passes true and resumerule passes false. On success the reply
                        // is the rule's current JSON; otherwise it is an error object.
                        var updated = AlmeLio.Objects.Helpers.AssistantRules.SetPaused(ident, command == "pauserule");
                        return Task.FromResult(CommandResult.Ok(updated ? AlmeLio.Objects.Helpers.AssistantRules.GetJson(ident) : "{\"error\":\"Rule not found\"}", false));
                    }
            }
            return Task.FromResult(CommandResult.Unhandled);
        }

        private static string AuditWho(RTCSession session)
        {
            // A missing username, including when the session is null, is recorded as "local"; a
            // null session also leaves the session id blank in the text.
            var user = session?.Username;
            if (string.IsNullOrEmpty(user)) user = "local";
            return $"User '{user}' (session {session?.SessionID})";
        }

        private static void DeleteFilesAndNotify(IAgentControl io, bool archive, List<string> files, string command, RTCSession session)
        {
            // The audit entry is written before deletion starts, so it is recorded even if the
            // delete later faults.
            ConnectedUser.AuditFileOp(AuditWho(session), archive, io?.ObjectName, files);
            // The call is not awaited. The continuation logs any fault under the command name and
            // then broadcasts filesopcomplete in every case, so clients refresh after a failed
            // delete too.
            StorageMonitor.Instance.DeleteFiles(io, archive, files, true, 0).ContinueWith(tsk =>
            {
                if (tsk.IsFaulted) Logger.LogException(tsk.Exception, command);
                RTCServer.SendToAll("filesopcomplete", "", io);
            });
        }

        //save commands

        static async Task<CommandResult> SaveRecording(string command, JsonNode d, int oid, int ot, string lc, RTCSession session, IAgentControl io)
        {
            // These defaults reach the CommandResult at the end; the cases change localContent and
            // break rather than return.
            string localContent = ok;
            bool saveObjects = false, updateOnline = false, apply = false;
            switch (command)
            {
                case "addfacebase64":
                    {
                        if (io is AlmeLio.Objects.Camera cCam)
                        {
                            string facename = d["facename"]?.ToString();
                            string ident = d["ident"]?.ToString();
                            string base64str = d["base64"]?.ToString();
                            byte[] base64Data = null;
                            // An empty base64 string registers the face with null image data.
                            // Otherwise the string is decoded with a limit of 20971520 bytes (20
                            // MiB).
                            if (base64str != "")
                                base64Data = DecodeBase64Upload(base64str, 20971520, "face image");
                            var res = await cCam.FaceController.FaceProvider.RegisterFace(facename, ident, base64Data).ConfigureAwait(false);
                            // RegisterFace signals success with "OK" or with a GUID string. "OK"
                            // is replaced by the face name, so a successful reply always carries
                            // an ident; any other string becomes the error key for FormatResponse.
                            if (res == "OK" || Guid.TryParse(res, out _))
                            {
                                if (res == "OK") res = facename;
                                localContent = "{\"ident\":\"" + res + "\"}";
                            }
                            else
                                localContent = FormatResponse(ResponseErrorTemplate, res, lc, null, null);
                        }
                        else
                            localContent = FormatResponse(ResponseErrorTemplate, "cameranotavailable", lc, null, null);
                        break;
                    }
                case "uploadframe":
                    localContent = "{\"message\":\"Not available\"}";
                    // When no control of type 2 exists for oid, the reply is the "Not available"
                    // message set above.
                    var uploadDevice = Statics.GetControl(2, oid);
                    if (uploadDevice != null)
                    {
                        // The limit here is 104857600 bytes (100 MiB), five times the face image
                        // limit.
                        byte[] rawJpeg = DecodeBase64Upload(d["base64"].ToString(), 104857600, "frame image");
                        var decoder = AlmeLio.Imaging.DecoderPool.Pool.Get();
                        try
                        {
                            // Decoding runs before the save, so if the decoder throws on these
                            // bytes the frame is never stored; in every case the decoder goes back
                            // to the pool in finally.
                            decoder.DecodeSingleImage(rawJpeg, 0);
                            ((Objects.Camera)uploadDevice).SaveFrameBytes(rawJpeg, "upload", false);
                        }
                        finally { AlmeLio.Imaging.DecoderPool.Pool.Return(decoder); }
                        localContent = "{\"actionResult\":\"imageuploaded\"}";
                    }
                    break;
                default:
                    return CommandResult.Unhandled;
            }
            if (apply) io?.Apply();
            return CommandResult.Ok(localContent, saveObjects, updateOnline);
        }

        /// <summary>
        /// Borrows a pooled encoder to render the camera's live image at the requested size and
        /// returns the JPEG bytes, or null when the rendered frame is empty; the encoder is
        /// returned in finally.
        /// </summary>
        internal static byte[] GrabLiveJpeg(Objects.Camera cam, Size sz)
        {
            AlmeLio.Imaging.Encoder enc = null;
            try
            {
                enc = AlmeLio.Imaging.EncoderPool.Pool.Get();
                var frame = AlmeLio.Imaging.ImageHelpers.GetLiveImage(enc, new List<IAgentControl> { cam }, sz, true, "0,0,0");
                return frame.IsEmpty ? null : frame.ToArray();
            }
            finally { AlmeLio.Imaging.EncoderPool.Pool.Return(enc); }
        }

        //the files window query, paged by offset/limit instead of shipping the full set
        private static async Task<string> GetFilesWindow(string data)
        {
            FilesWindowRequest req;
            // A payload that fails to deserialize is treated like a missing one and gets the
            // Invalid request reply.
            try { req = Json.Deserialize<FilesWindowRequest>(data); }
            catch { req = null; }
            if (req?.objects == null || req.objects.Length == 0 || req.offset < 0) return "{\"error\":\"Invalid request\"}";
            // Clamps the page size to the range 0 to 500, so 800 becomes 500 and -5 becomes 0. A
            // limit of 0 still returns the total, with no items.
            req.limit = Math.Min(500, Math.Max(0, req.limit));

            // BuildFilesWhereAsync returns a parameterised where clause and its argument list.
            // Each condition below appends a ? placeholder and adds its value to args in the same
            // order.
            var (anyScope, where, args) = await BuildFilesWhereAsync(req.objects, req.filter).ConfigureAwait(false);
            // With no object in scope, an empty page is returned without querying.
            if (!anyScope) return "{\"total\":0,\"offset\":" + req.offset + ",\"items\":[]}";
            // Bounds arrive in JavaScript milliseconds and become ticks: 10,000 ticks per
            // millisecond, offset by JsEpochTicks, so winFromMs 1500 becomes 15,000,000 +
            // JsEpochTicks. The from bound is inclusive and the to bound exclusive; a negative
            // value skips that bound.
            if (req.winFromMs >= 0) { where += " AND CreatedDateTicksUTC >= ?"; args.Add(req.winFromMs * 10000L + JsEpochTicks); }
            if (req.winToMs >= 0) { where += " AND CreatedDateTicksUTC < ?"; args.Add(req.winToMs * 10000L + JsEpochTicks); }
            // Only 0 or 1 filters on the timelapse flag; any other value returns both kinds.
            if (req.tl == 0 || req.tl == 1) { where += " AND IsTimelapse = ?"; args.Add(req.tl); }
            if (!String.IsNullOrEmpty(req.exclude)) { where += " AND Filename <> ?"; args.Add(req.exclude); }
            var argsArr = args.ToArray();
            try
            {
                // The count uses the same where clause and arguments as the page query, so total
                // and items describe the same set.
                var total = await AgentDatabase.Database.CountAgentFilesWhereAsync(where, argsArr).ConfigureAwait(false);
                var sb = new StringBuilder();
                sb.Append("{\"total\":").Append(total).Append(",\"offset\":").Append(req.offset).Append(",\"items\":[");
                // An offset at or past the total skips the page query; offset 1000 with total 800
                // returns total 800 and an empty items array.
                if (req.limit > 0 && req.offset < total)
                {
                    var rows = await AgentDatabase.Database.GetAgentFilesWindowAsync(where, argsArr, req.limit, req.offset, req.asc).ConfigureAwait(false);
                    bool first = true;
                    foreach (var f in rows)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        // Stored JSON descriptions are copied into the array as they are, without
                        // re-serialising.
                        var jd = f.JSONDescription;
                        if (jd != null && !jd.StartsWith("{\"ot\":"))
                            jd = null; //placeholder without a thumbnail, use the description
                        sb.Append(jd ?? AgentFile.Describe(f));
                    }
                }
                sb.Append("]}");
                return sb.ToString();
            }
            catch (Exception ex) { Logger.LogException(ex, "files-window"); return "{\"error\":\"Query failed\"}"; }
        }

        //server side bulk delete/archive for the selected range, the selection can be thousands of files, work on a background thread and push filesopprogress/filesopcomplete frames as it goes
        private static async Task<string> RunFilesOp(string data, RTCSession session)
        {
            FilesOpRequest req;
            // A payload that fails to deserialize gets the Invalid request reply.
            try { req = Json.Deserialize<FilesOpRequest>(data); }
            catch { req = null; }
            // Only delete, archive, lock and unlock are accepted.
            if (req?.objects == null || req.objects.Length == 0
                || (req.op != "delete" && req.op != "archive" && req.op != "lock" && req.op != "unlock")) return "{\"error\":\"Invalid request\"}";
            // An upper time bound is required, so files created after the bound are never touched
            // by the operation.
            if (req.winToMs < 0) return "{\"error\":\"winToMs required\"}";

            var (anyScope, where, args) = await BuildFilesWhereAsync(req.objects, req.filter).ConfigureAwait(false);
            if (!anyScope) return "{\"success\":true,\"total\":0}";
            where += " AND CreatedDateTicksUTC < ?";
            var args2 = new List<object>(args) { req.winToMs * 10000L + JsEpochTicks };
            if (req.exclude != null && req.exclude.Length > 0)
            {
                // More than 1000 excluded names are rejected outright. Otherwise each name gets
                // its own placeholder, so three names give "Filename NOT IN (?,?,?)".
                if (req.exclude.Length > 1000) return "{\"error\":\"Invalid request\"}";
                where += " AND Filename NOT IN (" + String.Join(",", Enumerable.Repeat("?", req.exclude.Length)) + ")";
                args2.AddRange(req.exclude);
            }
            var argsArr = args2.ToArray();
            try
            {
                var total = await AgentDatabase.Database.CountAgentFilesWhereAsync(where, argsArr).ConfigureAwait(false);
                // expect is the count the client saw. A larger total means more files now match,
                // so the request is refused and the new total is reported. An equal or smaller
                // total goes ahead, and a negative expect skips the check.
                if (req.expect >= 0 && total > req.expect) return "{\"error\":\"count changed\",\"total\":" + total + "}";
                if (total == 0) return "{\"success\":true,\"total\":0}";

                string op = req.op;
                // The work runs on a background task that is not awaited, so the reply carrying
                // the total goes out at once. Results arrive only as broadcasts, and exceptions
                // inside the task are only logged.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        int removed = 0, archived = 0, failed = 0, processed = 0, lastPc = 0;
                        const int chunkSize = 2500;
                        // Fetches every matching row in one call, using total as the limit, offset
                        // 0 and ascending order.
                        var rows = await AgentDatabase.Database.GetAgentFilesWindowAsync(where, argsArr, total, 0, true).ConfigureAwait(false);
                        // Lock and unlock set the flag on each row, as the single lock and unlock
                        // commands do, and report completion the same way.
                        if (op == "lock" || op == "unlock")
                        {
                            foreach (var f in rows)
                            {
                                if (Statics.ShuttingDown) break;
                                f.Locked = op == "lock";
                                // Each row is saved back through Statics.FileAdd after its flag
                                // changes. A shutdown stops the loop, and the completion message
                                // counts the rows processed up to that point.
                                await Statics.FileAdd(f).ConfigureAwait(false);
                                processed++;
                            }
                            RTCServer.SendToAll("filesopcomplete", (op == "lock" ? "Locked " : "Unlocked ") + processed + " files", null);
                            return;
                        }
                        // Rows are grouped per device type and id, because the audit and
                        // DeleteFiles each work on one control.
                        foreach (var grp in rows.GroupBy(e => (e.ObjectTypeId, e.ObjectId)))
                        {
                            if (Statics.ShuttingDown) break;
                            var ctrl = Statics.GetControl(grp.Key.ObjectTypeId, grp.Key.ObjectId);
                            // Groups whose control is gone, or whose directory cannot be archived
                            // during an archive, are skipped. Their files are never added to
                            // processed or to the summary counts.
                            if (ctrl == null) continue;
                            if (op == "archive" && !Helper.CanArchive(ctrl.Dir)) continue;
                            var names = grp.Select(e => e.Filename).ToList();
                            ConnectedUser.AuditFileOp(AuditWho(session), op == "archive", ctrl.ObjectName, names);
                            for (int i = 0; i < names.Count; i += chunkSize)
                            {
                                if (Statics.ShuttingDown) break;
                                // Names are passed to DeleteFiles in chunks of up to 2500; 6000
                                // names give chunks of 2500, 2500 and 1000.
                                var chunk = names.GetRange(i, Math.Min(chunkSize, names.Count - i));
                                var r = await StorageMonitor.Instance.DeleteFiles(ctrl, op == "archive", chunk, true, 0).ConfigureAwait(false);
                                removed += r.removed; archived += r.archived; failed += r.failed;
                                processed += chunk.Count;
                                //throttle the websocket traffic to whole percent steps
                                int pc = (int)(processed * 100L / total);
                                // Progress goes out only while work remains and only when the
                                // whole percent rises. With 10,000 files the frames read 25%, 50%
                                // and 75%; the last chunk is followed by filesopcomplete instead
                                // of 100%.
                                if (processed < total && pc > lastPc)
                                {
                                    lastPc = pc;
                                    RTCServer.SendToAll("filesopprogress", pc + "%", null);
                                }
                                //give the snapshot loop and archiver a breather between chunks
                                if (processed < total) await Task.Delay(50).ConfigureAwait(false);
                            }
                        }
                        // The summary uses the counts DeleteFiles reported: archived files for
                        // archive, removed files otherwise. A failure count is appended only when
                        // it is above zero.
                        var summary = op == "archive" ? "Archived " + archived + " files" : "Deleted " + removed + " files";
                        if (failed > 0) summary += " (" + failed + " failed)";
                        RTCServer.SendToAll("filesopcomplete", summary, null);
                    }
                    catch (Exception ex) { Logger.LogException(ex, "files-op worker"); }
                });
                return "{\"success\":true,\"total\":" + total + "}";
            }
            catch (Exception ex) { Logger.LogException(ex, "files-op"); return "{\"error\":\"Query failed\"}"; }
        }

        //photos delete/archive, the selection is the in-memory grab list and each entry names its device, so files are handed in name batches per device instead of rebuilding the where clause, audited per source device file
        private static async Task<string> RunPhotosOp(string data, RTCSession session)
        {
            PhotosOpRequest req;
            // A payload that fails to deserialize gets the Invalid request reply.
            try { req = Json.Deserialize<PhotosOpRequest>(data); }
            catch { req = null; }
            // Only delete and archive are accepted for photos.
            if (req?.objects == null || req.objects.Length == 0 || (req.op != "delete" && req.op != "archive"))
                return "{\"error\":\"Invalid request\"}";
            if (req.winToMs < 0) return "{\"error\":\"winToMs required\"}";
            try
            {
                // Rows come from the filtered grab list rather than the database, so the time
                // bound and exclusions are applied in memory.
                var rows = await GetGrabsFiltered(new PhotosWindowRequest { objects = req.objects, filter = req.filter }).ConfigureAwait(false);
                // Same millisecond-to-tick conversion as the file queries; only grabs strictly
                // before the bound are kept.
                var cut = req.winToMs * 10000L + JsEpochTicks;
                rows = rows.Where(e => e.TicksUtc < cut).ToList();
                if (req.exclude != null && req.exclude.Length > 0)
                {
                    if (req.exclude.Length > 1000) return "{\"error\":\"Invalid request\"}";
                    // Excluded names are matched ignoring case.
                    var excl = new HashSet<string>(req.exclude, StringComparer.OrdinalIgnoreCase);
                    rows = rows.Where(e => !excl.Contains(e.Name)).ToList();
                }
                int total = rows.Count;
                // Same expect rule as RunFilesOp: only a grown count is refused.
                if (req.expect >= 0 && total > req.expect) return "{\"error\":\"count changed\",\"total\":" + total + "}";
                if (total == 0) return "{\"success\":true,\"total\":0}";
                string op = req.op;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        int removed = 0, archived = 0, failed = 0, processed = 0, lastPc = 0;
                        const int chunkSize = 2500;
                        // Every grab is treated as belonging to a control of type 2, and grabs are
                        // grouped by its Oid.
                        foreach (var grp in rows.GroupBy(e => e.Oid))
                        {
                            if (Statics.ShuttingDown) break;
                            var ctrl = Statics.GetControl(2, grp.Key);
                            if (ctrl == null) continue;
                            if (op == "archive" && !Helper.CanArchive(ctrl.Dir)) continue;
                            // Each entry is passed to DeleteFiles as "grabs", the directory
                            // separator and the grab name.
                            var names = grp.Select(e => "grabs" + Statics.DS + e.Name).ToList();
                            ConnectedUser.AuditFileOp(AuditWho(session), op == "archive", ctrl.ObjectName, names);
                            for (int i = 0; i < names.Count; i += chunkSize)
                            {
                                if (Statics.ShuttingDown) break;
                                var chunk = names.GetRange(i, Math.Min(chunkSize, names.Count - i));
                                var r = await StorageMonitor.Instance.DeleteFiles(ctrl, op == "archive", chunk, true, 0).ConfigureAwait(false);
                                removed += r.removed; archived += r.archived; failed += r.failed;
                                processed += chunk.Count;
                                // Uses the same throttled percent reporting as RunFilesOp.
                                int pc = (int)(processed * 100L / total);
                                if (processed < total && pc > lastPc) { lastPc = pc; RTCServer.SendToAll("filesopprogress", pc + "%", null); }
                                if (processed < total) await Task.Delay(50).ConfigureAwait(false);
                            }
                        }
                        var summary = op == "archive" ? "Archived " + archived + " files" : "Deleted " + removed + " files";
                        if (failed > 0) summary += " (" + failed + " failed)";
                        RTCServer.SendToAll("filesopcomplete", summary, null);
                    }
                    catch (Exception ex) { Logger.LogException(ex, "photos-op worker"); }
                });
                return "{\"success\":true,\"total\":" + total + "}";
            }
            catch (Exception ex) { Logger.LogException(ex, "photos-op"); return "{\"error\":\"Query failed\"}"; }
        }

        //per-day counts for the grid histogram, split per device when perDevice is set so the selection can be coloured by source
        private static async Task<string> GetFilesHistogram(string data)
        {
            FilesHistogramRequest req;
            try { req = Json.Deserialize<FilesHistogramRequest>(data); }
            catch { req = null; }
            // A histogram needs no time bounds; only a missing object list makes the request
            // invalid.
            if (req?.objects == null || req.objects.Length == 0) return "{\"error\":\"Invalid request\"}";
            var (any, where, args) = await BuildFilesWhereAsync(req.objects, req.filter).ConfigureAwait(false);
            // With nothing in scope, the reply echoes the day offset and an empty devices or days
            // array, in the same shape as a full reply.
            if (!any) return "{\"off\":" + req.dayOffsetMin + (req.perDevice ? ",\"devices\":[]}" : ",\"days\":[]}");
            try
            {
                var argsArr = args.ToArray();
                if (req.perDevice)
                {
                    // The day offset in minutes is passed to the query and echoed back as off.
                    var rowsDev = await AgentDatabase.Database.GetAgentFilesDayCountsByDeviceAsync(where, argsArr, req.dayOffsetMin).ConfigureAwait(false);
                    // One builder per device is keyed by (oid, ot), and order keeps devices in the
                    // order they first appear in the query rows.
                    var buf = new Dictionary<(int oid, int ot), StringBuilder>();
                    var order = new List<(int, int)>();
                    foreach (var d in rowsDev)
                    {
                        var k = (d.Oid, d.Ot);
                        if (!buf.TryGetValue(k, out var arr))
                        {
                            buf[k] = arr = new StringBuilder("[");
                            order.Add(k);
                        }
                        // A builder that holds only "[" has length 1, so a comma goes before every
                        // pair except the first.
                        if (arr.Length > 1) arr.Append(',');
                        arr.Append('[').Append(d.D).Append(',').Append(d.C).Append(']');
                    }
                    var sb2 = new StringBuilder();
                    sb2.Append("{\"off\":").Append(req.dayOffsetMin).Append(",\"devices\":[");
                    bool first2 = true;
                    foreach (var k in order)
                    {
                        if (!first2) sb2.Append(',');
                        first2 = false;
                        // The ] appended here closes the days array opened in the builder. Rows
                        // (oid 5, ot 2, day 100, count 3) and (5, 2, 101, 1) give
                        // {"oid":5,"ot":2,"days":[[100,3],[101,1]]}.
                        sb2.Append("{\"oid\":").Append(k.Item1).Append(",\"ot\":").Append(k.Item2).Append(",\"days\":").Append(buf[k]).Append(']').Append('}');
                    }
                    sb2.Append("]}");
                    return sb2.ToString();
                }
                // Without perDevice, each row is one [day,count] pair covering all devices in
                // scope.
                var rows = await AgentDatabase.Database.GetAgentFilesDayCountsAsync(where, argsArr, req.dayOffsetMin).ConfigureAwait(false);
                var ds = new StringBuilder();
                ds.Append("{\"off\":").Append(req.dayOffsetMin).Append(",\"days\":[");
                bool first = true;
                foreach (var d in rows)
                {
                    if (!first) ds.Append(',');
                    first = false;
                    ds.Append('[').Append(d.D).Append(',').Append(d.C).Append(']');
                }
                ds.Append("]}");
                return ds.ToString();
            }
            catch (Exception ex) { Logger.LogException(ex, "files-histogram"); return "{\"error\":\"Query failed\"}"; }
        }

        /// <summary>
        /// Drops grab caches idle for more than ten minutes: index entries by their LastUse, and
        /// the merged list by _grabMergedAt.
        /// </summary>
        private static void SweepGrabCaches()
        {
            var cutoff = DateTime.UtcNow.AddMinutes(-10);
            lock (_grabLock)
            {
                // Stale keys are collected first and removed after the loop, because removing from
                // a Dictionary while enumerating it throws.
                List<int> stale = null;
                foreach (var kvp in _grabIndexes)
                    if (kvp.Value.LastUse < cutoff)
                        (stale ??= new List<int>()).Add(kvp.Key);
                if (stale != null) foreach (var k in stale) _grabIndexes.Remove(k);
                //drop the merged grab list too once idle
                if (_grabMerged != null && _grabMergedAt < cutoff)
                {
                    // The merged list and its key are cleared together, so the key never names a
                    // list that is gone.
                    _grabMerged = null;
                    _grabMergedKey = null;
                }
            }
        }
    }
}
