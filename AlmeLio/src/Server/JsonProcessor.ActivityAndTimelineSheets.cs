/*
 * Builds JSON answers for two assistant queries over a time window: an activity summary of
 * recordings and alerts per device, and a contact-sheet image sampled from one camera. Both read
 * the window through AssistantWindow, load file rows from AgentDatabase, and build JSON by hand in
 * a StringBuilder, escaping strings with JsonSerializer.Serialize. The summary puts rows into
 * local-time hour or day buckets and tallies tags through CountTags and HistogramJson. The sheet
 * picks a file and an offset for each slot, decodes frames once per distinct file in parallel, and
 * then composes the tiles. A failed database query returns an error object instead of throwing.
 */
using AlmeLio.Imaging;
using AlmeLio.Objects;
using AlmeLio.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Text;
using System.Text.Json;
using System.Net.Http;
using System.Threading.Tasks;
using System.Security.Cryptography;
using AlmeLio.SQL;

namespace AlmeLio.Server
{
    public static partial class JsonProcessor
    {
        /// <summary>
        /// With a null io the summary covers every control whose ObjectTypeID is 1 or 2, ordered by
        /// type and then by id. Otherwise it covers only io.
        /// </summary>
        static async Task<string> GetActivitySummary(string fullcmd, IAgentControl io)
        {
            var (fromTicks, toTicks) = AssistantWindow(fullcmd);
            // Rejects empty or reversed windows before any database work is done.
            if (toTicks <= fromTicks) return "{\"error\":\"toMs must be after fromMs\"}";
            // An unknown or missing bucket value is chosen from the window length. A 7-day window
            // gets hour buckets (up to 168 of them), and a 45-day window gets day buckets.
            string bucket = Statics.GetVar(fullcmd, "bucket", "").ToLowerInvariant();
            if (bucket != "hour" && bucket != "day")
                bucket = (toTicks - fromTicks) > TimeSpan.FromDays(30).Ticks ? "day" : "hour";
            long bucketTicks = bucket == "day" ? TimeSpan.FromDays(1).Ticks : TimeSpan.FromHours(1).Ticks;

            // Single device or server-wide
            List<IAgentControl> devices = io != null
                ? [io]
                : Statics.Controls.Where(c => c.ObjectTypeID is 1 or 2).OrderBy(c => c.ObjectTypeID)
                    .ThenBy(c => c.ObjectID).ToList();
            if (devices.Count == 0) return "{\"error\":\"No devices\"}";

            // Pipe-delimited list of "ObjectID,ObjectTypeID" pairs with a pipe at each end. For
            // devices 5/type 2 and 7/type 1 it is "|5,2|7,1|".
            string deviceKey = "|" + string.Join("|", devices.Select(d => $"{d.ObjectID},{d.ObjectTypeID}")) + "|";
            List<AgentFileWindowRow> files;
            List<AgentAlert> alerts;
            try
            {
                files = await AgentDatabase.Database.GetAgentFileWindowRowsAsync(deviceKey, fromTicks, toTicks).ConfigureAwait(false);
                // All alerts are loaded, then filtered per device and by window in memory below.
                alerts = await AgentDatabase.Database.GetAgentAlertsAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "activitysummary");
                return "{\"error\":\"Query failed\"}";
            }

            // Bucket indexes count from this local-time start: local midnight for days, or the top
            // of the local hour for hours. So bucket 0 may begin before fromMs.
            var fromLocal = new DateTime(fromTicks, DateTimeKind.Utc).ToLocalTime();
            DateTime firstBucketLocal = bucket == "day"
                ? fromLocal.Date
                : new DateTime(fromLocal.Year, fromLocal.Month, fromLocal.Day, fromLocal.Hour, 0, 0, DateTimeKind.Local);
            var sb = new StringBuilder(4096);
            sb.Append("{\"from\":").Append(JsonSerializer.Serialize(IsoLocal(fromLocal)))
              .Append(",\"to\":").Append(JsonSerializer.Serialize(IsoLocal(new DateTime(toTicks, DateTimeKind.Utc).ToLocalTime())))
              .Append(",\"bucket\":\"").Append(bucket).Append("\",\"devices\":[");

