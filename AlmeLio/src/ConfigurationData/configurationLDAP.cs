/*
 * Directory-login settings, disabled by default. The constructor and initializers supply port 389,
 * SSL on, protocol version 3, and certificate validation and nested-group resolution on.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ConfigurationData
{
    public class configurationLDAP
    {
        public configurationLDAP()
        {
            Enable = false;
            ServerAddress = "";
            Port = 389;
            UseSSL = true;
            IsActiveDirectory = false;
            DomainComponents = "";
            ProtocolVersion = 3;
            // Defaults to sAMAccountName, the Active Directory account-name attribute.
            CommonName = "sAMAccountName";
            UseBasic = true;
            ServiceUsername = "";
            ServicePassword = "";
        }
        /// <summary>
        /// The constructor leaves Group unset, so it is null until assigned or loaded.
        /// </summary>
        public List<configurationLDAPGroup> Group { get; set; }
        public bool Enable { get; set; }
        public string ServerAddress { get; set; }
        public int Port { get; set; }
        public bool UseSSL { get; set; }
        public bool ValidateCertificate { get; set; } = true;
        public bool IsActiveDirectory { get; set; }
        public bool ResolveNestedGroups { get; set; } = true;
        public string DomainComponents { get; set; }
        public int ProtocolVersion { get; set; }
        public string CommonName { get; set; }
        public bool UseBasic { get; set; }
        public string ServiceUsername { get; set; }
        public string ServicePassword { get; set; }
    }
}
