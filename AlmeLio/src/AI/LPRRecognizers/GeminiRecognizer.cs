/*
 * Reads licence plates by sending a camera frame to the Gemini generateContent API, reusing
 * BaseLPR's prompt, JSON schema, result filtering and failure reporting. It differs from the base
 * in the request shape: a contents/parts list with inline JPEG data and a responseSchema. The API
 * key travels in the endpoint query string instead of an Authorization header. The timeout is 15
 * seconds. The reply is unwrapped from the first part of the first candidate. Process repeats the
 * base flow but skips the choices envelope that the base expects.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Web;
using AlmeLio.AI.LPRRecognizers.OpenAI;
using AlmeLio.Utilities;
using Emgu.CV;
using Newtonsoft.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace AlmeLio.AI.LPRRecognizers
{
    class GeminiRecognizer : BaseLPR
    {
        // Gemini API specific response structure
        public class GeminiApiResponse
        {
            /// <summary>
            /// Only the fields that ProcessResponseContent reads are mapped; Json.NET ignores the
            /// other response members by default.
            /// </summary>
            [JsonProperty("candidates")]
            public List<GeminiCandidate> candidates { get; set; }
        }
        
        public class GeminiCandidate
        {
            [JsonProperty("content")]
            public GeminiContent content { get; set; }
            
            [JsonProperty("finishReason")]
            public string finishReason { get; set; }
            
            [JsonProperty("index")]
            public int index { get; set; }
        }
        
        public class GeminiContent
        {
            [JsonProperty("parts")]
            public List<GeminiContentPart> parts { get; set; }
            
            [JsonProperty("role")]
            public string role { get; set; }
        }
        
        public class GeminiContentPart
        {
            [JsonProperty("text")]
            public string text { get; set; }
        }
        
        public GeminiRecognizer(AlmeLio.Objects.Camera camera, LPR lpr) : base(camera, lpr)
        {
        }
        
        /// <summary>
        /// Rebuilt from configuration on every get, so a changed URL, version, model or key applies
        /// to the next request. The key is sent only here, in the query string.
        /// </summary>
        public override string EndPoint
        {
            get
            {
                // Gemini API endpoint with API key as query parameter
                return $"{Statics.Conf.Gemini.URL}/{Statics.Conf.Gemini.Version}/models/{Statics.Conf.Gemini.Model}:generateContent?key={Statics.Conf.Gemini.APIKey}";
            }
        }
        
        /// <summary>
        /// The SetCustomHeaders override below adds no Authorization header, so this value is not
        /// sent as a bearer token.
        /// </summary>
        public override string APIKey
        {
            get { return Statics.Conf.Gemini.APIKey; }
        }
        
        public override string Name
        {
            get { return "Gemini"; }
        }
        
        public override string Model
        {
            get { return Statics.Conf.Gemini.Model; }
        }
        
        /// <summary>
        /// Both the key and the model must be set; with an empty model, EndPoint would produce a
        /// path ending in models/:generateContent.
        /// </summary>
        public override bool Available
        {
            get { return !string.IsNullOrEmpty(Statics.Conf.Gemini.APIKey) && !string.IsNullOrEmpty(Statics.Conf.Gemini.Model); }
        }
        
        protected override TimeSpan GetTimeout()
        {
            return TimeSpan.FromMilliseconds(15000);
        }
        
        /// <summary>
        /// Clears every default header on the shared static client, which removes any bearer token
        /// left by another recognizer. It then restores the User-Agent and Connection: close.
        /// Callers must hold HeaderLock, as Process does.
        /// </summary>
        protected override void SetCustomHeaders(HttpClient client)
        {
            client.DefaultRequestHeaders.Clear();
            client.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0");
            client.DefaultRequestHeaders.ConnectionClose = true;
        }
        
        /// <summary>
        /// Prompt and image go in one parts list. responseMimeType with responseSchema asks Gemini
        /// for JSON that matches the BaseLPR array schema, so the text part is parsed directly
        /// without stripping markdown fences.
        /// </summary>
        protected override object CreateRequestBody(string prompt, string base64Image)
        {
            // Gemini request format - with JSON schema for better structured output
            return new
            {
                contents = new[]
                {
                    new
                    {
                        parts = new object[]
                        {
                            new { text = prompt },
                            new { inlineData = new { mimeType = "image/jpeg", data = base64Image } }
                        }
                    }
                },
                generationConfig = new
                {
                    responseMimeType = "application/json",
                    responseSchema = CreateJsonSchema()
                }
            };
        }
        
        /// <summary>
        /// Here content is the whole HTTP body, not a chat message as in the base. Each missing
        /// level throws ApplicationException, which Process catches and passes to SetFailed. Only
        /// the first candidate and its first part are used.
        /// </summary>
        protected override string ProcessResponseContent(string content)
        {
            // Parse Gemini API response format and extract content
            var geminiResponse = JsonConvert.DeserializeObject<GeminiApiResponse>(content);
            if (geminiResponse?.candidates == null || !geminiResponse.candidates.Any())
            {
                throw new ApplicationException("Gemini returned no candidates.");
            }

            var candidate = geminiResponse.candidates.First();
            if (candidate.content?.parts == null || !candidate.content.parts.Any())
            {
                throw new ApplicationException("Gemini candidate content is missing.");
            }

            // Extract the text from the first part
            var responseContent = candidate.content?.parts?.First()?.text;
            if (string.IsNullOrEmpty(responseContent))
            {
                throw new ApplicationException("Gemini did not return LPR results in expected format.");
            }
            
            return responseContent;
        }
        
        /// <summary>
        /// Overrides the whole base flow because the base Process expects an OpenAI choices
        /// envelope, which Gemini does not return.
        /// </summary>
        public override async Task Process(ArraySegment<byte> jpeg, Mat frame)
        {
            try
            {
                var prompt = GetPrompt(frame.Width, frame.Height);
                var base64Image = jpeg.ToBase64StringPooled();
                var requestBody = CreateRequestBody(prompt, base64Image);
                var json = JsonConvert.SerializeObject(requestBody);
                
                // The shared client may already have sent a request, so its Timeout is left as is
                // and the per-call timeout is applied through a cancellation token.
                using (var cts = new CancellationTokenSource(GetTimeout()))
                using (var httpContent = new StringContent(json, Encoding.UTF8, "application/json"))
                {
                    Task<HttpResponseMessage> sendTask;
                    // Rewriting the shared default headers and starting the send happen together
                    // under the lock, so another recognizer cannot change the headers between the
                    // two.
                    lock (HeaderLock)
                    {
                        SetCustomHeaders(Client);
                        sendTask = Client.PostAsync(EndPoint, httpContent, cts.Token);
                    }
                    // Awaited outside the lock, so concurrent recognizers serialize only the
                    // header setup and the start of the send, not the network wait.
                    var response = await sendTask.ConfigureAwait(false);
                    // A non-success status throws here. A timeout from the token surfaces as a
                    // cancellation exception. Both end in the catch below.
                    response.EnsureSuccessStatusCode();

                    var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    Logger.LogDebug(Name + " Response: " + content, _camera, nameof(Process));

                    // Process content using Gemini-specific logic
                    var processedContent = ProcessResponseContent(content);

                    // Deserialize the processed content
                    var data = JsonConvert.DeserializeObject<List<OpenAILprResult>>(processedContent);
                    // If the text part is the JSON literal null, data is null, and ProcessResults
                    // then marks the LPR failed instead of producing results.
                    await ProcessResults(data, frame, processedContent).ConfigureAwait(false);

                    // A successful round trip resets the AI retry time; on any exception,
                    // SetFailed is called instead.
                    _lpr._nextAIRetry = DateTime.MinValue;
                }
            }
            catch (Exception e)
            {
                // Only the message is logged here; the exception itself goes to SetFailed under
                // the "ANPR" tag.
                Logger.LogError(Name + " LPR Error: " + e.Message, _camera, false, nameof(Process));
                _lpr.SetFailed("ANPR", e);
            }
        }
    }
}
