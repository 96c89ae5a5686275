using System;
using System.Collections.Generic;

namespace AlmeLio.Analytics
{
    /// <summary>
    /// Adds up, per class and per UTC hour, how long objects stood in each cell of the heat grid.
    /// A detection pass is a sample when at least a second has passed since the last one; each
    /// footprint of a sample adds the seconds since then (at most a few) to its cell. A finished
    /// hour is handed to the store callback once the clock moves into the next.
    /// </summary>
    internal sealed class HeatAccumulator
    {
        private const double SampleSeconds = 1d;
        private const double MaxGapSeconds = 5d;

        private readonly Dictionary<string, float[]> _grids = new Dictionary<string, float[]>(StringComparer.Ordinal);
        private long _hour = -1;
        private DateTime _lastSample = DateTime.MinValue;
        private float _weight;
        private bool _sampling;

        /// <summary>Starts a pass; more than 0 when this pass is a sample and footprints should be added.</summary>
        public int Begin(DateTime nowUtc, Action<string, long, float[], DateTime> store)
        {
            Roll(nowUtc, store);
            _sampling = false;
            if (_lastSample == DateTime.MinValue || nowUtc < _lastSample)
            {
                // The first pass, or one after a pause or a clock step back, only starts the clock.
                _lastSample = nowUtc;
                return 0;
            }
            var gap = (nowUtc - _lastSample).TotalSeconds;
            if (gap < SampleSeconds) return 0;
            _lastSample = nowUtc;
            _weight = (float)Math.Min(gap, MaxGapSeconds);
            _sampling = true;
            return 1;
        }

        /// <summary>One footprint at (x, y) of a frame w by h.</summary>
        public void Add(string label, int x, int y, int w, int h)
        {
            if (!_sampling || w <= 0 || h <= 0) return;
            int col = Math.Clamp(x * AnalyticsHeat.Columns / w, 0, AnalyticsHeat.Columns - 1);
            int row = Math.Clamp(y * AnalyticsHeat.Rows / h, 0, AnalyticsHeat.Rows - 1);
            label ??= "";
            if (!_grids.TryGetValue(label, out var grid)) _grids[label] = grid = new float[AnalyticsHeat.Cells];
            grid[row * AnalyticsHeat.Columns + col] += _weight;
        }

        /// <summary>Ends a pass.</summary>
        public void End(DateTime nowUtc, Action<string, long, float[], DateTime> store)
        {
            _sampling = false;
            Roll(nowUtc, store);
        }

        /// <summary>Stores what the current hour holds so far and starts it afresh.</summary>
        public void Flush(DateTime nowUtc, Action<string, long, float[], DateTime> store)
        {
            foreach (var kv in _grids)
            {
                store(kv.Key, _hour, kv.Value, nowUtc);
            }
            _grids.Clear();
        }

        /// <summary>Stops sampling until the next pass; the time in between is not counted.</summary>
        public void Pause()
        {
            _sampling = false;
            _lastSample = DateTime.MinValue;
        }

        private void Roll(DateTime nowUtc, Action<string, long, float[], DateTime> store)
        {
            long hour = new DateTimeOffset(DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc)).ToUnixTimeSeconds() / 3600;
            if (hour == _hour) return;
            if (_hour >= 0) Flush(nowUtc, store);
            _grids.Clear();
            _hour = hour;
        }
    }
}
