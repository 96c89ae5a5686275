using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using SDP = System.Drawing.Point;
using SD = System.Drawing;

namespace AlmeLio.Analytics;

/// <summary>
/// Turns a stream of per-frame detections into tracked objects, and from them zone and
/// line events.
/// </summary>
/// <remarks>
/// Identity is the whole game. Without it there is no "how long did this person stop in
/// the aisle" and no dwell joined to the event.
///
/// The cameras are fixed, so a constant-velocity predictor plus greedy matching by score
/// is enough, and it emits AlmeLio's own event types so stored events are the same
/// however they were produced.
/// </remarks>
internal sealed partial class ObjectTracker
{

    /// <summary>
    /// Defaults to 0, so until it is set, every unmatched detection starts a track.
    /// </summary>
    internal double StartConfidence;

    /// <summary>
    /// Weight of the appearance term in the match score.
    /// </summary>
    internal double AppearanceWeight = 2d;

    private const int MaxTrail = 25;

    /// <summary>Sentinel value for <see cref="Track.Zone"/> - not inside any zone.</summary>
    internal const int NoZone = -1;
    private const float AppearanceStep = 0.2f;  // see Track.Appearance

    /// <summary>How long a track survives without being matched.</summary>
    internal double MaxLostSeconds = 3d;

    /// <summary>
    /// How long after its last sighting a track still counts as occupying its zone.
    /// </summary>
    internal double CountHoldSeconds = 1d;

    /// <summary>
    /// A track only surfaces after this many matched detection runs.
    /// </summary>
    private const int MinHits = 3;

    /// <summary>Misses before a still-tentative track is just dropped, not held.</summary>
    private const int MaxTentativeMisses = 2;
    /// <summary>
    /// A track in ZoneUnset emits a ZoneJoined on its next match without waiting for
    /// ZoneConfirmRuns.
    /// </summary>
    private const int ZoneUnset = int.MinValue;  // distinct from NoZone: forces the first event

    /// <summary>
    /// Consecutive runs that must agree before reporting a zone change, so a box
    /// wobbling on a zone edge does not flicker in and out.
    /// </summary>
    private const int ZoneConfirmRuns = 2;

    /// <summary>Furthest ahead a track's position is predicted.</summary>
    private const double MaxPredictSeconds = 1d;

    private const int MaxTracks = 100;

    /// <summary>Minimum distance from a line, as a fraction of box height, to count as on a side.</summary>
    private const double LineClearance = 0.08;

    /// <summary>Window in which a different object crossing the same way is flagged as tailgating.</summary>
    private const double TailgateSeconds = 1d;

    /// <summary>
    /// Crossing and tailgating state is carried over by Key, so redrawing or renumbering lines does
    /// not reset tailgate detection. Lines with a new Key start fresh.
    /// </summary>
    public void SetLines(IReadOnlyList<Line> lines)
    {
        var next = new Line[lines.Count];
        for (var i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            foreach (var old in _lines)
            {
                if (old.Key == l.Key)
                {
                    l.LastCrossed = old.LastCrossed;
                    l.LastObject = old.LastObject;
                    l.LastRight = old.LastRight;
                    l.LastTime = old.LastTime;
                    break;
                }
            }
            next[i] = l;
        }
        // The new array is swapped in whole rather than edited, because published snapshots hold a
        // reference to the old array.
        _lines = next;
    }

    // ------------------------------------------------------------------
    // Live snapshot for the pane and the 3D view.
    // ------------------------------------------------------------------

    /// <summary>
    /// The tracker's current view, replaced wholesale on every update.
    ///
    /// The update runs on the frame-delivery thread and readers live on request threads,
    /// so readers get an immutable snapshot that is swapped atomically rather than the
    /// tracker's own lists.
    /// </summary>
    internal sealed class TrackView
    {
        public long Id;
        public int DisplayId;

        public string Label;

        public SD.Rectangle Rect;
        public double Vx;
        public double Vy;
        public SD.Point[] Trail;
        public DateTime LastSeen;
    }

    internal sealed class Snapshot
    {
        public SD.Size FrameSize;
        public TrackView[] Tracks;
        public Line[] Lines;
    }

    /// <summary>
    /// IoU between two detections of the same run above which they count as crowded:
    /// a descriptor taken from either may hold both bodies.
    /// </summary>
    private const double CrowdedIoU = 0.10;

