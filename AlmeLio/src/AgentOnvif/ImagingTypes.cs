using System.Xml;
using System.Xml.Serialization;

namespace AgentOnvif;

// Imaging payloads read and written by OnvifSoapClient with XmlSerializer (schema namespace
// http://www.onvif.org/ver10/schema). Members are declared in schema order, as the settings and
// focus moves are sent back to the device. An optional value goes out only while its *Specified
// flag is set; reading sets the flag for each value the device sent, so a read-modify-write keeps
// exactly the device's set of values. Enum members keep the schema's order, as forms set them by
// number.

/// <summary>The imaging settings of a video source, as read, edited in a form and saved.</summary>
[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public class ImagingSettings20
{
    public BacklightCompensation20 BacklightCompensation { get; set; }

    public float Brightness { get; set; }
    [XmlIgnore]
    public bool BrightnessSpecified { get; set; }

    public float ColorSaturation { get; set; }
    [XmlIgnore]
    public bool ColorSaturationSpecified { get; set; }

    public float Contrast { get; set; }
    [XmlIgnore]
    public bool ContrastSpecified { get; set; }

    public Exposure20 Exposure { get; set; }

    public FocusConfiguration20 Focus { get; set; }

    public IrCutFilterMode IrCutFilter { get; set; }
    [XmlIgnore]
    public bool IrCutFilterSpecified { get; set; }

    public float Sharpness { get; set; }
    [XmlIgnore]
    public bool SharpnessSpecified { get; set; }

    public WideDynamicRange20 WideDynamicRange { get; set; }

    public WhiteBalance20 WhiteBalance { get; set; }

    /// <summary>The device's extension block, sent back as it came.</summary>
    public ImagingSettingsExtension20 Extension { get; set; }
}

[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public class BacklightCompensation20
{
    public BacklightCompensationMode Mode { get; set; }

    public float Level { get; set; }
    [XmlIgnore]
    public bool LevelSpecified { get; set; }
}

[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public class Exposure20
{
    public ExposureMode Mode { get; set; }

    public ExposurePriority Priority { get; set; }
    [XmlIgnore]
    public bool PrioritySpecified { get; set; }

    public float MinExposureTime { get; set; }
    [XmlIgnore]
    public bool MinExposureTimeSpecified { get; set; }

    public float MaxExposureTime { get; set; }
    [XmlIgnore]
    public bool MaxExposureTimeSpecified { get; set; }

    public float MinGain { get; set; }
    [XmlIgnore]
    public bool MinGainSpecified { get; set; }

    public float MaxGain { get; set; }
    [XmlIgnore]
    public bool MaxGainSpecified { get; set; }

    public float MinIris { get; set; }
    [XmlIgnore]
    public bool MinIrisSpecified { get; set; }

    public float MaxIris { get; set; }
    [XmlIgnore]
    public bool MaxIrisSpecified { get; set; }

    public float ExposureTime { get; set; }
    [XmlIgnore]
    public bool ExposureTimeSpecified { get; set; }

    public float Gain { get; set; }
    [XmlIgnore]
    public bool GainSpecified { get; set; }

    public float Iris { get; set; }
    [XmlIgnore]
    public bool IrisSpecified { get; set; }
}

[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public class FocusConfiguration20
{
    public AutoFocusMode AutoFocusMode { get; set; }

    public float DefaultSpeed { get; set; }
    [XmlIgnore]
    public bool DefaultSpeedSpecified { get; set; }

    public float NearLimit { get; set; }
    [XmlIgnore]
    public bool NearLimitSpecified { get; set; }

    public float FarLimit { get; set; }
    [XmlIgnore]
    public bool FarLimitSpecified { get; set; }
}

[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public class WideDynamicRange20
{
    public WideDynamicMode Mode { get; set; }

    public float Level { get; set; }
    [XmlIgnore]
    public bool LevelSpecified { get; set; }
}

[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public class WhiteBalance20
{
    public WhiteBalanceMode Mode { get; set; }

    public float CrGain { get; set; }
    [XmlIgnore]
    public bool CrGainSpecified { get; set; }

    public float CbGain { get; set; }
    [XmlIgnore]
    public bool CbGainSpecified { get; set; }
}

[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public class ImagingSettingsExtension20
{
    [XmlAnyElement]
    public XmlElement[] Any { get; set; }
}

[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public enum BacklightCompensationMode { OFF, ON }

[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public enum ExposureMode { AUTO, MANUAL }

[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public enum ExposurePriority { LowNoise, FrameRate }

[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public enum AutoFocusMode { AUTO, MANUAL }

[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public enum IrCutFilterMode { ON, OFF, AUTO }

[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public enum WideDynamicMode { OFF, ON }

[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public enum WhiteBalanceMode { AUTO, MANUAL }

/// <summary>The ranges of the imaging settings; read with them, its values are not used.</summary>
[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public class ImagingOptions20
{
}

/// <summary>The focus moves a video source supports, with their ranges.</summary>
[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public class MoveOptions20
{
    public AbsoluteFocusOptions Absolute { get; set; }

    public RelativeFocusOptions20 Relative { get; set; }

    public ContinuousFocusOptions Continuous { get; set; }
}

[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public class AbsoluteFocusOptions
{
    public FloatRange Position { get; set; }

    public FloatRange Speed { get; set; }
}

[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public class RelativeFocusOptions20
{
    public FloatRange Distance { get; set; }

    public FloatRange Speed { get; set; }
}

[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public class ContinuousFocusOptions
{
    public FloatRange Speed { get; set; }
}

/// <summary>One focus move; exactly one of its three kinds is set.</summary>
[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public class FocusMove
{
    public AbsoluteFocus Absolute { get; set; }

    public RelativeFocus Relative { get; set; }

    public ContinuousFocus Continuous { get; set; }
}

[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public class AbsoluteFocus
{
    public float Position { get; set; }

    public float Speed { get; set; }
}

[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public class RelativeFocus
{
    public float Distance { get; set; }

    public float Speed { get; set; }
}

[XmlType(Namespace = "http://www.onvif.org/ver10/schema")]
public class ContinuousFocus
{
    public float Speed { get; set; }
}
