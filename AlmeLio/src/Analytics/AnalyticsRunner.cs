using AlmeLio.Analyzers;
using AlmeLio.AI;
using AlmeLio.AI.Models;
using AlmeLio.AI.ObjectRecognizers;
using AlmeLio.Objects;
using AlmeLio.Server.WebRTC;
using AlmeLio.Utilities;
using AlmeLio.YUVTools;
using ConfigurationData;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using static AlmeLio.AI.Models.ObjectResponse;

namespace AlmeLio.Analytics
{
    /// <summary>Runs AI detection for one camera's continuous analytics and turns detections into observations.</summary>
    internal sealed class AnalyticsRunner
    {
        /// <summary>The rate floor and ceiling offered in the UI.</summary>
        internal const int MinRate = 2;
        internal const int MaxRate = 10;
        internal const int DefaultRate = 5;
        /// <summary>The default rate under the low-power tuning profile.</summary>
        internal const int LowPowerRate = 2;
        /// <summary>Frames per second while the scene has no detections or tracks.</summary>
        const double IdleRate = 1.0;
        /// <summary>How long a failing service is left alone before retrying.</summary>
        const int RetrySeconds = 30;
        /// <summary>Extrapolation ceiling for the overlay's dead-reckoned positions.</summary>
        const double OverlayPredictSeconds = 0.4;
        /// <summary>How long an overlay box lingers after its track is lost.</summary>
        const double OverlayHoldSeconds = 0.6;
        /// <summary>Slack on the run interval so tick jitter can't double the effective rate.</summary>
        const double RateTolerance = 0.7;
        /// <summary>The lowest a track keeps firing at under this camera's confidence setting.</summary>
        const int KeepConfidenceFloor = 20;
        static readonly Bgr OverlayLabelColor = new Bgr(0, 0, 0);

        /// <summary>Whether analytics may run at all on this node (server option, subscription or perpetual license).</summary>
        internal static bool Allowed => Statics.Analytics && (Statics.Subscribed || Statics.HasPerpetualLicense);

        /// <summary>A session without an access mask is an admin session.</summary>
        internal static bool AdminSession(RTCSession session) => session?.AccessMask == null;

        /// <summary>Analytics should run for this camera's current configuration.</summary>
        internal static bool Running(objectsCamera oc) =>
            oc?.analytics?.enabled == true && Statics.Conf.AnalyticsEnabled && Allowed;

        private readonly Camera _camera;
        private readonly objectsCameraObjectdetect _settings = new objectsCameraObjectdetect { aiident = "agent_ai", modelident = "bef9b4c4-2c1e-48d0-98fd-91b13b4285ec" };
        private readonly ZoneCounter _zones;
        private readonly ObjectTracker _tracker;
        private ObjectController _inference;
        private AgentObjectRecognizer _recognizer;
        private Task _run;
        private long _lastRun;
        private string _classesRaw;
        private volatile bool _idle = true;
        private int _generation;
        /// <summary>Whether tracking state exists; read outside the state lock.</summary>
        private volatile bool _hasState;
        private DateTime _retryAfter = DateTime.MinValue;
        private List<string> _classes = new List<string>();
        private readonly object _stateLock = new object();
        private StreamWriter _dump;
        private long _dumpStart;
        private string _zonemapSeen, _wiresSeen;
        private Size _wiresSize;
        /// <summary>Key of the current analytics zone map.</summary>
        private string _mapKey = "none";
        /// <summary>Analytics zone key per polygon index, rebuilt when the grid changes.</summary>
        private readonly string[] _zoneKeys = new string[10];
        /// <summary>Footprint accumulator for the hourly heat maps.</summary>
        private readonly HeatAccumulator _heat = new HeatAccumulator();

        /// <summary>Foot point → analytics zone; -1 when a map exists but the point is in no polygon, 0 when there is no map.</summary>
        int ZoneOf(Point foot, Size frameSize) =>
            AnalyzerBase.ZoneAt(foot, frameSize, ZoneMap(_camera.CameraObject)) is var z and not 0 ? z
            : string.IsNullOrEmpty(ZoneMap(_camera.CameraObject)) ? 0 : -1; // grid exists but this point is in no polygon → "other"; no grid → no zone

