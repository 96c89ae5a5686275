using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlmeLio.Objects;
using AlmeLio.Server;
using AlmeLio.Utilities;

namespace AlmeLio.SQL
{
    /// <summary>
    /// Recording rows (AgentFile). Filename holds the bare file name inside the device folder;
    /// CreatedDateTicksUTC is the start in UTC ticks.
    /// </summary>
    public partial class AgentDatabase
    {
        // A device list "|oid,ot|oid,ot|" (bars at both ends) matches a row when it holds the
        // row's own "|oid,ot|".
        private const string InDeviceList = "instr(?, '|' || ObjectId || ',' || ObjectTypeId || '|') > 0";

        /// <summary>
        /// Inserts a new row (ID 0) or updates the stored one, and returns its ID.
        /// </summary>
        public async Task<int> SaveAgentFileAsync(AgentFile f)
        {
            if (f.ID == 0)
                await _db.InsertAsync(f).ConfigureAwait(false);
            else
                await _db.UpdateAsync(f).ConfigureAwait(false);
            AddTags(_recordingTags, f.Tags);
            JsonProcessor.AreaCacheOnFileSaved(f);
            return f.ID;
        }

        public async Task<AgentFile> GetAgentFileAsync(int id)
        {
            return await _db.FindAsync<AgentFile>(id).ConfigureAwait(false);
        }

        public async Task<AgentFile> GetAgentFileAsync(string filename)
        {
            string name = Path.GetFileName(filename ?? "");
            return await _db.Table<AgentFile>().Where(p => p.Filename == name).FirstOrDefaultAsync().ConfigureAwait(false);
        }

