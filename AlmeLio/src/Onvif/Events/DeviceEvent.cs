using System.Xml;

namespace AlmeLio.Onvif
{
    /// <summary>
    /// One notification pulled from a device: its topic and its tt:Message element, and what the
    /// classification made of it.
    /// </summary>
    public class DeviceEvent
    {
        public DeviceEvent(string topic, XmlElement message)
        {
            Topic = topic;
            Message = message;
        }

        /// <summary>The topic text, e.g. tns1:RuleEngine/CellMotionDetector/Motion.</summary>
        public string Topic { get; }

        /// <summary>The tt:Message element, with its Source and Data items.</summary>
        public XmlElement Message { get; }

        public bool IsMotion { get; set; }

        public bool IsActive { get; set; }

        /// <summary>The item name or detector phrase that decided the classification.</summary>
        public string FoundTag { get; set; }
    }
}
