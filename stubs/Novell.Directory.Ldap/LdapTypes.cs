// Stand-in for the Novell.Directory.Ldap package (not served here): the options, search constraints,
// entries, attributes and exception of its LDAP client, as LDAP/LdapPortability.cs uses them.
using System.Net.Security;

namespace Novell.Directory.Ldap
{
    public class LdapConnectionOptions
    {
        internal RemoteCertificateValidationCallback RemoteCertificateValidationCallback { get; private set; }

        /// <summary>The callback that decides whether the server's TLS certificate is accepted.</summary>
        public LdapConnectionOptions ConfigureRemoteCertificateValidationCallback(RemoteCertificateValidationCallback callback)
        {
            RemoteCertificateValidationCallback = callback;
            return this;
        }
    }

    public class LdapSearchConstraints
    {
        /// <summary>Server-side time limit of a search, in milliseconds (0 = none).</summary>
        public int TimeLimit { get; set; }

        /// <summary>Most entries a search returns (0 = no limit).</summary>
        public int MaxResults { get; set; } = 1000;

        public bool ReferralFollowing { get; set; }
    }

    public class LdapException : Exception
    {
        /// <summary>Result code 10: the server refers the operation to another server.</summary>
        public const int Referral = 10;

        /// <summary>Result code 91: the server could not be reached.</summary>
        public const int ConnectError = 91;

        public LdapException(string message, int resultCode, Exception innerException = null)
            : base(message, innerException)
        {
            ResultCode = resultCode;
        }

        public int ResultCode { get; }
    }

    public class LdapAttribute
    {
        public LdapAttribute(string name, string[] values)
        {
            Name = name;
            StringValueArray = values;
        }

        public string Name { get; }

        /// <summary>The first value, or null when there is none.</summary>
        public string StringValue => StringValueArray.Length > 0 ? StringValueArray[0] : null;

        public string[] StringValueArray { get; }
    }

    public class LdapAttributeSet
    {
        private readonly Dictionary<string, LdapAttribute> _attributes = new(StringComparer.OrdinalIgnoreCase);

        internal void Add(LdapAttribute attribute) => _attributes[attribute.Name] = attribute;

        /// <summary>The attribute of that name (any case), or null when the entry has none.</summary>
        public LdapAttribute GetAttribute(string name) => _attributes.TryGetValue(name, out var a) ? a : null;
    }

    public class LdapEntry
    {
        private readonly LdapAttributeSet _attributes;

        public LdapEntry(string dn, LdapAttributeSet attributes)
        {
            Dn = dn;
            _attributes = attributes;
        }

        public string Dn { get; }

        public LdapAttributeSet GetAttributeSet() => _attributes;
    }

    /// <summary>
    /// The entries of one search. When the server also sent referrals or ended with an error (e.g.
    /// a size limit), NextAsync throws it as an LdapException after the last entry.
    /// </summary>
    public class LdapSearchResults
    {
        private readonly Queue<LdapEntry> _entries;
        private LdapException _pending;

        internal LdapSearchResults(IEnumerable<LdapEntry> entries, LdapException pending)
        {
            _entries = new Queue<LdapEntry>(entries);
            _pending = pending;
        }

        public Task<bool> HasMoreAsync() => Task.FromResult(_entries.Count > 0 || _pending != null);

        public Task<LdapEntry> NextAsync()
        {
            if (_entries.Count > 0)
                return Task.FromResult(_entries.Dequeue());
            if (_pending != null)
            {
                var e = _pending;
                _pending = null;
                return Task.FromException<LdapEntry>(e);
            }
            return Task.FromException<LdapEntry>(new InvalidOperationException("No more search results."));
        }
    }
}
