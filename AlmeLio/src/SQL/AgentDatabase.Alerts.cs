using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using AlmeLio.AI.Models;
using AlmeLio.AI.ONNX;
using AlmeLio.Objects;

namespace AlmeLio.SQL
{
    /// <summary>
    /// Alert rows (AgentAlert) and the detection embeddings their AI results point at.
    /// TimeStamp holds the alert time in UTC ticks; alerts that detection feedback suppressed
    /// have the reason "filtered".
    /// </summary>
    public partial class AgentDatabase
    {
        // Every column but ImageData, which only getalertimage reads.
        private const string AlertColumns = "ID, Read, ObjectTypeID, ObjectID, Reason, Message, TimeStamp, Tags, Description, AIJson";

        /// <summary>
        /// Stores an alert of the device at the current time and returns its ID. imageData is
        /// the base64 picture getalertimage returns; aiJson the detections it was raised on.
        /// </summary>
        public async Task<int> AddAlert(IAgentControl io, string reason, string msg, string tags = "", string imageData = null, string aiJson = null)
        {
            var alert = new AgentAlert
            {
                ObjectTypeID = io.ObjectTypeID,
                ObjectID = io.ObjectID,
                Reason = reason,
                Message = msg,
                Tags = tags,
                ImageData = imageData,
                AIJson = aiJson,
                TimeStamp = DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture)
            };
            await _db.InsertAsync(alert).ConfigureAwait(false);
            return alert.ID;
        }

        /// <summary>
        /// An alert that detection feedback suppressed, listed apart as a filtered alert.
        /// </summary>
        public Task<int> AddFilteredAlert(IAgentControl io, string msg, string aiJson, string imageData)
        {
            return AddAlert(io, "filtered", msg, "", imageData, aiJson);
        }

        public async Task<AgentAlert> GetAgentAlertAsync(int id)
        {
            return await _db.FindAsync<AgentAlert>(id).ConfigureAwait(false);
        }

        /// <summary>
        /// Every alert, oldest first, without image data.
        /// </summary>
        public Task<List<AgentAlert>> GetAgentAlertsAsync()
        {
            return _db.QueryAsync<AgentAlert>("SELECT " + AlertColumns + " FROM AgentAlert ORDER BY ID");
        }

        /// <summary>
        /// The alerts of one device, oldest first, without image data.
        /// </summary>
        public async Task<IReadOnlyList<AgentAlert>> GetAlertsForObjectAsync(int objectTypeId, int objectId)
        {
            return await _db.QueryAsync<AgentAlert>("SELECT " + AlertColumns + " FROM AgentAlert WHERE ObjectTypeID = ? AND ObjectID = ? ORDER BY ID",
                objectTypeId, objectId).ConfigureAwait(false);
        }

        /// <summary>
        /// Unread alerts, filtered ones not counted.
        /// </summary>
        public Task<int> AlertsCount()
        {
            return _db.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM AgentAlert WHERE Read = 0 AND Reason <> 'filtered'");
        }

        public Task MarkAsRead(int id)
        {
            return _db.ExecuteAsync("UPDATE AgentAlert SET Read = 1 WHERE ID = ?", id);
        }

        public Task DeleteAlert(int id)
        {
            return _db.DeleteAsync<AgentAlert>(id);
        }

        /// <summary>
        /// Deletes the alerts of devices that are no longer in the object list.
        /// </summary>
        public Task FilterAlertsByObjectList()
        {
            string devices = "|" + string.Join("|", Statics.Controls.ToList().Select(c => c.ObjectID + "," + c.ObjectTypeID)) + "|";
            return _db.ExecuteAsync("DELETE FROM AgentAlert WHERE instr(?, '|' || ObjectID || ',' || ObjectTypeID || '|') = 0", devices);
        }

        /// <summary>
        /// The alert log for getalerts: {"alerts":[...]}, by time (newest first when desc),
        /// limited to [fromTicks, toTicks] where they are above 0, to alerts whose message,
        /// reason, tags or description hold searchText, and to limit entries when above 0.
        /// "time" is in JavaScript milliseconds, "image" tells whether getalertimage has a
        /// picture, and "ai" is the stored detection JSON.
        /// </summary>
        public async Task<string> BuildAlertJSON(bool desc, string searchText, long fromTicks, long toTicks, int limit)
        {
            var clauses = new List<string>();
            var a = new List<object>();
            if (fromTicks > 0) { clauses.Add("CAST(TimeStamp AS INTEGER) >= ?"); a.Add(fromTicks); }
            if (toTicks > 0) { clauses.Add("CAST(TimeStamp AS INTEGER) <= ?"); a.Add(toTicks); }
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                clauses.Add("(Message LIKE ? OR Reason LIKE ? OR Tags LIKE ? OR Description LIKE ?)");
                string like = "%" + searchText.Trim() + "%";
                a.AddRange([like, like, like, like]);
            }
            string order = desc ? "DESC" : "ASC";
            // ImageData comes back as "1" when there is a picture, so the pictures stay unread.
            string sql = "SELECT " + AlertColumns + ", CASE WHEN length(ImageData) > 0 THEN '1' END AS ImageData FROM AgentAlert" +
                         (clauses.Count > 0 ? " WHERE " + string.Join(" AND ", clauses) : "") +
                         " ORDER BY CAST(TimeStamp AS INTEGER) " + order + ", ID " + order;
            if (limit > 0) { sql += " LIMIT ?"; a.Add(limit); }
            var rows = await _db.QueryAsync<AgentAlert>(sql, a.ToArray()).ConfigureAwait(false);

