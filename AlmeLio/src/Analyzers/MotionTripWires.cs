/*
 * Counts and alerts on tracked movement that crosses configured line segments, called wires.
 * Initialise builds the wires from a JSON list of endpoint pairs. For each tracker movement step,
 * the MotionUpdated handler tests the step against a snapshot of the wires and queues each
 * crossing with its direction. Once the tracker is old enough and has travelled far enough, the
 * handler counts those crossings, publishes them over MQTT and asks for a zone alert. Process runs
 * the base tracking, draws wires, arrowheads, counts and tracker boxes, and rereads both mode
 * settings. The count readers and ResetCounts all work on array snapshots of the wire list.
 */
namespace AlmeLio.Analyzers
{
    using Emgu.CV;
    using Emgu.CV.Structure;
    using System.Drawing;
    using System.Text;
    using System.Text.Json.Serialization;

    public class MotionTripWires : TrackerBase, IAnalyzer
    {
        /// <summary>
        /// Wires in configuration order. A wire's 1-based position is the number used in CountsJson
        /// and in the MQTT tripwire event. The list is rebuilt only in Initialise, and readers go
        /// through Wires().
        /// </summary>
        private readonly List<Line2D> _tripWireList = new();

        /// <summary>
        /// CountMode sets which crossing directions are counted and AlertMode which can raise an
        /// alert; both are tested through ModeIncludes. CountMode also picks which numbers
        /// DrawCounts shows.
        /// </summary>
        private Enums.TripWireMode CountMode;
        private Enums.TripWireMode AlertMode;
        /// <summary>
        /// The tripwires JSON the list was last built from. Comparing against it lets Initialise
        /// keep the existing wires, and their counts, when only the frame size changed.
        /// </summary>
        private string _lastTripWireConfig = "";

        /// <summary>
        /// Shape of one JSON entry in the tripwires setting: the wire's start (x, y), its end (x2,
        /// y2) and an optional name.
        /// </summary>
        internal struct Points
        {
            public float x { get; set; }
            public float y { get; set; }
            public float x2 { get; set; }
            public float y2 { get; set; }
            public string name { get; set; }
        }

        public MotionTripWires(Objects.Camera camera) : base(camera)
        {
            // Crossings are detected in the MotionUpdated handler, once per tracker movement step,
            // rather than in Process.
            MotionUpdated += MotionTripWires_MotionUpdated;
        }

        public override void Initialise()
        {
            var s = Camera.CameraObject;
            CountMode = (Enums.TripWireMode)s.detector.wirecountmode;
            AlertMode = (Enums.TripWireMode)s.detector.wirealertmode;

            // Only a changed JSON string rebuilds the list. New Line2D objects replace the old
            // ones, so counts held on the old wires no longer enter the totals.
            if (s.detector.tripwires != _lastTripWireConfig)
            {
                _lastTripWireConfig = s.detector.tripwires;
                _tripWireList.Clear();
                var l = AlmeLio.Utilities.Json.Deserialize<List<Points>>(s.detector.tripwires);
                if (l != null)
                {
                    foreach (var p in l)
                    {
                        // Blank or whitespace names become null, so DrawMotion draws no label for
                        // them; other names are trimmed.
                        var name = string.IsNullOrWhiteSpace(p.name) ? null : p.name.Trim();
                        // Coordinates are rounded to whole pixels with Convert.ToInt32, which
                        // rounds halves to even: 10.5 becomes 10 and 11.5 becomes 12.
                        _tripWireList.Add(new(MotionFrameSize, new(Convert.ToInt32(p.x), Convert.ToInt32(p.y)), new(Convert.ToInt32(p.x2), Convert.ToInt32(p.y2))) { Name = name });
                    }
                }
            }
            else
            {
                // Unchanged wires keep their counts and are only told the current motion frame
                // size.
                foreach (var t in _tripWireList)
                {
                    t?.Update(MotionFrameSize);
                }
            }
            base.Initialise();
        }

