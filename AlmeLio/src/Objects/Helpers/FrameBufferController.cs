using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using AlmeLio.RealTime;
using AlmeLio.SQL;
using AlmeLio.Sources;
using AlmeLio.Sources.Combined;
using AlmeLio.Utilities;
using Emgu.CV;
using FFmpeg.AutoGen;

namespace AlmeLio.Objects.Helpers
{
    /// <summary>
    /// The pre-record buffer and recording writer of a device. Frames and audio are kept for the
    /// device's buffer seconds while nothing records; a recording starts with them and then takes
    /// the live frames, which a worker writes in order. Raw recordings are written by the source
    /// itself from its packet buffer.
    /// </summary>
    public class FrameBufferController
    {
        /// <summary>
        /// Motion map grid: 64 columns by 48 rows, stored column by column as '0' and '1', the same
        /// grid the detector zone maps use.
        /// </summary>
        private const int MapColumns = 64, MapRows = 48;

        private readonly IAgentControl _ctrl;
        private readonly Lock _lock = new();
        private readonly Queue<FrameBuffer> _buffer = new();
        private readonly ConcurrentBag<FrameBuffer> _free = new();
        private readonly BlockingCollection<FrameBuffer> _writeQueue = new();
        private readonly char[] _motionMap = new string('0', MapColumns * MapRows).ToCharArray();
        private IRecorder _writer;
        private Task _writerTask;
        private volatile bool _rawRequested;
        private long _recordingStarted;

        public FrameBufferController(IAgentControl ctrl)
        {
            _ctrl = ctrl;
        }

        /// <summary>
        /// The database record of the recording in progress.
        /// </summary>
        public AgentFile CurrentRecordingFile { get; set; }

        /// <summary>
        /// Set when the last raw recording failed; the next recording is encoded instead.
        /// </summary>
        public bool RawRecordFailed { get; set; }

        public bool Recording => _writer != null || _rawRequested;

        /// <summary>
        /// Adds tags to the recording in progress; without one there is nothing to tag.
        /// </summary>
        public void SetTags(string tags)
        {
            using (_lock.EnterScope())
            {
                if (_writer != null)
                    Statics.MergeTags(_writer, tags);
            }
        }

