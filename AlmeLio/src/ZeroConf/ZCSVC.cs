/*
 * Advertises this server over multicast DNS as an "_agentdvr._tcp" service on the machine's
 * non-loopback IPv4 addresses, with HTTPS and UNIQUEID properties. Init builds the multicast
 * service, discovery object and profile under _stateLock, and Cleanup tears them down. Ping is the
 * periodic driver: it first asks CheckNeedsRestart whether to rebuild, and otherwise re-announces
 * at most every 20 seconds on a background task. Network-change events only stamp a time, and Ping
 * later restarts when the address set really changed. Hearing its own name in mDNS answers feeds a
 * watchdog that restarts after 75 seconds of silence, with restarts throttled to one per 300
 * seconds.
 */
using AlmeLio.Utilities;
using Makaretu.Dns;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace AlmeLio.ZeroConf
{
    public static class ZCSVC
    {
        private static MulticastService MDNS;
        private static ServiceProfile SP;
        private static ServiceDiscovery SD = null;
        private static bool _created = false;
        private static readonly Lock _stateLock = new();
        private static bool _networkHooked = false;
        private static bool _initFailed = false;

        /// <summary>
        /// DateTime.MinValue means no network change is waiting to be checked.
        /// </summary>
        private static DateTime _pendingNetworkChange = DateTime.MinValue;
        private static DateTime _lastSelfHeard = DateTime.MinValue;
        /// <summary>
        /// Stays false until the service hears its own record, so the silence watchdog never fires
        /// where own answers are never seen.
        /// </summary>
        private static bool _selfHeardThisSession = false;
        /// <summary>
        /// Shared throttle for both failed-start retries and silence restarts.
        /// </summary>
        private static DateTime _lastWatchdogRestart = DateTime.MinValue;

        /// <summary>
        /// MinValue makes the first Ping after a start announce at once.
        /// </summary>
        static DateTime LastPing = DateTime.MinValue;
        /// <summary>
        /// Sorted address list advertised at start, compared against the current list after a
        /// network change.
        /// </summary>
        private static string _advertisedSignature = "";

        private const int NetworkChangeDebounceSeconds = 5;
        private const int SelfCheckTimeoutSeconds = 75;
        private const int WatchdogMinRestartIntervalSeconds = 300;

        public static void Init()
        {
            if (!Statics.Conf.EnableZeroConf)
                return;

            lock (_stateLock)
            {
                if (_created)
                    return;

                // Hooking happens before the try, so even a failed start keeps watching the
                // network, and the flag makes it happen once.
                HookNetworkChanges();

                try
                {
                    // The cast picks the constructor overload that takes an interface filter.
                    MDNS = new MulticastService((Func<IEnumerable<NetworkInterface>, IEnumerable<NetworkInterface>>)null) { UseIpv6 = false };

                    SD = new ServiceDiscovery(MDNS);

                    int port = Statics.LocalServerPort;
                    // For example, SSLServerPort 8443 with SSLOnly true advertises 8443, while
                    // SSLOnly false keeps LocalServerPort.
                    if (Statics.Conf.SSLServerPort > 0 && Statics.Conf.SSLOnly)
                        port = Statics.Conf.SSLServerPort;

                    IPAddress[] localIPs = GetIPv4Addresses();
                    _advertisedSignature = Signature(localIPs);

                    // No IPv4 addresses gives null instead of an empty array.
                    SP = new ServiceProfile(Statics.Conf.UniqueID, "_agentdvr._tcp", (ushort)port,
                        localIPs.Length == 0 ? null : localIPs);
                    // Uses the same condition as the port choice, written as lowercase "true" or
                    // "false".
                    SP.AddProperty("HTTPS", (Statics.Conf.SSLServerPort > 0 && Statics.Conf.SSLOnly).ToString().ToLowerInvariant());
                    SP.AddProperty("UNIQUEID", Statics.Conf.UniqueID.ToString().ToLowerInvariant());

                    SD.Advertise(SP);

                    MDNS.AnswerReceived += OnAnswerReceived;
                    MDNS.Start();

                    // Restarts the silence clock and requires a fresh self-hearing before the
                    // watchdog can fire again.
                    _lastSelfHeard = DateTime.UtcNow;
                    _selfHeardThisSession = false;

                    LastPing = DateTime.MinValue;
                    Logger.LogMessage("ZeroConf Service Started (" + string.Join(", ", AdvertisedAddresses()) + ")");

                    // Set only after every step succeeded, so a thrown exception leaves the
                    // service marked as not created.
                    _created = true;
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    // Releases partly built objects, and the failure flag lets CheckNeedsRestart
                    // schedule a retry.
                    Cleanup();
                    _initFailed = true;
                }
            }
        }

        public static void Ping()
        {
            if (!Statics.Conf.EnableZeroConf)
                return;

            string reason;
            // The check runs outside the lock, and a restart replaces this Ping's announce.
            if (CheckNeedsRestart(out reason))
            {
                Task.Run(() => Restart(reason));
                return;
            }

            bool doAnnounce = false;
            lock (_stateLock)
            {
                // For example, with LastPing at 10:00:00, a Ping at 10:00:15 skips and one at
                // 10:00:21 announces.
                if (LastPing < DateTime.UtcNow.AddSeconds(-20) && SD != null)
                {
                    LastPing = DateTime.UtcNow;
                    doAnnounce = true;
                }
            }

            if (doAnnounce)
                Task.Run(() => Announce());
        }

        private static void Announce()
        {
            try
            {
                lock (_stateLock)
                {
                    // Rechecked because a restart may have cleared the objects between Ping and
                    // this task.
                    if (_created && SD != null && SP != null)
                        SD.Announce(SP);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        public static void DeInit()
        {
            lock (_stateLock)
            {
                if (SD != null || MDNS != null)
                    Logger.LogMessage("Shutdown ZeroConf");
                Cleanup();
                // Clearing the failure flag stops the watchdog from retrying after a deliberate
                // shutdown, though the network hooks stay attached.
                _initFailed = false;
            }
        }

        private static void HookNetworkChanges()
        {
            if (_networkHooked)
                return;
            try
            {
                NetworkChange.NetworkAddressChanged += OnNetworkChanged;
                NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
                _networkHooked = true;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        private static void OnNetworkChanged(object sender, EventArgs e)
        {
            // Each event pushes the timestamp forward, so a burst of changes extends the
            // five-second settling wait.
            _pendingNetworkChange = DateTime.UtcNow;
        }

        private static void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            // Losing connectivity is ignored, and only regaining it counts as a change.
            if (e.IsAvailable)
                _pendingNetworkChange = DateTime.UtcNow;
        }

        private static void OnAnswerReceived(object sender, MessageEventArgs e)
        {
            try
            {
                var me = SP?.FullyQualifiedName;
                if (me == null)
                    return;
                // Matches any answer record named with this service's full name, or a PTR record
                // pointing to it.
                if (e.Message.Answers.Any(r => r.Name.Equals(me) || (r is PTRRecord ptr && ptr.DomainName.Equals(me))))
                {
                    _lastSelfHeard = DateTime.UtcNow;
                    _selfHeardThisSession = true;
                }
            }
            catch { }
        }

        // Called from Ping. Returns true when a restart is needed.
        private static bool CheckNeedsRestart(out string reason)
        {
            reason = null;
            DateTime now = DateTime.UtcNow;
            if (!_created)
            {
                // A failed start is retried at most once per watchdog interval.
                if (!_initFailed || now - _lastWatchdogRestart <= TimeSpan.FromSeconds(WatchdogMinRestartIntervalSeconds))
                    return false;
                // Cleared here so one failure yields one retry, and Init sets it again if that
                // fails too.
                _initFailed = false;
                _lastWatchdogRestart = now;
                reason = "retry after failed start";
                return true;
            }

            // 1) network topology changed (wifi reconnect with new IP, VPN toggle, etc.)
            if (_pendingNetworkChange != DateTime.MinValue)
            {
                // While settling, the silence check is skipped as well.
                if (now - _pendingNetworkChange < TimeSpan.FromSeconds(NetworkChangeDebounceSeconds))
                    return false; // still settling

                // Cleared before comparing, so the same event is not evaluated twice.
                _pendingNetworkChange = DateTime.MinValue;
                if (Signature(GetIPv4Addresses()) != _advertisedSignature)
                {
                    reason = "network change";
                    return true;
                }
                // same addresses after the event — no restart needed
            }

            // 2) own announcements are no longer heard
            if (_selfHeardThisSession
                && now - _lastSelfHeard > TimeSpan.FromSeconds(SelfCheckTimeoutSeconds)
                && now - _lastWatchdogRestart > TimeSpan.FromSeconds(WatchdogMinRestartIntervalSeconds))
            {
                // For example, own record last heard 80 seconds ago and last restart 400 seconds
                // ago gives a restart.
                _lastWatchdogRestart = now;
                reason = $"own announcement not heard for {(int)(now - _lastSelfHeard).TotalSeconds}s";
                return true;
            }

            return false;
        }

        private static void Restart(string reason)
        {
            try
            {
                Logger.LogMessage("ZeroConf: restarting advertiser (" + reason + ")");
                lock (_stateLock)
                {
                    // Only Cleanup runs under this lock, and Init then takes the lock itself.
                    Cleanup();
                }
                Init();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        private static IPAddress[] GetIPv4Addresses()
        {
            try
            {
                // Collects addresses from interfaces that are up and not loopback, dropping
                // duplicates. Any failure yields an empty list.
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(ni => ni.OperationalStatus == OperationalStatus.Up
                        && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
                    .Select(ua => ua.Address)
                    .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                    .Distinct()
                    .ToArray();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                return Array.Empty<IPAddress>();
            }
        }

        private static string Signature(IPAddress[] addresses) =>
            string.Join(",", addresses.Select(a => a.ToString()).OrderBy(s => s, StringComparer.Ordinal));

        private static string[] AdvertisedAddresses()
        {
            try
            {
                // Reads the A records the profile built, used only for the start-up log line.
                return SP?.Resources.OfType<AddressRecord>().Select(a => a.Address.ToString()).ToArray()
                       ?? Array.Empty<string>();
            }
            catch { return Array.Empty<string>(); }
        }

        private static void Cleanup()
        {
            // Callers hold _stateLock. Each step has its own try, so one failing dispose does not
            // skip the rest.
            _created = false;
            if (SD != null)
            {
                try { SD.Unadvertise(); } catch (Exception ex) { Logger.LogException(ex); }
                try { SD.Dispose(); } catch (Exception ex) { Logger.LogException(ex); }
                SD = null;
            }
            SP = null;
            if (MDNS != null)
            {
                // Unhooked before stopping, so a late answer cannot reach the handler during
                // teardown.
                try { MDNS.AnswerReceived -= OnAnswerReceived; } catch { }
                try { MDNS.Stop(); } catch (Exception ex) { Logger.LogException(ex); }
                try { MDNS.Dispose(); } catch (Exception ex) { Logger.LogException(ex); }
                MDNS = null;
            }
        }
    }
}
