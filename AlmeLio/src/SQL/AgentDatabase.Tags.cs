using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace AlmeLio.SQL
{
    /// <summary>
    /// Photo tags (ImageTag rows), investigations, and the tag lists offered for recordings and
    /// photos: the configured ones (Statics.Conf.RecordingTags / ImageTags) and every tag stored
    /// since.
    /// </summary>
    public partial class AgentDatabase
    {
        private readonly ConcurrentDictionary<string, byte> _recordingTags = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, byte> _imageTags = new(StringComparer.OrdinalIgnoreCase);

        public ICollection<string> RecordingTags => _recordingTags.Keys;

        public ICollection<string> ImageTags => _imageTags.Keys;

        /// <summary>
        /// Takes the recording tag list from the configuration, as the settings page saved it.
        /// </summary>
        public void SetRecordingTags()
        {
            _recordingTags.Clear();
            AddTags(_recordingTags, Statics.Conf.RecordingTags);
        }

        /// <summary>
        /// Takes the photo tag list from the configuration, as the settings page saved it.
        /// </summary>
        public void SetImageTags()
        {
            _imageTags.Clear();
            AddTags(_imageTags, Statics.Conf.ImageTags);
        }

        private async Task LoadTagsAsync()
        {
            SetRecordingTags();
            SetImageTags();
            foreach (var tags in await _db.QueryScalarsAsync<string>("SELECT DISTINCT Tags FROM AgentFile WHERE Tags IS NOT NULL").ConfigureAwait(false))
                AddTags(_recordingTags, tags);
            foreach (var tags in await _db.QueryScalarsAsync<string>("SELECT DISTINCT Tags FROM ImageTag WHERE Tags IS NOT NULL").ConfigureAwait(false))
                AddTags(_imageTags, tags);
        }

        private static void AddTags(ConcurrentDictionary<string, byte> into, string tags)
        {
            if (string.IsNullOrWhiteSpace(tags)) return;
            foreach (var t in tags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                into.TryAdd(t, 0);
        }

        /// <summary>
        /// The tags of a camera's photos, one row per photo file name.
        /// </summary>
        public Task<List<ImageTag>> GetImageTagsAsync(int objectId)
        {
            return _db.Table<ImageTag>().Where(p => p.ObjectID == objectId).ToListAsync();
        }

        /// <summary>
        /// Stores the tags of a photo, replacing what it had.
        /// </summary>
        public async Task SaveImageTagsAsync(int objectId, string name, string tags)
        {
            var row = await _db.Table<ImageTag>().Where(p => p.ObjectID == objectId && p.Name == name).FirstOrDefaultAsync().ConfigureAwait(false);
            if (row == null)
                await _db.InsertAsync(new ImageTag { ObjectID = objectId, Name = name, Tags = tags }).ConfigureAwait(false);
            else
            {
                row.Tags = tags;
                await _db.UpdateAsync(row).ConfigureAwait(false);
            }
            AddTags(_imageTags, tags);
        }

        public Task DeleteAllImageTags(int objectId)
        {
            return _db.ExecuteAsync("DELETE FROM ImageTag WHERE ObjectID = ?", objectId);
        }

        /// <summary>
        /// All investigations, newest first.
        /// </summary>
        public Task<List<Investigations>> GetInvestigations()
        {
            return _db.Table<Investigations>().OrderByDescending(p => p.Date).ToListAsync();
        }

        /// <summary>
        /// Inserts a new investigation (ID 0) or updates the stored one. Its cached file and photo
        /// lists, which a caller may have edited in place (a comment), are written back into their
        /// JSON columns first.
        /// </summary>
        public Task SaveInvestigationAsync(Investigations investigation)
        {
            investigation.FileIDsJson = JsonSerializer.Serialize(investigation.FileIDs);
            investigation.PhotosJson = JsonSerializer.Serialize(investigation.Photos);
            return investigation.ID == 0 ? _db.InsertAsync(investigation) : _db.UpdateAsync(investigation);
        }

        public Task DeleteInvestigation(int id)
        {
            return _db.DeleteAsync<Investigations>(id);
        }
    }
}
