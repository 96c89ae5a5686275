/*
 * Describes a recording: its file, frame count, durations, size, alarm peak, frame size and tag
 * data, plus events raised when it is opened, updated and closed. Alert state comes in through
 * SetDetectedExternal, the settable alert flags and SetMaxLevel, which takes the agent, a frame
 * and a level.
 */
using AlmeLio.Objects;
using AlmeLio.SQL;
using Emgu.CV;
using FFmpeg.AutoGen;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Dynamic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlmeLio.RealTime
{
    public interface IRecorder
    {
        public AgentFile AgentFile { get; set; }

        public long FramesWritten { get; }

        public string Filename { get; }

        public string AlertData { get; }

        public long CreatedDate { get; }

        public int Duration { get; }

        public int DisplayDuration { get; }

        public bool IsTimelapse { get; }

        public double MaxAlarm { get; }

        public long SizeBytes { get; }

        public Size FrameSize { get; }
        public string MediaContains { get; }

        public string Tags { get; set; }

        public string MotionMap { get; set; }

        public string TagJSON { get; }

        /// <summary>
        /// A ConcurrentBag accepts adds from several threads but keeps no order, so readers must
        /// not rely on tag order.
        /// </summary>
        public ConcurrentBag<Tag> TagList { get; }

        public bool ContainsAlert { get; set; }

        public event EventHandler RecordingOpened;

        public event EventHandler RecordingClosed;

        public event EventHandler RecordingUpdated;

        public void SetDetectedExternal();

        public bool ContainsAIAlert { get; set; }

        public Mat MaxFrame { get; set; }

        public void Close();

        public bool IsRaw { get; }

        public void SetMaxLevel(IAgentControl ctrl, Mat frame, int level);

        /// <summary>
        /// Dispose is declared directly instead of through IDisposable, so a variable typed
        /// IRecorder cannot be used in a using statement.
        /// </summary>
        public void Dispose();

        public bool SavedThumb { get; }
    }
}
