/*
 * Captures RGB24 video from a DirectShow input device on a long-running task and forwards
 * vertically flipped frames to an ExternalVideoStream. Start resolves the configured camera and
 * the saved option index. Init maps that index to a capability and builds a capture graph that
 * ends in a sample grabber, then polls graph events and a 6-second no-frame check until the abort
 * event fires or the application shuts down. VideoGrabber copies each accepted buffer row by row,
 * in reverse row order, into its own pinned array and passes it to NewFrame, which also refreshes
 * the stall timestamp. Tick applies a separate 8-second check from outside the capture task.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using AlmeLio;
using AlmeLio.Sources;
using AlmeLio.Sources.Video;
using AlmeLio.Utilities;
using DirectShowLib;
using Task = System.Threading.Tasks.Task;

namespace AgentCore.ExternalStreams
{
    /// <summary>
    /// Buffer-mode sample grabber callback that owns a pinned staging array holding one RGB24
    /// frame. Free releases the pin, and from then on BufferCB stops forwarding frames.
    /// </summary>
    internal class VideoGrabber : ISampleGrabberCB
    {
        /// <summary>
        /// Width and Height fix the exact buffer length that BufferCB accepts and the stride of its
        /// row copy.
        /// </summary>
        public int Width { private get; set; }
        public int Height { private get; set; }
        private readonly VideoStream _parent;
        private GCHandle pinnedArray;
        private Size _frameSize = Size.Empty;
        private bool _disposed;

        public VideoGrabber(VideoStream parent, Size frameSize)
        {
            Width = frameSize.Width;
            Height = frameSize.Height;
            _parent = parent;
            _frameSize = frameSize;
            // Example: a 640x480 frame needs 640*480*3 = 921600 bytes. The array is pinned so its
            // address stays fixed while native memcpy writes into it and the parent receives a raw
            // pointer.
            var tb = new byte[Width * Height * 3];
            pinnedArray = GCHandle.Alloc(tb, GCHandleType.Pinned);
        }

        public void Free()
        {
            pinnedArray.Free();
            _disposed = true;
        }
        
        [DllImport("ntdll.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        internal static extern unsafe int memcpy(byte* dst, byte* src, int count);

        /// <summary>
        /// Frames the parent declines through ShouldEmitFrame are dropped before any copying. A
        /// buffer whose length is not exactly Width*Height*3 is logged as an error and rejected
        /// with a non-zero return.
        /// </summary>
        public unsafe int BufferCB(double sampleTime, IntPtr buffer, int bufferLen)
        {
            if (!_parent.ShouldEmitFrame())
            {
                return 0;
            }

            if (bufferLen != Width * Height * 3)
            {
                Logger.LogError("Incoming buffer mismatch", "VideoGrabber");
                return 1;
            }

            if (!_disposed)
            {
                //this is to flip vertically
                var bytesPerPixel = 3;
                var heightInPixels = Height;
                var widthInBytes = Width * bytesPerPixel;
                var ptrFirstPixel = (byte*)buffer;
                // The target pointer starts at the last row and moves up while the source moves
                // down, so source row 0 lands in the bottom row. Example for 640x480: widthInBytes
                // is 1920, and the first target row starts at byte 1920*479 = 919680.
                var tPointer = (byte*)pinnedArray.AddrOfPinnedObject() + (widthInBytes * (heightInPixels - 1));
                for (var y = 0; y < heightInPixels; y++)
                {
                    memcpy(tPointer, ptrFirstPixel, widthInBytes);
                    tPointer -= widthInBytes;
                    ptrFirstPixel += widthInBytes;
                }

                // The parent receives a pointer into the pinned array rather than into the native
                // buffer, and the next accepted frame overwrites its contents.
                _parent.NewFrame(_frameSize, (byte*)pinnedArray.AddrOfPinnedObject(), (uint)bufferLen);
            }

            return 0;
        }

        public int SampleCB(double SampleTime, IMediaSample pSample)
        {
            return 0;
        }
    } 
    internal class VideoStream : VideoBase
    {
        public ExternalVideoStream EDS;
        /// <summary>
        /// Replaced by each Start and closed and set to null at the end of Init, so Stop signals it
        /// through a null check.
        /// </summary>
        private ManualResetEvent _abort;
        /// <summary>
        /// Makes Stop take effect once until the next Start, so its first reason wins. Tick also
        /// checks it and does nothing while a stop is pending.
        /// </summary>
        private bool _stopRequested;
        private ReasonToFinishPlaying _res = ReasonToFinishPlaying.DeviceLost;
        /// <summary>
        /// Refreshed by NewFrame for every frame. Init compares it against the current time with a
        /// 6-second limit and Tick with an 8-second limit.
        /// </summary>
        private DateTime _lastFrame;
        private Task _task;
        //if there has been no frame for 8 seconds, something is wrong.

        internal VideoStream(ExternalVideoStream eds) : base(eds.Camera,"External video stream")
        {
            EDS = eds;
            _abort = new ManualResetEvent(false);
        }

        public void Stop(ReasonToFinishPlaying res = ReasonToFinishPlaying.Stopped)
        {
            if (_stopRequested)
                return;

            _stopRequested = true;
            _res = res;
            _abort?.Set();
        }

        public void Start()
        {
            if(Helper.TaskRunning(_task))
                return;

            _lastFrame = DateTime.UtcNow;
            _abort = new ManualResetEvent(false);
            _stopRequested = false;
            // When no configured camera matches, dev is null, propIndex stays 0, and Init falls
            // back to the first video input DirectShow reports.
            var dev = DeviceList.VideoDevices.FirstOrDefault(p => p.Moniker == EDS.Camera.CameraObject.settings.videosourcestring);
            int propIndex = 0;
            if (dev != null)
            {
                // The saved propindex is a position in this device's VideoOptions list, and a
                // value at or beyond the list's length resets to 0.
                var pi = Statics.Nv(EDS.Camera.CameraObject.settings.namevaluesettings, "propindex");
                if (!string.IsNullOrEmpty(pi))
                {
                    propIndex = Convert.ToInt32(pi);
                }
                if (propIndex >= dev.VideoOptions.Count)
                    propIndex = 0;
            }

            _task = new Task(() =>
            {
                Init(dev, propIndex);
            }, TaskCreationOptions.LongRunning);
            _task.Start();
        }

        private void Init(DeviceList.DeviceConfig config, int propIndex)
        {
            // Looks the device up again by path, so a camera unplugged since the list was built
            // ends the run at once with DeviceLost.
            var dev = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice).FirstOrDefault(p => config == null || p.DevicePath == config.Moniker);
            
            if (dev == null)
            {
                EDS.PlayFinished(ReasonToFinishPlaying.DeviceLost);
                return;
            }

            // A fresh event per run is created in Start, because each run closes and nulls its own event on exit.
            _abort = _abort ?? new ManualResetEvent(false);

            VideoGrabber videoGrabber = null;

            ICaptureGraphBuilder2 capGraph = null;
            IFilterGraph2 graphBuilder = null;
            object commonObj = null;
            SampleGrabber sGrabber = null;

            try
            {
                capGraph = new CaptureGraphBuilder2() as ICaptureGraphBuilder2;
                graphBuilder = new FilterGraph() as IFilterGraph2;
                capGraph.SetFiltergraph(graphBuilder as IGraphBuilder);

                IBaseFilter sourceObject = null;

                graphBuilder.AddSourceFilterForMoniker(dev.Mon, null, dev.Name, out sourceObject);
                if (sourceObject == null)
                    throw new ApplicationException("Failed creating device object for moniker");

                var pin = DsFindPin.ByCategory(sourceObject, PinCategory.Capture, 0);

                capGraph.FindInterface(PinCategory.Capture, MediaType.Video, sourceObject, typeof(IAMStreamConfig).GUID, out commonObj);

                ISampleGrabber sampGrabber;
                IBaseFilter baseGrabFlt;
                AMMediaType mediaType;
                IMediaControl mediaCtrl;
                IMediaEventEx eventEx;

                if (commonObj != null)
                {
                    var sc = (IAMStreamConfig)commonObj;
                    int count;
                    int size;
                    sc.GetNumberOfCapabilities(out count, out size);

                    if(count == 0)
                        throw new ApplicationException("No compatible video stream found");

                    // propIndex counts only usable media types, but GetStreamCaps takes the raw
                    // position. This loop walks the pin's media types: optionCount counts usable
                    // entries, and usableOptions counts every entry stepped past. Example with
                    // [unusable, A, B] and propIndex 1: the unusable entry and A are stepped past,
                    // B matches with usableOptions at 2, and capability 2 is selected.
                    pin.EnumMediaTypes(out var info);
                    var mediaTypes = new AMMediaType[1];
                    var pcF = IntPtr.Zero;
                    info.Next(1, mediaTypes, pcF);

                    VideoInfoHeader vih = new VideoInfoHeader();
                    int optionCount = 0;
                    int usableOptions = 0;
                    while (mediaTypes.Length > 0 && mediaTypes[0] != null)
                    {
                        Marshal.PtrToStructure(mediaTypes[0].formatPtr, vih);
                        if (vih.BmiHeader.Size > 0 && vih.BmiHeader.BitCount > 0)
                        {
                            if(optionCount == propIndex)
                                break;
                            else
                                optionCount++;
                        }
                        info.Next(1, mediaTypes, pcF);
                        usableOptions++;
                    }

                    var TaskMemPointer = Marshal.AllocCoTaskMem(size);
                    AMMediaType newFormatObject = null;

                    sc.GetStreamCaps(usableOptions, out newFormatObject, TaskMemPointer);

                    sc.SetFormat(newFormatObject);
                    DsUtils.FreeAMMediaType(newFormatObject);
                }
                else
                {
                    throw new ApplicationException("No compatible video stream found");
                }


                sGrabber = new SampleGrabber();
                sampGrabber = sGrabber as ISampleGrabber;
                baseGrabFlt = sGrabber as IBaseFilter;
               
                graphBuilder.AddFilter(sourceObject, "source");
                graphBuilder.AddFilter((IBaseFilter)sGrabber, "grabber_video");


                mediaType = new AMMediaType();
                mediaType.majorType = MediaType.Video;
                // The grabber accepts only RGB24, which matches the 3 bytes per pixel that
                // VideoGrabber assumes for its buffer size and row copy.
                mediaType.subType = MediaSubType.RGB24;
                sampGrabber.SetMediaType(mediaType);
                sampGrabber.SetBufferSamples(false);
                sampGrabber.SetOneShot(false);

                // Configure the samplegrabber
                capGraph.RenderStream(PinCategory.Capture, MediaType.Video, sourceObject, null, baseGrabFlt);
                // The connected format's dimensions size the grabber's pinned array. If no media
                // type is reported, no callback is set, no frames arrive, and the 6-second check
                // below ends the run.
                if (sampGrabber.GetConnectedMediaType(mediaType) == 0)
                {
                    var videoInfo = (VideoInfoHeader)Marshal.PtrToStructure(mediaType.formatPtr, typeof(VideoInfoHeader));

                    videoGrabber = new VideoGrabber(this, new Size(videoInfo.BmiHeader.Width, videoInfo.BmiHeader.Height));
                    // Mode 1 makes the grabber call BufferCB with each frame's buffer.
                    sampGrabber.SetCallback(videoGrabber, 1);
                }

                mediaCtrl = graphBuilder as IMediaControl;
                eventEx = graphBuilder as IMediaEventEx;

                // Start capturing
                mediaCtrl.Run();


                // Resetting the timestamp after Run gives the camera 6 seconds from graph start to
                // deliver its first frame.
                _lastFrame = DateTime.UtcNow;

                // Wait for the user to say stop or an error to occur.
                do
                {
                    if (eventEx != null)
                    {
                        // GetEvent blocks for up to a second per pass. The listed error events
                        // only record DeviceLost; ending the loop is left to Stop or the stall
                        // check.
                        if (eventEx.GetEvent(out var evCode, out var param1, out var param2, 1000) >= 0)
                        {
                            eventEx.FreeEventParams(evCode, param1, param2);
                            switch (evCode)
                            {
                                case EventCode.ErrorAbort:
                                case EventCode.NeedRestart:
                                case EventCode.DeviceLost:
                                case EventCode.PleaseReOpen:
                                case EventCode.ErrorAbortEx:
                                    _res = ReasonToFinishPlaying.DeviceLost;
                                    break;
                            }
                        }
                    }

                    // This 6-second limit is shorter than Tick's 8, so while this loop runs, a
                    // stall trips here first. Example: with the last frame at 20.0 s and the time
                    // now 26.5 s, 20.0 is earlier than 20.5, so the abort event is set.
                    if (_lastFrame < DateTime.UtcNow.AddSeconds(-6))
                    {
                        _res = ReasonToFinishPlaying.DeviceLost;
                        _abort?.Set();
                    }
                } while (!_abort.WaitOne(20) && !Statics.ShuttingDown);

                // Stop capturing and cleanup
                sampGrabber.SetCallback(null,0);

                // The callback was cleared just before this, so on this path no BufferCB reaches
                // the grabber after Free in the finally block unpins its array.
                mediaCtrl.Stop();

            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Device");
                _res = ReasonToFinishPlaying.DeviceLost;
            }
            finally
            {
                // Unpins the staging array before the COM objects are released. From here on,
                // BufferCB no longer forwards frames even if it is called.
                videoGrabber?.Free();
                if (sGrabber != null)
                {
                    Marshal.ReleaseComObject(sGrabber); 
                    sGrabber = null;
                }
                if (commonObj != null)
                {
                    Marshal.ReleaseComObject(commonObj); 
                    commonObj = null;
                }
                if (graphBuilder != null)
                {
                    Marshal.ReleaseComObject(graphBuilder); 
                    graphBuilder = null;
                }
                if (capGraph != null)
                {
                    Marshal.ReleaseComObject(capGraph); 
                    capGraph = null;
                }
            }

            // PlayFinished gets DeviceLost unless Stop supplied another reason that nothing later
            // overwrote. The event is then closed and nulled, so later Stop calls skip Set.
            EDS.PlayFinished(_res);

            _abort.Close();
            _abort = null;
            

        }

        /// <summary>
        /// Takes a frame of 3 bytes per pixel from VideoGrabber's pinned array. After each frame it
        /// also copies the base class's AdjustedFrameRate onto the external stream.
        /// </summary>
        public unsafe void NewFrame(Size frameSize, byte* buffer, uint len)
        {
            var eds = EDS;
            if (eds == null)
                return;

            eds.AddFrame(frameSize, buffer, len, 3);
            _lastFrame = DateTime.UtcNow;

            eds.AdjustedFrameRate = AdjustedFrameRate;
        }
        /// <summary>
        /// Runs outside the capture task with a looser 8-second limit than Init, and requests
        /// DeviceLost through Stop unless a stop is already pending.
        /// </summary>
        public void Tick()
        {
            if (_stopRequested)
                return;

            if (_lastFrame < DateTime.UtcNow.AddSeconds(-8))
            {
                //we haven't had a frame for 8 seconds, nuke it and restart.
                Stop(ReasonToFinishPlaying.DeviceLost);
            }
        }
    }
}
