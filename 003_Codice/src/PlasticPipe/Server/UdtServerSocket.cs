/*
 * Exposes a UdtSocket through the server's IServerSideSocket interface. Each instance takes a
 * sequence number shared by all instances as its id. CreateNetworkStream must run before any
 * receive, traffic counter or protocol query. It builds the UDT network stream, wraps it in a
 * TrafficControlStream and stacks both, and those other members use the fields it sets.
 */
using System;
using System.Net.Sockets;
using System.Net.Security;
using System.Net;

using Codice.LogWrapper;
using PlasticPipe.Udt;
using System.Threading;

namespace PlasticPipe.Server
{
    public class UdtServerSocket : IServerSideSocket
    {
        UdtNetworkStream mNetworkStream = null;
        internal UdtServerSocket(UdtSocket socket)
        {
            mSocket = socket;
            // Interlocked.Increment keeps ids distinct when sockets are created on several threads
            // at once; the first socket gets 1.
            mSocketId = Interlocked.Increment(ref ConnectionCount);
        }

        void IServerSideSocket.BeginReceive(byte[] buffer, AsyncCallback OnMessageReceived)
        {
            // The read is started at offset zero with a count of zero, and the given callback is
            // passed through with no state object.
            mNetworkStream.BeginRead(buffer, 0, 0, OnMessageReceived, null);
        }

        void IServerSideSocket.EndReceive(IAsyncResult ar, out SocketError errorCode)
        {
            // errorCode is always set to Success; any failure can only surface as whatever EndRead
            // throws.
            errorCode = SocketError.Success;
            mNetworkStream.EndRead(ar);
        }

        bool IServerSideSocket.IsAlive()
        {
            return mSocket.IsConnected();
        }

        IPAddress mIPAddress = null;
        IPAddress IServerSideSocket.GetClientAddress()
        {
            // The client address is cached after the first lookup that finds an endpoint. A null
            // endpoint is not cached, so later calls look again.
            if (mIPAddress != null)
                return mIPAddress;

            IPEndPoint ep = mSocket.RemoteEndPoint;
            if (ep == null)
                return null;

            mIPAddress = ep.Address;

            return ep.Address;
        }

        string IServerSideSocket.GetLocalEndPoint()
        {
            // Any exception while reading the local endpoint gives an empty string, the same
            // result as a null endpoint.
            try
            {
                IPEndPoint ep = mSocket.LocalEndPoint;
                if (ep == null)
                    return string.Empty;

                return ep.Address + ":" + ep.Port;
            }
            catch(Exception)
            {
                return string.Empty;
            }
        }

        StreamStack IServerSideSocket.CreateNetworkStream()
        {
            mNetworkStream = new UdtNetworkStream(mSocket);
            mTrafficStream = new TrafficControlStream(mNetworkStream);

            // The raw network stream is stacked first and the traffic counter on top, so byte
            // counts and times come from the traffic layer.
            mStreamStack = new StreamStack();
            mStreamStack.Stack(mNetworkStream);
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

        void IServerSideSocket.Close()
        {
            mSocket.Close();
        }

        long IServerSideSocket.GetWriteTime()
        {
            return mTrafficStream.GetWriteTime();
        }

        long IServerSideSocket.GetReadTime()
        {
            return mTrafficStream.GetReadTime();
        }

        string IServerSideSocket.GetUnderlyingProtocol()
        {
            // Returns "udt" when no SslStream is in the stack; otherwise it appends the negotiated
            // protocol, for example "udt/Tls12".
            SslStream sslStream = mStreamStack.GetStream(typeof(SslStream)) as SslStream;

            return sslStream == null ? "udt" : "udt/" + sslStream.SslProtocol.ToString();
        }

        long IServerSideSocket.GetSocketId()
        {
            return mSocketId;
        }

        TrafficControlStream mTrafficStream;
        StreamStack mStreamStack;

        UdtSocket mSocket;

        long mSocketId;
        static long ConnectionCount;
    }
}
