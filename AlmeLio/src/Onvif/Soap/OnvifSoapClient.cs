using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using AlmeLio.Objects;
using AlmeLio.Utilities;
using System.Collections.Concurrent;

namespace AlmeLio.Onvif.Soap
{
    /// <summary>
    /// A SOAP client for ONVIF devices. Each call posts a SOAP envelope:
    ///   - A WS-Security UsernameToken (PasswordDigest = Base64(SHA-1(nonce + created + password)))
    ///     is attached when credentials are set and the call carries an auth stamp.
    ///   - On an auth fault, a host-clock retry and an HTTP-only retry may follow, each claimed once
    ///     through the owning connection.
    /// Payload value-objects are serialized/deserialized with XmlSerializer directly.
    /// </summary>
    internal sealed partial class OnvifSoapClient : IDisposable
    {
        private readonly TimeSpan _timeout;
        private readonly System.Net.NetworkCredential _credentials;
        /// <summary>
        /// Without a clock owner, calls carry no auth stamp, so no UsernameToken is sent and no
        /// fallback retry runs.
        /// </summary>
        private readonly ONVIFBase _clockOwner;                     // nullable; supplies the auth clock and the retry claims
        private readonly Objects.Camera _camera;                    // for log attribution and its certificate setting
        private HttpClient _http;

        // Minimum difference between the device-stamped token clock and the host clock that triggers a host-clock retry.
        private static readonly TimeSpan HostClockRetryThreshold = TimeSpan.FromMinutes(1);

        public Uri Endpoint { get; }

        public OnvifSoapClient(Uri endpoint, System.Net.NetworkCredential credentials, TimeSpan timeout, ONVIFBase clockOwner, Objects.Camera camera)
        {
            Endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
            _credentials = credentials;
            _clockOwner = clockOwner;
            _camera = camera;
            // Zero or negative timeouts fall back to 15 seconds.
            _timeout = timeout > TimeSpan.Zero ? timeout : TimeSpan.FromSeconds(15);
            _http = CreateHttpClient();
        }

        private HttpClient CreateHttpClient() => new(new CustomHttpMessageHandler(new HttpClientHandler(), _credentials, _camera?.CameraObject.settings.validatecertificate == true), true) { Timeout = _timeout };

        /// <summary>
        /// Replaces the HTTP client so later calls reconnect clean, and disposes the old one
        /// after a grace period so calls already in flight on it are not harmed.
        /// </summary>
        private void RecyclePoisonedPool()
        {
            // Swapping atomically means concurrent callers read either the old or the new client,
            // never a disposed one right away.
            HttpClient old = Interlocked.Exchange(ref _http, CreateHttpClient());
            Task.Delay(TimeSpan.FromSeconds(30)).ContinueWith(_ =>
            {
                try { old.Dispose(); } catch { }
            });
        }

        /// <summary>
        /// Posts a SOAP envelope with optional extra header blocks; on a WS-Security auth fault
        /// the fallback retries are attempted.
        /// </summary>
        public async Task<XElement> CallAsync(string action, XElement requestBody, CancellationToken ct,
            IEnumerable<XElement> extraHeaders = null)
        {
            // MinValue is the "no WS-Security token" marker checked in BuildHeader, so a missing
            // clock owner leaves calls unsigned.
            DateTime stamp = _clockOwner?.AuthClock ?? DateTime.MinValue;

            try
            {
                // Fallbacks run only when a token was actually sent and credentials are present;
                // other faults and HTTP errors propagate unchanged.
                return await CallCoreAsync(action, requestBody, stamp, ct, extraHeaders).ConfigureAwait(false);
            }
            catch (SoapFaultException ex) when (IsWsAuthFault(ex) && stamp != DateTime.MinValue
                                                && _clockOwner != null && _credentials != null && !_credentials.IsEmpty())
            {
                // Two independent auth-fault recoveries: the host-clock retry for a divergent
                // device clock, and the HTTP-only retry for a camera whose WS-Security validation
                // itself is faulty.
                return await RetryAuthFallbacksAsync(ex, action, requestBody, stamp, ct, extraHeaders).ConfigureAwait(false);
            }
        }

        private static bool IsWsAuthFault(SoapFaultException ex)
        {
            string code = ex.Code ?? "";
            // Matches by substring so prefixed codes such as "ter:NotAuthorized" are also caught.
            return code.Contains("NotAuthorized") || code.Contains("FailedAuthentication");
        }

