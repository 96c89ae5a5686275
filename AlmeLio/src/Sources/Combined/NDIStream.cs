/*
 * Receives an NDI source as either a camera or a microphone. Start creates a native receiver and a
 * dedicated thread that loops on recv_capture_v2, turning BGRA video into I420 frames for NewFrame
 * and audio into interleaved 16-bit PCM for AudioAvailable. Tick, called from outside, compares
 * the time since the last received frame with a connect or data timeout and calls Stop with
 * DeviceLost once it passes. Stop only sets a flag and waits briefly; the thread itself releases
 * the receiver, raises PlayingFinished and AudioFinished and clears the running flag. The
 * recording members keep segment timing, alert levels and thumbnail state, and StartRecording
 * starts nothing.
 */
using NewTek;
using static NewTek.NDIlib;

using System;
using System.Collections.Generic;
using System.IO;
using AlmeLio.Sources.Audio;
using AlmeLio.Sources.Video;
using AlmeLio.Utilities;
using Emgu.CV;
using NAudio.Wave;
using Extensions = AlmeLio.Extensions;
using Timer = System.Timers.Timer;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using AlmeLio.Objects;
using RTC;


namespace AlmeLio.Sources.Combined
{
    internal class NDIStream : VideoBase, IVideoSource, ISource, IDisposable, IAudioSource

    {
        public string Source { get; private set; }

        public string MotionMap { get; set; }

        public event NewFrameEventHandler NewFrame;

        public event Statics.ErrorHandler ErrorHandler;

        public event SourceFinishedEventHandler PlayingFinished;

        public event DataAvailableEventHandler AudioAvailable;
        public event AudioFinishedEventHandler AudioFinished;

        public bool IsRunning => _running;

        public event EventHandler RecordingOpened;
        public event EventHandler RecordingClosed;
        /// <summary>
        /// Exactly one of _camsource and _micsource is set, depending on which constructor ran;
        /// AudioLevel reads its setting from whichever one is non-null.
        /// </summary>
        private readonly Camera _camsource;
        private readonly Microphone _micsource;
        bool _connecting;
        bool hasVideo, hasAudio;

        public NAudio.Wave.WaveFormat RecordingFormat { get; set; }

        /// <summary>
        /// UTC time of the last received frame or metadata; Tick measures silence from it, and
        /// Start, the receive thread and Tick all reset it.
        /// </summary>
        private DateTime _lastTimeUpdate = DateTime.MinValue;
        private readonly Lock _levelLock = new();
        /// <summary>
        /// Both constructors overwrite this value, so 10000 never reaches Tick.
        /// </summary>
        private readonly int _connectMilliSeconds = 10000;
        private readonly int _timeoutMilliSeconds;

        /// <summary>
        /// MinValue means the segment is still open, and Duration then counts up to the current
        /// time.
        /// </summary>
        private DateTime _recordingEndTime = DateTime.MinValue;

        /// <summary>
        /// Handle of the native NDI receiver, where IntPtr.Zero means none. Start creates it, and
        /// only the receive thread destroys and zeroes it on exit; SetTallyIndicators and
        /// StopRecording check it before use.
        /// </summary>
        private nint _recvInstancePtr;
        Thread _receiveThread;
        /// <summary>
        /// Written by Stop and polled by the receive thread between captures, so an exit request is
        /// noticed within about one 500 ms capture wait.
        /// </summary>
        bool _exitThread;
        /// <summary>
        /// Stop uses ?. on this event because the thread sets the field to null after signalling
        /// and disposing it.
        /// </summary>
        ManualResetEvent _exited;
        private bool _isPtz;
        private bool _canRecord = true;
        /// <summary>
        /// Reused PCM buffer that only grows; it can be longer than the current frame, so consumers
        /// get the byte count separately.
        /// </summary>
        private byte[] _ndiAudioBuffer;

