/*
 * Three BaseLLM subclasses adapt a vision request to three model servers. Each one reads its URL,
 * key, model and sampling settings from its own section of Statics.Conf. Each turns a list of JPEG
 * byte segments plus a prompt into an anonymous payload object, and turns the server's JSON reply
 * back into an AIResult. Ollama sends the images as a separate list of bare base64 strings beside
 * the text. LM Studio and vLLM send a chat-completions style content array of image_url data URIs
 * followed by one text part.
 */
using AlmeLio.Objects;
using AlmeLio.Utilities;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using Emgu.CV;
#nullable enable

namespace AlmeLio.AI.LLMs
{
    internal class Ollama : BaseLLM
    {
        public override string Name => "Ollama";
        protected override string ApiUrl => Statics.Conf.Ollama.URL;
        protected override string ApiKey => Statics.Conf.Ollama.APIKey;
        protected override string ModelName => Statics.Conf.Ollama.Model;

        /// <summary>
        /// Each JPEG segment becomes one base64 string, in input order, so an empty list yields an
        /// empty images array. The prompt passes through ProcessPrompt, and the camera argument is
        /// not used here.
        /// </summary>
        protected override object CreateRequestPayload(Camera? camera, IReadOnlyList<ArraySegment<byte>> jpegs, string prompt)
        {
            var images = new List<string>();
            foreach (var jpeg in jpegs)
            {
                images.Add(jpeg.ToBase64StringPooled());
            }

            // Sampling settings sit under options, and the token cap is sent as num_predict,
            // because Ollama reads them there rather than at the top level. stream = false asks
            // for one complete reply object, which is the shape ParseResponse reads.
            return new
            {
                model = ModelName,
                messages = new object[]
                {
                    new { role = "user", content = ProcessPrompt(prompt), images = images }
                },
                options = new
                {
                    temperature = Statics.Conf.Ollama.Temperature,
                    num_predict = Statics.Conf.Ollama.MaxTokens,
                    top_k = Statics.Conf.Ollama.TopK,
                    top_p = Statics.Conf.Ollama.TopP,

                },
                stream = false
            };
        }

        /// <summary>
        /// Checks three shapes in order. A message.content string becomes the trimmed Result, a
        /// top-level error property becomes Error, and anything else sets a generic Error and logs
        /// the whole body. Every branch keeps the raw JSON and the frame on the result.
        /// </summary>
        protected override AIResult ParseResponse(string jsonString, Mat? frame)
        {
            AIResult result = new AIResult { Frame = frame, JSON = jsonString };

            // JsonDocument.Parse throws on text that is not JSON, so a malformed body never
            // reaches the branches below. The document is disposed at method end, and GetString
            // returns new strings, so the values stored in result stay valid.
            using var jsonDocument = JsonDocument.Parse(jsonString);
            var root = jsonDocument.RootElement;

            if (root.TryGetProperty("message", out var message) && message.TryGetProperty("content", out var content))
            {
                // A JSON null content becomes an empty Result rather than null.
                string cleanedContent = (content.GetString() ?? "").Trim();
                result.Result = cleanedContent;
                result.Error = null;
            }
            else if (root.TryGetProperty("error", out var error))
            {
                result.Error = error.GetString();
                Logger.LogError("Ollama API Error: " + result.Error);
            }
            else
            {
                result.Error = "Unexpected Ollama API response format.";
                Logger.LogError("Ollama API: Unexpected response: " + jsonString);
            }

            return result;
        }
    }

    internal class LMStudio : BaseLLM
    {
        public override string Name => "LM Studio";
        protected override string ApiUrl => Statics.Conf.LMStudio.URL;
        protected override string ApiKey => Statics.Conf.LMStudio.APIKey;
        protected override string ModelName => Statics.Conf.LMStudio.Model;

        /// <summary>
        /// Builds one user message whose content lists every image before a single text part, so
        /// the text always comes last. The data URI prefix and the base64 body are produced in one
        /// pooled call.
        /// </summary>
        protected override object CreateRequestPayload(Camera? camera, IReadOnlyList<ArraySegment<byte>> jpegs, string prompt)
        {
            var contentParts = new List<object>();
            foreach (var jpeg in jpegs)
            {
                contentParts.Add(new
                {
                    type = "image_url",
                    image_url = new { url = Extensions.ToBase64StringPooled("data:image/jpeg;base64,", jpeg) }
                });
            }

            contentParts.Add(new { type = "text", text = ProcessPrompt(prompt) });

            return new
            {
                model = ModelName,
                messages = new object[]
                {
                    new { role = "user", content = contentParts }
                },
                max_tokens = Statics.Conf.LMStudio.MaxTokens,
                temperature = Statics.Conf.LMStudio.Temperature,
                top_p = Statics.Conf.LMStudio.TopP,
                top_k = Statics.Conf.LMStudio.TopK,
                stream = false
            };
        }

