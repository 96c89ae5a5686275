/*
 * Signs users in through the OAuth2 authorization code flow with PKCE against an OpenID Connect
 * provider and maps them to local users. CreateAuthorizationUrl hands out a state and a code
 * verifier that the caller must keep. AuthenticateOAuth2User later receives the returned code
 * together with that verifier. ExchangeCodeAndGetClaimsAsync fetches the discovery document,
 * redeems the code through SendTokenRequestAsync and validates the id token. The token's group
 * claims select configured groups, whose merged permissions are written onto a new or existing
 * OAuth user and saved with the configuration; the returned id token and end-session endpoint feed
 * CreateLogoutUrl.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Microsoft.IdentityModel.Logging;
using System.Web;
using AlmeLio.Utilities;

namespace AlmeLio.OAUTH2
{
    internal class OAuth2Helper
    {
        private const string LicenseError = "A valid license is required to use this feature.";

        /// <summary>
        /// One client is shared by the discovery fetch and every token request.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();

        private enum TokenAuthMethod { None, ClientSecretBasic, ClientSecretPost }

        // RFC 6749 says confidential clients SHOULD use client_secret_basic.
        // When the metadata document lists `token_endpoint_auth_methods_supported`,
        // honour it: prefer basic, fall back to post, send no secret only for public
        // clients. When the metadata field is absent (some providers omit it),
        // default to basic auth when we have a secret.
        private static TokenAuthMethod PickAuthMethod(
            OpenIdConnectConfiguration cfg,
            ConfigurationData.configurationOAuth2 oauth)
        {
            // No secret means a public client: client_id goes in the body and nothing else
            // authenticates the request.
            if (string.IsNullOrWhiteSpace(oauth.ClientSecret))
                return TokenAuthMethod.None;

            var supported = cfg.TokenEndpointAuthMethodsSupported;
            if (supported == null || supported.Count == 0)
                return TokenAuthMethod.ClientSecretBasic;

            if (supported.Contains("client_secret_basic", StringComparer.OrdinalIgnoreCase))
                return TokenAuthMethod.ClientSecretBasic;
            if (supported.Contains("client_secret_post", StringComparer.OrdinalIgnoreCase))
                return TokenAuthMethod.ClientSecretPost;

            // Provider declared methods but neither we can support — fail loud at the
            // HTTP layer rather than silently sending an unauthenticated request.
            return TokenAuthMethod.None;
        }

        // Builds the POST request to the token endpoint, applying the auth method:
        //   ClientSecretBasic: Authorization: Basic base64(client_id:secret), no client_id in body
        //   ClientSecretPost:  client_id + client_secret in body
        //   None:              client_id in body only (public client, no secret)
        private static async Task<HttpResponseMessage> SendTokenRequestAsync(
            ConfigurationData.configurationOAuth2 oauth,
            OpenIdConnectConfiguration cfg,
            string code,
            string verifier)
        {
            // Example: a configured secret plus a provider listing only client_secret_post gives
            // ClientSecretPost, so client_id and client_secret both go into the form body.
            var authMethod = PickAuthMethod(cfg, oauth);

            var contentValues = new Dictionary<string, string>
            {
                { "grant_type", "authorization_code" },
                { "code", code },
                { "redirect_uri", oauth.RedirectURI },
                { "code_verifier", verifier },
            };

            if (authMethod != TokenAuthMethod.ClientSecretBasic)
                contentValues["client_id"] = oauth.ClientID;

            if (authMethod == TokenAuthMethod.ClientSecretPost &&
                !string.IsNullOrWhiteSpace(oauth.ClientSecret))
            {
                contentValues["client_secret"] = oauth.ClientSecret;
            }

            // The request is disposed when this method returns, after SendAsync has completed; the
            // response itself is handed to the caller.
            using var request = new HttpRequestMessage(HttpMethod.Post, oauth.TokenEndpoint)
            {
                Content = new FormUrlEncodedContent(contentValues),
            };

            if (authMethod == TokenAuthMethod.ClientSecretBasic)
            {
                // Example: client id app and secret xyz produce the header value Basic followed by
                // the Base64 of "app:xyz".
                var credentials = Convert.ToBase64String(
                    Encoding.ASCII.GetBytes(oauth.ClientID + ":" + oauth.ClientSecret));
                request.Headers.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", credentials);
            }

            return await HttpClient.SendAsync(request).ConfigureAwait(false);
        }

        /// <summary>
        /// Adds the user to the in-memory list without saving; AuthenticateOAuth2User saves after
        /// setting permissions. The user gets a new GUID ident, an empty password and the OAuth
        /// flag, and colons in the name become underscores.
        /// </summary>
        public static ConfigurationData.configurationUser createNewUser(string username)
        {
            var user = new ConfigurationData.configurationUser
            {
                ident = Guid.NewGuid().ToString(),
                uniqueID = Statics.Conf.UniqueID,
                username = username.Replace(":", "_"),
                password = "",
                isLDAP = false,
                isOAUTH = true
            };
            Statics.Conf.Users.Add(user);
            return user;
        }

        public static async Task<(ConfigurationData.configurationUser user, string idToken, string discoveryEndpoint)> AuthenticateOAuth2User(string code, string verifier)
        {
            // Keeps personally identifiable data out of IdentityModel's log and exception messages
            // during the validation below.
            IdentityModelEventSource.ShowPII = false;

            // These argument, license and configuration checks sit outside the try, so their
            // exceptions reach the caller unchanged; Statics.Users acts as the license gate.
            if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(verifier))
                throw new ArgumentException("Authorization code and verifier must be provided.");

            if (!Statics.Users)
                throw new ApplicationException(LicenseError);

            var oauthConfig = Statics.Conf.OAUTH2;
            // OAuth2 must be enabled and have at least one group mapping, because sign-in succeeds
            // only through a matching group.
            if (oauthConfig == null || !oauthConfig.Enable || oauthConfig.Group == null || !oauthConfig.Group.Any())
                throw new ApplicationException("OAuth2 is not enabled or no group mappings are configured.");

            try
            {
                // The fourth value holds the provider's end-session endpoint from the discovery
                // document, not the discovery URL.
                var (localUsername, tokenGroups, idToken, discoveryEndpoint) = await ExchangeCodeAndGetClaimsAsync(oauthConfig, code, verifier);

                if (string.IsNullOrEmpty(localUsername))
                    throw new ApplicationException("Could not determine username from token claims.");

                // Colons are replaced before the lookup as well, so it matches names stored by
                // createNewUser.
                localUsername = localUsername.Replace(":", "_");

                // Only permit within the subset of groups
                bool foundPermittedGroup = false;
                // Starting values are the most restrictive; OR on each flag and AND on ReadOnly
                // mean any matched group can grant a right, and the user stays read-only only if
                // every matched group is. Example: group A (ReadOnly, PTZ) and group B (not
                // ReadOnly, Audio) give PTZ, Audio and ReadOnly false.
                var mergedPermissions = new ConfigurationData.configurationOAuth2Group
                {
                    Admin = false,
                    PTZ = false,
                    ReadOnly = true,
                    OwnViews = false,
                    Downloads = false,
                    Audio = false,
                    Talk = false,
                    Controls = false,
                    Content = false
                };

                // Every configured group that matches contributes, not just the first; entries
                // with a blank IdPGroup are skipped and the configured name is trimmed before
                // comparing.
                foreach (var permittedGroup in oauthConfig.Group)
                {
                    if (!string.IsNullOrWhiteSpace(permittedGroup.IdPGroup))
                    {
                        string requiredGroup = permittedGroup.IdPGroup.Trim();
                        // Check if the required group is present in the user's token groups (case-insensitive)
                        if (tokenGroups.Contains(requiredGroup, StringComparer.OrdinalIgnoreCase))
                        {
                            foundPermittedGroup = true;
                            CombineOAuthPermissions(mergedPermissions, permittedGroup);
                            Logger.LogDebug(
                                $"User matched configured OAuth2 group: '{requiredGroup}' (from IdP groups: {string.Join(", ", tokenGroups)})",
                                caller: "AuthenticateOAuth2User");
                        }
                    }
                }

                // A valid token isn't enough: with no matching group the sign-in is refused and no
                // user is created or changed.
                if (!foundPermittedGroup)
                {
                    Logger.LogWarning(
                        $"User '{localUsername}' is member of IdP groups: [{string.Join(", ", tokenGroups)}] but none match configured groups: [{string.Join(", ", oauthConfig.Group.Select(g => g.IdPGroup))}]");
                    throw new ApplicationException("User authenticated successfully but is not a member of any permitted groups.");
                }

                // The lookup is case-insensitive and considers only OAuth users, so a local
                // account with the same name is never reused.
                var user = Statics.Conf.Users.FirstOrDefault(p => p.username.Equals(localUsername, StringComparison.OrdinalIgnoreCase) && p.isOAUTH);
                if (user == null)
                {
                    user = createNewUser(localUsername);
                }

                // Permissions are overwritten on every sign-in, so changes in IdP group membership
                // or in the group mappings apply at the next login; the save also persists a newly
                // created user.
                SetOAuthPermissions(user, mergedPermissions);
                Statics.SaveConfig();

                return (user, idToken, discoveryEndpoint); // Return authenticated user and related OAuth tokens/endpoints
            }
            catch (ApplicationException)
            {
                throw; // Re-throw known application errors
            }
            catch (Exception ex)
            {
                // Any other failure, including token validation and network errors, is logged in
                // full and replaced by a generic message.
                Logger.LogException(ex, "Unexpected error during OAuth2 authentication");
                throw new ApplicationException("Authentication failed due to an unexpected server error.");
            }
        }

        private static async Task<(string localUsername, List<string> groups, string idToken, string discoveryEndpoint)> ExchangeCodeAndGetClaimsAsync(ConfigurationData.configurationOAuth2 oauth, string code, string verifier)
        {
            // Discover the OIDC configuration
            string discoveryEndpoint = oauth.Issuer.TrimEnd('/') + "/.well-known/openid-configuration";
            // A new manager is built per call, so the discovery document and signing keys are
            // fetched on every sign-in; HTTPS is required for that fetch.
            var cm = new ConfigurationManager<OpenIdConnectConfiguration>(
                metadataAddress: discoveryEndpoint,
                configRetriever: new OpenIdConnectConfigurationRetriever(),
                docRetriever: new HttpDocumentRetriever(HttpClient) { RequireHttps = true });

            var openIdConfig = await cm.GetConfigurationAsync(CancellationToken.None).ConfigureAwait(false);

            // Exchange code for tokens. Auth method (basic vs post) is chosen based on the
            // discovered TokenEndpointAuthMethodsSupported and whether a secret is configured;
            // see SendTokenRequestAsync.
            var response = await SendTokenRequestAsync(oauth, openIdConfig, code, verifier)
                .ConfigureAwait(false);

            // The response body is only logged; the exception carries just the status code.
            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                Logger.LogWarning(
                    $"OAuth2 token endpoint returned {(int)response.StatusCode} {response.StatusCode}: {errorContent}");
                throw new ApplicationException($"Error from token endpoint: {response.StatusCode}");
            }

            var jsonResponse = AlmeLio.Utilities.Json.Deserialize<JsonElement>(
                await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            
            // Only the id token is used; any other properties in the response, such as an access
            // token, are ignored.
            if (!jsonResponse.TryGetProperty("id_token", out var idTokenProp))
                throw new ApplicationException("Token endpoint did not return an id_token.");

            string idToken = idTokenProp.GetString();
            string endSessionEndpoint = openIdConfig.EndSessionEndpoint;

            // Validate token and extract claims
            var validationParameters = new TokenValidationParameters
            {
                ValidateIssuerSigningKey = true,
                IssuerSigningKeys = openIdConfig.SigningKeys,
                ValidateIssuer = true,
                ValidIssuer = openIdConfig.Issuer,
                ValidateAudience = true,
                ValidAudience = oauth.ClientID,
                ValidateLifetime = true,
                ClockSkew = TimeSpan.FromMinutes(2)
            };

            // ValidateToken throws when the signature, issuer, audience or lifetime check fails;
            // the lifetime check allows two minutes of clock skew, so a token that expired 90
            // seconds ago still passes.
            var tokenHandler = new JwtSecurityTokenHandler();
            var principal = tokenHandler.ValidateToken(idToken, validationParameters, out _);

            // The username comes from the first claim matching UsernameClaim and may be null,
            // which the caller rejects; groups collect every matching claim and may be empty.
            var localUsername = principal.Claims.FirstOrDefault(c => ClaimTypeMatches(c, oauth.UsernameClaim))?.Value;
            var tokenGroups = principal.Claims.Where(c => ClaimTypeMatches(c, oauth.GroupClaim)).Select(c => c.Value).ToList();

            return (localUsername, tokenGroups, idToken, endSessionEndpoint);
        }

        // Matches either the claim type as mapped by the handler or the short name it had in the token.
        private static bool ClaimTypeMatches(Claim claim, string claimType)
        {
            // JwtSecurityTokenHandler by default maps short JWT claim names to long claim type
            // URIs and keeps the short name in a property, so a configured "email" still matches a
            // claim whose Type became the ClaimTypes.Email URI.
            if (claim.Type == claimType)
                return true;
            return claim.Properties.TryGetValue(JwtSecurityTokenHandler.ShortClaimTypeProperty, out var shortType)
                && shortType == claimType;
        }

        private static void CombineOAuthPermissions(ConfigurationData.configurationOAuth2Group target, ConfigurationData.configurationOAuth2Group source)
        {
            // Example: target "a" and source "A, b" join to "a,A, b", which is split and trimmed
            // to a, A, b and de-duplicated case-insensitively to "a,b"; a null Groups joins as an
            // empty entry that is dropped.
            target.Groups = string.Join(",", (target.Groups + "," + source.Groups).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase));
            target.Admin = target.Admin || source.Admin;
            target.PTZ = target.PTZ || source.PTZ;
            target.ReadOnly = target.ReadOnly && source.ReadOnly;
            target.OwnViews = target.OwnViews || source.OwnViews;
            target.Downloads = target.Downloads || source.Downloads;
            target.Audio = target.Audio || source.Audio;
            target.Talk = target.Talk || source.Talk;
            target.Controls = target.Controls || source.Controls;
            target.Content = target.Content || source.Content;
        }

        private static void SetOAuthPermissions(
            ConfigurationData.configurationUser user,
            ConfigurationData.configurationOAuth2Group permissions)
        {
            // Copies every permission onto the user, replacing previous values; a null Groups
            // becomes an empty string and the LDAP flag is cleared.
            user.isAdmin = permissions.Admin;
            user.groups = permissions.Groups ?? "";
            user.PTZ = permissions.PTZ;
            user.readOnly = permissions.ReadOnly;
            user.ownViews = permissions.OwnViews;
            user.downloads = permissions.Downloads;
            user.audio = permissions.Audio;
            user.talk = permissions.Talk;
            user.controls = permissions.Controls;
            user.content = permissions.Content;
            user.isLDAP = false;
        }

        // generate a URL for encoding auth URL
        public static string CreateAuthorizationUrl(
            ConfigurationData.configurationOAuth2 oauthConfig,
            out string codeVerifier,
            out string state)
        {
            // State and verifier are generated before the try, so they are set even when an empty
            // URL is returned; the verifier must later be passed to AuthenticateOAuth2User along
            // with the code.
            state = GenerateRandomString();
            codeVerifier = GenerateRandomString();

            try
            {
                string codeChallenge = GenerateCodeChallenge(codeVerifier);

                var uriBuilder = new UriBuilder(oauthConfig.AuthorizationEndpoint);
                // Parameters already in the authorization endpoint's query are kept and same-named
                // ones are overwritten; values are URL-encoded when the collection is turned back
                // into a string.
                var query = HttpUtility.ParseQueryString(uriBuilder.Query);
                query["response_type"] = "code";
                query["client_id"] = oauthConfig.ClientID;
                query["redirect_uri"] = oauthConfig.RedirectURI;
                query["scope"] = oauthConfig.Scope;
                query["state"] = state;
                query["code_challenge"] = codeChallenge;
                query["code_challenge_method"] = "S256";
                uriBuilder.Query = query.ToString();

                return uriBuilder.ToString();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Error creating authorization URL");
                // Errors such as a malformed endpoint yield an empty string rather than an
                // exception.
                return "";
            }
        }

        public static string CreateLogoutUrl(string logoutEndpoint, string? idToken, string postLogoutRedirectUri)
        {
            // Without an end-session endpoint the user is only sent to the post-logout URI, so the
            // provider session stays open.
            if (string.IsNullOrEmpty(logoutEndpoint))
            {
                // Fallback if no end-session endpoint is found
                Logger.LogWarning("Logout endpoint not found in provider's discovery document. Cannot perform SSO logout.");
                return postLogoutRedirectUri;
            }

            var uriBuilder = new UriBuilder(logoutEndpoint);
            var query = HttpUtility.ParseQueryString(uriBuilder.Query);
            
            query["id_token_hint"] = idToken;
            query["post_logout_redirect_uri"] = postLogoutRedirectUri;
            
            uriBuilder.Query = query.ToString();
            return uriBuilder.ToString();
        }

        // generate random string with equal length using character set {A-Z,a-z,0-9,-,.,_,~}
        private static string GenerateRandomString(int length = 32)
        {
            // 32 random bytes encode to 44 Base64 characters including one '=', so the result has
            // 43 characters from the URL-safe Base64 alphabet, the shortest verifier length PKCE
            // accepts.
            var bytes = new byte[length];
            System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);

            var base64Str = Convert.ToBase64String(bytes);

            return base64Str.Replace("+", "-").Replace("/", "_").TrimEnd('=');
        }

        // generate code challenge using SHA256 (S256)
        private static string GenerateCodeChallenge(string codeVerifier)
        {
            // The S256 challenge is the unpadded Base64url form of the SHA-256 of the verifier's
            // UTF-8 bytes; the 32-byte hash also yields 43 characters.
            using var sha256 = System.Security.Cryptography.SHA256.Create();
            var bytes = System.Text.Encoding.UTF8.GetBytes(codeVerifier);
            var hashBytes = sha256.ComputeHash(bytes);

            var base64UrlEncoded = Convert.ToBase64String(hashBytes);

            return base64UrlEncoded.Replace("+", "-").Replace("/", "_").TrimEnd('=');
        }
    }
}
