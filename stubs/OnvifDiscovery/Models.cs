// Stand-in for the OnvifDiscovery package (not served here): what a WS-Discovery ProbeMatch says
// about one device.
namespace OnvifDiscovery.Models
{
    public class DiscoveryDevice
    {
        /// <summary>Device service addresses (XAddrs), e.g. http://192.168.1.10/onvif/device_service.</summary>
        public IEnumerable<string> XAddresses { get; set; } = Array.Empty<string>();

        /// <summary>IP address the answer came from.</summary>
        public string Address { get; set; }

        /// <summary>From the onvif://www.onvif.org/name/ scope.</summary>
        public string Mfr { get; set; }

        /// <summary>From the onvif://www.onvif.org/hardware/ scope.</summary>
        public string Model { get; set; }

        public IEnumerable<string> Scopes { get; set; } = Array.Empty<string>();

        /// <summary>The device's endpoint reference address, e.g. urn:uuid:....</summary>
        public string EndpointReference { get; set; }
    }
}
