/*
 * Sends camera frames to an OpenAI or Claude vision chat endpoint and raises alerts when the
 * comma-separated reply names any configured word. Check runs for each frame and hands off to
 * Process. Process throttles by the interval, clones the frame into _currentFrame and runs Detect
 * as a background task. Detect fetches a high-resolution frame, encodes it as JPEG, posts it to
 * the selected provider and passes the reply text to ProcessResults. ProcessResults matches the
 * words, takes a snapshot, raises alerts, pushes to MQTT and records _lastLabels so later matches
 * can suppress repeats. Detect disposes _currentFrame in its finally block.
 */
namespace AlmeLio.AI
{
    using AlmeLio.Enums;
    using AlmeLio.MQTT;
    using AlmeLio.Objects;
    using AlmeLio.Utilities;
    using Emgu.CV.Structure;
    using Emgu.CV;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Net.Http;
    using System.Text;
    using System.Text.Json;
    using System.Threading.Tasks;
    using static AlmeLio.AI.AIBase;

    public class SceneRecognizer : AIBase
    {
        /// <summary>
        /// Holds the detection that is still running, if any. Process starts no new one while
        /// TaskRunning reports this task as running.
        /// </summary>
        private Task imageProcessor;
        /// <summary>
        /// Start time of the last detection, compared against the configured interval in seconds.
        /// </summary>
        private DateTime _lastProcess = DateTime.UtcNow;
        private objectsCameraOpenai _obj;
        /// <summary>
        /// Takes the provider's error message when a reply has no content or choices, and is
        /// cleared after a successful parse.
        /// </summary>
        public String ErrorMessage = "";
        /// <summary>
        /// Labels from the last match, wrapped in commas (for example ",dog,cat,"). A single label
        /// can then be found with Contains(",dog,") without also matching a word such as "hotdog".
        /// Empty when the last reply matched nothing.
        /// </summary>
        private string _lastLabels = "";
        /// <summary>
        /// Path from the last Snapshot call. Alerts reuse it even when a repeated match skipped
        /// taking a new snapshot.
        /// </summary>
        private string _lastSnapshotFilename = "";

        public SceneRecognizer(Camera camera) : base("scene")
        {
            _camera = camera;
            _obj = _camera.CameraObject.openai;
        }

        /// <summary>
        /// Resolves the configured provider. Default becomes Claude when a Claude API key is
        /// configured and OpenAI otherwise. Detect calls this again, so the background task uses
        /// the current setting.
        /// </summary>
        private void SetProvider()
        {
            AIProvider p = (AIProvider)_obj.provider;
            if (p == AIProvider.Default)
            {
                if (!string.IsNullOrEmpty(Statics.Conf.Claude.APIKey))
                {
                    p = AIProvider.Claude;
                }
                else
                {
                    p = AIProvider.OpenAI;
                }
            }
            Provider = p;
        }

        /// <summary>
        /// Returns at once when scene recognition is disabled. When the AI is unavailable, it
        /// raises an "ai down" alert only if activity was detected, motion passthrough is on and
        /// mode is 0. Mode 2 calls Process on every frame regardless of NeedsRun, but Process still
        /// applies its interval. The overlay is drawn whether or not a detection started on this
        /// frame.
        /// </summary>
        public void Check(Mat frame)
        {
            if (!_obj.enabled)     
            {
                return;
            }

            SetProvider();

            if (!Available)
            {
                DeQueueRun();
                if (_camera.ActivityDetected && _obj.motionpassthrough && _obj.mode == 0)
                {
                    _camera.DoAlert("alert", "ai down");
                }
                return;
            }

            if (NeedsRun() || _obj.mode == 2)
            {
                Process(frame);
            }

            if (_obj.overlay)
            {
                DrawLast(frame);
            }
        }

        public void Process(Mat frame)
        {
            if (!Available)
            {
                return;
            }

            // With an interval of 10 and a last start at 12:00:00, a call at 12:00:05 gives a
            // cutoff of 11:59:55. The last start is later than that, so the call returns. At
            // 12:00:11 the cutoff is 12:00:01, so processing goes ahead.
            if (_lastProcess > DateTime.UtcNow.AddSeconds(-_obj.interval) || Utilities.Helper.TaskRunning(imageProcessor))
            {
                return;
            }

            // The timestamp is set before the task starts, so a detection that fails still waits
            // the full interval.
            _lastProcess = DateTime.UtcNow;

            try 
            {
                // The clone leaves the caller free to reuse its frame. Detect disposes this copy
                // in its finally block once the request completes.
                _currentFrame = frame.Clone();

                Logger.LogMessage("Recognize Scene", _camera, "Process");

                imageProcessor = Task.Run(() =>
                {
                    return Detect();
                });
            }

            catch (Exception ex)
            {
                Logger.LogException(ex, _camera);
            }

            DeQueueRun();
        }

