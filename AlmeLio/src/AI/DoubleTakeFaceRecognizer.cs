using AlmeLio.AI.Models;
using AlmeLio.Objects;
using AlmeLio.Objects.Helpers;
using AlmeLio.Server.WebRTC;
using AlmeLio.Utilities;
using AlmeLio.YUVTools;
using Emgu.CV;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
#pragma warning disable CS4014

namespace AlmeLio.AI
{
    public sealed class DoubleTakeFaceRecognizer : AIBase, IFaceRecognizer
    {

        private readonly ConfigurationData.objectsCameraFace _obj;
        private Task _imageProcessor;

        // Cached token; refreshed when expired.
        private string _bearerToken;

        public bool Installed => !string.IsNullOrEmpty(Statics.Conf.DoubleTake.URL);
        private static readonly TimeSpan TokenMaxAge = TimeSpan.FromMinutes(30); // re-auth every 30 min

        private DateTime _lastProcess = DateTime.MinValue;

        private readonly SemaphoreSlim _authLock = new SemaphoreSlim(1, 1);
        private static readonly object HeaderLock = new object();
        private DateTime _bearerTokenUtc = DateTime.MinValue;

        public DoubleTakeFaceRecognizer(Camera camera) : base("face")
        {
            _camera = camera;
            _obj = _camera.CameraObject.face;
        }

        public void Init()
        {
            lastResult = null;
        }

        public void Check(Mat frame)
        {
            if (!_obj.enabled) return;
            if (!Available)
            {
                DeQueueRun();
                return;
            }

            if (NeedsRun() || _obj.mode == 2)
                Process(frame);

            DrawLast(frame, _obj.overlay, _obj.blur);
        }

        private void Process(Mat frame)
        {
            if (!Available) return;

            if (_lastProcess > DateTime.UtcNow.AddSeconds(-_obj.interval))
                return;

            if (Helper.TaskRunning(_imageProcessor)) return;

            _lastProcess = DateTime.UtcNow;
            try
            {
                frame.CopyTo(_currentFrame);
                Logger.LogDebug("Recognize Faces (Double Take)", _camera, "Process");
                _imageProcessor = Task.Run(Detect);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, _camera, "Process", false);
            }

            DeQueueRun();
        }

        public override string ServerURL => Statics.Conf.DoubleTake.URL;

