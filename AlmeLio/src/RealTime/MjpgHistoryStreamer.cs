/*
 * Streams recorded camera footage as an MJPEG multipart HTTP response, played back from a
 * requested start tick at real-time speed. Start fixes the playback origin, creates a
 * TimeMachineConfig and starts a 500 ms timer whose handler advances the playback clock and calls
 * ProcessNext with the new position. StreamNewFrame stores a clone of each incoming frame in
 * _lastFrame under _frameLock, and the write loop in Start reads it under the same lock. The loop
 * renders it into a pooled output Mat, encodes it to JPEG and writes one multipart part per
 * iteration. On exit, Start stops the timer, waits for any running tick, closes the config and
 * disposes the last frame, in that order.
 */
using AlmeLio.LocalServer;
using AlmeLio.Imaging;
using AlmeLio.YUVTools;
using AlmeLio.Enums;
using System.Drawing;
using AlmeLio.Utilities;
using Emgu.CV;
using Emgu.CV.Structure;
using SixLabors.Fonts;
using System.Text;
using AlmeLio.Objects;
using AlmeLio.Sources;

namespace AlmeLio.RealTime
{
    internal class MjpgHistoryStreamer : IRTCTimeMachine
    {
        /// <summary>
        /// Guards _lastFrame, which is shared by StreamNewFrame, the write loop and the final
        /// disposal in Start.
        /// </summary>
        private readonly Lock _frameLock = new();
        private DateTime _currentTime = DateTime.UtcNow;
        private Mat _lastFrame;
        /// <summary>
        /// _fromTime is the playback start and _fromTimeSetTime is the wall-clock UTC moment it was
        /// set; their offset makes playback advance at real speed.
        /// </summary>
        private DateTime _fromTime;
        private DateTime _fromTimeSetTime;
        private TimeMachineConfig _config;
        private System.Timers.Timer _tmrCheck;
        /// <summary>
        /// Set to 1 while a timer tick is running and 0 otherwise; it is only changed through
        /// Interlocked, and Start polls it at shutdown.
        /// </summary>
        private int _processingTick;
        /// <summary>
        /// Declared volatile so the timer thread sees the value that Start sets after its loop
        /// ends.
        /// </summary>
        private volatile bool _ended;

        /// <summary>
        /// Background colour in Bgr channel order, taken from the col argument in Start.
        /// </summary>
        public Bgr BackBrush { get; set; }
        public bool Paused { get; set; }

        public Size StreamSize
        {
            get;
            private set;
        } = Size.Empty;
        /// <summary>
        /// Start sets this to the requested start tick.
        /// </summary>
        public long CurrentTicks { get; set; }


        /// <summary>
        /// System.Timers.Timer can raise Elapsed on overlapping pool threads, so the Exchange makes
        /// a tick return at once while another is still awaiting ProcessNext. Exceptions are logged
        /// here because nothing awaits an async void handler.
        /// </summary>
        private async void _tmrCheck_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (_ended) return;

            if (Interlocked.Exchange(ref _processingTick, 1) == 1)
                return;
            try
            {
                // Checked again after taking the flag, because Start may set _ended between the
                // first check and the Exchange.
                if (_ended) return;

                // Example: if the start tick is 10:00:00 and 90 s of wall time have passed since
                // Start, the position becomes 10:01:30.
                _currentTime = _fromTime + (DateTime.UtcNow - _fromTimeSetTime);
                await _config.ProcessNext(_currentTime.Ticks);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            finally
            {
                // Cleared in finally, so a failing ProcessNext does not block later ticks or make
                // the shutdown wait run to its limit.
                Interlocked.Exchange(ref _processingTick, 0);
            }

        }

