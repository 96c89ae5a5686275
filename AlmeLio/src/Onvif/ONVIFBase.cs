using System;
using System.Threading;

namespace AlmeLio.Onvif
{
    /// <summary>
    /// What every ONVIF connection shares: the clock that stamps its WS-Security tokens, the
    /// one-time authentication fallbacks that OnvifSoapClient claims on it, and the rewriting of the
    /// addresses a device reports onto the address it was reached at.
    /// </summary>
    public abstract class ONVIFBase
    {
        // Device UTC minus host UTC, as last read from the device.
        private TimeSpan _clockOffset;
        private volatile bool _useHostClock;
        private volatile bool _httpOnly;
        private int _hostClockRetryClaimed;
        private int _httpOnlyRetryClaimed;

        /// <summary>The device service address the connection is made to.</summary>
        public Uri ServiceUri { get; protected set; }

        /// <summary>
        /// The UTC time a WS-Security token is stamped with: the device's clock, or the host clock
        /// once the device accepted that instead. MinValue once the device accepted HTTP
        /// authentication alone, so no token is sent any more.
        /// </summary>
        public DateTime AuthClock
        {
            get
            {
                if (_httpOnly)
                    return DateTime.MinValue;
                return _useHostClock ? DateTime.UtcNow : DateTime.UtcNow + _clockOffset;
            }
        }

        /// <summary>Takes the device's UTC time, as just read from it, as the token clock.</summary>
        protected void SetDeviceClock(DateTime deviceUtc)
        {
            _clockOffset = deviceUtc - DateTime.UtcNow;
        }

        /// <summary>
        /// Follows another connection's <see cref="AuthClock"/>, read at this moment: MinValue keeps
        /// this connection to HTTP authentication too.
        /// </summary>
        protected void FollowAuthClock(DateTime authClock)
        {
            _httpOnly = authClock == DateTime.MinValue;
            if (!_httpOnly)
                SetDeviceClock(authClock);
        }

        /// <summary>True for the first caller only: the host-clock retry runs once per connection.</summary>
        internal bool TryClaimHostClockRetry() => Interlocked.Exchange(ref _hostClockRetryClaimed, 1) == 0;

        internal void HostClockAccepted() => _useHostClock = true;

        /// <summary>True for the first caller only: the HTTP-only retry runs once per connection.</summary>
        internal bool TryClaimHttpOnlyRetry() => Interlocked.Exchange(ref _httpOnlyRetryClaimed, 1) == 0;

        internal void HttpOnlyAccepted() => _httpOnly = true;

        /// <summary>
        /// Mends an address as devices report it: surrounding white space and quotes go, an
        /// ampersand left escaped ("&amp;amp;") is unescaped and spaces are escaped.
        /// </summary>
        public static string RepairUri(string uri)
        {
            if (string.IsNullOrEmpty(uri))
                return uri;
            return uri.Trim().Trim('"').Replace("&amp;", "&").Replace(" ", "%20");
        }

        /// <summary>
        /// Points an address the device reported at the host the device was reached at, as a
        /// device behind a port forward or NAT reports its own inner address. The port becomes
        /// <paramref name="overridePort"/> when that is set; else a service address
        /// (<paramref name="port"/> 0) takes the device service's port, and a media address keeps
        /// its own. An address that is not absolute stays as it is.
        /// </summary>
        public void AdjustURI(ref string uri, int port = 0, int overridePort = 0)
        {
            if (string.IsNullOrEmpty(uri) || ServiceUri == null || !Uri.TryCreate(uri, UriKind.Absolute, out var u))
                return;
            var b = new UriBuilder(u) { Host = ServiceUri.Host };
            if (overridePort > 0)
                b.Port = overridePort;
            else if (port == 0)
                b.Port = ServiceUri.Port;
            uri = b.Uri.AbsoluteUri;
        }
    }
}
