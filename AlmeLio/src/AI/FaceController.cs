/*
 * Drives face detection and recognition for one camera. Check is called per frame and gates on
 * enablement, availability and the run interval. Process claims a time slot, captures the frame
 * and starts Detect without awaiting it, so the caller returns quickly. Detect obtains a
 * recognizer through FaceProvider, which creates one for the configured ident and caches it until
 * the ident maps to a different type. FinishProcessing takes a FaceResponse for a frame and
 * filters its faces by confidence and alert zones. It then stores the overlay result, takes a
 * snapshot and raises facerecognized, facenotrecognized and MQTT events.
 */
using AlmeLio.AI.FaceRecognizers;
using AlmeLio.AI.Models;
using AlmeLio.MQTT;
using AlmeLio.Objects;
using AlmeLio.Objects.Helpers;
using AlmeLio.Utilities;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using System.Diagnostics;
using System.Drawing;
using System.Net.Http;
using System.Text.Json;
using AlmeLio;
using AlmeLio.YUVTools;
using AlmeLio.Enums;
using static AlmeLio.MQTT.MQTTGateway;
/// <summary>
/// Orchestrates face detection and recognition for a camera stream, binding configuration,
/// available face providers (agent_ai, DoubleTake, legacy), and result handling so detected
/// faces can generate overlays, snapshots, and alerts.
/// </summary>
namespace AlmeLio.AI
{
    public class FaceController : AIBase
    {
        /// <summary>
        /// Stopwatch timestamp of the last dispatched detection. It is read with Volatile and
        /// claimed with CompareExchange, so two concurrent Process calls that read the same value
        /// cannot both dispatch.
        /// </summary>
        private long _lastProcess;

        private ConfigurationData.objectsCameraFace _obj;
        private FaceRecognizers.IFaceRecognizer _faceProvider;
        private Bgr _overlayColor;
        private Bgr _overlayLabelColor;
        /// <summary>
        /// Cache keys compared on each Color or LabelColor read; the Bgr values are rebuilt only
        /// when the configured string differs from the one last converted.
        /// </summary>
        private string _overlayColorString = "NotSet";
        private string _overlayLabelColorString = "NotSet";
        public bool Installed = true;

        // Faces detected this small get filtered out so partial-body detections don't produce false "recognized face" events from the AI pool
        private const int MinRecognizableFace = 40;
        /// <summary>
        /// A face is too small when its shorter side is under 40. For example, a 60x35 box gives
        /// Math.Min(60, 35) = 35, which is below 40. Each side is truncated to int before the
        /// comparison.
        /// </summary>
        internal static bool TooSmallToRecognize(AI.Models.FaceResponse.Face f) =>
            Math.Min((int)(f.x_max - f.x_min), (int)(f.y_max - f.y_min)) < MinRecognizableFace;

        /// <summary>
        /// Renames each named face that is too small to "unknown" and sets its unknown flag. Faces
        /// already named unknown are left alone, and a null response or prediction list does
        /// nothing.
        /// </summary>
        internal void DropTinyFaceNames(AI.Models.FaceResponse resp)
        {
            if (resp?.predictions == null) return;
            foreach (var f in resp.predictions)
                if (!string.Equals(f.userid, "unknown", StringComparison.OrdinalIgnoreCase) && TooSmallToRecognize(f))
                {
                    Logger.LogDebug($"Ignored name {f.userid} - face too small ({f.x_max - f.x_min}x{f.y_max - f.y_min})", _camera, nameof(DropTinyFaceNames));
                    f.userid = "unknown";
                    f.unknown = true;
                }
        }

        /// <summary>
        /// Keeps a reference to the camera's face configuration in _obj for Process, Detect and
        /// FaceProvider, while the overlay properties below read the camera object on every call.
        /// </summary>
        public FaceController(Objects.Camera camera) : base("face")
        {
            _camera = camera;
            _obj = _camera.CameraObject.face;
        }

