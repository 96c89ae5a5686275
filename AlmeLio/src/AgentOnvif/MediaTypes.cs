using System.Xml.Serialization;

namespace AgentOnvif;

// Media payloads read and written by OnvifSoapClient with XmlSerializer. Each type carries the
// namespace its child elements stand in; the root element's name and namespace come from the
// response element read. Only the members the media clients use are declared: XmlSerializer
// skips the rest of what a device sends.

/// <summary>A Media (ver10) profile: its token, video source and video encoder.</summary>
[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public class Profile
{
    [XmlAttribute]
    public string token { get; set; }

    public VideoSourceConfiguration VideoSourceConfiguration { get; set; }

    public VideoEncoderConfiguration VideoEncoderConfiguration { get; set; }
}

[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public class VideoSourceConfiguration
{
    public string SourceToken { get; set; }
}

/// <summary>A video encoder configuration of Media (ver10) or Media2; only its resolution is read.</summary>
[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public class VideoEncoderConfiguration
{
    public VideoResolution Resolution { get; set; }
}

[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public class VideoResolution
{
    public int Width { get; set; }

    public int Height { get; set; }
}

/// <summary>An audio decoder configuration; that the device lists one is all that is read.</summary>
[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public class AudioDecoderConfiguration
{
}

/// <summary>The stream asked for in GetStreamUri (Media ver10), in schema order.</summary>
[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public class StreamSetup
{
    public StreamType Stream { get; set; }

    public Transport Transport { get; set; }
}

[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public class Transport
{
    public TransportProtocol Protocol { get; set; }
}

[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public enum StreamType
{
    [XmlEnum("RTP-Unicast")]
    RTPUnicast,
    [XmlEnum("RTP-Multicast")]
    RTPMulticast
}

[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public enum TransportProtocol
{
    UDP,
    TCP,
    RTSP,
    HTTP
}

[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public class MediaUri
{
    [XmlElement(DataType = "anyURI")]
    public string Uri { get; set; }
}

/// <summary>A Media2 profile: its token and the configurations it holds.</summary>
[XmlType(Namespace = "http://www.onvif.org/ver20/media/wsdl")]
public class MediaProfile
{
    [XmlAttribute]
    public string token { get; set; }

    public ConfigurationSet Configurations { get; set; }
}

[XmlType(Namespace = "http://www.onvif.org/ver20/media/wsdl")]
public class ConfigurationSet
{
    public VideoSourceConfiguration VideoSource { get; set; }

    public VideoEncoderConfiguration VideoEncoder { get; set; }

    public AudioDecoderConfiguration AudioDecoder { get; set; }
}
