using System.Collections.Generic;
using System.Linq;

namespace AlmeLio.Utilities
{
    /// <summary>
    /// The audit trail of what users and the API do with recordings (playback, deletes,
    /// archiving): each entry is a line of the program's log. Partial, so the session side can
    /// add what it knows about connected users.
    /// </summary>
    public static partial class ConnectedUser
    {
        /// <summary>Writes an audit line.</summary>
        public static void Audit(string text)
        {
            Logger.LogSystem(text, "Audit");
        }

        /// <summary>Writes an audit line for a file operation (delete or archive) on a device's files.</summary>
        public static void AuditFileOp(string who, bool archive, string deviceName, IEnumerable<string> files)
        {
            var list = (files ?? Enumerable.Empty<string>()).ToList();
            string shown = string.Join(", ", list.Take(20)) + (list.Count > 20 ? ", ... (" + list.Count + " files)" : "");
            Audit((who ?? "") + ": " + (archive ? "archive" : "delete") + " of " + list.Count + " file(s) on '" + deviceName + "': " + shown);
        }
    }
}
