using System;
using System.Collections.Generic;
using System.Net;
using System.Linq;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;

using Codice.LogWrapper;
using Codice.Utils;
using System.Threading.Tasks;

namespace Codice.Client.Common
{
    /// <summary>
    /// Immutable record of one reply: the address text as sent by the server, its port and its
    /// version string.
    /// </summary>
    public class DiscoveredServer
    {
        public string Address { get { return mAddress; } }
        public int Port { get { return mPort; } }
        public string Version { get { return mVersion; } }

        public DiscoveredServer(
            string address, int port, string version)
        {
            mAddress = address;
            mPort = port;
            mVersion = version;
        }

        string mAddress;
        int mPort;
        string mVersion;
    }

    public class AutoDiscoveryClient
    {
        public static byte[] GET_VERSION_COMMAND =
            new byte[] { 0x03, 0x02, 0x03 };

        /// <summary>
        /// Returns a copy and clears the pending list under the lock, so each server is reported to
        /// pollers only once, even if later replies repeat it.
        /// </summary>
        public List<DiscoveredServer> GetNewDiscoveredServers()
        {
            lock (mLock) 
            {
                List<DiscoveredServer> aList = new List<DiscoveredServer>(mNewDiscoveredServers);

                mNewDiscoveredServers.Clear();

                return aList;
            }
        }

        public void Start()
        {
            mUdpSocket = new UdpClient();
            mUdpSocket.EnableBroadcast = true;

            // This first round runs on the caller's thread. A socket error that is not classed as
            // unreachable is therefore thrown from Start before the background work items are
            // queued.
            SendBroadcast();

            ThreadPool.QueueUserWorkItem(new WaitCallback(this.Work), null);   
            ThreadPool.QueueUserWorkItem(new WaitCallback(this.KeepSendingBroadcasts), null);   
        }

        public void Stop()
        {
            mLog.InfoFormat("Stopping");
            // Clearing the flag first stops the broadcast loop and any round in progress. Nothing
            // sets it back to true, so a later Start on the same instance sends no broadcasts.
            StopRunning();

            try
            {
                // Closing the socket makes the pending receive fail, which is how the receive loop
                // ends.
                mUdpSocket.Close();
            }
            catch (Exception ex)
            {
                mLog.Error("Error closing UDP socket " + ex.Message);
            }
        }

        void Work(object s)
        {
            try
            {
                // The loop has no exit condition; it ends only when SafeReceive throws, after
                // which the error is logged and the work item finishes.
                while (true)
                {
                    UdpReceiveResult result = SafeReceive(mUdpSocket).GetAwaiter().GetResult();

                    byte[] data = result.Buffer;

                    string request = Encoding.UTF8.GetString(data, 0, data.Length);

                    mLog.DebugFormat("Received from {0,-30} [{1}] ", result.RemoteEndPoint, request);

                    ProcessResponse(request);
                }
            }
            catch (Exception ex)
            {
                mLog.Error("Error discovering Unity VCS servers: " + ex.Message);
            }
        }

        async Task<UdpReceiveResult> SafeReceive(UdpClient client)
        {
            Exception lastException = null;

            for (int i = 0; i < SAFE_RECEIVE_RETRIES; i++)
            {
                try
                {
                    return await client.ReceiveAsync();
                }
                catch (SocketException e)
                {
                    // An aborted operation, as when Stop closes the socket, is rethrown at once
                    // instead of retried.
                    if (e.SocketErrorCode == SocketError.OperationAborted)
                        throw;

                    lastException = e;
                    mLog.ErrorFormat(
                        "Error trying to receive {0}. Error code: {1}. Retrying",
                        e.Message, e.SocketErrorCode);
                }
            }

            // Reached after three consecutive socket failures within one call. The counter is
            // local, so every received datagram starts a fresh set of retries.
            throw lastException;
        }

        void ProcessResponse(string request) 
        {
            // Replies are classified by a three-letter ordinal prefix; only ACK replies carry
            // server data.
            if (request.StartsWith("ACK", StringComparison.Ordinal)) 
            {
                ProcessAck(request);
            } 
            else if (request.StartsWith("NAK", StringComparison.Ordinal)) 
            {
                mLog.Error("AutoDiscovery::INVALID REQUEST, received NAK");
            } 
            else
                mLog.Error("AutoDiscovery::Garbage received???");
        }

        void ProcessAck(string receivedData)
        {
            try
            {
                // cut an ack
                string[] items = receivedData.Split(' ');

                // The reply is read as space-separated fields "ACK address port version", e.g.
                // "ACK host 9000 abc" gives address "host", port 9000 and version "abc". Too few
                // fields or a non-numeric port throws and is logged below.
                string server = items[1];
                string serverPort = items[2];
                string serverVersion = items[3];

                DiscoveredServer discoveredServer = new DiscoveredServer(
                    server, int.Parse(serverPort), serverVersion);

                AddDiscoveredServer(discoveredServer);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error parsing received data: {0}", ex.Message);
            }
        }

        void AddDiscoveredServer(DiscoveredServer newServer)
        {
            lock (mLock)
            {
                foreach (DiscoveredServer d in mDiscoveredServers)
                {
                    // A server counts as already known only when address, port and version all
                    // match, so the same server reporting a different version is added again.
                    if ((newServer.Address == d.Address) &&
                        (newServer.Port == d.Port) &&
                        (newServer.Version == d.Version)) return;
                }

                // got a valid server
                mDiscoveredServers.Add(newServer);
                mNewDiscoveredServers.Add(newServer);
            }
        }

        bool IsRunning()
        {
            lock (mLock)
            {
                return mIsRunning;
            }
        }

