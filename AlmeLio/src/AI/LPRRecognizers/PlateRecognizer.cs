/*
 * Posts a camera JPEG as a multipart form to a configured plate-reading URL and converts the pixel
 * boxes in the reply into overlay areas and alert tags for LPRController. Process builds the form
 * from the image plus region, camera, timestamp, mmc and optional config fields. It sends the form
 * through a static client that carries the token and an 8-second timeout, and rebuilds that client
 * whenever the configured token changes. ProcessResults filters plates by confidence, frame bounds
 * and alert zones, then calls FinishProcessing; HTTP and parsing failures are logged and passed to
 * SetFailed.
 */
using AlmeLio;
using AlmeLio.Objects;
using AlmeLio.Utilities;
using AlmeLio.YUVTools;
using Emgu.CV;
using System.Drawing;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlmeLio.AI.LPRRecognizers
{
    /// <summary>
    /// PlateRecognizer (Plate Recognizer Cloud) implementation of ILPRRecognizer.
    /// </summary>
    class PlateRecognizer : ILPRRecognizer
    {
        /// <summary>
        /// Token the current static client was built with; compared with configuration at the start
        /// of each Process call.
        /// </summary>
        private static string _plateRecognizerToken;
        private ConfigurationData.objectsCameraLpr _obj;
        private Camera _camera;
        private LPRController _lprController;
        private static HttpClient _client;

        public PlateRecognizer(Camera camera, LPRController lprController)
        {
            _camera = camera;
            _obj = camera.CameraObject.lpr;
            _lprController = lprController;
        }

        /// <summary>
        /// Built on first use and again after Process disposes it; the Authorization header and
        /// timeout are fixed at build time, which is why a token change forces a rebuild.
        /// </summary>
        private static HttpClient Client
        {
            get
            {
                if (_client == null)
                {
                    _client = new HttpClient();
                    _client.DefaultRequestHeaders.ConnectionClose = true;
                    _client.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0");
                    _client.DefaultRequestHeaders.Add("Authorization", "Token " + Statics.Conf.PlateRecognizerToken);
                    _client.Timeout = TimeSpan.FromMilliseconds(8000);
                }
                return _client;
            }
        }

        public async Task Process(ArraySegment<byte> jpeg, Mat frame)
        {
            // On the first call the stored token is null, so it is set and the not-yet-created
            // client is left alone; on later changes the old client is disposed and the next
            // Client access builds one with the new token.
            if (_plateRecognizerToken != Statics.Conf.PlateRecognizerToken)
            {
                _plateRecognizerToken = Statics.Conf.PlateRecognizerToken;
                _client?.Dispose();
                _client = null;
            }

            // A fresh GUID is the multipart boundary; the image part wraps the segment's array at
            // its offset and count and is sent as field upload with file name image.jpg.
            MultipartFormDataContent request = new(Guid.NewGuid().ToString())
            {
                { new ByteArrayContent(jpeg.Array, jpeg.Offset, jpeg.Count), "upload", "image.jpg" }
            };
            
            try
            {
                if (!string.IsNullOrWhiteSpace(Statics.Conf.PlateRecognizerRegions))
                {
                    // Regions are comma-separated and each non-blank entry becomes its own regions
                    // field, so a value with an empty entry between two codes still sends just two
                    // fields.
                    string[] regions = Statics.Conf.PlateRecognizerRegions.Split(',');
                    foreach (string region in regions)
                    {
                        if (!string.IsNullOrWhiteSpace(region))
                            request.Add(new StringContent(region), "regions");
                    }
                }

                // camera_id joins the machine name and the camera object id with an underscore.
                request.Add(new StringContent($"{Statics.Conf.MachineName}_{_camera.ObjectID}"), "camera_id");
                // The sortable format writes UTC time as yyyy-MM-ddTHH:mm:ss with no zone suffix.
                request.Add(new StringContent(DateTime.UtcNow.ToString("s", CultureInfo.InvariantCulture)), "timestamp");
                request.Add(new StringContent(_obj.mmc.ToString().ToLower()), "mmc");

                // The config field is sent only when configured, as the raw string.
                if (!string.IsNullOrEmpty(Statics.Conf.PlateRecognizerConfig))
                    request.Add(new StringContent(Statics.Conf.PlateRecognizerConfig), "config");

                try
                {
                    // PostAsync gets no token; the client's 8-second Timeout bounds the call.
                    using var output = await Client.PostAsync(Statics.Conf.PlateRecognizerPlateURL, request).ConfigureAwait(false);
                    output.EnsureSuccessStatusCode();

                    string json = await output.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Logger.LogDebug($"{json}", _camera);

                    // ProcessResults can throw on an unreadable reply, and that exception lands in
                    // the catch below just like an HTTP error.
                    await ProcessResults(json, frame).ConfigureAwait(false);
                    _lprController._nextAIRetry = DateTime.MinValue;
                }
                catch (Exception ex)
                {
                    // Only HTTP errors that carry a status get a message here: 403, 413 and 429
                    // have specific text and other codes show the number. Timeouts and parse
                    // errors log nothing at this point and go straight to SetFailed.
                    if (ex is HttpRequestException httpex && httpex.StatusCode.HasValue)
                    {
                        int statusCode = (int)httpex.StatusCode.Value;
                        string msg = $"PlateRecognizer: Unknown Error ({statusCode})";
                        switch (statusCode)
                        {
                            case 403: msg = "PlateRecognizer: Access Denied (check token)"; break;
                            case 413: msg = "PlateRecognizer: Image too large (use resize)"; break;
                            case 429: msg = "PlateRecognizer: Too many requests"; break;
                        }
                        Logger.LogError(msg, _camera, false);
                    }
                    _lprController.SetFailed("ANPR", ex);
                }
            }
            finally
            {
                // Disposing the form also disposes its parts, and this runs whether or not the
                // inner catch ran.
                request?.Dispose();
            }
        }

        private async Task ProcessResults(string json, Mat f)
        {
            // A null deserialization throws with the raw reply, while a reply without results logs
            // the JSON and marks the controller failed instead of throwing.
            var obj = Utilities.Json.Deserialize<PlateReaderResult>(json);
            if (obj == null)
                throw new ApplicationException("Unexpected Response: " + json);

            if (obj.results == null)
            {
                Logger.LogError(json, _camera, false);
                _lprController.Failed = true;
                return;
            }

            // Cleared before filtering, so a reply whose plates are all rejected still counts as a
            // success.
            _lprController.Failed = false;

            var alertPolygons = new List<AlertTag>();
            AIBase.OverlayResult osd = new();

            foreach (Result o in obj.results)
            {
                if (o?.box == null)
                {
                    Logger.LogDebug("Ignored invalid plate result", _camera);
                    continue;
                }

                string lpPlate = _lprController.FormatPlates(o.plate);

                // Scores are treated as 0–1 as in BaseLPR; a NaN or infinite score becomes 0, so
                // that plate passes only when the threshold is 0 or below.
                double confidence = double.IsFinite(o.score) ? Math.Clamp(o.score, 0.0, 1.0) : 0.0;
                if (confidence * 100.0 < _obj.confidence)
                {
                    Logger.LogDebug("Ignored " + lpPlate + " - below confidence limit", _camera);
                    // ignored marks the rejected entry on the deserialized result object.
                    o.ignored = true;
                    continue;
                }

                var frameSize = f.RealSize();
                int frameWidth = frameSize.Width;
                int frameHeight = frameSize.Height;

                // Boxes arrive in pixels and are clamped to the frame: xmin -5 and xmax 120 become
                // 0 and 120, and a box lying fully right of a 1920-wide frame collapses to
                // 1920–1920 and is rejected below.
                int x1 = Math.Clamp(o.box.Xmin, 0, frameWidth);
                int x2 = Math.Clamp(o.box.Xmax, 0, frameWidth);
                int y1 = Math.Clamp(o.box.Ymin, 0, frameHeight);
                int y2 = Math.Clamp(o.box.Ymax, 0, frameHeight);

                if (x2 <= x1 || y2 <= y1)
                {
                    Logger.LogDebug("Ignored " + lpPlate + " - invalid bounds", _camera);
                    o.ignored = true;
                    continue;
                }

                // Same Area argument order as BaseLPR: x1, x2, then y1, y2.
                var area = new AIBase.OverlayResult.Area(frameSize, x1, x2, y1, y2, _camera)
                { 
                    label = lpPlate, 
                };
                area.confidence = System.Convert.ToInt32(confidence * 100.0);
                var at = new AlertTag(lpPlate);

                // Zones are checked only with the detector enabled, and the tag can be replaced
                // through ref before it is kept.
                if (_camera.CameraObject.detector.enabled && !Helper.CheckAlertZones(area.rect, _camera.CameraObject, f.RealSize(), ref at, _camera.CameraObject.lpr.checkCorners))
                {
                    Logger.LogDebug("Ignored " + lpPlate + " - not in alert zone", _camera);
                    o.ignored = true;
                    continue;
                }

                alertPolygons.Add(at);
                osd.Areas.Add(area);
            }

            // FinishProcessing receives the raw reply JSON along with the accepted areas and tags,
            // which stay in matching order.
            await _lprController.FinishProcessing(f, osd, json, alertPolygons).ConfigureAwait(false);
        }

        public bool Available
        {
            // Availability needs only a token; the plate URL is not checked.
            get { return !string.IsNullOrEmpty(Statics.Conf.PlateRecognizerToken); }
        }

        /// <summary>
        /// Pixel coordinates of the plate box, mapped from lowercase JSON keys by name.
        /// </summary>
        public class Box
        {
            [JsonPropertyName("xmin")]
            public int Xmin { get; set; }

            [JsonPropertyName("ymin")]
            public int Ymin { get; set; }

            [JsonPropertyName("ymax")]
            public int Ymax { get; set; }

            [JsonPropertyName("xmax")]
            public int Xmax { get; set; }
        }

        public class Result
        {
            /// <summary>
            /// Result and PlateReaderResult carry no name attributes, so their property names are
            /// the keys read from the reply.
            /// </summary>
            public PlateRecognizer.Box box { get; set; }
            public string plate { get; set; }
            public double score { get; set; }
            public double dscore { get; set; }
            public bool ignored { get; set; }
        }

        public class PlateReaderResult
        {
            public double processing_time { get; set; }
            public int version { get; set; }
            /// <summary>
            /// When this is null, ProcessResults takes the failed path rather than throwing.
            /// </summary>
            public IList<Result> results { get; set; }
            public string filename { get; set; }
        }
    }
}
