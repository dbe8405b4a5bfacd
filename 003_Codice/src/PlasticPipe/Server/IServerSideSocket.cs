/*
 * The server end of one client connection. It receives asynchronously through BeginReceive and
 * EndReceive, where EndReceive reports a SocketError. It also exposes the client address, local
 * endpoint, a StreamStack, byte and time counters, the protocol name and an id.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace PlasticPipe.Server
{
    public interface IServerSideSocket
    {
        void BeginReceive(byte[] buffer, AsyncCallback OnMessageReceived);

        void EndReceive(IAsyncResult ar, out SocketError errorCode);

        bool IsAlive();

        IPAddress GetClientAddress();

        string GetLocalEndPoint();

        StreamStack CreateNetworkStream();

        long GetReadBytes();

        long GetWrittenBytes();

        long GetReadTime();

        long GetWriteTime();

        void Close();

        string GetUnderlyingProtocol();

        long GetSocketId();
    }
}