        public override Bgr Color
        {
            get
            {
                // The HTML colour is parsed only when the string changes. Bgr takes blue, green,
                // red in that order, so the components are passed as B, G, R.
                if (_camera.CameraObject.face.color != _overlayColorString)
                {
                    _overlayColorString = _camera.CameraObject.face.color;
                    var c = Statics.FromHtml(_camera.CameraObject.face.color);
                    _overlayColor = new Bgr((double)c.B, (double)c.G, (double)c.R);
                }
                return _overlayColor;
            }
        }
        public override Bgr LabelColor
        {
            get
            {
                if (_camera.CameraObject.face.labelcolor != _overlayLabelColorString)
                {
                    _overlayLabelColorString = _camera.CameraObject.face.labelcolor;
                    var c = Statics.FromHtml(_camera.CameraObject.face.labelcolor);
                    _overlayLabelColor = new Bgr((double)c.B, (double)c.G, (double)c.R);
                }
                return _overlayLabelColor;
            }
        }
        public override bool ShowConfidence => _camera.CameraObject.face.showconfidence;
        public override int LineWidth => _camera.CameraObject.face.linewidth;
        public override bool Label => _camera.CameraObject.face.label;
        public override bool Overlay => _camera.CameraObject.face.overlay;
        public override bool Blur => _camera.CameraObject.face.blur;

        public FaceRecognizers.IFaceRecognizer FaceProvider
        {
            get
            {
                // With no servers configured and no provider chosen, use the built-in provider.
                string ident = _obj.aiident;
                if (Statics.Conf.AIServers.Count == 0 && string.IsNullOrEmpty(_obj.aiident))
                    ident = "agent_ai";

                // The ident is matched case-insensitively, and any ident other than agent_ai or
                // DoubleTake gets the legacy FaceRecognizer. Creating a new provider clears
                // Failed, while returning the cached one leaves Failed as it was.
                switch (ident.ToUpperInvariant())
                {
                    case "AGENT_AI":
                        if (_faceProvider is FaceRecognizers.AgentFaceRecognizer) return _faceProvider;
                        _faceProvider = new FaceRecognizers.AgentFaceRecognizer(_camera, this);
                        Failed = false;
                        return _faceProvider;
                    case "DOUBLETAKE":
                        if (_faceProvider is FaceRecognizers.DoubleTakeFaceRecognizer) return _faceProvider;
                        _faceProvider = new FaceRecognizers.DoubleTakeFaceRecognizer(_camera, this);
                        Failed = false;
                        return _faceProvider;
                    default:
                        if (_faceProvider is FaceRecognizers.FaceRecognizer)
                        {
                            return _faceProvider;
                        }

                        _faceProvider = new FaceRecognizers.FaceRecognizer(_camera, this);
                        Failed = false;
                        return _faceProvider;
                }
            }
        }

        public bool Available
        {
            get
            {
                // While _nextAIRetry lies in the future, this reports unavailable without asking
                // the provider.
                if (_nextAIRetry > DateTime.UtcNow)
                {
                    return false;
                }
                return FaceProvider.Available;
            }
        }