            // Shared by all devices so the busiest bucket is picked over their combined counts,
            // while devBuckets holds the per-device counts.
            var deviceBuckets = new SortedDictionary<long, (int rec, int alert)>(); // merged across devices, busiest-period detection
            int grandRec = 0, grandAlert = 0;
            bool firstDev = true;
            foreach (var d in devices)
            {
                var devFiles = files.Where(f => f.ObjectId == d.ObjectID && f.ObjectTypeId == d.ObjectTypeID).ToList();
                var devAlerts = new List<AgentAlert>();
                // An alert is kept only if it matches the device and its reason is not "filtered".
                // Its TimeStamp must also parse as integer ticks in [fromTicks, toTicks), so
                // unparsable stamps are dropped.
                foreach (var a in alerts)
                    if (a.ObjectID == d.ObjectID && a.ObjectTypeID == d.ObjectTypeID && a.Reason != "filtered" &&
                        long.TryParse(a.TimeStamp, NumberStyles.Integer, CultureInfo.InvariantCulture, out long ts) && ts >= fromTicks && ts < toTicks) devAlerts.Add(a);

                // Keys compare case-insensitively, so "Person" and "person" share one count under
                // whichever spelling came first.
                var triggers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var labels = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var reasons = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var alertLabels = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var devBuckets = new SortedDictionary<long, (int rec, int alert)>();
                double coveredSeconds = 0;
                int alertRecs = 0, aiRecs = 0;
                foreach (var f in devFiles)
                {
                    coveredSeconds += f.CoverageSeconds;
                    if (f.ContainsAlert) alertRecs++;
                    if (f.ContainsAIAlert) aiRecs++;
                    // File tags found in TriggerTags go to triggers, and all other tags go to
                    // labels.
                    CountTags(labels, f.Tags, triggers);
                    long k = Bucket(f.CreatedDateTicksUTC);
                    // Adds a recording to the bucket, keeping its alert count. A new bucket starts
                    // at (1, 0).
                    devBuckets[k] = devBuckets.TryGetValue(k, out var c) ? (c.rec + 1, c.alert) : (1, 0);
                    deviceBuckets[k] = deviceBuckets.TryGetValue(k, out var g) ? (g.rec + 1, g.alert) : (1, 0);
                }
                foreach (var a in devAlerts)
                {
                    // A blank or missing reason is counted under "alert".
                    string reason = string.IsNullOrWhiteSpace(a.Reason) ? "alert" : a.Reason.Trim();
                    reasons[reason] = reasons.TryGetValue(reason, out int c) ? c + 1 : 1;
                    CountTags(alertLabels, a.Tags);

                    // Cannot throw, because only alerts whose TimeStamp parsed successfully
                    // reached devAlerts.
                    long k = Bucket(long.Parse(a.TimeStamp, CultureInfo.InvariantCulture));
                    // Adds an alert while keeping the recording count, so a bucket with only
                    // alerts reads (0, n).
                    devBuckets[k] = devBuckets.TryGetValue(k, out var cb) ? (cb.rec, cb.alert + 1) : (0, 1);
                    deviceBuckets[k] = deviceBuckets.TryGetValue(k, out var gb) ? (gb.rec, gb.alert + 1) : (0, 1);
                }
                grandRec += devFiles.Count; grandAlert += devAlerts.Count;

                // Writes a comma before every device object except the first, keeping the array
                // valid JSON.
                if (!firstDev) sb.Append(',');
                firstDev = false;
                sb.Append("{\"ot\":").Append(d.ObjectTypeID)
                  .Append(",\"oid\":").Append(d.ObjectID)
                  .Append(",\"name\":").Append(JsonSerializer.Serialize(d.ObjectName ?? ""))
                  .Append(",\"recordings\":").Append(devFiles.Count)
                  // COVERED seconds of recording, not sum(duration) — an XRef row carries its clip's whole duration
                  // and overlaps sibling segments.
                  .Append(",\"alert_recordings\":").Append(alertRecs)
                  .Append(",\"ai_recordings\":").Append(aiRecs)
                  .Append(",\"recorded_seconds\":").Append(((long)coveredSeconds).ToString(CultureInfo.InvariantCulture))
                  .Append(",\"triggers\":").Append(HistogramJson(triggers))
                  .Append(",\"labels\":").Append(HistogramJson(labels))
                  .Append(",\"alerts\":").Append(devAlerts.Count)
                  .Append(",\"alert_reasons\":").Append(HistogramJson(reasons))
                  .Append(",\"alert_labels\":").Append(HistogramJson(alertLabels))
                  .Append(",\"buckets\":[");
                // SortedDictionary emits buckets in ascending index order. Only buckets holding at
                // least one recording or alert appear, so gaps are implied, not listed.
                bool firstB = true;
                foreach (var kv in devBuckets)
                {
                    if (!firstB) sb.Append(',');
                    firstB = false;
                    sb.Append("{\"start\":").Append(JsonSerializer.Serialize(Iso(kv.Key)))
                      .Append(",\"recordings\":").Append(kv.Value.rec).Append(",\"alerts\":").Append(kv.Value.alert).Append('}');
                }
                sb.Append("]}");
            }

