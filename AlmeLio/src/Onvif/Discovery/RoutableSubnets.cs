using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace AlmeLio.Onvif
{
    /// <summary>
    /// The IPv4 subnets (/24) that the WS-Discovery multicast probe does not reach but a unicast
    /// probe can: those of this machine's tunnel and point-to-point interfaces (VPN) and those a
    /// device answered from that are not attached to a multicast-capable interface here (reached
    /// through a router). A full sweep probes each of their hosts; a light probe only the hosts
    /// that answered before. A learned subnet that stays silent for a run of full sweeps is dropped.
    /// </summary>
    public static class RoutableSubnets
    {
        // Full sweeps in a row with no answer before a learned subnet is dropped.
        private const int MaxMissedSweeps = 10;
        private static readonly Lock _lock = new();
        // Learned subnet (network address) -> full sweeps in a row that it gave no answer.
        private static readonly Dictionary<uint, int> _learned = new();
        // Hosts that answered, for the light probe.
        private static readonly HashSet<uint> _answeredHosts = new();

        /// <summary>Notes a device that answered at this address.</summary>
        public static void MarkProductive(IPAddress address)
        {
            if (address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(address))
                return;
            uint a = ToUInt(address);
            using (_lock.EnterScope())
            {
                _answeredHosts.Add(a);
                _learned[a & 0xFFFFFF00] = 0;
            }
        }

        /// <summary>
        /// The addresses to unicast-probe, at most <paramref name="max"/>: every host of each
        /// subnet for a full sweep, else only the hosts that answered before. This machine's own
        /// addresses and the subnets the multicast probe covers are left out.
        /// </summary>
        public static IList<IPAddress> GetCandidateProbeAddresses(bool full, int max)
        {
            var own = new HashSet<uint>();
            var multicastNets = new HashSet<uint>();
            var nets = new HashSet<uint>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                bool tunnel = !nic.SupportsMulticast || nic.NetworkInterfaceType is NetworkInterfaceType.Tunnel or NetworkInterfaceType.Ppp;
                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;
                    uint a = ToUInt(ua.Address);
                    own.Add(a);
                    (tunnel ? nets : multicastNets).Add(a & 0xFFFFFF00);
                }
            }

            var result = new List<IPAddress>();
            using (_lock.EnterScope())
            {
                nets.UnionWith(_learned.Keys);
                nets.ExceptWith(multicastNets);
                if (full)
                {
                    foreach (uint net in nets.OrderBy(n => n))
                    {
                        for (uint host = 1; host < 255 && result.Count < max; host++)
                        {
                            if (!own.Contains(net | host))
                                result.Add(FromUInt(net | host));
                        }
                    }
                }
                else
                {
                    foreach (uint a in _answeredHosts.Where(h => nets.Contains(h & 0xFFFFFF00)).OrderBy(h => h).Take(max))
                        result.Add(FromUInt(a));
                }
            }
            return result;
        }

        /// <summary>
        /// Takes the result of a probe of <paramref name="candidates"/>: hosts that did not answer
        /// leave the light probe, and a learned subnet none of whose hosts answered in a full sweep
        /// counts one more miss.
        /// </summary>
        public static void MarkMissed(IList<IPAddress> candidates, HashSet<string> answered)
        {
            using (_lock.EnterScope())
            {
                foreach (var subnet in candidates.GroupBy(c => ToUInt(c) & 0xFFFFFF00))
                {
                    bool any = false;
                    foreach (var c in subnet)
                    {
                        if (answered.Contains(c.ToString()))
                            any = true;
                        else
                            _answeredHosts.Remove(ToUInt(c));
                    }
                    // A light probe covers only a few hosts of a subnet, so only a full sweep
                    // (all 254 hosts) can show a subnet silent.
                    if (any || !_learned.TryGetValue(subnet.Key, out int misses) || subnet.Count() < 254)
                        continue;
                    if (misses + 1 >= MaxMissedSweeps)
                        _learned.Remove(subnet.Key);
                    else
                        _learned[subnet.Key] = misses + 1;
                }
            }
        }

        internal static uint ToUInt(IPAddress a)
        {
            var b = a.GetAddressBytes();
            return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
        }

        internal static IPAddress FromUInt(uint a) =>
            new IPAddress(new[] { (byte)(a >> 24), (byte)(a >> 16), (byte)(a >> 8), (byte)a });
    }
}
