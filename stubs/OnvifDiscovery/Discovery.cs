// Stand-in for the OnvifDiscovery package (not served here): a small WS-Discovery client. It sends
// the ONVIF Probe over UDP (multicast to 239.255.255.250:3702 on each IPv4 interface, or unicast to
// given addresses) and yields each ProbeMatch as a DiscoveryDevice.
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Channels;
using System.Xml.Linq;
using OnvifDiscovery.Exceptions;
using OnvifDiscovery.Models;

namespace OnvifDiscovery
{
    public class Discovery
    {
        private const int WsDiscoveryPort = 3702;
        private static readonly IPAddress MulticastAddress = IPAddress.Parse("239.255.255.250");

        // Some devices answer only one of the two ONVIF types, so both are probed.
        private static readonly string[] ProbeTypes =
        {
            "dn:NetworkVideoTransmitter",
            "tds:Device",
        };

        /// <summary>
        /// Multicast probe on every IPv4 interface that is up and can multicast; answers arriving
        /// within <paramref name="timeout"/> seconds are yielded. Throws DiscoveryException when no
        /// interface can send.
        /// </summary>
        public async IAsyncEnumerable<DiscoveryDevice> DiscoverAsync(int timeout, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var clients = new List<UdpClient>();
            foreach (var local in MulticastInterfaceAddresses())
            {
                UdpClient client = null;
                try
                {
                    client = new UdpClient(new IPEndPoint(local, 0));
                    client.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, local.GetAddressBytes());
                    client.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 4);
                    clients.Add(client);
                }
                catch (SocketException)
                {
                    // This interface can't be bound (e.g. it went down meanwhile); the others still probe.
                    client?.Dispose();
                }
            }
            if (clients.Count == 0)
                throw new DiscoveryException("No network interface available for the WS-Discovery multicast probe");

            var target = new IPEndPoint(MulticastAddress, WsDiscoveryPort);
            var sent = new List<UdpClient>();
            foreach (var client in clients)
            {
                try
                {
                    foreach (var probe in Probes())
                        await client.SendAsync(probe, probe.Length, target).ConfigureAwait(false);
                    sent.Add(client);
                }
                catch (SocketException)
                {
                    client.Dispose();
                }
            }
            if (sent.Count == 0)
                throw new DiscoveryException("The WS-Discovery multicast probe could not be sent on any network interface");

