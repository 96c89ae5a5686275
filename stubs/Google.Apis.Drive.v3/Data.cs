// Stand-in for the Google.Apis.Drive.v3 package (not served here): the Drive API v3 resources that
// Cloud/Drive.cs reads and writes, as JSON objects of the REST API.
using Google.Apis.Requests;
using Newtonsoft.Json;

namespace Google.Apis.Drive.v3.Data
{
    /// <summary>A file or folder in Drive (only the fields the program uses).</summary>
    public class File : IDirectResponseSchema
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; }

        [JsonProperty("name")]
        public virtual string Name { get; set; }

        [JsonProperty("mimeType")]
        public virtual string MimeType { get; set; }

        [JsonProperty("parents")]
        public virtual IList<string> Parents { get; set; }

        public virtual string ETag { get; set; }
    }

    /// <summary>One page of files.list.</summary>
    public class FileList : IDirectResponseSchema
    {
        [JsonProperty("files")]
        public virtual IList<File> Files { get; set; }

        public virtual string ETag { get; set; }
    }
}
