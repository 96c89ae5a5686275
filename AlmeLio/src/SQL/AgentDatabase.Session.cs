using System.Threading.Tasks;
using AlmeLio.Server.WebRTC;

namespace AlmeLio.SQL
{
    /// <summary>
    /// The alert commands that the API hands its session to.
    /// </summary>
    public partial class AgentDatabase
    {
        /// <summary>
        /// Marks every alert read; session is the API session that asked.
        /// </summary>
        public Task MarkAllAsRead(RTCSession session)
        {
            return _db.ExecuteAsync("UPDATE AgentAlert SET Read = 1 WHERE Read = 0");
        }

        /// <summary>
        /// Deletes every alert; session is the API session that asked.
        /// </summary>
        public Task DeleteAllAlerts(RTCSession session)
        {
            return _db.DeleteAllAsync<AgentAlert>();
        }
    }
}
