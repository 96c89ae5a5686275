/*
 * Builds one composite video image from the cameras and microphones placed by a LayoutCalculator,
 * and drives the periodic encoding of that image. Drawing helpers such as FillFrame, DrawStatus,
 * FillAudio and ClearContainer paint into the shared _composite Mat and mark it dirty.
 * FrameEmitterWithPeriodicTimer wakes at twice the frame rate, applies pending clears and
 * repaints, and posts a keyframe flag into a one-slot channel; DedicatedEncoderLoop reads that
 * channel and hands the composite to the overridable OnNewFrame. When a focused camera has a raw
 * stream, SetMaxRawStream subscribes MaxFrameHandler so full-size frames cover the whole layout
 * instead of the tile grid. Tick, frame and audio handlers count themselves through HandlerScope,
 * and DisposeAsync waits for that count to reach zero before freeing native objects.
 */
using AlmeLio.Imaging;
using AlmeLio.Objects;
using AlmeLio.Server;
using AlmeLio.Server.WebRTC;
using AlmeLio.Sources;
using AlmeLio.Sources.Audio;
using AlmeLio.Sources.Combined;
using AlmeLio.Sources.Combined.FFAsync;
using AlmeLio.SQL;
using AlmeLio.Talk;
using AlmeLio.Utilities;
using AlmeLio.YUVTools;
using Emgu.CV;
using Emgu.CV.Structure;
using LibVLCSharp;
using NAudio.Wave;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Web;

namespace AlmeLio.Compositors
{
    public partial class CompositorBase : IAsyncDisposable
    {
        public bool FileMode = false;
        /// <summary>
        /// Owns the tile rectangles and the output size; Tick, SelectFirst, GetObjectRectangle and
        /// MaxFrameHandler all read from it.
        /// </summary>
        internal LayoutCalculator layoutCalculator;
        public JsonNode ViewConfiguration = null!;

        /// <summary>
        /// Closed and cleared during DisposeAsync.
        /// </summary>
        private WaveFormatConverter _converter;
        /// <summary>
        /// Reset when the audio mode is toggled and disposed first during DisposeAsync.
        /// </summary>
        internal AudioMixer Mixer;

        /// <summary>
        /// Set once by DisposeAsync and checked at the top of every handler and by the emitter
        /// loop.
        /// </summary>
        internal volatile bool _isDisposed;

        // ── Handler tracking ──
        // Frame and audio handlers count themselves in _activeHandlers while they run
        // and always decrement in a finally block, so dispose can wait for them to drain.
        internal long _activeHandlers;
        /// <summary>
        /// Set together with _isDisposed; handlers recheck it after entering a HandlerScope, so a
        /// handler that slipped past the first check still returns before touching the composite.
        /// </summary>
        internal volatile bool _isShuttingDown;

        /// <summary>
        /// Readonly-struct IDisposable for handler tracking. Increments the owner's
        /// <c>_activeHandlers</c> on construction and decrements it on dispose.
        /// </summary>
        internal readonly struct HandlerScope : IDisposable
        {
            private readonly CompositorBase _owner;

            public HandlerScope(CompositorBase owner)
            {
                _owner = owner;
                // Interlocked keeps the count exact when frame, audio and timer callbacks run on
                // different threads at once.
                Interlocked.Increment(ref owner._activeHandlers);
            }

            public void Dispose()
            {
                // Runs at the end of the using block, so an exception in the handler still lowers
                // the count and DisposeAsync cannot wait forever.
                Interlocked.Decrement(ref _owner._activeHandlers);
            }
        }

        public bool AllAudio
        {
            get => _allAudio;
        }

        /// <summary>
        /// Swapped with Interlocked.Exchange so only the first DisposeAsync call does the teardown.
        /// </summary>
        private int _disposeStarted; // 0 = not started, 1 = in progress or done

        /// <summary>
        /// Read once when the emitter starts and again on every timer tick, so a new positive value
        /// changes the pacing without a restart; zero or less stops the emitter before it begins.
        /// </summary>
        public int Framerate { set; get; }

        /// <summary>
        /// The shared drawing surface; every draw helper returns early while it is null, and
        /// DisposeAsync hands it back to MatPool.
        /// </summary>
        internal Mat _composite;


        internal Bgr _foreColor;
        /// <summary>
        /// _foreBrush and _foreColor are picked by SetBackColor to contrast with _backBrush.
        /// </summary>
        internal Bgr _foreBrush;
        /// <summary>
        /// Fill colour used to clear tiles, the whole composite and the letterbox area around
        /// max-res frames.
        /// </summary>
        internal Bgr _backBrush;
        internal IAgentControl _mainObject;
        internal IAgentControl focusObject;
        /// <summary>
        /// Latest copy of the main camera's raw frame, written by MainFrameHandler under _lock and
        /// reallocated only when the frame size changes.
        /// </summary>
        internal Mat _lastMainFrame;
        internal bool GotMainFrame;

        /// <summary>
        /// Request flag consumed by the emitter loop, which fills the whole composite with
        /// _backBrush and clears the status cache.
        /// </summary>
        private volatile bool _clear;

        public string Language;

        private RTCSession _session;

        internal AudioResampler Resampler;

        public string JsonConfig { set; get; }

        protected bool IsDisposed => _isDisposed;

        public Size Size { get; private set; }

        /// <summary>
        /// Gets the requested size for the manager, to compare to actual if required.
        /// </summary>
        public Size RequestedSize { get; private set; }

        /// <summary>
        /// Set when a camera gains focus; MaxFrameHandler turns it into one EmitKeyFrame after it
        /// draws the next max-res frame.
        /// </summary>
        internal bool _needsKeyFrameMax;
        /// <summary>
        /// Consumed and reset by the emitter on its next tick; any writer can set it to force the
        /// next encode to be a keyframe.
        /// </summary>
        public volatile bool EmitKeyFrame;

