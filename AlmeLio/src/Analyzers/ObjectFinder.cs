/*
 * Finds objects with a Haar cascade loaded from the haarcascades folder, running detection on a
 * background task. Process draws the latest results onto each frame. When finding is enabled and
 * no detection is running, it copies the frame into a pooled Mat and starts Detect; frames
 * arriving meanwhile are only drawn on. Detect merges new hits with the previous results, counts
 * those inside alert zones, sets Tags and Level from the alert condition, and swaps the merged
 * results in under the lock. Close stops new work, waits for the running task and releases the
 * pooled frame and the classifier.
 */
namespace AlmeLio.Analyzers
{
    using AlmeLio.Objects;
    using Emgu.CV;
    using Emgu.CV.Structure;
    using System.Drawing;
    using System.Text;
    using static Emgu.CV.Mat;

    public class ObjectFinder : AnalyzerBase, IAnalyzer
    {
        /// <summary>
        /// Guards the swap of _results done by the background Detect.
        /// </summary>
        private readonly System.Threading.Lock _lock = new();
        /// <summary>
        /// Set first by Close, so Process and Detect start no new work while it waits.
        /// </summary>
        private bool _closing;
        private CascadeClassifier? _objectClassifier;

        private Size _minSize;
        private Size _maxSize;

        public string Filename = "";
        /// <summary>
        /// Reused by each Detect run. Only one run is active at a time, because Process starts a
        /// task only after the previous one has finished.
        /// </summary>
        private readonly List<int> _zoneList = [];
        private readonly List<ObjectFindResult> _detectedObjects = [];
        private readonly StringBuilder _tagsBuilder = new(256);

        public ObjectFinder(Objects.Camera camera) : base(camera)
        {
        }

        public void Initialise()
        {
            _ = Camera.CameraObject;
            _minSize = MinArea;
            _maxSize = MaxArea;
            // The path is AppPath/XML/haarcascades/Filename. A missing file logs an error and
            // leaves any previously loaded classifier in place.
            var f = System.IO.Path.Combine(Statics.AppPath, "XML", "haarcascades", Filename);
            if (System.IO.File.Exists(f))
            {
                // The old classifier is disposed only once a replacement file is known to exist.
                _objectClassifier?.Dispose();
                _objectClassifier = new(f);
            }
            else
            {
                AlmeLio.Utilities.Logger.LogError(f + " Not Found");
                AlmeLio.Utilities.Logger.LogMessage("To use HarrCascades add XML HaarCascade files into the haarcascades folder");
            }
        }
        public override void Close()
        {
            _closing = true;
            try
            {
                // Waiting before returning the frame keeps Detect from reading a Mat that has gone
                // back to the pool. A detection failure surfaces here as an AggregateException and
                // is logged.
                _imageProcessor?.Wait();
            }
            catch (AggregateException ex)
            {
                AlmeLio.Utilities.Logger.LogException(ex.GetBaseException(), Camera);
            }
            AlmeLio.YUVTools.MatPool.Return(_frameForDetection);
            _frameForDetection = null;
            _objectClassifier?.Dispose();
            base.Close();
        }

        private Task? _imageProcessor;
        private Mat _frameForDetection;

        public void Process(Mat frame)
        {
            if (_closing) { return; }

            DrawRectangles(frame, _results, Overlay, Blur);
            if (!FindObjects() || AlmeLio.Utilities.Helper.TaskRunning(_imageProcessor)) { return; }

            // The detection buffer is reused while size and channel count match; otherwise it is
            // swapped for a freshly rented one.
            if (_frameForDetection == null || _frameForDetection.Size != frame.Size || _frameForDetection.NumberOfChannels != frame.NumberOfChannels)
            {
                AlmeLio.YUVTools.MatPool.Return(_frameForDetection);
                _frameForDetection = AlmeLio.YUVTools.MatPool.Rent(frame.Rows, frame.Cols);
            }
            // Detect works on this copy, so the caller can keep changing frame.
            frame.CopyTo(_frameForDetection);
            _imageProcessor = Task.Run(Detect);
        }

        private void Detect()
        {
            if (_closing) { return; }
            var alertCount = 0;
            _zoneList.Clear();
            ObjectFindResult[] final;
            Mat? frame = null;
            try
            {
                // The PreProcess output goes back to the pool in finally, even if detection
                // throws. A throw also leaves _results unchanged.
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
                        // alertCount counts results that lie in at least one zone; a result in
                        // three zones still adds only one.
                        alertCount++;
                    }
                }
            }
            finally
            {
                AlmeLio.YUVTools.MatPool.Return(frame);
            }

            // Tags reads like "zone 1, zone 3," followed by the detector area name; with no zones,
            // only the area name is used.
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
            // The zone count is compared with alertcount. Condition values other than these three
            // leave Level as it was.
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
            // Without a loaded classifier the list is left untouched, so no new hits are found.
            if (_objectClassifier is null) { return; }
            results.Clear();
            // Uses a scale step of 1.10 and 3 neighbours, limited to MinArea..MaxArea. Each hit
            // gets confidence -1, because a cascade gives no score.
            var r = _objectClassifier.DetectMultiScale(image, 1.10, 3, MinArea, MaxArea);
            foreach (var face in r)
            {
                results.Add(new(face, -1));
            }
        }
    }
}