        public AnalyticsRunner(Camera camera)
        {
            _camera = camera;
            _zones = new ZoneCounter(camera, () => _mapKey, Stamp, z => ZoneName(_camera.CameraObject, z));
            _tracker = new ObjectTracker(ZoneOf, () => _mapKey, Stamp);
        }

        /// <summary>Applies the current map to zone keys. The spatial index and open zone entries are discarded.</summary>
        void RefreshZones(DateTime nowUtc)
        {
            var zonemap = ZoneMap(_camera.CameraObject);
            if (zonemap == _zonemapSeen) return;
            // The first call only records the map; leaving zones and clearing counts happens only
            // on a real change.
            if (_zonemapSeen != null)
            {
                _tracker.LeaveAllZones(nowUtc);
                _zones.Clear();
            }
            _zonemapSeen = zonemap;
            _mapKey = AnalyticsIdentity.MapKey(zonemap);
            // Keys are rebuilt for all ten slots so that ZoneKeyOf never mixes keys from two maps.
            for (var z = 0; z < _zoneKeys.Length; z++) _zoneKeys[z] = AnalyticsIdentity.ZoneKey(zonemap, z);
        }

        /// <summary>Keeps the frame-pixel tripwires in step with the configured percent values.</summary>
        void RefreshLines(Size frameSize)
        {
            var json = Tripwires(_camera.CameraObject);
            // Pixel lines depend on both the JSON and the frame size, so a resolution change
            // rebuilds them too.
            if (json == _wiresSeen && frameSize == _wiresSize) return;
            _wiresSeen = json;
            _wiresSize = frameSize;
            var lines = new List<ObjectTracker.Line>();
            var triples = AnalyticsIdentity.Lines(json); // percent [x1,y1,x2,y2]
            for (var i = 0; i < triples.Count; i++)
            {
                var t = triples[i];
                lines.Add(new ObjectTracker.Line
                {
                    Key = AnalyticsIdentity.LineKey(json, i),
                    Number = i + 1,
                    A = new PointF((float)(t[0] / 100.0 * frameSize.Width), (float)(t[1] / 100.0 * frameSize.Height)),
                    B = new PointF((float)(t[2] / 100.0 * frameSize.Width), (float)(t[3] / 100.0 * frameSize.Height))
                });
            }
            _tracker.SetLines(lines);
        }

        /// <summary>
        /// Negative values, including the -1 "other" zone, and indexes past ten map to an empty
        /// key.
        /// </summary>
        string ZoneKeyOf(int zone) => zone >= 0 && zone < _zoneKeys.Length ? _zoneKeys[zone] ?? "" : "";

        /// <summary>The camera's random analytics identity, persisted on first use and used as the data join key.</summary>
        internal static string Ident(objectsCamera oc)
        {
            oc.analytics ??= new objectsCameraAnalytics();
            if (string.IsNullOrEmpty(oc.analytics.ident)) oc.analytics.ident = Guid.NewGuid().ToString("N");
            return oc.analytics.ident;
        }

        /// <summary>Moves a camera's analytics onto its own text fields the first time it is touched, copying the
        /// legacy detect-config strings.</summary>
        static void Adopt(objectsCamera oc)
        {
            oc.analytics ??= new objectsCameraAnalytics();
            // ??= copies legacy values only when the analytics field is null. A stored empty
            // string is kept, so clearing zones is not undone by the legacy map.
            oc.analytics.zonemap ??= oc.detector?.zonemap ?? "";
            oc.analytics.tripwires ??= AnalyticsIdentity.WithLineIds(oc.detector?.tripwires ?? "", null);
        }

        /// <summary>Sets the analytics tripwires, keeping the identities of the lines already stored.</summary>
        internal static void SetTripwires(objectsCamera oc, string tripwiresJson)
        {
            oc.analytics ??= new objectsCameraAnalytics();
            oc.analytics.tripwires = AnalyticsIdentity.WithLineIds(tripwiresJson ?? "", oc.analytics.tripwires);
        }

        /// <summary>The analytics zone map, adopting the legacy one on first call. Empty or all-zero means "no zones".</summary>
        internal static string StoredZoneMap(objectsCamera oc)
        {
            if (oc == null) return "";
            Adopt(oc);
            return oc.analytics.zonemap;
        }

        internal static string ZoneMap(objectsCamera oc)
        {
            var grid = StoredZoneMap(oc);
            // A grid made only of '0' characters has no zones and is treated like an empty one.
            return grid.Any(c => c != '0') ? grid : "";
        }

