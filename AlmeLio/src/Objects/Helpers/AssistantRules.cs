/*
 * Turns a JSON description of an automation rule into stored action entries and schedule rows,
 * then runs, describes and manages those rules. Create sends the body through Parse, ParseScope
 * and ParseWhen into a Parsed object. A hard error string is returned at once. Problems are
 * collected and refuse the rule together. Warnings are returned alongside the saved rule. Each
 * device gets one entry, or two when a gate is used, all sharing one rule ident, plus window or
 * timed schedule rows whose parameter names an entry ident. TryFire, AllowAI, Seen, TickQuiet,
 * QuietAtDeadline and TickIntervals are called from the event and timer paths and keep their state
 * in static dictionaries, while Sweep, Delete, SetPaused and Describe work on every entry and row
 * that shares a rule ident.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ConfigurationData;
using AlmeLio.Utilities;

namespace AlmeLio.Objects.Helpers
{
    /// <summary>
    /// Rules as the assistant writes them. A rule is a set of objectsActionsEntry instances
    /// sharing a rule ident, plus the schedule rows that switch them on and off:
    ///   plain rule      one action entry carrying the event, tags and tasks
    ///   rule with gate  one entry that asks the AI about the image (TASKAI), and a gated
    ///                   entry on "askairecognised" that runs the tasks
    ///   timed rule      event "none"; a schedule row starts it at a time of day
    /// A schedule row's parameter holds the ident of the action entry it switches.
    /// </summary>
    public static class AssistantRules
    {
        // AI calls a rule may make per hour
        public const int DefaultAIRate = 30;
        /// <summary>
        /// Upper bound that guards.airate is clamped to in Parse. Zero means no rate was given, and
        /// AllowAI then falls back to DefaultAIRate.
        /// </summary>
        public const int MaxAIRate = 600;
        // Seconds between runs: a rule that only tells the user, and one that acts
        public const int NotifyCooldown = 60;
        /// <summary>
        /// DefaultCooldown picks this when any task does more than tell the user. It picks
        /// NotifyCooldown only when every task is in TellTasks.
        /// </summary>
        public const int ActCooldown = 30;
        /// <summary>
        /// Ceiling for guards.cooldown in seconds; 86400 seconds is one day.
        /// </summary>
        public const int MaxCooldown = 86400;
        /// <summary>
        /// Going over this count in devices is a hard error in Parse, not a collected problem.
        /// </summary>
        private const int MaxDevices = 32;
        /// <summary>
        /// Going over this count in then is a hard error, checked before any task is built.
        /// </summary>
        private const int MaxTasks = 8;
        /// <summary>
        /// Checked after keywords are lowercased and de-duplicated, so repeats of one keyword count
        /// once.
        /// </summary>
        private const int MaxKeywords = 16;
        // Saved in a TASKAI entry's param4 when the gate is a YES/NO question
        public const string YesNoMarker = "yesno";
        /// <summary>
        /// Longer instructions are cut to this length in Parse rather than rejected.
        /// </summary>
        private const int MaxInstruction = 500;
        /// <summary>
        /// Compared before Parse appends its reply-format text, so the stored prompt can end up
        /// longer than this.
        /// </summary>
        private const int MaxPrompt = 2000;
        // Quiet spells are counted in whole minutes, and 10080 is a week
        private const int MinQuietMinutes = 2;
        /// <summary>
        /// Bounds for when.quiet_minutes; a value outside 2..10080 makes ParseWhen return an error.
        /// </summary>
        private const int MaxQuietMinutes = 10080;
        /// <summary>
        /// Used by Clone when a PM task has no template and the device gives none. In a system rule
        /// ServerName first turns {NAME} into {SERVER}.
        /// </summary>
        private const string DefaultPush = "{TIME} {TAGS} {NAME}";
        /// <summary>
        /// Added as a problem for each gated camera without a configured AI provider, so the rule
        /// is refused. Create's Distinct collapses the repeats into one item.
        /// </summary>
        private const string NoAIProvider = "No AI provider is set up on this server, so a rule cannot ask a question about the image (colour, make, 'carrying a parcel', 'are the bins out'). The user sets one up in Server Settings - AI Settings: Google Gemini has a free tier that covers typical use (API key from aistudio.google.com/apikey); OpenAI, Claude and local models (Ollama, LM Studio, vLLM) work too. An assistant cannot do this step for them - it is an API key. Until then, offer the same rule without the question (every car rather than red cars): it can notify, record and tag, and the recordings can be looked through afterwards";

        /// <summary>
        /// Events a quiet rule may count from. Parse lowercases what.event before this lookup, so
        /// the match ignores case.
        /// </summary>
        private static readonly string[] QuietEvents = { "detected", "objectfound", "soundrecognized", "facerecognized", "licenseplaterecognized", "alert" };
        /// <summary>
        /// Task types refused outright in then. The type is upper-cased first and the set ignores
        /// case anyway.
        /// </summary>
        private static readonly HashSet<string> ForbiddenTasks = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "EXE" };
        /// <summary>
        /// The only events a system-scoped rule without a timer may use. Parse swaps the caller's
        /// spelling for the one stored here.
        /// </summary>
        private static readonly string[] SystemEvents = { "armed", "disarmed", "profileapplied", "uiconnected", "uidisconnected", "uinosessions" };
        // Tasks that only tell the user something
        private static readonly HashSet<string> TellTasks = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "PM", "E", "EMP4", "SMS", "LOG", "T" };
        /// <summary>
        /// ParseDay matches these with StartsWith, so "mon" and "monday" both give 1. The index is
        /// the DayOfWeek number, with Sunday as 0.
        /// </summary>
        private static readonly string[] DayNames = { "sun", "mon", "tue", "wed", "thu", "fri", "sat" };
        /// <summary>
        /// Makes TryFire's check-and-increment of runcount atomic, so two firings at once cannot
        /// both slip under maxruns.
        /// </summary>
        private static readonly System.Threading.Lock _fireLock = new System.Threading.Lock();
        /// <summary>
        /// Maps a rule ident to the UTC ticks of its AI calls in the last hour. AllowAI locks each
        /// queue on itself, and Sweep and Delete drop queues whose rule is gone.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Queue<long>> _aiCalls = new ConcurrentDictionary<string, Queue<long>>();
        /// <summary>
        /// Shared by all rules, so the rate-limit warning is logged at most once per five minutes
        /// server-wide.
        /// </summary>
        private static DateTime _lastLimitLog = DateTime.MinValue;
        /// <summary>
        /// Lets Sweep do its work at most once a minute.
        /// </summary>
        private static DateTime _lastSweep = DateTime.MinValue;
        /// <summary>
        /// Maps a QuietKey (entry ident plus device) to that device's quiet spell. Entries come
        /// from Create, TickQuiet and QuietAtDeadline, and are removed once the pair stops being
        /// watched.
        /// </summary>
        private static readonly ConcurrentDictionary<string, QuietState> _quiet = new ConcurrentDictionary<string, QuietState>();
        /// <summary>
        /// Snapshot of the non-gated rule entries that carry a quietevent. RefreshQuiet replaces
        /// the whole array, so Seen can read it on the event path without a lock.
        /// </summary>
        private static volatile objectsActionsEntry[] _quietRules = Array.Empty<objectsActionsEntry>();
        /// <summary>
        /// Lets TickQuiet do its work at most every 30 seconds.
        /// </summary>
        private static DateTime _lastQuietTick = DateTime.MinValue;
        /// <summary>
        /// Maps an entry ident to the UTC ticks of its last interval run. The first sighting
        /// records the current time, so the first run comes one full interval later.
        /// </summary>
        private static readonly ConcurrentDictionary<string, long> _lastIntervalRun = new ConcurrentDictionary<string, long>();

        // -------------------------------------------------------- save, validate, preview

        /// <summary>
        /// Builds and validates a rule from a JSON body: devices (by {ot, oid} or by name) or
        /// a scope, one event, tags, an optional gate, one or more tasks, an optional schedule
        /// and guards. Always returns a json object: either {rule, warnings} or {error}.
        /// preview=true describes the rule without saving it.
        /// </summary>
        public static string Create(string json)
        {
            JsonNode body;
            try
            {
                // A blank body becomes null so it reaches the not-an-object error below, not a
                // parser exception.
                body = string.IsNullOrWhiteSpace(json)
                    ? null
                    : JsonNode.Parse(json);
            }
            catch (Exception ex)
            {
                return Error("Body is not valid JSON: " + ex.Message);
            }
            // Arrays and bare values are refused here too, because Parse indexes the body by
            // property name.
            if (!(body is JsonObject))
                return Error("Body must be a JSON object");

            // Parse returns an error only for what stops the rule being understood at all.
            // Everything else it finds goes into p.Problems or p.Warnings.
            string err = Parse(body, out Parsed p);
            if (err != null)
                return Error(err);
            // Any collected problem refuses the whole rule. For example, two distinct problems
            // give "This rule cannot work yet - 2 things to fix: (1) ... | (2) ...".
            if (p.Problems.Count > 0)
            {
                var all = p.Problems.Distinct().ToList();
                string msg = all.Count == 1
                    ? all[0]
                    : "This rule cannot work yet - " + all.Count + " things to fix: " +
                      string.Join(" | ", all.Select((s, i) => "(" + (i + 1) + ") " + s));
                // The problems are also returned as an array, so a caller can list them one by
                // one.
                return JsonSerializer.Serialize(new { error = msg, problems = all });
            }

            // A preview is never stored, so a fixed ident is enough for it. A saved rule gets a
            // fresh GUID that every entry and schedule row shares.
            string ident = p.Preview ? "preview" : Guid.NewGuid().ToString();
            var saved = new List<objectsActionsEntry>();
            var schedules = new List<objectsScheduleEntry>();

            // A timed rule is switched on by its schedule row; a windowed one only if its
            // window is open now
            bool activeNow = p.At != null || InWindowNow(p.Window, p.Date);

            // A scoped rule gets a single entry with no device (dev is null), and its scope field
            // decides which devices it covers. Otherwise there is one entry per resolved device.
            foreach (var dev in p.Scoped ? new List<IAgentControl> { null } : p.Devices)
            {
                // Each entry gets its own ident, which its schedule rows point at. The shared rule
                // ident is what ties the entries together.
                var action = NewAction(p, ident, dev, activeNow);
                action.mode = p.Event;
                action.everyminutes = p.EveryMinutes;
                // Seconds between runs: either guards.cooldown, or what DefaultCooldown chose when
                // none was given.
                action.repeattimeout = p.Cooldown;
                action.tags = string.Join(",", p.Tags);
                action.tagrule = p.TagRule;
                // The rule about nothing happening must not also fire on the event
                // it is counting from
                if (p.Quiet)
                {
                    // The event and tags move into the quiet fields that Seen and TickQuiet read.
                    // Mode becomes "none" and tags are cleared, so only the quiet path or an
                    // at-time schedule row can start this entry.
                    action.quietevent = p.Event;
                    action.quiettags = action.tags;
                    action.quietminutes = p.QuietMinutes;
                    action.quietsince = p.QuietSince;
                    action.mode = "none";
                    action.tags = "";
                }

                // For a gated rule, this first entry runs a TASKAI task on the event. The second,
                // gated entry listens for "askairecognised" and holds the real tasks.
                if (p.Keywords.Count > 0)
                {
                    // param1 is "ot,oid" of the camera to look at, or "-1,-1" for a scoped entry.
                    // param3 holds the keywords. param4 and param5 mark a YES/NO gate and the
                    // answer that acts.
                    action.actionEntries.Add(new objectsActionsEntryEntry
                    {
                        type = "TASKAI",
                        param1 = (dev != null ? dev.ObjectTypeID.ToString(CultureInfo.InvariantCulture) + "," + dev.ObjectID.ToString(CultureInfo.InvariantCulture) : "-1,-1"),
                        param2 = p.GatePrompt,
                        param3 = string.Join(",", p.Keywords),
                        param4 = p.YesNo ? YesNoMarker : "",
                        param5 = p.YesNo ? p.ActOn : ""
                    });
                    // This asking entry keeps maxruns at 0, so the run limit counts only runs of
                    // the real tasks on the gated entry.
                    saved.Add(action);

                    var gated = NewAction(p, ident, dev, activeNow);
                    gated.mode = "askairecognised";
                    gated.gated = true;
                    // A keyword gate matches any returned keyword, because tagrule is "or" below.
                    // A YES/NO gate gets no tags on this entry.
                    gated.tags = p.YesNo ? "" : string.Join(",", p.Keywords);
                    gated.tagrule = "or";
                    gated.maxruns = p.MaxRuns;
                    // Each device gets its own copies of the tasks, so its PM template filled in
                    // by Clone does not leak into another device's entry.
                    gated.actionEntries.AddRange(p.Then.Select(t => Clone(t, dev, p.IsSystem)));
                    saved.Add(gated);
                }
                else
                {
                    // Without a gate, this one entry carries the trigger, the tasks and the run
                    // limit.
                    action.maxruns = p.MaxRuns;
                    action.actionEntries.AddRange(p.Then.Select(t => Clone(t, dev, p.IsSystem)));
                    saved.Add(action);
                }
            }

            // Rows are made per entry, because each row's parameter names exactly one entry ident.
            foreach (var a in saved)
                schedules.AddRange(ScheduleRows(p, ident, a));

            // The same warning can be raised once per device or per task, so repeats are removed.
            var warnings = p.Warnings.Distinct().ToList();
            // The three-argument Describe works from the unsaved lists, so a preview changes
            // nothing in Statics.
            if (p.Preview)
            {
                return JsonSerializer.Serialize(new
                {
                    preview = true,
                    saved = false,
                    rule = Describe(ident, saved, schedules),
                    warnings
                });
            }

            // Reached only with no problems, so a rule is stored whole or not at all.
            Statics.Actions.AddRange(saved);
            Statics.Schedule.AddRange(schedules);

            // Reload each distinct device touched
            if (!p.Scoped)
                foreach (var dev in p.Devices)
                    dev.ReloadSchedule();

            // RefreshQuiet must run before Seen can see the new rule, because Seen reads only the
            // _quiet_rules snapshot.
            if (p.Quiet)
            {
                RefreshQuiet();
                // Each watched device that is enabled and connected starts its spell now, so a
                // rolling rule can first fire quiet_minutes after saving. TryAdd keeps any state
                // that already exists.
                long seen = DateTime.UtcNow.Ticks;
                foreach (var a in saved.Where(x => x.active))
                    foreach (var dev in QuietDevices(a).Where(d => d.IsEnabled && d.Connected))
                        _quiet.TryAdd(QuietKey(a, dev), new QuietState { Since = seen });
            }
            // The rule is persisted before the summary is logged. Summary reads the entries back
            // from Statics.
            Statics.SaveObjects(false);
            Logger.LogMessage("Rule created (" + p.Origin + "): " + Summary(ident), null, "Create");

            // Describe(ident) reads from Statics, so the reply shows what was actually stored.
            return JsonSerializer.Serialize(new
            {
                rule = Describe(ident),
                warnings
            });
        }

        /// <summary>
        /// Fills in the fields every entry of a rule shares; Create then sets mode, tags, tasks and
        /// limits. A scoped entry keeps object ids of 0, which TickIntervals and QuietDevices read
        /// as having no device. The name is the instruction, or "rule: &lt;event&gt;", shortened to
        /// 60 characters.
        /// </summary>
        private static objectsActionsEntry NewAction(Parsed p, string ident, IAgentControl dev, bool activeNow)
        {
            return new objectsActionsEntry
            {
                ident = Guid.NewGuid().ToString(),
                objectid = dev != null ? dev.ObjectID : 0,
                objecttypeid = dev != null ? dev.ObjectTypeID : 0,
                scope = dev == null ? p.Scope : "",
                name = Extensions.Shorten(p.Instruction.Length > 0 ? p.Instruction : "rule: " + p.Event, 60, true),
                active = activeNow,
                actionEntries = new List<objectsActionsEntryEntry>(),
                rule = ident,
                origin = p.Origin,
                instruction = p.Instruction,
                expires = p.Expires,
                airate = p.AIRate,
                perwindow = p.PerWindow,
                created = DateTime.UtcNow.Ticks
            };
        }

        private static objectsActionsEntryEntry Clone(objectsActionsEntryEntry e, IAgentControl dev, bool system)
        {
            // A fresh entry with its six parameters copied one by one, so the template set below
            // touches only this copy.
            var c = new objectsActionsEntryEntry
            {
                type = e.type,
                param1 = e.param1,
                param2 = e.param2,
                param3 = e.param3,
                param4 = e.param4,
                param5 = e.param5,
                param6 = e.param6
            };

            // A push with no template inherits the device's, and only at save: the rule
            // keeps its own copy
            if (c.type == "PM" && string.IsNullOrEmpty(c.param1))
                c.param1 = (dev != null ? dev.PushTemplate : null) ?? (system ? ServerName(DefaultPush) : DefaultPush);

            return c;
        }

        // -------------------------------------------------------- schedule rows

        private static IEnumerable<objectsScheduleEntry> ScheduleRows(Parsed p, string ident, objectsActionsEntry a)
        {
            // A timed rule: one start row carrying the action ident in its parameter
            if (p.At != null)
            {
                if (!a.gated)   // a gated entry runs when its gate is answered, not at this time
                    yield return new objectsScheduleEntry
                    {
                        typeid = 29,
                        parameter = a.ident,
                        time = p.At.Start,
                        daysofweek = string.Join(",", p.At.Days),
                        timetype = p.At.StartType,
                        offset = p.At.StartOffset,
                        objectid = a.objectid,
                        objecttypeid = a.objecttypeid,
                        date = p.Date,
                        rule = ident
                    };
                // A timed rule never also gets window rows, since ParseWhen refuses when.at
                // together with when.window.
                yield break;
            }

            // Nothing to schedule: a rule that runs whenever its event fires
            if (p.Window == null && p.Date == DateTime.MinValue)
                yield break;

            // A dated rule with no window gets a whole-day window, 0 to 1439, on every weekday, so
            // only the date on its rows limits it.
            int start = p.Window?.Start ?? 0;
            int end = p.Window?.End ?? 1439;
            string days = p.Window == null ? "0,1,2,3,4,5,6" : string.Join(",", p.Window.Days);

            // An overnight window's end belongs to the night it began, the next morning
            var endDays = p.Window != null && p.Window.Overnight
                ? string.Join(",", p.Window.Days.Select(d => (d + 1) % 7))
                : days;

            // Rows of type 9 and 10 are read back as a window's start and end by InWindowNow and
            // Describe. For example, Sat (6) 22:00–06:00 gets its start row on day 6 and its end
            // row on (6+1)%7 = 0, Sunday.
            yield return new objectsScheduleEntry
            {
                typeid = 9,
                parameter = a.ident,
                time = start,
                daysofweek = days,
                timetype = p.Window?.StartType ?? 0,
                offset = p.Window?.StartOffset ?? 0,
                objectid = a.objectid,
                objecttypeid = a.objecttypeid,
                date = p.Date,
                rule = ident
            };
            // For a dated overnight window, the end row's date moves to the next day, so the close
            // lands on the morning after the given date.
            yield return new objectsScheduleEntry
            {
                typeid = 10,
                parameter = a.ident,
                time = end,
                daysofweek = endDays,
                timetype = p.Window?.EndType ?? 0,
                offset = p.Window?.EndOffset ?? 0,
                objectid = a.objectid,
                objecttypeid = a.objecttypeid,
                date = p.Date != DateTime.MinValue && (p.Window?.Overnight ?? false) ? p.Date.AddDays(1) : p.Date,
                rule = ident
            };
        }

        /// <summary>
        /// Uses local time. A set date must be today, and a null window means open all day. An
        /// overnight window is open from Start on a listed day, or before End on the day after one.
        /// For example, Mon 22:00–06:00 at Tuesday 03:00 gives yesterday = 1, which is listed, and
        /// 180 &lt; 360, so it is open. End itself is not included.
        /// </summary>
        private static bool InWindowNow(Window w, DateTime date)
        {
            DateTime now = DateTime.Now;
            if (date != DateTime.MinValue && now.Date != date.Date)
                return false;
            if (w == null)
                return true;
            int minute = (int)now.TimeOfDay.TotalMinutes;
            int today = (int)now.DayOfWeek;
            int yesterday = (today + 6) % 7;
            if (!w.Overnight)
                return w.Days.Contains(today) && minute >= w.Start && minute < w.End;
            return w.Days.Contains(today) && minute >= w.Start || w.Days.Contains(yesterday) && minute < w.End;
        }

        // -------------------------------------------------------- validation

        /// <summary>
        /// Validates and fills a Parsed from the request body. Returns an error, or null.
        /// </summary>
        private static string Parse(JsonNode body, out Parsed p)
        {
            // The Parsed is always created, even when an error is returned, because it is an out
            // parameter.
            p = new Parsed();

            // A missing instruction becomes an empty string. NewAction then names the rule after
            // its event instead.
            p.Instruction = (body["instruction"]?.ToString() ?? "").Trim();
            if (p.Instruction.Length > MaxInstruction)
                p.Instruction = p.Instruction.Substring(0, MaxInstruction);

            // Any origin other than "user", including a missing one, is stored as "assistant".
            string origin = (body["origin"]?.ToString() ?? "assistant").Trim().ToLowerInvariant();
            p.Origin = origin == "user" ? "user" : "assistant";

            // The scope comes first, because it fills p.Devices and decides whether a devices
            // array is needed at all.
            string serr = ParseScope(body, p);
            if (serr != null)
                return serr;

            if (!p.Scoped)
            {
                // Only unscoped rules read devices, so a scope overrides any devices list in the
                // body.
                var list = body["devices"] as JsonArray;
                if (list == null || list.Count == 0)
                    return "devices must be a non-empty array of {ot,oid} or device names (or give scope: system | all | group:<name> | location:<name>)";
                if (list.Count > MaxDevices)
                    return $"At most {MaxDevices} devices";
                foreach (var item in list)
                {
                    // ResolveDevice takes an {ot, oid} object, an "ot:oid" string or a device
                    // name. The first device that cannot be found stops parsing.
                    var found = ResolveDevice(item);
                    if (found == null)
                        return "Device not found: " + (item?.ToJsonString() ?? "null");
                    // A device listed twice, for example by id and by name, gets only one entry.
                    if (!p.Devices.Contains(found))
                        p.Devices.Add(found);
                }
            }

            var w = body["what"] as JsonObject;
            if (w == null)
                return "what is required: {event, tags?, gate?:{prompt, keywords}}";
            p.Event = (w["event"]?.ToString() ?? "").Trim();

            // A rule about something not happening counts from the event it names
            var when = body["when"] as JsonObject;
            // Either key makes this a quiet rule, even before ParseWhen checks their values and
            // their mutual exclusion.
            bool quiet = when != null && (when["quiet_minutes"] != null || when["quiet_since"] != null);
            if (quiet)
            {
                // A quiet rule counts events per device, so the system scope, which has no
                // devices, cannot have one.
                if (p.IsSystem)
                    return "A rule about something not happening watches devices: give devices, or scope all / group:<name> / location:<name>";
                string qev = p.Event.ToLowerInvariant();
                if (!QuietEvents.Contains(qev))
                    return "when.quiet_minutes / when.quiet_since need what.event to be the thing that should have happened: " + string.Join(", ", QuietEvents) +
                           " (detected = any movement on a camera, any sound on a microphone; objectfound with tags=[person] = nobody seen)";
                // Refused because a quiet rule has no single image at which to ask the question.
                if (w["gate"] != null)
                    return "A rule about something not happening cannot also ask the AI a question: there is no moment to look at. For 'is X there at 9am' use a timed rule (when.at) with a gate instead";
            }

            // A rule that runs on a timer: when.at or when.every_minutes, with no event
            bool timer = !quiet && when != null && (when["at"] is JsonObject || when["every_minutes"] != null);
            // A timer rule is not a quiet rule and has when.at or when.every_minutes. Its event is
            // forced to "none", so the later per-device event checks are skipped.
            if (timer)
            {
                if (p.Event.Length > 0 && !p.Event.Equals("none", StringComparison.OrdinalIgnoreCase))
                    return "A rule with when.at or when.every_minutes runs on a timer, not on an event: leave what.event out. To limit an event rule to certain hours use when.window";
                p.Event = "none";
            }
            // Reached for a rule with neither a timer nor what.event.
            if (p.Event.Length == 0)
                return "what.event is required (or when.at / when.every_minutes for a rule that runs on a timer)";

            // A system rule without a timer must name one of SystemEvents. It never goes through
            // the per-device event check below.
            if (p.IsSystem && !timer)
            {
                string sev = p.Event;
                var fixedEvent = SystemEvents.FirstOrDefault(t => string.Equals(t, sev, StringComparison.OrdinalIgnoreCase));
                if (fixedEvent == null)
                    return $"A system rule runs on a system event or at a set time (when.at). System events: {string.Join(", ", SystemEvents)}. '{sev}' is a device event: give devices, or scope all / group:<name> / location:<name>";
                p.Event = fixedEvent;                              // the stored spelling, whatever case was used
            }

            // Collects the devices that really report the event; for a scoped rule this replaces
            // p.Devices.
            var devices = new List<IAgentControl>();
            if (!timer && !p.IsSystem)
            {
                string ev = p.Event;
                string evResolved = null;

                foreach (var dev in p.Devices)
                {
                    // ConditionCodes lists the events a device can raise. The match ignores case,
                    // and the spelling from the first device that reports the event is the one
                    // stored.
                    var reported = Helper.ConditionCodes(dev);
                    string matches = reported.FirstOrDefault(c => string.Equals(c, ev, StringComparison.OrdinalIgnoreCase));
                    if (matches == null)
                    {
                        // A device taken from a scope that cannot raise the event is skipped
                        if (p.Scoped)
                            continue;
                        return $"Event '{ev}' is not available on {dev.ObjectName}. Available: " + string.Join(", ", reported.OrderBy(c => c));
                    }
                    if (evResolved == null)
                        evResolved = matches;        // store the code's own spelling
                    devices.Add(dev);
                }
                // A scope that covered devices, none of which can raise the event, is an error. A
                // scope that covered no devices at all only got a warning in ParseScope.
                if (p.Scoped && p.Devices.Count > 0 && devices.Count == 0)
                    return $"No device in {ScopeText(p.Scope, p.Devices.Count)} can raise the event '{ev}'";

                if (evResolved != null)
                    p.Event = evResolved;
                if (p.Scoped)
                    p.Devices = devices;
            }

            // Tags are lowercased and de-duplicated, which CheckLabels and CheckFaces rely on.
            p.Tags = StringList(w["tags"]).Select(t => t.ToLowerInvariant()).Distinct().ToList();

            // Anything but "and" leaves the default "or".
            if ((w["tagrule"]?.ToString() ?? "").Trim().ToLowerInvariant() == "and")
                p.TagRule = "and";

            p.Preview = ReadBool(body["preview"]);

            // Detectors each chosen device needs for the event. Collected, so one failure
            // reports every gap at once
            var missing = new List<string>();
            // Timer and system rules have no device event to check, so the loop stops at once for
            // them.
            foreach (var dev in p.Devices)
            {
                if (timer || p.IsSystem)
                    break;
                var why = CheckDetector(dev, p.Event, p.Tags);
                if (why == null)
                    continue;
                if (p.Scoped)
                    missing.Add(why);
                else
                    p.Problems.Add(why);
            }
            // When every scoped device has a gap, up to three of the reasons become problems.
            // Otherwise it is only a warning. For example, with 5 devices and 2 gaps: "3 of the 5
            // devices ... e.g.: <first reason> - and 1 more like it".
            if (p.Scoped && missing.Count > 0)
            {
                if (missing.Count >= p.Devices.Count)
                    p.Problems.AddRange(missing.Take(3));
                else
                {
                    string more = missing.Count > 1 ? $" - and {missing.Count - 1} more like it" : "";
                    p.Warnings.Add(
                        $"{p.Devices.Count - missing.Count} of the {p.Devices.Count} devices that could trigger this do so now. For the rest, e.g.: {missing[0]}{more}");
                }
            }

            // Needs p.Event and p.Tags in their final form, so it runs after both are set.
            CheckFaces(p);

            var gate = w["gate"] as JsonObject;
            if (gate != null)
            {
                p.GatePrompt = (gate["prompt"]?.ToString() ?? "").Trim();
                p.Keywords = StringList(gate["keywords"]).Select(k => k.ToLowerInvariant()).Distinct().ToList();

                // Checked before YesNo is decided. A gate always needs a prompt, with or without
                // keywords.
                if (p.GatePrompt.Length == 0)
                    return "what.gate needs a prompt: a question about the image. Without keywords it is answered YES or NO";
                // With no keywords the gate is a YES/NO question. Later in this block "yes" is
                // added as its only keyword.
                p.YesNo = p.Keywords.Count == 0;
                string on = (gate["on"]?.ToString() ?? "yes").Trim().ToLowerInvariant();
                if (on != "yes" && on != "no")
                    return "what.gate.on must be 'yes' or 'no'";
                // Acting on NO needs an answer that is exactly YES or NO, which a keyword gate
                // does not give.
                if (on == "no" && !p.YesNo)
                    return "what.gate.on='no' needs a YES/NO question: leave keywords out";
                p.ActOn = on;
                if (p.GatePrompt.Length > MaxPrompt)
                    return "what.gate.prompt is too long";
                if (p.Keywords.Count > MaxKeywords)
                    return $"At most {MaxKeywords} gate keywords";
                // Keywords are joined with commas into param3, so a comma would split one keyword
                // into two. "none" is the word the prompt tells the AI to answer when nothing
                // matches.
                foreach (string k in p.Keywords)
                    if (k.Contains(',') || k == "none")
                        return "Gate keywords may not contain commas or be 'none'";

                if (p.IsSystem)
                    return "A system rule has no camera to ask a question about. Give the camera(s) to look at, or scope all / group:<name> / location:<name>";

                // Listed non-cameras are an error. Non-cameras taken from a scope are skipped, and
                // the check after the loop catches a scope with no camera at all.
                foreach (var dev in p.Devices)
                {
                    var cam = dev as Camera;
                    if (cam == null)
                    {
                        if (p.Scoped)
                            continue;
                        return "what.gate needs a camera; " + dev.ObjectName + " is not one";
                    }
                    if (!cam.AskAIConfigured)
                        p.Problems.Add(NoAIProvider);
                    else if (cam.AskAIBackingOff)
                        p.Warnings.Add("The AI provider (" + cam.AskAIProvider + ") failed its last call and is waiting before it tries again, so " + dev.ObjectName + " cannot ask its question for the next few minutes. Nothing needs changing unless it keeps happening - then check the key and quota in Server Settings - AI Settings");
                }
                if (p.Scoped && !p.Devices.Any(d => d is Camera))
                    p.Problems.Add("A question about the image needs a camera, and " + ScopeText(p.Scope, p.Devices.Count) + " has none");

                // Adding "yes" makes Keywords non-empty, which is how Create knows to build the
                // gate. The format text asks for a YES or NO first word, and ReplyLanguage may ask
                // for the sentence in the server's language.
                if (p.YesNo)
                {
                    p.Keywords.Add("yes");
                    p.GatePrompt += "\nReply in this exact format: first the single English word YES or NO (in English even if the question is in another language), then one short sentence" + ReplyLanguage() + " saying what you see.";
                }
                else if (p.GatePrompt.IndexOf("NONE", StringComparison.OrdinalIgnoreCase) < 0)
                    p.GatePrompt += "\nAnswer with only the matching keywords from this list, separated by commas, or the single word NONE: " + string.Join(", ", p.Keywords);
            }

            // Tasks: the same form the rule editor saves
            var taskList = body["then"] as JsonArray;
            // Tasks are read after the gate, so TASKAI from the gate is never mixed into then.
            if (taskList == null || taskList.Count == 0)
                return "then must be a non-empty array of tasks {type, param1..param6}";
            if (taskList.Count > MaxTasks)
                return $"At most {MaxTasks} tasks";

            foreach (var t in taskList)
            {
                var to = t as JsonObject;
                if (to == null)
                    return "Each task must be an object";

                string tt = (to["type"]?.ToString() ?? "").Trim().ToUpperInvariant();
                if (ForbiddenTasks.Contains(tt))
                    return "Task type '" + tt + "' is not allowed in a rule";

                // BuildTask builds an entry in the same form the rule editor saves. A scoped rule
                // passes no devices. A returned error stops parsing; anything else BuildTask finds
                // is added to p.Problems.
                string terr = RuleOptions.BuildTask(to, p.Scoped ? new List<IAgentControl>() : p.Devices, p.Problems, out var e);
                if (terr != null)
                    return terr;

                // Checks per task whether the covered devices have what the task needs, such as a
                // speaker or email.
                if (p.Scoped && !p.IsSystem)
                    CheckScopedNeeds(p, e.type);

                // A system rule has no device of its own: a task must name the one it acts on
                if (p.IsSystem)
                {
                    // A device or camera parameter still at "-1,-1" means no device was named. A
                    // system rule has none of its own to fall back on.
                    var ts = RuleOptions.Find(e.type);
                    if (ts != null && ts.Params.Any(pr => (pr.Kind == "device" || pr.Kind == "camera")
                                                          && SlotOf(e, pr.Slot) == "-1,-1"))
                        p.Problems.Add("Task " + e.type + " in a system rule has to say which device it acts on (a system rule has no device of its own)");
                    if (ts != null && ts.Needs.Contains("talk"))
                        p.Problems.Add("Task " + e.type + " plays through a camera's speaker, and a system rule has no camera. Put the rule on the camera that should speak");

                    // Every parameter gets {NAME} changed to {SERVER}, because a system rule's
                    // text has no device name to fill in.
                    e.param1 = ServerName(e.param1);
                    e.param2 = ServerName(e.param2);
                    e.param3 = ServerName(e.param3);
                    e.param4 = ServerName(e.param4);
                    e.param5 = ServerName(e.param5);
                    e.param6 = ServerName(e.param6);
                }
                p.Then.Add(e);
            }

            // Where and when the rule runs. No window means the rule runs whenever its
            // event fires.
            var wn = body["when"] as JsonObject;
            // ParseWhen runs after the gate, because its every_minutes check reads p.YesNo and
            // p.Keywords.
            if (wn != null)
            {
                string werr = ParseWhen(wn, p);
                if (werr != null)
                    return werr;
            }

            // Sun-based times need coordinates for the rule's location, and these warnings say so
            // when there are none.
            if (p.Window != null && (p.Window.StartType != 0 || p.Window.EndType != 0)
                || p.At != null && p.At.StartType != 0)
            {
                // Sunrise and sunset at a location with no coordinates fall back to 06:00 and 18:00
                if (p.Scoped)
                {
                    // A negative index from LocationFor means no location to take coordinates
                    // from.
                    if (ServerScheduler.LocationFor(p.Scope) < 0)
                        p.Warnings.Add("No location on this server has a latitude and longitude, so sunrise and sunset mean 06:00 and 18:00. The user sets the coordinates on a location for real times");
                }
                else
                {
                    // Up to three names are listed. For example, five unplaced devices read "A, B,
                    // C and 2 more are not in a location...".
                    var unplaced = p.Devices.Where(d => !HasCoordinates(d.LocationIndex)).Select(d => d.ObjectName).ToList();
                    if (unplaced.Count > 0)
                        p.Warnings.Add(string.Join(", ", unplaced.Take(3)) + (unplaced.Count > 3 ? " and " + (unplaced.Count - 3) + " more" : "") +
                                       (unplaced.Count == 1 ? " is" : " are") + " not in a location that has a latitude and longitude, so sunrise and sunset mean 06:00 and 18:00 there. The user puts the camera in a location (General tab) and sets that location's coordinates for real times");
                }
            }

            // A YES/NO check at 19:00 or later, or before 07:00 (minute 1140 or 420), may look at
            // a dark or infrared image, so it gets a warning.
            if (p.At != null && p.YesNo)
            {
                if (p.At.Start >= 1140 || p.At.Start < 420)
                    p.Warnings.Add("The check runs at " + Statics.FormatTime(p.At.Start) + ": if the camera is dark or on infrared then, the AI may not be able to tell. An earlier time in daylight is more reliable");
            }

            if (p.EveryMinutes > 0)
            {
                // A rule that asks the AI makes one call on every pass
                if (p.YesNo || p.Keywords.Count > 0)
                {
                    // This is integer division: every 5 minutes gives 12 an hour, and every 90
                    // gives 0, which the message shows as 1. guards.airate is read directly
                    // because guards are parsed below. With airate 10, 12 an hour also says some
                    // checks will be skipped.
                    int perHour = 60 / p.EveryMinutes;
                    int rate = Math.Clamp(ReadInt((body["guards"] as JsonObject)?["airate"]), 0, MaxAIRate);
                    int limit = rate > 0 ? rate : DefaultAIRate;
                    p.Warnings.Add($"Every {p.EveryMinutes} minutes is one AI call each time, about {Math.Max(1, perHour)} an hour{(p.Window == null ? " around the clock" : " while its window is open")}{(perHour > limit ? $" - more than the rule's limit of {limit} an hour, so some checks will be skipped; a longer interval or a higher ai_calls_per_hour fixes that" : "")}. Tell the user the cost");
                }
            }

            // A device whose schedule is switched off cannot run a timed rule
            if (!p.Scoped && (p.Window != null || p.Date != DateTime.MinValue || p.At != null))
                foreach (var dev in p.Devices.Where(d => !d.ScheduleActive))
                    p.Problems.Add("The schedule is switched off on " + dev.ObjectName + ", so a time window or a set time cannot apply; enable it with control_api scheduleon first");

            var guards = body["guards"] as JsonObject;
            if (guards != null)
            {
                // A negative maxruns becomes 0, which means no limit.
                p.MaxRuns = Math.Max(0, ReadInt(guards["maxruns"]));
                p.AIRate = Math.Clamp(ReadInt(guards["airate"]), 0, MaxAIRate);
                // Cooldown is set only when given, so a missing one stays -1 and DefaultCooldown
                // picks one below.
                if (guards["cooldown"] != null)
                    p.Cooldown = Math.Clamp(ReadInt(guards["cooldown"]), 0, MaxCooldown);
                string per = (guards["per"]?.ToString() ?? "").Trim().ToLowerInvariant();
                // The run limit resets each time the window opens only for a recurring window with
                // a limit, and only unless per is "ever". A dated rule runs in just one window.
                bool windowed = p.Window != null && p.Date == DateTime.MinValue;
                p.PerWindow = windowed && p.MaxRuns > 0 && per != "ever";
                if (p.PerWindow)
                    p.Warnings.Add("The run limit (" + p.MaxRuns + ") applies to each time the window opens, so this can notify again the next day it runs. Pass guards.per='ever' to stop for good after the limit");
            }
            if (p.Cooldown < 0)
                p.Cooldown = DefaultCooldown(p);

            // These warnings tell the caller how a quiet rule behaves, since none of that shows in
            // the rule itself.
            if (p.Quiet)
            {
                p.Warnings.Add("This rule cannot tell a still room from a camera that is offline or switched off: it stays silent then. A second rule on the event 'disconnect' covers that");
                p.Warnings.Add("What it has seen is kept in memory: after Agent DVR restarts it starts watching afresh, so a quiet spell is counted from the restart" + (p.QuietSince.Length > 0 ? " and a check soon after a restart says 'watching began' at that time" : ""));
                if (p.QuietMinutes > 0 && p.Window == null && p.Date == DateTime.MinValue)
                    p.Warnings.Add("No time window: it runs around the clock, so it also fires overnight when nothing moves. Give a window (start/end) to limit it to the day");
                if (p.QuietMinutes > 0)
                    p.Warnings.Add("It tells the user once per quiet spell: after it fires, the event has to happen again before it can fire again");
            }

            // Shown for a rule with no expiry, no window, no at time, no date and no run limit.
            if (p.Expires == 0 && p.Window == null && p.At == null && p.Date == DateTime.MinValue && p.MaxRuns == 0)
                p.Warnings.Add("No end time and no run limit: this notifies every time, indefinitely, until it is deleted");

            return null;
        }

        /// <summary>
        /// Slot 6, or any number outside 1 to 5, reads param6.
        /// </summary>
        private static string SlotOf(objectsActionsEntryEntry e, int slot)
        {
            switch (slot)
            {
                case 1: return e.param1;
                case 2: return e.param2;
                case 3: return e.param3;
                case 4: return e.param4;
                case 5: return e.param5;
                default: return e.param6;
            }
        }

        // A system rule names the server, not a device
        private static string ServerName(string s)
        {
            // A null or empty value is returned as it is; the replace ignores case.
            if (string.IsNullOrEmpty(s))
                return s;
            return s.Replace("{NAME}", "{SERVER}", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An empty scope returns null and leaves the rule unscoped. "group:" or "location:" with
        /// nothing after it falls through to the error. A location name is stored in its configured
        /// spelling.
        /// </summary>
        private static string ParseScope(JsonNode body, Parsed p)
        {
            string raw = (body["scope"]?.ToString() ?? "").Trim();
            if (raw.Length == 0)
                return null;
            string lower = raw.ToLowerInvariant();
            if (lower == "system" || lower == "all")
                p.Scope = lower;
            else if (lower.StartsWith("group:") && raw.Length > 6)
                p.Scope = "group:" + raw.Substring(6).Trim();
            else if (lower.StartsWith("location:") && raw.Length > 9)
            {
                string name = raw.Substring(9).Trim();
                var location = Statics.Locations.FirstOrDefault(l => string.Equals(l.name, name, StringComparison.OrdinalIgnoreCase));
                if (location == null)
                    return "There is no location '" + name + "'. Locations: " +
                           (Statics.Locations.Count > 0 ? string.Join(", ", Statics.Locations.Select(l => l.name)) : "none are set up");
                p.Scope = "location:" + location.name;
            }
            else
                return "scope must be system, all, group:<name> or location:<name>";

            // The system scope covers no devices, so the lookup below is skipped.
            if (p.IsSystem)
                return null;

            // Statics.Controls is copied before filtering, and ScopeCovers decides membership for
            // each device.
            p.Devices = Statics.Controls.ToList().Where(c => AlertProcessor.ScopeCovers(p.Scope, c)).ToList();
            if (p.Devices.Count == 0)
            {
                // An empty group is an error that lists the groups found in devices' AccessGroups.
                // Other scopes with no devices only warn, because devices may join them later.
                if (p.Scope.StartsWith("group:"))
                {
                    var groups = Statics.Controls.ToList()
                        .SelectMany(c => (c.AccessGroups ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(g => g)
                        .ToList();
                    return "No device is in a group called '" + p.Scope.Substring(6) + "'. Groups in use: " + (groups.Count > 0 ? string.Join(", ", groups) : "none") +
                           ". Put a device in a group with control_api setgroups add=<name>, or on its General tab";
                }
                p.Warnings.Add("No device is covered by " + ScopeText(p.Scope, 0) + " yet; the rule starts working when one is");
            }
            return null;
        }

        /// <summary>
        /// For each need of the task type, counts how many covered devices meet it. "account"
        /// checks only the server's connection, and needs it does not know are ignored. For
        /// example, 1 of 4 cameras with talk gives a warning, and 0 of 4 gives a problem.
        /// </summary>
        private static void CheckScopedNeeds(Parsed p, string type)
        {
            var spec = RuleOptions.Find(type);
            if (spec == null)
                return;
            foreach (string need in spec.Needs)
            {
                int have;
                int total = p.Devices.Count;
                string what;
                switch (need)
                {
                    case "talk":
                        have = p.Devices.Count(d => d is Camera cam && RuleOptions.HasTalk(cam));
                        what = "have a talk (speaker) channel";
                        break;
                    case "messaging":
                        have = p.Devices.Count(d => d.Messaging);
                        what = "have email (Messaging) switched on";
                        break;
                    case "account":
                        if (!AlmeLio.SignalR.CommsFlow.Connected)
                            p.Problems.Add("This server is not connected to a connect.example account, which speech and SMS need");
                        continue;
                    default:
                        continue;
                }
                if (total != 0 && have != total)
                {
                    string msg = $"Task {type}: {have} of {total} devices in {ScopeText(p.Scope, total)} {what}";
                    if (have == 0)
                        p.Problems.Add(msg + ", so it could never run");
                    else
                        p.Warnings.Add(msg + "; it does nothing on the others");
                }
            }
        }

        /// <summary>
        /// A negative count leaves out the device count. For example, ("group:garden", 2) gives
        /// "the garden group (2 devices)", and ("location:Home", -1) gives "the Home location".
        /// </summary>
        public static string ScopeText(string scope, int count)
        {
            string devices = count < 0 ? "" : " (" + count + (count == 1 ? " device)" : " devices)");
            if (scope == "system")
                return "the server";
            if (scope == "all")
                return "every device" + devices;
            if (scope != null && scope.StartsWith("group:"))
                return "the " + scope.Substring(6) + " group" + devices;
            if (scope != null && scope.StartsWith("location:"))
                return "the " + scope.Substring(9) + " location" + devices;
            return scope ?? "";
        }

        /// <summary>
        /// Timer, interval and quiet rules get 0, since their own timing spaces out their runs. For
        /// the rest, any task outside TellTasks gives 30 seconds, and only telling tasks gives 60.
        /// </summary>
        private static int DefaultCooldown(Parsed p)
        {
            if (p.At != null || p.EveryMinutes > 0 || p.Quiet)
                return 0;
            if (!p.Then.All(t => TellTasks.Contains(t.type)))
                return ActCooldown;
            return NotifyCooldown;
        }

        /// <summary>
        /// Expiry is worked out in order from hours, then expires_ms, then until, each one
        /// overriding the last. For example, hours 1.5 adds 54,000,000,000 ticks to now. expires_ms
        /// is Unix milliseconds, and until is read as local time and stored in UTC ticks.
        /// </summary>
        private static string ParseWhen(JsonObject wn, Parsed p)
        {
            long now = DateTime.UtcNow.Ticks;
            double hours = ReadDouble(wn["hours"]);
            if (hours > 0)
                p.Expires = now + (long)(hours * TimeSpan.TicksPerHour);
            long expiresMs = ReadLong(wn["expires_ms"]);
            if (expiresMs > 0)
                p.Expires = expiresMs * TimeSpan.TicksPerMillisecond + DateTime.UnixEpoch.Ticks;
            string until = wn["until"]?.ToString();
            if (!string.IsNullOrWhiteSpace(until))
            {
                if (!DateTime.TryParse(until, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal | DateTimeStyles.AdjustToUniversal, out var untilTime))
                    return "when.until is not a date/time";
                p.Expires = untilTime.Ticks;
            }
            // An expiry at or before now would be swept at once, so it is refused.
            if (p.Expires > 0 && p.Expires <= now)
                return "when: the expiry is already in the past";

            // Days are de-duplicated and sorted, and no days means every day. Start and end may be
            // a clock time or sun-based, worked out from today's sun times at the rule's location.
            var win = wn["window"] as JsonObject;
            if (win != null)
            {
                var window = new Window();
                foreach (string d in StringList(win["days"]))
                {
                    int day = ParseDay(d);
                    if (day < 0)
                        return "when.window.days: unknown day '" + d + "'";
                    if (!window.Days.Contains(day))
                        window.Days.Add(day);
                }
                if (window.Days.Count == 0)
                    window.Days.AddRange(Enumerable.Range(0, 7));
                window.Days.Sort();
                var (sunrise, sunset) = SunToday(p);
                if (!TryClock(win["start"]?.ToString(), sunrise, sunset, out window.Start, out window.StartType, out window.StartOffset)
                    || !TryClock(win["end"]?.ToString(), sunrise, sunset, out window.End, out window.EndType, out window.EndOffset))
                    return "when.window needs start and end as HH:mm, or sunrise / sunset with an optional offset in minutes (sunset, sunset+30, sunrise-15)";
                p.Window = window;
            }

            // when.at becomes a one-minute Window with End set to Start + 1, which also keeps
            // Overnight false, even at 23:59.
            var atNode = wn["at"] as JsonObject;
            if (atNode != null)
            {
                if (p.Window != null)
                    return "when.at and when.window cannot be combined: at runs the rule at one time, window limits an event rule to certain hours";
                var at = new Window();
                foreach (string d in StringList(atNode["days"]))
                {
                    int day = ParseDay(d);
                    if (day < 0)
                        return "when.at.days: unknown day '" + d + "'";
                    if (!at.Days.Contains(day))
                        at.Days.Add(day);
                }
                if (at.Days.Count == 0)
                    at.Days.AddRange(Enumerable.Range(0, 7));
                at.Days.Sort();
                var (sunrise, sunset) = SunToday(p);
                if (!TryClock(atNode["time"]?.ToString(), sunrise, sunset, out at.Start, out at.StartType, out at.StartOffset))
                    return "when.at needs time as HH:mm, or sunrise / sunset with an optional offset in minutes (sunset, sunset+30, sunrise-15)";
                at.End = at.Start + 1;
                p.At = at;
            }

            // Interval rules allow 1 to 1440 minutes. A rule that asks the AI needs at least 5,
            // since every pass makes a call.
            if (wn["every_minutes"] != null)
            {
                if (p.At != null)
                    return "when.every_minutes and when.at cannot be combined: at runs the rule at one time of day, every_minutes runs it on a timer";
                int every = ReadInt(wn["every_minutes"]);
                if (every < 1 || every > 1440)
                    return "when.every_minutes must be 1-1440";
                if ((p.YesNo || p.Keywords.Count > 0) && every < 5)
                    return "when.every_minutes: a rule that asks the AI runs at most every 5 minutes";
                p.EveryMinutes = every;
            }

            // A rolling quiet_minutes check and a quiet_since check at a deadline are exclusive.
            // quiet_minutes pairs with a window or nothing; quiet_since needs a clock-time
            // when.at.
            if (wn["quiet_minutes"] != null || wn["quiet_since"] != null)
            {
                if (p.EveryMinutes > 0)
                    return "when.every_minutes cannot be combined with quiet_minutes / quiet_since";
                if (wn["quiet_minutes"] != null && wn["quiet_since"] != null)
                    return "Give when.quiet_minutes ('not for this long') or when.quiet_since with when.at ('not since a time, checked at another'), not both";
                if (wn["quiet_minutes"] != null)
                {
                    if (p.At != null)
                        return "when.quiet_minutes is a rolling check and takes when.window, not when.at. For 'nothing by 9am' use when.at 09:00 with when.quiet_since";
                    int minutes = ReadInt(wn["quiet_minutes"]);
                    if (minutes < MinQuietMinutes || minutes > MaxQuietMinutes)
                        return "when.quiet_minutes must be " + MinQuietMinutes + "-" + MaxQuietMinutes;
                    p.QuietMinutes = minutes;
                }
                else
                {
                    if (p.At == null)
                        return "when.quiet_since needs when.at: the time the check is made ('no movement by 9am' = at 09:00, quiet_since e.g. 05:00)";
                    if (p.At.StartType != 0)
                        return "when.quiet_since needs when.at as a clock time (HH:mm), not sunrise / sunset";
                    if (!TryMinutes(wn["quiet_since"]?.ToString(), out int since))
                        return "when.quiet_since must be HH:mm";
                    if (since == p.At.Start)
                        return "when.quiet_since is the same time as when.at: that is a whole day. Give the time the quiet period starts";
                    // The time is stored as HH:mm through ClockOf, so "5:00" is saved as "05:00",
                    // which QuietAtDeadline parses again.
                    p.QuietSince = ClockOf(since);
                }
            }

            // A date today or later limits the rule to that day. Expiry becomes the close of that
            // day's window, or the next midnight, unless an earlier expiry was given.
            string date = wn["date"]?.ToString();
            if (!string.IsNullOrWhiteSpace(date))
            {
                if (!DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDay))
                    return "when.date must be yyyy-MM-dd";
                if (parsedDay.Date < DateTime.Now.Date)
                    return "when.date is in the past";
                p.Date = parsedDay.Date;
                // A rule for one date expires when that date's window closes
                DateTime last = p.Window != null
                    ? parsedDay.Date.AddMinutes(p.Window.End + (p.Window.Overnight ? 1440 : 0))
                    : parsedDay.Date.AddDays(1);
                // Converted from local time to UTC ticks, matching how every other expiry is
                // stored.
                long lastTicks = last.ToUniversalTime().Ticks;
                if (p.Expires == 0 || lastTicks < p.Expires)
                    p.Expires = lastTicks;
            }
            return null;
        }

        /// <summary>
        /// Returns the first reason the device cannot raise the event, or null. A device of the
        /// wrong kind for the event, such as a microphone for objectfound, returns null because
        /// there is nothing to check.
        /// </summary>
        private static string CheckDetector(IAgentControl dev, string ev, List<string> tags)
        {
            var cam = dev as Camera;
            var mic = dev as Microphone;
            string name = dev.ObjectName;
            switch (ev.ToLowerInvariant())
            {
                case "objectfound":
                case "objectnotfound":
                    if (cam == null)
                        return null;
                    // With object detection off, any label gap is reported in the same message, so
                    // one reply covers both fixes.
                    if (!cam.CameraObject.objectdetect.enabled)
                    {
                        string labels = CheckLabels(name, "Object detection", cam.CameraObject.objectdetect.findobject, tags, "with control_api setaifind add=" + string.Join(",", tags));
                        return "Object detection is off on " + name + "; enable it with control_api objectdetecton first" + (labels != null ? ". Also: " + labels : "");
                    }
                    return CheckLabels(name, "Object detection", cam.CameraObject.objectdetect.findobject, tags, "with control_api setaifind add=" + string.Join(",", tags));
                case "soundrecognized":
                    if (mic == null)
                        return null;
                    if (!mic.MicrophoneObject.listen.enabled)
                        return "Sound recognition is off on " + name + "; enable it with control_api soundon first";
                    return CheckLabels(name, "Sound recognition", mic.MicrophoneObject.listen.findobject, tags, "in the microphone's sound recognition settings");
                case "facerecognized":
                case "facenotrecognized":
                    if (cam != null && !cam.CameraObject.face.enabled)
                        return "Face recognition is off on " + name + "; enable it with control_api facedetecton first";
                    break;
                case "licenseplaterecognized":
                case "licenseplatenotrecognized":
                    if (cam != null && !cam.CameraObject.lpr.enabled)
                        return "License plate recognition is off on " + name + "; enable it with control_api lpron first";
                    break;
                case "askairesult":
                case "askairecognised":
                    if (cam != null && !cam.CameraObject.openai.enabled)
                        return "Ask AI is off on " + name + "; enable it, or use what.gate to ask a question of your own";
                    break;
                case "alert":
                case "alertstopped":
                    if (!dev.Alerts)
                        return "Alerts are off on " + name + "; enable them with control_api alerton first";
                    break;
                case "detectedstopped":
                case "detected":
                    if (!dev.Detect)
                        return "The motion detector is off on " + name + "; enable it with control_api detectoron first";
                    break;
            }
            return null;
        }

        /// <summary>
        /// An empty Find list or no tags means there is nothing to compare, so it returns null. For
        /// example, a Find list "person,car" with tags [dog, car] reports dog as missing.
        /// </summary>
        private static string CheckLabels(string name, string feature, string findList, List<string> tags, string how)
        {
            var find = Extensions.ToLowerCaseList(findList);
            if (find.Count == 0 || tags.Count == 0)
                return null;
            var absent = tags.Where(t => !find.Contains(t)).ToList();
            if (absent.Count == 0)
                return null;
            return $"{feature} on {name} is not looking for: {string.Join(", ", absent)}. It finds: {string.Join(", ", find)}. Add the missing labels to its Find list {how} first (a label the model does not know is rejected - then use what.gate instead)";
        }

        /// <summary>
        /// Runs only for events starting with facerecognized and with tags, which are taken as
        /// enrolled names. An empty face list only warns, because the names cannot be checked then.
        /// </summary>
        private static void CheckFaces(Parsed p)
        {
            if (p.Tags.Count == 0 || !p.Event.StartsWith("facerecognized", StringComparison.OrdinalIgnoreCase))
                return;
            var known = RuleOptions.FaceNames();
            if (known.Count == 0)
            {
                p.Warnings.Add("Could not check the name(s) " + string.Join(", ", p.Tags) + " against enrolled faces (none in the built-in face database). The rule only fires for a face enrolled under exactly that name");
                return;
            }
            var unknown = p.Tags.Where(t => !known.Any(k => string.Equals(k, t, StringComparison.OrdinalIgnoreCase))).ToList();
            if (unknown.Count > 0)
                p.Problems.Add("No enrolled face is called " + string.Join(", ", unknown) + ". Enrolled faces: " + string.Join(", ", known) + ". Use one of those names, or the user enrols the person under Server Settings - AI - Face Recognition first");
        }

        // -------------------------------------------------------- reading the body

        private static bool ReadBool(JsonNode n)
        {
            // Accepts a JSON boolean, or the strings "true" (in any case) and "1". Anything else,
            // including a missing node, is false.
            var v = n as JsonValue;
            if (v == null)
                return false;
            if (v.TryGetValue(out bool b))
                return b;
            return v.TryGetValue(out string s) && (s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1");
        }

        internal static IAgentControl ResolveDevice(JsonNode d)
        {
            // A missing ot or oid reads as 0. A string may be "ot:oid" or a device name matched
            // without case, and the first match wins.
            var o = d as JsonObject;
            if (o != null)
                return Statics.GetControl(ReadInt(o["ot"]), ReadInt(o["oid"]));
            string s = d?.ToString()?.Trim() ?? "";
            if (s.Length == 0)
                return null;
            var parts = s.Split(':');
            if (parts.Length == 2 && int.TryParse(parts[0], out int ot) && int.TryParse(parts[1], out int oid))
                return Statics.GetControl(ot, oid);
            return Statics.Controls.FirstOrDefault(c => string.Equals(c.ObjectName, s, StringComparison.OrdinalIgnoreCase));
        }

        // An array of strings, or one comma-separated string
        private static List<string> StringList(JsonNode n)
        {
            // Blank items are skipped, so [" ", "a"] and "a, ,b" give ["a"] and ["a", "b"].
            var list = new List<string>();
            if (n is JsonArray arr)
            {
                foreach (var item in arr)
                {
                    string s = item?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(s))
                        list.Add(s);
                }
            }
            else if (n != null)
            {
                foreach (string s in n.ToString().Split(','))
                    if (!string.IsNullOrWhiteSpace(s))
                        list.Add(s.Trim());
            }
            return list;
        }

        private static int ParseDay(string s)
        {
            // A number must be 0 to 6. Names match by prefix, so "thursday" gives 4, while "th"
            // gives -1 because it does not start with "thu".
            if (int.TryParse(s, out int n))
                return n < 0 || n > 6 ? -1 : n;
            s = s.Trim().ToLowerInvariant();
            for (int i = 0; i < 7; i++)
                if (s.StartsWith(DayNames[i]))
                    return i;
            return -1;
        }

        private static (int, int) SunToday(Parsed p)
        {
            // An unscoped rule uses the first device's location, and a scoped rule uses the
            // location LocationFor picks.
            int location;
            if (!p.Scoped)
            {
                var first = p.Devices.FirstOrDefault();
                location = first == null ? -1 : first.LocationIndex;
            }
            else
                location = ServerScheduler.LocationFor(p.Scope);
            return ScheduleController.SunTimes(location);
        }

        private static bool HasCoordinates(int locationIndex)
        {
            // Coordinates count as present when latlng splits into exactly two parts at a comma.
            if (locationIndex > -1 && locationIndex < Statics.Locations.Count)
                return (Statics.Locations[locationIndex].latlng ?? "").Split(',').Length == 2;
            return false;
        }

        // HH:mm, or sunrise / sunset (dawn / dusk) with an optional offset in minutes
        private static bool TryClock(string s, int sunrise, int sunset, out int minutes, out int type, out int offset)
        {
            // A clock time comes back with type 0. Sunrise or dawn gives type 1, and sunset or
            // dusk gives type 2. The offset is clamped to ±240 minutes and the result wraps round
            // midnight. For example, "sunset+30" with sunset at 1110 gives 1140, and "sunrise-15"
            // at minute 10 gives 1435.
            type = 0;
            offset = 0;
            if (TryMinutes(s, out minutes))
                return true;
            var m = Regex.Match((s ?? "").Trim().ToLowerInvariant().Replace(" ", ""), "^(sunrise|sunset|dawn|dusk)([+-]\\d{1,3})?$");
            if (!m.Success)
                return false;
            bool rise = m.Groups[1].Value == "sunrise" || m.Groups[1].Value == "dawn";
            type = rise ? 1 : 2;
            if (m.Groups[2].Success)
                offset = Math.Clamp(int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), -240, 240);
            minutes = ((rise ? sunrise : sunset) + offset + 1440) % 1440;
            return true;
        }

        private static string ClockText(objectsScheduleEntry row)
        {
            string time = Statics.FormatTime(row.time);
            // Only sun-based rows show their rule, for example "sunset+30 min (19:00 today)",
            // where the time is the stored row time.
            if (row.timetype == 0)
                return time;
            string sun = row.timetype == 1 ? "sunrise" : "sunset";
            string offset = row.offset == 0 ? "" : (row.offset > 0 ? "+" : "") + row.offset + " min";
            return sun + offset + " (" + time + " today)";
        }

        private static bool TryMinutes(string s, out int minutes)
        {
            // Accepts "h:mm" or "hh:mm" in the range 0:00 to 23:59. For example, "9:05" gives 545.
            minutes = 0;
            if (string.IsNullOrWhiteSpace(s))
                return false;
            if (TimeSpan.TryParseExact(s.Trim(), new[] { "h\\:mm", "hh\\:mm" }, CultureInfo.InvariantCulture, out var ts))
            {
                minutes = (int)ts.TotalMinutes;
                return minutes >= 0 && minutes < 1440;
            }
            return false;
        }

        private static int ReadInt(JsonNode n)
        {
            // Clamps so a large JSON number becomes int.MaxValue rather than wrapping.
            return (int)Math.Clamp(ReadLong(n), int.MinValue, int.MaxValue);
        }

        private static long ReadLong(JsonNode n)
        {
            // Tries a long, then a double cut toward zero, then an integer string. A string such
            // as "12.7" gives 0.
            var v = n as JsonValue;
            if (v == null)
                return 0;
            if (v.TryGetValue(out long l))
                return l;
            if (v.TryGetValue(out double d))
                return (long)d;
            if (v.TryGetValue(out string s) && long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed))
                return parsed;
            return 0;
        }

        private static double ReadDouble(JsonNode n)
        {
            var v = n as JsonValue;
            if (v == null)
                return 0;
            if (v.TryGetValue(out double d))
                return d;
            if (v.TryGetValue(out string s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
                return parsed;
            return 0;
        }

        // -------------------------------------------------------- firing

        public static bool IsSpent(objectsActionsEntry a)
        {
            // A rule is spent once it has expired, or once it has a run limit and has reached it.
            if (a.expires > 0 && a.expires < DateTime.UtcNow.Ticks)
                return true;
            return a.maxruns > 0 && a.runcount >= a.maxruns;
        }

        /// <summary>
        /// Counts a run. False when the rule has already reached its run limit; the run that
        /// reaches it pauses every entry of the rule.
        /// </summary>
        public static bool TryFire(objectsActionsEntry a)
        {
            // Unlimited runs are still counted for rule entries, so Describe can show how many
            // there were; nothing is saved for them.
            if (a.maxruns <= 0)
            {
                if (!string.IsNullOrEmpty(a.rule))
                {
                    lock (_fireLock)
                        a.runcount++;
                }
                return true;
            }

            bool reached;
            // Check and increment happen under one lock. With maxruns 3, runs 1 and 2 return true,
            // run 3 returns true and pauses the rule, and any later call returns false.
            lock (_fireLock)
            {
                if (a.runcount >= a.maxruns)
                    return false;
                a.runcount++;
                reached = a.runcount >= a.maxruns;
            }
            // Reaching the limit pauses every entry that shares the rule ident, including the
            // asking entry of a gated rule, so the gate stops spending AI calls.
            if (reached)
            {
                a.active = false;
                if (!string.IsNullOrEmpty(a.rule))
                    foreach (var other in Statics.Actions.Where(o => o.rule == a.rule))
                        other.active = false;
                Logger.LogMessage($"Rule '{Extensions.Shorten(a.instruction, 60, true)}' reached its run limit ({a.maxruns}) and is paused", null, "TryFire");
            }
            Statics.SaveObjectsSchedule();
            return true;
        }

        /// <summary>
        /// Whether a rule may make another AI call within its hourly limit.
        /// </summary>
        public static bool AllowAI(objectsActionsEntry a)
        {
            // Entries outside an assistant rule have no limit here.
            if (string.IsNullOrEmpty(a?.rule))
                return true;
            int limit = a.airate > 0 ? a.airate : DefaultAIRate;
            var calls = _aiCalls.GetOrAdd(a.rule, _ => new Queue<long>());
            long now = DateTime.UtcNow.Ticks;
            lock (calls)
            {
                // A sliding one-hour window. With a limit of 30, the 31st call within an hour is
                // refused until the oldest call is more than an hour old.
                while (calls.Count > 0 && calls.Peek() < now - TimeSpan.TicksPerHour)
                    calls.Dequeue();
                if (calls.Count >= limit)
                {
                    // A refused call is not queued, so refusals do not push the window further
                    // out.
                    if (_lastLimitLog < DateTime.UtcNow.AddMinutes(-5))
                    {
                        _lastLimitLog = DateTime.UtcNow;
                        Logger.LogWarning($"Rule '{Extensions.Shorten(a.instruction, 60, true)}': Ask AI rate limit ({limit}/hour) reached - trigger ignored", null, "Unknown");
                    }
                    return false;
                }
                calls.Enqueue(now);
                return true;
            }
        }

        /// <summary>
        /// At most once a minute: deletes expired rules and schedule rows whose rule is gone.
        /// </summary>
        public static void Sweep()
        {
            // Expired rules are found in the same pass that drops schedule rows whose rule has no
            // entry left. If reading fails, the error is logged and this sweep stops.
            if (_lastSweep > DateTime.UtcNow.AddMinutes(-1))
                return;
            _lastSweep = DateTime.UtcNow;
            long now = DateTime.UtcNow.Ticks;
            List<string> expired;
            try
            {
                expired = Statics.Actions.Where(a => !string.IsNullOrEmpty(a.rule) && a.expires > 0 && a.expires < now)
                                         .Select(a => a.rule).Distinct().ToList();
                var live = new HashSet<string>(Statics.Actions.Where(a => !string.IsNullOrEmpty(a.rule)).Select(a => a.rule));
                if (Statics.Schedule.RemoveAll(s => !string.IsNullOrEmpty(s.rule) && !live.Contains(s.rule)) > 0)
                    Statics.SaveObjectsSchedule();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "AssistantRules");
                return;
            }

            // Each expired rule is deleted without its own save, and then saved once below.
            foreach (string ident in expired)
            {
                Logger.LogMessage("Rule expired: " + Summary(ident), null, "Sweep");
                Delete(ident, false);
            }
            if (expired.Count > 0)
                Statics.SaveObjects(false);

            // AI call queues of rules that are gone are dropped, so _aiCalls holds live rules
            // only.
            var alive = new HashSet<string>(Statics.Actions.Where(a => !string.IsNullOrEmpty(a.rule)).Select(a => a.rule));
            foreach (string key in _aiCalls.Keys.Where(k => !alive.Contains(k)).ToList())
                _aiCalls.TryRemove(key, out _);
        }

        // -------------------------------------------------------- manage

        public static bool Exists(string ident)
        {
            return !string.IsNullOrEmpty(ident) && Statics.Actions.Any(a => a.rule == ident);
        }

        public static bool Delete(string ident, bool save = true)
        {
            // The affected devices are listed before removal, because once the entries are gone
            // their ids cannot be found.
            if (!Exists(ident))
                return false;
            var touched = Statics.Actions.Where(a => a.rule == ident)
                                         .Select(a => (a.objecttypeid, a.objectid))
                                         .Distinct().ToList();
            Statics.Actions.RemoveAll(a => a.rule == ident);
            Statics.Schedule.RemoveAll(s => s.rule == ident);
            foreach (var (ot, oid) in touched)
                Statics.GetControl(ot, oid)?.ReloadSchedule();

            _aiCalls.TryRemove(ident, out _);
            // Only rebuilds the quiet snapshot if this rule was in it, so Seen stops matching the
            // deleted entries.
            if (_quietRules.Any(a => a.rule == ident))
                RefreshQuiet();
            if (save)
                Statics.SaveObjects(false);
            return true;
        }

        public static bool SetPaused(string ident, bool paused)
        {
            if (!Exists(ident))
                return false;
            foreach (var a in Statics.Actions.Where(x => x.rule == ident))
            {
                // Pausing switches off every entry and every schedule row of the rule.
                if (paused)
                    a.active = false;
                else
                {
                    // Resuming a spent rule starts its count again
                    if (a.maxruns > 0 && a.runcount >= a.maxruns)
                        a.runcount = 0;
                    // On resume, an entry is active only if its window is open now. Otherwise its
                    // re-activated schedule rows switch it on later.
                    a.active = InWindowNow(ident, a);
                }
            }
            foreach (var s in Statics.Schedule.Where(x => x.rule == ident))
                s.active = !paused;
            Statics.SaveObjects(false);
            return true;
        }

        /// <summary>
        /// Rebuilds the window from the stored start (9) and end (10) rows of this entry. With no
        /// such pair, as for event rules and at-time rules, the entry counts as open.
        /// </summary>
        private static bool InWindowNow(string ident, objectsActionsEntry a)
        {
            var rows = Statics.Schedule.Where(s => s.rule == ident && s.parameter == a.ident).ToList();
            var start = rows.FirstOrDefault(r => r.typeid == 9);
            var end = rows.FirstOrDefault(r => r.typeid == 10);
            if (start == null || end == null)
                return true;
            var w = new Window { Start = start.time, End = end.time };
            foreach (string s in start.daysofweek.Split(','))
                if (int.TryParse(s, out int d))
                    w.Days.Add(d);
            return InWindowNow(w, start.date);
        }

        public static List<RuleRow> Rows()
        {
            var rows = new List<RuleRow>();
            // One row per distinct rule ident. Describe is turned into a JsonNode so its fields
            // can be read by name. A rule that fails to describe is logged and left out, and the
            // rows are sorted oldest first.
            foreach (string ident in Statics.Actions.Where(a => !string.IsNullOrEmpty(a.rule)).Select(a => a.rule).Distinct().ToList())
            {
                try
                {
                    var d = JsonSerializer.SerializeToNode(Describe(ident));
                    var first = Statics.Actions.First(a => a.rule == ident);
                    rows.Add(new RuleRow
                    {
                        Ident = ident,
                        Instruction = string.IsNullOrWhiteSpace(first.instruction) ? first.name : first.instruction,
                        Summary = d?["summary"]?.ToString() ?? "",
                        State = d?["state"]?.ToString() ?? "",
                        Live = d?["active"]?.GetValue<bool>() ?? false,
                        Devices = DevicesText(Statics.Actions.Where(a => a.rule == ident).ToList()),
                        CreatedUtc = first.created > 0 ? new DateTime(first.created, DateTimeKind.Utc) : DateTime.MinValue
                    });
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, "AssistantRules");
                }
            }
            return rows.OrderBy(r => r.CreatedUtc).ToList();
        }

        public static string ListJson()
        {
            // Builds a full Describe for every rule ident found among the entries.
            return JsonSerializer.Serialize(new
            {
                rules = Statics.Actions.Where(a => !string.IsNullOrEmpty(a.rule)).Select(a => a.rule).Distinct().ToList()
                                       .Select(i => Describe(i)).ToList()
            });
        }

        public static string GetJson(string ident)
        {
            // An unknown ident gives the same {error} shape that Create uses.
            if (!Exists(ident))
                return Error("Rule not found");
            return JsonSerializer.Serialize(new { rule = Describe(ident) });
        }

        public static string Summary(string ident)
        {
            return Summary(ident,
                Statics.Actions.Where(a => a.rule == ident).ToList(),
                Statics.Schedule.Where(s => s.rule == ident).ToList());
        }

        /// <summary>
        /// The main entry is the first one not gated, and the gated one the first that is; for a
        /// rule without a gate both are the same entry. Parts are joined with " · ". A cooldown of
        /// 90 shows as "at most every 90 s" and one of 120 as "at most every 2 min", and it is left
        /// out when the rule runs only once.
        /// </summary>
        private static string Summary(string ident, List<objectsActionsEntry> acts, List<objectsScheduleEntry> allRows)
        {
            if (acts.Count == 0)
                return "";
            var first = acts[0];
            var main = acts.FirstOrDefault(a => !a.gated) ?? first;
            var gated = acts.FirstOrDefault(a => a.gated) ?? first;
            var ask = main.actionEntries.FirstOrDefault(e => e.type == "TASKAI" && !string.IsNullOrEmpty(e.param2));
            var parts = new List<string>();
            var at = allRows.FirstOrDefault(r => r.typeid == 29);
            bool quiet = !string.IsNullOrEmpty(main.quietevent);
            string missing = quiet ? QuietWords(main, Covered(acts).FirstOrDefault()) : "";

            if (quiet && main.quietminutes > 0)
                parts.Add("no " + missing + " for " + SpanText(main.quietminutes));
            else if (main.everyminutes > 0)
                parts.Add("every " + IntervalText(main.everyminutes));
            else if (at == null)
            {
                // The event name is looked up under "json." plus the mode, with the raw mode as
                // fallback.
                string ev = LocRm.GetString("json." + main.mode.ToLowerInvariant(), "en", main.mode);
                parts.Add(string.IsNullOrEmpty(main.tags) ? ev : ev + " (" + main.tags + ")");
            }
            else
                parts.Add("at " + ClockText(at) + " " + DaysText(at) + (quiet ? " if no " + missing + " since " + main.quietsince : ""));

            if (ask != null)
                parts.Add(ask.param4 == YesNoMarker
                    ? "ask AI: " + Extensions.Shorten(ask.param2.Split('\n')[0], 60, true) + (ask.param5 == "no" ? " (act on NO)" : "")
                    : "ask AI for '" + ask.param3 + "'");

            parts.Add(DevicesText(acts));
            string when = WhenText(first, allRows);
            if (when.Length > 0)
                parts.Add(when);
            parts.Add(string.Join(" + ", gated.actionEntries.Select(e => Helper.TaskName(e.type, "en").ToLowerInvariant())));

            if (main.repeattimeout > 0 && gated.maxruns != 1)
                parts.Add("at most every " + (main.repeattimeout % 60 == 0 ? (main.repeattimeout / 60) + " min" : main.repeattimeout + " s"));
            if (gated.maxruns > 0)
                parts.Add((gated.maxruns == 1 ? "once" : "max " + gated.maxruns + " times") + (gated.perwindow ? " per window" : ""));
            return string.Join(" · ", parts);
        }

        // -------------------------------------------------------- quiet rules

        private static string QuietKey(objectsActionsEntry a, IAgentControl dev)
        {
            // The key has the form "entryident|ot:oid", so a scoped entry keeps a separate spell
            // for each device.
            return a.ident + "|" + dev.ObjectTypeID.ToString(CultureInfo.InvariantCulture) + ":" + dev.ObjectID.ToString(CultureInfo.InvariantCulture);
        }

        private static void RefreshQuiet()
        {
            try
            {
                var actions = Statics.Actions;
                // Only non-gated rule entries with a quietevent are watched. If building the array
                // fails, the previous snapshot stays in place.
                _quietRules = actions.Where(x => !string.IsNullOrEmpty(x.quietevent) && !string.IsNullOrEmpty(x.rule) && !x.gated).ToArray();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "AssistantRules");
            }
        }

        /// <summary>
        /// Records that a device raised an event, for the quiet rules that count from it.
        /// </summary>
        public static void Seen(IAgentControl dev, string reason, string tags, List<AlmeLio.AI.AlertTag> alertTags)
        {
            var rules = _quietRules;
            // Called on every device event, so it exits early when no quiet rules exist.
            if (rules.Length == 0 || dev == null || string.IsNullOrEmpty(reason))
                return;
            try
            {
                foreach (var a in rules)
                {
                    if (string.Equals(a.quietevent, reason, StringComparison.OrdinalIgnoreCase)
                        && AlertProcessor.AppliesTo(a, dev)
                        && QuietTagsMatch(a.quiettags, tags, alertTags)
                        && _quiet.TryGetValue(QuietKey(a, dev), out var state))
                        state.LastSeen = DateTime.UtcNow.Ticks;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "AssistantRules");
            }
        }

        private static bool QuietTagsMatch(string ruleTags, string tags, List<AlmeLio.AI.AlertTag> alertTags)
        {
            // Empty rule tags match any event. When AI alert tags are present they alone decide;
            // otherwise the comma-separated tags string is compared. One wanted tag matching is
            // enough.
            if (string.IsNullOrWhiteSpace(ruleTags))
                return true;
            var wanted = ruleTags.ToLowerInvariant().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (alertTags != null && alertTags.Count > 0)
            {
                foreach (var tag in alertTags.ToList())
                    foreach (string w in wanted)
                        if (tag != null && tag.Matches(w))
                            return true;
                return false;
            }
            if (string.IsNullOrWhiteSpace(tags))
                return false;
            var got = tags.ToLowerInvariant().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return wanted.Any(w => got.Contains(w));
        }

        private static List<IAgentControl> QuietDevices(objectsActionsEntry a)
        {
            // An entry with a device watches just that device, or nothing if it is gone. A scoped
            // entry watches each covered device that reports the quiet event.
            if (a.objectid != 0 || a.objecttypeid != 0)
            {
                var dev = Statics.GetControl(a.objecttypeid, a.objectid);
                return dev != null ? new List<IAgentControl> { dev } : new List<IAgentControl>();
            }
            return Statics.Controls.ToList()
                .Where(c => AlertProcessor.ScopeCovers(a.scope, c) && Helper.ConditionCodes(c).Contains(a.quietevent))
                .ToList();
        }

        /// <summary>
        /// At most every 30 seconds: fires rolling quiet rules whose device has gone quiet
        /// for long enough, once per quiet spell.
        /// </summary>
        public static void TickQuiet()
        {
            try
            {
                if (_lastQuietTick > DateTime.UtcNow.AddSeconds(-30))
                    return;
                _lastQuietTick = DateTime.UtcNow;
                // The snapshot is rebuilt each tick, so changes made outside Create and Delete are
                // picked up within 30 seconds.
                RefreshQuiet();
                var rules = _quietRules;
                if (rules.Length == 0)
                {
                    if (!_quiet.IsEmpty)
                        _quiet.Clear();
                    return;
                }

                long now = DateTime.UtcNow.Ticks;
                var watched = new HashSet<string>();
                foreach (var a in rules)
                {
                    bool rolling = a.quietminutes > 0;
                    foreach (var dev in QuietDevices(a))
                    {
                        string key = QuietKey(a, dev);
                        // An inactive, disabled, disconnected or expired pair loses its state, so
                        // watching starts afresh when it returns.
                        if (!a.active || !dev.IsEnabled || !dev.Connected || a.expires > 0 && a.expires < now)
                        {
                            _quiet.TryRemove(key, out _);
                            continue;
                        }
                        watched.Add(key);
                        // quiet_since rules keep their spell here too, so QuietAtDeadline has a
                        // start time, but only rolling rules fire from this tick.
                        var state = _quiet.GetOrAdd(key, _ => new QuietState { Since = now });
                        if (!rolling)
                            continue;
                        long last = Math.Max(state.Since, state.LastSeen);
                        // The spell is counted from whichever is later, the start of watching or
                        // the last matching event. For example, with 30 minutes and nothing seen
                        // since 10:00, it fires on the first tick at or after 10:30. Because Fired
                        // is then later than last, it fires again only after Seen moves LastSeen
                        // on.
                        if (state.Fired < last && now - last >= a.quietminutes * TimeSpan.TicksPerMinute)
                        {
                            state.Fired = now;
                            string text = "no " + QuietWords(a, dev) + " for " + SpanText(a.quietminutes);
                            AlertProcessor.AlertTask(new List<objectsActionsEntry> { a }, "", "", text, "", dev, null, null, null, null, false, null, null);
                        }
                    }
                }
                // Spells no longer watched by any rule are removed.
                foreach (string key in _quiet.Keys.Where(k => !watched.Contains(k)).ToList())
                    _quiet.TryRemove(key, out _);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "AssistantRules");
            }
        }

        /// <summary>
        /// For a "nothing since" rule at its check time: true, with the outcome in tags,
        /// when the device has seen nothing since the quiet_since time.
        /// </summary>
        public static bool QuietAtDeadline(objectsActionsEntry a, IAgentControl dev, ref string tags)
        {
            // Returns false when nothing can be judged: no device, a quiet_since that does not
            // parse, or a device that is offline.
            if (dev == null || !TryMinutes(a.quietsince, out int since))
                return false;
            if (!dev.IsEnabled || !dev.Connected)
            {
                Logger.LogMessage($"Rule '{Extensions.Shorten(a.instruction, 60, true)}' not checked: {dev.ObjectName} is offline, so it cannot tell whether anything happened", null, "QuietAtDeadline");
                return false;
            }
            DateTime local = DateTime.Now;
            // The check looks back to the most recent quiet_since time. A 05:00 start checked at
            // 09:00 means 05:00 today, and a 22:00 start checked at 07:00 means 22:00 yesterday.
            DateTime from = local.Date.AddMinutes(since);
            if (from > local)
                from = from.AddDays(-1);
            long fromTicks = from.ToUniversalTime().Ticks;
            long now = DateTime.UtcNow.Ticks;
            var state = _quiet.GetOrAdd(QuietKey(a, dev), _ => new QuietState { Since = now });
            // Any matching event since that time means the quiet period was broken, so the rule
            // does not act.
            if (state.LastSeen >= fromTicks)
                return false;
            // If watching began after the quiet_since time, for example after a restart, the text
            // names that later time instead.
            bool lateStart = state.Since > fromTicks;
            tags = "no " + QuietWords(a, dev) + " since " +
                   (lateStart
                       ? new DateTime(state.Since, DateTimeKind.Utc).ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture) + " (watching began then)"
                       : a.quietsince);
            return true;
        }

        private static string QuietWords(objectsActionsEntry a, IAgentControl dev)
        {
            // Several tags read as "a or b". Detected is worded as sound on a microphone and
            // movement otherwise.
            string tags = string.Join(" or ", (a.quiettags ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            switch ((a.quietevent ?? "").ToLowerInvariant())
            {
                case "detected":
                    return dev is Microphone ? "sound" : "movement";
                case "objectfound":
                    return tags.Length > 0 ? tags : "objects";
                case "soundrecognized":
                    return tags.Length > 0 ? tags : "recognized sound";
                case "facerecognized":
                    return tags.Length > 0 ? tags : "known face";
                case "licenseplaterecognized":
                    return tags.Length > 0 ? "plate " + tags : "number plate";
                case "alert":
                    return "alert";
                default:
                    return a.quietevent ?? "";
            }
        }

        private static string SpanText(int minutes)
        {
            // Whole days come first, then whole hours. For example, 1440 gives "1 day", 120 gives
            // "2 hours", and 90 gives "90 min".
            if (minutes % 1440 == 0)
                return minutes / 1440 == 1 ? "1 day" : (minutes / 1440) + " days";
            if (minutes % 60 == 0)
                return minutes / 60 == 1 ? "1 hour" : (minutes / 60) + " hours";
            return minutes + " min";
        }

        private static string ClockOf(int minutes)
        {
            // For example, 545 gives "09:05".
            return (minutes / 60).ToString("00", CultureInfo.InvariantCulture) + ":" + (minutes % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        private static string IntervalText(int minutes)
        {
            // Worded to follow "every", so 60 reads "hour" and 180 reads "3 hours".
            if (minutes % 1440 == 0)
                return minutes / 1440 == 1 ? "day" : (minutes / 1440) + " days";
            if (minutes % 60 == 0)
                return minutes / 60 == 1 ? "hour" : (minutes / 60) + " hours";
            return minutes + " min";
        }

        /// <summary>
        /// Runs every_minutes rules that are due.
        /// </summary>
        public static void TickIntervals()
        {
            try
            {
                long now = DateTime.UtcNow.Ticks;
                // Only active, non-gated rule entries with an interval run here. The list is
                // copied first, so entries can change during the run.
                foreach (var a in Statics.Actions.Where(x => x.everyminutes > 0 && !string.IsNullOrEmpty(x.rule) && x.active && !x.gated).ToList())
                {
                    if (a.expires > 0 && a.expires < now)
                        continue;
                    // The first sighting only records the current time, so a rule runs one
                    // interval after the server first sees it.
                    long last = _lastIntervalRun.GetOrAdd(a.ident, now);
                    if (now - last < a.everyminutes * TimeSpan.TicksPerMinute)
                        continue;
                    _lastIntervalRun[a.ident] = now;
                    // Object ids of 0 mean a scoped entry, which runs without a device. A
                    // device-bound entry whose device is gone is skipped, but its time is still
                    // recorded.
                    if (a.objectid == 0 && a.objecttypeid == 0)
                        AlertProcessor.RunDeviceless(a);
                    else
                    {
                        var dev = Statics.GetControl(a.objecttypeid, a.objectid);
                        if (dev != null)
                            AlertProcessor.AlertTask(new List<objectsActionsEntry> { a }, "", "", "", "", dev, null, null, null, null, false, null, null);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "AssistantRules");
            }
        }

        // -------------------------------------------------------- describe

        private static string WhenText(objectsActionsEntry a, List<objectsScheduleEntry> allRows)
        {
            var parts = new List<string>();
            // A window shows as days plus start–end, and any expiry as local time, for example
            // "daily 08:00–18:00 until Mon 3 Jun 20:00".
            var rows = allRows.Where(s => s.parameter == a.ident).ToList();
            var start = rows.FirstOrDefault(r => r.typeid == 9);
            var end = rows.FirstOrDefault(r => r.typeid == 10);
            if (start != null && end != null)
                parts.Add($"{DaysText(start)} {ClockText(start)}–{ClockText(end)}");
            if (a.expires > 0)
                parts.Add("until " + new DateTime(a.expires, DateTimeKind.Utc).ToLocalTime().ToString("ddd d MMM HH:mm", CultureInfo.InvariantCulture));
            return string.Join(" ", parts);
        }

        private static object Describe(string ident)
        {
            return Describe(ident,
                Statics.Actions.Where(a => a.rule == ident).ToList(),
                Statics.Schedule.Where(s => s.rule == ident).ToList());
        }

        private static object Describe(string ident, List<objectsActionsEntry> acts, List<objectsScheduleEntry> rows)
        {
            // acts must not be empty. Callers pass stored entries of an existing rule, or the
            // preview's list built for at least one device.
            var first = acts[0];
            var main = acts.FirstOrDefault(a => !a.gated) ?? first;
            var gated = acts.FirstOrDefault(a => a.gated) ?? first;
            var ask = main.actionEntries.FirstOrDefault(e => e.type == "TASKAI" && !string.IsNullOrEmpty(e.param2));
            var start = rows.FirstOrDefault(r => r.typeid == 9);
            var end = rows.FirstOrDefault(r => r.typeid == 10);
            var at = rows.FirstOrDefault(r => r.typeid == 29);
            // The rule counts as active only when every entry is.
            bool active = acts.All(a => a.active);

            string state;
            // Spent comes first, because reaching the limit also makes the entries inactive. An
            // inactive rule whose rows are all still active is waiting for its window; otherwise
            // it was paused.
            if (IsSpent(gated))
                state = "spent: it reached its run limit. pause_rule paused=false (resumerule) re-arms it";
            else if (!active)
                state = rows.Count > 0 && rows.All(r => r.active)
                    ? "waiting: outside its time window, it switches on by itself " + NextOpening(start)
                    : "paused";
            else if (at == null)
                state = main.quietminutes > 0
                    ? "active: fires after " + SpanText(main.quietminutes) + " without " + QuietWords(main, Covered(acts).FirstOrDefault()) + ", once per quiet spell"
                    : main.everyminutes > 0
                        ? "active: runs every " + IntervalText(main.everyminutes)
                        : "active";
            else
                state = "active: next " + (string.IsNullOrEmpty(main.quietsince) ? "runs " : "checks ") + NextOpening(at);

            // Times are shown in local time with their UTC offset, and are null when not set.
            string created = first.created <= 0
                ? null
                : new DateTimeOffset(new DateTime(first.created, DateTimeKind.Utc)).ToLocalTime().ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
            string until = first.expires <= 0
                ? null
                : new DateTimeOffset(new DateTime(first.expires, DateTimeKind.Utc)).ToLocalTime().ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
            bool quiet = !string.IsNullOrEmpty(main.quietevent);
            bool yesno = ask != null && ask.param4 == YesNoMarker;

            return new
            {
                ident,
                origin = first.origin,
                instruction = first.instruction,
                created,
                summary = Summary(ident, acts, rows),
                scope = first.scope ?? "",
                devices = Covered(acts).Select(c => new { ot = c.ObjectTypeID, oid = c.ObjectID, name = c.ObjectName }).ToList(),
                what = new
                {
                    @event = quiet ? main.quietevent : main.mode,
                    tags = (quiet ? main.quiettags ?? "" : main.tags).Split(',', StringSplitOptions.RemoveEmptyEntries),
                    tagrule = main.tagrule,
                    gate = ask == null ? null : new
                    {
                        prompt = ask.param2.Split('\n')[0],
                        yesno,
                        on = yesno ? (ask.param5 == "no" ? "no" : "yes") : null,
                        keywords = yesno ? Array.Empty<string>() : ask.param3.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    }
                },
                then = gated.actionEntries.Where(e => e.type != "TASKAI")
                                          .Select(e => new { type = e.type, name = Helper.TaskName(e.type, "en"), param1 = e.param1, param2 = e.param2, param3 = e.param3 })
                                          .ToList(),
                when = new
                {
                    until,
                    expires_ms = first.expires <= 0 ? (long?)null : (first.expires - DateTime.UnixEpoch.Ticks) / TimeSpan.TicksPerMillisecond,
                    at = at == null ? null : new
                    {
                        days = at.daysofweek,
                        time = ClockText(at),
                        date = at.date == DateTime.MinValue ? null : at.date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    },
                    every_minutes = main.everyminutes <= 0 ? (int?)null : main.everyminutes,
                    quiet_minutes = main.quietminutes <= 0 ? (int?)null : main.quietminutes,
                    quiet_since = string.IsNullOrEmpty(main.quietsince) ? null : main.quietsince,
                    window = start == null || end == null ? null : new
                    {
                        days = start.daysofweek,
                        start = ClockText(start),
                        end = ClockText(end),
                        date = start.date == DateTime.MinValue ? null : start.date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    }
                },
                guards = new
                {
                    maxruns = gated.maxruns,
                    per = gated.perwindow ? "window" : "ever",
                    cooldown = main.repeattimeout,
                    airate = first.airate > 0 ? first.airate : DefaultAIRate
                },
                active,
                state,
                spent = IsSpent(gated),
                runs = gated.runcount,
                entries = acts.Select(a => a.ident).ToList(),
                schedule_rows = rows.Count
            };
        }

        // The language the YES/NO sentence is asked in, when the server is not in English
        private static string ReplyLanguage()
        {
            try
            {
                // A non-English server asks for the YES/NO sentence in its language, using the
                // neutral culture's English name: for example "pt-BR" reads as Portuguese. Any
                // failure gives "", meaning no language is named.
                var culture = CultureInfo.GetCultureInfo(Statics.FullLanguageCode(Statics.Conf.Language));
                if (culture.TwoLetterISOLanguageName == "en")
                    return "";
                return " in " + (culture.IsNeutralCulture || culture.Parent.Name.Length == 0 ? culture : culture.Parent).EnglishName;
            }
            catch
            {
                return "";
            }
        }

        private static List<IAgentControl> Covered(List<objectsActionsEntry> acts)
        {
            // A scoped entry covers what its scope covers now, and the system scope covers
            // nothing. Otherwise it covers the distinct devices of the entries that still exist.
            var first = acts.FirstOrDefault();
            if (first == null)
                return new List<IAgentControl>();
            if (AlertProcessor.IsDeviceless(first))
            {
                if (first.scope == "system")
                    return new List<IAgentControl>();
                return Statics.Controls.ToList().Where(c => AlertProcessor.ScopeCovers(first.scope, c)).ToList();
            }
            return acts.Select(a => Statics.GetControl(a.objecttypeid, a.objectid)).Where(c => c != null).Distinct().ToList();
        }

        private static string DevicesText(List<objectsActionsEntry> acts)
        {
            var first = acts.FirstOrDefault();
            // For a scoped rule the count includes only covered devices that can raise its mode,
            // or all covered devices when the mode is "none".
            if (first != null && AlertProcessor.IsDeviceless(first))
            {
                if (first.scope == "system")
                    return ScopeText(first.scope, -1);
                string mode = (acts.FirstOrDefault(a => !a.gated) ?? first).mode;
                var covered = Covered(acts);
                int count = string.IsNullOrEmpty(mode) || mode == "none"
                    ? covered.Count
                    : covered.Count(c => Helper.ConditionCodes(c).Contains(mode));
                return ScopeText(first.scope, count);
            }
            return string.Join(", ", Covered(acts).Select(c => c.ObjectName));
        }

        private static string DaysText(objectsScheduleEntry row)
        {
            // A date wins over weekdays. Every weekday reads "daily", and other sets read as
            // abbreviations such as "Mon/Wed".
            if (row.date != DateTime.MinValue)
                return row.date.ToString("ddd d MMM", CultureInfo.InvariantCulture);
            if (row.daysofweek == "0,1,2,3,4,5,6")
                return "daily";
            return string.Join("/", row.daysofweek.Split(',').Select(d =>
                int.TryParse(d, out int n) && n >= 0 && n < 7 ? CultureInfo.InvariantCulture.DateTimeFormat.AbbreviatedDayNames[n] : d));
        }

        private static string NextOpening(objectsScheduleEntry on)
        {
            if (on == null)
                return "at the window start";
            string time = Statics.FormatTime(on.time);
            if (on.date != DateTime.MinValue)
                return "on " + on.date.ToString("ddd d MMM", CultureInfo.InvariantCulture) + " at " + time;

            // Looks at today and the next seven days, so the same weekday a week later is found
            // too. Today counts only if the time has not passed yet. For example, days "1,3" at
            // 08:00, asked at 09:00 on a Monday, give "on Wed at 08:00".
            var days = new HashSet<int>();
            foreach (string s in on.daysofweek.Split(','))
                if (int.TryParse(s, out int d))
                    days.Add(d);

            DateTime now = DateTime.Now;
            int minute = now.Hour * 60 + now.Minute;
            for (int i = 0; i <= 7; i++)
            {
                DateTime day = now.Date.AddDays(i);
                if (!days.Contains((int)day.DayOfWeek))
                    continue;
                if (i == 0 && on.time <= minute)
                    continue;
                string when = i == 0 ? "today" : i == 1 ? "tomorrow" : "on " + day.ToString("ddd", CultureInfo.InvariantCulture);
                return when + " at " + time;
            }
            return "at " + time;
        }

        private static string Error(string message)
        {
            // The message is serialized, so quotes and newlines in it stay valid JSON.
            return "{\"error\":" + JsonSerializer.Serialize(message) + "}";
        }

        // -------------------------------------------------------- types

        private sealed class Window
        {
            /// <summary>
            /// Start and End are minutes from midnight, 0 to 1439.
            /// </summary>
            public int Start;
            public int End;
            /// <summary>
            /// 0 is a clock time, 1 is sunrise-based and 2 is sunset-based, as TryClock sets them.
            /// The offset is in minutes.
            /// </summary>
            public int StartType;
            public int StartOffset;
            public int EndType;
            public int EndOffset;
            /// <summary>
            /// Equal start and end also counts as overnight, which makes InWindowNow treat the
            /// window as open around the clock on its days.
            /// </summary>
            public bool Overnight => End <= Start;
            /// <summary>
            /// Weekday numbers with Sunday as 0; ParseWhen sorts them and removes repeats.
            /// </summary>
            public List<int> Days = new List<int>();
        }

        private sealed class Parsed
        {
            /// <summary>
            /// True for a gate without keywords; Parse then adds "yes" as its only keyword.
            /// </summary>
            public bool YesNo;
            /// <summary>
            /// UTC ticks, where 0 means no expiry.
            /// </summary>
            public long Expires;
            public Window Window;
            /// <summary>
            /// DateTime.MinValue means no date was given.
            /// </summary>
            public DateTime Date;
            /// <summary>
            /// 0 means no run limit.
            /// </summary>
            public int MaxRuns;
            /// <summary>
            /// 0 means AllowAI uses DefaultAIRate.
            /// </summary>
            public int AIRate;
            public bool PerWindow;
            public bool Preview;
            /// <summary>
            /// Set only by when.at. Its End is Start + 1, and ScheduleRows reads only Start and
            /// Days from it.
            /// </summary>
            public Window At;
            public int EveryMinutes;
            public int QuietMinutes;
            /// <summary>
            /// Quiet when either a rolling span or a since time is set.
            /// </summary>
            public bool Quiet => QuietMinutes > 0 || QuietSince.Length > 0;
            /// <summary>
            /// Any scope, including "system", makes the rule scoped.
            /// </summary>
            public bool Scoped => Scope.Length > 0;
            public bool IsSystem => Scope == "system";
            public string Instruction = "";
            public string Origin = "assistant";
            public List<IAgentControl> Devices = new List<IAgentControl>();
            public string Event = "";
            public List<string> Tags = new List<string>();
            public string GatePrompt = "";
            public List<string> Keywords = new List<string>();
            public List<objectsActionsEntryEntry> Then = new List<objectsActionsEntryEntry>();
            /// <summary>
            /// -1 means no cooldown was given, so DefaultCooldown picks one.
            /// </summary>
            public int Cooldown = -1;
            public string TagRule = "or";
            public string QuietSince = "";
            /// <summary>
            /// The gate answer that acts, "yes" or "no"; stored in param5 only for YES/NO gates.
            /// </summary>
            public string ActOn = "yes";
            /// <summary>
            /// "" when not scoped; otherwise system, all, group:&lt;name&gt; or
            /// location:&lt;name&gt;.
            /// </summary>
            public string Scope = "";
            /// <summary>
            /// Problems refuse the rule in Create, while warnings go back with a saved rule or a
            /// preview.
            /// </summary>
            public List<string> Problems = new List<string>();
            public List<string> Warnings = new List<string>();
        }

        public sealed class RuleRow
        {
            /// <summary>
            /// Taken from Describe's active flag, which is true only when every entry is active.
            /// </summary>
            public bool Live;
            public string Ident = "";
            public string Instruction = "";
            public string Summary = "";
            public string State = "";
            public string Devices = "";
            /// <summary>
            /// DateTime.MinValue when the entry has no creation time; Rows sorts on this.
            /// </summary>
            public DateTime CreatedUtc = DateTime.MinValue;
        }

        private sealed class QuietState
        {
            /// <summary>
            /// UTC ticks when watching of this device began.
            /// </summary>
            public long Since;
            /// <summary>
            /// UTC ticks of the last matching event, set by Seen; 0 until one is seen.
            /// </summary>
            public long LastSeen;
            /// <summary>
            /// UTC ticks of the last rolling firing. It stops a second firing in the same quiet
            /// spell.
            /// </summary>
            public long Fired;
        }
    }
}
