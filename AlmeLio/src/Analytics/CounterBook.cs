using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AlmeLio.Analytics
{
    // Live COUNTERS. A counter owns one or more analytics lines; when any of them is crossed,
    // the count rises or falls according to which side the crossing came from (each line says
    // which side is “in”). One line alone gives people-in at a door. Two or more at once — an
    // entrance line and an exit line — give the net number inside.
    //
    // A rule is a COUNT crossing a threshold for a number of seconds. When one fires, the
    // caller may open a web page with {count}, {capacity}, {free} and {name} substituted.
    // Nothing here watches a stream: the crossings arrive from elsewhere.
    internal sealed class CounterBook
    {
        internal const int MaxCounters = 50;
        internal const int MaxLines = 64;    // caps every repeated group below
        internal const int MaxRules = 10;
        internal const int MaxLabels = 50;
        internal const int MaxCount = 1000000;
        internal const int MaxNameLength = 100;
        internal const int MaxUrlLength = 2000;
        internal const double DefaultHoldSeconds = 3.0;

        private static readonly Regex IdPattern = new Regex(@"^[A-Za-z0-9_-]{1,64}$", RegexOptions.CultureInvariant);

        internal sealed class Line
        {
            public string Camera;
            public string Key;     // analytics line key
            public bool InRight;   // crossing toward the right of the drawn line counts +1
        }

        // Since is when the rule's condition started holding; Fired says it already fired
        // while the condition has held.
        internal sealed class Rule
        {
            public string Id;
            public string Url;
            public bool AtLeast;
            public int Value;
            public double Hold;
            public DateTime? Since;
            public bool Fired;
        }

        // ResetMinutes is the local time of day at which the count starts over. Labels narrow
        // the counter to detections naming one of them; empty = every detection counts.
        internal sealed class Counter
        {
            public string Id;
            public string Name;
            public int ResetMinutes;
            public int Capacity;
            public readonly HashSet<string> Labels = new HashSet<string>(StringComparer.Ordinal);
            public readonly List<Line> Lines = new List<Line>();
            public readonly List<Rule> Rules = new List<Rule>();

            public int Count;
            public long In;
            public long Out;
            public string Period = "";
        }

        public readonly List<Counter> Counters = new List<Counter>();

        // Whitelist a JSON array down to the fields and limits a counter keeps.
        public static JsonArray Clean(JsonNode list)
        {
            JsonArray clean = new JsonArray();
            JsonArray items = list as JsonArray;
            if (items == null) return clean;

            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonNode node in items)
            {
                if (clean.Count >= MaxCounters) break;
                JsonObject c = node as JsonObject;
                if (c == null) continue;

                // The id limit is MaxLines (64), matching the 64 allowed by IdPattern; anything
                // longer reads as empty and fails the pattern.
                string id = Text(c["id"], MaxLines);
                string name = Text(c["name"], MaxNameLength).Trim();
                if (!IdPattern.IsMatch(id) || name == "") continue;
                if (!ids.Add(id)) continue; // never two counters with one id

                JsonArray lines = new JsonArray();
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                if (c["lines"] is JsonArray given)
                {
                    foreach (JsonNode node2 in given)
                    {
                        if (lines.Count >= MaxLines) break;
                        JsonObject l = node2 as JsonObject;
                        if (l == null) continue;
                        string cam = Text(l["camera"], MaxLines);
                        string key = Text(l["line"], 32);
                        // The camera and key are joined by a newline, which neither part is
                        // expected to hold, so a duplicate pair is skipped and one crossing is
                        // never listed twice in a counter.
                        if (cam == "" || key == "" || !seen.Add(cam + "\n" + key)) continue;
                        // Anything but "left" is stored as "right", so a missing or misspelled
                        // side still yields a line.
                        lines.Add(new JsonObject { ["camera"] = cam, ["line"] = key, ["in"] = Text(l["in"], 8) == "left" ? "left" : "right" });
                    }
                }

                JsonArray rules = new JsonArray();
                HashSet<string> ruleIds = new HashSet<string>(StringComparer.Ordinal);
                if (c["rules"] is JsonArray givenRules)
                {
                    foreach (JsonNode node2 in givenRules)
                    {
                        if (rules.Count >= MaxRules) break;
                        JsonObject r = node2 as JsonObject;
                        if (r == null) continue;
                        string rid = Text(r["id"], MaxLines);
                        string url = Text(r["url"], MaxUrlLength).Trim();
                        if (!IdPattern.IsMatch(rid) || !ruleIds.Add(rid)) continue;
                        // UsableUrl strips the braces before checking, so placeholders anywhere in
                        // the address still pass as long as the rest is an absolute http or https
                        // address.
                        if (!UsableUrl(url)) continue; // {count} in a path is still a usable page
                        rules.Add(new JsonObject
                        {
                            ["id"] = rid,
                            ["when"] = Text(r["when"], 16) == "atmost" ? "atmost" : "atleast",
                            ["value"] = Math.Clamp(Number(r["value"], 0), 0, MaxCount),
                            ["hold"] = Math.Clamp(Number(r["hold"], (int)DefaultHoldSeconds), 0, 3600),
                            ["url"] = url
                        });
                    }
                }

                // Reset is parsed and written back as HH:MM, so a bad value is saved as "00:00"
                // rather than kept.
                int resetMinutes = ResetMinutesOf(Text(c["reset"], 8));
                clean.Add(new JsonObject
                {
                    ["id"] = id,
                    ["name"] = name,
                    ["labels"] = Labels(c),
                    ["lines"] = lines,
                    ["reset"] = ResetText(resetMinutes),
                    ["capacity"] = Math.Clamp(Number(c["capacity"], 0), 0, MaxCount),
                    ["opentext"] = Text(c["opentext"], MaxNameLength).Trim(),
                    ["fulltext"] = Text(c["fulltext"], MaxNameLength).Trim(),
                    ["rules"] = rules
                });
            }
            return clean;
        }

        // The label list — the “labels” array when there is one, otherwise the older single
        // “label”. Names are lowercased and deduplicated here, once.
        private static JsonArray Labels(JsonObject c)
        {
            JsonArray kept = new JsonArray();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);

            void Keep(JsonNode node)
            {
                string l = Text(node, MaxLabels).Trim().ToLowerInvariant();
                if (l == "" || kept.Count >= MaxLabels) return;
                // Names are lowercased before this check, so "Car" and "car" keep a single entry.
                if (!seen.Add(l)) return; // two spellings of one name must never count twice
                kept.Add(l);
            }

            if (c["labels"] is JsonArray list)
            {
                foreach (JsonNode node in list) Keep(node);
            }
            else
            {
                Keep(c["label"]);
            }
            return kept;
        }

        // Rebuild the books from a freshly loaded file, carrying the live totals over by id: an
        // edited capacity or a changed name must not throw away the number someone is reading.
        public static CounterBook Build(JsonArray clean, CounterBook previous)
        {
            CounterBook book = new CounterBook();
            if (clean == null) return book;

            foreach (JsonNode node in clean)
            {
                JsonObject c = node as JsonObject;
                if (c == null) continue;

                Counter counter = new Counter
                {
                    Id = Text(c["id"], MaxLines),
                    Name = Text(c["name"], MaxNameLength),
                    ResetMinutes = ResetMinutesOf(Text(c["reset"], 8)),
                    Capacity = Number(c["capacity"], 0)
                };
                // The labels are run through Labels again, so a hand-edited file still gets
                // lowercased, deduplicated names.
                foreach (JsonNode node2 in Labels(c)) counter.Labels.Add(Text(node2, MaxLabels));
                if (c["lines"] is JsonArray lines)
                {
                    foreach (JsonNode node2 in lines)
                    {
                        counter.Lines.Add(new Line
                        {
                            Camera = Text(node2?["camera"], MaxLines),
                            Key = Text(node2?["line"], 32),
                            InRight = Text(node2?["in"], 8) != "left"
                        });
                    }
                }

                // The old counter is matched by id only, so a counter whose lines changed still
                // keeps its live totals.
                Counter old = previous?.Counters.Find(p => p.Id == counter.Id);
                if (c["rules"] is JsonArray rules)
                {
                    foreach (JsonNode node2 in rules)
                    {
                        Rule rule = new Rule
                        {
                            Id = Text(node2?["id"], MaxLines),
                            Url = Text(node2?["url"], MaxUrlLength),
                            AtLeast = Text(node2?["when"], 16) != "atmost",
                            Value = Number(node2?["value"], 0),
                            Hold = Number(node2?["hold"], (int)DefaultHoldSeconds)
                        };
                        Rule oldRule = old?.Rules.Find(p => p.Id == rule.Id);
                        // Since and Fired carry over only while the rule keeps its id, direction
                        // and threshold; a changed hold time keeps the old clock.
                        if (oldRule != null && oldRule.AtLeast == rule.AtLeast && oldRule.Value == rule.Value)
                        {
                            rule.Since = oldRule.Since;
                            rule.Fired = oldRule.Fired; // an edited threshold is a new rule and re-evaluates
                        }
                        counter.Rules.Add(rule);
                    }
                }
                if (old != null)
                {
                    counter.Count = old.Count;
                    counter.In = old.In;
                    counter.Out = old.Out;
                    // A changed reset time clears the stamp, so the next Roll stamps the new
                    // period without zeroing the carried count.
                    counter.Period = old.ResetMinutes == counter.ResetMinutes ? old.Period : "";
                }
                book.Counters.Add(counter);
            }
            return book;
        }

        // True when the count moved (worth a save). Crossings on an unknown line count nothing.
        public bool Crossing(string cameraIdent, string lineKey, bool right, string label, DateTime nowLocal)
        {
            bool changed = false;
            foreach (Counter c in Counters)
            {
                // An empty set counts every detection; a named set only on a match, compared
                // lowercase against the lowercased detection label.
                if (c.Labels.Count > 0 && !c.Labels.Contains((label ?? "").ToLowerInvariant())) continue;
                foreach (Line l in c.Lines)
                {
                    if (l.Camera != cameraIdent || l.Key != lineKey) continue;
                    // Roll before adjusting, so the first crossing after the reset time lands on a
                    // zeroed count instead of being wiped by the next Tick.
                    Roll(c, nowLocal);
                    if (right == l.InRight)
                    {
                        c.In++;
                        // In and Out keep growing as longs, but Count stays within 0..MaxCount, so
                        // In − Out can differ from Count once a limit or a hand correction has
                        // touched it.
                        c.Count = Math.Min(MaxCount, c.Count + 1);
                    }
                    else
                    {
                        c.Out++;
                        c.Count = Math.Max(0, c.Count - 1);
                    }
                    changed = true;
                    break; // one crossing adjusts a counter once, however many of its lines it owns
                }
            }
            return changed;
        }

        // A hand correction. Returns whether the id was known.
        public bool Set(string id, int value, DateTime nowLocal)
        {
            Counter c = Counters.Find(p => p.Id == id);
            if (c == null) return false;
            Roll(c, nowLocal);
            // A hand value outside 0..MaxCount is clamped, never rejected; In and Out are left as
            // they were.
            c.Count = Math.Clamp(value, 0, MaxCount);
            return true;
        }

        // Keep each rule's hold clock honest and say which rules newly fired.
        // Returned rules already have Fired set, so they cannot fire twice.
        public List<(Counter, Rule)> Tick(DateTime nowUtc, DateTime nowLocal, out bool changed)
        {
            var fired = new List<(Counter, Rule)>();
            changed = false;
            foreach (Counter c in Counters)
            {
                changed |= Roll(c, nowLocal);
                foreach (Rule r in c.Rules)
                {
                    bool held = r.AtLeast ? c.Count >= r.Value : c.Count <= r.Value;
                    if (!held)
                    {
                        // A rule that had fired and now stops holding changes the saved fired
                        // list, so it counts as a change worth saving.
                        changed |= r.Fired;
                        r.Since = null;
                        r.Fired = false;
                        continue;
                    }
                    // Restarts the hold clock when the condition has just begun or the clock has
                    // stepped back, so a hold can never be met early by a negative gap. A rule
                    // restored with MinValue keeps it, and Fired stops it firing again.
                    if (r.Since == null || nowUtc < r.Since.Value) r.Since = nowUtc;
                    if (r.Fired) continue;
                    // Hold 0 fires on the first tick the condition holds; hold 3 needs the
                    // condition seen for 3 seconds across ticks.
                    if ((nowUtc - r.Since.Value).TotalSeconds < r.Hold) continue;
                    r.Fired = true;
                    changed = true;
                    fired.Add((c, r));
                }
            }
            return fired;
        }

        // {count} {capacity} {free} {name} — free is capacity − count, never below 0.
        public static string Url(Counter c, Rule r)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            return (r.Url ?? "")
                .Replace("{count}", c.Count.ToString(inv), StringComparison.OrdinalIgnoreCase)
                .Replace("{capacity}", c.Capacity.ToString(inv), StringComparison.OrdinalIgnoreCase)
                .Replace("{free}", Math.Max(0, c.Capacity - c.Count).ToString(inv), StringComparison.OrdinalIgnoreCase)
                .Replace("{name}", Uri.EscapeDataString(c.Name ?? ""), StringComparison.OrdinalIgnoreCase);
        }

        // The local day the count belongs to, shifted back by the reset time.
        private static string PeriodOf(Counter counter, DateTime nowLocal)
        {
            return nowLocal.AddMinutes(-counter.ResetMinutes).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        }

        // Starts the count over once the period has moved past the stamped one. A counter
        // with no stamp yet only gets one; a clock that stepped back resets nothing.
        private static bool Roll(Counter c, DateTime nowLocal)
        {
            string period = PeriodOf(c, nowLocal);
            // The stamp is fixed-width yyyyMMdd, so an ordinal string compare orders periods by
            // date. An equal or earlier period returns false and leaves the totals alone.
            if (c.Period != "" && string.CompareOrdinal(period, c.Period) <= 0) return false;
            // The first stamp only records the period; a count restored or carried over is kept
            // rather than zeroed.
            if (c.Period != "")
            {
                c.Count = 0;
                c.In = 0;
                c.Out = 0;
            }
            c.Period = period;
            return true;
        }

        public JsonObject State()
        {
            JsonObject all = new JsonObject();
            foreach (Counter c in Counters)
            {
                JsonArray fired = new JsonArray();
                foreach (Rule r in c.Rules)
                {
                    if (r.Fired) fired.Add(r.Id);
                }
                all[c.Id] = new JsonObject { ["count"] = c.Count, ["in"] = c.In, ["out"] = c.Out, ["period"] = c.Period, ["fired"] = fired };
            }
            return new JsonObject { ["counters"] = all };
        }

        // A counter edited or deleted since the save simply has no entry. A rule saved as
        // fired comes back fired, so it is not fired again at start-up.
        public void Restore(JsonNode state)
        {
            if (state is not JsonObject o || o["counters"] is not JsonObject all) return;
            foreach (Counter c in Counters)
            {
                if (all[c.Id] is not JsonObject stored) continue;

                c.Count = Math.Clamp(Number(stored["count"], 0), 0, MaxCount);
                c.In = Math.Max(0, LongNumber(stored["in"], 0));
                c.Out = Math.Max(0, LongNumber(stored["out"], 0));
                // A stored stamp that is not exactly yyyyMMdd wide is simply “no stamp”.
                string stored_period = Text(stored["period"], 8);
                // Only the width is checked; a stored period with 8 other characters still becomes
                // the stamp.
                c.Period = stored_period.Length == 8 ? stored_period : "";

                if (stored["fired"] is JsonArray fired)
                {
                    foreach (JsonNode node in fired)
                    {
                        string ruleId = Text(node, MaxLines);
                        Rule r = c.Rules.Find(p => p.Id == ruleId);
                        if (r == null) continue;
                        r.Fired = true;
                        // MinValue makes any later hold check long satisfied, but Fired stays true
                        // until the condition stops holding.
                        r.Since = DateTime.MinValue;
                    }
                }
            }
        }

        internal static string Text(JsonNode node, int max)
        {
            // JsonNode.ToString() dumps the document; GetValue throws for an object where a
            // string was expected — a counters.json is human-editable.
            try { return node is JsonValue v && v.TryGetValue(out string s) && s != null && s.Length <= max ? s : ""; }
            catch { return ""; }
        }

        internal static int Number(JsonNode node, int fallback)
        {
            long n = LongNumber(node, fallback);
            // Clamping to the int range means an oversized number saturates instead of wrapping
            // round to a negative.
            return n > int.MaxValue ? int.MaxValue : n < int.MinValue ? int.MinValue : (int)n;
        }

        // Integers first, then doubles rounded and clamped, then numeric text. Non-finite
        // readings never count as valid.
        private static long LongNumber(JsonNode node, long fallback = 0)
        {
            try
            {
                if (node is not JsonValue v) return fallback;
                if (v.TryGetValue(out int i)) return i;
                if (v.TryGetValue(out long l)) return l;
                if (v.TryGetValue(out double d)) return double.IsNaN(d) || double.IsInfinity(d)
                    ? fallback : (long)Math.Round(Math.Clamp(d, -1e15, 1e15));
                if (v.TryGetValue(out string s) && long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed)) return parsed;
            }
            catch { /* keep the fallback */ }
            return fallback;
        }

        // Only a two-digit HH:MM parses; anything else is 0, midnight.
        private static int ResetMinutesOf(string text) =>
            TimeSpan.TryParseExact(text ?? "", @"hh\:mm", CultureInfo.InvariantCulture, out TimeSpan span)
                ? (int)span.TotalMinutes
                : 0;

        private static string ResetText(int minutes) =>
            (minutes / 60).ToString("00", CultureInfo.InvariantCulture) + ":" +
            (minutes % 60).ToString("00", CultureInfo.InvariantCulture);

        // An absolute http or https address once the {placeholders} are stripped.
        private static bool UsableUrl(string url) => url != "" &&
            Uri.TryCreate(url.Replace("{", "").Replace("}", ""), UriKind.Absolute, out Uri uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }
}
