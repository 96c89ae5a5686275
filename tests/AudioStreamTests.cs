using System.Net;
using AlmeLio;
using AlmeLio.Enums;
using AlmeLio.FFmpegHelpers;
using AlmeLio.LocalServer;
using AlmeLio.Utilities;
using FFmpeg.AutoGen;
using NAudio.Utils;
using NAudio.Wave;
using Xunit;

namespace Tests;

/// <summary>
/// A microphone's live audio as the web server streams it: a microphone on a live WAV stream of a
/// tone, its audio read from the server's /audio route and decoded with FFmpeg.
/// </summary>
[Collection("Statics")]
public class AudioStreamTests
{
    // A WAV stream of a 440 Hz tone at 16 kHz, sent in real time (100 ms every 100 ms) until the
    // reader leaves.
    private static async Task ServeTone(HttpListener source)
    {
        var ctx = await source.GetContextAsync();
        var format = new WaveFormat(16000, 16, 1);
        ctx.Response.ContentType = "audio/wav";
        var header = new MemoryStream();
        using (new WaveFileWriter(new IgnoreDisposeStream(header), format)) { }
        var chunk = new byte[format.AverageBytesPerSecond / 10];
        try
        {
            await ctx.Response.OutputStream.WriteAsync(header.ToArray());
            for (int n = 0; n < 200; n++)
            {
                for (int i = 0; i < chunk.Length / 2; i++)
                {
                    short v = (short)(Math.Sin((n * chunk.Length / 2 + i) * 2 * Math.PI * 440 / 16000) * 16000);
                    chunk[i * 2] = (byte)v;
                    chunk[i * 2 + 1] = (byte)(v >> 8);
                }
                await ctx.Response.OutputStream.WriteAsync(chunk);
                await Task.Delay(100);
            }
        }
        catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException)
        {
        }
    }

    [Fact]
    public async Task MicrophoneAudioIsServedAsTheChosenFormat()
    {
        int sourcePort = HttpStandIn.FreePort(), port = HttpStandIn.FreePort();
        using var source = new HttpListener();
        source.Prefixes.Add($"http://127.0.0.1:{sourcePort}/");
        source.Start();
        _ = ServeTone(source);

        var mic = Statics.NewMicrophone(DeviceTypesAudio.WavStream);
        mic.MicrophoneObject.settings.sourcename = $"http://127.0.0.1:{sourcePort}/tone.wav";
        mic.MicrophoneObject.settings.samples = 16000;
        mic.MicrophoneObject.settings.channels = 1;
        var server = new AgentDVRServer();
        string aac = Path.Combine(Path.GetTempPath(), "mic-" + Guid.NewGuid().ToString("N") + ".aac");
        try
        {
            // The housekeeping tick starts a device that is set enabled, as in the program.
            mic.Enable();
            for (int i = 0; i < 100 && !mic.IsEnabled; i++)
            {
                await HousekeepingService.Instance.TickAllAsync(CancellationToken.None);
                await Task.Delay(100);
            }
            server.Start(port);

            using var http = new HttpClient();
            using var resp = await http.GetAsync($"http://127.0.0.1:{port}/audio.aac?oid={mic.ObjectID}", HttpCompletionOption.ResponseHeadersRead);
            Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
            Assert.Equal("audio/aac", resp.Content.Headers.ContentType?.MediaType);
            // About two seconds of the stream, then the client leaves.
            using (var body = await resp.Content.ReadAsStreamAsync())
            using (var file = File.Create(aac))
            {
                var buf = new byte[4096];
                var until = DateTime.UtcNow.AddSeconds(15);
                while (file.Length < 8000 && DateTime.UtcNow < until)
                {
                    int n = await body.ReadAsync(buf).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
                    if (n == 0)
                        break;
                    file.Write(buf, 0, n);
                }
            }

            var (format, codec, rate, samples) = Decode(aac);
            Assert.Equal("aac", format);
            Assert.Equal(AVCodecID.AV_CODEC_ID_AAC, codec);
            Assert.Equal(16000, rate);
            Assert.True(samples.Count > rate, "less than a second of audio: " + samples.Count);
            // The tone: 440 Hz by its zero crossings, past the encoder's start.
            var tone = samples.Skip(4096).ToList();
            int crossings = tone.Zip(tone.Skip(1)).Count(p => p.First < 0 != p.Second < 0);
            Assert.InRange(crossings * rate / 2.0 / tone.Count, 430, 450);
        }
        finally
        {
            server.Stop();
            mic.Disable();
            Statics.Controls.Remove(mic);
            mic.Dispose();
            File.Delete(aac);
        }
    }

    // The container and codec of a file, its sample rate and the decoded samples.
    private static unsafe (string, AVCodecID, int, List<float>) Decode(string path)
    {
        AVFormatContext* ctx = null;
        Assert.Equal(0, ffmpeg.avformat_open_input(&ctx, path, null, null));
        AVCodecContext* c = null;
        var pkt = ffmpeg.av_packet_alloc();
        var frame = ffmpeg.av_frame_alloc();
        try
        {
            Assert.True(ffmpeg.avformat_find_stream_info(ctx, null) >= 0);
            var par = ctx->streams[0]->codecpar;
            var decoder = ffmpeg.avcodec_find_decoder(par->codec_id);
            c = ffmpeg.avcodec_alloc_context3(decoder);
            ffmpeg.avcodec_parameters_to_context(c, par);
            Assert.Equal(0, ffmpeg.avcodec_open2(c, decoder, null));
            var samples = new List<float>();
            while (ffmpeg.av_read_frame(ctx, pkt) >= 0)
            {
                Assert.Equal(0, ffmpeg.avcodec_send_packet(c, pkt));
                ffmpeg.av_packet_unref(pkt);
                while (ffmpeg.avcodec_receive_frame(c, frame) == 0)
                {
                    // The AAC decoder gives planar floats.
                    var data = (float*)frame->data[0];
                    for (int i = 0; i < frame->nb_samples; i++)
                        samples.Add(data[i]);
                }
            }
            return (new string((sbyte*)ctx->iformat->name), par->codec_id, par->sample_rate, samples);
        }
        finally
        {
            ffmpeg.av_frame_free(&frame);
            ffmpeg.av_packet_free(&pkt);
            ffmpeg.avcodec_free_context(&c);
            ffmpeg.avformat_close_input(&ctx);
        }
    }
}