        /// <summary>
        /// Tags for things seen in the picture: added to the recording and to its timeline at the
        /// second they were seen.
        /// </summary>
        public void SetTagsPresence(string tags)
        {
            SetTags(tags);
            var w = _writer;
            if (w == null || string.IsNullOrEmpty(tags))
                return;
            var second = (int)Stopwatch.GetElapsedTime(_recordingStarted).TotalSeconds;
            foreach (var t in tags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                w.TagList.Add(new Tag(t, second));
        }

        /// <summary>
        /// Marks the recording in progress as holding an alert, and an AI alert when ai is set.
        /// </summary>
        public void SetAlerted(bool ai)
        {
            var w = _writer;
            if (w == null)
                return;
            w.ContainsAlert = true;
            if (ai)
                w.ContainsAIAlert = true;
            Statics.MergeTags(w, "alert");
        }

        public void SetDetectedExternal()
        {
            _writer?.SetDetectedExternal();
        }

        /// <summary>
        /// Sets the grid cells under area (in frameSize coordinates) on the recording's motion map.
        /// </summary>
        public void UpdateMotionMap(Rectangle area, Size frameSize)
        {
            if (frameSize.Width <= 0 || frameSize.Height <= 0 || area.IsEmpty)
                return;
            var x1 = Math.Clamp(area.Left * MapColumns / frameSize.Width, 0, MapColumns - 1);
            var x2 = Math.Clamp((area.Right - 1) * MapColumns / frameSize.Width, 0, MapColumns - 1);
            var y1 = Math.Clamp(area.Top * MapRows / frameSize.Height, 0, MapRows - 1);
            var y2 = Math.Clamp((area.Bottom - 1) * MapRows / frameSize.Height, 0, MapRows - 1);
            using (_lock.EnterScope())
            {
                for (var x = x1; x <= x2; x++)
                    for (var y = y1; y <= y2; y++)
                        _motionMap[x * MapRows + y] = '1';
                if (_writer != null)
                    _writer.MotionMap = new string(_motionMap);
            }
        }

        /// <summary>
        /// A video frame: written while recording, otherwise kept for the pre-record buffer.
        /// </summary>
        public void BufferFrame(Mat frame, int level)
        {
            if (frame == null || frame.IsEmpty)
                return;
            var w = _writer;
            if (w != null)
                w.SetMaxLevel(_ctrl, frame, level);
            if (w is { IsRaw: true } || _rawRequested)
                return;
            var fb = Rent();
            fb.Initialize(frame, level);
            Add(fb);
        }

        /// <summary>
        /// Audio: written while recording, otherwise kept for the pre-record buffer.
        /// </summary>
        public void BufferFrame(byte[] audio, int byteLength, int level)
        {
            if (audio == null || byteLength <= 0)
                return;
            if (_writer is { IsRaw: true } || _rawRequested)
                return;
            var fb = Rent();
            fb.Initialize(audio, byteLength, level);
            Add(fb);
        }

        private FrameBuffer Rent() => _free.TryTake(out var fb) ? fb : FrameBuffer.Create();

        private void Add(FrameBuffer fb)
        {
            using (_lock.EnterScope())
            {
                if (_writer != null)
                {
                    _writeQueue.Add(fb);
                    return;
                }

                _buffer.Enqueue(fb);
                // Frames older than the buffer seconds are recycled, so a buffer of 0 keeps none.
                var oldest = Stopwatch.GetTimestamp() - _ctrl.BufferSeconds * Stopwatch.Frequency;
                while (_buffer.Count > 0 && _buffer.Peek().TimeStamp < oldest)
                    _free.Add(_buffer.Dequeue());
            }
        }

        /// <summary>
        /// Starts a video recording. A raw origin asks the source (or the raw monitor) to write its
        /// own packets; otherwise, or when the last raw recording failed, the frames are encoded.
        /// </summary>
        public void Open(string filename, int width, int height, AVCodecID audioCodec, string tags,
            EventHandler openedHandler, EventHandler closedHandler, EventHandler updatedHandler)
        {
            var cam = (Camera)_ctrl;
            var raw = cam.RawRecordSource;
            if (cam.RecordOriginRequested != Enums.RecordingOrigin.Encode && raw != null && !RawRecordFailed)
            {
                var wr = new WriteRequest(filename, tags, openedHandler, closedHandler, updatedHandler);
                _rawRequested = true;
                if (raw.RequestRecord((sender, _) => RawRecordReady(sender, wr)))
                    return;
                _rawRequested = false;
                Logger.LogMessage("Raw recording not available, encoding instead", _ctrl);
            }

            cam.RecordOrigin = Enums.RecordingOrigin.Encode;
            var writer = new MediaWriter(_ctrl, true) { SourceFormat = Statics.OutFormat, HWEncoder = cam.GPUEncoder };
            StartWriter(writer, tags, openedHandler, closedHandler, updatedHandler,
                () => writer.Open(filename, width, height, cam.EncodeCodec, Math.Max(1, cam.CameraObject.settings.maxframeraterecord), audioCodec, cam.CameraObject.recorder.quality));
        }

        /// <summary>
        /// Starts an audio recording with the given codec.
        /// </summary>
        public void Open(string filename, AVCodecID codec, string tags, EventHandler closedHandler)
        {
            var writer = new MediaWriter(_ctrl, true) { SourceFormat = Statics.OutFormat };
            StartWriter(writer, tags, null, closedHandler, null,
                () => writer.Open(filename, 0, 0, AVCodecID.AV_CODEC_ID_NONE, 0, codec, 0));
        }

        private void StartWriter(IRecorder writer, string tags, EventHandler openedHandler, EventHandler closedHandler,
            EventHandler updatedHandler, Action open)
        {
            if (openedHandler != null)
                writer.RecordingOpened += openedHandler;
            if (closedHandler != null)
                writer.RecordingClosed += closedHandler;
            if (updatedHandler != null)
                writer.RecordingUpdated += updatedHandler;
            writer.RecordingClosed += WriterClosed;
            writer.Tags = tags ?? "";

            open();

            using (_lock.EnterScope())
            {
                ResetMotionMap();
                _recordingStarted = Stopwatch.GetTimestamp();
                _writer = writer;
                // The pre-record buffer goes first, in the order it was taken.
                while (_buffer.Count > 0)
                    _writeQueue.Add(_buffer.Dequeue());
            }

            if (!Helper.TaskRunning(_writerTask))
                _writerTask = Task.Factory.StartNew(WriteLoop, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Called by the raw source once it can record: it makes the raw writer for the request.
        /// </summary>
        private void RawRecordReady(object sender, WriteRequest wr)
        {
            try
            {
                IRecorder writer = sender switch
                {
                    StreamController sc => sc.CreateWriter(wr),
                    RawMonitor rm => rm.CreateWriter(wr),
                    _ => null
                };
                if (writer == null)
                {
                    _rawRequested = false;
                    return;
                }
                writer.RecordingClosed += WriterClosed;
                using (_lock.EnterScope())
                {
                    ResetMotionMap();
                    _recordingStarted = Stopwatch.GetTimestamp();
                    _writer = writer;
                    // A raw recording carries its own pre-record packets, so the frame buffer is
                    // not needed for it.
                    while (_buffer.Count > 0)
                        _free.Add(_buffer.Dequeue());
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, _ctrl, "RawRecordReady", false);
            }
            finally
            {
                _rawRequested = false;
            }
        }

        private void ResetMotionMap()
        {
            Array.Fill(_motionMap, '0');
        }

        /// <summary>
        /// Writes queued frames and audio in order until the queue is completed for shutdown.
        /// </summary>
        private void WriteLoop()
        {
            foreach (var fb in _writeQueue.GetConsumingEnumerable())
            {
                try
                {
                    var w = _writer;
                    if (w is MediaWriter mw)
                    {
                        if (fb.Type == FrameBuffer.FrameType.Video)
                            mw.WriteFrame(fb.Image, fb.Level, fb.TimeStamp);
                        else
                            mw.WriteAudio(fb.Audio, fb.ByteLength, fb.TimeStamp, fb.Level);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, _ctrl, "WriteLoop", false);
                }
                finally
                {
                    _free.Add(fb);
                }
            }
        }

        /// <summary>
        /// Ends the recording in progress. With writeBuffer the frames still queued are written
        /// first, otherwise they are dropped. Returns false when the writer could not be closed, so
        /// the caller tries again.
        /// </summary>
        public bool Close(bool writeBuffer, string tags)
        {
            var w = _writer;
            if (w == null)
            {
                if (_rawRequested)
                {
                    ((Camera)_ctrl).RawRecordSource?.CancelRecordRequest();
                    _rawRequested = false;
                }
                return true;
            }

            if (!string.IsNullOrEmpty(tags))
                SetTags(tags);

            // Waits up to 10 seconds for the worker to catch up.
            var until = Stopwatch.GetTimestamp() + 10 * Stopwatch.Frequency;
            while (writeBuffer && _writeQueue.Count > 0 && Stopwatch.GetTimestamp() < until)
                Thread.Sleep(20);

            using (_lock.EnterScope())
            {
                _writer = null;
                while (_writeQueue.TryTake(out var fb))
                    _free.Add(fb);
            }

            try
            {
                w.MotionMap = new string(_motionMap);
                w.Close();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, _ctrl, "Close", false);
                _writer = w;
                return false;
            }
            return true;
        }

        private void WriterClosed(object sender, EventArgs e)
        {
            if (sender is IRecorder r)
            {
                r.RecordingClosed -= WriterClosed;
                using (_lock.EnterScope())
                {
                    if (_writer == r)
                        _writer = null;
                }
            }
        }
    }
}