    /// <summary>
    /// Snapshot for the render thread. Never the tracker's own lists.
    /// </summary>
    public Snapshot Current => _snapshot;
    /// <summary>
    /// Volatile, so a reader on another thread sees a fully built snapshot once the reference is
    /// swapped.
    /// </summary>
    private volatile Snapshot _snapshot;
    private Line[] _lines = [];
    private readonly List<Track> _tracks = [];

    internal readonly struct Detection(string label, SD.Rectangle rect, double confidence = 1d, float[] appearance = null)
    {
        public readonly string Label = label;
        public readonly SD.Rectangle Rect = rect;
        public readonly double Confidence = confidence;

        /// <summary>
        /// What the object looked like, for telling two people apart without trusting
        /// geometry. Null for detectors that have nothing to offer; matching then falls
        /// back to position.
        /// </summary>
        public readonly float[] Appearance = appearance;
    }

    internal sealed class Line
    {
        public string Key;
        public int Number;

        public PointF A;

        public PointF B;

        public DateTime LastCrossed;

        internal long LastObject;

        internal bool LastRight;

        internal DateTime LastTime;
    }

    private Size _frameSize;
    private string _mapId;

    /// <summary>Feeds <see cref="Track.DisplayId"/>. Restarts from 1 each local day;
    /// the durable identifier is <see cref="Track.Id"/>.</summary>
    private int _displaySeq;

    /// <summary>
    /// Local date <see cref="_displaySeq"/> was last reset on.
    /// </summary>
    private DateTime _displayDay;
    private readonly Func<SD.Point, SD.Size, int> _zoneAt;
    private readonly Func<string> _zoneMapId;
    private readonly Action<AnalyticsEvent> _emit;
    public ObjectTracker(Func<SD.Point, SD.Size, int> zoneAt, Func<string> zoneMapId, Action<AnalyticsEvent> emit)
    {
        _zoneAt = zoneAt;
        _zoneMapId = zoneMapId;
        _emit = emit;
    }

    public int Count => _tracks.Count;

    public void Reset()
    {
        // No closing events are emitted here; Flush calls Close before resetting.
        _tracks.Clear();
        _snapshot = null;
    }

    /// <summary>
    /// Who is inside which zone right now, for the occupancy state.
    ///
    /// Read from the tracks' <i>settled</i> zone, confirmed tracks only, so a detection
    /// that never lasted long enough to be believed never counts as somebody standing
    /// somewhere. A track not seen for longer than <see cref="CountHoldSeconds"/> no
    /// longer counts.
    /// </summary>
    public List<(int Zone, string Label, double Seconds)> Occupants(DateTime nowUtc)
    {
        var o = new List<(int Zone, string Label, double Seconds)>();
        foreach (var t in _tracks)
        {
            // ZoneUnset means the track has not settled since the last map change, so it counts as
            // nowhere.
            if (!t.Confirmed || t.Zone == ZoneUnset || t.Zone == NoZone)
            {
                continue;
            }

            // A track is only closed once MaxLostSeconds have passed; the hold covers
            // a brief miss or two, not a track that simply stopped reporting.
            if ((nowUtc - t.LastSeen).TotalSeconds > CountHoldSeconds)
            {
                continue;
            }

            o.Add((t.Zone, t.Label, (nowUtc - t.ZoneSince).TotalSeconds));
        }

        return o;
    }

    /// <summary>
    /// Resign everyone settled in a zone, because the zone map they were settled in has
    /// been replaced. Each leave carries <c>ZoneMapId</c>. Tracks stay tracked: this is
    /// not them leaving the camera.
    /// </summary>
    public void LeaveAllZones(DateTime nowUtc)
    {
        // Tracks whose zone is reset still re-enter through the ZoneUnset path on their next
        // match, against whatever map is then current.
        var mapId = _mapId ?? "";
        foreach (var t in _tracks)
        {
            if (t.Confirmed && t.Zone != ZoneUnset && t.Zone != NoZone)
            {
                var left = Event(AnalyticsEventType.ZoneLeft, t, nowUtc, mapId);
                left.Zone = t.Zone;
                left.FromZone = t.ZoneFrom;
                left.Seconds = Math.Max(0, (nowUtc - t.ZoneSince).TotalSeconds);
                Emit(left);
            }

            t.Zone = ZoneUnset;
            t.PendingZone = ZoneUnset;
            t.PendingRuns = 0;
        }
    }

