/*
 * Handles the analytics group of web commands and returns each answer as a JSON string wrapped in
 * a CommandResult. Admin-only commands are checked first. Most cases then check the licence flag
 * AnalyticsRunner.Allowed and answer with a "subscriptionrequired" error when it is false. Before
 * reading or changing counters and alerts, many cases call AnalyticsCounters.Start with the
 * store's Enqueue method, and AnalyticsAlerts.Start where alerts are involved. The settings forms
 * are built by loading JSON resources, replacing placeholder text in them and filling them through
 * PopulateResponse. Commands outside this set return CommandResult.Unhandled.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using AlmeLio.Analytics;
using AlmeLio.Utilities;

namespace AlmeLio.Server
{
    public static partial class JsonProcessor
    {
        /// <summary>
        /// The method is async only because some branches await the store, reports or a polling
        /// delay. oid, session and lc are used by only some cases, and ot and io are not read here.
        /// </summary>
        private static async Task<CommandResult> LoadAnalytics(string command, int oid, int ot, string lc, string fullcmd, string data, WebRTC.RTCSession session, Objects.IAgentControl io)
        {
            // This gate runs before the switch, so a non-admin session gets "adminonly" before any
            // licence check or other work.
            if (JsonProcessor.AnalyticsCommand(command) && !AnalyticsRunner.AdminSession(session))
            {
                return CommandResult.Ok(FormatResponse(JsonProcessor.ResponseErrorTemplate, "adminonly", lc), false, false);
            }

            // Errors go back as CommandResult.Ok with an error JSON body rather than as a failed
            // result, so the client always receives JSON to show.
            switch (command)
            {
                case "analyticsdashboards":
                    return CommandResult.Ok(AnalyticsRunner.Allowed ? AnalyticsDashboards.Load() : FormatResponse(JsonProcessor.ResponseErrorTemplate, "subscriptionrequired", lc), false, false);

                case "analyticscounters":
                    if (AnalyticsRunner.Allowed == false) return CommandResult.Ok(FormatResponse(JsonProcessor.ResponseErrorTemplate, "subscriptionrequired", lc), false, false);
                    // Counters are started, with the store's Enqueue as the callback, before their
                    // state is read; the same call comes before most counter and alert operations
                    // below.
                    AnalyticsCounters.Start(AnalyticsStore.Instance.Enqueue);

                    // AsObject throws if Load returns JSON whose root is not an object, so Load's
                    // output must be a JSON object.
                    JsonObject payload = JsonNode.Parse(AnalyticsCounters.Load())!.AsObject();
                    JsonArray clsArray = new JsonArray();
                    foreach (var cl in AnalyticsClasses())
                        clsArray.Add(cl);
                    payload["classes"] = clsArray;

                    JsonArray lineArray = new JsonArray();
                    JsonArray analyticsCameras = new JsonArray();

                    // Builds two arrays: one entry per tripwire line and one entry per camera that
                    // has analytics enabled.
                    foreach (ConfigurationData.objectsCamera cam in Statics.Cameras)
                    {
                        // A null analytics block counts as disabled, and a camera with an empty
                        // ident is skipped as well, so neither adds lines or a camera entry.
                        if (cam.analytics?.enabled != true || string.IsNullOrEmpty(cam.analytics.ident)) continue;

                        string ends = AnalyticsRunner.Tripwires(cam);
                        JsonArray? endLines;
                        // Blank text and text that fails to parse both leave endLines null. It is
                        // passed by ref to LineCoordinate for each coordinate of each line.
                        try { endLines = string.IsNullOrWhiteSpace(ends) ? null : JsonNode.Parse(ends) as JsonArray; } catch { endLines = null; }
                        // Takes at most 64 lines per camera and stops at the first empty key. For
                        // example, keys for indexes 0 and 1 and "" for index 2 give two lines
                        // numbered 1 and 2.
                        for (int i = 0; i < 64; i++)
                        {
                            string key = AnalyticsIdentity.LineKey(ends, i);
                            if (key == "") break;
                            lineArray.Add(new JsonObject
                            {
                                ["camera"]     = cam.analytics.ident,
                                ["cameraName"] = cam.name ?? "",
                                ["line"]       = key,
                                ["number"]     = i + 1,
                                ["name"]       = AnalyticsRunner.LineName(cam, key),
                                ["x"]  = LineCoordinate(i, "x", ref endLines), ["y"]  = LineCoordinate(i, "y", ref endLines),
                                ["x2"] = LineCoordinate(i, "x2", ref endLines), ["y2"] = LineCoordinate(i, "y2", ref endLines)
                            });
                        }

                        // A zone number from 1 to 9 is listed when its digit appears anywhere in
                        // the zone map. A map containing '1' and '3' but no other non-zero digit
                        // lists zones 1 and 3.
                        string zmap = AnalyticsRunner.ZoneMap(cam);
                        JsonArray zoneArr = new JsonArray();
                        for (int z = 1; z <= 9; z++)
                        {
                            if (zmap.IndexOf((char)('0' + z)) >= 0)
                                zoneArr.Add(new JsonObject { ["number"] = z, ["name"] = AnalyticsRunner.ZoneName(cam, z) });
                        }

                        JsonArray classArr = new JsonArray();
                        // A null class string is treated as empty, which gives an empty classes
                        // array.
                        foreach (string cl in (cam.analytics.classes ?? "").ToLowerCaseList())
                            classArr.Add(cl);

                        analyticsCameras.Add(new JsonObject
                        {
                            ["camera"]     = cam.analytics.ident,
                            ["cameraName"] = cam.name ?? "",
                            ["oid"]        = cam.id,
                            ["zonemap"]    = zmap,
                            ["zones"]      = zoneArr,
                            ["classes"]    = classArr,
                            ["overlay"]    = cam.analytics.overlay
                        });
                    }
                    // The arrays are attached after the loop, so a camera with no lines still gets
                    // an entry in "cameras".
                    payload["lines"] = lineArray;
                    payload["cameras"] = analyticsCameras;

                    return CommandResult.Ok(payload.ToJsonString(), false, false);

                case "analyticscounterset":
                    if (AnalyticsRunner.Allowed == false) return CommandResult.Ok(FormatResponse(JsonProcessor.ResponseErrorTemplate, "subscriptionrequired", lc), false, false);
                    // value must be a whole number in invariant culture and zero or more. "-1" or
                    // "abc" gives the invalid value error. id is passed to SetCount without a
                    // check.
                    return CommandResult.Ok(int.TryParse(fullcmd.GetVar("value"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int countMove) && countMove >= 0
                        ? AnalyticsCounters.SetCount(fullcmd.GetVar("id"), countMove) : "{\"error\":\"invalid value\"}", false, false);

                // The two delete commands share the licence check and the counter start; alerts
                // are started only when the command is the alert delete.
                case "analyticscounterdelete":
                case "analyticsalertdelete":
                    if (AnalyticsRunner.Allowed == false) return CommandResult.Ok(FormatResponse(JsonProcessor.ResponseErrorTemplate, "subscriptionrequired", lc), false, false);
                    AnalyticsCounters.Start(AnalyticsStore.Instance.Enqueue);
                    if (command == "analyticscounterdelete") return CommandResult.Ok(AnalyticsCounters.Delete(fullcmd.GetVar("id")), false, false);
                    AnalyticsAlerts.Start();
                    return CommandResult.Ok(AnalyticsAlerts.Delete(fullcmd.GetVar("id")), false, false);

                case "analyticscounteradd":
                case "analyticsspeedadd":
                case "analyticscounterupdate":
                case "analyticsalertadd":
                case "analyticsalertupdate":
                    if (AnalyticsRunner.Allowed == false) return CommandResult.Ok(FormatResponse(JsonProcessor.ResponseErrorTemplate, "subscriptionrequired", lc), false, false);
                    // An empty body or one that fails to parse leaves item null. Null is passed to
                    // the chosen handler, which forms the reply.
                    JsonNode? item = null; try { item = string.IsNullOrWhiteSpace(data) ? null : JsonNode.Parse(data); } catch { }
                    AnalyticsCounters.Start(AnalyticsStore.Instance.Enqueue);
                    // The checks run in order and return at the first match; any other command in
                    // this group reaches the alert branch, where "analyticsalertupdate" updates
                    // and "analyticsalertadd" adds.
                    if (command == "analyticscounteradd") return CommandResult.Ok(AnalyticsCounters.Add(item), false, false);
                    if (command == "analyticsspeedadd") return CommandResult.Ok(AnalyticsCounters.AddTrap(item), false, false);
                    if (command == "analyticscounterupdate") return CommandResult.Ok(AnalyticsCounters.Update(item), false, false);
                    AnalyticsAlerts.Start();
                    return CommandResult.Ok(command == "analyticsalertupdate" ? AnalyticsAlerts.Update(item) : AnalyticsAlerts.Add(item), false, false);

                case "analyticsalerts":
                    if (AnalyticsRunner.Allowed == false) return CommandResult.Ok(FormatResponse(JsonProcessor.ResponseErrorTemplate, "subscriptionrequired", lc), false, false);
                    // Counters are started before alerts here as well, the same order the other
                    // alert cases use.
                    AnalyticsCounters.Start(AnalyticsStore.Instance.Enqueue);
                    AnalyticsAlerts.Start();
                    return CommandResult.Ok(AnalyticsAlerts.Load(), false, false);

                case "analyticsreference":
                    if (AnalyticsRunner.Allowed == false) return CommandResult.Ok(FormatResponse(JsonProcessor.ResponseErrorTemplate, "subscriptionrequired", lc), false, false);
                    string refIdent = fullcmd.GetVar("ident");
                    // taken is sent as Unix milliseconds, and 0 with an empty image when no
                    // reference exists. new DateTimeOffset treats Local and Unspecified values as
                    // local time and Utc values as UTC.
                    DateTime? refTaken = AnalyticsReference.Taken(refIdent);
                    return CommandResult.Ok("{\"taken\":"
                        + (refTaken.HasValue ? new DateTimeOffset(refTaken.Value).ToUnixTimeMilliseconds() : 0L).ToString(CultureInfo.InvariantCulture)
                        + ",\"image\":"
                        + JsonSerializer.Serialize(refTaken.HasValue ? AnalyticsReference.DataUri(refIdent) : "")
                        + "}", false, false);

                case "analyticsreferenceupdate":
                    if (AnalyticsRunner.Allowed == false) return CommandResult.Ok(FormatResponse(JsonProcessor.ResponseErrorTemplate, "subscriptionrequired", lc), false, false);
                    // The camera is looked up by the command's oid, not by a query variable, and
                    // it must have an analytics ident.
                    ConfigurationData.objectsCamera? refCam = Statics.Cameras.FirstOrDefault(p => p.id == oid);
                    string? refCamIdent = refCam?.analytics?.ident;
                    if (refCam == null || string.IsNullOrEmpty(refCamIdent))
                        return CommandResult.Ok(FormatResponse(JsonProcessor.ResponseErrorTemplate, "objectnotfound", lc), false, false);
                    // Asks for a reference image, then polls every 100 ms, up to 30 times (about
                    // three seconds), while the request is still pending. A request still pending
                    // after that is withdrawn and reported as the camera being off.
                    AnalyticsReference.Ask(refCamIdent);
                    for (int t = 0; t < 30 && AnalyticsReference.Asked(refCamIdent); t++)
                        await Task.Delay(100).ConfigureAwait(false);
                    if (AnalyticsReference.Asked(refCamIdent))
                    {
                        AnalyticsReference.Unask(refCamIdent);
                        return CommandResult.Ok(FormatResponse(JsonProcessor.ResponseErrorTemplate, "analyticsreferencecameraoff", lc), false, false);
                    }
                    // On success the client is told to reload the "reference" section of this
                    // camera's analytics editor, so the new image is shown.
                    return CommandResult.Ok("{\"actionResult\":\"reloadsection\",\"cmd\":\"editanalytics&ident=" + refCam.id.ToString(CultureInfo.InvariantCulture) + "\",\"ident\":\"reference\"}", false, false);

                case "analyticssales":
                case "analyticssalesdata":
                case "analyticssalesdelete":
                case "analyticssalesadd":
                    if (AnalyticsRunner.Allowed == false) return CommandResult.Ok(FormatResponse(JsonProcessor.ResponseErrorTemplate, "subscriptionrequired", lc), false, false);
                    // List, Rows (with id, from and to), and Delete each return directly. Only
                    // "analyticssalesadd" reaches Put, with a body that is null when it is empty
                    // or cannot be parsed.
                    AnalyticsSales sales = AnalyticsSales.Instance;
                    if (command == "analyticssales") return CommandResult.Ok(sales.List(), false, false);
                    if (command == "analyticssalesdata") return CommandResult.Ok(sales.Rows(fullcmd.GetVar("id"), fullcmd.GetVar("from"), fullcmd.GetVar("to")), false, false);
                    if (command == "analyticssalesdelete") return CommandResult.Ok(sales.Delete(fullcmd.GetVar("id")), false, false);
                    JsonNode? saleItem = null; try { saleItem = string.IsNullOrWhiteSpace(data) ? null : JsonNode.Parse(data); } catch { }
                    return CommandResult.Ok(sales.Put(saleItem, true), false, false);

                case "analyticsalerttest":
                    // Sends a test for the alert with the given id; it does not start counters or
                    // alerts first.
                    return CommandResult.Ok(AnalyticsRunner.Allowed ? AnalyticsAlerts.Test(fullcmd.GetVar("id")) : FormatResponse(JsonProcessor.ResponseErrorTemplate, "subscriptionrequired", lc), false, false);

                case "analyticsclear":
                {
                    if (AnalyticsRunner.Allowed == false) return CommandResult.Ok(FormatResponse(JsonProcessor.ResponseErrorTemplate, "subscriptionrequired", lc), false, false);
                    // what is lower-cased and must be "heat" or "paths". It is checked before the
                    // sources are queried, so an unknown value makes no store call. A source that
                    // is missing or not numeric becomes 0.
                    string cwhat = fullcmd.GetVar("what").ToLowerInvariant();
                    int ccam = int.TryParse(fullcmd.GetVar("source"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int cs) ? cs : 0;
                    AnalyticsStore analyticsStore = AnalyticsStore.Instance;
                    if (cwhat != "heat" && cwhat != "paths") return CommandResult.Ok("{\"error\":\"unknown what\"}", false, false);
                    // The source must match a Camera-kind row from the store, otherwise "unknown
                    // source" is returned and nothing is cleared.
                    if ((await analyticsStore.Sources().ConfigureAwait(false)).Any(source => source.Kind == AnalyticsSourceRow.Camera && source.Id == ccam) == false)
                        return CommandResult.Ok("{\"error\":\"unknown source\"}", false, false);
                    // The second argument is true only for "paths". A negative count is reported
                    // as "notsaved", and any other count is returned as "cleared".
                    int cleared = await analyticsStore.Clear(ccam, cwhat == "paths").ConfigureAwait(false);
                    return CommandResult.Ok(cleared < 0 ? "{\"error\":\"notsaved\"}" : "{\"cleared\":" + cleared.ToString(CultureInfo.InvariantCulture) + "}", false, false);
                }

                case "analyticsreportsend":
                    // The "to" address is passed on only when a session exists; with no session an
                    // empty string goes to SendNow.
                    return CommandResult.Ok(AnalyticsRunner.Allowed ? await AnalyticsReports.SendNow(fullcmd.GetVar("id"), session != null ? fullcmd.GetVar("to") : "", fullcmd.GetVar("every")).ConfigureAwait(false)
                        : JsonProcessor.FormatResponse(JsonProcessor.ResponseErrorTemplate, "subscriptionrequired", lc), false, false);

                case "analyticsstats":
                    // Returns the store's statistics JSON as given by StatsJson.
                    return CommandResult.Ok(await AnalyticsStore.Instance.StatsJson().ConfigureAwait(false), false, false);

                case "analyticssources":
                case "analyticspaths":
                case "analyticsspeed":
                case "analyticsdwell":
                case "analyticszonedwell":
                case "analyticsconversion":
                case "analyticstotals":
                case "analyticsflow":
                case "analyticsvisits":
                case "analyticsheat":
                case "analyticslive":
                case "analyticscounterhistory":
                    // All of these query commands are passed, with the full command text, to
                    // AnalyticsJson, which reads its own variables.
                    return CommandResult.Ok(AnalyticsRunner.Allowed ? await AnalyticsJson(command, fullcmd).ConfigureAwait(false) : JsonProcessor.FormatResponse(JsonProcessor.ResponseErrorTemplate, "subscriptionrequired", lc), false, false);

                case "showanalytics":
                {
                    // On the first licensed visit, GPU use is set from whether a discrete GPU is
                    // found and the config is saved. AnalyticsGPUChecked stops this from running
                    // on later visits.
                    bool licensedS = AnalyticsRunner.Allowed;
                    if (licensedS && Statics.Conf.AnalyticsGPUChecked == false)
                    {
                        Statics.Conf.AnalyticsUseGPU = TuningRecommender.HasDiscreteGpu();
                        Statics.Conf.AnalyticsGPUChecked = true;
                        Statics.SaveConfig();
                    }
                    var jsonS = Helper.GetResourceText("api/showanalytics.json");
                    System.Text.StringBuilder analyticsCams = new System.Text.StringBuilder();
                    // Cameras are sorted by name, ignoring case in the current culture. When
                    // unlicensed the loop breaks on its first pass, so the camera list stays
                    // empty.
                    foreach (var cam in Statics.Cameras.OrderBy(p => p.name, StringComparer.CurrentCultureIgnoreCase))
                    {
                        if (licensedS == false) break;
                        // The name is HTML-encoded because the label is inserted as markup.
                        // Enabled cameras get a badge, green when analytics is on globally and
                        // grey when it is not, and a warning icon when object detection is also
                        // on.
                        string label = System.Net.WebUtility.HtmlEncode(cam.name ?? "");
                        if ((cam.analytics?.enabled ?? false))
                        {
                            label += " <span class=\"badge " + (Statics.Conf.AnalyticsEnabled ? "bg-success" : "bg-secondary") + " ms-2\">" + System.Net.WebUtility.HtmlEncode(LocRm.GetString("json.enabled", lc)) + "</span>";
                            if (cam.objectdetect?.enabled ?? false)
                                label += " <i class=\"fa fa-warning text-warning ms-2\"></i>";
                        }
                        analyticsCams.AppendFormat(JsonProcessor.optionTemplate,
                            JsonSerializer.Serialize(label), JsonSerializer.Serialize(cam.id.ToString(CultureInfo.InvariantCulture)));
                    }
                    // Trim(',') removes commas at both ends of the joined options before they are
                    // wrapped in brackets to replace the quoted placeholder.
                    jsonS = jsonS.Replace("\"ANALYTICSCAMERAS\"", "[" + analyticsCams.ToString().Trim(',') + "]");
                    jsonS = Statics.MergeGPUDevices(jsonS);
                    var respS = JsonProcessor.PopulateResponse(jsonS, Statics.Conf, lc);
                    // When unlicensed, every section after the first is removed and the first gets
                    // a licence warning with a button that opens the licence view. okResult is
                    // blanked. This step needs at least one section.
                    if (licensedS == false)
                    {
                        var secS = respS["sections"].AsArray();
                        while (secS.Count > 1)
                            secS.RemoveAt(secS.Count - 1);
                        secS[0].AsObject()["help"] = JsonValue.Create("<div class=\"alert alert-warning d-flex justify-content-between align-items-center mb-0 mt-0\">" + System.Net.WebUtility.HtmlEncode(LocRm.GetString("subscriptionrequired", lc)) + "<button type=\"button\" class=\"btn btn-secondary\" onclick=\"helpers.showLicense()\"><i class=\"fa fa-file-certificate\"></i></button></div>");
                        respS.AsObject()["okResult"] = JsonValue.Create("");
                    }
                    return CommandResult.Ok(JsonSerializer.Serialize(respS), false, false);
                }

                case "analyticsdump":
                {
                    // An ident that is missing or not numeric gives 0. If no camera control is
                    // found for it, "objectnotfound" is returned.
                    int.TryParse(fullcmd.GetVar("ident"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int loggingCam);
                    AlmeLio.Objects.Camera? dumpCam = Statics.GetControl(2, loggingCam) as AlmeLio.Objects.Camera;
                    if (dumpCam == null) return CommandResult.Ok(FormatResponse(JsonProcessor.ResponseErrorTemplate, "objectnotfound", lc), false, false);
                    string dumpValue = fullcmd.GetVar("on");
                    // Only "1" or "true", in any case, turns the dump on; any other value,
                    // including empty, turns it off. The file name returned by SetDump is sent
                    // back.
                    string dumpFile = dumpCam.AnalyticsRunner.SetDump(dumpValue == "1" || dumpValue.Equals("true", StringComparison.OrdinalIgnoreCase));
                    return CommandResult.Ok("{\"file\":" + JsonSerializer.Serialize(dumpFile) + "}", false, false);
                }

                case "editanalytics":
                {
                    if (AnalyticsRunner.Allowed == false) return CommandResult.Ok(FormatResponse(JsonProcessor.ResponseErrorTemplate, "subscriptionrequired", lc), false, false);
                    // An ident that cannot be parsed becomes 0. The camera is looked up in the
                    // live configuration, so the changes below alter the stored camera object.
                    int.TryParse(fullcmd.GetVar("ident"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int cam);
                    ConfigurationData.objectsCamera? p = Statics.Cameras.FirstOrDefault(p => p.id == cam);
                    if (p == null) return CommandResult.Ok(FormatResponse(JsonProcessor.ResponseErrorTemplate, "objectnotfound", lc), false, false);

                    // A camera with no analytics block gets a new one, so the code below can read
                    // and write it without null checks.
                    p.analytics ??= new ConfigurationData.objectsCameraAnalytics();
                    AnalyticsRunner.Rate(p);

                    var available = JsonProcessor.AnalyticsClasses();
                    // Selected classes are filtered to the available ones and written back. For
                    // example, a list of person, car and xyz, where only person and car are
                    // available, is stored as "person,car".
                    var sel = p.analytics.classes.ToLowerCaseList().Where(available.Contains).ToList();
                    p.analytics.classes = string.Join(",", sel);

                    var json = Helper.GetResourceText("api/editanalytics.json");
                    // The flag passed is true when object detection is not enabled on this camera.
                    json = Statics.MergeBanner(json, "ANALYTICSOBJECTWARNING", JsonProcessor.WarningBanner,
                        p.objectdetect?.enabled != true, LocRm.GetString("objectrecognitionalsoenabled", lc));

                    string storedZm = AnalyticsRunner.StoredZoneMap(p);
                    // An empty stored zone map is replaced with 3072 '0' characters, and the same
                    // value is saved to the camera's zonemap.
                    if (string.IsNullOrEmpty(storedZm)) p.analytics.zonemap = storedZm = new string('0', 3072);
                    // Called for its effect on the camera; the return value is not used here.
                    AnalyticsRunner.Tripwires(p);

                    // The zone map is put into the raw resource text before PopulateResponse
                    // parses it.
                    json = json.Replace("ZONEMAP", storedZm);
                    var resp = JsonProcessor.PopulateResponse(json, p, lc);
                    resp.AsObject()["ident"] = JsonValue.Create(p.id.ToString(CultureInfo.InvariantCulture));
                    resp.AsObject()["header"] = JsonValue.Create(p.name + " - " + LocRm.GetString("json.analytics", lc));

                    // Each ZoneManager item gets exactly nine zone names, numbered 1 to 9, with
                    // null names sent as "".
                    foreach (var sec in resp["sections"]?.AsArray() ?? new System.Text.Json.Nodes.JsonArray())
                        foreach (var entry in sec?["items"]?.AsArray() ?? new System.Text.Json.Nodes.JsonArray())
                            if (entry is JsonObject o && o["type"]?.ToString() == "ZoneManager")
                            {
                                var names = new JsonArray();
                                for (int z = 1; z <= 9; z++) names.Add(JsonValue.Create(AnalyticsRunner.ZoneName(p, z) ?? ""));
                                o["zoneNames"] = names;
                            }

                    // The ANALYTICSREFERENCE HTML item becomes the reference image or a "none yet"
                    // note. The note is also shown when a taken time exists but the data URI is
                    // empty.
                    foreach (var sec in resp["sections"]?.AsArray() ?? new System.Text.Json.Nodes.JsonArray())
                        foreach (var entry in sec?["items"]?.AsArray() ?? new System.Text.Json.Nodes.JsonArray())
                            if (entry is JsonObject o && o["type"]?.ToString() == "HTML" && o["value"]?.ToString() == "ANALYTICSREFERENCE")
                            {
                                string camIdent = AnalyticsRunner.Ident(p);
                                DateTime? refWhen = AnalyticsReference.Taken(camIdent);
                                string refUri = refWhen != null ? AnalyticsReference.DataUri(camIdent) : "";
                                // Fallback English texts are passed to GetString. The capture time
                                // is shown in local time using the full "f" pattern of the current
                                // culture.
                                o["value"] = refUri == "" ? ("<div class=\"text-body-secondary mb-3\">" + System.Net.WebUtility.HtmlEncode(LocRm.GetString("analyticsreferencenone", lc, "No reference image yet. One is taken from the camera's picture when it is on and analytics is running")) + "</div>")
                                    : ("<img src=\"" + refUri + "\" alt=\"\" style=\"display:block;max-width:100%;height:auto;border-radius:6px\"><div class=\"small text-body-secondary mt-2 mb-3\">" + System.Net.WebUtility.HtmlEncode(LocRm.GetString("analyticsreferenceuse", lc, "Heatmaps and paths are drawn over this picture in emailed reports, and when the camera is offline")) + "<br>" + System.Net.WebUtility.HtmlEncode(refWhen!.Value.ToLocalTime().ToString("f", CultureInfo.CurrentCulture)) + "</div>");
                            }

                    // The class placeholders are replaced in the serialized text, since they must
                    // become a JSON array and a JSON string rather than quoted names.
                    json = JsonSerializer.Serialize(resp);
                    var classList = new StringBuilder("[");
                    // Classes are sorted by ordinal string order. Each gets an original name and a
                    // translation looked up under "ai_" plus the name, falling back to the name
                    // itself.
                    foreach (var c in available.OrderBy(p => p))
                    {
                        if (classList.Length > 1) classList.Append(',');
                        classList.Append("{\"original\":").Append(JsonSerializer.Serialize(c)).Append(",\"translated\":").Append(JsonSerializer.Serialize(LocRm.GetWebString("ai_" + c, lc, c))).Append('}');
                    }
                    classList.Append(']');
                    // The translated names of the selected classes are joined with commas into a
                    // single string, which is then serialized as one JSON string value.
                    string translated = string.Join(",", sel.Select(p => LocRm.GetWebString("ai_" + p, lc, p)));
                    json = json.Replace("\"ANALYTICSCLASSES\"", classList.ToString());
                    json = json.Replace("\"ANALYTICSCLASSES_TRANSLATED\"", JsonSerializer.Serialize(translated));
                    return CommandResult.Ok(json, false, false);
                }

                // Unhandled signals that this handler does not know the command, so the caller can
                // try another.
                default:
                    return CommandResult.Unhandled;
            }
        }
    }
}
