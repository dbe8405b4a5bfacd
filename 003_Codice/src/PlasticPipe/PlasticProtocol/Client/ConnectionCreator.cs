/*
 * Opens client connections to a server over TCP or UDT and wraps each one in a
 * PlasticProtoSocketConnection, which callers read and write through a stack of streams.
 * CreateConnection picks the transport from the server's protocol string. It resolves the host
 * through the injected DNS resolver and logs how long the attempt took, whether it succeeded or
 * failed. Each connection builds its stream stack from the bottom up: the raw network stream, then
 * a TrafficControlStream that counts bytes and time, then any extra layers such as SSL, with a
 * pooled buffered stream kept on top. The connection keeps a reference to its HostConnectionPool
 * so that Release and Cancel report back to it. Two small adapters let TCP and UDT sockets share
 * one Close/IsAlive interface.
 */
using System;

using Codice.LogWrapper;

using PlasticPipe.Client;
using PlasticPipe.Udt;
using System.Net.Sockets;

namespace PlasticPipe.PlasticProtocol.Client
{
    public class ConnectionCreator : IConnectionCreator
    {
        /// <summary>
        /// The resolver is used by both transports, and each connect resolves the host name to an
        /// IP address at call time, so this class keeps no address of its own.
        /// </summary>
        public ConnectionCreator(DnsResolveNameToIp dnsNameToIp)
        {
            mDnsNameToIp = dnsNameToIp;
        }

        IClientConnection IConnectionCreator.CreateConnection(
            PlasticServer plasticServer,
            HostConnectionPool pool,
            int connTimeoutMillisec,
            bool bCheckSslCertificateRevocation)
        {
            // TickCount is in milliseconds and is read before the switch, so both the success and
            // failure log lines report elapsed time; for example, a start of 1000 and an end of
            // 1250 logs 250 ms.
            int before = System.Environment.TickCount;

            try
            {
                IClientConnection conn;

                // 'plastic' and 'ssl' both connect over TCP, and 'udt' and 'sudt' both connect
                // over UDT. The string match is case-sensitive, so any other value, including a
                // different casing, throws NotSupportedException.
                switch (plasticServer.Protocol)
                {
                    case "plastic":
                    case "ssl":
                        conn = ConnectToTcpServer(
                            plasticServer.Host,
                            plasticServer.Port,
                            pool, connTimeoutMillisec);
                        break;

                    case "udt":
                    case "sudt":
                        conn = ConnectToUdtServer(
                            plasticServer.Host,
                            plasticServer.Port,
                            pool,
                            connTimeoutMillisec);
                        break;

                    default:
                        throw new NotSupportedException(
                            string.Format(
                                "Can't talk protocol '{0}'",
                                plasticServer.Protocol));
                }

                mLog.DebugFormat("Create connection to {0} took {1} ms",
                    plasticServer.OriginalUrl,
                    System.Environment.TickCount - before);

                return conn;
            }
            catch (Exception)
            {
                mLog.DebugFormat("Failed to create connection to {0}. {1} ms",
                    plasticServer.OriginalUrl,
                    System.Environment.TickCount - before);
                throw;
            }
        }

        IClientConnection ConnectToTcpServer(
            string host, int port,
            HostConnectionPool pool,
            int connTimeoutMillisec)
        {
            // The resolved IP address is used to connect, and the original host name is passed
            // along with it.
            ReusableTcpClient clientReusable =
                ReusableTcpClient.ConnectTo(
                    mDnsNameToIp.Resolve(host), port, host,
                    connTimeoutMillisec);

            return PlasticProtoSocketConnection.Create(
                pool,
                new ReusableTcpClientAdapter(clientReusable),
                clientReusable.GetStream());
        }

