using System;
using System.IO;
using System.Threading.Tasks;
using AlmeLio.Utilities;

namespace AlmeLio.AI.ONNX
{
    /// <summary>
    /// Fetches a model file for <see cref="ModelHelper"/>: one try from one address per call, as
    /// ModelHelper does its own retries and falls back to the mirror itself.
    /// </summary>
    internal static class OnixModelsClient
    {
        /// <param name="url">Where the model is.</param>
        /// <param name="path">Where it goes.</param>
        /// <param name="overwrite">Whether a file already at <paramref name="path"/> may be replaced.</param>
        /// <param name="progress">Called with the percent done when the size is known.</param>
        public static Task DownloadFileAsync(string url, string path, bool overwrite, Action<int> progress)
        {
            if (!overwrite && File.Exists(path))
                throw new IOException("File already exists: " + path);
            return ResilientDownloader.DownloadFileAsync(new[] { url }, path, 1, 0, 1, null, progress);
        }
    }
}