        private async Task Detect()
        {
            try
            {
                var cl = AIClient(_obj.aiident);
                if (string.IsNullOrEmpty(ServerURL) || cl == null)
                    throw new ApplicationException("AI server not configured (face)");

                using (var frame = (await _camera.GetHighResFrame(_obj.usesnapshoturi, _currentFrame, (Enums.ResizeMode)_obj.resizemode).ConfigureAwait(false)))
                {
                    if (frame.IsEmpty)
                        return;

                    Encoder.Initialize(frame.RealSize(), 60);
                    MemoryStream mStream = (MemoryStream)Encoder.EncodeToStream(frame, null);

                    using (var imageContent = new ByteArrayContent(mStream.GetBuffer(), 0, (int)mStream.Length))
                    {
                        imageContent.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
                        using (var request = new MultipartFormDataContent { { imageContent, "files[]", "image.jpg" } })
                        {
                            await EnsureDoubleTakeAuthAsync(cl).ConfigureAwait(false);
                            string previewUrl = Extensions.CombineURL(ServerURL, "/api/recognize/upload?results=all&attempts=1&break=true&camera=manual");
#if DEBUG
                            Logger.LogDebug($"[DoubleTake] recognize (camera=manual) → POST {previewUrl}", true);
#endif
                            DateTime t0Utc = DateTime.UtcNow;
                            string url = Extensions.CombineURL(ServerURL, "/api/recognize/upload?results=all&attempts=1&break=true");
                            using (HttpResponseMessage uploadResp = await cl.PostAsync(url, request).ConfigureAwait(false))
                            {
                                string uploadText = await uploadResp.Content.ReadAsStringAsync().ConfigureAwait(false);
#if DEBUG
                                Logger.LogDebug($"[DoubleTake] recognize → HTTP {(int)uploadResp.StatusCode} body={uploadText}", true);
#endif
                                if (!uploadResp.IsSuccessStatusCode)
                                    throw new ApplicationException($"Double Take upload error {(int)uploadResp.StatusCode}: {uploadText}");
                            }

                            DoubleTakeHelpers.DtMatch dtMatch = await DoubleTakeHelpers.PollForNewestManualMatchAsync(cl, t0Utc).ConfigureAwait(false);
                            FaceResponse resp;
                            string json;
                            if (dtMatch == null)
                            {
                                resp = new FaceResponse { success = true, predictions = Array.Empty<FaceResponse.Face>() };
                                json = "{\"success\":true,\"matches\":[]}";
                            }
                            else
                            {
                                resp = DoubleTakeHelpers.ConvertMatchToFaceResponse(dtMatch);
                                json = JsonConvert.SerializeObject(dtMatch, Formatting.None);
                            }

                            await ProcessResults(resp, json, frame).ConfigureAwait(false);
                            _nextAIRetry = DateTime.MinValue;
                            Failed = false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (e.Message == "Not Found")
                    Logger.LogError("Not Found - Check Double Take is reachable and the route exists.");
                SetFailed("Face Recognition (Double Take)", e);
            }
        }

        private async Task EnsureDoubleTakeAuthAsync(HttpClient cl)
        {
            string dtPassword = Statics.Conf.DoubleTake.Password;
            if (string.IsNullOrWhiteSpace(dtPassword)) return;

            if (!string.IsNullOrEmpty(_bearerToken) &&
                (DateTime.UtcNow - _bearerTokenUtc) < TokenMaxAge)
            {
                SetAuthHeader(cl, _bearerToken);
                return;
            }

            await _authLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!string.IsNullOrEmpty(_bearerToken) &&
                    (DateTime.UtcNow - _bearerTokenUtc) < TokenMaxAge)
                {
                    SetAuthHeader(cl, _bearerToken);
                    return;
                }

                var authBody = new JObject { ["password"] = dtPassword };
                using (var authReq = new StringContent(authBody.ToString(Formatting.None), System.Text.Encoding.UTF8, "application/json"))
                using (var authResp = await cl.PostAsync(Extensions.CombineURL(ServerURL, "/api/auth"), authReq).ConfigureAwait(false))
                {
                    string authJson = await authResp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!authResp.IsSuccessStatusCode)
                    {
                        throw new ApplicationException($"Double Take auth failed {(int)authResp.StatusCode}: {authJson}");
                    }

                    string token = ExtractToken(authJson);
                    if (string.IsNullOrEmpty(token))
                    {
                        throw new ApplicationException("Double Take auth succeeded but no token found in response: " + authJson);
                    }

                    _bearerToken = token;
                    _bearerTokenUtc = DateTime.UtcNow;
                    SetAuthHeader(cl, _bearerToken);
                }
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
                if (cl.DefaultRequestHeaders.TryGetValues("Authorization", out var current)
                    && current.Count() == 1 && current.First() == token)
                    return;
                cl.DefaultRequestHeaders.Remove("Authorization");
                cl.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", token);
            }
        }

        private static string ExtractToken(string authJson)
        {
            try
            {
                JObject o = JObject.Parse(authJson);
                return (string)o["token"] ??
                       (string)o["access_token"] ??
                       (string)o["accessToken"] ??
                       (string)o["jwt"] ??
                       (string)o["authorization"];
            }
            catch
            {
                return null;
            }
        }

        public Task<string> RegisterFace(string userid, Mat frame, CancellationToken ct = default)
        {
            byte[] jpeg = AlmeLio.Imaging.Encoder.EncodeStatic(frame);
            return RegisterFace(userid, jpeg, ct);
        }

        public Task<string> RegisterFace(string userid, byte[] jpeg, CancellationToken ct = default)
        {
            return Task.FromResult("Not supported for Double Take in this version (use Double Take UI to add training images).");
        }

