using AlmeLio.Objects;
using AlmeLio.Utilities;
using Emgu.CV;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace AlmeLio.AI.LLMs
{
    /// <summary>
    /// Gemini connector: the images go as inline data parts before the prompt text in one user
    /// content of a generateContent request, with the key in the x-goog-api-key header.
    /// </summary>
    internal class Gemini : BaseLLM
    {
        public override string Name => "Gemini";

        /// <summary>
        /// The configured URL is the bare host; the version and model complete the endpoint.
        /// </summary>
        protected override string ApiUrl =>
            $"{Statics.Conf.Gemini.URL}/{Statics.Conf.Gemini.Version}/models/{Statics.Conf.Gemini.Model}:generateContent";

        protected override string ApiKey => Statics.Conf.Gemini.APIKey;
        protected override string ModelName => Statics.Conf.Gemini.Model;

        /// <summary>
        /// Drops the shared connection, so the next request builds one with the current key.
        /// </summary>
        public static void Reset()
        {
            using var scope = _clientLock.EnterScope();
            _lastApiKeys.Remove(nameof(Gemini));
        }

        protected override HttpClient CreateHttpClient()
        {
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            client.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0");
            // Gemini takes the key in its own header rather than as a bearer token.
            if (!string.IsNullOrEmpty(ApiKey))
            {
                client.DefaultRequestHeaders.Add("x-goog-api-key", ApiKey);
            }
            return client;
        }

        /// <summary>
        /// Asks about what happens over the camera's configured number of seconds: the given frame
        /// and then the camera's latest frame once a second, sent together as the frames of one
        /// clip.
        /// </summary>
        public async Task<AIResult> AskVideo(Camera camera, Mat frame, string prompt)
        {
            var openai = camera.CameraObject.openai;
            var jpegs = new List<ArraySegment<byte>> { new ArraySegment<byte>(Imaging.Encoder.EncodeStatic(frame)) };
            using (var next = new Mat())
            {
                for (int i = 1; i < Math.Clamp(openai.seconds, 1, 30); i++)
                {
                    await Task.Delay(1000).ConfigureAwait(false);
                    camera.GetLastFrame(next, (Enums.ResizeMode)openai.resizemode);
                    if (!next.IsEmpty)
                    {
                        jpegs.Add(new ArraySegment<byte>(Imaging.Encoder.EncodeStatic(next)));
                    }
                }
            }
            return await Ask(camera, jpegs, frame, prompt).ConfigureAwait(false);
        }

        protected override object CreateRequestPayload(Camera camera, IReadOnlyList<ArraySegment<byte>> jpegs, string prompt)
        {
            var parts = new List<object>();
            foreach (var jpegSegment in jpegs)
            {
                parts.Add(new
                {
                    inline_data = new
                    {
                        mime_type = "image/jpeg",
                        data = jpegSegment.ToBase64StringPooled()
                    }
                });
            }

            parts.Add(new { text = ProcessPrompt(prompt) });

            return new
            {
                contents = new object[]
                {
                    new
                    {
                        role = "user",
                        parts = parts
                    }
                },
                generationConfig = new
                {
                    maxOutputTokens = Statics.Conf.Gemini.MaxTokens
                }
            };
        }

        /// <summary>
        /// The text parts of the first candidate, joined; an error object gives its message.
        /// </summary>
        protected override AIResult ParseResponse(string jsonString, Mat frame)
        {
            var result = new AIResult() { Frame = frame, JSON = jsonString };

            using var document = JsonDocument.Parse(jsonString);
            var root = document.RootElement;

            if (root.TryGetProperty("candidates", out var candidates) && candidates.ValueKind == JsonValueKind.Array && candidates.GetArrayLength() > 0)
            {
                var text = new StringBuilder();
                if (candidates[0].TryGetProperty("content", out var content) && content.TryGetProperty("parts", out var parts) && parts.ValueKind == JsonValueKind.Array)
                {
                    foreach (var part in parts.EnumerateArray())
                    {
                        if (part.TryGetProperty("text", out var t))
                        {
                            text.Append(t.GetString());
                        }
                    }
                }
                if (text.Length > 0)
                {
                    result.Result = text.ToString().Trim();
                    result.Error = null;
                }
                else
                {
                    result.Error = "Unexpected Gemini API response format.";
                }
            }
            else if (root.TryGetProperty("error", out var error))
            {
                result.Error = error.TryGetProperty("message", out var messageElement) ? messageElement.GetString() : "Unknown Gemini API error.";
                Logger.LogError(result.Error, null);
            }
            else
            {
                result.Error = "Unexpected Gemini API response format.";
            }

            return result;
        }
    }
}