    /// <summary>
    /// End every track, emitting the closing events.
    /// </summary>
    public void Flush()
    {
        var mapId = _mapId ?? "";
        foreach (var t in _tracks)
        {
            Close(t, mapId);
        }

        Reset();
    }

    public void Update(IReadOnlyList<Detection> detections, Size frameSize, DateTime nowUtc)
    {
        // Rectangles from a different resolution cannot be matched against the old tracks. The
        // tracks are dropped without closing events.
        if (frameSize != _frameSize)
        {
            _frameSize = frameSize;
            Reset();
        }

        // Read the map once, so everything one run produces is attached to the same
        // version even if the user saves a new one mid-run.
        var mapId = _zoneMapId() ?? "";

        // The map changed: every track re-settles against the new layout on its next
        // match.
        if (mapId != _mapId)
        {
            _mapId = mapId;
            // No ZoneLeft is emitted here; LeaveAllZones is there to resign occupants explicitly
            // before the map changes.
            foreach (var t in _tracks)
            {
                t.Zone = ZoneUnset;
                t.PendingZone = ZoneUnset;
                t.PendingRuns = 0;
            }
        }

        // A new day restarts the small display numbers.
        var day = nowUtc.ToLocalTime().Date;
        // Compared as a local date, so the display ids restart at local midnight even though
        // timestamps are in UTC.
        if (day != _displayDay)
        {
            _displayDay = day;
            _displaySeq = 0;
        }

        for (var i = _tracks.Count - 1; i >= 0; i--)
        {
            // Expiry runs before matching, so a detection is never given to a track that is
            // already past MaxLostSeconds.
            if ((nowUtc - _tracks[i].LastSeen).TotalSeconds > MaxLostSeconds)
            {
                Close(_tracks[i], mapId);
                _tracks.RemoveAt(i);
            }
        }

        var predicted = new Rectangle[_tracks.Count];
        for (var i = 0; i < _tracks.Count; i++)
        {
            predicted[i] = Predict(_tracks[i], nowUtc);
            _tracks[i].MatchedThisRun = false;
        }

        // Score every pair once, then claim greedily by score, so detection order does
        // not decide between two tracks that both want the same box.
        var scored = new List<(double Score, int T, int D)>();
        for (var ti = 0; ti < _tracks.Count; ti++)
        {
            for (var di = 0; di < detections.Count; di++)
            {
                var score = Score(_tracks[ti], predicted[ti], detections[di]);
                // A score of 0 or below means the pair cannot match at all.
                if (score <= 0)
                {
                    continue;
                }

                // Detections at or above the start threshold are claimed first; weaker
                // ones may still continue a track rather than being skipped.
                var priority = detections[di].Confidence >= StartConfidence ? score + 10 : score;
                scored.Add((priority, ti, di));
            }
        }

        // Sorted in descending order. Ties keep no defined order, because List.Sort is unstable.
        scored.Sort((a, b) => b.Score.CompareTo(a.Score));

        // Crowding, measured between the detections themselves: a descriptor taken from
        // two overlapping bodies would mix two people into one memory.
        var crowded = new bool[detections.Count];
        for (var d1 = 0; d1 < detections.Count; d1++)
        {
            for (var d2 = d1 + 1; d2 < detections.Count; d2++)
            {
                if (IoU(detections[d1].Rect, detections[d2].Rect) > CrowdedIoU)
                {
                    // Crowding is symmetric: both boxes lose their descriptor for this run.
                    crowded[d1] = crowded[d2] = true;
                }
            }
        }

        var usedDetection = new bool[detections.Count];
        foreach (var (_, ti, di) in scored)
        {
            var track = _tracks[ti];
            // Because the list is in score order, the first free pair for a track is the best one
            // left for it.
            if (track.MatchedThisRun || usedDetection[di])
            {
                continue;
            }

            track.MatchedThisRun = true;
            usedDetection[di] = true;
            Matched(track, detections[di], crowded[di], nowUtc, mapId);
        }

        for (var ti = _tracks.Count - 1; ti >= 0; ti--)
        {
            var track = _tracks[ti];
            // Confirmed tracks are not counted out here; they are only dropped by the
            // MaxLostSeconds expiry.
            if (track.MatchedThisRun || track.Confirmed)
            {
                continue;
            }

            // A tentative track that misses is held briefly and then let go.
            if (++track.Misses > MaxTentativeMisses)
            {
                _tracks.RemoveAt(ti);
            }
        }

        if (_tracks.Count < MaxTracks)
        {
            // Only strong, unclaimed detections start tracks, capped at MaxTracks in total.
            for (var di = 0; di < detections.Count && _tracks.Count < MaxTracks; di++)
            {
                if (usedDetection[di] || detections[di].Confidence < StartConfidence)
                {
                    continue;
                }

                // Interlocked, because _nextId is static and shared by every camera's tracker.
                // Seeding it with the start time in milliseconds keeps ids from repeating across
                // restarts.
                var track = new Track
                {
                    Id = Interlocked.Increment(ref _nextId),
                    Label = detections[di].Label,
                    Rect = detections[di].Rect,
                    FirstSeen = nowUtc,
                    LastSeen = nowUtc,
                    Hits = 1,
                    Appearance = crowded[di] || detections[di].Appearance is null ? null : (float[])detections[di].Appearance.Clone()
                };
                track.Trail.Add(Foot(track.Rect));
                track.TrailTimes.Add(nowUtc);
                track.Path.Add(Foot(track.Rect).X, Foot(track.Rect).Y, _frameSize.Width, _frameSize.Height);
                _tracks.Add(track);
            }
        }

        // Publish. Built once per frame, confirmed tracks only.
        var views = new List<TrackView>();
        foreach (var t in _tracks)
        {
            if (!t.Confirmed)
            {
                continue;
            }

            views.Add(new TrackView
            {
                Id = t.Id,
                DisplayId = t.DisplayId,
                Label = t.Label,
                Rect = t.Rect,
                Vx = t.Vx,
                Vy = t.Vy,
                LastSeen = t.LastSeen,
                Trail = t.Trail.ToArray(),
            });
        }

        // Lines shares the live array; SetLines replaces it rather than editing it.
        _snapshot = new Snapshot { FrameSize = frameSize, Tracks = views.ToArray(), Lines = _lines };
    }

