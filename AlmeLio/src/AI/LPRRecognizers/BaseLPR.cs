/*
 * Sends a camera frame to a chat-completions style endpoint and turns the JSON plate list in the
 * reply into overlay areas and alert tags for LPRController. Process encodes the JPEG as a base64
 * data URL and builds the prompt and request body through virtual hooks. It posts with a per-call
 * timeout, takes the first choice's message text, strips any code fence and deserializes that text
 * into OpenAILprResult items. ProcessResults filters those items by confidence, box size and alert
 * zones, scales the 0–1 box ratios to pixels and hands the rest to FinishProcessing. Subclasses
 * supply endpoint, key, model and name, may override the hooks, and all share one static
 * HttpClient.
 */
using AlmeLio.Objects;
using AlmeLio.Utilities;
using AlmeLio.YUVTools;
using Emgu.CV;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace AlmeLio.AI.LPRRecognizers
{
    /// <summary>
    /// Abstract base class that provides common functionality for LPR recognizers using OpenAI-style APIs.
    /// </summary>
    public abstract class BaseLPR : ILPRRecognizer
    {
        /// <summary>
        /// Per-camera LPR settings taken from camera.CameraObject.lpr; its confidence value is a
        /// 0–100 threshold compared against the model's 0–1 score multiplied by 100.
        /// </summary>
        protected ConfigurationData.objectsCameraLpr _obj;
        protected Camera _camera;
        protected LPRController _lprController;
        /// <summary>
        /// One client shared by every BaseLPR subclass and camera, created lazily by Client;
        /// headers that differ per recognizer are added to each request in AddCustomHeaders
        /// instead.
        /// </summary>
        private static HttpClient _client;

        /// <summary>
        /// Gets the API endpoint URL for the recognizer.
        /// </summary>
        public abstract string EndPoint { get; }

        /// <summary>
        /// Gets the API key for authentication.
        /// </summary>
        public abstract string APIKey { get; }

        /// <summary>
        /// Gets the display name of the recognizer.
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// Gets the model identifier for the LLM.
        /// </summary>
        public abstract string Model { get; }

        /// <summary>
        /// Gets whether the recognizer is available (properly configured).
        /// </summary>
        public abstract bool Available { get; }

        public BaseLPR(Camera camera, LPRController lprController)
        {
            _camera = camera;
            _obj = camera.CameraObject.lpr;
            _lprController = lprController;
        }

        /// <summary>
        /// Created on first access and reused afterwards; only default headers common to every
        /// recognizer are set, and no Timeout is set, so the cancellation token built from
        /// GetTimeout limits each send alongside HttpClient's default timeout.
        /// </summary>
        protected static HttpClient Client
        {
            get
            {
                if (_client == null)
                {
                    _client = new HttpClient();
                    _client.DefaultRequestHeaders.ConnectionClose = true;
                    _client.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0");
                }
                return _client;
            }
        }

        /// <summary>
        /// Constructs the prompt for license plate detection.
        /// </summary>
        protected virtual string GetPrompt(int imageWidth, int imageHeight)
        {
            // The image size is written into the prompt so the model can relate its box values to
            // the original frame; the JSON keys named here must match OpenAILprResult and
            // OpenAILprBox.
            return $@"Analyze this image (original size: {imageWidth}x{imageHeight}) to detect any license plates. For each detected plate, extract the license plate text, provide a confidence score (0-1.0), and the bounding box coordinates as percentages of the ORIGINAL image width/height. Return the results as a JSON array where each object has: 'plate' (string), 'conf' (float), and 'box' (object with 'x', 'y', 'w', 'h' properties as percentages of the original {imageWidth}x{imageHeight} image).";
        }

        /// <summary>
        /// Constructs the JSON schema for structured output enforcement.
        /// </summary>
        protected virtual object CreateJsonSchema()
        {
            // Schema sent as response_format: an array of objects that each need plate, conf and
            // box, with conf and every box field limited to 0–1 and no extra properties allowed,
            // which is the shape ProcessResults reads.
            return new
            {
                type = "array",
                items = new
                {
                    type = "object",
                    properties = new
                    {
                        plate = new { type = "string" },
                        conf = new { type = "number", minimum = 0, maximum = 1 },
                        box = new
                        {
                            type = "object",
                            properties = new
                            {
                                x = new { type = "number", minimum = 0, maximum = 1 },
                                y = new { type = "number", minimum = 0, maximum = 1 },
                                w = new { type = "number", minimum = 0, maximum = 1 },
                                h = new { type = "number", minimum = 0, maximum = 1 }
                            },
                            required = new[] { "x", "y", "w", "h" },
                            additionalProperties = false
                        }
                    },
                    required = new[] { "plate", "conf", "box" },
                    additionalProperties = false
                }
            };
        }

        /// <summary>
        /// Constructs the request body for the API call.
        /// </summary>
        protected virtual object CreateRequestBody(string prompt, string base64Image)
        {
            // One user message carries the prompt text and the JPEG as a data URL; temperature 0
            // and max_tokens 1024 shape the reply, and the strict json_schema block asks the
            // server to follow CreateJsonSchema exactly. LMStudioRecognizer overrides this body to
            // drop the strict flag.
            return new
            {
                model = Model,
                max_tokens = 1024,
                temperature = 0.0,
                messages = new[]
                {
                    new
                    {
                        role = "user",
                        content = new object[]
                        {
                            new { type = "text", text = prompt },
                            new { type = "image_url", image_url = new { url = $"data:image/jpeg;base64,{base64Image}" } }
                        }
                    }
                },
                response_format = new
                {
                    type = "json_schema",
                    json_schema = new
                    {
                        name = "license_plate_detection",
                        strict = true,
                        schema = CreateJsonSchema()
                    }
                }
            };
        }

        /// <summary>
        /// Thirty seconds by default; Process turns this into a CancellationTokenSource and also
        /// reports the value in the timeout log message.
        /// </summary>
        protected virtual TimeSpan GetTimeout()
        {
            return TimeSpan.FromMilliseconds(30000);
        }

        /// <summary>
        /// Adds custom headers to the HTTP request (e.g., API key).
        /// </summary>
        protected virtual void AddCustomHeaders(HttpRequestMessage request)
        {
            // The bearer header is skipped when no key is configured, so keyless servers receive
            // no Authorization header.
            if (!string.IsNullOrEmpty(APIKey))
            {
                request.Headers.Add("Authorization", $"Bearer {APIKey}");
            }

            request.Headers.Add("User-Agent", "Mozilla/5.0");
        }

        /// <summary>
        /// Processes the LLM response content (strips markdown code blocks, etc.).
        /// </summary>
        protected virtual string ProcessResponseContent(string content)
        {
            // Null or blank content is returned unchanged and left for the deserializer in Process
            // to handle.
            if (string.IsNullOrWhiteSpace(content))
                return content;

            content = content.Trim();

            // Remove markdown code blocks if present
            if (content.StartsWith("```json", StringComparison.OrdinalIgnoreCase))
            {
                // Seven characters is the opening triple backtick plus its json tag; a fenced
                // reply holding a bracketed array on its own line is reduced to just that array
                // once the closing fence is cut and the rest trimmed.
                content = content.Substring(7);
                if (content.EndsWith("```"))
                    content = content.Substring(0, content.Length - 3);
                content = content.Trim();
            }
            else if (content.StartsWith("```"))
            {
                // A fence without a language tag is stripped the same way, three characters at
                // each end.
                content = content.Substring(3);
                if (content.EndsWith("```"))
                    content = content.Substring(0, content.Length - 3);
                content = content.Trim();
            }

            return content;
        }

        /// <summary>
        /// Exceptions never leave this method: a timeout and every other failure are logged and
        /// reported through SetFailed.
        /// </summary>
        public virtual async Task Process(ArraySegment<byte> jpeg, Mat frame)
        {
            // Disposed when the method exits; its token is passed to SendAsync, so the send is
            // bounded by GetTimeout.
            using var cts = new CancellationTokenSource(GetTimeout());

            try
            {
                // The prompt uses frame.Width and frame.Height, while pixel conversion in
                // ProcessResults uses frame.RealSize().
                string prompt = GetPrompt(frame.Width, frame.Height);
                string base64Image = jpeg.ToBase64StringPooled();
                object requestBody = CreateRequestBody(prompt, base64Image);
                string json = JsonSerializer.Serialize(requestBody);

                using var request = new HttpRequestMessage(HttpMethod.Post, EndPoint)
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };

                AddCustomHeaders(request);

                var response = await Client.SendAsync(request, cts.Token).ConfigureAwait(false);
                // A non-success status throws here and ends in the general catch below with the
                // LPR tag.
                response.EnsureSuccessStatusCode();

                string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Logger.LogDebug($"{Name} Response: {content}", _camera);

                // The outer reply is the chat-completions envelope; only the first choice's
                // message content is used, and a missing or empty choice list or content throws so
                // the failure path runs.
                var apiResponse = Utilities.Json.Deserialize<OpenAIApiResponse>(content);
                if (apiResponse?.choices == null || !apiResponse.choices.Any())
                {
                    throw new ApplicationException($"{Name} returned no choices.");
                }

                var choice = apiResponse.choices.First();
                if (choice.message == null || string.IsNullOrEmpty(choice.message.content))
                {
                    throw new ApplicationException($"{Name} choice content is missing.");
                }

                // Once any fence is removed, the message text is itself the JSON plate array; if
                // deserializing it yields null, ProcessResults marks the controller failed.
                string resultJson = ProcessResponseContent(choice.message.content);
                var results = Utilities.Json.Deserialize<List<OpenAILprResult>>(resultJson);

                await ProcessResults(results, frame, resultJson).ConfigureAwait(false);
                // The reset happens only after ProcessResults completes without throwing, which
                // includes its early return on null results.
                _lprController._nextAIRetry = DateTime.MinValue;
            }
            catch (OperationCanceledException oce) when (cts.IsCancellationRequested)
            {
                // The filter matches only when this method's own token fired, so other
                // cancellations fall to the general catch; timeouts are reported with the ANPR
                // tag, other errors with LPR.
                Logger.LogError($"{Name} Error: Request timed out after {GetTimeout().TotalSeconds} seconds.", _camera, false);
                _lprController.SetFailed("ANPR", oce);
            }
            catch (Exception ex)
            {
                Logger.LogError($"{Name} Error: {ex.Message}", _camera, false);
                _lprController.SetFailed("LPR", ex);
            }
        }

        /// <summary>
        /// Processes the parsed OpenAI API response.
        /// </summary>
        protected virtual async Task ProcessResults(List<OpenAILprResult> results, Mat frame, string json)
        {
            // A null list means the reply could not be read as plates: the controller is marked
            // failed and FinishProcessing is not called.
            if (results == null)
            {
                Logger.LogError($"{Name} results were null", _camera, false);
                _lprController.Failed = true;
                return;
            }

            // Cleared before filtering, so a reply whose plates are all rejected still counts as a
            // success.
            _lprController.Failed = false;

            var alertPolygons = new List<AlertTag>();
            AIBase.OverlayResult osd = new();

            // An empty list skips the loop but still calls FinishProcessing with no areas or tags.
            if (results.Any())
            {
                foreach (var o in results)
                {
                    // Entries without a box cannot be placed on the frame and are dropped, and a
                    // null entry is dropped the same way.
                    if (o?.box == null)
                    {
                        Logger.LogDebug($"Ignored invalid plate result ({Name})", _camera);
                        continue;
                    }

                    string plateText = _lprController.FormatPlates(o.plate);
                    // NaN or infinite scores count as 0 and others are clamped to 0–1 before
                    // scaling: with conf 0.85 and a threshold of 90, 85 < 90 so the plate is
                    // skipped, while at threshold 80 it is kept.
                    double confidence = double.IsFinite(o.conf) ? Math.Clamp(o.conf, 0.0, 1.0) : 0.0;

                    if (confidence * 100.0 < _obj.confidence)
                    {
                        Logger.LogDebug($"Ignored {plateText} - below confidence limit ({Name})", _camera);
                        continue;
                    }

                    var frameSize = frame.RealSize();
                    int frameWidth = frameSize.Width;
                    int frameHeight = frameSize.Height;

                    // OpenAI returns normalized coordinates (0.0 to 1.0).
                    // Clamp before converting to pixel space.
                    double rawX = ClampRatio(o.box.x);
                    double rawY = ClampRatio(o.box.y);
                    double rawW = ClampRatio(o.box.w);
                    double rawH = ClampRatio(o.box.h);

                    // After clamping, a zero width or height, which is also what a NaN or negative
                    // input becomes, leaves nothing to draw, so the plate is skipped.
                    if (rawW <= 0 || rawH <= 0)
                    {
                        Logger.LogDebug($"Ignored {plateText} - invalid bounds ({Name})", _camera);
                        continue;
                    }

                    // Ratios become pixels of the real frame size; on a 1920x1080 frame, x 0.25, y
                    // 0.5, w 0.1 and h 0.05 give x1 480, y1 540, x2 672 and y2 594.
                    int x1 = (int)Math.Round(rawX * frameWidth);
                    int y1 = (int)Math.Round(rawY * frameHeight);
                    // Right and bottom edges are clamped to the frame, so x 0.95 with w 0.1 ends
                    // at 1920 rather than past it.
                    int x2 = (int)Math.Round(Math.Clamp(rawX + rawW, 0.0, 1.0) * frameWidth);
                    int y2 = (int)Math.Round(Math.Clamp(rawY + rawH, 0.0, 1.0) * frameHeight);

                    // Area takes x1 and x2 first, then y1 and y2, not x,y pairs.
                    var area = new AIBase.OverlayResult.Area(frame.RealSize(), x1, x2, y1, y2, _camera)
                    {
                        label = plateText,                       
                    };
             
                    // Stored as a whole percentage; Convert.ToInt32 rounds, so 0.857 becomes 86.
                    area.confidence = System.Convert.ToInt32(confidence * 100.0);
                    var at = new AlertTag(plateText);
                    // Zones are checked only when the camera's detector is enabled, otherwise
                    // every plate that passed the earlier checks is kept; CheckAlertZones receives
                    // the tag by ref and can replace it before it is added below.
                    if (_camera.CameraObject.detector.enabled && !Utilities.Helper.CheckAlertZones(area.rect, _camera.CameraObject, frame.RealSize(), ref at, _camera.CameraObject.lpr.checkCorners))
                    {
                        Logger.LogDebug($"Ignored {plateText} - not in alert zone ({Name})", _camera);
                        continue;
                    }

                    // Tags and areas are added together, so both lists keep the same order and
                    // length.
                    alertPolygons.Add(at);
                    osd.Areas.Add(area);
                }
            }

            // The fence-stripped plate JSON, not the filtered list, is passed on with the overlay
            // and tags.
            await _lprController.FinishProcessing(frame, osd, json, alertPolygons).ConfigureAwait(false);
        }

        /// <summary>
        /// Turns NaN and infinities into 0 and limits anything else to 0–1; for example 1.3 becomes
        /// 1 and -0.2 becomes 0.
        /// </summary>
        private static double ClampRatio(double value)
        {
            if (!double.IsFinite(value))
                return 0.0;

            return Math.Clamp(value, 0.0, 1.0);
        }

        // Response model classes
        public class OpenAILprBox
        {
            /// <summary>
            /// Box edges as 0–1 ratios of frame width and height; ProcessResults clamps each value
            /// before use.
            /// </summary>
            [System.Text.Json.Serialization.JsonPropertyName("x")]
            public double x { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("y")]
            public double y { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("w")]
            public double w { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("h")]
            public double h { get; set; }
        }

        /// <summary>
        /// One entry of the model's plate array; plate is passed through FormatPlates and conf is a
        /// 0–1 score.
        /// </summary>
        public class OpenAILprResult
        {
            [System.Text.Json.Serialization.JsonPropertyName("plate")]
            public string plate { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("conf")]
            public double conf { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("box")]
            public OpenAILprBox box { get; set; }
        }

        public class OpenAIMessage
        {
            [System.Text.Json.Serialization.JsonPropertyName("role")]
            public string role { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("content")]
            public string content { get; set; }
        }

        public class OpenAIChoice
        {
            [System.Text.Json.Serialization.JsonPropertyName("index")]
            public int index { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("message")]
            public OpenAIMessage message { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("finish_reason")]
            public string finish_reason { get; set; }
        }

        public class OpenAIUsage
        {
            [System.Text.Json.Serialization.JsonPropertyName("prompt_tokens")]
            public int prompt_tokens { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("completion_tokens")]
            public int completion_tokens { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("total_tokens")]
            public int total_tokens { get; set; }
        }

        /// <summary>
        /// Chat-completions envelope; Process reads only choices, and from it the first choice's
        /// message content.
        /// </summary>
        public class OpenAIApiResponse
        {
            [System.Text.Json.Serialization.JsonPropertyName("id")]
            public string? id { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("object")]
            public string? @object { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("created")]
            public long created { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("model")]
            public string? model { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("choices")]
            public List<OpenAIChoice>? choices { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("usage")]
            public OpenAIUsage? usage { get; set; }
        }
    }
}
