/*
 * Handles the media-related commands of the agent's JSON command set, choosing a branch by the
 * command string and returning a JSON reply in a CommandResult. Parameters come either from
 * query-style variables read out of fullcmd or from a JSON body in data. Branches cover recording
 * control, talk sessions, tagging, snapshot listings, cutting recordings, frame previews and
 * contact sheets, event queries, uploads, investigations, locking, deletion and archiving. Each
 * branch writes its reply into a shared res string and leaves the switch, so a single return at
 * the end wraps every reply. Commands that no branch matches come back as Unhandled.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Globalization;
using AlmeLio.SQL;
using AlmeLio.Utilities;
using AlmeLio.Objects;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Drawing;
using AlmeLio.FFmpegHelpers;
using System.Linq;

namespace AlmeLio.Server;

public static partial class JsonProcessor
{
    /// <summary>
    /// Routes one media command to its branch. Most branches act on io, the device behind the
    /// command, and several of them stop early with an error or a not-found reply when io is null
    /// or is not a Camera. The reply is always a hand-built JSON string.
    /// </summary>
    private static async Task<CommandResult> LoadMedia(string command, int oid, int ot, string lc, string fullcmd, string data, WebRTC.RTCSession session, IAgentControl io)
    {
        // plg bundles the object id and device for this call, together with the date bounds and
        // filters that later branches read from it.
        var plg = new ProcessLoopGlobals() { oid = oid, io = io };

        var res = "";
        var causerefresh = false;
        var causecamrefresh = false;

        // Localized status strings go through JsonSerializer.Serialize so that quotes or non-ASCII
        // text in a translation still yield valid JSON.
        var okResult = $"{{\"status\":{JsonSerializer.Serialize(LocRm.GetString("ok", lc))}}}";
        var notFound = $"{{\"status\":{JsonSerializer.Serialize(LocRm.GetString("objectnotfound", lc))}}}";
        var fileNotFound = $"{{\"status\":{JsonSerializer.Serialize(LocRm.GetString("filenotfound", lc))}}}";

        // The date bounds start at zero, so a command that parses only one of them still sees a
        // known value for the other.
        plg.sdl = 0L;
        plg.edl = 0L;
        var count = 0;

        switch (command)
        {
            case "addtags":
                string n = Statics.GetVar(fullcmd, "fn", null);
                string n2 = Statics.GetVar(fullcmd, "newtags", "");
                // A missing or non-numeric "seconds" value fails TryParse and leaves locktime at
                // 0.
                Int32.TryParse(Statics.GetVar(fullcmd, "seconds", "0"), out int locktime);

                await Statics.FileAddTags(n, n2, locktime).ConfigureAwait(false);
                res = ok;

                break;

            case "savetags":
                string tags = Statics.GetVar(fullcmd, "fn", null);
                string tagoperations = Statics.GetVar(fullcmd, "tags", null);
                string newtages = Statics.GetVar(fullcmd, "newtags", "");
                Int32.TryParse(Statics.GetVar(fullcmd, "seconds", "0"), out int locktime2);

                await Statics.FileUpdateTags(tags, tagoperations, newtages, locktime2).ConfigureAwait(false);
                res = ok;

                break;

            // Does nothing when no device is bound, so res stays empty.
            case "saveimagetags":
                {
                    if (plg.io == null) break;
                    string filename = Statics.GetVar(fullcmd, "fn", null);
                    string s = Statics.GetVar(fullcmd, "tags", null);

                    Statics.AddImageTags(plg.io as Camera, filename, s);
                    res = ok;
                }
                break;

            case "record":
                // With no device the command still replies ok. With a device whose record mode is
                // Disabled it returns an error and never calls RecordSwitch.
                if (plg.io != null)
                {
                    if (plg.io.RecordMode == Enums.RecordMode.Disabled)
                    {
                        res = "{\"error\":\"Recording disabled on device\"}";
                        break;
                    }
                    plg.io.RecordSwitch(true);
                }

                res = okResult;

                break;

            case "recordstop":
                {
                    string tag = Statics.GetVar(fullcmd, "tag", "");
                    // Only the exact lowercase string "true" turns on inactivity-based stopping.
                    // "True" or "1" count as false.
                    bool useInactivity = (Statics.GetVar(fullcmd, "useInactivity", "false") == "true");

                    plg.io?.RecordSwitch(false, tag, useInactivity);

                    // Constant mode means recording starts again by itself after the stop, so the
                    // log records that the stop was not final.
                    if(plg.io?.RecordMode == Enums.RecordMode.Constant)
                    {
                        Utilities.Logger.LogMessage("Recording restarting as record mode is set to Constant", plg.io, "LoadRecording");
                    }

                    res = okResult;
                }
                break;

            case "talk":
                {
                    // Convert.ToInt32 turns a missing (null) sample rate into 0, and it throws on
                    // text that is not a number.
                    var sr = Convert.ToInt32(Statics.GetVar(fullcmd, "samplerate", null));
                    session.StartTalk("talk", plg.oid, sr);
                    res = okResult;
                    break;
                }
            case "stoptalk":
                {
                    session.StopTalk();
                    res = okResult;
                    break;
                }

            case "snapshot":
                {
                    // When the device is not a Camera the cast yields null and no frame is saved,
                    // yet the reply is still ok.
                    var camera = plg.io as Camera;
                    camera?.SaveFrame("manual", camera.CameraObject.savelocal.ftp);
                    res = okResult;
                    break;
                }
            case "getcameragrabs":
                string startdate = Statics.GetVar(fullcmd, "startdate", "");
                // A start date in the request marks the reply as "prepend", which tells the client
                // to put these results before the ones it already holds.
                bool prepend = startdate != "";
                string enddate = Statics.GetVar(fullcmd, "enddate", "");
                bool compress = Statics.GetVar(fullcmd, "compress", null) == "1";
                // Clamps the requested count to the range 1 to SnapshotsLimit. A limit of 0 or a
                // negative one becomes 1, and any value above the cap becomes the cap.
                var snapLimit = Math.Min(SnapshotsLimit, Math.Max(1, GetInt(fullcmd, "limit", SnapshotsLimit)));

                // Dates are integers parsed with the invariant culture straight into plg.sdl and
                // plg.edl. A non-empty value that will not parse ends the command with an error,
                // and nothing is listed.
                if(startdate != "" && !Int64.TryParse(startdate, NumberStyles.Integer, CultureInfo.InvariantCulture, out plg.sdl))
                {
                    res = FormatResponse(commandError, "Invalid start date");
                    break;
                }

                if(enddate != "" && !Int64.TryParse(enddate, NumberStyles.Integer, CultureInfo.InvariantCulture, out plg.edl))
                {
                    res = FormatResponse(commandError, "Invalid end date");
                    break;
                }

                var str = new StringBuilder("");
                var dc = Statics.Cameras.FirstOrDefault(plg.camFinder);
                long cursorTicks = 0;

                if (dc != null)
                {
                    // The grabs folder is built from the media root for this object, then "video",
                    // then the last segment of the camera's directory, then "grabs".
                    var path = Path.Combine(Helper.GetMediaDirectory(2, plg.oid), "video", Path.GetFileName(dc.directory), "grabs");
                    
                    var di = new DirectoryInfo(path);
                    
                    var camera = plg.io as Camera;
                    // The null-forgiving operator assumes the bound device is a Camera whenever a
                    // camera entry was found. All image tags are loaded once here so the loop can
                    // match them by file name without querying again.
                    var imageTags = await AgentDatabase.Database.GetImageTagsAsync(camera!.ObjectID).ConfigureAwait(false);

                    var ff = new List<FileInfo>();
                    ff.AddRange(di.GetFiles());
                    ff = ff.FindAll(plg.snapFilter);
                    // Newest first by UTC creation time, so the limit keeps the most recent grabs
                    // and the cursor lands on the oldest one returned.
                    ff = ff.OrderByDescending(f => f.CreationTimeUtc).ToList();
                    // total reports every matching file, including those left out by the limit.
                    count = ff.Count;
                    var limit = snapLimit;

                    if(ff.Count > 0)
                    {
                        foreach (var f in ff)
                        {
                            var tagString = imageTags.FirstOrDefault(p => p.Name == f.Name)?.Tags ?? "";
                            // Compressed mode uses one-letter keys (n, t, g) to shrink the payload
                            // before it is compressed. The uncompressed form spells the keys out
                            // in full.
                            if (compress)
                            {
                                str.Append($"{{\"n\":\"{f.Name}\",\"t\":\"{Helper.UnixTicks(f.CreationTime)}\",\"g\":{JsonSerializer.Serialize(tagString)}}},");
                            }
                            else
                            {
                                str.Append($"{{\"name\":\"{f.Name}\",\"time\":\"{Helper.UnixTicks(f.CreationTime)}\",\"tags\":{JsonSerializer.Serialize(tagString)}}},");
                            }
                            // Counts down from snapLimit and stops once it reaches zero.
                            limit--;
                            if(limit == 0)
                            {
                                // The cursor is set only when more files exist than the limit.
                                // Example: 250 grabs and a limit of 100 give 100 entries, and
                                // "last" is the UTC ticks of the 100th newest grab. With 40 grabs
                                // "last" stays 0, which means nothing is left.
                                if(ff.Count > snapLimit)
                                {
                                    cursorTicks = f.CreationTimeUtc.Ticks;
                                }
                                break;
                            }
                        }
                    }
                    di = null!;
                }

                if (compress)
                {
                    // Trim(',') drops the trailing comma that each entry added. The compressed
                    // array is then embedded as a string, so the client has to decompress it
                    // before parsing.
                    string compressedStr = Statics.Compress($"[{str.ToString().Trim(',')}]");
                    res = $"{{\"total\":{count},\"compressed\":true,\"results\":\"{compressedStr}\", \"prepend\":{prepend.ToString().ToLowerInvariant()}, \"last\":\"{cursorTicks}\"}}";
                } else
                {
                    res = "{\"total\":" + count + ",\"results\":[" + str.ToString().Trim(',') + "], \"prepend\":" + prepend.ToString().ToLowerInvariant() + ", \"last\":\"" + cursorTicks.ToString() + "\"}";
                }
                break;

            case "cutrecording":
                {
                    // Body: {"fn":"<source name>","from":<s>,"to":<s>}
                    var fileName = Statics.GetVar(fullcmd, "fn", null);
                    // Looks up the source recording in the database by name first.
                    var agentFile = await AgentDatabase.Database.GetAgentFileAsync(fileName).ConfigureAwait(false);
                    if (agentFile is null)
                    {
                        // not indexed yet: build the entry from the file on disk
                        var sourcePath = ArchiveHelpers.GetSafePath(plg.io.Folder, Path.GetFileName(fileName));
                        if (File.Exists(sourcePath))
                        {
                            agentFile = Statics.GenerateAgentFile(plg.io, new FileInfo(sourcePath));
                            await RealTime.FFmpegFileAnalyzer.Analyze(plg.io, agentFile).ConfigureAwait(false);
                        }
                    }
                    if (agentFile is null)
                    {
                        res = fileNotFound;
                        break;
                    }

                    // Both bounds default to -1, so leaving either one out fails the check below.
                    // Example: from=10 and to=40 give a duration of 30 seconds, while from=40 and
                    // to=10 are rejected.
                    var from = GetInt(fullcmd, "from", -1);
                    var to = GetInt(fullcmd, "to", -1);
                    var duration = to - from;
                    var invid = GetInt(fullcmd, "invid", -1);
                    var comment = Statics.GetVar(fullcmd, "comment", "");
                    if (from < 0 || to < 0 || duration <= 0)
                    {
                        res = FormatResponse(commandStatus, "durationpositive", lc);
                        break;
                    }

                    // CutVideo writes a new file into the device folder and returns its name. An
                    // empty name means the cut failed.
                    var newName = await FFMPEGParser.CutVideo(plg.io.Folder, fileName, from, duration).ConfigureAwait(false);
                    if (!String.IsNullOrEmpty(newName))
                    {
                        // The clip copies the metadata of its source but starts unwatched. It
                        // counts as locked when the source is locked or when any investigation id
                        // (0 or more) was given.
                        var nff = new AgentFile()
                        {
                            Filename = newName,
                            IsTimelapse = agentFile.IsTimelapse,
                            MaxAlarm = agentFile.MaxAlarm,
                            Name = agentFile.Name,
                            ObjectId = agentFile.ObjectId,
                            ObjectTypeId = agentFile.ObjectTypeId,
                            TriggerLevel = agentFile.TriggerLevel,
                            TriggerLevelMax = agentFile.TriggerLevelMax,
                            MediaContains = agentFile.MediaContains,
                            Tags = agentFile.Tags,
                            Watched = false,
                            ContainsAlert = agentFile.ContainsAlert,
                            AlertData = agentFile.GetAlertData(),
                            AlertDataBlob = null,
                            DurationSeconds = agentFile.DurationSeconds,
                            ContainsAIAlert = agentFile.ContainsAIAlert,
                            CreatedDateTicksUTC = agentFile.CreatedDateTicksUTC,
                            Locked = agentFile.Locked || invid > -1
                        };
                        agentFile = nff;
                        // Read before the next line overwrites it, because alert timelines must be
                        // rescaled from the source's full length.
                        var oldDuration = agentFile.DurationSeconds;
                        agentFile.DisplayDurationSeconds = agentFile.DurationSeconds = duration;
                        // Moves the start time forward by the cut offset. With from=10 that adds
                        // 10 × 10,000,000 = 100,000,000 ticks.
                        agentFile.CreatedDateTicksUTC += TimeSpan.TicksPerSecond * from;
                        agentFile.Tags = Statics.MergeTags(agentFile.Tags, Cutting);
                        if (oldDuration > 0)
                        {
                            // Plain JSON alert data is cut down to the kept window and then stored
                            // gzipped in AlertDataBlob, with the text field cleared. The copy made
                            // above starts with a null blob, so text alert data takes this path.
                            if (agentFile.AlertDataBlob is null && agentFile.AlertData.Contains('{'))
                            {
                                var ad = Json.Deserialize<AlertData>(agentFile.AlertData);
                                ad.video = AlertData.Extract(ad.video, oldDuration, from, duration);
                                ad.audio = AlertData.Extract(ad.audio, oldDuration, from, duration);
                                agentFile.AlertData = null;
                                agentFile.AlertDataBlob = Helper.Gzip(JsonSerializer.Serialize(ad));
                            }
                            else if (agentFile.AlertDataBlob is not null)
                            {
                                var adbl = Json.Deserialize<AlertData>(Helper.Gunzip(agentFile.AlertDataBlob));
                                adbl.video = AlertData.Extract(adbl.video, oldDuration, from, duration);
                                adbl.audio = AlertData.Extract(adbl.audio, oldDuration, from, duration);
                                agentFile.AlertDataBlob = Helper.Gzip(JsonSerializer.Serialize(adbl));
                                agentFile.AlertData = null;
                            }
                        }
                        // The file size is read from the newly written clip on disk rather than
                        // copied from the source.
                        var nfi = new System.IO.FileInfo(plg.io.Folder + newName);
                        agentFile.SizeBytes = nfi.Length;
                        await Task.Run(async () => await agentFile.Save()).ConfigureAwait(false);
                        // A clip is only linked to an investigation for ids above 0, although an
                        // id of 0 already locked it.
                        if (invid > 0)
                        {
                            var inv = (await AgentDatabase.Database.GetInvestigations().ConfigureAwait(false)).FirstOrDefault(i => i.ID == invid);
                            if (inv is not null)
                            {
                                var investigation = inv;
                                investigation.AddFileLink(new FileLink() { Comment = comment, ID = agentFile.ID, Ident = Guid.NewGuid().ToString() });
                                await AgentDatabase.Database.SaveInvestigationAsync(inv).ConfigureAwait(false);
                            }
                        }
                        // The reply names the new clip, so the client can open it.
                        res = $"{{\"ot\":{agentFile.ObjectTypeId},\"oid\":{agentFile.ObjectId},\"filename\":{JsonSerializer.Serialize(agentFile.Filename)}}}";
                    }
                    else
                    {
                        res = FormatResponse(commandStatus, "opfailed", lc);
                    }
                }
                break;

            case "getgraph":
                // Body: {"fn":"<target>"}
                res = await GetGraph(Statics.GetVar(fullcmd, "fn", null), plg.io).ConfigureAwait(false);
                break;

            case "getimage":
                // {kind: "grab" (default) | "filethumb"} + {fn}. Returns {"kind","jpeg"}.
                {
                    // Both image kinds need a Camera. Other devices get an error straight away.
                    var oc = plg.io as Camera;
                    if (oc is null) { res = "{\"error\":\"Camera required\"}"; break; }
                    var kind = Statics.GetVar(fullcmd, "kind", "grab").ToLowerInvariant();
                    byte[] jpegBytes = null!;
                    if (kind == "filethumb")
                    {
                        // posters live in the object's thumbs dir; refuse path traversal.
                        var fn = Path.GetFileName(Statics.GetVar(fullcmd, "fn", ""));
                        if (fn.Length > 0 && !fn.Contains(".."))
                            jpegBytes = Imaging.ImageHelpers.GetImageBytesFromPath(ArchiveHelpers.GetSafePath(Path.Combine(oc.Folder, "thumbs"), fn));
                    }
                    else
                    {
                        // Every kind other than "filethumb" is handled as "grab", and the reply
                        // reports that name.
                        kind = "grab";
                        // clamp the UI-supplied canvas so a huge size can't allocate unbounded memory
                        var size = new Size(640, 480);
                        // The size is expected as "WxH". Example: "4000x50" is clamped to 3000x50.
                        // "abc" or a missing value keeps 640x480.
                        var dim = Statics.GetVar(fullcmd, "size", "").Split('x');
                        if (dim.Length == 2 && int.TryParse(dim[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var w) && int.TryParse(dim[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var h))
                            size = new Size(Math.Clamp(w, 10, 3000), Math.Clamp(h, 10, 3000));
                        jpegBytes = GrabLiveJpeg(oc, size);
                    }
                    // A null or empty byte array gives the error reply in place of an empty image.
                    res = jpegBytes is { Length: > 0 }
                        ? $"{{\"kind\":\"{kind}\",\"jpeg\":\"{Convert.ToBase64String(jpegBytes)}\"}}"
                        : "{\"error\":\"No image available\"}";
                }
                break;

            case "recordingframes":
                {
                    // sampled frames of one recording ({fn,n?,width?})
                    if (plg.io is not Camera pvCam) { res = "{\"error\":\"Camera required\"}"; break; }
                    var pvName = Statics.GetVar(fullcmd, "fn", null);
                    // Defaults to 9 frames, each 360 pixels wide, when the request leaves them
                    // out.
                    var pvCount = GetInt(fullcmd, "n", 9);
                    var pvWidth = GetInt(fullcmd, "width", 360);
                    // The file is looked up scoped to this camera's object id and type, so a name
                    // that belongs to another device is not found here.
                    var pvFile = await AgentDatabase.Database.GetAgentFileAsync(pvCam.ObjectID, pvCam.ObjectTypeID, pvName).ConfigureAwait(false);
                    if (pvFile is null) { res = fileNotFound; break; }
                    var pvResult = await Utilities.PreviewGenerator.SampleFrames(pvCam, pvFile, pvCount, pvWidth).ConfigureAwait(false);
                    var pvJsonB = new StringBuilder();
                    // The JSON is built by hand, with each frame's JPEG inline as base64.
                    // Durations use three decimals and offsets two, both with the invariant
                    // culture so that the decimal point is always a dot.
                    pvJsonB.Append("{\"fn\":").Append(JsonSerializer.Serialize(pvName))
                        .Append(",\"duration\":").Append(pvResult.Duration.ToString("0.###", CultureInfo.InvariantCulture))
                        .Append(",\"selection\":").Append(JsonSerializer.Serialize(pvResult.Selection))
                        .Append(",\"frames\":[");
                    var pvFirst = true;
                    foreach (var pvF in pvResult.Frames)
                    {
                        // The pvFirst flag puts a comma before every frame but the first, so no
                        // trimming is needed afterwards.
                        if (!pvFirst) pvJsonB.Append(',');
                        pvFirst = false;
                        pvJsonB.Append("{\"offset\":").Append(pvF.Seconds.ToString("0.##", CultureInfo.InvariantCulture))
                            .Append(",\"motion\":").Append(pvF.Motion)
                            .Append(",\"jpeg\":\"").Append(Convert.ToBase64String(pvF.Jpeg)).Append("\"}");
                    }
                    pvJsonB.Append("]}");
                    res = pvJsonB.ToString();
                    break;
                }

            case "recordingsheet":
                {
                    // one tiled contact-sheet JPEG of a recording's sampled frames ({fn,n?,width?,sheetwidth?})
                    if (plg.io is not Camera shCam) { res = "{\"error\":\"Camera required\"}"; break; }
                    var shName = Statics.GetVar(fullcmd, "fn", null);
                    var shCount = GetInt(fullcmd, "n", 9);
                    var shWidth = GetInt(fullcmd, "width", 360);
                    // Sheet width is clamped to 256–2048 pixels and JPEG quality to 30–95, which
                    // bounds the size of the composed image.
                    var shTotalWidth = Math.Clamp(GetInt(fullcmd, "sheetwidth", 1024), 256, 2048);
                    var shQuality = Math.Clamp(GetInt(fullcmd, "quality", 80), 30, 95);
                    var shFile = await AgentDatabase.Database.GetAgentFileAsync(shCam.ObjectID, shCam.ObjectTypeID, shName).ConfigureAwait(false);
                    if (shFile is null) { res = fileNotFound; break; }
                    var shResult = await Utilities.PreviewGenerator.SampleFrames(shCam, shFile, shCount, shWidth).ConfigureAwait(false);
                    // A recording that yields no frames gets an error rather than an empty sheet.
                    if (shResult.Frames.Count == 0) { res = "{\"error\":\"No frames could be extracted\"}"; break; }
                    // per-tile clocks need the recording's local start time
                    var shStart = new DateTime(shFile.CreatedDateTicksUTC, DateTimeKind.Utc).ToLocalTime();
                    var shSheet = Imaging.ContactSheet.Compose(
                        shResult.Frames.Select(shF => new Imaging.ContactSheetTile(
                            shF.Jpeg, shF.Seconds,
                            shStart + TimeSpan.FromSeconds(shF.Seconds))).ToList(),
                        shTotalWidth, shQuality);
                    var shJsonB = new StringBuilder();
                    shJsonB.Append("{\"fn\":").Append(JsonSerializer.Serialize(shName))
                        .Append(",\"duration\":").Append(shResult.Duration.ToString("0.###", CultureInfo.InvariantCulture))
                        .Append(",\"selection\":").Append(JsonSerializer.Serialize(shResult.Selection))
                        .Append(",\"frames\":[");
                    var shFirst = true;
                    foreach (var shF in shResult.Frames)
                    {
                        if (!shFirst) shJsonB.Append(',');
                        shFirst = false;
                        // Unlike recordingframes, frames are listed here without their JPEGs. The
                        // only image returned is the composed sheet.
                        shJsonB.Append("{\"offset\":").Append(shF.Seconds.ToString("0.##", CultureInfo.InvariantCulture))
                            .Append(",\"motion\":").Append(shF.Motion).Append('}');
                    }
                    shJsonB.Append("],\"sheet\":\"").Append(Convert.ToBase64String(shSheet)).Append("\"}");
                    res = shJsonB.ToString();
                    break;
                }

            case "eventsheet":
                {
                    // One composed JPEG of arbitrary {ot,oid,fn,caption} tiles, fetched server-side.
                    JsonNode? body = null;
                    // A body that is missing or not valid JSON becomes null and falls through to
                    // the format error below.
                    try { body = string.IsNullOrWhiteSpace(data) ? null : JsonNode.Parse(data); } catch { }
                    if (body?["tiles"] is not JsonArray tilesIn || tilesIn.Count == 0) { res = "{\"error\":\"Body must be {\\\"tiles\\\":[{ot,oid,fn,caption}...]}\"}"; break; }
                    // At most 16 tiles are accepted, which limits how many files are read and
                    // decoded for one request.
                    if (tilesIn.Count > 16) { res = "{\"error\":\"At most 16 tiles\"}"; break; }
                    var totalWidth = Math.Clamp((int?)body["width"] ?? 1024, 256, 2048);
                    var tileWidth = Math.Clamp((int?)body["tilewidth"] ?? 320, 96, 1024);
                    var quality = Math.Clamp((int?)body["quality"] ?? 80, 30, 95);
                    var fileTiles = new List<(int ot, int oid, string fn, string caption)>();
                    foreach (var node in tilesIn)
                    {
                        if (node is not JsonObject o) continue;
                        // A tile with no ot is treated as a Camera and one with no oid gets 0. The
                        // file name loses any directory part. Array entries that are not JSON
                        // objects are skipped, so fileTiles can be shorter than the request.
                        fileTiles.Add(((int?)o["ot"] ?? (int)Enums.ObjectType.Camera, (int?)o["oid"] ?? 0,
                            Path.GetFileName(o["fn"]?.ToString() ?? ""), o["caption"]?.ToString() ?? ""));
                    }
                    // Tiles load in parallel. Task.WhenAll keeps input order, so jpegs[i] belongs
                    // to fileTiles[i].
                    var jpegs = await Task.WhenAll(fileTiles.Select(t => LoadTileJpeg(t.ot, t.oid, t.fn, tileWidth))).ConfigureAwait(false);
                    var sheet = Imaging.ContactSheet.Compose(
                        fileTiles.Select((t, i) => new Imaging.ContactSheetTile(jpegs[i], t.caption)).ToList(),
                        totalWidth, quality);
                    var sheetJson = new StringBuilder("{\"sheet\":\"").Append(Convert.ToBase64String(sheet)).Append("\",\"tiles\":[");
                    for (var i = 0; i < fileTiles.Count; i++)
                    {
                        if (i > 0) sheetJson.Append(',');
                        sheetJson.Append("{\"fn\":").Append(JsonSerializer.Serialize(fileTiles[i].fn))
                            .Append(",\"ok\":").Append(jpegs[i].Length != 0 ? "true" : "false").Append('}');
                    }
                    sheetJson.Append("]}");
                    res = sheetJson.ToString();
                    break;
                }

            case "activitysummary":
                // see GetActivitySummary
                res = await GetActivitySummary(fullcmd, plg.io).ConfigureAwait(false);
                break;

            case "timelinesheet":
                // see GetTimelineSheet
                res = await GetTimelineSheet(fullcmd, plg.io).ConfigureAwait(false);
                break;

            case "gettags":
                string rfn = Statics.GetVar(fullcmd, "fn", "");
                string sdir = "";
                if (rfn != "")
                {
                    // The file's record is checked only to learn whether it was archived. When it
                    // was, its archive location is added to the reply as "path".
                    var rf = await AgentDatabase.Database.GetAgentFileAsync(plg.io.ObjectID, plg.io.ObjectTypeID, rfn).ConfigureAwait(false);
                    if (rf?.Archived == true)
                        sdir = rf.ArchiveLocation;
                }

                var recordingtags = AgentDatabase.Database.RecordingTags.OrderBy(p => p);
                res = "{\"recordings\":[";
                foreach(var p in recordingtags)
                {
                    // Each name gets a trailing comma, which Trim(',') then removes. An empty list
                    // ends up as "[]".
                    res += JsonSerializer.Serialize(p) + ",";
                }
                res = res.Trim(',');
                res += "],";
                var phototags = AgentDatabase.Database.ImageTags.OrderBy(p => p);
                res += "\"photos\":[";
                foreach (var p in phototags)
                {
                    res += JsonSerializer.Serialize(p) + ",";
                }
                res = res.Trim(',');
                res += "],";
                res += "\"locations\":[";
                foreach (var p in Statics.Locations.OrderBy(p => p.name))
                {
                    res += JsonSerializer.Serialize(p.name) + ",";
                }
                res = res.Trim(',');
                res += "],";
                res += "\"groups\":[";
                foreach (var p in Statics.Groups.OrderBy(p => p))
                {
                    res += JsonSerializer.Serialize(p) + ",";
                }
                res = res.Trim(',');
                res += "]";
                if (sdir != "")
                {
                    res += $",\"path\":{JsonSerializer.Serialize(sdir)}";
                }
                res += "}";
                break;

            case "geteventcount":
                string ed = Statics.GetVar(fullcmd, "enddate", null);
                // Convert.ToInt64 maps a missing (null) end date to 0 and throws on text that is
                // not a number.
                plg.edl = Convert.ToInt64(ed);
                var count2 = await AgentDatabase.Database.EventCountTo(plg.edl).ConfigureAwait(false);
                res = "{\"count\":" + count2 + "}";
                break;

            case "files-window":
                res = await GetFilesWindow(data).ConfigureAwait(false);
                break;

            case "files-histogram":
                res = await GetFilesHistogram(data).ConfigureAwait(false);
                break;

            case "photos-window":
                res = await GetPhotosWindow(data).ConfigureAwait(false);
                break;

            case "photos-histogram":
                res = await GetPhotosHistogram(data).ConfigureAwait(false);
                break;

            case "files-op":
                res = await RunFilesOp(data, session).ConfigureAwait(false);
                break;

            case "photos-op":
                res = await RunPhotosOp(data, session).ConfigureAwait(false);
                break;

            case "getevents":
                {
                    var eventsEnd = Statics.GetVar(fullcmd, "enddate", null);
                    // An empty end date becomes long.MaxValue, so there is no upper time bound.
                    plg.edl = !string.IsNullOrEmpty(eventsEnd) ? Convert.ToInt64(eventsEnd) : long.MaxValue;
                    // The requested limit is capped at FilesLimit.
                    var dataLimit = Math.Min(FilesLimit, Convert.ToInt32(Statics.GetVar(fullcmd, "limit", FilesLimit.ToString())));
                    var objects = Statics.GetVar(fullcmd, "objects", "");
                    // With no objects given and a device bound, the query is limited to that
                    // device as "id,type".
                    if (plg.io != null && objects == "")
                    {
                        objects = $"{plg.io.ObjectID},{plg.io.ObjectTypeID}";
                    }
                    var filter = Statics.GetVar(fullcmd, "tag", "");

                    var eventsOut = await AgentDatabase.Database.GetFilteredAgentFilesAsync(objects, filter, plg.edl, dataLimit).ConfigureAwait(false);
                    var compress2 = Statics.GetVar(fullcmd, "compress", null) == "1";

                    var eventsJson = new StringBuilder();
                    eventsJson.Append('[');
                    foreach (var e in eventsOut)
                    {
                        // A stored description that does not start with {"ot": is dropped and
                        // rebuilt by AgentFile.Describe, so every event in the array has the same
                        // JSON form.
                        if (e.JSONDescription != null && !e.JSONDescription.StartsWith("{\"ot\":"))
                        {
                            e.JSONDescription = null;
                        }
                        eventsJson.Append(e.JSONDescription ?? AgentFile.Describe(e));
                        eventsJson.Append(',');
                    }
                    res = eventsJson.ToString().Trim(',') + "]";
                    if (compress2)
                    {
                        // The event array is compressed as a whole and embedded as a string under
                        // "events".
                        res = "{\"compressed\":true, \"events\": \"" + Statics.Compress(res) + "\"}";
                    }
                    else
                    {
                        res = "{\"events\": " + res + "}";
                    }
                }
                break;

            case "tagrecording":
                {
                    var tag = Statics.GetVar(fullcmd, "tag", "");
                    var fileName = Statics.GetVar(fullcmd, "fn", "");
                    if (fileName != "")
                    {
                        var f = await AgentDatabase.Database.GetAgentFileAsync(fileName).ConfigureAwait(false);
                        if (f != null)
                        {
                            // MergeTags combines the new tag with the tags the file already has.
                            // The description is refreshed before saving, so it shows the new
                            // tags.
                            f.Tags = Statics.MergeTags(f.Tags, tag);
                            f.UpdateDescription();
                            await AgentDatabase.Database.SaveAgentFileAsync(f).ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        // With no file name the tag goes to the device itself.
                        plg.io?.SetTags(tag);
                    }

                    res = ok;
                }
                break;
            case "untagrecording":
                {
                    var tag = Statics.GetVar(fullcmd, "tag", "");
                    var fileName = Statics.GetVar(fullcmd, "fn", "");
                    if (fileName != "")
                    {
                        var f = await AgentDatabase.Database.GetAgentFileAsync(fileName).ConfigureAwait(false);
                        if(f != null)
                        {
                            f.Tags = Statics.UnTag(f.Tags, tag);
                            f.UpdateDescription();
                            await AgentDatabase.Database.SaveAgentFileAsync(f).ConfigureAwait(false);
                        }
                    }

                    res = ok;
                }
                break;

            case "uploadcloud":
            case "uploadftp":
                // With no device bound the command replies with an empty res.
                if (plg.io == null) break;
                {
                    var uploadNode = GetJsonObject(data);
                    // Requests listing more than PerFileOpLimit files are refused before any
                    // upload starts.
                    if ((uploadNode["files"]?.AsArray()?.Count ?? 0) > PerFileOpLimit)
                    {
                        res = $"{{\"action\":\"{command}\",\"success\":false,\"status\":\"Maximum {PerFileOpLimit} files per request\"}}";
                        break;
                    }
                    var uploadok = false;
                    foreach(var j in uploadNode["files"]?.AsArray() ?? new JsonArray())
                    {
                        if (j?["name"] is not null)
                        {
                            // Path.GetFileName keeps uploads inside the device folder, and names
                            // that are empty after stripping are skipped.
                            var uploadName = Path.GetFileName(j["name"]!.ToString());
                            if (uploadName.Length == 0) continue;
                            var fj = $"{plg.io.Folder}{uploadName}";
                            if (command == "uploadcloud")
                            {
                                res = Cloud.CloudGateway.Upload(plg.io, fj, lc, out uploadok);
                            }
                            else res = plg.io.FTP.FtpRecording(fj, null, out uploadok);
                            // Uploading stops at the first failure. res then holds that file's
                            // status, and success is false.
                            if (!uploadok) break;
                        }
                    }
                    // The last status message is wrapped in the reply. With no files listed,
                    // success is false and the status is an empty string.
                    res = $"{{\"action\":\"{command}\",\"success\":{uploadok.ToString().ToLower()},\"status\":{JsonSerializer.Serialize(res)}}}";
                }
                break;
            case "uploadcloudgrabs":
            case "uploadftpgrabs":
                if (plg.io == null) break;
                {
                    var photonode = GetJsonObject(data);
                    if ((photonode["files"]?.AsArray()?.Count ?? 0) > PerFileOpLimit)
                    {
                        res = $"{{\"action\":\"{command}\",\"success\":false,\"status\":\"Maximum {PerFileOpLimit} files per request\"}}";
                        break;
                    }
                    var uploadok = false;
                    foreach (var j in photonode["files"]?.AsArray() ?? new JsonArray())
                    {
                        if (j?["name"] is not null)
                        {
                            var grabName = Path.GetFileName(j["name"]!.ToString());
                            if (grabName.Length == 0) continue;
                            // Grab files are read from the "grabs" subfolder of the device folder.
                            var fj = $"{plg.io.Folder}grabs{Statics.DS}{grabName}";
                            if (command == "uploadcloudgrabs")
                            {
                                res = Cloud.CloudGateway.Upload(plg.io, fj, lc, out uploadok);
                            }
                            else res = plg.io.FTP.FtpPhoto(fj, lc, out uploadok);
                            if (!uploadok) break;
                        }
                    }
                    res = $"{{\"action\":\"{command}\",\"success\":{uploadok.ToString().ToLower()},\"status\":{JsonSerializer.Serialize(res)}}}";
                }
                break;

            case "investigate":
                {
                    var investigateRequest = GetJsonObject(data);
                    if ((investigateRequest["files"]?.AsArray()?.Count ?? 0) > PerFileOpLimit)
                    {
                        res = $"{{\"action\":\"investigate\",\"success\":false,\"status\":\"Maximum {PerFileOpLimit} files per request\"}}";
                        break;
                    }
                    var invid = Convert.ToInt32(investigateRequest["id"].ToString());
                    var offset = 0;
                    if (investigateRequest["offset"] != null)
                    {
                        // The offset is parsed as a double and rounded to an int. Example: 12.7
                        // becomes 13, and 2.5 becomes 2 because Convert.ToInt32 rounds halves to
                        // the even number.
                        offset = Convert.ToInt32(Convert.ToDouble(investigateRequest["offset"].ToString()));
                    }
                    var list = await AgentDatabase.Database.GetInvestigations().ConfigureAwait(false);
                    var inv = list.FirstOrDefault(p => p.ID == invid);
                    if (inv == null)
                    {
                        res = notFound;
                        break;
                    }

                    var comment = investigateRequest["text"].ToString();
                    foreach (var item in investigateRequest["files"]?.AsArray() ?? new JsonArray())
                    {
                        var filename = item["name"]?.ToString();
                        // Names ending in ".jpg" are linked as photos of this object. Every other
                        // name is locked first, and a link is added only when FileSetLocked
                        // returns a record.
                        if (filename.EndsWith(".jpg"))
                        {
                            inv.AddPhoto(new PhotoLink()
                            {
                                Comment = comment,
                                Filename = filename,
                                ObjectID = plg.oid,
                                Ident = Guid.NewGuid().ToString(),
                            });
                            continue;
                        }
                        var ff = await (Statics.FileSetLocked(filename, true)).ConfigureAwait(false);
                        if (ff != null) inv?.AddFileLink(new FileLink() { ID = ff.ID, Offset = offset, Comment = comment, Ident = Guid.NewGuid().ToString() });
                    }
                    await AgentDatabase.Database.SaveInvestigationAsync(inv).ConfigureAwait(false);
                    res = ok;
                }
                break;

            case "lock":
            case "unlock":
                {
                    var lockNode = GetJsonObject(data);
                    foreach (var item in lockNode["files"]?.AsArray() ?? [])
                    {
                        var filename = item["name"]?.ToString();
                        if (string.IsNullOrWhiteSpace(filename))
                            continue;

                        // One handler serves both commands. The command name decides whether each
                        // file is locked or unlocked, and blank names are skipped.
                        await Statics.FileSetLocked(filename, command == "lock").ConfigureAwait(false);
                    }

                    res = ok;
                }
                break;

            case "massdelete":
                {
                    var deleted = new List<string>();
                    foreach (var j in GetJsonObject(data)["files"]?.AsArray() ?? new JsonArray())
                        deleted.Add(j["name"]?.ToString());
                    // The false flag means delete. The archive branches pass true for the same
                    // helper.
                    DeleteFilesAndNotify(plg.io, false, deleted, command, session);
                    res = $"{{\"action\":\"{command}\",\"success\":true,\"status\":\"ok\"}}";
                }
                break;

            case "massdeletegrabs":
                {
                    var deletedgrabs = new List<string>();
                    foreach (var j in GetJsonObject(data)["files"]?.AsArray() ?? new JsonArray())
                        deletedgrabs.Add($"grabs{Statics.DS}{j["name"]}");
                    DeleteFilesAndNotify(plg.io, false, deletedgrabs, command, session);
                    res = $"{{\"action\":\"{command}\",\"success\":true,\"status\":\"ok\"}}";
                }
                break;

            case "archive":
                bool archiveok = false;
                var archivmsg = "ok";
                if (plg.io == null)
                {
                    archivmsg = LocRm.GetString("objectnotfound", lc);
                }
                else if (Helper.CanArchive(plg.io.Dir))
                {
                    var archiveNode = GetJsonObject(data);
                    archiveok = true;
                    var files = new List<string>();
                    foreach (var j in archiveNode["files"]?.AsArray() ?? new JsonArray())
                        files.Add(j["name"]?.ToString());
                    if (files.Count > 0)
                        DeleteFilesAndNotify(plg.io, true, files, command, session);
                }
                else
                {
                    archivmsg = LocRm.GetString("cannotarchive", lc);
                }
                // The command name and status are serialized, so localized text is escaped in the
                // JSON reply.
                res = $"{{\"action\":{JsonSerializer.Serialize(command)},\"success\":{archiveok.ToString().ToLower()},\"status\":{JsonSerializer.Serialize(archivmsg)}}}";
                break;

            case "archivegrabs":
                bool archivegrabok = false;
                var archivegrabmsg = "ok";
                if (plg.io == null)
                {
                    archivegrabmsg = LocRm.GetString("objectnotfound", lc);
                }
                else if (Helper.CanArchive(plg.io.Dir))
                {
                    var archiveGrabNode = GetJsonObject(data);
                    archivegrabok = true;
                    var files = new List<string>();
                    foreach (var j in archiveGrabNode["files"]?.AsArray() ?? new JsonArray())
                        files.Add($"grabs{Statics.DS}{j["name"]}");
                    if (files.Count > 0)
                        DeleteFilesAndNotify(plg.io, true, files, command, session);
                }
                else
                {
                    // A device directory that cannot be archived is reported here with a different
                    // message key than the one the archive branch uses.
                    archivegrabmsg = LocRm.GetString("invaliddirectory", lc);
                }
                res = $"{{\"action\":{JsonSerializer.Serialize(command)},\"success\":{archivegrabok.ToString().ToLower()},\"status\":{JsonSerializer.Serialize(archivegrabmsg)}}}";
                break;

            default:
                // Unknown commands return Unhandled rather than Ok, and res is dropped.
                return CommandResult.Unhandled;
        }

        // No branch sets either refresh flag, so both reach the result as false.
        return CommandResult.Ok(res, causerefresh, causecamrefresh);
    }
}