    private void Matched(Track t, Detection d, bool crowded, DateTime nowUtc, string mapId)
    {
        // Update the clothes memory only with a clean descriptor. Two bodies pressed
        // together produce one descriptor with both people's colours in it, and blending
        // that in would leave a memory that matches either of them.
        if (d.Appearance is not null && !crowded)
        {
            if (t.Appearance is null)
            {
                t.Appearance = (float[])d.Appearance.Clone();
            }
            else
            {
                AppearanceDescriptor.Blend(t.Appearance, d.Appearance, AppearanceStep);
            }
        }

        var dt = (nowUtc - t.LastSeen).TotalSeconds;
        // Velocity is only updated after a measurable time gap. Two updates in the same instant
        // would divide by almost zero.
        if (dt > 0.001)
        {
            var prev = Centre(t.Rect);
            var cur = Centre(d.Rect);
            var ivx = (cur.X - prev.X) / dt;
            var ivy = (cur.Y - prev.Y) / dt;

            // The first sample of a track is taken as it is rather than smoothed in:
            // there is no earlier velocity to average with, and blending from zero makes
            // a genuinely fast mover look slow for its first second.
            if (t.Hits == 1)
            {
                t.Vx = ivx;
                t.Vy = ivy;
            }
            else
            {
                // Half-and-half smoothing: a velocity of 10 that sees 20 becomes 15.
                t.Vx = 0.5 * t.Vx + 0.5 * ivx;
                t.Vy = 0.5 * t.Vy + 0.5 * ivy;
            }
        }

        t.Rect = d.Rect;
        t.LastSeen = nowUtc;
        // Hits starts at 1 when the track is created, so with MinHits 3 a track is confirmed on
        // its second match.
        t.Hits++;
        t.Trail.Add(Foot(d.Rect));
        t.TrailTimes.Add(nowUtc);
        // The trail and its timestamps are trimmed together so that their indices stay aligned.
        if (t.Trail.Count > MaxTrail)
        {
            t.Trail.RemoveAt(0);
            t.TrailTimes.RemoveAt(0);
        }

        t.Path.Add(Foot(d.Rect).X, Foot(d.Rect).Y, _frameSize.Width, _frameSize.Height);

        var justConfirmed = false;
        if (!t.Confirmed)
        {
            if (t.Hits < MinHits)
            {
                return;
            }

            t.Confirmed = true;
            justConfirmed = true;
            // The display id is only used up on confirmation, so tentative tracks that are dropped
            // leave no gaps.
            t.DisplayId = ++_displaySeq;
            Emit(Event(AnalyticsEventType.ObjectAppeared, t, nowUtc, mapId));
        }

        if (_lines.Length > 0)
        {
            if (justConfirmed)
            {
                // Lines are not checked while a track is tentative, so on confirmation
                // its whole trail is replayed, each point with its own timestamp, and a
                // crossing made before it was confirmed is not lost.
                for (var i = 0; i < t.Trail.Count; i++)
                {
                    CheckLines(t, t.Trail[i], i < t.TrailTimes.Count ? t.TrailTimes[i] : nowUtc, nowUtc, mapId);
                }
            }
            else
            {
                CheckLines(t, Foot(t.Rect), nowUtc, nowUtc, mapId);
            }
        }

        // Zones are tested on tentative tracks only after confirmation, because of the early
        // return above.
        var zone = _zoneAt(Foot(t.Rect), _frameSize);
        if (t.Zone == ZoneUnset)
        {
            t.Zone = zone;
            t.ZoneFrom = NoZone;
            // On first confirmation, the dwell time is counted from the track's first sighting.
            t.ZoneSince = justConfirmed ? t.FirstSeen : nowUtc;
            if (zone != NoZone)
            {
                var ev = Event(AnalyticsEventType.ZoneJoined, t, nowUtc, mapId);
                ev.Zone = zone;
                ev.FromZone = NoZone;
                Emit(ev);
            }

            return;
        }

        // Coming back to the settled zone cancels any pending change.
        if (zone == t.Zone)
        {
            t.PendingZone = ZoneUnset;
            t.PendingRuns = 0;
            return;
        }

        if (zone != t.PendingZone)
        {
            t.PendingZone = zone;
            t.PendingRuns = 1;
        }
        else
        {
            t.PendingRuns++;
        }

        // With ZoneConfirmRuns 2, a new zone has to be seen on two consecutive matches before the
        // change is reported.
        if (t.PendingRuns < ZoneConfirmRuns)
        {
            return;
        }

        var left = t.Zone;
        // When the track moves between zones, ZoneLeft is emitted before ZoneJoined.
        if (left != NoZone)
        {
            var ev = Event(AnalyticsEventType.ZoneLeft, t, nowUtc, mapId);
            ev.Zone = left;
            ev.FromZone = t.ZoneFrom;
            ev.Seconds = (nowUtc - t.ZoneSince).TotalSeconds;
            Emit(ev);
        }

        if (zone != NoZone)
        {
            var ev = Event(AnalyticsEventType.ZoneJoined, t, nowUtc, mapId);
            ev.Zone = zone;
            ev.FromZone = left;
            Emit(ev);
        }

        t.Zone = zone;
        t.ZoneFrom = left;
        t.ZoneSince = nowUtc;
        t.PendingZone = ZoneUnset;
        t.PendingRuns = 0;
    }

