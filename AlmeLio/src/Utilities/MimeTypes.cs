using Microsoft.AspNetCore.StaticFiles;

namespace AlmeLio.Utilities
{
    /// <summary>
    /// Content types by file extension.
    /// </summary>
    public static class MimeTypes
    {
        private static readonly FileExtensionContentTypeProvider Provider = new FileExtensionContentTypeProvider();

        /// <summary>The content type of an extension (".mp4" or "mp4"); application/octet-stream when unknown.</summary>
        public static string GetMimeType(string extension)
        {
            if (string.IsNullOrEmpty(extension))
                return "application/octet-stream";
            if (!extension.StartsWith('.'))
                extension = "." + extension;
            return Provider.TryGetContentType("f" + extension, out string type) ? type : "application/octet-stream";
        }
    }
}
