using System.Xml.Serialization;

namespace AgentOnvif;

// PTZ payloads read and written by OnvifSoapClient with XmlSerializer (schema namespace
// http://www.onvif.org/ver10/schema). Types that are sent declare their members in schema order.

[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public class PTZConfiguration
{
    [XmlAttribute]
    public string token { get; set; }

    /// <summary>An xs:duration such as "PT5S", kept as text.</summary>
    public string DefaultPTZTimeout { get; set; }
}

[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public class PTZConfigurationOptions
{
    public PTZSpaces Spaces { get; set; }
}

[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public class PTZSpaces
{
    [XmlElement("RelativePanTiltTranslationSpace")]
    public Space2DDescription[] RelativePanTiltTranslationSpace { get; set; }

    [XmlElement("RelativeZoomTranslationSpace")]
    public Space1DDescription[] RelativeZoomTranslationSpace { get; set; }

    [XmlElement("ContinuousPanTiltVelocitySpace")]
    public Space2DDescription[] ContinuousPanTiltVelocitySpace { get; set; }

    [XmlElement("ContinuousZoomVelocitySpace")]
    public Space1DDescription[] ContinuousZoomVelocitySpace { get; set; }
}

[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public class Space2DDescription
{
    [XmlElement(DataType = "anyURI")]
    public string URI { get; set; }

    public FloatRange XRange { get; set; }

    public FloatRange YRange { get; set; }
}

[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public class Space1DDescription
{
    [XmlElement(DataType = "anyURI")]
    public string URI { get; set; }

    public FloatRange XRange { get; set; }
}

[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public class FloatRange
{
    public float Min { get; set; }

    public float Max { get; set; }
}

[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public class PTZNode
{
    [XmlElement("AuxiliaryCommands")]
    public string[] AuxiliaryCommands { get; set; }
}

[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public class PTZPreset
{
    [XmlAttribute]
    public string token { get; set; }

    public string Name { get; set; }
}

/// <summary>A pan/tilt and zoom velocity or speed; an axis left null is not sent.</summary>
[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public class PTZSpeed
{
    public Vector2D PanTilt { get; set; }

    public Vector1D Zoom { get; set; }
}

/// <summary>A pan/tilt and zoom position or translation; an axis left null is not sent.</summary>
[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public class PTZVector
{
    public Vector2D PanTilt { get; set; }

    public Vector1D Zoom { get; set; }
}

[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public class Vector2D
{
    [XmlAttribute]
    public float x { get; set; }

    [XmlAttribute]
    public float y { get; set; }

    /// <summary>The space URI; null leaves the attribute out, so the device uses its default space.</summary>
    [XmlAttribute(DataType = "anyURI")]
    public string space { get; set; }
}

[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public class Vector1D
{
    [XmlAttribute]
    public float x { get; set; }

    [XmlAttribute(DataType = "anyURI")]
    public string space { get; set; }
}
