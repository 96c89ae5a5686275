/*
 * Motion analyzer for one camera. Process locks, preprocesses the frame, advances every
 * TrackedObject, feeds a background subtractor that writes a foreground mask, traces contours in
 * that mask to start new trackers, and sets the alert or detection level. A removed object that
 * was counted passes its heat map line, scaled to frame coordinates, into a bounded HeatMapStore.
 * Each tracker's MotionUpdated event is forwarded through this class's event. Initialise rebuilds
 * the subtractor and contour buffers whenever IsModified reports a change, and Close releases
 * everything once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using AlmeLio.YUVTools;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using Size = System.Drawing.Size;

namespace AlmeLio.Analyzers;

public class TrackerBase : AnalyzerBase
{
    /// <summary>
    /// While set, existing trackers keep updating, but Process starts no new ones.
    /// </summary>
    public volatile bool SuppressAcquisition;
    private IBackgroundSubtractor _fgDetector=null!;
    public List<TrackedObject> Trackers = new();
    private readonly List<Rectangle> _newObjectsList = new();
    private readonly List<int> _zoneResultList = new();
    
    /// <summary>
    /// Static, so every instance shares these limits. MaxHeatMapPoints also caps each
    /// TrackedObject's heat map line.
    /// </summary>
    public static int MaxHeatMapSize=100;
    public static int MaxHeatMapPoints=30;
    public Queue<HeatMapLine> HeatMapStore { get; } = new();
    /// <summary>
    /// Serialises Process and Close over Trackers, _motionFrame, the subtractor and the contour
    /// buffers.
    /// </summary>
    private readonly Lock _lock = new();
    /// <summary>
    /// Rented from MatPool. It holds the foreground mask between UpdateBackgroundModel and contour
    /// finding, and is then overwritten with the processed frame for SetLastFrame.
    /// </summary>
    private Mat _motionFrame;
    private volatile bool _closing;
    private VectorOfVectorOfPoint _contours=null!;
    private VectorOfPoint _approxContour=null!;
    
    internal delegate void MotionUpdatedEventHandler(TrackedObject sender, MotionUpdatedEventArgs e);

    internal event MotionUpdatedEventHandler MotionUpdated;
    public TrackerBase(Objects.Camera cam) : base(cam)
    {
    }

    /// <summary>
    /// Returning _motionFrame to the pool makes Process rent a new one at the current
    /// MotionFrameSize.
    /// </summary>
    public virtual void Initialise()
    {
        MatPool.Return(_motionFrame);
        _motionFrame = null!;
        (_fgDetector as IDisposable)?.Dispose();
        _fgDetector = GetSubtractor();
        _contours?.Dispose();
        _approxContour?.Dispose();
        _contours=new VectorOfVectorOfPoint();
        _approxContour=new VectorOfPoint();
        _closing = false;    
    }

    public override void Close()
    {
        if (_closing) return;
        // _closing is set before taking the lock. A Process call already waiting on the lock sees
        // it on its second check and exits.
        _closing = true;
        using (_lock.EnterScope())
        {
            foreach (var tracked in Trackers)
            {
                tracked.MotionUpdated -= Tracked_MotionUpdated;
                tracked.Close();
            }
            Trackers.Clear();
            MatPool.Return(_motionFrame);
            _motionFrame = null!;
            (_fgDetector as IDisposable)?.Dispose();
            _fgDetector = null!;
            _contours?.Dispose();
            _contours = null!;
            _approxContour?.Dispose();
            _approxContour = null!;
            base.Close();
        }
    }

    public virtual void Process(Mat f, bool findNewObjects, bool runTracking)
    {
        if (_closing) return;
        Mat matProcessed = null;
        try
        {
            using var _ = _lock.EnterScope();
            if (_closing) return;
            if (IsModified())
                Initialise();

            // Rents a new buffer when none exists or when MotionFrameSize has changed since the
            // last frame.
            if (_motionFrame == null || _motionFrame.Size != MotionFrameSize)
            {
                if (_motionFrame != null)
                    MatPool.Return(_motionFrame);
                _motionFrame = MatPool.Rent(MotionFrameSize.Height, MotionFrameSize.Width, 1);
            }

            var analyse = findNewObjects;
            // analyse keeps the caller's request, while findNewObjects is further limited by
            // SuppressAcquisition and maxObjects. When neither analysis nor tracking is asked for,
            // the level drops to 0 and no frame is processed.
            findNewObjects = findNewObjects && !SuppressAcquisition && Trackers.Count < maxObjects;
            if (!analyse && !runTracking)
            {
                Level = 0;
                return;
            }

            matProcessed = PreProcess(f, false);

            if (runTracking)
            {
                // Walks backwards so RemoveAt does not skip the next tracker.
                for (var i = Trackers.Count - 1; i >= 0; i--)
                {
                    var tracked = Trackers[i];
                    tracked.Update(matProcessed, Camera.CameraObject.detector.zonemap);
                    if (!tracked.Remove) continue;
                    Trackers.RemoveAt(i);
                    tracked.MotionUpdated -= Tracked_MotionUpdated;
                    // Only counted objects with at least two points are stored. Their points are
                    // rescaled in place from motion-frame to frame coordinates, and the queue
                    // drops its oldest line once it is over MaxHeatMapSize.
                    if (tracked.IsCounted && tracked.HeatMapLine.Points.Count > 1)
                    {
                        for (int p = 0; p < tracked.HeatMapLine.Points.Count; p++)
                            tracked.HeatMapLine.Points[p] = ScaleMotionToFrame(tracked.HeatMapLine.Points[p]);
                        HeatMapStore.Enqueue(tracked.HeatMapLine);
                        if (HeatMapStore.Count > MaxHeatMapSize)
                            HeatMapStore.Dequeue();
                    }
                    tracked.Close();
                }
            }

            // Tracking runs first, so LastArea is current when candidates are checked for overlap
            // against the updated foreground mask.
            if (analyse)
            {
                UpdateBackgroundModel(matProcessed);
                if (findNewObjects)
                    FindNewTrackedObjects(matProcessed);
            }

            // During calibration Level is left unchanged.
            if (!Camera.Calibrating)
                ProcessAlerts();

            matProcessed.CopyTo(_motionFrame);
            SetLastFrame(_motionFrame);
        }
        finally
        {
            // Runs on every exit path, including early returns and exceptions, so the rented frame
            // always goes back to the pool.
            if (matProcessed != null) MatPool.Return(matProcessed);
        }
    }

    private void UpdateBackgroundModel(Mat matProcessed)
    {
        var blurred = MatPool.Rent(matProcessed.Rows, matProcessed.Cols, 1);
        try
        {
            // A 3 by 3 Gaussian blur with sigma 1 smooths pixel noise before the subtractor
            // updates its model.
            CvInvoke.GaussianBlur(matProcessed, blurred, new Size(3, 3), 1, 0, BorderType.Reflect101);
            _fgDetector.Apply(blurred, _motionFrame);
        }
        finally
        {
            MatPool.Return(blurred);
        }
    }

    private void FindNewTrackedObjects(Mat matProcessed)
    {
        Mat edges = null;
        try
        {
            edges = MatPool.Rent(matProcessed.Rows, matProcessed.Cols, 1);
            _newObjectsList.Clear();
            CvInvoke.Canny(_motionFrame, edges, 180, 100);
            // External retrieval keeps only outer outlines, so nested edges do not produce extra
            // candidates.
            CvInvoke.FindContours(edges, _contours, null, RetrType.External, ChainApproxMethod.ChainApproxSimple);

            var count = _contours.Size;
            for (var i = 0; i < count; i++)
            {
                using var contour = _contours[i];
                // The tolerance is 5% of the perimeter, e.g. 10 pixels for a contour 200 pixels
                // long.
                CvInvoke.ApproxPolyDP(contour, _approxContour, CvInvoke.ArcLength(contour, true) * 0.05, true);
                var rect = CvInvoke.BoundingRectangle(_approxContour);
                // Both bounds are strict and checked per dimension, so a width equal to
                // MinArea.Width or MaxArea.Width is rejected.
                if (rect.Width >= MaxArea.Width || rect.Height >= MaxArea.Height ||
                    rect.Width <= MinArea.Width || rect.Height <= MinArea.Height)
                    continue;
                // Grows the rectangle by 5 pixels on each side, 10 in total per dimension.
                // Candidates within that margin of a tracker or an earlier candidate are skipped,
                // and trackers start on the grown rectangle.
                rect.Inflate(5, 5);
                if (Trackers.Any(t => rect.IntersectsWith(t.LastArea)) ||
                    _newObjectsList.Any(o => rect.IntersectsWith(o)))
                    continue;
                _newObjectsList.Add(rect);
            }

            // Largest area first, so the maxObjects cap keeps the biggest candidates.
            _newObjectsList.Sort((r1, r2) => (r2.Width * r2.Height).CompareTo(r1.Width * r1.Height));

            foreach (var rect in _newObjectsList)
            {
                if (Trackers.Count >= maxObjects)
                    return;
                // Timeouts are configured in seconds and passed in milliseconds.
                var tracked = new TrackedObject(GetNextID(), matProcessed, rect,
                    Camera.CameraObject.detector.trackingTimeout * 1000,
                    Camera.CameraObject.detector.movementTimeout * 1000,
                    tracker);
                tracked.MotionUpdated += Tracked_MotionUpdated;
                Trackers.Add(tracked);
            }
        }
        finally
        {
            MatPool.Return(edges);
        }
    }

    /// <summary>
    /// Any alerting object wins, and SetSpecial(true) receives the distinct zones of the alerting
    /// objects. Otherwise detecting objects give SetSpecial(false) with their zones, and with
    /// neither Level is set to 0. _zoneResultList is reused, so it is cleared on both paths.
    /// </summary>
    private void ProcessAlerts()
    {
        var alert = false;
        foreach (var tracked in Trackers)
        {
            if (!tracked.Alert) continue;
            alert = true;
            if (!_zoneResultList.Contains(tracked.InZone))
                _zoneResultList.Add(tracked.InZone);
        }

        if (alert)
        {
            SetSpecial(true, _zoneResultList);
            _zoneResultList.Clear();
            return;
        }

        var detect = false;
        foreach (var tracked in Trackers)
        {
            if (!tracked.Detect) continue;
            detect = true;
            if (!_zoneResultList.Contains(tracked.InZone))
                _zoneResultList.Add(tracked.InZone);
        }

        if (detect)
            SetSpecial(false, _zoneResultList);
        else
            Level = 0;
        _zoneResultList.Clear();
    }

    private void Tracked_MotionUpdated(TrackedObject sender, MotionUpdatedEventArgs e)
    {
        MotionUpdated?.Invoke(sender, e);
    }

    /// <summary>
    /// Returns one more than the highest live Id, or 0 with no trackers. For example, Ids 0 and 3
    /// give 4. Ids freed by removed trackers can be handed out again.
    /// </summary>
    private int GetNextID()
    {
        if (Trackers.Count == 0)
            return 0;
        var maxId = 0;
        foreach (var tracked in Trackers)
        {
            if (tracked.Id > maxId)
                maxId = tracked.Id;
        }
        return maxId + 1;
    }
}
