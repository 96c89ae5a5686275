/*
 * Finds ONVIF cameras on the network and turns the results into a JSON option list for a picker.
 * Discover runs a multicast probe and, when there are candidates, a unicast probe of routable
 * subnets at the same time. It merges their answers by device service address and replaces the
 * shared device list under a lock. DiscoveredDevicesJSON reads a copy of that list, builds an HTML
 * label for each address, flags hosts already used by other controls, and sorts them numerically
 * by IPv4 address. A semaphore lets only one Discover run at a time, and an 8-second throttle
 * skips repeat calls unless they are forced. The WS-Discovery Hello listener and the mDNS browser
 * raise DeviceAnnounced so subscribers can react to newly announced cameras.
 */
using AlmeLio.Objects;
using AlmeLio.Utilities;
using Makaretu.Dns;
using OnvifDiscovery;
using OnvifDiscovery.Exceptions;
using OnvifDiscovery.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AlmeLio.Onvif
{
    public static class Discovery
    {
        /// <summary>
        /// Replaced as a whole by Discover and never changed in place; both the swap and the reads
        /// happen under _lock.
        /// </summary>
        private static List<DiscoveryDevice> _discoveredDevices = new();
        private static readonly Lock _lock = new();
        /// <summary>
        /// Last known interface state, so the change message is logged once per transition rather
        /// than on every run.
        /// </summary>
        private static bool _noInterfaces;
        /// <summary>
        /// Created lazily on the first Discover and reused after that.
        /// </summary>
        private static OnvifDiscovery.Discovery? _onvifDiscovery = null;
        public static List<DiscoveryDevice> DiscoveredDevices
        {
            get
            {
                using var _ = _lock.EnterScope();
                // Returns a copy, so callers can enumerate it while Discover swaps in a new list.
                return _discoveredDevices.ToList();
            }
        }

        /// <summary>
        /// Each absolute XAddress of each device becomes one {"original","display"} object. lc
        /// selects the localized "In use" text, and exclude is a control left out of the in-use
        /// check.
        /// </summary>
        public static string DiscoveredDevicesJSON(string? lc = null, IAgentControl? exclude = null)
        {
            // Keeps an address reported by two devices, or twice by one device, from appearing
            // twice.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var items = new List<(long hostKey, string host, int port, string json)>();
            var controls = Statics.Controls;
            string syncedLabel = LocRm.GetString("inuse", lc, "In use");
            foreach (var d in DiscoveredDevices)
            {
                if (d == null) continue;
                foreach (var raw in d.XAddresses!)
                {
                    // Entries that don't parse as absolute URIs are dropped silently.
                    if (!Uri.TryCreate(raw?.ToString(), UriKind.Absolute, out var uri)) continue;
                    if (!seen.Add(uri.ToString())) continue;
                    // Names of the other controls whose saved ServiceURL points at this host; a
                    // non-empty result adds the "In use" badge, with the names as its tooltip.
                    var names = controls.Where(p => p != exclude && HostMatches(p.ServiceURL, uri.Host))
                        .Select(p => p.ObjectName).Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList();
                    // Label: "Mfr (Model)", falling back to whichever is present, else the host.
                    string mfr = WebUtility.HtmlEncode(d.Mfr?.Trim() ?? "");
                    // Every part is HTML-encoded before it goes into the markup, because the
                    // manufacturer and model are text taken from the device.
                    string model = WebUtility.HtmlEncode(d.Model?.Trim() ?? "");
                    string label = mfr.Length > 0 && model.Length > 0 ? $"{mfr} ({model})" : mfr.Length > 0 ? mfr : model.Length > 0 ? model : WebUtility.HtmlEncode(uri.Host);
                    string sub = WebUtility.HtmlEncode(uri.IsDefaultPort ? uri.Host : $"{uri.Host}:{uri.Port}");
                    string syncedBadge = "";
                    if (names.Count > 0)
                        syncedBadge = $"<span class=\"badge ms-3 align-self-center\" style=\"background-color:rgba(0,0,0,.2);border:1px solid rgba(255,255,255,.25)\" title=\"{WebUtility.HtmlEncode(string.Join(", ", names))}\"><i class=\"fa fa-check me-1\"></i>{WebUtility.HtmlEncode(syncedLabel)}</span>";
                    string display = "<div class=\"d-flex align-items-center text-start\" title=\"" + WebUtility.HtmlEncode(raw) + "\">" +
                        "<div><div>" + label + "</div><div class=\"small\" style=\"opacity:.75\">" + sub + "</div></div>" +
                        syncedBadge + "</div>";
                    // Serialize escapes both strings into valid JSON string literals inside the
                    // hand-built object.
                    string option = "{\"original\":" + JsonSerializer.Serialize(raw!) + ",\"display\":" + JsonSerializer.Serialize(display) + "}";
                    items.Add((HostSortKey(uri.Host), uri.Host, uri.Port, option));
                }
            }
            // IP order: numeric, 1.2.3.10 after 1.2.3.9 rather than after 1.2.3.1.
            var ordered = items.OrderBy(e => e.hostKey).ThenBy(e => e.host, StringComparer.OrdinalIgnoreCase).ThenBy(e => e.port).Select(e => e.json);
            // With no devices, this returns "[]".
            return "[" + string.Join(",", ordered) + "]";
        }

        /// <summary>
        /// IPv4 address as a sortable number; anything that isn't one sorts last with a string tie-break.
        /// </summary>
        private static long HostSortKey(string host)
        {
            if (IPAddress.TryParse(host, out var ip))
            {
                var b = ip.GetAddressBytes();
                // Only IPv4 has four bytes; IPv6 addresses fall through to long.MaxValue.
                if (b.Length == 4)
                    return (((long)b[0]) << 24) | ((long)b[1] << 16) | ((long)b[2] << 8) | b[3];
            }
            // Host names and IPv6 addresses all tie here, so the host-string ThenBy decides their
            // order.
            return long.MaxValue;
        }

        /// <summary>
        /// True when a control's saved ONVIF address refers to this discovered host, matching on the
        /// URL's host, or on a substring when the address isn't an absolute URL.
        /// </summary>
        private static bool HostMatches(string? serviceURL, string host)
        {
            if (string.IsNullOrEmpty(serviceURL))
                return false;
            if (Uri.TryCreate(serviceURL, UriKind.Absolute, out var u))
                return string.Equals(u.Host, host, StringComparison.OrdinalIgnoreCase);
            return serviceURL.Contains(host, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Concurrent callers wait their turn instead of being turned away; the throttle below then
        /// decides whether a waiting call still probes.
        /// </summary>
        private static readonly SemaphoreSlim _discoverSem = new(1, 1);
        private static DateTime _lastDiscover = DateTime.MinValue;
        private static DateTime _lastFullSweep = DateTime.MinValue;
        /// <summary>True when at least the given interval has passed since the last full sweep.</summary>
        public static bool FullSweepDue(TimeSpan minInterval) => DateTime.UtcNow - _lastFullSweep >= minInterval;
        /// <summary>
        /// Runs a multicast ONVIF probe, plus a unicast probe of the routable subnet candidates.
        /// </summary>
        /// <param name="fullSweep">
        ///         When true, the unicast probe covers the full candidate set with a longer window.
        ///         False keeps the periodic cycle cheap with a short unicast window.
        /// </param>
        public static async Task Discover(int timeout = 5, bool force = false, bool fullSweep = true)
        {
            await _discoverSem.WaitAsync().ConfigureAwait(false);
            try
            {
                // _lastDiscover is set only after a run completes without an exception, so a
                // failed run doesn't block the next call.
                if (!force && (DateTime.UtcNow - _lastDiscover) < TimeSpan.FromSeconds(8))
                {
                    return; // throttle
                }
                _onvifDiscovery ??= new OnvifDiscovery.Discovery();
                // Both Collect calls write into this dictionary at the same time, hence the locks
                // around it.
                var byAddress = new Dictionary<string, DiscoveryDevice>(StringComparer.OrdinalIgnoreCase);
                bool noInterfaces = false;
                async Task Collect(IAsyncEnumerable<DiscoveryDevice> source)
                {
                    try
                    {
                        await foreach (var device in source.ConfigureAwait(false))
                        {
                            // Key by the actual ONVIF device service address, removing duplicates caused by multi-interface nodes
                            var key = device.XAddresses.FirstOrDefault() ?? device.Address;
                            // A device with neither an XAddress nor an Address has no key and is
                            // skipped.
                            if (string.IsNullOrEmpty(key)) continue;
                            lock (byAddress) byAddress![key] = device;
                            // It answered, so treat its subnet as productive
                            if (IPAddress.TryParse(device.Address, out var reportedIp))
                                RoutableSubnets.MarkProductive(reportedIp);
                        }
                    }
                    catch (DiscoveryException) { noInterfaces = true; }
                }
                var sweepTasks = new List<Task>
                {
                    Collect(_onvifDiscovery.DiscoverAsync(timeout)),
                };
                // Also unicast-probe the routable subnets (VPN/site-to-site), so cameras that never
                // answer the link-local multicast are found.
                var candidates = RoutableSubnets.GetCandidateProbeAddresses(fullSweep, 4096);
                if (candidates.Count > 0)
                {
                    Logger.LogDebug($"[devices] ONVIF unicast {(fullSweep ? "sweep" : "light probe")}: {candidates.Count} candidate addresses", null, nameof(Discover));
                    // The full sweep scales its collection window with the number of candidates;
                    // the light probe stays short.
                    int unicastSec = fullSweep
                        ? Math.Max(timeout, Math.Clamp(8 + (Math.Max(0, candidates.Count - 1024) + 255) / 256 * 2, 8, 20))
                        : 3;
                    sweepTasks.Add(Collect(_onvifDiscovery.DiscoverUnicastAsync(candidates, unicastSec)));
                }
                // Waits for both collection windows; the multicast one lasts timeout seconds, the
                // unicast one unicastSec.
                await Task.WhenAll(sweepTasks).ConfigureAwait(false);
                if (noInterfaces != _noInterfaces)
                {
                    _noInterfaces = noInterfaces;
                    // Log only on change
                    Logger.LogMessage(noInterfaces
                        ? "[devices] ONVIF discovery: no usable network interface, multicast probe skipped until one comes up"
                        : "[devices] ONVIF discovery: network interface available, multicast probe resumed");
                }
                List<DiscoveryDevice> result;
                lock (byAddress) result = byAddress.Values.ToList();
                using (_lock.EnterScope())
                {
                    // The list is replaced, not merged, so a device that stayed silent this run
                    // drops out of it.
                    _discoveredDevices = result;
                }
                // Tell the subnet tracker which probed addresses got no answer.
                if (candidates.Count > 0 && !noInterfaces)
                {
                    // Matched against each device's reported Address; devices without one
                    // contribute an empty string.
                    var answered = new HashSet<string>(result.Select(d => d.Address ?? ""), StringComparer.Ordinal);
                    RoutableSubnets.MarkMissed(candidates, answered);
                }
                _lastDiscover = DateTime.UtcNow;
                // A light probe never moves _lastFullSweep, so FullSweepDue keeps reporting a full
                // sweep as due.
                if (fullSweep) _lastFullSweep = _lastDiscover;
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed; the timestamps stay unchanged, so the throttle
                // won't suppress the next attempt.
                Logger.LogException(e);
            }
            finally
            {
                // Released in finally, so a failed run can't leave later callers waiting forever.
                _discoverSem.Release();
            }
        }

        public static event Action? DeviceAnnounced;
        private static WsDiscoveryListener? _announcementListener;
        public static void StartAnnouncementListener()
        {
            // Repeat calls do nothing once a listener exists.
            if (_announcementListener != null) return;
            // ONVIF WS-Discovery: cameras announce themselves over UDP multicast on 3702.
            // Treat any Hello as a signal to re-discover.
            try
            {
                _announcementListener = new WsDiscoveryListener();
                _announcementListener.HelloReceived += () =>
                {
                    Logger.LogDebug("[devices] ONVIF WS-Discovery Hello received");
                    // Fires on every Hello, without the per-instance deduplication the mDNS path
                    // uses.
                    DeviceAnnounced?.Invoke();
                };
                _announcementListener.Start();
                Logger.LogMessage("[devices] ONVIF Hello listener " + (_announcementListener.IsListening
                    ? "bound on :3702"
                    : "NOT listening (could not bind :3702)"));
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, null, nameof(StartAnnouncementListener));
            }
        }
        private static MulticastService? _mdns;
        private static ServiceDiscovery? _mdnsDiscovery;
        /// <summary>
        /// ONVIF instance names seen so far, so each instance raises DeviceAnnounced only on its
        /// first announcement.
        /// </summary>
        private static readonly HashSet<string> _seenMdnsOnvif = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Lock _mdnsLock = new();
        public static void StartMdnsBrowser()
        {
            if (_mdns != null) return;
            try
            {
                // Uses IPv4 only.
                _mdns = new MulticastService { UseIpv6 = false };
                _mdnsDiscovery = new ServiceDiscovery(_mdns);
                _mdnsDiscovery.ServiceInstanceDiscovered += (s, e) =>
                {
                    try
                    {
                        string inst = e.ServiceInstanceName.ToString();
                        // Instances of other service types are ignored.
                        if (!inst.Contains("_onvif._tcp", StringComparison.OrdinalIgnoreCase)) return;
                        bool isNew;
                        using (_mdnsLock.EnterScope()) isNew = _seenMdnsOnvif.Add(inst);
                        if (isNew)
                        {
                            Logger.LogMessage($"[devices] ONVIF mDNS service announced: {inst}");
                            DeviceAnnounced?.Invoke();
                        }
                    }
                    catch (Exception ex) { Logger.LogException(ex); }
                };
                // Queries again on every interface the service detects, so interfaces that come up
                // later are also browsed.
                _mdns.NetworkInterfaceDiscovered += (s, e) =>
                {
                    try
                    {
                        _mdnsDiscovery.QueryServiceInstances("_onvif._tcp");
                    }
                    catch (Exception ex) { Logger.LogException(ex); }
                };
                _mdns.Start();
                Logger.LogMessage($"[devices] ONVIF mDNS browser started (_onvif._tcp)");
            }
            catch (Exception e)
            {
                // A failure to start is logged; _mdns may already be set by then, in which case
                // later calls return early.
                Logger.LogException(e);
            }
        }
    }
}