        /// <summary>The analytics tripwires JSON, adopting the legacy one on first call; empty means "no tripwires".</summary>
        internal static string Tripwires(objectsCamera oc)
        {
            if (oc == null) return "";
            Adopt(oc);
            return oc.analytics.tripwires;
        }

        /// <summary>A zone's name, or "" when unnamed (the caller falls back to the number). Names live in their own
        /// list, independent of the grid.</summary>
        internal static string ZoneName(objectsCamera oc, int zone)
        {
            var names = oc?.analytics?.names;
            if (names == null || zone <= 0) return "";
            // Locks the same list that SetZoneName changes, so lookups never see it half edited.
            lock (names) return names.FirstOrDefault(n => n.kind == "zone" && n.number == zone)?.name ?? "";
        }

        /// <summary>A tripwire's name, or "" when unnamed, resolved by the wire key.</summary>
        internal static string LineName(objectsCamera oc, string key) =>
            AnalyticsIdentity.LineName(Tripwires(oc), key);

        /// <summary>Sets (non-blank) or clears (blank) one zone's name.</summary>
        internal static void SetZoneName(objectsCamera oc, int zone, string name)
        {
            oc.analytics ??= new objectsCameraAnalytics();
            var names = oc.analytics.names ?? (oc.analytics.names = new List<objectsCameraAnalyticsName>());
            lock (names)
            {
                // Removes every entry for the zone before adding, so each zone keeps at most one
                // name.
                names.RemoveAll(n => n.kind == "zone" && n.number == zone);
                if (!string.IsNullOrWhiteSpace(name))
                    names.Add(new objectsCameraAnalyticsName { kind = "zone", number = zone, name = name.Trim() });
            }
        }

        /// <summary>Stamps one observation with the camera's whole identity (configured name, never the label, which is
        /// a possibly disambiguated runtime copy) and hands it to the sink. Every event type goes through here. Zone and
        /// source names are resolved right now, onto the stored value.</summary>
        void Stamp(AnalyticsEvent e)
        {
            var cam = _camera.CameraObject;
            e.CameraId = cam.id;
            e.CameraIdent = Ident(cam);
            e.CameraName = cam.name ?? "";
            // Line events carry a line key and no zone keys; every other type gets the map id and
            // zone keys stored at emit time.
            if (e.Type == AnalyticsEventType.LineCrossed)
                e.SourceName = LineName(cam, e.LineKey);
            else
            {
                // Stable zone keys for dwell/count/heat recurrence - stored on the event, never derived at sync time.
                e.ZoneMapId = _mapKey;
                e.ZoneKey = ZoneKeyOf(e.Zone);
                e.FromZoneKey = ZoneKeyOf(e.FromZone);
                e.SourceName = ZoneName(cam, e.Zone);
            }
            AnalyticsSink.Emit(e, _camera);
        }

        /// <summary>The current occupancy per zone.</summary>
        internal (int id, string name, int count)[] LiveCounts =>
            _hasState && Running(_camera.CameraObject) ? _zones.Live
                                                       : Array.Empty<(int, string, int)>();

        /// <summary>Stores one finished hour's heat map as an event.</summary>
        void StoreHeat(string label, long hour, float[] grid, DateTime nowUtc)
        {
            Stamp(new AnalyticsEvent
            {
                Type = AnalyticsEventType.Heat,
                TimeUtc = nowUtc,
                Label = label,
                HeatHour = hour,
                HeatGrid = grid
            });
        }

        /// <summary>Feeds one confirmed track's footprint (the box's bottom center = ground position) to the
        /// accumulator.</summary>
        void AddHeat(string label, Rectangle rect, Size size) =>
            _heat.Add(label, rect.X + rect.Width / 2, Math.Max(rect.Y, rect.Bottom - 1), size.Width, size.Height);

        /// <summary>The target AI frames per second, configured (default 5, floor 2, ceiling 10) with the low-power
        /// profile defaulting it to 2.</summary>
        internal static int Rate(objectsCamera oc)
        {
            oc.analytics ??= new objectsCameraAnalytics();
            // A rate of zero or less is replaced by the profile default and saved back. Stored
            // values out of range are clamped on return but left as stored.
            if (oc.analytics.rate <= 0) oc.analytics.rate = Statics.Conf.Tuning == Statics.TuningProfile.LowPower ? LowPowerRate : DefaultRate;
            return Math.Clamp(oc.analytics.rate, MinRate, MaxRate);
        }

