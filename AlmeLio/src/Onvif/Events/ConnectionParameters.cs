using System;
using System.Net;

namespace AlmeLio.Onvif
{
    public class ConnectionParameters : IConnectionParameters
    {
        public ConnectionParameters(Uri connectionUri, NetworkCredential credentials, TimeSpan connectionTimeout)
        {
            ConnectionUri = connectionUri;
            Credentials = credentials;
            ConnectionTimeout = connectionTimeout;
        }

        public Uri ConnectionUri { get; }
        public NetworkCredential Credentials { get; }
        public TimeSpan ConnectionTimeout { get; }
    }
}
