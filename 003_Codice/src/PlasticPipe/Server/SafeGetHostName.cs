/*
 * Returns a host name for this machine: the DNS name resolved for IPAddress.Any, unless that
 * lookup throws, yields an empty value or returns just an IP address, in which case
 * Environment.MachineName is used.
 */
using System;
using System.Net;

namespace PlasticPipe.Server
{
    internal static class SafeGetHostName
    {
        internal static string Get()
        {
            string hostname = null;

            try
            {
                hostname = Dns.GetHostEntry(IPAddress.Any).HostName;
                IPAddress addr;
                if (IPAddress.TryParse(hostname, out addr))
                   hostname = null; // If hostname just returned the IP address, unuseful
            }
            catch
            {
            }

            if (hostname == null || hostname == "")
            {
                hostname = Environment.MachineName;
            }

            return hostname;
        }
    }
}
