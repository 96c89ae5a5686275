// Stand-in for the OnvifDiscovery package (not served here).
namespace OnvifDiscovery.Exceptions
{
    /// <summary>Discovery could not run, e.g. no network interface can send the multicast probe.</summary>
    public class DiscoveryException : Exception
    {
        public DiscoveryException(string message) : base(message)
        {
        }
    }
}