        /// <summary>
        /// Consumed by the emitter, which calls RepaintTiles once per set.
        /// </summary>
        internal volatile bool _repaintStatuses;
        // Set to true by any drawing operation; cleared by the emitter when it queues an encode.
        private volatile bool _compositeDirtyFlag;
        internal bool _compositeDirty
        {
            get => _compositeDirtyFlag;
            set
            {
                // The version is bumped before the flag is written, so a reader that sees the flag
                // also sees a newer version.
                if (value)
                    Interlocked.Increment(ref CompositeVersion);
                _compositeDirtyFlag = value;
            }
        }

        // Monotonic counter bumped each time the composite is marked dirty.
        internal long CompositeVersion;

        /// <summary>
        /// Stopwatch timestamp of the last trigger written to the encode channel, used to pace
        /// emits and to force an idle emit every half second.
        /// </summary>
        private long _lastEmitTicks;
        // When true, frames without new drawing are only emitted for keyframes,
        // during the start-up boost, or at least every half second.
        internal virtual bool SkipIdleFrames => false;

        internal bool _allAudio = false;

        /// <summary>
        /// Guards _lastMainFrame against being reallocated while it is being copied into.
        /// </summary>
        internal Lock _lock = new Lock();

        internal List<IAgentControl> DistinctControls;
        /// <summary>
        /// Last status drawn per tile rectangle; a tile is repainted only when its cached entry is
        /// missing or differs, and the cache is emptied on every full clear.
        /// </summary>
        private ConcurrentDictionary<Rectangle, StatusInfo> _previousStatuses = new ConcurrentDictionary<Rectangle, StatusInfo>();
        /// <summary>
        /// Holds at most one pending encode request carrying the keyframe flag; under DropWrite a
        /// request written while one is already waiting is discarded, so the encoder never falls
        /// behind by more than one frame.
        /// </summary>
        private readonly Channel<bool> _encodeTrigger = Channel.CreateBounded<bool>(new BoundedChannelOptions(1)
        {
            SingleReader = true,
            SingleWriter = true,
            FullMode = BoundedChannelFullMode.DropWrite
        });
        /// <summary>
        /// Started by the emitter and awaited by DisposeAsync after the channel is completed.
        /// </summary>
        private Task _encoderTask;

        internal Task Emitter;
        /// <summary>
        /// Cancelled and disposed by DisposeAsync before it awaits Emitter.
        /// </summary>
        internal CancellationTokenSource _frameEmitterTokenSource = null;

        public RTCSession Session
        {
            get
            {
                return _session;
            }
            set
            {
                _session = value;
            }
        }

        private struct StatusInfo
        {
            public string[] Status;
            public long Timestamp;
        }

        /// <summary>
        /// Fits the requested aspect ratio inside maxAllowedSize, first by width and then by
        /// height. Example: 1000x1000 into 1280x720 gives height 1280, which is too tall, so height
        /// becomes 720 and width 720. Both sides are then rounded down to even numbers.
        /// </summary>
        public static Size CalculateMaxSizeWithAspectRatio(Size requestedSize, Size maxAllowedSize)
        {
            // 320x240 is returned as it is, without fitting or rounding.
            if (requestedSize.Equals(new Size(320, 240))) return requestedSize;

            double aspectRatio = (double)requestedSize.Width / requestedSize.Height;

            int maxWidth = maxAllowedSize.Width;
            // Integer casts truncate, so the result can be one pixel smaller than the exact ratio
            // before the even rounding.
            int maxHeight = (int)(maxWidth / aspectRatio);

            if (maxHeight > maxAllowedSize.Height)
            {
                maxHeight = maxAllowedSize.Height;
                maxWidth = (int)(maxHeight * aspectRatio);
            }

            // Odd sides are rounded down, keeping the size usable with 4:2:0 YUV where chroma
            // planes are half size.
            if (maxWidth % 2 != 0)
            {
                maxWidth--;
            }
            if (maxHeight % 2 != 0)
            {
                maxHeight--;
            }

            return new Size(maxWidth, maxHeight);
        }

        // Maintains the aspect ratio and adjusts the resolution
        // only to match the supported macroblock constraints of the platform.
        public static Size CalculateMaxSizeWithAspectRatio(Size requestedSize, int maxMacroBlocks)
        {
            // 320x240 skips the macroblock check entirely.
            if (requestedSize.Equals(new Size(320, 240))) return requestedSize;

            // X/Y must be even to ensure 4:2:0 chroma subsampling alignment
            int width = requestedSize.Width & ~1;
            int height = requestedSize.Height & ~1;

            // Sizes that already fit are returned only rounded to even, never scaled up.
            if (IsResolutionSupported(width, height, maxMacroBlocks))
            {
                return new Size(width, height);
            }

            // Constant aspect ratio can be maintained to scale the resolution down.

            double maxTotalPixels = maxMacroBlocks * 256.0;
            // A macroblock covers 16x16 = 256 pixels, so maxTotalPixels is the largest area the
            // limit can hold.
            double currentTotalPixels = width * height;

            // Scaling both sides by the square root scales the area by the ratio. Example:
            // 1280x960 with a limit of 1200 blocks gives 307200 / 1228800 = 0.25, scale 0.5, and
            // 640x480, which needs 40 x 30 = 1200 blocks and fits.
            double scale = Math.Sqrt(maxTotalPixels / currentTotalPixels);

            int maxWidth = (int)Math.Floor(width * scale) & ~1;
            int maxHeight = (int)Math.Floor(height * scale) & ~1;

            // Height over width, used to recompute height whenever the loop narrows the width.
            double aspectRatio = (double)height / width;

            // Ensures the scaled resolution complies with macroblock constraints.
            while (maxWidth > 16 && !IsResolutionSupported(maxWidth, maxHeight, maxMacroBlocks))
            {
                // Partial macroblocks count as whole ones, so the area estimate can still
                // overshoot; narrowing by two pixels at a time keeps both sides even until the
                // size fits or the width reaches 16.
                maxWidth -= 2;
                maxHeight = (int)Math.Floor(maxWidth * aspectRatio) & ~1;
            }

            return new Size(maxWidth, maxHeight);
        }

        private static bool IsResolutionSupported(int width, int height, int maxMacroBlocks)
        {
            // Ceiling counts partial blocks; 1920x1080 needs 120 x 68 = 8160 macroblocks because
            // 1080 / 16 = 67.5.
            int mbCols = (int)Math.Ceiling(width / 16.0);
            int mbRows = (int)Math.Ceiling(height / 16.0);

            return (mbCols * mbRows) <= maxMacroBlocks;
        }


