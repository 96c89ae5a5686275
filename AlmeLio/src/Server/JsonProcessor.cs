using AlmeLio;
using AlmeLio.NDI;
using AlmeLio.Objects;
using AlmeLio.Utilities;
using PuppeteerSharp;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace AlmeLio.Server
{
    public static partial class JsonProcessor
    {
        #region technical

        /// <summary>
        /// Provides a list of supported HTTP verbs for web camera functions
        /// </summary>
        /// <returns></returns>
        static string GetHTTPVerbsList()
        {
            string[] l = new string[] { "GET", "POST", "PUT", "PATCH", "DELETE" };
            string r = "";
            r = l.Aggregate(r, (current, f) => current + string.Format(optionTemplate,
                JsonSerializer.Serialize(f),
                JsonSerializer.Serialize(f)
                ));
            // Any commas left at either end of the joined options are removed.
            return r.Trim(',');
        }

        /// <summary>
        /// Returns a list of files as options in the form   text:xxx.ext, value: xxx.ext
        /// </summary>
        /// <param name="folder">the folder</param>
        /// <param name="relPath">extra relative path</param>
        /// <param name="filter">extension filters to be included, all extensions begin with a period</param>
        /// <param name="languageCode">language code, for no-option text</param>
        /// <returns></returns>
        static string GetFileOptionsList(string folder, string relPath, string filter, string languageCode)
        {
            // Listing a missing folder creates it and returns only the optional "none" entry.
            if (!Directory.Exists(folder + relPath))
                Directory.CreateDirectory(folder + relPath);
            DirectoryInfo d = new DirectoryInfo(folder + relPath);
            FileInfo[] fc = d.GetFiles();
            // An empty filter keeps every file. Otherwise the extension is looked up as a
            // case-sensitive substring of the filter string, e.g. ".mp4" is found in ".mp4,.avi".
            if (filter != "")
            {
                fc = [.. fc.Where((file) => filter.Contains(file.Extension))];
            }
            fc = [.. fc.OrderBy(p => p.Name)];
            string r = "";
            // An empty language code omits the "none" option. Otherwise it comes first, with an
            // empty value.
            if (languageCode != "")
            {
                r += string.Format(optionTemplate, JsonSerializer.Serialize(LocRm.GetString("json.none", languageCode)), "\"\"");
            }
            // The text shown is the name without extension, and the value is the full file name.
            r = fc.Aggregate(r, (current, f) => current + string.Format(optionTemplate,
                JsonSerializer.Serialize(Path.GetFileNameWithoutExtension(f.Name)),
                JsonSerializer.Serialize(f.Name)
                ));
            return r.Trim(',');
        }

        /// <summary>
        /// Provides a list of zones of the camera, for the region combobox
        /// </summary>
        /// <returns></returns>
        static string GetAreaList(Objects.Camera? cam)
        {
            string r = "";
            // A null camera, or any missing link in the chain, gives an empty list.
            if (cam?.CameraObject?.detector?.zonemaps?.entries != null)
            {
                foreach (var p in cam.CameraObject.detector.zonemaps.entries)
                {
                    r += string.Format(optionTemplate,
                        JsonSerializer.Serialize(p.name),
                        JsonSerializer.Serialize(p.id)
                        );
                }
            }
            return r.Trim(',');
        }

        /// <summary>
        /// Returns an empty CommandResult without reading any of its arguments.
        /// </summary>
        private static async Task<CommandResult> LoadDiscovery(string command, int oid, int ot, string lc, string fullcmd, string data, WebRTC.RTCSession session, IAgentControl io)
        {
            await Task.CompletedTask.ConfigureAwait(false);
            return new CommandResult();
        }
        #endregion

        #region Device discovery (periodic re-discovery + change notifications)

        // Pure "json" enumerators: read each subsystem's own state, no side effects.
        // Disk/known-device persistence is separate. Call sites compose these.
        /// <summary>
        /// Extracts the human-readable device name from WS-Discovery Probe Match scopes.
        /// ONVIF cameras advertise: onvif://www.onvif.org/name/Foscam%20FI9816P
        /// Returns "" if no name scope found.
        /// </summary>
        private static string ParseOnvifNameScope(IEnumerable<string?>? scopes)
        {
            if (scopes == null) return "";
            foreach (var scope in scopes)
            {
                // The first non-empty name scope wins. Everything after "/name/" is unescaped and
                // trimmed, e.g. "Foscam%20FI9816P" becomes "Foscam FI9816P".
                if (string.IsNullOrEmpty(scope)) continue;
                int idx = scope.IndexOf("/name/", StringComparison.OrdinalIgnoreCase);
                if (idx >= 0)
                {
                    string raw = scope.Substring(idx + "/name/".Length);
                    string decoded = System.Uri.UnescapeDataString(raw).Trim();
                    if (!string.IsNullOrEmpty(decoded)) return decoded;
                }
            }
            return "";
        }

        private static void AddHostFrom(string? field, HashSet<string> hosts)
        {
            if (string.IsNullOrWhiteSpace(field)) return;
            Uri? u;
            if (!Uri.TryCreate(field, UriKind.Absolute, out u))
                Uri.TryCreate("http://" + field, UriKind.Absolute, out u);
            // A URI that parses but has no host, such as a local file path, adds nothing.
            if (u != null && !string.IsNullOrEmpty(u.Host)) hosts.Add(u.Host);
        }

        private static HashSet<string> ExistingCameraHosts()
        {
            var hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Built lazily, so NDI discovery is queried at most once per call, and only when an
            // NDI camera is configured.
            Dictionary<string, string>? ndiByName = null; // NDI source name -> resolved IP
            foreach (var c in Statics.Controls)
            {
                if (c is not Objects.Camera cam) continue;
                var s = cam.CameraObject?.settings;
                if (s == null) continue;
                AddHostFrom(s.onvifident, hosts);
                AddHostFrom(s.substream, hosts);
                AddHostFrom(s.mainstream, hosts);
                AddHostFrom(s.substreamoverride, hosts);
                AddHostFrom(s.mainstreamoverride, hosts);
                AddHostFrom(s.videosourcestring, hosts);
                // NDI cameras have no usable IP on the camera config itself (the substream is
                // the source NAME). Resolve through the discovered NDI name -> IP map.
                if (s.sourceindex == (int)Enums.DeviceTypesVideo.NDI && !string.IsNullOrEmpty(s.substream))
                {
                    if (ndiByName == null)
                    {
                        ndiByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var (name, ip) in AlmeLio.NDI.Helper.DiscoveredSources())
                            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(ip))
                                ndiByName[name] = ip;
                    }
                    if (ndiByName.TryGetValue(s.substream, out var sourceIp))
                        hosts.Add(sourceIp);
                }
            }
            return hosts;
        }

        private static HashSet<string> ExistingCameraUuids()
        {
            var uuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in Statics.Controls)
            {
                if (c is not Objects.Camera cam) continue;
                var s = cam.CameraObject?.settings;
                if (s == null) continue;
                // Cameras without a deviceuuid contribute nothing.
                if (!string.IsNullOrEmpty(s.deviceuuid)) uuids.Add(s.deviceuuid);
            }
            return uuids;
        }

        private static List<DiscoveredCandidate> EnumerateOnvifCandidates(bool excludeKnown)
        {
            DiscoveredCandidate? c;
            var list = new List<DiscoveredCandidate>();
            var seenHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string>? existingHosts = excludeKnown ? ExistingCameraHosts() : null;
            HashSet<string>? existingUuids = excludeKnown ? ExistingCameraUuids() : null;

            foreach (var d in Onvif.Discovery.DiscoveredDevices)
            {
                if (d?.XAddresses == null) continue;
                foreach (var xa in d.XAddresses)
                {
                    var url = xa?.ToString();
                    if (string.IsNullOrEmpty(url)) continue;
                    Uri? u;
                    if (!Uri.TryCreate(url, UriKind.Absolute, out u)) continue;
                    // The host is marked as seen before the known checks. Later XAddresses on the
                    // same host are skipped even when the first one was excluded. Only the first
                    // address per host becomes a candidate.
                    if (!seenHosts.Add(u.Host)) continue;
                    c = new DiscoveredCandidate
                    {
                        Type = Enums.DeviceTypesVideo.ONVIF,
                        Url = url,
                        Host = u.Host,
                        Ip = d.Address ?? "",
                        Name = ParseOnvifNameScope(d.Scopes),
                        Uuid = d.EndpointReference ?? "",
                    };
                    if (excludeKnown)
                    {
                        // An empty UUID never counts as a match. A device is known by UUID, by
                        // host, or by its reported address.
                        bool uuidKnown = !string.IsNullOrEmpty(c.Uuid) && existingUuids!.Contains(c.Uuid);
                        bool hostKnown = existingHosts!.Contains(c.Host) ||
                                        (!string.IsNullOrEmpty(c.Ip) && existingHosts.Contains(c.Ip));
                        if (uuidKnown || hostKnown) continue;
                        // Any stored verdict, whatever its status, keeps the device out of the
                        // list.
                        if (KnownStatus(c.Fingerprint) != null) continue;
                    }
                    list.Add(c);
                }
            }
            return list;
        }

        private static HashSet<string> ExistingSubstreams(Enums.DeviceTypesVideo type)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var ctrl in Statics.Controls)
            {
                if (ctrl is not Objects.Camera cam) continue;
                var sr = cam.CameraObject?.settings;
                if (sr == null || sr.sourceindex != (int)type) continue;
                // Only cameras of the given source type are included, keyed by their substream,
                // which is the NDI source name or the local device moniker.
                if (!string.IsNullOrEmpty(sr.substream)) set.Add(sr.substream);
            }
            return set;
        }

        private static List<DiscoveredCandidate> EnumerateNdiCandidates(bool excludeKnown, bool streamingOnly = true)
        {
            DiscoveredCandidate? c;
            var list = new List<DiscoveredCandidate>();
            HashSet<string>? existingSubstreams = excludeKnown ? ExistingSubstreams(Enums.DeviceTypesVideo.NDI) : null;
            HashSet<string>? existingHosts = excludeKnown ? ExistingCameraHosts() : null;
            // Read the field once, so a concurrent swap in RefreshNdiStreaming can't change the
            // set partway through this loop.
            HashSet<string> streaming = _ndiStreaming; // probe-confirmed tally

            foreach (var (name, ip) in AlmeLio.NDI.Helper.DiscoveredSources())
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                bool isStreaming = streaming.Contains(name);
                // The default view lists only sources that a probe has confirmed as carrying
                // video.
                if (streamingOnly && !isStreaming) continue;   // view mode: only confirmed video
                // An IPv4 address embedded in the source name takes precedence over the address
                // reported by discovery.
                string resolvedIp = ExtractIPv4(name);
                c = new DiscoveredCandidate
                {
                    Type = Enums.DeviceTypesVideo.NDI,
                    Name = name,
                    Source = name,
                    Host = ip ?? "",
                    Ip = string.IsNullOrEmpty(resolvedIp) ? (ip ?? "") : resolvedIp,
                };
                if (excludeKnown)
                {
                    string? hint = c.Host;
                    bool knownByHint = !string.IsNullOrEmpty(hint) && existingHosts!.Contains(hint);
                    bool knownByIp = !string.IsNullOrEmpty(c.Ip) && existingHosts!.Contains(c.Ip);
                    // Known if its source name is a configured NDI substream, or if its discovery
                    // address or resolved IP belongs to a configured camera.
                    if (existingSubstreams!.Contains(name) || knownByHint || knownByIp) continue;
                    if (KnownStatus(c.Fingerprint) != null) continue;
                }
                list.Add(c);
            }
            return list;
        }

        // Probes newly-discovered NDI sources OFF the UI thread and keeps only confirmed
        // video-bearing ones; sources without video are recorded as ignored.
        internal static void RefreshNdiStreaming()
        {
            try
            {
                if (!Statics.NDISupported) return;
                // probe only sources not already classified — cached verdicts are reused
                var cached = _ndiStreaming;
                // excludeKnown is true, so configured sources and sources that already have a
                // verdict are never probed. streamingOnly is false, so unconfirmed sources are
                // visible and can be probed.
                var pending = EnumerateNdiCandidates(true, false)
                    .Where(c => !cached.Contains(c.Source)).ToList();
                if (pending.Count == 0) return;
                Logger.LogMessage($"[devices] Probing {pending.Count} new NDI source(s) for video", null, System.Reflection.MethodBase.GetCurrentMethod()!.Name);
                var confirmed = new List<DiscoveredCandidate>();
                object locker = new object();
                // At most six probes run at once. The 3000 passed to IsStreaming applies to each
                // source, not to the whole pass.
                System.Threading.Tasks.Parallel.ForEach(pending,
                    new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = 6 },
                    c =>
                    {
                        bool streaming = AlmeLio.NDI.Helper.IsStreaming(c.Source, 3000);
                        Logger.LogMessage($"[devices] NDI '{c.Source}' streaming={streaming}", null, nameof(RefreshNdiStreaming));
                        if (streaming)
                        {
                            // List<T> is not thread-safe, and the parallel bodies add to it
                            // concurrently.
                            lock (locker) confirmed.Add(c);
                        }
                        else
                        {
                            // non-streaming source is not a camera — record it as ignored so
                            // future passes skip it without re-probing (no video == not a camera)
                            SetKnown(c, "ignored");
                        }
                    });
                if (confirmed.Count > 0)
                {
                    // swap in a NEW immutable set — no lock needed for readers
                    var updated = new HashSet<string>(cached, StringComparer.OrdinalIgnoreCase);
                    foreach (var c in confirmed) updated.Add(c.Source);
                    _ndiStreaming = updated;
                }
            }
            catch (Exception ex) { Logger.LogException(ex, null, System.Reflection.MethodBase.GetCurrentMethod()!.Name); }
        }

        /// <summary>True for virtual/software devices that are never real cameras.
        /// Detection is by the DirectShow moniker (software-device markers) and then by
        /// known name hints.</summary>
        private static bool IsVirtualVideoDevice(string? name, string? moniker)
        {
            var lowerMoniker = (moniker ?? "").ToLowerInvariant();
            // The comparison is on the lower-cased moniker, so these markers match in any case.
            if (lowerMoniker.Contains("device_sw") || lowerMoniker.Contains("\\root#")
                || lowerMoniker.Contains("\\sw#"))
                return true;
            var lowerName = (name ?? "").ToLowerInvariant();
            foreach (var hint in _virtualDeviceNameHints)
                if (lowerName.Contains(hint)) return true;
            return false;
        }

        private static List<DiscoveredCandidate> EnumerateLocalCandidates(bool excludeKnown)
        {
            var list = new List<DiscoveredCandidate>();
            HashSet<string>? existingSubstreams = excludeKnown ? ExistingSubstreams(Enums.DeviceTypesVideo.Local) : null;
            // Video devices only.
            foreach (var dev in AlmeLio.Utilities.DeviceList.VideoDevices)
            {
                if (string.IsNullOrWhiteSpace(dev?.Moniker)) continue;
                if (IsVirtualVideoDevice(dev.Name, dev.Moniker))
                {
                    // TryAdd succeeds only the first time for each moniker, so each virtual device
                    // is logged once per process.
                    if (_loggedVirtualDevices.TryAdd(dev.Moniker, 0))
                        Logger.LogMessage($"[devices] skipping virtual/software device: name='{dev.Name}' moniker='{dev.Moniker}'", null, System.Reflection.MethodBase.GetCurrentMethod()!.Name);
                    continue;
                }
                var c = new DiscoveredCandidate
                {
                    Type = Enums.DeviceTypesVideo.Local,
                    Name = dev.Name,
                    Source = dev.Moniker,
                };
                // A local device is known if its moniker is already a configured substream, or if
                // it has a stored verdict.
                if (excludeKnown && (existingSubstreams!.Contains(dev.Moniker) || KnownStatus(c.Fingerprint) != null)) continue;
                list.Add(c);
            }
            return list;
        }

        /// <summary>Union of all candidates across ONVIF, NDI, and local video.
        /// Hosts already claimed by an ONVIF candidate are excluded from NDI so
        /// cameras that register both protocols appear only once (ONVIF preferred).</summary>
        internal static List<DiscoveredCandidate> GetNewCandidates()
        {
            // ONVIF is enumerated first because its hosts are used to filter NDI. Local devices
            // are never compared against network candidates.
            var candidates = EnumerateOnvifCandidates(true);
            var ndi = EnumerateNdiCandidates(true);
            var local = EnumerateLocalCandidates(true);
            // Build lookup of hosts already covered by ONVIF
            var onvifHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in candidates)
            {
                if (!string.IsNullOrEmpty(c.Host)) onvifHosts.Add(c.Host);
                if (!string.IsNullOrEmpty(c.Ip)) onvifHosts.Add(c.Ip);
            }
            // Drop NDI entries that share a host with an ONVIF candidate
            ndi = ndi.Where(n => (string.IsNullOrEmpty(n.Host) || !onvifHosts.Contains(n.Host))
                               && (string.IsNullOrEmpty(n.Ip) || !onvifHosts.Contains(n.Ip))).ToList();
            candidates.AddRange(ndi);
            candidates.AddRange(local);
            return candidates;
        }

        // Pull "192.168.0.202" out of an NDI source name like "CAM-ZIM5 (192.168.0.202 - ...)".
        private static string ExtractIPv4(string? text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var m = Regex.Match(text, @"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\b");
            return m.Success && IPAddress.TryParse(m.Value, out _) ? m.Value : "";
        }

        // Address for the UI to offer — the candidate's own address.
        private static string DiscoveredAddress(DiscoveredCandidate c) => c.Type switch
        {
            Enums.DeviceTypesVideo.ONVIF => string.IsNullOrWhiteSpace(c.Url) ? (c.Host ?? "") : c.Url,
            Enums.DeviceTypesVideo.NDI => string.IsNullOrEmpty(c.Ip) ? (c.Host ?? "") : c.Ip,
            _ => "",
        };

        // Human name — discovered name, else host/source.
        private static string DiscoveredDisplayName(DiscoveredCandidate c)
        {
            if (!string.IsNullOrWhiteSpace(c.Name)) return c.Name;
            // ONVIF falls back to the host, then to the URL. NDI and local devices fall back to
            // their source name or moniker.
            if (c.Type == Enums.DeviceTypesVideo.ONVIF)
                return string.IsNullOrWhiteSpace(c.Host) ? c.Url : c.Host;
            return c.Source;
        }

        // ══ KnownDevices (the persisted source of truth) ══════════════════
        // Returns the stored status for a fingerprint, or null when the device is not known.
        internal static string? KnownStatus(string? fingerprint)
        {
            if (string.IsNullOrEmpty(fingerprint)) return null;
            // The lock guards KnownDevices against concurrent SetKnown calls from the parallel NDI
            // probes.
            using var _ = _knownLock.EnterScope();
            // The first record with this fingerprint decides. A record whose status is null reads
            // as unknown.
            return Statics.Conf.KnownDevices?.FirstOrDefault(p => p.fingerprint == fingerprint)?.status;
        }

        // Upserts a known device (status + identity fields) keyed by fingerprint,
        // then persists the configuration.
        private static void SetKnown(DiscoveredCandidate? cand, string status)
        {
            // Without a fingerprint there is no key, so nothing is recorded.
            if (cand == null || string.IsNullOrEmpty(cand.Fingerprint)) return;
            using (_knownLock.EnterScope())
            {
                var list = Statics.Conf.KnownDevices ??= new List<ConfigurationData.configurationKnownDevice>();
                var rec = list.FirstOrDefault(p => p.fingerprint == cand.Fingerprint);
                if (rec == null)
                {
                    rec = new ConfigurationData.configurationKnownDevice { fingerprint = cand.Fingerprint };
                    list.Add(rec);
                }
                rec.uuid = cand.Uuid ?? "";
                rec.name = cand.Name ?? "";
                // ONVIF devices store their host. NDI and local devices store their source name or
                // moniker instead.
                rec.ipaddress = cand.Type == Enums.DeviceTypesVideo.ONVIF ? (cand.Host ?? "") : (cand.Source ?? "");
                rec.status = status;
                // Round-trip ISO 8601 in UTC, independent of the server culture.
                rec.lastseen = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            }
            // Saved after the lock is released, so KnownStatus callers aren't held during the
            // write.
            Statics.SaveConfig(true);
        }

        /// <summary>Hosts named by a camera's own settings (onvifident, substream*/mainstream*,
        /// videosourcestring).</summary>
        private static HashSet<string> CameraHosts(ConfigurationData.objectsCameraSettings? s)
        {
            var hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (s == null) return hosts;
            AddHostFrom(s.onvifident, hosts);
            AddHostFrom(s.substream, hosts);
            AddHostFrom(s.mainstream, hosts);
            AddHostFrom(s.substreamoverride, hosts);
            AddHostFrom(s.mainstreamoverride, hosts);
            AddHostFrom(s.videosourcestring, hosts);
            return hosts;
        }

        // Tag configured cameras that have no deviceuuid yet with the UUID of the ONVIF device
        // currently discovered at one of their hosts, then save the objects if any were tagged.
        private static void TagCamerasWithDiscoveredUuids()
        {
            try
            {
                // excludeKnown is false, so hosts of already-configured cameras are still
                // candidates to match against. Only candidates that carry a UUID can tag.
                var uuidCands = EnumerateOnvifCandidates(false)
                    .Where(d => !string.IsNullOrEmpty(d.Uuid)).ToList();
                if (uuidCands.Count == 0) return;
                bool anyTagged = false;
                foreach (var ctrl in Statics.Controls)
                {
                    if (ctrl is not Objects.Camera cam) continue;
                    var s = cam.CameraObject?.settings;
                    if (s == null) continue;
                    // A camera that already has a deviceuuid is never overwritten.
                    if (!string.IsNullOrEmpty(s.deviceuuid)) continue;
                    var camHosts = CameraHosts(s);
                    // If several candidates share a host of this camera, the first one wins.
                    var match = uuidCands.FirstOrDefault(d =>
                        camHosts.Contains(d.Host) || (!string.IsNullOrEmpty(d.Ip) && camHosts.Contains(d.Ip)));
                    if (match == null) continue;
                    s.deviceuuid = match.Uuid;
                    anyTagged = true;
                }
                // Objects are saved once, and only when at least one camera changed.
                if (anyTagged) Statics.SaveObjects(false);
            }
            catch (Exception ex) { Logger.LogException(ex, null); }
        }

        internal static void TriggerDeviceCheck()
        {
            // Immediate notification from current state, then a fresh discovery pass.
            NotifyNewDevices();
            _ = Task.Run(async () =>
            {
                try
                {
                    // A full sweep runs only when the last one is over five minutes old.
                    bool fullSweep = Onvif.Discovery.FullSweepDue(TimeSpan.FromMinutes(5));
                    // fullSweep mirrors hook triggers so a cold NDI cache is actually probed.
                    await Onvif.Discovery.Discover(5, false, fullSweep).ConfigureAwait(false);
                    // The probe must come after discovery and before notifying. Only confirmed NDI
                    // sources are listed, so a new source appears in the same pass that found it.
                    RefreshNdiStreaming();
                    NotifyNewDevices();
                }
                catch (Exception ex) { Logger.LogException(ex, null); }
            });
        }

        private static System.Timers.Timer CreateHookDebounce()
        {
            // One-shot timer. OnDiscoveryAnnouncement restarts it on every event, so a burst of
            // announcements yields a single pass 2000 ms after the last one.
            var t = new System.Timers.Timer(2000) { AutoReset = false };
            t.Elapsed += (_, _) =>
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // fullSweep: a hook is only a hint trigger. When the NDI cache is cold
                        // after startup it must actually find sources.
                        bool fullSweep = Onvif.Discovery.FullSweepDue(TimeSpan.FromMinutes(5));
                        await Onvif.Discovery.Discover(5, false, fullSweep).ConfigureAwait(false);
                        RefreshNdiStreaming(); // probe newly-found NDI sources so their video is confirmed
                        NotifyNewDevices();
                    }
                    catch (Exception ex) { Logger.LogException(ex, null); }
                });
            };
            return t;
        }

        internal static void StartDeviceDiscoveryHooks()
        {
            Logger.LogMessage("[devices] Starting device discovery hooks (NDI source events, ONVIF Hello, USB hotplug)", null, System.Reflection.MethodBase.GetCurrentMethod()!.Name);
            NDI.Helper.SourcesChanged += OnDiscoveryAnnouncement;
            Onvif.Discovery.DeviceAnnounced += OnDiscoveryAnnouncement;
            Onvif.Discovery.StartAnnouncementListener();
            Onvif.Discovery.StartMdnsBrowser();
            StartLocalDeviceWatcher();
        }

        private static void OnDiscoveryAnnouncement()
        {
            Logger.LogDebug("[devices] NDI/ONVIF announcement received — scheduling check", null, System.Reflection.MethodBase.GetCurrentMethod()!.Name);
            // Stop then Start resets the countdown. The lock keeps concurrent announcements from
            // interleaving the two calls.
            lock (_hookDebounce) { _hookDebounce.Stop(); _hookDebounce.Start(); }
        }

        private static System.Timers.Timer CreateUsbDebounce()
        {
            // A burst of plug events triggers one re-enumeration 3000 ms after the last change.
            // LoadDevices refreshes the device list before NotifyNewDevices reads it.
            var t = new System.Timers.Timer(3000) { AutoReset = false }; // settle before we re-enumerate
            t.Elapsed += (_, _) =>
            {
                _ = Task.Run(() =>
                {
                    try { FFmpegHelpers.FFMPEGParser.LoadDevices(); NotifyNewDevices(); }
                    catch (Exception ex) { Logger.LogException(ex, null); }
                });
            };
            return t;
        }

        private static void OnLocalDevicesChanged()
        {
            Logger.LogDebug("[devices] Local device change detected — scheduling re-enumeration", null, System.Reflection.MethodBase.GetCurrentMethod()!.Name);
            lock (_usbDebounce) { _usbDebounce.Stop(); _usbDebounce.Start(); }
        }

        // Watches for USB camera hot-plug/unplug and triggers immediate device checks: a
        // CM_Register_Notification device-interface callback on Windows, inotify elsewhere.
        private static void StartLocalDeviceWatcher()
        {
            try { if (OperatingSystem.IsWindows()) StartWindowsDeviceWatcher(); else StartLinuxDeviceWatcher(); }
            catch (Exception ex) { Logger.LogException(ex, null); }
        }

        // Linux: monitors /dev/video* for Create/Delete events (inotify via FileSystemWatcher).
        private static void StartLinuxDeviceWatcher()
        {
            if (!Directory.Exists("/dev")) return;
            // Only file-name changes under /dev that match "video*" raise events.
            var watcher = new FileSystemWatcher("/dev", "video*")
            {
                NotifyFilter = NotifyFilters.FileName,
                EnableRaisingEvents = true
            };
            watcher.Created += (_, _) => OnLocalDevicesChanged();
            watcher.Deleted += (_, _) => OnLocalDevicesChanged();
            // Holding the watcher in a static field keeps it, and its event subscriptions, alive
            // after this method returns.
            _devWatcher = watcher;
            Logger.LogMessage("[devices] USB hotplug watcher started (inotify on /dev/video*)", null, System.Reflection.MethodBase.GetCurrentMethod()!.Name);
        }

        // Windows: registers for device interface arrival/removal notifications.
        private static void StartWindowsDeviceWatcher()
        {
            _cmCallback = CmNotifyCallback; // kept in a static field so the delegate stays alive
            var filter = new CM_NOTIFY_FILTER
            {
                cbSize = (uint)Marshal.SizeOf<CM_NOTIFY_FILTER>(),
                Flags = 1u,     // all interface classes
                FilterType = 0  // device interface
            };
            int result = CM_Register_Notification(ref filter, IntPtr.Zero, _cmCallback, out _cmNotifyHandle);
            // Non-zero is a failure code. The callback reference is dropped and no retry is made,
            // so hot-plug rescans stay off for the process.
            if (result != 0)
            {
                _cmCallback = null;
                Logger.LogError("USB hotplug watcher: CM_Register_Notification failed (" + result + ")", null, false, System.Reflection.MethodBase.GetCurrentMethod()!.Name);
                return;
            }
            Logger.LogMessage("[devices] USB hotplug watcher started (CM_Register_Notification)", null, System.Reflection.MethodBase.GetCurrentMethod()!.Name);
        }

        #endregion
    }
}
