/*
 * Sign-in settings for an OAuth2 or OpenID Connect provider, disabled by default, with provider,
 * client, issuer and endpoint strings starting empty.
 */
using System.Collections.Generic;

#pragma warning disable IDE1006

namespace ConfigurationData
{
    public class configurationOAuth2
    {
        public configurationOAuth2()
        {
            Enable = false;
            ProviderName = "";
            ClientID = "";
            ClientSecret = "";
            Issuer = "";
            AuthorizationEndpoint = "";
            TokenEndpoint = "";
            RedirectURI = "http://localhost:8090/";
            // The default scope asks for openid, profile, email and groups; the username claim
            // defaults to preferred_username, a standard OpenID Connect claim, and the group claim
            // to groups.
            Scope = "openid profile email groups";
            UsernameClaim = "preferred_username";
            GroupClaim = "groups";
        }
        /// <summary>
        /// The constructor leaves Group unset, so it is null until assigned or loaded.
        /// </summary>
        public List<configurationOAuth2Group> Group { get; set; }
        public bool Enable { get; set; }
        public string ProviderName { get; set; }
        public string ClientID { get; set; }
        public string ClientSecret { get; set; }
        public string Issuer { get; set; }
        public string AuthorizationEndpoint { get; set; }
        public string TokenEndpoint { get; set; }
        public string RedirectURI { get; set; }
        public string Scope { get; set; }
        public string UsernameClaim { get; set; }
        public string GroupClaim { get; set; }
    }
}
