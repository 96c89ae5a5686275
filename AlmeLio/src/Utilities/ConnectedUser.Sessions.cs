using System;
using System.Linq;
using System.Text.Json;
using AlmeLio.Server.WebRTC;

namespace AlmeLio.Utilities
{
    public static partial class ConnectedUser
    {
        /// <summary>
        /// The sessions connected now, for the login history screen: each with its id (which
        /// bootsession takes), its user (or "anonymous" in the language lc), whether it comes
        /// from this machine's network and whether it is the asking session.
        /// </summary>
        public static string Describe(string lc, Guid current)
        {
            string anonymous = LocRm.GetString("anonymous", lc, "Anonymous");
            var sessions = RTCServer.Sessions.ToList().Select(s => new
            {
                id = s.SessionID.ToString(),
                user = string.IsNullOrEmpty(s.Username) ? anonymous : s.Username,
                local = s.isLocal,
                current = s.SessionID == current
            });
            return JsonSerializer.Serialize(new { sessions });
        }
    }
}
