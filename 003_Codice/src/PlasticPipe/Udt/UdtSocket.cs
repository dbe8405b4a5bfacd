// STAND-IN: the UDT transport library (a reliable stream protocol over UDP) that the "udt" and
// "sudt" endpoints use is not part of this program. This stand-in offers the calls that
// ConnectionCreator, ServerBasedOnUdtSocket, UdtServerSocket, UdtNetworkStream and
// SocketSettings make, and carries them over a plain TCP socket: the program's own client and
// server talk to each other through it, but it does not speak UDT to other peers.
using System;
using System.Net;
using System.Net.Sockets;

using PlasticPipe.Udt.Internal;

namespace PlasticPipe.Udt
{
    /// <summary>
    /// Each instance owns one .NET Socket and passes every call on to it. Accept returns a new
    /// instance that owns the accepted socket, and the listening one stays open.
    /// </summary>
    public class UdtSocket
    {
        /// <summary>
        /// The protocol is fixed to TCP, so socketType has to be Stream; the Socket constructor
        /// throws for other types.
        /// </summary>
        public UdtSocket(AddressFamily addressFamily, SocketType socketType)
            : this(new Socket(addressFamily, socketType, ProtocolType.Tcp))
        {
        }

        UdtSocket(Socket socket)
        {
            mSocket = socket;
        }

        /// <summary>
        /// Waits up to connTimeoutMillisec, and -1 waits with no limit. For example, with 3000 and
        /// no answer after 3 s, the socket is closed for good and a timeout exception is thrown.
        /// </summary>
        public void Connect(IPEndPoint endPoint, int connTimeoutMillisec)
        {
            try
            {
                if (!mSocket.ConnectAsync(endPoint).Wait(connTimeoutMillisec))
                {
                    mSocket.Close();
                    throw new UdtConnectionSetupTimeoutException(endPoint, connTimeoutMillisec);
                }
            }
            catch (AggregateException e) when (e.InnerException is SocketException)
            {
                // Wait wraps a failed connect in an AggregateException. A refusal becomes
                // UdtConnectionRejectedException, and any other socket error comes out as its
                // SocketException.
                if (((SocketException)e.InnerException).SocketErrorCode == SocketError.ConnectionRefused)
                    throw new UdtConnectionRejectedException(endPoint);

                throw e.InnerException;
            }
        }

        public void EnableSoReusePort()
        {
            // Sets SO_REUSEADDR, and must come before Bind to affect it.
            mSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        }

        public void Bind(IPEndPoint endPoint)
        {
            mSocket.Bind(endPoint);
        }

        public void Listen(int backlog)
        {
            mSocket.Listen(backlog);
        }

        public UdtSocket Accept()
        {
            return new UdtSocket(mSocket.Accept());
        }

        public void Close()
        {
            mSocket.Close();
        }

        public bool IsConnected()
        {
            return mSocket.Connected;
        }

        /// <summary>
        /// Connected only reflects the last operation, hence the zero-timeout poll. When the socket
        /// polls readable with nothing to read, the peer has closed or reset the connection, so the
        /// method gives false; a disposed socket also gives false.
        /// </summary>
        public bool IsAlive()
        {
            try
            {
                return mSocket.Connected
                    && !(mSocket.Poll(0, SelectMode.SelectRead) && mSocket.Available == 0);
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }

        public IPEndPoint LocalEndPoint { get { return mSocket.LocalEndPoint as IPEndPoint; } }
        public IPEndPoint RemoteEndPoint { get { return mSocket.RemoteEndPoint as IPEndPoint; } }

        /// <summary>
        /// Returns 0 once the peer has closed its side; otherwise it blocks until bytes arrive or
        /// the receive timeout runs out.
        /// </summary>
        public int Receive(byte[] buffer, int offset, int count)
        {
            return mSocket.Receive(buffer, offset, count, SocketFlags.None);
        }

        public IAsyncResult BeginReceive(
            byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            return mSocket.BeginReceive(buffer, offset, count, SocketFlags.None, callback, state);
        }

        public int EndReceive(IAsyncResult asyncResult)
        {
            return mSocket.EndReceive(asyncResult);
        }

        public int Send(byte[] buffer, int offset, int count)
        {
            return mSocket.Send(buffer, offset, count, SocketFlags.None);
        }

        public IAsyncResult BeginSend(
            byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            return mSocket.BeginSend(buffer, offset, count, SocketFlags.None, callback, state);
        }

        public int EndSend(IAsyncResult asyncResult)
        {
            return mSocket.EndSend(asyncResult);
        }

        public void SetLingerOption(LingerOption lingerOption)
        {
            mSocket.LingerState = lingerOption;
        }

        /// <summary>
        /// Timeouts are in milliseconds, with 0 meaning no limit, and buffer sizes are in bytes.
        /// Any other option value is ignored here, while GetSocketOption reads such a value as the
        /// receive buffer size.
        /// </summary>
        public void SetSocketOption(UDTOpt option, int value)
        {
            switch (option)
            {
                case UDTOpt.UDT_SNDTIMEO: mSocket.SendTimeout = value; break;
                case UDTOpt.UDT_RCVTIMEO: mSocket.ReceiveTimeout = value; break;
                case UDTOpt.UDT_SNDBUF: mSocket.SendBufferSize = value; break;
                case UDTOpt.UDT_RCVBUF: mSocket.ReceiveBufferSize = value; break;
            }
        }

        public int GetSocketOption(UDTOpt option)
        {
            switch (option)
            {
                case UDTOpt.UDT_SNDTIMEO: return mSocket.SendTimeout;
                case UDTOpt.UDT_RCVTIMEO: return mSocket.ReceiveTimeout;
                case UDTOpt.UDT_SNDBUF: return mSocket.SendBufferSize;
                default: return mSocket.ReceiveBufferSize;
            }
        }

        readonly Socket mSocket;
    }
}