        IClientConnection ConnectToUdtServer(
            string host, int port,
            HostConnectionPool pool,
            int connTimeoutMillisec)
        {
            // Creates an IPv4 (InterNetwork) stream socket and connects it to the resolved
            // address, using the same timeout as the TCP path.
            UdtSocket socket = new UdtSocket(AddressFamily.InterNetwork, SocketType.Stream);
            socket.Connect(new System.Net.IPEndPoint(mDnsNameToIp.Resolve(host), port), connTimeoutMillisec);

            // A UdtNetworkStream over the same socket becomes the bottom of the stream stack,
            // while the adapter gives the connection Close and IsAlive on that socket.
            return PlasticProtoSocketConnection.Create(
                pool,
                new UdtSocketAdapter(socket),
                new UdtNetworkStream(socket));
        }

        static readonly ILog mLog = LogManager.GetLogger("ConnectionCreator");

        /// <summary>
        /// Exposes a ReusableTcpClient through ISocket, so the connection can close it or check its
        /// liveness without knowing the transport.
        /// </summary>
        public class ReusableTcpClientAdapter : PlasticProtoSocketConnection.ISocket
        {
            private readonly ReusableTcpClient mClient;

            public ReusableTcpClientAdapter(ReusableTcpClient client)
            {
                mClient = client;
            }

            void PlasticProtoSocketConnection.ISocket.Close()
            {
                mClient.Close();
            }

            bool PlasticProtoSocketConnection.ISocket.IsAlive()
            {
                return mClient.IsAlive();
            }
        }

        public class UdtSocketAdapter : PlasticProtoSocketConnection.ISocket
        {
            private readonly UdtSocket mSocket;

            internal UdtSocketAdapter(UdtSocket socket) { mSocket = socket; }

            void PlasticProtoSocketConnection.ISocket.Close()
            {
                mSocket.Close();
            }

            /// <summary>
            /// For UDT, a connection counts as alive while the socket reports it is connected.
            /// </summary>
            bool PlasticProtoSocketConnection.ISocket.IsAlive()
            {
                return mSocket.IsConnected();
            }
        }

        readonly DnsResolveNameToIp mDnsNameToIp;

