using AlmeLio.Objects;
using AlmeLio.Onvif.Helpers;
using AlmeLio.Onvif.OnvifHelpers;
using AlmeLio.Onvif.Soap;
using AlmeLio.Utilities;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace AlmeLio.Onvif
{
    /// <summary>
    /// An ONVIF device reached through its device service: its clock, its services, its media
    /// profiles with their stream and snapshot addresses, and the PTZ, imaging and event helpers
    /// that work on the selected profile.
    /// </summary>
    public class ONVIFDevice : ONVIFBase
    {
        /// <summary>One media profile as the camera uses it.</summary>
        public class AgentMediaProfile
        {
            public string token;
            public string uri;
            public bool hasTalk;
            public string videoSourceToken;
            /// <summary>A field, so the media clients set its width and height in place.</summary>
            public Size resolution;

            /// <summary>Pixels per frame; 0 when the profile reports no resolution.</summary>
            public int FrameSize => resolution.Width * resolution.Height;
        }

        private const string DeviceNs = "http://www.onvif.org/ver10/device/wsdl";
        private static readonly XNamespace Tds = DeviceNs;
        private const string MediaNs = "http://www.onvif.org/ver10/media/wsdl";
        private const string Media2Ns = "http://www.onvif.org/ver20/media/wsdl";
        private const string PTZNs = "http://www.onvif.org/ver20/ptz/wsdl";
        private const string ImagingNs = "http://www.onvif.org/ver20/imaging/wsdl";
        private const string EventsNs = "http://www.onvif.org/ver10/events/wsdl";

        public Camera _camera;
        internal readonly IConnectionParameters _connectionParameters;
        internal readonly NetworkCredential _credential;
        internal readonly int _rtspPort;
        internal readonly int _httpPort;
        private readonly int _timeout;
        private readonly SemaphoreSlim _connectLock = new(1, 1);
        private readonly OnvifMedia1Client _media1;
        private readonly OnvifMedia2Client _media2;
        private EventHandler<DeviceEvent> _motionReceived;

        /// <summary>The profiles read at the last connect, in the device's order.</summary>
        public List<AgentMediaProfile> LoadedProfiles { get; } = new();

        /// <summary>The snapshot addresses of the profiles read at the last connect.</summary>
        public List<string> SnapshotURIs { get; } = new();

        /// <summary>The profile PTZ, imaging and presets work on.</summary>
        public AgentMediaProfile Profile { get; private set; }

        /// <summary>True once a connect has read at least one profile with a stream address.</summary>
        public bool Initialized { get; private set; }

        /// <summary>Why the last connect failed; empty after one that worked.</summary>
        public string LastConnectError { get; private set; } = "";

        internal OnvifPTZ OnvifPTZ { get; }
        internal OnvifImaging OnvifImaging { get; }
        internal OnvifEvents OnvifEvents { get; }

        /// <summary>
        /// A motion event from the device. Adding the first handler connects the device when it is
        /// not yet, as the event subscription starts with the connect.
        /// </summary>
        public event EventHandler<DeviceEvent> MotionReceived
        {
            add
            {
                _motionReceived += value;
                if (!Initialized && _camera != null)
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await Profiles().ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(ex, _camera);
                        }
                    });
            }
            remove => _motionReceived -= value;
        }

        /// <param name="url">The device service address; a bare host[:port] gets http:// and the
        /// usual /onvif/device_service path.</param>
        /// <param name="rtspPort">Port that replaces the one of every stream address; 0 keeps it.</param>
        /// <param name="httpPort">Port that replaces the one of every snapshot address; 0 keeps it.</param>
        /// <param name="timeout">Seconds each call may take; 0 or less means 15.</param>
        public ONVIFDevice(string url, string user, string pass, int rtspPort = 0, int httpPort = 0, int timeout = 15)
        {
            url = (url ?? "").Trim();
            if (!url.Contains("://"))
                url = "http://" + url;
            var b = new UriBuilder(url);
            if (b.Path == "" || b.Path == "/")
                b.Path = "/onvif/device_service";
            ServiceUri = b.Uri;

            _credential = new NetworkCredential(user ?? "", pass ?? "");
            _rtspPort = rtspPort;
            _httpPort = httpPort;
            _timeout = timeout > 0 ? timeout : 15;
            _connectionParameters = new ConnectionParameters(ServiceUri, _credential, TimeSpan.FromSeconds(_timeout));

            _media1 = new OnvifMedia1Client(this);
            _media2 = new OnvifMedia2Client(this);
            OnvifPTZ = new OnvifPTZ(this);
            OnvifImaging = new OnvifImaging(this);
            OnvifEvents = new OnvifEvents(this);
            OnvifEvents.MotionReceived += (s, e) => _motionReceived?.Invoke(s, e);
        }

        private OnvifSoapClient DeviceClient(bool signed) =>
            new(ServiceUri, _credential, _connectionParameters.ConnectionTimeout, signed ? this : null, _camera);

        /// <summary>
        /// Connects when no profiles are loaded yet, or always when <paramref name="useLoaded"/> is
        /// false, and returns the profiles.
        /// </summary>
        public async Task<List<AgentMediaProfile>> Profiles(bool useLoaded = true)
        {
            await _connectLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!useLoaded || !Initialized)
                    await Connect().ConfigureAwait(false);
                return LoadedProfiles.ToList();
            }
            finally
            {
                _connectLock.Release();
            }
        }

        /// <summary>
        /// Connects when needed (or always when <paramref name="forceReload"/> is set) and makes the
        /// profile at <paramref name="index"/> (clamped to the list) the one PTZ and imaging use.
        /// False when the device gives no profile.
        /// </summary>
        public async Task<bool> SelectProfile(int index, bool forceReload)
        {
            await _connectLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (forceReload || !Initialized)
                    await Connect().ConfigureAwait(false);
                if (!Initialized)
                    return false;
                var p = LoadedProfiles[Math.Clamp(index, 0, LoadedProfiles.Count - 1)];
                if (p != Profile)
                    await UseProfile(p).ConfigureAwait(false);
                return true;
            }
            finally
            {
                _connectLock.Release();
            }
        }

        /// <summary>Called by the media clients for each profile that gave a stream address.</summary>
        internal void AddProfile(AgentMediaProfile profile)
        {
            LoadedProfiles.Add(profile);
        }

        /// <summary>
        /// Reads the device's UTC time, unsigned as a device with a wrong clock would refuse a
        /// signed request, and stamps later tokens with it.
        /// </summary>
        public async Task GetDeviceTime(CancellationToken ct)
        {
            using var soap = DeviceClient(false);
            var r = await soap.CallAsync(DeviceNs + "/GetSystemDateAndTime", new XElement(Tds + "GetSystemDateAndTime"), ct).ConfigureAwait(false);
            var utc = r?.Descendants().FirstOrDefault(e => e.Name.LocalName == "UTCDateTime")
                      ?? throw new ApplicationException("No UTC time in the device's GetSystemDateAndTime response");
            int Part(string name) => int.Parse(utc.Descendants().First(e => e.Name.LocalName == name).Value, CultureInfo.InvariantCulture);
            SetDeviceClock(new DateTime(Part("Year"), Part("Month"), Part("Day"), Part("Hour"), Part("Minute"), Part("Second"), DateTimeKind.Utc));
        }

        /// <summary>The manufacturer from the device information, or null when the device gives none.</summary>
        public async Task<string> GetManufacturer()
        {
            using var soap = DeviceClient(true);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(_timeout));
            var r = await soap.CallAsync(DeviceNs + "/GetDeviceInformation", new XElement(Tds + "GetDeviceInformation"), cts.Token).ConfigureAwait(false);
            return r?.Elements().FirstOrDefault(e => e.Name.LocalName == "Manufacturer")?.Value;
        }

        /// <summary>
        /// Reads the device's clock, its service addresses and its profiles (Media2 first, Media when
        /// that gives none), then sets up PTZ, imaging and events on the first profile.
        /// </summary>
        private async Task Connect()
        {
            Initialized = false;
            LastConnectError = "";
            LoadedProfiles.Clear();
            SnapshotURIs.Clear();
            Profile = null;
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(_timeout));
                try
                {
                    await GetDeviceTime(cts.Token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Tokens are then stamped with the host clock.
                    Logger.LogMessage("ONVIF device time not available: " + ex.Message, _camera);
                }

                var services = await GetServiceAddresses(cts.Token).ConfigureAwait(false);

                if (services.TryGetValue(Media2Ns, out var media2Uri))
                {
                    try
                    {
                        using var mcts = new CancellationTokenSource(TimeSpan.FromSeconds(_timeout));
                        await _media2.Process(new EndpointAddress(media2Uri), mcts, _timeout).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogMessage("ONVIF Media2 profiles not read, trying Media: " + ex.Message, _camera);
                        LoadedProfiles.Clear();
                        SnapshotURIs.Clear();
                    }
                }
                if (LoadedProfiles.Count == 0 && services.TryGetValue(MediaNs, out var mediaUri))
                {
                    using var mcts = new CancellationTokenSource(TimeSpan.FromSeconds(_timeout));
                    await _media1.Process(new EndpointAddress(mediaUri), mcts, _timeout).ConfigureAwait(false);
                }
                if (LoadedProfiles.Count == 0)
                    throw new ApplicationException("The device gave no media profile with a stream address");

                Initialized = true;

                using (var pcts = new CancellationTokenSource(TimeSpan.FromSeconds(_timeout)))
                    await OnvifPTZ.Init(services.GetValueOrDefault(PTZNs), pcts).ConfigureAwait(false);
                OnvifImaging.Init(services.GetValueOrDefault(ImagingNs));
                var eventsUri = services.GetValueOrDefault(EventsNs);
                OnvifEvents.Init(eventsUri);

                await UseProfile(LoadedProfiles[0]).ConfigureAwait(false);

                if (_camera != null && OnvifEvents.HasEvents)
                    OnvifEvents.SubscribeToEvents();
            }
            catch (Exception ex)
            {
                LastConnectError = ex.Message;
                Logger.LogMessage($"ONVIF connect to {ServiceUri} failed: {ex.Message}", _camera);
            }
        }

        private async Task UseProfile(AgentMediaProfile profile)
        {
            Profile = profile;
            await OnvifImaging.Populate().ConfigureAwait(false);
            // Presets are kept in a camera's token map; a device probed without a camera has none.
            if (_camera != null)
                await OnvifPTZ.PopulatePresets().ConfigureAwait(false);
        }

        /// <summary>
        /// The service addresses by namespace, pointed at the host the device was reached at: from
        /// GetServices, or from GetCapabilities on a device without it.
        /// </summary>
        private async Task<Dictionary<string, string>> GetServiceAddresses(CancellationToken ct)
        {
            var services = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using var soap = DeviceClient(true);
            try
            {
                var r = await soap.CallAsync(DeviceNs + "/GetServices",
                    new XElement(Tds + "GetServices", OnvifSoapClient.Bool(Tds + "IncludeCapability", false)), ct).ConfigureAwait(false);
                foreach (var s in r.Elements().Where(e => e.Name.LocalName == "Service"))
                {
                    var ns = s.Elements().FirstOrDefault(e => e.Name.LocalName == "Namespace")?.Value.Trim();
                    var addr = s.Elements().FirstOrDefault(e => e.Name.LocalName == "XAddr")?.Value.Trim();
                    if (!string.IsNullOrEmpty(ns) && !string.IsNullOrEmpty(addr))
                        services[ns] = addr;
                }
            }
            catch (Exception ex) when (ex is SoapFaultException or System.Net.Http.HttpRequestException)
            {
                Logger.LogMessage("ONVIF GetServices not supported, using GetCapabilities: " + ex.Message, _camera);
                var r = await soap.CallAsync(DeviceNs + "/GetCapabilities",
                    new XElement(Tds + "GetCapabilities", OnvifSoapClient.Text(Tds + "Category", "All")), ct).ConfigureAwait(false);
                var caps = r.Elements().FirstOrDefault(e => e.Name.LocalName == "Capabilities");
                string XAddr(string name) => caps?.Elements().FirstOrDefault(e => e.Name.LocalName == name)?
                    .Elements().FirstOrDefault(e => e.Name.LocalName == "XAddr")?.Value.Trim();
                foreach (var (name, ns) in new[] { ("Media", MediaNs), ("PTZ", PTZNs), ("Imaging", ImagingNs), ("Events", EventsNs) })
                {
                    var addr = XAddr(name);
                    if (!string.IsNullOrEmpty(addr))
                        services[ns] = addr;
                }
            }
            foreach (var key in services.Keys.ToList())
            {
                var addr = RepairUri(services[key]);
                AdjustURI(ref addr);
                services[key] = addr;
            }
            return services;
        }

        /// <summary>Stops the events and releases every service client; a later call connects again.</summary>
        public void Close()
        {
            Initialized = false;
            OnvifEvents.Close();
            OnvifPTZ.Close();
            OnvifImaging.Close();
            _media1.Close();
            _media2.Close();
        }
    }
}
