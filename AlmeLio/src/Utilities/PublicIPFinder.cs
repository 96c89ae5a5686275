/*
 * Finds the machine's public IPv4 address by asking plain-text lookup services in turn, and stores
 * the last good answer in Statics.Conf.TurnPublicIP. The first service that returns a public IPv4
 * address wins. If none does, the stored value is returned, and with nothing stored the method
 * throws.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace AlmeLio.Utilities
{
    public static class PublicIPFinder
    {
        /// <summary>
        /// Tried in this order; a service is asked only after the previous one failed or gave an
        /// unusable reply.
        /// </summary>
        private static readonly string[] ipv4Services =
        {
            "https://checkip.amazonaws.com",
            "https://api.ipify.org"
        };

        // Shared and tuned - avoid a new HttpClient (and socket) per lookup
        private static readonly Lazy<HttpClient> _lazyClient = new Lazy<HttpClient>(() =>
        {
            // A four-second timeout bounds each request, so with both services unresponsive a
            // lookup waits about eight seconds before falling back.
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
            client.DefaultRequestHeaders.Accept.ParseAdd("text/plain");
            return client;
        });

        public static async Task<string> GetPublicIPv4Async()
        {
            foreach (var service in ipv4Services)
            {
                try
                {
                    Logger.LogDebug($"Trying service: {service}");
                    // Non-success status codes and timeouts throw and are caught below, which
                    // moves on to the next service.
                    string rawResponse = await _lazyClient.Value.GetStringAsync(service);

                    string ip = rawResponse.Trim();
                    if (IsValidIPv4Address(ip, out _))
                    {
                        Logger.LogDebug($"Successfully retrieved IPv4 from {service}");
                        // Each success overwrites the stored address that serves as the fallback.
                        Statics.Conf.TurnPublicIP = ip;
                        return ip;
                    }

                    Logger.LogDebug($"Invalid IPv4 format received from {service}: {ip}");
                }
                catch (Exception ex)
                {
                    Logger.LogDebug($"Error with {service}: {ex.Message}");
                }
            }

            if (!String.IsNullOrEmpty(Statics.Conf.TurnPublicIP))
            {
                Logger.LogDebug("Using cached public IP address ("+ Statics.Conf.TurnPublicIP + ")");
                return Statics.Conf.TurnPublicIP;
            }

            throw new InvalidOperationException("Unable to retrieve public IPv4 address from any service");
        }

        private static bool IsValidIPv4Address(string input, out IPAddress ipAddress)
        {
            ipAddress = null;

            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }
            if (IPAddress.TryParse(input, out ipAddress))
            {
                if (ipAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    if (IsPublicIPAddress(ipAddress))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        internal static bool IsPublicIPAddress(IPAddress ip)
        {
            byte[] bytes = ip.GetAddressBytes();

            if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                if (bytes[0] == 10)
                {
                    return false; // 10.0.0.0/8
                }
                if (bytes[0] == 127)
                {
                    return false; // 127.0.0.0/8
                }
                if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
                {
                    return false; // 172.16.0.0/12
                }
                if (bytes[0] == 192 && bytes[1] == 168)
                {
                    return false; // 192.168.0.0/16
                }
                if (bytes[0] == 169 && bytes[1] == 254)
                {
                    return false; // 169.254.0.0/16 (link-local)
                }
            }

            return true;
        }
    }
}
