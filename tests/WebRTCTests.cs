using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using AlmeLio;
using AlmeLio.Objects;
using AlmeLio.Server.WebRTC;
using AlmeLio.Utilities;
using FFmpeg.AutoGen;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using Xunit;

namespace Tests;

/// <summary>
/// Viewers as the program serves them over WebRTC: a viewer (a peer connection of the SIPSorcery
/// stand-in in this process, in a browser's place) sends its offer to RTCServer and gets what the
/// server sends it over the connection.
/// </summary>
[Collection("Statics")]
public class WebRTCTests
{
    private sealed class Viewer
    {
        public readonly RTCPeerConnection Pc = new RTCPeerConnection();
        public readonly Guid Id = Guid.NewGuid();
        public readonly ConcurrentQueue<JsonNode> Events = new ConcurrentQueue<JsonNode>();
        public int VideoFrames, KeyFrames;
        public readonly List<byte[]> Pictures = new List<byte[]>();
        public RTCSession Session => RTCServer.Sessions.FirstOrDefault(s => s.SessionID == Id);

        /// <summary>Offers H.264 video, G.711 sound and the event channel, as a browser does, and takes the answer.</summary>
        public static async Task<Viewer> Connect(string accessMask = null, string ip = "127.0.0.1", string maxH264Profile = "")
        {
            var v = new Viewer();
            v.Pc.addTrack(new MediaStreamTrack(new VideoFormat(VideoCodecsEnum.H264, 96, 90000, "packetization-mode=1;profile-level-id=42e01f"), MediaStreamStatusEnum.RecvOnly));
            v.Pc.addTrack(new MediaStreamTrack(new AudioFormat(SDPWellKnownMediaFormatsEnum.PCMA), MediaStreamStatusEnum.RecvOnly));
            var events = await v.Pc.createDataChannel("serverdata");
            events.onmessage += (dc, protocol, data) => v.Events.Enqueue(JsonNode.Parse(Encoding.UTF8.GetString(data)));
            v.Pc.OnVideoFrameReceived += (ep, ts, frame, format) =>
            {
                Interlocked.Increment(ref v.VideoFrames);
                lock (v.Pictures)
                    v.Pictures.Add(frame);
                if (RTCConnectionTests.HasIdr(frame))
                    Interlocked.Increment(ref v.KeyFrames);
            };
            var offer = v.Pc.createOffer();
            await v.Pc.setLocalDescription(offer);
            string answer = await RTCServer.ProcessOffer(v.Id, "", null, offer.sdp, "tester", ip, accessMask, maxH264Profile);
            Assert.NotNull(answer);
            Assert.Equal(SetDescriptionResultEnum.OK, v.Pc.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = answer }));
            return v;
        }

        public bool Got(string handler, string msg = null) =>
            Events.Any(e => e["handler"]?.ToString() == handler && (msg == null || e["msg"]?.ToString() == msg));
    }

    // With housekeeping, the devices' housekeeping ticks meanwhile, as the program's
    // housekeeping service does (it starts the cameras that are set enabled).
    private static async Task WaitUntil(Func<bool> condition, int ms = 10000, bool housekeeping = false)
    {
        for (int waited = 0; !condition() && waited < ms; waited += 100)
        {
            if (housekeeping)
                await HousekeepingService.Instance.TickAllAsync(CancellationToken.None);
            await Task.Delay(100);
        }
        Assert.True(condition());
    }

    private static async Task<Camera> AddCamera()
    {
        var cam = await JsonProcessorTests.AddCamera();
        cam.CameraObject.settings.substream = "/tmp/none.mp4";
        return cam;
    }

    [Fact]
    public async Task OfferOpensASessionUntilTheViewerLeaves()
    {
        var v = await Viewer.Connect(ip: "192.168.1.20");
        var session = v.Session;
        Assert.NotNull(session);
        Assert.Equal("tester", session.Username);
        Assert.True(session.isLocal);
        Assert.Null(session.AccessMask);
        Assert.True(session.Connection.IsNegotiatedH264);
        Assert.Equal(RTCPeerConnectionState.connected, v.Pc.connectionState);

        v.Pc.close();
        await WaitUntil(() => v.Session == null);
    }

    [Fact]
    public async Task UnusableOfferOpensNoSession()
    {
        var id = Guid.NewGuid();
        Assert.Null(await RTCServer.ProcessOffer(id, "", null, "not a session description", "tester", "8.8.4.4", null, ""));
        Assert.DoesNotContain(RTCServer.Sessions, s => s.SessionID == id);
    }

    [Fact]
    public async Task EventReachesTheSessionsDataChannel()
    {
        var v = await Viewer.Connect();
        RTCServer.SendToAll("broadcast", "Disk Error - Check disk space", null);
        await WaitUntil(() => v.Got("broadcast", "Disk Error - Check disk space"));
        v.Pc.close();
    }

    [Fact]
    public async Task DeviceEventReachesOnlySessionsAllowedToSeeTheDevice()
    {
        var cam = await AddCamera();
        cam.CameraObject.settings.accessgroups = "Porch";
        var admin = await Viewer.Connect();
        var porch = await Viewer.Connect(accessMask: "porch,yard");
        var garage = await Viewer.Connect(accessMask: "garage");

        RTCServer.SendToAll("recording", "", cam);
        RTCServer.SendToAll("broadcast", "after");
        await WaitUntil(() => admin.Got("broadcast", "after") && porch.Got("broadcast", "after") && garage.Got("broadcast", "after"));
        Assert.Contains(admin.Events, e => e["handler"]?.ToString() == "recording" && (int)e["oid"]! == cam.ObjectID);
        Assert.True(porch.Got("recording"));
        Assert.False(garage.Got("recording"));

        foreach (var v in new[] { admin, porch, garage })
            v.Pc.close();
    }

    // Mean brightness (luma) of the last picture the viewer decodes from the H.264 it got.
    private static unsafe double MeanLuma(List<byte[]> pictures)
    {
        var codec = ffmpeg.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_H264);
        var ctx = ffmpeg.avcodec_alloc_context3(codec);
        ffmpeg.avcodec_open2(ctx, codec, null);
        var packet = ffmpeg.av_packet_alloc();
        var frame = ffmpeg.av_frame_alloc();
        double mean = -1;
        lock (pictures)
        {
            foreach (var p in pictures)
            {
                fixed (byte* data = p)
                {
                    packet->data = data;
                    packet->size = p.Length;
                    ffmpeg.avcodec_send_packet(ctx, packet);
                }
                while (ffmpeg.avcodec_receive_frame(ctx, frame) == 0)
                {
                    long sum = 0;
                    for (int y = 0; y < frame->height; y++)
                        for (int x = 0; x < frame->width; x++)
                            sum += frame->data[0][y * frame->linesize[0] + x];
                    mean = sum / (double)(frame->width * frame->height);
                }
            }
        }
        ffmpeg.av_frame_free(&frame);
        packet->data = null;
        ffmpeg.av_packet_free(&packet);
        ffmpeg.avcodec_free_context(&ctx);
        return mean;
    }

    [Fact]
    public async Task LiveViewOfACameraSendsItsPictureAsH264()
    {
        var cam = CameraTests.StartCamera(true);
        try
        {
            var v = await Viewer.Connect();
            string layout = "{\"mode\":\"grid\",\"objects\":[{\"ot\":2,\"oid\":" + cam.ObjectID + ",\"position\":1}]}";

            var player = await RTCServer.AddStream(v.Session, layout, 320, 240, null, false, false);

            Assert.NotNull(player);
            await WaitUntil(() => v.KeyFrames >= 1 && v.VideoFrames >= 5);
            // the camera's grey picture fills the view, not the dark background of the session
            await WaitUntil(() => MeanLuma(v.Pictures) > 100, 20000, housekeeping: true);
            await WaitUntil(() => v.Session.Connection.EncoderStatistics.Width == 320);
            v.Pc.close();
        }
        finally
        {
            CameraTests.Stop(cam);
        }
    }

    [Fact]
    public async Task ViewersH264LevelCapsTheStreamSize()
    {
        var cam = await AddCamera();
        // level 3.0 decodes frames of up to 1620 macroblocks (720x576)
        var v = await Viewer.Connect(maxH264Profile: "42e01e");
        string layout = "{\"objects\":[{\"ot\":2,\"oid\":" + cam.ObjectID + "}]}";

        await RTCServer.AddStream(v.Session, layout, 1280, 720, null, false, false);

        await WaitUntil(() => v.Session.Connection.EncoderStatistics.Width > 0);
        var stats = v.Session.Connection.EncoderStatistics;
        Assert.True((stats.Width + 15) / 16 * ((stats.Height + 15) / 16) <= 1620);
        Assert.InRange(stats.Width / (double)stats.Height, 1.7, 1.85);
        v.Pc.close();
    }

    [Fact]
    public async Task TalkPassesTheViewersAudioToTheCamerasTalkTarget()
    {
        using var rtp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        int port = ((IPEndPoint)rtp.Client.LocalEndPoint!).Port;
        var cam = await AddCamera();
        cam.CameraObject.settings.audiomodel = "RTP";
        cam.CameraObject.settings.rtpaddress = "rtp://127.0.0.1:" + port;
        var v = await Viewer.Connect();
        var talk = await v.Pc.createDataChannel("talk");

        v.Session.StartTalk("talk", cam.ObjectID, 16000);
        var receive = rtp.ReceiveAsync();
        // half a second of a 440 Hz tone, 16-bit mono at 16 kHz, in 20 ms messages
        for (int m = 0; m < 25 && !receive.IsCompleted; m++)
        {
            var pcm = new byte[640];
            for (int i = 0; i < 320; i++)
                BitConverter.TryWriteBytes(pcm.AsSpan(2 * i), (short)(8000 * Math.Sin(2 * Math.PI * 440 * (m * 320 + i) / 16000.0)));
            talk.send(pcm);
            await Task.Delay(20);
        }
        var packet = await receive.WaitAsync(TimeSpan.FromSeconds(10));
        v.Session.StopTalk();

        // an RTP packet (version 2) of PCMU audio
        Assert.Equal(2, packet.Buffer[0] >> 6);
        Assert.Equal(0, packet.Buffer[1] & 0x7F);
        Assert.True(packet.Buffer.Length > 12);
        v.Pc.close();
    }
}