        /// <summary>
        /// Stage 1 — host-clock retry, when the sent stamp differs from the host clock by at least
        /// <see cref="HostClockRetryThreshold"/> and the retry can be claimed: re-stamps with the
        /// host clock and reports an accept to the connection.
        ///
        /// Stage 2 — HTTP-only retry, when it can be claimed: drops the WS-UsernameToken and retries
        /// with the HTTP credentials of the client, reporting an accept to the connection.
        ///
        /// If neither succeeds, the original fault propagates.
        /// </summary>
        private async Task<XElement> RetryAuthFallbacksAsync(SoapFaultException original, string action,
            XElement requestBody, DateTime sentStampUtc, CancellationToken ct, IEnumerable<XElement> extraHeaders)
        {
            // Duration makes the check symmetric, so a device clock one minute ahead or behind
            // both qualify. Smaller skews skip straight to the HTTP-only retry.
            if ((sentStampUtc - DateTime.UtcNow).Duration() >= HostClockRetryThreshold
                && _clockOwner.TryClaimHostClockRetry())
            {
                Logger.LogMessage($"Authentication failed with device-stamped token and the device clock ({sentStampUtc:yyyy-MM-dd HH:mm:ss}Z) disagrees with the host clock ({DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z) - retrying {action} stamped with the host clock", _camera);

                try
                {
                    // The host time is read again here rather than reusing the earlier value, so
                    // the token carries a fresh Created time.
                    XElement resultHC = await CallCoreAsync(action, requestBody, DateTime.UtcNow, ct, extraHeaders).ConfigureAwait(false);
                    _clockOwner.HostClockAccepted();
                    Logger.LogWarning($"{Endpoint.Host} rejected authentication stamped with its own reported clock but accepted the host clock - the camera is reporting its UTC time incorrectly (check its timezone/DST/NTP settings). Using the host clock for authentication on this connection.", _camera);
                    return resultHC;
                }
                catch (SoapFaultException exHC) when (IsWsAuthFault(exHC))
                {
                    // fall through to the HTTP-only retry
                }
            }

            if (_clockOwner.TryClaimHttpOnlyRetry())
            {
                Logger.LogMessage($"Retrying {action} without a WS-UsernameToken (HTTP authentication only)", _camera);

                try
                {
                    // MinValue makes BuildHeader omit the Security block, leaving only the HTTP
                    // credentials from the message handler.
                    XElement resultHO = await CallCoreAsync(action, requestBody, DateTime.MinValue, ct, extraHeaders).ConfigureAwait(false);
                    _clockOwner.HttpOnlyAccepted();
                    Logger.LogWarning($"{Endpoint.Host} rejected WS-UsernameToken authentication but accepted HTTP authentication with the same credentials - the camera's WS-Security validation appears to be faulty. Continuing without WS-Security tokens on this connection.", _camera);
                    return resultHO;
                }
                catch (SoapFaultException)
                {
                    // fall through to rethrow the original fault
                }
                catch (HttpRequestException)
                {
                    // fall through to rethrow the original fault
                }
            }

            // Rethrows the first fault with its original stack, so callers see the device-clock
            // failure rather than a retry's fault.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(original).Throw();
            return null; // unreachable
        }

        private XElement BuildHeader(string action, IEnumerable<XElement> extraHeaders, DateTime authStampUtc)
        {
            XElement header = new XElement(EnvNs + "Header",
                new XElement(WsaNs + "Action", action),
                new XElement(WsaNs + "To", Endpoint.AbsoluteUri),
                new XElement(WsaNs + "MessageID", "urn:uuid:" + Guid.NewGuid()),
                new XElement(WsaNs + "ReplyTo", new XElement(WsaNs + "Address", "http://www.w3.org/2005/08/addressing/anonymous")));

            if (extraHeaders != null)
            {
                foreach (XElement eh in extraHeaders)
                {
                    // Each extra header is copied, so an element already in another tree is not
                    // re-parented and the caller's list stays intact.
                    if (eh != null) header.Add(new XElement(eh));
                }
            }

            // authStampUtc = MinValue skips the WS-UsernameToken (HTTP-only retry).
            if (_credentials != null && !_credentials.IsEmpty() && authStampUtc != DateTime.MinValue)
                header.Add(BuildSecurityHeader(authStampUtc));

            return header;
        }

