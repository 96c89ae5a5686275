/*
 * Sends the JPEG bytes as a multipart form to a remote ALPR endpoint, reads the JSON reply into an
 * ALPRResponse, turns each prediction not marked as ignored into a plate result with a
 * frame-relative box, and hands the list to ProcessResults. The recognizer counts as available
 * only when the controller has a server URL, and EndPoint appends the ALPR path to that URL. Any
 * failure is reported through the controller's SetFailed. A "Not Found" message also marks the
 * module as not installed, while a pass that completes marks it as installed.
 */
using AlmeLio.AI.Models;
using AlmeLio.Objects;
using AlmeLio.Utilities;
using AlmeLio.YUVTools;
using Emgu.CV;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using static AlmeLio.AI.LPRRecognizers.BaseLPR;

namespace AlmeLio.AI.LPRRecognizers
{
    class CodeProjectRecognizer : BaseLPR
    {
        public CodeProjectRecognizer(Camera camera, LPRController lprController) :
            base(camera, lprController)
        {
        }

        public override string EndPoint
        {
            get
            {
                return _lprController.ServerURL?.CombineURL("/v1/image/alpr")  ?? "";
            }
        }
        public override string APIKey
        {
            get
            {
                return _lprController.APIKey ?? "";
            }
        }

        public override string Name
        {
            get
            {
                return "CodeProject";
            }
        }
        public override string Model
        {
            get
            {
                return "CodeProject ALPR";
            }
        }

        public override bool Available
        {
            get
            {
                return !string.IsNullOrEmpty(_lprController.ServerURL);
            }
        }

        public override async Task Process(ArraySegment<byte> jpeg, Mat frame)
        {
            using var form = new MultipartFormDataContent();
            // The stream reads only the Count bytes starting at Offset in the segment's backing
            // array, so a segment taken from a larger buffer is sent without the surrounding
            // bytes.
            using var imageContent = new StreamContent(new MemoryStream(jpeg.Array, jpeg.Offset, jpeg.Count));
            imageContent.Headers.Add("Content-Type", "image/jpeg");
            imageContent.Headers.Add("Content-Disposition", "form-data; name=\"image\"; filename=\"image.jpg\"");
            form.Add(imageContent, "image", "image.jpg");
            // The api_key field is added only when a key is configured.
            if (!string.IsNullOrEmpty(_lprController.APIKey))
            {
                form.Add(new StringContent(_lprController.APIKey), "api_key");
            }

            try
            {
                var t = EndPoint;
                // The HTTP client is looked up by the object's aiident.
                var response = await AIBase.AIClient(_obj.aiident).PostAsync(t, form).ConfigureAwait(false);

                string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Logger.LogDebug(text, _camera);
                var queryResult = Json.Deserialize<ALPRResponse>(text);
                // A reply that does not deserialize throws with the raw text, so the catch below
                // reports it through SetFailed.
                if (queryResult == null)
                {
                    throw new ApplicationException($"invalid response: {text}");
                }
                // A success value of false or null is treated as a failure and reported with the
                // server's error, falling back to its title.
                if (queryResult is not null && (queryResult.success == false || queryResult?.success == null))
                {
                    throw new ApplicationException(queryResult.error ?? queryResult.title);
                }
                var results = ConvertToOpenAIFormat(queryResult, frame);
                await ProcessResults(results, frame, text).ConfigureAwait(false);
                // This is reached only when the request, parsing and result processing did not
                // throw.
                _lprController.Installed = true;
            }
            catch (Exception ex)
            {
                // Only an exception message that exactly equals "Not Found" clears the installed
                // flag.
                if (ex.Message == "Not Found")
                {
                    _lprController.Installed = false;
                    Logger.LogError("Not Found - Check the LPR module is installed on the AI server.");

                }
                _lprController.SetFailed("ANPR", ex);
            }
        }

        private List<OpenAILprResult> ConvertToOpenAIFormat(ALPRResponse response, Mat frame)
        {
            var detectedObjects = new List<OpenAILprResult>();

            if (response.predictions == null)
            {
                Logger.LogError("predictions was null", _camera);
                return detectedObjects;
            }

            // Pixel coordinates are divided by the real frame size, so on a 1280-wide frame x_min
            // 320 and x_max 480 give x 0.25 and w 0.125.
            var size = frame.RealSize();
            foreach (var result in response.predictions)
            {
                if (result.ignored)
                {
                    continue;
                }
                // Removes any "Plate:" prefix in any letter case and trims the text before the
                // controller formats it.
                string text = _lprController.FormatPlates(result.label.Replace("Plate:","", StringComparison.InvariantCultureIgnoreCase).Trim());
                var detectedObject = new OpenAILprResult
                {
                    plate = text,
                    conf = result.confidence,
                    box = new OpenAILprBox
                    {
                        x = (double)result.x_min / (double)size.Width,
                        y = (double)result.y_min / (double)size.Height,
                        w = (double)(result.x_max - result.x_min) / (double)size.Width,
                        h = (double)(result.y_max - result.y_min) / (double)size.Height
                    },
                };
                detectedObjects.Add(detectedObject);
            }
            return detectedObjects;
        }
    }
}
