/*
 * Reads the analytics database back for charts, tables and exports. Every query first awaits
 * Ready, which starts the writer and waits for the file to open, and gives an empty result (or -1
 * for Clear) when it did not open or the store is closing. Hour totals are read as stored and
 * turned into time series by ToSeries. FineSeries rebuilds finer buckets straight from the visit
 * and crossing rows, through FineAdd, FineSpan and FineMax, which share one dictionary keyed by
 * source, label and metric. Lists of source ids are written into the SQL as invariant-culture
 * integers, and every other value is passed as a parameter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AlmeLio.Utilities;

namespace AlmeLio.Analytics
{
    public sealed partial class AnalyticsStore
    {
        // ---- Reading -----------------------------------------------------------------

        public async Task<List<AnalyticsSourceRow>> Sources()
        {
            // Ready is false while closing or when the file could not be opened; the caller then
            // gets an empty list rather than an exception.
            if (!await Ready().ConfigureAwait(false))
            {
                return new List<AnalyticsSourceRow>();
            }
            return await _db.Table<AnalyticsSourceRow>().ToListAsync().ConfigureAwait(false);
        }

        /// Adds sources that are not stored yet, so zones and lines without any events still show
        /// up. Existing rows are left as they are.
        public async Task EnsureSources(IEnumerable<AnalyticsSourceRow> sources)
        {
            if (!await Ready().ConfigureAwait(false))
            {
                return;
            }

            long t = Ms(DateTime.UtcNow);
            foreach (var s in sources)
            {
                // A row without a camera identity cannot be keyed, so it is skipped.
                if (s == null || string.IsNullOrEmpty(s.CameraIdent))
                {
                    continue;
                }

                // Kind 0 is the camera itself and needs no key. Zones and lines are told apart
                // within a camera only by SourceKey, so one without a key is skipped.
                if (s.Kind != 0 && string.IsNullOrEmpty(s.SourceKey))
                {
                    continue;
                }

                // INSERT OR IGNORE relies on the ux_source index: a row with the same camera, kind
                // and key is left untouched. A null key is stored as "", the same key that Write
                // uses for a camera's own row.
                await _db.ExecuteAsync(
                    "INSERT OR IGNORE INTO Source(CameraIdent,Kind,SourceKey,Number,Name,CameraName,FirstUtc,LastUtc) "
                    + "VALUES(?,?,?,?,?,?,?,?)",
                    s.CameraIdent, s.Kind, s.SourceKey ?? "", s.Number, s.Name ?? "", s.CameraName ?? "", t, t)
                    .ConfigureAwait(false);
            }
        }

        /// Hour totals of the sources over [from hour, to hour), for one metric (negative for all)
        /// and optionally one label.
        public async Task<List<HourTotalRow>> Totals(IEnumerable<int> sourceIds, long fromHour, long toHourExclusive,
            int metric, string label)
        {
            var rows = new List<HourTotalRow>();
            if (!await Ready().ConfigureAwait(false))
            {
                return rows;
            }

            var ids = new StringBuilder();
            foreach (var id in sourceIds)
            {
                // Ids are joined as invariant-culture integers, so 3, 7 and 12 become "3,7,12"
                // inside the IN list.
                ids.Append(ids.Length > 0 ? "," : "").Append(id.ToString(CultureInfo.InvariantCulture));
            }

            // With no ids there is nothing to ask for, so the database is not queried.
            if (ids.Length == 0)
            {
                return rows;
            }

            var sql = new StringBuilder("SELECT * FROM HourTotal WHERE SourceId IN (").Append(ids)
                .Append(") AND Hour >= ? AND Hour < ?");
            var args = new List<object> {fromHour, toHourExclusive};
            // A negative metric drops the metric filter and returns every metric; MetricFromName
            // gives -1 for an unknown name.
            if (metric >= 0)
            {
                sql.Append(" AND Metric = ?");
                args.Add(metric);
            }

            // A null label means all labels. An empty string selects only rows stored without a
            // label, since Write stores a missing label as "".
            if (label != null)
            {
                sql.Append(" AND Label = ?");
                args.Add(label);
            }

            // Rows come back in hour order, but with all sources, labels and metrics mixed
            // together; ToSeries separates them.
            sql.Append(" ORDER BY Hour");
            return await _db.QueryAsync<HourTotalRow>(sql.ToString(), args.ToArray()).ConfigureAwait(false);
        }

        /// Turns hour totals into series, per hour or per local day (tzMinutes from UTC). Metrics
        /// that are maxima keep the largest value, the others are added up.
        public static List<Series> ToSeries(IEnumerable<HourTotalRow> rows, bool byDay, int tzMinutes)
        {
            // Each (source, label, metric) gets its own buckets keyed by Unix milliseconds; the
            // SortedDictionary keeps each series' points in time order.
            var map = new Dictionary<(int, string, int), SortedDictionary<long, double>>();
            foreach (var row in rows)
            {
                // Per hour, a point sits at the start of its UTC hour in milliseconds.
                long at = row.Hour * 3600000L;
                if (byDay)
                {
                    // The hour is shifted into local time, floored to a local day, and that day's
                    // local midnight is turned back into UTC milliseconds. Example: with tzMinutes
                    // 120, the hour starting 23:00 UTC on day D gives localDay D+1, and the point
                    // lands at 22:00 UTC on day D, which is local midnight.
                    long localDay = (long) Math.Floor((row.Hour * 3600L + tzMinutes * 60L) / 86400d);
                    at = (localDay * 86400L - tzMinutes * 60L) * 1000L;
                }

                var key = (row.SourceId, row.Label ?? "", row.Metric);
                if (!map.TryGetValue(key, out var buckets))
                {
                    map[key] = buckets = new SortedDictionary<long, double>();
                }

                // A bucket not seen yet reads as 0. For maxima (as HourTotalRow.IsMax decides) a
                // day keeps its largest hour; otherwise the hours are summed, so a day's objects
                // are the total of its 24 hours.
                buckets.TryGetValue(at, out double current);
                buckets[at] = HourTotalRow.IsMax(row.Metric) ? Math.Max(current, row.Value) : current + row.Value;
            }

            var list = new List<Series>();
            foreach (var kv in map)
            {
                var series = new Series { SourceId = kv.Key.Item1, Label = kv.Key.Item2, Metric = kv.Key.Item3 };
                foreach (var bucket in kv.Value)
                {
                    series.Points.Add(new KeyValuePair<long, double>(bucket.Key, bucket.Value));
                }

                list.Add(series);
            }

            // Sorted by source, then metric, then label by ordinal, so callers get a stable order
            // no matter how the dictionary enumerates.
            list.Sort((a, b) => a.SourceId != b.SourceId ? a.SourceId.CompareTo(b.SourceId)
                : a.Metric != b.Metric ? a.Metric.CompareTo(b.Metric)
                : string.CompareOrdinal(a.Label, b.Label));
            return list;
        }

        /// For each pair of zones, how many visits to a zone came from the other one. A
        /// FromSourceId of 0 means no previous zone was recorded.
        public async Task<List<Flow>> ZoneFlow(IEnumerable<int> zoneSourceIds, long fromMs, long toMs,
            string label)
        {
            var result = new List<Flow>();
            // An empty or reversed span returns nothing without touching the database.
            if (toMs <= fromMs || !await Ready().ConfigureAwait(false))
            {
                return result;
            }

            var ids = new StringBuilder();
            foreach (var id in zoneSourceIds)
            {
                ids.Append(ids.Length > 0 ? "," : "").Append(id.ToString(CultureInfo.InvariantCulture));
            }

            if (ids.Length == 0)
            {
                return result;
            }

            // Each stored visit counts once toward its (previous zone, zone) pair, filtered by
            // entry time, with the most frequent pairs first. Write stores 0 as the previous zone
            // when the event named none.
            var sql = new StringBuilder("SELECT FromZoneSourceId AS FromSourceId, ZoneSourceId AS ToSourceId, "
                + "COUNT(*) AS Count FROM ZoneVisit WHERE ZoneSourceId IN (").Append(ids)
                .Append(") AND EnterUtc >= ? AND EnterUtc < ?");
            var args = new List<object> {fromMs, toMs};
            if (label != null)
            {
                sql.Append(" AND Label = ?");
                args.Add(label);
            }

            sql.Append(" GROUP BY FromZoneSourceId, ZoneSourceId ORDER BY COUNT(*) DESC");
            return await _db.QueryAsync<Flow>(sql.ToString(), args.ToArray()).ConfigureAwait(false);
        }

        /// The heat map for a camera over [from hour, to hour): the grids of each hour added
        /// together.
        public async Task<float[]> Heat(int cameraSourceId, long fromHour, long toHourExclusive, string label)
        {
            // A zeroed grid is returned when nothing matches, so callers always receive a
            // full-size grid.
            var sum = new float[3072];
            if (toHourExclusive <= fromHour || !await Ready().ConfigureAwait(false))
            {
                return sum;
            }

            // A null label sums the camera's hourly grids of every label; otherwise only that
            // label's grids.
            var rows = label == null
                ? await _db.QueryAsync<HeatHourRow>(
                    "SELECT * FROM HeatHour WHERE CameraSourceId = ? AND Hour >= ? AND Hour < ?",
                    cameraSourceId, fromHour, toHourExclusive).ConfigureAwait(false)
                : await _db.QueryAsync<HeatHourRow>(
                    "SELECT * FROM HeatHour WHERE CameraSourceId = ? AND Hour >= ? AND Hour < ? AND Label = ?",
                    cameraSourceId, fromHour, toHourExclusive, label).ConfigureAwait(false);

            foreach (var r in rows)
            {
                // AddInto unpacks each stored grid and adds it cell by cell into sum.
                AnalyticsHeat.AddInto(sum, r.Data);
            }

            return sum;
        }

        /// The counter's buckets in the span, plus the value of the last bucket before it as a
        /// starting point.
        public async Task<(List<CounterBucketRow> Buckets, int Seed)> CounterHistory(string counterId,
            long fromMs, long toMs)
        {
            if (string.IsNullOrEmpty(counterId) || toMs <= fromMs
                || !await Ready().ConfigureAwait(false))
            {
                return (new List<CounterBucketRow>(), 0);
            }

            // Buckets are five minutes (300000 ms), as Write stores them. Using toMs - 1 makes the
            // end exclusive: fromMs 600000 and toMs 900000 give first = last = 2, so only the
            // bucket starting at 600000 is read.
            long first = fromMs / 300000L;
            long last = (toMs - 1) / 300000L;
            var rows = await _db.QueryAsync<CounterBucketRow>(
                "SELECT * FROM CounterBucket WHERE CounterId = ? AND Bucket >= ? AND Bucket <= ? ORDER BY Bucket "
                + "LIMIT 120000",
                counterId, first, last).ConfigureAwait(false);
            // The newest bucket before the span holds the counter's value at its start, so a chart
            // can begin from it instead of from zero. It is 0 when no earlier bucket exists.
            var seed = await _db.QueryAsync<CounterBucketRow>(
                "SELECT * FROM CounterBucket WHERE CounterId = ? AND Bucket < ? ORDER BY Bucket DESC LIMIT 1",
                counterId, first).ConfigureAwait(false);
            return (rows, seed.Count > 0 ? seed[0].Value : 0);
        }

        /// Series over [from, to) in buckets of stepMs, built from the stored visits and crossings:
        /// counts go into the bucket where they happened, seconds into every bucket a presence
        /// covers, and the stay and wait metrics hold the most overlapping visits in each bucket.
        public async Task<List<Series>> FineSeries(IEnumerable<int> sourceIds, long fromMs, long toMs,
            long stepMs, string label)
        {
            var list = new List<Series>();
            // A step of zero or less would divide by zero in the bucket arithmetic below.
            if (stepMs <= 0 || toMs <= fromMs || !await Ready().ConfigureAwait(false))
            {
                return list;
            }

            var idText = new StringBuilder();
            foreach (var id in sourceIds)
            {
                idText.Append(idText.Length > 0 ? "," : "").Append(id.ToString(CultureInfo.InvariantCulture));
            }

            if (idText.Length == 0)
            {
                return list;
            }

            // Visits that began up to a day before the span are read too, so the part of them
            // inside it still counts.
            long lookBack = fromMs - 86400000L;
            // first is fromMs floored to a whole step. For example, fromMs 90000 with stepMs 60000
            // gives 60000. The output keeps buckets from there on, so the first one may begin
            // before fromMs.
            long first = fromMs / stepMs * stepMs;
            // map holds the output. stays and waits collect spans per zone and label, and FineMax
            // later turns them into the largest number overlapping in each bucket.
            var map = new Dictionary<(int, string, int), SortedDictionary<long, double>>();
            var stays = new Dictionary<(int, string), List<(long, long)>>(); // span, clipped at toMs
            var waits = new Dictionary<(int, string), List<(long, long)>>(); // from 5 seconds after entering

            // Object visits that end after fromMs and began within the look-back, capped at 250000
            // rows.
            var objects = await _db.QueryAsync<ObjectVisitRow>(
                "SELECT * FROM ObjectVisit WHERE CameraSourceId IN (" + idText + ") AND StartUtc >= ? AND StartUtc < ? AND EndUtc > ? LIMIT ?",
                lookBack, toMs, fromMs, 250000).ConfigureAwait(false);
            foreach (var v in objects)
            {
                if (!FineKeep(v.Label, label))
                {
                    continue;
                }

                // An arrival (metric 0) counts only when the visit started inside the span. A
                // visit carried in from before adds seconds but no second arrival.
                if (v.StartUtc >= fromMs)
                {
                    FineAdd(v.CameraSourceId, v.Label, 0, v.StartUtc / stepMs * stepMs, 1, false, map);
                }

                // Metric 1 gets only the seconds the visit spent inside [fromMs, toMs), since
                // FineSpan clips the presence.
                FineSpan(v.CameraSourceId, v.Label, 1, v.StartUtc, v.EndUtc, fromMs, toMs, stepMs, map);
            }

            // Zone visit rows hold entry time and seconds but no leaving time, so the query
            // filters on entry only and the loop drops visits that had already ended.
            var visits = await _db.QueryAsync<ZoneVisitRow>(
                "SELECT * FROM ZoneVisit WHERE ZoneSourceId IN (" + idText + ") AND EnterUtc >= ? AND EnterUtc < ? LIMIT ?",
                lookBack, toMs, 250000).ConfigureAwait(false);
            foreach (var v in visits)
            {
                // The leaving time is entry plus the stored seconds, with negatives taken as zero;
                // a visit that left at or before fromMs adds nothing.
                long left = v.EnterUtc + (long) (Math.Max(0, v.Seconds) * 1000);
                if (left <= fromMs || !FineKeep(v.Label, label))
                {
                    continue;
                }

                if (v.EnterUtc >= fromMs)
                {
                    // Zone entries (metric 2) count only for visits that entered inside the span.
                    FineAdd(v.ZoneSourceId, v.Label, 2, v.EnterUtc / stepMs * stepMs, 1, false, map);
                }

                // Metric 3 gets the zone-seconds that fall inside the span.
                FineSpan(v.ZoneSourceId, v.Label, 3, v.EnterUtc, left, fromMs, toMs, stepMs, map);

                var visitKey = (v.ZoneSourceId, v.Label ?? "");
                if (!stays.TryGetValue(visitKey, out var stay_spans)) { stays[visitKey] = stay_spans = new List<(long, long)>(); }
                // A stay span is clipped to the span and ends at least one millisecond after
                // entry, so a zero-second visit still counts as present for an instant. For
                // example, entry at 5000 with 0 seconds gives (5000, 5001) when fromMs is at most
                // 5000.
                stay_spans.Add((Math.Max(v.EnterUtc, fromMs), Math.Min(Math.Max(left, v.EnterUtc + 1), toMs)));
                // Waiting counts from five seconds after entry. A visit shorter than that makes
                // waitEnd no later than afterEnter, so it adds no wait span and a quick
                // pass-through is not counted as queueing.
                long afterEnter = Math.Max(v.EnterUtc + 5000, fromMs);
                long waitEnd = Math.Min(left, toMs);
                if (waitEnd > afterEnter)
                {
                    if (!waits.TryGetValue(visitKey, out var wait_spans))
                    {
                        waits[visitKey] = wait_spans = new List<(long, long)>();
                    }

                    wait_spans.Add((afterEnter, waitEnd));
                }
            }

            // Stays become metric 4 and waits metric 9, which MetricName calls zonemaxcount and
            // zonequeue. Each bucket holds the most visits that were open at once.
            FineMax(stays, 4, fromMs, toMs, stepMs, map);
            FineMax(waits, 9, fromMs, toMs, stepMs, map);

            // Crossings are instants, so only those inside the span are read, with no look-back.
            var crossings = await _db.QueryAsync<LineCrossingRow>(
                "SELECT * FROM LineCrossing WHERE LineSourceId IN (" + idText + ") AND TimeUtc >= ? AND TimeUtc < ? LIMIT ?",
                fromMs, toMs, 250000).ConfigureAwait(false);
            foreach (var x in crossings)
            {
                if (!FineKeep(x.Label, label))
                {
                    continue;
                }

                long at = x.TimeUtc / stepMs * stepMs;
                // Right-hand crossings are metric 6 and the others metric 5; a tailgating crossing
                // also adds to metric 7, matching the hour totals in Write.
                FineAdd(x.LineSourceId, x.Label, x.Right ? 6 : 5, at, 1, false, map);
                if (x.Tailgating)
                {
                    FineAdd(x.LineSourceId, x.Label, 7, at, 1, false, map);
                }
            }

            foreach (var kv in map)
            {
                var series = new Series { SourceId = kv.Key.Item1, Label = kv.Key.Item2, Metric = kv.Key.Item3 };
                foreach (var bucket in kv.Value)
                {
                    if (bucket.Key >= first && bucket.Key < toMs) // only buckets inside the span
                    {
                        series.Points.Add(new KeyValuePair<long, double>(bucket.Key, bucket.Value));
                    }
                }

                // Only series with at least one point inside the span are returned.
                if (series.Points.Count > 0)
                {
                    list.Add(series);
                }
            }

            list.Sort((a, b) => a.SourceId != b.SourceId ? a.SourceId.CompareTo(b.SourceId)
                : a.Metric != b.Metric ? a.Metric.CompareTo(b.Metric)
                : string.CompareOrdinal(a.Label, b.Label));
            return list;
        }

        /// Adds a value to a fine bucket, or keeps the larger one for metrics that are maxima.
        private static void FineAdd(int source, string label, int metric, long bucket, double value,
            bool max, Dictionary<(int, string, int), SortedDictionary<long, double>> map)
        {
            // A null label is keyed as "", so null and empty labels share one series.
            var key = (source, label ?? "", metric);
            if (!map.TryGetValue(key, out var buckets))
            {
                map[key] = buckets = new SortedDictionary<long, double>();
            }

            buckets.TryGetValue(bucket, out double current);
            // A bucket not present reads as 0. Maxima keep the larger value and everything else
            // adds up.
            buckets[bucket] = max ? Math.Max(current, value) : current + value;
        }

        /// Spreads a presence over the fine buckets it covers, as the seconds it has in each.
        private static void FineSpan(int source, string label, int metric, long start, long end,
            long fromMs, long toMs, long stepMs,
            Dictionary<(int, string, int), SortedDictionary<long, double>> map)
        {
            // The presence is clipped to [fromMs, toMs) and then cut at bucket boundaries. With
            // stepMs 60000, a span from 50000 to 130000 gives 10 s to bucket 0, 60 s to bucket
            // 60000 and 10 s to bucket 120000.
            long from = Math.Max(start, fromMs), to = Math.Min(end, toMs);
            while (from < to)
            {
                long bucket = from / stepMs * stepMs;
                // next is the end of the current bucket or the end of the presence, whichever
                // comes first, so each pass moves forward and the loop ends.
                long next = Math.Min(bucket + stepMs, to);
                FineAdd(source, label, metric, bucket, (next - from) / 1000.0, false, map);
                from = next;
            }
        }

        /// <summary>
        /// A null filter keeps every row. Otherwise labels are compared ignoring case, and a row
        /// with no label counts as "".
        /// </summary>
        private static bool FineKeep(string rowLabel, string label) => label == null
            || string.Equals(rowLabel ?? "", label, StringComparison.OrdinalIgnoreCase);

        /// The most spans overlapping at once in each bucket they cover.
        private static void FineMax(Dictionary<(int, string), List<(long, long)>> spans, int metric,
            long fromMs, long toMs, long stepMs,
            Dictionary<(int, string, int), SortedDictionary<long, double>> map)
        {
            foreach (var kv in spans)
            {
                // Each span becomes a +1 mark at its start and a -1 mark at its end. Walking the
                // sorted marks gives the number of spans open between one instant and the next.
                var marks = new List<(long, int)>();
                foreach ((long start, long end) in kv.Value)
                {
                    marks.Add((start, 1));
                    marks.Add((end, -1));
                }

                // At the same instant a -1 sorts before a +1, so a visit ending exactly when
                // another begins is not counted as an overlap.
                marks.Sort((a, b) => a.Item1 != b.Item1 ? a.Item1.CompareTo(b.Item1) : a.Item2.CompareTo(b.Item2));
                int count = 0;
                long at = fromMs;
                // Example with stepMs 60000 and fromMs 0: spans (10000, 70000) and (20000, 30000)
                // reach 2 at 20000, so bucket 0 gets 2; from 30000 only one is open, so bucket
                // 60000 gets 1.
                foreach ((long instant, int delta) in marks)
                {
                    if (count > 0)
                    {
                        // The count that held since 'at' is applied to every bucket from at's
                        // bucket up to the one holding instant - 1, stopping before toMs. FineAdd
                        // with max keeps the highest count seen in each bucket.
                        for (long b = at / stepMs * stepMs; b <= Math.Min(instant - 1, toMs - 1); b += stepMs)
                        {
                            FineAdd(kv.Key.Item1, kv.Key.Item2, metric, b, count, true, map);
                        }
                    }

                    count += delta;
                    at = instant;
                    // The new count is also put in the bucket of the instant itself. This records
                    // a level reached at a bucket's first millisecond, which the loop above does
                    // not reach when instant - 1 falls in the previous bucket.
                    if (count > 0 && instant < toMs)
                    {
                        FineAdd(kv.Key.Item1, kv.Key.Item2, metric, instant / stepMs * stepMs, count, true, map);
                    }
                }
            }
        }

        /// Per zone: its visits over [from, to) counted into the dwell bands, their number, and the
        /// average and median stay. A zone without visits keeps all bands at zero.
        public async Task<List<ZoneDwell>> ZoneDwells(IEnumerable<int> zoneSourceIds, long fromMs, long toMs, string label)
        {
            var result = new List<ZoneDwell>();
            // Every requested zone gets an entry up front, so the result has one row per id in the
            // given order, zeroed when the zone had no visits.
            foreach (int id in zoneSourceIds)
            {
                result.Add(new ZoneDwell {SourceId = id});
            }

            if (toMs <= fromMs || result.Count == 0 || !await Ready().ConfigureAwait(false))
            {
                return result;
            }

            // Builds one column per band from DwellEdges, in seconds: [0,10), [10,30), [30,60),
            // [60,120), [120,300), [300,900) and 900 or more. A 45-second visit lands in B2. Each
            // band ends with ", ", which the COUNT column appended per query completes.
            var bands = new StringBuilder("SELECT ");
            for (int b = 0; b <= DwellEdges.Length; b++)
            {
                string low = b == 0 ? "0" : DwellEdges[b - 1].ToString(CultureInfo.InvariantCulture);
                string inBand = b < DwellEdges.Length
                    ? "Seconds >= " + low + " AND Seconds < " + DwellEdges[b].ToString(CultureInfo.InvariantCulture)
                    : "Seconds >= " + low;
                bands.Append("COALESCE(SUM(CASE WHEN ").Append(inBand).Append(" THEN 1 ELSE 0 END), 0) AS B")
                    .Append(b.ToString(CultureInfo.InvariantCulture)).Append(", ");
            }

            // The band query and the median query share this clause, so both read the same visits.
            // Its parameters are zone, from, to and then the label.
            string where = " FROM ZoneVisit WHERE ZoneSourceId = ? AND EnterUtc >= ? AND EnterUtc < ?"
                + (label != null ? " AND Label = ?" : "");
            foreach (var zone in result)
            {
                var args = new List<object> {zone.SourceId, fromMs, toMs};
                if (label != null)
                {
                    args.Add(label);
                }

                var rows = await _db.QueryAsync<ZoneDwellRow>(bands + "COUNT(*) AS N, COALESCE(AVG(Seconds), 0) AS Mean" + where, args.ToArray()).ConfigureAwait(false);
                // A zone with no visits keeps zero bands, average and median.
                if (rows.Count == 0 || rows[0].N <= 0)
                {
                    continue;
                }

                zone.Counts = rows[0].ToArray();
                zone.Visits = rows[0].N;
                zone.Average = rows[0].Mean;
                int n = zone.Visits;
                // The median comes from LIMIT and OFFSET over the visits ordered by seconds. An
                // odd count reads one row at offset (n-1)/2; an even count reads two rows and
                // averages them. For n = 5 it reads the third row; for n = 4 it uses offset 1 and
                // limit 2, reading the second and third. Both values go after the label, matching
                // the order of the ? marks.
                args.Add(n % 2 == 0 ? 2 : 1);
                args.Add((n - 1) / 2);
                var middle = await _db.QueryAsync<ZoneVisitRow>("SELECT Seconds" + where + " ORDER BY Seconds LIMIT ? OFFSET ?", args.ToArray()).ConfigureAwait(false);
                double total = 0;
                foreach (var m in middle)
                {
                    total += m.Seconds;
                }

                zone.Median = middle.Count > 0 ? total / middle.Count : 0;
            }

            return result;
        }

        /// How long objects stayed in view over [from, to), counted into the dwell bands.
        public async Task<int[]> Dwell(IEnumerable<int> cameraSourceIds, long fromMs, long toMs, string label)
        {
            // Seven zeroed bands, one more than there are edges.
            var empty = new int[DwellEdges.Length + 1];
            if (toMs <= fromMs || !await Ready().ConfigureAwait(false))
            {
                return empty;
            }

            var ids = new StringBuilder();
            foreach (var id in cameraSourceIds)
            {
                ids.Append(ids.Length > 0 ? "," : "").Append(id.ToString(CultureInfo.InvariantCulture));
            }

            if (ids.Length == 0)
            {
                return empty;
            }

            var sql = new StringBuilder("SELECT ");
            for (int b = 0; b <= DwellEdges.Length; b++)
            {
                // These are the same bands as ZoneDwells but in milliseconds, because here the
                // duration is EndUtc - StartUtc; the edge 10 becomes 10000.
                string low = b == 0 ? "0" : (DwellEdges[b - 1] * 1000L).ToString(CultureInfo.InvariantCulture);
                string inBand = b < DwellEdges.Length
                    ? "d >= " + low + " AND d < " + (DwellEdges[b] * 1000L).ToString(CultureInfo.InvariantCulture)
                    : "d >= " + low;
                sql.Append(b > 0 ? ", " : "").Append("COALESCE(SUM(CASE WHEN ").Append(inBand)
                    .Append(" THEN 1 ELSE 0 END), 0) AS B").Append(b.ToString(CultureInfo.InvariantCulture));
            }

            // The inner query works out each visit's duration, with negatives raised to zero by
            // SQLite's two-argument MAX, and the outer query counts them per band.
            sql.Append(" FROM (SELECT MAX(0, EndUtc - StartUtc) AS d FROM ObjectVisit WHERE CameraSourceId IN (")
                .Append(ids).Append(") AND StartUtc >= ? AND StartUtc < ?");
            var args = new List<object> {fromMs, toMs};
            if (label != null)
            {
                sql.Append(" AND Label = ?");
                args.Add(label);
            }

            sql.Append(')');
            var rows = await _db.QueryAsync<DwellBands>(sql.ToString(), args.ToArray()).ConfigureAwait(false);
            // An aggregate without GROUP BY yields one row, and its bands read 0 through COALESCE
            // when nothing matched.
            return rows.Count > 0 ? rows[0].ToArray() : empty;
        }

        public async Task<List<ObjectVisitRow>> ObjectVisits(int cameraSourceId, long fromMs, long toMs, int limit)
        {
            // Raw visits of one camera by start time, oldest first, up to the limit.
            if (!await Ready().ConfigureAwait(false))
            {
                return new List<ObjectVisitRow>();
            }
            return await _db.QueryAsync<ObjectVisitRow>(
                "SELECT * FROM ObjectVisit WHERE CameraSourceId = ? AND StartUtc >= ? AND StartUtc < ? "
                + "ORDER BY StartUtc LIMIT ?",
                cameraSourceId, fromMs, toMs, limit).ConfigureAwait(false);
        }

        public async Task<List<ZoneVisitRow>> ZoneVisits(int zoneSourceId, long fromMs, long toMs, int limit)
        {
            if (!await Ready().ConfigureAwait(false))
            {
                return new List<ZoneVisitRow>();
            }
            return await _db.QueryAsync<ZoneVisitRow>(
                "SELECT * FROM ZoneVisit WHERE ZoneSourceId = ? AND EnterUtc >= ? AND EnterUtc < ? "
                + "ORDER BY EnterUtc LIMIT ?",
                zoneSourceId, fromMs, toMs, limit).ConfigureAwait(false);
        }

        public async Task<List<LineCrossingRow>> LineCrossings(int lineSourceId, long fromMs, long toMs, int limit)
        {
            // Raw crossings of one line by time, oldest first, up to the limit; ZoneVisits above
            // works the same way on entry time.
            if (!await Ready().ConfigureAwait(false))
            {
                return new List<LineCrossingRow>();
            }
            return await _db.QueryAsync<LineCrossingRow>(
                "SELECT * FROM LineCrossing WHERE LineSourceId = ? AND TimeUtc >= ? AND TimeUtc < ? "
                + "ORDER BY TimeUtc LIMIT ?",
                lineSourceId, fromMs, toMs, limit).ConfigureAwait(false);
        }

        /// A camera's object visits that have a stored path, newest first, optionally for one
        /// label, up to the limit.
        public async Task<List<ObjectVisitRow>> Paths(int cameraSourceId, long fromMs, long toMs,
            string label, int limit)
        {
            // A limit of zero or less returns nothing. Only visits with a stored path are read,
            // newest first, so the limit keeps the most recent ones.
            if (toMs <= fromMs || limit <= 0 || !await Ready().ConfigureAwait(false))
            {
                return new List<ObjectVisitRow>();
            }

            return label == null
                ? await _db.QueryAsync<ObjectVisitRow>(
                    "SELECT * FROM ObjectVisit WHERE CameraSourceId = ? AND StartUtc >= ? AND StartUtc < ? "
                    + "AND Path IS NOT NULL ORDER BY StartUtc DESC LIMIT ?",
                    cameraSourceId, fromMs, toMs, limit).ConfigureAwait(false)
                : await _db.QueryAsync<ObjectVisitRow>(
                    "SELECT * FROM ObjectVisit WHERE CameraSourceId = ? AND StartUtc >= ? AND StartUtc < ? "
                    + "AND Label = ? AND Path IS NOT NULL ORDER BY StartUtc DESC LIMIT ?",
                    cameraSourceId, fromMs, toMs, label, limit).ConfigureAwait(false);
        }

        /// Clears a camera's stored paths, or else its heat rows. Returns the rows changed, or -1
        /// when the store is not open.
        public async Task<int> Clear(int cameraSourceId, bool paths)
        {
            if (!await Ready().ConfigureAwait(false))
            {
                return -1;
            }

            // With paths the visit rows are kept and only their Path is set to NULL; otherwise the
            // camera's heat rows are deleted. ExecuteAsync returns the number of rows affected.
            return paths
                ? await _db.ExecuteAsync(
                    "UPDATE ObjectVisit SET Path = NULL WHERE CameraSourceId = ? AND Path IS NOT NULL",
                    cameraSourceId).ConfigureAwait(false)
                : await _db.ExecuteAsync("DELETE FROM HeatHour WHERE CameraSourceId = ?",
                    cameraSourceId).ConfigureAwait(false);
        }

        public async Task<List<SpeedSampleRow>> Speeds(string trapId, long fromMs, long toMs, string label, int limit)
        {
            // TrapId holds the CounterId that Write takes from the speed event. An empty id, an
            // empty span or a limit of zero or less returns nothing.
            if (string.IsNullOrEmpty(trapId) || toMs <= fromMs || limit <= 0 || !await Ready().ConfigureAwait(false))
            {
                return new List<SpeedSampleRow>();
            }

            return label == null
                ? await _db.QueryAsync<SpeedSampleRow>(
                    "SELECT * FROM SpeedSample WHERE TrapId = ? AND TimeUtc >= ? AND TimeUtc < ? ORDER BY TimeUtc LIMIT ?",
                    trapId, fromMs, toMs, limit).ConfigureAwait(false)
                : await _db.QueryAsync<SpeedSampleRow>(
                    "SELECT * FROM SpeedSample WHERE TrapId = ? AND TimeUtc >= ? AND TimeUtc < ? AND Label = ? ORDER BY TimeUtc LIMIT ?",
                    trapId, fromMs, toMs, label, limit).ConfigureAwait(false);
        }
    }
}
