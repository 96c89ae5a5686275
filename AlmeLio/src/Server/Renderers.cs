using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using AlmeLio.Objects;
using AlmeLio.SQL;

namespace AlmeLio.Server
{
    /// <summary>
    /// HTML pieces the API's forms embed.
    /// </summary>
    public static class Renderers
    {
        /// <summary>
        /// The media list of an investigation's form: one row per linked recording and photo,
        /// newest first, with the device, the time, the file and the comment, and buttons that
        /// edit the comment or remove the item by its ident (editinvestigationmedia,
        /// deleteinvestigationmedia). Items whose device or file is gone are left out.
        /// </summary>
        public static async Task<string> BuildInvestigationMedia(Investigations investigation)
        {
            var rows = new List<(DateTime Date, string Html)>();
            foreach (var fi in investigation.FileIDs)
            {
                var rec = await AgentDatabase.Database.GetAgentFileAsync(fi.ID).ConfigureAwait(false);
                if (rec == null)
                    continue;
                IAgentControl oc = Statics.GetControl(rec.ObjectTypeId, rec.ObjectId);
                if (oc == null)
                    continue;
                var date = new DateTime(rec.CreatedDateTicksUTC, DateTimeKind.Utc);
                rows.Add((date, Row(investigation.ID, fi.Ident, "fa-film", oc, date, rec.Filename, fi.Comment)));
            }
            foreach (var pi in investigation.Photos)
            {
                // Photos are the grabs of cameras (object type 2).
                IAgentControl oc = Statics.GetControl(2, pi.ObjectID);
                if (oc == null)
                    continue;
                string path = oc.Folder + "grabs" + Statics.DS + pi.Filename;
                if (!File.Exists(path))
                    continue;
                var date = File.GetCreationTimeUtc(path);
                rows.Add((date, Row(investigation.ID, pi.Ident, "fa-image", oc, date, pi.Filename, pi.Comment)));
            }
            if (rows.Count == 0)
                return "";

            var sb = new StringBuilder("<table class=\"table table-bordered table-striped agentTable\">");
            foreach (var row in rows.OrderByDescending(r => r.Date))
                sb.Append(row.Html);
            sb.Append("</table>");
            return sb.ToString();
        }

        private static string Row(int id, string ident, string icon, IAgentControl oc, DateTime date, string filename, string comment)
        {
            string device = oc.ObjectName + (string.IsNullOrEmpty(oc.Location) ? "" : " (" + oc.Location + ")");
            string identAttr = WebUtility.HtmlEncode(ident ?? "");
            return "<tr><th class=\"wordbreak\"><i class=\"fa " + icon + " me-1\"></i>" + WebUtility.HtmlEncode(device) +
                   " @ " + WebUtility.HtmlEncode(date.ToLocalTime().ToString()) + "<br/>" + WebUtility.HtmlEncode(filename ?? "") +
                   "<div class=\"small\">" + WebUtility.HtmlEncode(comment ?? "") + "</div></th><td>" +
                   "<button type=\"button\" class=\"btn btn-secondary me-1\" data-cmd=\"investigations.editMedia\" data-arg=\"" + id + "\" data-ident=\"" + identAttr + "\" data-text=\"" + WebUtility.HtmlEncode(comment ?? "") + "\"><i class=\"fa fa-edit\"></i></button>" +
                   "<button type=\"button\" class=\"btn btn-danger\" data-cmd=\"investigations.deleteMedia\" data-arg=\"" + id + "\" data-ident=\"" + identAttr + "\"><i class=\"fa fa-close\"></i></button>" +
                   "</td></tr>";
        }
    }
}
