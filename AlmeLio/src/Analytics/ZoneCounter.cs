using System;
using System.Collections.Generic;
using System.Globalization;
using AlmeLio.Objects;

namespace AlmeLio.Analytics
{
    /// <summary>
    /// Counts detected objects per zone and per camera. When a count changes, an event is emitted
    /// for that count. All counts are emitted again on a periodic heartbeat.
    /// </summary>
    internal sealed class ZoneCounter
    {
        private const int HeartbeatSeconds = 60;

        private readonly Camera _camera;
        private readonly Func<string> _mapKey;
        private readonly Action<AnalyticsEvent> _emit;
        private string _lastMapKey;
        private readonly Func<int, string> _zoneName;

        private readonly Dictionary<(int, string), int> _current = new();
        private readonly Dictionary<(int, string), int> _last = new();
        private readonly Dictionary<string, int> _lastCamera = new();
        private readonly Dictionary<(int, string), int> _waiting = new();
        private readonly Dictionary<(int, string), int> _lastWaiting = new();
        private DateTime _lastFull = DateTime.MinValue;

        private volatile string[] _summary = Array.Empty<string>();
        private volatile (int zone, string label, int count)[] _live = Array.Empty<(int, string, int)>();

        public ZoneCounter(Camera camera, Func<string> mapKey, Action<AnalyticsEvent> emit, Func<int, string> zoneName) { _camera = camera; _mapKey = mapKey; _emit = emit; _zoneName = zoneName; }

        /// <summary>What is in each zone right now, one line each.</summary>
        public string[] Summary => _summary;
        /// <summary>What is in each zone right now: each label in each zone and how many.</summary>
        public (int zone, string label, int count)[] Live => _live;

        /// <summary>Start counting a detection run.</summary>
        public void Begin() { _current.Clear(); _waiting.Clear(); }

        /// <summary>Drop every count to zero and commit that.</summary>
        public void Clear() { Begin(); Commit(); }

        /// <summary>Count one object in a zone (0 = no zone). A queued object is one that is waiting there.</summary>
        public void Add(int zone, string label, bool waiting = false)
        {
            var key = (zone, label);
            // Counts accumulate per (zone, label) until the next Commit or Begin.
            _current[key] = _current.TryGetValue(key, out var n) ? n + 1 : 1;
            if (waiting) _waiting[key] = _waiting.TryGetValue(key, out var q) ? q + 1 : 1;
        }

