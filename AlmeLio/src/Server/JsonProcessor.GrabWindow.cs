using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using AlmeLio.Objects;
using AlmeLio.SQL;
using AlmeLio.Utilities;

namespace AlmeLio.Server
{
    /// <summary>GrabPhotos "window" mode: reverse-scroll pagination over all selected cameras' grabs.</summary>
    public static partial class JsonProcessor
    {
        // Per-camera grab directory index, sorted newest first and cached under the directory's last-write
        // time, so cameras with no new grabs since the last query are free.
        private static JsonProcessor.GrabIndex GetGrabIndex(int oid)
        {
            var cam = Statics.Cameras.FirstOrDefault(p => p.id == oid);
            if (cam == null) return null;
            var path = Path.Combine(Helper.GetMediaDirectory(2, oid), "video", Path.GetFileName(cam.directory), "grabs");
            var dir = new DirectoryInfo(path);
            if (!dir.Exists) return new GrabIndex { Entries = new List<GrabEntry>(), Stamp = DateTime.MinValue, Path = path };
            var stamp = dir.LastWriteTimeUtc;
            SweepGrabCaches(); // drop entries untouched past the TTL before this request adds its one
            lock (_grabLock)
            {
                // A cached index is reused only for the same path and the same directory
                // last-write time; adding or deleting a grab changes that time and forces a
                // rescan.
                if (_grabIndexes.TryGetValue(oid, out var cached) && cached.Path == path && cached.Stamp == stamp) { cached.LastUse = DateTime.UtcNow; return cached; }
            }
            var grabs = new List<GrabEntry>();
            foreach (var fi in dir.EnumerateFiles("*.jpg"))
                grabs.Add(new GrabEntry { Name = fi.Name, TicksUtc = fi.CreationTimeUtc.Ticks, Oid = oid });
            // Descending by creation time, so index 0 is the newest grab; the merge and the window
            // stepping depend on this order.
            grabs.Sort((x, y) => y.TicksUtc.CompareTo(x.TicksUtc));
            var idx = new GrabIndex { Entries = grabs, Stamp = stamp, Path = path, LastUse = DateTime.UtcNow };
            lock (_grabLock) _grabIndexes[oid] = idx;
            return idx;
        }

        // Merges the per-camera lists (each newest first) into one list, newest first. The latest merge is
        // kept, keyed by every index's path, stamp and entry count.
        private static List<JsonProcessor.GrabEntry> MergeGrabIndexes(List<JsonProcessor.GrabIndex> idxs)
        {
            // The cached per-camera list itself is returned, not a copy.
            if (idxs.Count == 1) return idxs[0].Entries; // already sorted; nothing to merge
            // Entry count is part of the key, so a change in any camera's index yields a new key
            // and a fresh merge.
            var key = string.Join("|", idxs.Select(i => i.Path + ":" + i.Stamp.Ticks + ":" + i.Entries.Count));
            lock (_grabLock)
                if (_grabMerged != null && _grabMergedKey == key) { _grabMergedAt = DateTime.UtcNow; return _grabMerged; }
            int total = idxs.Sum(i => i.Entries.Count);
            var res = new List<JsonProcessor.GrabEntry>(total);
            var cur = new int[idxs.Count];
            // k-way merge: each pass takes the newest head among the lists. The strict > makes
            // ties go to the lower list index. best is always set while res.Count < total, because
            // some list still has entries.
            while (res.Count < total)
            {
                int best = -1; long bt = long.MinValue;
                for (int i = 0; i < idxs.Count; i++)
                    if (cur[i] < idxs[i].Entries.Count && idxs[i].Entries[cur[i]].TicksUtc > bt) { bt = idxs[i].Entries[cur[i]].TicksUtc; best = i; }
                res.Add(idxs[best].Entries[cur[best]++]);
            }
            lock (_grabLock) { _grabMerged = res; _grabMergedKey = key; _grabMergedAt = DateTime.UtcNow; }
            return res;
        }

