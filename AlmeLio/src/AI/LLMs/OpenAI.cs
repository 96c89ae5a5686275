/*
 * Adapts the shared LLM base to the OpenAI responses API. Each frame becomes an input_image part
 * that uses the camera's own detail setting, and the prompt is appended as the last input_text
 * part. The reply is searched for its first text part.
 */
using AlmeLio.Objects;
using AlmeLio.Utilities;
using Emgu.CV;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace AlmeLio.AI.LLMs
{
    class OpenAI : BaseLLM
    {
        public override string Name => "OpenAI";

        /// <summary>
        /// A configured URL containing /v1/chat/completions has that segment rewritten to
        /// /v1/responses; a URL without that segment is used unchanged.
        /// </summary>
        protected override string ApiUrl => Statics.Conf.OpenAI.URL.Replace("/v1/chat/completions", "/v1/responses");

        protected override string ApiKey => Statics.Conf.OpenAI.APIKey;

        protected override string ModelName => Statics.Conf.OpenAI.Model;

        protected override object CreateRequestPayload(Camera camera, IReadOnlyList<ArraySegment<byte>> jpegs, string prompt)
        {
            // The detail mode comes from per-camera settings, so cameras can send images at
            // different detail levels.
            var openai = camera.CameraObject.openai;

            var content = new List<object>();
            foreach (var jpegSegment in jpegs)
            {
                content.Add(new
                {
                    type = "input_image",
                    image_url = Extensions.ToBase64StringPooled("data:image/jpeg;base64,", jpegSegment),
                    detail = openai.detailmode
                });
            }

            content.Add(new
            {
                type = "input_text",
                text = ProcessPrompt(prompt)
            });

            var payload = new
            {
                model = ModelName,
                max_output_tokens = Statics.Conf.OpenAI.MaxTokens,
                input = new object[]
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
            var result = new AIResult() { Frame = frame, JSON = jsonString};

            using var document = JsonDocument.Parse(jsonString);
            var root = document.RootElement;

            if (root.TryGetProperty("output", out var choices))
            {
                // Output items are walked in order, and the first content part with a text field
                // wins; items without content are skipped, and the method returns as soon as a
                // text is found.
                foreach (var item in choices.EnumerateArray())
                {
                    if (item.TryGetProperty("content", out var content))
                    {
                        foreach (var first in content.EnumerateArray())
                        {
                            if (first.TryGetProperty("text", out var text))
                            {
                                result.Result = (text.GetString() ?? "").Trim();
                                result.Error = null;
                                return result;
                            }
                        }
                    }
                    
                }
            }
            else if (root.TryGetProperty("error", out var error))
            {
                // An error object without a message falls back to a fixed text, which is logged as
                // well.
                result.Error = error.TryGetProperty("message", out var messageElement)? messageElement.GetString() : "Unknown OpenAI API error.";
                Logger.LogError(result.Error, null);
            }

            return result;
        }
    }
}
