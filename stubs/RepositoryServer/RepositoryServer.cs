// STAND-IN: the stand-in repository server (stubs/RepositoryServer), usable in-process: Start
// registers one handler per IServer*Handler interface with the project's own StubList and serves
// them with ServerBasedOnTcpSocket on 127.0.0.1 only; Stop ends it. The data stays in memory
// (Store). The users given are the ones AuthPerCall lets in. With an ssl port, the same handlers
// are also served there with a certificate made at start (SetCertificate).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using Codice.Utils.Buffers;
using PlasticPipe.PlasticProtocol.Server;
using PlasticPipe.PlasticProtocol.Server.Stubs;
using PlasticPipe.Server;

namespace Stubs.RepositoryServer
{
    public class RepositoryServer
    {
        // port 0 takes a free port; sslPort 0 too, and -1 serves no ssl port.
        public static RepositoryServer Start(
            int port, IDictionary<string, string> usersAndPasswords, int sslPort = -1)
        {
            if (port == 0)
                port = GetFreePort();

            Store store = new Store(usersAndPasswords);
            store.ServerName = "localhost:" + port;
            store.ServerInfo.ServerName = store.ServerName;
            AuthPerCall.AddUsers(store.Users);
            AuthPerCall.AddAccessTokens(store.AccessTokens);

            StubList stubs = new StubList();
            IGetOrganizationId orgId = new OrganizationId();
            stubs.RegisterHandler("RepositoryHandler", new RepositoryHandler(store), orgId);
            stubs.RegisterHandler("BranchHandler", new BranchHandler(store), orgId);
            stubs.RegisterHandler("TriggerHandler", new TriggerHandler(store), orgId);
            stubs.RegisterHandler("LinkHandler", new LinkHandler(store), orgId);
            stubs.RegisterHandler("AttributeHandler", new AttributeHandler(store), orgId);
            stubs.RegisterHandler("MarkerHandler", new MarkerHandler(store), orgId);
            stubs.RegisterHandler("LockHandler", new LockHandler(store), orgId);
            stubs.RegisterHandler("ReviewHandler", new ReviewHandler(store), orgId);
            stubs.RegisterHandler("ItemHandler", new ItemHandler(store), orgId);
            stubs.RegisterHandler("InfoHandler", new InfoHandler(store), orgId);
            stubs.RegisterHandler("SecurityHandler", new SecurityHandler(store), orgId);
            stubs.RegisterHandler("CacheHandler", null, orgId);
            stubs.RegisterHandler("ReplicationHandler", new ReplicationHandler(store), orgId);
            stubs.RegisterHandler("CloudWorkspaceHandler", new CloudWorkspaceHandler(store), orgId);
            stubs.RegisterHandler("SubscriptionHandler", new SubscriptionHandler(store), orgId);

            IPlasticProtocolServer server = new ServerBasedOnTcpSocket(
                stubs, FlexibleBufferPool.Shared, null, null,
                new IPEndPoint(IPAddress.Loopback, port), null,
                true, false, AcceptLoopParams.None);
            server.Start();
            WaitUntilListening(port);

            IPlasticProtocolServer sslServer = null;
            if (sslPort >= 0)
            {
                if (sslPort == 0)
                    sslPort = GetFreePort();

                sslServer = new ServerBasedOnTcpSocket(
                    stubs, FlexibleBufferPool.Shared, null, null,
                    new IPEndPoint(IPAddress.Loopback, sslPort), null,
                    true, false, AcceptLoopParams.None);
                sslServer.SetCertificate(SelfSignedCertificate.Make());
                sslServer.Start();
                WaitUntilListening(sslPort);
            }

            return new RepositoryServer(server, sslServer, store, port, sslPort);
        }

        public readonly Store Store;
        public readonly int Port;
        public readonly int SslPort;

        public string Address { get { return "localhost:" + Port; } }

        public void Stop()
        {
            mServer.Stop();
            mSslServer?.Stop();
        }

        RepositoryServer(
            IPlasticProtocolServer server, IPlasticProtocolServer sslServer,
            Store store, int port, int sslPort)
        {
            mServer = server;
            mSslServer = sslServer;
            Store = store;
            Port = port;
            SslPort = sslPort;
        }

        static int GetFreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // The server binds on its own thread; wait until a client can connect.
        static void WaitUntilListening(int port)
        {
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (TcpClient client = new TcpClient())
                    {
                        client.Connect(IPAddress.Loopback, port);
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(50);
                }
            }
            throw new InvalidOperationException("The server does not listen on port " + port);
        }

        readonly IPlasticProtocolServer mServer;
        readonly IPlasticProtocolServer mSslServer;
    }
}
