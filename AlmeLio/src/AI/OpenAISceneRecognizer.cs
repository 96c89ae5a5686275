/*
 * Sends camera frames to an OpenAI-compatible chat endpoint, matches the reply's comma-separated
 * labels against a configured list, and raises snapshots, alerts and MQTT events for the matches.
 * Check is the per-frame entry point: it gates on the enabled and availability flags and hands off
 * to Process. Process throttles by interval and starts Detect on a background task with a cloned
 * frame. Detect builds and posts the request, parses the reply, and passes the text to
 * ProcessResults. ProcessResults records matched labels in _lastLabels, which the next call uses
 * to suppress repeat snapshots and alerts.
 */
using AlmeLio.Enums;
using AlmeLio.MQTT;
using AlmeLio.Objects;
using AlmeLio.Objects.Helpers;
using AlmeLio.Utilities;
using Emgu.CV;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

using static AlmeLio.Utilities.Logger;

namespace AlmeLio.AI
{
    public class OpenAISceneRecognizer : AIBase
    {
        /// <summary>
        /// Holds the in-flight Detect task, so Process never starts a second request while one is
        /// still running.
        /// </summary>
        private Task imageProcessor;
        /// <summary>
        /// Records when a request was last started. It starts at construction time, so the first
        /// request waits a full interval.
        /// </summary>
        private DateTime _lastProcess = DateTime.UtcNow;
        /// <summary>
        /// Holds the API's error message from the last failed reply. It is reset to empty after a
        /// successful parse.
        /// </summary>
        public string ErrorMessage = "";

        private objectsCameraOpenai _obj;

        /// <summary>
        /// Holds the previous matched labels wrapped in commas, e.g. ",car,dog,", so a substring
        /// test on ",car," matches whole labels only. It is empty when the last reply matched
        /// nothing.
        /// </summary>
        private string _lastLabels = "";
        /// <summary>
        /// Holds the path of the most recent snapshot. It can still refer to an earlier snapshot
        /// when the current one was suppressed as a repeat.
        /// </summary>
        private string _lastSnapshotFilename = "";

        public OpenAISceneRecognizer(Camera camera) : base("openai")
        {
            _camera = camera;
            _obj = _camera.CameraObject.openai;
        }

        public void Check(Mat frame)
        {
            if (!_obj.enabled)
            {
                return;
            }

            if (!Available) // was failed,
            {
                DeQueueRun();
                // When recognition is unavailable, mode 0 with motion passthrough still raises an
                // alert on activity, so motion is not silently ignored.
                if (_camera.ActivityDetected && _obj.motionpassthrough && _obj.mode == 0)
                {
                    _camera.DoAlert("alert", "ai down");
                }
            }
            else
            {
                // Mode 2 calls Process on every frame, but Process's own interval and busy checks
                // still throttle it.
                if (NeedsRun() || _obj.mode == 2)
                {
                    Process(frame);
                }

                if (_obj.overlay)
                {
                    DrawLast(frame);
                }
            }
        }

        public void Process(Mat frame)
        {
            if (!Available)
            {
                return;
            }

            // Throttles by seconds. With interval 10 and the last run at 12:00:00, a call at
            // 12:00:05 returns here, while one at 12:00:11 proceeds.
            if (_lastProcess > DateTime.UtcNow.AddSeconds(-_obj.interval))
            {
                return;
            }

            if (Helper.TaskRunning(imageProcessor))
            {
                return;
            }
            // The timestamp is set before the task starts, so failed requests are throttled too.
            _lastProcess = DateTime.UtcNow;
            try
            {
                // The clone lets the caller keep using its frame. Detect disposes this copy in its
                // finally block.
                _currentFrame = frame.Clone();
                LogMessage("Recognize Scene", _camera, "Process");
                imageProcessor = Task.Run(() =>
                {
                    return Detect();
                });
            }
            catch (Exception ex)
            {
                LogException(ex, _camera, "Process", false);
            }
            DeQueueRun();
        }