        /// <summary>
        /// ticks is a DateTime tick count. duration is in seconds of wall time, and 0 means no
        /// limit.
        /// </summary>
        public async Task Start(Camera cam, IHttpContext req, Size sz, FitType fitType, string col, long ticks, int duration = 0)
        {
            CurrentTicks = ticks;
            _fromTime = new DateTime(ticks);
            _fromTimeSetTime = DateTime.UtcNow;
            using var res = req.Response;
            res.ContentType = "multipart/x-mixed-replace; boundary=myboundary";
            res.AddHeader("Access-Control-Allow-Origin", "*");
            res.AddHeader("Pragma", "no-cache");
            res.AddHeader("Cache-Control", "no-cache, must-revalidate");
            res.AddHeader("Expires", "0");
            res.StatusCode = 200;

            AlmeLio.Imaging.Encoder encoder = null;
            try
            {
                encoder = EncoderPool.Pool.Get();
                int camw = sz.Width;
                int camh = sz.Height;
                // The local shadows the property; the colour is then rebuilt as Bgr by passing the
                // B, G and R channels explicitly.
                var BackBrush = Extensions.ToColor(col);
                this.BackBrush = new Bgr(BackBrush.B, BackBrush.G, BackBrush.R);
                StreamSize = sz;

                _config = new TimeMachineConfig { Io = cam, Owner = this };
                // The first position is processed before the timer exists, so playback begins
                // exactly at the requested tick.
                await _config.ProcessNext(_fromTime.Ticks);

                _tmrCheck = new System.Timers.Timer(500);
                _tmrCheck.Elapsed += _tmrCheck_Elapsed;
                _tmrCheck.Start();




                // The first part has no leading CRLF. After the first write it is replaced by a
                // form whose blank line ends the previous JPEG body.
                var boundary = "--myboundary\r\nContent-type: image/jpeg\r\nContent-length: {0}\r\n\r\n";
                // Use pooled Mat - must return in finally block
                Mat bmpFinal = null;
                try
                {
                    // Taken from the Mat pool and handed back in the inner finally, whatever way
                    // the loop exits.
                    bmpFinal = Processing.CreateMatFromMatPool(sz, this.BackBrush);

                    Bgr textColor;
                    // Picks light text on a dark background and dark text on a light one.
                    if (Extensions.IsDark(this.BackBrush))
                        textColor = new Bgr(220, 220, 220);
                    else
                        textColor = new Bgr(20, 20, 20);

                    encoder.Initialize(sz, Statics.Conf.JPEGQuality);

                    var token = req.RequestAborted;

                    while (!token.IsCancellationRequested)
                    {
                        DateTime startTime = DateTime.UtcNow; // timer for FPS
                        var rectf = new Rectangle(0, 0, camw, camh);

                        Mat frame;
                        using (_frameLock.EnterScope())
                        {
                            frame = _lastFrame;

                            // A "-" placeholder is drawn when no frame has arrived yet, the
                            // frame's native buffer is gone, or the config reports it has
                            // finished.
                            if (frame == null || frame.Ptr == IntPtr.Zero || _config.Finished)
                            {
                                YuvDrawing.DrawText(bmpFinal, ["-"], OverlayLocation.Middle, this.BackBrush, textColor);
                            }
                            else if (fitType == FitType.Zoom)
                            {
                                try
                                {
                                    // Zoom crops the largest source region that matches the
                                    // output's shape and scales it over the whole output, so no
                                    // background bars show.
                                    var rect5 = Statics.CalculateMaxInnerRectangle(frame.RealSize().Width, frame.RealSize().Height, rectf.Width, rectf.Height);

                                    if (!rect5.IsEmpty)
                                    {
                                        // Resize errors are swallowed, so the frame is still
                                        // encoded with whatever bmpFinal already held.
                                        YuvResizer.ResizeRegionInto(frame, rect5, bmpFinal, rectf);
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                            else
                            {
                                // Other fit types compute a target rectangle inside the output,
                                // and the background fills the rest.
                                var displayRect = Statics.FitRect(rectf, frame.RealSize(), fitType);
                                try
                                {
                                    YuvResizer.ResizeInto(frame, bmpFinal, displayRect, null, 100);
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }

                        // Runs after the lock is released; only this loop writes bmpFinal, so
                        // encoding needs no lock.
                        var encodedSpan = encoder.EncodeToSpan(bmpFinal);

                        var headerStr = string.Format(boundary, encodedSpan.Length);
                        var headerBytes = Encoding.ASCII.GetBytes(headerStr);
                        res.OutputStream.Write(headerBytes, 0, headerBytes.Length);
                        boundary = "\r\n\r\n--myboundary\r\nContent-type: image/jpeg\r\nContent-length: {0}\r\n\r\n";

                        res.OutputStream.Write(encodedSpan);

                        // The division is done on integers before widening. Example: MjpegFPS 15
                        // gives 1000 / 15 = 66 ms, and values outside 1–60 are clamped first.
                        double interval = 1000 / Math.Min(60, Math.Max(1, Statics.Conf.MjpegFPS));

                        var extra = (DateTime.UtcNow - startTime);

                        // The time already spent rendering and writing is subtracted, so a 40 ms
                        // iteration at a 66 ms interval waits 26 ms.
                        var delay = Convert.ToInt32(interval - extra.TotalMilliseconds);
                        if (delay > 0)
                            await Task.Delay(delay, token).ConfigureAwait(false);

                        if (duration > 0)
                        {
                            // Measured from _fromTimeSetTime, so duration 30 stops the stream
                            // about 30 s after Start began, however far playback has advanced.
                            extra = (DateTime.UtcNow - _fromTimeSetTime);
                            if (extra.TotalSeconds > duration)
                                break;
                        }
                    }
                }
                finally
                {
                    // Return pooled Mat
                    MatPool.Return(bmpFinal);
                }
            }
            catch (OperationCanceledException)
            {
                Logger.LogDebug("History MJPEG client disconnected");
            }
            catch (Exception ex)
            {
                if (Helper.IsClientDisconnect(ex))
                    Logger.LogDebug("History MJPEG client disconnected");
                else
                    Logger.LogException(ex);
            }
            finally
            {
                EncoderPool.Pool.Return(encoder);
            }

            // Set before the timer is torn down, so an Elapsed call already queued returns at
            // once.
            _ended = true;

            if (_tmrCheck != null)
            {
                _tmrCheck.Stop();
                _tmrCheck.Elapsed -= _tmrCheck_Elapsed;
                _tmrCheck.Dispose();
            }

            // Wait for any in-flight _tmrCheck_Elapsed to finish
            int waitMs = 0;
            // Bounded wait of up to 3000 ms in 10 ms steps for a tick that is still inside
            // ProcessNext.
            while (Interlocked.CompareExchange(ref _processingTick, 0, 0) == 1 && waitMs < 3000)
            {
                await Task.Delay(10).ConfigureAwait(false);
                waitMs += 10;
            }

            if (_config != null)
            {
                try
                {
                    // Closed only after the wait, so a tick still running ProcessNext normally
                    // does not overlap the close.
                    await _config.CloseAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }
            }

            // Taken under the lock to pair with the swap in StreamNewFrame.
            using (_frameLock.EnterScope())
            {
                _lastFrame?.Dispose();
                _lastFrame = null;
            }
        }

        /// <summary>
        /// Stores a deep clone, so the kept Mat is independent of e.Frame. The old frame is swapped
        /// out under the lock and disposed after the lock is released, which keeps the lock short.
        /// </summary>
        public void StreamNewFrame(TimeMachineConfig control, NewFrameEventArgs e)
        {
            if (e.Frame == null) return;

            var cloned = e.Frame.Clone();
            Mat old;
            using (_frameLock.EnterScope())
            {
                old = _lastFrame;
                _lastFrame = cloned;
            }
            old?.Dispose();
        }
    }
}
