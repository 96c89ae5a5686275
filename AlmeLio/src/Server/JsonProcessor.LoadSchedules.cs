/*
 * Handles the schedule, PTZ schedule, PTZ patrol and investigation commands for an agent object
 * given by object id and type. Each command either loads an embedded JSON template and fills it
 * from in-memory configuration or the investigations database, or changes that data and returns an
 * actionResult that tells the client which list to reload. Schedules sit in the shared
 * Statics.Schedule list, filtered by oid and ot, while PTZ data sits on the camera configuration.
 * Other commands return CommandResult.Unhandled; every handled command returns CommandResult.Ok
 * with the response and the changed flag.
 */
using AlmeLio.Objects;
using AlmeLio.SQL;
using AlmeLio.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace AlmeLio.Server
{
    /// <summary>
    /// Processes commands sent as json
    ///
    /// when handling object specific data, we should always get the lastest version from memory incase objects changed since api call load.
    /// </summary>
    public static partial class JsonProcessor
    {
        /// <summary>
        /// Runs one command and builds its JSON response. oid and ot filter the shared schedule
        /// list and pick the camera, fullcmd carries query-style variables read through
        /// Statics.GetVar, data carries a JSON body, and lc picks the language for localized text.
        /// </summary>
        private static async Task<CommandResult> LoadSchedules(string command, int oid, int ot, string lc, string fullcmd, string data, WebRTC.RTCSession session, IAgentControl io)
        {
            string response = "";
            // Set to true by each case that changes configuration, and passed back in the result;
            // reload stays false on every path in this method.
            bool changed = false;
            bool reload = false;
            // The localized text goes through JsonSerializer so quotes and other special
            // characters in it are escaped into a valid JSON string.
            string notFound = "{\"status\":" + JsonSerializer.Serialize(LocRm.GetString("objectnotfound", lc)) + "}";
            string fileNotFound = "{\"status\":" + JsonSerializer.Serialize(LocRm.GetString("filenotfound", lc)) + "}";
            switch (command)
            {
                case "deleteinvestigationmedia":
                    {
                        // An ident of "-1" means no investigation was picked, and the response
                        // stays notFound.
                        string ident = Statics.GetVar(fullcmd, "ident");
                        response = notFound;
                        if (ident != "-1")
                        {
                            // Comparing ID.ToString() with the raw ident means a non-numeric ident
                            // just finds nothing, with no conversion exception.
                            Investigations investigation = (await AgentDatabase.Database.GetInvestigations().ConfigureAwait(false)).FirstOrDefault(p => p.ID.ToString() == ident);
                            if (investigation != null)
                            {
                                string id = Statics.GetVar(fullcmd, "id");
                                // The media id is looked for first among the file links and then
                                // among the photos. If neither matches, nothing is removed, but
                                // the investigation is still saved and ok is returned.
                                FileLink fileLink = investigation.FileIDs.FirstOrDefault(p => p.Ident == id);
                                if (fileLink != null)
                                {
                                    investigation.RemoveFileLink(fileLink);
                                }
                                else
                                {
                                    PhotoLink photoLink = investigation.Photos.FirstOrDefault(p => p.Ident == id);
                                    if (photoLink != null)
                                    {
                                        investigation.RemovePhotoLink(photoLink);
                                    }
                                }
                                await AgentDatabase.Database.SaveInvestigationAsync(investigation).ConfigureAwait(false);
                                response = ok;
                            }
                        }
                        break;
                    }
                case "editinvestigationmedia":
                    {
                        // This command reads its values from the JSON body instead of fullcmd.
                        // Convert.ToInt32 turns a missing id (null) into 0, and throws
                        // FormatException on non-numeric text.
                        JsonNode jsonObject = GetJsonObject(data);
                        int id = Convert.ToInt32(jsonObject["id"]?.ToString());
                        string ident = jsonObject["ident"]?.ToString();
                        string fn = jsonObject["text"]?.ToString();
                        Investigations investigation = (await AgentDatabase.Database.GetInvestigations().ConfigureAwait(false)).FirstOrDefault(p => p.ID == id);
                        if (investigation == null)
                        {
                            response = notFound;
                            break;
                        }
                        // The lookup order matches the delete case, file links before photos; the
                        // "text" value becomes the comment of whichever link is found first.
                        FileLink fileLink = investigation.FileIDs.FirstOrDefault(p => p.Ident == ident);
                        if (fileLink != null)
                        {
                            fileLink.Comment = fn;
                        }
                        else
                        {
                            PhotoLink photoLink = investigation.Photos.FirstOrDefault(p => p.Ident == ident);
                            if (photoLink != null)
                            {
                                photoLink.Comment = fn;
                            }
                        }
                        await AgentDatabase.Database.SaveInvestigationAsync(investigation).ConfigureAwait(false);
                        response = ok;
                        break;
                    }
                case "editinvestigation":
                    {
                        string ident = Statics.GetVar(fullcmd, "ident");
                        response = Helper.GetResourceText("api/editinvestigation.json");
                        if (ident != "-1")
                        {
                            Investigations investigation = (await AgentDatabase.Database.GetInvestigations().ConfigureAwait(false)).FirstOrDefault(p => p.ID.ToString() == ident);
                            if (investigation != null)
                            {
                                // PopulateResponse fills the template from the investigation's
                                // fields; ident is then written back so the client can post the
                                // edit against the same record.
                                JsonNode jsonNode = PopulateResponse(response, investigation, lc);
                                ((JsonObject)jsonNode)["ident"] = ident;
                                string template = JsonSerializer.Serialize(jsonNode);
                                string media = await Renderers.BuildInvestigationMedia(investigation).ConfigureAwait(false);
                                // The template holds the media placeholder as a JSON string.
                                // Replacing the quoted placeholder with the serialized media HTML
                                // keeps the result a valid, escaped JSON string.
                                response = template.Replace("\"BUILDMEDIA\"", JsonSerializer.Serialize(media));
                            }
                            else
                            {
                                response = fileNotFound;
                            }
                        }
                        else
                        {
                            // For a new investigation there is no media, so the placeholder text
                            // is stripped, leaving an empty string value.
                            response = response.Replace("BUILDMEDIA", "");
                            response = Translate(response, lc);
                        }
                        break;
                    }
                case "editschedule":
                    {
                        string ident = Statics.GetVar(fullcmd, "ident");
                        response = Helper.GetResourceText("api/editschedule.json");
                        // Schedule action choices for this object type and id, and then the
                        // profiles, are merged into the template before any entry values are
                        // filled.
                        response = Statics.MergeScheduleActions(response, ot, oid, lc);
                        response = Statics.MergeProfiles(response);
                        if (ident != "new")
                        {
                            // ident is a position within this object's own schedule entries, not a
                            // record id. For example, if camera oid 2 with type 2 owns three
                            // entries, ident "1" picks the second of them in list order.
                            int index = Convert.ToInt32(ident);
                            List<ConfigurationData.objectsScheduleEntry> list = Statics.Schedule.Where(p => p.objectid == oid && p.objecttypeid == ot).ToList();
                            // An index that is out of range leaves the merged template unfilled
                            // and without an ident.
                            if (list.Count > index)
                            {
                                JsonNode jsonNode = PopulateResponse(response, list[index], lc);
                                ((JsonObject)jsonNode)["ident"] = index;
                                response = JsonSerializer.Serialize(jsonNode);
                            }
                        }
                        else
                        {
                            // A default-constructed entry fills the form with default values for a
                            // new schedule.
                            JsonNode jsonNode = PopulateResponse(response, new ConfigurationData.objectsScheduleEntry(), lc);
                            ((JsonObject)jsonNode)["ident"] = "new";
                            response = JsonSerializer.Serialize(jsonNode);
                        }
                        // Inserts the current local time in 24-hour form, such as 14:05:09, at the
                        // {TIME} placeholder.
                        response = response.Replace("{TIME}", DateTime.Now.ToString("HH:mm:ss"));
                        break;
                    }
                case "editptzschedule":
                    {
                        string ident = Statics.GetVar(fullcmd, "ident");
                        response = Helper.GetResourceText("api/editptzschedule.json");
                        // PTZ commands exist only on cameras, so any other agent gets the raw
                        // template with nothing merged.
                        AlmeLio.Objects.Camera camera = io as AlmeLio.Objects.Camera;
                        if (camera == null)
                        {
                            break;
                        }
                        if (ident != "new")
                        {
                            // PTZ schedule entries are matched by their string id, unlike plain
                            // schedule entries, which are matched by position.
                            ConfigurationData.objectsCameraPtzscheduleEntry objectsCameraPtzscheduleEntry = camera.CameraObject.ptzschedule.entries.FirstOrDefault((ConfigurationData.objectsCameraPtzscheduleEntry p) => p.id == ident);
                            if (objectsCameraPtzscheduleEntry != null)
                            {
                                // The entry's own command is passed so the merged command list can
                                // reflect it; an empty string is passed when there is no entry.
                                response = Statics.MergePTZCommands(response, camera, objectsCameraPtzscheduleEntry.command);
                                JsonNode jsonNode = PopulateResponse(response, objectsCameraPtzscheduleEntry, lc);
                                ((JsonObject)jsonNode)["ident"] = ident;
                                response = JsonSerializer.Serialize(jsonNode);
                            }
                            else
                            {
                                response = Statics.MergePTZCommands(response, camera, "");
                            }
                        }
                        else
                        {
                            response = Statics.MergePTZCommands(response, camera, "");
                            response = Translate(response, lc);
                        }
                        // Every occurrence of the text TIME in the response is replaced, not only
                        // a braced placeholder.
                        response = response.Replace("TIME", DateTime.Now.ToString("HH:mm:ss"));
                        break;
                    }
                case "editptzpatrol":
                    {
                        string ident = Statics.GetVar(fullcmd, "ident");
                        response = Helper.GetResourceText("api/editptzpatrol.json");
                        AlmeLio.Objects.Camera camera = io as AlmeLio.Objects.Camera;
                        if (camera == null)
                        {
                            break;
                        }
                        response = Statics.MergePTZCommands(response, camera, "");
                        if (ident != "new")
                        {
                            int index = Convert.ToInt32(ident);
                            // Patrol entries are addressed by position in a copy of the camera's
                            // patrol list. An index out of range breaks out with the merged but
                            // unfilled template.
                            List<ConfigurationData.objectsCameraPtzpatrolEntry> entries = camera.CameraObject.ptzpatrol.entries.ToList();
                            if (entries.Count <= index)
                            {
                                break;
                            }
                            JsonNode jsonNode = PopulateResponse(response, entries[index], lc);
                            ((JsonObject)jsonNode)["ident"] = index;
                            response = JsonSerializer.Serialize(jsonNode);
                        }
                        else
                        {
                            response = Translate(response, lc);
                        }
                        break;
                    }
                case "deleteschedule":
                    {
                        // A non-numeric ident throws FormatException here.
                        int index = Convert.ToInt32(Statics.GetVar(fullcmd, "ident"));
                        List<ConfigurationData.objectsScheduleEntry> entries = Statics.Schedule.Where(p => p.objectid == oid && p.objecttypeid == ot).ToList();
                        // The object's entries are copied, one is removed by position, and then
                        // all of the object's entries are swapped for the shortened copy. For
                        // example, entries [A,B,C] with ident 1 become [A,C], appended at the end
                        // of Statics.Schedule, so their relative order and the client's indexes
                        // stay consistent.
                        if (entries.Count > index)
                        {
                            entries.RemoveAt(index);
                            Statics.Schedule.RemoveAll(p => p.objectid == oid && p.objecttypeid == ot);
                            Statics.Schedule.AddRange(entries);
                            io?.ReloadSchedule();
                        }
                        // changed is set and reload is requested even when the index was out of
                        // range and nothing was removed.
                        changed = true;
                        response = "{\"actionResult\":\"reloadSchedule\"}";
                        break;
                    }
                case "clearschedule":
                    // Removes every schedule entry for this object id and type, then has the agent
                    // reload its schedule.
                    Statics.Schedule.RemoveAll(p => p.objectid == oid && p.objecttypeid == ot);
                    io.ReloadSchedule();
                    changed = true;
                    response = "{\"actionResult\":\"reloadSchedule\"}";
                    break;
                case "deleteptzschedule":
                    {
                        string ident = Statics.GetVar(fullcmd, "ident");
                        // First throws InvalidOperationException when no camera config has this
                        // id; every PTZ schedule entry whose id equals ident is removed.
                        Statics.Cameras.First(p => p.id == oid).ptzschedule.entries.RemoveAll((ConfigurationData.objectsCameraPtzscheduleEntry p) => p.id == ident);
                        changed = true;
                        response = "{\"actionResult\":\"reloadPTZSchedule\"}";
                        break;
                    }
                case "clearptzschedule":
                    (io as AlmeLio.Objects.Camera).CameraObject.ptzschedule.entries.Clear();
                    changed = true;
                    response = "{\"actionResult\":\"reloadPTZSchedule\"}";
                    break;
                case "deleteptzpatrol":
                    {
                        int index = Convert.ToInt32(Statics.GetVar(fullcmd, "ident"));
                        ConfigurationData.objectsCamera objectsCamera = Statics.Cameras.First(p => p.id == oid);
                        // The patrol list is copied, trimmed by position and assigned back,
                        // following the same index scheme as editptzpatrol.
                        List<ConfigurationData.objectsCameraPtzpatrolEntry> entries = objectsCamera?.ptzpatrol.entries.ToList();
                        if (entries?.Count > index)
                        {
                            entries.RemoveAt(index);
                            objectsCamera.ptzpatrol.entries = entries;
                        }
                        changed = true;
                        response = "{\"actionResult\":\"reloadPTZPatrol\"}";
                        break;
                    }
                case "clearptzpatrol":
                    // Clears the patrol list on the camera config found by oid.
                    Statics.Cameras.First(p => p.id == oid)?.ptzpatrol.entries.Clear();
                    changed = true;
                    response = "{\"actionResult\":\"reloadPTZPatrol\"}";
                    break;
                case "showschedule":
                    // The agent reloads its schedule before the list for this object is merged
                    // into the template.
                    io.ReloadSchedule();
                    response = Helper.GetResourceText("api/showschedule.json");
                    response = Statics.MergeSchedule(response, ot, oid, lc);
                    response = Translate(response, lc);
                    break;
                case "showptzschedule":
                    response = Helper.GetResourceText("api/showptzschedule.json");
                    response = Statics.MergePTZSchedule(response, io as AlmeLio.Objects.Camera, lc);
                    response = Translate(response, lc);
                    break;
                case "showptzpatrol":
                    response = Helper.GetResourceText("api/showptzpatrol.json");
                    response = Statics.MergePTZPatrol(response, io as AlmeLio.Objects.Camera, lc);
                    response = Translate(response, lc);
                    break;
                case "showinvestigations":
                    {
                        response = Helper.GetResourceText("api/showinvestigations.json");
                        List<Investigations> investigations = await AgentDatabase.Database.GetInvestigations().ConfigureAwait(false);
                        // Doubled braces are literal braces for string.Format. {0} is the
                        // serialized display HTML, and {1}, the serialized ID, is used both as the
                        // value and in the file name. For example, ID 7 gives investigation_7.zip.
                        // Each item ends with a comma, which is trimmed later.
                        string format = "{{\"text\":{0},\"value\":{1},\"filename\":\"investigation_{1}.zip\",\"isInvestigation\":true,\"noTranslate\":true}},";
                        string items = "[";
                        foreach (Investigations investigation in investigations)
                        {
                            // Open investigations show a check icon, and closed ones an xmark
                            // icon.
                            string arg = (investigation.Open ? "fa-check" : "fa-xmark");
                            // The name is HTML-encoded because it goes inside markup, and the
                            // whole markup is then JSON-serialized. The date is converted to local
                            // time and shown as a long date.
                            items += string.Format(format, JsonSerializer.Serialize($"<i class=\"fa {arg} me-1\"></i> {System.Net.WebUtility.HtmlEncode(investigation.Name)}: {investigation.Date.ToLocalTime().ToLongDateString()}"), JsonSerializer.Serialize(investigation.ID));
                        }
                        // Trimming removes the last item's trailing comma; with no investigations
                        // the result is "[]".
                        items = items.Trim(',') + "]";
                        // Replacing the quoted placeholder puts a real JSON array in place of the
                        // string.
                        response = response.Replace("\"INVESTIGATIONS\"", items);
                        response = Translate(response, lc);
                        break;
                    }
                case "listinvestigations":
                    {
                        // Builds a bare JSON array of text/value pairs, holding only the
                        // investigations that are open; with none open the response is "[]".
                        string format = "{{\"text\":{0},\"value\":{1}}},";
                        string th = "[";
                        foreach (Investigations current in await AgentDatabase.Database.GetInvestigations().ConfigureAwait(false))
                        {
                            if (current.Open)
                            {
                                th += string.Format(format, JsonSerializer.Serialize(current.Name), JsonSerializer.Serialize(current.ID));
                            }
                        }
                        response = th.Trim(',') + "]";
                        break;
                    }
                default:
                    // Other commands are reported as unhandled, with no response built.
                    return CommandResult.Unhandled;
            }
            // Wraps the response with the changed and reload flags for the caller.
            return CommandResult.Ok(response, changed, reload);
        }
    }
}
