using AlmeLio.AI.LLMs;
using AlmeLio.MQTT;
using AlmeLio.Objects;
using AlmeLio.Objects.Helpers;
using AlmeLio.Utilities;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using AlmeLio.Enums;
using System.Collections.Concurrent;
using Emgu.CV.Structure;

namespace AlmeLio.AI
{

    public class AIAsker : AIBase
    {
        private static readonly OpenAI OpenAI = new OpenAI();
        private static readonly Claude Claude = new Claude();
        private static readonly Gemini Gemini = new Gemini();
        private static readonly LMStudio LMStudio = new LMStudio();
        private static readonly vLLM vLLM = new vLLM();
        private static readonly Ollama Ollama = new Ollama();

        private System.Threading.Tasks.Task imageProcessor;
        private ConfigurationData.objectsCameraOpenai _obj;

        // On-demand describe requests from MQTT; run through the same pipeline as image.ask.
        private const int MaxQueuedRequests = 4;

        public bool Queue(AskRequest req)
        {
            if (req == null || string.IsNullOrWhiteSpace(req.Prompt))
                return false;
            // Caps the backlog at MaxQueuedRequests; a request arriving when the queue is full is
            // rejected, not queued.
            if (_requests.Count >= MaxQueuedRequests)
                return false;
            // Coalesce: drop a request if one with the same Source is already queued
            // (multi-topic gate can deliver several messages per press).
            foreach (var q in _requests)
            {
                // Requests with an empty Source are never coalesced, only capped.
                if (!string.IsNullOrEmpty(req.Source) && q.Source == req.Source)
                    return false;
            }
            _requests.Enqueue(req);
            return true;
        }

        private DateTime _lastProcess = DateTime.UtcNow;

        private readonly ConcurrentQueue<AskRequest> _requests = new ConcurrentQueue<AskRequest>();


        public string ErrorMessage = "";
        Bgr _overlayColor;
        Bgr _overlayLabelColor;
        string _overlayColorString = "NotSet";
        string _overlayLabelColorString = "NotSet";

        public AIAsker(Objects.Camera camera) : base("ask")
        {
            _camera = camera;
            _obj = _camera.CameraObject.openai;
        }
        string _lastLabels = "";
        string _lastSnapshotFilename = "";

        public override Bgr Color
        {
            get
            {
                // The colour is re-parsed only when the configured string changes; "NotSet" forces
                // the first parse.
                if (_camera.CameraObject.openai.color != _overlayColorString)
                {
                    _overlayColorString = _camera.CameraObject.openai.color;
                    var c1 = Statics.FromHtml(_camera.CameraObject.openai.color);
                    // FromHtml yields RGB while Emgu's Bgr takes blue first, hence the swapped
                    // order.
                    _overlayColor = new Bgr(c1.B, c1.G, c1.R);
                }
                return _overlayColor;

            }
        }
        public override Bgr LabelColor
        {
            get
            {
                if (_camera.CameraObject.openai.labelcolor != _overlayLabelColorString)
                {
                    _overlayLabelColorString = _camera.CameraObject.openai.labelcolor;
                    var c1 = Statics.FromHtml(_camera.CameraObject.openai.labelcolor);
                    _overlayLabelColor = new Bgr(c1.B, c1.G, c1.R);
                }
                return _overlayLabelColor;

            }
        }
        public override bool ShowConfidence
        {
            get
            {
                return false;
            }
        }

        public override int LineWidth
        {
            get
            {
                return 0;
            }
        }

        public override bool Label
        {
            get
            {
                return true;
            }
        }
        public override bool Overlay
        {
            get
            {
                return _camera.CameraObject.openai.overlay;
            }
        }

        public override bool Blur
        {
            get
            {
                return false;
            }
        }

