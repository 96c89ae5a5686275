using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using AlmeLio;
using AlmeLio.FFmpegHelpers;
using AlmeLio.Imaging;
using AlmeLio.RealTime;
using AlmeLio.Sources.Audio.streams;
using AlmeLio.SQL;
using AlmeLio.Talk;
using AlmeLio.Utilities;
using Emgu.CV;
using Emgu.CV.CvEnum;
using FFmpeg.AutoGen;
using NAudio.Codecs;
using NAudio.Wave;
using Xunit;

namespace Tests;

/// <summary>
/// Recordings, contact sheets, cuts, JPEG frames and talk packets, made by the program's own
/// writers, encoders and talk classes on the FFmpeg 7.1 libraries copied beside the tests.
/// </summary>
[Collection("Statics")]
public class MediaTests
{
    private const int Width = 320, Height = 240, Fps = 25;

    // A camera frame (YUV 4:2:0): grey with a bright square that moves right frame by frame.
    private static unsafe Mat Frame(int i)
    {
        var m = new Mat(Height * 3 / 2, Width, DepthType.Cv8U, 1);
        var p = (byte*)m.DataPointer;
        new Span<byte>(p, Width * Height).Fill(60);
        new Span<byte>(p + Width * Height, Width * Height / 2).Fill(128);
        int x0 = (i * 4) % (Width - 64);
        for (int y = 88; y < 152; y++)
            new Span<byte>(p + y * Width + x0, 64).Fill(220);
        return m;
    }

    // A recording of the moving square with a 440 Hz tone; the motion level peaks in the middle.
    private static MediaWriter Record(MediaWriter writer, string path, int frames)
    {
        writer.SourceFormat = new WaveFormat(8000, 16, 1);
        writer.Open(path, Width, Height, AVCodecID.AV_CODEC_ID_H264, Fps, AVCodecID.AV_CODEC_ID_AAC, 8);
        long t0 = Stopwatch.GetTimestamp();
        var pcm = new byte[8000 * 2 / Fps];
        for (int i = 0; i < frames; i++)
        {
            long ts = t0 + i * Stopwatch.Frequency / Fps;
            using (var f = Frame(i))
                Assert.True(writer.WriteFrame(f, Math.Abs(i - frames / 2) < 5 ? 80 : 0, ts));
            for (int s = 0; s < pcm.Length / 2; s++)
            {
                short v = (short)(Math.Sin((i * pcm.Length / 2 + s) * 2 * Math.PI * 440 / 8000) * 8000);
                pcm[s * 2] = (byte)v;
                pcm[s * 2 + 1] = (byte)(v >> 8);
            }
            Assert.True(writer.WriteAudio(pcm, pcm.Length, ts, 0));
        }
        writer.Close();
        return writer;
    }

    private static string TempFile(string ext) => Path.Combine(Path.GetTempPath(), "media-" + Guid.NewGuid().ToString("N") + ext);

