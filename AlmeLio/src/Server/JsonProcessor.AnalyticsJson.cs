/*
 * Answers analytics queries from the web UI by reading the shared AnalyticsStore and camera
 * settings and writing the reply as a hand-built JSON string. Every command first resolves one
 * time range in Unix milliseconds from the "from" and "to" variables, then a switch on the command
 * name picks the query. Most branches parse optional filters (source ids, label, step, time zone,
 * limit), call one store method, and serialise its rows with invariant-culture numbers so decimals
 * always use a dot. The "analyticssources" branch can also write to the store, registering sources
 * for zones and tripwires that the camera settings define but the store does not yet list. Any
 * command name not matched falls through to a raw event listing for a single source.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using ConfigurationData;
using AlmeLio.AI.ONNX;
using AlmeLio.Analytics;

namespace AlmeLio.Server;

public static partial class JsonProcessor
{
    /// <summary>
    /// Shared entry point for all analytics commands; command selects the branch and fullcmd
    /// carries the request variables read through Statics.GetVar.
    /// </summary>
    private static async Task<string> AnalyticsJson(string command, string fullcmd)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        AnalyticsStore store = AnalyticsStore.Instance;
        // Captured once so the default range end and the live snapshot's "time" field share the
        // same instant.
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // A missing, unparsable, zero or negative "to" falls back to the current time.
        long toMs = (long.TryParse(Statics.GetVar(fullcmd, "to", null), NumberStyles.Integer, inv, out long toValue) && toValue > 0) ? toValue : now;
        // Without a usable "from" the range is the 24 hours (86,400,000 ms) before toMs, e.g. to =
        // 1,700,000,000,000 gives from = 1,699,913,600,000.
        long fromMs = (long.TryParse(Statics.GetVar(fullcmd, "from", null), NumberStyles.Integer, inv, out long fromValue) && fromValue > 0) ? fromValue : (toMs - 86400000L);
        // Reversed bounds are swapped rather than rejected, so from = 500 and to = 200 becomes the
        // range 200..500.
        if (fromMs > toMs)
        {
            long swap = toMs;
            toMs = fromMs;
            fromMs = swap;
        }

        switch (command)
        {
            case "analyticssources":
            {
                // Maps analytics ident to camera for every camera that has an ident, whether or
                // not analytics is enabled; if two cameras share an ident the later one in
                // Statics.Cameras wins.
                Dictionary<string, objectsCamera> cameras = new Dictionary<string, objectsCamera>();
                foreach (objectsCamera camera in Statics.Cameras)
                {
                    if (!string.IsNullOrEmpty(camera.analytics?.ident))
                    {
                        cameras[camera.analytics.ident] = camera;
                    }
                }
                List<AnalyticsSourceRow> sources = await store.Sources().ConfigureAwait(false);
                // Set of (camera ident, kind, key) for rows already stored, with nulls read as
                // empty strings, so settings-defined sources can be checked against it.
                HashSet<(string, int, string)> have = new HashSet<(string, int, string)>(sources.Select(s => (s.CameraIdent ?? "", s.Kind, s.SourceKey ?? "")));
                List<AnalyticsSourceRow> unlisted = new List<AnalyticsSourceRow>();
                foreach (objectsCamera camera in cameras.Values)
                {
                    // Disabled cameras get no new source rows, but their existing rows still show
                    // up below and can still count as current.
                    if (!camera.analytics.enabled)
                    {
                        continue;
                    }
                    // Kind 0 is the whole-camera source with an empty key and number 0; the output
                    // maps kinds 0, 1 and 2 to "camera", "zone" and "line".
                    AddMissingSource(camera, 0, "", 0, "", have, unlisted);
                    string zoneMap = AnalyticsRunner.ZoneMap(camera);
                    // Ten zones, 0 through 9 inclusive, are offered for each camera, each keyed
                    // from the camera's zone map.
                    for (int zone = 0; zone <= 9; zone++)
                    {
                        AddMissingSource(camera, 1, AnalyticsIdentity.ZoneKey(zoneMap, zone), zone, AnalyticsRunner.ZoneName(camera, zone), have, unlisted);
                    }
                    string tripwires = AnalyticsRunner.Tripwires(camera);
                    // Tripwire lines are offered until LineKey returns an empty key or 64 lines
                    // have been tried; lines are numbered from 1, unlike zones which keep their
                    // 0-based index.
                    for (int line = 0; line < 64; line++)
                    {
                        string lineKey = AnalyticsIdentity.LineKey(tripwires, line);
                        if (lineKey == "")
                        {
                            break;
                        }
                        AddMissingSource(camera, 2, lineKey, line + 1, AnalyticsRunner.LineName(camera, lineKey), have, unlisted);
                    }
                }
                // The store is written and re-read only when something new was found, so the reply
                // contains the fresh rows with their store-assigned ids.
                if (unlisted.Count > 0)
                {
                    await store.EnsureSources(unlisted).ConfigureAwait(false);
                    sources = await store.Sources().ConfigureAwait(false);
                }
                StringBuilder sb = new StringBuilder("{\"sources\":[");
                bool first = true;
                // Rows are sorted by camera name ignoring case under the current culture, then by
                // kind, then by the stored number, not the refreshed number worked out below.
                foreach (AnalyticsSourceRow row in sources.OrderBy(p => p.CameraName, StringComparer.CurrentCultureIgnoreCase).ThenBy(p => p.Kind).ThenBy(p => p.Number))
                {
                    cameras.TryGetValue(row.CameraIdent ?? "", out objectsCamera owner);
                    int number = row.Number;
                    string name = row.Name ?? "";
                    // A camera row counts as current if its ident still belongs to a configured
                    // camera; zone and line rows must also still appear in that camera's settings.
                    bool current = owner != null;
                    if (owner != null && row.Kind == 1)
                    {
                        current = false;
                        // Looks for the row's key among the camera's present zones; on a match the
                        // number and name come from the settings, so a renamed or renumbered zone
                        // is reported as it is now.
                        for (int zone = 0; zone <= 9 && !current; zone++)
                        {
                            if (AnalyticsIdentity.ZoneKey(AnalyticsRunner.ZoneMap(owner), zone) == row.SourceKey)
                            {
                                current = true;
                                number = zone;
                                name = AnalyticsRunner.ZoneName(owner, zone);
                            }
                        }
                    }
                    else if (owner != null && row.Kind == 2)
                    {
                        current = false;
                        // Same check for tripwires, stopping at the first empty line key; a stored
                        // line whose key is gone stays in the list with current = false and its
                        // stored number and name.
                        for (int line = 0; line < 64 && !current; line++)
                        {
                            string lineKey = AnalyticsIdentity.LineKey(AnalyticsRunner.Tripwires(owner), line);
                            if (lineKey == "")
                            {
                                break;
                            }
                            if (lineKey == row.SourceKey)
                            {
                                current = true;
                                number = line + 1;
                                name = AnalyticsRunner.LineName(owner, lineKey);
                            }
                        }
                    }
                    if (!first)
                    {
                        sb.Append(',');
                    }
                    first = false;
                    // A negative or out-of-range locationIndex, or a source whose camera is no
                    // longer configured, gives an empty location.
                    string location = (owner == null || owner.locationIndex < 0 || owner.locationIndex >= Statics.Locations.Count) ? "" : (Statics.Locations[owner.locationIndex].name ?? "");
                    // Strings go through JsonSerializer.Serialize so they arrive quoted and
                    // escaped; the camera name prefers the live setting over the name stored on
                    // the row.
                    sb.Append("{\"id\":").Append(row.Id.ToString(inv))
                        .Append(",\"kind\":\"").Append(row.Kind == 0 ? "camera" : (row.Kind == 1 ? "zone" : "line")).Append('"')
                        .Append(",\"key\":").Append(JsonSerializer.Serialize(row.SourceKey ?? ""))
                        .Append(",\"number\":").Append(number.ToString(inv))
                        .Append(",\"name\":").Append(JsonSerializer.Serialize(name))
                        .Append(",\"camera\":").Append(JsonSerializer.Serialize(owner?.name ?? row.CameraName ?? ""))
                        .Append(",\"cameraIdent\":").Append(JsonSerializer.Serialize(row.CameraIdent ?? ""))
                        .Append(",\"location\":").Append(JsonSerializer.Serialize(location))
                        .Append(",\"groups\":").Append(JsonSerializer.Serialize(owner?.settings?.accessgroups ?? ""))
                        .Append(",\"current\":").Append(current ? "true" : "false")
                        .Append(",\"oid\":").Append((owner?.id ?? 0).ToString(inv))
                        .Append(",\"first\":").Append(row.FirstUtc.ToString(inv))
                        .Append(",\"last\":").Append(row.LastUtc.ToString(inv))
                        .Append('}');
                }
                return sb.Append("]}").ToString();
            }
            case "analyticstotals":
            {
                // Source ids come as a comma list; only positive integers are kept, up to 2000,
                // and duplicates are not removed.
                List<int> ids = new List<int>();
                foreach (string part in Statics.GetVar(fullcmd, "sources", null).Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (int.TryParse(part.Trim(), NumberStyles.Integer, inv, out int id) && id > 0 && ids.Count < 2000)
                    {
                        ids.Add(id);
                    }
                }
                string step = Statics.GetVar(fullcmd, "step", null);
                // "day" gives daily buckets, "15m" gives fifteen-minute buckets, and any other
                // value, empty included, gives hourly buckets.
                bool daily = step.Equals("day", StringComparison.OrdinalIgnoreCase);
                bool fine = step.Equals("15m", StringComparison.OrdinalIgnoreCase);
                int tz;
                // tz is a UTC offset in minutes; a missing value or one beyond ±900 minutes (15
                // hours) falls back to the server's current local offset.
                if (!int.TryParse(Statics.GetVar(fullcmd, "tz", null), NumberStyles.Integer, inv, out int offset) || Math.Abs(offset) > 900)
                {
                    tz = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalMinutes;
                }
                else
                {
                    tz = offset;
                }
                // Caps the range at 2 days for 15-minute data, 1100 days for daily and 62 days for
                // hourly, keeping the end fixed; e.g. an hourly request spanning 100 days is cut
                // to its last 62 days.
                long window = (fine ? 2L : (daily ? 1100L : 62L)) * 86400000L;
                if (toMs - fromMs > window)
                {
                    fromMs = toMs - window;
                }
                string metricName = Statics.GetVar(fullcmd, "metric", null);
                // An empty metric means all metrics (-1); a non-empty name that MetricFromName
                // does not know ends the request with an error.
                int metric = (metricName == "") ? (-1) : AnalyticsStore.MetricFromName(metricName);
                if (metricName != "" && metric < 0)
                {
                    return "{\"error\":\"unknown metric\"}";
                }
                string labelText = Statics.GetVar(fullcmd, "label", null);
                // Hour indexes round outward so partial hours at both ends are included, e.g.
                // fromMs 5,400,000 (1.5 h) gives hour 1 and toMs 9,000,000 (2.5 h) gives hour 3.
                long fromHour = (long)Math.Floor(fromMs / 3600000.0);
                long toHour = (long)Math.Ceiling(toMs / 3600000.0);
                // Labels are matched in lower case; an empty label means no label filter.
                string label = (labelText == "") ? null : labelText.ToLowerInvariant();
                List<AnalyticsStore.Series> series;
                if (fine)
                {
                    // Fifteen-minute series are read directly with 900,000 ms buckets over the
                    // exact millisecond range; tz is not used on this path, and the metric is
                    // filtered here in memory rather than in the store query.
                    series = await store.FineSeries(ids, fromMs, toMs, 900000L, label).ConfigureAwait(false);
                    if (metric >= 0)
                    {
                        series = series.Where(s => s.Metric == metric).ToList();
                    }
                }
                else
                {
                    // Hourly totals are fetched for the widened hour range with the metric filter,
                    // then grouped by ToSeries into hour or day points, with tz deciding where
                    // each day starts.
                    series = AnalyticsStore.ToSeries(await store.Totals(ids, fromHour, toHour, metric, label).ConfigureAwait(false), daily, tz);
                }
                // The reply echoes the step, the possibly shortened range and the tz actually
                // used, so the client can label its axes to match the data.
                StringBuilder sb = new StringBuilder("{\"step\":\"").Append(fine ? "15m" : (daily ? "day" : "hour"))
                    .Append("\",\"from\":").Append(fromMs.ToString(inv))
                    .Append(",\"to\":").Append(toMs.ToString(inv))
                    .Append(",\"tz\":").Append(tz.ToString(inv))
                    .Append(",\"queue\":").Append(5.ToString(inv))
                    .Append(",\"series\":[");
                bool first = true;
                foreach (AnalyticsStore.Series item in series)
                {
                    if (!first)
                    {
                        sb.Append(',');
                    }
                    first = false;
                    sb.Append("{\"source\":").Append(item.SourceId.ToString(inv))
                        .Append(",\"label\":").Append(JsonSerializer.Serialize(item.Label))
                        .Append(",\"metric\":\"").Append(AnalyticsStore.MetricName(item.Metric))
                        .Append("\",\"points\":[");
                    for (int i = 0; i < item.Points.Count; i++)
                    {
                        if (i > 0)
                        {
                            sb.Append(',');
                        }
                        // Each point is a [key, value] pair with the value rounded to two
                        // decimals.
                        sb.Append('[').Append(item.Points[i].Key.ToString(inv)).Append(',')
                            .Append(Math.Round(item.Points[i].Value, 2).ToString(inv)).Append(']');
                    }
                    sb.Append("]}");
                }
                return sb.Append("]}").ToString();
            }
            case "analyticsconversion":
            {
                // The sales record named by "id" drives the whole conversion; an unknown id stops
                // here with an error.
                var sales = AnalyticsSales.Instance.Find(Statics.GetVar(fullcmd, "id", null));
                if (sales == null)
                {
                    return "{\"error\":\"unknown sales\"}";
                }
                List<int> ids = new List<int>();
                foreach (string part in Statics.GetVar(fullcmd, "sources", null).Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    // At most 200 positive source ids are kept here, fewer than the 2000 accepted
                    // by totals.
                    if (int.TryParse(part.Trim(), NumberStyles.Integer, inv, out int id) && id > 0 && ids.Count < 200)
                    {
                        ids.Add(id);
                    }
                }
                int tz;
                if (!int.TryParse(Statics.GetVar(fullcmd, "tz", null), NumberStyles.Integer, inv, out int offset) || Math.Abs(offset) > 900)
                {
                    tz = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalMinutes;
                }
                else
                {
                    tz = offset;
                }
                string step = Statics.GetVar(fullcmd, "step", null);
                // A sales record stepped by day always forces daily; otherwise an explicit "hour"
                // forces hourly, and anything else is daily when it is "day" or the range exceeds
                // two days (172,800,000 ms), e.g. a three-day range with no step is daily.
                bool daily = sales.Step == "day" || (step != "hour" && (step == "day" || toMs - fromMs > 172800000L));
                // Same window caps as totals: 1100 days for daily, 62 days for hourly.
                long window = (daily ? 1100L : 62L) * 86400000L;
                if (toMs - fromMs > window)
                {
                    fromMs = toMs - window;
                }
                string labelText = Statics.GetVar(fullcmd, "label", null);
                List<HourTotalRow> totals;
                // With no usable source ids the store is not queried and Compute works from an
                // empty list of totals.
                if (ids.Count == 0)
                {
                    totals = new List<HourTotalRow>();
                }
                else
                {
                    // Uses the same outward-rounded hour range as totals, with metric 6 and the
                    // optional lower-case label.
                    totals = await store.Totals(ids, (long)Math.Floor(fromMs / 3600000.0), (long)Math.Ceiling(toMs / 3600000.0), 6, (labelText == "") ? null : labelText.ToLowerInvariant()).ConfigureAwait(false);
                }
                // Compute joins visitor totals with the sales data per step; its results are
                // written through JsonNumber.
                AnalyticsSales.Conversion conversion = AnalyticsSales.Compute(totals, sales, daily, fromMs, toMs, tz);
                StringBuilder sb = new StringBuilder("{\"id\":").Append(JsonSerializer.Serialize(sales.Id))
                    .Append(",\"name\":").Append(JsonSerializer.Serialize(sales.Name))
                    .Append(",\"unit\":").Append(JsonSerializer.Serialize(sales.Unit))
                    .Append(",\"step\":\"").Append(daily ? "day" : "hour").Append('"')
                    .Append(",\"from\":").Append(fromMs.ToString(inv))
                    .Append(",\"to\":").Append(toMs.ToString(inv))
                    .Append(",\"tz\":").Append(tz.ToString(inv))
                    .Append(",\"whole\":").Append(AnalyticsSales.Whole(sales) ? "true" : "false")
                    .Append(",\"visitors\":").Append(JsonNumber(conversion.Visitors))
                    .Append(",\"amount\":").Append(JsonNumber(conversion.Amount))
                    .Append(",\"transactions\":").Append(JsonNumber(conversion.Transactions))
                    .Append(",\"perVisitor\":").Append(JsonNumber(conversion.PerVisitor))
                    .Append(",\"rate\":").Append(JsonNumber(conversion.Rate))
                    .Append(",\"points\":[");
                // Each point is [step start, visitors, amount, transactions].
                for (int i = 0; i < conversion.Steps.Count; i++)
                {
                    AnalyticsSales.ConversionStep point = conversion.Steps[i];
                    if (i > 0)
                    {
                        sb.Append(',');
                    }
                    sb.Append('[').Append(point.Start.ToString(inv))
                        .Append(',').Append(JsonNumber(point.Visitors))
                        .Append(',').Append(JsonNumber(point.Amount))
                        .Append(',').Append(JsonNumber(point.Transactions))
                        .Append(']');
                }
                return sb.Append("]}").ToString();
            }
            case "analyticscounterhistory":
            {
                string counterId = Statics.GetVar(fullcmd, "id", null);
                (List<CounterBucketRow> buckets, int start) = await store.CounterHistory(counterId, fromMs, toMs).ConfigureAwait(false);
                StringBuilder sb = new StringBuilder("{\"id\":").Append(JsonSerializer.Serialize(counterId))
                    .Append(",\"bucket\":").Append(300000L.ToString(inv))
                    .Append(",\"from\":").Append(fromMs.ToString(inv))
                    .Append(",\"to\":").Append(toMs.ToString(inv))
                    .Append(",\"start\":").Append(start.ToString(inv))
                    .Append(",\"points\":[");
                for (int i = 0; i < buckets.Count; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(',');
                    }
                    // Bucket indexes are five-minute slots (300,000 ms), turned back into Unix
                    // milliseconds, e.g. bucket 5,000,000 gives 1,500,000,000,000.
                    sb.Append('[').Append((buckets[i].Bucket * 300000L).ToString(inv))
                        .Append(',').Append(buckets[i].Peak.ToString(inv))
                        .Append(',').Append(buckets[i].Value.ToString(inv))
                        .Append(']');
                }
                return sb.Append("]}").ToString();
            }
            case "analyticspaths":
            {
                // A missing or unparsable source leaves source as 0, which is still passed on to
                // the store.
                int.TryParse(Statics.GetVar(fullcmd, "source", null), NumberStyles.Integer, inv, out int source);
                // Limit is clamped to 1..2000 and defaults to 300 when missing or unparsable.
                int limit = int.TryParse(Statics.GetVar(fullcmd, "limit", null), NumberStyles.Integer, inv, out int limitValue) ? Math.Clamp(limitValue, 1, 2000) : 300;
                string labelText = Statics.GetVar(fullcmd, "label", null);
                List<ObjectVisitRow> visits = await store.Paths(source, fromMs, toMs, (labelText == "") ? null : labelText.ToLowerInvariant(), limit).ConfigureAwait(false);
                StringBuilder sb = new StringBuilder("{\"paths\":[");
                bool first = true;
                foreach (ObjectVisitRow visit in visits)
                {
                    // Visits whose path is missing or has fewer than four numbers are skipped, so
                    // the reply can hold fewer paths than the limit.
                    if (visit.Path == null || visit.Path.Length < 4)
                    {
                        continue;
                    }
                    if (!first)
                    {
                        sb.Append(',');
                    }
                    first = false;
                    sb.Append("{\"label\":").Append(JsonSerializer.Serialize(visit.Label ?? ""))
                        .Append(",\"start\":").Append(visit.StartUtc.ToString(inv))
                        .Append(",\"end\":").Append(visit.EndUtc.ToString(inv))
                        .Append(",\"points\":[");
                    // Path numbers are written as one flat array, in the order they are stored.
                    for (int i = 0; i < visit.Path.Length; i++)
                    {
                        if (i > 0)
                        {
                            sb.Append(',');
                        }
                        sb.Append(visit.Path[i].ToString(inv));
                    }
                    sb.Append("]}");
                }
                return sb.Append("]}").ToString();
            }
            case "analyticsspeed":
            {
                string lineId = Statics.GetVar(fullcmd, "id", null);
                string labelText = Statics.GetVar(fullcmd, "label", null);
                // At most 50,000 speed samples are requested for the line id.
                List<SpeedSampleRow> samples = await store.Speeds(lineId, fromMs, toMs, (labelText == "") ? null : labelText.ToLowerInvariant(), 50000).ConfigureAwait(false);
                StringBuilder sb = new StringBuilder("{\"id\":").Append(JsonSerializer.Serialize(lineId)).Append(",\"rows\":[");
                for (int i = 0; i < samples.Count; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(',');
                    }
                    // Each row is [time, speed rounded to three decimals, 1 for forward or 0
                    // otherwise].
                    sb.Append('[').Append(samples[i].TimeUtc.ToString(inv))
                        .Append(',').Append(Math.Round(samples[i].Speed, 3).ToString(inv))
                        .Append(',').Append(samples[i].Forward ? '1' : '0')
                        .Append(']');
                }
                return sb.Append("]}").ToString();
            }
            case "analyticsdwell":
            {
                List<int> ids = new List<int>();
                foreach (string part in Statics.GetVar(fullcmd, "sources", null).Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    // Same id parsing as totals: positive integers, at most 2000, duplicates kept.
                    if (int.TryParse(part.Trim(), NumberStyles.Integer, inv, out int id) && id > 0 && ids.Count < 2000)
                    {
                        ids.Add(id);
                    }
                }
                string labelText = Statics.GetVar(fullcmd, "label", null);
                int[] counts = await store.Dwell(ids, fromMs, toMs, (labelText == "") ? null : labelText.ToLowerInvariant()).ConfigureAwait(false);
                // The histogram counts go out next to AnalyticsStore.DwellEdges so the client can
                // pair each count with its bucket bounds.
                return "{\"edges\":[" + string.Join(",", AnalyticsStore.DwellEdges.Select(e => e.ToString(inv))) + "],\"counts\":[" + string.Join(",", counts.Select(c => c.ToString(inv))) + "]}";
            }
            case "analyticszonedwell":
            {
                List<int> ids = new List<int>();
                foreach (string part in Statics.GetVar(fullcmd, "sources", null).Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    // Unlike the other source lists, duplicate ids are dropped here, and at most
                    // 200 distinct ids are kept.
                    if (int.TryParse(part.Trim(), NumberStyles.Integer, inv, out int id) && id > 0 && ids.Count < 200 && !ids.Contains(id))
                    {
                        ids.Add(id);
                    }
                }
                string labelText = Statics.GetVar(fullcmd, "label", null);
                List<AnalyticsStore.ZoneDwell> zones = await store.ZoneDwells(ids, fromMs, toMs, (labelText == "") ? null : labelText.ToLowerInvariant()).ConfigureAwait(false);
                StringBuilder sb = new StringBuilder("{\"edges\":[").Append(string.Join(",", AnalyticsStore.DwellEdges.Select(e => e.ToString(inv)))).Append("],\"zones\":[");
                for (int i = 0; i < zones.Count; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(',');
                    }
                    // Average and median use the "0.##" format, so they carry at most two decimals
                    // and no trailing zeros.
                    sb.Append("{\"source\":").Append(zones[i].SourceId.ToString(inv))
                        .Append(",\"visits\":").Append(zones[i].Visits.ToString(inv))
                        .Append(",\"average\":").Append(zones[i].Average.ToString("0.##", inv))
                        .Append(",\"median\":").Append(zones[i].Median.ToString("0.##", inv))
                        .Append(",\"counts\":[")
                        .Append(string.Join(",", zones[i].Counts.Select(c => c.ToString(inv))))
                        .Append("]}");
                }
                return sb.Append("]}").ToString();
            }
            case "analyticsflow":
            {
                List<int> ids = new List<int>();
                foreach (string part in Statics.GetVar(fullcmd, "sources", null).Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (int.TryParse(part.Trim(), NumberStyles.Integer, inv, out int id) && id > 0 && ids.Count < 2000)
                    {
                        ids.Add(id);
                    }
                }
                string labelText = Statics.GetVar(fullcmd, "label", null);
                List<AnalyticsStore.Flow> flows = await store.ZoneFlow(ids, fromMs, toMs, (labelText == "") ? null : labelText.ToLowerInvariant()).ConfigureAwait(false);
                // The top-level from/to are milliseconds, while the from/to inside each flow entry
                // are source ids.
                StringBuilder sb = new StringBuilder("{\"from\":").Append(fromMs.ToString(inv)).Append(",\"to\":").Append(toMs.ToString(inv)).Append(",\"flows\":[");
                for (int i = 0; i < flows.Count; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(',');
                    }
                    sb.Append("{\"from\":").Append(flows[i].FromSourceId.ToString(inv))
                        .Append(",\"to\":").Append(flows[i].ToSourceId.ToString(inv))
                        .Append(",\"count\":").Append(flows[i].Count.ToString(inv))
                        .Append('}');
                }
                return sb.Append("]}").ToString();
            }
            case "analyticsheat":
            {
                int.TryParse(Statics.GetVar(fullcmd, "source", null), NumberStyles.Integer, inv, out int source);
                string labelText = Statics.GetVar(fullcmd, "label", null);
                // The heat map uses the same outward rounding to whole hours as totals.
                long fromHour = (long)Math.Floor(fromMs / 3600000.0);
                long toHour = (long)Math.Ceiling(toMs / 3600000.0);
                float[] cells = await store.Heat(source, fromHour, toHour, (labelText == "") ? null : labelText.ToLowerInvariant()).ConfigureAwait(false);
                double max = 0.0;
                double seconds = 0.0;
                // Reports a 64 by 48 grid; cells are identified by their index in the array the
                // store returns.
                StringBuilder sb = new StringBuilder("{\"cols\":").Append(64.ToString(inv)).Append(",\"rows\":").Append(48.ToString(inv)).Append(",\"cells\":[");
                bool first = true;
                for (int i = 0; i < cells.Length; i++)
                {
                    // Only positive cells are written, as sparse [index, value] pairs; max and
                    // seconds are taken over those cells, so an empty map reports 0 for both.
                    if (cells[i] > 0f)
                    {
                        max = Math.Max(max, cells[i]);
                        seconds += cells[i];
                        if (!first)
                        {
                            sb.Append(',');
                        }
                        first = false;
                        sb.Append('[').Append(i.ToString(inv)).Append(',').Append(Math.Round((double)cells[i], 1).ToString(inv)).Append(']');
                    }
                }
                return sb.Append("],\"max\":").Append(Math.Round(max, 1).ToString(inv))
                    .Append(",\"seconds\":").Append(Math.Round(seconds, 1).ToString(inv))
                    .Append('}').ToString();
            }
            case "analyticslive":
            {
                StringBuilder sb = new StringBuilder("{\"time\":").Append(now.ToString(inv)).Append(",\"cameras\":[");
                bool first = true;
                int layout = 17;
                bool anyRunning = false;
                // Takes a ToList snapshot of the camera controls before looping; only cameras with
                // analytics enabled and a non-empty ident are reported.
                foreach (AlmeLio.Objects.Camera camera in Statics.Controls.OfType<AlmeLio.Objects.Camera>().ToList())
                {
                    objectsCamera settings = camera.CameraObject;
                    if (settings == null || !(settings.analytics?.enabled).GetValueOrDefault() || string.IsNullOrEmpty(settings.analytics.ident))
                    {
                        continue;
                    }
                    // Set when at least one reported camera is enabled and has its analytics
                    // runner running; it decides whether the model state is checked below.
                    anyRunning |= AnalyticsRunner.Running(settings) && camera.IsEnabled;
                    // Folds a hash of every setting that affects how the live view is drawn
                    // (ident, name, tripwires, zone map, overlay flag, custom names) into one
                    // number, so the client can tell when its drawing needs rebuilding; string
                    // hashes in .NET are only stable within one process.
                    layout = layout * AssistantMaxWindowDays + (settings.analytics.ident ?? "").GetHashCode();
                    layout = layout * AssistantMaxWindowDays + (settings.name ?? "").GetHashCode();
                    layout = layout * AssistantMaxWindowDays + (settings.analytics.tripwires ?? "").GetHashCode();
                    layout = layout * AssistantMaxWindowDays + (settings.analytics.zonemap ?? "").GetHashCode();
                    layout = layout * AssistantMaxWindowDays + ((settings.analytics.overlay != false) ? 1 : 0);
                    List<objectsCameraAnalyticsName> names = settings.analytics.names;
                    if (names != null)
                    {
                        // Takes the names list's lock while enumerating it.
                        lock (names)
                        {
                            foreach (objectsCameraAnalyticsName entry in names)
                            {
                                layout = layout * AssistantMaxWindowDays + (entry.kind + entry.number.ToString(inv) + entry.name).GetHashCode();
                            }
                        }
                    }
                    (int, string, int)[] liveCounts = camera.AnalyticsRunner.LiveCounts;
                    // LiveCounts items are (zone, label, count); grouping them in a
                    // SortedDictionary puts the zones out in ascending zone order, and total is
                    // the sum over every zone and label.
                    SortedDictionary<int, List<(string, int)>> zones = new SortedDictionary<int, List<(string, int)>>();
                    int total = 0;
                    foreach ((int, string, int) count in liveCounts)
                    {
                        if (!zones.TryGetValue(count.Item1, out List<(string, int)> labels))
                        {
                            zones[count.Item1] = labels = new List<(string, int)>();
                        }
                        labels.Add((count.Item2, count.Item3));
                        total += count.Item3;
                    }
                    if (!first)
                    {
                        sb.Append(',');
                    }
                    first = false;
                    sb.Append("{\"oid\":").Append(settings.id.ToString(inv))
                        .Append(",\"cameraIdent\":").Append(JsonSerializer.Serialize(settings.analytics.ident))
                        .Append(",\"running\":").Append((AnalyticsRunner.Running(settings) && camera.IsEnabled) ? "true" : "false")
                        .Append(",\"width\":").Append(Math.Max(0, camera.Width).ToString(inv))
                        .Append(",\"height\":").Append(Math.Max(0, camera.Height).ToString(inv))
                        .Append(",\"total\":").Append(total.ToString(inv))
                        .Append(",\"zones\":[");
                    bool firstZone = true;
                    foreach (KeyValuePair<int, List<(string, int)>> zone in zones)
                    {
                        if (!firstZone)
                        {
                            sb.Append(',');
                        }
                        firstZone = false;
                        // A zone's count is the sum of its label counts, and each label is written
                        // as a key of the zone's "labels" object.
                        int zoneCount = 0;
                        foreach ((string, int) entry in zone.Value)
                        {
                            zoneCount += entry.Item2;
                        }
                        sb.Append("{\"zone\":").Append(zone.Key.ToString(inv))
                            .Append(",\"count\":").Append(zoneCount.ToString(inv))
                            .Append(",\"labels\":{");
                        for (int i = 0; i < zone.Value.Count; i++)
                        {
                            if (i > 0)
                            {
                                sb.Append(',');
                            }
                            sb.Append(JsonSerializer.Serialize(zone.Value[i].Item1 ?? "")).Append(':').Append(zone.Value[i].Item2.ToString(inv));
                        }
                        sb.Append("}}");
                    }
                    sb.Append("]}");
                }
                // The model's install state is looked up only when some camera is running;
                // otherwise the reply just says "ok".
                string model = anyRunning ? ModelHelper.InstallState(ModelDefinition.InternalModels.FirstOrDefault(p => p.ident == "bef9b4c4-2c1e-48d0-98fd-91b13b4285ec")) : "ok";
                return sb.Append("],\"counters\":").Append(AnalyticsCounters.LiveJson())
                    .Append(",\"layout\":").Append(layout.ToString(inv))
                    .Append(",\"model\":\"").Append(model).Append("\"}").ToString();
            }
            default:
            {
                // Without a usable source id sourceId stays 0, which matches no source and ends in
                // the error below.
                int.TryParse(Statics.GetVar(fullcmd, "source", null), NumberStyles.Integer, inv, out int sourceId);
                // Limit is clamped to 1..10000 and defaults to 1000; this listing applies no label
                // filter.
                int limit = int.TryParse(Statics.GetVar(fullcmd, "limit", null), NumberStyles.Integer, inv, out int limitValue) ? Math.Clamp(limitValue, 1, 10000) : 1000;
                List<AnalyticsSourceRow> sources = await store.Sources().ConfigureAwait(false);
                AnalyticsSourceRow source = sources.FirstOrDefault(s => s.Id == sourceId);
                if (source == null)
                {
                    return "{\"error\":\"unknown source\"}";
                }
                StringBuilder sb = new StringBuilder();
                bool first = true;
                // The source's kind picks the listing: object visits for whole-camera sources,
                // zone visits for zones, and line crossings for any other kind.
                if (source.Kind == 0)
                {
                    sb.Append("{\"kind\":\"objects\",\"rows\":[");
                    foreach (ObjectVisitRow visit in await store.ObjectVisits(sourceId, fromMs, toMs, limit).ConfigureAwait(false))
                    {
                        if (!first)
                        {
                            sb.Append(',');
                        }
                        first = false;
                        sb.Append("{\"object\":").Append(visit.ObjectId.ToString(inv))
                            .Append(",\"label\":").Append(JsonSerializer.Serialize(visit.Label ?? ""))
                            .Append(",\"start\":").Append(visit.StartUtc.ToString(inv))
                            .Append(",\"end\":").Append(visit.EndUtc.ToString(inv))
                            .Append('}');
                    }
                }
                else if (source.Kind == 1)
                {
                    sb.Append("{\"kind\":\"zonevisits\",\"rows\":[");
                    foreach (ZoneVisitRow visit in await store.ZoneVisits(sourceId, fromMs, toMs, limit).ConfigureAwait(false))
                    {
                        if (!first)
                        {
                            sb.Append(',');
                        }
                        first = false;
                        // "from" here is the id of the zone source the object came from, not a
                        // time.
                        sb.Append("{\"object\":").Append(visit.ObjectId.ToString(inv))
                            .Append(",\"label\":").Append(JsonSerializer.Serialize(visit.Label ?? ""))
                            .Append(",\"enter\":").Append(visit.EnterUtc.ToString(inv))
                            .Append(",\"seconds\":").Append(Math.Round(visit.Seconds, 1).ToString(inv))
                            .Append(",\"from\":").Append(visit.FromZoneSourceId.ToString(inv))
                            .Append('}');
                    }
                }
                else
                {
                    sb.Append("{\"kind\":\"linecrossings\",\"rows\":[");
                    foreach (LineCrossingRow crossing in await store.LineCrossings(sourceId, fromMs, toMs, limit).ConfigureAwait(false))
                    {
                        if (!first)
                        {
                            sb.Append(',');
                        }
                        first = false;
                        // Direction is written as "right" when the crossing's Right flag is set
                        // and "left" otherwise.
                        sb.Append("{\"object\":").Append(crossing.ObjectId.ToString(inv))
                            .Append(",\"label\":").Append(JsonSerializer.Serialize(crossing.Label ?? ""))
                            .Append(",\"time\":").Append(crossing.TimeUtc.ToString(inv))
                            .Append(",\"direction\":\"").Append(crossing.Right ? "right" : "left")
                            .Append("\",\"tailgating\":").Append(crossing.Tailgating ? "true" : "false")
                            .Append('}');
                    }
                }
                return sb.Append("]}").ToString();
            }
        }
    }
}
