/*
 * Polls a Reolink camera's HTTP API for its motion or AI alarm state and turns the answer into an
 * alert level. Process starts CheckReolink at most once per reolinkInterval seconds, and only when
 * the previous poll task has finished. It then sets Level from MotionAlert, which holds true for
 * two seconds after the last positive reading. CheckReolink builds the API URL from the media
 * URL's host and sends GetMdState or GetAiState depending on reolinkMode. It updates
 * _lastMotionEvent, JSON and Tags, and on failure sets _nextRetry to pause polling. Process does
 * not await the task, so a poll's result shows on a later frame.
 */
using System;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using System.Net;
using Emgu.CV;
using AlmeLio.Objects;
using AlmeLio.Objects.Helpers;
using AlmeLio.Utilities;
using Json = AlmeLio.Utilities.Json;

namespace AlmeLio.Analyzers
{
    public class MotionReolink : AnalyzerBase, IAnalyzer
    {
        /// <summary>
        /// UTC time the last poll was started; it throttles Process to one poll per
        /// reolinkInterval.
        /// </summary>
        DateTime _lastRequest = DateTime.MinValue;
        /// <summary>
        /// Polls before this time return at once without a request; it is set 5 seconds ahead after
        /// a failed request and 20 seconds ahead after an unparsable URL.
        /// </summary>
        DateTime _nextRetry = DateTime.MinValue;
        DateTime _lastMotionEvent = DateTime.MinValue;
        private Task _reolinkTask;

        public MotionReolink(Camera camera) : base(camera) { }

        public void Initialise() { }

        public void Process(Mat frame)
        {
            // With reolinkInterval 1, a poll started 0.5 seconds ago blocks a new one.
            // _lastRequest is set even when CheckReolink then returns early for backoff.
            if (_lastRequest < DateTime.UtcNow.AddSeconds(-Camera.CameraObject.detector.reolinkInterval) && !Helper.TaskRunning(_reolinkTask))
            {
                _lastRequest = DateTime.UtcNow;
                _reolinkTask = CheckReolink();
            }

            Level = MotionAlert ? SpecialAlert : 0;
        }

        private async Task CheckReolink()
        {
            // don't poll while backing off after a failed connection
            if (_nextRetry > DateTime.UtcNow) return;

            // API base: same host as the media URL, scheme picked by the SSL setting. The
            // RTSP / RTMP stream ports do not carry the HTTP API.
            if (Uri.TryCreate(Camera.MediaURL, UriKind.Absolute, out var baseUri))
            {
                var urib = new UriBuilder(baseUri)
                {
                    Scheme = Camera.CameraObject.detector.reolinkSSL ? "https" : "http",
                    Path = "cgi-bin/api.cgi"
                };
                // The port is set explicitly because UriBuilder keeps the media URL's port, which
                // belongs to the stream and not the HTTP API.
                urib.Port = Camera.CameraObject.detector.reolinkSSL ? 443 : 80;

                // Credentials are escaped so characters such as & or = in a password do not split
                // the query; they are also passed to the client as a NetworkCredential.
                var nonce = "&user=" + Uri.EscapeDataString(Camera.CameraObject.settings.login ?? "") + "&password=" + Uri.EscapeDataString(Camera.CameraObject.settings.password ?? "");

                // AiState returns the per class alarm flags.
                if (Camera.CameraObject.detector.reolinkMode != 1)
                    urib.Query = "cmd=GetMdState&channel=" + Camera.CameraObject.detector.reolinkChannel + nonce;
                else
                    urib.Query = "cmd=GetAiState&channel=" + Camera.CameraObject.detector.reolinkChannel + nonce;
                try
                {
                    using var client = new ImpatientHttpClient(10000, new NetworkCredential(Camera.CameraObject.settings.login, Camera.CameraObject.settings.password), true);
                    var resultString = await client.GetStringAsync(urib.Uri).ConfigureAwait(false);
                    // The reply is expected to be a JSON array whose first element carries either
                    // an error object or a value object.
                    var json = Json.Parse(resultString)?.AsArray();
                    // Throwing here routes API errors into the catch block, which logs the detail
                    // and starts the 5-second backoff.
                    if (json?[0]?["error"] != null) throw new ApplicationException(json[0]["error"]["detail"]?.ToString());

                    if (Camera.CameraObject.detector.reolinkMode != 1) // MD mode
                    {
                        // State 1 means motion. A missing state becomes null, which
                        // Convert.ToInt32 turns into 0, so it counts as no motion.
                        if (Convert.ToInt32(json[0]["value"]?["state"]?.ToString()) == 1) _lastMotionEvent = DateTime.UtcNow;
                        JSON = Tags = "";
                    }
                    else // AI mode
                    {
                        // Each class with alarm_state 1 stamps the event and tags the write
                        // buffer. Tag ends as the last active class in the order dog_cat, face,
                        // people, vehicle, so people and vehicle both active gives vehicle.
                        string tag = "";
                        var value = json[0]["value"];
                        if (value?["dog_cat"] != null)
                        { if (Convert.ToInt32(value["dog_cat"]["alarm_state"]?.ToString()) == 1) { _lastMotionEvent = DateTime.UtcNow; Camera.WriteBuffer.SetTags("dog_cat"); tag = "dog_cat"; } }
                        if (value?["face"] != null)
                        { if (Convert.ToInt32(value["face"]["alarm_state"]?.ToString()) == 1) { _lastMotionEvent = DateTime.UtcNow; Camera.WriteBuffer.SetTags("face"); tag = "face"; } }
                        if (value?["people"] != null)
                        { if (Convert.ToInt32(value["people"]["alarm_state"]?.ToString()) == 1) { _lastMotionEvent = DateTime.UtcNow; Camera.WriteBuffer.SetTags("people"); tag = "people"; } }
                        if (value?["vehicle"] != null)
                        { if (Convert.ToInt32(value["vehicle"]["alarm_state"]?.ToString()) == 1) { _lastMotionEvent = DateTime.UtcNow; Camera.WriteBuffer.SetTags("vehicle"); tag = "vehicle"; } }

                        // The objectfound alert is raised only when some class is active and at
                        // least one action is configured for it.
                        if (tag != "" && AlertProcessor.ActionList("objectfound", Camera).Count > 0) Camera.DoAlert("objectfound", tag, resultString, "");
                        JSON = resultString;
                        Tags = tag;
                    }
                }
                catch (Exception ex)
                {
                    JSON = Tags = "";
                    Logger.LogException(ex, null, "CheckReolink", false);
                    // Logs the URL only up to its authority, leaving out the path and the query
                    // that holds the credentials.
                    Logger.LogDebug("Called " + urib.Uri.GetLeftPart(UriPartial.Authority), Camera);
                    _nextRetry = DateTime.UtcNow.AddSeconds(5);
                    Logger.LogDebug("Retry in 5 seconds", Camera);
                }
            }
            else
            {
                JSON = Tags = "";
                Logger.LogError("Couldn't parse camera URL " + Camera.MediaURL, Camera, false);
                // A URL that cannot be parsed pauses polling for 20 seconds before it is tried
                // again.
                _nextRetry = DateTime.UtcNow.AddSeconds(20);
            }
        }

        bool MotionAlert
        {
            get
            {
                // Motion is held for two seconds after the last positive poll.
                return _lastMotionEvent > DateTime.UtcNow.AddSeconds(-2);
            }
        }
    }
}
