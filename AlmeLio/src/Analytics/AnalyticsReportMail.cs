/*
 * Turns a saved dashboard JSON into one HTML mail body, plus the JPEG pictures that body refers to
 * by content id. Build walks the dashboard's "reports" array in order and, for each known report
 * type, queries AnalyticsStore over that report's own period or the job period. It then renders
 * the result as headline figures, a table, a busy-times grid or a picture, and HTML-encodes all
 * text through E. The source rows loaded once per run, the lowercase label filter and the growing
 * picture list are shared across every report. Period, OwnPeriod, PeriodText and Recipients are
 * separate helpers a scheduler can call before Build to work out periods, captions and addresses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace AlmeLio.Analytics
{
    /// <summary>
    /// Renders a saved dashboard's reports into one HTML mail body. Pictures are returned beside it so the
    /// caller decides how they are sent, and so nothing here depends on a mail library. No charting library
    /// either: busy times are drawn as a table with a one-colour ramp.
    /// </summary>
    internal static class AnalyticsReportMail
    {
        /// <summary>
        /// Outcome of Build. Reports counts only reports that wrote a heading, including those
        /// whose body fell back to the "no activity" text. Pictures appear in the order their img
        /// tags were written into Html.
        /// </summary>
        internal sealed class Result
        {
            /// <summary>
            /// Stays 0 when every report was skipped or unknown; Html then holds only the title
            /// block and the placeholder.
            /// </summary>
            public int Reports;
            public string Html = "";
            public List<Picture> Pictures = new();
        }

        /// <summary>
        /// One inline image. ContentId is the exact text after "cid:" in the img tag Build writes,
        /// so the caller must attach Jpeg under that same id.
        /// </summary>
        internal sealed class Picture
        {
            public string ContentId;
            /// <summary>
            /// Never null or empty when Build adds it, because empty results are dropped first.
            /// </summary>
            public byte[] Jpeg;
        }

        // Caps for unattended delivery: every picture is rendered on the server side before the mail can
        // go out, so without a ceiling a dashboard with many cameras becomes many full snapshots per run.
        internal const int MaxPictures = 10;
        /// <summary>
        /// Passed to store.Paths as its last argument, so a paths picture is drawn from at most
        /// this many objects.
        /// </summary>
        internal const int MaxPaths = 40;

        /// <summary>The period a scheduled run covers: daily means the day before, weekly the week before
        /// the current one. The key is the date the period ends.</summary>
        public static (string Key, DateTime From, DateTime To) Period(bool weekly, DateTime nowLocal)
        {
            // Works on the local calendar date only, so the time of day in nowLocal never changes
            // the result; To is always a midnight and is treated as an exclusive end.
            var today = nowLocal.Date;
            // Daily: yesterday midnight to today midnight, keyed by today's date.
            if (!weekly) return (today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), today.AddDays(-1), today);
            // Days back to this week's Monday: Monday gives (1+6)%7 = 0, Wednesday (3+6)%7 = 2,
            // Sunday (0+6)%7 = 6. The weekly period is the seven days before that Monday, keyed by
            // the Monday.
            var monday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
            return (monday.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), monday.AddDays(-7), monday);
        }

        /// <summary>A report's own period when it names one, resolved against the day the job runs; null
        /// when it names none.</summary>
        public static (DateTime From, DateTime To)? OwnPeriod(JsonNode reportCtx, DateTime untilLocal)
        {
            // Every range below ends at a midnight, so the job's own run time never shifts a
            // report's span.
            var today = untilLocal.Date;
            var yesterday = today.AddDays(-1);
            // A missing or non-string "range" reads as "" and lands in default, giving null so the
            // caller uses the job period.
            switch (Text(Child(reportCtx, "range")))
            {
                // The last hour before today's midnight, i.e. 23:00 to 24:00 of the previous day.
                case "1h": return (today.AddHours(-1), today);
                // "today" and "yesterday" are both resolved one day back from the run date:
                // "today" covers the day before the run, "yesterday" the day before that.
                case "today": return (yesterday, today);
                case "yesterday": return (yesterday.AddDays(-1), yesterday);
                case "week":
                    // Monday of the week holding yesterday; a run on a Monday therefore reports
                    // the whole previous week ending with Sunday.
                    var monday = yesterday.AddDays(-(((int)yesterday.DayOfWeek + 6) % 7));
                    return (monday, today);
                // Seven whole days ending with yesterday; "30" below does the same with thirty
                // days.
                case "7": return (yesterday.AddDays(-6), today);
                // From the first of yesterday's month, so a run on the first of a month covers all
                // of the previous month.
                case "month": return (new DateTime(yesterday.Year, yesterday.Month, 1), today);
                case "30": return (yesterday.AddDays(-29), today);
                case "custom":
                    // Custom dates must be exact "yyyy-MM-dd"; if either one fails to parse, the
                    // report gets no own period.
                    if (!DateTime.TryParseExact(Text(Child(reportCtx, "from")), "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var a)) return null;
                    if (!DateTime.TryParseExact(Text(Child(reportCtx, "to")), "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var b)) return null;
                    // Reversed dates are swapped, and the later date gains a day so its whole day
                    // is included: from "…-10" to "…-12" covers three days.
                    return a <= b ? (a, b.AddDays(1)) : (b, a.AddDays(1));
                default: return null;
            }
        }

        /// <summary>A period's own caption: the exact span when it is a day or less, otherwise the spelled
        /// dates of its two ends.</summary>
        public static string PeriodText(DateTime from, DateTime to, CultureInfo culture)
        {
            // A null culture falls back to the thread's current culture, matching Build.
            var ci = culture ?? CultureInfo.CurrentCulture;
            // A span under one day that does not start and end on midnight is shown as one date
            // with a clock range, e.g. 14:00 to 15:00 on one day.
            if (to - from < TimeSpan.FromDays(1) && (from.TimeOfDay != TimeSpan.Zero || to.TimeOfDay != TimeSpan.Zero))
                return from.ToString("D", ci) + " " + from.ToString("t", ci) + " - "
                    + (to.Date > from.Date ? "24:00" : to.ToString("t", ci));
            // Whole-day periods have an exclusive midnight end, so one day is taken off before
            // printing: a one-day period prints one long date, a week prints "d MMM - d MMM yyyy"
            // with the last included day.
            var end = to.AddDays(-1);
            return end.Date != from.Date
                ? from.ToString("d MMM", ci) + " - " + end.ToString("d MMM yyyy", ci)
                : from.ToString("D", ci);
        }

        /// <summary>Accepts the addresses a user would naturally type - separated by ';' or ','. Dots and
        /// dashes are valid inside an address, so they are not separators. Anything that could smuggle header
        /// content (CR/LF, angle brackets) is rejected wholesale rather than patched over.</summary>
        public static string Recipients(string to)
        {
            to = (to ?? "").Trim();
            // The whole input is rejected, giving "", when it is empty, longer than 500 characters
            // or holds CR, LF, '<' or '>'; no partial result is returned in those cases.
            if (to.Length == 0 || to.Length > 500 || to.IndexOfAny(new[] { '\r', '\n', '<', '>' }) >= 0) return "";
            var parts = new List<string>();
            // Commas become semicolons so both separators split alike; blank entries from doubled
            // separators vanish.
            foreach (var part in to.Replace(',', ';').Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            {
                if (part.Length > 2 && part.IndexOf('@') > 0 && part.IndexOf('@') < part.Length - 1 && part.IndexOf(' ') < 0)
                    parts.Add(part);
            }
            // Returns "" when no part survives, the same value as a rejected input.
            return string.Join(";", parts);
        }

        /// <summary>
        /// fromMs and toMs are the job period in epoch milliseconds; tzMinutes shifts them to local
        /// days for the busy grid and daily rows. tr takes a key and an English fallback. The
        /// optional callbacks supply live camera names, picture rendering, a report's own period
        /// and sales sets. A missing picture callback makes those reports disappear rather than
        /// show a placeholder.
        /// </summary>
        public static async Task<Result> Build(
            JsonObject dashboard,
            long fromMs,
            long toMs,
            int tzMinutes,
            string periodText,
            AnalyticsStore store,
            JsonObject counters,
            Func<string, string, string> tr,
            Func<string, string> cameraName = null,
            Func<string, float[], bool, byte[]> heatPicture = null,
            Func<string, IReadOnlyList<(byte[] Jpeg, string Label)>, byte[]> pathsPicture = null,
            CultureInfo culture = null,
            Func<JsonObject, (long FromMsUtc, long ToMsUtc, string Text)?> ownPeriod = null,
            Func<string, AnalyticsSales.SalesSet> sales = null)
        {
            // One culture is used for every number, date and percentage in the mail.
            var ci = culture ?? CultureInfo.CurrentCulture;

            // Math.Round defaults to banker's rounding, so 2.5 shows as "2" and 3.5 as "4"; "N0"
            // adds group separators.
            string Number(double value) => Math.Round(value).ToString("N0", ci);
            // A null ratio shows as "-"; 0.1234 shows as "12.3%".
            string Percent(double? v) => v == null ? "-" : (v.Value * 100).ToString("0.#", ci) + "%";

            // Camera rows carry the current camera name, so every source of that camera is labelled with it.
            var sources = await store.Sources().ConfigureAwait(false);
            // Each camera row (Kind 0) copies its display name onto every row with the same camera
            // ident. The callback wins when it returns a non-empty name, otherwise the stored name
            // or "" is kept. Title and Name read CameraName later, so this must run before any
            // report.
            foreach (var camera in sources.Where(p => p.Kind == 0).ToList())
            {
                var name = cameraName?.Invoke(camera.CameraIdent);
                if (string.IsNullOrEmpty(name)) name = camera.CameraName ?? "";
                foreach (var row in sources.Where(p => p.CameraIdent == camera.CameraIdent)) row.CameraName = name;
            }

            // A label in the dashboard context becomes a lowercase filter key passed to store
            // queries; with no label, null is passed instead.
            var anyLabel = Text(Child(dashboard?["ctx"], "label"));
            var anyKey = anyLabel != "" ? anyLabel.ToLowerInvariant() : null;

            var pictures = new List<Picture>();
            var html = new StringBuilder();
            // Shared placeholder for any report whose section ends up "", and for a mail with no
            // reports at all.
            var empty = "<div style=\"color:#777\">" + E(tr("analyticsreport.nodata", "No activity in this period")) + "</div>";
            var parts = new StringBuilder();
            // Opening wrapper; the matching closing div is appended once, after the loop.
            parts.Append("<div style=\"font-family:Segoe UI,Arial,sans-serif;font-size:14px;color:#222;max-width:680px\">")
                .Append("<h2 style=\"margin:0 0 4px 0;font-size:20px\">").Append(E(Text(dashboard?["name"])))
                .Append("</h2>")
                .Append("<div style=\"color:#666;margin-bottom:18px\">").Append(E(periodText)).Append("</div>");

            var reports = 0;
            // Entries that are not JSON objects are skipped without counting. Inside the switch,
            // "continue" skips a report entirely, while "break" still writes its heading.
            if (dashboard?["reports"] is JsonArray reportList) foreach (var node in reportList)
            {
                if (node is not JsonObject report) continue;
                var kind = Text(report["type"]);
                // A report that does not name its own period covers the job period. A named one covers its
                // own span instead.
                var span = ownPeriod?.Invoke(report);
                var spanFromMs = span?.FromMsUtc ?? fromMs;
                var spanToMs = span?.ToMsUtc ?? toMs;
                // Hour-based queries take whole hours since the epoch, rounded outward so partial
                // hours are kept: 5,400,000 ms (1.5 h) gives hour 1 and 9,000,000 ms (2.5 h) gives
                // hour 3. Dwell, flow, speed, paths, counter history and the busy grid use the
                // millisecond span instead.
                var from = (long)Math.Floor(spanFromMs / 3600000d);
                var to = (long)Math.Ceiling(spanToMs / 3600000d);
                var title = "";
                string section;
                switch (kind)
                {
                    case "count":
                    {
                        // Kind 2 rows are the lines; inward and outward are summed over every
                        // chosen line and every label together.
                        var chosen = Chosen(report, sources, 2);
                        var totals = await store.Totals(chosen.Select(p => p.Id), from, to, -1, anyKey).ConfigureAwait(false);
                        title = Title(report, tr("analyticsreport.count", "Crossing count"), chosen, tr);

                        // No matching line means no figures at all, so the placeholder shows
                        // instead of two zeros.
                        section = chosen.Count == 0 ? "" : Figures(
                            (tr("json.inward", "Inward"), Number(totals.Where(p => p.Metric == 6).Sum(p => p.Value))),
                            (tr("analyticsreport.outward", "Outward"), Number(totals.Where(p => p.Metric == 5).Sum(p => p.Value))));
                        break;
                    }

                    case "lines":
                    {
                        var chosen = Chosen(report, sources, 2);
                        var totals = await store.Totals(chosen.Select(p => p.Id), from, to, -1, anyKey).ConfigureAwait(false);
                        // Line names get their camera prefix only when the chosen lines come from
                        // more than one camera.
                        var several = chosen.Select(p => p.CameraIdent).Distinct().Count() > 1;
                        title = Title(report, tr("analyticsreport.lines", "Lines"), chosen, tr);
                        var by = Text(report["by"]);
                        if (chosen.Count > 0 && (by == "class" || by == "total"))
                        {
                            // One row per object class, or a single row over every class for 'total'.
                            var labels = by != "total"
                                ? totals.Where(p => p.Metric == 5 || p.Metric == 6)
                                    .Select(p => p.Label ?? "").Where(p => p != "").Distinct().OrderBy(p => p, StringComparer.Ordinal).ToList()
                                : new List<string> { null };
                            // If no class label was found, or the store returned nothing, the
                            // placeholder replaces an empty table.
                            section = labels.Count == 0 || totals.Count == 0 ? "" : Table(
                                new[] { by != "total" ? tr("analyticsreport.objectclass", "Object class") : "",
                                    tr("json.inward", "Inward"), tr("analyticsreport.outward", "Outward"), tr("json.total", "Total"),
                                    tr("analyticsreport.tailgating", "Following closely") },
                                labels.Select(g =>
                                {
                                    double Of(int metric) => totals.Where(p => p.Metric == metric && (g == null || p.Label == g)).Sum(p => p.Value);
                                    double inward = Of(6), outward = Of(5), tailgating = Of(7);
                                    // Following-closely shows "-" rather than "0" when none were
                                    // counted.
                                    return new[] { g ?? tr("json.total", "Total"), Number(inward), Number(outward), Number(inward + outward), tailgating > 0 ? Number(tailgating) : "-" };
                                }));
                        }
                        else section = chosen.Count == 0 ? "" : Table(
                            new[] { tr("analyticsreport.line", "Line"), tr("json.inward", "Inward"), tr("analyticsreport.outward", "Outward"), tr("json.total", "Total"), tr("analyticsreport.tailgating", "Following closely") },
                            chosen.Select(p =>
                            {
                                // One row per chosen line in the order the report listed them,
                                // with zeros for lines that have no rows.
                                double inward = Sum(totals, p.Id, 6), outward = Sum(totals, p.Id, 5), tailgating = Sum(totals, p.Id, 7);
                                return new[] { Name(p, several, tr), Number(inward), Number(outward), Number(inward + outward), tailgating > 0 ? Number(tailgating) : "-" };
                            }));
                        break;
                    }

                    case "zones":
                    {
                        // Kind 1 rows are zones; each zone's totals are read again below by source
                        // id.
                        var chosen = Chosen(report, sources, 1);
                        var totals = await store.Totals(chosen.Select(p => p.Id), from, to, -1, anyKey).ConfigureAwait(false);
                        var several = chosen.Select(p => p.CameraIdent).Distinct().Count() > 1;
                        title = Title(report, tr("analyticsreport.zones", "Zones"), chosen, tr);
                        var by = Text(report["by"]);
                        if (chosen.Count > 0 && (by == "class" || by == "total"))
                        {
                            // Same split by object class as 'lines' above, over visits and how long a visit
                            // lasted. Peak has no per-class series, so the 'total' row leaves it out.
                            var labels = by != "total"
                                ? totals.Where(p => p.Metric == 2)
                                    .Select(p => p.Label ?? "").Where(p => p != "").Distinct().OrderBy(p => p, StringComparer.Ordinal).ToList()
                                : new List<string> { null };
                            section = labels.Count == 0 || totals.Count == 0 ? "" : Table(
                                new[] { by != "total" ? tr("analyticsreport.objectclass", "Object class") : "",
                                    tr("analyticsreport.visits", "Visits"), tr("analyticsreport.avgdwell", "Average time in zone"), tr("analyticsreport.peak", "Peak count") },
                                labels.Select(g =>
                                {
                                    // For a class row this filters by label; for the null total
                                    // row it keeps everything.
                                    var chosenItems = totals.Where(p => g == null || p.Label == g).ToList();
                                    double visits = chosenItems.Where(p => p.Metric == 2).Sum(p => p.Value);
                                    double seconds = chosenItems.Where(p => p.Metric == 3).Sum(p => p.Value);
                                    // Peak is a maximum, not a sum, and only per label; the total
                                    // row gets 0 and so prints "-".
                                    var peak = g == null ? 0d : chosenItems.Where(p => p.Metric == 4).Select(p => p.Value).DefaultIfEmpty(0).Max();
                                    // Average visit time is total seconds over visits: 4 visits
                                    // over 600 s gives 150 s, shown as "2m 30s".
                                    return new[] { g ?? tr("json.total", "Total"), Number(visits), visits > 0 ? Duration(seconds / visits) : "-", peak > 0 ? Number(peak) : "-" };
                                }));
                        }
                        else
                        {
                            // The median needs per-visit data, so it comes from ZoneDwells over
                            // the millisecond span. It is looked up per zone, and "-" is shown
                            // where a zone has no dwell entry.
                            var dwells = chosen.Count == 0 ? new List<AnalyticsStore.ZoneDwell>() : await store.ZoneDwells(chosen.Select(p => p.Id), spanFromMs, spanToMs, anyKey).ConfigureAwait(false);
                            section = chosen.Count == 0 ? "" : Table(
                                new[] { tr("json.zone", "Zone"), tr("analyticsreport.visits", "Visits"), tr("analyticsreport.avgdwell", "Average time in zone"), tr("analyticsreport.mediandwell", "Median time in zone"), tr("analyticsreport.peak", "Peak count") },
                                chosen.Select(p =>
                                {
                                    double visits = Sum(totals, p.Id, 2);
                                    double seconds = Sum(totals, p.Id, 3);
                                    double peak = Max(totals, p.Id, 4);
                                    var dwell = dwells.FirstOrDefault(d => d.SourceId == p.Id);
                                    return new[] { Name(p, several, tr), Number(visits), visits > 0 ? Duration(seconds / visits) : "-", dwell != null && dwell.Visits > 0 ? Duration(dwell.Median) : "-", peak > 0 ? Number(peak) : "-" };
                                }));
                        }
                        break;
                    }

                    case "dwell":
                    {
                        var chosen = Chosen(report, sources, 1);
                        var several = chosen.Select(p => p.CameraIdent).Distinct().Count() > 1;
                        title = Title(report, tr("analyticsreport.dwell", "Time in zone"), chosen, tr);
                        var dwells = chosen.Count == 0 ? new List<AnalyticsStore.ZoneDwell>() : await store.ZoneDwells(chosen.Select(p => p.Id), spanFromMs, spanToMs, anyKey).ConfigureAwait(false);
                        // The table appears only if at least one zone had a visit. It then lists
                        // every chosen zone, with "-" for zones without visits.
                        section = dwells.Any(p => p.Visits > 0) ? Table(
                            new[] { tr("json.zone", "Zone"), tr("analyticsreport.visits", "Visits"), tr("analyticsreport.avgdwell", "Average time in zone"), tr("analyticsreport.mediandwell", "Median time in zone") },
                            chosen.Select(p =>
                            {
                                var d = dwells.FirstOrDefault(x => x.SourceId == p.Id);
                                var any = d != null && d.Visits > 0;
                                return new[] { Name(p, several, tr), Number(any ? d.Visits : 0), any ? Duration(d.Average) : "-", any ? Duration(d.Median) : "-" };
                            })) : "";
                        break;
                    }

                    case "queue":
                    {
                        var cameraSources = OfCamera(report, sources);
                        // A positive "zone" number selects the zone keyed "z" plus that number;
                        // zero, missing or non-integer selects the row keyed "all".
                        var number = report["zone"] is JsonValue z && z.TryGetValue<int>(out var n) ? n : 0;
                        var zone = cameraSources.FirstOrDefault(p => p.Kind == 1
                            && (number > 0 ? p.SourceKey == "z" + number.ToString(CultureInfo.InvariantCulture) : p.SourceKey == "all"));
                        // Without a matching zone the title still names the camera, through its
                        // camera rows.
                        title = Title(report, tr("analyticsreport.queue", "Queue length"), zone == null ? cameraSources.Where(p => p.Kind == 0).ToList() : new List<AnalyticsSourceRow> { zone }, tr);
                        if (zone == null) { section = ""; break; }
                        var totals = await store.Totals(new[] { zone.Id }, from, to, 9, anyKey).ConfigureAwait(false);
                        // The longest queue is the highest single value returned, not a sum over
                        // hours.
                        double peak = totals.Count > 0 ? totals.Max(p => p.Value) : 0;
                        section = peak <= 0 ? "" : Figures((tr("analyticsreport.mostwaiting", "Longest queue"), Number(peak)));
                        break;
                    }

                    case "busy":
                    {
                        var cameraSources = OfCamera(report, sources);
                        // Every zone of the camera, including an "all" row if present, feeds the
                        // grid; their values add up in the same cells.
                        var chosen = cameraSources.Where(p => p.Kind == 1).ToList();
                        title = Title(report, tr("analyticsreport.busy", "Busy times"), cameraSources.Where(p => p.Kind == 0).ToList(), tr);
                        var totals = await store.Totals(chosen.Select(p => p.Id), from, to, 3, anyKey).ConfigureAwait(false);
                        // Opening hours limit the columns drawn; an invalid range falls back to the whole day.
                        var hours = Child(report, "hours");
                        // Missing or non-integer hours default to 0 and 24. A range like 18 to 6,
                        // or anything outside 0..24, resets to the whole day.
                        var openFrom = hours?["from"] is JsonValue hf && hf.TryGetValue<int>(out var hfv) ? hfv : 0;
                        var openTo = hours?["to"] is JsonValue ht && ht.TryGetValue<int>(out var htv) ? htv : 24;
                        if (openFrom < 0 || openTo > 24 || openFrom >= openTo) { openFrom = 0; openTo = 24; }
                        section = Busy(totals, spanFromMs, spanToMs, tzMinutes, ci, openFrom, openTo);
                        break;
                    }

                    case "flow":
                    {
                        var cameraSources = OfCamera(report, sources);
                        // The "all" row is left out, and at least two real zones are needed before
                        // any movement is queried.
                        var chosen = cameraSources.Where(p => p.Kind == 1 && p.SourceKey != "all").ToList();
                        title = Title(report, tr("analyticsreport.flow", "Movement between zones"), cameraSources.Where(p => p.Kind == 0).ToList(), tr);
                        var moves = chosen.Count < 2 ? new List<AnalyticsStore.Flow>() : await store.ZoneFlow(chosen.Select(p => p.Id), spanFromMs, spanToMs, anyKey).ConfigureAwait(false);
                        // Maps every source id to its row, so flow ends can be named even if they
                        // belong to other cameras.
                        var byId = sources.ToDictionary(p => p.Id);
                        section = moves.Count == 0 ? "" : Table(
                            new[] { tr("analyticsreport.from", "From"), tr("analyticsreport.to", "To"), tr("json.total", "Total") },
                            moves.Where(p => byId.ContainsKey(p.ToSourceId) && p.Count > 0).Take(20).Select(p => new[] {
                                p.FromSourceId == 0 ? tr("analyticsreport.outside", "Outside the zones") : (byId.TryGetValue(p.FromSourceId, out var fr) ? Name(fr, false, tr) : "-"),
                                Name(byId[p.ToSourceId], false, tr), Number(p.Count) }));
                        break;
                    }

                    case "occupancy":
                    case "occupancyhistory":
                    {
                        var counter = Text(report["counter"]);
                        // The title is taken from the report title, else the counter's name from
                        // the counters list, else "Occupancy". It is set before the empty-counter
                        // check so even a skipped counter gets a heading.
                        title = Text(report["title"]) != "" ? Text(report["title"]) : NamedIn(counters?["counters"], counter, tr("analyticsreport.occupancy", "Occupancy"));
                        if (counter == "") { section = ""; break; }
                        var (buckets, current) = await store.CounterHistory(counter, spanFromMs, spanToMs).ConfigureAwait(false);

                        // The peak also considers the current value, so a counter still full at
                        // the end of the span shows at least that; both report types render this
                        // same single figure.
                        int peak = buckets.Count > 0 ? Math.Max(current, buckets.Max(p => p.Peak)) : current;
                        section = peak <= 0 ? "" : Figures((tr("analyticsreport.peak", "Peak count"), Number(peak)));
                        break;
                    }

                    case "speed":
                    {
                        var trap = Text(report["counter"]);
                        title = Text(report["title"]) != "" ? Text(report["title"]) : NamedIn(counters?["traps"], trap, tr("json.speed", "Speed"));
                        if (trap == "") { section = ""; break; }
                        // At most 50000 samples are read, so average and top speed describe only
                        // those.
                        var samples = await store.Speeds(trap, spanFromMs, spanToMs, anyKey, 50000).ConfigureAwait(false);
                        var mph = Text(counters?["speedunit"]) == "mph";
                        // Speeds are stored per second in metres by these factors: 10 shows as
                        // "36.0 km/h", or "22.4 mph" when the unit is "mph".
                        string S(double mps) => (mps * (mph ? 2.2369363 : 3.6)).ToString("0.0", ci) + (mph ? " mph" : " km/h");
                        section = samples.Count == 0 ? "" : Figures(
                            (tr("analyticsreport.avgspeed", "Average speed"), S(samples.Average(p => p.Speed))),
                            (tr("analyticsreport.topspeed", "Top speed"), S(samples.Max(p => p.Speed))),
                            (tr("json.total", "Total"), Number(samples.Count)));
                        break;
                    }

                    case "conversion":
                    {
                        var lines = Chosen(report, sources, 2);
                        var set = sales?.Invoke(Text(report["sales"]));
                        // The sales set's name leads the default title; without a set, the plain
                        // word is used and the report body is the placeholder.
                        title = Text(report["title"]) != "" ? Text(report["title"])
                            : set == null ? tr("analyticsreport.conversion", "Conversion") : set.Name + " - " + tr("analyticsreport.conversion", "Conversion");
                        if (set == null || lines.Count == 0) { section = ""; break; }

                        var who = Text(report["who"]);
                        // A report-level "who" label, lowercased, replaces the dashboard label
                        // filter for the visitor count.
                        var totals = await store.Totals(lines.Select(p => p.Id), from, to, 6,
                            who != "" ? who.ToLowerInvariant() : anyKey).ConfigureAwait(false);
                        var conv = AnalyticsSales.Compute(totals, set, true, spanFromMs, spanToMs, tzMinutes);
                        // Nothing is shown when there are no visitors and the set supplies neither
                        // amounts nor transactions.
                        if (conv.Visitors <= 0 && conv.Amount == null && conv.Transactions == null) { section = ""; break; }
                        var whole = AnalyticsSales.Whole(set);
                        string Money(double? v, bool round) => v == null ? "-" : AnalyticsSales.Money(v.Value, set.Unit, round, ci);

                        // Sales and per-visitor figures appear only when the set has amounts; the
                        // rate appears only when it has transactions.
                        var figures = new List<(string, string)> { (tr("analyticsreport.visitors", "Visitors"), Number(conv.Visitors)) };
                        if (conv.Amount != null)
                        {
                            figures.Add((tr("analyticsreport.sales", "Sales"), Money(conv.Amount, whole)));
                            figures.Add((tr("analyticsreport.pervisitor", "Sales per visitor"), Money(conv.PerVisitor, false)));
                        }
                        if (conv.Transactions != null) figures.Add((tr("analyticsreport.conversionrate", "Conversion rate"), Percent(conv.Rate)));
                        section = Figures(figures.ToArray());

                        // A per-day table follows only when the period spans more than one step;
                        // the columns match the figures shown above it.
                        if (conv.Steps.Count > 1)
                        {
                            var heads = new List<string> { tr("analyticsreport.day", "Day"), tr("analyticsreport.visitors", "Visitors") };
                            if (conv.Amount != null) heads.Add(tr("analyticsreport.sales", "Sales"));
                            if (conv.Transactions != null) { heads.Add(tr("analyticsreport.transactions", "Transactions")); heads.Add(tr("analyticsreport.conversionrate", "Conversion rate")); }
                            section += "<div style=\"height:10px\"></div>" + Table(heads.ToArray(), conv.Steps.Select(p =>
                            {
                                // Step starts are epoch milliseconds; adding the offset makes the
                                // label the local day.
                                var day = new DateTime(1970, 1, 1).AddMilliseconds(p.Start + tzMinutes * 60000L);
                                var cells = new List<string> { day.ToString("ddd d MMM", ci), Number(p.Visitors) };
                                if (conv.Amount != null) cells.Add(Money(p.Amount, whole));
                                if (conv.Transactions != null)
                                {
                                    cells.Add(p.Transactions != null ? Number(p.Transactions.Value) : "-");
                                    // The daily rate is transactions over visitors, "-" when
                                    // either is missing or visitors is zero: 12 of 300 shows "4%".
                                    cells.Add(Percent(p.Transactions != null && p.Visitors > 0 ? p.Transactions / p.Visitors : (double?)null));
                                }
                                return cells.ToArray();
                            }));
                        }
                        break;
                    }

                    case "heatmap":
                    case "paths":
                    {
                        var wantHeat = kind == "heatmap";
                        // Checked before any query, so a missing renderer or ten pictures already
                        // made drops the report without heading or count.
                        if ((wantHeat && heatPicture == null) || (!wantHeat && pathsPicture == null) || pictures.Count >= MaxPictures) continue;
                        // The picture comes from the report camera's first camera row; a missing
                        // camera gives a heading with the placeholder.
                        var lens = OfCamera(report, sources).FirstOrDefault(p => p.Kind == 0);
                        title = Title(report, wantHeat ? tr("analyticsreport.heatmap", "Heatmap") : tr("analyticsreport.paths", "Paths"),
                            lens != null ? new List<AnalyticsSourceRow> { lens } : new List<AnalyticsSourceRow>(), tr);
                        if (lens == null) { section = ""; break; }
                        byte[] jpeg = null;
                        if (wantHeat)
                        {
                            var ident = lens.CameraIdent;
                            // The heat grid uses whole hours, the paths below use the exact
                            // millisecond span.
                            var heat = await store.Heat(lens.Id, from, to, anyKey).ConfigureAwait(false);
                            jpeg = heatPicture(ident, heat, Text(report["scale"]) == "log");
                        }
                        else
                        {
                            var objects = await store.Paths(lens.Id, spanFromMs, spanToMs, anyKey, MaxPaths).ConfigureAwait(false);
                            // Objects without a path are left out, but an empty list can still
                            // reach the renderer when every path is null.
                            jpeg = objects.Count == 0 ? null : pathsPicture(lens.CameraIdent, objects.Where(p => p.Path != null).Select(p => (p.Path, p.Label ?? "")).ToList());
                        }
                        // A null or empty JPEG counts as no picture, so nothing is attached and
                        // the placeholder shows.
                        if (jpeg == null || jpeg.Length == 0) { section = ""; break; }
                        // The counter is shared by both kinds, so ids stay unique within one mail:
                        // "heat1", "paths2", "heat3" and so on.
                        var id = (wantHeat ? "heat" : "paths") + (pictures.Count + 1).ToString(CultureInfo.InvariantCulture) + "@agentdvr.report";
                        pictures.Add(new Picture { ContentId = id, Jpeg = jpeg });
                        section = "<img src=\"cid:" + id + "\" alt=\"" + E(title) + "\" style=\"display:block;max-width:100%;height:auto;border-radius:4px\">";
                        break;
                    }

                    default: continue;
                }

                // Reached by every "break" path, so a report with no data still counts and gets
                // its heading.
                reports++;
                parts.Append("<h3 style=\"margin:18px 0 6px 0;font-size:15px\">").Append(E(title)).Append("</h3>");
                // The caption appears only when ownPeriod supplied a non-empty text for this
                // report.
                if (span.HasValue && !string.IsNullOrEmpty(span.Value.Text))
                    parts.Append("<div style=\"color:#666;font-size:12px;margin:-2px 0 6px 0\">").Append(E(span.Value.Text)).Append("</div>");
                parts.Append(section == "" ? empty : section);
            }

            // Without any rendered report the mail still says there was no activity.
            if (reports == 0) parts.Append(empty);
            html.Append(parts).Append("</div>");

            return new Result { Reports = reports, Html = html.ToString(), Pictures = pictures };
        }

        /// <summary>
        /// Each reference reads "camera ident|source key". An empty ident or no '|' skips it, while
        /// an empty key is allowed. Only rows of the requested kind match, and duplicates keep
        /// their first position.
        /// </summary>
        private static List<AnalyticsSourceRow> Chosen(JsonObject report, List<AnalyticsSourceRow> sources, int kind)
        {
            var list = new List<AnalyticsSourceRow>();
            if (report?["sources"] is not JsonArray refs) return list;
            foreach (var n in refs)
            {
                var spec = Text(n); // "camera ident|source key"
                var bar = spec.IndexOf('|');
                if (bar <= 0) continue;
                var ident = spec.Substring(0, bar);
                var key = spec.Substring(bar + 1);
                var row = sources.FirstOrDefault(p => p.Kind == kind && p.CameraIdent == ident && p.SourceKey == key);
                if (row != null && !list.Contains(row)) list.Add(row);
            }
            return list;
        }

        // Sources of the camera a report names in its context.
        private static List<AnalyticsSourceRow> OfCamera(JsonObject report, List<AnalyticsSourceRow> sources)
        {
            // An empty result makes every camera-based report fall back to its placeholder.
            var ident = Text(Child(report?["ctx"], "camera"));
            return ident == "" ? new List<AnalyticsSourceRow>() : sources.Where(p => p.CameraIdent == ident).ToList();
        }

        private static string Title(JsonObject report, string kind, List<AnalyticsSourceRow> about, Func<string, string, string> tr)
        {
            // A custom title always wins. Otherwise the camera name leads only when exactly one
            // distinct non-empty camera name appears among the given rows.
            var custom = Text(report?["title"]);
            if (custom != "") return custom;
            var cameras = about.Select(p => p.CameraName ?? "").Where(p => p != "").Distinct().ToList();
            return cameras.Count == 1 ? cameras[0] + " - " + kind : kind;
        }

        private static string Name(AnalyticsSourceRow s, bool withCamera, Func<string, string, string> tr)
        {
            // A stored name wins. Otherwise a zone prints "Zone n", or "Whole frame" when its
            // number is 0 or less, and any other kind prints "Line n".
            var local = !string.IsNullOrEmpty(s.Name) ? s.Name
                : s.Kind == 1
                    ? (s.Number > 0 ? tr("json.zone", "Zone") + " " + s.Number.ToString(CultureInfo.InvariantCulture) : tr("analyticsreport.wholeframe", "Whole frame"))
                    : tr("analyticsreport.line", "Line") + " " + s.Number.ToString(CultureInfo.InvariantCulture);
            // The camera prefix needs both the flag and a non-empty camera name.
            return withCamera && !string.IsNullOrEmpty(s.CameraName) ? s.CameraName + " - " + local : local;
        }

        private static string NamedIn(JsonNode list, string id, string otherwise)
        {
            // Picks the first entry whose id matches and whose name is non-empty; entries with a
            // matching id but an empty name are passed over.
            if (list is JsonArray ar) foreach (var n in ar)
                if (n is JsonObject o && Text(o["id"]) == id && Text(o["name"]) != "") return Text(o["name"]);
            return otherwise;
        }

        private static double Sum(List<HourTotalRow> rows, int source, int metric)
        {
            // Adds every matching row, so several hours and labels for one source add up.
            double t = 0;
            foreach (var r in rows) if (r.SourceId == source && r.Metric == metric) t += r.Value;
            return t;
        }

        private static double Max(List<HourTotalRow> rows, int source, int metric)
        {
            // Starts at 0, so negative or absent values give 0, which callers print as "-".
            double m = 0;
            foreach (var r in rows) if (r.SourceId == source && r.Metric == metric && r.Value > m) m = r.Value;
            return m;
        }

        private static string Busy(List<HourTotalRow> rows, long fromMs, long toMs, int tzMinutes, CultureInfo culture, int openFrom = 0, int openTo = 24)
        {
            // Keyed by local day number, so rows come out in date order.
            var cells = new SortedDictionary<long, double[]>();
            double max = 0;
            foreach (var r in rows)
            {
                // Hour is whole hours since the epoch; a row is kept if it starts within an hour
                // before the span or anywhere before its end.
                var start = r.Hour * 3600000L;
                if (start < fromMs - 3600000L || start >= toMs) continue;
                // Local seconds are used, and Floor keeps negative values on the right day: hour
                // 10 with tzMinutes 120 gives 43200 s, day 0, hour 12.
                var local = r.Hour * 3600L + tzMinutes * 60L;
                var day = (long)Math.Floor(local / 86400d);
                var hour = (int)((local - day * 86400L) / 3600L);
                if (!cells.TryGetValue(day, out var row)) cells[day] = row = new double[24];
                // Each cell is the sum of its values divided by 3600, so readings from several
                // zones in one hour add up.
                row[hour] += r.Value / 3600d;
                // Only open hours set the colour scale, so a busy closed hour cannot wash out the
                // drawn cells.
                if (hour >= openFrom && hour < openTo) max = Math.Max(max, row[hour]);
            }
            // No activity in open hours means no grid, and the caller shows the placeholder.
            if (max <= 0) return "";
            // Around a midday opening only that part of the day is drawn: the dead stretches before and
            // after it would otherwise swallow most of the width and leave the working band undifferentiated.
            var sb = new StringBuilder("<table cellspacing=\"1\" cellpadding=\"0\" style=\"border-collapse:separate;font-size:11px;color:#555\"><tr><td></td>");
            // Over twelve open hours, only every third hour is labelled, counted from the opening:
            // 6 to 20 labels 06, 09, 12, 15 and 18.
            var step = openTo - openFrom > 12 ? 3 : 1;
            for (var h = openFrom; h < openTo; h++) sb.Append("<td style=\"width:22px;text-align:center\">").Append((h - openFrom) % step == 0 ? h.ToString("00", CultureInfo.InvariantCulture) : "").Append("</td>");
            sb.Append("</tr>");
            foreach (var row in cells)
            {
                // Day numbers come from the same epoch base, so they map back to local dates.
                var date = new DateTime(1970, 1, 1).AddDays(row.Key);
                sb.Append("<tr><td style=\"padding-right:8px;white-space:nowrap\">").Append(E(date.ToString("ddd d MMM", culture))).Append("</td>");
                for (var h = openFrom; h < openTo; h++)
                {
                    var v = row.Value[h];
                    // Light blue at the floor so a quiet cell is still told apart from the gap around it.
                    var strength = v > 0 ? 0.12 + 0.88 * (v / max) : 0;
                    // At full strength this gives #56b4e9, and at 0.12 it gives #ebf6fc, near
                    // white.
                    var color = "#" + Mix(86, strength) + Mix(180, strength) + Mix(233, strength);
                    // The hover title shows the cell value with one decimal, or nothing for an
                    // empty cell.
                    sb.Append("<td title=\"").Append(v > 0 ? v.ToString("0.#", culture) : "").Append("\" style=\"height:20px;background:").Append(v > 0 ? color : "#f2f2f2").Append("\"></td>");
                }
                sb.Append("</tr>");
            }
            return sb.Append("</table>").ToString();
        }

        /// <summary>
        /// Blends from white (255) toward the given channel value, with strength clamped to 0..1,
        /// and writes two lowercase hex digits.
        /// </summary>
        private static string Mix(int channel, double strength) =>
            ((int)Math.Round(255 - (255 - channel) * Math.Clamp(strength, 0, 1))).ToString("x2", CultureInfo.InvariantCulture);

        // A row of headline figures, each a caption over a large value.
        private static string Figures(params (string Label, string Value)[] figures)
        {
            // Labels and values are encoded here, so callers pass plain text.
            var sb = new StringBuilder("<table cellspacing=\"0\" cellpadding=\"0\"><tr>");
            foreach (var (label, value) in figures)
                sb.Append("<td style=\"padding:0 28px 0 0\"><div style=\"color:#666;font-size:12px\">").Append(E(label))
                  .Append("</div><div style=\"font-size:30px;font-weight:600;line-height:1.2\">").Append(E(value)).Append("</div></td>");
            return sb.Append("</tr></table>").ToString();
        }

        private static string Table(string[] heads, IEnumerable<string[]> rows)
        {
            // The first column is left-aligned and the rest right-aligned. Every cell is encoded,
            // and rows are not checked against the number of headers.
            var sb = new StringBuilder("<table cellspacing=\"0\" cellpadding=\"0\" style=\"border-collapse:collapse;width:100%\"><tr>");
            for (var i = 0; i < heads.Length; i++)
                sb.Append("<th style=\"text-align:").Append(i == 0 ? "left" : "right").Append(";padding:5px 8px 5px 0;border-bottom:2px solid #ccc;font-size:12px;color:#555\">").Append(E(heads[i])).Append("</th>");
            sb.Append("</tr>");
            foreach (var row in rows)
            {
                sb.Append("<tr>");
                for (var i = 0; i < row.Length; i++)
                    sb.Append("<td style=\"text-align:").Append(i == 0 ? "left" : "right").Append(";padding:5px 8px 5px 0;border-bottom:1px solid #e5e5e5\">").Append(E(row[i])).Append("</td>");
                sb.Append("</tr>");
            }
            return sb.Append("</table>").ToString();
        }

        private static string Duration(double seconds)
        {
            // Under a minute it rounds, so 59.6 shows "60s". Longer values truncate: 150 gives "2m
            // 30s" and 3725 gives "1h 2m".
            if (seconds < 60) return Math.Round(seconds).ToString("0", CultureInfo.InvariantCulture) + "s";
            if (seconds < 3600) return ((int)(seconds / 60)).ToString(CultureInfo.InvariantCulture) + "m " + ((int)(seconds % 60)).ToString(CultureInfo.InvariantCulture) + "s";
            return ((int)(seconds / 3600)).ToString(CultureInfo.InvariantCulture) + "h " + ((int)(seconds % 3600 / 60)).ToString(CultureInfo.InvariantCulture) + "m";
        }

        /// <summary>
        /// Null when the node is not an object or lacks the key.
        /// </summary>
        internal static JsonNode Child(JsonNode node, string name) => (node as JsonObject)?[name];

        internal static string Text(JsonNode node)
        {
            // Only JSON strings give text; numbers, booleans, objects, null and any failure while
            // reading give "".
            try { return node is JsonValue v && v.TryGetValue<string>(out var s) ? s ?? "" : ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Null becomes "", so every caller may pass missing text straight through.
        /// </summary>
        static string E(string text) => WebUtility.HtmlEncode(text ?? "");
    }
}
