/*
 * Talks to the Claude messages API on behalf of the shared LLM base class. It takes the endpoint,
 * key and model from configuration and builds an HTTP client that carries the version and key
 * headers. Each call packs one or more JPEG frames plus the prompt into a single user message,
 * then turns the JSON reply into an AIResult. The client cache key includes the version, so a
 * version change never shares a key with clients built with the old header.
 */
using AlmeLio.Objects;
using AlmeLio.Utilities;
using Emgu.CV;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;

namespace AlmeLio.AI.LLMs
{

    internal class Claude : BaseLLM
    {
        public override string Name => "Claude";

        protected override string ApiUrl => Statics.Conf.Claude.URL;
        protected override string ApiKey => Statics.Conf.Claude.APIKey;
        protected override string ModelName => Statics.Conf.Claude.Model;

        // Override HTTP client creation with Claude-specific headers
        protected override HttpClient CreateHttpClient()
        {
            // ConnectionClose sends a Connection: close header, so each request opens a fresh
            // connection; the timeout caps every call at 60 seconds.
            var client = new HttpClient { DefaultRequestHeaders = { ConnectionClose = true } };
            client.DefaultRequestHeaders.Add("anthropic-version", Statics.Conf.Claude.Version);
            client.DefaultRequestHeaders.Add("x-api-key", ApiKey);
            client.DefaultRequestHeaders.Add("Authorization", $"Bearer {ApiKey}");
            client.Timeout = TimeSpan.FromSeconds(60);

            return client;
        }

        // Override cache key to include version
        protected override string GetClientCacheKey()
        {
            // Both parts also go into the headers set in CreateHttpClient, so changing either the
            // API key or the version gives a different key.
            return $"{ApiKey}_{Statics.Conf.Claude.Version}";
        }


        protected override object CreateRequestPayload(Camera camera, IReadOnlyList<ArraySegment<byte>> jpegs, string prompt)
        {
            // Images go first, one block per frame in list order, and the processed prompt is
            // appended last as a single text block; the anonymous members double as the request's
            // field names.
            var content = new List<object>();
            foreach (var jpegSegment in jpegs)
            {
                content.Add(new
                {
                    type = "image",
                    source = new
                    {
                        type = "base64",
                        media_type = "image/jpeg",
                        data = jpegSegment.ToBase64StringPooled()
                    }
                });
            }

            content.Add(new
            {
                type = "text",
                text = ProcessPrompt(prompt)
            });

            var payload = new
            {
                model = ModelName,
                max_tokens = Statics.Conf.Claude.MaxTokens,
                messages = new object[]
                {
                    new
                    {
                        role = "user",
                        content = content
                    }
                }
            };

            return payload;
        }

        protected override AIResult ParseResponse(string jsonString, Mat frame)
        {
            var result = new AIResult() { Frame = frame,  JSON = jsonString};

            // Only the first content block is read: a reply with content [{"text": " yes\n"}]
            // gives Result "yes", and a null text gives an empty string.
            using var document = JsonDocument.Parse(jsonString);
            var root = document.RootElement;

            if (root.TryGetProperty("content", out var content))
            {
                if (content.ValueKind == JsonValueKind.Array && content.GetArrayLength() > 0)
                {
                    var firstContent = content[0];
                    
                    if (firstContent.TryGetProperty("text", out var text))
                    {
                        result.Result = (text.GetString() ?? "").Trim();
                        result.Error = null;
                    }
                    else
                    {
                        result.Error = "Unexpected Claude API response format.";
                    }
                }
                else
                {
                    result.Error = "Unexpected Claude API response format.";
                }
            }
            else if (root.TryGetProperty("error", out var error))
            {
                // An error object without a message falls back to a fixed text, and either text is
                // also logged.
                result.Error = error.TryGetProperty("message", out var messageElement)? messageElement.GetString() : "Unknown Claude API error.";
                Logger.LogError(result.Error, null);
            }

            return result;
        }
    }
}
