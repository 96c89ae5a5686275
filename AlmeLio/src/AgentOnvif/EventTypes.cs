using System.Xml;
using System.Xml.Serialization;

namespace AgentOnvif;

// Event payloads used with NotificationMessageHolderType and CreatePullPointSubscriptionRequest.

/// <summary>A WS-Addressing endpoint: a subscription's address and the parameters it wants back.</summary>
[XmlType(Namespace = "http://www.w3.org/2005/08/addressing")]
public class EndpointReferenceType
{
    [XmlElement(DataType = "anyURI")]
    public string Address { get; set; }

    public ReferenceParametersType ReferenceParameters { get; set; }
}

/// <summary>Reference parameters, sent back as SOAP headers on each call to the endpoint.</summary>
[XmlType(Namespace = "http://www.w3.org/2005/08/addressing")]
public class ReferenceParametersType
{
    [XmlAnyElement]
    public XmlElement[] Any { get; set; }
}

/// <summary>A topic such as tns1:RuleEngine/CellMotionDetector/Motion.</summary>
[XmlType(Namespace = "http://docs.oasis-open.org/wsn/b-2")]
public class TopicExpressionType
{
    [XmlText]
    [XmlAnyElement]
    public XmlNode[] Any { get; set; }
}

/// <summary>The filter of a pull-point subscription; none is set, so every event is pulled.</summary>
[XmlType(Namespace = "http://docs.oasis-open.org/wsn/b-2")]
public class FilterType
{
}

[XmlType(AnonymousType = true, Namespace = "http://www.onvif.org/ver10/events/wsdl")]
public class CreatePullPointSubscriptionSubscriptionPolicy
{
}