        public bool Paused { get; set; }

        public int LastPosition { get; set; }

        public bool FillSpace { get; set; }

        /// <summary>
        /// Forwards a layout position change to the peer as a JSON message on the serverdata data
        /// channel; ot and oid are -1 when the event carries no control.
        /// </summary>
        private void LayoutCalculator_ControlChanged(LayoutRectangle sender, CompositorEvents.ControlChangedEventArgs e)
        {
            if (sender != null)
            {
                if (_session != null)
                {
                    _session?.Connection?.DataChannelSendText("serverdata", "{\"handler\":\"positionupdate\",\"position\":" + e.Position + ",\"ot\":" + (e.Control?.ObjectTypeID ?? -1) + ",\"oid\":" + (e.Control?.ObjectID ?? -1) + "}");
                }
            }
        }


        /// <summary>
        /// Tells the peer that the grid changed; the message carries only the handler name.
        /// </summary>
        private void LayoutCalculator_GridChanged(LayoutRectangle sender, CompositorEvents.ControlChangedEventArgs e)
        {
            if (sender != null)
            {
                if (_session != null)
                {
                    _session.Connection.DataChannelSendText("serverdata", "{\"handler\":\"gridupdate\"}");
                }
            }
        }

        /// <summary>
        /// Prefers the layout's InitControl, otherwise the first control of the first rectangle,
        /// and does nothing when neither exists; position -1 is passed since no tile position is
        /// chosen.
        /// </summary>
        public void SelectFirst()
        {
            if (layoutCalculator.InitControl != null)
            {
                SetMainObject(layoutCalculator.InitControl, -1);
            }
            else
            {
                var fr = layoutCalculator.Rectangles.FirstOrDefault();
                if (fr != null)
                {
                    if (fr.Controls?.Count() > 0)
                    {
                        SetMainObject(fr.Controls.First(), -1);
                    }
                }
            }
        }

        /// <summary>
        /// Advances the layout and, when nothing is focused, blanks every rectangle that reports an
        /// area to clear.
        /// </summary>
        public virtual void Tick()
        {
            if (_isDisposed) return;
            // These get decremented, so they need to be tracked.
            using var _ = new HandlerScope(this);

            if (_isShuttingDown)
                return;

            // Runs inside the handler scope so DisposeAsync waits for a tick that is already under
            // way.
            layoutCalculator.Tick();
            if (focusObject == null)
            {
                foreach (var lr in layoutCalculator.Rectangles)
                {
                    var rect = lr.ClearRectangle();
                    // An empty rectangle means that tile has nothing to clear.
                    if (rect != Rectangle.Empty)
                    {
                        ClearContainer(rect);
                    }
                }
            }
        }

        protected virtual void RepaintTiles()
        {
        }

        /// <summary>
        /// Controls not in DistinctControls are ignored, so status changes elsewhere do not cause a
        /// repaint here; a null DistinctControls also leaves the flag unchanged.
        /// </summary>
        public void MarkStatusDirty(IAgentControl ctrl)
        {
            if (_isDisposed || ctrl == null) return;
            // Only repaint status bars for controls actually in this compositor
            if (DistinctControls?.Contains(ctrl) == true)
                _repaintStatuses = true;
        }


        public virtual IAgentControl FocusObject
        {
            get
            {
                return focusObject;
            }
            set
            {
                // Setting the same object again does nothing, so no clear or keyframe is forced.
                if (focusObject == value) return;
                focusObject = value;
                if (focusObject != null)
                {
                    if (focusObject is Camera exportCamera)
                    {
                        // Set for every focused camera; on the HD path no EmitKeyFrame is set
                        // here, and the keyframe comes once MaxFrameHandler draws the first
                        // max-res frame.
                        _needsKeyFrameMax = true;
                        // Focus-only upgrade: an HD camera shown on a raw monitor
                        // requests its max-res stream while it is focused; everywhere
                        // else this camera runs its normal sub-stream.
                        if (exportCamera.CameraObject.settings.usehdmode != 0 && exportCamera.UseRawMonitor)
                        {
                            // The early return below skips SetMaxRawStream(null), so the HD
                            // subscription stays in place.
                            if (exportCamera.Source is AsyncMediaSourceAdapter hdFocusSrc)
                            {
                                Logger.LogDebug($"Focus: HD max stream for {exportCamera.ObjectName}", null, "FocusObject");
                                // The HD stream is requested before subscribing so raw frames can
                                // arrive for MaxFrameHandler.
                                hdFocusSrc.EnsureHdStream();
                                SetMaxRawStream(exportCamera);
                                Clear();
                                _repaintStatuses = true;
                                return;
                            }
                        }
                        Logger.LogDebug($"Focus: substream for {exportCamera.ObjectName} (usehdmode={exportCamera.CameraObject.settings.usehdmode}, rawMonitor={exportCamera.UseRawMonitor}, srcAdapter={exportCamera.Source is AsyncMediaSourceAdapter})", null, "FocusObject");
                    }
                }

                // Otherwise switch back to normal grid/wall substreams.
                SetMaxRawStream(null);
                // Covers losing focus, focusing a non-camera and a camera without the HD setup;
                // any max-res subscription is dropped and the grid is redrawn from a cleared
                // composite.
                Clear();
                _repaintStatuses = true;
                EmitKeyFrame = true;
            }
        }

        public IAgentControl MainObject
        {
            get
            {
                return _mainObject;
            }
        }
        public void ToggleAudioMode(bool all)
        {

            _allAudio = all;
            Mixer?.Reset();
        }

