using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using AlmeLio;
using AlmeLio.Enums;
using AlmeLio.Objects;
using AlmeLio.Server;
using AlmeLio.Sources;
using AlmeLio.Sources.Audio;
using AlmeLio.Sources.Audio.streams;
using AlmeLio.Utilities;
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
    internal static byte[] Wav(WaveFormat format, double seconds)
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
        using var server = new HttpStandIn();
        server.Files["/audio.wav"] = wav;

        using var stream = new WavStream(server.Url + "audio.wav", true) { RecordingFormat = new WaveFormat(8000, 16, 1) };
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

    private static void Remove(Microphone mic, string file)
    {
        mic.Disable();
        Statics.Controls.Remove(mic);
        mic.Dispose();
        File.Delete(file);
    }

    // A microphone on a WAV file plays it once at its own rate, in the program's audio format,
    // and stops at its end.
    [Fact]
    public async Task MicrophonePlaysAWavFile()
    {
        string file = Path.Combine(Path.GetTempPath(), "mic-" + Guid.NewGuid().ToString("N") + ".wav");
        File.WriteAllBytes(file, Wav(new WaveFormat(16000, 16, 1), 2));
        var mic = Statics.NewMicrophone(DeviceTypesAudio.File);
        mic.MicrophoneObject.settings.sourcename = file;
        int bytes = 0;
        long first = 0, last = 0;
        mic.NewFrameHandler += (_, e) =>
        {
            last = Stopwatch.GetTimestamp();
            if (bytes == 0)
                first = last;
            bytes += e.BytesRecorded;
        };
        try
        {
            mic.Enable();
            for (int i = 0; i < 100 && (bytes == 0 || mic.IsEnabled); i++)
            {
                await HousekeepingService.Instance.TickAllAsync(CancellationToken.None);
                await Task.Delay(100);
            }
            Assert.False(mic.IsEnabled);
            // Two seconds at 8 kHz, 16-bit mono, all but the resampler's few samples.
            Assert.InRange(bytes, 31000, 32000);
            Assert.InRange((last - first) / (double)Stopwatch.Frequency, 1.7, 3);
        }
        finally
        {
            Remove(mic, file);
        }
    }

    // A microphone added to record on sound, with an inactivity time of 3 s, keeps its recording
    // of a WAV file of a tone: the audio frames written are counted, and the new recorder's
    // maximum time lets it run until the file ends.
    [Fact]
    public async Task MicrophoneKeepsItsRecordingOfSound()
    {
        string file = Path.Combine(Path.GetTempPath(), "mic-" + Guid.NewGuid().ToString("N") + ".wav");
        File.WriteAllBytes(file, Wav(new WaveFormat(16000, 16, 1), 4));
        var added = JsonNode.Parse(await JsonProcessor.LoadJson(0, 0, "en", "adddevice", "adddevice&ot=1&sourceTypeID=2&record=1", ""))!;
        var mic = (Microphone)Statics.GetControl(1, (int)added["ID"]!);
        mic.MicrophoneObject.settings.sourcename = file;
        mic.MicrophoneObject.recorder.inactiverecord = 3;
        try
        {
            // It records while the file plays, and stops at the file's end.
            mic.Enable();
            bool recorded = false;
            for (int i = 0; i < 150 && (!recorded || mic.IsEnabled || mic.Recording); i++)
            {
                await HousekeepingService.Instance.TickAllAsync(CancellationToken.None);
                await Task.Delay(100);
                recorded |= mic.Recording;
            }
            await Task.Delay(1000);
            var window = JsonNode.Parse(await JsonProcessor.LoadJson(0, 0, "en", "files-window", "files-window", $"{{\"objects\":[{{\"oid\":{mic.ObjectID},\"ot\":1}}]}}"))!;
            var recording = Assert.Single(window["items"]!.AsArray())!;
            Assert.InRange((int)recording["d"]!, 2, 5);
            Assert.True(File.Exists(Path.Combine(mic.Folder, recording["fn"]!.ToString())));
        }
        finally
        {
            Remove(mic, file);
        }
    }

    [Fact]
    public async Task SoundFilePlaysThroughTheCamerasSpeaker()
    {
        using var speaker = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        speaker.Client.ReceiveTimeout = 1500;
        var cam = await MediaTests.RtpCamera(speaker);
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
