/*
 * Sends a JPEG frame to one or more detection endpoints on an AI server and merges the predictions
 * they return. Process splits the configured ModelEndpoint on commas, defaulting to
 * /v1/vision/detection, and posts a multipart request from CreateRequest to each one. It then
 * passes the raw JSON bodies to ProcessDetectResult, which treats some server errors as empty
 * results or as a cue to reload models through GetModels, and throws on the rest so Process
 * records the failure and returns null. Translate and ClassesJSON share a label cache that
 * UpdateObjectLabelsCache builds from _obj.objects, and both fall back to
 * ModelsResponse.DefaultObjects when that cache is null.
 */
using System;
using AlmeLio.Utilities;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using AlmeLio.AI.Models;
using AlmeLio.Objects;
using Emgu.CV;
using static AlmeLio.Extensions;

namespace AlmeLio.AI.ObjectRecognizers
{
    public class ObjectRecognizer : BaseObject, IObjectRecognizer
    {
        /// <summary>
        /// Lowercased custom labels, or null when _obj.objects is empty so that readers use the
        /// default object list.
        /// </summary>
        private List<string>? _customObjectLabels;
        /// <summary>
        /// Last trimmed objects string. It starts as null, so the first cache update always differs
        /// from it and sets both fields.
        /// </summary>
        private string _cachedObjectsString = null!;
        /// <summary>
        /// Snapshot of _obj.findobject that ProcessDetectResult compares against to decide whether
        /// to rebuild the cache.
        /// </summary>
        private string _cachedFindObjectString = null!;
        public ObjectRecognizer(Camera camera, ObjectController objectController) : base(camera, objectController)
        {
            // Fills the cache up front so ClassesJSON, which never refreshes it, has labels before
            // Translate is first called.
            UpdateObjectLabelsCache();
        }

        [SuppressMessage("ReSharper", "ConditionIsAlwaysTrueOrFalse")]
        public override string EndPoint => _objectController.ServerURL?.CombineURL("/v1/vision/face/recognize") ?? "";
        public override string APIKey => _objectController.APIKey ?? "";
        public override string Name => "External";
        public override string Model => "Object Recognition";
        /// <summary>
        /// Availability depends only on a server URL being set, not on whether the module is
        /// installed.
        /// </summary>
        public override bool Available => !string.IsNullOrEmpty(_objectController.ServerURL);

        public override async Task<List<ObjectResponse.FoundObject>?> Process(ArraySegment<byte> jpeg, Mat frame)
        {
            try
            {
                var modelEndpoint = ModelEndpoint;
                if (string.IsNullOrEmpty(ModelEndpoint))
                    modelEndpoint = "/v1/vision/detection";
                // For example, "/v1/vision/detection,/v1/vision/custom/x" produces two posts.
                // Empty pieces from stray commas are skipped.
                var urls = modelEndpoint.Split(',');
                var jsonResponses = new List<string>();
                foreach (var url in urls)
                {
                    if (string.IsNullOrEmpty(url))
                        continue;
                    Logger.LogDebug($"Call {url}", _camera, "Process");
                    // A new request is built for each URL because the using statement disposes it,
                    // along with its stream, after the post.
                    using var request = CreateRequest(jpeg);
                    using var output = await AIBase.AIClient(_obj.aiident)
                        .PostAsync(_objectController.ServerURL.CombineURL(url), request)
                        .ConfigureAwait(false);

                    // The body is read whatever the HTTP status. The success flag in the JSON
                    // decides the outcome later.
                    jsonResponses.Add(await output.Content.ReadAsStringAsync().ConfigureAwait(false));
                }

                return await ProcessDetectResult(jsonResponses, frame).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // This message arrives when ProcessDetectResult throws the response title "Not
                // Found". The controller is then marked as not installed.
                if (ex.Message == "Not Found")
                {
                    _objectController.Installed = false;
                    Logger.LogError("Not Found - Check the Object Recognition module is installed on the AI server.");
                }

                // Every exception is reported here. Returning null lets callers tell a failure
                // apart from an empty list.
                _objectController.SetFailed("ObjectRecognition", ex);
            }

            return null;
        }

        private MultipartFormDataContent CreateRequest(ArraySegment<byte> jpeg)
        {
            var request = new MultipartFormDataContent();
            // Wraps only the segment's window of the underlying array, using its offset and count,
            // so no bytes outside the segment are sent.
            var content = new StreamContent(new MemoryStream(jpeg.Array!, jpeg.Offset, jpeg.Count));
            content.Headers.Add("Content-Type", "image/jpeg");
            content.Headers.Add("Content-Disposition", "form-data; name=\"image\"; filename=\"image.jpg\"");
            request.Add(content, "image", "image.jpg");
            // The api_key form field is sent only when a key is configured.
            if (!string.IsNullOrEmpty(_objectController.APIKey))
                request.Add(new StringContent(_objectController.APIKey), "api_key");

            return request;
        }

        // from /v1/vision/custom/list
        public async Task<string> GetModels()
        {
            try
            {
                // Posts with no body. The response is expected to deserialize into a
                // ModelsResponse.
                var response = await AIBase.AIClient(_obj.aiident)
                    .PostAsync(_objectController.ServerURL.CombineURL("/v1/vision/custom/list"), null)
                    .ConfigureAwait(false);
                var jsonResponseString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var output = Json.Deserialize<ModelsResponse>(jsonResponseString)!;
                // Puts "default" at index 0 so it appears first, ahead of the server's custom
                // models.
                output.models.Insert(0, new ModelsResponse.Model("default"));
                Logger.LogMessage("Loaded CPAI custom models");
                return JsonSerializer.Serialize(output);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                Logger.LogError("Discovery only supported with CodeProject.AI");
                // On any failure, returns a list that holds only "default".
                var defaultModel = new ModelsResponse { models = new List<ModelsResponse.Model>(1) { new("default") } };
                return JsonSerializer.Serialize(defaultModel);
            }
        }

