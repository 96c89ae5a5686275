// Stand-in for the Novell.Directory.Ldap package (not served here): its LdapConnection, handing each
// call on to System.DirectoryServices.Protocols (which uses the system's LDAP library).
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Sds = System.DirectoryServices.Protocols;

namespace Novell.Directory.Ldap
{
    public class LdapConnection : IDisposable
    {
        public const int ScopeBase = 0;
        public const int ScopeSub = 2;
        public const int Ldapv3 = 3;

        private readonly LdapConnectionOptions _options;
        private Sds.LdapConnection _connection;
        private string _host;

        public LdapConnection(LdapConnectionOptions options)
        {
            _options = options ?? new LdapConnectionOptions();
        }

        /// <summary>LDAPS: TLS from the first byte (set before ConnectAsync).</summary>
        public bool SecureSocketLayer { get; set; }

        /// <summary>
        /// Opens the connection to the server. With SecureSocketLayer the TLS handshake is made here
        /// and the server's certificate goes to the options' validation callback; a refused
        /// certificate or an unreachable server throws LdapException.
        /// </summary>
        public async Task ConnectAsync(string host, int port)
        {
            try
            {
                using var tcp = new TcpClient();
                await tcp.ConnectAsync(host, port).ConfigureAwait(false);
                if (SecureSocketLayer)
                {
                    using var ssl = new SslStream(tcp.GetStream(), false, (s, cert, chain, errors) => Validate(s, cert, chain, errors));
                    await ssl.AuthenticateAsClientAsync(host).ConfigureAwait(false);
                }
            }
            catch (Exception e) when (e is SocketException || e is AuthenticationException || e is IOException)
            {
                throw new LdapException($"Connect to {host}:{port} failed: {e.Message}", LdapException.ConnectError, e);
            }

            _host = host;
            _connection = new Sds.LdapConnection(new Sds.LdapDirectoryIdentifier(host, port, true, false))
            {
                AuthType = Sds.AuthType.Basic,
                AutoBind = false,
            };
            _connection.SessionOptions.ProtocolVersion = Ldapv3;
            _connection.SessionOptions.SecureSocketLayer = SecureSocketLayer;
            _connection.SessionOptions.ReferralChasing = Sds.ReferralChasingOptions.None;
            try
            {
                // Where the platform's LDAP library lets a callback judge the certificate (Windows),
                // the options' callback judges it on this connection too.
                _connection.SessionOptions.VerifyServerCertificate = (c, cert) =>
                {
                    using var cert2 = new X509Certificate2(cert);
                    using var chain = new X509Chain();
                    var errors = SslPolicyErrors.None;
                    if (!chain.Build(cert2))
                        errors |= SslPolicyErrors.RemoteCertificateChainErrors;
                    if (!cert2.MatchesHostname(_host))
                        errors |= SslPolicyErrors.RemoteCertificateNameMismatch;
                    return Validate(this, cert2, chain, errors);
                };
            }
            catch (Exception e) when (e is Sds.LdapException || e is PlatformNotSupportedException)
            {
                // OpenLDAP (Linux, macOS) checks the certificate itself against the system's trust
                // store; with LDAPS the callback has already judged it in the handshake above.
            }
        }

        /// <summary>Upgrades the plain connection to TLS (StartTLS, RFC 4513) before binding.</summary>
        public Task StartTlsAsync() => Run(() => Connection.SessionOptions.StartTransportLayerSecurity(null));

        /// <summary>Simple bind with a DN (or user principal name) and password.</summary>
        public Task BindAsync(int version, string dn, string passwd) => Run(() =>
        {
            Connection.SessionOptions.ProtocolVersion = version;
            Connection.Bind(new NetworkCredential(dn, passwd));
        });

        /// <summary>
        /// Runs the search and returns its entries. attrs "1.1" asks for no attributes (DN only).
        /// </summary>
        public Task<LdapSearchResults> SearchAsync(string @base, int scope, string filter, string[] attrs, bool typesOnly, LdapSearchConstraints cons)
        {
            cons ??= new LdapSearchConstraints();
            return Task.Run(() =>
            {
                var request = new Sds.SearchRequest(@base, filter, (Sds.SearchScope)scope, attrs)
                {
                    TypesOnly = typesOnly,
                    SizeLimit = cons.MaxResults,
                    TimeLimit = TimeSpan.FromMilliseconds(cons.TimeLimit),
                };
                Connection.SessionOptions.ReferralChasing = cons.ReferralFollowing ? Sds.ReferralChasingOptions.All : Sds.ReferralChasingOptions.None;

                Sds.SearchResponse response;
                LdapException pending = null;
                try
                {
                    response = (Sds.SearchResponse)Connection.SendRequest(request);
                }
                catch (Sds.DirectoryOperationException e) when (e.Response is Sds.SearchResponse partial)
                {
                    // E.g. a size limit or a referral: the entries that came are kept, the error follows them.
                    response = partial;
                    pending = new LdapException(e.Message, (int)partial.ResultCode, e);
                }
                catch (Exception e) when (e is Sds.LdapException || e is Sds.DirectoryOperationException)
                {
                    throw Wrap(e);
                }

                if (pending == null && !cons.ReferralFollowing && response.References.Count > 0)
                {
                    var urls = response.References.Cast<Sds.SearchResultReference>().SelectMany(r => r.Reference);
                    pending = new LdapException("Referral: " + string.Join(" ", urls), LdapException.Referral);
                }

                var entries = new List<LdapEntry>();
                foreach (Sds.SearchResultEntry e in response.Entries)
                {
                    var set = new LdapAttributeSet();
                    foreach (string name in e.Attributes.AttributeNames)
                    {
                        var values = e.Attributes[name].GetValues(typeof(string)).Cast<string>().ToArray();
                        set.Add(new LdapAttribute(name, values));
                    }
                    entries.Add(new LdapEntry(e.DistinguishedName, set));
                }
                return new LdapSearchResults(entries, pending);
            });
        }

        public void Dispose()
        {
            _connection?.Dispose();
            _connection = null;
        }

        private Sds.LdapConnection Connection =>
            _connection ?? throw new LdapException("Not connected.", LdapException.ConnectError);

        private bool Validate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            var callback = _options.RemoteCertificateValidationCallback;
            return callback != null ? callback(sender, certificate, chain, errors) : errors == SslPolicyErrors.None;
        }

        private static Task Run(Action action) => Task.Run(() =>
        {
            try
            {
                action();
            }
            catch (Exception e) when (e is Sds.LdapException || e is Sds.DirectoryOperationException)
            {
                throw Wrap(e);
            }
        });

        private static LdapException Wrap(Exception e) => e switch
        {
            Sds.LdapException le => new LdapException(le.Message, le.ErrorCode, le),
            Sds.DirectoryOperationException de => new LdapException(de.Message, (int)(de.Response?.ResultCode ?? 0), de),
            _ => new LdapException(e.Message, 0, e),
        };
    }
}
