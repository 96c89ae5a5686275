using AlmeLio.Objects;
using AlmeLio.RealTime;
using AlmeLio.SQL;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace AlmeLio
{
    /// <summary>
    /// Recording rows as the devices and the API change them: built from a recorder or a file
    /// on disk, saved, tagged and flagged. Tags are comma-separated and compared ignoring case;
    /// a file is found by its bare name.
    /// </summary>
    public static partial class Statics
    {
        /// <summary>
        /// Saves a recording row (inserting it when it has no ID yet) with a fresh description,
        /// and returns its ID.
        /// </summary>
        public static async Task<int> FileAdd(AgentFile af)
        {
            af.UpdateDescription();
            return await AgentDatabase.Database.SaveAgentFileAsync(af).ConfigureAwait(false);
        }

        /// <summary>
        /// A new row for the file a recorder writes.
        /// </summary>
        public static AgentFile GenerateAgentFile(IAgentControl io, IRecorder rec)
        {
            var af = new AgentFile
            {
                Filename = Path.GetFileName(rec.Filename),
                Name = io.ObjectName,
                ObjectId = io.ObjectID,
                ObjectTypeId = io.ObjectTypeID,
                CreatedDateTicksUTC = rec.CreatedDate,
                TriggerLevel = io.TriggerLevel,
                TriggerLevelMax = io.TriggerLevelMax,
                IsTimelapse = rec.IsTimelapse,
                MediaContains = rec.MediaContains
            };
            return UpdateFileFlagsFromRecorder(af, rec, true);
        }

        /// <summary>
        /// A new row for a file already on disk (imported, or found unindexed); its duration is
        /// filled in by FFmpegFileAnalyzer.
        /// </summary>
        public static AgentFile GenerateAgentFile(IAgentControl io, FileInfo fi)
        {
            var af = new AgentFile
            {
                Filename = fi.Name,
                Name = io.ObjectName,
                ObjectId = io.ObjectID,
                ObjectTypeId = io.ObjectTypeID,
                CreatedDateTicksUTC = fi.CreationTimeUtc.Ticks,
                SizeBytes = fi.Length,
                TriggerLevel = io.TriggerLevel,
                TriggerLevelMax = io.TriggerLevelMax
            };
            af.UpdateDescription();
            return af;
        }

        /// <summary>
        /// Copies what a recorder has gathered so far onto its row. The level track (AlertData)
        /// is complete only when the recording has closed, and is copied then.
        /// </summary>
        public static AgentFile UpdateFileFlagsFromRecorder(AgentFile af, IRecorder rec, bool closed = false)
        {
            af.DurationSeconds = rec.Duration;
            af.DisplayDurationSeconds = rec.DisplayDuration;
            af.MaxAlarm = rec.MaxAlarm;
            af.SizeBytes = rec.SizeBytes;
            af.Tags = rec.Tags;
            af.TagJSON = rec.TagJSON;
            af.MotionMap = rec.MotionMap;
            af.ContainsAlert = rec.ContainsAlert;
            af.ContainsAIAlert = rec.ContainsAIAlert;
            if (closed)
                af.AlertData = rec.AlertData;
            af.UpdateDescription();
            return af;
        }

        /// <summary>
        /// Adds tags to the file a recorder is writing.
        /// </summary>
        public static void MergeTags(IRecorder rec, string add)
        {
            rec.Tags = MergeTags(rec.Tags, add);
        }

        // The recording's tag timeline (TagJSON) with the tags added at the given second.
        private static string AddTagTimes(string tagJson, string tags, int seconds)
        {
            var list = new List<Tag>();
            if (!string.IsNullOrEmpty(tagJson) && JsonNode.Parse(tagJson) is JsonArray stored)
                foreach (var n in stored)
                    list.Add(new Tag(n["t"]?.ToString() ?? "", (int?)n["s"] ?? 0));
            foreach (var t in (tags ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                list.Add(new Tag(t, seconds));
            return Tag.JSON(list);
        }

        /// <summary>
        /// Adds tags to a recording, marked on its tag timeline at the given second.
        /// </summary>
        public static async Task FileAddTags(string filename, string newTags, int seconds)
        {
            var f = await AgentDatabase.Database.GetAgentFileAsync(filename).ConfigureAwait(false);
            if (f == null) return;
            f.Tags = MergeTags(f.Tags, newTags);
            f.TagJSON = AddTagTimes(f.TagJSON, newTags, seconds);
            await FileAdd(f).ConfigureAwait(false);
        }

        /// <summary>
        /// Sets the tags of a recording as edited; newTags are the ones just added, marked on its
        /// tag timeline at the given second.
        /// </summary>
        public static async Task FileUpdateTags(string filename, string tags, string newTags, int seconds)
        {
            var f = await AgentDatabase.Database.GetAgentFileAsync(filename).ConfigureAwait(false);
            if (f == null) return;
            f.Tags = MergeTags("", tags);
            if (!string.IsNullOrWhiteSpace(newTags))
                f.TagJSON = AddTagTimes(f.TagJSON, newTags, seconds);
            await FileAdd(f).ConfigureAwait(false);
        }

        public static async Task<AgentFile> FileSetLocked(string filename, bool locked)
        {
            var f = await AgentDatabase.Database.GetAgentFileAsync(filename).ConfigureAwait(false);
            if (f == null) return null;
            f.Locked = locked;
            await FileAdd(f).ConfigureAwait(false);
            return f;
        }

        public static async Task<AgentFile> FileSetWatched(string filename)
        {
            var f = await AgentDatabase.Database.GetAgentFileAsync(filename).ConfigureAwait(false);
            if (f == null) return null;
            f.Watched = true;
            await FileAdd(f).ConfigureAwait(false);
            return f;
        }

        public static async Task FileUpdateFlags(string filename, bool watched, bool containsAlert, bool containsAI, bool locked)
        {
            var f = await AgentDatabase.Database.GetAgentFileAsync(filename).ConfigureAwait(false);
            if (f == null) return;
            f.Watched = watched;
            f.ContainsAlert = containsAlert;
            f.ContainsAIAlert = containsAI;
            f.Locked = locked;
            await FileAdd(f).ConfigureAwait(false);
        }

        /// <summary>
        /// Stores the tags of a camera's photo (a file in its grabs folder).
        /// </summary>
        public static Task AddImageTags(IAgentControl cam, string filename, string tags)
        {
            return AgentDatabase.Database.SaveImageTagsAsync(cam.ObjectID, Path.GetFileName(filename ?? ""), tags);
        }
    }
}
