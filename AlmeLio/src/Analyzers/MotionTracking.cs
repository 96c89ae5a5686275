/*
 * Tracks moving objects, raises zone alerts for those that last long enough and travel far enough,
 * and keeps a running count of them. Process runs the base tracker and publishes tracker boxes
 * scaled to the frame as Regions, drawing them when overlay is on. It also shows the count when
 * detector.count is set and draws heat map lines when enabled. The MotionUpdated handler moves
 * each tracker through Idle, Active and Alert colours and counts each alerting tracker once
 * through IsCounted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using Emgu.CV;
using Emgu.CV.Structure;
using AlmeLio.Objects;

namespace AlmeLio.Analyzers
{
    public class MotionTracking : TrackerBase, IAnalyzer
    {
        /// <summary>
        /// Number of trackers that have reached Alert; this class only ever increments it.
        /// </summary>
        int _totalCount = 0;
        public void Process(Mat f)
        {
            bool found = FindObjects();
            base.Process(f, found, TrackObjects());

            if (Overlay)
            {
                DrawMotion(f);
            }
            else
            {
                var results = new List<Rectangle>();
                foreach (var item in Trackers) results.Add(ScaleMotionToFrame(item.LastArea));
                Regions = results;
            }

            if (HeatMap)
            {
                // Read into a local once; a null store draws nothing.
                var heatMaps = HeatMapStore;
                if (heatMaps != null) foreach (var heatMapLine in heatMaps) heatMapLine.Draw(f);
            }
        }
        private void DrawMotion(Mat f)
        {
            var results = new List<Rectangle>();
            foreach (var item in Trackers)
            {
                var area = ScaleMotionToFrame(item.LastArea);
                results.Add(area);
                if (Overlay)
                {
                    OverlayStyle.DrawRectangle(f, area, item.Color, OverlayStyle.LineWidth(f));
                }
            }
            // The count is drawn at the left edge, halfway down the motion frame's height.
            if (Camera.CameraObject.detector.count) OverlayText(new System.Drawing.Point(0, MotionFrameSize.Height / 2), f, _totalCount.ToString(CultureInfo.InvariantCulture));
            Regions = results;
        }

        public MotionTracking(Camera camera) : base(camera) 
        { 
            MotionUpdated += MotionTracking_MotionUpdated;
        }

        private void MotionTracking_MotionUpdated(TrackedObject tracker, MotionUpdatedEventArgs e)
        {
            if (tracker.LastMotionUpdate == DateTime.MinValue)
            {
                tracker.LastMotionUpdate = DateTime.UtcNow;
                return;
            }
            Camera.UpdateRecordingArea(tracker.LastArea, MotionFrameSize);
            var config = Camera.CameraObject;

            // idle unless the object passes the recording filters
            tracker.Color = OverlayStyle.Idle;
            if (tracker.Age >= config.detector.mintime * 100)
            {
                tracker.Color = OverlayStyle.Active;
                // travel, as a percentage of the frame width, before the object may alert
                if (Convert.ToInt32((Convert.ToDouble(tracker.MaxDistance) / MotionFrameSize.Width) * 100.0) > config.detector.mintravel)
                {
                    tracker.Color = OverlayStyle.Alert;
                    // True once Age reaches movementintervalnew * 1000; it is passed on to
                    // ZoneCheckAlert.
                    bool interval = tracker.Age >= config.detector.movementintervalnew * 1000;
                    tracker.ZoneCheckAlert(config.detector.zonematch, config.detector.zonemap, MotionFrameSize, config.detector.checkCorners, interval);
                    // IsCounted keeps a tracker from adding to the total more than once, however
                    // many alerting updates it gets.
                    if (!tracker.IsCounted)
                    {
                        _totalCount++;
                        tracker.IsCounted = true;
                    }
                }
            }
        }

        public override void UpdateConfig(System.Drawing.Size frameSize)
        {
            base.UpdateConfig(frameSize);
        }
    }
}
