/*
 * Drives licence plate recognition for one camera: frames passed to Check are throttled, captured
 * and handed to a recognizer chosen from the camera's LPR settings, and the recognizer runs as a
 * background task. FinishProcessing takes a finished result, checks each plate's text against a
 * comma-separated known-plate list, saves a snapshot, and raises recognized or not-recognized
 * alerts and an MQTT event. The known list is either literal text from configuration or text
 * downloaded from an http address and cached for a reload interval. Overlay colours and drawing
 * flags are read live from the camera's LPR configuration, and the last result is drawn on each
 * checked frame while the controller is enabled and available.
 */
using AlmeLio.AI.LPRRecognizers;
using AlmeLio.AI.LPRRecognizers.OpenAI;
using AlmeLio.MQTT;
using AlmeLio.Objects;
using AlmeLio.Objects.Helpers;
using AlmeLio.Utilities;
using Emgu.CV;
using Emgu.CV.Structure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace AlmeLio.AI
{
    public class LPRController : AIBase
    {
        /// <summary>
        /// Stopwatch timestamp of the last run that claimed a processing slot; it is read with
        /// Volatile and updated with CompareExchange so concurrent Check calls cannot both start a
        /// run.
        /// </summary>
        private long _lastProcess;

        private ConfigurationData.objectsCameraLpr _obj;

        private ILPRRecognizer? _lprProvider = null;

        /// <summary>
        /// Last converted colour strings; the Bgr values are rebuilt only when the configured
        /// string no longer matches, starting from this sentinel text.
        /// </summary>
        private string _overlayColorString = "NotSet";
        private string _overlayLabelColorString = "NotSet";
        private Bgr _overlayColor;
        private Bgr _overlayLabelColor;

        public bool Installed = true;

        /// <summary>
        /// Running Detect task; Process will not start another run while this task is still
        /// running.
        /// </summary>
        private Task imageProcessor;

        public LPRController(Camera camera) : base("lpr")
        {
            _camera = camera;
            _obj = _camera.CameraObject.lpr;
        }

        private string _plateList;
        /// <summary>
        /// MinValue makes the first PlateList call with a remote address fetch at once.
        /// </summary>
        DateTime _lastPlateList = DateTime.MinValue;

        public override Bgr Color
        {
            get
            {
                // The conversion is redone only when the configured text changes, and FromHtml's
                // result is reordered into Bgr's blue, green, red argument order.
                if (_camera.CameraObject.lpr.color != _overlayColorString)
                {
                    _overlayColorString = _camera.CameraObject.lpr.color;
                    var nc = Statics.FromHtml(_camera.CameraObject.lpr.color);
                    _overlayColor = new Bgr(nc.B, nc.G, nc.R);
                }
                return _overlayColor;
            }
        }

        public override Bgr LabelColor
        {
            get
            {
                if (_camera.CameraObject.lpr.labelcolor != _overlayLabelColorString)
                {
                    _overlayLabelColorString = _camera.CameraObject.lpr.labelcolor;
                    var nc = Statics.FromHtml(_camera.CameraObject.lpr.labelcolor);
                    _overlayLabelColor = new Bgr(nc.B, nc.G, nc.R);
                }
                return _overlayLabelColor;
            }
        }

        public override bool ShowConfidence
        {
            get { return _camera.CameraObject.lpr.showconfidence; }
        }

        public override int LineWidth
        {
            get
            {
                return _camera.CameraObject.lpr.linewidth;
            }
        }

        public override bool Label => _camera.CameraObject.lpr.label;

        public override bool Overlay => _camera.CameraObject.lpr.overlay;

        public override bool Blur => _camera.CameraObject.lpr.blur;

        public ILPRRecognizer? LPRProvider
        {
            get
            {
                var a = _obj.aiident;
                // With no AI servers configured and no identifier set, the agent recognizer is
                // used.
                if (Statics.Conf.AIServers.Count == 0 && String.IsNullOrEmpty(_obj.aiident))
                {
                    a = "agent_ai"; //default to new agent AI
                }
                // Matching ignores case through ToUpper; each case keeps the existing instance
                // when it is already the right type, so recognizer state survives between reads,
                // and builds a new one only when the identifier changes. Any unlisted identifier
                // falls to the default recognizer.
                switch (a.ToUpper())
                {
                    case "AGENT_AI":
                        if (_lprProvider is AgentLPRRecognizer)
                        {
                            return _lprProvider;
                        }
                        _lprProvider = new AgentLPRRecognizer(_camera, this);
                        break;
                    case "PLATERECOGNIZER":
                        if (_lprProvider is PlateRecognizer)
                        {
                            return _lprProvider;
                        }
                        _lprProvider = new PlateRecognizer(_camera, this);
                        break;
                    case "GEMINI":
                        if (_lprProvider is GeminiRecognizer)
                        {
                            return _lprProvider;
                        }
                        _lprProvider = new GeminiRecognizer(_camera, this);
                        break;
                    case "OPENAI":
                        if (_lprProvider is OpenAIRecognizer)
                        {
                            return _lprProvider;
                        }
                        _lprProvider = new OpenAIRecognizer(_camera, this);
                        break;
                    case "VLLM":
                        if (_lprProvider is vLLMRecognizer)
                        {
                            return _lprProvider;
                        }
                        _lprProvider = new vLLMRecognizer(_camera, this);
                        break;
                    case "LMSTUDIO":
                        if (_lprProvider is LMStudioRecognizer)
                        {
                            return _lprProvider;
                        }
                        _lprProvider = new LMStudioRecognizer(_camera, this);
                        break;
                    case "OLLAMA":
                        if (_lprProvider is OllamaRecognizer)
                        {
                            return _lprProvider;
                        }
                        _lprProvider = new OllamaRecognizer(_camera, this);
                        break;
                    default:
                        if (_lprProvider is CodeProjectRecognizer)
                        {
                            return _lprProvider;
                        }
                        _lprProvider = new CodeProjectRecognizer(_camera, this);
                        break; ;
                }
                // Reached only when a new recognizer was created, so switching recognizers clears
                // an earlier failure.
                Failed = false;
                return _lprProvider;
            }
        }

        public bool Available
        {
            get
            {
                // While a retry time is still pending, the controller reports unavailable without
                // asking the recognizer.
                if (_nextAIRetry > DateTime.UtcNow)
                {
                    return false;
                }
                return LPRProvider.Available;
            }
        }

        private async Task Detect()
        {
            // Yield makes Detect return to Process at once, so imageProcessor is assigned before
            // the recognition work continues asynchronously.
            await Task.Yield();

            try
            {
                var frame = CurrentFrame;
                if (frame == null)
                {
                    return;
                }

                // The agent recognizer gets the captured frame directly, with no encoded payload
                // and no high-resolution fetch.
                if (LPRProvider is AgentLPRRecognizer agentProvider)
                {
                    Mark();
                    await agentProvider.Process(null, frame);
                    return;
                }

                var resizeMode = (Enums.ResizeMode)_obj.resizemode;
                // Other recognizers work on a frame fetched through the camera, which is disposed
                // when Detect ends.
                using var f = await _camera.GetHighResFrame(_obj.usesnapshoturi, frame, resizeMode).ConfigureAwait(false);
                if (f.IsEmpty)
                {
                    return;
                }

                // The last argument is true only when the frame did not come from the snapshot
                // address.
                var dat = EncodeForProvider(f, resizeMode, !_obj.usesnapshoturi);

                Mark();
                await LPRProvider.Process(dat, f).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                SetFailed("LPR", ex);
            }
            finally
            {
                // Runs on every path, including early returns and exceptions, so the captured
                // frame is always released.
                ReleaseSharedFrame();
            }
        }

        private bool Process(Mat frame)
        {
            if (!Available)
            {
                return false;
            }

            var intervalSeconds = _obj.interval;

            // This is an exact lower-case match. processrate is taken as runs per second and
            // replaces interval, so 4 gives 0.25 s between runs.
            if (_obj.aiident == "agent_ai" && _obj.processrate > 0)
                intervalSeconds = 1.0 / _obj.processrate;

            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            // Seconds become stopwatch ticks: if Frequency were 10,000,000, a 0.25 s interval
            // would be 2,500,000 ticks.
            long interval = (long)(intervalSeconds * System.Diagnostics.Stopwatch.Frequency);
            long last = System.Threading.Volatile.Read(ref _lastProcess);

            // Skips the frame when the interval has not elapsed or the previous Detect is still
            // running.
            if (now - last < interval || Helper.TaskRunning(imageProcessor))
            {
                return false;
            }
            // Only a caller whose read of the last timestamp is still current wins the slot; the
            // others return false.
            if (System.Threading.Interlocked.CompareExchange(ref _lastProcess, now, last) != last)
            {
                return false;
            }

            try
            {
                // The frame is captured before Detect starts because Detect reads CurrentFrame.
                CaptureFrame(frame);
                imageProcessor = Detect();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, _camera);
            }

            DeQueueRun();
            return true;
        }


        public void Check(Mat frame)
        {
            // When disabled or unavailable, any queued run request is dropped and no overlay is
            // drawn.
            if (!_obj.enabled || !Available)
            {
                DeQueueRun();
                return;
            }
            // Mode 2 bypasses NeedsRun so every frame is offered to Process, which still applies
            // its throttle.
            if (NeedsRun() || _obj.mode == 2)
            {
                if (Process(frame))
                {
                    DeQueueRun();
                }
            }

            // Draws the previous result on each frame that gets here, whether or not a new run
            // started.
            DrawLast(frame);
        }

        public async Task FinishProcessing(Mat f, OverlayResult ores, string json, List<AlertTag> alertTags)
        {
            MarkComplete();
            lastResult = ores;
            Failed = false;

            string _plates = await PlateList().ConfigureAwait(false);

            // Commas around every entry make lookups match whole entries: the list "ab 123, xyz9"
            // gives ",,AB123,XYZ9,,", so "ab123" matches ",AB123," while "AB12" matches nothing.
            var knownPlates = ("," + _plates + ",");

            List<AlertTag> unknownPlates = [];
            foreach (var plate in alertTags)//check the list
            {
                // Found is set on each tag in place, so the alert filters below and any later
                // users of alertTags see it.
                plate.Found = knownPlates.Contains("," + plate.Text.ToUpperInvariant() + ",");
                if (!plate.Found)
                {
                    unknownPlates.Add(plate);
                }
            }
            // The snapshot is taken even when no plates were read.
            string filename = Snapshot(f, ores, _obj.snapshots, _obj.norepeatphoto, _obj.aisnapshotslabel, _obj.ftpsnapshots, _obj.aicrop, _obj.minSnapshotInterval);
            if (alertTags.Count > 0)
            {
                // Raised whenever any plate was read, carrying only the known tags, and only if
                // actions exist for this event.
                if (AlertProcessor.ActionList("licenseplaterecognized", _camera).Count > 0)
                {
                    await _camera.DoAlert("licenseplaterecognized", "", json, "", filename, null, [.. alertTags.Where(p => p.Found)], null, GetProcessedFrame(f)).ConfigureAwait(false);
                }
                if (_camera.CameraObject.settings.mqttpush)
                {
                    MQTTGateway.ProcessEvent(_camera, "licenseplaterecognized", json);
                }
            }

            if (unknownPlates.Count > 0)
            {
                if (AlertProcessor.ActionList("licenseplatenotrecognized", _camera).Count > 0)
                {
                    // Carries only the tags that were not found in the list.
                    await _camera.DoAlert("licenseplatenotrecognized", "", json, "", filename, null, [.. alertTags.Where(p => !p.Found)], null, GetProcessedFrame(f)).ConfigureAwait(false);
                }
            }
        }

        public void Init()
        {
            // Clearing lastResult stops DrawLast from drawing an earlier result.
            lastResult = null;
        }

        public async Task<string> PlateList()
        {
            string l = _obj.platelist.Trim();
            // A value starting with http in any case is treated as an address to download the list
            // from.
            if (l.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                // Refetches only when the last attempt is older than reloadinterval seconds; with
                // 300, a call 301 s after the last attempt fetches again.
                if (_lastPlateList < DateTime.UtcNow.AddSeconds(0 - _obj.reloadinterval))
                {
                    // The timestamp is set before the request, so a failed fetch also waits a full
                    // interval before the next try.
                    _lastPlateList = DateTime.UtcNow;
                    using var wc = new ImpatientHttpClient(10000, null, true);
                    try
                    {
                        var pl = await wc.GetStringAsync(new Uri(l)).ConfigureAwait(false);
                        _plateList = l = pl;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex, _camera);
                        // On failure the previous download is used; before any success that is
                        // null, which FormatPlates turns into an empty list.
                        l = _plateList;
                    }
                }
                else
                {
                    l = _plateList;
                }
            }

            return "," + FormatPlates(l) + ",";

        }

        public string FormatPlates(string plates)
        {
            if (plates == null)
                plates = "";

            plates = plates.Replace(" ", "").ToUpperInvariant();
            // Without normalize, only spaces are removed and letters upper-cased.
            if (!_obj.normalize)
                return plates;

            // Look-alike letters become digits, so "bos 12" becomes "BOS12" and then "80512".
            return plates.Replace("B", "8").Replace("O", "0").Replace("I", "1").Replace("Z", "2").Replace("S", "5").Replace(" ", "");
        }
    }
}