        private static async Task<string> GetPhotosWindow(string data)
        {
            JsonProcessor.PhotosWindowRequest req;
            try { req = Json.Deserialize<JsonProcessor.PhotosWindowRequest>(data); } catch { req = null; }
            if (req?.objects == null || req.objects.Length == 0 || req.offset < 0) return "{\"error\":\"Invalid request\"}";
            // Limit is clamped to 0..500; 0 returns only the total.
            req.limit = Math.Min(500, Math.Max(0, req.limit));
            try
            {
                var list = await GetGrabsFiltered(req).ConfigureAwait(false);
                if (req.dir != 0 && req.anchorOid >= 0 && !string.IsNullOrEmpty(req.anchorName))
                {
                    var at = list.FindIndex(e => e.Oid == req.anchorOid && string.Equals(e.Name, req.anchorName, StringComparison.OrdinalIgnoreCase));
                    int idx2;
                    if (at >= 0)
                        idx2 = at - Math.Sign(req.dir); // anchor found: step to its neighbor
                    else if (req.anchorMs >= 0)
                    {
                        // Epoch milliseconds to .NET ticks: 1000 ms is 10,000,000 ticks, plus the
                        // epoch offset.
                        long at2 = req.anchorMs * TimeSpan.TicksPerMillisecond + JsEpochTicks; // anchor gone: fall back to its time
                        // dir > 0 takes the last, i.e. oldest, grab still newer than the anchor.
                        // dir < 0 takes the first grab older than it.
                        idx2 = req.dir > 0 ? list.FindLastIndex(e => e.TicksUtc > at2) : list.FindIndex(e => e.TicksUtc < at2);
                    }
                    else idx2 = -1;
                    // With no neighbour, offset becomes the total, so the reply has an empty item
                    // list but the correct total.
                    req.offset = idx2 >= 0 && idx2 < list.Count ? idx2 : list.Count;
                    // Stepping always returns exactly one item.
                    req.limit = 1;
                }
                var sb = new StringBuilder();
                sb.Append("{\"total\":").Append(list.Count).Append(",\"offset\":").Append(req.offset).Append(",\"items\":[");
                if (req.limit > 0 && req.offset < list.Count)
                {
                    int end = Math.Min(list.Count, req.offset + req.limit);
                    // Tag rows are fetched per distinct oid in the window (not all cameras).
                    var oids = new HashSet<int>();
                    for (int i = req.offset; i < end; i++) oids.Add(list[i].Oid);
                    var tagsByOid = new Dictionary<int, Dictionary<string, string>>();
                    foreach (var oid in oids)
                    {
                        var trows = await AgentDatabase.Database.GetImageTagsAsync(oid).ConfigureAwait(false);
                        var m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var r in trows) m[r.Name] = r.Tags ?? "";
                        tagsByOid[oid] = m;
                    }
                    bool first = true;
                    for (int i = req.offset; i < end; i++)
                    {
                        var e = list[i];
                        // Every oid in the window was loaded above, so this lookup always finds
                        // its camera's map; a name without tags yields "".
                        tagsByOid[e.Oid].TryGetValue(e.Name, out var tags);
                        if (!first) sb.Append(',');
                        first = false;
                        sb.Append("{\"oid\":").Append(e.Oid)
                          .Append(",\"n\":").Append(JsonSerializer.Serialize(e.Name))
                          .Append(",\"t\":\"").Append((e.TicksUtc - JsEpochTicks) / TimeSpan.TicksPerMillisecond).Append('"')
                          .Append(",\"g\":").Append(JsonSerializer.Serialize(tags ?? ""))
                          .Append('}');
                    }
                }
                sb.Append("]}");
                return sb.ToString();
            }
            catch (Exception ex) { Logger.LogException(ex, "photos-window"); return "{\"error\":\"Query failed\"}"; }
        }
        private static async Task<string> GetPhotosHistogram(string data)
        {
            JsonProcessor.PhotosWindowRequest req;
            try { req = Json.Deserialize<JsonProcessor.PhotosWindowRequest>(data); } catch { req = null; }
            if (req?.objects == null || req.objects.Length == 0) return "{\"error\":\"Invalid request\"}";
            try
            {
                // Same filters/matching as "window"; grabs are counted per local day (list is newest first).
                var list = await GetGrabsFiltered(req).ConfigureAwait(false);
                var sb = new StringBuilder();
                sb.Append("{\"off\":").Append(req.dayOffsetMin).Append(",\"days\":[");
                long curDay = long.MinValue; int c = 0; bool first = true;
                foreach (var e in list)
                {
                    // Local day number counted from year 1: UTC minutes plus the client's offset,
                    // divided by 1440. With offset +120, 23:00 UTC falls on the next day.
                    long day = (e.TicksUtc / TimeSpan.TicksPerMinute + req.dayOffsetMin) / 1440;
                    if (day != curDay)
                    {
                        // Since the list is newest first, each day's grabs are contiguous; a day's
                        // count is written when the next day begins, and days come out in
                        // descending order.
                        if (curDay != long.MinValue) { if (!first) sb.Append(','); first = false; sb.Append(curDay).Append(':').Append(c); }
                        curDay = day; c = 0;
                    }
                    c++;
                }
                // The last day is flushed here; an empty list yields "days":[].
                if (curDay != long.MinValue) { if (!first) sb.Append(','); sb.Append(curDay).Append(':').Append(c); }
                sb.Append("]}");
                return sb.ToString();
            }
            catch (Exception ex) { Logger.LogException(ex, "photos-histogram"); return "{\"error\":\"Query failed\"}"; }
        }

