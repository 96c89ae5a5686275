/*
 * Follows one moving region across motion frames with either an OpenCV MOSSE or a CSRT tracker,
 * chosen and initialised in the constructor from the first frame and rectangle. Each Update call
 * feeds the next frame to that tracker, refreshes LastArea, Area and MaxDistance, and sets Remove
 * on a frame size change, lost tracking, a masked centre or lack of movement. The caller then
 * reads Remove and calls Close to dispose the tracker. ZoneCheckAlert reads LastArea to set
 * Detect, Alert and InZone, and UpdateSpeed keeps the current, highest and lowest speed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using AlmeLio.Enums;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Legacy;
using Emgu.CV.Structure;
using Size = System.Drawing.Size;

namespace AlmeLio.Analyzers;

public class TrackedObject
{
    private readonly Point _start;
    public readonly DateTime Created;
    public int MaxDistance;
    public int Area;
    public Bgr Color;
    private bool _alert;
    private bool _detect;
    public int InZone;
    public bool MarkSafe;
    public double MaxChange;
    public bool IsCounted;

    private readonly DateTime _startTime;
    private readonly int _trackingTimeout;
    private readonly int _movementTimeout;
    /// <summary>
    /// Seeded once from Unix milliseconds; Interlocked.Increment gives each instance a distinct
    /// TrackId even when objects are created on several threads.
    /// </summary>
    private static long _nextTrackId = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public readonly long TrackId = Interlocked.Increment(ref _nextTrackId);
    private DateTime _lastMoved = DateTime.UtcNow;
    /// <summary>
    /// Only one of the two trackers is created, and isMosse selects which one Update and Close use.
    /// </summary>
    private readonly Emgu.CV.Legacy.Tracker? _trackerMosse;
    private readonly Emgu.CV.Tracker? _trackerCSRT;
    private bool isMosse;
    private readonly Size _frameSize;
    private bool _disposed;
    public bool Remove;
    /// <summary>
    /// Milliseconds of Age between reported moves; _nextMotionUpdate is measured on the same Age
    /// clock.
    /// </summary>
    private readonly int _updateInterval = 500;
    private double _nextMotionUpdate;
    /// <summary>
    /// (-1, -1) means no reference point yet, and the first successful Update sets it to the
    /// object's centre.
    /// </summary>
    private Point pReference = new Point(-1, -1);


    public bool Alert
    {
        get { return _alert; }
    } 

    public bool Detect
    {
        get { return _detect; }
    }

    /// <summary>
    /// Returns at once once Alert is set, so an alert is never cleared here. With no zone area map,
    /// the object is detected and alerts (if canAlert) in zone 0. Otherwise any zone found from
    /// LastArea sets Detect, and zoneList limits which zones alert. For example, zones [2, 3] with
    /// zoneList "3" leave pz as [3], so Alert is set and InZone becomes 2, the first zone found
    /// rather than the listed one.
    /// </summary>
    public void ZoneCheckAlert(string zoneList,string zoneAreaMap, Size detectorFrameSize, int checkCorners,bool canAlert = true)
    { 
        if(Alert) return;
        if (string.IsNullOrEmpty(zoneAreaMap))
        {
            _detect = true;
            _alert = canAlert;
            InZone = 0;
            return;
        }
        var zones = AnalyzerBase.FindAlertZones(LastArea, zoneAreaMap,detectorFrameSize,checkCorners, "").ToArray();
        if(zones.Length>0)
            _detect = true;
        if (zones.Length > 0)
        {
           if(string.IsNullOrEmpty(zoneList))
           {
               InZone = zones[0];
               _alert = canAlert;
               return;
           }
           
           // int.Parse throws on any entry that is not an integer, including the empty entry left
           // by a trailing comma.
           var aZones = zoneList.Split(',').Select(n => int.Parse(n, System.Globalization.CultureInfo.InvariantCulture)).ToList();
           var pz=zones.ToList();
           pz.RemoveAll(p => !aZones.Contains(p));
           if (pz.Count > 0)
           {
               _alert = canAlert;
               InZone =zones[0];           
           }
           else
              _alert=false;
        }
       
    }

    public delegate void MotionUpdatedEventHandler(TrackedObject sender, MotionUpdatedEventArgs e);

    public event MotionUpdatedEventHandler MotionUpdated;
    public double Speed { get; private set; }
    public double MaxSpeed { get; private set; }
    public double MinSpeed { get; private set; }

    public HeatMapLine HeatMapLine = new HeatMapLine();
    public DateTime LastMotionUpdate = DateTime.MinValue;
    public Rectangle LastArea = Rectangle.Empty;

    public List<Line2D> TrippedWires = new List<Line2D>();

    public List<TripCrossing> PendingCrossings = new List<TripCrossing>();

    /// <summary>
    /// _start is the centre of the first rectangle and serves as the origin for MaxDistance. The
    /// frame size is stored because Update drops the object when later frames differ in size.
    /// </summary>
    public TrackedObject(int id, Mat frame, Rectangle rect, int trackingTimeout, int movementTimeout, TrackerModel tracker)
    {
        Id = id;
        Created = DateTime.UtcNow;
        _start = new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
        _trackingTimeout = trackingTimeout;
        _movementTimeout = movementTimeout;
        LastArea = rect;
        _startTime = DateTime.UtcNow;
        Color = new Bgr(255, 255, 255);
        _frameSize = frame.Size;
        if (tracker == TrackerModel.MOSSE)
        {
            _trackerMosse = new TrackerMOSSE();
            _trackerMosse.Init(frame, rect);
            isMosse = true;
        }
        else
        {
            _trackerCSRT = new Emgu.CV.TrackerCSRT();
            _trackerCSRT.Init(frame, rect);
        }
    }

    /// <summary>
    /// Safe to call twice because _disposed is checked first. Update also returns early after
    /// Close.
    /// </summary>
    public void Close()
    {
        if (_disposed) return;
        _disposed = true;
        if (isMosse)
            _trackerMosse?.Dispose();
        else
            _trackerCSRT?.Dispose();
    }

    public long LastElapsed { get; set; }

    public double Age
    {
        get { return (DateTime.UtcNow - _startTime).TotalMilliseconds; }
    }

    public int Id { get; set; }
    private DateTime _lastTracked = DateTime.UtcNow;

    public DateTime LastTracked
    {
        get { return _lastTracked; }
    }

    /// <summary>
    /// The zone map is read as a 64 by 48 grid stored column by column, where '0' marks a masked
    /// cell. For example, p (320, 120) in a 640 by 480 frame gives column 32, row 12 and index
    /// 32*48+12 = 1548. The clamps keep the index inside the map even for points outside the frame
    /// or for a shorter map. An empty map masks nothing.
    /// </summary>
    private bool InMask(Point p, Size frameSize, string zonemap)
    {
        if (string.IsNullOrEmpty(zonemap))
            return false;
        double ox = Math.Clamp(Convert.ToDouble(p.X) / frameSize.Width, 0, 1);
        double oy = Math.Clamp(Convert.ToDouble(p.Y) / frameSize.Height, 0, 1);
        int column = Math.Min(63, (int)(ox * 64));
        int row = Math.Min(47, (int)(oy * 48));
        int index = Math.Min(zonemap.Length - 1, column * 48 + row);
        return zonemap[index] == '0';
    }

    /// <summary>
    /// Follows the object into the next motion frame. The object is marked for removal when the
    /// tracker has lost it for longer than the tracking timeout, when it has not moved for longer
    /// than the movement timeout, or when its centre is in a masked part of the zone map. Every
    /// update interval a move from the last reported point raises MotionUpdated and extends the
    /// heat map line.
    /// </summary>
    public void Update(Mat frame, string zonemap)
    {
        if (_disposed || Remove)
            return;
        var now = DateTime.UtcNow;
        // A tracker only follows frames of the size it was initialised with.
        if (frame.Size != _frameSize)
        {
            Remove = true;
            return;
        }

        Rectangle rect;
        bool found = isMosse ? _trackerMosse.Update(frame, out rect) : _trackerCSRT.Update(frame, out rect);
        // A miss only removes the object once no successful update has happened for longer than
        // the tracking timeout. _lastTracked starts at construction time.
        if (!found || rect.Width <= 0 || rect.Height <= 0)
        {
            if ((now - _lastTracked).TotalMilliseconds > _trackingTimeout)
                Remove = true;
            return;
        }
        _lastTracked = now;
        LastArea = rect;
        Area = rect.Width * rect.Height;

        var centre = new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
        if (InMask(centre, _frameSize, zonemap))
        {
            Remove = true;
            return;
        }
        MaxDistance = Math.Max(MaxDistance, (int)Distance(_start, centre));
        if (pReference.X < 0)
            pReference = centre;

        // _nextMotionUpdate starts at 0, so the first successful frame reports. After that,
        // reports come at most once per interval, e.g. Age 1200 moves the next report to 1700.
        if (Age >= _nextMotionUpdate)
        {
            _nextMotionUpdate = Age + _updateInterval;
            // Between integer points, any change of position gives a distance of at least 1.
            // Because pReference only advances when a move is reported, small moves within an
            // interval add up.
            int moved = (int)Distance(pReference, centre);
            if (moved > 0)
            {
                _lastMoved = now;
                // Angle is in degrees from -180 to 180. Image y grows downward, so positive angles
                // point down the frame.
                int angle = (int)Math.Round(Math.Atan2(centre.Y - pReference.Y, centre.X - pReference.X) * 180 / Math.PI);
                HeatMapLine.Points.Add(centre);
                if (HeatMapLine.Points.Count > TrackerBase.MaxHeatMapPoints)
                    HeatMapLine.Points.RemoveAt(0);
                var from = pReference;
                pReference = centre;
                MotionUpdated?.Invoke(this, new MotionUpdatedEventArgs(moved, angle, from, centre));
            }
        }

        // The movement timeout counts from the last reported move, or from construction. An object
        // that is still tracked but not moving is therefore removed.
        if ((now - _lastMoved).TotalMilliseconds > _movementTimeout)
            Remove = true;
    }

    private static double Distance(Point a, Point b) => Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));

    /// <summary>
    /// A MinSpeed of 0 is treated as unset, so the next speed seeds it. For example, speeds 5, 0
    /// and 3 give MinSpeed 5, then 0, then 3.
    /// </summary>
    public void UpdateSpeed(double speed)
    {
        Speed = speed;
        MaxSpeed = Math.Max(MaxSpeed, Speed);
        if (MinSpeed == 0)
            MinSpeed = Speed;
        MinSpeed = Math.Min(MinSpeed, Speed);
    }
}
