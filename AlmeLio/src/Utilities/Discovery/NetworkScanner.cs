using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using AlmeLio.Onvif;

namespace AlmeLio.Utilities.Discovery
{
    /// <summary>
    /// One web server a network scan found.
    /// </summary>
    public class DeviceFoundEventArgs : EventArgs
    {
        public DeviceFoundEventArgs(ConfigurationData.device device)
        {
            Device = device;
        }

        public ConfigurationData.device Device { get; }
    }

    /// <summary>
    /// Looks for web servers (cameras, recorders and other devices with a web page) on the IPv4
    /// subnets of this machine's network interfaces. Each host of a subnet is tried on the usual
    /// camera web ports; a port that accepts a connection and answers an HTTP request is reported
    /// through DeviceFound with the host name, address, port and the Server header. ScanFinished
    /// is raised once every host has been tried or the scan was stopped.
    /// </summary>
    public class NetworkScanner
    {
        private static readonly int[] WebPorts = { 80, 81, 88, 443, 8000, 8080, 8081, 8443 };
        private const int ConnectTimeoutMs = 800;
        private const int RequestTimeoutMs = 3000;
        // A wider subnet is scanned as the /22 around this machine's own address.
        private const int MinPrefixLength = 22;

        private readonly int _parallel;
        private readonly Lock _foundLock = new();
        private CancellationTokenSource _cts;
        private volatile bool _running;

        /// <param name="parallel">How many connections are tried at the same time.</param>
        public NetworkScanner(int parallel)
        {
            _parallel = Math.Max(1, parallel);
        }

        public event EventHandler<DeviceFoundEventArgs> DeviceFound;
        public event EventHandler ScanFinished;

        public bool Running => _running;

        /// <summary>
        /// Starts a scan in the background; a scan that is running already goes on.
        /// </summary>
        public void Scan()
        {
            if (_running)
                return;
            _running = true;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            _ = Task.Run(async () =>
            {
                try
                {
                    await ScanHosts(LocalHosts(), token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, null, nameof(NetworkScanner));
                }
                finally
                {
                    _running = false;
                    ScanFinished?.Invoke(this, EventArgs.Empty);
                }
            });
        }

        public void Stop()
        {
            _cts?.Cancel();
        }

        /// <summary>
        /// The scan at start-up: its devices become the network device list the add-device
        /// wizard offers.
        /// </summary>
        public static async Task Run()
        {
            var found = new List<ConfigurationData.device>();
            var scanner = new NetworkScanner(30);
            var done = new TaskCompletionSource();
            scanner.DeviceFound += (_, e) => found.Add(e.Device);
            scanner.ScanFinished += (_, _) => done.TrySetResult();
            scanner.Scan();
            await done.Task.ConfigureAwait(false);
            Statics.NetworkDeviceList = new ConfigurationData.devices { device = found };
            Logger.LogMessage($"Network scan found {found.Count} web servers", null, nameof(NetworkScanner));
        }

        private async Task ScanHosts(IEnumerable<IPAddress> hosts, CancellationToken token)
        {
            var targets = hosts.SelectMany(h => WebPorts.Select(p => (Host: h, Port: p)));
            await Parallel.ForEachAsync(targets, new ParallelOptions { MaxDegreeOfParallelism = _parallel, CancellationToken = token },
                async (t, ct) =>
                {
                    var device = await Probe(t.Host, t.Port, ct).ConfigureAwait(false);
                    if (device == null)
                        return;
                    // One at a time, so handlers can add to a plain list.
                    using (_foundLock.EnterScope())
                        DeviceFound?.Invoke(this, new DeviceFoundEventArgs(device));
                }).ConfigureAwait(false);
        }

        /// <summary>
        /// The hosts of the subnets of every interface that is up (loopback only as its own
        /// address), this machine's own addresses included.
        /// </summary>
        private static List<IPAddress> LocalHosts()
        {
            var hosts = new List<IPAddress>();
            var seen = new HashSet<uint>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up)
                    continue;
                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;
                    uint own = RoutableSubnets.ToUInt(ua.Address);
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    {
                        if (seen.Add(own))
                            hosts.Add(ua.Address);
                        continue;
                    }
                    int prefix = Math.Max(MinPrefixLength, Math.Min(30, ua.PrefixLength));
                    uint mask = uint.MaxValue << (32 - prefix);
                    uint network = own & mask;
                    uint broadcast = network | ~mask;
                    for (uint a = network + 1; a < broadcast; a++)
                    {
                        if (seen.Add(a))
                            hosts.Add(RoutableSubnets.FromUInt(a));
                    }
                }
            }
            return hosts;
        }

        private static async Task<ConfigurationData.device> Probe(IPAddress host, int port, CancellationToken token)
        {
            using (var tcp = new TcpClient())
            {
                using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                connectCts.CancelAfter(ConnectTimeoutMs);
                try
                {
                    await tcp.ConnectAsync(host, port, connectCts.Token).ConfigureAwait(false);
                }
                catch (Exception) when (!token.IsCancellationRequested)
                {
                    return null;
                }
            }

            string server;
            bool secure = port == 443 || port == 8443;
            try
            {
                using var client = new ImpatientHttpClient(RequestTimeoutMs, null, true);
                using var response = await client.GetAsync(new UriBuilder(secure ? "https" : "http", host.ToString(), port, "/").Uri,
                    HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
                server = response.Headers.Server.ToString();
            }
            catch (Exception) when (!token.IsCancellationRequested)
            {
                // The port is open but no web server answered.
                return null;
            }

            string hostname = host.ToString();
            try
            {
                using var dnsCts = CancellationTokenSource.CreateLinkedTokenSource(token);
                dnsCts.CancelAfter(RequestTimeoutMs);
                var entry = await Dns.GetHostEntryAsync(host.ToString(), dnsCts.Token).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(entry.HostName))
                    hostname = entry.HostName;
            }
            catch (Exception) when (!token.IsCancellationRequested)
            {
            }

            return new ConfigurationData.device { hostname = hostname, ipaddress = host.ToString(), port = port, webserver = server };
        }
    }
}
