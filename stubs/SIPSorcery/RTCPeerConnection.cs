// Stand-in for the SIPSorcery package (not served here): a plain stand-in, no SIP/WebRTC stack.
// A peer connection with no network under it: no ICE, DTLS, SCTP or RTP runs, so a browser cannot
// connect to it. It answers an offer with the formats both sides share. When a peer connection of
// this same process holds the other half of the offer/answer exchange, the two are linked in
// memory: data-channel messages and media frames sent on one arrive at the other.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net
{
    public enum RTCSdpType
    {
        answer,
        offer,
    }

    public class RTCSessionDescriptionInit
    {
        public RTCSdpType type;
        public string sdp;
    }

    public enum SetDescriptionResultEnum
    {
        OK,
        Error,
    }

    public class RTCIceServer
    {
        public string urls;
        public string username;
        public string credential;
    }

    public class RTCConfiguration
    {
        public List<RTCIceServer> iceServers;
    }

    public class RTCIceCandidateInit
    {
        public string candidate;
        public string sdpMid;
        public ushort sdpMLineIndex;
    }

    public class RTCIceCandidate
    {
        public string candidate;
        public string sdpMid;
        public ushort sdpMLineIndex;
    }

    public enum RTCPeerConnectionState
    {
        @new,
        connecting,
        connected,
        disconnected,
        failed,
        closed,
    }

    public enum SDPMediaTypesEnum
    {
        audio,
        video,
        application,
    }

    public enum MediaStreamStatusEnum
    {
        SendRecv,
        SendOnly,
        RecvOnly,
        Inactive,
    }

    /// <summary>One format of a media line: payload type, rtpmap ("H264/90000") and fmtp.</summary>
    public struct SDPAudioVideoMediaFormat
    {
        public SDPMediaTypesEnum Kind;
        public int ID;
        public string Rtpmap;
        public string Fmtp;

        public string Name() => Rtpmap?.Split('/')[0];

        public bool IsEmpty() => Rtpmap == null;
    }

    /// <summary>A local audio or video track: what it can send and in which direction.</summary>
    public class MediaStreamTrack
    {
        public SDPMediaTypesEnum Kind { get; }
        public MediaStreamStatusEnum StreamStatus { get; }
        internal List<SDPAudioVideoMediaFormat> Formats { get; } = new List<SDPAudioVideoMediaFormat>();

        public MediaStreamTrack(VideoFormat format, MediaStreamStatusEnum streamStatus = MediaStreamStatusEnum.SendRecv)
        {
            Kind = SDPMediaTypesEnum.video;
            StreamStatus = streamStatus;
            Formats.Add(new SDPAudioVideoMediaFormat { Kind = Kind, ID = format.FormatID, Rtpmap = format.FormatName + "/" + format.ClockRate, Fmtp = format.Parameters });
        }

        public MediaStreamTrack(AudioFormat format, MediaStreamStatusEnum streamStatus = MediaStreamStatusEnum.SendRecv)
            : this(new List<AudioFormat> { format }, streamStatus)
        {
        }

        /// <summary>An audio track offering the formats in order of preference.</summary>
        public MediaStreamTrack(List<AudioFormat> formats, MediaStreamStatusEnum streamStatus = MediaStreamStatusEnum.SendRecv)
        {
            Kind = SDPMediaTypesEnum.audio;
            StreamStatus = streamStatus;
            foreach (var format in formats)
                Formats.Add(new SDPAudioVideoMediaFormat { Kind = Kind, ID = format.FormatID, Rtpmap = format.FormatName + "/" + format.ClockRate });
        }
    }

    /// <summary>An RTCP compound packet as received; TWCCFeedback is set when it carried one.</summary>
    public class RTCPCompoundPacket
    {
        public RTCPTWCCFeedback TWCCFeedback { get; set; }
    }

    public class RTCPeerConnection : IDisposable
    {
        // Peer connections of this process by their ICE user fragment, so an answer can find the
        // peer connection that made the offer.
        private static readonly ConcurrentDictionary<string, RTCPeerConnection> _byUfrag = new ConcurrentDictionary<string, RTCPeerConnection>();
        private static readonly object _linkLock = new object();

        private readonly string _ufrag = Token(8);
        private readonly string _pwd = Token(24);
        private readonly long _sessionId = Random.Shared.NextInt64(1, long.MaxValue);
        private readonly List<MediaStreamTrack> _tracks = new List<MediaStreamTrack>();
        private readonly List<RTCDataChannel> _channels = new List<RTCDataChannel>();
        private SdpDescription _local, _remote;
        private RTCPeerConnection _linked;
        private uint _videoTimestamp, _audioTimestamp;
        private static readonly IPEndPoint _endPoint = new IPEndPoint(IPAddress.Loopback, 9);

        public RTCPeerConnectionState connectionState { get; private set; } = RTCPeerConnectionState.@new;

        public event Action<RTCPeerConnectionState> onconnectionstatechange;
        public event Action<RTCDataChannel> ondatachannel;

        /// <summary>Never raised: no ICE agent gathers candidates here.</summary>
        public event Action<RTCIceCandidate> onicecandidate;

        public event Action<IPEndPoint, uint, byte[], VideoFormat> OnVideoFrameReceived;
        public event Action<IPEndPoint, uint, byte[], AudioFormat> OnAudioFrameReceived;

        /// <summary>Never raised: no RTCP runs here.</summary>
        public event Action<IPEndPoint, SDPMediaTypesEnum, RTCPCompoundPacket> OnReceiveReport;

        /// <summary>The configuration's ICE servers go unused: no ICE agent runs here.</summary>
        public RTCPeerConnection(RTCConfiguration configuration = null)
        {
            _byUfrag[_ufrag] = this;
        }

        public void addTrack(MediaStreamTrack track)
        {
            lock (_tracks)
                _tracks.Add(track);
        }

        public Task<RTCDataChannel> createDataChannel(string label)
        {
            var channel = new RTCDataChannel(label);
            RTCPeerConnection linked;
            lock (_linkLock)
            {
                _channels.Add(channel);
                linked = _linked;
            }
            if (linked != null)
                Pair(channel, linked);
            return Task.FromResult(channel);
        }

        public RTCSessionDescriptionInit createOffer()
        {
            var offer = new SdpDescription { SessionId = _sessionId, IceUfrag = _ufrag, IcePwd = _pwd };
            lock (_tracks)
            {
                foreach (var track in _tracks)
                    offer.Media.Add(new SdpMedia { Kind = track.Kind, Mid = offer.Media.Count.ToString(), Status = track.StreamStatus, Formats = new List<SDPAudioVideoMediaFormat>(track.Formats) });
            }
            if (_channels.Count > 0)
                offer.Media.Add(new SdpMedia { Kind = SDPMediaTypesEnum.application, Mid = offer.Media.Count.ToString() });
            return new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = offer.ToString() };
        }

        /// <summary>
        /// Answers the remote offer line by line: a media line takes the offered formats a local
        /// track of its kind has (same name; for H264 the same packetization mode), in the offer's
        /// order and payload types; a line with none in common is rejected.
        /// </summary>
        public RTCSessionDescriptionInit createAnswer()
        {
            if (_remote == null || _remote.Type != RTCSdpType.offer)
                throw new InvalidOperationException("createAnswer needs a remote offer.");

            var answer = new SdpDescription { SessionId = _sessionId, IceUfrag = _ufrag, IcePwd = _pwd };
            foreach (var offered in _remote.Media)
            {
                var media = new SdpMedia { Kind = offered.Kind, Mid = offered.Mid };
                if (offered.Kind != SDPMediaTypesEnum.application)
                {
                    MediaStreamTrack track;
                    lock (_tracks)
                        track = _tracks.FirstOrDefault(t => t.Kind == offered.Kind);
                    if (track != null)
                        media.Formats = offered.Formats.Where(f => track.Formats.Any(l => Compatible(l, f))).ToList();
                    if (media.Formats.Count == 0)
                    {
                        media.Rejected = true;
                        media.Formats = offered.Formats;
                    }
                    else
                    {
                        bool send = Sends(track.StreamStatus) && Receives(offered.Status);
                        bool receive = Receives(track.StreamStatus) && Sends(offered.Status);
                        media.Status = send && receive ? MediaStreamStatusEnum.SendRecv : send ? MediaStreamStatusEnum.SendOnly : receive ? MediaStreamStatusEnum.RecvOnly : MediaStreamStatusEnum.Inactive;
                    }
                }
                answer.Media.Add(media);
            }
            return new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = answer.ToString() };
        }

        public Task setLocalDescription(RTCSessionDescriptionInit init)
        {
            _local = SdpDescription.Parse(init.sdp, init.type);
            if (connectionState == RTCPeerConnectionState.@new && _remote != null)
                SetState(RTCPeerConnectionState.connecting);
            TryLink();
            return Task.CompletedTask;
        }

        public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit init)
        {
            if (string.IsNullOrWhiteSpace(init?.sdp))
                return SetDescriptionResultEnum.Error;
            var remote = SdpDescription.Parse(init.sdp, init.type);
            if (remote.Media.Count == 0)
                return SetDescriptionResultEnum.Error;
            _remote = remote;
            if (connectionState == RTCPeerConnectionState.@new && _local != null)
                SetState(RTCPeerConnectionState.connecting);
            TryLink();
            return SetDescriptionResultEnum.OK;
        }

        /// <summary>Accepted and dropped: no ICE agent checks candidates here.</summary>
        public void addIceCandidate(RTCIceCandidateInit candidate)
        {
        }

        /// <summary>
        /// The first format agreed for a media kind that this side sends, or an empty format when
        /// the exchange is not done or the kind was not agreed.
        /// </summary>
        public SDPAudioVideoMediaFormat GetSendingFormat(SDPMediaTypesEnum kind)
        {
            var answer = _local?.Type == RTCSdpType.answer ? _local : _remote?.Type == RTCSdpType.answer ? _remote : null;
            var media = answer?.Media.FirstOrDefault(m => m.Kind == kind && !m.Rejected);
            if (media == null || media.Formats.Count == 0)
                return default;
            bool localAnswered = answer == _local;
            bool sends = localAnswered ? Sends(media.Status) : Receives(media.Status);
            return sends ? media.Formats[0] : default;
        }

        public void SendVideo(uint durationRtpUnits, byte[] sample)
        {
            var linked = _linked;
            var format = GetSendingFormat(SDPMediaTypesEnum.video);
            uint timestamp = _videoTimestamp;
            _videoTimestamp += durationRtpUnits;
            if (linked == null || format.IsEmpty() || sample == null)
                return;
            var codec = Enum.TryParse<VideoCodecsEnum>(format.Name(), true, out var c) ? c : VideoCodecsEnum.H264;
            linked.OnVideoFrameReceived?.Invoke(_endPoint, timestamp, (byte[])sample.Clone(), new VideoFormat(codec, format.ID, 90000, format.Fmtp));
        }

        public void SendAudio(uint durationRtpUnits, byte[] sample)
        {
            var linked = _linked;
            var format = GetSendingFormat(SDPMediaTypesEnum.audio);
            uint timestamp = _audioTimestamp;
            _audioTimestamp += durationRtpUnits;
            if (linked == null || format.IsEmpty() || sample == null)
                return;
            var known = format.ID == (int)SDPWellKnownMediaFormatsEnum.PCMU ? SDPWellKnownMediaFormatsEnum.PCMU : SDPWellKnownMediaFormatsEnum.PCMA;
            linked.OnAudioFrameReceived?.Invoke(_endPoint, timestamp, (byte[])sample.Clone(), new AudioFormat(known));
        }

        /// <summary>Closes the channels; a linked peer connection sees the link go down.</summary>
        public void close()
        {
            if (connectionState == RTCPeerConnectionState.closed)
                return;
            _byUfrag.TryRemove(_ufrag, out _);
            RTCPeerConnection linked;
            List<RTCDataChannel> channels;
            lock (_linkLock)
            {
                linked = _linked;
                _linked = null;
                if (linked != null)
                    linked._linked = null;
                channels = new List<RTCDataChannel>(_channels);
            }
            foreach (var channel in channels)
                channel.close();
            SetState(RTCPeerConnectionState.closed);
            linked?.SetState(RTCPeerConnectionState.disconnected);
        }

        public void Dispose() => close();

        private void SetState(RTCPeerConnectionState state)
        {
            if (connectionState == state || connectionState == RTCPeerConnectionState.closed)
                return;
            connectionState = state;
            onconnectionstatechange?.Invoke(state);
        }

        private void TryLink()
        {
            RTCPeerConnection peer;
            List<RTCDataChannel> ours, theirs;
            lock (_linkLock)
            {
                if (_linked != null || _local == null || _remote == null || _remote.IceUfrag == null)
                    return;
                if (!_byUfrag.TryGetValue(_remote.IceUfrag, out peer) || peer == this || peer._linked != null)
                    return;
                if (peer._local == null || peer._remote?.IceUfrag != _ufrag)
                    return;
                _linked = peer;
                peer._linked = this;
                ours = new List<RTCDataChannel>(_channels);
                theirs = new List<RTCDataChannel>(peer._channels);
            }
            SetState(RTCPeerConnectionState.connected);
            peer.SetState(RTCPeerConnectionState.connected);
            foreach (var channel in ours)
                Pair(channel, peer);
            foreach (var channel in theirs)
                peer.Pair(channel, this);
        }

        /// <summary>Gives a local channel its counterpart on the linked peer connection and opens both.</summary>
        private void Pair(RTCDataChannel channel, RTCPeerConnection peer)
        {
            var remote = new RTCDataChannel(channel.label);
            lock (_linkLock)
                peer._channels.Add(remote);
            peer.ondatachannel?.Invoke(remote);
            remote.Open(channel);
            channel.Open(remote);
        }

        private static bool Compatible(SDPAudioVideoMediaFormat local, SDPAudioVideoMediaFormat offered)
        {
            if (!string.Equals(local.Name(), offered.Name(), StringComparison.OrdinalIgnoreCase))
                return false;
            if (!string.Equals(local.Name(), "H264", StringComparison.OrdinalIgnoreCase))
                return true;
            return FmtpValue(local.Fmtp, "packetization-mode", "0") == FmtpValue(offered.Fmtp, "packetization-mode", "0");
        }

        internal static string FmtpValue(string fmtp, string name, string fallback)
        {
            foreach (var part in (fmtp ?? "").Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = part.Split('=', 2);
                if (kv.Length == 2 && string.Equals(kv[0], name, StringComparison.OrdinalIgnoreCase))
                    return kv[1];
            }
            return fallback;
        }

        private static bool Sends(MediaStreamStatusEnum s) => s == MediaStreamStatusEnum.SendRecv || s == MediaStreamStatusEnum.SendOnly;

        private static bool Receives(MediaStreamStatusEnum s) => s == MediaStreamStatusEnum.SendRecv || s == MediaStreamStatusEnum.RecvOnly;

        private static string Token(int length)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            return RandomNumberGenerator.GetString(chars, length);
        }
    }
}
