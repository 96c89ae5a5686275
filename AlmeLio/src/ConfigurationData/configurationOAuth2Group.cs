/*
 * Permissions granted to members of one identity-provider group, matched by IdPGroup. Admin and
 * ReadOnly default to false and every other flag to true. These defaults match configurationUser's
 * and are more permissive than configurationLDAPGroup's.
 */
namespace ConfigurationData
{
    public class configurationOAuth2Group
    {
        public configurationOAuth2Group()
        {
            IdPGroup = "";
            Groups = "";
            Admin = false;
            PTZ = true;
            ReadOnly = false;
            OwnViews = true;
            Downloads = true;
            Audio = true;
            Talk = true;
            Controls = true;
            Content = true;
            ident = "";
        }
        public string IdPGroup { get; set; }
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
