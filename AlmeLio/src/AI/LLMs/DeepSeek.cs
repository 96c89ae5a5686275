/*
 * Sends one JPEG and a prompt to the configured DeepSeek chat endpoint and turns the JSON reply
 * into an AIResult. Describe takes the last image and the camera's describe prompt, then calls
 * Ask. Ask builds an OpenAI-style user message with the image as a base64 data URL, posts it
 * through a shared HttpClient, and reads either choices[0].message.content or error.message. The
 * client is cached in static fields and rebuilt whenever the configured API key changes.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using AlmeLio.Utilities;
using Emgu.CV;
using Newtonsoft.Json;

namespace AlmeLio.AI.LLMs
{
    internal class DeepSeek : ILLM
    {
        public string Name => "DeepSeek";

        // Nothing here is held back: a rate-limited reply comes back from Ask as result.Error.
        public bool RateLimited => false;

        /// <summary>
        /// jpegs must hold at least one image, because an empty list throws on the index before
        /// Ask's try block is reached.
        /// </summary>
        public async Task<AIResult> Describe(Objects.Camera _camera, IReadOnlyList<ArraySegment<byte>> jpegs)
        {
            // Describe passes no frame, so result.Frame stays null for descriptions. One image is
            // sent: the last, the one the alert actions show.
            return await Ask(_camera, jpegs[jpegs.Count - 1],null, _camera.CameraObject.openai.describeprompt);
        }

        /// <summary>
        /// Request and parse failures do not escape, because any exception is caught and its
        /// message is stored in result.Error. A reply with neither "choices" nor "error" sets no
        /// field.
        /// </summary>
        public async Task<AIResult> Ask(Objects.Camera _camera, ArraySegment<byte> jpegData, Mat? frame, string prompt)
        {
            AIResult result = new();
            try
            {

                var cfg = _camera.CameraObject.openai;
                var selectedModels = Statics.Conf.DeepSeek.Model.ToLowerInvariant();
                // The image part comes before the text part. [TIME] becomes the local 24-hour
                // time, so a 2:05 pm call sends "14:05".
                var content = new object[]
                {
                    new { type = "image_url", image_url = new { url = "data:image/jpeg;base64," + Convert.ToBase64String(jpegData),detail = cfg.detailmode } },
                    new { type = "text", text = prompt.Replace("[TIME]",DateTime.Now.ToString("HH:mm")) }
                };
                var payload = new
                {
                    model = Statics.Conf.DeepSeek.Model,
                    max_tokens = Statics.Conf.DeepSeek.MaxTokens,
                    messages = new[] {
                    new {
                        role = "user",
                        content = content
                    }
                }
                };

                var jsonPayload = JsonConvert.SerializeObject(payload);
                var httpContent = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                // The status code is not checked, so an error reply's body is still read and
                // parsed, and its message is taken from the "error" branch.
                var res = await DeepSeekClient().PostAsync(Statics.Conf.DeepSeek.URL, httpContent).ConfigureAwait(false);
                string resultJson = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                Logger.LogDebug(resultJson, _camera);
                using var doc = System.Text.Json.JsonDocument.Parse(resultJson);
                var root = doc.RootElement;
                if (root.TryGetProperty("choices", out var choices))
                {
                    // An empty choices array throws here, and the catch turns that into
                    // result.Error.
                    var firstChoice = choices[0];
                    var message = firstChoice.GetProperty("message").GetProperty("content");
                    string content1 = message.GetString().Trim();
                    result.Result = content1;
                    // Frame is set only on success, so Describe's null frame passes through
                    // unchanged.
                    result.Frame = frame;
                    result.JSON = resultJson;
                    result.Error = null;
                }
                else if (root.TryGetProperty("error", out var error))
                {
                     result.Error = error.GetProperty("message").GetString();
                    Logger.LogError(result.Error);
                }

            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                result.Error = ex.Message;
            }


            return result;
        }


        private static HttpClient? _DeepSeekClient = null;
        private static string _lastOAIKey = "";

        public static HttpClient DeepSeekClient()
        {
            // The same client is reused while the key matches. A new key builds a new client, so
            // its Authorization header carries the new key.
            if (_DeepSeekClient != null && _lastOAIKey == Statics.Conf.DeepSeek.APIKey)
            {
                return _DeepSeekClient;
            }

            _lastOAIKey = Statics.Conf.DeepSeek.APIKey;
            // ConnectionClose makes each request open a fresh connection. The 60-second timeout
            // surfaces in Ask as a caught exception.
            HttpClient client = new() { DefaultRequestHeaders = { ConnectionClose = true } };
            client.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0");
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + Statics.Conf.DeepSeek.APIKey);
            client.Timeout = TimeSpan.FromSeconds(60);
            _DeepSeekClient = client;


            return client;
        }

    }
}