        public async Task<AgentFile> GetAgentFileAsync(int objectId, int objectTypeId, string filename)
        {
            string name = Path.GetFileName(filename ?? "");
            return await _db.Table<AgentFile>()
                .Where(p => p.ObjectId == objectId && p.ObjectTypeId == objectTypeId && p.Filename == name)
                .FirstOrDefaultAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// All recordings of a device, oldest first.
        /// </summary>
        public Task<List<AgentFile>> GetAgentFilesAsync(IAgentControl io)
        {
            return _db.QueryAsync<AgentFile>(
                "SELECT * FROM AgentFile WHERE ObjectId = ? AND ObjectTypeId = ? ORDER BY CreatedDateTicksUTC",
                io.ObjectID, io.ObjectTypeID);
        }

        public Task DeleteAgentFile(int objectId, int objectTypeId, string filename)
        {
            return _db.ExecuteAsync("DELETE FROM AgentFile WHERE ObjectId = ? AND ObjectTypeId = ? AND Filename = ?",
                objectId, objectTypeId, Path.GetFileName(filename ?? ""));
        }

        public Task DeleteAllFiles(int objectTypeId, int objectId)
        {
            return _db.ExecuteAsync("DELETE FROM AgentFile WHERE ObjectId = ? AND ObjectTypeId = ?", objectId, objectTypeId);
        }

        /// <summary>
        /// The row of a file that was moved to an archive, by its full archive path.
        /// </summary>
        public async Task<AgentFile> GetArchiveFileAsync(string archiveLocation)
        {
            return await _db.Table<AgentFile>().Where(p => p.Archived && p.ArchiveLocation == archiveLocation)
                .FirstOrDefaultAsync().ConfigureAwait(false);
        }

        public Task DeleteArchiveFiles(string archiveLocation)
        {
            return _db.ExecuteAsync("DELETE FROM AgentFile WHERE Archived = 1 AND ArchiveLocation = ?", archiveLocation);
        }

        /// <summary>
        /// Rows matching a WHERE clause built by the files window (its values bound in '?'
        /// order), by start time, paged by offset and limit.
        /// </summary>
        public Task<List<AgentFile>> GetAgentFilesWindowAsync(string where, object[] args, int limit, int offset, bool asc)
        {
            var a = new List<object>(args) { limit, offset };
            string order = asc ? "ASC" : "DESC";
            return _db.QueryAsync<AgentFile>(
                "SELECT * FROM AgentFile WHERE " + where + " ORDER BY CreatedDateTicksUTC " + order + ", ID " + order + " LIMIT ? OFFSET ?",
                a.ToArray());
        }

        public Task<int> CountAgentFilesWhereAsync(string where, object[] args)
        {
            return _db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM AgentFile WHERE " + where, args);
        }

        /// <summary>
        /// Recordings per local day, newest day first; dayOffsetMin is the client's offset from
        /// UTC in minutes (600000000 ticks are one minute, 1440 minutes one day). The day is
        /// worked out in a subquery: grouping on an expression that holds a bound value does
        /// not put equal days together.
        /// </summary>
        public Task<List<AgentFileDayCount>> GetAgentFilesDayCountsAsync(string where, object[] args, int dayOffsetMin)
        {
            var a = new List<object> { dayOffsetMin };
            a.AddRange(args);
            return _db.QueryAsync<AgentFileDayCount>(
                "SELECT D, COUNT(*) AS C FROM (SELECT (CreatedDateTicksUTC / 600000000 + ?) / 1440 AS D FROM AgentFile WHERE " + where +
                ") GROUP BY D ORDER BY D DESC", a.ToArray());
        }

        public Task<List<AgentFileDeviceDayCount>> GetAgentFilesDayCountsByDeviceAsync(string where, object[] args, int dayOffsetMin)
        {
            var a = new List<object> { dayOffsetMin };
            a.AddRange(args);
            return _db.QueryAsync<AgentFileDeviceDayCount>(
                "SELECT Oid, Ot, D, COUNT(*) AS C FROM (SELECT ObjectId AS Oid, ObjectTypeId AS Ot, (CreatedDateTicksUTC / 600000000 + ?) / 1440 AS D FROM AgentFile WHERE " + where +
                ") GROUP BY Oid, Ot, D ORDER BY Ot, Oid, D DESC", a.ToArray());
        }

        /// <summary>
        /// Span rows of the devices in objectIds ("|oid,ot|oid,ot|") that overlap [start, end),
        /// oldest first. A row covers its display length when it is a timelapse with one, else
        /// its duration, and at least one second.
        /// </summary>
        public Task<List<AgentFileSpanRow>> GetAgentFileSpansAsync(string objectIds, long startTicks, long endTicks)
        {
            return _db.QueryAsync<AgentFileSpanRow>(
                "SELECT ObjectId, ObjectTypeId, CreatedDateTicksUTC, DurationSeconds, DisplayDurationSeconds, IsTimelapse, Watched, " +
                "ContainsAlert, ContainsAIAlert, Locked, Archived, Tags, MaxAlarm FROM AgentFile WHERE " + InDeviceList +
                " AND CreatedDateTicksUTC < ? AND CreatedDateTicksUTC + MAX(1, CASE WHEN IsTimelapse AND DisplayDurationSeconds > 0" +
                " THEN DisplayDurationSeconds ELSE DurationSeconds END) * 10000000 > ? ORDER BY CreatedDateTicksUTC",
                objectIds, endTicks, startTicks);
        }

        /// <summary>
        /// Window rows of the devices in deviceKey ("|oid,ot|oid,ot|") that start in [from, to),
        /// oldest first.
        /// </summary>
        public Task<List<AgentFileWindowRow>> GetAgentFileWindowRowsAsync(string deviceKey, long fromTicks, long toTicks)
        {
            return _db.QueryAsync<AgentFileWindowRow>(
                "SELECT ObjectId, ObjectTypeId, Filename, CreatedDateTicksUTC, DurationSeconds, DisplayDurationSeconds, IsTimelapse, " +
                "ContainsAlert, ContainsAIAlert, Archived, ArchiveLocation, Tags FROM AgentFile WHERE " + InDeviceList +
                " AND CreatedDateTicksUTC >= ? AND CreatedDateTicksUTC < ? ORDER BY CreatedDateTicksUTC",
                deviceKey, fromTicks, toTicks);
        }

        /// <summary>
        /// Start time and motion map of every recording of a device that has a map.
        /// </summary>
        public Task<List<AgentFile>> GetAgentFileMotionMapsAsync(int objectTypeId, int objectId)
        {
            return _db.QueryAsync<AgentFile>(
                "SELECT CreatedDateTicksUTC, MotionMap FROM AgentFile WHERE ObjectTypeId = ? AND ObjectId = ? AND MotionMap IS NOT NULL AND MotionMap <> ''",
                objectTypeId, objectId);
        }

        /// <summary>
        /// The rows of the named files of a device, by file name.
        /// </summary>
        public async Task<Dictionary<string, AgentFileDeleteRef>> GetAgentFileDeleteRefsAsync(int objectId, int objectTypeId, List<string> filenames)
        {
            var refs = new Dictionary<string, AgentFileDeleteRef>();
            if (filenames.Count == 0)
                return refs;
            var a = new List<object> { objectId, objectTypeId };
            a.AddRange(filenames);
            var rows = await _db.QueryAsync<AgentFileDeleteRef>(
                "SELECT ID, Filename, Locked, Archived, ArchiveLocation FROM AgentFile WHERE ObjectId = ? AND ObjectTypeId = ? AND Filename IN (" +
                string.Join(",", filenames.Select(_ => "?")) + ")", a.ToArray()).ConfigureAwait(false);
            foreach (var r in rows)
                refs.TryAdd(r.Filename, r);
            return refs;
        }

        /// <summary>
        /// Applies a batch of StorageMonitor.DeleteFiles in one transaction: deletes the rows,
        /// marks the archived ones with their new location and removes the photos' tags. Returns
        /// how many of them failed.
        /// </summary>
        public async Task<int> FlushFileOpsAsync(List<int> deleteIds, List<(int id, string loc)> archived, List<(int objectId, string fileName)> imageTags)
        {
            int failed = 0;
            await _db.RunInTransactionAsync(c =>
            {
                foreach (var id in deleteIds)
                {
                    try { c.Delete<AgentFile>(id); }
                    catch (Exception ex) { failed++; Logger.LogException(ex, null, "FlushFileOps"); }
                }
                foreach (var (id, loc) in archived)
                {
                    try
                    {
                        var f = c.Find<AgentFile>(id);
                        if (f == null) { failed++; continue; }
                        f.Archived = true;
                        f.ArchiveLocation = loc;
                        f.UpdateDescription();
                        c.Update(f);
                    }
                    catch (Exception ex) { failed++; Logger.LogException(ex, null, "FlushFileOps"); }
                }
                foreach (var (objectId, fileName) in imageTags)
                    c.Execute("DELETE FROM ImageTag WHERE ObjectID = ? AND Name = ?", objectId, fileName);
            }).ConfigureAwait(false);
            return failed;
        }

        /// <summary>
        /// The latest recording of a device starting at or before the time.
        /// </summary>
        public async Task<AgentFile> GetAgentFileAtTimeAsync(int objectTypeId, int objectId, long ticks)
        {
            return (await _db.QueryAsync<AgentFile>(
                "SELECT * FROM AgentFile WHERE ObjectTypeId = ? AND ObjectId = ? AND CreatedDateTicksUTC <= ? ORDER BY CreatedDateTicksUTC DESC LIMIT 1",
                objectTypeId, objectId, ticks).ConfigureAwait(false)).FirstOrDefault();
        }

        /// <summary>
        /// The first recording of a device starting after fromTicks and no later than toTicks.
        /// </summary>
        public async Task<AgentFile> GetAgentFileAfterTimeAsync(int objectTypeId, int objectId, long fromTicks, long toTicks)
        {
            return (await _db.QueryAsync<AgentFile>(
                "SELECT * FROM AgentFile WHERE ObjectTypeId = ? AND ObjectId = ? AND CreatedDateTicksUTC > ? AND CreatedDateTicksUTC <= ? ORDER BY CreatedDateTicksUTC LIMIT 1",
                objectTypeId, objectId, fromTicks, toTicks).ConfigureAwait(false)).FirstOrDefault();
        }

        /// <summary>
        /// The legacy events list: recordings starting before endTicks, newest first, of the
        /// devices in objects ("oid,ot" pairs, separated by ',' or '|'; empty is every device),
        /// with the tag when one is given.
        /// </summary>
        public Task<List<AgentFile>> GetFilteredAgentFilesAsync(string objects, string tag, long endTicks, int limit)
        {
            var clauses = new List<string> { "CreatedDateTicksUTC < ?" };
            var a = new List<object> { endTicks };
            var ids = (objects ?? "").Split([',', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var devices = new List<string>();
            for (int i = 0; i + 1 < ids.Length; i += 2)
            {
                if (!int.TryParse(ids[i], out int oid) || !int.TryParse(ids[i + 1], out int ot)) continue;
                devices.Add("(ObjectId = ? AND ObjectTypeId = ?)");
                a.Add(oid);
                a.Add(ot);
            }
            if (devices.Count > 0)
                clauses.Add("(" + string.Join(" OR ", devices) + ")");
            if (!string.IsNullOrWhiteSpace(tag))
            {
                // Whole tags only: "A, b" is compared as ",a,b,".
                clauses.Add("instr(',' || replace(lower(ifnull(Tags,'')), ', ', ',') || ',', ?) > 0");
                a.Add("," + tag.Trim().ToLowerInvariant() + ",");
            }
            a.Add(limit);
            return _db.QueryAsync<AgentFile>(
                "SELECT * FROM AgentFile WHERE " + string.Join(" AND ", clauses) + " ORDER BY CreatedDateTicksUTC DESC LIMIT ?",
                a.ToArray());
        }

        /// <summary>
        /// How many recordings start before endTicks.
        /// </summary>
        public Task<int> EventCountTo(long endTicks)
        {
            return _db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM AgentFile WHERE CreatedDateTicksUTC < ?", endTicks);
        }
    }
}
