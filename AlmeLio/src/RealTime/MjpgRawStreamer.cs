/*
 * Streams a camera's live frames as an MJPEG multipart HTTP response. Each loop reads
 * cam.LastFrameVersion and sends a part only when the version has changed or half a second has
 * passed since the last send, which acts as a keep-alive. To send, it copies the latest frame into
 * a reused buffer, then either scales it into a pooled output Mat or draws the camera's status
 * text when the buffer is empty. It then encodes the output to JPEG and writes it. The pace
 * follows Statics.Conf.MjpegFPS, clamped to 1–60.
 */
using System.Net.Sockets;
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
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace AlmeLio.RealTime
{
    internal class MjpgRawStreamer
    {
        /// <summary>
        /// The first part carries no leading CRLF. Each later part starts with a blank line that
        /// ends the previous JPEG body.
        /// </summary>
        private const string BoundaryFirst = "--myboundary\r\nContent-type: image/jpeg\r\nContent-length: {0}\r\n\r\n";
        private const string BoundarySubsequent = "\r\n\r\n--myboundary\r\nContent-type: image/jpeg\r\nContent-length: {0}\r\n\r\n";

        public async Task Start(Camera cam, IHttpContext req, Size sz, FitType fitType, string col)
        {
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
                encoder.Initialize(sz, Statics.Conf.JPEGQuality);
                int camw = sz.Width;
                int camh = sz.Height;

                var BackBrush = Extensions.ToColor(col);
                var b = new Bgr(BackBrush.B, BackBrush.G, BackBrush.R);
                Bgr textColor;
                if (Extensions.IsDark(b))
                    textColor = new Bgr(220, 220, 220);
                else
                    textColor = new Bgr(20, 20, 20);

                Mat bmpFinal = null;
                // Reused for every send: GetLastFrame writes into it each time, and it is disposed
                // in the finally.
                Mat frameBuffer = new();
                try
                {
                    bmpFinal = Processing.CreateMatFromMatPool(sz, b);

                    string boundary = BoundaryFirst;
                    var token = req.RequestAborted;

                    long lastVersion = -1;
                    long lastSendTicks = 0;
                    // Half a second expressed in Stopwatch ticks.
                    long keepAliveTicks = Stopwatch.Frequency / 2;
                    // Frame interval in ms. Example: MjpegFPS 0 is clamped to 1 and gives 1000;
                    // 100 is clamped to 60 and gives 16.
                    int fr = (1000 / Math.Min(60, Math.Max(1, Statics.Conf.MjpegFPS)));

                    while (!token.IsCancellationRequested)
                    {
                        var now = Stopwatch.GetTimestamp();
                        var currentVersion = cam.LastFrameVersion;

                        // When nothing has changed and the keep-alive is not yet due, the loop
                        // waits one frame interval instead of re-encoding.
                        if (currentVersion == lastVersion && (now - lastSendTicks) <= keepAliveTicks)
                        {
                            await Task.Delay(fr, token).ConfigureAwait(false);
                            continue;
                        }

                        lastVersion = currentVersion;
                        lastSendTicks = now;

                        var rectf = new Rectangle(0, 0, camw, camh);

                        cam.GetLastFrame(frameBuffer, ResizeMode.Native);

                        // An empty buffer means no frame is available, so the status text from
                        // Helper.GetStatus is drawn instead.
                        if (frameBuffer.IsEmpty)
                        {
                            var text = Helper.GetStatus(cam, out var _);

                            YuvDrawing.DrawText(bmpFinal, text, OverlayLocation.Middle, b, textColor);
                        }
                        else
                        {
                            try
                            {
                                // Zoom crops the source to the output's shape and fills the whole
                                // output; other fit types place the frame inside a fitted
                                // rectangle.
                                if (fitType == FitType.Zoom)
                                {
                                    var rect5 = Statics.CalculateMaxInnerRectangle(frameBuffer.RealSize().Width, frameBuffer.RealSize().Height, rectf.Width, rectf.Height);
                                    if (!rect5.IsEmpty)
                                    {
                                        YuvResizer.ResizeRegionInto(frameBuffer, rect5, bmpFinal, rectf);
                                    }
                                }
                                else
                                {
                                    var rect4 = Statics.FitRect(rectf, frameBuffer.RealSize(), fitType);
                                    YuvResizer.ResizeInto(frameBuffer, bmpFinal, rect4, null);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Resize errors are logged, and the loop still encodes and sends
                                // bmpFinal as it stands.
                                Logger.LogException(ex);
                            }
                        }

                        var encodedSpan = encoder.EncodeToSpan(bmpFinal);

                        var headerStr = string.Format(boundary, encodedSpan.Length);
                        var headerBytes = Encoding.ASCII.GetBytes(headerStr);
                        res.OutputStream.Write(headerBytes, 0, headerBytes.Length);
                        boundary = BoundarySubsequent;

                        res.OutputStream.Write(encodedSpan);

                        // Elapsed time is converted from Stopwatch ticks to ms. Example: fr 33
                        // with 10 ms spent gives a 23 ms wait, and a negative result skips the
                        // wait.
                        int remainingDelay = fr - (int)((Stopwatch.GetTimestamp() - now) * 1000 / Stopwatch.Frequency);
                        if (remainingDelay > 0)
                            await Task.Delay(remainingDelay, token).ConfigureAwait(false);
                    }
                }
                finally
                {
                    MatPool.Return(bmpFinal);
                    frameBuffer.Dispose();
                }
            }
            catch (OperationCanceledException)
            {
                Logger.LogDebug("MJPEG raw client disconnected");
            }
            catch (Exception ex)
            {
                if (Helper.IsClientDisconnect(ex))
                    Logger.LogDebug("MJPEG raw client disconnected");
                else
                    Logger.LogException(ex);
            }
            finally
            {
                // The encoder goes back to the pool on every exit, including disconnects and
                // cancellation.
                EncoderPool.Pool.Return(encoder);
            }
        }
    }
}