        // Fixed vocabulary the Describe prompt asks the AI to label with, and that
        // action rules match a description against (describematch). Keep in step with
        // DescribePrompt.
        private static readonly string[] DescribeVocabulary =
            {"person", "vehicle", "animal", "package", "fire", "smoke", "nothing"};

        /// <summary>
        /// Parses the optional "KEYWORDS:" header a model may prepend to a describe
        /// result, lowercasing matched vocabulary words onto res.Keywords and stripping
        /// the header from res.Result. Values outside the vocabulary are ignored, and
        /// responses without a valid header (older models) are left untouched.
        /// </summary>
        internal static void ParseDescribeKeywords(AIResult res)
        {
            if (string.IsNullOrEmpty(res?.Result))
                return;
            string text = res.Result.TrimStart();
            if (!text.StartsWith("KEYWORDS:", StringComparison.OrdinalIgnoreCase))
                return;
            int newline = text.IndexOf('\n');
            string header = newline == -1 ? text : text.Substring(0, newline);
            string list = header.Substring("KEYWORDS:".Length);

            var keywords = new List<string>();
            // Only the first line is the header; everything after the first newline is the
            // description. A result that is all header leaves an empty Result.
            foreach (string raw in list.Split(','))
            {
                // Trailing "." or "!" is stripped so "smoke." still matches; matching ignores case
                // but stores the vocabulary's own spelling, once each.
                string token = raw.Trim().Trim('.', '!');
                foreach (string vocab in DescribeVocabulary)
                {
                    if (string.Equals(token, vocab, StringComparison.OrdinalIgnoreCase))
                    {
                        if (!keywords.Contains(vocab))
                            keywords.Add(vocab);
                        break;
                    }
                }
            }
            // Null rather than an empty array when no vocabulary word was found, so callers can
            // tell "no keywords" from "header absent" only by Keywords being null.
            res.Keywords = keywords.Count > 0 ? keywords.ToArray() : null;
            res.Result = newline == -1 ? "" : text.Substring(newline + 1).Trim();
        }

        public async System.Threading.Tasks.Task<AIResult> Describe(byte[] jpeg)
        {
            return await Describe(new List<byte[]> { jpeg }).ConfigureAwait(false);
        }

        public async System.Threading.Tasks.Task<AIResult> Describe(List<byte[]> jpegs)
        {
            if (!Available)
                return null;
            if (jpegs == null || jpegs.Count == 0)
                return null;

            var segments = new List<ArraySegment<byte>>(jpegs.Count);
            foreach (var j in jpegs)
                segments.Add(new ArraySegment<byte>(j));

            var res = await GetLLM().Describe(_camera, segments).ConfigureAwait(false);
            ParseDescribeKeywords(res);

            // Decoding is skipped entirely when no rule listens for aidescribereceived.
            if (!string.IsNullOrEmpty(res?.Result) && AlertProcessor.ActionList("aidescribereceived", _camera).Count > 0)
            {
                // Decode the last image so the alert actions can use it; the decoder
                // goes back to the pool once the alert has been raised.
                Imaging.Decoder decoder = null;
                try
                {
                    decoder = Imaging.DecoderPool.Pool.Get();
                    // With several stills, only the last one is attached to the alert.
                    var decodedMat = decoder.DecodeSingleImage(jpegs[jpegs.Count - 1], 0);
                    await _camera.DoAlert("aidescribereceived", "", res.JSON, res.Result, null, null, null, null,
                        processedFrame: decodedMat).ConfigureAwait(false);
                }
                finally
                {
                    // Returned in finally so a failing decode or alert doesn't leak a pooled
                    // decoder.
                    Imaging.DecoderPool.Pool.Return(decoder);
                }
            }

            return res;
        }



