using System;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace AlmeLio.Sources
{
    /// <summary>
    /// Fetches the session token a stream URL with [TOKEN] in it needs: a Login call to the
    /// camera's JSON API (cgi-bin/api.cgi) on the URL's host, over HTTPS when the URL is secure
    /// and HTTP otherwise, answered with Token.name.
    /// </summary>
    public class Tokeniser
    {
        private readonly string _source;
        private readonly string _username;
        private readonly string _password;
        private readonly bool _validateCertificate;

        public Tokeniser(string source, string username, string password, bool validateCertificate)
        {
            _source = source;
            _username = username ?? "";
            _password = password ?? "";
            _validateCertificate = validateCertificate;
        }

        public string Token { get; private set; }

        public async Task Populate()
        {
            var uri = new Uri(_source.Replace("[TOKEN]", ""));
            bool secure = uri.Scheme is "https" or "rtsps" or "rtmps";
            // Web URLs keep their port; stream URLs reach the API on the default web port.
            string authority = uri.Scheme is "http" or "https" ? uri.Authority : uri.Host;
            var api = $"{(secure ? "https" : "http")}://{authority}/cgi-bin/api.cgi?cmd=Login";

            var login = new JsonArray
            {
                new JsonObject
                {
                    ["cmd"] = "Login",
                    ["param"] = new JsonObject
                    {
                        ["User"] = new JsonObject { ["Version"] = "0", ["userName"] = _username, ["password"] = _password }
                    }
                }
            };

            using var handler = new HttpClientHandler();
            if (!_validateCertificate)
                handler.ServerCertificateCustomValidationCallback = (_, _, _, _) => true;
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
            using var content = new StringContent(login.ToJsonString(), Encoding.UTF8, "application/json");
            using var response = await client.PostAsync(api, content).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var reply = JsonNode.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            Token = reply?[0]?["value"]?["Token"]?["name"]?.GetValue<string>()
                ?? throw new ApplicationException("The camera gave no token.");
        }
    }
}
