using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Web;

using AlmeLio.Imaging;
using AlmeLio.AI.ONNX;
using AlmeLio.Analytics;
using AlmeLio.Objects;
using AlmeLio.SQL;
using AlmeLio.Server.WebRTC;
using AlmeLio.Utilities;

namespace AlmeLio.Server;

public static partial class JsonProcessor
{
    /// <summary>
    /// Runs one configuration command by switching on its name. Each case changes in-memory config
    /// (Statics collections, camera or microphone objects, user settings, or the investigations
    /// database) and sets a JSON response. Unknown commands return CommandResult.Unhandled before
    /// any shared post-processing. Otherwise io.Apply may run once, and the response is wrapped
    /// with the action-result flags. In the liveupdate switch, ot 1 selects a microphone and ot 2 a
    /// camera, each looked up by oid.
    /// </summary>
    private static async Task<CommandResult> SaveConfig(string command, JsonNode d, int oid, int ot, string lc, WebRTC.RTCSession session, IAgentControl io)
    {
        // Cases that never assign response, such as saveviews, motionzones, screenarea, line,
        // polygon, pip and the microphone path of liveupdate, reply with this default.
        string response = ok;
        bool reloadSchedules = false;
        // Set to true only by editschedule and the four user-settings cases, and handed to
        // CommandResult.Ok unchanged.
        bool processActionResult = false;
        // Set only by liveupdate when the request does not come from a plugin, so that io.Apply
        // runs once after the switch.
        bool applyConfig = false;
        var origin = "";
        // Lower-cased so that any casing of "plugin" matches. A missing origin leaves an empty
        // string, which every plugin check treats as a non-plugin request.
        if (d["origin"] != null) origin = d["origin"].ToString().ToLowerInvariant();

        switch (command)
        {
            // "ident" is either "new" or a zero-based index. The index counts only the schedule
            // entries of this object and type, not the whole schedule. For example, if
            // Statics.Schedule holds entries for objects A, B, A and the request is for A with
            // ident "1", the third global entry is edited.
            case "editschedule":
                response = "{\"actionResult\":\"reloadSchedule\"}";


                ConfigurationData.objectsScheduleEntry item = null;

                if (d["ident"].ToString() == "new")
                {
                    // A new entry gets these defaults and is added to the global schedule before
                    // PopulateObject fills it from the request.
                    item = new ConfigurationData.objectsScheduleEntry { active = true, time = 0, daysofweek = "", objectid = oid, objecttypeid = ot, parameter = "", typeid = 0 };
                    Statics.Schedule.Add(item);
                }
                else
                {
                    var scheduleEntries = Statics.Schedule.Where(p => p.objecttypeid == ot && p.objectid == oid).ToList();
                    var index = Convert.ToInt32(d["ident"].ToString());
                    // An index past the end leaves item null, so nothing is changed and
                    // ReloadSchedule is skipped. The reloadSchedule response is still sent.
                    if (index < scheduleEntries.Count)
                        item = scheduleEntries[index];
                }

                if (item != null)
                {
                    PopulateObject(d, item);
                    // A null io skips the reload, but the edited entry stays in Statics.Schedule.
                    io?.ReloadSchedule();
                }
                processActionResult = true;
                break;

            case "editptzschedule":
                response = "{\"actionResult\":\"reloadPTZSchedule\"}";

                // First throws if no camera has this id, so this case requires an existing camera.
                var ptzcamera = Statics.Cameras.First(p => p.id == oid);
                var camobj = Statics.GetControl(ptzcamera);
                ConfigurationData.objectsCameraPtzscheduleEntry schedule = null;

                if (d["ident"].ToString() == "new")
                {
                    schedule = new ConfigurationData.objectsCameraPtzscheduleEntry();
                    // The new entry is filled before it joins the list. entries is then replaced
                    // by a fresh list that holds the old entries plus the new one.
                    PopulateObject(d, schedule);

                    var schedulelist = ptzcamera.ptzschedule.entries.ToList();
                    schedulelist.Add(schedule);
                    ptzcamera.ptzschedule.entries = schedulelist;
                }
                else
                {

                    // Existing PTZ schedule entries are found by their string id. Patrol entries
                    // below are found by list index instead. An unmatched id changes nothing.
                    var schedule1 = ptzcamera.ptzschedule.entries.FirstOrDefault(p => p.id == d["ident"].ToString());

                    if (schedule1 != null)
                        PopulateObject(d, schedule1);
                }

                // The sunrise schedule is recomputed after both adds and edits.
                camobj.PTZ.UpdateSunRiseSchedule();

                // Only newly added entries are checked. For example, count 100 and repeat 900 give
                // 90000, which is at least 86400. Repeat is then set to 0 and the reload response
                // is replaced by the ptzrepeattimelimit error. The entry itself stays in the list.
                if (schedule != null && schedule.count * schedule.repeat >= 86400) // 24 hours in seconds
                {
                    schedule.repeat = 0; // break immidiately
                    response = FormatResponse(ResponseErrorTemplate, "ptzrepeattimelimit", lc);
                }

                break;

            // Patrol entries are addressed by a zero-based index into the camera's patrol list, or
            // by "new" to append one. Unlike the PTZ schedule, no sunrise refresh follows.
            case "editptzpatrol":

                response = "{\"actionResult\":\"reloadPTZPatrol\"}";

                var ptzcamera1 = Statics.Cameras.First(p => p.id == oid);
                var camobj1 = Statics.GetControl(ptzcamera1);

                ConfigurationData.objectsCameraPtzpatrolEntry pschedule = null;

                if (d["ident"].ToString() == "new")
                {
                    pschedule = new ConfigurationData.objectsCameraPtzpatrolEntry { command = "", delay = 0 };
                    PopulateObject(d, pschedule);

                    var schedulelist = ptzcamera1.ptzpatrol.entries.ToList();
                    schedulelist.Add(pschedule);
                    ptzcamera1.ptzpatrol.entries = schedulelist;
                }
                else
                {
                    var scheduleindex = Convert.ToInt32(d["ident"].ToString());
                    var schedulelist = ptzcamera1.ptzpatrol.entries.ToList();

                    // An index past the end changes nothing, and the reloadPTZPatrol response is
                    // still sent.
                    if (scheduleindex < schedulelist.Count)
                    {
                        pschedule = schedulelist[scheduleindex];
                        PopulateObject(d, pschedule);
                    }
                }



                break;

            case "savetask":
                // "ind" of -1 means a new entry that is appended after validation. Any other value
                // edits the entry at that zero-based position in place. The list is copied and
                // then written back to actionEntries.
                var actionTask = Statics.Actions.FirstOrDefault(p => p.ident == d["ident"]?.ToString());
                var taskEntryIndex = Convert.ToInt32(d["ind"].ToString());
                var taskEntries = actionTask.actionEntries.ToList();
                var taskEntry = new ConfigurationData.objectsActionsEntryEntry();

                if (taskEntryIndex > -1)
                    taskEntry = taskEntries[taskEntryIndex];

                PopulateObject(d, taskEntry);

                // For restricted alert types, "/" is first rewritten to Statics.DS so that one
                // Contains check catches both separator styles. For example, "a/b" becomes "a" +
                // DS + "b", which contains DS, so param1 is cleared. The entry is still saved with
                // the cleared value.
                if (Helper.WebRestrictedAlertTypes.Contains(taskEntry.type))
                {
                    taskEntry.param1 = taskEntry.param1.Replace("/", Statics.DS);
                    if (taskEntry.param1.Contains(Statics.DS))
                    {
                        response = FormatResponse(ResponseErrorTemplate, "nopathsallowed", lc);
                        taskEntry.param1 = "";
                    }
                }

                // A new entry is appended only after param1 has been checked, so it never carries
                // a rejected path.
                if (taskEntryIndex == -1)
                    taskEntries.Add(taskEntry);

                actionTask.actionEntries = taskEntries;
                response = "{\"ident\":\"" + actionTask.ident + "\"}";
                break;

            case "removeactionentry":
                // The index is zero-based. RemoveAt throws when it is out of range, so the entry
                // list is only reassigned after a valid removal.
                var removeTask = Statics.Actions.FirstOrDefault(p => p.ident == d["ident"]?.ToString());
                var removeIndex = Convert.ToInt32(d["index"].ToString());
                var removeEntries = removeTask.actionEntries.ToList();
                removeEntries.RemoveAt(removeIndex);
                removeTask.actionEntries = removeEntries;
                response = "{\"ident\":\"" + removeTask.ident + "\"}";
                break;

            // Swaps the entry at "index" with the one at index + offset. An offset of -1 moves it
            // up and +1 moves it down. For example, index 2 with offset -1 swaps positions 2 and
            // 1.
            case "moveactionentry":
                var moveTask = Statics.Actions.FirstOrDefault(p => p.ident == d["ident"]?.ToString());
                var moveIndex = Convert.ToInt32(d["index"].ToString());
                var moveOffset = Convert.ToInt32(d["offset"].ToString());
                var moveEntries = moveTask.actionEntries.ToList();
                var moveTarget = moveIndex + moveOffset;

                // A target outside the list leaves the order untouched, but the task ident is
                // still returned.
                if (moveTarget >= 0 && moveTarget < moveEntries.Count)
                {
                    var movedEntry = moveEntries[moveIndex];
                    moveEntries[moveIndex] = moveEntries[moveTarget];
                    moveEntries[moveTarget] = movedEntry;
                    moveTask.actionEntries = moveEntries;
                }

                response = "{\"ident\":\"" + moveTask.ident + "\"}";
                break;

            case "setplanimage":
                // The upload is capped at 20971520 bytes (20 MB). The image ends up as
                // {planindex}.png in the Floorplans folder or in a per-user subfolder.
                byte[] bytes = DecodeBase64Upload(d["base64"]?.ToString(), 20971520, "floorplan");

                Directory.CreateDirectory(string.Concat(Statics.AppDataPath, "Floorplans"));

                int floorplanIndex = Convert.ToInt32(d["planindex"]?.ToString());

                var floorplanIdent = d["ident"]?.ToString();
                // Folder choice: an empty or missing ident, or a non-GUID ident, uses the shared
                // folder. The GUID of a user with ownViews uses that user's subfolder (ident plus
                // DS). The GUID of a user without ownViews falls back to the shared folder. A GUID
                // matching no user is kept as a subfolder name.
                if (floorplanIdent != "")
                {
                    if (Guid.TryParse(floorplanIdent, out _))
                    {
                        var floorplanUser = Statics.Conf.Users.FirstOrDefault(p => p.ident == floorplanIdent);
                        if (floorplanUser != null)
                            floorplanIdent = floorplanUser.ownViews ? floorplanIdent + Statics.DS : "";
                    }
                    else
                    {
                        floorplanIdent = "";
                    }
                }

                var floorplansDir = Path.Combine(Statics.AppDataPath, "Floorplans");
                // GetSafePath is used only when a subfolder was chosen. An empty ident writes
                // straight into the Floorplans root.
                string saveFloorPlanDir = string.IsNullOrEmpty(floorplanIdent) ? floorplansDir : AlmeLio.Utilities.ArchiveHelpers.GetSafePath(floorplansDir, floorplanIdent);

                if (!Directory.Exists(saveFloorPlanDir))
                {
                    Directory.CreateDirectory(saveFloorPlanDir);
                }

                // The file is named only by the plan index, so uploading the same index again
                // overwrites the previous image.
                var tmp = Path.Combine(saveFloorPlanDir, $"{floorplanIndex}.png");
                File.WriteAllBytes(tmp, bytes);
                FileOperations.SetFilePermissions(tmp);

                response = "{\"actionResult\":\"planuploaded\"}";

                break;

            case "uploadresource":

                var filebase64 = d["base64"]?.ToString();
                var type1 = d["type"]?.ToString();
                // ONNX models use the MaxResourceUploadBytes cap, and every other type uses 20 MB.
                // Decoding happens before the type switch, so the cap applies even to unrecognised
                // types. Those types write nothing and reply ok.
                var maxFileSize = type1 == "onnx" ? MaxResourceUploadBytes : 20971520; //20MB
                var fileBytes = DecodeBase64Upload(filebase64, maxFileSize, "resource");
                // Path.GetFileName drops any directory part of the client-supplied name, so the
                // file lands directly in the target folder.
                var fileName = Path.GetFileName(d["filename"]?.ToString());
                var fileExt = Path.GetExtension(fileName).ToLowerInvariant();

                switch (type1)
                {
                    case "sound":
                        // The extension is compared lower-cased, so ".WAV" is accepted.
                        // WriteAllBytes replaces any existing sound with the same name.
                        if (string.IsNullOrWhiteSpace(fileName) || (fileExt != ".wav" && fileExt != ".mp3" && fileExt != ".ogg"))
                        {
                            response = FormatResponse(ResponseErrorTemplate, "audiofileformat", lc);
                        }
                        else
                        {
                            Directory.CreateDirectory(string.Concat(Statics.AppDataPath, "sounds"));
                            var temo = Path.Combine(Statics.AppDataPath, "sounds", fileName);
                            File.WriteAllBytes(temo, fileBytes);
                            FileOperations.SetFilePermissions(temo);
                            response = "{\"actionResult\":\"fileuploaded\"}";
                        }
                        break;

                    case "overlay":

                        // Only .png names are accepted, in any casing. The image content itself is
                        // not inspected here.
                        if (string.IsNullOrWhiteSpace(fileName) || (fileExt != ".png"))
                        {
                            response = FormatResponse(ResponseErrorTemplate, "pngfilesonly", lc);
                        }
                        else
                        {

                            Directory.CreateDirectory(string.Concat(Statics.AppDataPath, "Overlays"));
                            var tempo = Path.Combine(Statics.AppDataPath, "Overlays", fileName);
                            File.WriteAllBytes(tempo, fileBytes);
                            FileOperations.SetFilePermissions(tempo);
                            response = "{\"actionResult\":\"fileuploaded\"}";

                        }


                        break;


                    case "logo":

                        // The logo format comes from the file bytes, not from the name. Bytes that
                        // match no browser type throw NotSupportedException instead of returning
                        // an error response.
                        var mimetype = Imaging.Decoder.GetBrowserMimeType(fileBytes);

                        if (mimetype == null)
                            throw new NotSupportedException("Unsupported logo image format.");

                        // The decoder is rented from a shared pool. The finally block returns it
                        // even when decoding throws.
                        var res = DecoderPool.Pool.Get();
                        try
                        {
                            using (var img = res.DecodeSingleImageBgra(fileBytes) ?? throw new ApplicationException("Logo image could not be decoded."))
                            {
                                var logosize = img.Size;

                                // Either side over 200 pixels is rejected. For example, 200x150 is
                                // accepted and 201x50 is rejected. A rejected logo leaves the
                                // current logo settings unchanged.
                                if (logosize.Width > 200 || logosize.Height > 200)
                                {
                                    response = FormatResponse(ResponseErrorTemplate, "icontoolarge", lc);

                                }
                                else
                                {
                                    Statics.Conf.ShowLogo = true;
                                    // The logo is kept in the configuration as a string that
                                    // starts with "data:{mimetype};base64,", and ShowLogo is
                                    // switched on together with it.
                                    Statics.Conf.Logo = $"data:{mimetype};base64,".ToBase64StringPooled(fileBytes);
                                    response = "{\"actionResult\":\"fileuploaded\"}";
                                }

                            }
                        }
                        finally
                        {
                            DecoderPool.Pool.Return(res);
                        }

                        break;

                    case "onnx":
                        // Model names must end in .onnx, in any casing. Models are written into
                        // ModelHelper.ModelsPath under the uploaded name.
                        if (!fileName.ToLowerInvariant().EndsWith(".onnx"))
                        {
                            response = FormatResponse(ResponseErrorTemplate, "onnxfilesonly", lc);
                        }
                        else
                        {
                            var filePath = Path.Combine(ModelHelper.ModelsPath, fileName);
                            File.WriteAllBytes(filePath, fileBytes);
                            FileOperations.SetFilePermissions(filePath);
                            response = "{\"actionResult\":\"fileuploaded\"}";
                        }
                        break;
                }

                break;

            case "savelayout":
                // The whole rectangle list is rebuilt from "positions" on every save. A missing
                // positions array produces a layout with no rectangles.
                var newlayoutname = d["newname"]?.ToString().Trim();
                var rects = new List<ConfigurationData.layoutsLayoutRectangle>();

                var jarray = d["config"]["positions"]?.AsArray() ?? new JsonArray();

                foreach (var jayson in jarray)
                {
                    var coords = jayson["coordinates"];

                    // Coordinates are joined as "x,y,w,h". For example, x 10, y 0, w 50, h 100
                    // gives "10,0,50,100". Missing numeric or boolean fields become 0 or false,
                    // because Convert returns those for a null string.
                    var rect = new ConfigurationData.layoutsLayoutRectangle
                    {
                        coordinates = $"{coords["x"]},{coords["y"]},{coords["w"]},{coords["h"]}",
                        index = Convert.ToInt32(jayson["index"]?.ToString()),
                        interval = Convert.ToInt32(jayson["interval"]?.ToString()),
                        mode = jayson["mode"]?.ToString(),
                        optimiseAR = Convert.ToDouble(jayson["optimiseAR"]?.ToString()),
                        skipOffline = Convert.ToBoolean(jayson["skipOffline"]?.ToString()),
                        showDefaultDevice = Convert.ToBoolean(jayson["showDefaultDevice"]?.ToString())
                    };

                    rects.Add(rect);
                }


                // "new" creates a layout with a freshly generated GUID ident. Any other ident must
                // match an existing layout, or First throws. Both paths persist through
                // SaveLayouts.
                if (d["config"]["ident"]?.ToString() == "new")
                {
                    var cfg = new ConfigurationData.layoutsLayout { name = newlayoutname };
                    cfg.main = Convert.ToInt32(d["config"]["main"]?.ToString());
                    cfg.ident = Guid.NewGuid().ToString();
                    cfg.rectangles = rects;

                    Statics.LayoutConfigs.Add(cfg);
                }
                else
                {

                    var layoutcfg = Statics.LayoutConfigs.First(p => p.ident == d["config"]["ident"].ToString());
                    layoutcfg.name = newlayoutname;
                    layoutcfg.main = Convert.ToInt32(d["config"]["main"]?.ToString());
                    layoutcfg.rectangles = rects;

                }
                Statics.SaveLayouts();
                response = "{\"actionResult\":\"reloadLayouts\"}";

                break;

            case "savefilters":
                // Each settings case stores the serialized JSON of one request node under the user
                // ident, tagged with the setting type. Only savefilters tolerates a missing ident.
                Statics.UserSettingsUpdate(d["ident"]?.ToString(), JsonSerializer.Serialize(d["filters"])
                    , Enums.UserSettingsType.Filters);
                processActionResult = true;
                response = ok;
                break;

            case "saveplans":
                Statics.UserSettingsUpdate(d["ident"].ToString(),
                    JsonSerializer.Serialize(d["plans"]), Enums.UserSettingsType.Plans);
                processActionResult = true;
                response = ok;
                break;

            case "saveviews":
                Statics.UserSettingsUpdate(d["ident"].ToString(), JsonSerializer.Serialize(d["views"])
                    , Enums.UserSettingsType.Views);
                processActionResult = true;
                break;

            case "savekeymap":
                Statics.UserSettingsUpdate(d["ident"].ToString(), JsonSerializer.Serialize(d["keymap"])
                    , Enums.UserSettingsType.KeyMap);
                processActionResult = true;
                response = ok;
                break;

            case "liveupdate":

                // Non-plugin requests are copied onto the microphone or camera. Old values are
                // snapshotted first so that follow-up work runs only for fields that changed.
                // Plugin requests are forwarded whole to the plugin instead, and applyConfig stays
                // false for them.
                if (origin != "plugin")
                {
                    applyConfig = true;

                    switch (ot)
                    {
                        case 1:
                            var mic = Statics.Microphones.FirstOrDefault(p => p.id == oid);
                            if (mic == null) break;
                            // The snapshots must be taken before PopulateObject overwrites the
                            // fields. A changed source index clears sourcename, and a changed
                            // location reloads schedules.
                            var oldmicsrc = mic.settings.sourceindex;
                            var oldmicloc = mic.locationIndex;
                            PopulateObject(d, mic);

                            if (mic.settings.sourceindex != oldmicsrc) mic.settings.sourcename = "";
                            if (mic.locationIndex != oldmicloc) io?.ReloadSchedule();

                            break;
                        case 2:

                            var camera = Statics.Cameras.FirstOrDefault(p => p.id == oid);
                            if (camera == null) break;
                            // Snapshots of every field whose change needs extra work after the
                            // request is applied.
                            var oldcamsource = camera.settings.sourceindex;
                            var oldfillmode = camera.settings.fillmode;
                            var oldtimestampfontsize = camera.settings.timestampfontsizeauto;
                            var oldlocIndex = camera.locationIndex;
                            var oldptz = camera.ptzprovider;

                            var oldobjrec = camera.objectdetect.aiident;
                            var oldfacerec = camera.face.aiident;
                            var oldlprrec = camera.lpr.aiident;

                            var olddetecttype = camera.detector.type;
                            var oldalert = camera.alerts.aidescribe;
                            var oldprovider = camera.openai.provider;

                            PopulateObject(d, camera);


                            // Switching to another source clears the substream setting.
                            if (camera.settings.sourceindex != oldcamsource) camera.settings.substream = "";
                            if (camera.locationIndex != oldlocIndex)
                            {

                                // io is cast directly to Camera here, so for object type 2 it is
                                // expected to be a camera. A null io skips both calls.
                                io?.ReloadSchedule();
                                ((Camera)io)?.PTZ.UpdateSunRiseSchedule();
                            }
                            if (camera.settings.fillmode != oldfillmode) RTCServer.ResetLiveStreamLayouts();


                            // Clamps the font size to the range 5 to 100 on every update. For
                            // example, 3 becomes 5, 150 becomes 100, and 40 stays 40.
                            camera.settings.timestampfontsize = Math.Min(Math.Max(camera.settings.timestampfontsize, 5), 100);

                            if (camera.ptzprovider != oldptz) ((Camera)io)?.PTZ.Reset();
                            if (camera.settings.timestampfontsizeauto != oldtimestampfontsize) ((Camera)io)?.UpdateResources();


                            // These checks run in order, and each match overwrites response. When
                            // several sections change, the last one wins. For example, changing
                            // both the face model and the AI provider reloads only the askai
                            // section.
                            if (oldobjrec != camera.objectdetect.aiident) response = $"{{\"actionResult\":\"reloadsection\", \"cmd\":\"editobject\",\"ident\":\"objrec\"}}";
                            if (oldfacerec != camera.face.aiident) response = $"{{\"actionResult\":\"reloadsection\", \"cmd\":\"editobject\",\"ident\":\"facerec\"}}";
                            if (oldlprrec != camera.lpr.aiident) response = $"{{\"actionResult\":\"reloadsection\", \"cmd\":\"editobject\",\"ident\":\"lprrec\"}}";
                            if (olddetecttype != camera.detector.type) response = $"{{\"actionResult\":\"reloadsection\", \"cmd\":\"editobject\",\"ident\":\"detector\"}}";
                            if (oldalert != camera.alerts.aidescribe) response = $"{{\"actionResult\":\"reloadsection\", \"cmd\":\"editobject\",\"ident\":\"alerts\"}}";
                            if (oldprovider != camera.openai.provider) response = $"{{\"actionResult\":\"reloadsection\", \"cmd\":\"editobject\",\"ident\":\"askai\"}}";
                            break;
                    }

                }
                else
                {
                    // A missing plugin or a missing SetConfiguration method ends the case quietly
                    // with the default ok response.
                    var plugin = io?.Plugin;

                    if (plugin == null) break;
                    var method = plugin.GetType().GetMethod("SetConfiguration");
                    if (method == null) break;
                    // The plugin receives the entire request node serialized as JSON text.
                    method.Invoke(plugin, new object[] { JsonSerializer.Serialize(d) }); //own serialization method - send to plugin the same format as it is already
                }
                break;

            case "editinvestigation":

                var ident = d["ident"]?.ToString();
                // Fields are read by position in the first section: item 0 is the open state, item
                // 1 the name, and item 2 the notes.
                var state = Convert.ToBoolean((d["sections"][0]["items"][0]["value"]?.ToString()));
                var name = d["sections"][0]["items"][1]["value"]?.ToString();
                var notes = d["sections"][0]["items"][2]["value"]?.ToString();

                // "-1" creates a new investigation with ID 0, stamped with the current UTC time.
                if (ident == "-1")
                {
                    var item1 = new Investigations
                    {
                        Name = name,
                        Notes = notes,

                        Date = DateTime.UtcNow,
                        ID = 0,
                        Open = state
                    };

                    await AgentDatabase.Database.SaveInvestigationAsync(item1).ConfigureAwait(false);
                }
                else
                {
                    // All investigations are loaded and matched by comparing each ID's string form
                    // with ident. An unknown ident saves nothing.
                    var investigation1 = (await AgentDatabase.Database.GetInvestigations().ConfigureAwait(false)).FirstOrDefault(p => p.ID.ToString() == ident);
                    if (investigation1 != null)
                    {
                        investigation1.Name = name;
                        investigation1.Notes = notes;
                        investigation1.Open = state;
                        await AgentDatabase.Database.SaveInvestigationAsync(investigation1).ConfigureAwait(false);

                    }

                }
                break;

            case "motionzones":

                var cam4 = Statics.Cameras.FirstOrDefault(p => p.id == oid);
                if (cam4 == null) break;

                if (origin != "plugin")
                {
                    // Without "bindto", the detector zone map is set directly. Otherwise "bindto"
                    // names the target map, and unrecognised values fall back to the detector map.
                    if (d["bindto"] == null)
                    {
                        cam4.detector.zonemap = d["zonemap"]?.ToString();
                    }
                    else
                    {
                        var bindto = d["bindto"]?.ToString();
                        switch (bindto)
                        {
                            case "settings.maskzonemap":
                                cam4.settings.maskzonemap = d["zonemap"]?.ToString();
                                // Saving a mask that contains no '0' character broadcasts the
                                // localised "scenemasked" message to all connected clients.
                                if (!cam4.settings.maskzonemap.Contains('0'))
                                {
                                    RTCServer.SendToAll("broadcast", LocRm.GetString("scenemasked", lc), null);
                                }
                                break;
                            case "analytics.zonemap":
                                // The analytics section is created on demand, and a missing zone
                                // map is stored as an empty string rather than null.
                                if (cam4.analytics == null) cam4.analytics = new ConfigurationData.objectsCameraAnalytics();
                                cam4.analytics.zonemap = d["zonemap"]?.ToString() ?? "";
                                break;
                            default:
                                cam4.detector.zonemap = d["zonemap"]?.ToString();

                                //have to set the zonemaps entries detector map too
                                var zonemapentry = cam4.detector.zonemaps.entries.FirstOrDefault(p => p.id == cam4.detector.zonemapid);
                                // The currently selected entry in the zonemaps list, picked by
                                // zonemapid, gets the same map so that both copies stay equal.
                                if (zonemapentry != null) zonemapentry.map = cam4.detector.zonemap;
                                break;
                        }
                    }
                }
                else
                {
                    var pt = io?.Plugin?.GetType();

                    if (pt != null)
                    {
                        // The plugin gets the bindto path paired with the zone map value. Its
                        // GetConfiguration output is then read back and stored as the camera's
                        // pluginconfig.
                        var jsonb = BuildPluginConfiguration(d["bindto"]?.ToString(),
                            JsonValue.Create(d["zonemap"]?.ToString() ?? ""));

                        pt.GetMethod("SetConfiguration")?.Invoke(io.Plugin, new object[] { jsonb });
                        cam4.settings.pluginconfig = (string)pt.GetMethod("GetConfiguration")?.Invoke(io.Plugin, new object[] { lc });
                    }
                }

                // Resources are refreshed after both the plugin and the non-plugin paths.
                io?.UpdateResources();
                break;

            case "screenarea":
            case "desktop":

                var cam2 = Statics.Cameras.FirstOrDefault(p => p.id == oid);
                if (cam2 == null) break;

                string toBindDesktopArea;

                var zones = d["zones"]?.AsArray();

                JsonNode zone;

                // Only the first zone is used. Its x, y, w and h are percentages of the screen
                // chosen by the camera's substream index. A substream that is not a number, or an
                // out-of-range index, falls back to screen 0.
                if (zones != null && zones.Count > 0)
                {

                    zone = zones[0];


                    if (!int.TryParse(cam2.settings.substream, out var mindex)) mindex = 0;
                    if (Statics.Screens.Count <= mindex) mindex = 0;

                    var screeninfo = Statics.Screens[mindex];

                    // Example on a 1920x1080 screen: x 10, y 20, w 50, h 33.4 gives 192, 216, 960
                    // and 360.72. Convert.ToInt32 rounds the last value to 361.
                    var xx = Convert.ToInt32((Convert.ToDecimal(zone["x"]?.ToString()) / 100) * screeninfo.Size.Width);
                    var yy = Convert.ToInt32((Convert.ToDecimal(zone["y"]?.ToString()) / 100) * screeninfo.Size.Height);
                    var ww = Convert.ToInt32((Convert.ToDecimal(zone["w"]?.ToString()) / 100) * screeninfo.Size.Width);
                    var hh = Convert.ToInt32((Convert.ToDecimal(zone["h"]?.ToString()) / 100) * screeninfo.Size.Height);

                    // Odd widths and heights are reduced by one to the next even number. In the
                    // example above, 361 becomes 360, giving "192,216,960,360".
                    if (ww % 2 != 0) ww -= 1;
                    if (hh % 2 != 0) hh -= 1;

                    toBindDesktopArea = xx + "," + yy + "," + ww + "," + hh;
                }
                else
                {
                    // An empty zone list clears the area.
                    toBindDesktopArea = "";
                }




                if (origin != "plugin")
                {
                    // Non-plugin requests store the pixel string directly. Plugin requests pass
                    // the same string through BuildPluginConfiguration below.
                    cam2.settings.desktoparea = toBindDesktopArea;


                }
                else
                {
                    var pt = io?.Plugin?.GetType();

                    if (pt != null)
                    {
                        var jsona = BuildPluginConfiguration(d["bindto"]?.ToString(),
                            JsonValue.Create(toBindDesktopArea));

                        pt.GetMethod("SetConfiguration")?.Invoke(io.Plugin, new object[] { jsona });
                        cam2.settings.pluginconfig = (string)pt.GetMethod("GetConfiguration")?.Invoke(io.Plugin, new object[] { lc });
                    }
                }



                break;

            case "line":

                var cam5 = Statics.Cameras.FirstOrDefault(p => p.id == oid);
                if (cam5 == null) break;

                // Tripwires are stored as the serialized JSON text of the "zones" node, including
                // "null" when it is missing.
                var line = JsonSerializer.Serialize(d["zones"]);

                if (origin != "plugin")
                {
                    // Analytics tripwires go through AnalyticsRunner. Detector tripwires are
                    // stored on the camera, and the analyzer is reset when io is a Camera.
                    if (d["bindto"]?.ToString() == "analytics.tripwires")
                    {
                        AnalyticsRunner.SetTripwires(cam5, line);
                    }
                    else
                    {
                        cam5.detector.tripwires = line;
                        if (io is Camera cc) cc.ResetAnalyzer();
                    }
                }
                else
                {
                    var pt = io?.Plugin?.GetType();

                    if (pt != null)
                    {
                        var jsonb = BuildPluginConfiguration(d["bindto"]?.ToString(),
                            d["zones"]);

                        pt.GetMethod("SetConfiguration")?.Invoke(io.Plugin, new object[] { jsonb });
                        cam5.settings.pluginconfig = (string)pt.GetMethod("GetConfiguration")?.Invoke(io.Plugin, new object[] { lc });
                    }
                }

                break;

            case "polygon":

                var cam6 = Statics.Cameras.FirstOrDefault(p => p.id == oid);
                // Polygons are handled only for plugin requests. A non-plugin request or an
                // unknown camera changes nothing and replies ok.
                if (cam6 == null || origin != "plugin") break;
                var pt1 = io?.Plugin?.GetType();

                if (pt1 != null)
                {
                    var jsonb = BuildPluginConfiguration(d["bindto"]?.ToString(),
                        d["zones"]);

                    pt1.GetMethod("SetConfiguration")?.Invoke(io.Plugin, new object[] { jsonb });
                    cam6.settings.pluginconfig = (string)pt1.GetMethod("GetConfiguration")?.Invoke(io.Plugin, new object[] { lc });
                }

                break;

            case "pip":

                var cam3 = Statics.Cameras.FirstOrDefault(p => p.id == oid);
                if (cam3 == null) break;

                var pip = "";
                // Each zone becomes "id,x,y,w,h", and zones are joined with '|'. For example, two
                // zones give "1,0,0,25,25|2,75,0,25,25" once the trailing separator is trimmed.
                if (d["zones"] != null)
                {
                    foreach (var pipjason in d["zones"].AsArray())
                    {
                        var pipconfig = pipjason["id"].GetValue<int>();
                        // Convert.ToInt16 rounds decimal positions to whole numbers and throws
                        // OverflowException outside -32768 to 32767.
                        var pipx = Convert.ToInt16(pipjason["x"].GetValue<decimal>());
                        var pipy = Convert.ToInt16(pipjason["y"].GetValue<decimal>());
                        var pipw = Convert.ToInt16(pipjason["w"].GetValue<decimal>());
                        var piph = Convert.ToInt16(pipjason["h"].GetValue<decimal>());

                        pip = pip + pipconfig + "," + pipx + "," + pipy + "," + pipw + "," + piph + "|";
                    }
                }

                var orig = pip.Trim('|');
                cam3.settings.pip.config = orig;

                // The running control for camera type 2 with this id gets the same PIP config on
                // its CameraObject, and its resources are refreshed.
                var ipcam = Statics.GetControl(2, oid);
                if (ipcam is Camera cc1)
                {
                    cc1.CameraObject.settings.pip.config = cam3.settings.pip.config;
                    cc1.UpdateResources();
                }


                break;

            default:
                // Unknown commands return before io.Apply, so nothing is applied for them.
                return CommandResult.Unhandled;
        }

        // Runs once, after the case finished, for live updates from the editor.
        if (applyConfig) io?.Apply();

        return CommandResult.Ok(response, processActionResult, reloadSchedules);
    }
}
