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
using SharedLogic.Utilities;

namespace AlmeLio.Server
{
    public static partial class JsonProcessor
    {
        //recording commands

        static async Task<CommandResult> LoadRecording(string command, int oid, int ot, string lc, string fullcmd, string data, RTCSession session, IAgentControl io)
        {
            switch (command)
            {
                case "mergerecordings":
                    if (Guid.TryParse(Statics.GetVar(fullcmd, "ident"), out var mergeIdent))
                    {
                        var merged = await RecordingMerger.Merge(mergeIdent);
                        // The merger returns either a JSON object, or an error key that is turned
                        // into a localized error response.
                        return CommandResult.Ok(merged.StartsWith("{") ? merged : FormatResponse(ResponseErrorTemplate, merged, lc, null, null), false);
                    }
                    // An ident that is not a GUID reports "notconnected".
                    return CommandResult.Ok(FormatResponse(ResponseErrorTemplate, "notconnected", lc, null, null), false);
                case "getrecentgrabs":
                    {
                        var oo = Statics.GetVar(fullcmd, "o");
                        //no -> virtual path from id="filesSectionGrabs" (external sefaults grabs); otherwise physical path under the resolved device dir
                        if (string.IsNullOrEmpty(oo) || oo == "no") return CommandResult.Ok($"{{\"files\":[],\"count\":0,\"ot\":0,\"path\":\"{Json.EscapeJs("/grabs" + Statics.DS)}\"}}", false);
                        // An unknown device gives the same empty grabs response as "no".
                        var gi = Statics.GetControls().FirstOrDefault(k => k.Ident == oo);
                        if (gi == null) return CommandResult.Ok($"{{\"files\":[],\"count\":0,\"ot\":0,\"path\":\"{Json.EscapeJs("/grabs" + Statics.DS)}\"}}", false);
                        // Device grabs are capped at 1000 entries and sorted by "ot". An empty
                        // user info is passed, not the session user.
                        return CommandResult.Ok(AccessControl.GetFiles(Statics.ResolveAccessPath(session, gi.Dir + "grabs", gi), "", false, true, false, true, 1000, "ot", new RTCSession.UserInfo(), false, true), false);
                    }
                case "accesscontrol":
                    var connectionPath = Statics.GetVar(fullcmd, "c");
                    //Require access if connection is secured
                    if (session != null && session.User != null && session.User.UserName.Length > 0)
                        return CommandResult.Ok(AccessControl.GetFiles(Statics.ResolveAccessPath(session, connectionPath), Statics.GetVar(fullcmd, "p"), true, Statics.GetVar(fullcmd, "s") == "true", Statics.GetVar(fullcmd, "h") == "true", Statics.GetVar(fullcmd, "js") == "true", 0, "", session.User), false);
                    // Unauthenticated requests pass false and a null user, so no per-user access
                    // filtering is requested.
                    return CommandResult.Ok(AccessControl.GetFiles(Statics.ResolveAccessPath(session, connectionPath), Statics.GetVar(fullcmd, "p"), false, Statics.GetVar(fullcmd, "s") == "true", Statics.GetVar(fullcmd, "h") == "true", Statics.GetVar(fullcmd, "js") == "true", 0, "", null), false);
                case "filesplaybackskip":
                    return CommandResult.Ok(Statics.GetPlaybackSkipIntervals(fullcmd), false);
                case "getfileslist":
                    return CommandResult.Ok(SessionMedia.GetFilesList(fullcmd, session), false);
                case "getfileslistpost":
                    return CommandResult.Ok(SessionMedia.GetFilesListPost(data, session), false);
                case "getthumbnails":
                    return CommandResult.Ok(io?.GetTimelineThumbnails(fullcmd, session), false);
                case "getdrivesizes":
                    return CommandResult.Ok(Statics.GetDriveSizes(), false);
                case "getplaybackframes":
                    return CommandResult.Ok(Statics.GetPlaybackFrames(fullcmd), false);
                case "getfileslistpostfull":
                    {
                        // This throws if the body is not JSON. Callers rely on the outer handler
                        // to catch it.
                        var eData = JsonNode.Parse(data);
                        Dictionary<long, long[]> intCache = CacheManager.Get("interval");
                        // For timelapse requests (tl == 1), a cached skip interval for this device
                        // short-circuits the listing. The end of the interval, skip[1], is
                        // reported as lastentry. Sending ignoreSkip "true" forces the full
                        // listing.
                        if (eData["ignoreSkip"]?.ToString() != "true" && (eData["tl"]?.ToString() ?? "-1") == "1")
                            if (intCache != null && intCache.TryGetValue(io.ObjectID, out var skip))
                                return CommandResult.Ok($"{{\"files\":[],\"count\":0,\"lastentry\":{skip[1]},\"path\":\"{Json.EscapeJs(Statics.GetVar(fullcmd, "id"))}\",\"skip\":true}}", false);
                        return CommandResult.Ok(SessionMedia.GetFilesListPost(data, session, true), false);
                    }
                case "dbtimelapseregenerate":
                    return CommandResult.Ok(TimelapseGenerator.DbRegenerate(fullcmd), false);
                case "dbtimelapselistruns":
                    return CommandResult.Ok(TimelapseGenerator.DbListRuns(fullcmd, session), false);
                case "dbtimelapsefiles":
                    return CommandResult.Ok(TimelapseGenerator.DbFiles(fullcmd), false);
                case "dbtimelapserundelete":
                    // This is the only timelapse command that asks the caller to persist objects
                    // after it runs.
                    return CommandResult.Ok(TimelapseGenerator.DbDelete(fullcmd), true);
                case "dbtimelapseupload":
                    return CommandResult.Ok(TimelapseGenerator.DbUpload(fullcmd), false);
                case "modirequest":
                    {
                        var eData = JsonNode.Parse(data);
                        DateTime dt;
                        var matchControl = Statics.GetControls().FirstOrDefault(control => control.Ident == eData["oid"]?.ToString());
                        // Object type 5 with a hosted module is answered by the module itself. A
                        // null file list is reported as ["OK"] with a count of 1.
                        if ((eData["ot"]?.ToString() == "5") && (Statics.AvailableHostModules.GetModuleByObjectId(eData["oid"]?.ToString()) != null))
                        {
                            int eOid = int.Parse(eData["oid"].ToString());
                            int eOt = Statics.GetOTByOID(eOid);
                            var files = Statics.AvailableHostModules.GetModuleByObjectId(eData["oid"]?.ToString())?.GetStorageRequestFiles(eOid, eOt);
                            return CommandResult.Ok($"{{\"files\":{Json.Serialize(files ?? new string[] { "OK" })},\"count\":{files?.Length ?? 1}}}", false);
                        }
                        else if (eData["diary"]?.ToString() == "y")
                        {
                            // The date "2024-01-02" becomes the folders 2024/01/02 under diary,
                            // using the platform folder separator.
                            string[] files = AccessControl.GetFilesForModi(Statics.ResolveAccessPath(session, matchControl.Dir + "diary" + Statics.GetFolderSep(true) + eData["date"].ToString().Replace('-', Statics.GetFolderSep(true)[0]) + Statics.GetFolderSep(true), matchControl), eData["extension"].ToString(), true, "", eData);
                            return CommandResult.Ok($"{{\"files\":{Json.Serialize(files)},\"count\":{files.Length}}}", false);
                        }
                        //no qualifier is limited to completed items; newstags switches the scan to one trusted temp folder
                        else if (!String.IsNullOrWhiteSpace(eData["date"].ToString()) && DateTime.TryParseExact(eData["date"].ToString(), new string[] { "yyyy-MM-dd", "yyyy_MM_dd", "y-M-d", "y_M_d" },
                                       System.Globalization.CultureInfo.InvariantCulture,
                                       System.Globalization.DateTimeStyles.None,
                                       out dt))
                        {
                            // Underscore dates become nested folders. Virtual cameras pass false
                            // for the completed-only flag.
                            string[] files = AccessControl.GetFilesForModi(Statics.ResolveAccessPath(session, matchControl.Dir + eData["date"].ToString().Replace('_', Statics.GetFolderSep(true)[0]) + Statics.GetFolderSep(true), matchControl), eData["extension"].ToString(), !(matchControl is Objects.VirtualCamera), eData["newstags"]?.ToString() == "y" ? Statics.StorageFolder + matchControl.ObjectName.Trim(Statics.InvalidFileNameChars) + Statics.GetFolderSep(true) + "newstags" + Statics.GetFolderSep(true) : "", eData);
                            return CommandResult.Ok($"{{\"files\":{Json.Serialize(files)},\"count\":{files.Length}}}", false);
                        }
                        else
                        {
                            // A blank or unparsable date scans the device root, with the
                            // completed-only flag off.
                            string[] files =
                                AccessControl.GetFilesForModi(
                                    Statics.ResolveAccessPath(session, matchControl.Dir + Statics.GetFolderSep(true), matchControl),
                                    eData["extension"].ToString(),
                                    false,
                                    eData["newstags"]?.ToString() == "y" ? Statics.StorageFolder + matchControl.ObjectName.Trim(Statics.InvalidFileNameChars) + Statics.GetFolderSep(true) + "newstags" + Statics.GetFolderSep(true) : "",
                                    eData);
                            return CommandResult.Ok(
                                $"{{\"files\":{Json.Serialize(files)},\"count\":{files.Length}}}",
                                false);
                        }
                    }
                case "generatedateindex":
                    // Hosted mode rejects this command before any path work is done.
                    if (Statics.HostedMode) return CommandResult.Ok(FormatResponse(ResponseErrorTemplate, "remotenotsupported", lc, null, null), false);
                    {
                        var diaryPath = AccessControl.GetMediaIndex(Statics.GetVar(fullcmd, "p"));
                        //diary snapshot goes on the local diaryMap instead of the realtime dateMap so it stays outside changes
                        var resDiary = Statics.GetVar(fullcmd, "r") == "d";
                        var controlMatch = Statics.GetControls().FirstOrDefault(control => control.Ident == Statics.GetVar(fullcmd, "oid"));
                        // The date map is only rebuilt for real devices; virtual cameras are
                        // skipped. A "t" value of "1" is passed through as the last flag.
                        if (controlMatch != null && !(controlMatch is Objects.VirtualCamera)) AccessRouter.BuildDateMap(controlMatch, diaryPath, true, resDiary, Statics.GetVar(fullcmd, "t") == "1");
                        // A diary path with a multi-character folder separator returns an empty
                        // object instead of a date log.
                        return CommandResult.Ok(Statics.GetFolderSep(true).Length > 1 && diaryPath.Contains("diary/") ? "{}" : DateMap.GetDateLog(diaryPath, resDiary), false);
                    }
                case "downloadalltimelapses":
                    {
                        // This throws if no control matches the broadcaster, and the outer handler
                        // then reports the failure.
                        var camId = int.Parse(Statics.GetControls().FirstOrDefault(control => control.Ident == Statics.GetVar(fullcmd, "broadcaster")).id.ToString());
                        var timelapse = TimelapseGenerator.DownloadAll(camId, Statics.GetVar(fullcmd, "sessionid"));
                        // A fresh GUID is issued on each response, independent of the sessionid
                        // that was passed in.
                        return CommandResult.Ok($"{{\"count\":{timelapse.count},\"sessionid\":\"{Guid.NewGuid()}\",\"archivesize\":{timelapse.archivesize} }}", false);
                    }
                case "getfoldertext": return CommandResult.Ok(Statics.GetFolderText(fullcmd), false);
            }
            return CommandResult.Unhandled;
        }
    }
}
