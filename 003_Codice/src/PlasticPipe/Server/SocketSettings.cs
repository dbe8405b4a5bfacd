/*
 * Applies timeouts and buffer sizes from a settings object to either a TCP Socket or a UdtSocket.
 * Each apply method first sets linger to zero, and the TCP one also disables Nagle's algorithm. It
 * then passes the four values one at a time to a nested helper. The helper skips -1, writes the
 * option, reads it back, and logs a debug message when the read value differs. A -1 therefore
 * leaves the socket's own value in place, and ReceiveTimeout is the only field whose default is
 * not -1.
 */
using System.Net.Sockets;

using PlasticPipe.Udt;
using PlasticPipe.Udt.Internal;

using Codice.LogWrapper;

namespace PlasticPipe.Server
{
    // This class encapsulates all data only used when listening or receiving
    // tcp or udt packages. Anything related to authentication is not here.
    public class SocketSettings
    {
        /// <summary>
        /// Applied to Socket.ReceiveTimeout, which is in milliseconds. Because this is the only
        /// field with a real default, a new instance changes just the receive timeout.
        /// </summary>
        public int ReceiveTimeout = 10000;
        /// <summary>
        /// -1 is the value the Set helpers return early on, so the socket keeps whatever it already
        /// had for this option.
        /// </summary>
        public int SendTimeout = -1;
        public int ReceiveBufferSize = -1;
        public int SendBufferSize = -1;

        // Default constructor required for serialization
        public SocketSettings()
        {
        }

        internal static void ApplyToSocket(Socket socket, SocketSettings socketSettings)
        {
            // This option disables Nagle's algorithm, important for fast packets delivery
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.NoDelay, 1);

            // Send linger time to zero so that the closesocket call returns immediately
            // without waiting to see if the data goes through.
            LingerOption lgTcp = new LingerOption(true, 0);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, lgTcp);

            // The options are set one after another. A mismatch on readback is only logged, so the
            // socket keeps the value it reports and the caller carries on.
            SetSocketOption.Set(socket, SetSocketOption.Option.SendTimeout,
                socketSettings.SendTimeout);
            SetSocketOption.Set(socket, SetSocketOption.Option.ReceiveTimeout,
                socketSettings.ReceiveTimeout);

            SetSocketOption.Set(socket, SetSocketOption.Option.SendBufferSize,
                socketSettings.SendBufferSize);
            SetSocketOption.Set(socket, SetSocketOption.Option.ReceiveBufferSize,
                socketSettings.ReceiveBufferSize);
        }

        internal static void ApplyToUdtSocket(
            UdtSocket socket, 
            SocketSettings socketSettings)
        {
            // Send linger time to zero so that the closesocket call returns immediately
            // without waiting to see if the data goes through.
            socket.SetLingerOption(new LingerOption(true, 0));

            // Mirrors ApplyToSocket through UDT option codes. There is no Nagle step here, because
            // only the linger and the four values are set.
            SetUdtSocketOption.Set(socket, SetUdtSocketOption.Option.SendTimeout,
                socketSettings.SendTimeout);
            SetUdtSocketOption.Set(socket, SetUdtSocketOption.Option.ReceiveTimeout,
                socketSettings.ReceiveTimeout);

            SetUdtSocketOption.Set(socket, SetUdtSocketOption.Option.SendBufferSize,
                socketSettings.SendBufferSize);
            SetUdtSocketOption.Set(socket, SetUdtSocketOption.Option.ReceiveBufferSize,
                socketSettings.ReceiveBufferSize);
        }

        static class SetSocketOption
        {
            internal enum Option
            {
                SendTimeout = 0,
                ReceiveTimeout = 1,
                SendBufferSize = 2,
                ReceiveBufferSize = 3
            }

            internal static void Set(
                Socket socket, Option option, int value)
            {
                // Return before touching the socket, so an unset option causes no write, no
                // readback and no log line.
                if (value == -1)
                    return;

                // check starts at -1, so an option outside the four cases compares unequal to any
                // value that reaches this point and gets logged.
                int check = -1;
                switch (option)
                {
                    case Option.SendTimeout:
                        socket.SendTimeout = value;
                        check = socket.SendTimeout;
                        break;
                    case Option.ReceiveTimeout:
                        socket.ReceiveTimeout = value;
                        check = socket.ReceiveTimeout;
                        break;
                    case Option.SendBufferSize:
                        socket.SendBufferSize = value;
                        check = socket.SendBufferSize;
                        break;
                    case Option.ReceiveBufferSize:
                        socket.ReceiveBufferSize = value;
                        check = socket.ReceiveBufferSize;
                        break;
                }

                // The readback is compared with the requested value only to log at debug level;
                // nothing is thrown and nothing is retried. For example, asking for a 65536-byte
                // buffer and reading back a different size logs "Tried to set 65536 but value is"
                // followed by the size read back.
                if (check != value)
                {
                    mLog.DebugFormat("Error setting {0} to socket. " +
                        "Tried to set {1} but value is {2}",
                        option.ToString(), value, check);
                }
            }

            static readonly ILog mLog = LogManager.GetLogger("PlasticPipe");
        }

        static class SetUdtSocketOption
        {
            internal enum Option
            {
                SendTimeout = 0,
                ReceiveTimeout = 1,
                SendBufferSize = 2,
                ReceiveBufferSize = 3
            }

            internal static void Set(
                UdtSocket socket, Option option, int value)
            {
                // Like the TCP helper, -1 means not configured and leaves the UDT socket
                // untouched.
                if (value == -1)
                    return;

                // Same -1 starting value as the TCP helper, so an unmatched option is reported as
                // a mismatch.
                int check = -1;
                switch(option)
                {
                    case Option.SendTimeout:
                        socket.SetSocketOption(UDTOpt.UDT_SNDTIMEO, value);
                        check = socket.GetSocketOption(UDTOpt.UDT_SNDTIMEO);
                        break;
                    case Option.ReceiveTimeout:
                        socket.SetSocketOption(UDTOpt.UDT_RCVTIMEO, value);
                        check = socket.GetSocketOption(UDTOpt.UDT_RCVTIMEO);
                        break;
                    case Option.SendBufferSize:
                        socket.SetSocketOption(UDTOpt.UDT_SNDBUF, value);
                        check = socket.GetSocketOption(UDTOpt.UDT_SNDBUF);
                        break;
                    case Option.ReceiveBufferSize:
                        socket.SetSocketOption(UDTOpt.UDT_RCVBUF, value);
                        check = socket.GetSocketOption(UDTOpt.UDT_RCVBUF);
                        break;
                }

                // A mismatch is logged, and the UDT socket keeps whatever value GetSocketOption
                // returned.
                if (check != value)
                {
                    mLog.DebugFormat("Error setting {0} to socket. " +
                        "Tried to set {1} but value is {2}", 
                        option.ToString(), value, check);
                    return;
                }
            }

            static readonly ILog mLog = LogManager.GetLogger("PlasticPipe");
        }
    }
}
