/*
 * Per-camera AI processing base: it decides when a detector should run, tracks server failures,
 * raises "aidown"/"aiup" alerts and prepares frames for either a remote HTTP server or a local
 * ONNX model. A frame is captured through the camera's shared AI frame and then sent one of two
 * ways. It is either JPEG-encoded, with the encoding cached per resize mode so other processors
 * can reuse it, or converted from I420 into a letterboxed or cropped tensor that is run through an
 * InferenceSession. Derived classes store detections in lastResult. DrawLast overlays them on live
 * frames, and Snapshot saves them to disk, skipping near-identical repeats. HttpClients are cached
 * per AI server ident in a static dictionary shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Text.Json;
using System.Collections;
using System.Net.Http;
using System.Collections.Concurrent;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using AlmeLio.Utilities;
using AlmeLio.Objects;
using AlmeLio.AI.ONNX;
using Microsoft.ML.OnnxRuntime.Tensors;
using Microsoft.ML.OnnxRuntime;
using AlmeLio.Imaging;
using AlmeLio.YUVTools;

namespace AlmeLio.AI
{
    /// <summary>
    /// Derived classes supply the drawing style through the abstract properties. The mode string
    /// passed to the constructor picks which camera setting selects the AI server. _camera must be
    /// assigned before Config, Failed, the overlay methods or Snapshot are used, because all of
    /// them dereference it.
    /// </summary>
    public abstract class AIBase : IDisposable
    {
        /// <summary>
        /// Set once the "aidown" alert has gone out, so that it is sent only once per outage and
        /// "aiup" is sent only after it.
        /// </summary>
        private bool _sentFailed;
        /// <summary>
        /// Number of consecutive failures. The Failed setter resets it to zero on the first
        /// success.
        /// </summary>
        private int _failCount;

        /// <summary>
        /// Owning camera. It supplies the configuration, the shared AI frames and frame saving, and
        /// it receives alerts.
        /// </summary>
        internal Camera _camera;

        /// <summary>
        /// Holds the clone most recently made by GetProcessedFrame. Each call replaces it.
        /// </summary>
        public Mat ProcessedFrame;
        private bool _failed;
        public Enums.AIProvider Provider;

        /// <summary>
        /// The encoder is taken from EncoderPool only when first used. Dispose hands it back only
        /// if it was created.
        /// </summary>
        private Lazy<Imaging.Encoder> _lazyEncoder;
        internal Imaging.Encoder Encoder => _lazyEncoder.Value;

        /// <summary>
        /// Rolling window holding the last three inference durations, in milliseconds.
        /// </summary>
        private readonly Queue<double> _inferenceTimes = new Queue<double>();
        /// <summary>
        /// Running sum of the durations in the window, kept so the average needs no loop.
        /// </summary>
        private double _inferenceTimeTotal;

        /// <summary>
        /// Stopwatch tick count recorded by Mark and read by MarkComplete.
        /// </summary>
        private long _timestamp;

        /// <summary>
        /// Starts timing one inference. It must come before MarkComplete, which measures from this
        /// timestamp.
        /// </summary>
        public void Mark()
        {
            _timestamp = Stopwatch.GetTimestamp();
        }
        public void MarkComplete()
        {
            // Elapsed time since the last Mark. If Mark was never called, the timestamp is 0 and
            // the value is meaningless.
            double detectionTime = Stopwatch.GetElapsedTime(_timestamp).TotalMilliseconds;
            _inferenceTimes.Enqueue(detectionTime);
            _inferenceTimeTotal += detectionTime;

            // Keeps at most three samples. With 10, 20 and 30 ms in the window, adding 40 gives a
            // total of 100, then drops 10, leaving 90 over three samples.
            if (_inferenceTimes.Count > 3)
            {
                _inferenceTimeTotal -= _inferenceTimes.Dequeue();
            }
        }
        /// <summary>
        /// Average of up to the last three inferences. For example, 10, 11 and 12 ms give 33 / 3 =
        /// 11. It is 0 before any sample exists.
        /// </summary>
        public int InferenceTimeMs
        {
            get
            {
                if (_inferenceTimes.Count == 0)
                    return 0;
                // We return the average time, rounded to whole milliseconds
                double avg = _inferenceTimeTotal / _inferenceTimes.Count;
                // Clamp at the int max value, int max ms is enough for > 16 days
                return avg >= int.MaxValue ? int.MaxValue : (int)Math.Round(avg);
            }
        }

        /// <summary>
        /// Pending run requests, held between 0 and 2 by QueueRun and DeQueueRun.
        /// </summary>
        private volatile int _run;
        /// <summary>
        /// Set by QueueRun and cleared only when ConsumeMotionGateBypass reads it, so a single
        /// request lasts until the next consumer sees it.
        /// </summary>
        private volatile bool _bypassMotionGate;
        // When the AI worker captures a frame reference it also holds the
        // image-host reference that keeps the frame data alive for the worker.
        private SharedAIFrame _sharedFrame;
        /// <summary>
        /// Mat owned by this instance and disposed in Dispose.
        /// </summary>
        internal readonly Mat _currentFrame = new Mat();
        /// <summary>
        /// Latest detections. DrawLast reads them to overlay boxes and CheckRepeat reads them to
        /// compare new areas.
        /// </summary>
        internal OverlayResult lastResult = null;
        /// <summary>
        /// Clone of the result last handled by Snapshot. It is the reference for the no-repeat
        /// check and for the path returned when saving is skipped.
        /// </summary>
        private OverlayResult lastSnapshotResult = null;

        /// <summary>
        /// Available stays false until this UTC time. SetFailed sets it.
        /// </summary>
        public DateTime _nextAIRetry = DateTime.MinValue;

        /// <summary>
        /// Expected to be "objectdetect", "face" or "lpr". Any other value makes Config fall
        /// straight back to the first configured server.
        /// </summary>
        private readonly string _mode;

        public AIBase(string mode)
        {
            _mode = mode;

            _lazyEncoder = new Lazy<Imaging.Encoder>(() =>
            {
                return EncoderPool.Pool.Get();
            });
        }

        /// <summary>
        /// Finds the AI server whose ident matches the camera's setting for this mode. If there is
        /// no match it uses the first configured server, and if no servers are configured it
        /// returns null. Callers handle null through ?. and defaults.
        /// </summary>
        internal ConfigurationData.configurationAIServer Config
        {
            get
            {
                ConfigurationData.configurationAIServer server = null;

                switch (_mode)
                {
                    case "objectdetect":
                        server = Statics.Conf.AIServers?.FirstOrDefault(p => p.ident == _camera.CameraObject.objectdetect.aiident);
                        break;
                    case "face":
                        server = Statics.Conf.AIServers?.FirstOrDefault(p => p.ident == _camera.CameraObject.face.aiident);
                        break;
                    case "lpr":
                        server = Statics.Conf.AIServers?.FirstOrDefault(p => p.ident == _camera.CameraObject.lpr.aiident);
                        break;
                }
                if (server == null)
                {
                    server = Statics.Conf.AIServers?.FirstOrDefault();
                }

                return server;
            }
        }

        /// <summary>
        /// Each assignment of true adds one failure. The third consecutive failure sends "aidown"
        /// once, and later failures only log. Assigning false clears the count and sends "aiup"
        /// only if "aidown" had been sent. Trace: true, true logs counts 1 and 2; a third true
        /// alerts; false then sends "aiup".
        /// </summary>
        public bool Failed
        {
            get => _failed;
            set
            {
                _failed = value;
                if (_failed)
                {
                    _failCount++;

                    // Greater than 2 means the alert fires on the third failure in a row, not the
                    // first.
                    if (_failCount > 2)
                    {
                        if (!_sentFailed)
                        {
                            _sentFailed = true;
                            Logger.LogDebug("Trigger AI down actions", _camera, "Failed");
                            _camera.DoAlert("aidown", _mode, "");
                        }
                        else
                        {
                            Logger.LogDebug("AI already in failure state", _camera, "Failed");
                        }
                    }
                    else
                    {
                        Logger.LogDebug($"AI Failure count at {_failCount}", _camera, "Failed");
                    }
                }
                else
                {
                    // Any success resets the streak, so two failures, a success and two more
                    // failures never reach the alert.
                    _failCount = 0;
                    if (_sentFailed)
                    {
                        _sentFailed = false;
                        Logger.LogDebug("Trigger AI up actions", _camera, "Failed");
                        _camera.DoAlert("aiup", _mode, "");
                    }
                }
            }
        }

        /// <summary>
        /// Draws the last overlay on a clone, so the caller's frame is left untouched.
        /// </summary>
        public Mat GetProcessedFrame(Mat f)
        {
            ProcessedFrame = f.Clone();
            DrawLast(ProcessedFrame);
            return ProcessedFrame;
        }
        /// <summary>
        /// Requests are capped at two. Three calls leave _run at 2, and two DeQueueRun calls then
        /// bring it to 0, so extra requests made during a run collapse into at most one extra pass.
        /// </summary>
        public void QueueRun(bool bypassMotionGate = false)
        {
            _run = Math.Min(_run + 1, 2);
            // The flag is only ever set here. A false argument never cancels an earlier bypass
            // request.
            if (bypassMotionGate)
                _bypassMotionGate = true;
        }

        /// <summary>
        /// Reads and clears the bypass flag in one call, so only one consumer sees each request.
        /// </summary>
        public bool ConsumeMotionGateBypass()
        {
            bool b = _bypassMotionGate;
            _bypassMotionGate = false;
            return b;
        }
        /// <summary>
        /// Never drops below zero, so an extra DeQueueRun is harmless.
        /// </summary>
        public void DeQueueRun()
        {
            _run = Math.Max(0, _run - 1);
        }
        public bool NeedsRun()
        {
            return _run > 0;
        }

        public virtual string ServerURL
        {
            get
            {
                var conf = Config;
                string url = conf?.URL ?? "";
                url = url.Trim().Trim('/');
                if (string.IsNullOrEmpty(url))
                {
                    return "";
                }
                if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    url = "http://" + url;
                }
                return url;
            }
        }

        /// <summary>
        /// Returns the configured key, or "" when there is no server or no key, so callers never
        /// receive null.
        /// </summary>
        public string APIKey
        {
            get
            {
                var conf = Config;
                string key = conf?.APIKey ?? "";
                if (string.IsNullOrEmpty(key))
                {
                    key = "";
                }
                return key;
            }
        }

        /// <summary>
        /// Drawing style supplied by each derived processor. DrawLast and Snapshot read these
        /// properties.
        /// </summary>
        public abstract Bgr Color { get; }
        public abstract Bgr LabelColor { get; }
        /// <summary>
        /// Bgr takes blue, green, red in that order, so this is pure red. It is used for areas
        /// flagged as highlight.
        /// </summary>
        public static Bgr HighlightColor { get { return new Bgr(0, 0, 255); } }
        public abstract int LineWidth { get; }
        public abstract bool Label { get; }
        public abstract bool Overlay { get; }
        public abstract bool Blur { get; }
        public abstract bool ShowConfidence { get; }

        /// <summary>
        /// False while inside the retry window set by SetFailed, or when no server URL is
        /// configured.
        /// </summary>
        public virtual bool Available
        {
            get
            {
                if (_nextAIRetry > DateTime.UtcNow)
                {
                    return false;
                }
                return !string.IsNullOrEmpty(ServerURL);
            }
        }

        /// <summary>
        /// Draws a label at a given point on the frame. Empty text draws nothing.
        /// </summary>
        public void OverlayText(Point p, Mat target, string txt)
        {
            if (string.IsNullOrEmpty(txt))
                return;
            YuvDrawing.DrawText(target, p, txt, _camera.CameraObject.settings, Color, LabelColor);
        }
        /// <summary>
        /// Overload with no position. YuvDrawing chooses where the text goes, and this form is used
        /// for areas that have no box.
        /// </summary>
        public void OverlayText(Mat target, string txt)
        {
            if (string.IsNullOrEmpty(txt))
                return;

            YuvDrawing.DrawText(target, txt, _camera.CameraObject.settings, Color, LabelColor);
        }

        /// <summary>
        /// Null until CaptureFrame has run, and again after ReleaseSharedFrame.
        /// </summary>
        internal Mat CurrentFrame => _sharedFrame?.Frame;

        /// <summary>
        /// Releases any frame already held before taking a new one, so each instance holds at most
        /// one shared frame reference at a time.
        /// </summary>
        internal Mat CaptureFrame(Mat frame)
        {
            ReleaseSharedFrame();
            _sharedFrame = _camera.AcquireAIFrame(frame);
            return _sharedFrame.Frame;
        }

        /// <summary>
        /// Interlocked.Exchange clears the field and returns the old value atomically, so two
        /// concurrent callers cannot both call Release on the same frame.
        /// </summary>
        internal void ReleaseSharedFrame()
        {
            Interlocked.Exchange(ref _sharedFrame, null)?.Release();
        }

        /// <summary>
        /// When the call is shareable and a shared frame is held, the JPEG for each resize mode is
        /// cached on that frame, so another processor using the same frame gets the bytes without
        /// encoding again. Otherwise the frame is encoded with this instance's encoder.
        /// </summary>
        internal ArraySegment<byte> EncodeForProvider(Mat frame, Enums.ResizeMode mode, bool shareable)
        {
            var share = _sharedFrame;
            if (shareable && share != null && share.TryGetJpeg(mode, out var cached))
                return cached;

            Encoder.Initialize(YUVTools.Processing.RealSize(frame), 60);
            MemoryStream encoded = (MemoryStream)Encoder.EncodeToStream(frame);
            // GetBuffer avoids copying the bytes. The segment length is limited to encoded.Length
            // because the underlying buffer can be larger than the written data.
            var result = new ArraySegment<byte>(encoded.GetBuffer(), 0, (int)encoded.Length);
            if (shareable && share != null)
                share.StoreJpeg(mode, result);
            return result;
        }

        /// <summary>
        /// Blocks use of the server for RetryDelay seconds, or 30 when there is no config, by
        /// moving _nextAIRetry forward. It also counts a failure through the Failed setter, which
        /// may raise "aidown".
        /// </summary>
        public void SetFailed(string processor, Exception ex)
        {
            int resetTimerSeconds = Config?.RetryDelay ?? 30;
            _nextAIRetry = DateTime.UtcNow.AddSeconds(resetTimerSeconds);
            Failed = true;
            Logger.LogException(ex, _camera);
            Logger.LogMessage($"Will retry {processor} in {resetTimerSeconds} seconds.",_camera);
        }

        /// <summary>
        /// Overlays lastResult only while it is under five seconds old and Overlay is on. Area
        /// coordinates are fractions of the frame, so x = 0.25 on a 1920-wide frame maps to pixel
        /// 480.
        /// </summary>
        public void DrawLast(Mat frame)
        {
            Size sz = YUVTools.Processing.RealSize(frame);

            // A local copy keeps the same result object for the whole loop even if lastResult is
            // replaced meanwhile.
            var r = lastResult;
            // Results older than five seconds are not drawn, so stale boxes vanish once detections
            // stop arriving.
            if (r != null && r.Created > DateTime.UtcNow.AddSeconds(-5) && Overlay)
            {
                try
                {
                    foreach (var a in r.Areas)
                    {
                        if (a.ignore)
                            continue;
                        string obj = a.label;
                        // A confidence of 0 adds no percentage, so areas without a score show only
                        // their label.
                        if (ShowConfidence)
                            obj += (a.confidence > 0 ? $" {a.confidence}%" : "");


                        // An area with zero width has no box. Only its text is drawn, at the
                        // position YuvDrawing picks.
                        if (a.w == 0)
                        {
                            OverlayText(frame, obj);
                            continue;
                        }

                        Rectangle rect = new Rectangle((int)(a.x * sz.Width), (int)(a.y * sz.Height), (int)(a.w * sz.Width), (int)(a.h * sz.Height));

                        // Pixelation is applied before the outline and label, so these stay
                        // visible on top of it.
                        if (Blur)
                            YUVTools.Processing.PixelateRectangle(frame, rect);
                        if (LineWidth > 0)
                            YUVTools.Processing.DrawRectangle(frame, rect, (a.highlight ? HighlightColor : Color), LineWidth);
                        if (Label)
                            OverlayText(rect.Location, frame, obj);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// One set of detections. Each area keeps its position as fractions of the frame together
        /// with the pixel rectangle it came from.
        /// </summary>
        public class OverlayResult
        {
            public class Area
            {
                public double x { set; get; }
                public double y { set; get; }
                public double w { set; get; }
                public double h { set; get; }
                public string label { set; get; }
                public string rawLabel { set; get; }
                public int confidence { set; get; }
                public bool ignore { set; get; }
                public bool highlight { set; get; }

                /// <summary>
                /// Parameterless constructor used only by Clone.
                /// </summary>
                private Area()
                {
                }

                /// <summary>
                /// Converts pixel bounds to fractions and reports the box to the camera's recording
                /// area when cam is given. For sz 1000x500 with x 100–300 and y 50–150 this gives x
                /// 0.1, y 0.1, w 0.2, h 0.2 and rect (100, 50, 200, 100). An empty size leaves
                /// every value at 0.
                /// </summary>
                public Area(Size sz, int xmin, int xmax, int ymin, int ymax, Camera cam)
                {
                    // relative values for canvas drawing and alerts

                    if (sz.IsEmpty)
                        return;

                    cam?.UpdateRecordingArea(new Rectangle(xmin, ymin, xmax - xmin, ymax - ymin), sz);

                    x = xmin / (double)sz.Width;
                    y = ymin / (double)sz.Height;
                    w = (xmax - xmin) / (double)sz.Width;
                    h = (ymax - ymin) / (double)sz.Height;
                    rect = new Rectangle(xmin, ymin, xmax - xmin, ymax - ymin);
                }
                /// <summary>
                /// Pixel rectangle in the coordinates of the analysed frame. CheckRepeat uses it
                /// for overlap tests.
                /// </summary>
                public Rectangle rect { set; get; }

                public Area Clone()
                {
                    return new Area
                    {
                        x = x,
                        y = y,
                        w = w,
                        h = h,
                        label = label,
                        rawLabel = rawLabel,
                        confidence = confidence,
                        ignore = ignore,
                        highlight = highlight,
                        rect = rect
                    };
                }
            }

            /// <summary>
            /// Path of the saved snapshot. Snapshot sets it, and it stays null until then.
            /// </summary>
            public string FilePath;
            public List<Area> Areas { get; set; } = new List<Area>();
            /// <summary>
            /// UTC creation time. DrawLast uses it for the five-second age limit.
            /// </summary>
            public DateTime Created = DateTime.UtcNow;

            /// <summary>
            /// Distinct, non-empty tags joined with commas, using rawLabel when it is set and label
            /// otherwise. Two areas tagged "car" plus one labelled "person" give "car,person".
            /// </summary>
            public string Tags
            {
                get
                {
                    return string.Join(",", Areas.Select(p => string.IsNullOrEmpty(p.rawLabel) ? p.label : p.rawLabel).Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList());
                }
            }
            /// <summary>
            /// Copies each area, so later changes to this result do not alter the copy held as
            /// lastSnapshotResult.
            /// </summary>
            public OverlayResult Clone()
            {
                return new OverlayResult
                {
                    Created = Created,
                    FilePath = FilePath,
                    Areas = Areas.Select(a => a.Clone()).ToList()
                };
            }
        }
        /// <summary>
        /// Stopwatch tick count at the last snapshot attempt that passed the earlier checks. A
        /// value of 0 means none has happened yet.
        /// </summary>
        private long _lastPhoto;
        /// <summary>
        /// Largest difference, as a fraction of the frame, that IsAreaSimilar still treats as the
        /// same position or size.
        /// </summary>
        private const float SimilarityThreshold = 0.6f;

        /// <summary>
        /// Returns the path of the saved image, the previous path when saving is skipped, or "". An
        /// empty result replaces lastSnapshotResult, so the next detection is not counted as a
        /// repeat of the earlier one. With norepeat, a detection set matching the last saved one
        /// reuses that file.
        /// </summary>
        internal string Snapshot(Mat f, OverlayResult result, bool snapshot, bool norepeat, bool labelPhoto, bool ftp, bool crop, int minInterval)
        {
            if (!snapshot)
                return "";

            if (result.Areas.Count == 0)
            {
                if (lastSnapshotResult?.Areas?.Count > 0)
                {
                    lastSnapshotResult = result.Clone();
                }
                return "";
            }
            if (norepeat && lastSnapshotResult?.FilePath != null)
            {
                if (IsRepeat(result, lastSnapshotResult))
                {
                    return lastSnapshotResult.FilePath ?? "";
                }
            }
            long now = Stopwatch.GetTimestamp();
            // minInterval is in seconds and is converted to Stopwatch ticks. For example, 5 s at a
            // frequency of 10,000,000 gives 50,000,000 ticks. Inside that window the previous path
            // is returned.
            long interval = minInterval * Stopwatch.Frequency;
            if (_lastPhoto > 0 && now < (_lastPhoto + interval))
            {
                return lastSnapshotResult?.FilePath ?? "";
            }
            // The timestamp is updated before saving, so a call that ends up saving nothing still
            // restarts the interval.
            _lastPhoto = now;

            Size sz = YUVTools.Processing.RealSize(f);
            // Labels are drawn on a clone so the caller's frame stays clean. The clone is disposed
            // when the block ends.
            using (Mat cloneImg = f.Clone())
            {
                // Counts areas that are not ignored. If all are ignored, nothing is saved and ""
                // is returned.
                int savedCount = 0;
                foreach (var a in result.Areas)
                {
                    if (a.ignore)
                        continue;
                    savedCount++;
                    // In crop mode each area is saved as its own image, and FilePath ends up
                    // holding the path of the last crop.
                    if (crop)
                    {
                        Rectangle rect = new Rectangle((int)(a.x * sz.Width), (int)(a.y * sz.Height), (int)(a.w * sz.Width), (int)(a.h * sz.Height));
                        // Width and height are rounded up to even numbers, for example 101 becomes
                        // 102. They are then reduced by 2 if that pushes them past the frame size.
                        if (rect.Width % 2 != 0)
                            rect.Width++;
                        if (rect.Height % 2 != 0)
                            rect.Height++;
                        if (rect.Width > sz.Width)
                            rect.Width -= 2;
                        if (rect.Height > sz.Height)
                            rect.Height -= 2;
                        using (Mat cropped = YUVTools.Processing.Extract(cloneImg, rect))
                        {
                            string tag = string.IsNullOrEmpty(a.rawLabel) ? a.label : a.rawLabel;
                            result.FilePath = _camera.SaveFrame(cropped, tag, ftp, false);
                        }
                    }
                    else if(labelPhoto)
                    {
                        Rectangle rect = new Rectangle((int)(a.x * sz.Width), (int)(a.y * sz.Height), (int)(a.w * sz.Width), (int)(a.h * sz.Height));
                        string obj = a.label;
                        if (ShowConfidence)
                            obj += (a.confidence > 0 ? $" {a.confidence}%" : "");

                        // Areas with no box put their text at the bottom-left corner, at (0, frame
                        // height), and skip the rectangle.
                        if (a.w == 0)
                        {
                            OverlayText(new Point(0,sz.Height), cloneImg, obj);
                            continue;
                        }

                        YUVTools.Processing.DrawRectangle(cloneImg, rect, Color, LineWidth);
                        OverlayText(rect.Location, cloneImg, obj);
                    }
                }
                if (savedCount == 0)
                    return "";
                // Without cropping, one annotated image is saved, tagged with the combined Tags.
                if (!crop)
                    result.FilePath = _camera.SaveFrame(cloneImg, result.Tags, ftp, false);
                lastSnapshotResult = result.Clone();
                return lastSnapshotResult.FilePath;
            }
        }

        /// <summary>
        /// A repeat needs the same number of areas that are not ignored, and every current area
        /// needs a previous area with the same label whose position and size each differ by less
        /// than 0.6. Matching is not one-to-one, so two current areas can pair with the same
        /// previous one. A car moving from x 0.1 to x 0.5 still counts as a repeat.
        /// </summary>
        private bool IsRepeat(OverlayResult current, OverlayResult last)
        {
            if (last == null)
            {
                return false;
            }

            // Filter out ignored areas from both sets
            var currentAreas = current.Areas.Where(a => !a.ignore).ToList();
            var lastAreas = last.Areas.Where(a => !a.ignore).ToList();

            // If counts of meaningful detections differ, it's not a repeat
            if (currentAreas.Count != lastAreas.Count)
            {
                return false;
            }

            // We use a matching strategy to ensure every detection in 'current'
            // has a corresponding detection in 'last'.
            foreach (var currArea in currentAreas)
            {
                bool foundPair = false;
                foreach (var prevArea in lastAreas)
                {
                    // If label matches and spatial distance is within threshold
                    if (currArea.label == prevArea.label && IsAreaSimilar(currArea, prevArea))
                    {
                        foundPair = true;
                        break;
                    }
                }

                // If any object in the current frame lacks a spatial match 
                // in the previous set, it is considered a new event.
                if (!foundPair)
                {
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// Compares x, y, w and h separately. All four differences must be under the threshold.
        /// </summary>
        private bool IsAreaSimilar(OverlayResult.Area a, OverlayResult.Area b)
        {
            return Math.Abs(a.x - b.x) < SimilarityThreshold &&
                   Math.Abs(a.y - b.y) < SimilarityThreshold &&
                   Math.Abs(a.w - b.w) < SimilarityThreshold &&
                   Math.Abs(a.h - b.h) < SimilarityThreshold;
        }

        /// <summary>
        /// Client with a five-second timeout whose requests ask the server to close the connection
        /// after each one.
        /// </summary>
        private static readonly HttpClient defaultClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(5)
        };

        /// <summary>
        /// Runs once per process, before first use of the type, so the headers are set only once.
        /// </summary>
        static AIBase()
        {
            defaultClient.DefaultRequestHeaders.ConnectionClose = true;
            defaultClient.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0");
        }

        /// <summary>
        /// One client per server ident, shared by every processor, so connections are pooled per
        /// server rather than per camera.
        /// </summary>
        private static readonly ConcurrentDictionary<string, HttpClient> _aiClients = new ConcurrentDictionary<string, HttpClient>();

        /// <summary>
        /// A null ident maps to "". An ident with no config uses the first server's settings.
        /// Timeout is clamped to 3–60 s, defaulting to 60, so 120 becomes 60 and 1 becomes 3.
        /// Pooled connections are recycled after five minutes, or two minutes idle.
        /// </summary>
        public static HttpClient AIClient(string ident)
        {
            if (ident == null) ident = "";

            return _aiClients.GetOrAdd(ident, key =>
            {
                var conf = Statics.Conf.AIServers?.FirstOrDefault(p => p.ident == key)
                           ?? Statics.Conf.AIServers?.FirstOrDefault();

                var handler = new SocketsHttpHandler()
                {
                    PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                    PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2)
                };

                var client = new HttpClient(handler);
                client.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0");

                int timeoutSec = conf?.Timeout ?? 60;
                client.Timeout = TimeSpan.FromSeconds(Math.Max(3, Math.Min(60, timeoutSec)));

                return client;
            });
        }
        /// <summary>
        /// Drops and disposes the cached client only when the configured timeout, after clamping,
        /// differs from the client's, so the next AIClient call builds a new one. Nothing happens
        /// if the ident is not cached or has no config entry.
        /// </summary>
        public static void ResetClient(string ident)
        {
            if (_aiClients.TryGetValue(ident, out HttpClient oldClient))
            {
                var conf = Statics.Conf.AIServers?.FirstOrDefault(p => p.ident == ident);
                if (conf != null)
                {
                    TimeSpan newTimeout = TimeSpan.FromSeconds(Math.Max(3, Math.Min(60, conf.Timeout)));
                    if (oldClient.Timeout != newTimeout)
                    {
                        if (_aiClients.TryRemove(ident, out var removed))
                            removed.Dispose();
                    }
                }
            }
        }
        /// <summary>
        /// True when a previous area with the same label overlaps the new area's pixel rectangle,
        /// meaning the object was already reported.
        /// </summary>
        internal bool CheckRepeat(OverlayResult.Area area)
        {
            // ignore if already an area
            if (lastResult != null)
            {
                foreach (var a in lastResult.Areas)
                {
                    if (a.rect.IntersectsWith(area.rect) && a.label == area.label)
                    {
                        return true; // ignore, already seen
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Display name for a server, falling back to its URL when no name is set.
        /// </summary>
        public static string ServerName(ConfigurationData.configurationAIServer srv)
        {
            if (string.IsNullOrEmpty(srv.Name))
            {
                return srv.URL;
            }
            return srv.Name;
        }

        /// <summary>
        /// Releases the shared frame, disposes the owned Mat and returns the encoder to its pool,
        /// but only if the encoder was ever created.
        /// </summary>
        public void Dispose()
        {
            ReleaseSharedFrame();
            _currentFrame.Dispose();
            if (_lazyEncoder.IsValueCreated)
                EncoderPool.Pool.Return(_lazyEncoder.Value);
        }

        /// <summary>
        /// Builds the single-image input tensor from an I420 frame and runs the session. The out
        /// values let callers map outputs back to the frame: the tensor size, the resize scale and
        /// the padding offsets. When the full-resolution colour path is taken, colorMat is rented
        /// from MatPool and leaves through the out parameter without being returned here. It is
        /// null on the single-channel path and when the fast path succeeds.
        /// </summary>
        public unsafe IDisposableReadOnlyCollection<OrtValue> RunInference(InferenceSession session, RunOptions runOptions, Mat analysisFrame, ConfigurationData.configurationAIModel model, out int width, out int height, out float scale, out int padX, out int padY, out Mat colorMat, bool needColorMat = true)
        {
            width = 0;
            height = 0;
            padX = 0;
            padY = 0;
            scale = 1f;
            colorMat = null;

            if (session == null) return null;

            Mat preparedMat = null;
            try
            {
                string inputName = session.InputMetadata.Keys.First();
                var inputMeta = session.InputMetadata[inputName];
                // The first input's dimensions are read according to the layout: NHWC puts height,
                // width and channels at indices 1–3, while NCHW puts channels first.
                int[] dims = inputMeta.Dimensions;

                int channels, frameHeight, frameWidth;
                if (model.layout == "NHWC")
                {
                    frameHeight = dims[1];
                    frameWidth = dims[2];
                    channels = dims[3];
                }
                else
                {
                    channels = dims[1];
                    frameHeight = dims[2];
                    frameWidth = dims[3];
                }
                // Dynamic dimensions come back as non-positive values. A missing channel count is
                // treated as three-channel colour.
                if (channels <= 0) channels = 3;
                // PaddleOCR with a dynamic width takes the frame's column count as its input
                // width.
                if (frameWidth == -1 && model.name == "PaddleOCR") frameWidth = analysisFrame.Cols;

                bool hasFixedBoundry = frameHeight > 0 && frameWidth > 0;

                // The I420 buffer has 1.5 rows per image row, so 2/3 of Rows is the image height.
                // For example, 1620 rows give 1080. The Y plane is the top h rows.
                int h = analysisFrame.Rows * 2 / 3;
                int w = analysisFrame.Cols;

                if (hasFixedBoundry)
                {
                    width = frameWidth;
                    height = frameHeight;
                }
                else
                {
                    // Without fixed dimensions the input defaults to 640x640 and letterboxing is
                    // forced. This writes to the shared model object, so it stays on for every
                    // later call.
                    width = 640;
                    height = 640;
                    model.letterbox = true;
                }

                long[] shape = model.layout == "NHWC"
                    ? new long[] { 1, height, width, channels }
                    : new long[] { 1, channels, height, width };

                Type elementType = inputMeta.ElementType;
                TensorElementType tensorType = TensorElementType.Float;
                // Float, byte and sbyte inputs map to their tensor types. Any other element type
                // stays Float.
                if (elementType == typeof(float)) tensorType = TensorElementType.Float;
                else if (elementType == typeof(byte)) tensorType = TensorElementType.UInt8;
                else if (elementType == typeof(sbyte)) tensorType = TensorElementType.Int8;

                // One-channel models take the luma plane directly, so no colour conversion is
                // done.
                if (channels == 1)
                {
                    using (var frameY = new Mat(analysisFrame, new Rectangle(0, 0, w, h)))
                    {
                        preparedMat = model.letterbox
                            ? Letterbox(frameY, width, height, out padX, out padY, out scale)
                            : ResizeFillCrop(frameY, width, height, out padX, out padY, out scale);
                    }
                }
                else
                {
                    // Only "BGR" selects BGR conversion. Any other setting produces RGB.
                    ColorConversion colorConvert = model.color == "BGR" ? ColorConversion.Yuv2BgrI420 : ColorConversion.Yuv2RgbI420;
                    // When the caller needs no full-resolution colour frame, resize straight off
                    // the I420 planes and convert only the resized image.
                    if (!needColorMat)
                    {
                        // If the plane-wise resize throws, the exception is logged and the code
                        // falls through to the full-conversion path below.
                        try
                        {
                            preparedMat = ResizeI420ToColor(analysisFrame, w, h, width, height, model.letterbox, colorConvert, out padX, out padY, out scale);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(ex, _camera);
                            preparedMat = null;
                        }
                    }
                    // Reached when a full colour frame was requested, or when ResizeI420ToColor
                    // returned null or threw.
                    if (preparedMat == null)
                    {
                        colorMat = MatPool.Rent(h, w, 3);
                        try
                        {
                            CvInvoke.CvtColor(analysisFrame, colorMat, colorConvert);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(ex, _camera);
                        }
                        preparedMat = model.letterbox
                            ? Letterbox(colorMat, width, height, out padX, out padY, out scale)
                            : ResizeFillCrop(colorMat, width, height, out padX, out padY, out scale);
                    }
                }

                // The input tensor is disposed after Run in the finally block. Run returns its own
                // output values.
                var tensor = OrtValue.CreateAllocatedTensorValue(OrtAllocator.DefaultInstance, tensorType, shape);
                try
                {
                    if (tensorType == TensorElementType.Float)
                    {
                        var tensorSpan = tensor.GetTensorMutableDataAsSpan<float>();
                        FillTensorFloat(preparedMat, tensorSpan, model, channels);
                    }
                    else
                    {
                        // Integer inputs copy width × height × channels raw bytes from the
                        // prepared Mat, with no normalisation.
                        var byteSpan = tensor.GetTensorMutableDataAsSpan<byte>();
                        byte* ptr = (byte*)preparedMat.DataPointer;
                        var source = new Span<byte>(ptr, preparedMat.Width * preparedMat.Height * channels);
                        source.CopyTo(byteSpan);
                    }

                    var inputs = new Dictionary<string, OrtValue>
                    {
                        { inputName, tensor }
                    };

                    // GPU sessions are serialised by locking on the session object. Other sessions
                    // run without a lock.
                    if (ModelHelper.IsGpuSession(session))
                    {
                        lock (session)
                        {
                            return session.Run(runOptions, inputs, session.OutputNames);
                        }
                    }
                    return session.Run(runOptions, inputs, session.OutputNames);
                }
                finally
                {
                    tensor?.Dispose();
                }
            }
            finally
            {
                // The prepared image is handed back to the pool whether Run succeeds or throws.
                MatPool.Return(preparedMat);
            }
        }

        /// <summary>
        /// Maps the model's normalize setting to an affine transform, (pixel × scale − mean) / std.
        /// ImageNet turns red 255 into (1 − 0.485) / 0.229 ≈ 2.25. Linear turns 0 into −1. Padded
        /// turns 255 into 127.5 / 128 ≈ 0.996. Unlisted values keep scale 1 with no mean or std.
        /// </summary>
        private (float scale, bool useNorm, float meanR, float meanG, float meanB, float stdR, float stdG, float stdB) GetNormalizationParams(int mode)
        {
            float scale = 1.0f;
            bool useNorm = false;
            float meanR = 0.485f, meanG = 0.456f, meanB = 0.406f;
            float stdR = 0.229f, stdG = 0.224f, stdB = 0.225f;

            switch ((ModelDefinition.NormalizeMode)mode)
            {
                case ModelDefinition.NormalizeMode.None:
                    scale = 1.0f;
                    break;

                case ModelDefinition.NormalizeMode.Rescaling:
                    scale = 1.0f / 255.0f;
                    break;

                case ModelDefinition.NormalizeMode.ImageNet:
                    scale = 1.0f / 255.0f;
                    useNorm = true;
                    break;

                case ModelDefinition.NormalizeMode.Padded:
                    scale = 1.0f;
                    useNorm = true;
                    float vx = 127.5f; meanR = meanG = meanB = vx;
                    float vs = 128.0f; stdR = stdG = stdB = vs;
                    break;

                case ModelDefinition.NormalizeMode.Linear:
                    scale = 1.0f;
                    useNorm = true;
                    float lm = 127.5f; meanR = meanG = meanB = lm;
                    float ls = 127.5f; stdR = stdG = stdB = ls;
                    break;

                case ModelDefinition.NormalizeMode.RetinaFace:
                    scale = 1.0f;
                    useNorm = true;
                    meanR = 123.0f; meanG = 117.0f; meanB = 104.0f;
                    stdR = stdG = stdB = 1.0f;
                    break;
            }

            return (scale, useNorm, meanR, meanG, meanB, stdR, stdG, stdB);
        }

        /// <summary>
        /// Writes the prepared Mat into a float tensor span using value × alpha + beta per channel,
        /// where alpha = scale / std and beta = −mean / std. This is the formula above expanded,
        /// and OpenCV does the work directly into the tensor memory.
        /// </summary>
        private unsafe void FillTensorFloat(Mat sourceMat, Span<float> floatSpan, ConfigurationData.configurationAIModel model, int channels)
        {
            var (scale, useNorm, meanR, meanG, meanB, stdR, stdG, stdB) = GetNormalizationParams(model.normalize01);

            bool isBgr = model.color == "BGR";

            int width = sourceMat.Width;
            int height = sourceMat.Height;
            int plane = width * height;

            // The span must hold every pixel of every channel, otherwise the wrappers below would
            // write past it.
            if (floatSpan.Length < plane * channels)
            {
                throw new ArgumentException($"Tensor span ({floatSpan.Length}) is smaller than {width}x{height}x{channels}");
            }

            Span<double> scales = stackalloc double[3];
            Span<double> biases = stackalloc double[3];

            // For BGR input, slot 0 holds blue, so it takes the B statistics and slot 2 takes the
            // R statistics, keeping each channel's mean and std paired with the right data.
            if (useNorm)
            {
                float rStd = isBgr ? stdB : stdR;
                float gStd = isBgr ? stdG : stdG;
                float bStd = isBgr ? stdR : stdB;
                float rMean = (isBgr ? meanB : meanR);
                float bMean = (isBgr ? meanR : meanB);

                scales[0] = scale / rStd;
                biases[0] = -rMean / rStd;
                scales[1] = scale / gStd;
                biases[1] = -meanG / gStd;
                scales[2] = scale / bStd;
                biases[2] = -bMean / bStd;
            }
            else
            {
                scales[0] = scales[1] = scales[2] = scale;
                biases[0] = biases[1] = biases[2] = 0f;
            }

            fixed (float* ptr = &floatSpan.GetPinnableReference())
            {
                // NCHW colour: each channel is extracted in turn and converted straight into its
                // plane of the tensor, at offset i × width × height, through a Mat that wraps the
                // tensor memory.
                if (channels == 3 && model.layout != "NHWC")
                {
                    Mat singleChannel = MatPool.Rent(height, width, 1);
                    try
                    {
                        for (int i = 0; i < 3; i++)
                        {
                            CvInvoke.ExtractChannel(sourceMat, singleChannel, i);
                            using (var outWrapper = new Mat(height, width, DepthType.Cv32F, 1, (IntPtr)(ptr + i * plane), width * sizeof(float)))
                            {
                                singleChannel.ConvertTo(outWrapper, DepthType.Cv32F, alpha: scales[i], beta: biases[i]);
                            }
                        }
                    }
                    finally
                    {
                        MatPool.Return(singleChannel);
                    }
                }
                else if (channels == 3)
                {
                    // NHWC colour is interleaved, so a single wrapper covers the whole tensor with
                    // a row stride of width × 3 floats.
                    using (var outWrapper = new Mat(height, width, DepthType.Cv32F, 3, (IntPtr)ptr, width * 3 * sizeof(float)))
                    {
                        if (!useNorm)
                        {
                            sourceMat.ConvertTo(outWrapper, DepthType.Cv32F, alpha: scale, beta: 0.0);
                        }
                        else
                        {
                            // ConvertTo accepts one scalar alpha, so the pixels are first copied
                            // as floats. The per-channel factors and offsets are then applied with
                            // Multiply and Add.
                            sourceMat.ConvertTo(outWrapper, DepthType.Cv32F, alpha: 1.0, beta: 0.0);
                            using (var alphaArray = new ScalarArray(new MCvScalar(scales[0], scales[1], scales[2])))
                            using (var betaArray = new ScalarArray(new MCvScalar(biases[0], biases[1], biases[2])))
                            {
                                CvInvoke.Multiply(outWrapper, alphaArray, outWrapper);
                                CvInvoke.Add(outWrapper, betaArray, outWrapper);
                            }
                        }
                    }
                }
                else
                {
                    // Single-channel data takes only the scale factor. Mean and std are not
                    // applied.
                    using (var outWrapper = new Mat(height, width, DepthType.Cv32F, 1, (IntPtr)ptr, width * sizeof(float)))
                    {
                        sourceMat.ConvertTo(outWrapper, DepthType.Cv32F, alpha: scale, beta: 0.0);
                    }
                }
            }
        }

        /// <summary>
        /// Batches frames that are already sized for the model. When the model's height or width is
        /// dynamic, the first frame's size is used for all of them. Frame i fills the slice
        /// starting at i × channels × height × width, for example 1,228,800 floats per frame for
        /// 3×640×640.
        /// </summary>
        public unsafe IDisposableReadOnlyCollection<OrtValue> RunInferenceBatch(InferenceSession session, RunOptions runOptions, IReadOnlyList<Mat> frames, ConfigurationData.configurationAIModel model)
        {
            if (session == null || frames == null || frames.Count == 0) return null;
            string inputName = session.InputMetadata.Keys.First();
            var inputMeta = session.InputMetadata[inputName];
            int[] dims = inputMeta.Dimensions;
            int channels, frameHeight, frameWidth;
            if (model.layout == "NHWC")
            {
                frameHeight = dims[1];
                frameWidth = dims[2];
                channels = dims[3];
            }
            else
            {
                channels = dims[1];
                frameHeight = dims[2];
                frameWidth = dims[3];
            }
            if (channels <= 0) channels = 3;

            if (frameHeight <= 0 || frameWidth <= 0)
            {
                frameHeight = frames[0].Height;
                frameWidth = frames[0].Width;
            }

            int batchSize = frames.Count;

            long[] shape = model.layout == "NHWC"
                ? new long[] { batchSize, frameHeight, frameWidth, channels }
                : new long[] { batchSize, channels, frameHeight, frameWidth };

            Type elementType = inputMeta.ElementType;
            TensorElementType tensorType = TensorElementType.Float;
            // Here only byte and sbyte change the type. Every other element type is filled as
            // Float.
            if (elementType == typeof(byte)) tensorType = TensorElementType.UInt8;
            else if (elementType == typeof(sbyte)) tensorType = TensorElementType.Int8;

            using (var tensor = OrtValue.CreateAllocatedTensorValue(OrtAllocator.DefaultInstance, tensorType, shape))
            {
                int frameLength = channels * frameHeight * frameWidth;
                if (tensorType == TensorElementType.Float)
                {
                    var tensorSpan = tensor.GetTensorMutableDataAsSpan<float>();
                    for (int i = 0; i < batchSize; i++)
                    {
                        FillTensorFloat(frames[i], tensorSpan.Slice(i * frameLength, frameLength), model, channels);
                    }
                }
                else
                {
                    var byteSpan = tensor.GetTensorMutableDataAsSpan<byte>();
                    for (int i = 0; i < batchSize; i++)
                    {
                        // Copies exactly frameLength bytes per frame from the Mat data, assuming
                        // each frame matches the tensor's per-image size.
                        var source = new Span<byte>((byte*)frames[i].DataPointer, frameLength);
                        source.CopyTo(byteSpan.Slice(i * frameLength, frameLength));
                    }
                }
                var inputs = new Dictionary<string, OrtValue>
                {
                    { inputName, tensor }
                };

                if (ModelHelper.IsGpuSession(session))
                {
                    lock (session)
                    {
                        return session.Run(runOptions, inputs, session.OutputNames);
                    }
                }
                return session.Run(runOptions, inputs, session.OutputNames);
            }
        }
        /// <summary>
        /// Single-frame overload for a Mat already in colour and at the model's size. No resizing
        /// or padding is done here. A dynamic PaddleOCR width takes the frame's column count.
        /// </summary>
        public unsafe IDisposableReadOnlyCollection<OrtValue> RunInference(InferenceSession session, RunOptions runOptions, Mat frameBGR, ConfigurationData.configurationAIModel model)
        {
            if (session == null) return null;
            string inputName = session.InputMetadata.Keys.First();
            var inputMeta = session.InputMetadata[inputName];
            int[] dims = inputMeta.Dimensions;
            int channels, height, width;
            if (model.layout == "NHWC")
            {
                height = dims[1];
                width = dims[2];
                channels = dims[3];
            }
            else
            {
                channels = dims[1];
                height = dims[2];
                width = dims[3];
            }
            if (channels <= 0) channels = 3;

            if (width == -1 && model.name == "PaddleOCR")
                width = frameBGR.Cols;

            long[] shape = model.layout == "NHWC"
                ? new long[] { 1, height, width, channels }
                : new long[] { 1, channels, height, width };

            bool hasFixedBoundry = height > 0 && width > 0;

            Type elementType = inputMeta.ElementType;
            TensorElementType tensorType = TensorElementType.Float;
            if (elementType == typeof(float)) tensorType = TensorElementType.Float;
            else if (elementType == typeof(byte)) tensorType = TensorElementType.UInt8;
            else if (elementType == typeof(sbyte)) tensorType = TensorElementType.Int8;

            using (var tensor = OrtValue.CreateAllocatedTensorValue(OrtAllocator.DefaultInstance, tensorType, shape))
            {
                if (tensorType == TensorElementType.Float)
                {
                    var tensorSpan = tensor.GetTensorMutableDataAsSpan<float>();
                    FillTensorFloat(frameBGR, tensorSpan, model, channels);
                }
                else
                {
                    var byteSpan = tensor.GetTensorMutableDataAsSpan<byte>();
                    byte* ptr = (byte*)frameBGR.DataPointer;
                    var source = new Span<byte>(ptr, frameBGR.Width * frameBGR.Height * channels);
                    source.CopyTo(byteSpan);
                }
                var inputs = new Dictionary<string, OrtValue>
                {
                    { inputName, tensor }
                };

                if (ModelHelper.IsGpuSession(session))
                {
                    lock (session)
                    {
                        return session.Run(runOptions, inputs, session.OutputNames);
                    }
                }
                return session.Run(runOptions, inputs, session.OutputNames);
            }
        }

        /// <summary>
        /// Scales to fit inside the target while keeping the aspect ratio, then pads evenly with
        /// grey (114, 114, 114). For 1280x720 into 640x640, the scale is 0.5 and the image becomes
        /// 640x360, with 140 rows of padding above and 140 below. The returned Mat is rented from
        /// MatPool.
        /// </summary>
        internal Mat Letterbox(Mat src, int targetWidth, int targetHeight, out int padX, out int padY, out float scale)
        {
            scale = Math.Min((float)targetWidth / src.Width, (float)targetHeight / src.Height);
            int newWidth = Math.Max(1, (int)(src.Width * scale));
            int newHeight = Math.Max(1, (int)(src.Height * scale));

            int channels = src.NumberOfChannels;
            int padY1 = (targetHeight - newHeight) / 2;
            // Any odd leftover row or column goes to the bottom or right border, so the output is
            // always exactly the target size.
            int padY2 = targetHeight - newHeight - padY1;
            int padX1 = (targetWidth - newWidth) / 2;
            int padX2 = targetWidth - newWidth - padX1;

            padY = padY1;
            padX = padX1;

            Mat resized = MatPool.Rent(newHeight, newWidth, channels);
            try
            {
                CvInvoke.Resize(src, resized, new Size(newWidth, newHeight), 0, 0, Inter.Linear);
                Mat dst = MatPool.Rent(targetHeight, targetWidth, channels);
                CvInvoke.CopyMakeBorder(resized, dst, padY1, padY2, padX1, padX2, BorderType.Constant, new MCvScalar(114, 114, 114));
                return dst;
            }
            finally
            {
                MatPool.Return(resized);
            }
        }
        /// <summary>
        /// Scales to cover the target, then centre-crops it. For 1280x720 into 640x640, the scale
        /// is about 0.889 and the image becomes 1138x640. padX = (640 − 1138) / 2 = −249, so the
        /// crop starts at column 249. The padding values are zero or negative.
        /// </summary>
        internal Mat ResizeFillCrop(Mat src, int targetW, int targetH, out int padX, out int padY, out float scale)
        {
            float scaleW = (float)targetW / src.Width;
            float scaleH = (float)targetH / src.Height;
            scale = Math.Max(scaleW, scaleH);

            // Math.Max keeps rounding from leaving the resized image smaller than the crop window.
            int resizedW = Math.Max(targetW, (int)Math.Round(src.Width * scale));
            int resizedH = Math.Max(targetH, (int)Math.Round(src.Height * scale));

            int ch = src.NumberOfChannels;

            padX = (targetW - resizedW) / 2;
            padY = (targetH - resizedH) / 2;

            Mat resized = MatPool.Rent(resizedH, resizedW, ch);
            try
            {
                CvInvoke.Resize(src, resized, new Size(resizedW, resizedH), 0, 0, Inter.Linear);

                // The negated padding gives the crop's top-left corner inside the resized image.
                Rectangle cropRect = new Rectangle(-padX, -padY, targetW, targetH);

                Mat cropped = MatPool.Rent(targetH, targetW, ch);
                using (var mask = new Mat(resized, cropRect))
                {
                    mask.CopyTo(cropped);
                }
                return cropped;
            }
            finally
            {
                MatPool.Return(resized);
            }
        }

        // Resize a contiguous I420 frame (Y plane followed by the U and V planes) plane by
        // plane into an even-sized I420 buffer, convert that buffer once to BGR/RGB and
        // letterbox or crop it to the target size, so the full-resolution frame is never
        // converted to colour.
        //
        // Returns null (caller falls back to its full-conversion + generic resize path)
        // when the source is not a contiguous single-channel 8-bit I420 buffer of the
        // given size.
        internal Mat ResizeI420ToColor(Mat i420, int srcW, int srcH, int targetW, int targetH, bool letterbox,
            ColorConversion cc, out int padX, out int padY, out float scale)
        {
            padX = padY = 0;
            scale = 1f;
            // Requires a single-channel 8-bit buffer with even width and height, srcW columns and
            // srcH × 1.5 rows. Anything else returns null.
            if (!i420.IsContinuous || i420.Depth != DepthType.Cv8U || i420.NumberOfChannels != 1
                || (srcW & 1) != 0 || (srcH & 1) != 0
                || i420.Cols != srcW || i420.Rows != srcH * 3 / 2)
                return null;

            int resizedW, resizedH;
            if (letterbox)
            {
                scale = Math.Min((float)targetW / srcW, (float)targetH / srcH);
                resizedW = Math.Max(1, (int)(srcW * scale));
                resizedH = Math.Max(1, (int)(srcH * scale));
            }
            else
            {
                // Crop mode uses the covering scale and the same rounding as ResizeFillCrop, so
                // the pad values match the generic path.
                scale = Math.Max((float)targetW / srcW, (float)targetH / srcH);
                resizedW = Math.Max(targetW, (int)Math.Round(srcW * scale));
                resizedH = Math.Max(targetH, (int)Math.Round(srcH * scale));
            }

            // The colour conversion needs even dimensions for the subsampled U and V planes.
            int evenResW = (resizedW + 1) & ~1;
            // Rounds up to the next even number, so 359 becomes 360 and 360 stays 360.
            int evenResH = (resizedH + 1) & ~1;

            // Chroma planes are half the luma size in each direction, in both the source and the
            // destination buffer.
            int uvW = srcW / 2, uvH = srcH / 2;
            int evenUvWDst = evenResW / 2, evenUvHDst = evenResH / 2;

            // Destination I420 buffer: evenResH rows of Y followed by the U and V planes, stored
            // as 1.5 × evenResH rows in one channel.
            Mat resizedI420 = MatPool.Rent(evenResH * 3 / 2, evenResW, 1);
            Mat bgr = null, dst = null;
            try
            {
                // Zero-copy plane wrappers over the source and destination buffers.
                IntPtr srcBase = i420.DataPointer;
                IntPtr dstBase = resizedI420.DataPointer;

                // Y is resized into only the top-left resizedW × resizedH region. Any extra
                // even-padding row or column is cut away again by the later crop or letterbox
                // region.
                using (var ySrc = new Mat(srcH, srcW, DepthType.Cv8U, 1, srcBase, srcW))
                using (var yDst = new Mat(evenResH, evenResW, DepthType.Cv8U, 1, dstBase, evenResW))
                using (var yRegion = new Mat(yDst, new Rectangle(0, 0, resizedW, resizedH)))
                {
                    CvInvoke.Resize(ySrc, yRegion, new Size(resizedW, resizedH), 0, 0, Inter.Linear);
                }

                // Plane 0 is U and plane 1 is V. In the source, U starts after srcW × srcH bytes
                // of Y and V follows one chroma plane later. The destination uses the same layout
                // with the even sizes.
                for (int plane = 0; plane < 2; plane++)
                {
                    using (var uvSrc = new Mat(uvH, uvW, DepthType.Cv8U, 1, srcBase + srcW * srcH + plane * uvW * uvH, uvW))
                    using (var uvDst = new Mat(evenUvHDst, evenUvWDst, DepthType.Cv8U, 1, dstBase + evenResW * evenResH + plane * evenUvWDst * evenUvHDst, evenUvWDst))
                    {
                        CvInvoke.Resize(uvSrc, uvDst, new Size(evenUvWDst, evenUvHDst), 0, 0, Inter.Linear);
                    }
                }

                bgr = MatPool.Rent(evenResH, evenResW, 3);
                // Only the reduced image is colour-converted, never the full-resolution frame.
                CvInvoke.CvtColor(resizedI420, bgr, cc);

                dst = MatPool.Rent(targetH, targetW, 3);
                if (letterbox)
                {
                    // The padding split matches Letterbox. Any odd leftover goes to the bottom and
                    // right.
                    int padTotalY = targetH - resizedH, padTotalX = targetW - resizedW;
                    padY = padTotalY / 2;
                    padX = padTotalX / 2;
                    using (var region = new Mat(bgr, new Rectangle(0, 0, resizedW, resizedH)))
                        CvInvoke.CopyMakeBorder(region, dst, padTotalY / 2, padTotalY - padTotalY / 2, padTotalX / 2, padTotalX - padTotalX / 2, BorderType.Constant, new MCvScalar(114, 114, 114));
                }
                else
                {
                    padX = (targetW - resizedW) / 2;
                    padY = (targetH - resizedH) / 2;
                    using (var roi = new Mat(bgr, new Rectangle(-padX, -padY, targetW, targetH)))
                        roi.CopyTo(dst);
                }

                // Clearing dst before returning stops the finally block from handing the result
                // back to the pool, so ownership passes to the caller.
                var ret = dst;
                dst = null;
                return ret;
            }
            finally
            {
                MatPool.Return(dst);
                MatPool.Return(resizedI420);
                MatPool.Return(bgr);
            }
        }
    }
}