    /// <summary>
    /// Did the object's foot cross any line since it was last checked?
    ///
    /// Signed distance rather than just "which side": a point within the clearance of a
    /// wire is on no side at all, so a stationary object nudging its box by a pixel does
    /// not fire.
    /// </summary>
    private void CheckLines(Track t, SDP foot, DateTime seenUtc, DateTime nowUtc, string mapId)
    {
        // Clearance is 8% of box height, with a floor of 2 pixels: a 100-pixel box must be at
        // least 8 pixels from the line.
        var minDist = Math.Max(2d, LineClearance * t.Rect.Height);
        var point = new PointF(foot.X, foot.Y);

        t.LineSides ??= new Dictionary<string, (int Sign, PointF Point, DateTime Seen)>();

        foreach (var line in _lines)
        {
            // Signed side: which half of A->B, and how far from it.
            double dx = line.B.X - line.A.X;
            double dy = line.B.Y - line.A.Y;
            var len = Math.Sqrt((dx * dx) + (dy * dy));
            // Lines shorter than 1 pixel have no usable direction and are skipped.
            if (len < 1)
            {
                continue;
            }

            var side = ((dx * (point.Y - line.A.Y)) - (dy * (point.X - line.A.X))) / len;
            if (Math.Abs(side) < minDist)
            {
                continue;
            }

            var sign = side > 0 ? 1 : -1;

            // The first side found on a line only sets a reference point; it cannot count as a
            // crossing.
            if (!t.LineSides.TryGetValue(line.Key, out var prev))
            {
                t.LineSides[line.Key] = (sign, point, seenUtc);
                continue;
            }

            // Both are needed: the side must have changed, and the segment between the
            // two observations must actually pass through the line rather than beside it.
            var passed = prev.Sign != sign && SegmentsCross(prev.Point, point, line.A, line.B);

            // The side is recorded even when there was no crossing, so the next check compares
            // against the latest clear side.
            t.LineSides[line.Key] = (sign, point, seenUtc);

            if (!passed)
            {
                continue;
            }

            // Right means the object ended up on the positive side of A->B.
            var right = sign > 0;

            var ev = Event(AnalyticsEventType.LineCrossed, t, nowUtc, mapId);

            // Backdate the crossing instant to the line rather than the observation that
            // happened to catch it, interpolating linearly between the two observations
            // and never beyond either of them.
            ev.CrossedUtc = seenUtc > prev.Seen
                ? prev.Seen.AddTicks((long)((seenUtc - prev.Seen).Ticks * Math.Clamp(CrossFraction(prev.Point, point, line.A, line.B), 0, 1)))
                : seenUtc;
            ev.Wire = line.Number;
            ev.LineKey = line.Key;
            ev.Right = right;

            // A different object crossing the same line the same way shortly after the
            // last one.
            ev.Tailgating = line.LastObject != 0 && line.LastObject != t.Id && line.LastRight == right && (nowUtc - line.LastTime).TotalSeconds <= TailgateSeconds;

            line.LastObject = t.Id;
            line.LastRight = right;
            line.LastTime = nowUtc;

            line.LastCrossed = nowUtc;
            Emit(ev);
        }
    }