        private async Task Detect()
        {
            try
            {
                // GetHighResFrame receives the cloned frame and the resize mode. The using block
                // disposes whatever frame it returns.
                using (Mat frame = _camera?.GetHighResFrame(_obj.usesnapshoturi, _currentFrame, (ResizeMode)_obj.resizemode))
                {
                    if (frame == null || frame.Size.Equals(Size.Empty))
                    {
                        return;
                    }

                    byte[] jpegData = Imaging.GetJpegBytes(frame);

                    // Resolved again because configuration may have changed since Check ran on the
                    // capture thread.
                    SetProvider();
                    HttpClient cl;

                    if (Provider != AIProvider.Claude)
                    {
                        // For all standard operations, use OpenAI
                        cl = OpenAIClient();
                        await DetectOpenAI(jpegData, cl, frame);
                    }
                    else
                    {
                        // We're switching to Claude
                        cl = ClaudeClient();
                        await DetectClaude(jpegData, cl, frame);
                    }

                    // Only a complete request and parse reach this point. Any exception, including
                    // a reply that cannot be parsed, goes to SetFailed instead.
                    _nextAIRetry = DateTime.MinValue; //reset 
                    Failed = false;
                }
            }
            catch (Exception ex)
            {
                SetFailed("Scene Recognition", ex);
            }
            finally
            {
                _currentFrame?.Dispose();
            }
        }

        /// <summary>
        /// Builds a body holding a base64 image block and a text block. In the text block, [TIME]
        /// in the prompt is replaced by local time, so 2:05 pm becomes "14:05". The reply text is
        /// read from the first element of the "content" array.
        /// </summary>
        private async Task DetectClaude(byte[] jpegData, HttpClient cl, Mat frame)
        {
            var imageUrl = new
            {
                type = "image",
                source = new
                {
                    type = "base64",
                    media_type = "image/jpeg",
                    data = Convert.ToBase64String(jpegData)
                }
            };

            var data = new
            {
                model = Statics.Conf.Claude.Model,
                max_tokens = Statics.Conf.Claude.MaxTokens,

                messages = new[]
                {
                new
                {
                    role = "user",
                    content = new object[]
                    {
                        imageUrl,
                        new
                        {
                            type = "text",
                            text = _obj.prompt.Replace("[TIME]", DateTime.Now.ToString("HH:mm")),
                        },
                    }
                }
            }
            };

            var jsonBody = Newtonsoft.Json.JsonConvert.SerializeObject(data);
            var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
            // The HTTP status code is not examined. Success or failure is decided only by the
            // properties found in the parsed body.
            var response = await cl.PostAsync(Statics.Conf.Claude.URL, content);
            var responseData = await response.Content.ReadAsStringAsync();
            Logger.LogDebug(responseData, _camera);

            using (var doc = JsonDocument.Parse(responseData))
            {
                var root = doc.RootElement;
                if (root.TryGetProperty("content", out var choices))
                {
                    var firstChoice = choices[0];
                    var messageContent = firstChoice.GetProperty("text").GetString().Trim();
                    ProcessResults(messageContent, responseData, frame);
                    ErrorMessage = "";
                }
                else
                {
                    if (root.TryGetProperty("error", out var err))
                    {
                        ErrorMessage = err.GetProperty("message").GetString();
                    }

                    // Throwing here makes Detect mark the AI as failed, with any provider message
                    // kept in ErrorMessage.
                    throw new ApplicationException("Couldn't parse response from Claude");
                }
            }
        }

