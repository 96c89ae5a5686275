/*
 * Captures audio from a DirectShow input device on a dedicated long-running task and forwards raw
 * PCM buffers to an ExternalAudioStream. Start resolves the configured microphone, creates a fresh
 * abort event and launches Init. Init builds a capture graph that ends in a sample grabber, whose
 * AudioGrabber callback copies each buffer and hands it to NewFrame. Init then polls graph events
 * and a 3-second no-frame check until Stop or the watchdog sets the abort event or the application
 * shuts down, and finally releases the COM objects and reports the finish reason.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using AlmeLio;
using AlmeLio.Sources;
using AlmeLio.Sources.Audio.streams;
using AlmeLio.Utilities;
using DirectShowLib;
using NAudio.Wave;
using Task = System.Threading.Tasks.Task;

namespace AgentCore.ExternalStreams
{

    /// <summary>
    /// Sample grabber callback registered in buffer mode, so DirectShow calls BufferCB for each
    /// captured buffer and SampleCB is not used.
    /// </summary>
    internal class AudioGrabber : ISampleGrabberCB
    {
        private readonly AudioStream _parent;

        public AudioGrabber(AudioStream parent)
        {
            _parent = parent;
        }

        /// <summary>
        /// Copies the native buffer into a new managed array before handing it on, because the
        /// pointer is only valid during the callback. An empty buffer is ignored and does not
        /// refresh the frame timestamp.
        /// </summary>
        public int BufferCB(double sampleTime, IntPtr buffer, int bufferLen)
        {
            if (bufferLen == 0)
            {
                return 0;
            }

            var farray = new byte[bufferLen];
            Marshal.Copy(buffer, farray, 0, bufferLen);

            _parent.NewFrame(farray);

            return 0;
        }

        public int SampleCB(double SampleTime, IMediaSample pSample)
        {
            return 0;
        }
    }

    internal class AudioStream
    {
        public ExternalAudioStream EDS;
        /// <summary>
        /// Signalled to end the capture loop in Init. Each Start replaces it, and the end of a run
        /// closes it and sets it to null, which is why Stop signals it through a null check.
        /// </summary>
        private ManualResetEvent _abort;
        /// <summary>
        /// Makes Stop take effect once until the next Start, so the first reason given wins, and
        /// keeps Tick quiet once a stop is pending.
        /// </summary>
        private bool _stopRequested;
        /// <summary>
        /// Reason passed to PlayFinished when a run ends. It stays DeviceLost unless Stop supplies
        /// another value, and errors, graph events or a stall set it back to DeviceLost.
        /// </summary>
        private ReasonToFinishPlaying _res = ReasonToFinishPlaying.DeviceLost;
        private DateTime _lastFrame;
        private Task _task;
        //if there has been no frame for 3 seconds, something is wrong.

        internal AudioStream(ExternalAudioStream eds)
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

            // A fresh event per run, because the previous run closes and nulls its own event on
            // exit. It is created before the task starts so an early Stop signals this run.
            _abort = new ManualResetEvent(false);
            _stopRequested = false;
            // When no configured device matches, dev is null and Init falls back to the first
            // audio input DirectShow reports.
            var dev = DeviceList.AudioDevices.FirstOrDefault(p => p.Moniker == EDS.Microphone.MicrophoneObject.settings.sourcename);
            _task = new Task(() =>
            {
                Init(dev, 0);
            }, TaskCreationOptions.LongRunning);
            _task.Start();
        }

        private void Init(DeviceList.DeviceConfig config, int propIndex)
        {
            // Looks the device up again by path, so a device unplugged since the list was built
            // ends the run at once with DeviceLost.
            var dev = DsDevice.GetDevicesOfCat(FilterCategory.AudioInputDevice).FirstOrDefault(p => config == null || p.DevicePath == config.Moniker);
            if (dev == null)
            {
                EDS.PlayFinished(ReasonToFinishPlaying.DeviceLost);
                return;
            }

            // The event for this run is created in Start; one is only made here if it is missing.
            _abort = _abort ?? new ManualResetEvent(false);

            AudioGrabber sampleGrabber = null;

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
                    throw new ApplicationException("Failed creating audio device for moniker");

                DsFindPin.ByCategory(sourceObject, PinCategory.Capture, 0);

                capGraph.FindInterface(PinCategory.Capture, MediaType.Audio, sourceObject, typeof(IAMStreamConfig).GUID, out commonObj);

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
                        throw new ApplicationException("No compatible audio stream found");

                    // Clamps the requested capability index to the last available one. Start
                    // always passes 0, so the first capability is used.
                    propIndex = Math.Min(count-1, propIndex);

                    var TaskMemPointer = Marshal.AllocCoTaskMem(size);
                    AMMediaType newFormatObject = null;

                    sc.GetStreamCaps(propIndex, out newFormatObject, TaskMemPointer);

                    // The chosen capability's sample rate, bit depth and channel count are
                    // published through InFormat before the format is applied to the pin.
                    var waveFormat = (WaveFormatEx)Marshal.PtrToStructure(newFormatObject.formatPtr, typeof(WaveFormatEx));

                    EDS.InFormat = new WaveFormat(waveFormat.nSamplesPerSec,
                        waveFormat.wBitsPerSample,waveFormat.nChannels);
                    sc.SetFormat(newFormatObject);
                    DsUtils.FreeAMMediaType(newFormatObject);

                }
                else
                {
                    throw new ApplicationException("No compatible audio stream found");
                }

                sGrabber = new SampleGrabber();
                sampGrabber = sGrabber as ISampleGrabber;
                baseGrabFlt = sGrabber as IBaseFilter;
               
                graphBuilder.AddFilter(sourceObject, "source");
                graphBuilder.AddFilter((IBaseFilter)sGrabber, "grabber_audio");


                mediaType = new AMMediaType();
                mediaType.majorType = MediaType.Audio;
                mediaType.subType = MediaSubType.PCM;
                sampGrabber.SetMediaType(mediaType);
                sampGrabber.SetBufferSamples(false);
                sampGrabber.SetOneShot(false);

                // Configure the samplegrabber
                capGraph.RenderStream(PinCategory.Capture, MediaType.Audio, sourceObject, null, baseGrabFlt);
                // The callback is installed only if the grabber reports a connected media type.
                // Otherwise no buffers arrive, and the 3-second check below ends the run with
                // DeviceLost.
                if (sampGrabber.GetConnectedMediaType(mediaType) == 0)
                {
                    sampleGrabber = new AudioGrabber(this);
                    
                    sampGrabber.SetCallback(sampleGrabber, 1);
                }

                mediaCtrl = graphBuilder as IMediaControl;
                eventEx = graphBuilder as IMediaEventEx;

                // Start capturing
                mediaCtrl.Run();


                // Resetting the timestamp after Run gives the device a full 3 seconds from graph
                // start to deliver its first buffer.
                _lastFrame = DateTime.UtcNow;

                // Wait for the user to say stop or an error to occur.
                do
                {
                    if (eventEx != null)
                    {
                        // GetEvent blocks for up to a second, so one pass can take about a second
                        // plus the 20 ms abort wait. The listed error events only record
                        // DeviceLost as the reason; they do not end the loop by themselves.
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

                    // Example: with the last buffer at 10.0 s and the time now 13.5 s, 10.0 is
                    // earlier than 10.5, so the run aborts as DeviceLost.
                    if (_lastFrame < DateTime.UtcNow.AddSeconds(-3))
                    {
                        _res = ReasonToFinishPlaying.DeviceLost;
                        _abort?.Set();
                    }
                } while (!_abort.WaitOne(20) && !Statics.ShuttingDown);

                // Stop capturing and cleanup
                sampGrabber.SetCallback(null,0);

                mediaCtrl.Stop();

            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Device");
                _res = ReasonToFinishPlaying.DeviceLost;
            }
            finally
            {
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

            EDS.PlayFinished(_res);

            _abort.Close();
            _abort = null;
            

        }

        public void NewFrame(byte[] buffer)
        {
            // Reads EDS once into a local, so the null check and the call use the same reference.
            var eds = EDS;
            if (eds == null)
                return;

            eds.AddFrame(buffer);
            _lastFrame = DateTime.UtcNow;

        }
        /// <summary>
        /// Runs outside the capture task and applies the same 3-second limit. It requests
        /// DeviceLost through Stop and does nothing once a stop is already pending.
        /// </summary>
        public void Tick()
        {
            if (_stopRequested)
                return;

            if (_lastFrame < DateTime.UtcNow.AddSeconds(-3))
            {
                //we haven't had a frame for 3 seconds, nuke it and restart.
                Stop(ReasonToFinishPlaying.DeviceLost);
            }
        }
    }
}