        // Distinct CreatedDateTicksUTC of the object's recordings whose stored MotionMap shares a set cell
        // with `map` (maps of a different length never match). Returned both as a JSON array (for json_each)
        // and as a set. Results are cached by oid + "|" + map: a hit younger than 60s is served as is,
        // other entries are dropped after 120s, and at most 4 entries are kept.
        // All reads/writes hold _areaCacheLock, since requests are served on concurrent threads.
        internal static async Task<(string, HashSet<long>)> GetAreaTicksAsync(int oid, string map)
        {
            string key = oid + "|" + map;
            lock (_areaCacheLock)
            {
                // Entries older than 120s are dropped except this request's own key, which is left
                // for the freshness check below and replaced after a rebuild.
                _areaCache.RemoveAll(e => e.Key != key && (DateTime.UtcNow - e.Stamp).TotalSeconds > 120); // drop stale, keep ours for the check below
                int hit = _areaCache.FindIndex(e => e.Key == key);
                if (hit >= 0)
                {
                    var e = _areaCache[hit];
                    // A hit younger than 60s is returned without touching its stamp, so a key
                    // queried constantly is still rebuilt once a minute.
                    if ((DateTime.UtcNow - e.Stamp).TotalSeconds < 60) return (e.Ticks, e.Set);
                    _areaCache.RemoveAt(hit);
                }
            }
            var rows = await AgentDatabase.Database.GetAgentFileMotionMapsAsync(2, oid).ConfigureAwait(false);
            var set = new HashSet<long>();
            var sb = new StringBuilder("[");
            foreach (var r in rows)
            {
                string mm = r.MotionMap;
                // Maps of different length never match, since their cells cannot be lined up.
                if (mm != null && mm.Length == map.Length)
                {
                    bool overlap = false;
                    for (int i = 0; i < map.Length; i++) if (map[i] == '1' && mm[i] == '1') { overlap = true; break; }
                    // set.Add is false for a repeat tick, which keeps the JSON array and the set
                    // distinct and in step.
                    if (overlap && set.Add(r.CreatedDateTicksUTC))
                    {
                        if (sb.Length > 1) sb.Append(',');
                        sb.Append(r.CreatedDateTicksUTC.ToString(CultureInfo.InvariantCulture));
                    }
                }
            }
            sb.Append(']');
            string result = sb.ToString();
            lock (_areaCacheLock)
            {
                // Drops any entry for this key added by a concurrent request while the rows were
                // read, so each key appears at most once.
                _areaCache.RemoveAll(e => e.Key == key);
                _areaCache.Add((key, result, set, DateTime.UtcNow));
                while (_areaCache.Count > 4) _areaCache.RemoveAt(0);
            }
            return (result, set);
        }

        // Called when a file is saved: sweeps the grab caches, then drops expired area cache entries and
        // every cached entry of the same object whose map shares a set cell with the saved file's MotionMap.
        internal static void AreaCacheOnFileSaved(AgentFile af)
        {
            SweepGrabCaches();
            // Only type-2 objects with a motion map affect the area cache.
            if (af == null || af.ObjectTypeId != 2 || string.IsNullOrEmpty(af.MotionMap)) return;
            string prefix = af.ObjectId.ToString(CultureInfo.InvariantCulture) + "|";
            lock (_areaCacheLock)
            {
                _areaCache.RemoveAll(e => (DateTime.UtcNow - e.Stamp).TotalSeconds > 120);
                _areaCache.RemoveAll(e =>
                {
                    if (!e.Key.StartsWith(prefix, StringComparison.Ordinal)) return false;
                    string map = e.Key.Substring(prefix.Length);
                    if (map.Length != af.MotionMap.Length) return false;
                    // An entry is invalidated only if the saved file could now belong to its
                    // result, i.e. the maps share a set cell.
                    for (int i = 0; i < map.Length; i++) if (map[i] == '1' && af.MotionMap[i] == '1') return true;
                    return false;
                });
            }
        }