        void StopRunning()
        {
            lock (mLock)
            {
                mIsRunning = false;
            }
        }

        void KeepSendingBroadcasts(object o)
        {
            try
            {
                while (IsRunning())
                {
                    SendBroadcast();
                    // Sleeps after each round, so requests go out roughly every two seconds plus
                    // the time a round takes.
                    Thread.Sleep(2000);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a socket error rethrown by SendBroadcast, ends the loop
                // for good; it is logged at info level.
                mLog.InfoFormat(
                    "Error caught while sending broadcasts. {0}", ex.Message);
            }
        }

        void SendBroadcast()
        {
            foreach (IPAddress ipAddress in GetBroadcasts())
            {
                // Checked per address so that Stop cuts a round short rather than waiting for the
                // remaining sends.
                if (!IsRunning())
                {
                    break;
                }

                IPEndPoint remoteEndPoint =
                    new IPEndPoint(ipAddress, AUTODISCOVERY_PORT);

                mLog.DebugFormat("Sending broadcast to {0}", ipAddress);

                try
                {
                    mUdpSocket.Send(
                        GET_VERSION_COMMAND, GET_VERSION_COMMAND.Length, remoteEndPoint);
                }
                catch (SocketException e)
                {
                    // Such errors skip only this address and the round continues; any other socket
                    // error leaves SendBroadcast.
                    if (CmSocketError.IsUnreachableServerError(e))
                    {
                        mLog.WarnFormat("Error trying to broadcast to {0}. {1}",
                            ipAddress, e.Message);
                        continue;
                    }

                    throw;
                }
            }            
        }

        List<IPAddress> GetBroadcasts()
        {
            List<IPAddress> ret = BroadcastAddrs.Get();

            // fix for Linux "Host Is Unreachable" 
            IPAddress globalBroadcast = IPAddress.Parse("255.255.255.255");

            if (ret.Contains(globalBroadcast))
                return ret;

            ret.Add(globalBroadcast);
            return ret;
        }

        List<DiscoveredServer> mDiscoveredServers = new List<DiscoveredServer>();
        List<DiscoveredServer> mNewDiscoveredServers = new List<DiscoveredServer>();

        object mLock = new object();
        bool mIsRunning = true;

        const int AUTODISCOVERY_PORT = 20000;

        static ILog mLog = LogManager.GetLogger("AutodiscoveryClient");

        UdpClient mUdpSocket;

        static class BroadcastAddrs
        {
            internal static List<IPAddress> Get()
            {
                // Once one address hits the NotImplementedException below, every later address, on
                // any interface, uses the guessed mask without trying IPv4Mask again.
                bool bGuess = false;

                List<IPAddress> result = new List<IPAddress>();

                // Interfaces are not filtered by operational status; the status is only logged.
                foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    foreach (UnicastIPAddressInformation addrInfo in
                          networkInterface.GetIPProperties().UnicastAddresses)
                    {
                        if (addrInfo.Address.AddressFamily != AddressFamily.InterNetwork)
                            continue;

                        IPAddress netmask;

                        if (bGuess)
                        {
                            netmask = GuessNetworkMask.GetSubnetmask(addrInfo.Address);
                        }
                        else
                        {
                            try
                            {
                                netmask = addrInfo.IPv4Mask;
                            }
                            catch (NotImplementedException)
                            {
                                // Under Mono, that exception is thrown for any network
                                // adapter, regardless of whether it support IPv4 netmasks
                                // or not.
                                bGuess = true;
                                netmask = GuessNetworkMask.GetSubnetmask(addrInfo.Address);
                            }
                        }

                        IPAddress bcast = GetBroadcast(addrInfo.Address, netmask);

                        if (bcast == null)
                            continue;

                        mLog.DebugFormat(
                            "Will try with broadcast addr {0}. Adapter status: {1}",
                            bcast, networkInterface.OperationalStatus);

                        result.Add(bcast);
                    }
                }

                return result;
            }

            static IPAddress GetBroadcast(IPAddress addr, IPAddress mask)
            {
                if (addr == null || mask == null)
                    return null;

                byte[] ipAdressBytes = addr.GetAddressBytes();
                byte[] subnetMaskBytes = mask.GetAddressBytes();

                if (ipAdressBytes.Length != subnetMaskBytes.Length)
                    return null;

                byte[] broadcastAddress = new byte[ipAdressBytes.Length];
                for (int i = 0; i < broadcastAddress.Length; i++)
                    broadcastAddress[i] =
                        (byte)(ipAdressBytes[i] | (subnetMaskBytes[i] ^ 255));

                return new IPAddress(broadcastAddress);
            }

            static ILog mLog = LogManager.GetLogger("AutodiscoveryClient-BroadcastAddrs");

            static class GuessNetworkMask
            {
                internal static IPAddress GetSubnetmask(IPAddress ipaddress)
                {
                    uint ip = ReturnFirtsOctet(ipaddress);

                    if (ip >= 0 && ip <= 127)
                        return IPAddress.Parse("255.0.0.0");

                    if (ip >= 128 && ip <= 191)
                        return IPAddress.Parse("255.255.0.0");

                    if (ip >= 192 && ip <= 223)
                        return IPAddress.Parse("255.255.255.0");

                    return IPAddress.Parse("0.0.0.0");
                }

                static uint ReturnFirtsOctet(IPAddress ipAddress)
                {
                    byte[] bytes = ipAddress.GetAddressBytes();
                    return bytes[0];
                }
            }
        }

        const int SAFE_RECEIVE_RETRIES = 3;
    }
}
