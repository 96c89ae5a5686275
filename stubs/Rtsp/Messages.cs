// Stand-in for the SharpRTSP package (namespace Rtsp.Messages; not served here): RTSP 1.0 messages
// (RFC 2326) as the ONVIF talk client builds and reads them.
namespace Rtsp.Messages
{
    /// <summary>What arrives on an RTSP connection: a message, or interleaved data.</summary>
    public abstract class RtspChunk
    {
        /// <summary>The body of a message, or the payload of interleaved data.</summary>
        public byte[] Data { get; set; } = Array.Empty<byte>();
    }

    /// <summary>Interleaved binary data ('$', channel, 16-bit length, payload).</summary>
    public class RtspData : RtspChunk
    {
    }

    public abstract class RtspMessage : RtspChunk
    {
        /// <summary>Header fields by name (any case); of a repeated field the first is kept.</summary>
        public Dictionary<string, string> Headers { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Adds a header line "Name: value".</summary>
        public void AddHeader(string line)
        {
            int colon = line.IndexOf(':');
            if (colon <= 0)
                return;
            Headers.TryAdd(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
        }

        public int CSeq
        {
            get => Headers.TryGetValue("CSeq", out var v) && int.TryParse(v, out var n) ? n : 0;
            set => Headers["CSeq"] = value.ToString();
        }
    }

    public class RtspRequest : RtspMessage
    {
        public RtspRequest(string method)
        {
            Method = method;
        }

        public string Method { get; }

        public Uri RtspUri { get; set; }

        public string Session
        {
            get => Headers.TryGetValue("Session", out var v) ? v : null;
            set => Headers["Session"] = value;
        }
    }

    public class RtspRequestDescribe : RtspRequest
    {
        public RtspRequestDescribe() : base("DESCRIBE") { }
    }

    public class RtspRequestSetup : RtspRequest
    {
        public RtspRequestSetup() : base("SETUP") { }
    }

    public class RtspRequestPlay : RtspRequest
    {
        public RtspRequestPlay() : base("PLAY") { }
    }

    public class RtspRequestGetParameter : RtspRequest
    {
        public RtspRequestGetParameter() : base("GET_PARAMETER") { }
    }

    public class RtspRequestTeardown : RtspRequest
    {
        public RtspRequestTeardown() : base("TEARDOWN") { }
    }

    public class RtspResponse : RtspMessage
    {
        public int ReturnCode { get; set; }

        /// <summary>The request this answers (matched by CSeq), or null.</summary>
        public RtspRequest OriginalRequest { get; set; }

        /// <summary>The session id of the Session header, without its ";timeout=" part.</summary>
        public string Session =>
            Headers.TryGetValue("Session", out var v) ? v.Split(';')[0].Trim() : null;

        /// <summary>Session timeout in seconds from the Session header; 60 (RFC 2326) when absent.</summary>
        public int Timeout
        {
            get
            {
                if (Headers.TryGetValue("Session", out var v))
                {
                    foreach (var part in v.Split(';').Skip(1))
                    {
                        var kv = part.Split('=', 2);
                        if (kv.Length == 2 && kv[0].Trim().Equals("timeout", StringComparison.OrdinalIgnoreCase) &&
                            int.TryParse(kv[1].Trim(), out int t))
                            return t;
                    }
                }
                return 60;
            }
        }
    }
}
