/*
 * Creates a TcpClient that is connected with an optional timeout and has TCP keep-alive
 * configured, and remembers the host name it was created for. ConnectTo is the only way the type
 * is built here. It applies the fast-path option for local-only servers before connecting,
 * connects either blocking or with a timeout, and then sets keep-alive. A connect that times out
 * closes the client and throws a SocketException with error code TimedOut and a readable message.
 */
using System;
using System.Net;
using System.Net.Sockets;

using Codice.LogWrapper;
using Codice.Utils;

namespace PlasticPipe.Client
{
    public class ReusableTcpClient : TcpClient
    {
        internal string Host { get { return mHost; } }

        /// <summary>
        /// A timeout of 0 means a plain blocking Connect with the system's own timeout; any other
        /// value goes through ConnectWithTimeout.
        /// </summary>
        public static ReusableTcpClient ConnectTo(
            IPAddress ipAddress, 
            int port, 
            string host,
            int connTimeoutMillisec)
        {
            ReusableTcpClient result = new ReusableTcpClient();

            if (BuildPlasticServer.IsLocalOnlyServer(host))
                EnableTcpFastPath.Enable(result.Client);

            if (connTimeoutMillisec == 0)
                result.Connect(ipAddress, port);
            else
                result.ConnectWithTimeout(ipAddress, port, host, connTimeoutMillisec);

            result.KeepAlive();
            result.mHost = host;
            return result;
        }

        /// <summary>
        /// Poll with SelectRead reports readable both when the peer has closed and when unread data
        /// is waiting, so either case makes this return false.
        /// </summary>
        public bool IsAlive()
        {
            return !Client.Poll(0, SelectMode.SelectRead);
        }

        /// <summary>
        /// Sends probes after 30 seconds of idle time and then every 15 seconds. Platforms that
        /// reject these options only log a warning, and the connection is still used.
        /// </summary>
        void KeepAlive()
        {
            try
            {
                Client.SetSocketOption(
                    SocketOptionLevel.Socket, 
                    SocketOptionName.KeepAlive, true);

                Client.SetSocketOption(
                    SocketOptionLevel.Tcp, 
                    SocketOptionName.TcpKeepAliveTime, 
                    30); // in seconds

                Client.SetSocketOption(
                    SocketOptionLevel.Tcp, 
                    SocketOptionName.TcpKeepAliveInterval, 
                    15);
            }
            catch (System.Exception ex)
            {
                mLog.WarnFormat("Keep alive cannot be set because it's not supported. Error:{0} {1}",
                    ex.Message, ex.StackTrace);
            }
        }

        byte[] GetKeepAliveOptions(
            bool enabled,
            int keepAliveTime,
            int keepAliveInterval)
        {
            byte[] result = new byte[12];
            BitConverter.GetBytes((uint)(enabled?1:0)).CopyTo(result, 0);
            BitConverter.GetBytes((uint)keepAliveTime).CopyTo(result, 4);
            BitConverter.GetBytes((uint)keepAliveInterval).CopyTo(result, 8);
            return result;
        }

        void ConnectWithTimeout(
            IPAddress ipAddress, 
            int port, 
            string host, 
            int timeout)
        {
            // On macOS the name "localhost" is forced to the IPv4 loopback address, whatever
            // address was resolved.
            if (PlatformIdentifier.IsMac())
            {
                if (host == "localhost")
                    ipAddress = IPAddress.Loopback;
            }

            int startConnTime = Environment.TickCount;

            IAsyncResult result = BeginConnect(ipAddress, port, null, null);

            // When the wait times out, EndConnect is not called and the pending connect is
            // abandoned. Connected stays false and the error path below runs.
            bool success = result.AsyncWaitHandle.WaitOne(timeout, true);

            // EndConnect rethrows a connect that failed within the timeout, for example a refused
            // connection, so that error reaches the caller as it is rather than as a timeout.
            if (success)
                EndConnect(result);

            if (!Connected)
            {
                Close();

                // The message reports the milliseconds that actually elapsed, measured from
                // startConnTime.
                string errMsg = string.Format(
                    "Failed to connect to {0}:{1} within the {2} ms timeout. To increase the timeout, set SocketConnectTimeoutMillisec in client.conf. If the timeout happens during push/pull, configure server.conf.",
                    host,
                    port,
                    Environment.TickCount - startConnTime);


                mLog.Error(errMsg);

                throw new PlasticTimeoutSocketException(errMsg);
            }
        }

        /// <summary>
        /// Carries SocketError.TimedOut so that retry logic examining SocketErrorCode treats it as
        /// a timeout, while Message shows the custom text.
        /// </summary>
        private class PlasticTimeoutSocketException : SocketException
        {
            public PlasticTimeoutSocketException(string message)
                : base((int)SocketError.TimedOut)
            {
                mMessage = message;
            }

            public override string Message
            {
                get
                {
                    return mMessage;
                }
            }

            string mMessage;
        }

        string mHost;

        static readonly ILog mLog = LogManager.GetLogger("ConnectionCreator");
    }
}
