/*
 * Resolves host names to a single IPv4 address and caches the result per host, ignoring case, so
 * later lookups skip DNS. IpChanged re-resolves a cached host and replaces the entry when the
 * address differs. Lookup failures surface as PlasticDnsSocketException, which carries a readable
 * message and the original socket error code.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;

using Codice.LogWrapper;

namespace PlasticPipe.Client
{
    public class DnsResolveNameToIp
    {
        static readonly ILog mLog = Codice.LogWrapper.LogManager.GetLogger("ConnectionCreator");

        /// <summary>
        /// SocketException builds its Message from the error code, so the readable text is kept
        /// separately and returned through the override.
        /// </summary>
        public class PlasticDnsSocketException : SocketException
        {
            internal PlasticDnsSocketException(string message, SocketError error)
                : base((int)error)
            {
                mMessage = message;
            }

            public override string Message
            {
                get { return mMessage; }
            }

            string mMessage;
        }

        public IPAddress Resolve(string host)
        {
            IPAddress ip;
            lock (mResolved)
            {
                if (mResolved.TryGetValue(host, out ip))
                {
                    return ip;
                }
            }

            // DNS runs outside the lock so a slow lookup does not block other hosts. Two threads
            // may then resolve the same host; the first to store its result wins, and the
            // ContainsKey check keeps Add from throwing.
            ip = DoResolve(host);
            lock (mResolved)
            {
                if (!mResolved.ContainsKey(host))
                    mResolved.Add(host, ip);
            }

            return ip;
        }

        public bool IpChanged(string host)
        {
            IPAddress oldIp;
            lock (mResolved)
            {
                if (!mResolved.TryGetValue(host, out oldIp))
                {
                    return false;
                }
            }

            IPAddress newIp;

            // Only PlasticDnsSocketException is treated as no change, which keeps the old cached
            // address. Other exceptions from DoResolve, such as finding no IPv4 address, reach the
            // caller.
            try
            {
                newIp = DoResolve(host);
            }
            catch (PlasticDnsSocketException e)
            {
                mLog.WarnFormat("Can't resolve again DNS for host {0}. {1}",
                    host, e.Message);
                return false;
            }

            if (newIp.Equals(oldIp))
                return false;

            lock (mResolved)
            {
                mResolved[host] = newIp;
            }

            return true;
        }

        static IPAddress DoResolve(string host)
        {
            // A literal address is returned as it is, with no DNS call. On failure TryParse leaves
            // ip null, which the loop below relies on.
            if (IPAddress.TryParse(host, out IPAddress ip))
                return ip;

            int nStartTime = Environment.TickCount;

            IPHostEntry ipHostInfo;
            try
            {
                ipHostInfo = Dns.GetHostEntry(host);
            }
            catch (SocketException e)
            {
                // In some networks, machine name is not resolvable (the DNS
                // doesn't find it), but we can still rely on that name
                // to connect to server. This is a fallback for this case.
                // 
                // Just in case, the code must call GetHostEntry to validate that
                // it's not a resolvable (DNS) external name (which could hide
                // the machine name).

                if (string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                    return IPAddress.Loopback;

                mLog.ErrorFormat("Can't obtain DNS entry for {0}. {1}",
                    host, e.Message);

                throw new PlasticDnsSocketException(string.Format("Can't resolve DNS entry for {0}", host), e.SocketErrorCode);
            }

            if (ipHostInfo.AddressList.Length == 0)
                throw new Exception("Can't get an IP for" + host);

            // Takes the first IPv4 address in the list; an entry with only IPv6 addresses leaves
            // ip null and ends in the exception below.
            foreach (IPAddress currIp in ipHostInfo.AddressList)
            {
                if (currIp.AddressFamily == AddressFamily.InterNetwork)
                {
                    ip = currIp;
                    break;
                }
            }

            mLog.DebugFormat("DNS resolve {0} -> {1} took {2} ms",
                host, ip, Environment.TickCount - nStartTime);

            if (ip == null)
                throw new Exception("Can't get a valid IP for " + host);

            return ip;
        }

        Dictionary<string, IPAddress> mResolved = new Dictionary<string, IPAddress>(StringComparer.OrdinalIgnoreCase);
    }
}