        /// <summary>
        /// Starts with Task.Yield so the caller of Process gets control back before any work runs.
        /// Detect works on CurrentFrame. The finally block calls ReleaseSharedFrame on every path,
        /// including the early returns, and exceptions go to SetFailed rather than being rethrown.
        /// </summary>
        private async Task Detect()
        {
            await Task.Yield();
            Mat f = null;
            try
            {
                f = CurrentFrame;

                //make sure we have a frame
                if (f == null)
                    return;

                // DoubleTake needs its own encoding (100% JPEG Q for in-place model calibration),
                // so it keeps the raw Mat and does its own encode/dispose in FaceRecognizer.Process.
                if (FaceProvider is FaceRecognizers.DoubleTakeFaceRecognizer)
                {
                    // Mark runs immediately before the provider call on both paths, after any
                    // frame fetch and encoding.
                    Mark();
                    await FaceProvider.Process(null, f).ConfigureAwait(false);
                    return;
                }

                // agent_ai and legacy both take prebuilt JPEG bytes; encode here so we can
                // release the Mat as soon as the bytes exist instead of holding it across the request.
                var resizeMode = (Enums.ResizeMode)_obj.resizemode;
                // The using block disposes the fetched frame only after the provider's Process has
                // been awaited. An empty frame returns before Mark is called.
                using (var frame = await _camera.GetHighResFrame(_obj.usesnapshoturi, f, resizeMode).ConfigureAwait(false))
                {
                    if (frame.IsEmpty) return;
                    var imageBytes = EncodeForProvider(frame, resizeMode, !_obj.usesnapshoturi);
                    Mark();
                    await FaceProvider.Process(imageBytes, frame).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                SetFailed("Face", ex);
            }
            finally
            {
                ReleaseSharedFrame();
            }
        }

        /// <summary>
        /// Returns true only when a detection was dispatched. It returns false when the provider is
        /// unavailable, the interval has not passed, the previous detection is still running or
        /// another caller claimed the slot.
        /// </summary>
        private bool Process(Mat frame)
        {
            if (!Available)
                return false;

            // For agent_ai with a positive processrate, the rate replaces interval. For example,
            // processrate 4 gives 0.25 s, and with a Stopwatch frequency of 10,000,000 that is
            // 2,500,000 ticks between dispatches.
            double interval = _obj.interval;
            if (_obj.aiident == "agent_ai" && _obj.processrate > 0)
                interval = 1.0 / _obj.processrate;

            long now = Stopwatch.GetTimestamp();
            long intervalTicks = (long)(interval * Stopwatch.Frequency);
            // This read is the expected value for the CompareExchange below. If another caller
            // writes _lastProcess in between, the exchange fails and this call backs off.
            long last = Volatile.Read(ref _lastProcess);
            if (now - last < intervalTicks || Helper.TaskRunning(imageProcessor))
                return false;
            // Claim the slot before detection so a concurrent caller can't double-dispatch
            if (Interlocked.CompareExchange(ref _lastProcess, now, last) != last)
                return false;
            try
            {
                // CaptureFrame runs before Detect starts. If either throws, the exception is only
                // logged, the run is still dequeued and true is returned.
                CaptureFrame(frame);
                // Run detection in Detect(); return fast so the main loop stays responsive.
                imageProcessor = Detect();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, _camera);
            }
            DeQueueRun();
            return true;
        }

        private Task imageProcessor;
        /// <summary>
        /// When disabled or unavailable, this only dequeues. Otherwise it tries a run when NeedsRun
        /// says so or when mode is 2, and then draws the last result on this frame.
        /// </summary>
        public void Check(Mat frame)
        {
            if (!_obj.enabled || !Available)
            {
                DeQueueRun();
                return;
            }
            if (NeedsRun() || _obj.mode == 2)
            {
                if (Process(frame))
                {
                    DeQueueRun();
                }
            }
            DrawLast(frame);
        }