        private XElement BuildSecurityHeader(DateTime deviceNowUtc)
        {
            // Caller passes the UTC time used to stamp the token. XmlSchema-style
            // "yyyy-MM-ddTHH:mm:ss.fffZ" avoids timezone ambiguity.
            var timestamp = deviceNowUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

            // A fresh 16-byte nonce per message keeps each digest distinct even when two calls
            // share the same millisecond timestamp.
            byte[] nonce = RandomNumberGenerator.GetBytes(16);
            byte[] createdBytes = Encoding.UTF8.GetBytes(timestamp);
            byte[] passwordBytes = Encoding.UTF8.GetBytes(_credentials.Password ?? "");
            // Digest input order is nonce bytes, then the UTF-8 Created string, then the UTF-8
            // password; the device recomputes it in that order, so reordering breaks
            // authentication.
            byte[] combined = new byte[nonce.Length + createdBytes.Length + passwordBytes.Length];
            Buffer.BlockCopy(nonce, 0, combined, 0, nonce.Length);
            Buffer.BlockCopy(createdBytes, 0, combined, nonce.Length, createdBytes.Length);
            Buffer.BlockCopy(passwordBytes, 0, combined, nonce.Length + createdBytes.Length, passwordBytes.Length);
            // SHA-1 output is 20 bytes, encoded as 28 Base64 characters.
            string digest = Convert.ToBase64String(SHA1.HashData(combined));

            return new XElement(WsseNs + "Security",
                new XAttribute(XNamespace.Xmlns + "wsse", WsseNs.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "wsu", WsuNs.NamespaceName),
                new XElement(WsseNs + "UsernameToken",
                    new XElement(WsseNs + "Username", _credentials.UserName),
                    new XElement(WsseNs + "Password",
                        new XAttribute("Type", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordDigest"),
                        digest),
                    new XElement(WsseNs + "Nonce",
                        new XAttribute("EncodingType", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary"),
                        Convert.ToBase64String(nonce)),
                    new XElement(WsuNs + "Created", timestamp)));
        }

        private static string Truncate(string s, int max) => string.IsNullOrEmpty(s) || s.Length <= max ? s : s.Substring(0, max) + "...(truncated)";

        private static byte[] WriteUtf8(XElement envelope)
        {
            using MemoryStream ms = new();
            using XmlWriter w = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false), OmitXmlDeclaration = false });
            envelope.Save(w);
            w.Flush();
            return ms.ToArray();
        }

        #region Payload helpers

        public static XElement Text(XName name, string value) => new(name, value ?? "");

        public static XElement Bool(XName name, bool value) => new(name, value ? "true" : "false");

        /// <summary>Serializes a DTO instance into an element with the given name and namespace.</summary>
        public static XElement Dto(XName name, object value)
        {
            if (value == null) return null;
            // The root name and namespace come from the target element, not from the DTO type's
            // own attributes.
            XmlSerializer ser = GetSerializer(value.GetType(), name.LocalName, name.NamespaceName);
            var doc = new XDocument();
            using (XmlWriter w = doc.CreateWriter())
                ser.Serialize(w, value);
            return doc.Root;
        }

        /// <summary>Deserializes the first child element named <paramref name="localName"/> of <paramref name="wrapper"/>, or null.</summary>
        public static T Read<T>(XElement wrapper, string localName) where T : class
        {
            XElement el = wrapper?.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
            if (el == null) return null;
            // Uses the element's actual namespace, so a DTO is read whatever namespace the device
            // puts it in.
            XmlSerializer ser = GetSerializer(typeof(T), el.Name.LocalName, el.Name.NamespaceName);
            using XmlReader r = el.CreateReader();
            return (T)ser.Deserialize(r);
        }

        public static T[] ReadAll<T>(XElement wrapper, string localName) where T : class
        {
            // A missing wrapper yields an empty array, never null.
            if (wrapper == null) return Array.Empty<T>();
            return wrapper.Elements().Where(e => e.Name.LocalName == localName).Select(e =>
            {
                XmlSerializer ser = GetSerializer(typeof(T), e.Name.LocalName, e.Name.NamespaceName);
                using XmlReader r = e.CreateReader();
                return (T)ser.Deserialize(r);
            }).ToArray();
        }

        private static readonly ConcurrentDictionary<string, XmlSerializer> Serializers = new();

        /// <summary>
        /// XmlSerializer instances built with a custom root are not cached by the runtime, so they
        /// are kept here per type, element name and namespace to avoid building a new one per call.
        /// </summary>
        private static XmlSerializer GetSerializer(Type type, string elementName, string ns) =>
            Serializers.GetOrAdd($"{type.FullName}|{elementName}|{ns}", _ => new XmlSerializer(type, new XmlRootAttribute { ElementName = elementName, Namespace = ns }));

        #endregion

        private static readonly XNamespace EnvNs = "http://www.w3.org/2003/05/soap-envelope";
        private static readonly XNamespace Soap11Ns = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace WsaNs = "http://www.w3.org/2005/08/addressing";
        private static readonly XNamespace WsseNs = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        private static readonly XNamespace WsuNs = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        private static readonly Regex AmpersandReplace = new Regex(@"&(?!(?:#\d+|#x[0-9a-fA-F]+|\w+);)(?!(?:(?!<!\[CDATA\[|\]\]>).)*\]\]>)(?!(?:(?!<!--|-->).)*-->)", RegexOptions.Compiled);

        public void Dispose() => _http?.Dispose();
    }
}
