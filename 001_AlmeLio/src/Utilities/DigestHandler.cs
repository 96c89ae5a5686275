using System.Net;

namespace AlmeLio.Utilities
{
    public class DigestHandler : DelegatingHandler
    {
        private readonly Google.Apis.Http.IHttpClientFactory _httpClientFactory;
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
                CookieContainer = new CookieContainer()
            };
        }

        /// <summary>
        /// Credentials found in the request's "Credentials" property are set on the one shared
        /// inner handler, so they stay in force for later requests until another request replaces
        /// them.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Check if request has credentials in the Properties
            if (request.Properties.TryGetValue("Credentials", out var credObj) &&
                credObj is NetworkCredential cred)
            {
                (InnerHandler as HttpClientHandler).Credentials = cred;
            }

            return await base.SendAsync(request, cancellationToken);
        }
    }
}
