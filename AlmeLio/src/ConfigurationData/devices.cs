/*
 * A plain list of network devices, each with an address, host name, web server and port; the list
 * is null until assigned.
 */
using System.Collections.Generic;

namespace ConfigurationData
{
    public class devices
    {
        public List<device> device { get; set; }
    }
    public class device
    {
        public string ipaddress { get; set; }
        public string hostname { get; set; }
        public string webserver { get; set; }
        public int port { get; set; }
    }
}