            await foreach (var device in Receive(sent, timeout, cancellationToken).ConfigureAwait(false))
                yield return device;
        }

        /// <summary>
        /// Probes each address directly (UDP 3702) and yields the answers arriving within
        /// <paramref name="timeout"/> seconds; for devices the multicast probe does not reach.
        /// </summary>
        public async IAsyncEnumerable<DiscoveryDevice> DiscoverUnicastAsync(IEnumerable<IPAddress> addresses, int timeout, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var client = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
            var probes = Probes();
            foreach (var address in addresses)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;
                var target = new IPEndPoint(address, WsDiscoveryPort);
                foreach (var probe in probes)
                {
                    try
                    {
                        await client.SendAsync(probe, probe.Length, target).ConfigureAwait(false);
                    }
                    catch (SocketException)
                    {
                        // No route to this one address; the rest are still probed.
                    }
                }
            }

            await foreach (var device in Receive(new List<UdpClient> { client }, timeout, cancellationToken).ConfigureAwait(false))
                yield return device;
        }

        private static IEnumerable<IPAddress> MulticastInterfaceAddresses()
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || !nic.SupportsMulticast ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Loopback || !nic.Supports(NetworkInterfaceComponent.IPv4))
                    continue;
                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.AddressFamily == AddressFamily.InterNetwork)
                        yield return ua.Address;
                }
            }
        }

        private static List<byte[]> Probes()
        {
            var list = new List<byte[]>();
            foreach (var type in ProbeTypes)
            {
                string xml =
                    "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                    "<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:a=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\"" +
                    " xmlns:d=\"http://schemas.xmlsoap.org/ws/2005/04/discovery\" xmlns:dn=\"http://www.onvif.org/ver10/network/wsdl\"" +
                    " xmlns:tds=\"http://www.onvif.org/ver10/device/wsdl\">" +
                    "<s:Header>" +
                    "<a:Action s:mustUnderstand=\"1\">http://schemas.xmlsoap.org/ws/2005/04/discovery/Probe</a:Action>" +
                    "<a:MessageID>urn:uuid:" + Guid.NewGuid() + "</a:MessageID>" +
                    "<a:ReplyTo><a:Address>http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous</a:Address></a:ReplyTo>" +
                    "<a:To s:mustUnderstand=\"1\">urn:schemas-xmlsoap-org:ws:2005:04:discovery</a:To>" +
                    "</s:Header>" +
                    "<s:Body><d:Probe><d:Types>" + type + "</d:Types></d:Probe></s:Body>" +
                    "</s:Envelope>";
                list.Add(Encoding.UTF8.GetBytes(xml));
            }
            return list;
        }

        /// <summary>
        /// Reads the answers on all sockets until the timeout, then closes them. A device that
        /// answers both probes from the same address is yielded once.
        /// </summary>
        private static async IAsyncEnumerable<DiscoveryDevice> Receive(List<UdpClient> clients, int timeout, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(TimeSpan.FromSeconds(Math.Max(1, timeout)));
            var channel = Channel.CreateUnbounded<DiscoveryDevice>();
            var readers = clients.Select(c => ReadAnswers(c, channel.Writer, cts.Token)).ToArray();
            _ = Task.WhenAll(readers).ContinueWith(_ => channel.Writer.TryComplete(), TaskScheduler.Default);

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                await foreach (var device in channel.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
                {
                    if (seen.Add(device.Address + "|" + device.EndpointReference + "|" + string.Join(" ", device.XAddresses)))
                        yield return device;
                }
            }
            finally
            {
                cts.Cancel();
                foreach (var c in clients)
                    c.Dispose();
            }
        }

        private static async Task ReadAnswers(UdpClient client, ChannelWriter<DiscoveryDevice> writer, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                UdpReceiveResult result;
                try
                {
                    result = await client.ReceiveAsync(token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    // An ICMP "port unreachable" from one probed address; keep listening.
                    continue;
                }
                foreach (var device in ParseProbeMatches(result.Buffer, result.RemoteEndPoint.Address))
                    writer.TryWrite(device);
            }
        }

        private static IEnumerable<DiscoveryDevice> ParseProbeMatches(byte[] buffer, IPAddress from)
        {
            XDocument doc;
            try
            {
                doc = XDocument.Parse(Encoding.UTF8.GetString(buffer));
            }
            catch (System.Xml.XmlException)
            {
                return Array.Empty<DiscoveryDevice>();
            }

            var devices = new List<DiscoveryDevice>();
            foreach (var match in doc.Descendants().Where(e => e.Name.LocalName == "ProbeMatch"))
            {
                var scopes = Words(Child(match, "Scopes"));
                devices.Add(new DiscoveryDevice
                {
                    Address = from.ToString(),
                    EndpointReference = Child(Child(match, "EndpointReference"), "Address")?.Value.Trim(),
                    Scopes = scopes,
                    XAddresses = Words(Child(match, "XAddrs")),
                    Mfr = ScopeValue(scopes, "onvif://www.onvif.org/name/"),
                    Model = ScopeValue(scopes, "onvif://www.onvif.org/hardware/"),
                });
            }
            return devices;
        }

        private static XElement Child(XElement parent, string localName) =>
            parent?.Elements().FirstOrDefault(e => e.Name.LocalName == localName);

        private static string[] Words(XElement element) =>
            element == null ? Array.Empty<string>() : element.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

        private static string ScopeValue(IEnumerable<string> scopes, string prefix)
        {
            var scope = scopes.FirstOrDefault(s => s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            return scope == null ? null : Uri.UnescapeDataString(scope.Substring(prefix.Length));
        }
    }
}
