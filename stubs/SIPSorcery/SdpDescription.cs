// Stand-in for the SIPSorcery package (not served here): a plain stand-in, no SIP/WebRTC stack.
// The parts of a session description (RFC 8866) the stand-in peer connection reads and writes:
// the ICE user fragment, and per media line its kind, mid, direction and formats.
using System.Text;

namespace SIPSorcery.Net
{
    internal class SdpMedia
    {
        public SDPMediaTypesEnum Kind;
        public string Mid;
        public MediaStreamStatusEnum Status = MediaStreamStatusEnum.SendRecv;
        public bool Rejected;
        public List<SDPAudioVideoMediaFormat> Formats = new List<SDPAudioVideoMediaFormat>();
    }

    internal class SdpDescription
    {
        public RTCSdpType Type;
        public long SessionId;
        public string IceUfrag;
        public string IcePwd;
        public List<SdpMedia> Media = new List<SdpMedia>();

        public static SdpDescription Parse(string sdp, RTCSdpType type)
        {
            var d = new SdpDescription { Type = type };
            SdpMedia media = null;
            foreach (var raw in (sdp ?? "").Split('\n'))
            {
                var line = raw.TrimEnd('\r').Trim();
                if (line.StartsWith("m=", StringComparison.Ordinal))
                {
                    var parts = line.Substring(2).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 3 || !Enum.TryParse(parts[0], out SDPMediaTypesEnum kind))
                    {
                        media = null;
                        continue;
                    }
                    media = new SdpMedia { Kind = kind, Mid = d.Media.Count.ToString(), Rejected = parts[1] == "0" };
                    if (kind != SDPMediaTypesEnum.application)
                    {
                        for (int i = 3; i < parts.Length; i++)
                        {
                            if (int.TryParse(parts[i], out int id))
                                media.Formats.Add(new SDPAudioVideoMediaFormat { Kind = kind, ID = id, Rtpmap = StaticRtpmap(id) });
                        }
                    }
                    d.Media.Add(media);
                }
                else if (line.StartsWith("a=ice-ufrag:", StringComparison.Ordinal))
                    d.IceUfrag ??= line.Substring(12);
                else if (line.StartsWith("a=ice-pwd:", StringComparison.Ordinal))
                    d.IcePwd ??= line.Substring(10);
                else if (media != null && line.StartsWith("a=mid:", StringComparison.Ordinal))
                    media.Mid = line.Substring(6);
                else if (media != null && (line == "a=sendrecv" || line == "a=sendonly" || line == "a=recvonly" || line == "a=inactive"))
                    media.Status = line switch
                    {
                        "a=sendonly" => MediaStreamStatusEnum.SendOnly,
                        "a=recvonly" => MediaStreamStatusEnum.RecvOnly,
                        "a=inactive" => MediaStreamStatusEnum.Inactive,
                        _ => MediaStreamStatusEnum.SendRecv,
                    };
                else if (media != null && (line.StartsWith("a=rtpmap:", StringComparison.Ordinal) || line.StartsWith("a=fmtp:", StringComparison.Ordinal)))
                {
                    bool rtpmap = line[2] == 'r';
                    var rest = line.Substring(rtpmap ? 9 : 7);
                    int sp = rest.IndexOf(' ');
                    if (sp < 0 || !int.TryParse(rest.AsSpan(0, sp), out int id))
                        continue;
                    int index = media.Formats.FindIndex(f => f.ID == id);
                    if (index < 0)
                        continue;
                    var f = media.Formats[index];
                    if (rtpmap)
                        f.Rtpmap = rest.Substring(sp + 1);
                    else
                        f.Fmtp = rest.Substring(sp + 1);
                    media.Formats[index] = f;
                }
            }
            return d;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("v=0\r\n");
            sb.Append("o=- ").Append(SessionId).Append(" 2 IN IP4 127.0.0.1\r\n");
            sb.Append("s=-\r\n");
            sb.Append("t=0 0\r\n");
            sb.Append("a=group:BUNDLE ").Append(string.Join(" ", Media.Where(m => !m.Rejected).Select(m => m.Mid))).Append("\r\n");
            foreach (var m in Media)
            {
                string port = m.Rejected ? "0" : "9";
                if (m.Kind == SDPMediaTypesEnum.application)
                    sb.Append("m=application ").Append(port).Append(" UDP/DTLS/SCTP webrtc-datachannel\r\n");
                else
                    sb.Append("m=").Append(m.Kind).Append(' ').Append(port).Append(" UDP/TLS/RTP/SAVPF ").Append(string.Join(" ", m.Formats.Select(f => f.ID))).Append("\r\n");
                sb.Append("c=IN IP4 0.0.0.0\r\n");
                sb.Append("a=ice-ufrag:").Append(IceUfrag).Append("\r\n");
                sb.Append("a=ice-pwd:").Append(IcePwd).Append("\r\n");
                sb.Append("a=mid:").Append(m.Mid).Append("\r\n");
                if (m.Kind == SDPMediaTypesEnum.application)
                {
                    sb.Append("a=sctp-port:5000\r\n");
                    continue;
                }
                sb.Append(m.Status switch
                {
                    MediaStreamStatusEnum.SendOnly => "a=sendonly",
                    MediaStreamStatusEnum.RecvOnly => "a=recvonly",
                    MediaStreamStatusEnum.Inactive => "a=inactive",
                    _ => "a=sendrecv",
                }).Append("\r\n");
                foreach (var f in m.Formats)
                {
                    if (f.Rtpmap != null)
                        sb.Append("a=rtpmap:").Append(f.ID).Append(' ').Append(f.Rtpmap).Append("\r\n");
                    if (!string.IsNullOrEmpty(f.Fmtp))
                        sb.Append("a=fmtp:").Append(f.ID).Append(' ').Append(f.Fmtp).Append("\r\n");
                }
            }
            return sb.ToString();
        }

        /// <summary>The rtpmap of a static payload type of RFC 3551 that needs no a=rtpmap line.</summary>
        private static string StaticRtpmap(int id) => id switch
        {
            0 => "PCMU/8000",
            8 => "PCMA/8000",
            _ => null,
        };
    }
}
