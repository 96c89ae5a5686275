/*
 * Connection settings for one upload server. The defaults are port 21, the standard FTP port, with
 * passive mode, SFTP and renaming off and a queue limit of 10. Strings start empty, so none is
 * null on a new object.
 */
using System.Xml.Serialization;

namespace ConfigurationData
{
    public class configurationServer
    {
        public configurationServer()
        {
            port = 21;
            usepassive = false;
            sftp = false;
            rename = false;
            ident = "";
            maxqueue = 10;
            name = "";
            server = "";
            username = "";
            password = "";
        }
        public string name { get; set; }
        public string server { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public int port { get; set; }
        public bool usepassive { get; set; }
        public bool sftp { get; set; }
        public bool rename { get; set; }
        public string ident { get; set; }
        public int maxqueue { get; set; }
    }
}
