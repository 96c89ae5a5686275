using AlmeLio.Objects;
using AlmeLio.SQL;
using AlmeLio.Utilities;
using Emgu.CV;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;

namespace AlmeLio.RealTime
{
    /// <summary>
    /// What MediaWriter and RawWriter share as recorders: the file record, the motion and audio
    /// levels seen while writing, tags, alert flags, the peak frame and the lifecycle events.
    /// </summary>
    public abstract class RecorderBase : FFmpegBase, IRecorder
    {
        private readonly Lock _levelLock = new();
        private readonly List<int> _motionData = new();
        private readonly List<int> _audioData = new();
        private long _lastUpdateTicks;

        protected RecorderBase(string name, string classType) : base(name, classType)
        {
            CreatedDate = DateTime.UtcNow.Ticks;
        }

        public AgentFile AgentFile { get; set; }
        public long FramesWritten { get; protected set; }
        public string Filename { get; protected set; }
        public long CreatedDate { get; protected set; }
        public bool IsTimelapse { get; set; }
        public double MaxAlarm { get; protected set; }
        public long SizeBytes { get; protected set; }
        public Size FrameSize { get; protected set; }
        public string MediaContains { get; protected set; } = "";
        public string Tags { get; set; }
        public string MotionMap { get; set; }
        public ConcurrentBag<Tag> TagList { get; } = new();
        public string TagJSON => Tag.JSON(TagList);
        public bool ContainsAlert { get; set; }
        public bool ContainsAIAlert { get; set; }
        public Mat MaxFrame { get; set; }
        public bool SavedThumb { get; protected set; }
        public abstract bool IsRaw { get; }

        /// <summary>
        /// Seconds of media written.
        /// </summary>
        public abstract int Duration { get; }

        /// <summary>
        /// Seconds of real time the file covers; only a timelapse differs from Duration.
        /// </summary>
        public virtual int DisplayDuration => Duration;

        public event EventHandler RecordingOpened;
        public event EventHandler RecordingClosed;
        public event EventHandler RecordingUpdated;

        /// <summary>
        /// Levels as JSON, video and audio samples in the order they were written.
        /// </summary>
        public string AlertData
        {
            get
            {
                int[] motion;
                int[] audio;
                using (_levelLock.EnterScope())
                {
                    motion = _motionData.ToArray();
                    audio = _audioData.ToArray();
                }
                return $"{{\"video\":[{Helper.CompressMotionData(motion)}],\"audio\":[{Helper.CompressMotionData(audio)}]}}";
            }
        }

        public abstract void Close();

        /// <summary>
        /// An outside detection counts as a full-scale motion sample.
        /// </summary>
        public void SetDetectedExternal()
        {
            using (_levelLock.EnterScope())
            {
                _motionData.Add(100);
            }
            MaxAlarm = 100;
            RecordingUpdated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The first frame given for a camera becomes the thumbnail; later frames with a higher
        /// level are kept in MaxFrame, which the closed handler saves as the thumbnail.
        /// </summary>
        public void SetMaxLevel(IAgentControl ctrl, Mat frame, int level)
        {
            if (level > MaxAlarm)
            {
                MaxAlarm = level;
                if (SavedThumb && frame != null)
                {
                    MaxFrame ??= new Mat();
                    frame.CopyTo(MaxFrame);
                }
            }

            if (!SavedThumb && frame != null && ctrl is Camera camera)
            {
                SavedThumb = true;
                Imaging.ImageHelpers.SaveThumb(camera, Filename, frame);
            }
        }

        /// <summary>
        /// Records a level sample; a negative level means none was given.
        /// </summary>
        protected void AddLevel(bool video, int level)
        {
            if (level < 0)
                return;
            using (_levelLock.EnterScope())
            {
                (video ? _motionData : _audioData).Add(level);
            }
            if (video && level > MaxAlarm)
                MaxAlarm = level;
        }

        protected void RaiseOpened()
        {
            _lastUpdateTicks = Stopwatch.GetTimestamp();
            RecordingOpened?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raised at most every 10 seconds while writing, so the file record follows the recording.
        /// </summary>
        protected void RaiseUpdated()
        {
            long now = Stopwatch.GetTimestamp();
            if (now - _lastUpdateTicks < Stopwatch.Frequency * 10)
                return;
            _lastUpdateTicks = now;
            RecordingUpdated?.Invoke(this, EventArgs.Empty);
        }

        protected void RaiseClosed()
        {
            try
            {
                if (File.Exists(Filename))
                    SizeBytes = new FileInfo(Filename).Length;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, _control);
            }
            RecordingClosed?.Invoke(this, EventArgs.Empty);
        }
    }
}
