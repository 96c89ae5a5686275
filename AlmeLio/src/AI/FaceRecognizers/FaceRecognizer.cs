/*
 * Sends camera images and face-management requests to an external face-recognition HTTP server and
 * interprets its JSON replies. Every request goes through the AI client chosen by the object's
 * aiident. The shared FaceController supplies the server URL and API key, receives recognition
 * results, and tracks installed and failed state. Process reports all errors through the
 * controller instead of throwing, while register, delete and list turn an unsuccessful server
 * reply into a status string or null. FaceDetail holds one listed face, with its identifier
 * defaulting to its name.
 */
using AlmeLio.AI;
using AlmeLio.AI.Models;
using AlmeLio.Server.WebRTC;
using AlmeLio.Utilities;
using Emgu.CV;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace AlmeLio.AI.FaceRecognizers
{
    public class FaceRecognizer : BaseFace
    {
        public FaceRecognizer(Objects.Camera camera, FaceController faceController) : base(camera, faceController) { }

        /// <summary>
        /// Yields an empty string when no server URL is configured, the same case in which
        /// Available is false.
        /// </summary>
        public override string EndPoint => _faceController.ServerURL?.CombineURL("/v1/vision/face/recognize") ?? "";
        public override string APIKey => _faceController.APIKey ?? "";
        public override string Name => "External";
        public override string Model => "Face Recognition";
        public override bool Available => !string.IsNullOrEmpty(_faceController.ServerURL);

        public override async Task Process(System.ArraySegment<byte> jpeg, Mat frame)
        {
            var content = new MultipartFormDataContent();
            // The stream covers only the segment's window of the shared array, so a segment with
            // offset 10 and count 500 uploads bytes 10 through 509.
            var stream = new MemoryStream(jpeg.Array!, jpeg.Offset, jpeg.Count);
            using var streamContent = new StreamContent(stream);
            streamContent.Headers.Add("Content-Type", "image/jpeg");
            streamContent.Headers.Add("Content-Disposition", "form-data; name=\"image\"; filename=\"image.jpg\"");
            content.Add(streamContent, "image", "image.jpg");
            // The api_key form field is left out entirely when no key is configured.
            if (!string.IsNullOrEmpty(_faceController.APIKey))
                content.Add(new StringContent(_faceController.APIKey), "api_key");

            try
            {
                string ep = EndPoint;
                var resp = await AIBase.AIClient(_obj.aiident).PostAsync(ep, content).ConfigureAwait(false);
                var respJson = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                Logger.LogDebug(respJson, _camera);
                var detections = Json.Deserialize<FaceResponse>(respJson);

                // A reply that fails to deserialize is raised with its raw text so the catch below
                // records it.
                if (detections == null)
                    throw new System.ApplicationException("invalid response: " + respJson);
                // An unsuccessful reply is fatal except when its error mentions "no face" in any
                // casing, such as "No face found". That reply continues on to processing as a
                // frame without matches.
                if (detections?.success != true)
                {
                    // The title "Not Found" is rethrown as the exception message so the catch can
                    // recognize it by that text.
                    if (detections?.title == "Not Found")
                        throw new System.ApplicationException(detections?.title);
                    else if (!(detections?.error ?? "").Contains("no face", System.StringComparison.OrdinalIgnoreCase))
                        throw new System.ApplicationException(detections?.error ?? "Unknown");
                }

                // The response is passed to DropTinyFaceNames before FinishProcessing, which also
                // receives the raw JSON and the frame.
                _faceController.DropTinyFaceNames(detections);
                await _faceController.FinishProcessing(detections!, respJson, frame);
                // Installed is set only after processing completes without an exception.
                _faceController.Installed = true;
            }
            catch (System.Exception ex)
            {
                // Recognition depends on the exact message text, so only the "Not Found" title
                // clears Installed. Every exception, including that one, is then passed to
                // SetFailed.
                if (ex.Message == "Not Found")
                {
                    _faceController.Installed = false;
                    Logger.LogError("Not Found - Check the Face module is installed on the AI server.");
                }
                _faceController.SetFailed("Face", ex);
            }
        }

        public override async Task<string> RegisterFace(string name, string userid, byte[] jpeg, CancellationToken ct = default)
        {
            var imageContent = new ByteArrayContent(jpeg);
            var content = new MultipartFormDataContent
            {
                { imageContent, "image", "image.jpg" },
                { new StringContent(name), "userid" }
            };
            if (!string.IsNullOrEmpty(APIKey))
                content.Add(new StringContent(APIKey), "api_key");

            var resp = await AIBase.AIClient(_obj.aiident)
                .PostAsync(_faceController.ServerURL!.CombineURL("/v1/vision/face/register"), content, ct)
                .ConfigureAwait(false);
            var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            var result = Json.Deserialize<FaceResponse>(json);
            // The returned text uses the error if present, then the title, then "unknown". Only a
            // successful reply yields "OK".
            if (result?.success != true)
                return "Face API: " + (result?.error ?? result?.title ?? "unknown");
            return "OK";
        }

        public override async Task<string> DeleteFace(string userid, CancellationToken ct = default)
        {
            // APIKey falls back to an empty string, so the api_key pair always has a non-null
            // value here.
            var content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("userid", userid),
                new KeyValuePair<string, string>("api_key", APIKey)
            });

            var resp = await AIBase.AIClient(_obj.aiident)
                .PostAsync(_faceController.ServerURL!.CombineURL("/v1/vision/face/delete"), content, ct)
                .ConfigureAwait(false);
            var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            var result = Json.Deserialize<FaceResponse>(json);
            if (result?.success != true)
                return "Face Delete failed: " + (result?.error ?? result?.title ?? "unknown");
            return "OK";
        }

        public override async Task<List<FaceDetail>?> ListFaces(CancellationToken ct = default)
        {
            var content = new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("api_key", APIKey) });
            var resp = await AIBase.AIClient(_obj.aiident)
                .PostAsync(_faceController.ServerURL!.CombineURL("/v1/vision/face/list"), content, ct)
                .ConfigureAwait(false);
            string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            var response = Json.Deserialize<ListFaceResponse>(json);

            // Failure is broadcast to all RTC clients and signalled by null, which keeps it
            // distinct from an empty list.
            if (response?.success != true)
            {
                RTCServer.SendToAll("broadcast", "AI Face List failed: " + (response?.error ?? response?.title ?? "unknown"));
                return null;
            }

            var faces = new List<FaceDetail>();
            // A successful reply without a faces array produces an empty list.
            foreach (string name in response.faces ?? System.Array.Empty<string>())
                faces.Add(new FaceDetail(name));
            return faces;
        }
    }

    /// <summary>
    /// Describes one registered face as a name, an identifier and an optional thumbnail.
    /// </summary>
    public struct FaceDetail
    {
        public string Name;
        public string Ident;
        public string? Thumbnail;

        public FaceDetail(string name, string ident = "", string? thumbnail = "")
        {
            Name = name;
            // An empty identifier falls back to the name, so FaceDetail("guest") gives Ident
            // "guest" and Thumbnail "".
            Ident = ident == "" ? name : ident;
            Thumbnail = thumbnail;
        }
    }
}