        private async Task<List<ObjectResponse.FoundObject>?> ProcessDetectResult(List<string> jsonArray, Mat frame)
        {
            var result = new List<ObjectResponse.FoundObject>();
            foreach (var jsonResponseString in jsonArray)
            {
                Logger.LogDebug(jsonResponseString, _camera, "ProcessDetectResult");
                var jsonResponse = Json.Deserialize<ObjectResponse>(jsonResponseString);
                if (jsonResponse is null)
                    throw new ApplicationException($"Unexpected Response: {jsonResponseString}");
                var predictions = jsonResponse.predictions;
                // Failure checks run in order: a "Not Found" title, then a missing error text,
                // then "no object", which counts as zero detections, then "no custom models".
                if (jsonResponse is { success: false })
                {
                    if (jsonResponse.title == "Not Found")
                        throw new ApplicationException(jsonResponse.title);
                    if (string.IsNullOrEmpty(jsonResponse.error))
                        throw new ApplicationException("No error message");
                    // CPAI reports an error when nothing was found
                    if (jsonResponse.error.Contains("no object", StringComparison.CurrentCultureIgnoreCase))
                        continue;
                    // custom models were removed, load an up to date list
                    if (jsonResponse.error.Contains("no custom models", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // The refreshed list is discarded here. Returning null also drops any
                        // predictions already gathered from earlier endpoints.
                        await GetModels().ConfigureAwait(false);
                        return null;
                    }
                    throw new ApplicationException($"Message from CPAI: {jsonResponse.error}");
                }
                // Null or empty prediction arrays add nothing to the merged result.
                if (predictions?.Length > 0)
                    result.AddRange(predictions);
            }

            // Reload if our object strings have changed. Only happens from admin changes, so not a perf hit
            if ( (_obj.findobject ?? "") != _cachedFindObjectString)
            {
                // The check is reached only after every response has parsed without throwing or
                // returning null.
                Logger.LogDebug("Object detection configuration changed. Reloading cache.", _camera, "ProcessDetectResult");
                UpdateObjectLabelsCache();
            }
            return result;
        }

        // converts the classes from comma delimited to json delimited
        public string Translate(string classes, string lc, out string valueList)
        {
            // Refreshes the cache first so that edits to the configured objects take effect.
            UpdateObjectLabelsCache();
            var labelsToUse = _customObjectLabels ?? ModelsResponse.DefaultObjects;
            
            // For example, classes " Person,car,,unicorn" with person and car among the labels
            // gives valueList "person,car". The return value joins the localized names for
            // "ai_person" and "ai_car", each falling back to the word itself, and drops unicorn.
            var classList = classes.Split(',');
            var sb = new StringBuilder();
            var sb1 = new StringBuilder();
            foreach (var req in classList)
            {
                if (string.IsNullOrEmpty(req))
                    continue;
                var cleanedReq = req.ToLower().Trim();
                if (!labelsToUse.Contains(cleanedReq)) continue;
                if (sb1.Length > 0)
                    sb1.Append(',');
                sb1.Append(cleanedReq.Replace(",", ""));
                // Commas are stripped from localized names so the returned list stays cleanly
                // comma-delimited.
                var myV = LocRm.GetWebString("ai_" + cleanedReq, lc, cleanedReq).Replace(",", "");
                if (sb.Length > 0)
                    sb.Append(',');
                sb.Append(myV);
            }

            valueList = sb1.ToString();
            return sb.ToString();
        }

        // Private method to update the cached label list and settings string
        private void UpdateObjectLabelsCache()
        {
            _cachedFindObjectString = _obj.findobject ?? "";
            var objectsStr = _obj.objects?.Trim() ?? ""; // Use null-conditional operator
            // Rebuilds the list only when the trimmed string has changed, so repeated calls stay
            // cheap.
            if (_cachedObjectsString != objectsStr)
            {
                _cachedObjectsString = objectsStr;
                _customObjectLabels = !string.IsNullOrEmpty(_cachedObjectsString) 
                    ? _cachedObjectsString.ToLowerCaseList() 
                    : null; // Use null if empty, allowing fallback to default
            }
        }

        /// <summary>
        /// Builds a JSON array such as [{"original":"car","translated":"..."}] sorted by original
        /// label.
        /// </summary>
        public string ClassesJSON(string lc)
        {
            var labelsToUse = _customObjectLabels ?? ModelsResponse.DefaultObjects;
            
            var sb = new StringBuilder("[");
            foreach (var req in labelsToUse.OrderBy(p => p).ToList())
            {
                if (string.IsNullOrEmpty(req))
                    continue;
                // The buffer starts with "[", so a length greater than 1 means an entry has
                // already been written and a separator is needed.
                if (sb.Length > 1)
                    sb.Append(',');
                var myV = LocRm.GetWebString("ai_" + req, lc, req);
                sb.Append("{\"original\":");
                // Serializing each string adds the quotes and escaping that hand-built JSON would
                // otherwise lack.
                sb.Append(System.Text.Json.JsonSerializer.Serialize(req));
                sb.Append(",\"translated\":");
                sb.Append(System.Text.Json.JsonSerializer.Serialize(myV));
                sb.Append('}');
            }

            sb.Append(']');
            return sb.ToString();
        }
    }
}