        /// <summary>Called from the processing loop with the frame it already has: maybe start one detection pass.</summary>
        public void Check(Mat frame)
        {
            try
            {
                var analytics = _camera.CameraObject.analytics;
                if (!Running(_camera.CameraObject))
                {
                    // Stop runs once when analytics turns off, since it clears _hasState.
                    if (_hasState) Stop();
                    return;
                }

                var ident = analytics.ident;
                // A reference capture uses the frame whether or not a pass is due.
                if (AnalyticsReference.Wanted(ident)) AnalyticsReference.Capture(ident, frame);
                // Only one pass runs at a time; frames arriving during a pass or during the retry
                // wait are skipped, not queued.
                if (Helper.TaskRunning(_run) || _retryAfter > DateTime.UtcNow) return;

                var rate = Rate(_camera.CameraObject);
                var interval = _idle ? IdleRate : rate;
                var now = Stopwatch.GetTimestamp();
                // Runs only once RateTolerance/interval seconds have passed, so 0.14 s at rate 5
                // and 0.7 s while idle. Allowing runs slightly early keeps a tick landing just
                // short of the full period from being pushed to the next tick and halving the
                // rate.
                if (_lastRun != 0 && Stopwatch.GetElapsedTime(_lastRun, now).TotalSeconds < RateTolerance / interval) return;
                _lastRun = now;

                // Per-box threshold given to the model: half the configured confidence, but never
                // below 20 and never above the configured value. A configured 60 gives 30, 30
                // gives 20, and 10 stays 10. Weaker boxes still reach the tracker so existing
                // tracks keep getting confirmations; minConfidence still gates new tracks.
                _settings.confidence = Math.Min(analytics.confidence, Math.Max(KeepConfidenceFloor, analytics.confidence / 2));
                _settings.usegpu = Statics.Conf.AnalyticsUseGPU;
                _settings.device = Statics.Conf.AnalyticsDevice ?? "";
                if (analytics.classes != _classesRaw)
                {
                    _classesRaw = analytics.classes;
                    _classes = Extensions.ToLowerCaseList(analytics.classes);
                }
                if (_recognizer == null)
                {
                    // Recognizer and controller are created lazily on the first pass. _settings is
                    // shared with the recognizer, so the changes above apply to later passes.
                    _inference = new ObjectController(_camera, "agent_ai");
                    _recognizer = new AgentObjectRecognizer(_camera, _inference, _settings);
                }
                // The generation is captured now, before the pass is queued, so the check inside
                // Detect compares against the value current when the frame was taken.
                _run = Detect(_camera.AcquireAIFrame(frame), _classes, analytics.confidence, rate, Volatile.Read(ref _generation));
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, _camera);
            }
        }