            sb.Append("],\"totals\":{\"recordings\":").Append(grandRec).Append(",\"alerts\":").Append(grandAlert);
            if (deviceBuckets.Count > 0)
            {
                // The busiest bucket has the highest recordings plus alerts. A tie goes to the
                // earliest bucket, so buckets (3,1) and (2,2) at indexes 4 and 9 give index 4.
                var busiest = deviceBuckets.OrderByDescending(kv => kv.Value.rec + kv.Value.alert)
                    .ThenBy(kv => kv.Key).First();
                sb.Append(",\"busiest\":{\"start\":").Append(JsonSerializer.Serialize(Iso(busiest.Key)))
                  .Append(",\"recordings\":").Append(busiest.Value.rec).Append(",\"alerts\":").Append(busiest.Value.alert).Append('}');
            }
            // Closes the totals object and then the root object.
            sb.Append("}}");
            return sb.ToString();

            // Uses floor division so times before firstBucketLocal land in negative buckets. With
            // hour buckets, an offset of -1 tick gives (-1 - 36000000000 + 1) / 36000000000 = -1,
            // whereas plain truncation would wrongly give 0.
            long Bucket(long ticksUtc)
            {
                long offset = new DateTime(ticksUtc, DateTimeKind.Utc).ToLocalTime().Ticks - firstBucketLocal.Ticks;
                return offset >= 0 ? offset / bucketTicks : (offset - bucketTicks + 1) / bucketTicks;
            }
            // Turns a bucket index back into the local start time of that bucket.
            string Iso(long bucketIndex) => IsoLocal(firstBucketLocal.AddTicks(bucketIndex * bucketTicks));
        }

        /// <summary>
        /// Splits a comma-separated tag string and counts each trimmed, non-empty tag. Without
        /// triggersInto, every tag goes into into.
        /// </summary>
        static void CountTags(Dictionary<string, int> into, string tags,
            Dictionary<string, int> triggersInto = null)
        {
            if (string.IsNullOrWhiteSpace(tags)) return;
            foreach (var t in tags.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                string tag = t.Trim();
                if (tag.Length == 0) continue;
                var h = (triggersInto != null && TriggerTags.Contains(tag)) ? triggersInto : into;
                h[tag] = h.TryGetValue(tag, out int c) ? c + 1 : 1;
            }
        }

