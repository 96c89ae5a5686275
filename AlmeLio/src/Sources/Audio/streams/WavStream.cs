using AlmeLio.Utilities;
using NAudio.Wave;
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AlmeLio.Sources.Audio.streams
{
    /// <summary>
    /// Audio read over HTTP as a stream of PCM: a WAV stream (a RIFF header, whose format then
    /// replaces RecordingFormat, followed by the samples) or headerless samples in
    /// RecordingFormat. The samples are passed on in blocks of about 100 ms. The end of the
    /// stream finishes it with EndOfStreamReached, a failure with DeviceLost.
    /// </summary>
    public class WavStream : IAudioSource
    {
        private const int ConnectTimeoutMs = 10000;
        private readonly string _url;
        private readonly bool _validateCertificate;
        private CancellationTokenSource _cts;
        private Task _task;
        private volatile bool _running;
        private ReasonToFinishPlaying _stopReason = ReasonToFinishPlaying.StoppedByUser;

        public WavStream(string url, bool validateCertificate)
        {
            _url = url;
            _validateCertificate = validateCertificate;
        }

        public event DataAvailableEventHandler AudioAvailable;
        public event AudioFinishedEventHandler AudioFinished;
        public event Statics.ErrorHandler ErrorHandler;

        public string Source => _url;

        /// <summary>The format of the samples; a WAV header in the stream replaces it.</summary>
        public WaveFormat RecordingFormat { get; set; }

        public bool IsAudio => true;

        public bool IsRunning => _running;

        public void Start()
        {
            if (_running)
                return;
            _running = true;
            _stopReason = ReasonToFinishPlaying.StoppedByUser;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            _task = Task.Run(() => Run(token));
        }

        public void Stop(ReasonToFinishPlaying res = ReasonToFinishPlaying.StoppedByUser)
        {
            if (!_running)
                return;
            _stopReason = res;
            _cts?.Cancel();
        }

        public void Restart()
        {
            Stop(ReasonToFinishPlaying.Restart);
        }

        public void Tick()
        {
        }

        private async Task Run(CancellationToken token)
        {
            var reason = ReasonToFinishPlaying.EndOfStreamReached;
            try
            {
                using var client = new HttpClient(new HttpClientHandler
                {
                    ServerCertificateCustomValidationCallback = _validateCertificate ? null : HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
                }) { Timeout = Timeout.InfiniteTimeSpan };
                using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                connectCts.CancelAfter(ConnectTimeoutMs);
                using var response = await client.GetAsync(_url, HttpCompletionOption.ResponseHeadersRead, connectCts.Token).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
                await ReadSamples(stream, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                reason = _stopReason;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, null, nameof(WavStream));
                ErrorHandler?.Invoke(ex.Message);
                reason = ReasonToFinishPlaying.DeviceLost;
            }
            if (token.IsCancellationRequested)
                reason = _stopReason;
            _running = false;
            AudioFinished?.Invoke(this, new PlayingFinishedEventArgs(reason));
        }

        private async Task ReadSamples(Stream stream, CancellationToken token)
        {
            var buffer = new byte[64 * 1024];
            int filled = await Fill(stream, buffer, 0, 12, token).ConfigureAwait(false);
            if (filled == 12 && Encoding.ASCII.GetString(buffer, 0, 4) == "RIFF" && Encoding.ASCII.GetString(buffer, 8, 4) == "WAVE")
            {
                // Chunks up to "data": the "fmt " chunk gives the format.
                filled = 0;
                while (true)
                {
                    if (await Fill(stream, buffer, 0, 8, token).ConfigureAwait(false) < 8)
                        return;
                    string id = Encoding.ASCII.GetString(buffer, 0, 4);
                    int size = BitConverter.ToInt32(buffer, 4);
                    if (id == "data")
                        break;
                    int chunk = size + (size & 1);
                    if (chunk < 0 || chunk > buffer.Length || await Fill(stream, buffer, 0, chunk, token).ConfigureAwait(false) < chunk)
                        throw new InvalidDataException("bad WAV header");
                    if (id == "fmt " && size >= 16)
                    {
                        int rate = BitConverter.ToInt32(buffer, 4), channels = BitConverter.ToInt16(buffer, 2);
                        // Format 3 is IEEE float, anything else is taken as PCM.
                        RecordingFormat = BitConverter.ToInt16(buffer, 0) == 3
                            ? WaveFormat.CreateIeeeFloatWaveFormat(rate, channels)
                            : new WaveFormat(rate, BitConverter.ToInt16(buffer, 14), channels);
                    }
                }
            }
            if (RecordingFormat == null)
                throw new InvalidDataException("no audio format");

            // Blocks of about 100 ms, whole sample frames.
            int block = Math.Max(RecordingFormat.BlockAlign, RecordingFormat.AverageBytesPerSecond / 10 / RecordingFormat.BlockAlign * RecordingFormat.BlockAlign);
            if (block > buffer.Length)
                buffer = new byte[block];
            var args = new DataAvailableEventArgs();
            while (!token.IsCancellationRequested)
            {
                filled = await Fill(stream, buffer, filled, block - filled, token).ConfigureAwait(false) + filled;
                if (filled < block)
                {
                    // The rest before the end of the stream, in whole frames.
                    int rest = filled - filled % RecordingFormat.BlockAlign;
                    if (rest > 0)
                    {
                        args.SetData(buffer.AsSpan(0, rest), RecordingFormat);
                        AudioAvailable?.Invoke(this, args);
                    }
                    return;
                }
                args.SetData(buffer.AsSpan(0, block), RecordingFormat);
                AudioAvailable?.Invoke(this, args);
                filled = 0;
            }
        }

        // Reads until count bytes are in or the stream ends; returns how many came.
        private static async Task<int> Fill(Stream stream, byte[] buffer, int offset, int count, CancellationToken token)
        {
            int total = 0;
            while (total < count)
            {
                int n = await stream.ReadAsync(buffer.AsMemory(offset + total, count - total), token).ConfigureAwait(false);
                if (n == 0)
                    break;
                total += n;
            }
            return total;
        }

        public void Dispose()
        {
            Stop();
        }
    }

    /// <summary>
    /// The audio of a remote audio server: headerless PCM in RecordingFormat over HTTP.
    /// </summary>
    public class iSpyServerStream : WavStream
    {
        public iSpyServerStream(string url) : base(url, true)
        {
        }
    }
}
