/*
 * Authenticates a user against an LDAP or Active Directory server and collects the groups the user
 * belongs to. AuthenticateAndGroupsAsync opens one connection through ConnectAsync and may first
 * bind a service account. It then finds the user's entry or builds an identity from configuration,
 * and binds as the user with the supplied password. Last, ResolveGroupsWithFallback may rebind as
 * the service account and calls ResolveGroupsAsync, which reads memberOf values and runs a group
 * search. One connection and its current bind carry through every step, so the order of binds
 * decides whose permissions each search runs under.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Novell.Directory.Ldap;
using AlmeLio.Utilities;

#nullable enable

namespace AlmeLio.LDAP
{
    /// <summary>
    /// Keeps no per-call state in fields; each authentication creates its own connection inside
    /// AuthenticateAndGroupsAsync and disposes it there.
    /// </summary>
    public static class LdapPortability
    {
        /// <summary>
        /// Used as the wall-clock limit that WithTimeout puts on connect, StartTLS and bind, and as
        /// the search TimeLimit set by BuildConstraints; searches get their limit only from the
        /// latter.
        /// </summary>
        private const int DefaultTimeoutMs = 10000;
        /// <summary>
        /// Cap on the result count of every search, applied through BuildConstraints.
        /// </summary>
        private const int MaxSearchResults = 1000;

        public sealed class AuthResult
        {
            public string? UserDn { get; init; }
            /// <summary>
            /// Both sets compare case-insensitively, so a group reported once as 'Admins' and once
            /// as 'ADMINS' is stored a single time.
            /// </summary>
            public HashSet<string> GroupCns { get; init; } = new(StringComparer.OrdinalIgnoreCase);
            public HashSet<string> GroupDns { get; init; } = new(StringComparer.OrdinalIgnoreCase);
        }

        // Public API: authenticate and return group membership.
        public static async Task<AuthResult> AuthenticateAndGroupsAsync(ConfigurationData.configurationLDAP cfg, string inputUsername, string password)
        {
            // Both checks run before any network work; a whitespace-only username is rejected, but
            // the password only has to be non-empty, so a password made of spaces passes.
            if (string.IsNullOrWhiteSpace(inputUsername)) throw new ApplicationException("Username is required.");
            if (string.IsNullOrEmpty(password)) throw new ApplicationException("Password is required.");

            // Every failure below is logged and then turned into an ApplicationException with a
            // generic message; ApplicationExceptions raised inside pass through unchanged, and
            // ArgumentExceptions from ValidateConfig land in the last, generic handler.
            try
            {
                // The using declaration disposes the connection when the method returns or throws,
                // which is after group resolution has finished with it.
                using var conn = await ConnectAsync(cfg).ConfigureAwait(false);
                // An input such as CORP\bob becomes bob; the domain part of the input is
                // discarded, and the configured DomainComponents supply the domain from then on.
                var username = NormalizeUsername(inputUsername);
                // For DomainComponents 'DC=corp,DC=example' this yields 'corp.example', which
                // FindUserDnAsync and ConstructUserDn append to build UPNs.
                var domain = GetDomainFromDCs(cfg.DomainComponents);

                // Store decrypted service password for fallback use
                bool serviceAccountAvailable = false;
                // Kept so that ResolveGroupsWithFallback can bind as the service account again
                // without calling the decryption a second time.
                string? svcPassword = null;

                // --- START: Connect/Bind to the Server ---
                if (!string.IsNullOrEmpty(cfg.ServiceUsername))
                {
                    // Any failure here, including a rejected or timed-out bind, is only logged;
                    // authentication goes on, and the user search below runs without a confirmed
                    // service bind.
                    try
                    {
                        // The isDn flag is discarded; a UPN for AD or a DN for other servers is
                        // passed to BindAsync in the same way.
                        var (svcBindDn, _) = BuildBindIdentity(cfg, cfg.ServiceUsername);
                        svcPassword = ReadServicePassword(cfg);
                        await WithTimeout(conn.BindAsync(GetProtocolVersion(cfg), svcBindDn, svcPassword), DefaultTimeoutMs).ConfigureAwait(false);
                        // Set only after the bind finishes within the timeout; it picks the search
                        // branch below and decides whether groups are resolved after a service
                        // rebind.
                        serviceAccountAvailable = true;
                        Logger.LogDebug("Service account binding successful");
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning("Service account binding failed, will use user credentials for searches: " + ex.Message);
                    }
                }
                // --- END: Connect/Bind to the Server ---

                // Find the target user and construct the DN if service account is not available
                string? userDn = null;

                // With a service bind, a failed search propagates to the outer handlers and aborts
                // authentication; without one, the same failure is only logged and the code falls
                // back to building the identity from configuration.
                if (serviceAccountAvailable)
                {
                    // Use service account to search for user DN
                    userDn = await FindUserDnAsync(conn, cfg, username, domain).ConfigureAwait(false);
                }
                else
                {
                    // Try to find the user using anonymous binding or construct DN
                    try
                    {
                        userDn = await FindUserDnAsync(conn, cfg, username, domain).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogDebug($"User search without service account failed: {ex.Message}");
                        // Continue with constructed DN if search fails
                    }
                }

                // If user search failed, construct the DN directly
                if (string.IsNullOrEmpty(userDn))
                {
                    // Reached when the search found no match or failed. For AD this gives a UPN;
                    // for other servers it gives CommonName=username,DomainComponents, or null
                    // when CommonName is empty.
                    userDn = ConstructUserDn(cfg, username, domain);
                    Logger.LogDebug($"Constructed user DN: {userDn}");
                }

                // Only the non-AD case with no CommonName can give null here, because the AD
                // branch of ConstructUserDn always returns a string.
                if (string.IsNullOrEmpty(userDn))
                    throw new ApplicationException("User not found and unable to construct user DN.");

                // Try to bind as the user with their password
                await WithTimeout(conn.BindAsync(GetProtocolVersion(cfg), userDn, password), DefaultTimeoutMs).ConfigureAwait(false);
                Logger.LogDebug("User authentication successful");

                // A constructed AD identity is a UPN, not a DN; look up the real DN under the user's own bind.
                if (cfg.IsActiveDirectory && !userDn.Contains('='))
                {
                    // A failed or empty lookup is tolerated; the UPN then stays in userDn, and
                    // both group resolution and the returned result use it.
                    try
                    {
                        var boundUserDn = await FindUserDnAsync(conn, cfg, username, domain).ConfigureAwait(false);
                        if (!string.IsNullOrEmpty(boundUserDn))
                            userDn = boundUserDn;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogDebug($"User DN lookup after user bind failed: {ex.Message}");
                    }
                }

                // Resolve groups - if serviceAccountAvailable, we can search groups with service account
                // Otherwise, we'll try to search with user's credentials or fall back to empty groups
                var (cns, dns) = await ResolveGroupsWithFallback(conn, cfg, userDn, username, domain, serviceAccountAvailable, svcPassword).ConfigureAwait(false);

                // GroupCns and GroupDns are the same set instances that were filled during
                // resolution.
                return new AuthResult { UserDn = userDn, GroupCns = cns, GroupDns = dns };
            }
            catch (LdapException lex)
            {
                // The thrown message carries no LDAP detail and no InnerException; the cause is
                // kept only in the log.
                Logger.LogException(lex, "LDAP Authentication Error");
                throw new ApplicationException("Authentication failed due to LDAP error.");
            }
            catch (TimeoutException tex)
            {
                Logger.LogException(tex, "LDAP Operation Timeout");
                throw new ApplicationException("Authentication failed due to timeout.");
            }
            catch (ApplicationException)
            {
                // Rethrown as is, so messages such as the user-not-found text or the
                // secure-connection failure reach the caller instead of the generic text below.
                throw;
            }
            catch (Exception ex)
            {
                // Catches ArgumentException from ValidateConfig and any other non-LDAP error, such
                // as a null reference.
                Logger.LogException(ex, "Unexpected error during LDAP authentication");
                throw new ApplicationException("Authentication failed due to unexpected error.");
            }
        }

        // -------------------- Connection & Config --------------------
        private static async Task<LdapConnection> ConnectAsync(ConfigurationData.configurationLDAP cfg)
        {
            // Throws before any socket is opened; the caller maps these argument errors to the
            // unexpected-error message.
            ValidateConfig(cfg);

            // The same options object, with its certificate callback, is reused when the LDAPS
            // attempt fails and a new connection is built for StartTLS.
            var options = new LdapConnectionOptions();
            options.ConfigureRemoteCertificateValidationCallback((_, certificate, __, errors) =>
            {
                // The callback runs during the TLS handshake for both LDAPS and StartTLS; a
                // certificate with no policy errors is accepted whatever ValidateCertificate says.
                if (errors == SslPolicyErrors.None)
                    return true;

                if (cfg.ValidateCertificate)
                {
                    // Strict mode: reject any certificate problem
                    // and surface a precisely-formatted warning so admins know what to fix.
                    string subject = certificate?.Subject ?? "(no certificate presented)";
                    Logger.LogWarning(
                        $"LDAP TLS certificate validation failed for '{cfg.ServerAddress}:{cfg.Port}': {errors}. " +
                        $"Server certificate subject: {subject}. Connection rejected. " +
                        "To resolve: install the server's CA certificate in the host trust store, ensure the certificate CN/SAN matches the configured server address, or - only if you accept the MITM risk - set ValidateCertificate=false in the LDAP configuration to bypass validation.");
                    // Returning false fails the handshake. In LDAPS mode that failure triggers the
                    // StartTLS attempt, and the same callback then rejects the certificate again.
                    return false;
                }

                // Lenient mode - for users on private CAs / self-signed.
                Logger.LogDebug($"LDAP TLS certificate validation bypassed (ValidateCertificate=false): {errors}");
                return true;
            });

            var conn = new LdapConnection(options);

            // If SSL is requested, put the connection into SSL (LDAPS) mode BEFORE connecting.
            // Many LDAP library implementations require configuring SSL on the socket
            // prior to connecting; this avoids "Connection reset" failures when the server
            // expects TLS immediately at connection time.
            if (cfg.UseSSL)
            {
                try
                {
                    conn.SecureSocketLayer = true;
                    // With SecureSocketLayer set, TLS is negotiated inside ConnectAsync on the
                    // configured port. The StartTLS attempt below reuses that same port, so it can
                    // only succeed if the port also accepts a plain connection.
                    await WithTimeout(conn.ConnectAsync(cfg.ServerAddress, cfg.Port), DefaultTimeoutMs).ConfigureAwait(false);
                    Logger.LogDebug("Successfully connected using LDAPS");
                    return conn;
                }
                catch (Exception ex)
                {
                    // LDAPS (SSL) failed. Common cause: server supports StartTLS on 389 but not implicit SSL on 636.
                    // Attempt StartTLS fallback: reconnect in plain mode, then negotiate TLS before bind.
                    Logger.LogDebug("LDAPS connection failed: " + ex.Message + ", attempting StartTLS fallback");
                    // The failed connection is disposed and a fresh one is created instead of
                    // reusing it after the handshake error.
                    conn.Dispose();

                    // recreate connection using the same options
                    conn = new LdapConnection(options);
                    conn.SecureSocketLayer = false;
                    try
                    {
                        await WithTimeout(conn.ConnectAsync(cfg.ServerAddress, cfg.Port), DefaultTimeoutMs).ConfigureAwait(false);
                        // The plain connection is upgraded before any bind happens, so credentials
                        // are only sent after TLS is in place.
                        await WithTimeout(conn.StartTlsAsync(), DefaultTimeoutMs).ConfigureAwait(false);
                        Logger.LogDebug("Successfully connected using StartTLS");
                        return conn;
                    }
                    catch (Exception ex2)
                    {
                        // Both causes are logged. The thrown ApplicationException then passes
                        // unchanged through AuthenticateAndGroupsAsync to the caller.
                        Logger.LogWarning("Both LDAPS and StartTLS failed. LDAPS: " + ex.Message + ", StartTLS: " + ex2.Message);
                        conn.Dispose();
                        throw new ApplicationException("Failed to establish secure connection using either LDAPS or StartTLS");
                    }
                }
            }
            else
            {
                // Plain LDAP connection (no encryption)
                conn.SecureSocketLayer = false;
                // No TLS on this path; binds, including the password bind, and searches travel
                // unencrypted.
                await WithTimeout(conn.ConnectAsync(cfg.ServerAddress, cfg.Port), DefaultTimeoutMs).ConfigureAwait(false);
                Logger.LogDebug("Connected using plain LDAP (no encryption)");
                return conn;
            }
        }

        /// <summary>
        /// Checks only that an address and a base DN are present and that the port is positive;
        /// ServiceUsername and CommonName are checked later, where they are used.
        /// </summary>
        private static void ValidateConfig(ConfigurationData.configurationLDAP cfg)
        {
            if (cfg == null) throw new ArgumentNullException(nameof(cfg), "LDAP configuration is required");
            if (string.IsNullOrWhiteSpace(cfg.ServerAddress)) throw new ArgumentException("LDAP server address is required", nameof(cfg));
            if (cfg.Port <= 0) throw new ArgumentException("Valid LDAP port is required", nameof(cfg));
            if (string.IsNullOrWhiteSpace(cfg.DomainComponents)) throw new ArgumentException("Domain components (base DN) is required", nameof(cfg));
        }

        /// <summary>
        /// Any value other than 2 or 3, such as 0 or 4, falls back to LDAPv3.
        /// </summary>
        private static int GetProtocolVersion(ConfigurationData.configurationLDAP cfg)
            => (cfg.ProtocolVersion == 2 || cfg.ProtocolVersion == 3) ? cfg.ProtocolVersion : LdapConnection.Ldapv3;

        /// <summary>
        /// Races the operation against a delay. If the delay finishes first, a TimeoutException is
        /// thrown while the operation itself keeps running on the connection.
        /// </summary>
        private static async Task WithTimeout(Task task, int ms)
        {
            using var cts = new CancellationTokenSource();
            var delay = Task.Delay(ms, cts.Token);
            var completed = await Task.WhenAny(task, delay).ConfigureAwait(false);
            if (completed == delay)
            {
                // Reading t.Exception marks a later failure of the abandoned task as observed, so
                // it does not surface as an unobserved task exception.
                _ = task.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.OnlyOnFaulted);
                throw new TimeoutException("LDAP operation exceeded timeout.");
            }
            // Cancelling ends the pending delay; awaiting the finished task rethrows its own
            // exception directly rather than wrapped in an AggregateException.
            cts.Cancel();
            await task.ConfigureAwait(false);
        }

        /// <summary>
        /// A missing or empty stored value gives an empty password, and that empty password is
        /// passed to BindAsync as is.
        /// </summary>
        private static string ReadServicePassword(ConfigurationData.configurationLDAP cfg)
        {
            if (string.IsNullOrEmpty(cfg.ServicePassword))
                return "";

            try
            {
                // Passes the application's UniqueID to EncDec.DecryptData; any exception there
                // makes the stored text itself the password.
                return EncDec.DecryptData(cfg.ServicePassword, AlmeLio.Statics.Conf.UniqueID);
            }
            catch
            {
                // If decryption fails, assume it's plaintext (for migration purposes)
                Logger.LogWarning("Failed to decrypt service password, attempting to use as plaintext");
                return cfg.ServicePassword;
            }
        }

        // -------------------- Bind & Search helpers --------------------
        private static LdapSearchConstraints BuildConstraints(int timeLimitMs = DefaultTimeoutMs)
        {
            // Each search gets a fresh constraints object. Referrals are not followed, so a
            // referral comes back as an error, which is why FindUserDnAsync checks for one.
            var constraints = new LdapSearchConstraints();
            constraints.TimeLimit = timeLimitMs;
            constraints.MaxResults = MaxSearchResults;
            constraints.ReferralFollowing = false;
            return constraints;
        }

        private static (string bindDn, bool isDn) BuildBindIdentity(ConfigurationData.configurationLDAP cfg, string name)
        {
            // AD: sAMAccountName or UPN
            if (cfg.IsActiveDirectory)
            {
                var domain = GetDomainFromDCs(cfg.DomainComponents);
                var upn = name.Contains("@") ? name : $"{name}@{domain}";
                return (upn, false); // false => supply username/password to Bind
            }

            // Non-AD: if name already looks like a DN, use it as-is; otherwise compose from CommonName + DC
            if (name.Contains('='))
                return (name, true);

            // When this throws during the service bind, the exception is caught and logged there
            // as a bind failure, and authentication goes on without the service account.
            if (string.IsNullOrWhiteSpace(cfg.CommonName))
                throw new ArgumentException("LDAP CommonName (e.g., uid, cn) is required for non-AD service accounts");

            var dn = $"{cfg.CommonName}={name},{cfg.DomainComponents}";
            return (dn, true);
        }

        /// <summary>
        /// Only the first backslash counts: CORP\bob gives bob, and A\B\c gives B\c. A trailing
        /// backslash, as in CORP\, leaves the input unchanged.
        /// </summary>
        private static string NormalizeUsername(string input)
        {
            if (string.IsNullOrEmpty(input)) return "";
            var slash = input.IndexOf('\\');
            if (slash >= 0 && slash < input.Length - 1)
                return input[(slash + 1)..];
            return input;
        }

        /// <summary>
        /// Parts that are not DC are dropped, so 'OU=Staff,DC=corp,DC=example' gives
        /// 'corp.example'. With no DC parts the result is empty, and a UPN built from it ends in
        /// '@'.
        /// </summary>
        private static string GetDomainFromDCs(string dcs)
        {
            if (string.IsNullOrWhiteSpace(dcs)) return "";
            return string.Join(".", dcs
                .Split(',')
                .Select(p => p.Trim())
                .Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Substring(3)));
        }

        private static string? ConstructUserDn(ConfigurationData.configurationLDAP cfg, string username, string domain)
        {
            // For Active Directory: construct UPN format
            if (cfg.IsActiveDirectory)
            {
                // If username doesn't contain @, add domain
                if (!username.Contains("@"))
                    return $"{username}@{domain}";
                return username;
            }

            // For non-AD: use CommonName + DomainComponents
            if (!string.IsNullOrWhiteSpace(cfg.CommonName))
                return $"{cfg.CommonName}={username},{cfg.DomainComponents}";

            return null;
        }

        /// <summary>
        /// Tries group resolution under the service account first, then under whatever bind the
        /// connection holds, and last returns empty sets. It never throws, so a group lookup
        /// problem cannot fail an authentication whose password bind has already succeeded.
        /// </summary>
        private static async Task<(HashSet<string> cns, HashSet<string> dns)> ResolveGroupsWithFallback(
            LdapConnection conn,
            ConfigurationData.configurationLDAP cfg,
            string userDn,
            string username,
            string domain,
            bool serviceAccountAvailable,
            string? svcPassword)
        {
            // If service account is available, use it to resolve groups
            if (serviceAccountAvailable && !string.IsNullOrEmpty(cfg.ServiceUsername))
            {
                try
                {
                    // Rebinding replaces the user's bind on the shared connection, so every search
                    // after this runs with the service account's permissions.
                    var (svcBindDn, _) = BuildBindIdentity(cfg, cfg.ServiceUsername);
                    var svcPwd = svcPassword ?? ReadServicePassword(cfg);
                    await WithTimeout(conn.BindAsync(GetProtocolVersion(cfg), svcBindDn, svcPwd), DefaultTimeoutMs).ConfigureAwait(false);
                    var result = await ResolveGroupsAsync(conn, cfg, userDn, username, domain).ConfigureAwait(false);
                    Logger.LogDebug("Group resolution with service account successful");
                    return result;
                }
                catch (Exception ex)
                {
                    // Because ResolveGroupsAsync logs and swallows its own search errors, this
                    // catch is reached mainly when the rebind fails. If the rebind succeeded and
                    // only resolution threw, the fallback below still runs under the service bind,
                    // not the user's.
                    Logger.LogWarning($"Group resolution with service account failed: {ex.Message}");
                    // Fall through to try with user credentials below
                }
            }

            // Fallback: try to resolve groups with user's own credentials
            // This may work if users have read permissions to view their own group membership
            try
            {
                // The sets returned here may be empty even when both strategies failed, because
                // ResolveGroupsAsync swallows failures of each strategy itself.
                var result = await ResolveGroupsAsync(conn, cfg, userDn, username, domain).ConfigureAwait(false);
                Logger.LogDebug("Group resolution with user binding successful");
                return result;
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"Group resolution failed: {ex.Message}");
                Logger.LogWarning("Unable to resolve groups, proceeding with empty group membership. User will need to be assigned to configured groups manually.");
                return (new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                        new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Searches the whole subtree under DomainComponents for person or user entries that match
        /// the name. Returns the DN of the only match, null when nothing matches, or the first DN
        /// when several match.
        /// </summary>
        private static async Task<string?> FindUserDnAsync(
            LdapConnection conn, ConfigurationData.configurationLDAP cfg, string username, string domain)
        {
            if (!cfg.IsActiveDirectory && string.IsNullOrWhiteSpace(cfg.CommonName))
                throw new ApplicationException("LDAP CommonName (e.g., uid) is required for non-AD servers.");

            var subFilters = new List<string>();

            if (cfg.IsActiveDirectory)
            {
                subFilters.Add($"(sAMAccountName={EscapeFilter(username)})");
                string upn = username.Contains("@") ? username : $"{username}@{domain}";
                subFilters.Add($"(userPrincipalName={EscapeFilter(upn)})");
            }
            if (!string.IsNullOrEmpty(cfg.CommonName))
                subFilters.Add($"({cfg.CommonName}={EscapeFilter(username)})");

            if (subFilters.Count == 0) throw new ApplicationException("No valid user search attributes configured");

            // Build a combined filter: (&(|(objectClass=person)(objectClass=user))(|...))
            var filter = $"(&(|(objectClass=person)(objectClass=user))(|{string.Concat(subFilters)}))";
            string[] attrs = { "1.1" }; // return no attributes; just DN

            var constraints = BuildConstraints(DefaultTimeoutMs);
            
            Logger.LogDebug("Searching for user DN with filter: " + filter);
            // The time limit for this search comes from the constraints rather than from
            // WithTimeout.
            var sr = await conn.SearchAsync(cfg.DomainComponents, LdapConnection.ScopeSub, filter, attrs, false, constraints)
                               .ConfigureAwait(false);

            string? foundUserDn = null;
            int userCount = 0;

            try
            {
                // All results are read even after the first match, so that duplicates can be
                // counted and logged; only the first DN is kept.
                while (await sr.HasMoreAsync().ConfigureAwait(false))
                {
                    var entry = await sr.NextAsync().ConfigureAwait(false);
                    userCount++;

                    if (userCount == 1)
                    {
                        foundUserDn = entry.Dn;
                        Logger.LogDebug("Found user DN: " + foundUserDn);
                    }
                    else if (userCount == 2)
                    {
                        Logger.LogWarning($"Multiple users found for username '{username}' - this could indicate ambiguous search criteria");
                    }
                }
            }
            catch (LdapException ex) when (foundUserDn != null && IsReferralException(ex))
            {
                Logger.LogWarning($"LDAP referral encountered after finding user DN for '{username}'. Using first result: {foundUserDn}");
            }

            if (userCount == 0)
            {
                Logger.LogWarning($"User not found with filter: {filter}");
                return null;
            }

            if (userCount > 1)
            {
                Logger.LogWarning($"Found {userCount} users matching '{username}', using first result: {foundUserDn}");
            }

            return foundUserDn;
        }

        // Helper method to identify referral exceptions
        private static bool IsReferralException(LdapException ex)
        {
            // Matches either the referral result code or the word 'Referral' anywhere in the
            // message, ignoring case; a null message gives a null comparison, which counts as
            // false.
            return ex.ResultCode == LdapException.Referral ||
                   ex.Message?.IndexOf("Referral", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Puts two sources into the same pair of sets: the memberOf and isMemberOf values on the
        /// user's entry, and then, when needed, a subtree search for groups that list the user as a
        /// member. A failure in either strategy is logged and skipped, so the method returns
        /// whatever was collected.
        /// </summary>
        private static async Task<(HashSet<string> cns, HashSet<string> dns)> ResolveGroupsAsync(
            LdapConnection conn,
            ConfigurationData.configurationLDAP cfg,
            string userDn,
            string username,
            string domain)
        {
            HashSet<string> cns = new(StringComparer.OrdinalIgnoreCase);
            HashSet<string> dns = new(StringComparer.OrdinalIgnoreCase);

            Logger.LogDebug($"Resolving groups for user: {userDn} (Strategy: Union of memberOf + Search)");

            // STRATEGY 1: Check 'memberOf' attribute on the User Object
            try
            {
                // The search uses userDn as its base with base scope, so only that single entry is
                // read.
                var constraints = BuildConstraints(DefaultTimeoutMs);
                // We request both memberOf and isMemberOf (Mac OD extension)
                var sr = await conn.SearchAsync(userDn, LdapConnection.ScopeBase, "(objectClass=*)", new[] { "memberOf", "isMemberOf" }, false, constraints).ConfigureAwait(false);
                
                if (await sr.HasMoreAsync().ConfigureAwait(false))
                {
                    var entry = await sr.NextAsync().ConfigureAwait(false);
                    var attrs = entry.GetAttributeSet();
                    foreach (var attrName in new[] { "memberOf", "isMemberOf" })
                    {
                        var attr = attrs.GetAttribute(attrName);
                        if (attr != null)
                        {
                            // Each value is kept whole as a DN, and its first CN part is added as
                            // a name; 'CN=Admins,OU=Groups,DC=corp,DC=example' adds that full DN
                            // and 'Admins'.
                            var vals = attr.StringValueArray ?? Array.Empty<string>();
                            foreach (var val in vals)
                            {
                                if (string.IsNullOrWhiteSpace(val)) continue;
                                dns.Add(val);
                                var groupCn = GetCnFromDn(val);
                                if (!string.IsNullOrEmpty(groupCn)) cns.Add(groupCn);
                            }
                        }
                    }
                }
                // The count covers CN names only, which can be fewer than the DNs when a value has
                // no CN part.
                Logger.LogDebug($"Strategy 1 (memberOf) found: {cns.Count} groups.");
            }
            catch (Exception ex) 
            {
                Logger.LogWarning($"Strategy 1 (memberOf) failed: {ex.Message}");
            }

            // STRATEGY 2: Search for Groups (Fallback or Supplement)
            // We run this for non-AD servers, if we found 0 groups, OR if the config is set to always resolve nested/deep groups.
            bool runSearch = !cfg.IsActiveDirectory || cfg.ResolveNestedGroups || cns.Count == 0;

            // For example, AD with ResolveNestedGroups=false and memberOf yielding 'Admins' skips
            // the search, so groups reached only through nesting are not added.
            if (!runSearch)
            {
                Logger.LogDebug("Strategy 2 skipped (ResolveNestedGroups=false and direct groups already resolved).");
            }

            if (runSearch)
            {
                try
                {
                    string filter;
                    // memberUid holds a bare username rather than a DN, so that clause escapes the
                    // username with EscapeFilter, while the member and uniqueMember clauses escape
                    // userDn with EscapeDNForFilter.
                    if (cfg.IsActiveDirectory)
                    {
                        // AD OID for recursive member check (Unquoted OID)
                        filter = $"(&(objectClass=group)(member:1.2.840.113556.1.4.1941:={EscapeDNForFilter(userDn)}))";
                    }
                    else
                    {
                        // Mac OD / Standard LDAP: Expanded filter
                        // - (member=...) == RFC 2307 / Mac OD
                        // - (uniqueMember=...) == RFC 2307bis / LDAPv3 standard
                        // - (memberUid=...) == Mac OD / RFC 2307 Posix
                        filter = $"(&" +
                                 $"(|(objectClass=group)(objectClass=groupOfNames)(objectClass=groupOfUniqueNames)(objectClass=posixGroup))" +
                                 $"(|" +
                                 $"(member={EscapeDNForFilter(userDn)})" +
                                 $"(uniqueMember={EscapeDNForFilter(userDn)})" +
                                 $"(memberUid={EscapeFilter(username)})" +
                                 $")" +
                                 $")";
                    }

                    Logger.LogDebug("Strategy 2 executing with filter: " + filter);
                    // Adds into the same sets as strategy 1, so a group returned by both
                    // strategies with identical text is stored once.
                    await CollectGroups(conn, cfg.DomainComponents, filter, cns, dns).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning($"Strategy 2 (Group Search) failed: {ex.Message}");
                }
            }

            Logger.LogDebug($"Total unique groups resolved: {cns.Count} CNs, {dns.Count} DNs");
            return (cns, dns);
        }

        /// <summary>
        /// Reads only the cn attribute. When an entry has no cn, the name comes from the first CN
        /// part of its DN, and an entry with neither adds only its DN.
        /// </summary>
        private static async Task CollectGroups(LdapConnection conn, string baseDn, string filter,
            HashSet<string> cns, HashSet<string> dns)
        {
            Logger.LogDebug("Collecting groups with filter: " + filter);
            var constraints = BuildConstraints(DefaultTimeoutMs);
            var sr = await conn.SearchAsync(baseDn, LdapConnection.ScopeSub, filter, new[] { "cn" }, false, constraints)
                               .ConfigureAwait(false);

            int count = 0;
            // An LDAP error in the middle of reading, such as a referral, ends the loop with an
            // exception that ResolveGroupsAsync logs; groups added before it stay in the shared
            // sets.
            while (await sr.HasMoreAsync().ConfigureAwait(false))
            {
                var entry = await sr.NextAsync().ConfigureAwait(false);
                var dn = entry.Dn;

                var attrs = entry.GetAttributeSet();
                var cnAttr = attrs?.GetAttribute("cn");
                var cn = cnAttr != null ? cnAttr.StringValue : GetCnFromDn(dn);

                if (!string.IsNullOrEmpty(cn)) cns.Add(cn);
                if (!string.IsNullOrEmpty(dn)) dns.Add(dn);
                count++;
            }
            
            Logger.LogDebug($"Collected {count} groups from filter");
        }

        // ---- RFC 4515 filter escaping (send "\5c", not "\\5c") ----
        public static string EscapeFilter(string? s)
        {
            if (s == null) return string.Empty;
            var sb = new System.Text.StringBuilder(s.Length * 2);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': sb.Append(@"\5c"); break;
                    case '*':  sb.Append(@"\2a"); break;
                    case '(':  sb.Append(@"\28"); break;
                    case ')':  sb.Append(@"\29"); break;
                    case '!':  sb.Append(@"\21"); break;
                    case '\0': sb.Append(@"\00"); break;
                    default:   sb.Append(c);      break;
                }
            }
            return sb.ToString();
        }

        // DN special characters requiring escape: , + " \ < > ; = #
        private static readonly HashSet<char> DnSpecialChars = new HashSet<char> { ',', '+', '"', '\\', '<', '>', ';', '#', '=' };

        // Escapes DN attribute values for use inside a search filter.
        // Splits the DN on unescaped commas and escapes special characters within each value.
        private static string EscapeDNForFilter(string dn)
        {
            // An escape pair already present, such as \, in 'Smith\, J', is copied through
            // untouched; the final Replace then changes its backslash as well, giving 'Smith\5c,
            // J'.
            string EscVal(string v)
            {
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < v.Length; i++)
                {
                    char c = v[i];
                    if ((i == 0 || i == v.Length - 1) && c == ' ') { sb.Append(@"\20"); continue; }
                    if (c == '\\' && i + 1 < v.Length) { sb.Append(c).Append(v[++i]); continue; }
                    if (DnSpecialChars.Contains(c)) { sb.Append('\\').Append(c); }
                    else { sb.Append(c); }
                }
                // The value is escaped in two passes. First each unescaped DN special character gets a
                // backslash; then every backslash becomes \5c, because a filter needs the RFC 4515
                // hex form. For example, value "A+B" becomes "A\+B" and then "A\5c+B".
                return sb.ToString().Replace(@"\", @"\5c");
            }

            // Parse the DN into components by splitting on unescaped commas
            var components = new List<string>();
            var currentComponent = new System.Text.StringBuilder();
            // escapeNext keeps the character after a backslash in the current component even when
            // it is a comma, so 'CN=Smith\, J,OU=Staff' splits into 'CN=Smith\, J' and 'OU=Staff'.
            bool escapeNext = false;

            foreach (char c in dn)
            {
                if (escapeNext)
                {
                    currentComponent.Append(c);
                    escapeNext = false;
                }
                else if (c == '\\')
                {
                    currentComponent.Append(c);
                    escapeNext = true;
                }
                else if (c == ',')
                {
                    // End of component - save and start new one
                    components.Add(currentComponent.ToString());
                    currentComponent.Clear();
                }
                else
                {
                    currentComponent.Append(c);
                }
            }

            // Add the final component
            components.Add(currentComponent.ToString());

            // Now escape special characters within each component's value
            for (int i = 0; i < components.Count; i++)
            {
                var component = components[i];

                // Empty components, such as the one left by a trailing comma, stay in the list, so
                // the join restores the original commas.
                if (string.IsNullOrEmpty(component)) continue;

                // Find the first '=' which separates key=value
                int equalsPos = component.IndexOf('=');
                // Splitting at the first '=' leaves any later '=' in the value, where EscVal
                // escapes it; a component with no '=' or one that begins with '=' is left
                // unchanged.
                if (equalsPos > 0)
                {
                    string key = component.Substring(0, equalsPos);
                    string value = component.Substring(equalsPos + 1);

                    // Escape the value part (after '=')
                    string escapedValue = EscVal(value);

                    // Rebuild component with escaped value
                    components[i] = key + "=" + escapedValue;
                }
            }

            // 'CN=John Smith,OU=Staff,DC=corp' comes back unchanged, because none of its values
            // holds a special character.
            return string.Join(",", components);
        }

        /// <summary>
        /// Finds the first CN= at the start of the DN or right after a comma, ignoring case, and
        /// captures its value up to the next unescaped comma; an escaped pair such as \, stays
        /// inside the capture.
        /// </summary>
        private static readonly Regex CnFromDnRegex =
            new(@"(?i)(^|,)CN=([^,\\]+(?:\\.[^,\\]*)*)", RegexOptions.Compiled);

        // ---- Extract CN=... from a DN ----
        private static string? GetCnFromDn(string? dn)
        {
            if (string.IsNullOrEmpty(dn)) return null;

            var m = CnFromDnRegex.Match(dn);
            if (!m.Success) return null;

            // Group 2 contains the CN value (unescaped safe)
            return m.Groups[2].Value.Replace("\\,", ",");
        }
    }
}