        /// <summary>
        /// Swaps the main object: handlers are taken off the old one, audio is wired to the new
        /// one, the main rectangle is cleared, and for a camera with a raw stream and usehdmode 2
        /// MainFrameHandler is attached.
        /// </summary>
        public virtual void SetMainObject(IAgentControl ctrl, int position)
        {
            if (_isDisposed) return;
            if (_mainObject != null)
            {
                _mainObject.AudioAvailable -= SourceAudioAvailable;

                if (_mainObject is Camera c)
                {
                    // If the old main camera is also the max-res camera, MaxFrameHandler stays
                    // subscribed, because SetMaxRawStream owns that subscription.
                    c.NewRawFrame -= MainFrameHandler;
                    if (!ReferenceEquals(_maxRawCamera, c))
                        c.NewRawFrame -= MaxFrameHandler;
                }
            }
            _mainObject = ctrl;
            LastPosition = position;
            // MainFrameHandler sets this again when the new object delivers its first frame.
            GotMainFrame = false;
            _repaintStatuses = true;
            if (ctrl != null)
            {
                // Removing before adding keeps one subscription even if ctrl was already wired.
                ctrl.AudioAvailable -= SourceAudioAvailable;
                ctrl.AudioAvailable += SourceAudioAvailable;
            }
            if (layoutCalculator.MainRectangle != null){
                layoutCalculator.MainRectangle.SetMain(ctrl);
                // Clears the area of the main rectangle after it is switched to the new control.
                ClearContainer(layoutCalculator.MainRectangle.Locate());
            }
            
            if (ctrl is Camera cam)
            {
                if (cam.HasRawStream && cam.CameraObject.settings.usehdmode == 2)
                {
                    if (cam.Source is AsyncMediaSourceAdapter hdMainSource)
                    {
                        // Asks the adapter for its HD stream before subscribing to raw frames.
                        hdMainSource.EnsureHdStream();
                    }
                    cam.NewRawFrame += MainFrameHandler;
                }
            }
        }
        /// <summary>
        /// Copies the main camera's raw frame into _lastMainFrame; frames from other controls, and
        /// all frames while max-res frames are flowing, are ignored.
        /// </summary>
        private void MainFrameHandler(IAgentControl ctrl, NewFrameEventArgs e)
        {
            if (_isDisposed || _composite == null || Paused) return;
            using var _ = new HandlerScope(this);
            if (_isShuttingDown)
                return;
            // Events can still arrive from a camera that was just replaced, so the sender is
            // compared with the current main object.
            if (!ReferenceEquals(_mainObject, ctrl) || maxFrameProviderProvidingFrames == true) return;
            if (e.Frame != null)
            {
                GotMainFrame = true;
                using (_lock.EnterScope())
                {
                    // A new Mat is allocated only on the first frame or when the size changes;
                    // otherwise the buffer is reused and overwritten.
                    if (_lastMainFrame is null ||
                      _lastMainFrame.Size != e.Frame.Size)
                    {
                        _lastMainFrame?.Dispose();
                        _lastMainFrame = new Mat(e.Frame.Rows, e.Frame.Cols, e.Frame.Depth, e.Frame.NumberOfChannels);
                    }
                    // The frame is copied, not kept, because e.Frame belongs to the event's
                    // sender.
                    e.Frame.CopyTo(_lastMainFrame);
                }
            }
        }

        public virtual void Pause()
        {
            Paused = true;
        }
        public virtual void Play()
        {
            Paused = false;
        }

