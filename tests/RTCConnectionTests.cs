using System.Drawing;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using RTC;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using Xunit;

namespace Tests;

/// <summary>
/// The connection of one viewer (RTC.RTCConnection): what it agrees in the answer and how it
/// encodes the pictures and sound it is given. The viewer is a peer connection of the SIPSorcery
/// stand-in in this process.
/// </summary>
public class RTCConnectionTests
{
    static RTCConnectionTests()
    {
        // the FFmpeg 7.1 libraries the build copies beside the tests
        ffmpeg.RootPath = Path.Combine(AppContext.BaseDirectory, "ffmpeg-v7", "workspace", "lib");
    }

    private sealed class Viewer
    {
        public readonly RTCPeerConnection Pc = new RTCPeerConnection();
        public readonly List<byte[]> Pictures = new List<byte[]>();
        public readonly List<(byte[] payload, AudioFormat format)> Sound = new List<(byte[], AudioFormat)>();

        public Viewer(VideoCodecsEnum video = VideoCodecsEnum.H264, SDPWellKnownMediaFormatsEnum audio = SDPWellKnownMediaFormatsEnum.PCMA)
        {
            Pc.addTrack(new MediaStreamTrack(new VideoFormat(video, 96, 90000, "packetization-mode=1;profile-level-id=42e01f"), MediaStreamStatusEnum.RecvOnly));
            Pc.addTrack(new MediaStreamTrack(new AudioFormat(audio), MediaStreamStatusEnum.RecvOnly));
            Pc.OnVideoFrameReceived += (ep, ts, frame, format) => { lock (Pictures) Pictures.Add(frame); };
            Pc.OnAudioFrameReceived += (ep, ts, payload, format) => { lock (Sound) Sound.Add((payload, format)); };
        }

        public async Task<RTCConnection> Connect(int audioRate = 16000)
        {
            var connection = new RTCConnection(new List<RTCIceServer>(), "", 15, "42e01f", audioRate, 1);
            var offer = Pc.createOffer();
            await Pc.setLocalDescription(offer);
            string answer = await connection.ProcessOffer(offer.sdp);
            Pc.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = answer });
            return connection;
        }

        public int IdrPictures()
        {
            lock (Pictures)
                return Pictures.Count(HasIdr);
        }
    }

    // an H.264 Annex B picture holding an IDR slice (NAL type 5)
    internal static bool HasIdr(byte[] frame)
    {
        for (int i = 0; i + 3 < frame.Length; i++)
            if (frame[i] == 0 && frame[i + 1] == 0 && frame[i + 2] == 1 && (frame[i + 3] & 0x1F) == 5)
                return true;
        return false;
    }

    // A YUV420P picture as the live view hands it over: the three planes in one buffer.
    private static void Push(RTCConnection c, int width, int height, byte shade, bool keyFrame = false)
    {
        int size = width * height * 3 / 2;
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            var bytes = new byte[size];
            Array.Fill(bytes, shade, 0, width * height);
            Array.Fill(bytes, (byte)128, width * height, size - width * height);
            Marshal.Copy(bytes, 0, buffer, size);
            c.PushFrame(buffer, new Size(width, height), width, false, AVPixelFormat.AV_PIX_FMT_YUV420P, keyFrame);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    [Fact]
    public async Task PicturesReachTheViewerAsH264WithAnIdrWhereAsked()
    {
        var viewer = new Viewer();
        var c = await viewer.Connect();
        for (int i = 0; i < 10; i++)
            Push(c, 320, 240, (byte)(40 + i * 10), keyFrame: i == 6);

        Assert.True(c.IsNegotiatedH264);
        Assert.Equal(10, viewer.Pictures.Count);
        // the first picture and the one asked for
        Assert.Equal(2, viewer.IdrPictures());
        c.Close();
    }

    [Fact]
    public async Task PictureOfANewSizeRestartsTheEncoderAtThatSize()
    {
        var viewer = new Viewer();
        var c = await viewer.Connect();
        Push(c, 320, 240, 60);
        Push(c, 320, 240, 70);
        var until = DateTime.UtcNow.AddSeconds(1.5);
        while (DateTime.UtcNow < until)
        {
            Push(c, 640, 360, 80);
            await Task.Delay(50);
        }

        Assert.Equal(2, viewer.IdrPictures());
        Assert.Equal(640, c.EncoderStatistics.Width);
        Assert.Equal(360, c.EncoderStatistics.Height);
        c.Close();
    }

    [Fact]
    public async Task OfferWithoutH264GetsNoPictures()
    {
        var viewer = new Viewer(video: VideoCodecsEnum.VP8);
        var c = await viewer.Connect();
        Push(c, 320, 240, 90);

        Assert.False(c.IsNegotiatedH264);
        Assert.Empty(viewer.Pictures);
        c.Close();
    }

    [Theory]
    [InlineData(SDPWellKnownMediaFormatsEnum.PCMA, 0xD5)]
    [InlineData(SDPWellKnownMediaFormatsEnum.PCMU, 0xFF)]
    public async Task SoundGoesOutIn20msG711PacketsOfTheAgreedLaw(SDPWellKnownMediaFormatsEnum law, int silence)
    {
        var viewer = new Viewer(audio: law);
        var c = await viewer.Connect(audioRate: 16000);
        // one second of silence at 16 kHz
        c.AddAudioSamples(new byte[32000]);

        Assert.Equal(50, viewer.Sound.Count);
        Assert.All(viewer.Sound, s => Assert.Equal((int)law, s.format.FormatID));
        Assert.All(viewer.Sound, s => Assert.Equal(160, s.payload.Length));
        Assert.All(viewer.Sound, s => Assert.All(s.payload, b => Assert.Equal(silence, b)));
        c.Close();
    }

    [Fact]
    public async Task DuckedSoundIsQuieter()
    {
        var viewer = new Viewer();
        var c = await viewer.Connect(audioRate: 8000);
        var tone = new byte[320];
        for (int i = 0; i < 160; i++)
            BitConverter.TryWriteBytes(tone.AsSpan(2 * i), (short)(16000 * Math.Sin(2 * Math.PI * 500 * i / 8000.0)));

        c.AddAudioSamples(tone);
        c.DuckAudioDownlink(5000);
        c.AddAudioSamples(tone);

        Assert.Equal(2, viewer.Sound.Count);
        Assert.True(Peak(viewer.Sound[1].payload) < Peak(viewer.Sound[0].payload) / 2);
        c.Close();
    }

    // largest magnitude of G.711 A-law samples (ITU-T G.711 decoding)
    private static int Peak(byte[] alaw) => alaw.Max(a =>
    {
        int v = a ^ 0x55;
        int segment = (v & 0x70) >> 4;
        int t = (v & 0x0F) << 4;
        t = segment == 0 ? t + 8 : segment == 1 ? t + 0x108 : (t + 0x108) << (segment - 1);
        return t;
    });
}