        /// <summary>
        /// One client connection: it holds the stream stack used for all I/O, the traffic counters,
        /// the protocol version, the call context last sent to the server, and its link back to the
        /// owning pool.
        /// </summary>
        public sealed class PlasticProtoSocketConnection :
            ClientTransport.IPlasticProtocolClientConnection,
            IClientConnection
        {
            /// <summary>
            /// Builds the base stack, then adds a buffered stream on top that takes 2 MB buffers
            /// from the shared pool, so reads and writes pass through that buffer first.
            /// </summary>
            public static PlasticProtoSocketConnection Create(
                HostConnectionPool pool,
                ISocket socket,
                System.IO.Stream networkStream)
            {
                PlasticProtoSocketConnection result =
                    new PlasticProtoSocketConnection(pool, socket, networkStream);

                result.mStreamStack.Stack(PlasticBufferedStream.WithBufferPool(
                    result.mStreamStack.Top(),
                    Codice.Utils.Buffers.FlexibleBufferPool.Shared,
                    PlasticProtoSocketConnection.STREAM_BUFFER_SIZE));

                return result;
            }

            /// <summary>
            /// Works like Create but inserts an SSL layer over the traffic-control stream before
            /// the buffer. From bottom to top the stack is: network, traffic control, SSL, buffer.
            /// </summary>
            internal static PlasticProtoSocketConnection CreateSsl(
                HostConnectionPool pool,
                ISocket socket,
                System.IO.Stream networkStream,
                string remoteHost,
                bool bCheckCertificateRevocation)
            {
                PlasticProtoSocketConnection result =
                    new PlasticProtoSocketConnection(pool, socket, networkStream);

                result.mStreamStack.Stack(PlasticPipe.Client.ConnectClientSsl.Connect(
                    result.mStreamStack.Top(),
                    remoteHost,
                    false,
                    bCheckCertificateRevocation));

                result.mStreamStack.Stack(PlasticBufferedStream.WithBufferPool(
                    result.mStreamStack.Top(),
                    Codice.Utils.Buffers.FlexibleBufferPool.Shared,
                    PlasticProtoSocketConnection.STREAM_BUFFER_SIZE));

                return result;
            }

            /// <summary>
            /// Private, so instances come only from Create or CreateSsl, which add the upper
            /// layers.
            /// </summary>
            PlasticProtoSocketConnection(
                HostConnectionPool pool,
                ISocket socket,
                System.IO.Stream networkStream)
            {
                mPool = pool;
                mSocket = socket;
                mControlTime = DateTime.Now;

                mStreamStack = new StreamStack();
                mStreamStack.Stack(networkStream);
                // The TrafficControlStream wraps the network stream directly and sits just above
                // it. Every layer added later, SSL included, writes through it, so its counters
                // measure bytes as they travel on the wire.
                mStreamStack.Stack(new TrafficControlStream(networkStream));

                // Captured once, right after stacking. Later layers always go above it, so this
                // reference stays valid for the traffic getters.
                mTrafficControlStream = mStreamStack.Top() as TrafficControlStream;
            }

            /// <summary>
            /// Returns true on the first call only and false afterwards, so a caller can tell the
            /// first use of a connection from later ones.
            /// </summary>
            bool ClientTransport.IPlasticProtocolClientConnection.IsNewlyCreated()
            {
                bool bNewlyCreated = mbNewlyCreated;
                mbNewlyCreated = false;
                return bNewlyCreated;
            }

            byte ClientTransport.IPlasticProtocolClientConnection.ProtocolVersion
            {
                get { return this.mProtocolVersion; }
                set { this.mProtocolVersion = value; }
            }

            /// <summary>
            /// Stores the whole context as one new object, so GetCallContext returns a set of
            /// values that belong together. The volatile field lets another thread see the latest
            /// reference.
            /// </summary>
            void ClientTransport.IPlasticProtocolClientConnection.SetCallContextSentToServer(
                System.Guid currentTransaction,
                Codice.CM.Common.CmCallContext.SecurityContext securityCtx,
                Codice.CM.Common.Credentials creds,
                string importAuthor)
            {
                this.mCtxSentToServer = new ClientTransport.CallContextDataSentToServer(
                    currentTransaction, securityCtx, creds, importAuthor);
            }

            volatile ClientTransport.CallContextDataSentToServer mCtxSentToServer;

            ClientTransport.CallContextDataSentToServer ClientTransport.IPlasticProtocolClientConnection.GetCallContext()
            {
                return this.mCtxSentToServer;
            }

            /// <summary>
            /// Keeps the buffer outermost. For example, network→traffic→buffer becomes
            /// network→traffic→new→buffer: the buffer's memory is released, the buffer is removed,
            /// the new stream is built over the stream below it, and then a fresh buffer is stacked
            /// on top. Without a buffer on top, the new stream simply goes on top.
            /// </summary>
            void ClientTransport.IPlasticProtocolClientConnection.StackStream(Func<System.IO.Stream, System.IO.Stream> createStreamAction)
            {
                bool unstackedBuffered = false;
                if (mStreamStack.Top() is PlasticBufferedStream)
                {
                    ((PlasticBufferedStream)mStreamStack.Top()).EnsureBufferReleased();

                    mStreamStack.Unstack();
                    unstackedBuffered = true;
                }

                System.IO.Stream streamToStack = createStreamAction(mStreamStack.Top());
                mStreamStack.Stack(streamToStack);

                if (unstackedBuffered)
                {
                    mStreamStack.Stack(PlasticBufferedStream.WithBufferPool(
                        streamToStack,
                        Codice.Utils.Buffers.FlexibleBufferPool.Shared,
                        PlasticProtoSocketConnection.STREAM_BUFFER_SIZE));
                }

                // The old reader and writer were built over the previous stack. Clearing them
                // makes GetReader and GetWriter build new ones on next use.
                mReader = null;
                mWriter = null;
            }

            /// <summary>
            /// Created lazily over the whole stack and reused until StackStream clears it.
            /// </summary>
            Codice.CM.Common.Serialization.PlasticBinaryReader ClientTransport.IPlasticProtocolClientConnection.GetReader()
            {
                if (mReader == null)
                    mReader = new Codice.CM.Common.Serialization.PlasticBinaryReader(mStreamStack);

                return mReader;
            }

            Codice.CM.Common.Serialization.PlasticBinaryWriter ClientTransport.IPlasticProtocolClientConnection.GetWriter()
            {
                if (mWriter == null)
                    mWriter = new Codice.CM.Common.Serialization.PlasticBinaryWriter(mStreamStack);

                return mWriter;
            }

            void IClientConnection.SetControlTime(DateTime controlTime)
            {
                mControlTime = controlTime;
            }

            DateTime IClientConnection.GetControlTime()
            {
                return mControlTime;
            }

            /// <summary>
            /// A canceled connection reports dead even if its socket is still connected.
            /// </summary>
            bool IClientConnection.IsAlive()
            {
                return !this.mCanceled && mSocket.IsAlive();
            }

            /// <summary>
            /// A canceled connection is not handed back to the pool, because Cancel has already
            /// told the pool about it.
            /// </summary>
            void IClientConnection.Release()
            {
                if (!mCanceled)
                    mPool.ReleaseConnection(this);
            }

            /// <summary>
            /// The pool is notified before the flag is set. From then on, Release does nothing and
            /// IsAlive returns false.
            /// </summary>
            void IClientConnection.Cancel()
            {
                mPool.CancelConnection(this);
                this.mCanceled = true;
            }

            /// <summary>
            /// Releases any pooled buffer before closing the stack so the shared pool gets its
            /// memory back, then closes the socket if there is one.
            /// </summary>
            void IClientConnection.Close()
            {
                if (mStreamStack != null)
                {
                    PlasticBufferedStream bufferedStream = mStreamStack.GetStream(typeof(PlasticBufferedStream)) as PlasticBufferedStream;
                    if (bufferedStream != null)
                        bufferedStream.EnsureBufferReleased();
                    mStreamStack.Close();
                }

                if (mSocket == null)
                    return;

                mSocket.Close();
            }

            /// <summary>
            /// All four traffic getters read counters from the TrafficControlStream captured at
            /// construction.
            /// </summary>
            long IClientConnection.GetSentBytes()
            {
                return mTrafficControlStream.GetWrittenBytes();
            }

            long IClientConnection.GetRecvBytes()
            {
                return mTrafficControlStream.GetReadBytes();
            }

            long IClientConnection.GetSentMsec()
            {
                return mTrafficControlStream.GetWriteTime();
            }

            long IClientConnection.GetRecvMsec()
            {
                return mTrafficControlStream.GetReadTime();
            }

            /// <summary>
            /// True until the first call to IsNewlyCreated.
            /// </summary>
            volatile bool mbNewlyCreated = true;
            HostConnectionPool mPool;
            /// <summary>
            /// Set to DateTime.Now at construction and changed afterwards only through
            /// SetControlTime.
            /// </summary>
            DateTime mControlTime;
            bool mCanceled = false;
            ISocket mSocket;
            /// <summary>
            /// Starts at 1 and can be changed through the ProtocolVersion setter.
            /// </summary>
            volatile byte mProtocolVersion = CURRENT_PROTOCOL_VERSION;
            Codice.CM.Common.Serialization.PlasticBinaryReader mReader;
            Codice.CM.Common.Serialization.PlasticBinaryWriter mWriter;

            readonly StreamStack mStreamStack;
            readonly TrafficControlStream mTrafficControlStream;

            const byte CURRENT_PROTOCOL_VERSION = 1;
            /// <summary>
            /// 2 * 1024 * 1024 = 2,097,152 bytes per buffered stream.
            /// </summary>
            const int STREAM_BUFFER_SIZE = 2 * 1024 * 1024; // 2 MB

            /// <summary>
            /// The only two socket operations a connection uses; the TCP and UDT adapters above
            /// implement them.
            /// </summary>
            public interface ISocket
            {
                void Close();
                bool IsAlive();
            }
        }
    }
}
