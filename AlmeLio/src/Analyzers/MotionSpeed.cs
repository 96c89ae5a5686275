/*
 * Tracks moving objects, estimates their speed in the configured unit, and alerts on objects whose
 * speed falls outside the configured range. Process runs the base tracker on the frame, draws each
 * tracker's box and speed when overlay is on, and publishes the boxes as Regions. Speed is worked
 * out in the MotionUpdated handler. It scales the pixel distance between the event's From and To
 * points to metres using distancex and distancey across the motion frame. That distance is divided
 * by the time since the tracker's last accepted update. A tracker goes Idle, then Active after
 * mintime, then Alert once it has also travelled mintravel percent of the width with a speed out
 * of range.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Emgu.CV;
using Emgu.CV.Structure;
using AlmeLio.Objects;

namespace AlmeLio.Analyzers
{
    public class MotionSpeed : TrackerBase, IAnalyzer
    {
        public void Process(Mat f)
        {
            base.Process(f, FindObjects(), TrackObjects());
            DrawMotion(f);
        }
        private void DrawMotion(Mat f)
        {
            var results = new List<Rectangle>();
            foreach (var item in Trackers)
            {
                // LastArea is in motion-frame coordinates and is scaled to the displayed frame for
                // drawing and for Regions.
                var area = ScaleMotionToFrame(item.LastArea);
                results.Add(area);
                if (Overlay)
                {
                    string speed = String.Format("{0:f2}", item.Speed) + " " +  Camera.CameraObject.detector.speedunit;
                    OverlayStyle.DrawRectangle(f, area, item.Color, OverlayStyle.LineWidth(f));
                    OverlayText(item.LastArea.Location, f, speed);
                }
            }
            Regions = results;
        }

        public MotionSpeed(Camera camera) : base(camera) 
        { 
            MotionUpdated += MotionSpeed_MotionUpdated;
        }

        private void MotionSpeed_MotionUpdated(TrackedObject tracker, MotionUpdatedEventArgs e)
        {
            // The first update only sets the time baseline, because there is no earlier time to
            // measure speed against.
            if (tracker.LastMotionUpdate == DateTime.MinValue)
            {
                tracker.LastMotionUpdate = DateTime.UtcNow;
                return;
            }

            Camera.UpdateRecordingArea(tracker.LastArea, MotionFrameSize);
            var config = Camera.CameraObject;
            double percentPerPixelX = config.detector.distancex / Convert.ToDouble(MotionFrameSize.Width);
            double percentPerPixelY = config.detector.distancey / Convert.ToDouble(MotionFrameSize.Height);

            // in the case of 640 x 480 resolution with a 4m x 3m grid and a detected motion from [0,0] to [200,100], then
            // (200 * (4 / 640)) = 1.25m
            // (100 * (3 / 480)) = 0.625m
            // the distance moved is sqrt(1.25^2 + 0.625^2) = 1.40m
            // distance between two points  √ [(x2 - x1)² + (y2 - y1)²].
            double xdistance = percentPerPixelX * Math.Abs(e.From.X - e.To.X);
            double ydistance = percentPerPixelY * Math.Abs(e.From.Y - e.To.Y);
            double distance = Math.Sqrt(Math.Pow(xdistance, 2) + Math.Pow(ydistance, 2));
            // For example, 1.40m covered in 700ms gives 1.40 / 0.7 = 2.0 m/s.
            double timeMS = (DateTime.UtcNow - tracker.LastMotionUpdate).TotalMilliseconds;
            // de-bounce - ignore movement events less than 500ms
            if (timeMS < 500) return;

            // The timestamp moves only for accepted updates, so time from a debounced update
            // counts toward the next one.
            tracker.LastMotionUpdate = DateTime.UtcNow;
            double speed = distance / (timeMS / 1000.0f);

            // Speed stays in metres per second when speedunit matches none of the listed units;
            // 2.0 m/s becomes 200 cm/s, 7.2 kph or about 4.47 mph.
            double speedInSelectedUnits = speed;
            if (config.detector.speedunit == "cm/s") speedInSelectedUnits = (speed * 100.0);
            if (config.detector.speedunit == "kph") speedInSelectedUnits = (speed * 3.6);
            if (config.detector.speedunit == "mph") speedInSelectedUnits = (speed * 3.6) * 0.621371;
            if (config.detector.speedunit == "km/s") speedInSelectedUnits = (speed / 1000.0);

            tracker.UpdateSpeed(speedInSelectedUnits);

            // alert only on speeds outside the configured range, all objects are still tagged with their speed
            tracker.Color = OverlayStyle.Idle;
            // Age must reach mintime * 100, so a mintime of 5 needs an Age of 500.
            if (tracker.Age >= config.detector.mintime * 100)
            {
                tracker.Color = OverlayStyle.Active;
                // travel, as a percentage of the frame width, before the object may alert
                if (Convert.ToInt32((Convert.ToDouble(tracker.MaxDistance) / MotionFrameSize.Width) * 100.0) >= config.detector.mintravel)
                {
                    // Either bound triggers an alert; with speedmax 50, a MaxSpeed of 60 alerts
                    // even if MinSpeed is within range.
                    if (tracker.MaxSpeed > config.detector.speedmax | tracker.MinSpeed < config.detector.speedmin)
                    {
                        tracker.Color = OverlayStyle.Alert;
                        // The last argument is always true here, unlike MotionTracking, which
                        // passes its movement-interval check.
                        tracker.ZoneCheckAlert(config.detector.zonematch, config.detector.zonemap, MotionFrameSize, config.detector.checkCorners, true);
                    }
                }
            }
        }
    }
}
