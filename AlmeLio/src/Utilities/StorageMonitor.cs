/*
 * Runs periodic storage cleanup in the background. Check starts one pass per configured interval,
 * or at once when forced, and never while a pass is still running. A pass cleans each control that
 * has storage management on, then each configured media directory, then archive folders once per
 * day of year, and may email a summary. Cleanup works oldest first by creation time, removing
 * files older than the maximum age or until the size falls under the maximum; files owned by a
 * control go through DeleteFiles, which archives or deletes them and updates the database in
 * batches. Close sets a flag that the loops poll, and FilesUpdated fires after every pass, even
 * one that failed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using AlmeLio;
using System.Linq;
using System.Threading;
using System.Text;
using System.Text.Json;
using System.Globalization;
using AlmeLio.Objects;
using AlmeLio.Server.WebRTC;
using AlmeLio.SQL;
using System.Net.Http.Headers;

namespace AlmeLio.Utilities
{
    public class StorageMonitor
    {
        /// <summary>
        /// Shared instance for callers; the lock below is static, but the last-run time and worker
        /// task belong to each instance.
        /// </summary>
        public static StorageMonitor Instance = new StorageMonitor();
        public event EventHandler FilesUpdated;
        /// <summary>
        /// Makes Check's interval test, running test and task start one atomic step, so two
        /// concurrent callers cannot both start a pass.
        /// </summary>
        private static readonly System.Threading.Lock _checkLock = new System.Threading.Lock();
        /// <summary>
        /// UTC start time of the last pass; MinValue makes the first Check run at once unless Init
        /// has moved it.
        /// </summary>
        private DateTime _dtLastRun = DateTime.MinValue;
        private Task _workerTask;
        /// <summary>
        /// Volatile so the worker thread sees Close's write on its next check without a cached
        /// value.
        /// </summary>
        private volatile bool _cancel;
        public void Init()
        {
            // Delays the first pass to about four minutes after start: with a 60 minute interval
            // the last run becomes now minus 56 minutes, so the window expires in 4 minutes. With
            // 5 minutes or less it stays MinValue and the first Check runs immediately.
            if (Statics.Conf.StorageCheckIntervalMinutes > 5)  //git this out of the way at start below 5 min
                _dtLastRun = DateTime.UtcNow.AddMinutes(0- Statics.Conf.StorageCheckIntervalMinutes + 4);
        }
        /// <summary>
        /// Returns "scheduled", "running" or "started" without waiting for the pass to finish.
        /// </summary>
        public string Check(bool force = false)
        {
            using (_checkLock.EnterScope())
            {
                // Example: interval 30, last run 10:00, called at 10:20, threshold 09:50; 10:00 >=
                // 09:50 gives "scheduled". force skips only this test.
                if (!force && _dtLastRun >= DateTime.UtcNow.AddMinutes(0 - Statics.Conf.StorageCheckIntervalMinutes))
                    return "scheduled";

                // Even a forced call returns here while a pass runs, so passes never overlap.
                if (_workerTask != null && !_workerTask.IsCompleted)
                    return "running";

                // Stamped before the task starts, so a pass that throws still waits a full
                // interval before the next one.
                _dtLastRun = DateTime.UtcNow;
                // The task is not awaited; StorageManager catches and logs its own exceptions.
                _workerTask = Task.Run(async () => await StorageManager());
                return "started";
            }
        }
        public void Close()
        {
            // Only sets the flag; loops stop between files and this does not wait for the task to
            // end.
            _cancel = true;
        }
        private async Task StorageManager()
        {
            // Collects one line per report, separated by <br/>, used as the email body.
            string sum = "";

            try
            {
                Logger.LogMessage("Running Storage Management", null, "StorageManager");

                bool sendAlert = false;

                // ToList copies the controls first, so the loop works on a snapshot. A failure in
                // one control is logged and the next control still runs.
                foreach (IAgentControl c in Statics.Controls.ToList()) 
                {
                    if (c.StorageManagement && !_cancel)
                    {
                        try
                        {
                            string s =await CleanControl(c).ConfigureAwait(false);
                            Logger.LogMessage(s, null, "StorageManager");
                            sum += s;
                            if (!string.IsNullOrEmpty(s))
                                sum += "<br/>";
                        }
                        catch (Exception ex) { Logger.LogException(ex, null, "StorageManager"); }
                    }  
                }

                PreviewGenerator.CleanUp();

                // Copied once, so the directory cleanup and archive cleanup below walk the same
                // list.
                var dirs = Statics.Conf.MediaDirectories.ToList();

                foreach (var dir in dirs)
                {
                    try
                    {
                        CleanResult r = await CleanDirectory(dir).ConfigureAwait(false);
                        // Only directory results can raise the email flag; control cleanup sends
                        // its own live warnings but never sets it.
                        sendAlert = sendAlert || r.SendAlert;
                        // Overwritten on every pass; a disabled directory returns null text, so
                        // its report becomes null.
                        dir.LastReport = r.Text;
                        if (!string.IsNullOrEmpty(r.Text))
                        {
                            string s = dir.Entry + ": " + r.Text;
                            Logger.LogMessage(s, null, "StorageManager");
                            sum += s + "<br/>";
                        }
                    }
                    catch (Exception ex) { Logger.LogException(ex, null, "StorageManager"); }
                }

                //Archive Management
                if (Statics.Conf.ArchiveCheckTimeStamp.DayOfYear != DateTime.UtcNow.DayOfYear)
                {
                    // Entered when the saved timestamp's DayOfYear differs from today's; only the
                    // day of year is compared.
                    foreach (var dir in dirs)
                    {
                        if (dir.ArchiveExpires > 0 && !string.IsNullOrEmpty(dir.ArchiveDirectoryNew))
                        {
                            Logger.LogMessage($"Cleaning archive {dir.ArchiveDirectoryNew} ({dir.ArchiveExpires} days)",
                                null, "StorageManager");
                            // Example: ArchiveExpires 30 removes archive files created more than
                            // 30 days before now, compared in UTC.
                            var dt = DateTime.UtcNow.AddDays(0 - dir.ArchiveExpires);
                            Logger.LogMessage(await CleanArchive(dir.ArchiveDirectoryNew, dt).ConfigureAwait(false),
                                null, "StorageManager");
                        }
                    }
                    // Saved after all directories, whatever their outcome, so archives are not
                    // swept again on the same day.
                    Statics.Conf.ArchiveCheckTimeStamp = DateTime.UtcNow;
                    Statics.SaveConfig();
                }

                if (sendAlert && !string.IsNullOrEmpty(sum))
                {
                    // Rate limited: last sent at 09:00 with a 12 hour interval, the next email can
                    // go after 21:00. The time is saved before sending, so a failed send still
                    // counts as sent.
                    if (Statics.Conf.StorageNotifyEmailLastSent < DateTime.UtcNow.AddHours(0 - Statics.Conf.StorageNotifyEmailIntervalHours) && Statics.Conf.StorageNotifyEmail.IsValidEmail())
                    {
                        Statics.Conf.StorageNotifyEmailLastSent = DateTime.UtcNow;
                        Statics.SaveConfig();
                        WsWrapper.SendMessage(Statics.Conf.StorageNotifyEmail, "Agent DVR " + LocRm.GetString("storagealerts"), sum);
                    }
                }
            }
            catch (Exception ex) { Logger.LogException(ex, null, "StorageManager"); }
            finally
            {
                // In finally so listeners are notified even after an exception; the sender
                // argument is null.
                FilesUpdated?.Invoke(null, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Returns a status string that the caller logs. ArchiveCleanRoot supplies the fixed folder
        /// part of the archive path template; an empty result means there is nothing fixed to scan.
        /// </summary>
        private async Task<string> CleanArchive(string dir, DateTime expires)
        {
            string rdir = Statics.ArchiveCleanRoot(dir);
            if (rdir == "")
            {
                Logger.LogError($"Archive not cleaned: {dir} has no fixed folder to scan. Put the archive in a folder, e.g. Archive{Statics.DS}{{NAME}}", null,false,"CleanArchive");
                return "0 removed";
            }

            // Per the logged message, a root that contains a media storage location is refused, so
            // the expiry sweep stays out of live storage.
            var sc = Statics.Conf.MediaDirectories.FirstOrDefault(p =>
                Helper.IsSameOrSubPath(rdir, p.Entry));
            if (sc != null)
            {
                Logger.LogError($"Archive not cleaned: {dir} contains the storage location {sc.Entry}. Move the archive to its own folder", null, false, "CleanArchive");
                return "0 removed";
            }
            List<FileInfo> lFi;
            try
            {
                var d = new DirectoryInfo(rdir);
                if (!d.Exists)
                    return "Archive location not found (" + rdir + ")";

                // AttributesToSkip None also lists hidden and system files, which the default
                // options skip; IgnoreInaccessible skips unreadable folders instead of throwing.
                var opt = new System.IO.EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.None
                };
                // ToList runs the whole enumeration inside this try, so enumeration errors return
                // the "invalid" message instead of escaping.
                lFi = d.EnumerateFiles("*", opt)
                    .Where(f => f.CreationTimeUtc < expires)
                    .ToList();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, null, "CleanArchive", false);
                return "Archive location is invalid (" + rdir + ")";
            }

            int deleted = 0;
            foreach (var fi in lFi)
            {
                try
                {
                    //if its not a snapshot make sure its not locked or archived
                    if (fi.Extension != ".jpg")
                    {
                        // Any non-.jpg file is checked against the database: a locked record keeps
                        // the file, and an existing record is removed before the file is deleted.
                        // .jpg files are deleted without a lookup.
                        var af = await AgentDatabase.Database.GetArchiveFileAsync(fi.FullName).ConfigureAwait(false);
                        if (af?.Locked == true)
                            continue;
                        if (af != null)
                            await AgentDatabase.Database.DeleteArchiveFiles(fi.FullName).ConfigureAwait(false);
                    }
                    FileOperations.Delete(fi.FullName);

                    // Pauses 5 ms after each deletion, so 1000 files take at least 5 seconds.
                    deleted++;
                    await Task.Delay(5).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, null, "CleanArchive");
                }
            }
            // The count leaves out locked files and files whose deletion threw.
            return deleted + " removed";
        }
        /// <summary>
        /// Shares the address and interval with the storage summary but keeps its own timestamp, so
        /// both emails are rate limited separately.
        /// </summary>
        public static void SendDriveFullAlert(IAgentControl io)
        {
            if (Statics.Conf.DriveFullEmailLastSent < DateTime.UtcNow.AddHours(0 - Statics.Conf.StorageNotifyEmailIntervalHours) && Statics.Conf.StorageNotifyEmail.IsValidEmail())
            {
                Statics.Conf.DriveFullEmailLastSent = DateTime.UtcNow;
                Statics.SaveConfig();
                WsWrapper.SendMessage(Statics.Conf.StorageNotifyEmail, "Agent DVR " + LocRm.GetString("storagealerts"), LocRm.GetString("drivefulltext").Replace("{DEVICENAME}", io.ObjectName));
            }
        }
        /// <summary>
        /// MaxAge is in hours and MaxSize in megabytes; 0 turns either limit off. A disabled
        /// directory returns null Text and no alert.
        /// </summary>
        private async Task<CleanResult> CleanDirectory(ConfigurationData.configurationDirectory dir)
        {
            var ret = new CleanResult();
            ret.SendAlert = false;

            if (!dir.EnableManagement)
            {
                Logger.LogMessage("Skip storage management on " + dir.Entry + " as it is disabled", null, "CleanDirectory");
                return ret;
            }
            Logger.LogMessage("Running storage management on " + dir.Entry, null, "CleanDirectory");
            var d = new DirectoryInfo(dir.Entry);
            //get expiration date
            DateTime lDate = DateTime.MinValue;
            try
            {
                // MinValue as the cutoff means no file counts as too old. If AddHours throws for
                // an out-of-range age, the catch logs it and the age limit stays off.
                if (dir.MaxAge == 0)
                    lDate = DateTime.MinValue;
                else
                    lDate = DateTime.Now.AddHours(0 - dir.MaxAge);
            }
            catch 
            { 
                Logger.LogError("Couldn't calculate max age from " + dir.MaxAge.ToString(), null, false, "CleanDirectory");
            }

            // Example: MaxSize 500 gives 524,288,000 bytes; 0 gives double.MaxValue, which no sum
            // of sizes reaches.
            double targetSize = (dir.MaxSize == 0) ? double.MaxValue : (dir.MaxSize) * 1024 * 1024;
            
            long currentSize = 0;
            DateTime oldestFile = DateTime.MaxValue;

            // xml files are not counted
            foreach (var fi in d.EnumerateFiles("*.*", SearchOption.AllDirectories))
            {
                // The extension test is case sensitive, so only lowercase ".xml" is left out of
                // the size and oldest-file scan.
                if (fi.Extension != ".xml")
                {
                    currentSize += fi.Length;
                    if (fi.CreationTime < oldestFile)
                        oldestFile = fi.CreationTime;
                }
            }
            // Fast path: under the size limit with nothing past the cutoff, nothing is deleted.
            // Example: 400 MB used of 500 MB gives p = 80, which raises a warning and the email
            // flag when the limit is 75; p is always below 100 here.
            if (currentSize < targetSize && oldestFile > lDate)
            {
                dir.UsedBytes = currentSize;
                if (dir.MaxSize > 0)
                {
                    int p = Convert.ToInt32(currentSize / targetSize * 100);
                    if (p > Statics.Conf.StorageNotifyEmailLimit)
                    {
                        ret.SendAlert = true;
                        RTCServer.SendToAll(p < 100 ? "warning" : "error", dir.Entry.Shorten(30, true) + ": " + LocRm.GetString("json.storagewarning").Replace("[PERCENT]", p.ToString()));

                    }
                }
                // This zero-count text is not empty, so the caller still adds it to the summary.
                ret.Text = $"0 {LocRm.GetString("json.removed")} 0 {LocRm.GetString("json.failed")} 0 {LocRm.GetString("json.archived")}";
                return ret;
            }

            List<FileInfo> lFi = new List<FileInfo>();
            // The listing is done again, sorted oldest first, and the size is summed again from
            // it.
            lFi.AddRange(d.GetFiles("*.*", SearchOption.AllDirectories));
            //remove xml files from it
            lFi = lFi.FindAll(f => f.Extension != ".xml");
            //oldest files first
            lFi = lFi.OrderBy(f => f.CreationTime).ToList();
            long size = lFi.Sum(p => p.Length);

            if (dir.MaxSize != 0) Logger.LogMessage($"Storage Target: {targetSize}, Current: {size}", null, "CleanDirectory");

            int failed = 0;
            int removed = 0;
            int archived = 0;
            //when we need to verify the current grabs and recording files aren't included in our target list
            //group by control  Dictionary<control, List<Filenames>>
            var grouped = new Dictionary<IAgentControl, List<string>>();

            // Because files are sorted by creation time and size only falls, the first file that
            // is neither past the cutoff nor needed to reach the target ends the loop. _cancel
            // also stops it.
            for (int iFile= 0; iFile < lFi.Count; iFile++)
            {
                var fi = lFi[iFile];

                if ((fi.CreationTime <= lDate || size >= targetSize) && !_cancel)
                {
                    // Subfolders are detected by a separator-bounded segment anywhere in the full
                    // path, ignoring case.
                    bool grabs = fi.FullName.Contains(Statics.DS + "grabs" + Statics.DS, StringComparison.OrdinalIgnoreCase);
                    bool thumbs = fi.FullName.Contains(Statics.DS + "thumbs" + Statics.DS, StringComparison.OrdinalIgnoreCase);
                    string fileName = (grabs ? "grabs" + Statics.DS : "") + fi.Name;
                    string objDir = "";
                    try
                    {
                        // Example: a relative path of video, ABCD, x.mp4 splits into three parts
                        // and ABCD is matched against the controls' ObjectDirectory. Files skipped
                        // here do not reduce size.
                        var entry = fi.FullName.Replace(dir.Entry, "", StringComparison.OrdinalIgnoreCase, 1); // we have to remove the path first as it may contain our ids
                        var arEntry = entry.Split(Statics.DS.ToCharArray());
                        if (arEntry.Length < 3)
                            continue; // the file is directly under the storage folder, this is not likely but is possible and would cause on odd logs for the arEntry[1] calc
                        objDir = arEntry[1];
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex, null, "CleanDirectory");
                        continue;
                    }

                    // Files of a known control are queued for DeleteFiles, which honours locks,
                    // archiving and the current recording. Files of no known control are deleted
                    // directly, with no archive or database step.
                    var co = Statics.Controls.FirstOrDefault(p => p.ObjectDirectory == objDir);
                    if (co != null)
                    {
                        if (thumbs)
                            continue; // thumbs will be deleted when media is deleted

                        if (grouped.ContainsKey(co))
                            grouped[co].Add(fileName);
                        else
                            grouped.Add(co, new List<string> { fileName });
                    }
                    else
                    {
                        try
                        {
                            File.Delete(fi.FullName);
                            removed++;
                        }
                        catch
                        {
                            failed++;
                        }
                    }
                    // Size drops when a file is queued, before DeleteFiles decides, so the final
                    // size and UsedBytes assume every queued file goes.
                    size -= fi.Length;
                }
                else
                    break;
            }

            foreach (var item in grouped)
            {
                if (_cancel)
                    break;

                var io = item.Key;
                var files = item.Value;

                // One call per control, with that control's archive setting, deleting from disk.
                var df = await DeleteFiles(io, io.Archive, files, true).ConfigureAwait(false);
                removed += df.removed;
                failed += df.failed;
                archived += df.archived;
            }

            if (dir.MaxSize > 0)
            {
                // Uses the estimated size from the loop, not a fresh scan of the disk.
                int p = Convert.ToInt32(Convert.ToDouble(size) / Convert.ToDouble(targetSize) * 100);
                string msg = dir.Entry.Shorten(30, true) + ": " + LocRm.GetString("json.storagewarning").Replace("[PERCENT]", p.ToString());
                if (p > Statics.Conf.StorageNotifyEmailLimit)
                {
                    ret.SendAlert = true;
                    RTCServer.SendToAll(p < 100 ? "warning" : "error", msg);
                }
            }

            ret.Text =$"{removed} {LocRm.GetString("json.removed")} {failed} {LocRm.GetString("json.failed")} {archived} {LocRm.GetString("json.archived")}";

            dir.UsedBytes = size;

            lFi.Clear();
            return ret;
        }

        /// <summary>
        /// Text stays null when management is disabled; SendAlert marks the directory as past the
        /// email limit.
        /// </summary>
        private class CleanResult
        {
            public string Text;
            public bool SendAlert;
        }

        /// <summary>
        /// Counters returned by DeleteFiles and added up by both cleaners.
        /// </summary>
        public class DeleteFilesResult
        {
            public int failed = 0;
            public int removed = 0;
            public int archived = 0;
        }

        public async Task<DeleteFilesResult> DeleteFiles(IAgentControl io, bool archive, List<string> files, bool fromDisk, int throttleMs = 5)
        {
            // When files is null, every database record and image tag for the control goes, and
            // the whole folder is deleted only when fromDisk is true; the counters stay at zero.
            // Otherwise names are normalised, processed in batches of 500, and database changes
            // are flushed after each batch.
            var res = new DeleteFilesResult { archived = 0, failed = 0, removed = 0 };

            // null means delete the whole control folder
            if (files == null)
            {
                await AgentDatabase.Database.DeleteAllFiles(io.ObjectTypeID, io.ObjectID).ConfigureAwait(false);
                await AgentDatabase.Database.DeleteAllImageTags(io.ObjectID).ConfigureAwait(false);

                if (fromDisk)
                {
                    if (Directory.Exists(io.Folder))
                        Directory.Delete(io.Folder, true);
                }

                return res;
            }

            // Returns before normalisation, so invalid names are not counted as failed when the
            // folder is missing.
            if (!Directory.Exists(io.Folder))
            {
                Logger.LogError("Folder doesn't exist: " + io.Folder, null, false, "DeleteFiles");
                return res;
            }

            // Null is treated as empty; an empty string ends with every name, so the suffix test
            // below matches nothing only when a recording name is set.
            var current = (io.CurrentRecordingFilename ?? "");
            var names = new List<string>(files.Count);
            foreach (var requested in files)
            {
                // Rejected names count as failed and never reach the disk.
                if (!TryNormalizeManagedFileName(requested, out var normalized))
                {
                    Logger.LogError("Invalid managed file name: " + requested, null, false, "DeleteFiles");
                    res.failed++;
                    continue;
                }

                names.Add(normalized);
            }
            var deleteIds = new List<int>();
            var archived = new List<(int id, string loc)>();
            var imageTags = new List<(int objectId, string fileName)>();
            string grabsPrefix = "grabs" + Statics.DS;

            // Sends queued record deletions, archive moves and tag removals in one database call
            // and adds its reported failures. On an exception, deletions and archive moves count
            // as failed but tags do not. The lists are cleared either way, so nothing is sent
            // twice.
            async Task flush()
            {
                if (deleteIds.Count == 0 && archived.Count == 0 && imageTags.Count == 0)
                    return;
                try { res.failed += await AgentDatabase.Database.FlushFileOpsAsync(deleteIds, archived, imageTags).ConfigureAwait(false); }
                catch (Exception e)
                {
                    Logger.LogException(e, "bulk file op db flush");
                    res.failed += deleteIds.Count + archived.Count;
                }
                deleteIds.Clear();
                archived.Clear();
                imageTags.Clear();
            }

            for (int start = 0; start < names.Count; start += 500)
            {
                // Example: 1234 names give batches of 500, 500 and 234.
                var batch = names.GetRange(start, Math.Min(500, names.Count - start));

                // Only non-grab names are looked up; grabs are tracked through image tags instead.
                var diskOnly = batch.Where(n => !n.StartsWith(grabsPrefix)).ToList();
                Dictionary<string, AgentDatabase.AgentFileDeleteRef> rows;
                try
                {
                    rows = await AgentDatabase.Database.GetAgentFileDeleteRefsAsync(
                        io.ObjectID, io.ObjectTypeID, diskOnly).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    // A failed lookup fails the whole batch before any file in it is touched.
                    Logger.LogException(e, "bulk file op lookup");
                    res.failed += batch.Count;
                    continue;
                }

                foreach (string fileName in batch)
                {
                    // Flushes what this batch already queued, so the database matches the files
                    // already moved or deleted.
                    if (Statics.ShuttingDown)
                    {
                        Logger.LogError("Can't delete, shutting down", null, false, "DeleteFiles");
                        await flush().ConfigureAwait(false);
                        return res;
                    }

                    // Suffix test against the full current recording path, ignoring case; a match
                    // is skipped without being counted.
                    if (current.EndsWith(fileName, StringComparison.OrdinalIgnoreCase)) // files can be in format file~date
                    {
                        Logger.LogError("Can't delete current recording: " + fileName, null, false, "DeleteFiles");
                        continue;
                    }

                    bool useArchiveLocation = false;
                    bool mark = true;
                    string fn = ArchiveHelpers.GetSafePath(io.Folder, fileName);
                    bool isGrab = fileName.StartsWith(grabsPrefix);
                    AgentDatabase.AgentFileDeleteRef row = null;
                    // A name with no database row is still deleted from disk; it just has no
                    // record to update.
                    if (!isGrab && rows.TryGetValue(fileName, out row) && row != null)
                    {
                        // Locked files are always kept. When archiving, files already archived are
                        // skipped so they are not moved twice; otherwise they are deleted from
                        // their archive location.
                        if (row.Locked || (archive && row.Archived))
                            continue;
                        if (row.Archived && row.ArchiveLocation != null)
                        {
                            fn = row.ArchiveLocation;
                            useArchiveLocation = true;
                        }
                    }

                    try
                    {
                        var fileInformation = new FileInfo(fn);
                        string extension = fileInformation.Extension.Trim();
                        // Grabs use their own archive folder when one is set, otherwise the
                        // general archive folder. An empty location means plain deletion even when
                        // archive is true.
                        string location = (isGrab && !string.IsNullOrEmpty(io.Dir.ArchiveGrabsDirectory))
                            ? io.Dir.ArchiveGrabsDirectory : io.Dir.ArchiveDirectoryNew;
                        bool moveToArchive = archive && !string.IsNullOrEmpty(location);

                        // A file missing on disk changes no counter, but its record and tag are
                        // still queued, which clears stale entries.
                        if (File.Exists(fn))
                        {
                            if (moveToArchive)
                            {
                                // The named placeholders are replaced first; any remaining braces
                                // are string.Format items taking the file's creation time as
                                // argument 0, such as {0:yyyy}. Formatting repeats while a brace
                                // remains, at most 20 times, and a format error leaves the partial
                                // path in use.
                                location = location.Replace("{ID}", io.ObjectID.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
                                location = location.Replace("{TYPE}", io.ObjectTypeID.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
                                location = location.Replace("{NAME}", io.ObjectName, StringComparison.OrdinalIgnoreCase);
                                location = location.Replace("{DIR}", io.ObjectDirectory, StringComparison.OrdinalIgnoreCase);
                                location = location.Replace("{GRABS}", isGrab ? "grabs" + Statics.DS : "", StringComparison.OrdinalIgnoreCase);
                                int index = 0;
                                try
                                {
                                    while (location.IndexOf("{", StringComparison.Ordinal) != -1 && index < 20)
                                    {
                                        location = string.Format(CultureInfo.InvariantCulture, location, fileInformation.CreationTime);
                                        index++;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.LogException(ex, null, "DeleteFiles");
                                }
                                if (!location.EndsWith(Statics.DS))
                                    location += Statics.DS;
                                if (!Directory.Exists(location))
                                    Directory.CreateDirectory(location);
                                // Substring(6) drops the six-character "grabs" plus separator
                                // prefix, so grabs land in the location itself; a grabs subfolder
                                // comes only from {GRABS}.
                                string fa = ArchiveHelpers.GetSafePath(location, isGrab ? fileName.Substring(6) : fileName);
                                //preserve original timestamps on move
                                DateTime ct = File.GetCreationTime(fn);
                                DateTime lw = File.GetLastWriteTime(fn);
                                // Overwrite is true, so an archived file with the same name is
                                // replaced.
                                File.Move(fn, fa, true);
                                File.SetCreationTime(fa, ct);
                                File.SetLastWriteTime(fa, lw);
                                // With database archiving, the record is moved to the new location
                                // instead of being deleted; mark false keeps it from being queued
                                // for deletion too.
                                if (!isGrab && row != null && io.Dir.ArchiveInDatabase)
                                {
                                    archived.Add((row.ID, fa));
                                    mark = false;
                                }
                                res.archived++;
                            }
                            else
                            {
                                FileOperations.Delete(fn, io.Dir);
                                res.removed++;
                            }
                        }
                        // The record goes when the file was deleted, was missing, or was archived
                        // without database tracking.
                        if (mark && row != null)
                            deleteIds.Add(row.ID);
                        if (isGrab)
                            imageTags.Add((io.ObjectID, fileName.Substring(6)));
                        // Thumbnail deletions cover the name with .jpg and with _large.jpg in the
                        // thumbs folder, and their errors are ignored. They are skipped for files
                        // taken from an archive location.
                        if (Statics.AgentVideoExtensions.Contains(extension) && !useArchiveLocation)
                        {
                            string image = ArchiveHelpers.GetSafePath(
                                Path.Combine(io.Folder, "thumbs"), fileName.ReplaceExtension(".jpg"));
                            try { FileOperations.Delete(image, io.Dir); } catch { }
                            image = ArchiveHelpers.GetSafePath(
                                Path.Combine(io.Folder, "thumbs"), fileName.ReplaceExtension("_large.jpg"));
                            try { FileOperations.Delete(image, io.Dir); } catch { }
                        }
                    }
                    catch (Exception ex2)
                    {
                        // Details are logged for the first 20 failures, then one notice; counting
                        // continues. Invalid names and flush failures also count toward the 20.
                        if (res.failed < 20)
                        {
                            Logger.LogError("File: " + fn, null, false, "DeleteFiles");
                            Logger.LogException(ex2, null, "DeleteFiles");
                        }
                        res.failed++;
                        if (res.failed == 20)
                            Logger.LogMessage("Suppressing further errors for " + io.ObjectName + " storage management", null, "DeleteFiles");
                    }

                    // Applied after each file that reaches this point; skipped files add no delay.
                    // Example: 500 files at 5 ms take at least 2.5 seconds.
                    if (throttleMs > 0)
                        await Task.Delay(throttleMs).ConfigureAwait(false);
                }
                await flush().ConfigureAwait(false);
            }
            return res;
        }

        //only plain file names and files directly in the grabs folder are allowed
        private static bool TryNormalizeManagedFileName(string fileName, out string normalized)
        {
            // Examples: "clip.mp4" stays as is; "grabs/a.jpg" becomes "grabs" plus separator plus
            // "a.jpg"; "video/clip.mp4", "../x" and rooted paths are rejected. Splitting on both
            // slash kinds with empty entries removed means "grabs//a.jpg" is also accepted.
            normalized = null;
            if (string.IsNullOrWhiteSpace(fileName) || Path.IsPathRooted(fileName))
                return false;

            // split both slash types before the OS sees them
            var parts = fileName.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || parts.Any(p => p == "." || p == ".."))
                return false;

            if (parts.Length == 1)
            {
                normalized = Path.GetFileName(parts[0]);
                return !string.IsNullOrWhiteSpace(normalized);
            }

            // only grabs folder is real
            if (parts.Length == 2 && parts[0].Equals("grabs", StringComparison.OrdinalIgnoreCase))
            {
                string leaf = Path.GetFileName(parts[1]);
                if (string.IsNullOrWhiteSpace(leaf))
                    return false;
                normalized = "grabs" + Statics.DS + leaf;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Does the same as CleanDirectory but for one control's folder, sending all chosen files
        /// through DeleteFiles in one call. Its warning threshold is a fixed 75 percent and it
        /// never raises the email flag.
        /// </summary>
        private async Task<string> CleanControl(IAgentControl ctrl)
        {
            var ret = "";

            string dir = ctrl.Folder;
            if (!Directory.Exists(dir))
            {
                Logger.LogError("Directory not found: " + dir, null, false, "CleanControl");
                return ret;
            }
            var d = new DirectoryInfo(dir);
            //get expiration date
            DateTime lDate = DateTime.Now.AddHours(0 - ctrl.MaxAge);
            if (ctrl.MaxAge == 0)
            {
                lDate = DateTime.MinValue;
            }
            // Same megabyte-to-byte conversion as the directory cleaner, with 0 meaning no size
            // limit.
            double targetSize = (ctrl.MaxSize == 0) ? double.MaxValue : (ctrl.MaxSize) * 1024 * 1024;
            
            //current size
            long currentSize = 0;
            //oldest file
            DateTime oldestFile = DateTime.MaxValue;
            foreach (var fi in d.EnumerateFiles("*.*", SearchOption.AllDirectories))
            {
                if (fi.Extension != ".xml")
                {
                    currentSize += fi.Length;
                    if (fi.CreationTime < oldestFile)
                        oldestFile = fi.CreationTime;
                }
            }
            if (currentSize < targetSize && oldestFile > lDate)
            {
                ctrl.UsedBytes = currentSize;
                if (ctrl.MaxSize > 0)
                {
                    int p = Convert.ToInt32(Convert.ToDouble(currentSize) / Convert.ToDouble(targetSize) * 100);
                    if (p > 75)
                    {
                        RTCServer.SendToAll(p < 100 ? "warning" : "error", ctrl.ObjectName + " storage at " + p.ToString() + "% of maximum");
                    }
                }
                return ctrl.ObjectName + " storage: 0 removed 0 failed 0 archived";
            }

            List<FileInfo> lFi = new List<FileInfo>();
            lFi.AddRange(d.GetFiles("*.*", SearchOption.AllDirectories));
            //remove xml files from it
            lFi = lFi.FindAll(f => f.Extension != ".xml");
            //oldest files first
            lFi = lFi.OrderBy(f => f.CreationTime).ToList();
            long size = lFi.Sum(p => p.Length);

            if (ctrl.MaxSize != 0) Logger.LogMessage($"Control Target: {targetSize}, Current: {size}", null, "CleanControl");

            //delete first from files we're allowed to delete (only non ".xml") until we reach the target size
            List<string> fn = new List<string>();
            // Thumbnail files are neither queued nor subtracted from size; files in the grabs
            // folder get the grabs prefix that TryNormalizeManagedFileName accepts.
            string osThumb = Statics.DS + "thumbs" + Statics.DS;
            string osGrabs = Statics.DS + "grabs" + Statics.DS;

            for(int iFile= 0; iFile < lFi.Count; iFile++)
            {
                var fi = lFi[iFile];

                if ((fi.CreationTime <= lDate || size >= targetSize) && !_cancel)
                {
                    if (!fi.FullName.Contains(osThumb, StringComparison.OrdinalIgnoreCase))
                    {
                        var sFile = fi.Name;
                        if (fi.FullName.Contains(osGrabs, StringComparison.OrdinalIgnoreCase))
                            sFile = "grabs" + Statics.DS + sFile;
                        fn.Add(sFile);
                        size -= fi.Length;
                    }
                }
                else
                    break;
            }
            // Returns an empty string, so the summary gets neither text nor a <br/> for this
            // control.
            if (_cancel)
                return ret;

            var df = await DeleteFiles(ctrl, ctrl.Archive, fn, true).ConfigureAwait(false);
            int failed = df.failed;
            int removed = df.removed;
            int archived = df.archived;

            if (ctrl.MaxSize > 0)
            {
                int p = Convert.ToInt32(Convert.ToDouble(size) / Convert.ToDouble(targetSize) * 100);
                if (p > 75)
                {
                    string message = ctrl.ObjectName + " storage at " + p.ToString() + "% of maximum";
                    RTCServer.SendToAll(p < 100 ? "warning" : "error", message);
                }
            }
            // As in CleanDirectory, this size assumes every queued file was removed or archived.
            ctrl.UsedBytes = size;
            return $"{ctrl.ObjectName} storage: {removed} removed {failed} failed {archived} archived";
        }
    }
}