        public async Task<string> DeleteFace(string userid, CancellationToken ct = default)
        {
            try
            {
                var cl = AIClient(_obj.aiident);
                if (string.IsNullOrEmpty(ServerURL) || cl == null)
                    return "AI server not configured (face)";

                await EnsureDoubleTakeAuthAsync(cl).ConfigureAwait(false);

                using (var resp = await cl.DeleteAsync(Extensions.CombineURL(ServerURL, "/api/train/remove/" + Uri.EscapeDataString(userid)), ct).ConfigureAwait(false))
                {
                    var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode)
                        return $"Double Take delete failed ({(int)resp.StatusCode}): {text}";
                    return "OK";
                }
            }
            catch (Exception ex)
            {
                return "Double Take delete failed: " + ex.Message;
            }
        }

        public async Task<string[]> ListFaces(CancellationToken ct = default)
        {
            try
            {
                var cl = AIClient(_obj.aiident);
                if (string.IsNullOrEmpty(ServerURL) || cl == null)
                    return Array.Empty<string>();

                await EnsureDoubleTakeAuthAsync(cl).ConfigureAwait(false);

                using (var resp = await cl.GetAsync(Extensions.CombineURL(ServerURL, "/api/filesystem/folders"), ct).ConfigureAwait(false))
                {
                    var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode)
                    {
                        RTCServer.SendToAll("broadcast", $"AI Face List failed (Double Take): {(int)resp.StatusCode} {text}", null);
                        return null;
                    }

                    try
                    {
                        var arr = JsonConvert.DeserializeObject<string[]>(text);
                        if (arr != null) return arr;
                    }
                    catch { }

                    try
                    {
                        var obj = JObject.Parse(text);
                        var folders = obj["folders"] as JArray ?? obj["results"] as JArray;
                        if (folders != null)
                            return folders.Values<string>().Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
                    }
                    catch { }

                    return Array.Empty<string>();
                }
            }
            catch (Exception ex)
            {
                RTCServer.SendToAll("broadcast", "AI Face List failed (Double Take): " + ex.Message, null);
                return null;
            }
        }

        private async Task ProcessResults(FaceResponse resp, string json, Mat f)
        {
            OverlayResult result = new OverlayResult();
            List<AlertTag> zones = new List<AlertTag>();
            List<AlertTag> unknownFaces = new List<AlertTag>();

            if (resp.predictions != null)
            {
                foreach (FaceResponse.Face face in resp.predictions)
                {
                    var userid = face.userid;
                    face.unknown = string.IsNullOrEmpty(userid) || userid.ToLowerInvariant() == "unknown";

                    if (!face.unknown && (face.confidence * 100f) < _obj.confidence)
                    {
                        Logger.LogDebug($"Ignored {userid} - below confidence limit", _camera);
                        face.ignored = true;
                    }
                    else
                    {
                        var a = new OverlayResult.Area(
                            f.RealSize(),
                            face.x_min,
                            face.x_max,
                            face.y_min,
                            face.y_max,
                            _camera
                        );
                        a.label = userid;
                        a.confidence = Convert.ToInt32(face.confidence * 100f);

                        var azType = new AlertTag(userid);
                        if (!Helper.CheckAlertZones(a.rect, _camera.CameraObject, f.RealSize(), ref azType, _camera.CameraObject.face.checkCorners))
                        {
                            Logger.LogDebug($"Ignored {userid} - not in alert zone", _camera);
                            face.ignored = true;
                        }
                        else
                        {
                            face.zones = azType.Zones;
                            zones.Add(azType);

                            if (face.unknown)
                            {
                                unknownFaces.Add(new AlertTag("unknown face")
                                {
                                    Zones = azType.Zones
                                });
                            }

                            result.Areas.Add(a);
                        }
                    }
                }

                var filename = Snapshot(f, result, _obj.snapshots, _obj.norepeatphoto, _obj.aisnapshotslabel, _obj.ftpsnapshots, _obj.aicrop);
                var processedJson = JsonConvert.SerializeObject(resp, Formatting.None);

                var individualNames = string.Join(",", zones.Select(p => p.Text).Distinct());

                lastResult = result;

                if (zones.Count > 0)
                {
                    if (AlertProcessor.ActionList("facerecognized", _camera).Count > 0)
                    {
                        await _camera.DoAlert(
                            "facerecognized",
                            individualNames,
                            processedJson,
                            "",
                            filename,
                            null,
                            zones,
                            null,
                            GetProcessedFrame(f, _obj.overlay, _obj.blur)
                        ).ConfigureAwait(false);
                    }

                    if (_camera.CameraObject.settings.mqttpush)
                    {
                        MQTT.MQTTGateway.ProcessEvent(_camera, "aifacerecognized", processedJson);
                    }
                }

                if (AlertProcessor.ActionList("facenotrecognized", _camera).Count > 0 && unknownFaces.Count > 0)
                {
                    await _camera.DoAlert(
                        "facenotrecognized",
                        "unknown face",
                        processedJson,
                        "",
                        filename,
                        null,
                        unknownFaces,
                        null,
                        GetProcessedFrame(f, _obj.overlay, _obj.blur)
                    ).ConfigureAwait(false);
                }
            }
        }
    }
}
