/*
 * Runs object detection for one camera and turns its results into overlays, snapshots and alerts.
 * Check takes each frame and stops early if detection is disabled or the provider is unavailable.
 * Otherwise it calls Process, which throttles by a minimum interval, captures the frame and starts
 * Detect in the background without awaiting it. Detect sends either the captured frame to the
 * agent recognizer or a high-resolution encoded frame to an ObjectRecognizer, then passes the
 * results to FinishProcessing. FinishProcessing filters detections through label, alert-zone,
 * confidence, motion, static-object and optional feedback-embedding checks, stores lastResult for
 * DrawLast, updates the static history and raises alerts.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using AlmeLio.AI.Models;
using AlmeLio.AI.ONNX;
using AlmeLio.AI.ObjectRecognizers;
using AlmeLio.Analyzers;
using AlmeLio.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AlmeLio.AI
{
    public class ObjectController : AIBase
    {
        /// <summary>
        /// Stopwatch timestamp of the last dispatched run. Process reads it with Volatile.Read and
        /// advances it with a compare-exchange, so when two callers see the same value only one of
        /// them starts a run.
        /// </summary>
        long _lastProcess;
        /// <summary>
        /// Cached reference to the camera's objectdetect settings, taken in the constructor. Every
        /// read goes through it, so edits to that same object are seen without re-reading the
        /// camera.
        /// </summary>
        ConfigurationData.objectsCameraObjectdetect _obj;
        /// <summary>
        /// Recognizer chosen by ObjectProvider. It is cached by its type rather than by server
        /// ident.
        /// </summary>
        private IObjectRecognizer _objectProvider;
        /// <summary>
        /// A static-history entry that no detection has matched for this many seconds is dropped at
        /// the end of a FinishProcessing run.
        /// </summary>
        private const double StaticEntryExpirySeconds = 30d;
        /// <summary>
        /// Two boxes are compared as the same static object only when the smaller area is at least
        /// half the larger. For example, 100 vs 180 square pixels gives 0.56 and is compared, while
        /// 100 vs 250 gives 0.4 and is skipped.
        /// </summary>
        private const double StaticMinSizeRatio = 0.5d;
        /// <summary>
        /// One remembered box of a detection treated as stationary. Its time and rectangle are
        /// refreshed each time a new detection matches it.
        /// </summary>
        private sealed class StaticObservation
        {
            public DateTime LastSeenUtc;
            public System.Drawing.Rectangle Rect;
        }

        /// <summary>
        /// Bgr versions of the configured overlay colours. They are rebuilt only when the
        /// configured string changes.
        /// </summary>
        private Bgr _overlayColor;
        private Bgr _overlayLabelColor;
        /// <summary>
        /// Background task of the current Detect run. Process refuses to start another run while
        /// Helper.TaskRunning reports this one still running.
        /// </summary>
        private Task imageProcessor;
        /// <summary>
        /// Set by Process just before Detect starts and read by that run's FinishProcessing; when
        /// true, the moving-only gate is skipped for that run. It is volatile because it is written
        /// on the caller's thread and read on the detection task.
        /// </summary>
        private volatile bool _gateBypassRun;
        // How much of a detection's area must fall inside motion-containing regions to count as
        // "in a moving area" (region gate). Keeps detections whose box only clips a region edge out.
        private const double MotionGateMinOverlap = 0.25d;
        // Region-free fallback gate: minimum fraction of the detection box that must contain
        // motion pixels. Looser than the region gate.
        private const double MotionGateMinMaskCoverage = 0.02d;
        // Absolute floor on motion pixels under the detection box for the region-free fallback
        // gate, so a tiny CountNonZero on a near-empty sample can't pass.
        private const int MotionGateMinMaskPixels = 4;
        // Feedback embedding: minimum crop side (in frame pixels) before spending an ONNX
        // inference on it - slivers from a clipped detection aren't worth embedding.
        private const int MinFeedbackCropSize = 48;
        // "Detections were suppressed" trail-off alert pacing.
        private DateTime _lastFilteredAlert = DateTime.MinValue;
        private const int FilteredAlertIntervalSeconds = 120;

        /// <summary>
        /// Last converted colour strings. The Color and LabelColor properties compare the
        /// configuration against these and convert again only on a change, so the first read
        /// converts unless the configured string equals this initial value.
        /// </summary>
        private string _overlayColorString = "NotSet";
        private string _overlayLabelColorString = "NotSet";

        public bool Installed = true;
        /// <summary>
        /// Provider ident that, when non-empty, replaces whatever ObjectProvider would otherwise
        /// resolve.
        /// </summary>
        private string _overrideAI = "";
        /// <summary>
        /// Passes the "objectdetect" key to the base and keeps aiProvider as the override ident.
        /// </summary>
        public ObjectController(Objects.Camera camera, string aiProvider = "") : base("objectdetect")
        {
            _camera = camera;
            _obj = _camera.CameraObject.objectdetect;
            _overrideAI = aiProvider;
        }

        readonly List<StaticObservation> _staticHistory = new();
        
        /// <summary>
        /// The configured aiident is kept only if an AI server with that ident exists
        /// (case-insensitive); otherwise it falls back to agent_ai, including when no servers are
        /// configured at all. A non-empty override then wins over both. For example, aiident "gpu1"
        /// with only server "cpu1" resolves to agent_ai unless an override is set.
        /// </summary>
        public IObjectRecognizer ObjectProvider
        {
            get
            {
                string id = _obj.aiident;
                //use agent ai for backward compatibility
                if (Statics.Conf.AIServers.Count == 0 && string.IsNullOrEmpty(_obj.aiident))
                {
                    id = "agent_ai";
                }
                else if (!Statics.Conf.AIServers.Any(p => p.ident.Equals(id, StringComparison.CurrentCultureIgnoreCase)))
                {
                    id = "agent_ai";
                }

                if (!string.IsNullOrEmpty(_overrideAI))
                {
                    id = _overrideAI;
                }

                // Only the kind of recognizer depends on the id: any id other than agent_ai yields
                // an ObjectRecognizer, and an existing one of the required type is returned as is.
                // Building a new one clears Failed so the fresh provider starts out usable.
                if (id.ToUpper() == "AGENT_AI")
                {
                    if (_objectProvider is AgentObjectRecognizer)
                        return _objectProvider;

                    _objectProvider = new AgentObjectRecognizer(_camera, this);
                    Failed = false;
                    return _objectProvider;
                }
                else
                {
                    if (_objectProvider is ObjectRecognizer)
                    {
                        return _objectProvider;
                    }

                    _objectProvider = new ObjectRecognizer(_camera, this);
                    Failed = false;
                    return _objectProvider;
                }
            }
        }

        /// <summary>
        /// Returns false while the retry time in _nextAIRetry still lies ahead. Otherwise it defers
        /// to the provider, which reading ObjectProvider may construct first.
        /// </summary>
        public bool Available
        {
            get
            {          
                if (_nextAIRetry > DateTime.UtcNow)
                {
                    return false;
                }

                return ObjectProvider.Available;
            }
        }

        /// <summary>
        /// Converted lazily: the System.Drawing.Color parsed from the HTML string is reordered into
        /// Emgu's blue, green, red component order.
        /// </summary>
        public override Bgr Color
        {
            get
            {
                if (_camera.CameraObject.objectdetect.color != _overlayColorString)
                {
                    _overlayColorString = _camera.CameraObject.objectdetect.color;
                    System.Drawing.Color drawColor = Statics.FromHtml(_camera.CameraObject.objectdetect.color);
                    _overlayColor = new Bgr(drawColor.B, drawColor.G, drawColor.R);
                }
                return _overlayColor;
            }
        }
        public override Bgr LabelColor
        {
            get
            {
                if (_camera.CameraObject.objectdetect.labelcolor != _overlayLabelColorString)
                {
                    _overlayLabelColorString = _camera.CameraObject.objectdetect.labelcolor;
                    System.Drawing.Color drawColor = Statics.FromHtml(_camera.CameraObject.objectdetect.labelcolor);
                    _overlayLabelColor = new Bgr(drawColor.B, drawColor.G, drawColor.R);
                }
                return _overlayLabelColor;
            }

        }
        /// <summary>
        /// The remaining overlay settings are read straight from the camera configuration on each
        /// access.
        /// </summary>
        public override bool ShowConfidence
        {
            get
            {
                return _camera.CameraObject.objectdetect.showconfidence;
            }
        }

        public override int LineWidth
        {
            get
            {
                return _camera.CameraObject.objectdetect.linewidth;
            }
        }

        public override bool Label
        {
            get
            {
                return _camera.CameraObject.objectdetect.label;
            }

        }

        public override bool Overlay
        {

            get
            {
                return _camera.CameraObject.objectdetect.overlay;
            }
        }

        public override bool Blur
        {

            get
            {
                return _camera.CameraObject.objectdetect.blur;
            }
        }



        /// <summary>
        /// Task.Yield returns control to Process at once, so the provider call runs asynchronously
        /// while Check goes on to draw the last result.
        /// </summary>
        async Task Detect()
        {
            await Task.Yield();

            // The shared frame is released once detection completes.
            try
            {
                // CurrentFrame holds the frame captured by Process. A null frame ends the run, and
                // the finally block still releases it.
                Mat m = CurrentFrame;
                if (m == null)
                    return;

                // The agent recognizer gets the captured frame itself with no encoded bytes, and
                // its results are evaluated against that same frame.
                if (ObjectProvider is AgentObjectRecognizer a)
                {
                    Mark();
                    List<Models.ObjectResponse.FoundObject> results = await a.Process(null, m);
                    if (results != null)
                    {
                        await FinishProcessing(results, m, this._obj.findobject.ToLowerCaseList()).ConfigureAwait(false);
                    }
                }

                else
                {
                    // Other providers get a frame from GetHighResFrame (optionally from the
                    // snapshot URI, resized per the configured mode) plus encoded bytes of it.
                    // Their detection coordinates are therefore in that frame's space.
                    Enums.ResizeMode resize = (Enums.ResizeMode)_obj.resizemode;

                    Mat resized;
                    resized = await _camera.GetHighResFrame(_obj.usesnapshoturi, m, resize).ConfigureAwait(false);
                    try
                    {
                        if (!resized.IsEmpty)
                        {
                            var bytes = EncodeForProvider(resized, resize, !_obj.usesnapshoturi);

                            Mark();
                            List<Models.ObjectResponse.FoundObject> results = await ObjectProvider.Process(bytes, resized).ConfigureAwait(false);
                            if (results != null)
                            {
                                await FinishProcessing(results, resized, this._obj.findobject.ToLowerCaseList()).ConfigureAwait(false);
                            }
                        }
                    }
                    finally
                    {
                        // resized is owned here and is disposed whether processing succeeds or
                        // throws.
                        resized?.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while fetching, encoding or recognising marks the controller failed
                // under the "ObjectRecognizer" name instead of escaping the background task.
                SetFailed("ObjectRecognizer", ex);
            }
            finally
            {
                // Always releases the frame captured by Process, including after the early return
                // on a null frame.
                ReleaseSharedFrame();
            }
        }
        /// <summary>
        /// Returns true only when a run was actually dispatched; every other path returns false
        /// without side effects.
        /// </summary>
        private bool Process(Mat frame)
        {
            if (!Available)
                return false;

                // Minimum spacing between runs, in seconds. When the configured aiident is exactly
                // "agent_ai" and processrate is positive, the rate replaces the interval, so
                // processrate 4 gives 0.25 s.
                double min = _obj.interval;
                if (_obj.aiident == "agent_ai")
                {
                    if (_obj.processrate > 0)
                    {
                        min = 1.0d / _obj.processrate;
                    }
                }


            long now = Stopwatch.GetTimestamp();
            // Converted to Stopwatch ticks. With an interval of 2 s and a Frequency of 10,000,000
            // per second, runs must be at least 20,000,000 ticks apart.
            long minTicks = (long)(min * Stopwatch.Frequency);
            long readLast = Volatile.Read(ref _lastProcess);
            if (now - readLast < minTicks) return false;
            if (Helper.TaskRunning(imageProcessor)) return false;
            // The compare-exchange claims the slot. If another thread advanced _lastProcess since
            // readLast was taken, this call backs off instead of dispatching a second run.
            if (Interlocked.CompareExchange(ref _lastProcess, now, readLast) != readLast) return false;

            try
            {
                // Decoder frame is reused on the next pull; capture it for the long-running provider call
                // (released by Detect()'s finally).
                CaptureFrame(frame);
                // Consume the gate bypass this run was dispatched with
                _gateBypassRun = ConsumeMotionGateBypass();
                // The task is stored rather than awaited; the running check above reads it on
                // later calls.
                imageProcessor = Detect();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, _camera, "Process", false);
            }
            DeQueueRun();
            return true;
        }

        /// <summary>
        /// With detection disabled or the provider unavailable, Check calls DeQueueRun and returns
        /// without drawing the last result.
        /// </summary>
        public void Check(Mat frame)
        {
            if (!_obj.enabled)
            {
                DeQueueRun();
                return;
            }

            if (!Available)
            {
                DeQueueRun();
                // While the AI is unavailable and the camera reports activity, mode 0 with motion
                // pass-through raises an "ai down" alert. The returned task is not awaited.
                if(_camera.ActivityDetected && _obj.motionpassthrough && _obj.mode == 0)
                { _camera.DoAlert("alert", "ai down", "", ""); }
                return;
            }

            // Mode 2 dispatches whenever Process's own throttle allows, regardless of NeedsRun.
            if (NeedsRun() || _obj.mode == 2)
            {
                if (Process(frame))
                {
                    DeQueueRun(); 
                }
            }
            // Draws the most recent lastResult onto the frame on every available pass, whether or
            // not a new run started.
            DrawLast(frame);
        }

        /// <summary>
        /// This and the instance Translate delegate to the current provider, so calling them may
        /// create one.
        /// </summary>
        public string ClassesJSON(string lc)
        {
            return ObjectProvider.ClassesJSON(lc); 
        }

        /// <summary>
        /// Commas become underscores before lookup. For example, "a,b" is looked up as "ai_a_b" in
        /// the configured language and falls back to "a_b".
        /// </summary>
        internal static string Translate(string label)
        {
            var s = label.Replace(",", "_");
            return LocRm.GetWebString("ai_" + s, Statics.Conf.Language, s);
        }

        public string Translate(string classes, string lc, out string valueList)
        {
            return ObjectProvider.Translate(classes, lc, out valueList);
        }

        /// <summary>
        /// Evaluates one result batch against frame f; detection coordinates are read in f's real
        /// size.
        /// </summary>
        internal async Task FinishProcessing(List<Models.ObjectResponse.FoundObject> objects, Mat f, List<string> labelsToFind)
        {
            MarkComplete();
            

            var ores = new OverlayResult();
            var foundLabels = new List<string>();
            var foundTags = new List<AlertTag>();
            var processedJson = "";
            Failed = false;

            if (objects != null)
            {
                // tol is the static-similarity tolerance, clamped to 0.05–0.95: statictolerance 3
                // gives 0.05 and 40 gives 0.4.
                var checkStatic = _camera.CameraObject.objectdetect.ignorestatics;
                double tol = 0;
                var nowUtc = DateTime.UtcNow;
                List<OverlayResult.Area> newStaticEntries = null;

                if (checkStatic)
                {
                    tol = Math.Min(0.95, Math.Max(0.05, _camera.CameraObject.objectdetect.statictolerance / 100.0));
                    newStaticEntries = new List<OverlayResult.Area>();
                   
                }

                // Moving-only gating is skipped for a run that Process dispatched with a consumed
                // bypass.
                bool checkMotion = _obj.movingonly && !_gateBypassRun;
                List<System.Drawing.Rectangle> motionRegions = null;
                Mat motionMask = null;
                if (checkMotion)
                {
                    var analyzer = _camera.Analyzer;
                    motionRegions = analyzer?.Regions;
                    if (motionRegions == null && analyzer != null)
                    {
                        // Gating source has no region model: overlap the detection
                        // box with the motion mask instead.
                        var maskMat = new Mat();
                        if (analyzer.GetMotionMask(maskMat) && !maskMat.IsEmpty)
                        {
                            motionMask = maskMat;
                        }
                        else
                        {
                            maskMat.Dispose();
                        }
                    }
                    // With no regions and no mask, the gate is switched off for this batch, so
                    // detections pass instead of all being dropped.
                    if (motionRegions == null && motionMask == null)
                    {
                        checkMotion = false;
                    }
                }

                // Detection feedback learning: embed each candidate crop (in-gate, positively
                // detected, labels-to-find matched) and suppress look-alikes of user-rejected
                // detections. Gated on the camera's feedback setting and on not running restricted.
                bool feedbackActive = _obj.feedback && !Statics.Restricted;
                // feedbackFrame and motionMask are owned by this method and disposed once the
                // batch has been evaluated.
                Mat feedbackFrame = null;
                List<SQL.DetectionEmbedding> feedbackEmbeddings = feedbackActive ? new List<SQL.DetectionEmbedding>() : null;

                // Gate pass first; only detections that pass it go on to the embedding model.
                var candidates = new List<(OverlayResult.Area area, AlertTag alertTag, string label, string aliasLabel, Models.ObjectResponse.FoundObject detection)>();
                // The order of checks matters. Labels not being looked for and boxes outside alert
                // zones are dropped entirely: not drawn and not remembered as static. Later checks
                // only set area.ignore, so those boxes still go into the overlay and can still
                // enter the static history.
                foreach (var obj in objects)
                {
                    // Confidence as a whole percentage, compared with the configured limit in the
                    // same units: 0.874 becomes 87.
                    int confidence = Convert.ToInt32(obj.confidence * 100.0f);
                    string label = obj.label.ToLowerInvariant().Trim();
                    if (!labelsToFind.Contains(label)) continue;

                    string aliasLabel = Translate(label);
                    var area = new OverlayResult.Area(YUVTools.Processing.RealSize(f), obj.x_min, obj.x_max, obj.y_min, obj.y_max, _camera)
                    {
                        label = aliasLabel,
                        rawLabel = label,
                        confidence = confidence
                    };

                    var at = new AlertTag(label)
                    {
                        Alias = aliasLabel.Trim().ToLowerInvariant()
                    };

                    // CheckAlertZones fills at with the zones the box hits; those zones are copied
                    // onto the detection for the serialized JSON.
                    if (!Helper.CheckAlertZones(area.rect, _camera.CameraObject, YUVTools.Processing.RealSize(f), ref at, _camera.CameraObject.objectdetect.checkCorners))
                    {
                        Logger.LogDebug("Ignored " + aliasLabel + " - not in alert zone", _camera);
                        obj.ignored = true;
                        continue;
                    }
                    obj.zones = at.Zones;

                    if (confidence < _obj.confidence)
                    {
                        Logger.LogDebug("Ignored " + aliasLabel + " - below confidence limit", _camera);
                        area.ignore = true;
                        obj.ignored = true;
                    }

                    // The motion test is skipped for boxes already ignored for low confidence.
                    if (checkMotion && !area.ignore && !InMotionArea(area.rect, YUVTools.Processing.RealSize(f), motionRegions, motionMask))
                    {
                        Logger.LogDebug("Ignored " + aliasLabel + " - not in a moving region", _camera);
                        obj.not_moving = true;
                        area.ignore = true;
                    }

                    bool foundOnStatic = false;
                    if (checkStatic)
                    {
                        // A match refreshes the entry's time and rectangle, so an object that
                        // keeps appearing in roughly the same place stays suppressed beyond the
                        // 30-second expiry. This batch's new entries are added only after the
                        // loop, so detections within one batch never match each other.
                        foreach (var h in _staticHistory)
                        {
                            // Areas are computed as long so that width times height cannot
                            // overflow int.
                            long areaA = (long)area.rect.Width * area.rect.Height;
                            long areaB = (long)h.Rect.Width * h.Rect.Height;

                            if (areaA <= 0 || areaB <= 0) continue;
                            if (Math.Min(areaA, areaB) / (double)Math.Max(areaA, areaB) < StaticMinSizeRatio)
                                continue; //too far apart in size to be the same object

                            if (area.rect.IsSimilarTo(h.Rect, tol))
                            {
                                obj.is_static = true;
                                Logger.LogDebug("Ignored " + label + " - static", _camera);
                                area.ignore = true;
                                h.LastSeenUtc = nowUtc;
                                h.Rect = area.rect;
                                foundOnStatic = true;
                                break;
                            }
                        }
                    }

                    // candidate for the (optional) feedback embedding pass below
                    if (!area.ignore)
                    {
                        candidates.Add((area, at, label, aliasLabel, obj));
                    }

                    ores.Areas.Add(area);
                    // Any box not matched to the history is remembered, including boxes ignored
                    // for confidence or motion. For example, a car found in two consecutive runs
                    // at a similar spot passes the first time and is suppressed as static the
                    // second time.
                    if (checkStatic && !foundOnStatic)
                    {                        
                        newStaticEntries.Add(area);
                    }
                }

                // Feedback matching: anything a veto suppresses drops out of foundLabels.
                if (feedbackActive && candidates.Count > 0)
                {
                    // Converted once for all candidates; the embeddings come back in candidate
                    // order.
                    feedbackFrame = new Mat();
                    // The frame is I420 here; the embedding model takes RGB.
                    CvInvoke.CvtColor(f, feedbackFrame, ColorConversion.Yuv2RgbI420);
                    var fItems = new List<Models.ObjectResponse.FoundObject>(candidates.Count);
                    foreach (var candidate in candidates)
                    {
                        fItems.Add(candidate.detection);
                    }
                    float[][] fEmbeddings = await GetDetectionEmbeddings(feedbackFrame, fItems).ConfigureAwait(false);
                    var fModelIdent = ModelDefinition.EmbeddingModelIdent;
                    for (int ci = 0; ci < candidates.Count; ci++)
                    {
                        // Index ci lines up because GetDetectionEmbeddings returns one slot per
                        // item, in the order given.
                        var emb = fEmbeddings[ci];
                        if (emb == null) continue; // crop too small / model unavailable / per-crop failure

                        var (area, at, label, aliasLabel, detection) = candidates[ci];
                        // A fresh ident links the stored vector to this detection in the
                        // serialized JSON. Detections without an embedding get no emb_id here.
                        detection.emb_id = Guid.NewGuid().ToString();
                        feedbackEmbeddings.Add(new SQL.DetectionEmbedding
                        {
                            Ident = detection.emb_id,
                            Vector = System.Text.Json.JsonSerializer.Serialize(emb)
                        });

                        // The veto is decided per camera, label and embedding-model ident; the
                        // similarity it returns is used only in the log line.
                        var (vetoed, hitSim) = Statics.Feedback.ShouldVeto(emb, _camera.CameraObject.id, label, fModelIdent);
                        if (vetoed)
                        {
                            detection.vetoed = true;
                            area.ignore = true;
                            Logger.LogDebug($"Suppressed {aliasLabel} - matches rejected detections ({hitSim:0.00})", _camera);
                        }
                    }
                }

                // foundTags keeps one tag per surviving detection, while foundLabels keeps each
                // label once. For example, two people and a car give three tags and the labels
                // "person,car".
                foreach (var candidate in candidates)
                {
                    if (!candidate.area.ignore)
                    {
                        foundTags.Add(candidate.alertTag);
                        if (!foundLabels.Contains(candidate.label))
                        {
                            foundLabels.Add(candidate.label);
                        }
                    }
                }

                ((IDisposable)feedbackFrame)?.Dispose();
                ((IDisposable)motionMask)?.Dispose();

                // One write for the batch instead of a DB round trip per
                // confirmed detection.
                if (feedbackEmbeddings?.Count > 0)
                {
                    await SQL.AgentDatabase.Database.AddDetectionEmbeddings(feedbackEmbeddings).ConfigureAwait(false);
                }

                // Every detection, ignored or not, gets the frame size and is serialized with its
                // ignored, not_moving, is_static and vetoed flags. The JSON therefore records why
                // each detection was dropped.
                var realSize = YUVTools.Processing.RealSize(f);
                foreach (var obj in objects)
                {
                    obj.frame_w = realSize.Width;
                    obj.frame_h = realSize.Height;
                }
                processedJson = System.Text.Json.JsonSerializer.Serialize(objects);
                // lastResult is what DrawLast draws on each Check until the next batch replaces
                // it.
                lastResult = ores;

                if (ores.Areas.Count > 0 && _camera.HasPendingAIAttach)
                {
                    // The overlay is drawn on a clone, so f itself stays unmarked for the snapshot
                    // and alerts that follow.
                    using (var attachFrame = f.Clone())
                    {
                        DrawLast(attachFrame);
                        await _camera.TryAttachAIToRecentAlert(processedJson, _camera.GetBase64(attachFrame, 512)).ConfigureAwait(false);
                    }
                }

                // Expired entries are removed before this batch's new ones are added; entries
                // refreshed in this batch carry nowUtc and survive. Turning ignorestatics off
                // empties the history, so old entries cannot suppress anything once it is turned
                // back on.
                if (checkStatic)
                {
                    var expiryThreshold = nowUtc.AddSeconds(-StaticEntryExpirySeconds);
                    _staticHistory.RemoveAll(o => o.LastSeenUtc < expiryThreshold);
                    foreach (var a in newStaticEntries)
                    {
                        _staticHistory.Add(new StaticObservation { LastSeenUtc = nowUtc, Rect = a.rect });
                    }
                }
                else
                {
                    if (_staticHistory.Count > 0) 
                    { 
                        _staticHistory.Clear(); 
                    }
                }

                var tags = string.Join(",", foundLabels);
                // Snapshot is called for every batch with the overlay result and snapshot
                // settings; its returned filename is attached to the alerts below.
                var filename = Snapshot(f, ores, _obj.snapshots, _obj.norepeatphoto, _obj.aisnapshotslabel, _obj.ftpsnapshots, _obj.aicrop, _obj.minSnapshotInterval);

                // Presence tags, the objectfound alert and the MQTT push happen only when at least
                // one label survived every gate. The alert is skipped when no action consumes it,
                // but the MQTT event does not depend on that.
                if (foundLabels.Count > 0)
                {
                    _camera.WriteBuffer.SetTagsPresence(tags);
                    // Skip the alert when no enabled action will consume it.
                    if (Objects.Helpers.AlertProcessor.ActionList("objectfound", _camera).Count > 0)
                    {
                        await _camera.DoAlert("objectfound", tags, processedJson, "", filename, null, foundTags, null, GetProcessedFrame(f)).ConfigureAwait(false);
                    }
                    if (_camera.CameraObject.settings.mqttpush)
                    {
                        MQTT.MQTTGateway.ProcessEvent(_camera, "objectfound", processedJson);
                    }
                }

                if (Objects.Helpers.AlertProcessor.ActionList("objectnotfound", _camera).Count > 0)
                {
                    await _camera.DoAlert("objectnotfound", "", processedJson, "", filename, null, foundTags, null, GetProcessedFrame(f)).ConfigureAwait(false);
                }

                // "Something was detected but got suppressed" trail-off alert (nothing the
                // camera was set to find made it through and detection feedback vetoed at
                // least one result). Paced so a lingering look-alike can't spam the
                // Filtered Alerts list on its own.
                if (feedbackActive && foundLabels.Count == 0
                    && objects.Any(p => p.vetoed)
                    && (_lastFilteredAlert < DateTime.UtcNow.AddSeconds(-FilteredAlertIntervalSeconds)))
                {
                    // The timestamp is taken before the database write, so the 120-second pacing
                    // holds even if the write is slow or throws.
                    _lastFilteredAlert = DateTime.UtcNow;
                    var alertText = LocRm.GetString("json.filteredalert", Statics.Conf.Language);
                    await SQL.AgentDatabase.Database.AddFilteredAlert(_camera, alertText, processedJson, _camera.GetBase64(f, 512)).ConfigureAwait(false);
                }
            }
        }

        // Whether a detection lies in a moving area: by overlap with the motion regions where
        // the analyzer has them, else by motion pixels of the mask under the detection box.
        // If no motion signal is available at all the object is allowed through rather than
        // dropped.
        bool InMotionArea(System.Drawing.Rectangle objectRect, System.Drawing.Size frameSize, List<System.Drawing.Rectangle> regions, Mat mask)
        {
            // A zero-sized frame lets every detection through.
            if (frameSize.Width <= 0 || frameSize.Height <= 0)
                return true; // no frame measured yet - nothing to gate against

            if (regions != null)
            {
                // Region gate: regions are in the camera's Width*Height space -
                // scale the detection from the detection frame into that space.
                if (regions.Count == 0)
                    return false;

                // Example: a 1920x1080 camera and a 640x360 detection frame scale by 3, so a 40x80
                // box becomes 120x240 (28,800 px) and needs at least 7,200 px overlapping a single
                // region.
                double sxP = (double)_camera.Width / frameSize.Width;
                double syP = (double)_camera.Height / frameSize.Height;
                var scaled = ScaleRect(objectRect, sxP, syP);
                long objAreaP = (long)scaled.Width * scaled.Height;
                if (objAreaP <= 0)
                    return false;

                // Overlap is checked per region, not summed, so a box split 20% and 20% across two
                // regions fails.
                foreach (var poly in regions)
                {
                    var overlap = System.Drawing.Rectangle.Intersect(scaled, poly);
                    if (overlap.IsEmpty) continue;
                    if (((long)overlap.Width * overlap.Height) >= objAreaP * MotionGateMinOverlap) // (long) cast widens before multiply
                        return true;
                }
                return false;
            }

            if (mask != null && mask.Width > 0 && mask.Height > 0)
            {
                // No region model: scale the object rect into the mask's own
                // space, requiring some pixels inside the box to be motion on
                // the mask.
                var rect = ScaleRect(objectRect,
                    (double)mask.Width / frameSize.Width,
                    (double)mask.Height / frameSize.Height);
                // Clipped to the mask bounds so the region-of-interest Mat is built from a
                // rectangle inside the mask.
                rect.Intersect(new System.Drawing.Rectangle(0, 0, mask.Width, mask.Height));
                if (rect.Width <= 0 || rect.Height <= 0)
                    return false;

                using var crop = new Mat(mask, rect);
                long areaM = (long)rect.Width * rect.Height;
                // Needs at least max(4, 2% of the box) nonzero pixels: a 50x40 box needs 40, and a
                // 10x10 box needs 4 rather than 2.
                return CvInvoke.CountNonZero(crop) >= Math.Max(MotionGateMinMaskPixels, areaM * MotionGateMinMaskCoverage);
            }

            return true; // nothing to gate against yet (no mask, no regions)
        }

        /// <summary>
        /// The origin is rounded down and the size rounded up: (3,3,5,5) scaled by 0.5 gives
        /// (1,1,3,3).
        /// </summary>
        static System.Drawing.Rectangle ScaleRect(System.Drawing.Rectangle r, double sx, double sy)
        => new System.Drawing.Rectangle(
            (int)Math.Floor(r.X * sx),
            (int)Math.Floor(r.Y * sy),
            (int)Math.Ceiling(r.Width * sx),
            (int)Math.Ceiling(r.Height * sy));

        // Crop every detection out of rgbFrame and embed the crops, in one batched forward
        // pass where the model allows it.
        // Returns a parallel array (null where no embedding was produced - crop too small, model
        // not installed, per-crop failure, whole-batch failure).
        async Task<float[][]> GetDetectionEmbeddings(Mat rgbFrame, IReadOnlyList<Models.ObjectResponse.FoundObject> items)
        {
            // Every slot starts null, and each early return hands back this same array, so callers
            // can always index it by item.
            var result = new float[items.Count][];
            var crops = new List<Mat>();
            var cropIndex = new List<int>(); // crops[k] corresponds to items[cropIndex[k]]
            try
            {
                var def = ModelDefinition.EmbeddingModel;
                if (def == null) return result;

                var session = await ModelHelper.GetSessionForModel(def, _obj.usegpu, _obj.device, _camera.CameraObject.id.ToString()).ConfigureAwait(false);
                if (session == null) return result;

                // NCHW input; fall back to 224 where an axis is symbolic.
                var inMeta = session.InputMetadata[session.InputMetadata.Keys.First()];
                int[] inDims = inMeta.Dimensions;
                // Dimensions are read as NCHW: index 2 is height, index 3 is width and index 0 is
                // the batch axis.
                int cropH = inDims[2] > 0 ? inDims[2] : 224;
                int cropW = inDims[3] > 0 ? inDims[3] : 224;
                // Symbolic batch axis: all crops ride one forward pass,
                // otherwise one run per crop.
                bool dynamicBatch = inDims[0] <= 0;

                var rgbRect = new System.Drawing.Rectangle(0, 0, rgbFrame.Width, rgbFrame.Height);

                // Pass 1 (cheap, CPU): crop + resize each eligible box into a pooled buffer.
                for (int i = 0; i < items.Count; i++)
                {
                    var d = items[i];
                    // The box is rebuilt from its min/max corners in rgbFrame coordinates and
                    // clipped to the frame. A crop whose shorter side is under 48 px after
                    // clipping is skipped, for example 60x40.
                    var r = new System.Drawing.Rectangle(d.x_min, d.y_min, d.x_max - d.x_min, d.y_max - d.y_min);
                    r.Intersect(rgbRect);
                    if (Math.Min(r.Width, r.Height) < MinFeedbackCropSize) continue;

                    // Pooled buffers are returned in the outer finally block, on success and on
                    // exception alike.
                    var resized = YUVTools.MatPool.Rent(cropH, cropW, 3);
                    using (var crop = new Mat(rgbFrame, r))
                    {
                        // Stretch - exact resize, no letterbox; aspect is what it is.
                        CvInvoke.Resize(crop, resized, new System.Drawing.Size(cropW, cropH), 0, 0, Inter.Cubic);
                    }
                    crops.Add(resized);
                    cropIndex.Add(i);
                }
                // With no eligible crops, no inference runs and every slot stays null.
                if (crops.Count == 0) return result;

                // Model returns an (N,D) tensor for batch input, one (D,) vector for batch 1.
                var outDims = session.OutputMetadata[session.OutputNames[0]].Dimensions;

                // One RunOptions for the whole crop loop (and the batched path).
                var runOpts = new Microsoft.ML.OnnxRuntime.RunOptions();
                try
                {
                    if (dynamicBatch)
                    {
                        using (var outputs = RunInferenceBatch(session, runOpts, crops, def))
                        {
                            if (outputs != null && outputs.Count > 0)
                            {
                                var span = outputs[0].GetTensorDataAsSpan<float>();
                                // The flat output is split evenly across crops: 3 crops and 384
                                // floats give 128 per crop.
                                int perCrop = span.Length / crops.Count;
                                for (int k = 0; k < crops.Count; k++)
                                {
                                    result[cropIndex[k]] = ExtractEmbedding(span.Slice(k * perCrop, perCrop), outDims);
                                }
                            }
                        }
                    }
                    else
                    {
                        for (int k = 0; k < crops.Count; k++)
                        {
                            using (var outputs = RunInference(session, runOpts, crops[k], def))
                            {
                                // A run that yields no output leaves that item's slot null.
                                if (outputs == null || outputs.Count == 0) continue;
                                result[cropIndex[k]] = ExtractEmbedding(outputs[0].GetTensorDataAsSpan<float>(), outDims);
                            }
                        }
                    }
                }
                finally
                {
                    // The shared RunOptions is disposed after all runs, batched or per crop.
                    runOpts?.Dispose();
                }
                return result;
            }
            catch (Exception ex)
            {
                // An exception anywhere keeps the slots filled so far and returns the array; items
                // after the failure stay null.
                Logger.LogException(ex, _camera, "GetDetectionEmbeddings", false);
                return result;
            }
            finally
            {
                foreach (var crop in crops) YUVTools.MatPool.Return(crop);
            }
        }

        /// <summary>
        /// Example: raw [3, 4] has magnitude 5 and becomes [0.6, 0.8]. An all-zero output returns
        /// null, which callers treat as no embedding.
        /// </summary>
        static float[] ExtractEmbedding(ReadOnlySpan<float> itemSpan, int[] outDims)
        {
            // outDims: (N,D) tensors give the width via the last axis; a stray (1,N,D) layout
            // still takes the last-axis width. outItemLen==-1 means "the whole item".
            int outItemLen = outDims.Length > 0 ? outDims[outDims.Length - 1] : -1;
            // Copy out (the tensor buffer is only valid while its OrtValue lives) and
            // L2-normalize (cosine similarity assumes a unit magnitude).
            float[] raw = (outDims.Length == 3 && outItemLen > 0 && itemSpan.Length > outItemLen)
                ? itemSpan.Slice(0, outItemLen).ToArray()
                : itemSpan.ToArray();
            double mag = 0;
            for (int k = 0; k < raw.Length; k++) mag += raw[k] * raw[k];
            float norm = (float)Math.Sqrt(mag);
            if (norm <= 0) return null;
            for (int k = 0; k < raw.Length; k++) raw[k] /= norm;

            return raw;
        }

        public void Init()
        {
 
        }





    }
}
