/*
 * Runs the shared BaseLPR flow against a server configured under Statics.Conf.LMStudio, reading
 * URL, key and model from configuration on every access, so changed settings apply to the next
 * request. It differs from the base only in sending the json_schema block without the strict flag
 * and allowing 90 seconds per request.
 */
using AlmeLio.Objects;
using Emgu.CV;

namespace AlmeLio.AI.LPRRecognizers.OpenAI
{
    /// <summary>
    /// LMStudio-based LPR recognizer. Uses local LM Studio server for license plate detection.
    /// </summary>
    internal class LMStudioRecognizer : BaseLPR
    {
        public LMStudioRecognizer(Camera camera, LPRController lprController)
            : base(camera, lprController)
        {
        }

        public override string EndPoint 
        { 
            get { return Statics.Conf.LMStudio.URL; } 
        }

        public override string APIKey 
        { 
            get { return Statics.Conf.LMStudio.APIKey; } 
        }

        public override string Model 
        { 
            get { return Statics.Conf.LMStudio.Model; } 
        }

        public override string Name 
        { 
            get { return "LM Studio LPR Recognizer"; } 
        }

        public override bool Available 
        { 
            // An API key is not required here; a URL and a model are enough, and AddCustomHeaders
            // omits the bearer header when the key is empty.
            get { return !string.IsNullOrEmpty(Statics.Conf.LMStudio.URL) && !string.IsNullOrEmpty(Statics.Conf.LMStudio.Model); } 
        }

        /// <summary>
        /// Same body as the base except that the json_schema block has no strict flag;
        /// CreateJsonSchema still supplies the schema.
        /// </summary>
        protected override object CreateRequestBody(string prompt, string base64Image)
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
                        schema = CreateJsonSchema()
                    }
                }
            };
        }

        protected override TimeSpan GetTimeout()
        {
            // Ninety seconds instead of the base thirty, used for both the cancellation token and
            // the timeout log text.
            return TimeSpan.FromMilliseconds(90000);
        }
    }
}
