/*
 * Keeps a revisioned list of analytics alert rules in a JSON file, compiles it into an AlertBook
 * that judges events and one-second ticks, and records each fired alert in a capped log that is
 * also written to disk. The shared document, book and log are guarded by the Sync lock, and
 * Current loads both files and starts the timer the first time anything asks for them. Add, Update
 * and Delete copy the stored list, change one item and pass it through Save with the current
 * revision, so they all get the same validation, size limit and file swap. Fired alerts are
 * formatted, logged, pushed to admins and sent to their email or URL actions outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using AlmeLio.Server.WebRTC;
using AlmeLio.Utilities;

namespace AlmeLio.Analytics
{
    internal static class AnalyticsAlerts
    {
        /// <summary>
        /// Largest accepted rules file, 524288 bytes of UTF-8; Save refuses anything bigger before
        /// writing.
        /// </summary>
        private const int MaxBytes = 512 * 1024;
        /// <summary>
        /// The log keeps only the newest 200 entries, both in memory and when it is read back from
        /// disk.
        /// </summary>
        private const int MaxLog = 200;
        /// <summary>
        /// Minimum gap between log writes: OnTimer saves a dirty log at most once every 5 seconds,
        /// while Flush writes it at any time.
        /// </summary>
        private const double LogSaveSeconds = 5;
        private static readonly object Sync = new object();
        /// <summary>
        /// Fired alerts, oldest first; Run appends and trims from the front, and Load reverses the
        /// order so the page gets the newest first.
        /// </summary>
        private static readonly List<JsonObject> _log = new List<JsonObject>();
        /// <summary>
        /// Cached rules document with rev and alerts; null until Current first reads the file.
        /// </summary>
        private static JsonObject _doc;
        /// <summary>
        /// Compiled form of the alerts in _doc; Save and Current replace both together so the rules
        /// that fire match the stored list.
        /// </summary>
        private static AlertBook _book;
        private static Timer _timer;
        /// <summary>
        /// Set to 1 while an OnTimer call runs, so a tick that starts before the previous one ends
        /// is dropped.
        /// </summary>
        private static int _ticking;
        private static bool _logDirty;
        /// <summary>
        /// MinValue makes the first tick after the log turns dirty save it at once.
        /// </summary>
        private static DateTime _logSaved = DateTime.MinValue;

        public static string FilePath { get { return System.IO.Path.Combine(Statics.AppDataPath, "XML", "analytics-alerts.json"); } }
        public static string LogPath { get { return System.IO.Path.Combine(Statics.AppDataPath, "XML", "analytics-alerts-log.json"); } }

        /// <summary>Loads the alert rules and the log at startup and starts the 1 second clock even when the page is
        /// never opened, so alerts can fire from the very first event.</summary>
        public static void Start()
        {
            // Current does the loading and starts the timer; its result is not needed here.
            lock (Sync) Current();
        }

        public static string Load()
        {
            lock (Sync)
            {
                // Works on a deep copy so adding the log key never changes the cached document.
                JsonObject doc = (JsonObject)((JsonNode)Current()).DeepClone();
                JsonArray log = new JsonArray();
                // Walks backwards so the output lists the newest alert first.
                for (int i = _log.Count - 1; i >= 0; i--) log.Add(((JsonNode)_log[i]).DeepClone());
                ((JsonNode)doc)["log"] = log;
                return ((JsonNode)doc).ToJsonString();
            }
        }

        /// <summary>Replaces every rule with what the page sent. Rejected when the revision is stale so two open
        /// pages cannot overwrite each other.</summary>
        public static string Save(JsonNode incoming)
        {
            lock (Sync)
            {
                JsonObject cur = Current();
                // Stored revision the page must echo back; a document without one counts as 0.
                int rev = CounterBook.Number(((JsonNode)cur)["rev"], 0);
                JsonObject inc = incoming as JsonObject;
                if (inc == null || !(((JsonNode)inc)["alerts"] is JsonArray)) return "{\"error\":\"invalid\"}";
                // A missing rev, or one that differs, for example 2 while the file is at 3, is a
                // conflict; the reply carries the current rules and revision so the page can
                // reload them.
                if (((JsonNode)inc)["rev"] == null || CounterBook.Number(((JsonNode)inc)["rev"], -1) != rev)
                {
                    JsonObject cj = (JsonObject)(JsonNode)cur.DeepClone();
                    cj["error"] = "conflict"; return cj.ToJsonString();
                }
                // The rules returned by Clean, not the raw input, are what gets stored and
                // compiled.
                JsonArray clean = AlertBook.Clean(((JsonNode)inc)["alerts"]);
                // A matching rev 3 is saved as rev 4, which turns every other page still holding 3
                // into a conflict.
                JsonObject data = new JsonObject() { ["rev"] = rev + 1, ["alerts"] = clean };
                string json = data.ToJsonString();
                // The size is checked on the exact text that would be written.
                if (Encoding.UTF8.GetByteCount(json) > MaxBytes) return "{\"error\":\"toolarge\"}";
                // Memory changes only after the file is written, so a failed write leaves the old
                // rules running.
                if (!Write(FilePath, json)) return "{\"error\":\"notsaved\"}";
                _doc = data;
                // The previous book is passed to the rebuild along with the new rules.
                _book = AlertBook.Build(clean, _book);
                return json;
            }
        }

        /// <summary>Adds a single alert. Returns the saved rule including its id, or an error.</summary>
        public static string Add(JsonNode alert)
        {
            // Validation runs before the lock is taken; only the merge into the stored list and
            // the save are locked.
            JsonObject obj = alert as JsonObject; if (obj == null) return "{\"error\":\"invalid\"}";
            JsonObject o = (JsonObject)(JsonNode)obj.DeepClone();
            // The server always sets the id, replacing any that was sent: the first 16 hex digits
            // of a new GUID.
            o["id"] = Guid.NewGuid().ToString("N").Substring(0, 16);
            JsonNode n = o;
            JsonArray probe = AlertBook.Clean(new JsonArray(n));
            // Clean leaves out entries it rejects, so anything other than exactly one result means
            // the rule was invalid.
            if (probe.Count != 1) return "{\"error\":\"invalid\"}";
            string type = CounterBook.Text(probe[0]["type"], 16);
            // Only counter-based rules are checked against the known counters, with the flag set
            // for speed rules.
            if (type == "occupancy" || type == "speed")
            {
                if (!AnalyticsCounters.Known(CounterBook.Text(probe[0]["counter"], 64), type == "speed"))
                    return "{\"error\":\"unknown counter\"}";
            }
            lock (Sync)
            {
                JsonObject cur = Current(); int rev = CounterBook.Number(((JsonNode)cur)["rev"], 0);
                JsonArray all = (JsonArray)(JsonNode)((JsonNode)cur)["alerts"].DeepClone();
                // At most 100 rules; the count is checked before the new one is added.
                if (all.Count >= 100) return "{\"error\":\"toomany\"}";
                all.Add(((JsonNode)probe[0]).DeepClone());
                // Save runs with the revision just read under the same lock, so it cannot
                // conflict, and taking Sync again inside Save is allowed because C# locks are
                // re-entrant.
                string json = Save(new JsonObject() { ["rev"] = rev, ["alerts"] = all });
                // Save reports failure as JSON with an error key; that reply is passed on
                // unchanged.
                JsonNode r = JsonNode.Parse(json); if (r?["error"] != null) return r.ToJsonString();
                return ((JsonNode)new JsonObject()
                {
                    // The reply carries the new revision so the page can keep editing without
                    // reloading.
                    ["rev"] = CounterBook.Number(r?["rev"], 0),
                    ["alert"] = ((JsonNode)probe[0]).DeepClone()
                }).ToJsonString();
            }
        }

        /// <summary>Changes one item of the saved list only: the named alert keeps everything, only the keys that
        /// were sent are replaced.</summary>
        public static string Update(JsonNode change)
        {
            JsonObject obj = change as JsonObject; if (obj == null) return "{\"error\":\"invalid\"}";
            // An empty or missing id matches nothing and ends as unknown alert.
            string id = CounterBook.Text(((JsonNode)obj)["id"], 64);
            JsonObject found = null;
            lock (Sync)
            {
                // The stored rule is copied under the lock, then merged and validated outside it.
                foreach (JsonNode it in (JsonArray)(JsonNode)Current()["alerts"])
                {
                    if (id == "") continue;
                    JsonObject o = it as JsonObject;
                    if (o != null && CounterBook.Text(((JsonNode)o)["id"], 64) == id) found = (JsonObject)(JsonNode)((JsonNode)o).DeepClone();
                }
            }
            if (found == null) return "{\"error\":\"unknown alert\"}";
            // Every sent key except id overwrites the copy; a key sent as null is set to null and
            // left for Clean to judge.
            foreach (KeyValuePair<string, JsonNode> kv in obj)
            {
                if (kv.Key == "id") continue;
                ((JsonNode)found)[kv.Key] = kv.Value?.DeepClone();
            }
            JsonNode n = found;
            JsonArray clean = AlertBook.Clean(new JsonArray(n));
            if (clean.Count != 1) return "{\"error\":\"invalid\"}";
            string type = CounterBook.Text(((JsonNode)clean)[0]["type"], 16);
            if (type == "occupancy" || type == "speed")
            {
                if (!AnalyticsCounters.Known(CounterBook.Text(((JsonNode)clean)[0]["counter"], 64), type == "speed"))
                    return "{\"error\":\"unknown counter\"}";
            }
            // The list may have changed between the two locks, so the id is looked up again and
            // the current revision used; a rule deleted in the meantime gives unknown alert.
            lock (Sync)
            {
                JsonObject cur = Current(); int rev = CounterBook.Number(((JsonNode)cur)["rev"], 0);
                JsonArray all = (JsonArray)(JsonNode)((JsonNode)cur)["alerts"].DeepClone();
                int at = -1;
                // Stops at the first rule with a matching id.
                for (int i = 0; i < all.Count && at < 0; i++)
                {
                    if (CounterBook.Text(((JsonNode)all)[i]?["id"], 64) == id) at = i;
                }
                if (at < 0) return "{\"error\":\"unknown alert\"}";
                ((JsonNode)all)[at] = ((JsonNode)clean)[0].DeepClone();
                string json = Save(new JsonObject() { ["rev"] = rev, ["alerts"] = all });
                JsonNode r = JsonNode.Parse(json); if (r?["error"] != null) return r.ToJsonString();
                return ((JsonNode)new JsonObject()
                {
                    ["rev"] = CounterBook.Number(r?["rev"], 0),
                    ["alert"] = ((JsonNode)clean)[0].DeepClone()
                }).ToJsonString();
            }
        }

        public static string Delete(string id)
        {
            lock (Sync)
            {
                JsonObject cur = Current(); int rev = CounterBook.Number(((JsonNode)cur)["rev"], 0);
                JsonArray all = (JsonArray)(JsonNode)((JsonNode)cur)["alerts"].DeepClone();
                int at = -1;
                for (int i = 0; i < all.Count && at < 0; i++)
                {
                    if (CounterBook.Text(((JsonNode)all)[i]?["id"], 64) == id) at = i;
                }
                // An empty id is refused even if a stored rule happens to match it.
                if (at < 0 || string.IsNullOrEmpty(id)) return "{\"error\":\"unknown alert\"}";
                all.RemoveAt(at);
                string json = Save(new JsonObject() { ["rev"] = rev, ["alerts"] = all });
                JsonNode r = JsonNode.Parse(json); if (r?["error"] != null) return r.ToJsonString();
                // The reply names the removed id and the new revision.
                JsonNode done = new JsonObject();
                done["rev"] = CounterBook.Number(r?["rev"], 0);
                done["id"] = id; done["deleted"] = true;
                return done.ToJsonString();
            }
        }

        /// <summary>Called for every recognised event (crossing, zone, object removed): line and zone rules
        /// react immediately and the occupancy timer and time in zone are these changes too.</summary>
        public static void OnEvent(AnalyticsEvent e)
        {
            if (e == null) return;
            List<AlertBook.Due> due = null;
            lock (Sync)
            {
                // Nothing is allocated or evaluated while no rules exist.
                if (_book == null || _book.Rules.Count == 0) return;
                due = new List<AlertBook.Due>();
                // Saved speed limits are stored in km/h; the enforcement counter is kph or mph on request.
                _book.SpeedFactor = AnalyticsCounters.Mph ? 2.2369363 : 3.6;
                // Rules that fire are only collected under the lock and run after it is released,
                // so delivery does not hold up other events.
                _book.OnEvent(e, DateTime.UtcNow, due);
            }
            if (due.Count > 0) Run(due, false);
        }

        /// <summary>Runs one rule now and returns what the log will show, so the page can check a new rule
        /// without waiting for the hysteresis and cooldown of a real alert.</summary>
        public static string Test(string id)
        {
            AlertBook.Due d;
            lock (Sync)
            {
                Current();
                // Current ensures _book exists before the rule is looked up.
                AlertBook.Rule r = _book.Rules.Find(p => p.Id == id);
                if (r == null) return "{\"error\":\"unknown alert\"}";
                // The reported value is the rule's own threshold and the direction is inward
                // unless the rule says out; Named adds the names used in the message.
                d = _book.Named(new AlertBook.Due() { Rule = r, Value = r.Value, Inward = r.Direction != "out" }, r);
            }
            // The test flag adds the translated test marker to the text; every action of the rule
            // still runs.
            Run(new List<AlertBook.Due>() { d }, true);
            return "{\"sent\":true}";
        }

        /// <summary>Runs the rule exactly as the page sent it, without storing anything, so exact thresholds,
        /// custom text and enforcement can be checked once before the alert is saved.</summary>
        public static string TestRule(JsonNode alert)
        {
            JsonArray clean = AlertBook.Clean(alert is JsonObject ? new JsonArray(alert.DeepClone()) : null);
            // An empty array here means Clean rejected the rule.
            if (clean.Count == 0) return "{\"error\":\"invalid\"}";
            // A separate book is built, so the unsaved rule never joins the live rules.
            AlertBook.Rule r = AlertBook.Build(clean, null).Rules[0];
            AlertBook.Due d;
            lock (Sync)
            {
                Current();
                d = _book.Named(new AlertBook.Due() { Rule = r, Value = r.Value, Inward = r.Direction != "out" }, r);
            }
            Run(new List<AlertBook.Due>() { d }, true);
            return "{\"sent\":true}";
        }

        /// <summary>Writes the unsaved log out, called when the application stops.</summary>
        public static void Flush()
        {
            // Skips the write when nothing has changed since the last save.
            lock (Sync) { if (_logDirty) SaveLog(); }
        }

        private static void OnTimer(object _)
        {
            // System.Threading.Timer callbacks can overlap, so the exchange lets one tick run at a
            // time and drops the others.
            if (Interlocked.Exchange(ref _ticking, 1) == 1) return;
            try
            {
                // Counter totals are read before the lock is taken.
                Dictionary<string, (int Count, string Name)> counts = AnalyticsCounters.Counts();
                List<AlertBook.Due> due;
                lock (Sync)
                {
                    if (_book == null) return;
                    // Tick looks counts up by counter id and gets null for ids that are not
                    // present.
                    due = _book.Rules.Count == 0 ? null : _book.Tick(DateTime.UtcNow, id => counts.TryGetValue(id, out var c) ? (int?)c.Count : null);
                    if (_logDirty && (DateTime.UtcNow - _logSaved).TotalSeconds >= LogSaveSeconds) SaveLog();
                }
                // Delivery happens outside the lock; the finally clears the flag even after an
                // error or the early return.
                if (due != null && due.Count > 0) Run(due, false);
            }
            catch (Exception ex) { Logger.LogException(ex, "Analytics alerts"); }
            finally { Interlocked.Exchange(ref _ticking, 0); }
        }

        private static void Run(List<AlertBook.Due> due, bool test)
        {
            // The language is read once per batch; tr translates a key and falls back to the
            // English text.
            string lc = Statics.Conf.Language;
            var names = AnalyticsCounters.Counts();
            foreach (AlertBook.Due d in due)
            {
                // Each alert has its own try, so one that fails does not stop the others.
                try
                {
                    string where = Where(d, names, tr), what = What(d, tr);
                    string text = d.Rule.Name + ": " + (where == "" ? "" : where + " - ") + what + (test ? " (" + tr("analyticsalert.test", "test") + ")" : "");
                    JsonObject item = new JsonObject()
                    {
                        ["time"] = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeMilliseconds(), ["id"] = d.Rule.Id,
                        ["name"] = d.Rule.Name, ["text"] = text
                    };
                    lock (Sync)
                    {
                        _log.Add(item);
                        // Drops the oldest entries so at most MaxLog remain.
                        if (_log.Count > MaxLog) _log.RemoveRange(0, _log.Count - MaxLog);
                        _logDirty = true;
                    }
                    Logger.LogMessage("Analytics alert: " + text, null, "Run");
                    // The payload tells the page whether the rule has a notify action.
                    RTCServer.SendToAdmins("analyticsalert", text, JsonSerializer.Serialize(new { id = d.Rule.Id, notify = d.Rule.Actions.Exists(a => a.Type == "notify") }));
                    foreach (AlertBook.Action a in d.Rule.Actions)
                    {
                        if (a.Type == "email")
                        {
                            string subject = tr("analyticsalert.subject", "Analytics alert") + ": " + d.Rule.Name;
                            // Recipients turns the target into a semicolon-separated list; empty
                            // pieces are skipped and each address is trimmed.
                            foreach (string address in AnalyticsReportMail.Recipients(a.Target).Split(';', StringSplitOptions.RemoveEmptyEntries))
                                Mail(address.Trim(), subject, text);
                        }
                        else if (a.Type == "url") AnalyticsCounters.Call(Url(a.Target, d, where, text));
                    }
                }
                catch (Exception ex) { Logger.LogException(ex, "Analytics alert"); }
            }

            string tr(string key, string english) { return LocRm.GetString(key, lc, english); }
        }

        private static async Task Mail(string address, string subject, string text)
        {
            try
            {
                // An empty address is skipped, the text is HTML-encoded for the mail body, and a
                // false result is logged.
                if (address != "" && !await WsWrapper.SendMessageAsync(address, subject, WebUtility.HtmlEncode(text)).ConfigureAwait(false))
                    Logger.LogMessage("Analytics alert: could not be emailed to " + address, null, "Mail");
            }
            catch (Exception ex) { Logger.LogException(ex, "Analytics alert could not be emailed"); }
        }

        private static string Where(AlertBook.Due d, Dictionary<string, (int Count, string Name)> names, Func<string, string, string> tr)
        {
            AlertBook.Rule r = d.Rule;
            // Counter rules are shown by the counter's display name, or by nothing when the
            // counter is not in the list.
            if (r.Type == "occupancy" || r.Type == "speed")
            {
                return names.TryGetValue(r.Counter, out var c) ? c.Name : "";
            }
            bool line = r.Type == "line" || r.Type == "tailgating";
            string zone = d.SourceName;
            // Without a source name, line and tailgating rules show Line followed by the number
            // when it is above 0, a source such as z3 shows Zone 3, and anything else shows
            // nothing.
            if (string.IsNullOrEmpty(zone)) zone = line ? tr("analyticsalert.line", "Line") + (d.Number > 0 ? " " + d.Number.ToString(System.Globalization.CultureInfo.InvariantCulture) : "") : r.Source.Length > 1 && r.Source[0] == 'z' ? tr("analyticsalert.zone", "Zone") + " " + r.Source.Substring(1) : "";
            // The camera name comes first when present, for example Lobby - Zone 3.
            return string.IsNullOrEmpty(d.CameraName) ? zone : (zone == "" ? d.CameraName : d.CameraName + " - " + zone);
        }

        private static string What(AlertBook.Due d, Func<string, string, string> tr)
        {
            CultureInfo ic = CultureInfo.InvariantCulture;
            // The label is appended in parentheses when set.
            string perm = string.IsNullOrEmpty(d.Label) ? "" : " (" + d.Label + ")";
            switch (d.Rule.Type)
            {
                case "zonecount": return tr("analyticsalert.inzone", "In zone") + " " + d.Value.ToString("0", ic);
                case "queue": return tr("analyticsalert.queue", "Queue length") + " " + d.Value.ToString("0", ic);
                case "dwell": return tr("analyticsalert.dwell", "Time in zone") + " " + d.Value.ToString("0", ic) + "s" + perm;
                case "line": return tr("analyticsalert.crossed", "Line crossed") + " - " + (d.Inward ? tr("json.inward", "Inward") : tr("analyticsalert.outward", "Outward")) + perm;
                case "tailgating": return tr("analyticsalert.tailgating", "Following closely") + perm;
                case "occupancy": return tr("analyticsalert.occupancy", "Occupancy") + " " + d.Value.ToString("0", ic);
                // Speed keeps one decimal in the user's culture; the counts are rounded to whole
                // numbers in the invariant culture.
                case "speed": return tr("analyticsalert.speed", "Speed") + " " + d.Value.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + (AnalyticsCounters.Mph ? " mph" : " km/h") + perm;
            }
            return "";
        }

        // Every substituted value is escaped before it reaches the URL, so a name or text containing '&', '?' or a
        // space cannot break the link or be read as part of the path.
        internal static string Url(string url, AlertBook.Due d, string where, string text)
        {
            // Placeholders match in any letter case; {value} is the number in invariant culture
            // with at most one decimal, 12.34 giving 12.3 and 5 giving 5.
            return (url ?? "").Replace("{name}", Uri.EscapeDataString(d.Rule.Name ?? ""), StringComparison.OrdinalIgnoreCase).Replace("{value}", d.Value.ToString("0.#", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
                .Replace("{source}", Uri.EscapeDataString(where ?? ""), StringComparison.OrdinalIgnoreCase).Replace("{text}", Uri.EscapeDataString(text ?? ""), StringComparison.OrdinalIgnoreCase);
        }

        private static void SaveLog()
        {
            // The time is set before writing, so after a failed write the timer waits the same 5
            // seconds before trying again.
            _logSaved = DateTime.UtcNow;
            JsonArray arr = new JsonArray(); foreach (JsonObject o in _log) arr.Add(((JsonNode)o).DeepClone());
            string path = LogPath;
            JsonNode data = new JsonObject();
            data["log"] = arr;
            // The log stays dirty when the write fails.
            if (Write(path, data.ToJsonString())) _logDirty = false;
        }

        private static bool Write(string path, string json)
        {
            try
            {
                // Creates the XML folder on the first save.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                string tmp = path + ".tmp";
                // UTF-8 without a byte order mark.
                System.IO.File.WriteAllText(tmp, json, new UTF8Encoding(false));
                System.IO.File.Move(tmp, path, true); // same directory, so the swap is atomic
                return true;
            }
            catch (Exception ex) { Logger.LogException(ex, "Analytics alerts could not be saved"); return false; }
        }

        private static JsonNode Read(string path, string what)
        {
            // A missing or unparsable file returns null, and Current carries on with nothing read
            // from it.
            try { if (System.IO.File.Exists(path)) return JsonNode.Parse(System.IO.File.ReadAllText(path)); }
            catch (Exception ex) { Logger.LogException(ex, what + " could not be read"); }
            return null;
        }

        // Read at the first Load or Start, so the engine starts when the application does rather than when the
        // page is first opened.
        private static JsonObject Current()
        {
            // Must be called while Sync is held; after the first call it returns the cache.
            if (_doc != null) return _doc;
            JsonObject stored = Read(FilePath, "Analytics alerts") as JsonObject;
            JsonArray alerts = AlertBook.Clean(stored?["alerts"]);
            // A negative stored revision is raised to 0.
            _doc = new JsonObject() { ["rev"] = Math.Max(0, CounterBook.Number(stored?["rev"], 0)), ["alerts"] = alerts };
            _book = AlertBook.Build(alerts, null);
            JsonObject l = Read(LogPath, "Analytics alert log") as JsonObject;
            if (l != null && l["log"] is JsonArray a)
            {
                foreach (JsonNode n in a)
                {
                    // Anything that is not an object is skipped, and nothing more is added once
                    // 200 entries are kept.
                    if (!(n is JsonObject o) || _log.Count >= MaxLog) continue;
                    // Each field is rebuilt with length limits; a missing or non-integer time
                    // becomes 0.
                    _log.Add(new JsonObject() { ["time"] = o["time"] is JsonValue v && v.TryGetValue(out long t) ? t : 0, ["id"] = CounterBook.Text(o["id"], 64), ["name"] = CounterBook.Text(o["name"], 100), ["text"] = CounterBook.Text(o["text"], 1000) });
                }
            }
            // Created once; it first fires after one second and then every second.
            if (_timer == null) _timer = new Timer(OnTimer, null, 1000, 1000);
            return _doc;
        }
    }
}