        /// <summary>Detection pass for one snapshot: runs the model, then feeds the tracker, zone counts and heat maps.
        /// The snapshot is released in all paths.</summary>
        async Task Detect(SharedAIFrame snapshot, List<string> classes, int minConfidence, int rate, int generation)
        {
            // Yields so that the model call and tracking run off the processing loop that called
            // Check.
            await Task.Yield();
            try
            {
                var frame = snapshot.Frame;
                if (frame == null) return;
                var detections = await _recognizer.Process(default, frame).ConfigureAwait(false);
                // A null result means the recognizer failed, so Check stays away for RetrySeconds.
                // An empty list is a normal frame with nothing in it.
                if (detections == null) { _retryAfter = DateTime.UtcNow.AddSeconds(RetrySeconds); return; }

                var size = Processing.RealSize(frame);
                var seen = new List<ObjectTracker.Detection>();
                var used = 0;
                var inv = CultureInfo.InvariantCulture;
                lock (_stateLock)
                {
                    // A Stop after this pass was started bumps _generation, so its results are
                    // dropped here rather than bringing back the state that Stop cleared.
                    if (generation != _generation) return;
                    var now = DateTime.UtcNow;
                    // Zones are refreshed before the tracker update so that a changed map closes
                    // old zone entries before any new ones are recorded.
                    RefreshZones(now);
                    // Dump each detection the instant its model returns it: only calibration needs this,
                    // so the cost is paid in calibration sessions and nowhere else.
                    if (_dump != null)
                        _dump.WriteLine(string.Join(",", "run", Stopwatch.GetElapsedTime(_dumpStart).TotalMilliseconds.ToString("0", inv), now.ToString("o", inv), size.Width.ToString(inv), size.Height.ToString(inv), detections.Count.ToString(inv)));
                    foreach (var f in detections)
                    {
                        var l = (f.label ?? "").ToLowerInvariant().Trim();
                        var bx = new Rectangle(f.x_min, f.y_min, f.x_max - f.x_min, f.y_max - f.y_min);
                        var cls = classes.Contains(l);
                        // Model confidence is 0..1 while the setting is a percent, hence the
                        // factor of 100.
                        var counted = cls && f.confidence * 100f >= minConfidence;
                        if (_dump != null)
                            _dump.WriteLine(string.Join(",", "det", l.Replace(',', '_'), f.confidence.ToString("0.000", inv), bx.X.ToString(inv), bx.Y.ToString(inv), bx.Width.ToString(inv), bx.Height.ToString(inv), counted ? "1" : "0"));
                        if (!cls) continue;
                        if (counted) used++;
                        // Every detection of a wanted class enters tracking, including those below
                        // minConfidence. Only those at or above it count toward 'used' and the
                        // idle decision.
                        seen.Add(new ObjectTracker.Detection(l, bx, f.confidence, Look(frame, size, bx))); // every confirmation point enters tracking, below the start threshold too
                    }
                    _dump?.Flush();
                    // A track stays counted for at least a second, longer at slow rates.
                    var holdSeconds = Math.Max(1, 2.2 / rate);
                    RefreshLines(size);
                    _tracker.StartConfidence = minConfidence / 100.0;
                    _tracker.CountHoldSeconds = holdSeconds;
                    _tracker.Update(seen, size, now);

                    _zones.Begin();
                    foreach (var (zone, label, dwell) in _tracker.Occupants(now)) _zones.Add(zone, label, dwell >= 5);
                    _zones.Commit();

                    // Footprints of every track seen within the hold window.
                    if (_heat.Begin(now, StoreHeat) > 0)
                    {
                        var view0 = _tracker.Current;
                        if (view0 != null)
                            foreach (var tk in view0.Tracks)
                            {
                                var gap = (now - tk.LastSeen).TotalSeconds;
                                // A negative gap, from a clock step, is skipped like a stale one.
                                if (gap >= 0 && gap <= holdSeconds)
                                    AddHeat(tk.Label, tk.Rect, size);
                            }
                    }
                    _heat.End(now, StoreHeat);

                    // Idle only when nothing passed the threshold and no track remains, which
                    // drops Check to IdleRate.
                    _idle = used == 0 && _tracker.Count == 0;
                    // Counters and alerts start on the first pass that produces state after a
                    // start or a Stop.
                    if (!_hasState)
                    {
                        AnalyticsCounters.Start(AnalyticsStore.Instance.Enqueue);
                        AnalyticsAlerts.Start();
                    }
                    _hasState = true;
                }
            }
            catch (Exception ex)
            {
                _retryAfter = DateTime.UtcNow.AddSeconds(RetrySeconds);
                Logger.LogException(ex, _camera);
            }
            finally { snapshot.Release(); }
        }

        /// <summary>Clears all tracking state.</summary>
        public void Stop()
        {
            try
            {
                lock (_stateLock)
                {
                    // Generation is bumped first, under the same lock Detect holds, so a pass
                    // still running cannot write state after this point.
                    _generation++;
                    _tracker.Flush();
                    _zones.Clear();
                    // The partial hour is stored before pausing so it is not lost.
                    _heat.Flush(DateTime.UtcNow, StoreHeat);
                    _heat.Pause();
                    _hasState = false;
                    _idle = true;
                }
            }
            catch (Exception ex) { Logger.LogException(ex, _camera); }
        }

        /// <summary>Turns the calibration dump on or off. Each call starts a fresh file and ends the
        /// previous session.</summary>
        public string SetDump(bool on)
        {
            lock (_stateLock)
            {
                // Any previous session's file is closed before a new one is opened or the dump is
                // turned off.
                _dump?.Dispose();
                _dump = null;
                if (!on) return "";
                // Local time to the second in the name. A second call within the same second
                // reuses the name and overwrites that file, since append is false.
                var file = Path.Combine(Statics.AppDataPath, "analytics-dump-cam" + _camera.CameraObject.id.ToString(CultureInfo.InvariantCulture) + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".csv");
                _dump = new StreamWriter(file, false, new UTF8Encoding(false));
                _dump.WriteLine("# run,ms,utc,w,h,n / det,label,confidence,x,y,w,h,used");
                _dumpStart = Stopwatch.GetTimestamp();
                return file;
            }
        }

