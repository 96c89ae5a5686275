/*
 * Answers a timeline request with JSON spans of recordings and alarms for a set of requested
 * objects. It parses and validates the request, then clamps the window. Each requested object is
 * resolved to a control, and its location/group permission and lowercased name are stored in a
 * dictionary. Span rows are loaded for the window and each row is checked with SpanRowPasses
 * against that dictionary. Passing rows are merged into spans, either per device through
 * DeviceSpanAcc or globally through two running accumulators flushed with ofs. Bad input and query
 * failures return small error JSON objects instead of spans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AlmeLio.SQL;
using AlmeLio.Utilities;
using AlmeLio.Objects;
using RTC;

namespace AlmeLio.Server
{
    public static partial class JsonProcessor
    {
        // data.timelinespans: coalesced recording/alarm spans for the
        // timeline sparkline. JSON request:
        // {"startMs","endMs","includeTimelapse","perDevice","gapMs"?,
        //  "objects":[{"oid","ot"}, ...], // requested objects
        //  "filter"?:{"loclist":[int...], // location oids, empty = all
        //        "grouplist":[str...],    // access groups, empty = all
        //        "taglist":[str...],      // device/event tags
        //        "tagsand":bool,          // all tags (else any)
        //        "tagsinvert":bool,       // exclude matching events
        //        "alert"/"alertai"/"unwatched"/"archived"/"locked"/
        //        "timelapse":bool,          // event state requirements
        //        "areaOid","areaMap",       // areas of interest
        //        "timeonly","todOffsetMin","fromMin","toMin", // time of day
        //        "fromMs","toMs"}           // date range, -1 = open}
        // Response: JSON (start,end) spans per kind, merged across
        // devices (global mode) or with per-object counts (perDevice).
        // The view is capped at 96 days back from its end.
        static async Task<string> GetTimelineSpans(string data)
        {
            SpanRequest req;
            try
            {
                // A payload that fails to deserialize is treated like a null request, so both
                // produce the "Invalid request" answer.
                req = Json.Deserialize<SpanRequest>(data);
            }
            catch
            {
                req = null;
            }
            // A zero-length or reversed window is rejected too; for example startMs equal to endMs
            // fails.
            if (req == null || req.objects == null || req.objects.Length == 0 ||
                req.endMs <= req.startMs)
                return "{\"error\":\"Invalid request\"}";
            // Limit the read window to bound query cost/memory.
            if (req.endMs - req.startMs > (long)TimeSpan.FromDays(96).TotalMilliseconds)
                req.startMs = req.endMs - (long)TimeSpan.FromDays(96).TotalMilliseconds;
            // The clamp above may have moved startMs, so the ticks are derived afterwards: JS
            // epoch milliseconds times 10,000 plus the epoch offset in ticks.
            long startTicks = req.startMs * TimeSpan.TicksPerMillisecond + JsEpochTicks;
            long endTicks = req.endMs * TimeSpan.TicksPerMillisecond + JsEpochTicks;
            SpanReqFilter filter = req.filter;
            // Identify the requestable devices by access group / location;
            // requesting an unknown object yields nothing.
            // name is the object's lowercased ObjectName, used when the
            // filter has a tag list (tags then include the device's name).
            Dictionary<(int, int), (bool ok, string name)> devices = new Dictionary<(int, int), (bool, string)>();
            // Duplicate (oid, ot) pairs keep their first entry, and objects without a control are
            // left out, so their rows are dropped later by the dictionary lookup.
            foreach (SpanReqObject o in req.objects)
            {
                var key = (o.oid, o.ot);
                if (devices.ContainsKey(key))
                    continue;
                IAgentControl dev = Statics.GetControl(o.ot, o.oid);
                if (dev == null)
                    continue;
                bool ok = true;
                if (filter != null)
                {
                    if (filter.loclist != null && filter.loclist.Length > 0 &&
                        !filter.loclist.Contains(dev.LocationIndex))
                        ok = false;
                    if (ok && filter.grouplist != null && filter.grouplist.Length > 0)
                    {
                        // Access groups are lowercased, split on commas and trimmed, but grouplist
                        // entries are compared as sent, so only lowercase entries can match; a
                        // device with no groups fails any non-empty grouplist.
                        string g = dev.AccessGroups ?? "";
                        ok = g != "" && g.ToLowerInvariant().Split(',').Any(x => filter.grouplist.Contains(x.Trim()));
                    }
                }
                // Devices that fail the filter are still stored with ok false: their rows are
                // fetched but rejected in SpanRowPasses, unless the area filter is active, which
                // skips that check.
                devices[key] = (ok, (dev.ObjectName ?? "").ToLowerInvariant());
            }
            // With no resolvable device, an empty response of the same shape is returned without
            // touching the database.
            if (devices.Count == 0)
                return "{\"startMs\":" + req.startMs + ",\"endMs\":" + req.endMs +
                       (req.perDevice ? ",\"devices\":[]}" : ",\"rec\":[],\"alert\":[]}");
            // The key list is pipe-delimited with a pipe at each end; devices (5,1) and (7,2) give
            // "|5,1|7,2|".
            string objectids = "|" + string.Join("|",
                devices.Keys.Select(k => k.Item1 + "," + k.Item2)) + "|";
            // Areas-of-interest filter: resolve the area to the ticks the
            // detections began on.
            HashSet<long> areaTicks = null;
            List<AgentFileSpanRow> rips;
            try
            {
                // The area lookup runs only with a non-negative areaOid and a non-empty map, and
                // only the tick set (Item2) of its result is used.
                if (filter != null && filter.areaOid >= 0 && !string.IsNullOrEmpty(filter.areaMap))
                {
                    var areaData = await GetAreaTicksAsync(filter.areaOid, filter.areaMap).ConfigureAwait(false);
                    areaTicks = areaData.Item2;
                }
                rips = await AgentDatabase.Database.GetAgentFileSpansAsync(
                    objectids, startTicks, endTicks).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A failure in either the area lookup or the span query is logged and answered
                // with the error JSON.
                Logger.LogException(ex, "timeline-spans");
                return "{\"error\":\"Query failed\"}";
            }
            // Merge spans whose gap is at most max(grid tick width, gapMs) so
            // bridges never outpace what the sparkline can render; gapMs of 0
            // (or minus) falls back to the grid rule.
            long gridGap = (endTicks - startTicks) / 2000;
            // A gapMs of 60000 becomes 600,000,000 ticks (60 s), which beats the 43.2 s grid gap
            // of a one-day window and so becomes the merge gap.
            long userGap = req.gapMs > 0 ? req.gapMs * TimeSpan.TicksPerMillisecond : 0;
            long gap = Math.Max(0, Math.Max(gridGap, userGap));

            if (req.perDevice)
            {
                // Per-device merged spans to feed the timeline detail band:
                // {"startMs":..,"endMs":..,"devices":[{"oid":..,"ot":..,
                // "n":count,"rec":..,"alert":..,"tl":..}, ...]}
                var perDev = new Dictionary<(int, int), DeviceSpanAcc>();
                foreach (AgentFileSpanRow r in rips)
                {
                    // A timelapse row with a display duration is stretched to that duration, and
                    // other rows use DurationSeconds; Math.Max makes every span last at least one
                    // second, so a zero duration still ends start + 1 s.
                    long end = r.CreatedDateTicksUTC + Math.Max(1,
                        ((r.IsTimelapse && r.DisplayDurationSeconds > 0)
                            ? r.DisplayDurationSeconds : r.DurationSeconds))
                            * TimeSpan.TicksPerSecond;
                    // Only rows that overlap the window are kept; a row ending exactly at
                    // startTicks or starting exactly at endTicks is dropped.
                    if (end <= startTicks || r.CreatedDateTicksUTC >= endTicks)
                        continue;
                    if (!devices.TryGetValue((r.ObjectId, r.ObjectTypeId), out var dev))
                        continue;
                    if (!SpanRowPasses(r, dev, req.includeTimelapse, filter, areaTicks))
                        continue;
                    // Accumulators are created on the first passing row, so devices with no
                    // passing rows are absent from the "devices" array.
                    if (!perDev.TryGetValue((r.ObjectId, r.ObjectTypeId), out var acc))
                        perDev[(r.ObjectId, r.ObjectTypeId)] = acc = new DeviceSpanAcc();
                    // Count tallies passing rows before any merging, so n can exceed the number of
                    // spans written.
                    acc.Count++;
                    // Timelapse takes precedence: an alerting timelapse row goes to Tl, not Alert.
                    var kind = r.IsTimelapse ? acc.Tl : (r.ContainsAlert ? acc.Alert : acc.Rec);
                    kind.Add(r.CreatedDateTicksUTC, end, gap, r.MaxAlarm);
                }
                StringBuilder pout = new StringBuilder();
                pout.Append("{\"startMs\":").Append(req.startMs)
                    .Append(",\"endMs\":").Append(req.endMs).Append(",\"devices\":[");
                bool firstD = true;
                // Devices are written in the dictionary's enumeration order, with no sort.
                foreach (var kv in perDev)
                {
                    if (!firstD) pout.Append(',');
                    firstD = false;
                    pout.Append("{\"oid\":").Append(kv.Key.Item1).Append(",\"ot\":").Append(kv.Key.Item2)
                        .Append(",\"n\":").Append(kv.Value.Count).Append(",\"rec\":");
                    kv.Value.Rec.WriteTo(pout);
                    pout.Append(",\"alert\":");
                    kv.Value.Alert.WriteTo(pout);
                    pout.Append(",\"tl\":");
                    kv.Value.Tl.WriteTo(pout);
                    pout.Append('}');
                }
                pout.Append("]}");
                return pout.ToString();
            }

            StringBuilder rout = new StringBuilder("[");
            StringBuilder aout = new StringBuilder("[");
            // Separate merge accumulators for recording and alarm spans so an
            // alert never bridges/merges across a gap in recording (or vice
            // versa).
            long vs = -1, ve = -1, vn = 0;
            // A start of -1 marks an accumulator with no open run yet.
            long cvs = -1, cve = -1, cvn = 0;
            // Each row is compared only with the current run of its kind, so the merge relies on
            // rows arriving in start order. Passing timelapse rows go into rec or alert here by
            // their alert flag.
            foreach (AgentFileSpanRow r in rips)
            {
                long start = r.CreatedDateTicksUTC;
                long end = start + Math.Max(1,
                    ((r.IsTimelapse && r.DisplayDurationSeconds > 0)
                        ? r.DisplayDurationSeconds : r.DurationSeconds))
                        * TimeSpan.TicksPerSecond;
                if (end <= startTicks || start >= endTicks)
                    continue;
                if (!devices.TryGetValue((r.ObjectId, r.ObjectTypeId), out var dev))
                    continue;
                if (!SpanRowPasses(r, dev, req.includeTimelapse, filter, areaTicks))
                    continue;
                if (r.ContainsAlert)
                {
                    // A row joins the open alert run when it starts no later than the run end plus
                    // the gap.
                    if (cvs >= 0 && start <= cve + gap)
                    {
                        // Only the part past the current end is added to the covered total. For a
                        // run of 0–10 s and a row of 5–15 s, ns is 10, 5 s is added and the end
                        // becomes 15. A row of 3–8 s adds nothing, and bridged gaps are never
                        // counted.
                        long ns = Math.Max(start, cve);
                        if (end > ns) cvn += end - ns;
                        if (end > cve) cve = end;
                    }
                    else
                    {
                        // The previous run is flushed before a new one opens; on the first alert
                        // row the values passed are still the unset -1 values.
                        ofs(aout, cvs, cve, cvn);
                        cvs = start;
                        cve = end;
                        cvn = end > start ? end - start : 0;
                    }
                }
                else if (vs >= 0 && start <= ve + gap)
                {
                    long ns = Math.Max(start, ve);
                    if (end > ns) vn += end - ns;
                    if (end > ve) ve = end;
                }
                else
                {
                    ofs(rout, vs, ve, vn);
                    vs = start;
                    ve = end;
                    vn = end > start ? end - start : 0;
                }
            }
            // Both final open runs are flushed before the arrays are closed.
            ofs(rout, vs, ve, vn);
            ofs(aout, cvs, cve, cvn);
            rout.Append(']');
            aout.Append(']');
            return "{\"startMs\":" + req.startMs + ",\"endMs\":" + req.endMs +
                   ",\"rec\":" + rout + ",\"alert\":" + aout + "}";
        }

        /// <summary>
        /// Applies the request filter to one span row.
        /// areaTicks != null means an Areas-of-interest filter is active:
        /// only spans of that device whose start tick is a known
        /// detection tick survive (the other terms are skipped then).
        /// </summary>
        static bool SpanRowPasses(AgentFileSpanRow r, (bool ok, string name) dev,
                                  bool includeTimelapse, SpanReqFilter f,
                                  HashSet<long> areaTicks = null)
        {
            // Timelapse exclusion is applied before every other term, even without a filter or
            // with the area filter.
            if (r.IsTimelapse && !includeTimelapse)
                return false;
            if (f == null)
                return true;
            // In area mode a row passes only when it belongs to object type 2 with the area's oid
            // and its start tick is in the detection set.
            if (areaTicks != null)
                return r.ObjectTypeId == 2 &&
                       r.ObjectId == f.areaOid &&
                       areaTicks.Contains(r.CreatedDateTicksUTC);
            if (!dev.ok)
                return false;
            if (f.alert && !r.ContainsAlert) return false;
            if (f.alertai && !r.ContainsAIAlert) return false;
            if (f.unwatched && r.Watched) return false;
            if (f.archived && !r.Archived) return false;
            if (f.locked && !r.Locked) return false;
            if (f.timelapse && !r.IsTimelapse) return false;
            // Integer division truncates the row start to whole milliseconds since the JS epoch.
            long ms = (r.CreatedDateTicksUTC - JsEpochTicks) / TimeSpan.TicksPerMillisecond;
            if (!f.timeonly)
            {
                // Both date bounds are inclusive, and -1 leaves that side open.
                if (f.fromMs >= 0 && ms < f.fromMs) return false;
                if (f.toMs >= 0 && ms > f.toMs) return false;
            }
            else if (f.fromMin >= 0 || f.toMin >= 0)
            {
                // This gives the minute of day shifted by the offset. UTC 23:30 with offset 60
                // gives (1410+60)%1440 = 30. UTC 00:30 with offset -60 gives -30, which the next
                // line corrects to 1410.
                int mod = (int)(((ms + f.todOffsetMin * 60000L) / 60000L) % 1440);
                if (mod < 0) mod += 1440;
                // When both bounds are set, a range with fromMin > toMin wraps midnight. For
                // 1320–360 (22:00–06:00), 1380 and 300 pass and 720 fails, with inclusive bounds.
                // With one bound, only mod >= fromMin or mod <= toMin is kept.
                if (f.fromMin >= 0 && f.toMin >= 0)
                {
                    if (f.fromMin <= f.toMin ? (mod < f.fromMin || mod > f.toMin)
                                             : (mod < f.fromMin && mod > f.toMin))
                        return false;
                }
                else if (f.fromMin >= 0 ? mod < f.fromMin : mod > f.toMin)
                    return false;
            }
            // The labels are the device name plus the row's lowercased, trimmed tags. With tagsand
            // every tag set needs a matching label, otherwise any set will do. tagsinvert flips
            // the result so that matching rows are rejected.
            if (f.taglist != null && f.taglist.Length > 0)
            {
                var labels = new List<string> { dev.name };
                if (!string.IsNullOrEmpty(r.Tags))
                    foreach (var tp in r.Tags.ToLowerInvariant().Split(','))
                    {
                        var t = tp.Trim();
                        if (t != "") labels.Add(t);
                    }
                bool hit = f.tagsand
                    ? f.TagSets.All(set => set.Any(labels.Contains))
                    : f.TagSets.Any(set => set.Any(labels.Contains));
                if (!f.tagsinvert && !hit) return false;
                if (f.tagsinvert && hit) return false;
            }
            // ClassMembers is checked on the row's own tags only, without the device name, and at
            // least one tag must be a member.
            if (f.ClassMembers != null)
            {
                bool hit = false;
                if (!string.IsNullOrEmpty(r.Tags))
                    foreach (var tp in r.Tags.ToLowerInvariant().Split(','))
                        if (f.ClassMembers.Contains(tp.Trim())) { hit = true; break; }
                if (!hit) return false;
            }
            return true;
        }
    }
}
