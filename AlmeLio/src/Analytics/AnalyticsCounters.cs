/*
 * Keeps line-crossing counters and speed traps, with their definitions and live counts stored as
 * JSON files under the app data folder. Every edit goes through Save under one lock. Save checks a
 * revision number, cleans the lists through CounterBook and SpeedBook, writes the file, and then
 * rebuilds the in-memory books. Current loads the definitions and saved counts on first use and
 * starts a one-second timer. OnTimer advances the counter book, calls the URLs its rules produce,
 * writes dirty counts at most every five seconds and reports changed counts to the registered
 * recorder. Crossing events feed both books, and speed results are cached per object for display.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using AlmeLio.LocalServer;
using AlmeLio.Utilities;

namespace AlmeLio.Analytics
{
    // Runs the analytics counters. The definitions stay in
    // XML/analytics-counters.json; the live counts stay in XML/analytics-counters-state.json.
    internal static class AnalyticsCounters
    {
        /// <summary>
        /// Upper limit on the UTF-8 size of the serialized definitions, 524288 bytes; Save refuses
        /// anything larger with "toolarge" before writing.
        /// </summary>
        private const int MaxBytes = 512 * 1024;
        /// <summary>
        /// Minimum spacing between count-file writes made by the timer; Flush does not wait for it.
        /// </summary>
        private const double StateSaveSeconds = 5;

        /// <summary>
        /// Every member that reads or changes the document, the books, the state flags or _recorded
        /// takes this lock; _lastSpeed and _mph are read without it.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Null until Current loads it; after that it is replaced only after Save has written the
        /// file successfully.
        /// </summary>
        private static JsonObject _doc;
        private static CounterBook _book;
        private static SpeedBook _speeds;
        private static Timer _timer;
        /// <summary>
        /// Set to 1 while OnTimer runs, so a tick that starts during a slow one returns at once.
        /// </summary>
        private static int _ticking;
        /// <summary>
        /// Cleared only when a state write succeeds, so a failed write is retried on a later tick.
        /// </summary>
        private static bool _stateDirty;
        /// <summary>
        /// MinValue lets the first dirty tick save without waiting.
        /// </summary>
        private static DateTime _stateSaved = DateTime.MinValue;
        /// <summary>
        /// The last count reported to the recorder per counter id, so OnTimer reports only changes.
        /// </summary>
        private static readonly Dictionary<string, int> _recorded = new Dictionary<string, int>();
        private static Action<AnalyticsEvent> _record;

        // A measurement is valid for a while. Afterwards no number is shown.
        private const double LastSpeedSeconds = 300;
        /// <summary>
        /// Speeds are stored in metres per second, as SpeedText's 3.6 and 2.2369363 conversions
        /// show, together with the UTC time they were cached.
        /// </summary>
        private static readonly ConcurrentDictionary<long, (double Speed, DateTime At)> _lastSpeed = new ConcurrentDictionary<long, (double Speed, DateTime At)>();

        /// <summary>
        /// Created on the first Call and shared by all calls; the 10-second timeout bounds how long
        /// one call can wait.
        /// </summary>
        private static readonly Lazy<System.Net.Http.HttpClient> Http = new Lazy<System.Net.Http.HttpClient>(() =>
            new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) });

        /// <summary>
        /// Both paths are recomputed on every access from Statics.AppDataPath.
        /// </summary>
        public static string FilePath { get { return Path.Combine(Statics.AppDataPath, "XML", "analytics-counters.json"); } }
        public static string StatePath { get { return Path.Combine(Statics.AppDataPath, "XML", "analytics-counters-state.json"); } }

        // Loads the definitions and starts the timer once; a given recorder replaces the current one.
        public static void Start(Action<AnalyticsEvent> record = null)
        {
            lock (Sync)
            {
                // A null argument keeps the existing recorder instead of clearing it.
                if (record != null) _record = record;
                Current();
            }
        }

        public static string Load()
        {
            // The returned document includes "rev", which a client must send back unchanged to
            // Save.
            lock (Sync) return Current().ToJsonString();
        }

        // If the stored document changed since the sender loaded it, the edit is
        // refused instead of overwriting the other change.
        public static string Save(JsonNode incoming)
        {
            lock (Sync)
            {
                JsonObject previous = Current();
                // A missing or unreadable stored rev counts as 0.
                int current = CounterBook.Number(previous["rev"], 0);
                JsonObject doc = incoming as JsonObject;
                // A body that is not an object, or has no counters array, is refused before the
                // revision is checked.
                if (doc == null || !(doc["counters"] is JsonArray))
                    return "{\"error\":\"invalid\"}";
                // The default of -1 never matches a stored rev, which Current keeps non-negative.
                // Example: stored rev 4 and sent rev 3 gives a conflict reply holding the stored
                // document.
                if (doc["rev"] == null || CounterBook.Number(doc["rev"], -1) != current)
                {
                    // Cloned so adding the error key does not alter the cached document.
                    JsonNode changed = previous.DeepClone();
                    changed["error"] = "conflict";
                    return changed.ToJsonString();
                }

                // Counters and speed traps are saved in the same document. A request
                // without a trap list keeps the stored traps.
                JsonArray counters = CounterBook.Clean(doc["counters"]);
                JsonArray traps = doc["traps"] is JsonArray
                    ? SpeedBook.Clean(doc["traps"])
                    : (JsonArray)(previous["traps"]?.DeepClone() ?? new JsonArray());

                // A request without this key keeps the unit it already had.
                string unit = doc["speedunit"] != null ? Unit(doc["speedunit"]) : Unit(previous["speedunit"]);
                // Only these four keys are stored; any other key in the request is dropped. The
                // rev always advances by one, for example from 4 to 5.
                JsonObject stored = new JsonObject
                {
                    ["rev"] = current + 1,
                    ["counters"] = counters,
                    ["traps"] = traps,
                    ["speedunit"] = unit
                };
                string json = stored.ToJsonString();
                if (Encoding.UTF8.GetByteCount(json) > MaxBytes) return "{\"error\":\"toolarge\"}";
                // On a failed write the cached document and books stay as they were, so the rev
                // does not advance.
                if (!Write(FilePath, json)) return "{\"error\":\"notsaved\"}";
                _doc = stored;
                // Each book is rebuilt from the cleaned list, with the previous book passed to
                // Build.
                _book = CounterBook.Build(counters, _book);
                _speeds = SpeedBook.Build(traps, _speeds);
                _mph = unit == "mph";
                // Marked dirty so a later tick writes counts that match the new definitions.
                _stateDirty = true;
                return json;
            }
        }

        // One counter is added to the stored list with a new id.
        public static string Add(JsonNode counter)
        {
            // Save is called below while this lock is held; C# locks are re-entrant, so the nested
            // lock does not block.
            lock (Sync)
            {
                JsonObject cur = Current();
                JsonObject doc = counter as JsonObject;
                if (doc == null) return "{\"error\":\"invalid\"}";
                JsonNode copy = doc.DeepClone();
                // Any id sent by the client is replaced by the first 16 hex digits of a new GUID.
                copy["id"] = Guid.NewGuid().ToString("N").Substring(0, 16);
                // Cleaning a one-item array and getting one item back means the counter passed.
                JsonArray one = CounterBook.Clean(new JsonArray(copy));
                if (one.Count != 1) return "{\"error\":\"invalid\"}";

                // CounterBook.Clean() drops invalid crossing lines silently; a counter
                // that lost any of its lines is refused instead of being saved without them.
                int received = (doc["lines"] as JsonArray)?.Count ?? 0;
                // A counter sent without lines is refused too. Example: 3 lines sent, 2 left after
                // cleaning gives "invalid lines".
                if (received == 0 || received != (one[0]["lines"] as JsonArray)?.Count)
                    return "{\"error\":\"invalid lines\"}";

                // Changes are made on a copy, so the cached document is untouched if Save refuses.
                JsonArray counters = (JsonArray)cur["counters"].DeepClone();
                // At most 50 counters; adding the 51st is refused.
                if (counters.Count >= 50)
                    return "{\"error\":\"toomany\"}";
                counters.Add(one[0].DeepClone());
                // The rev read moments ago under the same lock makes Save's revision check pass.
                // Leaving out traps and speedunit keeps the stored ones.
                string saved = Save(new JsonObject
                {
                    ["rev"] = CounterBook.Number(cur["rev"], 0),
                    ["counters"] = counters
                });

                // Save always returns a JSON object; an "error" key there is passed on unchanged.
                JsonNode outcome = JsonNode.Parse(saved);
                if (outcome?["error"] != null) return outcome.ToJsonString();
                // The reply gives the new rev and the counter as cleaned here, including its
                // generated id.
                JsonNode added = new JsonObject
                {
                    ["rev"] = CounterBook.Number(outcome?["rev"], 0),
                    ["counter"] = one[0].DeepClone()
                };
                return added.ToJsonString();
            }
        }

        // A speed trap is added like a counter, with a new id.
        public static string AddTrap(JsonNode trap)
        {
            lock (Sync)
            {
                JsonObject cur = Current();
                JsonObject doc = trap as JsonObject;
                if (doc == null) return "{\"error\":\"invalid\"}";
                JsonNode copy = doc.DeepClone();
                copy["id"] = Guid.NewGuid().ToString("N").Substring(0, 16);
                JsonArray one = SpeedBook.Clean(new JsonArray(copy));
                if (one.Count != 1) return "{\"error\":\"invalid\"}";

                // A document without a trap list is treated as having none.
                JsonArray traps = (JsonArray)(cur["traps"]?.DeepClone() ?? new JsonArray());
                // Traps have their own limit of 50, separate from counters.
                if (traps.Count >= 50)
                    return "{\"error\":\"toomany\"}";
                traps.Add(one[0].DeepClone());
                // Counters are copied unchanged, so only the trap list differs from the stored
                // document.
                string saved = Save(new JsonObject
                {
                    ["rev"] = CounterBook.Number(cur["rev"], 0),
                    ["counters"] = cur["counters"].DeepClone(),
                    ["traps"] = traps
                });
                JsonNode outcome = JsonNode.Parse(saved);
                if (outcome?["error"] != null) return outcome.ToJsonString();
                return new JsonObject
                {
                    ["rev"] = CounterBook.Number(outcome?["rev"], 0),
                    ["trap"] = one[0].DeepClone()
                }.ToJsonString();
            }
        }

        // One counter or speed trap is changed by its id.
        public static string Update(JsonNode change)
        {
            lock (Sync)
            {
                JsonObject cur = Current();
                JsonObject changed = change as JsonObject;
                if (changed == null) return "{\"error\":\"invalid\"}";
                // An empty id makes the loop below stop at once, so the reply is "unknown
                // counter".
                string id = CounterBook.Text(changed["id"], 64);
                JsonArray counters = (JsonArray)cur["counters"].DeepClone();
                JsonArray traps = (JsonArray)(cur["traps"]?.DeepClone() ?? new JsonArray());

                // Counters and speed traps share one id space.
                foreach (var pair in new[] { (Items: counters, Speed: false), (Items: traps, Speed: true) })
                {
                    JsonArray items = pair.Items;
                    for (int i = 0; i < items.Count && id != ""; i++)
                    {
                        // Entries that are not objects are skipped.
                        if (!(items[i] is JsonObject d) || CounterBook.Text(d["id"], 64) != id) continue;

                        // Every key in the change replaces the stored one; a key left out
                        // keeps its stored value.
                        JsonObject merged = (JsonObject)d.DeepClone();
                        foreach (var pairText in changed)
                            if (pairText.Key != "id") merged[pairText.Key] = pairText.Value?.DeepClone();

                        // The merged item is cleaned with the cleaner that belongs to its own
                        // list.
                        JsonArray one = pair.Speed
                            ? SpeedBook.Clean(new JsonArray(merged))
                            : CounterBook.Clean(new JsonArray(merged));
                        if (one.Count != 1) return "{\"error\":\"invalid\"}";

                        // A changed line list is refused if cleaning dropped any of its lines.
                        if (!pair.Speed && changed["lines"] != null)
                        {
                            int received = (one[0]["lines"] as JsonArray)?.Count ?? 0;
                            if (received == 0 || received != (changed["lines"] as JsonArray)?.Count)
                                return "{\"error\":\"invalid lines\"}";
                        }

                        // Replaced at the same index, so the list order is kept.
                        items[i] = one[0].DeepClone();
                        // Both lists are passed and speedunit is left out, so the stored unit
                        // stays.
                        string saved = Save(new JsonObject
                        {
                            ["rev"] = CounterBook.Number(cur["rev"], 0),
                            ["counters"] = counters,
                            ["traps"] = traps
                        });
                        JsonNode outcome = JsonNode.Parse(saved);
                        if (outcome?["error"] != null) return outcome.ToJsonString();
                        JsonObject reply = new JsonObject { ["rev"] = CounterBook.Number(outcome?["rev"], 0) };
                        reply[pair.Speed ? "trap" : "counter"] = one[0].DeepClone();
                        return reply.ToJsonString();
                    }
                }
                // Reached when the id is empty or is found in neither list.
                return "{\"error\":\"unknown counter\"}";
            }
        }

        // One counter or speed trap is removed by its id; the other stays unchanged.
        public static string Delete(string id)
        {
            lock (Sync)
            {
                JsonObject cur = Current();
                JsonArray counters = (JsonArray)cur["counters"].DeepClone();
                JsonArray traps = (JsonArray)(cur["traps"]?.DeepClone() ?? new JsonArray());
                // Stays null until something is removed. Once set, both loops stop, so only the
                // first match across both lists is removed.
                string kind = null;
                foreach (var pair in new[] { (Items: counters, Name: "counter"), (Items: traps, Name: "speed") })
                {
                    for (int i = 0; i < pair.Items.Count && kind == null; i++)
                    {
                        if (CounterBook.Text(pair.Items[i]?["id"], 64) != id) continue;
                        pair.Items.RemoveAt(i);
                        kind = pair.Name;
                    }
                }
                // Checked after the search, so an empty or null id is refused even if an entry
                // matched it; nothing is written.
                if (kind == null || string.IsNullOrEmpty(id))
                    return "{\"error\":\"unknown counter\"}";
                string saved = Save(new JsonObject
                {
                    ["rev"] = CounterBook.Number(cur["rev"], 0),
                    ["counters"] = counters,
                    ["traps"] = traps
                });
                JsonNode outcome = JsonNode.Parse(saved);
                if (outcome?["error"] != null) return outcome.ToJsonString();
                // Drops the last reported count, so _recorded keeps no entry for a removed
                // counter.
                _recorded.Remove(id);
                JsonNode reply = new JsonObject();
                reply["rev"] = CounterBook.Number(outcome?["rev"], 0);
                reply["id"] = id;
                // "counter" or "speed", telling which list lost the item.
                reply["deleted"] = kind;
                return reply.ToJsonString();
            }
        }

        // Whether an id is one of this server's current definitions.
        internal static bool Known(string id, bool speed)
        {
            lock (Sync)
            {
                // Makes sure _book and _speeds exist before they are searched.
                Current();
                return speed
                    ? _speeds.Traps.Exists(p => p.Id == id)
                    : _book.Counters.Exists(p => p.Id == id);
            }
        }

        // A line crossing updates the counters and, while speed traps exist and a
        // recorder is registered, records each measured speed.
        public static void OnCrossing(AnalyticsEvent e)
        {
            // Only line-crossing events with both a camera and a line key are used; all others are
            // ignored without a reply.
            if (e == null || e.Type != AnalyticsEventType.LineCrossed) return;
            if (string.IsNullOrEmpty(e.CameraIdent) || string.IsNullOrEmpty(e.LineKey)) return;
            // Records and the recorder are collected under the lock and delivered after it, so the
            // recorder and alerts never run while Sync is held.
            List<AnalyticsEvent> records = null;
            Action<AnalyticsEvent> record = null;
            lock (Sync)
            {
                Current();
                // Counters receive local time, while the speed traps below work with UTC times.
                if (_book.Counters.Count > 0 && _book.Crossing(e.CameraIdent, e.LineKey, e.Right, e.Label, DateTime.Now))
                    _stateDirty = true;
                if (_speeds.Traps.Count > 0 && _record != null)
                {
                    // The crossing time is used when known, otherwise the event time.
                    DateTime at = e.CrossedUtc != default ? e.CrossedUtc : e.TimeUtc;
                    foreach (var m in _speeds.Crossing(e.CameraIdent, e.LineKey, e.ObjectId, at))
                    {
                        (records ?? (records = new List<AnalyticsEvent>())).Add(new AnalyticsEvent
                        {
                            Type = AnalyticsEventType.Speed, CounterId = m.Trap.Id, Speed = m.Speed,
                            Right = m.Forward, Label = e.Label ?? "", ObjectId = e.ObjectId,
                            TimeUtc = e.TimeUtc
                        });
                        // Overwrites any earlier speed for this object; the time stored is when it
                        // was cached here, not the event time.
                        _lastSpeed[e.ObjectId] = (m.Speed, DateTime.UtcNow);
                    }
                    // Expired measurements are pruned once the map grows beyond 200 entries.
                    if (_lastSpeed.Count > 200)
                        foreach (var old in _lastSpeed)
                            if ((DateTime.UtcNow - old.Value.At).TotalSeconds > LastSpeedSeconds)
                                _lastSpeed.TryRemove(old.Key, out _);
                    // Captured inside the lock, so a concurrent Start does not change who receives
                    // this batch. records is only filled when _record is set, so record is not
                    // null below.
                    record = _record;
                }
            }
            if (records != null)
                foreach (var r in records)
                {
                    record(r);
                    // Each speed record also goes to the alerts.
                    AnalyticsAlerts.OnEvent(r);
                }
        }

        // The speed for an ObjectId whose measurement is still valid, for display next
        // to the object. Null when nothing was measured or it is too old.
        public static string SpeedText(long objectId)
        {
            // Lock-free: it reads only the concurrent map and the volatile unit flag.
            if (_lastSpeed.IsEmpty || !_lastSpeed.TryGetValue(objectId, out var m)
                || (DateTime.UtcNow - m.At).TotalSeconds > LastSpeedSeconds)
                return null;
            // Example: 10 m/s shows as 36.0 km/h, or as 22.4 mph.
            double shown = _mph ? m.Speed * 2.2369363 : m.Speed * 3.6;
            // Uses the current culture, so the decimal separator follows the user's settings.
            return shown.ToString("0.0", CultureInfo.CurrentCulture) + (_mph ? " mph" : " km/h");
        }

        internal static bool Mph { get { return _mph; } }

        // The live id → (count, name) map; speed traps are listed with a count of zero.
        internal static Dictionary<string, (int Value, string Name)> Counts()
        {
            // Ordinal comparison, so ids match exactly.
            var map = new Dictionary<string, (int, string)>(StringComparer.Ordinal);
            lock (Sync)
            {
                // Unlike the other members, this does not load anything; before the first load it
                // returns an empty map.
                if (_book == null) return map;
                // Traps go in first, so a counter with the same id overwrites the trap's entry.
                foreach (var p in _speeds.Traps) map[p.Id] = (0, p.Name ?? "");
                foreach (var p in _book.Counters) map[p.Id] = (p.Count, p.Name ?? "");
            }
            return map;
        }

        public static string SetCount(string id, int value)
        {
            lock (Sync)
            {
                Current();
                // A null id is looked up as an empty string.
                if (!_book.Set(id ?? "", value, DateTime.Now))
                    return "{\"error\":\"unknown counter\"}";
                _stateDirty = true;
                var p = _book.Counters.Find(x => x.Id == id);
                // The id goes through JsonSerializer so quotes and other special characters are
                // escaped; the count uses invariant digits.
                return "{\"id\":" + JsonSerializer.Serialize(p.Id) +
                    ",\"count\":" + p.Count.ToString(CultureInfo.InvariantCulture) + "}";
            }
        }

        public static string LiveJson()
        {
            var ci = CultureInfo.InvariantCulture;
            var sb = new StringBuilder("[");
            lock (Sync)
            {
                Current();
                foreach (var p in _book.Counters)
                {
                    // A length above 1 means an item already follows "[", so a separator is
                    // needed. Example output: [{"id":"a","count":3,"in":2,"out":1}].
                    if (sb.Length > 1) sb.Append(',');
                    sb.Append("{\"id\":").Append(JsonSerializer.Serialize(p.Id)).Append(",\"count\":")
                      .Append(p.Count.ToString(ci)).Append(",\"in\":").Append(p.In.ToString(ci))
                      .Append(",\"out\":").Append(p.Out.ToString(ci)).Append('}');
                }
            }
            return sb.Append(']').ToString();
        }

        public static void Flush()
        {
            // Writes right away, ignoring StateSaveSeconds; does nothing before the first load or
            // when nothing changed.
            lock (Sync) { if (_book != null && _stateDirty) SaveState(); }
        }

        private static void OnTimer(object _)
        {
            // Exchange returns the old value, so only one tick runs at a time; finally resets it
            // even after the early return below.
            if (Interlocked.Exchange(ref _ticking, 1) == 1) return;
            try
            {
                var calls = new List<string>();
                List<AnalyticsEvent> records = null;
                Action<AnalyticsEvent> record = null;
                lock (Sync)
                {
                    if (_book == null) return;
                    DateTime utcNow = DateTime.UtcNow;
                    bool saveState;
                    // Tick gets UTC and local time and returns counter-and-rule pairs, plus
                    // whether the counts need saving.
                    foreach (var r in _book.Tick(utcNow, DateTime.Now, out saveState))
                    {
                        var p = r.Item1;
                        var rule = r.Item2;
                        // URLs are built under the lock but called after it is released.
                        calls.Add(CounterBook.Url(p, rule));
                    }
                    _stateDirty |= saveState;
                    // Example: with a save at 12 s and a change at 14 s, the next write happens on
                    // the tick at 17 s or later.
                    if (_stateDirty && (utcNow - _stateSaved).TotalSeconds >= StateSaveSeconds)
                        SaveState();
                    if (_record != null)
                    {
                        // Every counter whose count differs from the last report, or that was
                        // never reported, is sent. The first tick with a recorder reports all
                        // counters.
                        foreach (var p in _book.Counters)
                            if (!_recorded.TryGetValue(p.Id, out int last) || last != p.Count)
                            {
                                _recorded[p.Id] = p.Count;
                                (records ?? (records = new List<AnalyticsEvent>())).Add(new AnalyticsEvent
                                {
                                    Type = AnalyticsEventType.CounterCount, CounterId = p.Id,
                                    Count = p.Count, TimeUtc = utcNow
                                });
                            }
                        record = _record;
                    }
                }
                if (records != null)
                    foreach (var r in records) record(r);
                // Not awaited; Call catches and logs its own failures.
                foreach (string url in calls) _ = Call(url);
            }
            catch (Exception ex) { Logger.LogException(ex, "Analytics counters"); }
            finally { Interlocked.Exchange(ref _ticking, 0); }
        }

        internal static async Task Call(string url)
        {
            try
            {
                using (var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url))
                {
                    // The request is prepared by InternalCall.Apply before it is sent.
                    InternalCall.Apply(request);
                    // A non-success status is only logged; there is no retry.
                    using (var reply = await Http.Value.SendAsync(request).ConfigureAwait(false))
                        if (!reply.IsSuccessStatusCode)
                            Logger.LogMessage("Analytics counter: " + Loggable(url) + " replied " +
                                              ((int)reply.StatusCode).ToString(CultureInfo.InvariantCulture));
                }
            }
            catch (Exception ex) { Logger.LogException(ex, "Analytics counter could not call " + Loggable(url)); }
        }

        // Only scheme, host and path are logged because the address may contain a camera user name and password.
        private static string Loggable(string url)
        {
            // An address that cannot be parsed is logged as a placeholder.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri)) return "(unreadable URL)";
            // Authority holds host and port but not user info; the query and fragment are left
            // out.
            return uri.Scheme + "://" + uri.Authority + uri.AbsolutePath;
        }

        /// <summary>
        /// Volatile because SpeedText and Mph read it without the lock.
        /// </summary>
        private static volatile bool _mph;
        private static string Unit(JsonNode node)
        {
            // Anything other than "mph", including a missing value, becomes "kmh".
            return CounterBook.Text(node, 8) == "mph" ? "mph" : "kmh";
        }

        private static void SaveState()
        {
            // Updated before the write, so after a failed write the timer still waits five seconds
            // before trying again.
            _stateSaved = DateTime.UtcNow;
            if (Write(StatePath, _book.State().ToJsonString())) _stateDirty = false;
        }

        private static bool Write(string path, string json)
        {
            try
            {
                // Creates the XML folder if it is missing.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string temp = path + ".tmp";
                // Written as UTF-8 without a byte order mark.
                File.WriteAllText(temp, json, new UTF8Encoding(false));
                // Writing to a temporary file and then moving it with overwrite means readers find
                // either the old file or the complete new one.
                File.Move(temp, path, true);
                return true;
            }
            catch (Exception ex) { Logger.LogException(ex, "Analytics counters could not be saved"); return false; }
        }

        private static JsonNode Read(string path, string what)
        {
            // A missing file gives null; a read or parse failure is logged and also gives null.
            try { if (File.Exists(path)) return JsonNode.Parse(File.ReadAllText(path)); }
            catch (Exception ex) { Logger.LogException(ex, what + " could not be read"); }
            return null;
        }

        private static JsonObject Current()
        {
            // Loading happens once; later calls return the cached document.
            if (_doc != null) return _doc;
            JsonObject source = Read(FilePath, "Analytics counters") as JsonObject;
            JsonArray counters = CounterBook.Clean(source?["counters"]);
            JsonArray traps = SpeedBook.Clean(source?["traps"]);
            // The rev is clamped to non-negative; the unit falls back to "kmh".
            _doc = new JsonObject
            {
                ["rev"] = Math.Max(0, CounterBook.Number(source?["rev"], 0)),
                ["counters"] = counters,
                ["traps"] = traps,
                ["speedunit"] = Unit(source?["speedunit"])
            };
            // Built with no previous book because this is the first load.
            _book = CounterBook.Build(counters, null);
            _speeds = SpeedBook.Build(traps, null);
            var unitNode = source?["speedunit"];
            _mph = Unit(unitNode) == "mph";
            // Restores the saved counts; the state file may be missing, in which case null is
            // passed.
            _book.Restore(Read(StatePath, "Analytics counts"));
            // Started only once; the first tick comes after one second, then every second.
            if (_timer == null)
                _timer = new Timer(OnTimer, null, 1000, 1000);
            return _doc;
        }
    }
}