        public void Check(Emgu.CV.Mat frame)
        {
            if (!Available)
            {
                // Draining the run queue even while unavailable or disabled keeps queued work from
                // piling up during backoff.
                DeQueueRun();
                return;
            }

            // On-demand requests (image.ask annotation):
            if (!_requests.IsEmpty)
            {
                // Only one Detect runs at a time; the request stays queued until the previous run
                // finishes.
                if (!Helper.TaskRunning(imageProcessor))
                {
                    if (_requests.TryDequeue(out AskRequest req))
                    {
                        try
                        {
                            // The frame must be captured before the task starts, because Detect
                            // reads CurrentFrame rather than the frame passed in here.
                            CaptureFrame(frame);
                            Logger.LogDebug("Ask AI (on demand: " + req.Source + ")", _camera, "Check");
                            imageProcessor = System.Threading.Tasks.Task.Run(() => Detect(req));
                        }
                        catch (Exception e)
                        {
                            Logger.LogException(e, _camera);
                        }
                    }
                }

                // Service queued requests even when the continuous/periodic ask subsystem is
                // disabled, so MQTT-triggered asks don't pile up.
                if (!_obj.enabled)
                    return;
            }

            // Reached only with an empty queue or when enabled; on-demand requests above are
            // serviced regardless of enabled.
            if (!_obj.enabled)
            {
                DeQueueRun();
                return;
            }

            // In Interval mode the timing check inside Process is the only gate; in other modes
            // NeedsRun decides.
            if (NeedsRun() || _obj.mode == (int)GeminiMode.Interval)
            {
                Process(frame);
            }
            if (_obj.overlay)
            {
                DrawLast(frame);
            }
        }

        public void Process(Emgu.CV.Mat frame)
        {
            if (!Available)
                return;

            // Throttles periodic runs to one per interval seconds and never starts a second run
            // while one is in flight. With interval 30 and a last run at 12:00:00, nothing starts
            // before 12:00:30.
            if (_lastProcess > DateTime.UtcNow.AddSeconds(0 - _obj.interval) || Helper.TaskRunning(imageProcessor))
                return;
            // Stamped before the run starts, so a failing run still waits a full interval before
            // the next try.
            _lastProcess = DateTime.UtcNow;
            try
            {
                CaptureFrame(frame);
                Logger.LogDebug("Ask AI", _camera, "Process");
                imageProcessor = System.Threading.Tasks.Task.Run(() => Detect());
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, _camera);
            }
            DeQueueRun();
        }

        /// <summary>
        /// True while the effective LLM is being throttled (HTTP 429).
        /// Not persisted to the DB.
        /// </summary>
        public bool RateLimited => GetLLM().RateLimited;

        /// <summary>
        /// Whether the Ask subsystem can accept requests now. Clears automatically
        /// while a backoff window is open (<see cref="BackingOff"/>).
        /// </summary>
        public override bool Available => (!BackingOff && Configured);

        /// <summary>
        /// True while in AI backoff after a failure; auto-clears once the retry time passes.
        /// </summary>
        public bool BackingOff => _nextAIRetry > DateTime.UtcNow;

        /// <summary>
        /// The effective provider, as labeled in the Ask tab status line and in
        /// the log: respects <see cref="ConfigurationData.objectsCameraOpenai.provider"/>
        /// when set, otherwise the configured one picked in <see cref="GetLLM"/>.
        /// Empty when the effective provider isn't configured.
        /// </summary>
        public string ProviderName
        {
            get
            {
                GetLLM(); // sets Provider as a side effect
                return Configured ? Provider.ToString() : "";
            }
        }

