/*
 * Settings for one managed storage directory, with the constructor giving every value a default,
 * so a new entry starts unmanaged with no archive or remote settings. A serializer that builds
 * objects through the parameterless constructor keeps these defaults for any value the stored data
 * leaves out.
 */
using System.Xml.Serialization;

namespace ConfigurationData
{
    public class configurationDirectory
    {
        public configurationDirectory()
        {
            // Entry starts as the literal "NotSet" rather than empty, unlike the other string
            // fields.
            Entry = "NotSet";
            EnableManagement = false;
            // The unit is not fixed here.
            MaxSize = 200;
            MaxAge = 0;
            ID = 0;
            DeleteToRecycleBin = false;
            ArchiveDirectory = "";
            ArchiveDirectoryNew = null;
            ArchiveGrabsDirectory = "";
            ArchiveThumbnails = false;
            Default = false;
            RemoteComputerName = "";
            Username = "";
            Password = "";
            ArchiveInDatabase = false;
            ArchiveExpires = 0;
            ArchiveDirectoryNew = "";
            LastReport = "";
            UsedBytes = 0;
        }
        public string Entry { get; set; }
        /// <summary>
        /// UsedBytes starts at 0 and is only a stored number; nothing in this class computes it.
        /// </summary>
        public long UsedBytes { get; set; }
        public bool EnableManagement { get; set; }
        public long MaxSize { get; set; }
        public long MaxAge { get; set; }
        public int ID { get; set; }
        public bool DeleteToRecycleBin { get; set; }
        public string ArchiveDirectory { get; set; }
        public string ArchiveDirectoryNew { get; set; }
        public string ArchiveGrabsDirectory { get; set; }
        public bool ArchiveThumbnails { get; set; }
        public bool Default { get; set; }
        public string RemoteComputerName { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool ArchiveInDatabase { get; set; }
        public int ArchiveExpires { get; set; }
        public string LastReport { get; set; }
    }
}