        /// <summary>Draws tripwires, track boxes with labels and trails, and the zone occupancy summary onto the frame
        /// when the overlay is on.</summary>
        public void Draw(Mat frame)
        {
            try
            {
                var oc = _camera.CameraObject;
                if (oc.analytics?.overlay != true || !Running(oc)) return;
                var size = Processing.RealSize(frame);
                var view = new Rectangle(0, 0, size.Width, size.Height);
                var lw = Analyzers.OverlayStyle.LineWidth(frame);
                var now = DateTime.UtcNow;
                var tracks = _tracker.Current;
                // Tracks are in pixels of the size they were detected at, so they are drawn only
                // when the frame size matches.
                if (tracks != null && tracks.FrameSize == size)
                {
                    // Wires are colored by when they were last crossed.
                    if (tracks.Lines != null)
                        foreach (var line in tracks.Lines) OverlayStyle.DrawLine(frame, Point.Round(line.A), Point.Round(line.B), OverlayStyle.WireColor(line.LastCrossed), lw);
                    // While a confirmation is overdue the box follows the track's own velocity for a short while,
                    // and is dropped once it has been stale too long.
                    foreach (var t in tracks.Tracks)
                    {
                        var stale = (now - t.LastSeen).TotalSeconds;
                        // Boxes are kept for at least 0.6 s, longer at slow rates: 1.5/2 is 0.75 s
                        // at rate 2.
                        if (stale < 0 || stale > Math.Max(OverlayHoldSeconds, 1.5 / Rate(oc))) continue;
                        for (var i = 1; i < t.Trail.Length; i++) OverlayStyle.DrawLine(frame, t.Trail[i - 1], t.Trail[i], OverlayStyle.Active, lw);
                        // Extrapolation stops at 0.4 s, so a box stays in view for up to 0.75 s
                        // but moves for no more than 0.4 s.
                        var age = Math.Min(stale, OverlayPredictSeconds);
                        var rect = t.Rect;
                        rect.Offset((int)Math.Round(t.Vx * age), (int)Math.Round(t.Vy * age));
                        rect.Intersect(view);
                        // Boxes pushed fully off the frame by the offset disappear after the
                        // intersect and are skipped.
                        if (rect.Width <= 0 || rect.Height <= 0) continue;
                        OverlayStyle.DrawRectangle(frame, rect, OverlayStyle.Idle, lw);
                        var speed = AnalyticsCounters.SpeedText(t.Id);
                        YuvDrawing.DrawText(frame, rect.Location, AI.ObjectController.Translate(t.Label) + " #" + t.DisplayId.ToString(CultureInfo.InvariantCulture) + (speed == null ? "" : " " + speed), oc.settings, OverlayStyle.Idle, OverlayLabelColor);
                    }
                }
                var counts = _zones.Summary;
                if (counts.Length > 0)
                    YuvDrawing.DrawText(frame, counts, Enums.OverlayLocation.TopRight);
            }
            catch (Exception ex) { Logger.LogException(ex, _camera); }
        }

        /// <summary>Appearance descriptor of a detection box, read directly off a tight NV12 frame; null for any
        /// other layout.</summary>
        static unsafe float[] Look(Mat frame, Size size, Rectangle rect)
        {
            // The index math below assumes an exactly W×H*3/2 tight NV12 frame; anything else gets no descriptor.
            if (!frame.IsContinuous || frame.Depth != DepthType.Cv8U || frame.NumberOfChannels != 1 ||
                frame.Cols != size.Width || frame.Rows != size.Height * 3 / 2 || frame.DataPointer == IntPtr.Zero) return null;
            // The span covers the luma plane plus the interleaved chroma, W*H*3/2 bytes. For
            // 1920x1080 that is 3,110,400 bytes.
            return AppearanceDescriptor.Compute(new ReadOnlySpan<byte>((void*)frame.DataPointer, frame.Cols * frame.Rows), size.Width, size.Height, rect);
        }
    }
}
