/*
 * Recognizes licence plates by sending a camera frame's JPEG and a size-aware prompt to Gemini's
 * generateContent endpoint and turning the reply into plate results. Process builds the body with
 * CreateRequestBody, adds headers with AddCustomHeaders and posts under a 15-second cancellation.
 * ProcessResponseContent then unwraps the text of the first part of the first candidate before the
 * inherited handling runs. The resulting JSON is read as a list of OpenAILprResult and passed to
 * ProcessResults, and a failure at any step is logged and reported to the controller through
 * SetFailed.
 */
using AlmeLio.Objects;
using AlmeLio.Utilities;
using Emgu.CV;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace AlmeLio.AI.LPRRecognizers.OpenAI
{
    internal class GeminiRecognizer : BaseLPR
    {
        public GeminiRecognizer(Camera camera, LPRController lprController) : base(camera, lprController) { }

        // Gemini uses a different URL structure
        public override string EndPoint =>
            $"{Statics.Conf.Gemini.URL}/{Statics.Conf.Gemini.Version}/models/{Statics.Conf.Gemini.Model}:generateContent";

        public override string APIKey => Statics.Conf.Gemini.APIKey;
        public override string Name => "Gemini";
        public override string Model => Statics.Conf.Gemini.Model;

        /// <summary>
        /// Both the key and the model name must be non-empty; if either is null or empty the
        /// recognizer reports itself unavailable.
        /// </summary>
        public override bool Available =>
            !String.IsNullOrEmpty(Statics.Conf.Gemini.APIKey) &&
            !String.IsNullOrEmpty(Statics.Conf.Gemini.Model);

        protected override TimeSpan GetTimeout()
        {
            // 15000 ms; Process uses it both for the cancellation token and for the timed-out log
            // message, which prints it as 15 seconds.
            return TimeSpan.FromMilliseconds(15000);
        }

        protected override void AddCustomHeaders(HttpRequestMessage request)
        {
            // The configured key travels in the x-goog-api-key header rather than in the URL;
            // Process calls this after the body is attached and just before sending.
            request.Headers.Add("x-goog-api-key", Statics.Conf.Gemini.APIKey);
            request.Headers.Add("User-Agent", "Mozilla/5.0");
        }

        // Gemini uses a fundamentally different request format
        protected override object CreateRequestBody(string prompt, string base64Image)
        {
            // The body serializes to contents[0].parts, holding the prompt text followed by the
            // JPEG as inline base64 data, and generationConfig asks for a JSON reply constrained
            // by the schema from CreateJsonSchema.
            return new
            {
                contents = new[]
                {
                    new
                    {
                        // object[] is needed because the two parts are different anonymous types;
                        // JsonSerializer writes each element by its runtime type.
                        parts = new object[]
                        {
                            new { text = prompt },
                            new { inline_data = new { mime_type = "image/jpeg", data = base64Image } }
                        }
                    }
                },
                generationConfig = new
                {
                    responseMimeType = "application/json",
                    responseJsonSchema = CreateJsonSchema()
                }
            };
        }

        // Gemini has a different response structure
        protected override string ProcessResponseContent(string content)
        {
            var apiResponse = Json.Deserialize<GeminiApiResponse>(content);

            // A null body, a null list and an empty list all fail here, and the thrown exception
            // lands in the general catch of Process.
            if (apiResponse?.candidates == null || !apiResponse.candidates.Any())
            {
                throw new ApplicationException("Gemini returned no candidates.");
            }

            // Only the first candidate is used; any further candidates are ignored.
            var firstCandidate = apiResponse.candidates.First();

            if (firstCandidate.content?.parts == null || !firstCandidate.content.parts.Any())
            {
                throw new ApplicationException("Gemini candidate content is missing.");
            }

            // The ?. covers a null first part; its text should be the schema-shaped JSON string,
            // not the outer response envelope.
            var resultContent = firstCandidate.content.parts.First()?.text;

            if (string.IsNullOrEmpty(resultContent))
            {
                throw new ApplicationException("Gemini did not return LPR results in expected format.");
            }

            // The unwrapped text goes through the inherited processing, and Process deserializes
            // what it returns as a list of OpenAILprResult.
            return base.ProcessResponseContent(resultContent);
        }

        public override async Task Process(ArraySegment<byte> jpeg, Mat frame)
        {
            // The timer starts here, so prompt building and base64 encoding also count against the
            // 15 seconds; the token is passed only to SendAsync.
            using var cts = new System.Threading.CancellationTokenSource(GetTimeout());

            try
            {
                var prompt = GetPrompt(frame.Width, frame.Height);
                var base64Image = jpeg.ToBase64StringPooled();
                var requestBody = CreateRequestBody(prompt, base64Image);
                var jsonContent = JsonSerializer.Serialize(requestBody);

                using var request = new HttpRequestMessage(HttpMethod.Post, EndPoint)
                {
                    Content = new StringContent(jsonContent, Encoding.UTF8, "application/json")
                };

                AddCustomHeaders(request);

                var response = await Client.SendAsync(request, cts.Token).ConfigureAwait(false);
                // A non-success status throws HttpRequestException, so parsing is skipped and the
                // general catch reports the error.
                response.EnsureSuccessStatusCode();

                var responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Logger.LogDebug(Name + " Response: " + responseContent, _camera, nameof(Process));

                var resultContent = ProcessResponseContent(responseContent);
                var deserializedResult = Json.Deserialize<List<OpenAILprResult>>(resultContent);

                await ProcessResults(deserializedResult, frame, resultContent).ConfigureAwait(false);

                // Reached only after parsing and ProcessResults complete; sets the controller's
                // _nextAIRetry to DateTime.MinValue.
                _lprController._nextAIRetry = DateTime.MinValue;
            }
            catch (OperationCanceledException ex) when (cts.IsCancellationRequested)
            {
                // The when filter routes here only cancellations caused by this method's token;
                // other cancellations fall through to the general catch.
                Logger.LogError($"{Name} Error: Request timed out after {GetTimeout().TotalSeconds} seconds.", _camera, false, nameof(Process));
                _lprController.SetFailed("ANPR", ex);
            }
            catch (Exception ex)
            {
                Logger.LogError(Name + " LPR Error: " + ex.Message, _camera, false, nameof(Process));
                // Both catches report under the same "ANPR" key, so timeouts and other errors
                // differ only in the exception passed.
                _lprController.SetFailed("ANPR", ex);
            }
        }

        // Gemini-specific response classes
        public class GeminiContentPart
        {
            [JsonPropertyName("text")]
            public string? text { get; set; }
        }

        public class GeminiContent
        {
            [JsonPropertyName("parts")]
            public List<GeminiContentPart>? parts { get; set; }

            [JsonPropertyName("role")]
            public string? role { get; set; }
        }

        public class GeminiCandidate
        {
            [JsonPropertyName("content")]
            public GeminiContent? content { get; set; }

            [JsonPropertyName("finishReason")]
            public string? finishReason { get; set; }

            [JsonPropertyName("index")]
            public int index { get; set; }
        }

        /// <summary>
        /// Root of the reply; when the candidates field is absent it stays null, which the null
        /// check in ProcessResponseContent handles.
        /// </summary>
        public class GeminiApiResponse
        {
            [JsonPropertyName("candidates")]
            public List<GeminiCandidate>? candidates { get; set; }
        }
    }
}
