using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using AlmeLio;
using AlmeLio.Objects;
using AlmeLio.Server;
using AlmeLio.Sources;
using AlmeLio.Sources.Audio;
using AlmeLio.Sources.Audio.streams;
using NAudio.Utils;
using NAudio.Wave;
using Xunit;

namespace Tests;

/// <summary>
/// Sound in and out: a microphone's WAV stream read over HTTP, and a sound file played through a
/// camera's speaker.
/// </summary>
[Collection("Statics")]
public class SoundTests
{
    // A WAV file of a 440 Hz tone.
    private static byte[] Wav(WaveFormat format, double seconds)
    {
        var ms = new MemoryStream();
        using (var writer = new WaveFileWriter(new IgnoreDisposeStream(ms), format))
        {
            int frames = (int)(format.SampleRate * seconds);
            for (int i = 0; i < frames; i++)
            {
                float v = (float)(Math.Sin(i * 2 * Math.PI * 440 / format.SampleRate) * 0.4);
                for (int c = 0; c < format.Channels; c++)
                    writer.WriteSample(v);
            }
        }
        return ms.ToArray();
    }

    [Fact]
    public async Task WavStreamPassesOnTheSamplesInTheStreamsFormat()
    {
        var format = new WaveFormat(11025, 16, 1);
        byte[] wav = Wav(format, 0.5);
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        int p = ((IPEndPoint)port.LocalEndpoint).Port;
        port.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{p}/");
        server.Start();
        _ = Task.Run(async () =>
        {
            var ctx = await server.GetContextAsync();
            ctx.Response.ContentType = "audio/wav";
            await ctx.Response.OutputStream.WriteAsync(wav);
            ctx.Response.Close();
        });

        using var stream = new WavStream($"http://127.0.0.1:{p}/audio.wav", true) { RecordingFormat = new WaveFormat(8000, 16, 1) };
        int bytes = 0;
        WaveFormat? seen = null;
        var finished = new TaskCompletionSource<ReasonToFinishPlaying>();
        stream.AudioAvailable += (_, e) => { bytes += e.BytesRecorded; seen = e.Format; };
        stream.AudioFinished += (_, e) => finished.TrySetResult(e.ReasonToFinishPlaying);
        stream.Start();

        Assert.Equal(ReasonToFinishPlaying.EndOfStreamReached, await finished.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(11025, seen!.SampleRate);
        Assert.Equal((int)(11025 * 0.5) * 2, bytes);
        Assert.False(stream.IsRunning);
    }

    [Fact]
    public async Task SoundFilePlaysThroughTheCamerasSpeaker()
    {
        using var speaker = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        speaker.Client.ReceiveTimeout = 1500;
        string reply = await JsonProcessor.LoadJson(0, 0, "en", "adddevice", "adddevice&ot=2&sourceTypeID=2", "");
        var cam = (Camera)Statics.GetControl(2, (int)JsonNode.Parse(reply)!["ID"]!);
        var settings = cam.CameraObject.settings;
        settings.audiomodel = "RTP";
        settings.rtpaddress = "127.0.0.1:" + ((IPEndPoint)speaker.Client.LocalEndPoint!).Port;
        settings.rtpcodec = "pcmu";
        settings.talkgain = 10;
        string file = Path.Combine(Path.GetTempPath(), "chime-" + Guid.NewGuid().ToString("N") + ".wav");
        File.WriteAllBytes(file, Wav(new WaveFormat(16000, 16, 2), 0.4));
        try
        {
            AudioSynth.Play(file, cam);

            // 0.4 s at 8 kHz is 20 RTP packets of 20 ms (160 µ-law bytes).
            int packets = 0;
            var from = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                while (true)
                {
                    byte[] packet = speaker.Receive(ref from);
                    Assert.Equal(12 + 160, packet.Length);
                    Assert.Contains(packet.Skip(12), b => b != 0xFF);
                    packets++;
                }
            }
            catch (SocketException)
            {
            }
            Assert.InRange(packets, 18, 20);
        }
        finally
        {
            File.Delete(file);
        }
    }
}
