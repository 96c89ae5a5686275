using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace RTC
{
    /// <summary>
    /// One viewer's WebRTC connection: it answers the viewer's offer, carries the data channels
    /// both sides open, and sends the live picture (H.264 from a GPU encoder when one is named,
    /// else libx264) and the sound (G.711) to the viewer.
    /// </summary>
    public partial class RTCConnection : IDisposable
    {
        public delegate void LogEventHandler(string level, string message);
        public delegate void DataMessageEventHandler(string channel, string text);
        public delegate void BinaryMessageEventHandler(string channel, ReadOnlySpan<byte> data);
        public delegate void IceCandidateEventHandler(string sdpMid, int sdpMLineIndex, string candidate);

        /// <summary>Log lines of every connection, with level "info", "warn", "error" or "debug".</summary>
        public static event LogEventHandler Logger;

        public event DataMessageEventHandler OnDataMessage;
        public event BinaryMessageEventHandler OnBinaryMessage;
        public event IceCandidateEventHandler OnIceCandidate;

        /// <summary>Raised once, when the link to the viewer is lost or the connection is closed.</summary>
        public event EventHandler OnClosed;

        // Payload type and parameters the video track offers: H.264 constrained baseline, the
        // profile browsers decode everywhere, in packetization mode 1.
        private const int H264PayloadType = 102;
        private const string H264Parameters = "level-asymmetry-allowed=1;packetization-mode=1;profile-level-id=42e01f";

        private readonly RTCPeerConnection _pc;
        private readonly ConcurrentDictionary<string, RTCDataChannel> _channels = new ConcurrentDictionary<string, RTCDataChannel>();
        private readonly AdvancedTWCCBitrateController _bitrateController = new AdvancedTWCCBitrateController();
        private int _closed;

        /// <summary>
        /// iceServers are the STUN/TURN servers of the connection. gpuEncoder is the FFmpeg name of
        /// a hardware H.264 encoder (empty for libx264); framerate the rate frames are pushed at.
        /// maxH264Profile is the viewer's profile-level-id (hex, e.g. "42e01f"), whose level caps
        /// the frame size; empty for no cap. Pushed audio is 16-bit PCM at audioSampleRate with
        /// audioChannels channels.
        /// </summary>
        public RTCConnection(List<RTCIceServer> iceServers, string gpuEncoder, int framerate, string maxH264Profile, int audioSampleRate, int audioChannels)
        {
            _gpuEncoder = gpuEncoder ?? "";
            _framerate = Math.Max(1, framerate);
            _level = ParseLevel(maxH264Profile);
            MaxMacroBlocks = MacroBlocksForLevel(_level);
            _audioSampleRate = Math.Max(8000, audioSampleRate);
            _audioChannels = Math.Max(1, audioChannels);

            _pc = new RTCPeerConnection(new RTCConfiguration { iceServers = iceServers ?? new List<RTCIceServer>() });
            _pc.addTrack(new MediaStreamTrack(new VideoFormat(VideoCodecsEnum.H264, H264PayloadType, 90000, H264Parameters), MediaStreamStatusEnum.SendOnly));
            _pc.addTrack(new MediaStreamTrack(new List<AudioFormat> { new AudioFormat(SDPWellKnownMediaFormatsEnum.PCMA), new AudioFormat(SDPWellKnownMediaFormatsEnum.PCMU) }, MediaStreamStatusEnum.SendOnly));
            _pc.ondatachannel += AddChannel;
            _pc.onicecandidate += c => OnIceCandidate?.Invoke(c.sdpMid, c.sdpMLineIndex, c.candidate);
            _pc.onconnectionstatechange += ConnectionStateChanged;
            _pc.OnReceiveReport += (ep, kind, report) =>
            {
                if (report?.TWCCFeedback != null)
                    _bitrateController.ProcessFeedback(report.TWCCFeedback);
            };
            _bitrateController.OnBitrateChange += BitrateChanged;
        }

        /// <summary>True once the answer agreed on H.264 video, so PushFrame has a track to send on.</summary>
        public bool IsNegotiatedH264 { get; private set; }

        /// <summary>
        /// Largest frame, in 16x16 macroblocks, the viewer's H.264 level decodes; 0 when it gave none.
        /// </summary>
        public int MaxMacroBlocks { get; }

        /// <summary>Size, measured frame rate and codec of the encoded video, updated once a second.</summary>
        public VideoEncoderStatistics EncoderStatistics { get; private set; }

        public RTCPeerConnectionState State => _pc.connectionState;

        /// <summary>
        /// Sets the viewer's offer and returns the answer to send back, or null when the offer can't
        /// be used.
        /// </summary>
        public async Task<string> ProcessOffer(string sdp)
        {
            var result = _pc.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = sdp });
            if (result != SetDescriptionResultEnum.OK)
            {
                Log("warn", "WebRTC: the offer was refused (" + result + ")");
                return null;
            }
            var answer = _pc.createAnswer();
            await _pc.setLocalDescription(answer).ConfigureAwait(false);
            IsNegotiatedH264 = string.Equals(_pc.GetSendingFormat(SDPMediaTypesEnum.video).Name(), "H264", StringComparison.OrdinalIgnoreCase);
            var audio = _pc.GetSendingFormat(SDPMediaTypesEnum.audio);
            _audioFormat = audio.IsEmpty() ? -1 : audio.ID;
            Log("debug", "WebRTC: answer made (video " + (IsNegotiatedH264 ? "H264" : "none") + ", audio " + (audio.IsEmpty() ? "none" : audio.Name()) + ")");
            return answer.sdp;
        }

        public void AddIceCandidate(int sdpMLineIndex, string sdpMid, string candidate)
        {
            if (string.IsNullOrEmpty(candidate))
                return;
            _pc.addIceCandidate(new RTCIceCandidateInit { candidate = candidate, sdpMid = sdpMid, sdpMLineIndex = (ushort)Math.Max(0, sdpMLineIndex) });
        }

        /// <summary>Sends text on the data channel with that label, opening the channel first if needed.</summary>
        public void DataChannelSendText(string channel, string text)
        {
            GetChannel(channel)?.send(text);
        }

        /// <summary>Sends the first len bytes of data on the data channel with that label.</summary>
        public void DataChannelSendData(string channel, byte[] data, int len)
        {
            var dc = GetChannel(channel);
            if (dc == null)
                return;
            if (len == data.Length)
                dc.send(data);
            else
                dc.send(data.AsSpan(0, len).ToArray());
        }

        public void Close()
        {
            if (System.Threading.Interlocked.Exchange(ref _closed, 1) == 1)
                return;
            _pc.close();
            CloseVideo();
            OnClosed?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            Close();
            GC.SuppressFinalize(this);
        }

        private RTCDataChannel GetChannel(string label)
        {
            if (_closed == 1 || string.IsNullOrEmpty(label))
                return null;
            if (_channels.TryGetValue(label, out var dc))
                return dc;
            dc = _pc.createDataChannel(label).GetAwaiter().GetResult();
            if (!_channels.TryAdd(label, dc))
                return _channels[label];
            Hook(dc);
            return dc;
        }

        private void AddChannel(RTCDataChannel dc)
        {
            _channels[dc.label] = dc;
            Hook(dc);
        }

        private void Hook(RTCDataChannel dc)
        {
            dc.onmessage += (channel, protocol, data) =>
            {
                try
                {
                    if (protocol == DataChannelPayloadProtocols.WebRTC_String)
                        OnDataMessage?.Invoke(channel.label, System.Text.Encoding.UTF8.GetString(data));
                    else
                        OnBinaryMessage?.Invoke(channel.label, data);
                }
                catch (Exception ex)
                {
                    Log("error", "WebRTC: data channel " + channel.label + ": " + ex.Message);
                }
            };
            dc.onclose += () => _channels.TryRemove(new KeyValuePair<string, RTCDataChannel>(dc.label, dc));
        }

        private void ConnectionStateChanged(RTCPeerConnectionState state)
        {
            Log("debug", "WebRTC: connection " + state);
            if (state == RTCPeerConnectionState.disconnected || state == RTCPeerConnectionState.failed || state == RTCPeerConnectionState.closed)
                Close();
        }

        internal static void Log(string level, string message)
        {
            try
            {
                Logger?.Invoke(level, message);
            }
            catch
            {
                // a failing log handler must not break the connection
            }
        }

        /// <summary>The level_idc of a profile-level-id such as "42e01f" (31 = level 3.1); 0 when absent.</summary>
        private static int ParseLevel(string profileLevelId)
        {
            if (string.IsNullOrWhiteSpace(profileLevelId) || profileLevelId.Trim().Length != 6)
                return 0;
            return int.TryParse(profileLevelId.Trim().AsSpan(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int level) ? level : 0;
        }

        /// <summary>MaxFS of the H.264 levels (ITU-T H.264 table A-1): the largest frame in macroblocks.</summary>
        private static int MacroBlocksForLevel(int level) => level switch
        {
            <= 0 => 0,
            <= 10 => 99,
            <= 20 => 396,
            21 => 792,
            <= 30 => 1620,
            31 => 3600,
            32 => 5120,
            <= 41 => 8192,
            42 => 8704,
            50 => 22080,
            <= 52 => 36864,
            _ => 139264,
        };
    }
}
