/*
 * Permissions granted to members of one LDAP group, with strings empty and flags preset by the
 * constructor. These defaults are more restrictive than configurationOAuth2Group's: ReadOnly
 * starts true and Controls false, Admin starts false, and PTZ, OwnViews, Downloads, Audio, Talk
 * and Content start true.
 */
using System.Xml.Serialization;

namespace ConfigurationData
{
    public class configurationLDAPGroup
    {
        public configurationLDAPGroup()
        {
            CNGroup = "";
            Groups = "";
            Admin = false;
            PTZ = true;
            ReadOnly = true;
            OwnViews = true;
            Downloads = true;
            Audio = true;
            Talk = true;
            Controls = false;
            Content = true;
            ident = "";
        }
        public string CNGroup { get; set; }
        public string Groups { get; set; }
        public bool Admin { get; set; }
        public bool PTZ { get; set; }
        public bool ReadOnly { get; set; }
        public bool OwnViews { get; set; }
        public bool Downloads { get; set; }
        public bool Audio { get; set; }
        public bool Talk { get; set; }
        public bool Controls { get; set; }
        public bool Content { get; set; }
        public string ident { get; set; }

    }
}
