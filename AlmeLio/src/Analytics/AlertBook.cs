/*
 * Keeps alert rules and the live analytics state they are judged against, and reports which rules
 * are due. Clean turns untrusted JSON into a normalized rule list, and Build turns that list into
 * Rule objects, carrying over the gathered state and, for unchanged rules, their firing state.
 * OnEvent records zone counts, queues, zone memberships and source names, and answers line,
 * tailgating and speed rules at once. Tick is polled with the current time and judges the level
 * rules and the dwell rules against the recorded state; it also drops old zone memberships. Both
 * append or return Due entries, and the caller acts on each entry's rule actions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AlmeLio.Analytics
{
    // Alert rules over analytics events: zone counts, queues, dwell, line crossings, tailgating, occupancy
    // and speed. A level rule fires once when its condition has held for Hold seconds and re-arms only when
    // the condition lapses; event rules are limited by the rule's cooldown. Hours may wrap midnight.
    internal sealed class AlertBook
    {
        /// <summary>
        /// Clean stops once this many rules have been accepted, so invalid entries do not use up
        /// the quota.
        /// </summary>
        internal const int MaxAlerts = 100;
        internal const int MaxActions = 5;
        internal const int MaxLabels = 50;
        internal const int MaxNameLength = 100;
        internal const int MaxUrlLength = 2000;
        internal const int MaxAddressLength = 500;
        internal const double DefaultHoldSeconds = 3d;
        internal const double DefaultCooldownSeconds = 60d;
        // Count readings older than this (or this far in the future) are ignored.
        internal const double StaleSeconds = 150d;
        // Zone memberships older than this are dropped.
        private const double ForgetHours = 12d;

        /// <summary>
        /// Types Clean accepts. Occupancy and speed rules name a counter instead of a camera and
        /// source.
        /// </summary>
        internal static readonly string[] Types = { "zonecount", "queue", "dwell", "line", "tailgating", "occupancy", "speed" };
        /// <summary>
        /// Rule and counter ids: 1 to 64 ASCII letters, digits, underscores or hyphens.
        /// </summary>
        private static readonly Regex IdPattern = new Regex("^[A-Za-z0-9_-]{1,64}$", RegexOptions.CultureInvariant);

        public readonly List<Rule> Rules = new List<Rule>();
        // Replaceable so tests can substitute the local clock.
        public Func<DateTime> LocalNow = () => DateTime.Now;
        /// <summary>
        /// Latest zone counts keyed by camera and zone. Each label maps to its last count and the
        /// UTC time it arrived, so a zone can be summed over the labels a rule wants.
        /// </summary>
        private readonly Dictionary<(string Camera, string Source), Dictionary<string, (int Count, DateTime Utc)>> _counts =
            new Dictionary<(string, string), Dictionary<string, (int, DateTime)>>();
        /// <summary>
        /// Same layout as _counts, filled from queue events and read only by queue rules.
        /// </summary>
        private readonly Dictionary<(string Camera, string Source), Dictionary<string, (int Count, DateTime Utc)>> _queues =
            new Dictionary<(string, string), Dictionary<string, (int, DateTime)>>();
        // Converts the reported speed into the unit the rules are written in.
        public double SpeedFactor = 3.6;
        /// <summary>
        /// When each object joined each zone, with its lowercased label. Dwell rules measure from
        /// this time.
        /// </summary>
        private readonly Dictionary<(long Object, string Camera, string Zone), (string Label, DateTime Utc)> _inZone =
            new Dictionary<(long, string, string), (string, DateTime)>();
        /// <summary>
        /// Display names from the latest event for each camera and zone or line key. Named copies
        /// them into Due entries.
        /// </summary>
        private readonly Dictionary<(string Camera, string Source), (string CameraName, string SourceName)> _names =
            new Dictionary<(string, string), (string, string)>();
        /// <summary>
        /// Wire number from the latest crossing of each line that reported a positive one.
        /// </summary>
        private readonly Dictionary<(string Camera, string Source), int> _lineNumbers =
            new Dictionary<(string, string), int>();

        /// <summary>
        /// Drops entries that are not objects or that have a bad id, an empty name, an unknown type
        /// or a missing target. The first valid entry wins a duplicate id. Every field of an
        /// accepted rule is written out, with defaults filled in.
        /// </summary>
        public static JsonArray Clean(JsonNode list)
        {
            var clean = new JsonArray();
            if (!(list is JsonArray items))
            {
                return clean;
            }
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in items)
            {
                if (clean.Count >= MaxAlerts)
                {
                    break;
                }
                if (!(item is JsonObject o))
                {
                    continue;
                }
                var id = CounterBook.Text(o["id"], 64);
                var name = CounterBook.Text(o["name"], MaxNameLength).Trim();
                var type = CounterBook.Text(o["type"], 16);
                // An invalid entry is skipped before its id reaches the seen set, so it cannot
                // block a later valid entry with the same id.
                if (!IdPattern.IsMatch(id) || name == "" || Array.IndexOf(Types, type) < 0)
                {
                    continue;
                }
                bool byCounter = type == "occupancy" || type == "speed";
                var camera = byCounter ? "" : CounterBook.Text(o["camera"], 64);
                var source = byCounter ? "" : CounterBook.Text(o["source"], 32);
                var counter = byCounter ? CounterBook.Text(o["counter"], 64) : "";
                // Counter types need a well-formed counter id. Every other type needs both a
                // camera and a source.
                if (byCounter ? !IdPattern.IsMatch(counter) : camera == "" || source == "")
                {
                    continue;
                }
                // Duplicates are checked only after validation, so a rejected entry does not
                // reserve its id.
                if (!ids.Add(id))
                {
                    continue;
                }
                // Line and tailgating rules have no threshold, so their value is 0. Dwell counts
                // seconds and must be at least 1. Other thresholds are clamped to the range 0 to
                // 1e6, and a missing value becomes 1.
                double value = type == "line" || type == "tailgating"
                    ? 0d
                    : Math.Clamp(Real(o["value"], 1d), type == "dwell" ? 1d : 0d, 1e6);

                // At most MaxActions actions are kept. A repeated notify is kept once. Email needs
                // an @ in the address, and url needs an absolute http or https address.
                var actions = new JsonArray();
                if (o["actions"] is JsonArray wantedActions)
                {
                    bool notify = false;
                    foreach (var node in wantedActions)
                    {
                        if (actions.Count >= MaxActions)
                        {
                            break;
                        }
                        if (!(node is JsonObject action))
                        {
                            continue;
                        }
                        var kind = CounterBook.Text(action["type"], 16);
                        if (kind == "notify")
                        {
                            if (!notify)
                            {
                                actions.Add(new JsonObject { ["type"] = "notify" });
                            }
                            notify = true;
                        }
                        else if (kind == "email")
                        {
                            var address = CounterBook.Text(action["to"], MaxAddressLength).Trim();
                            if (address.Contains('@'))
                            {
                                actions.Add(new JsonObject { ["type"] = "email", ["to"] = address });
                            }
                        }
                        else if (kind == "url")
                        {
                            var url = CounterBook.Text(action["url"], MaxUrlLength).Trim();
                            if (UsableUrl(url))
                            {
                                actions.Add(new JsonObject { ["type"] = "url", ["url"] = url });
                            }
                        }
                    }
                }

                // Labels are trimmed, lowercased and deduplicated, up to MaxLabels. Occupancy
                // rules get none, so they match every label.
                var labels = new JsonArray();
                var seen = new HashSet<string>(StringComparer.Ordinal);
                if (type != "occupancy" && o["labels"] is JsonArray wantedLabels)
                {
                    foreach (var node in wantedLabels)
                    {
                        var label = CounterBook.Text(node, MaxLabels).Trim().ToLowerInvariant();
                        if (label != "" && labels.Count < MaxLabels && seen.Add(label))
                        {
                            labels.Add(label);
                        }
                    }
                }

                var direction = CounterBook.Text(o["direction"], 8);
                var from = Hours(o["from"]);
                var to = Hours(o["to"]);
                // A window with a bad or missing end is cleared as a whole, and so is one whose
                // ends are equal, so the rule runs at all hours.
                if (from == "" || to == "" || from == to)
                {
                    from = to = "";
                }
                // Only these types compare a measured amount, so only they may be set to fire at
                // or below the value. The others are stored as atleast.
                bool bounded = type == "zonecount" || type == "queue" || type == "occupancy" || type == "speed";
                // Speed keeps one decimal, for example 12.34 becomes 12.3. Other values are
                // rounded to whole numbers, for example 2.6 becomes 3. Hold is clamped to 0 to
                // 3600 seconds and cooldown to 0 to 86400.
                clean.Add(new JsonObject
                {
                    ["id"] = id,
                    ["name"] = name,
                    ["enabled"] = o["enabled"] is JsonValue enabled && enabled.TryGetValue(out bool on) ? on : true,
                    ["type"] = type,
                    ["camera"] = camera,
                    ["source"] = source,
                    ["counter"] = counter,
                    ["direction"] = type != "line" ? "" : direction == "in" || direction == "out" ? direction : "any",
                    ["when"] = bounded && CounterBook.Text(o["when"], 16) == "atmost" ? "atmost" : "atleast",
                    ["value"] = type == "speed" ? Math.Round(value, 1) : Math.Round(value),
                    ["hold"] = Math.Clamp(CounterBook.Number(o["hold"], 3), 0, 3600),
                    ["cooldown"] = Math.Clamp(CounterBook.Number(o["cooldown"], 60), 0, 86400),
                    ["from"] = from,
                    ["to"] = to,
                    ["labels"] = labels,
                    ["actions"] = actions
                });
            }
            return clean;
        }

        /// <summary>
        /// Expects the output of Clean and does not validate it again. Counts, queues, memberships,
        /// names, wire numbers and the speed factor come over from previous, so a rebuild does not
        /// lose what has been observed.
        /// </summary>
        public static AlertBook Build(JsonArray clean, AlertBook previous)
        {
            var book = new AlertBook();
            if (previous != null)
            {
                book.SpeedFactor = previous.SpeedFactor;
                foreach (var kv in previous._counts)
                {
                    // Only the outer entry is copied. The per-label dictionary is the same
                    // instance, so the old and new books share it.
                    book._counts[kv.Key] = kv.Value;
                }
                foreach (var kv in previous._queues)
                {
                    book._queues[kv.Key] = kv.Value;
                }
                foreach (var kv in previous._inZone)
                {
                    book._inZone[kv.Key] = kv.Value;
                }
                foreach (var kv in previous._names)
                {
                    book._names[kv.Key] = kv.Value;
                }
                foreach (var kv in previous._lineNumbers)
                {
                    book._lineNumbers[kv.Key] = kv.Value;
                }
            }
            // A null list gives a book with no rules that still holds the carried state.
            if (clean == null)
            {
                return book;
            }
            foreach (var node in clean)
            {
                if (!(node is JsonObject o))
                {
                    continue;
                }
                bool enabled = o["enabled"] is JsonValue enabledValue && enabledValue.TryGetValue(out bool on) ? on : true;
                var rule = new Rule
                {
                    Id = CounterBook.Text(o["id"], 64),
                    Name = CounterBook.Text(o["name"], MaxNameLength),
                    Type = CounterBook.Text(o["type"], 16),
                    Enabled = enabled,
                    Camera = CounterBook.Text(o["camera"], 64),
                    Source = CounterBook.Text(o["source"], 32),
                    Counter = CounterBook.Text(o["counter"], 64),
                    Direction = CounterBook.Text(o["direction"], 8),
                    AtLeast = CounterBook.Text(o["when"], 16) != "atmost",
                    Value = Real(o["value"], 0d),
                    Hold = CounterBook.Number(o["hold"], 3),
                    Cooldown = CounterBook.Number(o["cooldown"], 60),
                    From = Minutes(Hours(o["from"])),
                    To = Minutes(Hours(o["to"]))
                };
                if (o["labels"] is JsonArray labels)
                {
                    foreach (var label in labels)
                    {
                        rule.Labels.Add(CounterBook.Text(label, MaxLabels));
                    }
                }
                if (o["actions"] is JsonArray actions)
                {
                    foreach (var action in actions)
                    {
                        var type = CounterBook.Text(action?["type"], 16);
                        rule.Actions.Add(new Action
                        {
                            Type = type,
                            Target = type == "email" ? CounterBook.Text(action?["to"], MaxAddressLength)
                                : type == "url" ? CounterBook.Text(action?["url"], MaxUrlLength)
                                : ""
                        });
                    }
                }
                // An unchanged rule keeps its firing state across a rebuild.
                var old = previous?.Rules.Find(p => p.Id == rule.Id);
                // SameQuestion ignores name, hold, cooldown, hours, actions and enabled. Editing
                // only those keeps Since, Fired, the cooldown clock and the objects already
                // reported by dwell.
                if (rule.SameQuestion(old))
                {
                    rule.Since = old.Since;
                    rule.Fired = old.Fired;
                    rule.LastUtc = old.LastUtc;
                    foreach (var told in old.Told)
                    {
                        rule.Told.Add(told);
                    }
                }
                book.Rules.Add(rule);
            }
            return book;
        }

        /// <summary>
        /// Handles one event and appends due alerts for the event-driven rule types. Zone count,
        /// queue and join events only record state for Tick to judge later.
        /// </summary>
        public void OnEvent(AnalyticsEvent e, DateTime nowUtc, List<Due> due)
        {
            if (e == null)
            {
                return;
            }
            switch (e.Type)
            {
                case AnalyticsEventType.ZoneCount:
                case AnalyticsEventType.ZoneQueue:
                {
                    if (string.IsNullOrEmpty(e.CameraIdent) || string.IsNullOrEmpty(e.ZoneKey))
                    {
                        return;
                    }
                    var key = (e.CameraIdent, e.ZoneKey);
                    var book = e.Type == AnalyticsEventType.ZoneCount ? _counts : _queues;
                    if (!book.TryGetValue(key, out var perLabel))
                    {
                        book[key] = perLabel = new Dictionary<string, (int, DateTime)>(StringComparer.Ordinal);
                    }
                    // Each label keeps only its latest count, and a negative count is stored as 0.
                    // The label is lowercased to match Wants.
                    perLabel[(e.Label ?? "").ToLowerInvariant()] = (Math.Max(0, e.Count), nowUtc);
                    _names[key] = (e.CameraName ?? "", e.SourceName ?? "");
                    return;
                }
                case AnalyticsEventType.ZoneJoined:
                    if (!string.IsNullOrEmpty(e.CameraIdent) && !string.IsNullOrEmpty(e.ZoneKey))
                    {
                        // A repeated join overwrites the entry time, so the object's dwell starts
                        // again.
                        _inZone[(e.ObjectId, e.CameraIdent, e.ZoneKey)] = ((e.Label ?? "").ToLowerInvariant(), nowUtc);
                        _names[(e.CameraIdent, e.ZoneKey)] = (e.CameraName ?? "", e.SourceName ?? "");
                    }
                    return;
                case AnalyticsEventType.ZoneLeft:
                    // When an object leaves a zone, dwell rules for that zone forget they reported
                    // it, so a later stay can alert again.
                    if (_inZone.Remove((e.ObjectId, e.CameraIdent ?? "", e.ZoneKey ?? "")))
                    {
                        foreach (var r in Rules)
                        {
                            if (r.Type == "dwell" && r.Camera == e.CameraIdent && r.Source == e.ZoneKey)
                            {
                                r.Told.Remove(e.ObjectId);
                            }
                        }
                    }
                    return;
                case AnalyticsEventType.LineCrossed:
                {
                    if (string.IsNullOrEmpty(e.CameraIdent) || string.IsNullOrEmpty(e.LineKey))
                    {
                        return;
                    }
                    _names[(e.CameraIdent, e.LineKey)] = (e.CameraName ?? "", e.SourceName ?? "");
                    if (e.Wire > 0)
                    {
                        _lineNumbers[(e.CameraIdent, e.LineKey)] = e.Wire;
                    }
                    foreach (var r in Rules)
                    {
                        // Rules for other cameras or lines, unwanted labels and hours outside the
                        // window are passed over before the type is checked.
                        if (!r.Enabled || r.Camera != e.CameraIdent || r.Source != e.LineKey ||
                            !r.Wants(e.Label) || !r.InHours(LocalNow()))
                        {
                            continue;
                        }
                        bool skip;
                        if (r.Type == "tailgating")
                        {
                            skip = !e.Tailgating;
                        }
                        else if (r.Type != "line")
                        {
                            // A rule of another type whose source key happens to equal this line
                            // key is not answered here.
                            skip = true;
                        }
                        else
                        {
                            // Right counts as inward. An "in" rule needs it, an "out" rule needs
                            // its absence, and "any" accepts both.
                            skip = (r.Direction == "in" && !e.Right) || (r.Direction == "out" && e.Right);
                        }
                        // Rested is reached only for rules that pass every other check. It also
                        // restarts the cooldown, so a skipped crossing does not use it up.
                        if (skip || !Rested(r, nowUtc))
                        {
                            continue;
                        }
                        due.Add(new Due
                        {
                            Rule = r,
                            Value = 1d,
                            CameraName = e.CameraName ?? "",
                            SourceName = e.SourceName ?? "",
                            Label = e.Label ?? "",
                            Inward = e.Right,
                            Number = e.Wire
                        });
                    }
                    return;
                }
                case AnalyticsEventType.Speed:
                {
                    if (string.IsNullOrEmpty(e.CounterId))
                    {
                        return;
                    }
                    // Example: a reported speed of 10 with the default factor gives 36, which is
                    // then compared with the rule value.
                    double speed = e.Speed * SpeedFactor;
                    foreach (var r in Rules)
                    {
                        if (!r.Enabled || r.Type != "speed" || r.Counter != e.CounterId ||
                            !r.Wants(e.Label) || !r.InHours(LocalNow()))
                        {
                            continue;
                        }
                        if ((r.AtLeast ? speed >= r.Value : speed <= r.Value) && Rested(r, nowUtc))
                        {
                            due.Add(new Due { Rule = r, Value = speed, Label = e.Label ?? "" });
                        }
                    }
                    return;
                }
                default:
                    return;
            }
        }

        /// <summary>
        /// Judges dwell and level rules at time nowUtc, with hours checked against LocalNow.
        /// counterCount supplies occupancy readings by counter id. A null callback or a null result
        /// counts as no reading.
        /// </summary>
        public List<Due> Tick(DateTime nowUtc, Func<string, int?> counterCount)
        {
            var due = new List<Due>();
            var now = LocalNow();
            foreach (var r in Rules)
            {
                // Outside its hours, or when disabled, a rule loses all firing state. It starts
                // fresh when it becomes active again.
                if (!r.Enabled || !r.InHours(now)) { r.Since = null; r.Fired = false; r.Told.Clear(); continue; }
                if (r.Type == "dwell")
                {
                    foreach (var kv in _inZone)
                    {
                        if (kv.Key.Camera != r.Camera || kv.Key.Zone != r.Source || !r.Wants(kv.Value.Label))
                        {
                            continue;
                        }
                        var seconds = (nowUtc - kv.Value.Utc).TotalSeconds;
                        // Told.Add runs before Rested, so an object held back by the cooldown is
                        // still marked as reported and is not reported later during this stay.
                        if (seconds < r.Value || !r.Told.Add(kv.Key.Object) || !Rested(r, nowUtc))
                        {
                            continue;
                        }
                        due.Add(Named(new Due { Rule = r, Value = Math.Round(seconds), Label = kv.Value.Label }, r));
                    }
                    continue;
                }
                // Line, tailgating and speed rules are answered only in OnEvent.
                if (!r.Level)
                {
                    continue;
                }
                int? sum = r.Type == "occupancy"
                    ? counterCount?.Invoke(r.Counter)
                    : Count(r.Type == "queue" ? _queues : _counts, r, nowUtc);
                // A missing reading or a failed condition re-arms the rule and restarts the hold.
                if (!sum.HasValue || (r.AtLeast ? sum.Value < r.Value : sum.Value > r.Value))
                {
                    r.Since = null; r.Fired = false;
                    continue;
                }
                // A start time in the future, after the clock moved back, is reset to now.
                if (!r.Since.HasValue || nowUtc < r.Since.Value)
                {
                    r.Since = nowUtc;
                }
                // Example with hold 3: the condition holds from t=10, so at t=12 only 2 seconds
                // have passed and nothing fires, and at t=13 the rule fires. It then stays silent
                // until the condition lapses, whatever the cooldown.
                if (r.Fired || (nowUtc - r.Since.Value).TotalSeconds < r.Hold)
                {
                    continue;
                }
                r.Fired = true;
                r.LastUtc = nowUtc;
                due.Add(Named(new Due { Rule = r, Value = sum.Value }, r));
            }
            // Memberships older than ForgetHours, or more than five minutes in the future, are
            // collected first because a dictionary cannot be changed while it is enumerated.
            List<(long Object, string Camera, string Zone)> forget = null;
            foreach (var kv in _inZone)
            {
                if ((nowUtc - kv.Value.Utc).TotalHours <= ForgetHours &&
                    nowUtc >= kv.Value.Utc.AddMinutes(-5))
                {
                    continue;
                }
                (forget ?? (forget = new List<(long, string, string)>())).Add(kv.Key);
            }
            if (forget != null)
            {
                foreach (var key in forget)
                {
                    _inZone.Remove(key);
                    foreach (var r in Rules)
                    {
                        // The object id is cleared from every rule, not only from rules for that
                        // camera and zone.
                        r.Told.Remove(key.Object);
                    }
                }
            }
            return due;
        }

        /// <summary>
        /// Sums fresh readings for the labels the rule wants. Null means no entry, or only readings
        /// outside StaleSeconds in either direction. A fresh reading for an unwanted label still
        /// makes the result non-null. For example, a rule wanting car, with a fresh person=3 and a
        /// stale car=2, gets 0.
        /// </summary>
        private static int? Count(Dictionary<(string Camera, string Source), Dictionary<string, (int Count, DateTime Utc)>> from, Rule r, DateTime nowUtc)
        {
            if (!from.TryGetValue((r.Camera, r.Source), out var perLabel))
            {
                return null;
            }
            int sum = 0;
            bool fresh = false;
            foreach (var kv in perLabel)
            {
                double age = (nowUtc - kv.Value.Utc).TotalSeconds;
                if (age > StaleSeconds || age < -StaleSeconds)
                {
                    continue;
                }
                fresh = true;
                if (r.Wants(kv.Key))
                {
                    sum += kv.Value.Count;
                }
            }
            return fresh ? sum : (int?)null;
        }

        /// <summary>
        /// Checks the cooldown and, when it allows, stamps LastUtc. For example, with cooldown 60
        /// and LastUtc at 100 s, a call at 130 s is refused and one at 160 s passes. A LastUtc in
        /// the future, after the clock moved back, does not block.
        /// </summary>
        private static bool Rested(Rule r, DateTime nowUtc)
        {
            if (nowUtc >= r.LastUtc && (nowUtc - r.LastUtc).TotalSeconds < r.Cooldown)
            {
                return false;
            }
            r.LastUtc = nowUtc;
            return true;
        }

        /// <summary>
        /// Fills names and the wire number from the latest event for the rule's camera and source.
        /// Fields stay at their defaults when nothing has been seen.
        /// </summary>
        internal Due Named(Due d, Rule r)
        {
            if (_names.TryGetValue((r.Camera, r.Source), out var names))
            {
                d.CameraName = names.CameraName;
                d.SourceName = names.SourceName;
            }
            if (_lineNumbers.TryGetValue((r.Camera, r.Source), out var number))
            {
                d.Number = number;
            }
            return d;
        }

        /// <summary>
        /// Accepts JSON numbers in any of these forms, and numeric strings in invariant culture.
        /// Anything else, NaN, infinity or an exception gives the fallback.
        /// </summary>
        private static double Real(JsonNode node, double fallback)
        {
            try
            {
                if (node is JsonValue v)
                {
                    double result;
                    if (v.TryGetValue(out double d))
                    {
                        result = d;
                    }
                    else if (v.TryGetValue(out int i))
                    {
                        result = i;
                    }
                    else if (v.TryGetValue(out long l))
                    {
                        result = l;
                    }
                    else if (v.TryGetValue(out decimal m))
                    {
                        result = (double)m;
                    }
                    else if (v.TryGetValue(out string s) &&
                             double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
                    {
                        result = parsed;
                    }
                    else
                    {
                        return fallback;
                    }
                    return double.IsNaN(result) || double.IsInfinity(result) ? fallback : result;
                }
            }
            catch
            {
            }
            return fallback;
        }

        /// <summary>
        /// Returns the input text unchanged when it parses as hh:mm under 24 hours, otherwise an
        /// empty string.
        /// </summary>
        private static string Hours(JsonNode node)
        {
            var text = CounterBook.Text(node, 8);
            if (!TimeSpan.TryParseExact(text, "hh\\:mm", CultureInfo.InvariantCulture, out var time) || time.TotalHours >= 24)
            {
                return "";
            }
            return text;
        }

        /// <summary>
        /// Gives -1 for empty or unparseable input, which InHours reads as no window.
        /// </summary>
        private static int Minutes(string hours)
        {
            if (!TimeSpan.TryParseExact(hours ?? "", "hh\\:mm", CultureInfo.InvariantCulture, out var time))
            {
                return -1;
            }
            return (int)time.TotalMinutes;
        }

        /// <summary>
        /// Braces are removed only for this check, so a URL with brace placeholders passes while
        /// the stored URL keeps them. Only absolute http and https URLs are accepted.
        /// </summary>
        internal static bool UsableUrl(string url)
        {
            return !string.IsNullOrEmpty(url) &&
                   Uri.TryCreate(url.Replace("{", "").Replace("}", ""), UriKind.Absolute, out var uri) &&
                   (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        internal sealed class Action
        {
            public string Type;
            public string Target;
        }

        /// <summary>
        /// One compiled rule. Its settings come from Build, and Since, Fired, LastUtc and Told are
        /// the firing state changed by OnEvent and Tick.
        /// </summary>
        internal sealed class Rule
        {
            public string Id;
            public string Name;
            public string Type;
            public bool Enabled;
            public string Camera;
            public string Source;
            public string Counter;
            public string Direction;
            public bool AtLeast;
            public double Value;
            public double Hold;
            public double Cooldown;
            // Minutes after midnight, -1 when unset.
            public int From = -1;
            public int To = -1;
            public readonly HashSet<string> Labels = new HashSet<string>(StringComparer.Ordinal);
            public readonly List<Action> Actions = new List<Action>();
            /// <summary>
            /// Start of the current continuous stretch in which a level condition has held, or
            /// null.
            /// </summary>
            public DateTime? Since;
            /// <summary>
            /// Set once a level rule has fired in the current stretch. It blocks further alerts
            /// until the condition lapses.
            /// </summary>
            public bool Fired;
            /// <summary>
            /// Last time the rule was allowed through Rested or fired as a level rule.
            /// </summary>
            public DateTime LastUtc = DateTime.MinValue;
            // Objects already reported by a dwell rule.
            public readonly HashSet<long> Told = new HashSet<long>();

            /// <summary>
            /// Level rules are judged on measured amounts in Tick. All other types are event or
            /// dwell rules.
            /// </summary>
            public bool Level => Type == "zonecount" || Type == "queue" || Type == "occupancy";

            /// <summary>
            /// True when o asks the same thing: same type, target, direction, comparison, threshold
            /// and label set. Other settings may differ.
            /// </summary>
            public bool SameQuestion(Rule o)
            {
                return o != null && o.Type == Type && o.Camera == Camera && o.Source == Source &&
                       o.Counter == Counter && o.Direction == Direction && o.AtLeast == AtLeast &&
                       o.Value == Value && o.Labels.SetEquals(Labels);
            }

            /// <summary>
            /// An empty label set matches everything. Labels are compared lowercased, matching how
            /// Clean stores them.
            /// </summary>
            public bool Wants(string label)
            {
                return Labels.Count == 0 || Labels.Contains((label ?? "").ToLowerInvariant());
            }

            /// <summary>
            /// From is included and To is excluded. When From is later than To the window wraps
            /// midnight. For example, 22:00 to 06:00 (1320 to 360) includes 23:00 and 05:00 but not
            /// 11:40.
            /// </summary>
            public bool InHours(DateTime nowLocal)
            {
                if (From < 0 || To < 0 || From == To)
                {
                    return true;
                }
                int minute = nowLocal.Hour * 60 + nowLocal.Minute;
                if (From >= To)
                {
                    return minute >= From || minute < To;
                }
                return minute >= From && minute < To;
            }
        }

        /// <summary>
        /// One alert to act on. Value is the measured amount: 1 for a crossing, a speed, dwell
        /// seconds or a count. Number is a wire number and Inward the crossing side.
        /// </summary>
        internal sealed class Due
        {
            public Rule Rule;
            public double Value;
            public int Number;
            public bool Inward;
            public string CameraName = "";
            public string SourceName = "";
            public string Label = "";
        }
    }
}
