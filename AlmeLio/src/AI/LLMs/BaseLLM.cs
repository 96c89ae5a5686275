/*
 * Sends one or more JPEG frames and a text prompt to an LLM HTTP API and turns the reply into an
 * AIResult. Subclasses supply the endpoint, key, model, request body and response parsing.
 * Describe builds a prompt from the camera's describe prompt and hands it to Ask, which posts the
 * serialized payload through a cached HttpClient and passes the reply body to ParseResponse. An
 * HTTP 429 reply opens a backoff window during which Ask returns null without sending anything,
 * and a later success resets the doubling backoff. HttpClients are kept in static dictionaries
 * keyed by concrete class name, guarded by one lock and rebuilt when the cache key changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.ConstrainedExecution;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using AlmeLio.Objects;
using AlmeLio.Utilities;
using Emgu.CV;

namespace AlmeLio.AI.LLMs
{
    /// <summary>
    /// Result container that ParseResponse produces and Ask and Describe pass back to the caller.
    /// </summary>
    public class AIResult
    {
        public string Result;
        public Mat Frame;
        public string JSON;
        public string Error;
        public string[] Keywords;
    }
    public abstract class BaseLLM : ILLM
    {
        /// <summary>
        /// Set on every 429; RateLimited compares it with _lastOk and a 30-minute window.
        /// </summary>
        private DateTime _lastRateLimited = DateTime.MinValue;
        private DateTime _lastOk = DateTime.MinValue;
        /// <summary>
        /// InBackoff stays true until UTC time passes this moment; Ask checks it before each
        /// request.
        /// </summary>
        private DateTime _backoffUntil = DateTime.MinValue;
        /// <summary>
        /// Length of the last backoff in seconds: doubled on a repeated 429 without retryDelay and
        /// reset to 0 by RegisterOk.
        /// </summary>
        private int _backoffSeconds = 0;

        /// <summary>
        /// Prepended only when more than one frame is sent, so a single-image request gets the bare
        /// prompt.
        /// </summary>
        protected const string MultiFramePreamble = "The images are consecutive frames from one security camera about a second apart, oldest first, ending at the moment of the event. Answer the instruction below once for the event as a whole. Never mention or compare the frames, images or camera in your reply. ";
        protected const string DescribeSuffix = " Reply with plain text only - no markdown formatting.";

        public abstract string Name { get; }
        protected abstract string ApiUrl { get; }
        protected abstract string ApiKey { get; }
        protected abstract string ModelName { get; }

        /// <summary>
        /// True while the last API call was rate limited (HTTP 429) within the last 30 minutes and no successful call has happened since.
        /// </summary>
        public bool RateLimited => _lastRateLimited > _lastOk && _lastRateLimited > DateTime.UtcNow.AddMinutes(-30);

        /// <summary>
        /// True while the tracker is backing off after a rate limit.
        /// </summary>
        public bool InBackoff => DateTime.UtcNow < _backoffUntil;

        /// <summary>
        /// Passes a null frame, so ParseResponse gets no Mat for description requests; the
        /// plain-text suffix is always appended last.
        /// </summary>
        public virtual async Task<AIResult> Describe(Camera camera, IReadOnlyList<ArraySegment<byte>> jpegs)
        {
            var prompt = camera.CameraObject.openai.describeprompt;
            if (jpegs.Count > 1) prompt = MultiFramePreamble + prompt;
            return await Ask(camera, jpegs, null, prompt + DescribeSuffix).ConfigureAwait(false);
        }

        /// <summary>
        /// Wraps the single buffer in a one-element array so both overloads share one request path.
        /// </summary>
        public virtual async Task<AIResult> Ask(Camera camera, ArraySegment<byte> jpegBytes, Mat frame, string prompt)
        {
            return await Ask(camera, new ArraySegment<byte>[] { jpegBytes }, frame, prompt).ConfigureAwait(false);
        }

        public virtual async Task<AIResult> Ask(Camera camera, IReadOnlyList<ArraySegment<byte>> jpegs, Mat frame, string prompt)
        {
            // Skip calling a provider that recently rate limited us
            if (InBackoff)
            {
                // Returning null here means every caller of Ask or Describe must handle a null
                // result during backoff.
                Logger.LogDebug($"{Name} rate-limit backoff active for another {(int)(_backoffUntil - DateTime.UtcNow).TotalSeconds}s - skipping request", camera, "Ask");
                return null;
            }
            // The prompt goes to the subclass unchanged; any [TIME] substitution is up to the
            // payload builder.
            var prompt2 = CreateRequestPayload(camera, jpegs, prompt);
            using StringContent content = new(JsonSerializer.Serialize(prompt2), Encoding.UTF8, "application/json");
            using var httpResponseMessage = await GetHttpClient().PostAsync(ApiUrl, content).ConfigureAwait(false);
            if (!httpResponseMessage.IsSuccessStatusCode)
            {
                // Runs before EnsureSuccessStatusCode so the error body is read and a 429 starts
                // the backoff before the exception is thrown.
                await LogHttpError(httpResponseMessage, camera).ConfigureAwait(false);
            }
            // Throws HttpRequestException on any non-2xx status, so RegisterOk and parsing run
            // only after a successful reply.
            httpResponseMessage.EnsureSuccessStatusCode();
            RegisterOk();
            var jsonString = await httpResponseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Logs the full raw reply body at debug level before parsing.
            Logger.LogDebug(jsonString, camera, "Ask");
            return ParseResponse(jsonString, frame);
        }

        /// <summary>
        /// A failed body read is swallowed and leaves detail empty. A 429 goes to
        /// RegisterRateLimited; any other status is logged with the body cut to 400 characters plus
        /// an ellipsis.
        /// </summary>
        protected async Task LogHttpError(HttpResponseMessage output, Camera camera)
        {
            string detail = "";
            try { detail = await output.Content.ReadAsStringAsync().ConfigureAwait(false); } catch { }
            if ((int)output.StatusCode == 429)
            {
                RegisterRateLimited(detail, camera);
            }
            else
            {
                if (detail.Length > 400) detail = detail.Substring(0, 400) + "...";
                Logger.LogWarning($"{Name} returned HTTP {(int)output.StatusCode}: {detail}", camera, "Unknown");
            }
        }

        /// <summary>
        /// The wait comes from a "retryDelay" value in the error body, clamped to 10..900 seconds,
        /// e.g. "5s" gives 10 and "30s" gives 30. Without one it doubles the previous wait from a
        /// base of 60: 60, 120, 240, 480, 900, then stays at 900.
        /// </summary>
        protected void RegisterRateLimited(string detail, Camera camera)
        {
            var now = DateTime.UtcNow;
            _lastRateLimited = now;
            if (detail == null) detail = "";
            // honour the provider's retryDelay, otherwise back off for a minute, doubling on each repeat up to 900s
            int wait = 0;
            var m = Regex.Match(detail, "\"retryDelay\"\\s*:\\s*\"(\\d+)");
            // A value too large for int fails TryParse and falls back to the doubling rule; a
            // reported 0 becomes 10, so wait is 0 only when no delay was parsed.
            if (m.Success && int.TryParse(m.Groups[1].Value, out var reported))
            {
                wait = Math.Min(Math.Max(reported, 10), 900);
            }
            if (wait == 0)
            {
                wait = _backoffSeconds > 0 ? Math.Min(_backoffSeconds * 2, 900) : 60;
            }
            // Stored so the next 429 without retryDelay doubles this wait, even one that came from
            // retryDelay.
            _backoffSeconds = wait;
            _backoffUntil = now.AddSeconds(wait);
            if (detail.Length > 400) detail = detail.Substring(0, 400) + "...";
            Logger.LogWarning($"{Name} rate limited (HTTP 429) - the API key is over its request or quota limits. Pausing all {Name} requests for {wait}s. Free tiers have daily caps that reset at the provider's midnight. {detail}", camera, "Unknown");
        }

        /// <summary>
        /// Called after every successful reply so the next 429 starts again at 60 seconds and
        /// RateLimited turns false.
        /// </summary>
        protected void RegisterOk()
        {
            _lastOk = DateTime.UtcNow;
            _backoffSeconds = 0;
        }

        /// <summary>
        /// One client per concrete class name, shared by all instances of that class. When
        /// GetClientCacheKey returns a different value than last time, the old client is disposed
        /// and a new one built, all under the lock.
        /// </summary>
        protected virtual HttpClient GetHttpClient()
        {
            string className = this.GetType().Name;
            using var mylock = _clientLock.EnterScope();
            
            string apiKey = GetClientCacheKey();
            
            if (_clients.ContainsKey(className) &&
                _lastApiKeys.ContainsKey(className) &&
                _lastApiKeys[className] == apiKey)
            {
                return _clients[className];
            }

            if (_clients.ContainsKey(className))
            {
                _clients[className].Dispose();
            }

            _lastApiKeys[className] = apiKey;

            var httpClient = CreateHttpClient();
            _clients[className] = httpClient;
            return httpClient;
        }

        /// <summary>
        /// ConnectionClose disables keep-alive; the Authorization header is added only for a
        /// non-empty key; after 60 seconds a request is cancelled with an exception.
        /// </summary>
        protected virtual HttpClient CreateHttpClient()
        {
            var httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.ConnectionClose = true;
            httpClient.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0");
            if (!string.IsNullOrEmpty(ApiKey))
            {
                httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + ApiKey);
            }
            httpClient.Timeout = TimeSpan.FromSeconds(60);
            return httpClient;
        }

        /// <summary>
        /// Overrides can add more than the key so that a change in other settings also rebuilds the
        /// client.
        /// </summary>
        protected virtual string GetClientCacheKey()
        {
            return ApiKey;
        }

        /// <summary>
        /// Null becomes an empty string and each [TIME] becomes local time, e.g. "seen at [TIME]"
        /// at 14:05 gives "seen at 14:05".
        /// </summary>
        protected string ProcessPrompt(string prompt)
        {
            return (prompt ?? "").Replace("[TIME]", DateTime.Now.ToString("HH:mm"));
        }

        protected abstract object CreateRequestPayload(Camera camera, IReadOnlyList<ArraySegment<byte>> jpegs, string prompt);
        protected abstract AIResult ParseResponse(string jsonString, Mat frame);

        /// <summary>
        /// Static, so the cache is shared across every BaseLLM subclass and instance for the life
        /// of the process.
        /// </summary>
        private static readonly Dictionary<string, HttpClient> _clients = new Dictionary<string, HttpClient>();
        internal static readonly Dictionary<string, string> _lastApiKeys = new Dictionary<string, string>();
        internal static readonly System.Threading.Lock _clientLock = new();
    }
}
