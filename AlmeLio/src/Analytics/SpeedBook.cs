using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AlmeLio.Analytics
{
    // AVERAGE-SPEED (SECTION) TIMING. The operator marks two analytics lines on one camera
    // with the distance between them. A vehicle crossing the first and then the second
    // yields mean metres/second.
    //
    // Measurement: a timestamp is stored with whichever crossing arrived first and the NEXT
    // crossing of the same vehicle (same object id) on the other line closes the pair.
    // Direction is which line it crossed FIRST; crossing the same line again restarts the
    // clock. Pairs faster than MinSeconds or slower than MaxSeconds are dropped.
    internal sealed class SpeedBook
    {
        internal const int MaxTraps = 50;
        internal const double MinSeconds = 0.2; // under this is an ID collision, not a speed
        internal const double MaxSeconds = 120; // a trap left open this long isn't one vehicle

        internal sealed class Trap
        {
            public string Id, Name, Camera, First, Second;
            public double Metres;
            // Not persisted. An entry is one vehicle's crossing waiting for its other line:
            // object id → (whether it crossed the first line, UTC).
            public readonly Dictionary<long, (bool First, DateTime At)> Pending = [];
        }

        public readonly List<Trap> Traps = [];

        // A measured pair — what Crossing returns. The caller decides what a qualifying
        // speed means; this class only measures.
        internal readonly struct Measured(Trap trap, double speed, bool forward)
        {
            public readonly Trap Trap = trap;
            public readonly double Speed = speed;
            public readonly bool Forward = forward;
        }

        public static JsonArray Clean(JsonNode list)
        {
            JsonArray clean = [];
            if (list is not JsonArray items) return clean;

            HashSet<string> ids = new(StringComparer.Ordinal);
            foreach (JsonNode node in items)
            {
                if (clean.Count >= MaxTraps) break;
                if (node is not JsonObject t) continue;

                string id = CounterBook.Text(t["id"], 64);
                string name = CounterBook.Text(t["name"], 100).Trim();
                string camera = CounterBook.Text(t["camera"], 64);
                // The strings ARE the identity, so no case-folding or trimming.
                string first = CounterBook.Text(t["first"], 32);
                string second = CounterBook.Text(t["second"], 32);
                double metres = Metres(t["distance"]);
                // Equal first and second lines could never pair, because a pair needs the other
                // line.
                if (!IdPattern.IsMatch(id) || name == "" || camera == "" ||
                    first == "" || second == "" || first == second || metres <= 0 || !ids.Add(id)) continue;

                clean.Add(new JsonObject
                {
                    ["id"] = id, ["name"] = name, ["camera"] = camera,
                    ["first"] = first, ["second"] = second, ["distance"] = metres
                });
            }
            return clean;
        }

        // Built from a cleaned list. A pending vehicle keeps its clock when its trap still
        // watches the same camera and the same two lines; otherwise it is abandoned, not
        // attributed across the change.
        public static SpeedBook Build(JsonArray clean, SpeedBook previous = null)
        {
            SpeedBook book = new();
            if (clean == null) return book;
            foreach (JsonNode node in clean)
            {
                if (node is not JsonObject t) continue;

                Trap trap = new()
                {
                    Id = CounterBook.Text(t["id"], 64),
                    Name = CounterBook.Text(t["name"], 100),
                    Camera = CounterBook.Text(t["camera"], 64),
                    First = CounterBook.Text(t["first"], 32),
                    Second = CounterBook.Text(t["second"], 32),
                    Metres = Metres(t["distance"])
                };
                Trap old = previous?.Traps.Find(p => p.Id == trap.Id);
                // Any change to camera or either line drops the pending vehicles, since their
                // timestamps refer to the old lines; a changed distance keeps them.
                if (old != null && old.Camera == trap.Camera && old.First == trap.First && old.Second == trap.Second)
                {
                    foreach (KeyValuePair<long, (bool First, DateTime At)> pair in old.Pending)
                    {
                        trap.Pending[pair.Key] = pair.Value;
                    }
                }
                book.Traps.Add(trap);
            }
            return book;
        }

        // Every trap on this line that just PAIRED — each closed pair returned, since more than
        // one trap can watch the same two lines and each times the vehicle independently.
        // Crossing on an unknown line closes nothing. Empty = no completed measurement, one
        // line open, or a stale pair, so nothing allocates until a pair holds.
        public List<Measured> Crossing(string cameraIdent, string lineKey, long objectId, DateTime nowUtc)
        {
            List<Measured> pairs = null;
            foreach (Trap trap in Traps)
            {
                if (trap.Camera != cameraIdent) continue;
                if (lineKey != trap.First && lineKey != trap.Second) continue;

                // Forward marks the First line; the pair's direction is taken from start.First,
                // the line crossed first.
                bool forward = lineKey == trap.First;
                // Only a crossing on the opposite line closes a pair; crossing the same line again
                // overwrites the entry and restarts the clock.
                if (trap.Pending.TryGetValue(objectId, out (bool First, DateTime At) start) && start.First != forward)
                {
                    trap.Pending.Remove(objectId);
                    double seconds = (nowUtc - start.At).TotalSeconds;
                    // With 50 metres and 2.5 seconds the speed is 20 m/s. A pair outside 0.2–120
                    // seconds is still removed but gives no measurement.
                    if (seconds >= MinSeconds && seconds <= MaxSeconds)
                    {
                        (pairs ??= []).Add(new Measured(trap, trap.Metres / seconds, start.First));
                    }
                    // The closing crossing is not stored, so it cannot also start a new pair on
                    // this trap.
                    continue;
                }

                trap.Pending[objectId] = (forward, nowUtc);

                // Anything older than MaxSeconds can never close a pair. Pruned only once
                // the table has grown past 500 waiting vehicles.
                if (trap.Pending.Count > 500)
                {
                    // Keys are copied first because removing entries while enumerating the
                    // dictionary itself would throw.
                    foreach (long id in new List<long>(trap.Pending.Keys))
                    {
                        if ((nowUtc - trap.Pending[id].At).TotalSeconds > MaxSeconds) trap.Pending.Remove(id);
                    }
                }
            }
            return pairs ?? [];
        }

        // A metre count from anywhere. Values that are not a number, or outside 0.1–10000,
        // give 0 and the trap is dropped upstream.
        private static double Metres(JsonNode node)
        {
            try
            {
                if (node is not JsonValue v) return 0;
                // A double is tried first; numeric text parses with the invariant culture, so
                // "12.5" reads the same on any machine.
                double d = v.TryGetValue(out double dd) ? dd
                    : v.TryGetValue(out int i) ? i
                    : v.TryGetValue(out long l) ? l
                    : v.TryGetValue(out decimal m) ? (double)m
                    : v.TryGetValue(out string s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double p) ? p
                    : double.NaN;
                // Infinity fails the 10000 limit, so NaN is the only non-finite value needing its
                // own test.
                if (double.IsNaN(d) || d < 0.1 || d > 10000) return 0;
                // A third decimal is false precision, and rounding makes a hand-edited
                // “0.30000000000000004” round-trip as the number it means.
                return Math.Round(d, 2);
            }
            catch { return 0; }
        }

        private static readonly Regex IdPattern = new(@"^[A-Za-z0-9_-]{1,64}$", RegexOptions.CultureInvariant);
    }
}
