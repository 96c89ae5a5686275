/*
 * Recognizes licence plates through an Ollama chat endpoint: the JPEG is sent base64-encoded in
 * the images of a single user message whose text is the prompt, and the JSON schema is passed as
 * format. Process sends it under a 120-second cancellation, reads the reply as OllamaApiResponse
 * and requires a non-empty message.content before handing that text to the inherited
 * ProcessResponseContent. The resulting JSON list of OpenAILprResult goes to ProcessResults, and
 * any failure is logged and reported through SetFailed under "Ollama - LPR".
 */
using AlmeLio.Objects;
using AlmeLio.Utilities;
using Emgu.CV;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace AlmeLio.AI.LPRRecognizers.OpenAI
{
    internal class OllamaRecognizer : BaseLPR
    {
        public OllamaRecognizer(Camera camera, LPRController lprController) : base(camera, lprController) { }

        // Ollama uses a different URL structure
        public override string EndPoint => Statics.Conf.Ollama.URL;

        public override string APIKey => Statics.Conf.Ollama.APIKey;
        public override string Model => Statics.Conf.Ollama.Model;
        public override string Name => "Ollama LPR Recognizer";
        /// <summary>
        /// No API key is required; an empty URL or model name alone makes the recognizer
        /// unavailable.
        /// </summary>
        public override bool Available =>
            !String.IsNullOrEmpty(Statics.Conf.Ollama.URL) &&
            !String.IsNullOrEmpty(Statics.Conf.Ollama.Model);

        // Ollama uses a different request format
        protected override object CreateRequestBody(string prompt, string base64Image)
        {
            // stream = false asks Ollama for one complete reply instead of chunks, which Process
            // needs because it parses the whole body at once; temperature 0.0 makes the model pick
            // its most likely output.
            return new
            {
                model = Model,
                messages = new[]
                {
                    new
                    {
                        role = "user",
                        content = prompt,
                        images = new[] { base64Image }
                    }
                },
                format = CreateJsonSchema(),
                stream = false,
                options = new { temperature = 0.0 }
            };
        }

        public override async Task Process(ArraySegment<byte> jpeg, Mat frame)
        {
            // The timer starts here, so encoding time counts against the 120 seconds; the token is
            // passed only to SendAsync.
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

                // AddCustomHeaders is not overridden here, so the inherited implementation decides
                // which headers are added.
                AddCustomHeaders(request);

                var response = await Client.SendAsync(request, cts.Token).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();

                var responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Logger.LogDebug(Name + " Response: " + responseContent, _camera, nameof(Process));

                // Ollama's chat reply carries the model's text in message.content rather than in a
                // candidates list.
                var ollamaResponse = Json.Deserialize<OllamaApiResponse>(responseContent);

                // A missing message or empty content throws, and the general catch logs and
                // reports it.
                if (ollamaResponse?.message == null || String.IsNullOrEmpty(ollamaResponse.message.content))
                {
                    throw new ApplicationException(Name + " returned no content.");
                }

                var resultContent = ProcessResponseContent(ollamaResponse.message.content);
                var deserializedResult = Json.Deserialize<List<OpenAILprResult>>(resultContent);

                await ProcessResults(deserializedResult, frame, resultContent).ConfigureAwait(false);

                // Reached only after parsing and ProcessResults complete; sets the controller's
                // _nextAIRetry to DateTime.MinValue.
                _lprController._nextAIRetry = DateTime.MinValue;
            }
            catch (OperationCanceledException ex) when (cts.IsCancellationRequested)
            {
                // Only cancellations from this method's token arrive here because of the when
                // filter; other errors use the catch below.
                Logger.LogError($"{Name} Error: Request timed out after {GetTimeout().TotalSeconds} seconds.", _camera, false, nameof(Process));
                _lprController.SetFailed("Ollama - LPR", ex);
            }
            catch (Exception ex)
            {
                Logger.LogError(Name + " Error: " + ex.Message, _camera, false, nameof(Process));
                _lprController.SetFailed("Ollama - LPR", ex);
            }
        }

        protected override TimeSpan GetTimeout()
        {
            // 120000 ms, eight times Gemini's 15 seconds; the timed-out log prints it as 120
            // seconds.
            return TimeSpan.FromMilliseconds(120000); // Ollama usually needs more time
        }

        // Ollama-specific response classes
        public class OllamaMessage
        {
            [JsonPropertyName("role")]
            public string? role { get; set; }

            [JsonPropertyName("content")]
            public string? content { get; set; }
        }

        /// <summary>
        /// Process reads only message from this reply; a missing field leaves its property null or
        /// false.
        /// </summary>
        public class OllamaApiResponse
        {
            [JsonPropertyName("model")]
            public string? model { get; set; }

            [JsonPropertyName("created_at")]
            public string? created_at { get; set; }

            [JsonPropertyName("message")]
            public OllamaMessage? message { get; set; }

            [JsonPropertyName("done")]
            public bool done { get; set; }
        }
    }
}
