// Stand-in for the SharpRTSP package (namespace Rtsp.Sdp; not served here): an SDP (RFC 4566) reader
// for the media descriptions of a DESCRIBE answer and their attributes (rtpmap, fmtp, flags).
namespace Rtsp.Sdp
{
    public class SdpFile
    {
        public IList<Media> Medias { get; } = new List<Media>();

        /// <summary>Reads "type=value" lines; each "m=" line opens a media, whose "a=" lines follow it.</summary>
        public static SdpFile Read(TextReader reader)
        {
            var file = new SdpFile();
            Media current = null;
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length < 2 || line[1] != '=')
                    continue;
                string value = line.Substring(2);
                switch (line[0])
                {
                    case 'm':
                        current = Media.Parse(value);
                        file.Medias.Add(current);
                        break;
                    case 'a':
                        current?.Attributes.Add(SdpAttribute.Parse(value));
                        break;
                }
            }
            return file;
        }
    }

    public class Media
    {
        /// <summary>The media types the talk client tells apart; any other is unknown.</summary>
        public enum MediaTypes
        {
            unknown,
            audio,
        }

        public MediaTypes MediaType { get; set; }

        /// <summary>The payload type numbers of the media's format list.</summary>
        public IList<int> PayloadTypes { get; } = new List<int>();

        public IList<SdpAttribute> Attributes { get; } = new List<SdpAttribute>();

        /// <summary>"audio 0 RTP/AVP 0 8 96": media, port, protocol, formats.</summary>
        internal static Media Parse(string value)
        {
            var parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var media = new Media();
            if (parts.Length > 0 && Enum.TryParse(parts[0], true, out MediaTypes type))
                media.MediaType = type;
            foreach (var format in parts.Skip(3))
            {
                if (int.TryParse(format, out int pt))
                    media.PayloadTypes.Add(pt);
            }
            return media;
        }
    }

    /// <summary>An "a=key:value" or "a=flag" line.</summary>
    public class SdpAttribute
    {
        public string Key { get; set; }

        public string Value { get; set; }

        internal static SdpAttribute Parse(string line)
        {
            int colon = line.IndexOf(':');
            string key = colon < 0 ? line : line.Substring(0, colon);
            string value = colon < 0 ? "" : line.Substring(colon + 1);
            SdpAttribute attribute = key.ToLowerInvariant() switch
            {
                "rtpmap" => new AttributeRtpMap(value),
                "fmtp" => new AttributeFmtp(value),
                _ => new SdpAttribute(),
            };
            attribute.Key = key;
            attribute.Value = value;
            return attribute;
        }
    }

    /// <summary>"rtpmap:96 MP4A-LATM/16000/1": payload type, encoding name, clock rate (and channels).</summary>
    public class AttributeRtpMap : SdpAttribute
    {
        public AttributeRtpMap(string value)
        {
            var parts = value.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 0 && int.TryParse(parts[0], out int pt))
                PayloadNumber = pt;
            if (parts.Length > 1)
            {
                var encoding = parts[1].Split('/');
                EncodingName = encoding[0].Trim();
                ClockRate = encoding.Length > 1 ? encoding[1].Trim() : "";
            }
        }

        public int PayloadNumber { get; set; }

        public string EncodingName { get; set; } = "";

        public string ClockRate { get; set; } = "";
    }

    /// <summary>"fmtp:96 profile-level-id=15;config=40002410;cpresent=0".</summary>
    public class AttributeFmtp : SdpAttribute
    {
        private readonly Dictionary<string, string> _parameters = new(StringComparer.OrdinalIgnoreCase);

        public AttributeFmtp(string value)
        {
            var parts = value.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 0 && int.TryParse(parts[0], out int pt))
                PayloadNumber = pt;
            foreach (var p in (parts.Length > 1 ? parts[1] : "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = p.Split('=', 2);
                _parameters.TryAdd(kv[0].Trim(), kv.Length > 1 ? kv[1].Trim() : "");
            }
        }

        public int PayloadNumber { get; set; }

        /// <summary>The value of one "name=value" parameter (any case), or null.</summary>
        public string GetParameter(string name) => _parameters.TryGetValue(name, out var v) ? v : null;
    }
}
