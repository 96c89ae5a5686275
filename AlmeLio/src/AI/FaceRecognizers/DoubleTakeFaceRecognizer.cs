/*
 * Sends camera frames to a Double Take server for face recognition and turns the best match into a
 * FaceResponse for the shared FaceController. Process uploads the JPEG as multipart form data,
 * polls a helper for the newest match, converts it and hands it to FinishProcessing.
 * Authentication has two modes: an API token read from the configured URL's query or a GUID-shaped
 * password is appended to every request, and otherwise the password is posted to /api/auth and the
 * returned token is cached for thirty minutes and put in the shared client's Authorization header.
 * Delete and list calls reuse the same auth and URL building.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using AlmeLio.AI.Models;
using AlmeLio.Objects;
using AlmeLio.Server.WebRTC;
using AlmeLio.Utilities;
using Emgu.CV;
using System.IO;

namespace AlmeLio.AI.FaceRecognizers
{
    public sealed class DoubleTakeFaceRecognizer : BaseFace
    {
        /// <summary>
        /// Age after which a cached login token counts as stale and EnsureDoubleTakeAuthAsync logs
        /// in again.
        /// </summary>
        private static readonly TimeSpan TokenMaxAge = TimeSpan.FromMinutes(30);

        /// <summary>
        /// The cached token and the time it was obtained belong to one instance, so each recognizer
        /// logs in on its own even though the header they write is shared.
        /// </summary>
        private string _bearerToken;
        private DateTime _bearerTokenUtc = DateTime.MinValue;
        /// <summary>
        /// Serialises logins within one instance so concurrent callers with a stale token trigger
        /// one /api/auth post, not several.
        /// </summary>
        private readonly SemaphoreSlim _authLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards changes to the shared client's default Authorization header across instances.
        /// </summary>
        private static readonly object HeaderLock = new object();

        public DoubleTakeFaceRecognizer(Camera camera, FaceController faceController) : base(camera, faceController)
        {
        }

        /// <summary>
        /// Any query string is cut off here, so a token in the configured URL is never sent twice;
        /// BuildUrl adds it back as its own parameter.
        /// </summary>
        public override string EndPoint => StripQuery(Statics.Conf.DoubleTake.URL);

        public override string APIKey => Statics.Conf.DoubleTake.Password;

        public override string Name => "DoubleTake";

        public override string Model => "DoubleTake Face Recognition";

        /// <summary>
        /// Only the URL is checked, so a configured URL with no password and no token still reports
        /// as available.
        /// </summary>
        public override bool Available
        {
            get
            {
                return !string.IsNullOrEmpty(Statics.Conf.DoubleTake.URL);
            }
        }

        public override async Task Process(ArraySegment<byte> jpeg, Mat frame)
        {
            var endpoint = EndPoint;
            if (string.IsNullOrEmpty(endpoint))
                throw new InvalidOperationException("Double Take URL is not configured.");

            // ToArray copies just the segment's bytes, so offset 0 and jpeg.Count cover exactly
            // the frame even when the segment starts inside a larger buffer.
            using var imageContent = new ByteArrayContent(jpeg.ToArray(), 0, jpeg.Count);
            imageContent.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");

            var request = new MultipartFormDataContent
            {
                { imageContent, "files[]", "image.jpg" }
            };

            var cl = AIBase.AIClient(_obj.aiident);
            var apiToken = ApiToken; // token from the URL or a token-formatted password

            // Only log into Double Take (password mode) when no URL token is configured.
            await EnsureDoubleTakeAuthAsync(cl).ConfigureAwait(false);

            var uploadUrl = BuildUrl(endpoint, "/api/recognize/upload", apiToken);

            // Taken before the upload starts and passed to the polling helper along with the
            // endpoint and token.
            var t0Utc = DateTime.UtcNow;

            using (var uploadResp = await cl.PostAsync(uploadUrl, request).ConfigureAwait(false))
            {
                var uploadBody = await uploadResp.Content.ReadAsStringAsync().ConfigureAwait(false);

                // One retry with a freshly-obtained bearer token when no URL token is set.
                if ((int)uploadResp.StatusCode == 401 && string.IsNullOrEmpty(apiToken) && !string.IsNullOrEmpty(_bearerToken))
                {
                    // Clearing the token defeats both freshness checks in
                    // EnsureDoubleTakeAuthAsync, forcing a new /api/auth post even inside the
                    // thirty-minute window.
                    _bearerToken = null;
                    await EnsureDoubleTakeAuthAsync(cl).ConfigureAwait(false);
                    // The upload content is built again from the original segment rather than
                    // reusing the first request's content.
                    using var retryContent = new ByteArrayContent(jpeg.ToArray(), 0, jpeg.Count);
                    retryContent.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
                    using var retryRequest = new MultipartFormDataContent
                    {
                        { retryContent, "files[]", "image.jpg" }
                    };
                    using var retryResp = await cl.PostAsync(uploadUrl, retryRequest).ConfigureAwait(false);
                    uploadBody = await retryResp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // A failed retry throws; there is no second retry.
                    if (!retryResp.IsSuccessStatusCode)
                        throw new ApplicationException($"Double Take upload error {(int)retryResp.StatusCode}: {uploadBody}");
                }
                else if (!uploadResp.IsSuccessStatusCode)
                {
                    throw new ApplicationException($"Double Take upload error {(int)uploadResp.StatusCode}: {uploadBody}");
                }

                Logger.LogDebug(uploadBody, _camera, "doubletake");
            }

            var bestMatch = await DoubleTakeHelpers.PollForNewestManualMatchAsync(
                cl, endpoint, t0Utc, apiToken, CancellationToken.None).ConfigureAwait(false);

            FaceResponse ds;
            string responseDisplay;

            // No match within the polling helper's limits still counts as a success with zero
            // predictions, so FinishProcessing runs with an empty result instead of an error.
            if (bestMatch == null)
            {
                ds = new FaceResponse
                {
                    success = true,
                    predictions = Array.Empty<FaceResponse.Face>()
                };
                responseDisplay = "{\"success\":true,\"matches\":[]}";
            }
            else
            {
                ds = DoubleTakeHelpers.ConvertMatchToFaceResponse(bestMatch);
                responseDisplay = JsonSerializer.Serialize(bestMatch);
            }

            Logger.LogDebug(responseDisplay, _camera, "doubletake - response");

            _faceController.DropTinyFaceNames(ds);
            await _faceController.FinishProcessing(ds, responseDisplay, frame).ConfigureAwait(false);
        }

        // ----- auth helpers -----

        /// <summary>
        /// A Double Take API token configured in the URL (e.g. http://host:3000/?token=...&loginColor=...).
        /// When present, the token is passed as `token` on every request and POST /api/auth is skipped.
        /// </summary>
        private static string ApiToken
        {
            get
            {
                var urlStr = Statics.Conf.DoubleTake.URL ?? "";
                var q = urlStr.IndexOf('?');
                if (q >= 0)
                {
                    foreach (var kv in urlStr.Substring(q + 1).Split('&', StringSplitOptions.RemoveEmptyEntries))
                    {
                        var e = kv.IndexOf('=');
                        // e > 0 skips pairs with an empty key such as "=abc"; the first pair named
                        // token wins and later ones are ignored.
                        if (e > 0 && kv.Substring(0, e).Equals("token", StringComparison.OrdinalIgnoreCase))
                        {
                            return Uri.UnescapeDataString(kv.Substring(e + 1)).Trim();
                        }
                    }
                }

                // Fall back: a GUID-formatted token may be stored in the Double Take password.
                var pwd = Statics.Conf.DoubleTake.Password?.Trim();
                // Only the hyphenated 8-4-4-4-12 GUID form counts; any other password is treated
                // as a real password for /api/auth.
                if (!string.IsNullOrEmpty(pwd) && Guid.TryParseExact(pwd, "D", out _))
                    return pwd;

                return null;
            }
        }

        private static string StripQuery(string url)
        {
            if (string.IsNullOrEmpty(url))
                return url;
            var q = url.IndexOf('?');
            return q < 0 ? url : url.Substring(0, q);
        }

        internal static string BuildUrl(string endpoint, string path, string apiToken)
        {
            var url = endpoint.CombineURL(path);
            if (string.IsNullOrEmpty(apiToken))
                return url;
            var sep = url.Contains('?') ? "&" : "?";
            return url + sep + "token=" + Uri.EscapeDataString(apiToken);
        }

        private async Task EnsureDoubleTakeAuthAsync(HttpClient cl)
        {
            var dtPassword = Statics.Conf.DoubleTake.Password;
            // A URL or GUID token overrides the password, so password login happens only when a
            // password is set and ApiToken is null.
            if (string.IsNullOrWhiteSpace(dtPassword) || !string.IsNullOrEmpty(ApiToken))
            {
                // URL token is used instead — make sure no stale Authorization header is sent.
                lock (HeaderLock)
                {
                    if (cl.DefaultRequestHeaders.Contains("Authorization"))
                        cl.DefaultRequestHeaders.Remove("Authorization");
                }
                return;
            }

            // Fast path without the semaphore; the header is still rewritten because another
            // instance may have put its own token on the shared client.
            if (!string.IsNullOrEmpty(_bearerToken) && (DateTime.UtcNow - _bearerTokenUtc) < TokenMaxAge)
            {
                SetAuthHeader(cl, _bearerToken);
                return;
            }

            await _authLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Checked again under the lock so a caller that waited while another logged in
                // reuses that fresh token.
                if (!string.IsNullOrEmpty(_bearerToken) && (DateTime.UtcNow - _bearerTokenUtc) < TokenMaxAge)
                {
                    SetAuthHeader(cl, _bearerToken);
                    return;
                }

                var authJson = new JsonObject { ["password"] = JsonValue.Create(dtPassword) };
                using var authReq = new StringContent(authJson.ToJsonString(), Encoding.UTF8, "application/json");
                // Uses EndPoint directly, not BuildUrl, because this branch runs only when there
                // is no API token.
                using var authResp = await cl.PostAsync(EndPoint.CombineURL("/api/auth"), authReq).ConfigureAwait(false);
                var authBody = await authResp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!authResp.IsSuccessStatusCode)
                    throw new ApplicationException($"Double Take auth failed {(int)authResp.StatusCode}: check the password (or use an API token from Double Take Settings > Tokens)");

                var token = ExtractToken(authBody);
                if (string.IsNullOrEmpty(token))
                    throw new ApplicationException("Double Take auth succeeded but no token was found in the response.");

                // Saved only after a token was found, so a failed login leaves the previous token
                // and timestamp unchanged and the next call tries again.
                _bearerToken = token;
                _bearerTokenUtc = DateTime.UtcNow;
                SetAuthHeader(cl, _bearerToken);
            }
            finally
            {
                _authLock.Release();
            }
        }

        private static void SetAuthHeader(HttpClient cl, string token)
        {
            lock (HeaderLock)
            {
                // Skips the remove-and-add when the header already holds exactly this one value,
                // so repeated calls don't churn the shared headers.
                if (cl.DefaultRequestHeaders.TryGetValues("Authorization", out var current)
                    && current.Count() == 1 && current.First() == token)
                    return;
                cl.DefaultRequestHeaders.Remove("Authorization");
                // The token is stored as the whole header value with no scheme prefix, and
                // TryAddWithoutValidation keeps the header parser from rejecting that form.
                cl.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", token);
            }
        }

        private static string ExtractToken(string authJson)
        {
            try
            {
                var root = JsonNode.Parse(authJson);
                // Field names are tried in this order and the first one present wins; a non-object
                // body gives null through the null-conditional chain or the catch.
                return root?["token"]?.ToString()
                    ?? root?["access_token"]?.ToString()
                    ?? root?["accessToken"]?.ToString()
                    ?? root?["jwt"]?.ToString()
                    ?? root?["authorization"]?.ToString();
            }
            catch
            {
                return null;
            }
        }

        // ----- face management -----

        public override Task<string> RegisterFace(string name, string userid, byte[] jpeg, CancellationToken ct = default)
        {
            // Returns a message without contacting the server; callers get a completed task, not
            // an exception.
            return Task.FromResult("Not supported for Double Take in this version (use Double Take UI to add training images).");
        }

        /// <summary>
        /// Every failure, including exceptions and non-success status codes, comes back as a
        /// message string; only a successful delete returns "OK".
        /// </summary>
        public override async Task<string> DeleteFace(string userid, CancellationToken ct = default)
        {
            try
            {
                var cl = AIBase.AIClient(_obj.aiident);

                if (string.IsNullOrEmpty(EndPoint) || cl == null)
                    return "AI server not configured (face)";

                await EnsureDoubleTakeAuthAsync(cl).ConfigureAwait(false);

                // The user id is escaped so names with spaces or slashes stay a single path
                // segment.
                var delUrl = BuildUrl(EndPoint, "/api/train/remove/" + Uri.EscapeDataString(userid), ApiToken);

                using var resp = await cl.DeleteAsync(delUrl, ct).ConfigureAwait(false);
                var delBody = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    return $"Double Take delete failed ({(int)resp.StatusCode}): {delBody}";

                return "OK";
            }
            catch (Exception ex)
            {
                return "Double Take delete failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Null means the request failed or threw and a broadcast was sent; an empty list means the
        /// server isn't configured or the body had no recognised folder list.
        /// </summary>
        public override async Task<System.Collections.Generic.List<FaceDetail>> ListFaces(CancellationToken ct = default)
        {
            try
            {
                var cl = AIBase.AIClient(_obj.aiident);

                if (string.IsNullOrEmpty(EndPoint) || cl == null)
                    return new System.Collections.Generic.List<FaceDetail>();

                await EnsureDoubleTakeAuthAsync(cl).ConfigureAwait(false);

                using var resp = await cl.GetAsync(BuildUrl(EndPoint, "/api/filesystem/folders", ApiToken), ct).ConfigureAwait(false);

                var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    RTCServer.SendToAll("broadcast", $"AI Face List failed (Double Take): {(int)resp.StatusCode} {body}");
                    return null;
                }

                try
                {
                    // First tries a plain JSON array of folder names; each becomes a FaceDetail
                    // with empty second and third fields.
                    var arr = Json.Deserialize<string[]>(body);
                    var list = new System.Collections.Generic.List<FaceDetail>();
                    foreach (var s in arr)
                        list.Add(new FaceDetail(s, "", ""));
                    return list;
                }
                catch
                {
                    // Try to parse object responses
                    try
                    {
                        var root = JsonNode.Parse(body);
                        // Fallback for object bodies: a "folders" array is preferred over
                        // "results", and blank or null entries are dropped.
                        var folders = root?["folders"]?.AsArray() ?? root?["results"]?.AsArray();
                        if (folders != null)
                        {
                            var list = new System.Collections.Generic.List<FaceDetail>();
                            foreach (var it in folders.Select(s => s?.ToString()).Where(s => !string.IsNullOrWhiteSpace(s)).ToArray())
                                list.Add(new FaceDetail(it, "", ""));
                            return list;
                        }
                    }
                    catch { }

                    // Reached when neither shape parses or neither key holds an array.
                    return new System.Collections.Generic.List<FaceDetail>();
                }
            }
            catch (Exception ex)
            {
                RTCServer.SendToAll("broadcast", "AI Face List failed (Double Take): " + ex.Message);
                return null;
            }
        }
    }
}
