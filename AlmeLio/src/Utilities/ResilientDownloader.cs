using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace AlmeLio.Utilities
{
    /// <summary>
    /// Downloads a file from the first of several sources that works, retrying each, into a temp
    /// file that replaces the target only once it is complete and at least minBytes long.
    /// Throws when every source and retry failed.
    /// </summary>
    public static class ResilientDownloader
    {
        private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        /// <param name="urls">Sources, tried in order.</param>
        /// <param name="targetPath">Where the file goes.</param>
        /// <param name="maxRetries">Tries per source.</param>
        /// <param name="bufferSize">Read buffer size; 0 uses 16 KB.</param>
        /// <param name="minBytes">Smallest size a complete download can have.</param>
        /// <param name="onAttempt">Called before each try with the try number and the source.</param>
        /// <param name="onProgress">Called with the percent done when the size is known.</param>
        public static async Task DownloadFileAsync(IEnumerable<string> urls, string targetPath, int maxRetries = 3, int bufferSize = 16384,
            long minBytes = 1, Action<int, string> onAttempt = null, Action<int> onProgress = null, CancellationToken cancellationToken = default)
        {
            var sources = (urls ?? Enumerable.Empty<string>()).Where(u => !string.IsNullOrWhiteSpace(u)).ToList();
            if (sources.Count == 0)
                throw new ArgumentException("No download source", nameof(urls));
            if (bufferSize <= 0)
                bufferSize = 16384;
            maxRetries = Math.Max(1, maxRetries);

            string dir = Path.GetDirectoryName(Path.GetFullPath(targetPath));
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            string temp = targetPath + ".part";

            Exception last = null;
            foreach (string url in sources)
            {
                for (int attempt = 1; attempt <= maxRetries; attempt++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    onAttempt?.Invoke(attempt, url);
                    try
                    {
                        long written = await DownloadOnceAsync(url, temp, bufferSize, onProgress, cancellationToken).ConfigureAwait(false);
                        if (written < minBytes)
                            throw new IOException($"Download from {url} too small ({written} bytes)");
                        File.Move(temp, targetPath, true);
                        return;
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                    {
                        TryDelete(temp);
                        throw;
                    }
                    catch (Exception ex)
                    {
                        last = ex;
                        TryDelete(temp);
                        Logger.LogWarning($"Download attempt {attempt} from {url} failed: {ex.Message}", null, nameof(DownloadFileAsync));
                        if (attempt < maxRetries)
                            await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, 2 * attempt)), cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            throw new IOException("Download failed from every source", last);
        }

        private static async Task<long> DownloadOnceAsync(string url, string path, int bufferSize, Action<int> onProgress, CancellationToken ct)
        {
            using var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            long? length = response.Content.Headers.ContentLength;
            await using var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize, true);
            byte[] buffer = new byte[bufferSize];
            long total = 0;
            int lastPercent = -1;
            int read;
            // a source that stops sending for a minute counts as failed
            using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
            while (true)
            {
                stall.CancelAfter(TimeSpan.FromSeconds(60));
                read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), stall.Token).ConfigureAwait(false);
                if (read == 0)
                    break;
                await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                total += read;
                if (length > 0 && onProgress != null)
                {
                    int percent = (int)(total * 100 / length.Value);
                    if (percent != lastPercent)
                    {
                        lastPercent = percent;
                        onProgress(percent);
                    }
                }
            }
            if (length.HasValue && total != length.Value)
                throw new IOException($"Download from {url} ended early ({total} of {length} bytes)");
            return total;
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
                // a leftover part file is overwritten by the next try
            }
        }
    }
}