        public NDIStream(Camera source) : base(source, "NDI: " + source.ObjectName)
        {
            _camsource = source;
            // In camera mode the NDI source name comes from the substream setting, trimmed, with
            // null becoming an empty string.
            Source = source.CameraObject.settings.substream?.Trim() ?? "";
            // Two limits are derived from the same timeout setting: the first applies to silence
            // once data flows, the second to the initial connection.
            _timeoutMilliSeconds = RealTime.FFmpegBase.ClampTimeout(source.CameraObject.settings.timeout, 1000, 45000);
            _connectMilliSeconds = RealTime.FFmpegBase.ClampTimeout(source.CameraObject.settings.timeout, 5000, 25000);
            _ignoreAudio = source.CameraObject.settings.ignoreaudio;
            
                
            // Preset so a camera stream that ends without an explicit Stop reason reports
            // DeviceLost; the microphone constructor leaves _res as the base sets it.
            _res = ReasonToFinishPlaying.DeviceLost;
            RecordingFormat = Statics.OutFormat;
        }

        public NDIStream(Microphone source) : base(source, "NDI: " + source.ObjectName)
        {
            _micsource = source;
            Source = source.MicrophoneObject.settings.sourcename?.Trim() ?? "";
            _timeoutMilliSeconds = RealTime.FFmpegBase.ClampTimeout(source.MicrophoneObject.settings.timeout, 1000, 45000);
            _connectMilliSeconds = RealTime.FFmpegBase.ClampTimeout(source.MicrophoneObject.settings.timeout, 5000, 25000);
            RecordingFormat = Statics.OutFormat;
            // Marks microphone mode; the camera constructor never sets this.
            IsAudio = true;
        }

        public void Restart()
        {
            // When running, Restart only stops with reason Restart and returns, and the thread's
            // PlayingFinished then carries that reason; it starts the stream only when it is not
            // already running.
            if (IsRunning)
            {
                Stop(ReasonToFinishPlaying.Restart);
                return;
            }

            Start();
        }

        

        public void Start()
        {
            if (IsRunning)
                return;
            // Without NDI support nothing starts and IsRunning stays false.
            if(!Statics.NDISupported)
            {
                Logger.LogError("NDI not supported");
                return;
            }

            lock (_lock)
            {
                // Checked again inside the lock so two concurrent callers cannot both create a
                // receiver and a thread.
                if (IsRunning)
                    return;

                // Set before the receiver exists and cleared only at the end of ReceiveThreadProc,
                // so every start that gets this far goes through that thread's cleanup.
                _running = true;

                // Extensions.ToPtr allocates unmanaged copies of the strings; both are released
                // right after recv_create_v3 below.
                source_t source = new source_t()
                {
                    p_ndi_name = Extensions.ToPtr(Source),
                };



                var recv_create_desc = new recv_create_v3_t()
                {
                    // The source that we wish to connect to.
                    source_to_connect_to = source,

                    // Ask for BGRX video
                    color_format = recv_color_format_e.recv_color_format_BGRX_BGRA,

                    bandwidth = recv_bandwidth_e.recv_bandwidth_highest,

                    allow_video_fields = false,

                    // When we connect we want it to send a unique name. We could have requested
                    // that it use the unique name it was created with. In that case we would 
                    // pass NULL instead of receive_name.
                    p_ndi_recv_name = Extensions.ToPtr(Guid.NewGuid().ToString())
                };




                // We now have the source data and can create a receiver
                _recvInstancePtr = NDIlib.recv_create_v3(ref recv_create_desc);
                GC.KeepAlive(_recvInstancePtr);


                // Free the memory we allocated with StringToHGlobalAnsi
                System.Runtime.InteropServices.Marshal.FreeHGlobal(source.p_ndi_name);

                // Free the memory we allocated with StringToHGlobalAnsi
                System.Runtime.InteropServices.Marshal.FreeHGlobal(recv_create_desc.p_ndi_recv_name);
                
                // Once a receiver exists, the source is told it is on program and not on preview.
                SetTallyIndicators(true, false);

                _exitThread = false;
                _exited = new ManualResetEvent(false);
                // Reset so Tick measures the connect timeout from this start, not from an earlier
                // run.
                _lastTimeUpdate = DateTime.UtcNow;
                // A foreground thread, so it keeps the process alive until its loop exits.
                _receiveThread = new Thread(ReceiveThreadProc) { IsBackground = false, Name = "AgentDVR_NDI_Thread" };
                _receiveThread.Start();
            }
        }
        private void SetTallyIndicators(bool onProgram, bool onPreview)
        {
            // Does nothing before Start or after the thread has destroyed the receiver.
            if (_recvInstancePtr == IntPtr.Zero) return;
            // Set up tally information

            var tally = new tally_t()
            {
                on_program = onProgram, // true = live (sent sources are recording)
                on_preview = onPreview // false = not in preview (sent sources not currently monitored)
            };
            
            NDIlib.recv_set_tally(_recvInstancePtr, ref tally);
        }