        // Wires whose direction lies in [180, 360) are reversed end to end; wires in [0, 180) are left untouched.
        public static string MigrateToDirected(string tripwires)
        {
            // Blank input, JSON that fails to parse, null and an empty list are all returned
            // exactly as given.
            if (string.IsNullOrWhiteSpace(tripwires)) { return tripwires; }
            List<Points>? l;
            try { l = AlmeLio.Utilities.Json.Deserialize<List<Points>>(tripwires); } catch { return tripwires; }
            if (l == null || l.Count == 0) { return tripwires; }
            var sb = new StringBuilder("[");
            for (int i = 0; i < l.Count; i++)
            {
                var p = l[i];
                // A zero-length wire keeps direction 0 and is never swapped.
                var dir = 0;
                if (p.x != p.x2 || p.y != p.y2)
                {
                    // The angle is measured from the end back to the start, rounded to whole
                    // degrees and folded into 0..359. Example: start (0,0) and end (10,0) give
                    // Atan2(0, -10) = 180 degrees, so the ends are swapped and the wire becomes
                    // (10,0) to (0,0). That wire gives Atan2(0, 10) = 0 and would be left alone.
                    dir = Convert.ToInt32(Math.Atan2(p.y - p.y2, p.x - p.x2) * 180 / Math.PI);
                    dir = (dir + 360) % 360;
                }
                if (dir >= 180)
                {
                    // swap the two ends of the wire
                    (p.x, p.x2) = (p.x2, p.x);
                    (p.y, p.y2) = (p.y2, p.y);
                }
                if (i > 0) { sb.Append(','); }
                // Written by hand with invariant-culture numbers, so decimals use a point whatever
                // the locale. Only x, y, x2 and y2 are written for each wire.
                sb.Append("{\"x\":").Append(p.x.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(",\"y\":").Append(p.y.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(",\"x2\":").Append(p.x2.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(",\"y2\":").Append(p.y2.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('}');
            }
            return sb.Append(']').ToString();
        }

        public void Process(Mat f)
        {
            base.Process(f, FindObjects(), TrackObjects());

            DrawMotion(f);

            // mode settings could have changed since initialise
            CountMode = (Enums.TripWireMode)Camera.CameraObject.detector.wirecountmode;
            AlertMode = (Enums.TripWireMode)Camera.CameraObject.detector.wirealertmode;
        }

        /// <summary>
        /// Left and right totals across all wires. TotalCount reads them one after the other, from
        /// two separate snapshots.
        /// </summary>
        public int LeftCount => SumCounts(true);

        public int RightCount => SumCounts(false);

        public int TotalCount => LeftCount + RightCount;

        // snapshot the list in case the wires are reconfigured while they are being read
        private Line2D[] Wires()
        {
            // Any exception while copying yields an empty array, so callers then see no wires and
            // zero counts for that call.
            try { return _tripWireList.ToArray(); } catch { return []; }
        }

        private int SumCounts(bool left)
        {
            var c = 0;
            foreach (var w in Wires())
            {
                c += left ? w.LeftTripCount : w.RightTripCount;
            }
            return c;
        }

        /// <summary>
        /// Builds the counts payload by hand. Example: two wires, the first with 3 left and 1 right
        /// and the second with none, give
        /// {"left":3,"right":1,"total":4,"wires":[{"wire":1,"left":3,"right":1,"total":4},{"wire":2,"left":0,"right":0,"total":0}]}.
        /// </summary>
        public string CountsJson()
        {
            var sb = new StringBuilder();
            var wires = Wires();
            var left = 0;
            var right = 0;
            var parts = new StringBuilder();
            for (int i = 0; i < wires.Length; i++)
            {
                var w = wires[i];
                left += w.LeftTripCount;
                right += w.RightTripCount;
                if (i > 0) { parts.Append(','); }
                // Wire numbers are 1-based positions in the snapshot, matching the numbers sent in
                // the tripwire event.
                parts.Append("{\"wire\":").Append((i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(",\"left\":").Append(w.LeftTripCount.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(",\"right\":").Append(w.RightTripCount.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(",\"total\":").Append((w.LeftTripCount + w.RightTripCount).ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('}');
            }
            sb.Append("{\"left\":").Append(left.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(",\"right\":").Append(right.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(",\"total\":").Append((left + right).ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(",\"wires\":[").Append(parts).Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// Zeroes every wire's counts, then sends the zeroed totals if MQTT push is on.
        /// </summary>
        public void ResetCounts()
        {
            foreach (var w in Wires())
            {
                w.LeftTripCount = 0;
                w.RightTripCount = 0;
            }
            PublishCounts();
        }

        private void PublishCounts()
        {
            // Nothing is sent unless the camera has MQTT push enabled.
            if (!Camera.MQTTPush) { return; }
            AlmeLio.MQTT.MQTTGateway.SendTripWireCounts(Camera, LeftCount, RightCount);
        }

        /// <summary>
        /// Called for each counted crossing. It sends a tripwire event naming the 1-based wire and
        /// the direction, with totals that already include this crossing, then sends the updated
        /// totals.
        /// </summary>
        private void Tripped(int wireIndex, bool right)
        {
            if (!Camera.MQTTPush) { return; }
            var left = LeftCount;
            var r = RightCount;
            var parts = "{\"wire\":" + (wireIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + ",\"direction\":\"" + (right ? "right" : "left") + "\",\"left\":" + left.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",\"right\":" + r.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",\"total\":" + (left + r).ToString(System.Globalization.CultureInfo.InvariantCulture) + "}";
            AlmeLio.MQTT.MQTTGateway.ProcessEvent(Camera, "tripwire", parts);
            AlmeLio.MQTT.MQTTGateway.SendTripWireCounts(Camera, left, r);
        }

        /// <summary>
        /// Parametric segment test. r is where the crossing falls along the first segment and s
        /// along the second, both as fractions from 0 to 1, and touching endpoints count as a
        /// crossing. Example: (0,0)-(10,0) against (5,-5)-(5,5) gives q = 50, d = 100, r = 0.5 and
        /// s = 0.5, so they cross. Parallel and collinear segments give d = 0 and never count.
        /// </summary>
        private static bool LineIntersectsLine(Point l1p1, Point l1p2, Point l2p1, Point l2p2)
        {
            float q = (l1p1.Y - l2p1.Y) * (l2p2.X - l2p1.X) - (l1p1.X - l2p1.X) * (l2p2.Y - l2p1.Y);
            float d = (l1p2.X - l1p1.X) * (l2p2.Y - l2p1.Y) - (l1p2.Y - l1p1.Y) * (l2p2.X - l2p1.X);

            if (d == 0) return false; // parallel

            var r = q / d;

            q = (l1p1.Y - l2p1.Y) * (l1p2.X - l1p1.X) - (l1p1.X - l2p1.X) * (l1p2.Y - l1p1.Y);
            var s = q / d;

            return r >= 0 && r <= 1 && s >= 0 && s <= 1;
        }

        /// <summary>
        /// Both and Total accept either direction, Left and Right accept one each, and None or any
        /// other value accepts neither.
        /// </summary>
        private static bool ModeIncludes(Enums.TripWireMode mode, bool right)
        {
            switch (mode)
            {
                case Enums.TripWireMode.Both:
                case Enums.TripWireMode.Total:
                    return true;
                case Enums.TripWireMode.Left:
                    return !right;
                case Enums.TripWireMode.Right:
                    return right;
                default:
                    return false;
            }
        }

        private void DrawMotion(Mat f)
        {
            // Regions receives every tracker's box scaled to the frame, even when the overlay is
            // off.
            List<Rectangle> res = [];
            if (Overlay)
            {
                var lw = OverlayStyle.LineWidth(f);
                foreach (var w in _tripWireList)
                {
                    // A wire's colour follows the time it last tripped.
                    var c = OverlayStyle.WireColor(w.LastTripped);
                    var a = ScaleMotionToFrame(w.InitialPoint);
                    var b = ScaleMotionToFrame(w.TerminalPoint);
                    OverlayStyle.DrawLine(f, a, b, c, lw);
                    DrawArrowHead(f, a, b, c, lw);
                    if (CountMode != Enums.TripWireMode.None)
                    {
                        DrawCounts(f, w, a, b, lw);
                    }
                    if (w.Name != null)
                    {
                        DrawName(f, w.Name, a, b, lw);
                    }
                }
            }
            foreach (var t in Trackers)
            {
                var m = ScaleMotionToFrame(t.LastArea);
                res.Add(m);
                if (Overlay)
                {
                    OverlayStyle.DrawRectangle(f, m, t.Color, OverlayStyle.LineWidth(f));
                }
            }
            Regions = res;
        }

        private void DrawCounts(Mat f, Line2D l, Point a, Point b, int lineWidth)
        {
            var s = Camera.CameraObject.settings;
            // Labels are anchored at the wire's midpoint in frame coordinates.
            var mid = new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2);

            if (CountMode == Enums.TripWireMode.Total)
            {
                AlmeLio.Utilities.YuvDrawing.DrawTextCentered(f, mid, (l.LeftTripCount + l.RightTripCount).ToString(System.Globalization.CultureInfo.InvariantCulture), s);
                return;
            }

            // perpendicular unit vector
            double dx = b.X - a.X, dy = b.Y - a.Y;
            // Example: a wire from (0,0) to (100,0) gives direction (1,0) and normal (0,1). With
            // image y growing downwards, the right count is drawn below the wire and the left
            // count above it. Wires shorter than one pixel get no side labels.
            var len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1) { return; }
            dx /= len;
            dy /= len;
            var nx = -dy;
            var ny = dx;
            // The gap from the wire is twice the line width, at least 4 pixels: width 1 gives 4
            // and width 3 gives 6.
            var gap = Math.Max(lineWidth * 2, 4);

            if (CountMode == Enums.TripWireMode.Left || CountMode == Enums.TripWireMode.Both)
            {
                AlmeLio.Utilities.YuvDrawing.DrawTextBeside(f, mid, -nx, -ny, gap, l.LeftTripCount.ToString(System.Globalization.CultureInfo.InvariantCulture), s);
            }
            if (CountMode == Enums.TripWireMode.Right || CountMode == Enums.TripWireMode.Both)
            {
                AlmeLio.Utilities.YuvDrawing.DrawTextBeside(f, mid, nx, ny, gap, l.RightTripCount.ToString(System.Globalization.CultureInfo.InvariantCulture), s);
            }
        }

        // the wire name is drawn beyond the start of the wire
        private void DrawName(Mat f, string name, Point a, Point b, int lineWidth)
        {
            // The direction runs from the end b back to the start a, so the label is pushed
            // outward past a. Wires shorter than a pixel get no name.
            double dx = a.X - b.X, dy = a.Y - b.Y;
            var len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1) { return; }
            var gap = Math.Max(lineWidth * 2, 4);
            AlmeLio.Utilities.YuvDrawing.DrawTextBeside(f, a, dx / len, dy / len, gap, name, Camera.CameraObject.settings, true);
        }

        /// <summary>
        /// Draws a crossbar through the point three quarters of the way along the wire, running
        /// across it, with the tip on the +normal side, the side DrawCounts uses for the right
        /// count. Example: line width 2 on a 300-pixel wire gives half-length min(max(12,14),100) =
        /// 14 and barb size max(5,6) = 6. The barb size is capped at the half-length on short
        /// wires.
        /// </summary>
        private static void DrawArrowHead(Mat f, Point a, Point b, Bgr col, int lineWidth)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            var len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1) { return; }
            dx /= len;
            dy /= len;
            var nx = -dy;
            var ny = dx;
            var len2 = Math.Min(Math.Max(lineWidth * 6, 14), len / 3);
            var wid = Math.Max(lineWidth * 2.5, 6);
            if (wid > len2) { wid = len2; }
            var ax = a.X + ((dx * len) * 0.75);
            var ay = a.Y + ((dy * len) * 0.75);
            var bx = ax + (nx * len2);
            var by = ay + (ny * len2);
            var p1 = new Point(Convert.ToInt32(ax - (nx * len2)), Convert.ToInt32(ay - (ny * len2)));
            var p2 = new Point(Convert.ToInt32(bx), Convert.ToInt32(by));
            var p3 = new Point(Convert.ToInt32(bx - (nx * wid) + (dx * wid)), Convert.ToInt32(by - (ny * wid) + (dy * wid)));
            var p4 = new Point(Convert.ToInt32(bx - (nx * wid) - (dx * wid)), Convert.ToInt32(by - (ny * wid) - (dy * wid)));
            OverlayStyle.DrawLine(f, p1, p2, col, lineWidth);
            OverlayStyle.DrawLine(f, p2, p3, col, lineWidth);
            OverlayStyle.DrawLine(f, p2, p4, col, lineWidth);
        }

        private void MotionTripWires_MotionUpdated(TrackedObject tracker, MotionUpdatedEventArgs e)
        {
            // Every movement step widens the recording area, before any of the checks below can
            // return.
            Camera.UpdateRecordingArea(tracker.LastArea, MotionFrameSize);

            var cam = Camera.CameraObject;
            var repeat = cam.detector.tripRepeat;
            // with tripRepeat disabled a tracker that has already alerted is ignored
            if (tracker.Alert && !repeat) { return; }

            // find the wires crossed by this movement and the side they were crossed towards
            var wires = Wires();
            foreach (var tw in wires)
            {
                // Without repeat, a wire this tracker already tripped, or already queued, is
                // skipped so it is not counted again for this tracker.
                if (!repeat && (tracker.TrippedWires.Contains(tw) || tracker.PendingCrossings.Exists(p => p.Wire == tw))) { continue; }
                if (!LineIntersectsLine(e.From, e.To, tw.InitialPoint, tw.TerminalPoint)) { continue; }
                // Direction comes from the side the step ends on. If the step ends exactly on the
                // wire, the opposite of the side it started on is used, and a step with both ends
                // on the wire is ignored. A positive side is recorded as a right crossing.
                var from = tw.Side(e.To);
                if (from == 0) { from = -tw.Side(e.From); }
                if (from == 0) { continue; }
                tracker.PendingCrossings.Add(new TripCrossing(tw, from > 0));
            }

            // The colour steps up from Idle to Active to Alert as the checks below pass.
            tracker.Color = OverlayStyle.Idle;

            var age = cam.detector.mintime;
            // Young trackers return here with their crossings still queued. Those early crossings
            // are counted on a later step, once the tracker passes the age and travel checks.
            if (tracker.Age < age * 100) { return; }

            // Travel is the tracker's longest distance as a rounded percentage of the motion frame
            // width. 64 pixels on a 320-wide frame gives 20, which passes a mintravel of 20.
            var travelPercent = Convert.ToInt32(Convert.ToDouble(tracker.MaxDistance) / MotionFrameSize.Width * 100);
            if (travelPercent < cam.detector.mintravel) { return; }
            tracker.Color = OverlayStyle.Active;

            if (tracker.PendingCrossings.Count == 0) { return; }

            // ToArray lets the loop run over a copy of the queue.
            foreach (var crossing in tracker.PendingCrossings.ToArray())
            {
                var idx = Array.IndexOf(wires, crossing.Wire);
                if (idx == -1) { continue; } // the wires were reconfigured since

                var wire = crossing.Wire;
                tracker.Color = OverlayStyle.Alert;
                wire.LastTripped = DateTime.UtcNow;
                // Without repeat, the wire is remembered on the tracker so later steps skip it.
                if (!repeat) { tracker.TrippedWires.Add(wire); }

                // Counting and alerting are decided separately: a crossing can be counted without
                // alerting, and the reverse.
                if (ModeIncludes(CountMode, crossing.Right))
                {
                    if (crossing.Right) { wire.RightTripCount++; } else { wire.LeftTripCount++; }
                    Tripped(idx, crossing.Right);
                }

                // Only a tracker not yet in alert asks for the zone check.
                if (!tracker.Alert && ModeIncludes(AlertMode, crossing.Right))
                {
                    tracker.ZoneCheckAlert(cam.detector.zonematch, cam.detector.zonemap, MotionFrameSize, cam.detector.checkCorners, true);
                }
            }
            // Clearing also drops crossings for wires that were removed, so they are never
            // retried.
            tracker.PendingCrossings.Clear();
        }
    }
}