        /// <summary>
        /// Emits up to PerFileOpLimit entries, highest count first with ties ordered by key. An
        /// empty histogram yields "{}".
        /// </summary>
        static string HistogramJson(Dictionary<string, int> h)
        {
            if (h.Count == 0) return "{}";
            var sb = new StringBuilder("{");
            bool first = true;
            foreach (var kv in h.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).Take(PerFileOpLimit))
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(JsonSerializer.Serialize(kv.Key)).Append(':').Append(kv.Value);
            }
            return sb.Append('}').ToString();
        }

        /// <summary>
        /// One image that covers a window: n frames sampled across [fromMs,toMs] and laid out left to right
        /// in a grid. Output is base64 JPEG inside the JSON (no data: prefix).
        /// A slot with no footage is left blank — that is as useful an answer as a frame.
        /// </summary>
        static async Task<string> GetTimelineSheet(string fullcmd, IAgentControl io)
        {
            // Only a Camera can supply frames, so device-less or other control types get an error.
            if (io is not Camera cam) return "{\"error\":\"Camera required\"}";
            var (fromTicks, toTicks) = AssistantWindow(fullcmd);
            if (toTicks <= fromTicks) return "{\"error\":\"toMs must be after fromMs\"}";

            // Clamps keep the request bounded: 1–16 tiles, tile width 96–1024, sheet width
            // 256–2048 and JPEG quality 30–95.
            int n = Math.Clamp(GetInt(fullcmd, "n", 12), 1, 16);
            int tileWidth = Math.Clamp(GetInt(fullcmd, "width", 320), 96, 1024);
            int sheetWidth = Math.Clamp(GetInt(fullcmd, "sheetwidth", 1024), 256, 2048);
            int quality = Math.Clamp(GetInt(fullcmd, "quality", 80), 30, 95);

            List<AgentFileWindowRow> files;
            // Rows without a filename are dropped because decoding later groups slots by Filename.
            try
            {
                // The day's extension admits files created before fromMs that spill into the window.
                files = (await AgentDatabase.Database.GetAgentFileWindowRowsAsync($"|{cam.ObjectID},{cam.ObjectTypeID}|", fromTicks - TimeSpan.FromDays(1).Ticks, toTicks).ConfigureAwait(false)).Where(f => !string.IsNullOrEmpty(f.Filename)).ToList();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "timelinesheet");
                return "{\"error\":\"Query failed\"}";
            }

            // Integer division drops any remainder. A one-hour window with n = 12 gives 5-minute
            // slots, each sampled at its midpoint: 2.5, 7.5, … minutes after fromMs.
            long slotTicks = (toTicks - fromTicks) / n;
            long now = DateTime.UtcNow.Ticks;
            // Name of the file the camera is writing now, used below to give an open recording a
            // running end time.
            string liveFn = Path.GetFileName(cam.CurrentRecordingFilename ?? "");

            // Plan: which file supplies each slot, and at what position inside it.
            (long ticks, AgentFileWindowRow file, double seconds)[] plan = new (long, AgentFileWindowRow, double)[n];
            for (int i = 0; i < n; i++)
            {
                long t = fromTicks + slotTicks * i + slotTicks / 2;
                AgentFileWindowRow best = null;
                double intoFile = 0;
                foreach (var f in files)
                {
                    // The break relies on rows arriving in ascending creation order, since a later
                    // row cannot cover t either.
                    if (f.CreatedDateTicksUTC > t) break;
                    double cov = f.CoverageSeconds;
                    // A row matching the live file while the camera records and with no coverage
                    // yet is treated as lasting until now. Every other row ends at creation plus
                    // coverage seconds, in 100 ns ticks.
                    long end = cam.Recording && cov <= 0 && string.Equals(Path.GetFileName(f.Filename), liveFn, StringComparison.OrdinalIgnoreCase)
                        ? now
                        : f.CreatedDateTicksUTC + (long)(cov * 1e7);
                    // Skips files that ended at or before the sample time.
                    if (t >= end) continue;
                    // Native picture over a timelapse master at the same instant.
                    if (best is null || (best.IsTimelapse && !f.IsTimelapse))
                    {
                        best = f;
                        double into = (t - f.CreatedDateTicksUTC) / 1e7;
                        // For a timelapse with both durations set, wall-clock seconds are scaled
                        // to a position in the file. With DisplayDurationSeconds 3600 and
                        // DurationSeconds 60, 1800 s after creation maps to 30 s.
                        intoFile = f.IsTimelapse && f.DisplayDurationSeconds > 0 && f.DurationSeconds > 0 ? into / f.DisplayDurationSeconds * f.DurationSeconds : into;
                    }
                }
                if (best is null)
                {
                    // Nothing covers this slot: snap to the nearest file that starts within half a slot, native before timelapse, rather than leaving a hole.
                    var snap = files.Where(f => Math.Abs(f.CreatedDateTicksUTC - t) <= slotTicks / 2)
                        .OrderBy(f => f.IsTimelapse).ThenBy(f => Math.Abs(f.CreatedDateTicksUTC - t)).FirstOrDefault();
                    // A snapped file is read at 0.5 s, close to its start.
                    if (snap is not null) { best = snap; intoFile = 0.5; }
                }
                plan[i] = (t, best, intoFile);
            }

            // Decode each distinct file once, however many slots land in it.
            var jpegs = new byte[n][];
            // One task per distinct filename, grouped case-insensitively, so each file is looked
            // up and decoded once for all its slots. Each task writes only its own slot indexes in
            // jpegs.
            await Task.WhenAll(plan.Select((p, i) => (p, i)).Where(x => x.p.file != null)
                .GroupBy(x => x.p.file.Filename, StringComparer.OrdinalIgnoreCase)
                .Select(async g =>
                {
                    try
                    {
                        var af = await AgentDatabase.Database.GetAgentFileAsync(cam.ObjectID, cam.ObjectTypeID, g.Key).ConfigureAwait(false);
                        // A file row with no stored record leaves its slots blank instead of
                        // failing the sheet.
                        if (af is null) return;
                        var frames = await PreviewGenerator.ExtractFramesAt(cam, af, g.Select(co => co.p.seconds).ToList(), tileWidth).ConfigureAwait(false);
                        if (frames.Count == 0) return;
                        // The tolerance is in seconds and is at least 30 s or one slot length.
                        // Twelve slots over an hour give 300 s.
                        double tol = Math.Max(30, slotTicks / 1e7);
                        foreach (var x in g)
                        {
                            // Picks the extracted frame nearest the slot's requested position.
                            // When only one frame came back, it is used whatever its distance.
                            var fr = frames.OrderBy(f => Math.Abs(f.Seconds - x.p.seconds)).First();
                            // Only reuse a frame that really belongs to this slot, else leave the tile blank; a wrong
                            // moment is worse than a gap.
                            if (Math.Abs(fr.Seconds - x.p.seconds) <= tol || frames.Count == 1) jpegs[x.i] = fr.Jpeg;
                        }
                    }
                    catch (Exception ex) { Logger.LogException(ex, "timelinesheet " + g.Key); }
                })).ConfigureAwait(false);

            var from = new DateTime(fromTicks, DateTimeKind.Utc).ToLocalTime();
            var to = new DateTime(toTicks, DateTimeKind.Utc).ToLocalTime();
            // The day and month are added when the window crosses a local date. Subtracting one
            // tick keeps a window ending exactly at midnight on one date.
            string hint = from.Date != to.AddTicks(-1).Date ? "dd MMM HH:mm" : "HH:mm";

            var tiles = new List<ContactSheetTile>(n);
            for (int i = 0; i < n; i++)
            {
                var local = new DateTime(plan[i].ticks, DateTimeKind.Utc).ToLocalTime();
                // Tiles without a frame still take their grid position, labelled with the slot
                // time and "no recording".
                tiles.Add(new ContactSheetTile(jpegs[i], local.ToString(hint, CultureInfo.InvariantCulture) + (jpegs[i] == null ? "  no recording" : "")));
            }
            // Tiles are composed in plan order, so grid positions follow slot order.
            byte[] sheet = ContactSheet.Compose(tiles, sheetWidth, quality);

            var sb = new StringBuilder();
            sb.Append("{\"from\":").Append(JsonSerializer.Serialize(IsoLocal(from)))
              .Append(",\"to\":").Append(JsonSerializer.Serialize(IsoLocal(to)))
              .Append(",\"sheet\":\"").Append(Convert.ToBase64String(sheet)).Append("\",\"tiles\":[");
            for (int i = 0; i < n; i++)
            {
                if (i > 0) sb.Append(',');
                // "fn" is null when no file was planned for the slot. "ok" is false whenever no
                // frame was produced, including when a planned file yielded nothing.
                sb.Append("{\"time\":").Append(JsonSerializer.Serialize(IsoLocal(new DateTime(plan[i].ticks, DateTimeKind.Utc).ToLocalTime())))
                  .Append(",\"fn\":").Append(plan[i].file == null ? "null" : JsonSerializer.Serialize(plan[i].file.Filename))
                  .Append(",\"ok\":").Append(jpegs[i] != null ? "true" : "false").Append('}');
            }
            return sb.Append("]}").ToString();
        }

        /// <summary>
        /// True when the cleaned archive root is non-empty and is the same as, or nested inside,
        /// mediaDir, or the reverse. An empty root yields false.
        /// </summary>
        static bool OverlapsArchive(string mediaDir, string archiveDir)
        {
            string arc = Statics.ArchiveCleanRoot(archiveDir);
            return arc != "" && (Helper.IsSameOrSubPath(arc, mediaDir) || Helper.IsSameOrSubPath(mediaDir, arc));
        }

    }
}
