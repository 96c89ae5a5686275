/*
 * One user account with its permission flags. The constructor leaves strings empty and grants PTZ,
 * own views, downloads, controls, content, audio and talk, while isAdmin and readOnly start false.
 * isLDAP and isOAUTH also start false, so a new account is marked as neither kind until set.
 */
using System.Xml.Serialization;

namespace ConfigurationData
{
    public class configurationUser
    {
        public configurationUser()
        {
            ident = "";
            username = "";
            password = "";
            groups = "";
            PTZ = true;
            readOnly = false;
            ownViews = true;
            isAdmin = false;
            downloads = true;
            controls = true;
            content = true;
            audio = true;
            talk = true;
            isLDAP = false;
            isOAUTH = false;
            uniqueID = "";
        }
        public string ident { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string groups { get; set; }
        public bool PTZ { get; set; }
        public bool readOnly { get; set; }
        public bool ownViews { get; set; }
        public bool isAdmin { get; set; }
        public bool downloads { get; set; }
        public bool controls { get; set; }
        public bool content { get; set; }
        public bool audio { get; set; }
        public bool talk { get; set; }
        public bool isLDAP { get; set; }
        public bool isOAUTH { get; set; }
        public string uniqueID { get; set; }
    }
}