    /// <summary>
    /// How far along <c>p1->p2</c> the crossing happened, as a fraction: 0 at the first
    /// observation, 1 at the second. 1 when the segment and the line are parallel.
    /// </summary>
    private static double CrossFraction(PointF p1, PointF p2, PointF q1, PointF q2)
    {
        // Both this and SegmentsCross solve the same line intersection for the parameter along
        // p1->p2.
        var denominator = ((double)(p2.X - p1.X) * (q2.Y - q1.Y)) - ((double)(p2.Y - p1.Y) * (q2.X - q1.X));
        if (Math.Abs(denominator) < 1e-9)
        {
            return 1;
        }

        return (((double)(q1.X - p1.X) * (q2.Y - q1.Y)) - ((double)(q1.Y - p1.Y) * (q2.X - q1.X))) / denominator;
    }

    /// <summary>
    /// Whether segment <c>p1->p2</c> intersects segment <c>q1->q2</c>; parallel segments
    /// never do.
    /// </summary>
    private static bool SegmentsCross(PointF p1, PointF p2, PointF q1, PointF q2)
    {
        var denominator = ((double)(p2.X - p1.X) * (q2.Y - q1.Y)) - ((double)(p2.Y - p1.Y) * (q2.X - q1.X));
        if (Math.Abs(denominator) < 1e-9)
        {
            return false;
        }

        var t = (((q1.X - p1.X) * (double)(q2.Y - q1.Y)) - ((q1.Y - p1.Y) * (double)(q2.X - q1.X))) / denominator;
        var u = (((q1.X - p1.X) * (double)(p2.Y - p1.Y)) - ((q1.Y - p1.Y) * (double)(p2.X - p1.X))) / denominator;
        // Endpoints count, so touching the line exactly at one of the observations counts as
        // crossing it.
        return t >= 0 && t <= 1 && u >= 0 && u <= 1;
    }

