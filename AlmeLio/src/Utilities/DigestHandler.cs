using System.Net;

namespace AlmeLio.Utilities
{
    public class DigestHandler : DelegatingHandler
    {
        private readonly Google.Apis.Http.IHttpClientFactory _httpClientFactory;
        private readonly AsyncLocal<NetworkCredential> _requestCredential = new AsyncLocal<NetworkCredential>();
        private volatile NetworkCredential _lastCredential;
        public DigestHandler(Google.Apis.Http.IHttpClientFactory httpClientFactory)
        {
            _httpClientFactory = httpClientFactory;
            // The inner handler keeps one cookie container for the life of this handler, so
            // cookies carry over from one request to the next.
            InnerHandler = new HttpClientHandler
            {
                AllowAutoRedirect = true,
                PreAuthenticate = true,
                UseCookies = true,
                CookieContainer = new CookieContainer(),
                Credentials = new RequestCredentials(this)
            };
        }

        private sealed class RequestCredentials : ICredentials
        {
            private readonly DigestHandler _owner;
            public RequestCredentials(DigestHandler owner) { _owner = owner; }
            public NetworkCredential GetCredential(Uri uri, string authType) =>
                _owner._requestCredential.Value ?? _owner._lastCredential;
        }

        /// <summary>
        /// Credentials found in the request's "Credentials" property are used for that request and
        /// stay in force for later requests that carry none, until another request replaces
        /// them.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Check if request has credentials in the Properties
            if (request.Properties.TryGetValue("Credentials", out var credObj) &&
                credObj is NetworkCredential cred)
            {
                _requestCredential.Value = cred;
                _lastCredential = cred;
            }

            return await base.SendAsync(request, cancellationToken);
        }
    }
}
