/*
 * Draws live camera frames and microphone tiles onto the compositor's canvas according to the
 * current layout, and connects controls to the audio mixer. StartControls subscribes the
 * post-process handlers and the mixer, then starts the frame emitter once; StopControls and
 * DisposeAsync undo the subscriptions. Each handler picks a destination: with a focus object set,
 * it uses the whole canvas. Otherwise it fills every grid tile showing the sender, plus the main
 * rectangle when the sender is the main object. RepaintTiles replays stored frames or status
 * tiles, and NewFrameTimeMachineHandler applies the same layout to playback frames.
 */
using Emgu.CV;
using NAudio.Wave;
using System.Diagnostics;
using System.Drawing;
using AlmeLio.Objects;
using AlmeLio.Sources;
using System.ServiceModel;
using AlmeLio.Talk;
using static System.Collections.Specialized.BitVector32;
using AlmeLio.Sources.Audio;
using AlmeLio.Utilities;
using AlmeLio.Server.WebRTC;
using AlmeLio.RealTime;
using static AlmeLio.YUVTools.Processing;
using System.Reflection.Metadata.Ecma335;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;

namespace AlmeLio.Compositors
{
    public class Compositor : CompositorBase, IRtcLivePlayer
    {
        /// <summary>
        /// The microphone for which the full canvas was last cleared in focus mode. A focused
        /// microphone clears the canvas on its first audio frame, not on every later one.
        /// </summary>
        private IAgentControl? _lastAudioClearedFocus;
        /// <summary>
        /// Set after stale HD frames caused a full Clear and reset while they are fresh, so Clear
        /// runs once per stale period rather than on every frame.
        /// </summary>
        private bool maxCleared;
        /// <summary>
        /// Reused by RepaintTiles for every camera; SetData overwrites the frame and fit type each
        /// time, so handlers must not keep it past the call.
        /// </summary>
        private readonly NewFrameEventArgs _repaintEventArgs = new();
        /// <summary>
        /// Destination of the last full-size draw in focus or main position; when the next draw's
        /// rectangle differs, FillFrame is called with isTagged set.
        /// </summary>
        private Rectangle _lastMainRectangle = Rectangle.Empty;

        public Compositor(Size sz, string jsonConfig, Bgr backColor, bool fillSpace, bool allAudio)
            : base(jsonConfig, sz, backColor, fillSpace, allAudio)
        {
        }

        public Compositor(RTCSession session, Size sz, string jsonConfig, Bgr backColor, bool fillSpace, bool allAudio)
            : base(session, jsonConfig, sz, backColor, fillSpace, allAudio)
        {
        }

        /// <summary>
        /// Builds the layout config from the given control list and always turns fill space off.
        /// </summary>
        public Compositor(RTCSession session, Size sz, List<IAgentControl> ctrls, Bgr backColor, bool allAudio)
            : base(session, BuildJsonConfigForControlList(ctrls), sz, backColor, false, allAudio)
        {
        }

        /// <summary>
        /// When set, StartControls skips the live subscriptions and RepaintTiles does nothing,
        /// which leaves the canvas to NewFrameTimeMachineHandler.
        /// </summary>
        internal bool _isTimeMachine = false;


        public virtual Task Init()
        {
            return Task.CompletedTask;
        }

        internal virtual void Start()
        {
            if (_isDisposed) return;
            StartControls();
        }

