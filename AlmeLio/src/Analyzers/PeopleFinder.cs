/*
 * Finds people with OpenCV's HOG descriptor and default people detector, keeping only hits whose
 * score, mapped to 0..1, reaches a configured confidence. All instances share one descriptor,
 * built under a static lock on the first Initialise. Process draws the latest results under the
 * lock and hands a copy of the frame to a background Detect when none is running. Detect merges
 * new hits with the previous results, counts those in alert zones, sets Tags and Level from the
 * alert condition, and swaps the results in. Close stops new work, waits for the task and returns
 * the pooled frame.
 */
namespace AlmeLio.Analyzers
{
    using AlmeLio.Objects;
    using Emgu.CV;
    using Emgu.CV.Structure;
    using System.Drawing;
    using System.Text;
    using static Emgu.CV.Mat;

    public class PeopleFinder : AnalyzerBase, IAnalyzer
    {
        /// <summary>
        /// Replaced at the start of each Detect from the minpersonconfidence percentage.
        /// </summary>
        private double _minConfidence = 0.5;
        private readonly System.Threading.Lock _lock = new();
        private bool _closing;

        /// <summary>
        /// Shared by every PeopleFinder; _desLock lets only one caller build the descriptor.
        /// </summary>
        private static readonly System.Threading.Lock _desLock = new();
        private static HOGDescriptor? _des;

        private readonly List<int> _zoneList = [];
        private readonly List<ObjectFindResult> _detectedObjects = [];
        private readonly StringBuilder _tagsBuilder = new(256);

        public PeopleFinder(Objects.Camera camera) : base(camera)
        {
            MinWidth = 640;
        }

        public void Initialise()
        {
            lock (_desLock)
            {
                if (_des == null)
                {
                    HOGDescriptor hog = new();

                    hog.SetSVMDetector(HOGDescriptor.GetDefaultPeopleDetector());
                    _des = hog;
                }
            }
        }

        public override void Close()
        {
            // Set first, so Process and Detect start no new work while Close waits.
            _closing = true;
            try
            {
                // Waiting before returning the frame keeps Detect from reading a pooled Mat that
                // has been handed back. A detection failure is logged here.
                _imageProcessor?.Wait();
            }
            catch (AggregateException ex)
            {
                AlmeLio.Utilities.Logger.LogException(ex.GetBaseException(), Camera);
            }
            AlmeLio.YUVTools.MatPool.Return(_frameForDetection);
            _frameForDetection = null;
            base.Close();
        }

        private Task? _imageProcessor;
        private Mat _frameForDetection;

        public void Process(Mat frame)
        {
            if (_closing) { return; }
            lock (_lock)
            {
                // Drawing happens under the same lock that Detect uses to swap _results.
                DrawRectangles(frame, _results, Overlay, Blur);
            }
            if (!FindObjects() || AlmeLio.Utilities.Helper.TaskRunning(_imageProcessor)) { return; }
            // The buffer is reused while size and channel count match; otherwise a new one is
            // rented.
            if (_frameForDetection == null || _frameForDetection.Size != frame.Size || _frameForDetection.NumberOfChannels != frame.NumberOfChannels)
            {
                AlmeLio.YUVTools.MatPool.Return(_frameForDetection);
                _frameForDetection = AlmeLio.YUVTools.MatPool.Rent(frame.Rows, frame.Cols);
            }
            // Detect reads only this copy, and only one Detect runs at a time, because a new task
            // starts only after the last has finished.
            frame.CopyTo(_frameForDetection);
            _imageProcessor = Task.Run(Detect);
        }

        private void Detect()
        {
            if (_closing) { return; }
            // Converts the percentage to a fraction clamped to 0.10..0.95: 50 gives 0.5, 5 gives
            // 0.10 and 99 gives 0.95.
            _minConfidence = Math.Min(0.95, Math.Max(0.10, Convert.ToDouble(Camera.CameraObject.detector.minpersonconfidence) / 100));
            var alertCount = 0;
            _zoneList.Clear();
            ObjectFindResult[] final;
            Mat? frame = null;
            try
            {
                // The preprocessed Mat is returned to the pool in finally. A throw leaves _results
                // as it was.
                frame = PreProcess(_frameForDetection, false);
                DetectInternal(frame, _detectedObjects);
                final = MergeResults(_results, [.. _detectedObjects], Camera.CameraObject.detector.motiontimeout, 0.1);

                foreach (var f in final)
                {
                    var inZone = FindAlertZones(f.rect, Camera.CameraObject.detector.zonemap, frame.Size, Camera.CameraObject.detector.checkCorners, Camera.CameraObject.detector.zonematch);
                    if (inZone.Count > 0)
                    {
                        foreach (var z in inZone)
                        {
                            if (!_zoneList.Contains(z))
                            {
                                _zoneList.Add(z);
                            }
                        }
                        // Each result lying in any zone adds one, however many zones it touches;
                        // the zone numbers are collected without duplicates.
                        alertCount++;
                    }
                }
            }
            finally
            {
                AlmeLio.YUVTools.MatPool.Return(frame);
            }

            // Tags reads like "zone 2," followed by the detector area name, or just the area name
            // when no zone matched.
            _tagsBuilder.Clear();
            if (_zoneList.Count > 0)
            {
                for (int i = 0; i < _zoneList.Count; i++)
                {
                    _tagsBuilder.Append("zone ");
                    _tagsBuilder.Append(_zoneList[i]);
                    if (i < _zoneList.Count - 1)
                    {
                        _tagsBuilder.Append(", ");
                    }
                }
                _tagsBuilder.Append(',');
            }
            _tagsBuilder.Append(Camera.DetectorAreaName);
            Tags = _tagsBuilder.ToString();
            // Compares the zone count with alertcount; other condition values leave Level
            // unchanged.
            switch ((Enums.AlertCondition)Camera.CameraObject.detector.alertcondition)
            {
                case Enums.AlertCondition.Equals:
                    Level = alertCount == Camera.CameraObject.detector.alertcount ? SpecialAlert : 0;
                    break;
                case Enums.AlertCondition.MoreThan:
                    Level = alertCount > Camera.CameraObject.detector.alertcount ? SpecialAlert : 0;
                    break;
                case Enums.AlertCondition.LessThan:
                    Level = alertCount < Camera.CameraObject.detector.alertcount ? SpecialAlert : 0;
                    break;
            }
            Tags = "";
            lock (_lock)
            {
                _results = final;
            }
        }

        private void DetectInternal(Mat image, List<ObjectFindResult> results)
        {
            results.Clear();
            // Runs the shared descriptor with hit threshold 0; the scores are filtered below.
            var f = _des.DetectMultiScale(image, 0);
            for (int i = 0; i < f.Length; i++)
            {
                // squash the SVM score into (0,1)
                var conf = 1D / (1D + Math.Exp(-f[i].Score));
                // Example: a score of 0 gives 0.5 and a score of 2 gives about 0.88, so at the
                // default 0.5 any non-negative score is kept.
                if (conf >= _minConfidence)
                {
                    results.Add(new(f[i].Rect, conf));
                }
            }
        }
    }
}