            var sb = new StringBuilder("{\"alerts\":[");
            bool first = true;
            foreach (var r in rows)
            {
                long.TryParse(r.TimeStamp, NumberStyles.Integer, CultureInfo.InvariantCulture, out long ticks);
                string name = Statics.GetControl(r.ObjectTypeID, r.ObjectID)?.ObjectName ?? "";
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"id\":").Append(r.ID)
                  .Append(",\"ot\":").Append(r.ObjectTypeID)
                  .Append(",\"oid\":").Append(r.ObjectID)
                  .Append(",\"name\":").Append(JsonSerializer.Serialize(name))
                  .Append(",\"reason\":").Append(JsonSerializer.Serialize(r.Reason ?? ""))
                  .Append(",\"msg\":").Append(JsonSerializer.Serialize(r.Message ?? ""))
                  .Append(",\"tags\":").Append(JsonSerializer.Serialize(r.Tags ?? ""))
                  .Append(",\"desc\":").Append(JsonSerializer.Serialize(r.Description ?? ""))
                  .Append(",\"time\":").Append((ticks - DateTime.UnixEpoch.Ticks) / TimeSpan.TicksPerMillisecond)
                  .Append(",\"read\":").Append(r.Read ? "true" : "false")
                  .Append(",\"image\":").Append(r.ImageData != null ? "true" : "false")
                  .Append(",\"ai\":").Append(string.IsNullOrEmpty(r.AIJson) ? "null" : r.AIJson)
                  .Append('}');
            }
            return sb.Append("]}").ToString();
        }

        /// <summary>
        /// Records the user's verdict on detection index of an alert (1 right, -1 wrong, 0 none):
        /// the detection's embedding is learnt as a positive or negative example of its label for
        /// the camera (a previous verdict is forgotten first), and the alert's AI JSON keeps the
        /// verdict. Returns that JSON, or null when the alert or the detection is not found.
        /// </summary>
        public async Task<string> SetAlertFeedback(int id, int index, int verdict)
        {
            var alert = await GetAgentAlertAsync(id).ConfigureAwait(false);
            if (alert == null || string.IsNullOrEmpty(alert.AIJson))
                return null;
            var detections = JsonSerializer.Deserialize<List<ObjectResponse.FoundObject>>(alert.AIJson);
            if (detections == null || index < 0 || index >= detections.Count)
                return null;

            var detection = detections[index];
            if (detection.feedback == verdict)
                return alert.AIJson;

            string ident = detection.emb_id;
            var embedding = string.IsNullOrEmpty(ident)
                ? null
                : await _db.Table<DetectionEmbedding>().Where(e => e.Ident == ident).FirstOrDefaultAsync().ConfigureAwait(false);
            if (embedding != null)
            {
                float[] vector = JsonSerializer.Deserialize<float[]>(embedding.Vector);
                string model = ModelDefinition.EmbeddingModelIdent;
                if (detection.feedback != 0)
                    Statics.Feedback.Forget(alert.ObjectID, detection.label, model, vector, detection.feedback > 0);
                if (verdict != 0)
                    Statics.Feedback.Learn(alert.ObjectID, detection.label, model, vector, verdict > 0);
                Statics.SaveFeedback();
            }

            detection.feedback = verdict;
            alert.AIJson = JsonSerializer.Serialize(detections);
            await _db.ExecuteAsync("UPDATE AgentAlert SET AIJson = ? WHERE ID = ?", alert.AIJson, alert.ID).ConfigureAwait(false);
            return alert.AIJson;
        }

        /// <summary>
        /// Stores the embeddings of a detection batch in one write.
        /// </summary>
        public Task AddDetectionEmbeddings(List<DetectionEmbedding> embeddings)
        {
            return _db.InsertAllAsync(embeddings);
        }
    }
}