        private async Task Detect()
        {
            try
            {
                var client = OpenAIClient();

                using (var frame = _camera?.GetHighResFrame(_obj.usesnapshoturi, _currentFrame, (ResizeMode)_obj.resizemode))
                {
                    if (frame == null || frame.Size.Equals(System.Drawing.Size.Empty))
                    {
                        return;
                    }
                    var newBytes = Imaging.GetJpegBytes(frame);

                    dynamic useImage;

                    // This model takes the data URI directly as image_url. Other models take an
                    // object carrying the URL and the configured detail level.
                    if (Statics.Conf.OpenAI.Model.ToLowerInvariant() == "gpt-4-vision-preview")
                    {
                        useImage = new { type = "image_url", image_url = "data:image/jpeg;base64," + Convert.ToBase64String(newBytes) };
                    }
                    else
                    {
                        useImage = new { type = "image_url", image_url = new { url = "data:image/jpeg;base64," + Convert.ToBase64String(newBytes), detail = _obj.detailmode } };
                    }

                    var content = new StringContent(JsonConvert.SerializeObject(
                      new
                      {
                          model = Statics.Conf.OpenAI.Model,
                          max_tokens = Statics.Conf.OpenAI.MaxTokens,
                          messages = new[] {
                             new{
                               // "[TIME]" in the prompt becomes local time as HH:mm, e.g. 14:05.
                               role="user", content= new object[]{new{type="text",text=_obj.prompt.Replace("[TIME]",DateTime.Now.ToString("HH:mm"))},
                                 useImage}
                             }
                         }
                      }), Encoding.UTF8, "application/json");
                    var httpresult =
                        await client.PostAsync(Statics.Conf.OpenAI.URL, content);

                    var result = await httpresult.Content.ReadAsStringAsync();
                    LogDebug(result, _camera, "Detect");

                    using JsonDocument doc = JsonDocument.Parse(result);

                    var root = doc.RootElement;

                    if (root.TryGetProperty("choices", out JsonElement choices))
                    {
                        // Only the first choice's message text is used.
                        var abb = choices[0].GetProperty("message").GetProperty("content").GetString().Trim();

                        ProcessResults(abb, result, frame);

                        ErrorMessage = "";
                    }
                    else if (root.TryGetProperty("error", out JsonElement error))
                    {
                        ErrorMessage = error.GetProperty("message").GetString();

                        // The error text is kept in ErrorMessage, and the thrown exception sends
                        // control to SetFailed in the catch below.
                        throw new ApplicationException("Couldn't parse response from OpenAI");
                    }
                    else
                    {
                        throw new ApplicationException("Couldn't parse response from OpenAI");
                    }

                    // Reached only after a parsed reply, so this clears the retry delay and the
                    // failed flag.
                    _nextAIRetry = DateTime.MinValue;
                    Failed = false;
                }
            }
            catch (Exception ex)
            {
                SetFailed("Scene Recognition", ex);
                return;
            }
            finally
            {
                _currentFrame?.Dispose();
            }
        }

        private void ProcessResults(string response, string json, Mat f)
        {
            OverlayResult objectResult = new OverlayResult();

            // Both lists are lowercased, and a single space on either side of a comma is removed.
            // For example, find "Person, car" gives [person, car], and a reply "Car,dog" gives
            // [car, dog], so found is [car].
            var wantedObjects = _obj.find.ToLowerInvariant().Replace(", ", ",").Replace(" ,", ",").Split(',').ToList();
            var seenObjects = response.ToLowerInvariant().Replace(", ", ",").Replace(" ,", ",").Split(',').ToList();

            var found = new List<string>();
            foreach (var s in seenObjects)
            {
                if (string.IsNullOrEmpty(s))
                {
                    continue;
                }
                if (wantedObjects.Contains(s))
                {
                    found.Add(s);
                }
            }
            if (found.Count > 0)
            {
                var sc = string.Join(",", found);
                bool repeat = false;
                // This counts as a repeat only when the same labels come back in the same order.
                // "car,dog" after ",dog,car," is not a repeat.
                if (_lastLabels == "," + sc + ",")
                {
                    repeat = true;
                }
                if (!repeat || !_obj.norepeatphoto)
                {
                    objectResult.Areas.Add(new OverlayResult.Area(1, 1, 0, 0, 0, 0, _camera)
                    {
                        label = sc,
                        ignore = false
                    });
                    _lastSnapshotFilename =
                        Snapshot(f, objectResult, _obj.snapshots, false, _obj.aisnapshotslabel, _obj.ftpsnapshots, false);
                }
                // Alerts are raised one per label. With norepeatalert set, a previous value of
                // ",car," and a new match of car and person alert only for person.
                if (AlertProcessor.ActionList("scenerecognised", _camera).Count > 0)
                {
                    foreach (var s in found)
                    {
                        if (!_obj.norepeatalert || !_lastLabels.Contains("," + s + ","))
                        {
                            _camera.DoAlert("scenerecognised", s, json, s, _lastSnapshotFilename);
                        }
                    }
                }
                if (_camera.CameraObject.settings.mqttpush)
                {
                    MQTTGateway.ProcessEvent(_camera, "aiscenerecognized", response);
                }
                _lastLabels = "," + sc + ",";
            }
            else
            {
                // Clearing this means the next match counts as new, for both the repeat photo
                // check and the repeat alert check.
                _lastLabels = "";
            }
            // This is set even when nothing matched. The overlay then gets a result with no areas.
            lastResult = objectResult;
        }

        /// <summary>
        /// Clears the last result and the label and snapshot history, so the next match is treated
        /// as new.
        /// </summary>
        public void Init()
        {
            lastResult = null;
            _lastLabels = "";
            _lastSnapshotFilename = "";
        }
    }
}
