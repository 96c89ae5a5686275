/*
 * Streams talk audio to a remote server as one long chunked HTTP POST. OnStart creates a pipe and
 * a cancellation source and launches the upload in the background, using the pipe's reader as the
 * request body. Each audio block is resampled and written to the pipe. OnStop completes the writer
 * and cancels, and however the upload ends, it disposes the talker.
 */
using AlmeLio.Objects;
using AlmeLio.Sources.Audio;
using AlmeLio.Utilities;
using System;
using System.Buffers;
using System.IO.Pipelines;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace AlmeLio.Talk
{
    internal class TalkAgentDVR : TalkBase
    {
        /// <summary>
        /// Shared by all instances; the infinite timeout stops HttpClient's default timeout from
        /// cutting off an upload that lasts the whole session.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        private readonly int _port;
        private readonly string _server;
        private Pipe _audioPipe;
        private CancellationTokenSource _cancellationTokenSource;

        public TalkAgentDVR(string server, int port, ITalkSource audioSource, Camera cam) : base(audioSource, cam)
        {
            _server = server;
            _port = port;
        }

        protected override void OnStart()
        {
            _audioPipe = new Pipe();
            _cancellationTokenSource = new CancellationTokenSource();
            _ = StreamAudioAsync(); // fire-and-forget
        }

        private async Task StreamAudioAsync()
        {
            try
            {
                // SendAsync keeps sending this body until OnStop completes the pipe writer and the
                // stream ends, or the token is cancelled.
                using var streamContent = new StreamContent(_audioPipe.Reader.AsStream());
                streamContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");

                var httpRequest = new HttpRequestMessage(HttpMethod.Post, $"http://{_server}:{_port}/talk.cgi")
                {
                    Content = streamContent
                };
                httpRequest.Headers.TransferEncodingChunked = true;

                (await _httpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, _cancellationTokenSource.Token).ConfigureAwait(false)).EnsureSuccessStatusCode();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, null, nameof(StreamAudioAsync));
            }
            finally
            {
                // Dispose returns at once if already disposed; otherwise it unsubscribes and calls
                // OnStop.
                Dispose();
            }
        }

        /// <summary>
        /// Errors are caught here because, in an async void method, anything thrown after the first
        /// await never reaches the base handler's catch.
        /// </summary>
        protected override async void OnAudioAvailable(DataAvailableEventArgs e)
        {
            try
            {
                // The fields are null after OnStop, so this drops blocks that arrive once the
                // session has ended.
                if (!Connected || _audioPipe == null || _cancellationTokenSource == null || _cancellationTokenSource.IsCancellationRequested)
                    return;

                var buffer = ResampleAudio(e);
                if (buffer.IsEmpty) return;

                _audioPipe.Writer.Write(buffer);
                await _audioPipe.Writer.FlushAsync(_cancellationTokenSource.Token);

            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, null, nameof(OnAudioAvailable));
                Dispose();
            }
        }

        protected override void OnStop()
        {
            // Completing the writer ends the request body; nulling the fields afterwards makes
            // later blocks return early.
            _audioPipe?.Writer.Complete();
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            _audioPipe = null;
            _cancellationTokenSource = null;
        }
    }
}
