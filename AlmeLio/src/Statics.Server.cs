using System.Net;
using System.Net.Sockets;
using AlmeLio.LocalServer;

namespace AlmeLio
{
    public static partial class Statics
    {
        /// <summary>The web server; null until InitServer has run.</summary>
        public static AgentDVRServer LocalServer { get; private set; }

        /// <summary>The HTTP port of the web server (the configured one before it has started).</summary>
        public static int LocalServerPort => LocalServer?.Port ?? Conf.ServerPort;

        /// <summary>
        /// Where this machine reaches the web UI: the bind address (localhost when the server
        /// listens on every address) and the HTTP port, or https on the SSL port when only SSL
        /// is served.
        /// </summary>
        public static string LocalServerAddress
        {
            get
            {
                bool https = Conf.SSLOnly && Conf.SSLServerPort > 0 && !string.IsNullOrWhiteSpace(Conf.SSLCert);
                string host = "localhost";
                if (IPAddress.TryParse(Conf.BindInterface, out IPAddress ip) && !ip.Equals(IPAddress.Any) && !ip.Equals(IPAddress.IPv6Any))
                    host = ip.AddressFamily == AddressFamily.InterNetworkV6 ? "[" + ip + "]" : ip.ToString();
                return (https ? "https" : "http") + "://" + host + ":" + (https ? Conf.SSLServerPort : LocalServerPort) + "/";
            }
        }

        /// <summary>
        /// Called when the server's port or interface changes. The local addresses are worked out
        /// from the config each time they are read (LocalServerAddress, GetTURNServerIP), so no
        /// cached address is left to clear.
        /// </summary>
        public static void ResetIPAddressCache()
        {
        }

        /// <summary>Starts the web server on Conf.ServerPort; it stops once the program has shut down.</summary>
        public static void InitServer()
        {
            if (LocalServer == null)
            {
                LocalServer = new AgentDVRServer();
                Callbacks.Shutdown += (_, _) => LocalServer.Stop();
            }
            LocalServer.Start(Conf.ServerPort);
        }
    }
}