        /// <summary>Emit events for whatever changed since the last commit (everything on a heartbeat) and refresh the live summary.</summary>
        public void Commit()
        {
            // An exception is logged instead of thrown. The finally block still clears the working
            // counts, so the next run starts empty.
            try
            {
                var key = _mapKey() ?? "";
                var now = DateTime.UtcNow;
                // A new map key wipes the previous-state tables, so every count is emitted fresh
                // instead of being compared against zones from another map.
                if (key != _lastMapKey) { _lastMapKey = key; _last.Clear(); _lastWaiting.Clear(); }
                // The first Commit always counts as a heartbeat because _lastFull starts at
                // DateTime.MinValue. A heartbeat re-emits every count, unchanged ones included.
                var heartbeat = (now - _lastFull).TotalSeconds >= HeartbeatSeconds;
                if (heartbeat) _lastFull = now;

                // Keys seen last time but absent in this run are set to zero, so a zone that
                // empties emits one zero event. After that the zero is unchanged and stays quiet
                // until a heartbeat.
                foreach (var k in new List<(int, string)>(_last.Keys)) if (!_current.ContainsKey(k)) _current[k] = 0;
                foreach (var kv in _current)
                {
                    if (!heartbeat && _last.TryGetValue(kv.Key, out var v) && v == kv.Value) continue;
                    _last[kv.Key] = kv.Value;
                    _emit(new AnalyticsEvent { Type = AnalyticsEventType.ZoneCount, TimeUtc = now, Zone = kv.Key.Item1, Label = kv.Key.Item2, Count = kv.Value });
                }

                // Queue counts follow the same change-or-heartbeat rule as zone counts, in a table
                // of their own.
                foreach (var k in new List<(int, string)>(_lastWaiting.Keys)) if (!_waiting.ContainsKey(k)) _waiting[k] = 0;
                foreach (var kv in _waiting)
                {
                    if (!heartbeat && _lastWaiting.TryGetValue(kv.Key, out var p) && p == kv.Value) continue;
                    _lastWaiting[kv.Key] = kv.Value;
                    _emit(new AnalyticsEvent { Type = AnalyticsEventType.ZoneQueue, TimeUtc = now, Zone = kv.Key.Item1, Label = kv.Key.Item2, Count = kv.Value });
                }

                // Per-camera totals (detections across all zones), overall and per label.
                var cameraTotals = new Dictionary<string, int> { [""] = 0 };
                // Totals are summed from _last, which now matches this run. Entries of zero or
                // below are skipped. The "" key holds the grand total. For example, zone 1 with 2
                // "car" and zone 2 with 1 "car" give {"": 3, "car": 3}.
                foreach (var kv in _last)
                {
                    if (kv.Value <= 0) continue;
                    var label = kv.Key.Item2 ?? "";
                    cameraTotals[""] += kv.Value;
                    if (label != "") cameraTotals[label] = cameraTotals.TryGetValue(label, out var ce) ? ce + kv.Value : kv.Value;
                }
                // A label that vanished is carried as zero so that _lastCamera records the drop.
                // Only positive totals are emitted, so a camera total never produces a zero event.
                foreach (var k in new List<string>(_lastCamera.Keys)) if (!cameraTotals.ContainsKey(k)) cameraTotals[k] = 0;
                foreach (var kv in cameraTotals)
                {
                    if (!heartbeat && _lastCamera.TryGetValue(kv.Key, out var pc) && pc == kv.Value) continue;
                    _lastCamera[kv.Key] = kv.Value;
                    if (kv.Value > 0) _emit(new AnalyticsEvent { Type = AnalyticsEventType.CameraCount, TimeUtc = now, Label = kv.Key, Count = kv.Value });
                }

                // Live overlay list: zones that hold something, in zone order.
                var lines = new List<string>();
                var byZone = new SortedDictionary<int, List<string>>();
                var live = new List<(int zone, string label, int count)>();
                foreach (var kv in _last)
                {
                    if (kv.Value <= 0) continue;
                    live.Add((kv.Key.Item1, kv.Key.Item2, kv.Value));
                    // SortedDictionary keeps the zones in ascending order, so zone 0 (no zone)
                    // comes first, without a name prefix.
                    if (!byZone.TryGetValue(kv.Key.Item1, out var labels)) byZone[kv.Key.Item1] = labels = new List<string>();
                    labels.Add(kv.Value.ToString(CultureInfo.InvariantCulture) + " " + AI.ObjectController.Translate(kv.Key.Item2));
                }
                foreach (var zone in byZone)
                {
                    zone.Value.Sort(StringComparer.CurrentCulture);
                    var name = zone.Key == 0 ? "" : _zoneName(zone.Key);
                    // A numbered zone with no name falls back to its number, for example "3: 2
                    // car".
                    if (string.IsNullOrEmpty(name) && zone.Key != 0) name = zone.Key.ToString(CultureInfo.InvariantCulture);
                    lines.Add((name == "" ? "" : name + ": ") + string.Join(", ", zone.Value));
                }
                // The whole arrays are swapped in one step, so readers of Summary and Live see
                // either the old snapshot or the new one, never a half-built list.
                _summary = lines.ToArray();
                _live = live.ToArray();
            }
            catch (Exception ex) { AlmeLio.Utilities.Logger.LogException(ex, _camera, "Commit"); }
            finally { _current.Clear(); _waiting.Clear(); }
        }
    }
}
