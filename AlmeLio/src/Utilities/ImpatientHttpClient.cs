using System;
using System.Net;
using System.Net.Http;

namespace AlmeLio.Utilities
{
    /// <summary>
    /// An HttpClient that gives up after a short time (devices and local services that hang),
    /// with optional credentials and, for devices with self-signed certificates, no certificate check.
    /// </summary>
    public class ImpatientHttpClient : HttpClient
    {
        public ImpatientHttpClient(int timeoutMilliseconds = 5000, NetworkCredential credentials = null, bool ignoreCertificateErrors = false)
            : base(CreateHandler(credentials, ignoreCertificateErrors), true)
        {
            Timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds > 0 ? timeoutMilliseconds : 5000);
        }

        private static HttpClientHandler CreateHandler(NetworkCredential credentials, bool ignoreCertificateErrors)
        {
            var handler = new HttpClientHandler();
            if (credentials != null)
            {
                handler.Credentials = credentials;
                handler.PreAuthenticate = true;
            }
            if (ignoreCertificateErrors)
                handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
            return handler;
        }
    }
}
