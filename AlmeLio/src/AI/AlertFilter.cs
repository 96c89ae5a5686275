/*
 * Filters a camera's alerts by running object detection on a frame and deciding whether the alert
 * may go ahead. CheckAllowAlert clones the frame, applies the mask if one is set, encodes it as
 * JPEG and starts Detect on a background task. Detect posts the image to the DeepStack detection
 * endpoint, parses the reply and narrows it by object and region. ProcessResults then tests the
 * count of found labels against the camera's alert condition. The cloned Frame is shared between
 * these steps; Busy turns away new frames until Detect has used and disposed it.
 */
using Emgu.CV;

using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Drawing;
using System.Drawing.Imaging;


namespace AlmeLio.AI
{
    public class AlertFilter : DeepStackBase
    {
        public string Tags;
        public string Json;

        public string Message;
        public string Filename;
        public List<Rectangle> Regions;
        public event EventHandler AlertAllowed;
        /// <summary>
        /// Background task running Detect; Busy checks it to refuse overlapping requests.
        /// </summary>
        private Task imageProcessor;
        /// <summary>
        /// Clone owned by this filter from CheckAllowAlert until Detect disposes it.
        /// </summary>
        public Mat Frame;
        public static bool Loaded;

        public AlertFilter(Objects.Camera camera)
        {
            _camera = camera;
        }

        private async Task Detect(byte[] jpeg, List<Rectangle> regions)
        {
            var form = new MultipartFormDataContent();
            var imageContent = new ByteArrayContent(jpeg);
            form.Add(imageContent, "image", "image.jpg");

            HttpResponseMessage response = null;
            try
            {
                string URL = Statics.Conf.DeepStackAIURL.Trim().Trim('/');
                if (!URL.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    // No HTTP at the beginning, assume it's just a bare hostname or IP
                    URL = "http://" + URL;
                }

                response = await AIClient.PostAsync(URL.ToString() + "/v1/vision/detection", form);
                string resp = await response.Content.ReadAsStringAsync();
                ObjectResponse output = JsonConvert.DeserializeObject<ObjectResponse>(resp);
                // The camera's configured confidence is put on the response before Find filters
                // it.
                output.Confidence = _camera.CameraObject.detector.confidence;
                output.Processed = false;
                if (!output.success)
                {
                    Server.WebRTC.RTCServer.SendToAll("broadcast", "DeepStack Objects failed: " + output.error, null);
                    throw new ApplicationException("DeepStack Objects failed: " + output.error);
                }

                output.Find(_camera.CameraObject.detector.findobject, _camera.CameraObject.detector.airegionmatch, regions);
                this.Json = resp;
                this.Tags = output.Tags;
                // A successful call clears the retry time that the catch block sets.
                _nextAIRetry = DateTime.MinValue;
                if (ProcessResults(Frame, output))
                {
                    AlertAllowed?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                // Any failure, whether from HTTP, parsing or an unsuccessful reply, empties Tags
                // and Json and delays retries by 30 seconds.
                _nextAIRetry = DateTime.UtcNow.AddSeconds(30.0);
                this.Tags = Json = "";
                Utilities.Logger.LogException(ex, "DeepStack Processing");
                Utilities.Logger.LogMessage("Will retry AI processing in 30 seconds.");
                Server.WebRTC.RTCServer.SendToAll("broadcast", "DeepStack failed: " + ex.Message, null);
            }
            // Runs on both the success and failure paths, so the clone made in CheckAllowAlert is
            // always released.
            Frame.Dispose();
        }

        private bool ProcessResults(Mat frame, ObjectResponse response)
        {
            // Starts true, so an alertcondition value outside the three cases allows the alert.
            // Example: with MoreThan, alertcount 2 and 3 found labels, 3 > 2 gives true.
            bool ret = true;
            int FoundCount = response.FoundLabels.Count;
            switch (_camera.CameraObject.detector.alertcondition)
            {
                case (int)Enums.AlertCondition.Equals:
                    ret = FoundCount == _camera.CameraObject.detector.alertcount;
                    break;
                case (int)Enums.AlertCondition.MoreThan:
                    ret = FoundCount > _camera.CameraObject.detector.alertcount;
                    break;
                case (int)Enums.AlertCondition.LessThan:
                    ret = FoundCount < _camera.CameraObject.detector.alertcount;
                    break;
            }
            if (ret && _camera.CameraObject.detector.aisnapshots)
            {
                Snapshot(frame, response);
            }

            this.Tags = response.Tags;
            // Overwrites the raw reply text stored by Detect with the response's own Json value.
            this.Json = response.Json;
            response.Processed = true;

            return ret;
        }

        public bool Busy
        {
            get { return Utilities.Helper.TaskRunning(imageProcessor); }
        }

        /// <summary>
        /// Sends the frame to the AI filter, which raises AlertAllowed if the alert should be allowed.
        /// </summary>
        public void CheckAllowAlert(Mat frame, string message, string filename, List<Rectangle> regions)
        {
            byte[] jpeg;

            // While a detection is still running, new frames are dropped rather than queued.
            if (Busy || frame is null)
                return;

            this.Message = message;
            this.Filename = filename;
            // Cloned so the caller keeps ownership of its frame.
            Frame = frame.Clone();
            Regions = regions;

            // Rebuilds the mask when it is flagged as needed or no longer matches the frame size.
            if (_needMask || (Mask != null && Mask.Size != Frame.Size))
            {
                SetMaskImage(Frame);
                _needMask = false;
            }

            if (Mask != null)
            {
                using (Mat maskedFrame = new Mat())
                {
                    // Copies only the pixels where the mask is non-zero; the rest of the newly
                    // allocated Mat stays black.
                    Frame.CopyTo(maskedFrame, Mask);
                    jpeg = Utilities.Imaging.GetJpegBytes(maskedFrame);
                }
            }
            else
            {
                jpeg = Utilities.Imaging.GetJpegBytes(Frame);
            }
            // The JPEG bytes are already encoded, so the task only needs Frame again for snapshots
            // and disposal.
            imageProcessor = Task.Run(() => Detect(jpeg, Regions));
        }
    }
}
