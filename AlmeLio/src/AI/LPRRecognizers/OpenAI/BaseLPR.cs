/*
 * Shared base for recognizers that send a JPEG frame to a hosted vision model and get licence
 * plates back as JSON. Process builds a prompt with the frame size and wraps prompt and base64
 * image in an OpenAI-style chat request with a strict JSON schema. It posts the request through
 * one static HttpClient, unwraps the first choice, strips a markdown fence if present, and
 * deserializes an array of plate results. ProcessResults filters them by confidence and alert
 * zones, converts the fractional boxes to pixel areas and passes them to LPR.FinishProcessing.
 * Because every instance shares the client's default headers, header setup and the start of each
 * send run under HeaderLock.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Web;
using AlmeLio.AI;
using AlmeLio.Utilities;
using AlmeLio.YUVTools;
using Emgu.CV;
using Emgu.CV.Structure;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace AlmeLio.AI.LPRRecognizers.OpenAI
{
    public abstract class BaseLPR : ILPRRecognizer
    {
        /// <summary>
        /// The camera's LPR settings; ProcessResults reads the confidence threshold from here.
        /// </summary>
        protected ConfigurationData.objectsCameraLpr _obj;
        protected AlmeLio.Objects.Camera _camera;
        /// <summary>
        /// Owning LPR object, which receives failure state, the retry reset and the final plate
        /// results.
        /// </summary>
        protected LPR _lpr;
        /// <summary>
        /// A single static client, so default headers written by one
        /// recognizer are seen by all the others.
        /// </summary>
        private static HttpClient _client;
        /// <summary>
        /// Guards the shared client's default headers. Any subclass that sets headers and sends
        /// must hold it around both steps.
        /// </summary>
        protected static readonly object HeaderLock = new object();
        
        public BaseLPR(AlmeLio.Objects.Camera camera, LPR lpr)
        {
            _camera = camera;
            _obj = camera.CameraObject.lpr;
            _lpr = lpr;
        }
        
        /// <summary>
        /// Created on first use with an infinite Timeout, so each request's limit comes only from
        /// the cancellation token built in Process.
        /// </summary>
        protected static HttpClient Client
        {
            get
            {
                if (_client == null)
                {
                    _client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
                    _client.DefaultRequestHeaders.ConnectionClose = true;
                    _client.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0");
                }
                return _client;
            }
        }

        /// <summary>
        /// ProcessResults multiplies the box values directly by the pixel size, treating them as
        /// fractions from 0 to 1, which matches the schema limits.
        /// </summary>
        protected virtual string GetPrompt(int imageWidth, int imageHeight)
        {
            return $"Analyze this image (original size: {imageWidth}x{imageHeight}) to detect any license plates. For each detected plate, extract the license plate text, provide a confidence score (0-1.0), and the bounding box coordinates as percentages of the ORIGINAL image width/height. Return the results as a JSON array where each object has: 'plate' (string), 'conf' (float), and 'box' (object with 'x', 'y', 'w', 'h' properties as percentages of the original {imageWidth}x{imageHeight} image).";
        }

        /// <summary>
        /// Describes an array of objects, each requiring plate, conf and box; box requires x, y, w
        /// and h. conf and every box value are limited to 0..1. No extra properties are allowed at
        /// either object level.
        /// </summary>
        protected virtual object CreateJsonSchema()
        {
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
        /// Temperature 0 keeps the output repeatable and max_tokens caps the reply at 1024 tokens.
        /// The image goes as a data URL. Strict json_schema response_format asks the model to
        /// follow CreateJsonSchema exactly.
        /// </summary>
        protected virtual object CreateRequestBody(string prompt, string base64Image)
        {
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
                            new { type = "image_url", image_url = new { url = "data:image/jpeg;base64," + base64Image } }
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
        /// 30 seconds by default; Process applies it through a CancellationTokenSource, not
        /// HttpClient.Timeout.
        /// </summary>
        protected virtual TimeSpan GetTimeout()
        {
            return TimeSpan.FromMilliseconds(30000);
        }

        /// <summary>
        /// Clear also drops the Connection: close header set when the client was created, and this
        /// default does not restore it. A bearer token is added only when APIKey is non-empty.
        /// </summary>
        protected virtual void SetCustomHeaders(HttpClient client)
        {
            client.DefaultRequestHeaders.Clear();
            if (!string.IsNullOrEmpty(APIKey))
            {
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + APIKey);
            }
            client.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0");
        }

        /// <summary>
        /// Example: "```json\n[...]\n```" loses its first 7 characters, giving "\n[...]\n```". It
        /// ends with the fence, so 3 more characters go, and Trim leaves "[...]". The closing fence
        /// is removed only when it is the very last characters, and a fence without "json" is left
        /// untouched.
        /// </summary>
        protected virtual string ProcessResponseContent(string content)
        {
            // OpenAI responses may be wrapped with markdown fences
            if (content.StartsWith("```json"))
            {
                content = content.Substring(7);
                if (content.EndsWith("```"))
                {
                    content = content.Substring(0, content.Length - 3);
                }
                content = content.Trim();
            }
            
            return content;
        }

        public virtual async Task Process(ArraySegment<byte> jpeg, Mat frame)
        {
            try
            {
                var prompt = GetPrompt(frame.Width, frame.Height);
                var base64Image = jpeg.ToBase64StringPooled();
                var requestBody = CreateRequestBody(prompt, base64Image);
                var json = JsonConvert.SerializeObject(requestBody);
                
                // The countdown starts here and cancels PostAsync, which by default completes only
                // after buffering the whole response body.
                using (var cts = new CancellationTokenSource(GetTimeout()))
                using (var httpContent = new StringContent(json, Encoding.UTF8, "application/json"))
                {
                    Task<HttpResponseMessage> sendTask;
                    lock (HeaderLock)
                    {
                        SetCustomHeaders(Client);
                        sendTask = Client.PostAsync(EndPoint, httpContent, cts.Token);
                    }
                    // Awaited outside the lock, so only the header setup and the start of the send
                    // are serialized.
                    var response = await sendTask.ConfigureAwait(false);
                    response.EnsureSuccessStatusCode();

                    var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Logger.LogDebug(Name + " Response: " + content, _camera, nameof(Process));

                    // Only the first choice's message content is used; any other choices are
                    // ignored.
                    var apiResponse = JsonConvert.DeserializeObject<OpenAIApiResponse>(content);
                    if (apiResponse?.choices == null || !apiResponse.choices.Any())
                    {
                        throw new ApplicationException(Name + " returned no choices.");
                    }

                    var choice = apiResponse.choices.First();
                    // An empty content string counts as failure, the same as a missing message.
                    if (choice.message == null || string.IsNullOrEmpty(choice.message.content))
                    {
                        throw new ApplicationException(Name + " choice content is missing.");
                    }

                    // Process content using OpenAI-specific logic
                    var processedContent = ProcessResponseContent(choice.message.content);

                    // Deserialize the processed content
                    var data = JsonConvert.DeserializeObject<List<OpenAILprResult>>(processedContent);
                    await ProcessResults(data, frame, processedContent).ConfigureAwait(false);

                    // Reached only after results were handed on without an exception; this resets
                    // the AI retry time.
                    _lpr._nextAIRetry = DateTime.MinValue;
                }
            }
            catch (Exception e)
            {
                // HTTP status errors, timeouts, JSON errors and the ApplicationExceptions above
                // all end here, so Process does not throw to its caller.
                Logger.LogError(Name + " Error: " + e.Message, _camera, false, nameof(Process));
                _lpr.SetFailed("ANPR", e);
            }
        }

        /// <summary>
        /// x and y are the top-left corner and w and h the size, each as a fraction of frame width
        /// or height; they are not right or bottom edges.
        /// </summary>
        public class OpenAILprBox
        {
            [JsonProperty("x")]
            public double x { get; set; }
            
            [JsonProperty("y")]
            public double y { get; set; }
            
            [JsonProperty("w")]
            public double w { get; set; }
            
            [JsonProperty("h")]
            public double h { get; set; }
        }

        public class OpenAILprResult
        {
            [JsonProperty("plate")]
            public string plate { get; set; }
            
            [JsonProperty("conf")]
            public double conf { get; set; }
            
            [JsonProperty("box")]
            public OpenAILprBox box { get; set; }
        }

        public class OpenAIMessage
        {
            [JsonProperty("role")]
            public string role { get; set; }
            
            [JsonProperty("content")]
            public string content { get; set; }
        }

        public class OpenAIChoice
        {
            [JsonProperty("index")]
            public int index { get; set; }
            
            [JsonProperty("message")]
            public OpenAIMessage message { get; set; }
            
            [JsonProperty("finish_reason")]
            public string finish_reason { get; set; }
        }

        public class OpenAIUsage
        {
            [JsonProperty("prompt_tokens")]
            public int prompt_tokens { get; set; }
            
            [JsonProperty("completion_tokens")]
            public int completion_tokens { get; set; }
            
            [JsonProperty("total_tokens")]
            public int total_tokens { get; set; }
        }

        /// <summary>
        /// Of these fields, Process reads only choices; the rest are deserialized but unused in
        /// this class.
        /// </summary>
        public class OpenAIApiResponse
        {
            [JsonProperty("id")]
            public string id { get; set; }
            
            [JsonProperty("object")]
            public string @object { get; set; }
            
            [JsonProperty("created")]
            public long created { get; set; }
            
            [JsonProperty("model")]
            public string model { get; set; }
            
            [JsonProperty("choices")]
            public List<OpenAIChoice> choices { get; set; }
            
            [JsonProperty("usage")]
            public OpenAIUsage usage { get; set; }
        }


        /// <summary>
        /// Filters the model's plates, converts each kept box to a pixel overlay area with an alert
        /// tag, and calls FinishProcessing once with the survivors.
        /// </summary>
        protected virtual async Task ProcessResults(List<OpenAILprResult> results, Mat frame, string json)
        {
            // Null results mark the LPR failed and skip FinishProcessing entirely.
            if (results is null)
            {
                Logger.LogError(Name + " results were null", _camera, false, nameof(ProcessResults));
                _lpr.Failed = true;
                return;
            }
            // Any non-null list, even an empty one, clears the failed state.
            _lpr.Failed = false;

            // An empty list is logged and returns without calling FinishProcessing.
            if (!results.Any())
            {
                Logger.LogMessage(Name + " returned no LPR results.", _camera, nameof(ProcessResults));
                return;
            }

            var alertsToAdd = new List<AlertTag>();
            var overlayResult = new AIBase.OverlayResult();

            foreach (var result in results)
            {
                var plate = _lpr.FormatPlates(result.plate);

                // conf runs from 0 to 1 and the threshold is a percentage. Example: with a
                // threshold of 85, conf 0.82 gives 82 and the plate is skipped.
                if (result.conf * 100 < _obj.confidence)
                {
                    Logger.LogDebug($"Ignored {plate} - below confidence limit ({Name})", _camera, nameof(ProcessResults));
                    continue;
                }

                // CRITICAL: Normalize coordinates to actual frame dimensions
                // Gemini and OpenAI receive scaled images but return normalized percentages (0-1.0)
                // We need to convert to pixel coordinates in the actual frame space
                
                int frameWidth = Processing.RealSize(frame).Width;
                int frameHeight = Processing.RealSize(frame).Height;
                
                // Convert normalized percentages to pixel coordinates
                int xMin = (int)Math.Round(result.box.x * frameWidth);
                int yMin = (int)Math.Round(result.box.y * frameHeight);
                int xMax = (int)Math.Round((result.box.x + result.box.w) * frameWidth);
                int yMax = (int)Math.Round((result.box.y + result.box.h) * frameHeight);
                
                var area = new AIBase.OverlayResult.Area(Processing.RealSize(frame), xMin, xMax, yMin, yMax, _camera)
                {
                    label = plate
                };
                // Convert.ToInt32 rounds to the nearest integer, and ties go to the even value.
                area.confidence = Convert.ToInt32(result.conf * 100);
                var alertTag = new AlertTag(plate);

                // Zones are checked only when the camera detector is enabled. CheckAlertZones may
                // update alertTag by reference, and a plate outside the zones is dropped from both
                // the alerts and the overlay.
                if (_camera.CameraObject.detector.enabled && !Helper.CheckAlertZones(area.rect, _camera.CameraObject, Processing.RealSize(frame), ref alertTag, _camera.CameraObject.lpr.checkCorners))
                {
                    Logger.LogDebug($"Ignored {plate} - not in alert zone ({Name})", _camera, nameof(ProcessResults));
                    continue;
                }

                alertsToAdd.Add(alertTag);
                overlayResult.Areas.Add(area);
            }

            // Called even when every plate was filtered out, then with empty lists. The raw model
            // JSON is passed along with them.
            await _lpr.FinishProcessing(frame, overlayResult, json, alertsToAdd).ConfigureAwait(false);
        }

        // Abstract properties for individual recognizers to implement
        public abstract string EndPoint { get; }
        /// <summary>
        /// The default SetCustomHeaders sends APIKey as a bearer token. EndPoint is read inside
        /// HeaderLock on every request.
        /// </summary>
        public abstract string APIKey { get; }
        public abstract string Name { get; }
        public abstract string Model { get; }
        public abstract bool Available { get; }
    }
}
