using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace AlmeLio.Analytics
{
    /// <summary>
    /// Prepares a request the server makes by itself to an address a user entered (a counter's or
    /// an alert's URL). HttpClient does not send the user name and password written in such an
    /// address (http://user:password@camera/...), so they go into a basic Authorization header.
    /// </summary>
    internal static class InternalCall
    {
        public static void Apply(HttpRequestMessage request)
        {
            var info = request?.RequestUri is { IsAbsoluteUri: true } uri ? uri.UserInfo : "";
            if (string.IsNullOrEmpty(info) || request.Headers.Authorization != null) return;
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(Uri.UnescapeDataString(info))));
        }
    }
}