        /// <summary>
        /// Returns the NDI level setting from the camera or the microphone, or 80 when neither
        /// exists. The audio path turns it into a reference level of 100 minus this value, kept
        /// within 0..100; for example, 80 gives 20 and 120 gives 0.
        /// </summary>
        int AudioLevel
        {
            get
            {
                if (_camsource!=null)
                {
                    return _camsource.CameraObject.settings.ndilevel;
                }
                return _micsource?.MicrophoneObject.settings.ndilevel ?? 80;
            }
        }

        public bool IsPtz { get => _isPtz; set => _isPtz = value; }

        public bool IsRecordingSupported
        {
            get => false; set => _canRecord = value;
        }

        public nint InstancePtr
        {
            get
            {
                return _recvInstancePtr;
            }
        }

        /// <summary>
        /// Companion thread proc that will actually retrieve the video data from the source. The application creates the receiver to connect to a particular
        /// source, then brings up a thread that calls NDILIB.recv_capture(). This will capture video/audio/metadata data.
        /// </summary>
        void ReceiveThreadProc()
        {
            // The NewFrame delegate is copied once, so handlers added after the thread starts get
            // no video, while AudioAvailable is read on every audio frame.
            var newBitmap = NewFrame;
            // Stays true until the first video or audio frame, so Tick applies the connect limit
            // until then; metadata does not clear it.
            _connecting = true;
            _lastTimeUpdate = DateTime.UtcNow;
            WaveFormat oldFormat = null;
            try
            {
                while (!_exitThread && _recvInstancePtr != IntPtr.Zero)
                {
                    video_frame_v2_t video_frame=default;
                    audio_frame_v2_t audio_frame=default;
                    metadata_frame_t metadata=default;
                    // Waits up to 500 ms for one frame; on a timeout no case matches and the loop
                    // rechecks the exit flag.
                    var frameType = NDIlib.recv_capture_v2(_recvInstancePtr, ref video_frame, ref audio_frame, ref metadata, 500);
                    {
                        switch (frameType)
                        {
                            case frame_type_e.frame_type_video:

                                hasVideo = true;
                                _connecting = false;
                                _lastTimeUpdate = DateTime.UtcNow;
                                // A frame is converted only when it has data, the base allows it
                                // and a handler exists; it is freed below in every case.
                                if (video_frame.p_data != IntPtr.Zero && ShouldEmitFrame() && newBitmap != null)
                                {
                                    
                                    // Wraps the native BGRA buffer, with its row stride, as a
                                    // four-channel 8-bit Mat without copying. It must be disposed
                                    // before recv_free_video_v2 releases that memory.
                                    using (var frame = new Mat(new Size(video_frame.xres, video_frame.yres),
                                               Emgu.CV.CvEnum.DepthType.Cv8U, 4, video_frame.p_data, video_frame.line_stride_in_bytes))
                                    {
                                        using (var image = new Mat())
                                        {
                                            // The I420 result lives in a new Mat only for the
                                            // duration of the handler call.
                                            CvInvoke.CvtColor(frame, image, Emgu.CV.CvEnum.ColorConversion.Bgra2YuvI420);
                                            _newFrameEventArgs.SetData(image);
                                            newBitmap.Invoke(_control, _newFrameEventArgs);
                                        }
                                    }
                                }

                                NDIlib.recv_free_video_v2(_recvInstancePtr, ref video_frame);
                                break;

                            case frame_type_e.frame_type_audio:
                                hasAudio = true;
                                _connecting = false;
                                _lastTimeUpdate = DateTime.UtcNow;
                                if (audio_frame.p_data != IntPtr.Zero && audio_frame.no_samples > 0)
                                {
                                    if (AudioAvailable != null)
                                    {
                                        // Byte size of 16-bit interleaved PCM is samples ×
                                        // channels × 2; for example, 1,600 stereo samples need
                                        // 6,400 bytes.
                                        var len = audio_frame.no_samples * audio_frame.no_channels *
                                                  2;
                                        if (_ndiAudioBuffer == null || _ndiAudioBuffer.Length < len)
                                        {
                                            _ndiAudioBuffer = new byte[len];
                                        }
                                        // Pinned so the native conversion can write straight into
                                        // the managed buffer; it is freed after the handlers
                                        // return.
                                        GCHandle pinnedArray = GCHandle.Alloc(_ndiAudioBuffer, GCHandleType.Pinned);
                                        var audio_frame_16s = new audio_frame_interleaved_16s_t()
                                        {
                                            reference_level =
                                                Math.Max(0, Math.Min(100, 100 - AudioLevel)),
                                            p_data = pinnedArray.AddrOfPinnedObject()
                                        };
                                        NDIlib.util_audio_to_interleaved_16s_v2(ref audio_frame,
                                            ref audio_frame_16s);



                                        
                                        // A new WaveFormat is built only when the sample rate or
                                        // channel count changes, so listeners see the same object
                                        // while the format holds; it is also published as
                                        // RecordingFormat.
                                        if (oldFormat == null || oldFormat.SampleRate != audio_frame.sample_rate ||
                                            oldFormat.Channels != audio_frame.no_channels)
                                        {
                                            RecordingFormat = oldFormat = new WaveFormat(audio_frame.sample_rate, 16,
                                                audio_frame.no_channels);
                                        }
                                        // Passes len rather than the buffer length, because the
                                        // reused buffer can be larger than this frame.
                                        _dataAvailableEventArgs.SetData(_ndiAudioBuffer, len,
                                            oldFormat);
                                        AudioAvailable?.Invoke(this, _dataAvailableEventArgs);
                                        pinnedArray.Free();
                                    }
                                }
                                NDIlib.recv_free_audio_v2(_recvInstancePtr, ref audio_frame);
                                break;

                            case frame_type_e.frame_type_metadata:
                                // Metadata keeps the timeout alive but does not end the connecting
                                // state.
                                _lastTimeUpdate = DateTime.UtcNow;
                                NDIlib.recv_free_metadata(_recvInstancePtr, ref metadata);
                                break;

                            case frame_type_e.frame_type_status_change:
                                // Status changes refresh the PTZ and recording support flags from
                                // the receiver.
                                IsPtz = NDIlib.recv_ptz_is_supported(_recvInstancePtr);
                                IsRecordingSupported = NDIlib.recv_recording_is_supported(_recvInstancePtr);
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                ErrorHandler?.Invoke(ex.Message);
                // Any exception ends the loop and reports DeviceLost, replacing a reason set by
                // Stop.
                _res = ReasonToFinishPlaying.DeviceLost;
            }

            // This cleanup runs on the thread after both a normal exit and an exception: tally
            // off, receiver destroyed, pointer zeroed, waiters released, then the finish events.
            SetTallyIndicators(false, false);
            NDIlib.recv_destroy(_recvInstancePtr);
            _recvInstancePtr = IntPtr.Zero;
            _exited.Set();
            _exited.Dispose();
            _exited = null;
            PlayingFinished?.Invoke(this, new PlayingFinishedEventArgs(_res));
            AudioFinished?.Invoke(this, new PlayingFinishedEventArgs(_res));
            // Cleared last, so a Start called from a finish handler still sees the stream as
            // running and returns.
            _running = false;
        }

        public void Stop(ReasonToFinishPlaying res = ReasonToFinishPlaying.StoppedByUser)
        {
            // Records the reason and asks the thread to exit; the thread, not Stop, destroys the
            // receiver and raises the finish events.
            _res = res;
            _exitThread = true;
            try
            {
                // Waits at most one second, after which Stop returns even if the thread is still
                // running.
                _exited?.WaitOne(1000);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }

        }


        public void Tick()
        {
            if (!IsRunning)
                return;

            // The connect limit applies until the first audio or video frame, and the data limit
            // after that.
            var t = _connecting ? _connectMilliSeconds : _timeoutMilliSeconds;
            if ((DateTime.UtcNow - _lastTimeUpdate).TotalMilliseconds > t)
            {
                // Reset so the next Tick does not call Stop again while the thread is shutting
                // down.
                _lastTimeUpdate = DateTime.UtcNow;
                Stop(ReasonToFinishPlaying.DeviceLost);
            }
        }

        public List<AlmeLio.Tag> TagList { get; } = new List<AlmeLio.Tag>();

        #region Recording
        public long FramesWritten { get; set; }
        public string AlertData
        {
            get
            {
                int[] locmotionData;
                int[] locaudioData;
                // Both lists are copied under _levelLock so writers are held only for the copy;
                // compression into the video and audio JSON arrays happens outside the lock.
                using (_levelLock.EnterScope())
                {
                    locmotionData = _motionData.ToArray();
                    locaudioData = _audioData.ToArray();
                }
                return $"{{\"video\":[{Utilities.Helper.CompressMotionData(locmotionData)}],\"audio\":[{Utilities.Helper.CompressMotionData(locaudioData)}]}}";
            }
        }
        private readonly List<int> _motionData = new();
        private readonly List<int> _audioData = new();

        public double MaxAlarm { get; set; }
        public double TriggerLevel { get; set; }
        public double TriggerLevelMax { get; set; }
        public string Filename { get; set; }
        public DateTime CreatedDate { get; private set; }
        
        
        /// <summary>
        /// Counts seconds from CreatedDate to now while the segment is open, or to the end frozen
        /// by StopRecording; for example, a stop 90 s after StartRecording gives 90.
        /// </summary>
        public int Duration => _recordingEndTime == DateTime.MinValue ? 
            (int)(DateTime.UtcNow - CreatedDate).TotalSeconds : (int)(_recordingEndTime - CreatedDate).TotalSeconds;

        public int DisplayDuration => Duration;
        public bool IsTimelapse => false;
        public bool IsAudio { get; set; }

        public long SizeBytes { get; set; }
        public string MediaContains { get; set; }
        public string Tags { get; set; }
        public string TagJSON { get => AlmeLio.Tag.JSON(TagList); }
        public bool ContainsAlert { get; set; }
        public bool ContainsAIAlert { get; set; }
        public bool IsRaw => true;

        private bool _savedThumb;
        public Mat MaxFrame;

        /// <summary>
        /// Only resets the thumbnail flag and the segment times; no recording starts here, and the
        /// result is always false.
        /// </summary>
        public bool StartRecording(string filename)
        {
            _savedThumb = false;
            CreatedDate = DateTime.UtcNow;
            _recordingEndTime = DateTime.MinValue;
            return false;
        }

        public void SetMaxLevel(IAgentControl io, Mat frame, int level)
        {
            // MaxFrame is copied only once the thumbnail is saved, so on the first call with a
            // Camera the frame goes to the thumbnail and not to MaxFrame.
            if (level > MaxAlarm)
            {
                MaxAlarm = level;
                if (_savedThumb)
                {
                    MaxFrame ??= new Mat();
                    frame.CopyTo(MaxFrame);
                }
            }

            // The first call for a Camera after StartRecording saves a thumbnail to Filename and
            // raises RecordingOpened; for other sources this never happens.
            if (!_savedThumb && io is Camera camera)
            {
                _savedThumb = true;
                Imaging.ImageHelpers.SaveThumb(camera, Filename, frame);
                RecordingOpened?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool StopRecording()
        {
            // Freeze segment end time so Duration stops counting.
            _recordingEndTime = DateTime.UtcNow;

            // The native stop runs only while a receiver exists, and its result is what
            // StopRecording returns.
            var vok = _recvInstancePtr != IntPtr.Zero && NDIlib.recv_recording_stop(_recvInstancePtr);
            
            try
            {
                // Size is read from Filename; a null name or a missing file is logged and gives 0.
                var fi = new FileInfo(Filename);
                SizeBytes = fi.Length;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, _control, "StopRecording");
                SizeBytes = 0;
            }

            // Raised even when the size could not be read.
            RecordingClosed?.Invoke(this, EventArgs.Empty);
            return vok;
            
        }

        /// <summary>
        /// An external detection is stored as a full motion level of 100, and MaxAlarm is set to
        /// the same.
        /// </summary>
        public void SetDetectedExternal()
        {
            using (_levelLock.EnterScope())
            {
                _motionData.Add(100);
            }
            MaxAlarm = 100;
        }

        /// <summary>
        /// Close only ends the recording segment; it does not stop the receiver.
        /// </summary>
        public void Close()
        {
            StopRecording();
        }
        #endregion

    }
}