        // WHERE clause for the Files table. With an area filter, the match is the area's recordings of that
        // object (which must be among the selected objects, otherwise nothing matches); else BuildFilesWhere.
        private static async Task<(bool ok, string where, List<object> args)> BuildFilesWhereAsync(SpanReqObject[] objects, SpanReqFilter f)
        {
            if (f != null && f.areaOid >= 0 && !string.IsNullOrEmpty(f.areaMap))
            {
                // The area's object must be among the selected objects; otherwise the query
                // reports no match.
                if (!objects.Any(o => o.ot == 2 && o.oid == f.areaOid))
                    return (false, null, null);
                var (ticksJson, _) = await GetAreaTicksAsync(f.areaOid, f.areaMap).ConfigureAwait(false);
                var aargs = new List<object> { f.areaOid, ticksJson };
                // The tick list is bound as one JSON parameter and expanded by json_each, so its
                // length does not change the SQL text.
                return (true, "(ObjectId = ? AND ObjectTypeId = 2 AND CreatedDateTicksUTC IN (SELECT value FROM json_each(?)))", aargs);
            }
            bool ok2 = BuildFilesWhere(objects, f, out var where2, out var args2);
            return (ok2, where2, args2);
        }

        // Builds the WHERE clause from the selected objects (narrowed by location and access group) and the
        // filter's tags, class members, flags and time range; args are appended in '?' order. Returns false
        // when no object is left.
        private static bool BuildFilesWhere(SpanReqObject[] objects, SpanReqFilter f, out string where, out List<object> argsOut)
        {
            var args = argsOut = new List<object>();
            where = null;
            var selected = new List<(int oid, int ot, string name)>();
            foreach (var o in objects)
            {
                // Duplicate oid/type pairs are listed only once.
                if (selected.Any(s => s.oid == o.oid && s.ot == o.ot)) continue;
                var ctl = Statics.GetControl(o.ot, o.oid);
                if (ctl == null) continue;
                if (f != null)
                {
                    if (f.loclist?.Length > 0 && !Array.Exists(f.loclist, l => l == ctl.LocationIndex)) continue;
                    if (f.grouplist?.Length > 0)
                    {
                        var cg = (ctl.AccessGroups ?? "");
                        if (cg == "") continue;
                        // Access groups are lowercased and trimmed before comparison, while
                        // grouplist entries are compared as given.
                        if (!cg.ToLowerInvariant().Split(',').Any(x => Array.Exists(f.grouplist, y => y == x.Trim()))) continue;
                    }
                }
                selected.Add((o.oid, o.ot, (ctl.ObjectName ?? "").ToLowerInvariant()));
            }
            if (selected.Count == 0) return false;
            var clauses = new List<string>();
            clauses.Add(MatchSourcePredicate(selected, args));
            if (f?.taglist?.Length > 0)
            {
                var taglist = f.taglist.Select(t => (t ?? "").Trim().ToLowerInvariant()).Where(t => t != "").Distinct().ToList();
                if (taglist.Count > 0)
                {
                    // Objects are grouped by which listed tags equal their name; those tags count as matched.
                    var groups = selected.GroupBy(d => string.Join("\n", taglist.Where(t => t == d.name))).ToList();
                    var groupClauses = new List<string>();
                    foreach (var g in groups)
                    {
                        string srcClause = MatchSourcePredicate(g, args);
                        var covered = g.Key == "" ? new List<string>() : g.Key.Split('\n').ToList();
                        string orMode;
                        if (!f.tagsand)
                            orMode = covered.Count > 0 ? "1" : "(" + string.Join(" OR ", taglist.Select(t => HasTagSql(t, args))) + ")";
                        else
                        {
                            // AND mode: only the tags not covered by the name must appear in Tags.
                            var req = taglist.Where(t => !covered.Contains(t)).ToList();
                            orMode = req.Count == 0 ? "1" : "(" + string.Join(" AND ", req.Select(t => HasTagSql(t, args))) + ")";
                        }
                        groupClauses.Add("(" + srcClause + " AND " + orMode + ")");
                    }
                    var maybeInverted = "(" + string.Join(" OR ", groupClauses) + ")";
                    // The invert flag negates the whole tag clause, source predicates included.
                    clauses.Add(f.tagsinvert ? "NOT " + maybeInverted : maybeInverted);
                }
            }
            // Class members: exact match for whole tags only (bounded list, no partials). Binds
            // "," || tag || "," against the normalized ",t1, t2," form; an empty selection
            // matches nothing, not everything.
            if (f?.ClassMembers is { } classMembers)
            {
                // An empty class-member list adds "0", which matches nothing.
                if (classMembers.Count == 0)
                    clauses.Add("0");
                else
                    clauses.Add("(" + string.Join(" OR ", classMembers.OrderBy(m => m).Select(tag =>
                    {
                        // Values are added in the same order the '?' markers are emitted. Sorting
                        // keeps the SQL text the same for the same set.
                        args.Add("," + tag + ",");
                        // Tags "A, b" become ",a,b,", so ",b," matches only the whole tag b.
                        return "instr(',' || replace(lower(ifnull(Tags,'')), ', ', ',') || ',', ?) > 0";
                    })) + ")");
            }
            if (f != null)
            {
                if (f.alert) clauses.Add("ContainsAlert = 1");
                if (f.alertai) clauses.Add("ContainsAIAlert = 1");
                if (f.unwatched) clauses.Add("Watched = 0");
                if (f.archived) clauses.Add("Archived = 1");
                if (f.locked) clauses.Add("Locked = 1");
                if (f.timelapse) clauses.Add("IsTimelapse = 1");
                if (!f.timeonly)
                {
                    if (f.fromMs >= 0) { clauses.Add("CreatedDateTicksUTC >= ?"); args.Add(f.fromMs * TimeSpan.TicksPerMillisecond + JsEpochTicks); }
                    if (f.toMs >= 0) { clauses.Add("CreatedDateTicksUTC <= ?"); args.Add(f.toMs * TimeSpan.TicksPerMillisecond + JsEpochTicks); }
                }
                else if (f.fromMin >= 0 || f.toMin >= 0)
                {
                    if (f.fromMin >= 0 && f.toMin >= 0)
                    {
                        // 600000000 ticks is one minute. Adding 1440 keeps the modulo non-negative
                        // for offsets down to -1440: at 02:00 UTC (120) with offset -300, (120 -
                        // 300 + 1440) % 1440 = 1260, which is 21:00 local.
                        if (f.fromMin <= f.toMin) { clauses.Add("((((CreatedDateTicksUTC / 600000000) + ? + 1440) % 1440) >= ? AND (((CreatedDateTicksUTC / 600000000) + ? + 1440) % 1440) <= ?)"); args.Add(f.todOffsetMin); args.Add(f.fromMin); args.Add(f.todOffsetMin); args.Add(f.toMin); }
                        else { clauses.Add("((((CreatedDateTicksUTC / 600000000) + ? + 1440) % 1440) >= ? OR (((CreatedDateTicksUTC / 600000000) + ? + 1440) % 1440) <= ?)"); args.Add(f.todOffsetMin); args.Add(f.fromMin); args.Add(f.todOffsetMin); args.Add(f.toMin); }
                    }
                    else if (f.fromMin >= 0) { clauses.Add("(((CreatedDateTicksUTC / 600000000) + ? + 1440) % 1440) >= ?"); args.Add(f.todOffsetMin); args.Add(f.fromMin); }
                    else { clauses.Add("(((CreatedDateTicksUTC / 600000000) + ? + 1440) % 1440) <= ?"); args.Add(f.todOffsetMin); args.Add(f.toMin); }
                }
            }
            where = string.Join(" AND ", clauses);
            return true;
        }

        private static string IsoLocal(DateTime local)
        {
            // Local time with a numeric UTC offset, e.g. 2000-01-02T03:04:05+01:00.
            return new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Local)).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
        }

        // Time window in .NET ticks from the "fromMs"/"toMs" arguments (epoch ms): defaults to the
        // trailing 10 days and caps at 31 days.
        private static (long from, long to) AssistantWindow(string fullcmd)
        {
            long to = DateTime.UtcNow.Ticks;
            long from = to - 10 * TimeSpan.TicksPerDay;
            if (long.TryParse(Statics.GetVar(fullcmd, "toMs", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out long toMs) && toMs > 0)
                to = toMs * TimeSpan.TicksPerMillisecond + JsEpochTicks;
            if (long.TryParse(Statics.GetVar(fullcmd, "fromMs", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out long fromMs) && fromMs > 0)
                from = fromMs * TimeSpan.TicksPerMillisecond + JsEpochTicks;
            else
                from = to - 10 * TimeSpan.TicksPerDay;
            const long maxRange = 31 * TimeSpan.TicksPerDay;
            if (to - from > maxRange)
                from = to - maxRange;
            return (from, to);
        }
    }
}