        /// <summary>
        /// Tears down in an order that keeps native buffers alive until nothing can still use them:
        /// flags first, then unsubscribing, stopping the layout timer, draining handlers, stopping
        /// the emitter and encoder, a second drain, and only then freeing the Mats, converter and
        /// resampler.
        /// </summary>
        public virtual async ValueTask DisposeAsync()
        {
            // Guard against double-dispose.
            if (Interlocked.Exchange(ref _disposeStarted, 1) != 0)
                return;

            // Both flags are raised before unsubscribing, so handlers already queued on other
            // threads return early.
            _isDisposed = true;
            _isShuttingDown = true;
            // Free the mixer's native resources.
            Mixer?.Dispose();

            if (_mainObject != null)
            {
                _mainObject.AudioAvailable -= SourceAudioAvailable;
            }
            if (_mainObject is Camera c)
            {
                c.NewRawFrame -= MainFrameHandler;
                // Removed from the main camera as well, in case it was the max-res camera.
                c.NewRawFrame -= MaxFrameHandler;
            }
            if (_maxRawCamera != null)
            {
                _maxRawCamera.NewRawFrame -= MaxFrameHandler;
                _maxRawCamera = null;
            }

            // Cleared so no later code reaches the old main object through this compositor.
            _mainObject = null;

            // 1. Stop the layout calculator timer first so Tick() cannot start new work
            layoutCalculator.Stop();

            // 2. Wait for any existing handlers to drain.
            while (Interlocked.Read(ref _activeHandlers) > 0)
                await Task.Delay(15);

            // 3. Cancel and await the emitter before disposing its resources.
            if (_frameEmitterTokenSource != null)
            {
                // Cancellation ends the timer wait inside the emitter loop, which then leaves
                // through its OperationCanceledException handler.
                _frameEmitterTokenSource.Cancel();
                _frameEmitterTokenSource.Dispose();
                _frameEmitterTokenSource = null;
            }
            // Completing the writer ends ReadAllAsync in DedicatedEncoderLoop even if its token
            // was not observed.
            _encodeTrigger.Writer.TryComplete();
            if (Emitter != null)
            {
                try
                {
                    // Exceptions from the emitter are swallowed so teardown always continues.
                    await Emitter.ConfigureAwait(false);
                }
                catch
                {
                }
            }
            if (_encoderTask != null)
            {
                try
                {
                    await _encoderTask.ConfigureAwait(false);
                }
                catch
                {
                }
            }

            // 4. Wait for any stragglers that entered the handler after cancellation
            // (safety net — the emitter is now stopped so no new entries are expected).
            while (Interlocked.Read(ref _activeHandlers) > 0)
                await Task.Delay(15).ConfigureAwait(false);


            // 5. Now it is safe to dispose native resources.
            if (_composite != null) { MatPool.Return(_composite); _composite = null; }
            // Freed only after both loops have stopped and the handler count is zero.
            _lastMainFrame?.Dispose();
            _lastMainFrame = null;
            _converter?.Close();
            _converter = null;
            _session = null;
            // Detaches the layout event handlers so they no longer reach this compositor.
            layoutCalculator.ControlChanged -= LayoutCalculator_ControlChanged;
            layoutCalculator.GridChanged -= LayoutCalculator_GridChanged;
            Resampler.Dispose();


            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Forwards audio from the main object only; when all-audio mode is on this path is
        /// skipped.
        /// </summary>
        internal void SourceAudioAvailable(object sender, DataAvailableEventArgs e)
        {
            if (_isDisposed || _isShuttingDown || _allAudio) return;
            using var _ = new HandlerScope(this);
            if (_isShuttingDown)
                return;
            // Only the first BytesRecorded bytes of RawData are valid, so the span is cut to that
            // length; no copy is made.
            var resampledData = new ReadOnlySpan<byte>(e.RawData, 0, e.BytesRecorded);
            OnAudioAvailable(resampledData, e.Format);
        }

        /// <summary>
        /// Entry point for the encode step, called by DedicatedEncoderLoop with the shared
        /// composite and the latched keyframe flag.
        /// </summary>
        internal void NewFrameHandler(Mat frame, bool keyFrame)
        {
            if (_isDisposed || _isShuttingDown) return;
            using var _ = new HandlerScope(this);
            if (_isShuttingDown)
                return;
            OnNewFrame(frame, keyFrame);
        }

        /// <summary>
        /// Override point for audio; the span is only valid during the call.
        /// </summary>
        internal virtual void OnAudioAvailable(ReadOnlySpan<byte> data, WaveFormat wf)
        {
        }

        /// <summary>
        /// Override point that receives the live composite, which drawing can still change, not a
        /// snapshot.
        /// </summary>
        internal virtual void OnNewFrame(Mat frame, bool keyFrame)
        {
        }

        /// <summary>
        /// Only raises a flag; the emitter thread does the fill on its next tick.
        /// </summary>
        public void Clear()
        {
            _clear = true;
        }

        /// <summary>
        /// Sets the foreground and background colors based on the background luminance.
        /// </summary>
        /// <param name="color">The background color to set.</param>
        public void SetBackColor(Bgr color)
        {
            // Light text and brush on a dark background, near-black on a light one.
            if (color.IsDark())
            {
                _foreBrush = new Bgr(255, 255, 255);
                _foreColor = new Bgr(220, 220, 220);
            }
            else
            {
                _foreBrush = new Bgr(0, 0, 0);
                _foreColor = new Bgr(20, 20, 20);
            }
            _backBrush = color;
        }



        /// <summary>
        /// While something is focused the whole layout area is returned; otherwise the rectangle
        /// whose layout index equals position, or Rectangle.Empty when none matches.
        /// </summary>
        public Rectangle GetObjectRectangle(int position)
        {
            if (FocusObject != null)
            {
                return new Rectangle(0, 0, layoutCalculator.Size.Width, layoutCalculator.Size.Height);
            }

            var r = layoutCalculator.Rectangles.FirstOrDefault(p => p.Layout.index == position);
            if (r != null)
            {
                return r.Locate();
            }
            return Rectangle.Empty;
        }

        public string JsonDescription => layoutCalculator.JsonDescription;

        /// <summary>
        /// Example: two controls with interval 0 give
        /// {"mode":"grid","objects":[{"ot":2,"oid":5,"position":1},{"ot":2,"oid":7,"position":1}]};
        /// a non-zero interval switches mode to interval and adds the interval field.
        /// </summary>
        public static string BuildJsonConfigForControlList(List<IAgentControl> ctrls, int interval = 0)
        {
            StringBuilder sb = new StringBuilder();
            if (interval == 0)
                sb.Append("{\"mode\":\"grid\",\"objects\":[");
            else
                sb.Append("{\"mode\":\"interval\",\"interval\":").Append(interval).Append(",\"objects\":[");
            foreach (var m in ctrls)
            {
                // Every object is given position 1.
                sb.Append("{\"ot\":").Append(m.ObjectTypeID).Append(",\"oid\":").Append(m.ObjectID).Append(",\"position\":1},");
            }
            // Drops the trailing comma after the last object; for an empty list the last character
            // is '[' and the result is an empty array.
            if (sb[^1] == ',') sb.Length--;
            sb.Append("]}");
            return sb.ToString();
        }

        public static string BuildJsonConfigForFileList(List<AgentFile> files)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"mode\":\"grid\",\"objects\":[");
            foreach (var m in files)
            {
                // The filename goes through JsonSerializer so quotes and backslashes in it are
                // escaped.
                sb.Append("{\"ot\":").Append(m.ObjectTypeId).Append(",\"oid\":").Append(m.ObjectId).Append(",\"filename\":").Append(JsonSerializer.Serialize(m.Filename)).Append(",\"position\":1},");
            }
            if (sb[^1] == ',') sb.Length--;
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// Paints a video frame into its tile, first clearing the whole container when the tile's
        /// cached name differs or the caller passes modified; zoomed cameras copy only the zoom
        /// region and record the geometry DigitalNavExact needs later.
        /// </summary>
        internal void FillFrame(Mat frame, Rectangle rectObj, Rectangle containerRect, bool modified, IAgentControl ctrl, double ZFactor, Point ZPoint)
        {
            if (_composite is null) return;
            var status = ctrl.ObjectName;
            if (!_previousStatuses.TryGetValue(containerRect, out var value))
            {
                modified = true;
            }
            else
            {
                // A cached entry from DrawStatus holds several lines, so its length check forces a
                // repaint when the tile switches back to video.
                if (value.Status.Length != 1 || value.Status[0] != status)
                    modified = true;
            }
            if (modified)
            {
                var newStatus = new StatusInfo { Status = [status], Timestamp = Stopwatch.GetTimestamp() };
                // Both the add and the update paths store the same newStatus.
                _previousStatuses.AddOrUpdate(containerRect, newStatus, (key, oldValue) => newStatus);
            }

            if (modified)
            {
                Processing.FillRectangle(_composite, containerRect, _backBrush);
                // A cleared container changes a large area, so a keyframe is requested along with
                // the dirty mark.
                EmitKeyFrame = true;
                _compositeDirty = true;
            }

            // Zero-sized targets or frames are skipped after the background fill, so the tile is
            // left blank.
            if (Helper.IsEmpty(rectObj.Size) || Helper.IsEmpty(frame.Size)) return;
            if (ctrl is Camera && ZFactor > 1)
            {
                // ProjectZoom picks the source region of the frame to show for the zoom factor and
                // point.
                var dx = Helper.ProjectZoom(rectObj, Processing.RealSize(frame), ZFactor, ZPoint);
                _zoomGeometry[ctrl] = new Helper.ZoomGeometry(
                    Processing.RealSize(_composite),
                    rectObj,
                    dx,
                    Processing.RealSize(frame));
                YuvResizer.ResizeRegionInto(frame, dx, _composite, rectObj);
            }
            else
            {
                // Unzoomed frames are scaled whole into rectObj.
                YuvResizer.ResizeInto(frame, _composite, rectObj, null, 100);
            }
            _compositeDirty = true;
        }

