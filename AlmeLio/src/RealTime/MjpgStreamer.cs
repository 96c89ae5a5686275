/*
 * Serves a composited multi-view MJPEG stream over HTTP. Both public Start overloads reach
 * DoStart; the first builds the JSON layout from a control list and treats Fill or Zoom as fill.
 * DoStart sends the layout in a JSONConfig header and builds a GenericLiveStream that holds the
 * composite Mat and its CompositeVersion. It then loops, encoding and sending the composite when
 * the version changes or half a second has passed, pacing to fps and calling Tick about once per
 * second. Afterwards the stream is disposed, and any exception caught by the outer handler is
 * rethrown with its original stack.
 */
using AlmeLio.LocalServer;
using AlmeLio.Imaging;
using AlmeLio.YUVTools;
using AlmeLio.Enums;
using System.Drawing;
using AlmeLio.Utilities;
using Emgu.CV.Structure;
using AlmeLio.Objects;
using Emgu.CV;

namespace AlmeLio.RealTime
{
    internal class MjpgStreamer
    {
        public async Task Start(List<IAgentControl> ctrls, IHttpContext req, Size sz, FitType fitType, string col, int cycle, int fps, IAgentControl main)
        {
            // fill is true for FitType.Fill or FitType.Zoom and false for every other fit type.
            await DoStart(Compositors.CompositorBase.BuildJsonConfigForControlList(ctrls, cycle), req, sz, fitType == FitType.Fill || fitType == FitType.Zoom, col, fps, main).ConfigureAwait(false);
        }

        public async Task Start(string json, IHttpContext req, Size sz, bool fill, string col, int fps, IAgentControl main)
        {
            await DoStart(json, req, sz, fill, col, fps, main).ConfigureAwait(false);
        }

        private async Task DoStart(string json, IHttpContext req, Size sz, bool fill, string col, int fps, IAgentControl main)
        {
            using var res = req.Response;
            res.ContentType = "multipart/x-mixed-replace; boundary=myboundary";
            res.AddHeader("Access-Control-Allow-Origin", "*");
            res.AddHeader("Pragma", "no-cache");
            res.AddHeader("Cache-Control", "no-cache, must-revalidate");
            res.AddHeader("Expires", "0");
            res.StatusCode = 200;
            // Line breaks are stripped because an HTTP header value must stay on one line.
            res.AddHeader("JSONConfig", json.Replace("\r\n", "").Replace("\n", ""));

            var BackBrush = Extensions.ToColor(col);
            var backColor = new Bgr(BackBrush.B, BackBrush.G, BackBrush.R);
            var boundary = "--myboundary\r\nContent-type: image/jpeg\r\nContent-length: {0}\r\n\r\n";

            // Frame interval in ms, with fps clamped to 1–60. Example: fps 25 gives 40.
            var fr = (1000 / Math.Min(60, Math.Max(1, fps)));

            var cs = new GenericLiveStream(sz, json, backColor, fill, main, false);
            object exObj = null;

            try
            {
                Imaging.Encoder enc = null;
                var token = req.RequestAborted;
                try
                {
                    try
                    {
                        enc = EncoderPool.Pool.Get();
                        // The encoder is sized from the composite Mat itself rather than from sz.
                        enc.Initialize(Processing.RealSize(cs._composite), Statics.Conf.JPEGQuality);

                        long lastCompositeVersion = -1;
                        long lastCompositeSendTicks = 0;
                        long lastTickTicks = System.Diagnostics.Stopwatch.GetTimestamp();
                        long keepAliveTicks = System.Diagnostics.Stopwatch.Frequency / 2;

                        while (!token.IsCancellationRequested)
                        {
                            var now = System.Diagnostics.Stopwatch.GetTimestamp();

                            // Read with Volatile.Read so each iteration fetches the current value
                            // instead of a cached one.
                            var currentVersion = Volatile.Read(ref cs.CompositeVersion);
                            // A part is sent when the composite changed, or as a keep-alive after
                            // half a second without a send.
                            if (currentVersion != lastCompositeVersion || (now - lastCompositeSendTicks) > keepAliveTicks)
                            {
                                var encodedFrame = enc.EncodeToSpan(cs._composite);

                                var headerStr = string.Format(boundary, encodedFrame.Length);
                                var headerBytes = System.Text.Encoding.ASCII.GetBytes(headerStr);
                                res.OutputStream.Write(headerBytes, 0, headerBytes.Length);
                                boundary = "\r\n\r\n--myboundary\r\nContent-type: image/jpeg\r\nContent-length: {0}\r\n\r\n";

                                res.OutputStream.Write(encodedFrame);

                                lastCompositeVersion = currentVersion;
                                lastCompositeSendTicks = now;
                            }

                            // Subtracts the time spent encoding and writing from the interval.
                            // Example: 40 ms interval with 15 ms spent waits 25 ms.
                            int remainingDelay = fr - (int)((System.Diagnostics.Stopwatch.GetTimestamp() - now) * 1000 / System.Diagnostics.Stopwatch.Frequency);
                            if (remainingDelay > 0)
                                await Task.Delay(remainingDelay, token).ConfigureAwait(false);

                            // Call Tick() less frequently - config doesn't change often
                            if ((System.Diagnostics.Stopwatch.GetTimestamp() - lastTickTicks) > System.Diagnostics.Stopwatch.Frequency)
                            {
                                lastTickTicks = System.Diagnostics.Stopwatch.GetTimestamp();
                                cs.Tick();
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation and client disconnects are handled here, so they never
                        // reach the outer catch or get rethrown.
                        Logger.LogDebug("MJPEG client disconnected");
                    }
                    catch (Exception ex)
                    {
                        if (Helper.IsClientDisconnect(ex))
                            Logger.LogDebug("MJPEG client disconnected");
                        else
                            Logger.LogException(ex);
                    }
                }
                finally
                {
                    EncoderPool.Pool.Return(enc);
                }
            }
            catch (Exception ex)
            {
                // Holds anything that escapes the inner handlers, including from returning the
                // encoder, so that cs is disposed before the exception propagates.
                exObj = ex;
            }

            if (cs != null)
                await cs.DisposeAsync();

            if (exObj != null)
            {
                var ex = exObj as Exception;

                if (ex != null)
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex).Throw();
                else
                    throw (Exception)exObj;
            }
        }
    }
}