        /// <summary>
        /// The flag is set before unsubscribing so frames still in flight return early; base
        /// disposal runs only after the handlers are detached.
        /// </summary>
        public override async ValueTask DisposeAsync()
        {
            _isDisposed = true;
            StopControls();
            await base.DisposeAsync().ConfigureAwait(false);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Mirrors StartControls; removing a handler that was never added has no effect, so this
        /// can run for controls that were never started.
        /// </summary>
        internal void StopControls()
        {
            if (DistinctControls != null)
            {
                foreach (IAgentControl cam in DistinctControls)
                {
                    if (cam is Camera camera)
                    {
                        camera.NewFramePostProcessHandler -= NewFramePostProcessHandler;
                        Microphone? mic = camera.Microphone;
                        if (mic != null)
                        {
                            mic.NewFramePostProcessHandler -= AudioFramePostProcessHandler;
                        }
                    }
                    if (cam is Microphone microphone)
                    {
                        microphone.NewFramePostProcessHandler -= AudioFramePostProcessHandler;
                        
                    }
                    cam.AudioAvailable -= SourceAudioAvailable;
                    if (Mixer != null)
                        cam.AudioAvailable -= Mixer.AllAudioAvailable;
                }
            }
        }

        /// <summary>
        /// Each subscription first removes the handler and then adds it, so calling this again
        /// still leaves exactly one subscription per event.
        /// </summary>
        private void StartControls()
        {
            //in case this compositor is attached to an existing control for timemachine ONLY. (e.g. download)
            if (DistinctControls != null && _isTimeMachine == false)
            {
                foreach (IAgentControl cam in DistinctControls)
                {
                    if (cam is Camera camera)
                    {
                        camera.NewFramePostProcessHandler -= NewFramePostProcessHandler;
                        camera.NewFramePostProcessHandler += NewFramePostProcessHandler;
                        Microphone? mic = camera.Microphone;
                        if (mic != null)
                        {
                            mic.NewFramePostProcessHandler -= AudioFramePostProcessHandler;
                            mic.NewFramePostProcessHandler += AudioFramePostProcessHandler;
                        }
                    }
                    if (cam is Microphone microphone)
                    {
                        microphone.NewFramePostProcessHandler -= AudioFramePostProcessHandler;
                        microphone.NewFramePostProcessHandler += AudioFramePostProcessHandler;

                    }
                }

                if (Mixer != null)
                {
                    foreach (IAgentControl cam in DistinctControls)
                    {
                        // skip only when this camera has its own microphone that's in the selected list.
                        // otherwise include the camera's AudioAvailable in the mixer.
                        if (cam is Camera camIn && cam.PairedControl != null && DistinctControls.Contains(cam.PairedControl))
                            continue;
                        cam.AudioAvailable -= Mixer.AllAudioAvailable;
                        cam.AudioAvailable += Mixer.AllAudioAvailable;
                    }
                }

            }
            //start frame timer
            if (Emitter == null)
            {
                // The emitter is created on the first call only, including in time-machine mode;
                // later calls leave the running emitter alone.
                _frameEmitterTokenSource = new CancellationTokenSource();
                Emitter = FrameEmitterWithPeriodicTimer(_frameEmitterTokenSource.Token);
            }
        }


        /// <summary>
        /// In focus mode only the focused microphone draws, and it covers the whole canvas.
        /// Otherwise it fills every grid tile holding it and, when it is the main object, the main
        /// rectangle.
        /// </summary>
        private void AudioFramePostProcessHandler(Microphone mic, EventArgs e)
        {
            if (IsDisposed || _composite is null || Paused || _isShuttingDown) return;

            using var scope = new HandlerScope(this);

            // Checked again after entering the scope, because shutdown may have begun between the
            // two checks.
            if (_isShuttingDown) return;

            if (layoutCalculator.Size.Width == 0 || layoutCalculator.Size.Height == 0)
                return;

            if (FocusObject != null)
            {
                // focus = full frame. audio and video both.
                if (FocusObject == mic)
                {
                    var drFull = new Rectangle(new Point(0, 0), layoutCalculator.Size);
                    if (_lastAudioClearedFocus != mic)
                    {
                        ClearContainer(drFull);
                        _lastAudioClearedFocus = mic;
                    }
                    FillAudio(mic, drFull);
                }
                // In focus mode, any source other than the focus object is not drawn at all.
                return;
            }
            // grid: substreams only
            else foreach (LayoutRectangle lr in layoutCalculator.Rectangles)
            {
                if (!lr.Main)
                {
                    var d = lr.LocateControl(mic);
                    if (d != Rectangle.Empty)
                    {
                        // A tile marked for clearing is cleared once before its first fill, and
                        // then the mark is dropped.
                        if (lr.NeedsClearOnNextPaint)
                        {
                            ClearContainer(d);
                            lr.NeedsClearOnNextPaint = false;
                        }
                        FillAudio(mic, d);
                    }
                }
            }
            if (layoutCalculator.MainRectangle != null && mic == MainObject)
            {
                var d = layoutCalculator.MainRectangle.Locate(false);
                if (d != Rectangle.Empty)
                {
                    if (layoutCalculator.MainRectangle.NeedsClearOnNextPaint)
                    {
                        ClearContainer(d);
                        layoutCalculator.MainRectangle.NeedsClearOnNextPaint = false;

                        // acceptable. but may cause artifacts on a couple of output frames.
                        // once the audio frame that predates the clear has been emitted,
                        // a focus switch has already forced a keyframe
                        EmitKeyFrame = true;
                    }

                    FillAudio(mic, d);
                }
            }
        }

        /// <summary>
        /// Draws a camera frame, or a status tile when e is null, into the same destinations the
        /// audio handler uses, with fit type, zoom factor and zoom point taken from the source.
        /// </summary>
        internal void NewFramePostProcessHandler(IAgentControl sender, NewFrameEventArgs e)
        {
            if (IsDisposed || _composite is null || Paused || _isShuttingDown) return;

            using var scope = new HandlerScope(this);

            if (_isShuttingDown) return;

            if (maxFrameProviderProvidingFrames)
            {
                // HD frames seen within the last five seconds own the output, so the substream
                // frame is dropped; Stopwatch.Frequency is ticks per second, so 5 * Frequency is
                // five seconds.
                if (lastMaxFrame > Stopwatch.GetTimestamp() - 5 * Stopwatch.Frequency)
                {
                    maxCleared = false;
                    return;
                }
                else if (!maxCleared)
                {
                    // Once HD frames are older than five seconds, the canvas is cleared a single
                    // time and substream drawing resumes.
                    Logger.LogDebug("MaxRaw: HD frames stale (>5s) — reverting to substream draw for " + (_mainObject ?? focusObject)?.ObjectName);
                    Clear();
                    maxCleared = true;
                }
            }

            if (layoutCalculator.Size.Width == 0 || layoutCalculator.Size.Height == 0)
                return;

            var renderingSource = sender;
            var zfactor = renderingSource.ZFactor;
            var zpoint = renderingSource.ZPoint;

            Mat? sourceFrame = null;
            Enums.FitType renderingSourceFitType = Enums.FitType.Fill;

            if (e != null)
            {
                sourceFrame = e.Frame;
                // The fit type comes from the event; with FillSpace it is then forced to Fill
                // unless it is NativeCenter.
                renderingSourceFitType = e.FitType;
                // always fill space. there are no bands
                if(FillSpace && renderingSourceFitType != Enums.FitType.NativeCenter)
                    renderingSourceFitType = Enums.FitType.Fill;
            }
            
            if (FocusObject != null)
            {
                if (FocusObject == renderingSource)
                {
                    var dr = new Rectangle(new Point(0, 0), layoutCalculator.Size);
                    if (sourceFrame == null)
                    {
                        DrawStatus(dr, renderingSource);
                    }
                    else
                    {
                        // FitRect places the frame inside the full canvas by fit type and zoom;
                        // isTagged is true only when that rectangle changed since the last big
                        // draw.
                        var drBig = Statics.FitRect(dr, sourceFrame.RealSize(), renderingSourceFitType, zfactor);
                        bool isTagged = _lastMainRectangle != drBig;
                        _lastMainRectangle = drBig;
                        FillFrame(sourceFrame, drBig, dr, isTagged, renderingSource, zfactor, zpoint);
                        //send a keyframe regardless of tagged or not
                        if(_needsKeyFrameMax){EmitKeyFrame = true; _needsKeyFrameMax = false; }
                    }
                }
            }
            else
            {

                foreach (LayoutRectangle lr in layoutCalculator.Rectangles)
                {
                    // Main and control tiles are skipped here; the main tile is drawn below from
                    // MainRectangle.
                    if (!lr.Main && !lr.IsControl)
                    {
                        var d = lr.LocateControl(renderingSource);
                        if (d != Rectangle.Empty)
                        {
                            if (lr.NeedsClearOnNextPaint)
                            {
                                ClearContainer(d);
                                lr.NeedsClearOnNextPaint = false;
                            }
                            if (sourceFrame == null)
                            {
                                DrawStatus(d, renderingSource);
                            }
                            else
                            {
                                var drSmall = Statics.FitRect(d, sourceFrame.RealSize(), renderingSourceFitType, zfactor);
                                FillFrame(sourceFrame, drSmall, d, lr.ModifiedSize(renderingSource, drSmall), renderingSource, zfactor, zpoint);
                            }
                        }
                    }
                }
                if (layoutCalculator.MainRectangle != null && renderingSource == MainObject)
                {
                    var d = layoutCalculator.MainRectangle.Locate(false);

                    if (layoutCalculator.MainRectangle.NeedsClearOnNextPaint)
                    {
                        ClearContainer(d);
                        layoutCalculator.MainRectangle.NeedsClearOnNextPaint = false;
                    }

                    if (sourceFrame == null)
                    {
                        DrawStatus(d, renderingSource);
                    }
                    else
                    {
                        // When a separate main frame is stored, it fills the main rectangle in
                        // place of this frame, which then only supplies the zoom point.
                        if (_lastMainFrame != null && GotMainFrame)
                        {
                            // _lastMainFrame is checked again under the lock because it can change
                            // between the unlocked check and entering the lock.
                            using (_lock.EnterScope())
                            {
                                if (_lastMainFrame != null)
                                {
                                    var lastMainFrameSize = _lastMainFrame.RealSize();
                                    var drBig = Statics.FitRect(d, lastMainFrameSize, renderingSourceFitType, zfactor);
                                    bool isTagged = _lastMainRectangle != drBig;
                                    _lastMainRectangle = drBig;
                                    Point zp = zpoint;
                                    // The zoom point is in this frame's pixels and is scaled to
                                    // the main frame: X 320 on a 640-wide frame becomes 960 on a
                                    // 1920-wide main frame.
                                    if (zfactor != 1)
                                    {
                                        int at = (int)(Convert.ToDouble(zpoint.X) * (Convert.ToDouble(lastMainFrameSize.Width) / sourceFrame.RealSize().Width));
                                        int bt = (int)(Convert.ToDouble(zpoint.Y) * (Convert.ToDouble(lastMainFrameSize.Height) / sourceFrame.RealSize().Height));
                                        zp = new Point(at, bt);
                                    }
                                    FillFrame(_lastMainFrame, drBig, d, isTagged, renderingSource, zfactor, zp);
                                }
                                return;
                            }
                        }
                        else
                        {
                            // Without a stored main frame, the incoming frame itself fills the
                            // main rectangle.
                            var drBig = Statics.FitRect(d, sourceFrame.RealSize(), renderingSourceFitType, zfactor);
                            bool isTagged = _lastMainRectangle != drBig;
                            _lastMainRectangle = drBig;
                            FillFrame(sourceFrame, drBig, d, isTagged, renderingSource, zfactor, zpoint);
                        }
                    }
                }

            }

        }
        /// <summary>
        /// Redraws every control from stored state: disconnected microphones through the audio
        /// handler, connected cameras from their last frame, and other disconnected controls as
        /// status tiles.
        /// </summary>
        protected override void RepaintTiles()
        {
            // Skip during time-machine compositing. NewFrameTimeMachineHandler owns the
            // canvas then, and cameras are disconnected mid-playback (GetLastFrame
            // returns null) -- repainting from here would clear tiles and fill the
            // canvas with "no video" bands over the rubber band.
            if (IsDisposed || _composite is null || Paused || _isShuttingDown || _isTimeMachine) return;

            var cams = DistinctControls;
            if (cams is null || cams.Count == 0)
                return;

            // guard against unavailable layout
            if (layoutCalculator.Size.Width == 0 || layoutCalculator.Size.Height == 0)
                return;

            // reusable native Mat — no NativeImage wrapper
            Mat? frame = null;
            // One Mat is allocated lazily, reused for every camera, and disposed in finally even
            // if the loop throws.
            try
            {
                foreach (IAgentControl cam in cams)
                {
                    if (cam == null)
                        continue;

                    try
                    {
                        // microphone path: raw audio stored in LastFrame
                        if (cam is Microphone mic)
                        {
                            // Connected microphones are skipped here; only disconnected ones are
                            // redrawn.
                            if (!mic.Connected)
                            {
                                AudioFramePostProcessHandler(mic, EventArgs.Empty);
                            }
                            continue;
                        }

                        // camera path
                        if (cam is Camera cameraInstance)
                        {
                            if (cameraInstance.Connected)
                            {
                                frame ??= new Mat();
                                // When no last frame is available, nothing is drawn for this
                                // camera, and it does not fall through to the status tile.
                                if (cameraInstance.GetLastFrame(frame, resizeMode: Enums.ResizeMode.Native))
                                {
                                    _repaintEventArgs.SetData(frame, cameraInstance.FitType);
                                    NewFramePostProcessHandler(cameraInstance, _repaintEventArgs);
                                }
                                continue;
                            }
                        }

                        // fallback: disconnected / unrecognized — report no-video tile
                        if (!cam.Connected)
                        {
                            // A disconnected camera also reaches this point; a null event makes
                            // the handler draw a status tile in place of a frame.
                            NewFramePostProcessHandler(cam, null);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged per control, so one failing tile does not stop the
                        // rest from repainting.
                        Logger.LogException(ex, (IAgentControl?)null, "RepaintTiles", false);
                    }
                }
            }
            finally
            {
                frame?.Dispose();
            }
        }

        /// <summary>
        /// Time machine compositing: draws playback frames while keeping the normal
        /// rubber band, grid/focus layout and tagging. Used only when _isTimeMachine is set.
        /// </summary>
        internal void NewFrameTimeMachineHandler(TimeMachineConfig tmc, NewFrameEventArgs e)
        {
            // Unlike the live handler, this ignores pause state and pending tile clears and never
            // draws a stored main frame; the control, zoom factor and zoom point come from the
            // playback config.
            var sourceFrame = e.Frame;
            if (_isDisposed || _composite is null)
                return;

            // guard against unavailable layout
            if (layoutCalculator.Size.Width == 0 || layoutCalculator.Size.Height == 0)
                return;

            var renderingSource = tmc.Io;
            var zfactor = tmc.ZFactor;
            var zpoint = tmc.ZPoint;
            // With FillSpace, every fit type except NativeCenter is drawn as Fill; otherwise the
            // event's fit type is used.
            var singleScaled = FillSpace && e.FitType != Enums.FitType.NativeCenter; // Force Fit for playback
            if (FocusObject != null)
            {
                if (FocusObject == renderingSource)
                {
                    var dr = new Rectangle(new Point(0, 0), layoutCalculator.Size);
                    if (sourceFrame == null)
                    {
                        DrawStatus(dr, renderingSource);
                    }
                    else
                    {
                        // rubber band: zoom/pan, e.FitType, tagging
                        var drBig = Statics.FitRect(dr, sourceFrame.RealSize(), singleScaled ? Enums.FitType.Fill : e.FitType, zfactor);
                        bool isTagged = _lastMainRectangle != drBig;
                        _lastMainRectangle = drBig;
                        FillFrame(sourceFrame, drBig, dr, isTagged, renderingSource, zfactor, zpoint);
                    }
                }
            }
            else
            {
                foreach (LayoutRectangle lr in layoutCalculator.Rectangles)
                {
                    // Tiles are matched against the playback config's control, so a playback frame
                    // lands wherever that control's live frame would.
                    if (!lr.Main && !lr.IsControl)
                    {
                        var d = lr.LocateControl(renderingSource);
                        if (d != Rectangle.Empty)
                        {
                            if (sourceFrame == null)
                            {
                                DrawStatus(d, renderingSource);
                            }
                            else
                            {
                                var drSmall = Statics.FitRect(d, sourceFrame.RealSize(), singleScaled ? Enums.FitType.Fill : e.FitType, zfactor);
                                FillFrame(sourceFrame, drSmall, d, lr.ModifiedSize(renderingSource, drSmall), renderingSource, zfactor, zpoint);
                            }
                        }
                    }
                }
                if (layoutCalculator.MainRectangle != null && renderingSource == MainObject)
                {
                    var d = layoutCalculator.MainRectangle.Locate(false);

                    if (sourceFrame == null)
                    {
                        DrawStatus(d, renderingSource);
                    }
                    else
                    {
                        var drBig = Statics.FitRect(d, sourceFrame.RealSize(), singleScaled ? Enums.FitType.Fill : e.FitType, zfactor);
                        bool isTagged = _lastMainRectangle != drBig;
                        _lastMainRectangle = drBig;
                        FillFrame(sourceFrame, drBig, d, isTagged, renderingSource, zfactor, zpoint);
                    }
                }
            }
        }
    }
}