        /// <summary>
        /// Whether the effective provider (see ProviderName) has what it needs to
        /// make a request: an API key for the cloud providers, always true for the
        /// local servers (their Model may be empty — they have built-in defaults).
        /// </summary>
        public bool Configured
        {
            get
            {
                GetLLM(); // sets Provider as a side effect
                switch (Provider)
                {
                    case AIProvider.OpenAI:
                        return !string.IsNullOrEmpty(Statics.Conf.OpenAI.APIKey);
                    case AIProvider.Claude:
                        return !string.IsNullOrEmpty(Statics.Conf.Claude.APIKey);
                    case AIProvider.Gemini:
                        return !string.IsNullOrEmpty(Statics.Conf.Gemini.APIKey);
                    case AIProvider.vLLM:
                    case AIProvider.Ollama:
                    case AIProvider.LMStudio:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Resolves the LLM for this Ask run. When no provider is explicitly chosen,
        /// the first *configured* provider wins — local servers (LMStudio, Ollama,
        /// vLLM) take precedence over cloud providers. Falls back to OpenAI.
        /// </summary>
        private ILLM GetLLM() 
        {
            AIProvider result = (AIProvider)_obj.provider;
            if (result == AIProvider.None)
            {
                // if none is configured, amend list - the default value is OpenAI
                if (!string.IsNullOrEmpty(Statics.Conf.Claude.APIKey))
                    result = AIProvider.Claude;
                if (!string.IsNullOrEmpty(Statics.Conf.Gemini.APIKey))
                    result = AIProvider.Gemini;
                if (!string.IsNullOrEmpty(Statics.Conf.OpenAI.APIKey))
                    result = AIProvider.OpenAI;

                // Order matters: each later non-empty setting overwrites the earlier one, so
                // LMStudio beats Ollama beats vLLM beats OpenAI beats Gemini beats Claude. Local
                // servers count as configured by Model, cloud ones by APIKey.
                if (!string.IsNullOrEmpty(Statics.Conf.VLLM.Model))
                    result = AIProvider.vLLM;
                if (!string.IsNullOrEmpty(Statics.Conf.Ollama.Model))
                    result = AIProvider.Ollama;
                if (!string.IsNullOrEmpty(Statics.Conf.LMStudio.Model))
                    result = AIProvider.LMStudio;
            }
            // Provider is read by Configured and ProviderName right after this call, so they must
            // call GetLLM first.
            Provider = result;
            switch (result)
            {
                case AIProvider.Claude:
                    return Claude;
                case AIProvider.Gemini:
                    return Gemini;
                case AIProvider.vLLM:
                    return vLLM;
                case AIProvider.LMStudio:
                    return LMStudio;
                case AIProvider.Ollama:
                    return Ollama;
                default:
                    // Also reached when nothing is set at all; Configured then reports false
                    // because OpenAI has no key.
                    return OpenAI;
            }
        }

        private async System.Threading.Tasks.Task Detect(AskRequest req = null)
        {
            try
            {
                var frame = CurrentFrame;
                if (frame == null)
                    return;

                var mode = (ResizeMode)_obj.resizemode;
                using (var highResFrame = await _camera.GetHighResFrame(_obj.usesnapshoturi, frame, mode).ConfigureAwait(false))
                {

                    if (highResFrame.IsEmpty)
                        return;

                    // Always encode for what goes over the wire (normalized); the raw
                    // frame still drives overlay/snapshot/alert draws inside ProcessResults.
                    var jpegDataSegment = EncodeForProvider(highResFrame, mode, !_obj.usesnapshoturi);

                    var LLM = GetLLM();
                    Logger.LogMessage("Calling AI Describe (" + LLM.Name + ")", null, "Detect");

                    // On-demand requests carry their own prompt; otherwise use the camera's.
                    string llmPrompt = req?.Prompt ?? _camera.CameraObject.openai.prompt;
                    bool videoSubmitted = false;

                    // Video is used only for scheduled asks; on-demand requests always go through
                    // Ask so their keyword matching runs on a single-image result.
                    if (LLM is Gemini gemini && req == null && _camera.CameraObject.openai.usevideo)
                    {
                        Mark();
                        AIResult videoRes = await gemini.AskVideo(_camera, highResFrame, llmPrompt).ConfigureAwait(false);
                        await ProcessResults(videoRes);

                        videoSubmitted = true;
                    }

                    if (!videoSubmitted)
                    {
                        Mark();
                        var results = await LLM.Ask(_camera, jpegDataSegment, highResFrame, llmPrompt).ConfigureAwait(false);
                        if (req != null)
                            await ProcessRequestResults(results, req);
                        else
                            await ProcessResults(results);
                    }

                    // Reaching here means the call didn't throw, so any backoff is cleared even if
                    // the result carried an Error.
                    _nextAIRetry = DateTime.MinValue;
                    Failed = false;
                    ErrorMessage = "";
                }
            }
            catch (Exception ex)
            {
                // Show the friendly message when the provider is rate-limited.
                ErrorMessage = GetLLM().RateLimited ? LocRm.GetString("airatelimited") : "";
                SetFailed("Ask AI", ex);
            }
            finally
            {
                // Release our in-flight share of the pooled Mat; it returns to the pool
                // (and its FreeHGlobal is deferred) once the last holder is done with it.
                ReleaseSharedFrame();
            }
        }

        private async System.Threading.Tasks.Task ProcessResults(AIResult result)
        {
            MarkComplete();
            if (result == null)
            {
                Logger.LogMessage("No result returned");
                return;
            }

            if (!string.IsNullOrEmpty(result.Error))
            {
                Logger.LogError(result.Error, _camera);
                return;
            }
            if (string.IsNullOrEmpty(result.Result))
            {
                Logger.LogMessage("No result returned");
                return;
            }
            var or = new OverlayResult();

            // Matching is by whole lowercased list items, so a watched word only matches an item
            // that equals it exactly, not one that contains it.
            var find = _obj.find.ToLowerCaseList();
            var rl = result.Result.ToLowerCaseList();

            var rlist = new List<string>();
            foreach (var s in rl)
            {
                if (!string.IsNullOrEmpty(s) && find.Contains(s))
                    rlist.Add(s);
            }

            // Set even when nothing matched, so a run without matches replaces the previous
            // overlay with an empty one.
            lastResult = or; // in case the image disappears by the time the last status check is carried out. This way the image will remain

            if (rlist.Count > 0)
            {
                var lbls = string.Join(",", rlist);
                bool same = false;
                // _lastLabels is stored wrapped in commas so ",car," can be tested by substring
                // without matching inside ",cart,".
                if (_lastLabels == "," + lbls + ",")
                    same = true;

                or.Areas.Add(new OverlayResult.Area(Size.Empty, 0, 0, 0, 0, _camera) { label = lbls});
                // With norepeatphoto, an identical label set to the previous run skips the
                // snapshot and reuses the last filename in the alerts below.
                if (!same || !_obj.norepeatphoto)
                    _lastSnapshotFilename = Snapshot(result.Frame, or, _obj.snapshots, false, _obj.aisnapshotslabel, _obj.ftpsnapshots, false, _obj.minSnapshotInterval);

                if (AlertProcessor.ActionList("askairecognised", _camera).Count > 0)
                {
                    foreach (var l in rlist)
                    {
                        // With norepeatalert, only labels absent from the previous run alert. With
                        // "car" then "car,person", only "person" alerts the second time.
                        if (!_obj.norepeatalert || !_lastLabels.Contains("," + l + ","))
                            await _camera.DoAlert("askairecognised", l, result.JSON, l, _lastSnapshotFilename, processedFrame: GetProcessedFrame(result.Frame)).ConfigureAwait(false);
                    }
                }

                if (AlertProcessor.ActionList("askairesult", _camera).Count > 0)
                {
                    await _camera.DoAlert("askairesult", "", result.JSON, "", _lastSnapshotFilename, processedFrame: GetProcessedFrame(result.Frame)).ConfigureAwait(false);
                }

                if (_camera.CameraObject.settings.mqttpush)
                {
                    MQTTGateway.ProcessEvent(_camera, "askairecognised", result.Result);
                }

                // Updated after the alerts so the checks above compare against the previous run,
                // not this one.
                _lastLabels = "," + lbls + ",";
            }
            else
                _lastLabels = ""; // reset it so the next match raises alerts again
        }

        /// <summary>
        /// Annotation-driven on-demand ask: match the response (whole lowercased
        /// string for a yes/no question, keywords otherwise) against the queued
        /// request's keyword list, then run the matching action rules “as an alert” —
        /// or, if the annotation named one, ONLY that rule. Plus askairesult once.
        /// </summary>
        private async System.Threading.Tasks.Task ProcessRequestResults(AIResult result, AskRequest req)
        {
            MarkComplete();
            if (result == null)
            {
                Logger.LogMessage("No result returned", _camera);
                return;
            }
            if (!string.IsNullOrEmpty(result.Error))
            {
                Logger.LogError(result.Error, _camera);
                return;
            }

            var answer = result.Result ?? "";
            Logger.LogMessage("Ask AI (" + req.Source + "): " + answer.Shorten(200), _camera);

            // Keywords must be non-null even for yes/no requests, or no actions run.
            if (answer.Length == 0 || req.Keywords == null)
                return;

            var matched = new List<string>();
            if (req.YesNo)
            {
                // The first word is the verdict; the rest is the model's explanation.
                var m = Regex.Match(answer, @"[\p{L}]+");
                // Any ActOn other than "no" acts on "yes".
                string expected = req.ActOn == "no" ? "no" : "yes";
                if (m.Success && m.Value.Equals(expected, StringComparison.OrdinalIgnoreCase))
                {
                    var reason = answer.Substring(m.Index + m.Length)
                        .Trim(' ', '.', ',', ':', ';', '-', '*', '\n', '\r')
                        .Replace(",", " ");
                    // Falls back to the verdict word when the model gave no explanation; the
                    // reason is cut to 120 characters.
                    matched.Add(reason.Length > 0 ? reason.Shorten(120) : expected);
                }
            }
            else
            {
                foreach (var kw in req.Keywords)
                {
                    var k = (kw ?? "").Trim();
                    if (k.Length == 0)
                        continue;
                    // The lookarounds make the keyword match as a whole word even when it has
                    // punctuation, so "cat" doesn't match "cattle" but matches "cat.".
                    if (Regex.IsMatch(answer,
                        @"(?<![\p{L}\p{N}])" + Regex.Escape(k) + @"(?![\p{L}\p{N}])",
                        RegexOptions.IgnoreCase))
                    {
                        matched.Add(k.ToLowerInvariant());
                    }
                }
            }

            if (matched.Count == 0)
                return;

            if (!string.IsNullOrEmpty(req.Rule))
            {
                // Named-rule mode: fire ONLY the annotation's rule — its message and
                // actions — and skip the global askairecognised/askairesult rules.
                var own = AlertProcessor.GatedActions(req.Rule, _camera);
                // If the named rule has no gated actions, nothing fires: the global rules are
                // still skipped.
                if (own.Count > 0)
                {
                    foreach (var m in matched)
                        AlertProcessor.AlertTask(own, "askairecognised", m, m, result.JSON,
                            _camera, null, "", null, null, false, null, GetProcessedFrame(result.Frame));
                }
                return;
            }

            if (AlertProcessor.ActionList("askairecognised", _camera).Count > 0)
            {
                foreach (var m in matched)
                    await _camera.DoAlert("askairecognised", m, result.JSON, m, "",
                        processedFrame: GetProcessedFrame(result.Frame)).ConfigureAwait(false);
            }

            if (AlertProcessor.ActionList("askairesult", _camera).Count > 0)
            {
                await _camera.DoAlert("askairesult", "", result.JSON, "", "",
                    processedFrame: GetProcessedFrame(result.Frame)).ConfigureAwait(false);
            }
        }

        public void Init()
        {
            lastResult = null;
            _lastLabels = "";
            _lastSnapshotFilename = "";
        }
    }
}
