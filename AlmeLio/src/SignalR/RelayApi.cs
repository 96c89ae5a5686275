/*
 * Runs commands that arrive as relay "api" messages and sends each answer back over the relay.
 * Handle checks the request id and moves the work onto the thread pool. ExecuteAsync then refuses
 * the request or dispatches it, in this order: a blocked external access setting, an empty or
 * malformed cmd, a command missing from Catalog or above the caller's scope tier, and a withheld
 * argument. Anything left goes to JsonProcessor.LoadJson. ExecuteAndReplyAsync turns exceptions,
 * empty answers and oversized answers into JSON error strings and posts the reply with the same
 * id. The only shared state is the read-only Catalog and its case-insensitive ByName index, both
 * built once when the type initialises.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using AlmeLio.Server;
using AlmeLio.Utilities;

namespace AlmeLio.SignalR
{
    /// <summary>A listener-relay command request, executed through the same dispatcher as HTTP /command.jpg.</summary>
    /// <remarks>
    /// Tier hierarchy mirrors bearer-key scopes: read sits below control sits below configure.
    /// A scope covers its own tier and every tier below it.
    /// The catalogue below is what assistant tooling consumes; keep descriptions terse and accurate.
    /// </remarks>
    public static class RelayApi
    {
        /// <summary>
        /// Scope strings arrive from the message and are trimmed and lower-cased before comparison,
        /// so "Control" and " control " both count as control. Rank turns these three values into
        /// 0, 1 and 2.
        /// </summary>
        public const string ScopeRead = "read";
        public const string ScopeControl = "control";
        public const string ScopeConfigure = "configure";

        // Answers arrive as one string; cap them so a pathological command cannot balloon memory (and the relay frame)
        private const int MaxResponseChars = 8 * 1024 * 1024;

        /// <summary>
        /// Command arguments that replace a whole list are never available over the relay, so they stay UI / localhost only.
        /// Keyed by command; a request naming one of the listed arguments is refused before dispatch.
        /// </summary>
        private static readonly Dictionary<string, string[]> WithheldArgs = new(StringComparer.OrdinalIgnoreCase)
        {
            ["setgroups"] = new[] { "groups" },
            ["setaifind"] = new[] { "objects" }
        };

        /// <summary>Returns a refusal explaining why a withheld argument was refused, or null if nothing forbidden was given.</summary>
        public static string WithheldArg(string command, IEnumerable<string> argNames)
        {
            // A null argument list returns null. So does a command with no withheld entry; a null
            // command is looked up as "", which no entry uses. The dictionary ignores case, so
            // "SetGroups" finds the "setgroups" entry.
            if (argNames is null || !WithheldArgs.TryGetValue(command ?? "", out var withheld))
            {
                // Null means the caller may go on to dispatch. ExecuteAsync treats any non-null
                // return as a refusal.
                return null;
            }
            // The first withheld name found wins and ends the scan. For setgroups with names
            // ["ot", "oid", "groups", "add"], the refusal names "groups" and "add" is never looked
            // at.
            foreach (var argName in argNames)
            {
                // Null names become "" and surrounding spaces are dropped, so " groups " matches
                // "groups" just as "GROUPS" does. The comparison ignores case, like the dictionary
                // lookup.
                if (withheld.Contains((argName ?? "").Trim(), StringComparer.OrdinalIgnoreCase))
                {
                    // argName cannot be null here, because "" never equals a withheld name.
                    // command is not null either, since it matched a key. For "SetGroups" with
                    // "groups", this gives "'groups' replaces the whole list ... for setgroups".
                    return "'" + argName.Trim() + "' replaces the whole list and is not available to assistants. Use the arguments list_api_commands gives for " + command.ToLowerInvariant();
                }
            }
            // No given name was withheld for this command, so dispatch may go ahead.
            return null;
        }

        /// <summary>The catalogue rendered for serialisation.</summary>
        public static object[] CatalogForJson() =>
            Catalog.Select(c => new { cmd = c.Cmd, tier = c.Tier, args = c.Args, desc = c.Desc }).ToArray();

        /// <summary>Every command available over the relay, with its tier, arguments and description (lookup is case-insensitive).</summary>
        public static readonly IReadOnlyList<ApiCommandInfo> Catalog = new[]
        {
            // Read tier, and the analytics commands
            new ApiCommandInfo("getstatus", ScopeRead, "", "Server summary: armed, version, device counts"),
            new ApiCommandInfo("getcapabilities", ScopeRead, "", "Version, features, limits and this command catalogue"),
            new ApiCommandInfo("getsystemstats", ScopeRead, "", "CPU, RAM and disk usage"),
            new ApiCommandInfo("getprofiles", ScopeRead, "", "Profiles with their index and name"),
            new ApiCommandInfo("getobjects", ScopeRead, "", "Every device with full configuration and live state (large)"),
            new ApiCommandInfo("getobject", ScopeRead, "ot,oid", "One device's configuration"),
            new ApiCommandInfo("getobjectstatus", ScopeRead, "ot,oid", "One device's live state"),
            new ApiCommandInfo("loadobjects", ScopeRead, "", "Device list as the web client loads it"),
            new ApiCommandInfo("ptzpresets", ScopeRead, "ot,oid", "PTZ presets of a camera and the active one"),
            new ApiCommandInfo("getptzpreset", ScopeRead, "ot,oid", "Active PTZ preset of a camera"),
            new ApiCommandInfo("files-window", ScopeRead, "body:{objects:[{ot,oid}],offset,limit,winFromMs,winToMs,asc,filter}", "Page of recordings, newest first (limit max 500)"),
            new ApiCommandInfo("files-histogram", ScopeRead, "body:{objects:[{ot,oid}],filter,dayOffsetMin,perDevice}", "Recording counts per day"),
            new ApiCommandInfo("timeline-spans", ScopeRead, "body:{objects:[{ot,oid}],startMs,endMs,filter,perDevice}", "Recorded time spans in a window (max 96 days)"),
            new ApiCommandInfo("getevents", ScopeRead, "ot,oid,enddate,limit", "Legacy recordings list; prefer files-window"),
            new ApiCommandInfo("getcameragrabs", ScopeRead, "ot,oid,startdate,enddate,limit", "Legacy photos list"),
            new ApiCommandInfo("gettags", ScopeRead, "ot,oid,fn", "Tags on recordings"),
            new ApiCommandInfo("getgraph", ScopeRead, "ot,oid,fn", "Motion graph of a recording"),
            new ApiCommandInfo("recordingframes", ScopeRead, "ot,oid,fn,n,width", "Up to 16 JPEG stills sampled across a recording (base64)"),
            new ApiCommandInfo("recordingsheet", ScopeRead, "ot,oid,fn,n,width,sheetwidth,quality", "One captioned contact-sheet JPEG of frames sampled across a recording (base64)"),
            new ApiCommandInfo("eventsheet", ScopeRead, "body:{width,tilewidth,quality,tiles:[{ot,oid,fn,caption}]}", "One contact-sheet JPEG with the motion-peak frame of up to 16 recordings (base64)"),
            new ApiCommandInfo("timelinesheet", ScopeRead, "ot,oid,fromMs,toMs,n,width,sheetwidth,quality", "One contact-sheet JPEG with a frame every (window/n) from the recordings covering a window (base64)"),
            new ApiCommandInfo("activitysummary", ScopeRead, "ot,oid,fromMs,toMs,bucket=hour|day", "Recordings and alerts per device per hour/day with label histograms; no device = every device"),
            new ApiCommandInfo("getimage", ScopeRead, "ot,oid,kind=grab|filethumb,size=WxH,fn", "Base64 JPEG: live frame or stored thumbnail"),
            new ApiCommandInfo("getalerts", ScopeRead, "fromMs,toMs,limit,searchtext,desc", "Alert log, newest first; fromMs/toMs = UTC epoch ms window"),
            new ApiCommandInfo("getalertimage", ScopeRead, "id", "Base64 image attached to an alert"),
            new ApiCommandInfo("analyticssources", ScopeRead, "", "Everything that has analytics data: cameras, their zones and trip wires, each with an id, name, camera, location, groups and whether it is still in the configuration. Use the ids with analyticstotals and analyticsvisits"),
            new ApiCommandInfo("analyticstotals", ScopeRead, "sources,from,to,step=hour|day|15m,tz,metric,label", "Counts over time for source ids (csv) between from and to (UTC epoch ms; default last 24 h). Metrics: objects, objectseconds, objectsmax (camera; objectsmax = most on the camera at once, the series with an empty label being all classes together); zoneentries, zoneseconds, zonemaxcount, zonequeue (zone; zonequeue = most waiting at once, counting only objects in the zone for 5 s or more - a queue's length); lineright (crossings in the direction of the wire's arrow, shown as Inward), lineleft (Outward), linetailgating (trip wire). label = object class such as person. tz = minutes east of UTC for where a day starts. 15m works only within the retention period, two days at a time. A person seen by several cameras is counted on each"),
            new ApiCommandInfo("analyticsvisits", ScopeRead, "source,from,to,limit", "The individual records behind the totals for one source id: objects seen (camera), stays (zone) or crossings with direction and tailgating (trip wire). Kept for the retention period only"),
            new ApiCommandInfo("analyticsflow", ScopeRead, "sources,from,to,label", "How objects moved between zones: for the zone source ids (csv), each {from, to, count} pair, where from is the source id of the zone they came from (0 = from outside every zone). Within the retention period"),
            new ApiCommandInfo("analyticsheat", ScopeRead, "source,from,to,label", "Heatmap for one camera source id: seconds objects spent standing in each cell of a cols x rows grid over the picture (cell index = row * cols + column), as [index, seconds] pairs, by whole hours. Within the retention period"),
            new ApiCommandInfo("analyticslive", ScopeRead, "", "Who is in view right now on each camera with analytics enabled: total, and the count per zone and class (zone 0 = no zones drawn, the whole view); and each occupancy counter's running count, with how many have come in and gone out since its reset. 'model' is the detection model's file: ok, downloading (fetched on first use; nothing is counted until then) or failed"),
            new ApiCommandInfo("analyticscounters", ScopeRead, "", "The occupancy counters: {rev, counters:[{id, name, labels, lines:[{camera, line, in}], reset, capacity, opentext, fulltext, rules:[{id, when, value, hold, url}]}]}. A counter counts crossings of its lines (camera = cameraIdent, line = the line's key from analyticssources) - the direction given as 'in' (right = the way the arrow on the line points, Inward) adds one, the other takes one away - since its daily reset time. Their running counts are in analyticslive"),
            new ApiCommandInfo("analyticscounterhistory", ScopeRead, "id,from,to", "An occupancy counter's count over time: for each five minutes in which it changed, [time, the highest it was changed to, what it was at the end], plus 'start', the count going into the range. Carry values forward over the gaps. Within the retention period"),
            new ApiCommandInfo("analyticspaths", ScopeRead, "source,from,to,label,limit", "The paths objects took across one camera's picture (camera source id): newest first, each {label, start, end, points:[x,y,...]} with points 0-255 as fractions of the picture's width and height. Within the retention period"),
            new ApiCommandInfo("analyticsspeed", ScopeRead, "id,from,to,label", "The speeds timed by a speed measurement (two counting lines a known distance apart; ids are in analyticscounters under 'traps'): rows of [time, metres a second, 1 = first line to second / 0 = the other way]. Within the retention period"),
            new ApiCommandInfo("analyticsdwell", ScopeRead, "sources,from,to,label", "How long objects stayed on camera: for the camera source ids (csv), how many stayed under each of 'edges' seconds (and at least the edge before), with a last band for everything longer. Within the retention period"),
            new ApiCommandInfo("analyticszonedwell", ScopeRead, "sources,from,to,label", "How long visits to zones lasted (zone source ids): {edges:[seconds], zones:[{source, visits, average, median (seconds), counts}]} - for each zone its visits that began in the range and have ended, and how many fell in each band (counts[i] = under edges[i] seconds and at least edges[i-1]; the last is everything longer). Within the retention period"),
            new ApiCommandInfo("analyticscounterset", ScopeControl, "id,value", "Set an occupancy counter's count by hand (counting lines are never perfect, so it drifts over a day)"),
            new ApiCommandInfo("analyticsclear", ScopeControl, "source,what=heat|paths", "Throw away everything gathered so far for one camera's heatmap, or the paths objects took across it (camera source id). For every dashboard and user, and it cannot be undone; counts and visits are not touched"),
            new ApiCommandInfo("analyticsreportsend", ScopeControl, "id,every=daily|weekly", "Email a dashboard's figures now through Agent's mail settings, to the addresses saved with the dashboard: yesterday's, or for weekly the last Monday to Sunday. id = dashboard id (from analyticsdashboards); every defaults to the dashboard's own schedule. Dashboards with an email schedule are sent by themselves just after midnight"),
            new ApiCommandInfo("analyticsreference", ScopeRead, "ident", "A camera's reference image (ident = its cameraIdent): the still its heatmaps and paths are drawn over when there is no live picture - in emailed reports, and for a camera that is offline. {taken: Unix ms (0 = it has none), image: a data:image/jpeg;base64 URI ('' = none)}. It is taken by itself from the camera's picture when analytics first runs on it"),
            new ApiCommandInfo("analyticsalerts", ScopeRead, "", "Analytics' own alerts: {rev, alerts:[{id, name, enabled, type (zonecount | queue | dwell | line | tailgating | occupancy | speed), camera (cameraIdent) and source (a zone's or line's key in analyticssources) or counter (an occupancy counter's or speed measurement's id), direction (line: in | out | any), when (atleast | atmost), value (a count, seconds for dwell, a speed in the unit speeds are shown in), hold and cooldown (seconds), from and to (the hours it is in force, HH:mm local; both empty = all day), labels, actions:[{type: notify} | {type: email, to} | {type: url, url}]}], log:[{time (ms), id, name, text}] (the alerts there have been, newest first)}"),
            new ApiCommandInfo("analyticsalerttest", ScopeControl, "id", "Do what an analytics alert says now, as a trial (its notification, emails and URLs): {sent:true}, or {error:'unknown alert'}"),
            new ApiCommandInfo("analyticscounteradd", ScopeConfigure, "body:{name,lines:[{camera,line,in:right|left}],labels:[],capacity,reset:HH:mm,opentext,fulltext}", "Add an occupancy counter to those there are (camera = cameraIdent and line = the line's key, both from analyticscounters 'lines'; in = the direction that counts as coming in, right = the way the line's arrow points): {rev, counter} as stored, or {error: invalid | invalid lines | toomany | notsaved}"),
            new ApiCommandInfo("analyticsspeedadd", ScopeConfigure, "body:{name,camera,first,second,distance}", "Add a speed measurement to those there are: two different lines on one camera (camera = cameraIdent, first and second = the lines' keys, from analyticscounters 'lines') and the distance between them on the ground in metres (0.1 to 10000): {rev, trap} as stored, or {error: invalid | toomany | notsaved}"),
            new ApiCommandInfo("analyticscounterdelete", ScopeConfigure, "id", "Remove an occupancy counter or a speed measurement (ids from analyticscounters). Its history stays; an alert about it is left and never comes true: {rev, id, deleted: counter | speed}, or {error: unknown counter}"),
            new ApiCommandInfo("analyticsalertdelete", ScopeConfigure, "id", "Remove an analytics alert (id from analyticsalerts); what it raised stays in the log: {rev, id, deleted: true}, or {error: unknown alert}"),
            new ApiCommandInfo("analyticscounterupdate", ScopeConfigure, "body:{id,<only the fields to change>}", "Change one occupancy counter or speed measurement (id and fields as in analyticscounters): what the body doesn't mention stays as stored, and a counter keeps its count. {rev, counter | trap} as stored, or {error: unknown counter | invalid | invalid lines | notsaved}"),
            new ApiCommandInfo("analyticsalertupdate", ScopeConfigure, "body:{id,<only the fields to change>}", "Change one analytics alert (id and fields as in analyticsalerts; enabled:false switches it off): what the body doesn't mention stays as stored. {rev, alert} as stored, or {error: unknown alert | invalid | unknown counter | notsaved}"),
            new ApiCommandInfo("analyticsalertadd", ScopeConfigure, "body:{name,type,camera,source,counter,direction,when,value,hold,cooldown,from,to,labels:[],actions:[{type:notify}|{type:email,to}|{type:url,url}]}", "Add an analytics alert to those there are (fields as in analyticsalerts; a zone's source is z<number>, or all for a camera with no zones drawn): {rev, alert} as stored, or {error: invalid | unknown counter | toomany | notsaved}"),
            new ApiCommandInfo("analyticsdashboards", ScopeRead, "", "The saved analytics dashboards, shared by everyone who can see analytics on this server: {rev, dashboards:[{id, name, ctx, reports:[{id, type, title, ctx}]}]}. A dashboard's ctx is what it covers (range, step, label, compare); a report's own ctx holds its camera and, when it has a period of its own, its range (1h | today | yesterday | week | 7 | month | 30 | custom with from / to), step and compare. A report may also have chart (line), hours ({from, to}, busy) and scale (log, heatmap); a conversion report has sales (a sales set's id), sources (its counting lines) and who (the class counted as visitors; none = every class)"),
            new ApiCommandInfo("analyticssales", ScopeRead, "", "The sales figures set beside the visitors (for conversion): {rev, sets:[{id, name, unit (currency), step (day | hour: what each figure covers), rows (how many), first, last (the first and last day or hour there are figures for)}]}"),
            new ApiCommandInfo("analyticssalesdata", ScopeRead, "id,from,to", "One sales set's figures (id = its id or name) from one day (YYYY-MM-DD) or hour (YYYY-MM-DDTHH, local) to another, both included: {id, name, unit, step, rows:[[day or hour, amount, transactions]]} - null where a figure wasn't given"),
            new ApiCommandInfo("analyticsconversion", ScopeRead, "id,sources,from,to,step=day|hour,tz,label", "Visitors set against a sales set (id = its id or name): visitors are inward crossings of the line source ids (csv) of class label (none = every class). {unit, step, visitors, amount, transactions, perVisitor, rate (transactions over visitors, 0.25 = 25%), points:[[ms, visitors, amount, transactions]]}. Amount and transactions are set against the visitors on the days that have figures only. from/to = UTC epoch ms"),
            new ApiCommandInfo("analyticssalesadd", ScopeConfigure, "body:{set,step,unit,rows:[{date,amount,transactions}]}", "Add or change sales figures (a till system's takings, say): set = a sales set's id or name - one named that doesn't exist is made, kept by step (day | hour) in unit (currency). date = YYYY-MM-DD, YYYY-MM-DD HH:mm, ISO 8601 or Unix ms (server's local time); rows for the same day or hour are added together and replace what was there; a row with neither figure deletes it. {rev, id, saved, deleted, skipped}, or {error: invalid | toomany | notsaved}"),
            new ApiCommandInfo("analyticssalesdelete", ScopeConfigure, "id", "Delete a sales set and all its figures (id = its id or name): {rev, id, deleted: true}, or {error: unknown sales}"),

            // Control tier
            new ApiCommandInfo("arm", ScopeControl, "disarmdelay", "Arm the server; optional auto-disarm after N seconds"),
            new ApiCommandInfo("disarm", ScopeControl, "armdelay", "Disarm the server; optional auto-arm after N seconds"),
            new ApiCommandInfo("armprofile", ScopeControl, "ind,disarmdelay", "Arm and apply the profile at index ind"),
            new ApiCommandInfo("disarmprofile", ScopeControl, "ind,armdelay", "Disarm and apply the profile at index ind"),
            new ApiCommandInfo("armgroups", ScopeControl, "groups,disarmdelay", "Arm the named groups (comma-separated)"),
            new ApiCommandInfo("disarmgroups", ScopeControl, "groups,armdelay", "Disarm the named groups"),
            new ApiCommandInfo("setprofile", ScopeControl, "ind", "Apply the profile at index ind"),
            new ApiCommandInfo("setprofilebyname", ScopeControl, "name", "Apply the profile with this name"),
            new ApiCommandInfo("applyschedule", ScopeControl, "group,location", "Apply the schedule now; limited to a group (csv) or location when given. Devices with their schedule off are skipped"),
            new ApiCommandInfo("allon", ScopeControl, "group,location", "Enable every device, or just those in a group (csv) or location"),
            new ApiCommandInfo("alloff", ScopeControl, "group,location", "Disable every device, or just those in a group (csv) or location"),
            new ApiCommandInfo("switchon", ScopeControl, "ot,oid", "Enable a device"),
            new ApiCommandInfo("switchoff", ScopeControl, "ot,oid", "Disable a device"),
            new ApiCommandInfo("setobjectstate", ScopeControl, "ot,oid,state", "Set a device's function state"),
            new ApiCommandInfo("record", ScopeControl, "ot,oid", "Start recording (every device when no target)"),
            new ApiCommandInfo("recordstop", ScopeControl, "ot,oid", "Stop recording"),
            new ApiCommandInfo("triggerrecord", ScopeControl, "ot,oid,timeout", "Record a device for timeout seconds"),
            new ApiCommandInfo("snapshot", ScopeControl, "ot,oid", "Save a photo"),
            new ApiCommandInfo("alert", ScopeControl, "ot,oid", "Raise an alert on a device (server must be armed)"),
            new ApiCommandInfo("recordconstant", ScopeControl, "ot,oid", "Recording mode: continuous"),
            new ApiCommandInfo("recordonalerton", ScopeControl, "ot,oid", "Recording mode: on alert"),
            new ApiCommandInfo("recordondetecton", ScopeControl, "ot,oid", "Recording mode: on detection"),
            new ApiCommandInfo("recordingoff", ScopeControl, "ot,oid", "Recording mode: off"),
            new ApiCommandInfo("alerton", ScopeControl, "ot,oid", "Enable alerts on a device"),
            new ApiCommandInfo("alertoff", ScopeControl, "ot,oid", "Disable alerts on a device"),
            new ApiCommandInfo("setsensitivity", ScopeControl, "ot,oid,what,level", "Fewer or more alerts: what=motion|objects (camera) or sound (microphone); level=low|medium|high or 1-100, higher = more alerts. Returns the field changed with its old and new value. Cameras with an onvif, reolink or mqtt detector keep their sensitivity on the camera itself"),
            new ApiCommandInfo("say", ScopeControl, "ot,oid,text,voice", "Speak text through a camera's speaker now (text to speech; needs a camera with talk set up and a connected account). For a message to whoever is at the camera"),
            new ApiCommandInfo("playsound", ScopeControl, "ot,oid,file", "Play one of the server's sound files through a camera's speaker now (file name from describe_rule_options 'sounds'; needs a camera with talk set up)"),
            new ApiCommandInfo("setname", ScopeControl, "ot,oid,name", "Rename a device"),
            new ApiCommandInfo("setlocation", ScopeControl, "ot,oid,location", "Put a device in a location (name or index from describe_rule_options 'locations'). Locations drive sunrise/sunset times and location-scoped rules"),
            new ApiCommandInfo("setdetector", ScopeControl, "ot,oid,type", "Switch a camera's motion detector on with a working type (Simple when it has none; or TripWires, Speed, Tracking, people, onvif...). Object detection in 'detected' mode only runs when this fires"),
            new ApiCommandInfo("setaimode", ScopeControl, "ot,oid,ai,mode", "When an AI feature runs: ai=object|face|lpr|askai, mode=detected (each time the motion detector fires - what a rule on objectfound needs) | alert | interval | none"),
            new ApiCommandInfo("setconfidence", ScopeControl, "ot,oid,type,confidence", "Minimum confidence an AI result needs to count on a camera: type=object|face|lpr, confidence=0-100 (lower = more results). Returns the old and new value"),
            new ApiCommandInfo("setalertmode", ScopeControl, "ot,oid,mode", "What raises an alert on a device: mode=detected (every detection), notdetected (when detection stops) or actionsonly (only an action with a Trigger Alert task). 'Only alert when there is a person' = actionsonly plus a rule on objectfound/person with task TA. Returns the actions that raise alerts now"),
            new ApiCommandInfo("detectoron", ScopeControl, "ot,oid", "Enable the motion detector on a device"),
            new ApiCommandInfo("detectoroff", ScopeControl, "ot,oid", "Disable the motion detector on a device"),
            new ApiCommandInfo("objectdetecton", ScopeControl, "ot,oid", "Enable object detection on a camera"),
            new ApiCommandInfo("objectdetectoff", ScopeControl, "ot,oid", "Disable object detection on a camera"),
            new ApiCommandInfo("setgroups", ScopeControl, "ot,oid,add,remove", "Add a device to groups, or take it out of them (csv of group names; a group exists once a device is in it). Returns the device's resulting groups. Groups also decide which devices a restricted user account can see, so only change them when asked to"),
            new ApiCommandInfo("setaifind", ScopeControl, "ot,oid,add", "Add object labels (csv, lower case, e.g. dog,cat) to the list a camera's object detection looks for. Returns the resulting list and any labels the model does not know"),
            new ApiCommandInfo("facedetecton", ScopeControl, "ot,oid", "Enable face recognition on a camera"),
            new ApiCommandInfo("lpron", ScopeControl, "ot,oid", "Enable license plate recognition on a camera"),
            new ApiCommandInfo("soundon", ScopeControl, "ot,oid", "Enable sound recognition on a microphone"),
            new ApiCommandInfo("scheduleon", ScopeControl, "ot,oid,group,location", "Enable the schedule on a device, group (csv) or location"),
            new ApiCommandInfo("scheduleoff", ScopeControl, "ot,oid,group,location", "Disable the schedule on a device, group (csv) or location; applyschedule then leaves them alone"),
            new ApiCommandInfo("applyscheduletodevice", ScopeControl, "ot,oid,group,location", "Apply the schedule now to a device, group (csv) or location"),
            new ApiCommandInfo("resettripwires", ScopeControl, "ot,oid", "Reset a camera's tripwire counters"),
            new ApiCommandInfo("ptzpreset", ScopeControl, "ot,oid,preset", "Move a PTZ camera to a named preset"),

            // Read tier - whole-server overview for describing rules
            new ApiCommandInfo("getruleoptions", ScopeRead, "devices", "What a rule can use on this server: local time, per device the events it raises, which detectors are on, what they look for and could look for, talk, PTZ presets; enrolled faces, sound files, profiles; the tasks a rule can run with their parameters and needs; what is not supported and what to offer instead. devices = csv of names or ot:oid, empty = every enabled device"),

            // Assistant-authored instruction rules
            new ApiCommandInfo("listrules", ScopeRead, "", "Assistant rules: ident, instruction, summary, what/when/then, active, runcount"),
            new ApiCommandInfo("getrule", ScopeRead, "ident", "One rule"),
            new ApiCommandInfo("createrule", ScopeConfigure, "body:{instruction,origin,devices:[{ot,oid}|name]|scope:system|all|group:<name>|location:<name>,what:{event,tags,tagrule,gate:{prompt,on,keywords}},then:[{type,<named params>|param1..6}],when:{hours|expires_ms|until,window:{days,start,end}|at:{days,time},date},guards:{maxruns,per,airate},preview}", "Create a rule: a detector event (optionally gated by an Ask AI prompt whose reply must contain a keyword) that runs tasks, for a limited time or window. Compiles to ordinary actions on the device"),
            new ApiCommandInfo("deleterule", ScopeConfigure, "ident", "Delete a rule and everything it created"),
            new ApiCommandInfo("pauserule", ScopeConfigure, "ident", "Pause a rule"),
            new ApiCommandInfo("resumerule", ScopeConfigure, "ident", "Resume a paused rule (re-arms its run limit)")
        };

        /// <summary>
        /// Static fields initialise in the order they are written, so this index must stay below
        /// Catalog; above it, Catalog would still be null and type initialisation would fail.
        /// ToDictionary throws on a duplicate key, so two catalogue entries with the same name in
        /// any letter case would also stop the type from loading. Lookups ignore case, matching the
        /// catalogue's documented behaviour.
        /// </summary>
        private static readonly Dictionary<string, ApiCommandInfo> ByName =
            Catalog.ToDictionary(c => c.Cmd, c => c, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Any scope other than configure or control ranks 0, the read tier. An unknown, misspelled
        /// or empty scope can therefore reach read commands only. For example, scope "control" (1)
        /// may run a read command (0) or a control command (1), but not createrule (configure, 2).
        /// </summary>
        private static int Rank(string scope) => scope switch
        {
            ScopeConfigure => 2,
            ScopeControl => 1,
            _ => 0,
        };

        /// <summary>Entry point from CommsFlow for action "api": {cmd, data, scope, oid, ot, id}.</summary>
        public static void Handle(JsonNode d)
        {
            // id is echoed back as the reply's return_id, which the relay requires to be unique per session/server; 64 chars is plenty, anything longer is junk
            var id = d?["id"]?.ToString();
            // The id is echoed as the reply's id, so a request without a usable one gets no reply
            // at all. Missing, blank and over-64-character ids are dropped here without logging.
            if (string.IsNullOrWhiteSpace(id) || id.Length > 64)
            {
                // Nothing is sent back: an error reply would need the id that is missing or
                // rejected here.
                return;
            }
            // The task is discarded on purpose, so Handle returns at once and the caller's message
            // loop is not held up by a slow command. Any exception from ExecuteAsync is caught
            // inside ExecuteAndReplyAsync and never reaches this discarded task.
            _ = Task.Run(() => ExecuteAndReplyAsync(d, id));
        }

        /// <summary>
        /// Produces exactly one response string for the request, whether ExecuteAsync returns
        /// normally or throws. It then tries once to send that string back tagged with the request
        /// id. There is no retry, and the outcome is only logged.
        /// </summary>
        private static async Task ExecuteAndReplyAsync(JsonNode d, string id)
        {
            // Every branch below assigns resp before it is checked and sent, so the reply is never
            // sent unset.
            string resp;
            try
            {
                // ExecuteAsync returns either the dispatcher's JSON text or a JSON error built by
                // Error. Both reach the caller as a plain string in "response".
                resp = await ExecuteAsync(d).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The full exception is logged locally; the caller only sees its message, on the
                // next line.
                Logger.LogException(ex, "RelayApi");
                // The exception message goes into a JSON error object, so the caller still gets
                // valid JSON. For example, a thrown "Timeout" becomes {"error":"Command failed:
                // Timeout"}.
                resp = Error("Command failed: " + ex.Message);
            }
            // Null and "" are both treated as no answer, so the caller always receives some JSON
            // rather than an empty response field.
            if (string.IsNullOrEmpty(resp))
            {
                // Replaces a null or empty result with an explicit error, so the caller can tell a
                // failure from an empty answer.
                resp = Error("Empty response");
            }
            else if (resp.Length > MaxResponseChars)
            {
                // The limit counts UTF-16 chars, not bytes: 8 * 1024 * 1024 = 8,388,608 chars. A
                // longer answer is replaced whole by this short error rather than cut, since cut
                // JSON would not parse. getobjects, which the catalogue marks as large, is the
                // kind of answer that can reach it.
                resp = Error("Response too large for the relay");
            }
            // apireply matches -request-apireply-<id>- in the relay, which echoes the id back on the caller's return; no ack
            if (!await CommsFlow.Send(new JsonObject
            {
                ["action"] = JsonValue.Create("apireply"),
                ["auth"] = JsonValue.Create(Statics.Identifier),
                ["id"] = JsonValue.Create(id),
                ["response"] = JsonValue.Create(resp)
            }).ConfigureAwait(false))
            {
                // A false return from Send is only logged. The caller never receives this reply,
                // and the command's effects, if any, are not undone.
                Logger.LogWarning("RelayApi: reply " + id + " was not delivered (send dropped)");
            }
        }

        /// <summary>
        /// Returns the JSON text that becomes the reply. Each refusal returns early through Error,
        /// so later checks only run on requests that passed the earlier ones. Withheld arguments
        /// are only looked at once the command is known to be in the catalogue and allowed for the
        /// scope.
        /// </summary>
        private static async Task<string> ExecuteAsync(JsonNode d)
        {
            // Checked first and on every request, so changing the setting affects the next relay
            // command without any restart of this class.
            if (Statics.Conf.BlockExternalAccess)
            {
                // Refusal returned as JSON like every other error, so the relay still gets a reply
                // for the id.
                return Error("External access is blocked in Server Settings / General");
            }

            // Full cmd string with its arguments, as the local /command.jpg route takes it: name&arg=value
            var raw = (((object)d["cmd"])?.ToString() ?? "").Trim();
            // A missing, null or whitespace-only cmd ends here, before any parsing.
            if (raw.Length == 0)
            {
                return Error("Missing cmd");
            }

            // Which command the string names: everything before the first argument
            var cmd = raw;
            // Only the first '&' marks the end of the name. "SetGroups&ot=2&oid=5&add=x" gives
            // "SetGroups", which the next steps trim and lower-case to "setgroups".
            var cut = cmd.IndexOf('&');
            if (cut >= 0)
            {
                // When there is no '&', as in "getstatus", the whole trimmed string is the command
                // name.
                cmd = cmd.Substring(0, cut);
            }
            // Lower-casing here makes the logged name and the error text consistent. ByName would
            // ignore case anyway.
            cmd = cmd.Trim().ToLowerInvariant();
            // The name checked against the catalogue is only the part before the first '&'. Any
            // "cmd=" anywhere in the full string, even inside an argument value, refuses the
            // request. So does a '?' in the name: "getstatus?x=1" is refused instead of being
            // looked up as a name.
            if (raw.IndexOf("cmd=", StringComparison.OrdinalIgnoreCase) >= 0 || cmd.IndexOf('?') >= 0)
            {
                return Error("Malformed cmd");
            }

            // A message with no scope is treated as read, the lowest tier, so it can never reach
            // control or configure commands.
            var scope = (((object)d["scope"])?.ToString() ?? ScopeRead).Trim().ToLowerInvariant();
            // An unknown command and a known command above the caller's tier get the same refusal
            // text. The log records both the name and the scope that was tried.
            if (!ByName.TryGetValue(cmd, out var info) || Rank(scope) < Rank(info.Tier))
            {
                Logger.LogWarning($"RelayApi: refused '{cmd}' for scope '{scope}'");
                // Both the command name and the scope appear in the refusal, so the caller can see
                // which one to change.
                return Error($"Command '{cmd}' is not available over the relay with scope '{scope}'");
            }

            // Argument names as given, unescaped, so a withheld one cannot hide behind percent-encoding
            var withheld = WithheldArg(cmd, raw.Split('&').Skip(1).Select(p => System.Uri.UnescapeDataString(p.Split('=')[0])));
            // Argument names are unescaped before the check, so "setgroups&%67roups=a" is seen as
            // "groups" and refused. A part with no '=' is taken whole as a name, so a bare
            // "groups" is refused too.
            if (withheld != null)
            {
                // The refusal text from WithheldArg goes back as the error message, naming the
                // argument and pointing to list_api_commands.
                return Error(withheld);
            }

            // The web client's command.jpg is POST-only and passes oid/ot/data on the request body; here they come on the message
            var oid = ReadInt(d["oid"]);
            // oid and ot come from the message fields, not from the cmd string. ReadInt turns a
            // missing or unreadable value into 0.
            var ot = ReadInt(d["ot"]);
            var data = "";
            var dataNode = d["data"];
            // A JSON string is passed on as its own text, so "x=1" stays x=1 rather than becoming
            // the quoted "\"x=1\"".
            if (dataNode is JsonValue dataValue && dataValue.TryGetValue(out string s))
            {
                // A null string value becomes "", so the dispatcher always gets a non-null data
                // argument.
                data = s ?? "";
            }
            else if (dataNode is not null)
            {
                // Any other node (an object, an array or a number) is passed as its JSON text.
                // {"objects":[...]} arrives as that JSON, and the number 5 arrives as "5". A
                // missing data field leaves data as "".
                data = dataNode.ToJsonString();
            }
            // Logged at debug level after every check has passed, so only requests that reach the
            // dispatcher appear here.
            Logger.LogDebug($"RelayApi: {cmd} oid={oid} ot={ot} scope={scope}");
            // The full raw string, arguments included, goes to the same dispatcher the local
            // command route uses, with the language fixed to "en". Whatever it returns is the
            // reply text, subject to the checks in ExecuteAndReplyAsync.
            return await JsonProcessor.LoadJson(oid, ot, "en", cmd, raw, data).ConfigureAwait(false);
        }

        /// <summary>
        /// Best-effort integer read that falls back to 0 rather than throwing. A missing value, an
        /// object or an array gives 0, and the conversions are tried from the strictest to the
        /// loosest.
        /// </summary>
        private static int ReadInt(JsonNode node)
        {
            if (node is not JsonValue value)
            {
                return 0;
            }
            // A JSON number that fits an int is returned unchanged, e.g. 42 gives 42.
            if (value.TryGetValue(out int i))
            {
                return i;
            }
            // A whole number too big for int is clamped, not wrapped: 5000000000 becomes
            // 2147483647 and -5000000000 becomes -2147483648.
            if (value.TryGetValue(out long l))
            {
                return (int)Math.Clamp(l, int.MinValue, int.MaxValue);
            }
            // A fractional number is truncated toward zero, so 3.9 gives 3 and -3.9 gives -3.
            if (value.TryGetValue(out double db))
            {
                return (int)db;
            }
            // A numeric string is parsed with the invariant culture, so "42" gives 42. "4.5",
            // "abc" and "" do not parse and fall through to 0.
            if (value.TryGetValue(out string str) && int.TryParse(str, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var viaString))
            {
                return viaString;
            }
            // No conversion applied, e.g. for true, false or a non-numeric string, so the id is
            // read as 0.
            return 0;
        }

        /// <summary>
        /// JsonSerializer.Serialize quotes and escapes the message, so quotes or control characters
        /// in an exception text still produce valid JSON. For example, Error("Missing cmd") gives
        /// {"error":"Missing cmd"}.
        /// </summary>
        private static string Error(string message) => "{\"error\":" + JsonSerializer.Serialize(message) + "}";
    }

    /// <summary>One command of the relay catalogue: its name, the scope tier it needs, its arguments and what it does.</summary>
    public record ApiCommandInfo(string Cmd, string Tier, string Args, string Desc);
}