        /// <summary>
        /// The reply text is taken only from the first element of a non-empty choices array. An
        /// empty or non-array choices value, or a first choice without message.content, sets the
        /// same generic Error.
        /// </summary>
        protected override AIResult ParseResponse(string jsonString, Mat? frame)
        {
            AIResult result = new AIResult { Frame = frame, JSON = jsonString };

            using var jsonDocument = JsonDocument.Parse(jsonString);
            var root = jsonDocument.RootElement;

            if (root.TryGetProperty("choices", out var choices))
            {
                if (choices.ValueKind == JsonValueKind.Array && choices.GetArrayLength() > 0)
                {
                    var firstChoice = choices[0];
                    if (firstChoice.TryGetProperty("message", out var message) && message.TryGetProperty("content", out var content))
                    {
                        string cleanedContent = (content.GetString() ?? "").Trim();

                        result.Result = cleanedContent;
                        result.Error = null;
                    }
                    else
                    {
                        result.Error = "Unexpected LM Studio API response format.";
                    }
                }
                else
                {
                    result.Error = "Unexpected LM Studio API response format.";
                }
            }
            else if (root.TryGetProperty("error", out var error))
            {
                result.Error = error.TryGetProperty("message", out var msg) ? msg.GetString() : "Unknown LM Studio API error.";
                Logger.LogError(result.Error);
            }
            return result;
        }
    }

    internal class vLLM : BaseLLM
    {
        public override string Name => "vLLM";
        protected override string ApiUrl => Statics.Conf.VLLM.URL;
        protected override string ApiKey => Statics.Conf.VLLM.APIKey;
        protected override string ModelName => Statics.Conf.VLLM.Model;

        /// <summary>
        /// Builds the same payload shape as the LM Studio class, reading its values from the VLLM
        /// config section instead.
        /// </summary>
        protected override object CreateRequestPayload(Camera? camera, IReadOnlyList<ArraySegment<byte>> jpegs, string prompt)
        {
            var contentParts = new List<object>();
            foreach (var jpeg in jpegs)
            {
                contentParts.Add(new
                {
                    type = "image_url",
                    image_url = new { url = Extensions.ToBase64StringPooled("data:image/jpeg;base64,", jpeg) }
                });
            }

            contentParts.Add(new { type = "text", text = ProcessPrompt(prompt) });

            return new
            {
                model = ModelName,
                messages = new object[]
                {
                    new { role = "user", content = contentParts }
                },
                max_tokens = Statics.Conf.VLLM.MaxTokens,
                temperature = Statics.Conf.VLLM.Temperature,
                top_p = Statics.Conf.VLLM.TopP,
                top_k = Statics.Conf.VLLM.TopK,
                stream = false
            };
        }

        /// <summary>
        /// Reads choices[0].message.content directly, with no shape check as in the LM Studio
        /// parser. An unexpected layout therefore surfaces as an exception from the JSON accessors
        /// instead of an Error value. A body with neither property returns with Error unset.
        /// </summary>
        protected override AIResult ParseResponse(string jsonString, Mat? frame)
        {
            AIResult result = new AIResult { Frame = frame, JSON = jsonString };

            using var jsonDocument = JsonDocument.Parse(jsonString);
            var root = jsonDocument.RootElement;

            if (root.TryGetProperty("choices", out var choices))
            {
                var firstChoice = choices[0];
                var message = firstChoice.GetProperty("message");
                var content = message.GetProperty("content");
                string cleanedContent = content.GetString()!.Trim();

                result.Result = cleanedContent;
                result.Error = null;
            }
            else if (root.TryGetProperty("error", out var error))
            {
                // The error is read as an object with a message string, with no fallback text.
                var message = error.GetProperty("message");
                result.Error = message.GetString();
                Logger.LogError(result.Error);
            }
            return result;
        }
    }
}