    [Fact]
    public unsafe void RecordingReadsBackWithItsStreamsAndDuration()
    {
        string path = TempFile(".mp4");
        try
        {
            var writer = Record(new MediaWriter("Generic", "test"), path, 50);
            Assert.Equal("video,audio", writer.MediaContains);

            AVFormatContext* ctx = null;
            Assert.Equal(0, ffmpeg.avformat_open_input(&ctx, path, null, null));
            try
            {
                Assert.True(ffmpeg.avformat_find_stream_info(ctx, null) >= 0);
                var codecs = new List<AVCodecID>();
                for (int s = 0; s < ctx->nb_streams; s++)
                    codecs.Add(ctx->streams[s]->codecpar->codec_id);
                Assert.Equal(new[] { AVCodecID.AV_CODEC_ID_H264, AVCodecID.AV_CODEC_ID_AAC }, codecs);
                Assert.Equal(Width, ctx->streams[0]->codecpar->width);

                var pkt = ffmpeg.av_packet_alloc();
                int video = 0;
                while (ffmpeg.av_read_frame(ctx, pkt) >= 0)
                {
                    if (pkt->stream_index == 0) video++;
                    ffmpeg.av_packet_unref(pkt);
                }
                ffmpeg.av_packet_free(&pkt);
                Assert.Equal(50, video);
            }
            finally
            {
                ffmpeg.avformat_close_input(&ctx);
            }
            Assert.InRange(FFmpegFileAnalyzer.TryGetDuration(path).Seconds, 1.9, 2.2);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task ContactSheetOfARecording()
    {
        var (cam, af) = await RecordingOfACamera(75);

        var sample = await PreviewGenerator.SampleFrames(cam, af, 4, 160);
        Assert.Equal("motion", sample.Selection);
        Assert.Equal(4, sample.Frames.Count);

        var start = new DateTime(af.CreatedDateTicksUTC, DateTimeKind.Utc).ToLocalTime();
        byte[] sheet = ContactSheet.Compose(
            sample.Frames.Select(f => new ContactSheetTile(f.Jpeg, f.Seconds, start + TimeSpan.FromSeconds(f.Seconds))).ToList(),
            640, 80);
        using var decoded = Decoder.DecodeStatic(sheet);
        Assert.Equal(640, AlmeLio.YUVTools.Processing.RealSize(decoded).Width);
        File.Delete(cam.Folder + af.Filename);
    }

    [Fact]
    public async Task CutOfARecording()
    {
        string dir = Path.Combine(Path.GetTempPath(), "media-cut-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(dir);
        try
        {
            Record(new MediaWriter("Generic", "test"), dir + "clip.mp4", 100);
            string cut = await FFMPEGParser.CutVideo(dir, "clip.mp4", 1, 2);
            Assert.Equal("clip_cut.mp4", cut);
            Assert.InRange(FFmpegFileAnalyzer.TryGetDuration(dir + cut).Seconds, 1.8, 2.3);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    // The number of a played frame of Record's clip (below frame 64), read from where its square
    // stands on row 120.
    private static int FrameNumber(Mat frame)
    {
        var row = new byte[Width];
        System.Runtime.InteropServices.Marshal.Copy(frame.DataPointer + 120 * frame.Step, row, 0, row.Length);
        return (int)Math.Round(Array.FindIndex(row, y => y > 190) / 4.0);
    }

    // A new camera's recording of Record's clip, in the camera's folder, and its file entry.
    private static async Task<(AlmeLio.Objects.Camera, AgentFile)> RecordingOfACamera(int frames)
    {
        var cam = await JsonProcessorTests.AddCamera();
        Directory.CreateDirectory(cam.Folder);
        string name = "rec-" + Guid.NewGuid().ToString("N") + ".mp4";
        var writer = Record(new MediaWriter(cam, true), cam.Folder + name, frames);
        return (cam, new AgentFile
        {
            Filename = name,
            CreatedDateTicksUTC = writer.CreatedDate,
            DurationSeconds = writer.Duration,
            AlertData = writer.AlertData,
            ObjectId = cam.ObjectID,
            ObjectTypeId = 2
        });
    }

    // A player of a camera's new recording of 60 frames (2.4 s), and the recording's path.
    private static async Task<(AlmeLio.Sources.Combined.FFAsync.AsyncFileSourceAdapter, string)> PlayerOfARecording()
    {
        var (cam, af) = await RecordingOfACamera(60);
        return (new AlmeLio.Sources.Combined.FFAsync.AsyncFileSourceAdapter(cam, af, Size.Empty, new Emgu.CV.Structure.Bgr(0, 0, 0), 0), cam.Folder + af.Filename);
    }

    [Fact]
    public async Task SeekMadeWhileAnotherSeekRunsIsPlayed()
    {
        var (player, path) = await PlayerOfARecording();
        using var started = new ManualResetEventSlim();
        using var landed = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        using var next = new ManualResetEventSlim();
        int after = -1, phase = 0, streamFps = Statics.Conf.StreamFPS;
        // Every frame is passed on, so the first seek's frame is not held back by the rate limit.
        Statics.Conf.StreamFPS = 1000;
        player.NewFrame += (_, e) =>
        {
            int n = FrameNumber(e.Frame);
            started.Set();
            // The first seek's landing frame (1 s, frame 25) holds that seek until the second
            // seek has been asked for; then the frame shown next is noted.
            if (phase == 0 && n >= 20)
            {
                phase = 1;
                landed.Set();
                release.Wait(10000);
            }
            else if (phase == 1)
            {
                after = n;
                phase = 2;
                next.Set();
            }
        };
        try
        {
            // Paused first, so no frame played on its own reaches frame 20 before the seek's.
            player.Start();
            Assert.True(started.Wait(10000));
            player.Pause();
            Thread.Sleep(300);
            player.Seek(1);
            Assert.True(landed.Wait(10000));
            player.Seek(2);
            release.Set();
            Assert.True(next.Wait(10000));
            Assert.InRange(after, 48, 59);
        }
        finally
        {
            release.Set();
            Statics.Conf.StreamFPS = streamFps;
            await player.DisposeAsync();
            File.Delete(path);
        }
    }

    [Fact]
    public async Task SeekWhilePausedShowsItsFrameAtOnce()
    {
        var (player, path) = await PlayerOfARecording();
        using var started = new ManualResetEventSlim();
        using var moved = new ManualResetEventSlim();
        var sinceSeek = new Stopwatch();
        int pausedAt = -1, shown = -1, first = -1;
        player.NewFrame += (_, e) =>
        {
            int n = FrameNumber(e.Frame);
            shown = n;
            started.Set();
            // The paused frame is shown again and again until the seek's frame comes.
            if (Volatile.Read(ref pausedAt) >= 0 && n != pausedAt && first < 0)
            {
                first = n;
                sinceSeek.Stop();
                moved.Set();
            }
        };
        try
        {
            player.Start();
            Assert.True(started.Wait(10000));
            player.Pause();
            Thread.Sleep(500);
            Volatile.Write(ref pausedAt, shown);
            sinceSeek.Start();
            player.Seek(2);
            Assert.True(moved.Wait(10000));
            Assert.Equal(50, first);
            // Not held back by a packet read from the old position after the seek was asked for:
            // decoded and paced against the paused clock, it waits as far ahead as the reader had
            // read (the 30 queued video packets, 1.2 s) before the seek can start.
            Assert.InRange(sinceSeek.ElapsedMilliseconds, 0, 800);
        }
        finally
        {
            await player.DisposeAsync();
            File.Delete(path);
        }
    }

    [Fact]
    public async Task StepWhilePausedShowsTheNextFrameAndStaysPaused()
    {
        var (player, path) = await PlayerOfARecording();
        using var started = new ManualResetEventSlim();
        var shown = new System.Collections.Concurrent.ConcurrentQueue<int>();
        player.NewFrame += (_, e) =>
        {
            shown.Enqueue(FrameNumber(e.Frame));
            started.Set();
        };
        try
        {
            player.Start();
            Assert.True(started.Wait(10000));
            player.Pause();
            Thread.Sleep(500);
            int paused = shown.Last();
            shown.Clear();
            player.StepForward();
            Thread.Sleep(1000);
            // The next frame, shown again and again as the paused frame, and no frame after it.
            Assert.NotEmpty(shown);
            Assert.All(shown, n => Assert.Equal(paused + 1, n));
        }
        finally
        {
            await player.DisposeAsync();
            File.Delete(path);
        }
    }

    [Fact]
    public unsafe void JpegOfAFrameDecodesToTheFrame()
    {
        using var frame = Frame(0);
        byte[] jpeg = Encoder.EncodeStatic(frame, new Size(160, 120));
        Assert.Equal("image/jpeg", Decoder.GetBrowserMimeType(jpeg));

        var decoder = DecoderPool.Pool.Get();
        try
        {
            using var back = decoder.DecodeSingleImage(jpeg);
            Assert.Equal(new Size(160, 120), AlmeLio.YUVTools.Processing.RealSize(back));
            var p = (byte*)back.DataPointer;
            // The square (x 0..31, y 44..75 at half size) stays bright and the rest stays dark.
            Assert.InRange(p[60 * 160 + 16], 200, 240);
            Assert.InRange(p[20 * 160 + 120], 45, 75);
        }
        finally
        {
            DecoderPool.Pool.Return(decoder);
        }
    }

    // A camera whose speaker takes µ-law RTP, sent to the given local socket.
    internal static async Task<AlmeLio.Objects.Camera> RtpCamera(UdpClient listener)
    {
        var cam = await JsonProcessorTests.AddCamera();
        var settings = cam.CameraObject.settings;
        settings.audiomodel = "RTP";
        settings.rtpaddress = "127.0.0.1:" + ((IPEndPoint)listener.Client.LocalEndPoint!).Port;
        settings.rtpcodec = "pcmu";
        settings.talkgain = 10;
        return cam;
    }

    [Fact]
    public async Task TalkPacketIsSentToTheCameraAsMuLawRtp()
    {
        using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        listener.Client.ReceiveTimeout = 5000;
        var cam = await RtpCamera(listener);

        using var source = new AudioInStream { RecordingFormat = new WaveFormat(8000, 16, 1), PacketSize = 320 };
        using var target = TalkHelper.GetTalkTarget(cam, source);
        Assert.NotNull(target);
        target.Start();

        var samples = new short[160];
        var pcm = new byte[320];
        for (int s = 0; s < samples.Length; s++)
        {
            samples[s] = (short)(Math.Sin(s * 2 * Math.PI * 440 / 8000) * 12000);
            pcm[s * 2] = (byte)samples[s];
            pcm[s * 2 + 1] = (byte)(samples[s] >> 8);
        }
        source.AddSamples(pcm);

        var from = new IPEndPoint(IPAddress.Any, 0);
        byte[] packet = listener.Receive(ref from);
        Assert.Equal(12 + 160, packet.Length);
        Assert.Equal(2, packet[0] >> 6);
        Assert.Equal(0, packet[1] & 0x7F);
        for (int s = 0; s < samples.Length; s++)
            Assert.Equal(MuLawEncoder.LinearToMuLawSample(samples[s]), packet[12 + s]);
    }
}
