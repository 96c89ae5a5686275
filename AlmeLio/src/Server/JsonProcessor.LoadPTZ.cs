/*
 * Handles API commands for PTZ control, dewarp and tracking setup, detection-zone editing,
 * motion-map filtering of recordings, and digital zoom, navigation and playback control of live,
 * time-machine and file streams. LoadPTZ switches on the command string and reads each parameter
 * from fullcmd through Statics.GetVar or GetDouble. Most cases act on io when it is a Camera, or
 * on the RTC session, and leave their JSON text in resp. The zone-editing cases set saveObjects,
 * which is passed back in CommandResult.Ok, while updateOnline stays false throughout.
 */
using System;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Web;
using AlmeLio.Dewarp;
using AlmeLio.Objects;
using AlmeLio.Server.WebRTC;
using AlmeLio.SQL;
using AlmeLio.Utilities;

namespace AlmeLio.Server
{
    public static partial class JsonProcessor
    {
        #region "Load PTZ"

        /// <summary>
        /// Returns CommandResult.Unhandled only for unknown commands. A known command whose
        /// preconditions fail still returns Ok, with an empty response.
        /// </summary>
        private static async Task<CommandResult> LoadPTZ(string command, int oid, int ot, string lc, string fullcmd, string data, RTCSession session, IAgentControl io)
        {
            string resp = "";
            // Serializing the localized text escapes any quotes in it, so this stays valid JSON.
            string commandExecuted = "{\"status\":" + JsonSerializer.Serialize(LocRm.GetString("ok", lc)) + "}";
            string _commandNotFound = "{\"status\":" + JsonSerializer.Serialize(LocRm.GetString("objectnotfound", lc)) + "}";
            // Both flags go to CommandResult.Ok at the end. Only areaapply, areaadd and areadelete
            // set saveObjects.
            bool saveObjects = false, updateOnline = false;
            switch (command)
            {
                default:
                    return CommandResult.Unhandled;
                case "ptztracking":
                    // Only runs when ot equals 2. Any other value falls through to break and
                    // returns an empty response.
                    if (ot == 2)
                    {
                        var p = Statics.Cameras.FirstOrDefault(p => p.id == oid);
                        // A missing camera throws instead of returning an error JSON, so the
                        // failure surfaces to the caller.
                        if (p == null)
                            throw new Exception("Camera not found");

                        resp = Helper.GetResourceText("api/ptztracking.json");
                        // The PTZ command list is merged from io cast to Camera, while
                        // PopulateResponse below fills values from p, the camera found by oid.
                        resp = Statics.MergePTZCommands(resp, io as Camera);
                        var json = PopulateResponse(resp, p, lc);
                        resp = JsonSerializer.Serialize(json);
                    }
                    break;
                case "showdewarp":
                    if (ot == 2)
                    {
                        var p = Statics.Cameras.FirstOrDefault(p => p.id == oid);
                        if (p == null)
                            throw new Exception("Camera not found");

                        resp = Helper.GetResourceText("api/dewarp.json");

                        // Aggregate concatenates one formatted option per dewarp mode, with the
                        // serialized mode given as both format arguments. The quoted "MODES"
                        // placeholder in the template is then replaced by a JSON array.
                        var modesjson = System.Linq.Enumerable.Aggregate(DewarperHelper.Modes, "", (current, wm) => current + string.Format(optionTemplateTranslate, JsonSerializer.Serialize(wm), JsonSerializer.Serialize(wm)));
                        resp = resp.Replace("\"MODES\"", "[" + modesjson + "]");

                        // Uses the keys of QuadRectilinear.CameraModels the same way, replacing
                        // the quoted "MODELS" placeholder.
                        var modelsjson = System.Linq.Enumerable.Aggregate(QuadRectilinear.CameraModels, "", (current, wm) => current + string.Format(optionTemplate, JsonSerializer.Serialize(wm.Key), JsonSerializer.Serialize(wm.Key)));
                        resp = resp.Replace("\"MODELS\"", "[" + modelsjson + "]");

                        var json = PopulateResponse(resp, p, lc);
                        resp = JsonSerializer.Serialize(json);
                    }
                    break;
                case "getptzcommands":
                    // 999 marks that no ptzid was sent. Convert.ToInt32 throws on a non-numeric
                    // value.
                    var ptzid = Convert.ToInt32(Statics.GetVar(fullcmd, "ptzid", "999"));
                    if (io is not Camera cp)
                        break;
                    // Changes the provider in memory only, because saveObjects is not set by this
                    // command.
                    if (ptzid != 999)
                        cp.CameraObject.ptzprovider = ptzid;

                    // The bool prints as "True" or "False", so it is lowercased into a JSON
                    // literal; for example, provider -5 gives "isOnvif":true.
                    string mergecommand = "{\"elements\":\"PTZCOMMANDS\",\"isOnvif\":" +
                    (cp.CameraObject.ptzprovider == -5).ToString().ToLowerInvariant() +
                    "}";
                    resp = Statics.MergePTZCommandsWithImages(mergecommand, cp);
                    break;
                case "filtermap":
                    // The map is compared character by character, so a set cell is the character
                    // '1'.
                    var map = Statics.GetVar(fullcmd, "map", null);
                    if (!string.IsNullOrEmpty(map))
                    {
                        // Files are ordered newest first, so the returned tick list is newest
                        // first.
                        var files = (await AgentDatabase.Database.GetAgentFilesAsync(io).ConfigureAwait(false)).OrderByDescending(p => p.CreatedDateTicksUTC).ToList();
                        for (var i = 0; i < files.Count; i++)
                        {
                            var f = files[i];

                            var show = false;
                            // A file is kept only if its MotionMap has exactly the same length and
                            // shares at least one '1' position. For example, map "0110" keeps a
                            // file with "0100" (index 1) but drops one with "1001". A null
                            // MotionMap counts as empty and never matches a non-empty map.
                            if ((f.MotionMap ?? "").Length == map.Length)
                            {
                                for (var j = 0; j < map.Length; j++)
                                {
                                    if (map[j] == '1' && f.MotionMap[j] == '1')
                                    {
                                        show = true;
                                        break;
                                    }
                                }
                            }

                            if (!show)
                            {
                                files.RemoveAt(i);
                                // After RemoveAt, the next file has shifted into index i, so
                                // stepping back keeps it from being skipped.
                                i--;
                            }
                        }

                        // Each tick is written as a JSON string followed by a comma. The last
                        // comma is cut when the list is not empty, so two files give ["t1","t2"]
                        // and none gives [].
                        var sb = new StringBuilder("[");
                        foreach (var f in files)
                            sb.Append($"\"{f.CreatedDateTicksUTC}\",");
                        if (files.Count > 0) sb.Length--;
                        sb.Append(']');
                        resp = sb.ToString();
                    }
                    // With no map parameter, resp stays empty.
                    break;
            
                case "getarealist":
                    if (io is Camera cw)
                    {
                        var json = GetAreaList(cw);
                        resp = "{\"elements\":["+json+"]}";
                    }
                    break;
                case "areasload":
                    if (io is Camera c1r)
                    {
                        // One option per zone entry, with its serialized name and id as the format
                        // arguments. Trim strips commas left at either end of the concatenation.
                        var json = System.Linq.Enumerable.Aggregate(c1r.CameraObject.detector.zonemaps.entries, "", (current, a) => current + string.Format(optionTemplate, JsonSerializer.Serialize(a.name), JsonSerializer.Serialize(a.id)));

                        resp = "{\"elements\":["+json.Trim(',')+"]}";

                    }
                    break;
                case "areaapply":
                    if (io is Camera c32)
                    {
                        var areaid = Statics.GetVar(fullcmd, "id", null);
                        // When SetArea returns null, nothing is saved and the response is empty.
                        var ar = c32.SetArea(areaid);

                        if (ar == null)
                            break;

                        saveObjects = true;
                        // The map is inserted between quotes as it is, while the name is
                        // JSON-serialized.
                        resp = "{\"map\":\"" + ar.map + "\",\"name\":"+ JsonSerializer.Serialize(ar.name)+"}";
                    }
                    break;
                case "areaadd":
                    if (io is Camera c42)
                    {
                        var name = Statics.GetVar(fullcmd, "name", null);
                        var mapdata = Statics.GetVar(fullcmd, "data", null);
                        // Copies the entries to a list so the new one can be appended before
                        // reassigning.
                        var altered = c42.CameraObject.detector.zonemaps.entries.ToList();

                        var newentry = new ConfigurationData.objectsCameraDetectorZonemapsEntry()
                        {
                            id = Guid.NewGuid().ToString(),
                            map = mapdata,
                            name = name
                        };
                        altered.Add(newentry);
                        // Entries are re-sorted by name, and the new entry becomes the active zone
                        // map through both zonemapid and SetArea.
                        c42.CameraObject.detector.zonemaps.entries = altered.OrderBy(p => p.name).ToList();
                        c42.CameraObject.detector.zonemapid = newentry.id;
                        c42.SetArea(newentry.id);


                        saveObjects = true;
                        resp = "{\"id\":" + JsonSerializer.Serialize(newentry.id) + "}";
                    }

                    break;
                case "areadelete":
                    if (io is not Camera c52)
                        break;

                    var id = Statics.GetVar(fullcmd, "id", null);
                    // Removing by id leaves the list unchanged for an unknown id, but the objects
                    // are still marked for saving.
                    c52.CameraObject.detector.zonemaps.entries = c52.CameraObject.detector.zonemaps.entries.Where(p => p.id != id).ToList();

                    // Deleting the active zone clears zonemapid, so no zone is selected
                    // afterwards.
                    var cleared = id == c52.CameraObject.detector.zonemapid;

                    if (cleared)
                        c52.CameraObject.detector.zonemapid = "";

                    // Reports the name of the zone still active. It falls back to the localized
                    // default name when none matches, as after a clear.
                    var name2 = c52.CameraObject.detector.zonemaps.entries.FirstOrDefault(p => p.id == c52.CameraObject.detector.zonemapid)?.name ?? LocRm.GetString("json.default", lc);

                    saveObjects = true;
                    resp = "{\"actionResult\":\"ok\", \"success\":true, \"cleared\":"+ cleared.ToString().ToLowerInvariant()+", \"name\":" +JsonSerializer.Serialize(name2)+"}";

                    break;
                case "digilivezoom":
                    // The property pattern requires an enabled camera that is not in an error
                    // state and has a known native size. Otherwise nothing is done and the
                    // response is empty.
                    if (io is Camera { IsEnabled: true, ErrorState: false, NativeSize: { IsEmpty: false } } cw10)
                    {
                        // Position defaults to 0,0 and zoom to 1 when parameters are missing.
                        var x = GetDouble(fullcmd, "x", 0);
                        var y = GetDouble(fullcmd, "y", 0);
                        var z = GetDouble(fullcmd, "z", 1);

                        cw10?.DigitalZoom(x, y, z);
                        resp = commandExecuted;
                    }
                    break;

                case "digilivenav":
                    if (io is Camera { IsEnabled: true, ErrorState: false, NativeSize: { IsEmpty: false } } cw20)
                    {
                        var x = GetDouble(fullcmd, "x", 0);
                        var y = GetDouble(fullcmd, "y", 0);
                        var xpc = GetDouble(fullcmd, "xpc", 0);
                        var ypc = GetDouble(fullcmd, "ypc", 0);
                        // Only the exact text "true" enables shift.
                        var shift = Statics.GetVar(fullcmd, "shift", "false")=="true";

                        RTCServer.DigitalNavLive(session, cw20, x, y, xpc, ypc, shift);
                        resp = commandExecuted;
                    }
                    break;

                case "timemachinezoom":
                    // The time-machine and file-stream cases check only that io is a Camera, not
                    // its enabled or error state.
                    if (io is Camera cw2)
                    {
                        var x = GetDouble(fullcmd, "x", 0);
                        var y = GetDouble(fullcmd, "y", 0);
                        var z = GetDouble(fullcmd, "z", 1);
                        RTCServer.DigitalZoomTimeMachine(session, cw2, x, y, z);
                        resp = commandExecuted;
                    }
                    break;

                case "timemachinenav":
                    if (io is Camera)
                    {
                        var x = GetDouble(fullcmd, "x", 0);
                        var y = GetDouble(fullcmd, "y", 0);
                        RTCServer.DigitalNavTimeMachine(session, io as Camera, x, y);
                        resp = commandExecuted;
                    }

                    break;
                case "digifilezoom":
                    if (io is Camera)
                    {
                        var x = GetDouble(fullcmd, "x", 0);
                        var y = GetDouble(fullcmd, "y", 0);
                        var z = GetDouble(fullcmd, "z", 1);
                        RTCServer.DigitalZoomFileStream(session, io as Camera, x, y, z);
                        resp = commandExecuted;
                    }
                    break;

                case "digifilenav":
                    if (io is Camera)
                    {
                        var x = GetDouble(fullcmd, "x", 0);
                        var y = GetDouble(fullcmd, "y", 0);
                        RTCServer.DigitalNavFileStream(session, io as Camera, x, y);
                        resp = commandExecuted;
                    }
                    break;

                case "setplayspeed":
                    // Applies to the session whatever io is, and the rate defaults to 1.
                    var rate = GetDouble(fullcmd, "rate", 1);
                    RTCServer.SetPlaybackSpeed(session, rate);
                    resp = commandExecuted;
                    break;
                case "frameback":
                case "frameforward":
                    // frameforward steps +1 and frameback steps -1. The response stays empty.
                    RTCServer.MoveFrame(session, command == "frameforward" ? 1 : -1);
                    break;
                case "ptzcommand":
                    if (io is not Camera c7)
                        break;
                    // A missing or unparsable speed falls back to 1.
                    if (!float.TryParse(Statics.GetVar(fullcmd, "speed", "1"), out var speed))
                        speed = 1;
                    // The command is everything after the first "value=" in fullcmd, URL-decoded,
                    // so value must be the last parameter.
                    var valueloc = fullcmd.IndexOf("value=", StringComparison.Ordinal);
                    if (valueloc > -1)
                    {
                        var cmd = WebUtility.UrlDecode(fullcmd.Substring(valueloc + 6));
                        if (cmd != "")
                        {
                            try
                            {
                                // A direction command carries an integer cast to Enums.PtzCommand;
                                // for example, "ispydir_3" moves with (PtzCommand)3. A non-integer
                                // suffix breaks out of the switch, so the ok response is skipped.
                                if (cmd.StartsWith("ispydir_"))
                                {
                                    if (!int.TryParse(cmd.Replace("ispydir_", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var d))
                                        break;
                                    await c7.PTZ.Move((Enums.PtzCommand)d, true, speed);

                                }
                                else
                                {
                                    // Any other text is passed to the PTZ controller unchanged.
                                    c7.PTZ.Command(cmd);
                                }

                            }
                            catch(Exception ex)
                            {
                                // Failures are only logged, and the response still reports ok.
                                Logger.LogException(ex);
                            }
                        }
                    }

                    resp = commandExecuted;
                    break;
                case "ptzpresetdelete":
                    if (io is not Camera c82)
                        break;
                    var preset3 = Statics.GetVar(fullcmd, "value", null);
                    // Starts as a localized not-supported error and is replaced by ok only when
                    // the PTZ call returns true.
                    resp = FormatResponse(ResponseErrorTemplate, LocRm.GetString("notsupported", lc));
                    // An empty preset skips the delete call.
                    if (preset3 != "" && await c82.PTZ.DeletePreset(preset3))
                        resp = commandExecuted;
                    break;
                case "ptzpresetphoto":
                    if (io is not Camera c9)
                        break;
                    var preset4 = Statics.GetVar(fullcmd, "value", null);
                    resp = FormatResponse(ResponseErrorTemplate, LocRm.GetString("notsupported", lc));
                    // The preset value is passed as both arguments.
                    if (await c9.PTZ.PhotoPreset(preset4, preset4))
                        resp = commandExecuted;
                    break;
                case "ptzpresetedit":
                    if (io is not Camera c10)
                        break;
                    var preset5 = Statics.GetVar(fullcmd, "value", null);
                    var name5 = Extensions.Safe(Statics.GetVar(fullcmd, "name", null)); 
                    resp = FormatResponse(ResponseErrorTemplate, LocRm.GetString("notsupported", lc));
                    // The name is passed first, then the preset value.
                    if (await c10.PTZ.EditPreset(name5, preset5).ConfigureAwait(false))
                        resp = commandExecuted;
                    break;
                case "ptzpresetcreate":
                    if (io is Camera c11)
                    {
                        var name = Extensions.Safe(Statics.GetVar(fullcmd, "name", null));
                        var token = Statics.GetVar(fullcmd, "token", null);
                        // The response is ok up front, so an empty name returns ok without
                        // creating a preset.
                        resp = commandExecuted;

                        if (name != "")
                        {
                            var sr = await c11.PTZ.AddPreset(name, token).ConfigureAwait(false);

                            // A null or empty result means the preset was not created. Otherwise
                            // the returned text is reported after the localized "savedas" message.
                            if (string.IsNullOrEmpty(sr))
                            {
                                resp = FormatResponse(ResponseErrorTemplate, LocRm.GetString("notsupported", lc));
                            }
                            else
                            {
                                resp = "{\"message\":" + JsonSerializer.Serialize(LocRm.GetString("savedas", lc) + " " + sr) + "}";
                            }
                        }

                    }

                    break;
            }

            // Every handled case reaches here, including those that set no response.
            return CommandResult.Ok(resp, saveObjects, updateOnline);

        }
        #endregion
    }
}
