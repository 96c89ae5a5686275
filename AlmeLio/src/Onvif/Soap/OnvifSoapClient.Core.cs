using System.Net.Http;
using System.Xml;
using System.Xml.Linq;

namespace AlmeLio.Onvif.Soap
{
    internal sealed partial class OnvifSoapClient
    {
        /// <summary>
        /// Posts one SOAP 1.2 envelope, stamped with <paramref name="authStampUtc"/> (MinValue sends
        /// no UsernameToken), and returns the first element of the response body. A Fault in the
        /// response (SOAP 1.2 or 1.1) throws <see cref="SoapFaultException"/>; any other HTTP error
        /// throws <see cref="HttpRequestException"/>.
        /// </summary>
        private async Task<XElement> CallCoreAsync(string action, XElement requestBody, DateTime authStampUtc,
            CancellationToken ct, IEnumerable<XElement> extraHeaders)
        {
            XElement envelope = new XElement(EnvNs + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", EnvNs.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "a", WsaNs.NamespaceName),
                BuildHeader(action, extraHeaders, authStampUtc),
                new XElement(EnvNs + "Body", requestBody));

            using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint) { Content = new ByteArrayContent(WriteUtf8(envelope)) };
            // The message handler turns this into the Content-Type, which StringContent would
            // otherwise normalise.
            request.Headers.TryAddWithoutValidation("X-Content-Type", $"application/soap+xml; charset=utf-8; action=\"{action}\"");

            HttpResponseMessage response;
            try
            {
                response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            }
            catch (HttpRequestException)
            {
                // A broken connection can stay in the pool and fail the next calls too.
                RecyclePoisonedPool();
                throw;
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                // The client's own timeout, not the caller's cancellation.
                RecyclePoisonedPool();
                throw;
            }

            using (response)
            {
                string text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                XDocument doc = ParseResponse(text);
                XElement body = doc?.Root?.Element(EnvNs + "Body") ?? doc?.Root?.Element(Soap11Ns + "Body");
                XElement fault = body?.Elements().FirstOrDefault(e => e.Name.LocalName == "Fault");
                if (fault != null)
                    throw SoapFaultException.From(fault, (int)response.StatusCode);
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"{Endpoint.Host}: {action} returned HTTP {(int)response.StatusCode} {response.ReasonPhrase}: {Truncate(text, 300)}",
                        null, response.StatusCode);
                if (body == null)
                    throw new ApplicationException($"{Endpoint.Host}: {action} returned no SOAP body: {Truncate(text, 300)}");
                return body.Elements().FirstOrDefault();
            }
        }

        /// <summary>
        /// Parses a response, mending what devices commonly get wrong: bare ampersands and
        /// prefixes left undeclared. Null when it still can't be read.
        /// </summary>
        private static XDocument ParseResponse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            text = AmpersandReplace.Replace(text, "&amp;");
            try
            {
                return XDocument.Parse(text);
            }
            catch (XmlException)
            {
                try
                {
                    return XDocument.Parse(OnvifXmlFixer.FixXml(text));
                }
                catch (XmlException)
                {
                    return null;
                }
            }
        }
    }
}