    private void Close(Track t, string mapId)
    {
        // Tentative tracks have emitted nothing, so they close without any event.
        if (!t.Confirmed)
        {
            return;
        }

        if (t.Zone != ZoneUnset && t.Zone != NoZone)
        {
            // Closing events are stamped with the last sighting, not with the time of expiry.
            var ev = Event(AnalyticsEventType.ZoneLeft, t, t.LastSeen, mapId);
            ev.Zone = t.Zone;
            ev.FromZone = t.ZoneFrom;
            ev.Seconds = (t.LastSeen - t.ZoneSince).TotalSeconds;
            Emit(ev);
        }

        var d = Event(AnalyticsEventType.ObjectDisappeared, t, t.LastSeen, mapId);
        // A track with no settled zone reports NoZone rather than the sentinel.
        d.Zone = t.Zone == ZoneUnset ? NoZone : t.Zone;
        d.Seconds = (t.LastSeen - t.FirstSeen).TotalSeconds;

        // The travelled path, attached rather than a separate event, and encoded once
        // at close, which is once per object, not per frame.
        d.Path = t.Path.Encode();
        Emit(d);
    }

    private static AnalyticsEvent Event(AnalyticsEventType type, Track t, DateTime timeUtc, string mapId)
    {
        return new AnalyticsEvent { Type = type, TimeUtc = timeUtc, ObjectId = t.Id, DisplayId = t.DisplayId, Label = t.Label, ZoneMapId = mapId };
    }

    private void Emit(AnalyticsEvent e)
    {
        try
        {
            // Catching here protects the tracker's loop even if the emit delegate is not the
            // AnalyticsSink.
            _emit(e);
        }
        catch
        {
            // An observer must never be able to disrupt what it is observing.
        }
    }

    // ------------------------------------------------------------------
    // Geometry
    // ------------------------------------------------------------------

    /// <summary>Constant-velocity guess of where the track is now, at most <see cref="MaxPredictSeconds"/> ahead.</summary>
    private static Rectangle Predict(Track t, DateTime nowUtc)
    {
        // Prediction never goes backwards in time and is capped at 1 second, so a track that was
        // lost for 3 seconds is not pushed across the frame.
        var ahead = Math.Min(MaxPredictSeconds, Math.Max(0d, (nowUtc - t.LastSeen).TotalSeconds));
        var r = t.Rect;
        r.Offset((int)Math.Round(t.Vx * ahead), (int)Math.Round(t.Vy * ahead));
        return r;
    }

    private static double IoU(Rectangle a, Rectangle b)
    {
        var overlap = Rectangle.Intersect(a, b);
        if (overlap.Width <= 0 || overlap.Height <= 0)
        {
            return 0;
        }

        var inter = (double)overlap.Width * overlap.Height;
        var union = ((double)a.Width * a.Height) + ((double)b.Width * b.Height) - inter;
        return union > 0 ? inter / union : 0;
    }

    private static PointF Centre(Rectangle r)
    {
        return new PointF(r.X + r.Width / 2f, r.Y + r.Height / 2f);
    }

    /// <summary>Bottom centre of the box: where the object stands.</summary>
    private static SDP Foot(Rectangle r)
    {
        // Bottom - 1 is the last pixel row inside the box; Max keeps a zero-height box on its own
        // Y.
        return new SDP(r.X + r.Width / 2, Math.Max(r.Y, r.Bottom - 1));
    }

    private static long _nextId = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private sealed class Track
    {
        public long Id;
        public int DisplayId;
        public string Label;
        public Rectangle Rect;
        public double Vx;
        public double Vy;
        public DateTime FirstSeen;
        public DateTime LastSeen;
        public int Hits;
        public int Misses;
        public bool Confirmed;
        public bool MatchedThisRun;
        /// <summary>
        /// Starts as ZoneUnset, written literally because nested field initialisers here use the
        /// value itself.
        /// </summary>
        public int Zone = int.MinValue;
        public int ZoneFrom = NoZone;
        public DateTime ZoneSince;
        public int PendingZone = int.MinValue;
        public int PendingRuns;
        public readonly List<Point> Trail = [];
        public readonly List<DateTime> TrailTimes = [];
        public readonly PathKeeper Path = new();

        /// <summary>
        /// Remembered clothing. Grows by blending rather than being replaced, because
        /// a track lasts long enough for someone to be seen from several angles and
        /// under changing light, and the object is one person for all of it.
        /// </summary>
        public float[] Appearance;

        /// <summary>
        /// Which side of each line this object's foot is on, where it was then, and when.
        ///
        /// The point is needed as well as the sign because a side change alone does
        /// <i>not</i> mean the segment between those observations crossed the line.
        /// </summary>
        public Dictionary<string, (int Sign, PointF Point, DateTime Seen)> LineSides;
    }
}
