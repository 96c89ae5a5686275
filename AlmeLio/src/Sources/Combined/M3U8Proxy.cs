/*
 * Serves an HLS playlist and its segments from a local loopback HTTP listener, pulling them from a
 * remote playlist URL. The constructor picks a free port, starts the listener and launches
 * ListenLoop, which hands each request to ProcessRequest on its own task. A request for
 * /proxy.m3u8 downloads the remote playlist, rewrites each segment line to point back at this
 * listener, and starts one background prefetch that fills the shared segment cache. Other paths
 * are answered from that cache or fetched on demand. For live playlists the prefetch loop re-reads
 * the playlist every five seconds, which rebuilds the segment list and prunes the cache.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace AlmeLio.Sources.Combined
{
    public class M3U8Proxy
    {
        private readonly HttpListener listener;
        private readonly int port;
        private readonly string originalM3U8Url;
        private readonly HttpClient httpClient;
        /// <summary>
        /// Keyed by the segment line as written in the playlist, which is also what a request path
        /// becomes after its leading slash is dropped and it is unescaped, so prefetched data and
        /// player requests meet on the same entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte[]> segmentCache;
        /// <summary>
        /// Segment lines from the latest playlist read, in playlist order; both request handling
        /// and the prefetch task read and rebuild it.
        /// </summary>
        private readonly List<string> segmentList;
        /// <summary>
        /// Set on every playlist read: true when the playlist has no #EXT-X-ENDLIST tag.
        /// </summary>
        private bool isLiveStream;
        /// <summary>
        /// Keeps a second prefetch task from starting; set when one starts and cleared when it
        /// exits.
        /// </summary>
        private bool isPrefetching;

        public int Port => port;

        public M3U8Proxy(string m3u8Url)
        {
            originalM3U8Url = m3u8Url;
            // The port must be known before the listener is created, because the prefix and every
            // rewritten segment URL name it.
            port = GetRandomUnusedPort();

            listener = new HttpListener();
            listener.Prefixes.Add($"http://{IPAddress.Loopback}:{port}/");
            httpClient = new HttpClient();
            segmentCache = new ConcurrentDictionary<string, byte[]>();
            segmentList = new List<string>();

            listener.Start();
            AlmeLio.Utilities.Logger.LogDebug($"Proxy server started on http://{IPAddress.Loopback}:{port}/");

            // The loop runs in the background, so the constructor returns as soon as the listener
            // has started.
            Task.Run(() => ListenLoop());
        }

        public void Stop()
        {
            listener?.Stop();
            httpClient?.Dispose();
        }

        private async Task ListenLoop()
        {
            while (listener.IsListening)
            {
                try
                {
                    var context = await listener.GetContextAsync().ConfigureAwait(false);
                    // Each request gets its own task, so a slow upstream download does not delay
                    // accepting the next connection.
                    _ = Task.Run(() => ProcessRequest(context));
                }
                catch (Exception ex)
                {
                    AlmeLio.Utilities.Logger.LogException(ex);
                }
            }
        }

        private async Task ProcessRequest(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            // The query string is kept so segment names carrying parameters keep them in the cache
            // key and the upstream URL.
            var requestUrl = request.Url.AbsolutePath + request.Url.Query;

            try
            {
                // The playlist itself is fetched from the origin on every request and is never
                // cached.
                if (requestUrl.Equals("/proxy.m3u8", StringComparison.OrdinalIgnoreCase))
                {
                    var m3u8Content = await GetM3U8ContentAsync().ConfigureAwait(false);
                    var modifiedM3U8 = ModifyM3U8Content(m3u8Content);

                    var buffer = Encoding.UTF8.GetBytes(modifiedM3U8);
                    response.ContentType = "application/vnd.apple.mpegurl";
                    response.ContentLength64 = buffer.Length;
                    await response.OutputStream.WriteAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                    return;
                }

                // For example "/seg%201.ts" becomes "seg 1.ts", the same form the prefetch task
                // stores.
                string segmentKey = Uri.UnescapeDataString(requestUrl.Substring(1));
                if (segmentCache.TryGetValue(segmentKey, out var cachedData))
                {
                    response.ContentType = GetContentType(segmentKey);
                    response.ContentLength64 = cachedData.Length;
                    await response.OutputStream.WriteAsync(cachedData, 0, cachedData.Length).ConfigureAwait(false);
                    return;
                }

                string segmentUrl = CombineUrls(originalM3U8Url, segmentKey);
                AlmeLio.Utilities.Logger.LogDebug("Fetching segment from URL: " + segmentUrl);

                try
                {
                    var data = await httpClient.GetByteArrayAsync(segmentUrl);
                    segmentCache[segmentKey] = data;
                    response.ContentType = GetContentType(segmentKey);
                    response.ContentLength64 = data.Length;
                    await response.OutputStream.WriteAsync(data, 0, data.Length);
                }
                catch (Exception ex)
                {
                    AlmeLio.Utilities.Logger.LogException(ex, "Error fetching segment " + segmentKey);
                    // Only a failed upstream segment fetch yields 404; any other failure reaches
                    // the outer catch and yields 500.
                    response.StatusCode = (int)HttpStatusCode.NotFound;
                }
            }
            catch (Exception ex)
            {
                AlmeLio.Utilities.Logger.LogException(ex);
                response.StatusCode = (int)HttpStatusCode.InternalServerError;
            }
            finally
            {
                // Closing in finally completes the response on every path, including error paths
                // that only set a status code.
                response.OutputStream.Close();
            }
        }

        private async Task<string> GetM3U8ContentAsync()
        {
            var response = await httpClient.GetAsync(originalM3U8Url).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            isLiveStream = !content.Contains("#EXT-X-ENDLIST");  // Detect if live stream
            return content;
        }

        private string ModifyM3U8Content(string content)
        {
            // Splitting on both CR and LF with empty entries removed drops blank lines and gives
            // one entry per line for CRLF files.
            var lines = content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var modifiedContent = new StringBuilder();

            // The list is rebuilt on every fetch, so segments that leave a live window stop being
            // prefetched. Their cache entries are dropped.
            segmentList.Clear();

            foreach (var line in lines)
            {
                // Tag lines are copied unchanged, so URIs inside tag attributes keep pointing at
                // the origin.
                if (line.StartsWith("#"))
                {
                    modifiedContent.AppendLine(line);
                }
                else
                {
                    string segment = line.Trim();
                    string localUrl = $"http://{IPAddress.Loopback}:{port}/{Uri.EscapeUriString(segment)}";
                    modifiedContent.AppendLine(localUrl);
                    segmentList.Add(segment);
                }
            }

            // Enumerating a ConcurrentDictionary's keys while removing entries does not throw.
            foreach (var cachedKey in segmentCache.Keys)
            {
                if (!segmentList.Contains(cachedKey))
                    segmentCache.TryRemove(cachedKey, out _);
            }

            // Only the first playlist read starts prefetching; later reads just refresh the list
            // and prune the cache.
            if (!isPrefetching)
            {
                isPrefetching = true;
                _ = Task.Run(() => PrefetchSegments());
            }

            return modifiedContent.ToString();
        }

        private async Task PrefetchSegments()
        {
            // The count check assumes cache keys are exactly the listed segments. For live streams
            // this loop only ends when the stream ends.
            while (isLiveStream || segmentCache.Count < segmentList.Count)
            {
                // Iterates a copy, because a playlist request can rebuild segmentList while this
                // loop awaits downloads.
                foreach (var segmentKey in segmentList.ToArray())
                {
                    if (!segmentCache.ContainsKey(segmentKey))
                    {
                        var segmentUrl = CombineUrls(originalM3U8Url, segmentKey);
                        try
                        {
                            var data = await httpClient.GetByteArrayAsync(segmentUrl).ConfigureAwait(false);
                            segmentCache[segmentKey] = data;
                            AlmeLio.Utilities.Logger.LogDebug("Prefetched segment: " + segmentKey);
                        }
                        catch (Exception ex)
                        {
                            // A failed segment stays uncached, so it is tried again on the next
                            // pass if the loop continues.
                            AlmeLio.Utilities.Logger.LogException(ex, "Error prefetching segment " + segmentKey);
                        }
                    }
                }

                // A finished playlist gets a single pass.
                if (!isLiveStream) break;

                // For live streams, re-reading the playlist after the pause refreshes
                // isLiveStream, the segment list and the cache, so the loop ends once the end tag
                // appears.
                await Task.Delay(5000).ConfigureAwait(false);
                var newContent = await GetM3U8ContentAsync().ConfigureAwait(false);
                ModifyM3U8Content(newContent);
            }

            isPrefetching = false;
        }

        private string GetSegmentKey(Uri segmentUri)
        {
            return segmentUri.PathAndQuery.TrimStart('/');
        }

        private string CombineUrls(string baseUrl, string segmentUrl)
        {
            string decodedSegmentUrl = Uri.UnescapeDataString(segmentUrl);
            if (!decodedSegmentUrl.StartsWith("/"))
            {
                baseUrl = baseUrl.Substring(0, baseUrl.LastIndexOf("/"));
                return baseUrl + "/" + decodedSegmentUrl.TrimStart('/');
            }
            var baseUri = new Uri(baseUrl);
            return baseUri.GetLeftPart(UriPartial.Authority).TrimEnd('/') + "/" + decodedSegmentUrl.TrimStart('/');
        }

        /// <summary>
        /// Chosen only by extension; a key ending in a query string falls through to octet-stream.
        /// </summary>
        private string GetContentType(string path)
        {
            if (path.EndsWith(".ts", StringComparison.OrdinalIgnoreCase))
                return "video/MP2T";
            if (path.EndsWith(".aac", StringComparison.OrdinalIgnoreCase))
                return "audio/aac";
            if (path.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase))
                return "video/mp4";
            return "application/octet-stream";
        }

        /// <summary>
        /// Binding to port 0 lets the OS assign a free loopback port, which is read and released
        /// for HttpListener to take.
        /// </summary>
        private int GetRandomUnusedPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