        /// <summary>
        /// Checks run in order. A named face is ignored if its confidence times 100 is under the
        /// limit: 0.62 gives 62, which is ignored when the limit is 70. Unknown faces skip the
        /// confidence check but still face the alert-zone check, and surviving faces become overlay
        /// areas.
        /// </summary>
        internal async Task FinishProcessing(AI.Models.FaceResponse resp, string json, Mat f)
        {
            MarkComplete();
            var r = new OverlayResult();
            var faces = new List<AlertTag>();
            var recognizedFaces = new List<AlertTag>();
            var unknownFaces = new List<AlertTag>();
            Failed = false;

            // With a null prediction list nothing below runs, so lastResult keeps its previous
            // value and no snapshot or event is produced.
            if (resp.predictions != null)
            {
                foreach (var face in resp.predictions)
                {
                    var userid = face.userid;
                    face.unknown = userid.ToLowerInvariant() == "unknown";
                    if (face.unknown == false && face.confidence * 100f < _obj.confidence)
                    {
                        Logger.LogDebug($"Ignored {userid} - below confidence limit", _camera, nameof(FinishProcessing));
                        face.ignored = true;
                        continue;
                    }
                    var area = new OverlayResult.Area(f.RealSize(), face.x_min, face.x_max, face.y_min, face.y_max, _camera)
                    {
                        label = userid,
                        confidence = Convert.ToInt32(face.confidence * 100f)
                    };

                    // Create AlertTag from face prediction name
                    var faceAlertTag = new AlertTag(userid);
                    if (!Helper.CheckAlertZones(area.rect, _camera.CameraObject, f.RealSize(), ref faceAlertTag, _obj.checkCorners))
                    {
                        Logger.LogDebug($"Ignored {userid} - not in alert zone", _camera, nameof(FinishProcessing));
                        face.ignored = true;
                        continue;
                    }
                    face.zones = faceAlertTag.Zones;  // stash on the face

                    // faces holds every surviving face and gates the MQTT event, while
                    // unknownFaces leaves out small ones. A tiny unknown face can therefore
                    // trigger MQTT but not facenotrecognized.
                    faces.Add(faceAlertTag);
                    if (face.unknown)
                    {
                        // Too-small faces are detected but not named, so a body-only human detection can't produce a false "recognized face" alert and AI snapshot
                        if (!TooSmallToRecognize(face))
                            unknownFaces.Add(new AlertTag("unknown face") { Zones = faceAlertTag.Zones });
                    }
                    else
                    {
                        recognizedFaces.Add(faceAlertTag);
                    }
                    r.Areas.Add(area);
                }

                // Replaced even when every face was ignored, in which case an empty OverlayResult
                // takes the place of the previous one.
                lastResult = r;

                // The snapshot is taken before any alert so its filename can be passed to both
                // DoAlert calls.
                var filename = Snapshot(f, r, _obj.snapshots, _obj.norepeatphoto, _obj.aisnapshotslabel, _obj.ftpsnapshots, _obj.aicrop, _obj.minSnapshotInterval);
                // Serialized after the loop, once each face's unknown, ignored and zones values
                // have been set.
                var processedJson = global::System.Text.Json.JsonSerializer.Serialize(resp);

                // Raise facerecognized events when we have a list of recognized faces
                if (recognizedFaces.Count > 0 && AlertProcessor.ActionList("facerecognized", _camera).Count > 0)
                {
                    // Repeated names are collapsed: faces A, B, A give the message "A,B".
                    var triggerMessage = string.Join(",", recognizedFaces.Select(p => p.Text).Distinct());

                    await _camera.DoAlert("facerecognized", triggerMessage, processedJson, "", filename, alertTags: recognizedFaces, processedFrame: GetProcessedFrame(f)).ConfigureAwait(false);
                }

                // Push global mqtt event to configured broker only if at least one face is detected (recognized or unknown)
                if (faces.Count > 0 && _camera.CameraObject.settings.mqttpush)
                {
                    MQTTGateway.ProcessEvent(_camera, "aifacerecognized", processedJson);
                }

                // Fire "face not recognized" event only if we have an unknown face detected
                if (unknownFaces.Count > 0 && AlertProcessor.ActionList("facenotrecognized", _camera).Count > 0)
                {
                    await _camera.DoAlert("facenotrecognized", "unknown face", processedJson, "", filename, alertTags: unknownFaces, processedFrame: GetProcessedFrame(f)).ConfigureAwait(false);
                }
            }
        }

        public void Init()
        {
            // Clears the result that FinishProcessing stores and DrawLast is called after.
            lastResult = null;
        }
    }
}
