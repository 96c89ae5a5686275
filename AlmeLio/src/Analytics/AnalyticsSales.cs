using AlmeLio.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace AlmeLio.Analytics
{
    // Sales figures (a till's takings and how many sales there were) set beside the visitors counted
    // on lines, so a conversion can be worked out. One document per machine, at
    // <appdata>\XML\analytics-sales.json: {rev, sets:[{id, name, unit, step, rows:{day or hour: [amount, transactions]}}]}.
    // Days are YYYY-MM-DD and hours YYYY-MM-DDTHH, in the server's local time.
    internal sealed class AnalyticsSales
    {
        internal const int MaxSets = 50;
        internal const int MaxRows = 20000;
        private const int MaxNameLength = 100;
        private const int MaxUnitLength = 16;
        private const string DayFormat = "yyyy-MM-dd";
        private const string HourFormat = "yyyy-MM-dd'T'HH";

        public static readonly AnalyticsSales Instance = new AnalyticsSales();

        private readonly object _sync = new object();
        private List<SalesSet> _sets; // null = (re)load from disk
        private int _rev;

        public sealed class SalesSet
        {
            public string Id;
            public string Name;
            /// <summary>The currency, as the user writes it.</summary>
            public string Unit;
            /// <summary>"day" or "hour": what each figure covers.</summary>
            public string Step;
            /// <summary>Replaced whole on every change, never edited, so a reader may keep the one it has.</summary>
            public SortedDictionary<string, (double? Amount, double? Transactions)> Rows = new SortedDictionary<string, (double? Amount, double? Transactions)>(StringComparer.Ordinal);
        }

        public sealed class ConversionStep
        {
            /// <summary>UTC milliseconds of the step's start.</summary>
            public long Start;
            public double Visitors;
            public double? Amount;
            public double? Transactions;
        }

        public sealed class Conversion
        {
            public double Visitors;
            public double? Amount;
            public double? Transactions;
            public double? PerVisitor;
            /// <summary>Transactions over visitors, 0.25 = 25%.</summary>
            public double? Rate;
            public List<ConversionStep> Steps = new List<ConversionStep>();
        }

        public static string FilePath
        {
            get { return Path.Combine(Statics.AppDataPath, "XML", "analytics-sales.json"); }
        }

        /// <summary>The set with this id, else the one with this name; null when there is none.</summary>
        public SalesSet Find(string idOrName)
        {
            if (string.IsNullOrWhiteSpace(idOrName)) return null;
            lock (_sync)
            {
                return Lookup(idOrName.Trim());
            }
        }

        // {rev, sets:[{id, name, unit, step, rows, first, last}]}
        public string List()
        {
            lock (_sync)
            {
                var sets = new JsonArray();
                foreach (var s in Current())
                {
                    sets.Add(new JsonObject
                    {
                        ["id"] = s.Id, ["name"] = s.Name, ["unit"] = s.Unit, ["step"] = s.Step,
                        ["rows"] = s.Rows.Count,
                        ["first"] = s.Rows.Count > 0 ? s.Rows.Keys.First() : "",
                        ["last"] = s.Rows.Count > 0 ? s.Rows.Keys.Last() : ""
                    });
                }
                return new JsonObject { ["rev"] = _rev, ["sets"] = sets }.ToJsonString();
            }
        }

        // One set's figures from one day or hour to another, both included; a blank end is open.
        public string Rows(string idOrName, string from, string to)
        {
            var set = Find(idOrName);
            if (set == null) return "{\"error\":\"unknown sales\"}";
            from = (from ?? "").Trim();
            to = (to ?? "").Trim();
            var rows = new JsonArray();
            foreach (var r in set.Rows)
            {
                // A day as the end takes in every hour of it.
                if (from != "" && string.CompareOrdinal(r.Key, from) < 0) continue;
                if (to != "" && string.CompareOrdinal(r.Key, to) > 0 && !r.Key.StartsWith(to, StringComparison.Ordinal)) continue;
                rows.Add(new JsonArray(r.Key, r.Value.Amount, r.Value.Transactions));
            }
            return new JsonObject { ["id"] = set.Id, ["name"] = set.Name, ["unit"] = set.Unit, ["step"] = set.Step, ["rows"] = rows }.ToJsonString();
        }

        // Adds or changes figures: body {set, step, unit, rows:[{date, amount, transactions}]}. With create, a set
        // named that does not exist is made with the step and unit given.
        public string Put(JsonNode body, bool create)
        {
            var o = body as JsonObject;
            var rows = o?["rows"] as JsonArray;
            var which = (CounterBook.Text(o?["set"], MaxNameLength) is var w && w != "" ? w : CounterBook.Text(o?["id"], MaxNameLength)).Trim();
            if (rows == null || which == "") return "{\"error\":\"invalid\"}";
            lock (_sync)
            {
                var sets = Current();
                var set = Lookup(which);
                var added = false;
                if (set == null)
                {
                    if (!create) return "{\"error\":\"unknown sales\"}";
                    if (sets.Count >= MaxSets) return "{\"error\":\"toomany\"}";
                    set = new SalesSet
                    {
                        Id = NewId(), Name = which,
                        Unit = CounterBook.Text(o["unit"], MaxUnitLength).Trim(),
                        Step = CounterBook.Text(o["step"], 8) == "hour" ? "hour" : "day"
                    };
                    sets.Add(set);
                    added = true;
                }

                var sums = new Dictionary<string, (double? Amount, double? Transactions)>(StringComparer.Ordinal);
                var clear = new HashSet<string>(StringComparer.Ordinal);
                int skipped = 0;
                foreach (var row in rows)
                {
                    var key = Key(row?["date"], set.Step);
                    if (key == null || !Figure(row["amount"], out var amount) || !Figure(row["transactions"], out var transactions))
                    {
                        skipped++;
                        continue;
                    }
                    if (amount == null && transactions == null)
                    {
                        clear.Add(key);
                        continue;
                    }
                    sums.TryGetValue(key, out var sum);
                    sums[key] = (Plus(sum.Amount, amount), Plus(sum.Transactions, transactions));
                }

                var next = new SortedDictionary<string, (double? Amount, double? Transactions)>(set.Rows, StringComparer.Ordinal);
                int deleted = 0;
                foreach (var key in clear)
                {
                    if (!sums.ContainsKey(key) && next.Remove(key)) deleted++;
                }
                foreach (var kv in sums) next[kv.Key] = kv.Value;
                if (next.Count > MaxRows)
                {
                    if (added) sets.Remove(set);
                    return "{\"error\":\"toomany\"}";
                }

                var before = set.Rows;
                set.Rows = next;
                if (!Store(_rev + 1))
                {
                    set.Rows = before;
                    if (added) sets.Remove(set);
                    return "{\"error\":\"notsaved\"}";
                }
                return new JsonObject { ["rev"] = _rev, ["id"] = set.Id, ["saved"] = sums.Count, ["deleted"] = deleted, ["skipped"] = skipped }.ToJsonString();
            }
        }

        // Saves the list of sets the page holds, {rev, sets:[{id, name, unit, step}]}: a set keeps its figures by its
        // id, one without an id is new, and one left out is deleted with its figures.
        public string SaveSets(JsonNode incoming)
        {
            var o = incoming as JsonObject;
            var list = o?["sets"] as JsonArray;
            if (list == null) return "{\"error\":\"invalid\"}";
            lock (_sync)
            {
                var sets = Current();
                if (o["rev"] == null || CounterBook.Number(o["rev"], -1) != _rev)
                {
                    var echo = JsonNode.Parse(List());
                    echo["error"] = "conflict";
                    return echo.ToJsonString();
                }

                var next = new List<SalesSet>();
                foreach (var n in list)
                {
                    var name = CounterBook.Text(n?["name"], MaxNameLength).Trim();
                    if (name == "" || next.Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))) continue;
                    if (next.Count >= MaxSets) return "{\"error\":\"toomany\"}";
                    var id = CounterBook.Text(n["id"], 64);
                    var old = sets.FirstOrDefault(s => s.Id == id);
                    next.Add(new SalesSet
                    {
                        Id = old?.Id ?? NewId(), Name = name,
                        Unit = CounterBook.Text(n["unit"], MaxUnitLength).Trim(),
                        Step = CounterBook.Text(n["step"], 8) == "hour" ? "hour" : "day",
                        Rows = old?.Rows ?? new SortedDictionary<string, (double? Amount, double? Transactions)>(StringComparer.Ordinal)
                    });
                }

                var before = _sets;
                _sets = next;
                if (!Store(_rev + 1))
                {
                    _sets = before;
                    return "{\"error\":\"notsaved\"}";
                }
                return List();
            }
        }

        public string Delete(string idOrName)
        {
            lock (_sync)
            {
                var set = string.IsNullOrWhiteSpace(idOrName) ? null : Lookup(idOrName.Trim());
                if (set == null) return "{\"error\":\"unknown sales\"}";
                var sets = Current();
                int at = sets.IndexOf(set);
                sets.RemoveAt(at);
                if (!Store(_rev + 1))
                {
                    sets.Insert(at, set);
                    return "{\"error\":\"notsaved\"}";
                }
                return new JsonObject { ["rev"] = _rev, ["id"] = set.Id, ["deleted"] = true }.ToJsonString();
            }
        }

        /// <summary>
        /// Visitors per day (or hour) from the line totals set against the set's figures, over
        /// [from, to) in steps that start at local midnight (or on the hour) for a place
        /// <paramref name="tzMinutes"/> east of UTC. The sales and rate are set against the
        /// visitors of the steps that have figures only.
        /// </summary>
        public static Conversion Compute(List<HourTotalRow> totals, SalesSet set, bool daily, long fromMs, long toMs, int tzMinutes)
        {
            var result = new Conversion();
            long len = daily ? 86400000L : 3600000L;
            long shift = tzMinutes * 60000L;
            long first = (long)Math.Floor((fromMs + shift) / (double)len) * len - shift;
            for (long start = first; start < toMs && result.Steps.Count < 50000; start += len)
            {
                result.Steps.Add(new ConversionStep { Start = start });
            }
            if (result.Steps.Count == 0) return result;

            ConversionStep StepAt(long ms)
            {
                long i = (long)Math.Floor((ms - first) / (double)len);
                return i >= 0 && i < result.Steps.Count ? result.Steps[(int)i] : null;
            }

            foreach (var t in totals ?? new List<HourTotalRow>())
            {
                var step = StepAt(t.Hour * 3600000L);
                if (step != null) step.Visitors += t.Value;
            }

            var rows = set?.Rows;
            if (rows != null)
            {
                foreach (var r in rows)
                {
                    // The figure's local day or hour, placed by the same offset as the steps.
                    if (!DateTime.TryParseExact(r.Key, r.Key.Length > 10 ? HourFormat : DayFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var local)) continue;
                    var step = StepAt((long)(local - DateTime.UnixEpoch).TotalMilliseconds - shift);
                    if (step == null) continue;
                    step.Amount = Plus(step.Amount, r.Value.Amount);
                    step.Transactions = Plus(step.Transactions, r.Value.Transactions);
                }
            }

            double amountVisitors = 0, transactionVisitors = 0;
            foreach (var step in result.Steps)
            {
                result.Visitors += step.Visitors;
                if (step.Amount != null)
                {
                    result.Amount = Plus(result.Amount, step.Amount);
                    amountVisitors += step.Visitors;
                }
                if (step.Transactions != null)
                {
                    result.Transactions = Plus(result.Transactions, step.Transactions);
                    transactionVisitors += step.Visitors;
                }
            }
            if (result.Amount != null && amountVisitors > 0) result.PerVisitor = result.Amount / amountVisitors;
            if (result.Transactions != null && transactionVisitors > 0) result.Rate = result.Transactions / transactionVisitors;
            return result;
        }

        /// <summary>True when every amount of the set is a whole number, so money is shown without cents.</summary>
        public static bool Whole(SalesSet set)
        {
            var rows = set?.Rows;
            if (rows == null) return true;
            foreach (var r in rows.Values)
            {
                if (r.Amount != null && Math.Abs(r.Amount.Value - Math.Round(r.Amount.Value)) > 1e-9) return false;
            }
            return true;
        }

        public static string Money(double value, string unit, bool round, CultureInfo culture)
        {
            var text = value.ToString(round ? "N0" : "N2", culture ?? CultureInfo.InvariantCulture);
            return string.IsNullOrEmpty(unit) ? text : text + " " + unit;
        }

        // ---- storage -----------------------------------------------------------------

        private SalesSet Lookup(string idOrName)
        {
            var sets = Current();
            return sets.FirstOrDefault(s => s.Id == idOrName)
                   ?? sets.FirstOrDefault(s => string.Equals(s.Name, idOrName, StringComparison.OrdinalIgnoreCase));
        }

        private List<SalesSet> Current()
        {
            if (_sets != null) return _sets;
            var sets = new List<SalesSet>();
            int rev = 0;
            try
            {
                if (File.Exists(FilePath) && JsonNode.Parse(File.ReadAllText(FilePath)) is JsonObject doc)
                {
                    rev = Math.Max(0, CounterBook.Number(doc["rev"], 0));
                    foreach (var n in doc["sets"] as JsonArray ?? new JsonArray())
                    {
                        var id = CounterBook.Text(n?["id"], 64);
                        var name = CounterBook.Text(n?["name"], MaxNameLength);
                        if (id == "" || name == "") continue;
                        var set = new SalesSet { Id = id, Name = name, Unit = CounterBook.Text(n["unit"], MaxUnitLength), Step = CounterBook.Text(n["step"], 8) == "hour" ? "hour" : "day" };
                        if (n["rows"] is JsonObject rows)
                        {
                            foreach (var r in rows)
                            {
                                var pair = r.Value as JsonArray;
                                if (pair == null || pair.Count < 2 || !Figure(pair[0], out var a) || !Figure(pair[1], out var t) || (a == null && t == null)) continue;
                                set.Rows[r.Key] = (a, t);
                            }
                        }
                        sets.Add(set);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Analytics sales could not be read - starting with none");
            }
            _sets = sets;
            _rev = rev;
            return _sets;
        }

        // Writes the document with the given revision (temp file and move, so a crash leaves the old one).
        private bool Store(int rev)
        {
            var sets = new JsonArray();
            foreach (var s in _sets)
            {
                var rows = new JsonObject();
                foreach (var r in s.Rows) rows[r.Key] = new JsonArray(r.Value.Amount, r.Value.Transactions);
                sets.Add(new JsonObject { ["id"] = s.Id, ["name"] = s.Name, ["unit"] = s.Unit, ["step"] = s.Step, ["rows"] = rows });
            }
            try
            {
                string path = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path + ".tmp", new JsonObject { ["rev"] = rev, ["sets"] = sets }.ToJsonString(), new UTF8Encoding(false));
                File.Move(path + ".tmp", path, true);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Analytics sales could not be saved");
                return false;
            }
            _rev = rev;
            return true;
        }

        private static string NewId() => Guid.NewGuid().ToString("N").Substring(0, 16);

        // The day or hour a row is for: YYYY-MM-DD, YYYY-MM-DD HH:mm, ISO 8601 or Unix ms, in the server's local time.
        private static string Key(JsonNode date, string step)
        {
            DateTime local;
            string text = date is JsonValue v ? v.ToString().Trim() : "";
            if (text == "") return null;
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long ms) && text.Length > 8)
            {
                if (ms < 0 || ms > 253402300799999L) return null;
                local = DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;
            }
            else if (DateTime.TryParseExact(text, new[] { DayFormat, "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH", HourFormat }, CultureInfo.InvariantCulture, DateTimeStyles.None, out local))
            {
            }
            else if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var iso))
            {
                local = iso.LocalDateTime;
            }
            else
            {
                return null;
            }
            return local.ToString(step == "hour" ? HourFormat : DayFormat, CultureInfo.InvariantCulture);
        }

        // A missing or null figure is null; anything else must be a finite number of zero or more.
        private static bool Figure(JsonNode node, out double? value)
        {
            value = null;
            if (node == null) return true;
            if (node is not JsonValue v) return false;
            double d;
            try
            {
                if (!v.TryGetValue(out d))
                {
                    if (v.TryGetValue(out long l)) d = l;
                    else if (!(v.TryGetValue(out string s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d))) return false;
                }
            }
            catch { return false; }
            if (double.IsNaN(d) || double.IsInfinity(d) || d < 0) return false;
            value = d;
            return true;
        }

        private static double? Plus(double? a, double? b) => a == null ? b : b == null ? a : a + b;
    }
}
