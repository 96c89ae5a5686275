using AlmeLio.Utilities;
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace AlmeLio.Onvif
{
    /// <summary>
    /// Listens on the WS-Discovery port (UDP 3702, group 239.255.255.250) for the Hello a device
    /// multicasts when it joins the network.
    /// </summary>
    internal sealed class WsDiscoveryListener
    {
        private const int WsDiscoveryPort = 3702;
        private static readonly IPAddress MulticastAddress = IPAddress.Parse("239.255.255.250");
        private UdpClient _client;

        public event Action HelloReceived;

        /// <summary>True once the port is bound; the port may be taken by another program.</summary>
        public bool IsListening { get; private set; }

        public void Start()
        {
            try
            {
                var client = new UdpClient(AddressFamily.InterNetwork);
                // Shared with any other WS-Discovery client on this machine.
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                client.Client.Bind(new IPEndPoint(IPAddress.Any, WsDiscoveryPort));
                foreach (var local in MulticastInterfaceAddresses())
                {
                    try
                    {
                        client.JoinMulticastGroup(MulticastAddress, local);
                    }
                    catch (SocketException)
                    {
                        // This interface can't join; the others still hear the group.
                    }
                }
                _client = client;
                IsListening = true;
                _ = Task.Run(ReceiveLoop);
            }
            catch (SocketException ex)
            {
                Logger.LogMessage("WS-Discovery listener: " + ex.Message);
            }
        }

        private async Task ReceiveLoop()
        {
            while (true)
            {
                UdpReceiveResult result;
                try
                {
                    result = await _client.ReceiveAsync().ConfigureAwait(false);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    continue;
                }
                if (IsHello(result.Buffer))
                    HelloReceived?.Invoke();
            }
        }

        /// <summary>True when the message's SOAP body is a Hello; probes and answers are not.</summary>
        private static bool IsHello(byte[] buffer)
        {
            try
            {
                var doc = XDocument.Parse(Encoding.UTF8.GetString(buffer));
                var body = doc.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "Body");
                return body?.Elements().FirstOrDefault()?.Name.LocalName == "Hello";
            }
            catch (System.Xml.XmlException)
            {
                return false;
            }
        }

        internal static IEnumerable<IPAddress> MulticastInterfaceAddresses()
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || !nic.SupportsMulticast ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.AddressFamily == AddressFamily.InterNetwork)
                        yield return ua.Address;
                }
            }
        }
    }
}
