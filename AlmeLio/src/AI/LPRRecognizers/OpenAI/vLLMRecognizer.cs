/*
 * Recognizes licence plates through a vLLM chat-completions endpoint, supplying only its
 * configuration, request body and timeout. Process is not overridden, so the inherited
 * implementation performs sending, parsing and error reporting.
 */
using AlmeLio.Objects;
using AlmeLio.Utilities;
using Emgu.CV;
using System;
using System.Net.Http;
using System.Text.Json;

namespace AlmeLio.AI.LPRRecognizers.OpenAI
{
    internal class vLLMRecognizer : BaseLPR
    {
        public vLLMRecognizer(Camera camera, LPRController lprController) : base(camera, lprController) { }

        /// <summary>
        /// URL and model name must be non-empty; the API key may be left empty.
        /// </summary>
        public override bool Available =>
            !String.IsNullOrEmpty(Statics.Conf.VLLM.URL) &&
            !String.IsNullOrEmpty(Statics.Conf.VLLM.Model);

        public override string EndPoint => Statics.Conf.VLLM.URL;
        public override string APIKey => Statics.Conf.VLLM.APIKey;
        public override string Model => Statics.Conf.VLLM.Model;
        public override string Name => "vLLM LPR Recognizer";
        protected override object CreateRequestBody(string prompt, string base64Image)
        {
            // The schema is placed under structured_outputs, where json holds it and backend
            // selects outlines to constrain the generated output to that schema.
            var schema = CreateJsonSchema();

            // The image goes as a data URI in an image_url part next to the text part; max_tokens
            // 1024 caps the reply length and temperature 0.0 favours the most likely tokens.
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
                structured_outputs = new
                {
                    json = schema,
                    backend = "outlines"
                }
            };
        }

        protected override TimeSpan GetTimeout()
        {
            // 60000 ms, between Gemini's 15 seconds and Ollama's 120 seconds.
            return TimeSpan.FromMilliseconds(60000);
        }
    }
}
