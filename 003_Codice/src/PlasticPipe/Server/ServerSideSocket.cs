/*
 * Adapts a server-side Socket to IServerSideSocket, and each instance gets a process-wide id from
 * a static counter starting at 1. CreateNetworkStream must run before the traffic and protocol
 * getters, since it builds the stream stack they read: a NetworkStream with a TrafficControlStream
 * above it that counts bytes and time. Close can run more than once, and after it IsAlive reports
 * false.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Threading;

using PlasticPipe.Certificates;

using Codice.LogWrapper;

namespace PlasticPipe.Server
{
    public class ServerSideSocket : IServerSideSocket
    {
        public ServerSideSocket(Socket socket)
        {
            mSocket = socket;
            mSocketId = System.Threading.Interlocked.Increment(ref ConnectionCount);

            mDefaultReceiveTimeout = mSocket.ReceiveTimeout;
        }

        void IServerSideSocket.BeginReceive(byte[] buffer, AsyncCallback OnMessageReceived)
        {
            // Zero-byte receive: the callback fires once data is waiting or the connection ends,
            // without consuming any bytes, so the buffer is not filled here.
            mSocket.BeginReceive(buffer, 0, 0, SocketFlags.None, OnMessageReceived, null);
        }

        void IServerSideSocket.EndReceive(IAsyncResult ar, out SocketError errorCode)
        {
            mSocket.EndReceive(ar, out errorCode);
        }

        bool IServerSideSocket.IsAlive()
        {
            if (mIsClosed)
                return false;

            // A socket that is readable yet has nothing available means the peer closed the
            // connection or it failed, so it is treated as dead.
            bool bPart1 = mSocket.Poll(0, SelectMode.SelectRead);
            bool bPart2 = (mSocket.Available == 0);

            if ((bPart1 && bPart2))
                return false;

            return true;
        }

        /// <summary>
        /// Caches the address after the first successful read; a missing endpoint returns null and
        /// is tried again on the next call.
        /// </summary>
        IPAddress IServerSideSocket.GetClientAddress()
        {
            if (mIPAddress != null)
                return mIPAddress;

            IPEndPoint endPoint = mSocket.RemoteEndPoint as IPEndPoint;

            if (endPoint == null)
                return null;

            mIPAddress = endPoint.Address;
            return endPoint.Address;
        }

        string IServerSideSocket.GetLocalEndPoint()
        {
            try
            {
                IPEndPoint endPoint = mSocket.LocalEndPoint as IPEndPoint;
                if (endPoint == null)
                    return string.Empty;

                return endPoint.Address + ":" + endPoint.Port;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Can't retrieve local end point. {0}", ex.Message);
                return string.Empty;
            }
        }

        StreamStack IServerSideSocket.CreateNetworkStream()
        {
            // Each call replaces the stack and the traffic counter, so counts from an earlier
            // stack are lost.
            mStreamStack = new StreamStack();
            mStreamStack.Stack(new NetworkStream(mSocket));
            mTrafficStream = new TrafficControlStream(mStreamStack.Top());
            mStreamStack.Stack(mTrafficStream);
            return mStreamStack;
        }

        long IServerSideSocket.GetReadBytes()
        {
            return mTrafficStream.GetReadBytes();
        }

        long IServerSideSocket.GetWrittenBytes()
        {
            return mTrafficStream.GetWrittenBytes();
        }

        long IServerSideSocket.GetReadTime()
        {
            return mTrafficStream.GetReadTime();
        }

        long IServerSideSocket.GetWriteTime()
        {
            return mTrafficStream.GetWriteTime();
        }

        void IServerSideSocket.Close()
        {
            if (mIsClosed)
                return;

            mIsClosed = true;

            // Both directions are shut down before closing only on non-Windows platforms.
            if (!Codice.Utils.PlatformIdentifier.IsWindows())
                mSocket.Shutdown(SocketShutdown.Both);

            mSocket.Close();
        }

        /// <summary>
        /// Reports tcp, or tcp/ followed by the protocol of an SslStream if one has been stacked,
        /// e.g. tcp/Tls12.
        /// </summary>
        string IServerSideSocket.GetUnderlyingProtocol()
        {
            SslStream ssls = mStreamStack.GetStream(typeof(System.Net.Security.SslStream)) as SslStream;
            return ssls == null
                ? "tcp"
                : "tcp/" + ssls.SslProtocol.ToString();
        }

        long IServerSideSocket.GetSocketId()
        {
            return mSocketId;
        }

        /// <summary>
        /// Sets a 50 ms receive timeout; RestoreReceiveTimeout undoes it with the value read in the
        /// constructor.
        /// </summary>
        internal void SetSmallReceiveTimeout()
        {
            mSocket.ReceiveTimeout = 50;
        }

        internal void RestoreReceiveTimeout()
        {
            mSocket.ReceiveTimeout = mDefaultReceiveTimeout;
        }

        Socket mSocket;
        IPAddress mIPAddress = null;
        StreamStack mStreamStack;
        TrafficControlStream mTrafficStream;

        readonly int mDefaultReceiveTimeout;

        bool mIsClosed = false;
        readonly long mSocketId;

        /// <summary>
        /// Shared across instances and incremented atomically, so concurrent constructors get
        /// distinct ids.
        /// </summary>
        static long ConnectionCount = 0;
        static readonly ILog mLog = LogManager.GetLogger("PlasticPipe");
    }
}