        private async Task DetectOpenAI(byte[] jpegData, HttpClient cl, Mat frame)
        {
            object imageUrl;

            // Compared without regard to case. This model name gets image_url as a plain data-URI
            // string; every other model gets an object carrying the url and the configured detail
            // mode.
            if (Statics.Conf.OpenAI.Model.ToLowerInvariant() == "gpt-4-vision-preview")
            {
                imageUrl = new
                {
                    type = "image_url",
                    image_url = "data:image/jpeg;base64," + Convert.ToBase64String(jpegData)
                };
            }
            else
            {
                imageUrl = new
                {
                    type = "image_url",
                    image_url = new
                    {
                        url = "data:image/jpeg;base64," + Convert.ToBase64String(jpegData),
                        detail = _obj.detailmode,
                    },
                };
            }

            var data = new
            {
                model = Statics.Conf.OpenAI.Model,
                max_tokens = Statics.Conf.OpenAI.MaxTokens,

                messages = new[]
                {
                new
                {
                    role = "user",
                    content = new object[]
                        {
                            imageUrl,
                            new
                            {
                                type = "text",
                                text = _obj.prompt.Replace("[TIME]", DateTime.Now.ToString("HH:mm")),
                            },
                    }
                }
            }
            };

            var jsonBody = Newtonsoft.Json.JsonConvert.SerializeObject(data);
            var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
            var response = await cl.PostAsync(Statics.Conf.OpenAI.URL, content);
            var responseData = await response.Content.ReadAsStringAsync();
            Logger.LogDebug(responseData, _camera);

            using (var doc = JsonDocument.Parse(responseData))
            {
                var root = doc.RootElement;
                // The reply text is read from choices[0].message.content.
                if (root.TryGetProperty("choices", out var choices))
                {
                    var firstChoice = choices[0];
                    var messageContent = firstChoice.GetProperty("message").GetProperty("content").GetString().Trim();
                    ProcessResults(messageContent, responseData, frame);
                    ErrorMessage = "";
                }
                else
                {
                    if (root.TryGetProperty("error", out var err))
                    {
                        ErrorMessage = err.GetProperty("message").GetString();
                    }

                    throw new ApplicationException("Couldn't parse response from OpenAI");
                }
            }
        }

        /// <summary>
        /// Both the configured find list and the reply are lowercased, lose spaces around commas
        /// and are split on commas. Exact matches are kept in reply order. For example, find "Dog,
        /// Cat" and reply "cat, bird" give [dog, cat] and [cat, bird], so only cat is recognised.
        /// </summary>
        private void ProcessResults(string response, string json, Mat f)
        {
            var res = new OverlayResult();
            List<string> find = _obj.find.ToLowerInvariant().Replace(", ",",").Replace(" ,", ",").Split(',').ToList();
            List<string> list = response.ToLowerInvariant().Replace(", ", ",").Replace(" ,", ",").Split(',').ToList();
            List<string> recognisedlist = new();

            foreach (var l in list)
            {
                if (!string.IsNullOrEmpty(l) && find.Contains(l))
                {
                    recognisedlist.Add(l);
                }
            }

            // This is assigned before any area is added. Because it is the same object, an area
            // added below still shows in the overlay, and a reply with no match leaves an empty
            // result.
            lastResult = res;

            if (recognisedlist.Count > 0)
            {
                string label = string.Join(",", recognisedlist);

                bool samelabels = false;

                // The comparison covers the whole joined string, so it depends on order: "dog,cat"
                // does not equal ",cat,dog,".
                if (_lastLabels == "," + label + ",")
                {
                    samelabels = true;
                }

                // A snapshot is skipped only when the labels repeat and norepeatphoto is set.
                if (!samelabels || !_obj.norepeatphoto)
                {

                    res.Areas.Add(new OverlayResult.Area(1, 1, 0, 0, 0, 0, _camera)
                    {
                        label = label,
                        ignore = false,
                    });

                    _lastSnapshotFilename = Snapshot(f, res, _obj.snapshots, false, _obj.aisnapshotslabel, _obj.ftpsnapshots);
                }

                // Alerts are raised only when some "scenerecognised" action is configured. With
                // norepeatalert set, labels from the previous match are skipped. For example,
                // _lastLabels ",dog," and recognised [dog, cat] alert only for cat.
                if (Objects.Helpers.AlertProcessor.ActionList("scenerecognised", _camera).Count > 0)
                {
                    foreach (var l in recognisedlist)
                    {
                        if (!_obj.norepeatalert || !_lastLabels.Contains("," + l + ","))
                        {
                            _camera.DoAlert("scenerecognised", l, json, l, _lastSnapshotFilename, processedframe: GetProcessedFrame(f));
                        }
                    }
                }

                if (_camera.CameraObject.settings.mqttpush)
                {
                    // The unfiltered reply text is published, not just the matched labels.
                    MQTTGateway.ProcessEvent(_camera, "aiscenerecognized", response);
                }

                // Updated only after the alert loop, so that loop compared against the previous
                // match.
                _lastLabels = "," + label + ",";
            }
            else
            {
                // Cleared so the next match is not treated as a repeat.
                _lastLabels = "";
            }
        }

        /// <summary>
        /// Clears the overlay result, repeat-suppression labels and snapshot path.
        /// </summary>
        public void Init()
        {
            lastResult = null;
            _lastLabels = "";
            _lastSnapshotFilename = "";
        }
    }
}