        /// <summary>
        /// Compares the control's status lines with the cached lines for this container and, when
        /// they differ, refills the container with the background and marks the composite dirty;
        /// identical status leaves the pixels untouched.
        /// </summary>
        internal void DrawStatus(Rectangle containerRect, IAgentControl ctrl)
        {
            if (_composite is null) return;
            var ss = Helper.GetStatus(ctrl, out bool _);
            bool modified = false;
            // SequenceEqual compares line by line, so a change in any line counts.
            if (!_previousStatuses.TryGetValue(containerRect, out var cachedStatus) || !cachedStatus.Status.AsSpan().SequenceEqual(ss))
                modified = true;

            if (modified)
            {
                // Store the new status with the current timestamp.
                var newStatus = new StatusInfo { Status = ss, Timestamp = Stopwatch.GetTimestamp() };
                _previousStatuses.AddOrUpdate(containerRect, newStatus, (key, oldValue) => newStatus);
            }

            if (modified)
            {
                Processing.FillRectangle(_composite, containerRect, _backBrush);
                _compositeDirty = true;
            }
        }

        /// <summary>
        /// Disabled or disconnected microphones fall back to DrawStatus; otherwise a live level
        /// view is drawn inside a two-pixel border.
        /// </summary>
        internal void FillAudio(Microphone m, Rectangle containerRect)
        {
            if (_composite is not null)
            {
                if (!m.IsSetEnabled || !m.Connected)
                {
                    DrawStatus(containerRect, m);
                    return;
                }
                Rectangle rect = containerRect;
                // Containers of 20 pixels or less on a side are left as they are.
                if (rect.Width > 20 && rect.Height > 20)
                {
                    // An active microphone uses its configured background colour, an idle one the
                    // compositor background.
                    Processing.FillRectangle(_composite, rect, m.Active ? Utilities.Drawing.GetBgr(m.MicrophoneObject.settings.audiobackcolor) : _backBrush);
                    rect.Inflate(-2, -2);
                    AudioRenderer.VisualizeLive(_composite, m, rect, -1);
                    _compositeDirty = true;
                }
      
            }
        }

        /// <summary>
        /// Returns an even-sized 4:3 box, landscape or portrait to match the container, centred in
        /// it. Example: 400x300 gives width max(min(100, 400), 200) = 200, height 150, placed at X
        /// + 100, Y + 75.
        /// </summary>
        public static Rectangle GetCenteredRectangle(Rectangle containerRect)
        {
            var half = containerRect.Width >> 1;
            // At least half the container width, and up to 100 pixels when the container is
            // narrower than 200.
            var tw = Math.Max(Math.Min(100, containerRect.Width), half);
            tw = Math.Min(tw, containerRect.Width);
            int th;
            if (containerRect.Width > containerRect.Height)
                th = (tw * 3) / 4;
            else
                th = (tw * 4) / 3;
            // Too-tall boxes are capped at the container height and the width is recomputed from
            // the 4:3 ratio.
            if (th > containerRect.Height)
            {
                th = containerRect.Height;
                if (containerRect.Width > containerRect.Height)
                    tw = (th * 4) / 3;
                else
                    tw = (th * 3) / 4;
            }
            // Rounded down to even sides to keep 4:2:0 chroma alignment.
            tw &= ~1;
            th &= ~1;
            var tx = containerRect.X + ((containerRect.Width - tw) >> 1);
            var ty = containerRect.Y + ((containerRect.Height - th) >> 1);
            var rextCenter = new Rectangle(tx, ty, tw, th);
            return rextCenter;
        }

        /// <summary>
        /// Runs on its own task so encoding never blocks the timer loop; each trigger passes the
        /// current composite and its keyframe flag to NewFrameHandler.
        /// </summary>
        private async Task DedicatedEncoderLoop(CancellationToken token)
        {
            try
            {
                await foreach (var isKeyFrame in _encodeTrigger.Reader.ReadAllAsync(token))
                {
                    // The field is read once so a null set during teardown is not dereferenced.
                    var buffer = _composite;
                    if (buffer != null)
                        NewFrameHandler(buffer, isKeyFrame);
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Paces emits: the timer fires at twice the frame rate, and each tick handles pending
        /// clears and repaints, then posts an encode when a keyframe is due or at least about one
        /// frame period has passed.
        /// </summary>
        internal async Task FrameEmitterWithPeriodicTimer(CancellationToken token)
        {
            int framerate = Framerate;
            if (framerate <= 0) return;
            // Example: 25 fps gives a 20 ms tick, half of the 40 ms frame period, so an emit is
            // never more than one tick late.
            var timer = new PeriodicTimer(PeriodForFps(framerate));
            try
            {
                long minEmitIntervalTicks = MinEmitIntervalForFps(framerate);  // slightly shorter than one frame period
                // Shares the emitter's token, so cancelling it stops both loops.
                _encoderTask = Task.Run(() => DedicatedEncoderLoop(token));

                // Prime one initial keyframe encode; for the first second after start
                // frames are emitted even when nothing new was drawn.
                long boostUntilTicks = Stopwatch.GetTimestamp() + Stopwatch.Frequency;
                 
                // The first trigger is always a keyframe.
                if (_encodeTrigger.Writer.TryWrite(true))
                    _lastEmitTicks = Stopwatch.GetTimestamp();

                // Loop continuously, awaiting the next event/timer signal
                try
                {
                    while (!_isDisposed && !token.IsCancellationRequested)
                    {
                        await timer.WaitForNextTickAsync(token).ConfigureAwait(false);

                        // Recompute the period whenever Framerate changes
                        var currentFps = Framerate;
                        // Zero or negative values are ignored and the old rate is kept.
                        if (currentFps != framerate && currentFps > 0)
                        {
                            framerate = currentFps;
                            timer.Period = PeriodForFps(framerate);
                            minEmitIntervalTicks = MinEmitIntervalForFps(framerate);
                        }

                        // The clear is done here on the emitter thread, between encodes, rather
                        // than in Clear itself.
                        if (_clear)
                        {
                            var composite = _composite;
                            if (composite is not null)
                                Processing.Fill(composite, _backBrush);
                            _clear = false;
                            // Emptying the cache makes FillFrame and DrawStatus repaint every tile
                            // after the full fill.
                            _previousStatuses.Clear();
                            _compositeDirty = true;
                        }

                        if (_repaintStatuses)
                        {
                            _repaintStatuses = false;
                            RepaintTiles();
                        }

                        // Latch EmitKeyFrame for this emit only.
                        bool isKeyFrame = EmitKeyFrame;
                        // Reset right after reading, so a keyframe request set during this tick is
                        // kept for the next one.
                        if (isKeyFrame) EmitKeyFrame = false;

                        // Example at 25 fps: the minimum interval is Frequency / 25.75 ticks,
                        // about 38.8 ms, a little under the 40 ms frame period, so timer jitter
                        // does not skip a frame.
                        if (isKeyFrame || Stopwatch.GetTimestamp() - _lastEmitTicks >= minEmitIntervalTicks)
                        {
                            // Keyframes always encode. Inter frames: emit while drawing (dirty),
                            // during the start-up boost, or at least every half second.
                            if (!SkipIdleFrames
                                || isKeyFrame
                                || _compositeDirty
                                || Stopwatch.GetTimestamp() <= boostUntilTicks
                                || Stopwatch.GetTimestamp() - _lastEmitTicks >= Stopwatch.Frequency / 2)
                            {
                                // Latch and reset the dirty flag once per emit.
                                bool wasDirty = _compositeDirty;
                                // Cleared before the write, so drawing that happens during the
                                // encode marks the composite dirty again.
                                if (wasDirty) _compositeDirty = false;

                                if (_encodeTrigger.Writer.TryWrite(isKeyFrame))
                                {
                                    // Only a successful write moves the pacing reference.
                                    _lastEmitTicks = Stopwatch.GetTimestamp();
                                }
                                else
                                {
                                    // Encoder was busy; re-arm flags so the
                                    // keyframe/dirty content still gets encoded.
                                    if (isKeyFrame) EmitKeyFrame = true;
                                    if (wasDirty) _compositeDirty = true;
                                }
                            }
                        }
                    }
                }
                // Handle graceful cancellation (session closed)
                catch (OperationCanceledException) { }
            }
            finally
            {
                // Dispose the timer when the loop stops
                timer?.Dispose();
            }
        }

        /// <summary>
        /// Fills one rectangle with the background colour; does nothing before the composite
        /// exists.
        /// </summary>
        internal void ClearContainer(Rectangle containerRect)
        {
            var composite = _composite;
            if (composite is null) return;
            Processing.FillRectangle(composite, containerRect, _backBrush);
            _compositeDirty = true;
        }


        /// <summary>
        /// Pans a zoomed camera using the geometry recorded when its zoomed frame was last drawn;
        /// returns false for virtual cameras, zoom 1 or less, or when no zoom has been drawn yet
        /// for the camera.
        /// </summary>
        public bool DigitalNavExact(Camera cam, double xoff, double yoff)
        {
            if (cam == null || cam.UsingVirtualCamera || cam.ZFactor <= 1)
                return false;

            if (!_zoomGeometry.TryGetValue(cam, out var geom))
                return false;

            // Converts the offsets into a pan delta in the camera's own coordinates through the
            // stored geometry.
            var delta = Helper.ZoomPanDelta(geom, xoff, yoff);
            cam.ApplyPanDelta(delta.X, delta.Y);
            return true;
        }

        // ── Max-raw stream subscription ──
        //
        // When a focused camera provides max-res frames, MaxFrameHandler
        // draws them across the whole composite.

        private Camera _maxRawCamera;      // Camera we're subscribed to (null = unsubscribed)
        /// <summary>
        /// Last drawn zoom factor; a change triggers a full background fill so old letterbox pixels
        /// do not remain.
        /// </summary>
        private double _lastZFactor;       // Track ZFactor changes for cleanup.

        /// <summary>
        /// True once max-res frames are arriving; while true, MainFrameHandler ignores sub-stream
        /// frames.
        /// </summary>
        internal bool maxFrameProviderProvidingFrames = false;
        /// <summary>
        /// Stopwatch timestamp of the last max-res frame that had pixels.
        /// </summary>
        internal long lastMaxFrame;
        /// <summary>
        /// Zoom mapping per control, written by FillFrame and MaxFrameHandler and read by
        /// DigitalNavExact from another thread.
        /// </summary>
        private readonly ConcurrentDictionary<IAgentControl, Helper.ZoomGeometry> _zoomGeometry = new();
        /// <summary>
        /// Armed by SetMaxRawStream and consumed by the first max-res frame that arrives.
        /// </summary>
        private bool _requestMaxFrames;

        /// <summary>
        /// Moves the max-res subscription to camera, or removes it when camera is null or has no
        /// raw stream; a subscribed camera also becomes the main object and its audio source.
        /// </summary>
        private void SetMaxRawStream(Camera camera)
        {
            // Unsubscribe from any previously subscribed camera.
            if (_maxRawCamera != null)
            {
                _maxRawCamera.NewRawFrame -= MaxFrameHandler;
                _maxRawCamera = null;
            }

            // Reset on every call so only a successful subscription arms the first-frame handling.
            _requestMaxFrames = false;
            if (camera != null)
            {
                if (camera.HasRawStream)
                {
                    _requestMaxFrames = true;

                    camera.NewRawFrame += MaxFrameHandler;
                    _maxRawCamera = camera;

                    // The main object must be the same camera whose NewRawFrame we subscribed to.
                    if (_mainObject != null && !ReferenceEquals(_mainObject, camera))
                    {
                        // The previous main object loses its audio and main-frame handlers, so
                        // only the focused camera feeds this compositor.
                        _mainObject.AudioAvailable -= SourceAudioAvailable;
                        if (_mainObject is Camera prevMain)
                            prevMain.NewRawFrame -= MainFrameHandler;
                    }
                    // Removing before adding keeps one audio subscription.
                    camera.AudioAvailable -= SourceAudioAvailable;
                    camera.AudioAvailable += SourceAudioAvailable;
                    _mainObject = camera;
                    // The composite is cleared so no grid tiles stay behind the full-size frames.
                    _clear = true;
                    Logger.LogDebug($"MaxRaw: subscribed to {camera.ObjectName} (HD frames requested)", null, "SetMaxRawStream");
                }
                else
                {
                    Logger.LogDebug($"MaxRaw: {camera.ObjectName} has no raw stream — staying on substream", null, "SetMaxRawStream");
                }
            }
            else
            {
                // Returning to the grid also clears the full-size image.
                _clear = true;
            }

            // Wait for the next HD frame before treating max frames as flowing.
            maxFrameProviderProvidingFrames = false;
        }


        /// <summary>
        /// Draws each max-res frame centred over the whole layout, applying the camera's digital
        /// zoom; the first frame after a subscription clears the composite and turns off main-frame
        /// copying.
        /// </summary>
        private void MaxFrameHandler(IAgentControl ctrl, NewFrameEventArgs e)
        {
            if (_isDisposed || Paused) return;
            using var _ = new HandlerScope(this);
            if (_isShuttingDown)
                return;
            var composite = _composite;
            if (composite == null) return;

            // First HD frame since the subscription: from now on MainFrameHandler ignores frames.
            if (!maxFrameProviderProvidingFrames && _requestMaxFrames)
            {
                maxFrameProviderProvidingFrames = true;
                // Drop sub-stream pixels so HD frames start on a clean composite.
                _requestMaxFrames = false;
                // The clear runs on the emitter's next tick.
                _clear = true;
                Logger.LogDebug($"MaxRaw: HD frames flowing from {ctrl?.ObjectName} ({(e.Frame == null ? (Size?)null : Processing.RealSize(e.Frame))})", null, "MaxFrameHandler");
            }

            try
            {
                var frame = e.Frame;
                if (frame == null) { return; }
                var rect = new Rectangle(new Point(0, 0), this.layoutCalculator.Size);
                // Stamped before the size check, so a frame for an empty layout still counts as
                // received.
                lastMaxFrame = Stopwatch.GetTimestamp();
                if (Helper.IsEmpty(rect.Size) || Helper.IsEmpty(frame.Size)) return;
                var cam = ctrl as Camera;
                var ZFactor = cam.ZFactor;
                var ZPoint = new Point(cam.ZPoint.X, cam.ZPoint.Y);
                // Centred fit of the frame inside the layout, taking the zoom factor into account.
                var dx = Statics.FitRect(rect, Processing.RealSize(frame), Enums.FitType.Center, ZFactor);
                if (_lastZFactor != ZFactor)
                {
                    Processing.Fill(composite, _backBrush);
                    _lastZFactor = ZFactor;
                }
                if (ZFactor > 1)
                {
                    var realsize = Processing.RealSize(frame);
                    // ZPoint is in camera coordinates; it is scaled to the frame's own size.
                    // Example: a camera 3840 wide with a 1920-wide frame halves ZPoint.X.
                    var px = Math.Floor(ZPoint.X * Convert.ToDouble(realsize.Width) / (double)cam.Width);
                    var py = Math.Floor(ZPoint.Y * Convert.ToDouble(realsize.Height) / (double)cam.Height);
                    var np = new Point(Convert.ToInt32(px), Convert.ToInt32(py));
                    var dx2 = Helper.ProjectZoom(dx, realsize, ZFactor, np);

                    // Maps the frame-space zoom region back to camera coordinates, so the stored
                    // geometry matches what DigitalNavExact and the camera use.
                    var hdScaleX = (double)cam.Width / realsize.Width;
                    var hdScaleY = (double)cam.Height / realsize.Height;

                    _zoomGeometry[ctrl] = new Helper.ZoomGeometry(
                        Processing.RealSize(composite),
                        dx,
                        new Rectangle((int)(dx2.X * hdScaleX), (int)(dx2.Y * hdScaleY),
                        (int)(dx2.Width * hdScaleX), (int)(dx2.Height * hdScaleY)),
                        new Size(cam.Width, cam.Height));

                    // Only the zoom region dx2 of the frame is scaled into the fitted rectangle
                    // dx.
                    YuvResizer.ResizeRegionInto(frame, dx2, composite, dx);
                }
                else
                {
                    YuvResizer.ResizeInto(frame, composite, dx, null, 100);
                }
                _compositeDirty = true;
                // The keyframe is delayed to the first drawn max-res frame, so the stream restarts
                // on HD content.
                if (_needsKeyFrameMax)
                {
                    EmitKeyFrame = true;
                    _needsKeyFrameMax = false;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged instead of thrown, so one bad frame does not break the frame
                // event.
                Logger.LogException(ex, null, "MaxFrameHandler", false);
            }
        }
        internal static TimeSpan PeriodForFps(int fps)
        {
            // Half of one frame period; example: 30 fps gives 10,000,000 / 60 = 166,666 ticks,
            // about 16.7 ms.
            return TimeSpan.FromTicks((long)(TimeSpan.TicksPerSecond / (fps * 2.0)));
        }
        internal static long MinEmitIntervalForFps(int fps)
        {
            // Integer Stopwatch ticks for 100/103 of one frame period; example: 30 fps gives
            // Frequency / 30.9, about 32.4 ms against a 33.3 ms period.
            return Stopwatch.Frequency * 100L / (fps * 103L);
        }
    }
}
