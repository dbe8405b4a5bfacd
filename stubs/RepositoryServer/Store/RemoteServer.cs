// STAND-IN: how the stand-in repository server (stubs/RepositoryServer) calls another repository
// server in a push or fetch: the project's own client proxies over its own transport, with the
// credentials that the client handed over for that server. The stand-in listens on the loopback
// only, so a server named by this machine's name (as the client names the other end) is reached
// as localhost.
using System;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.Utils;
using PlasticPipe;
using PlasticPipe.Client;
using PlasticPipe.PlasticProtocol.Client;
using PlasticPipe.PlasticProtocol.Client.Proxies;
using PlasticPipe.PlasticProtocol.Messages;

namespace Stubs.RepositoryServer
{
    public class RemoteServer : IInvokeMethod
    {
        public RemoteServer(string server, Credentials credentials)
        {
            int colon = server.LastIndexOf(':');
            if (colon > 0 && string.Equals(server.Substring(0, colon), CmEnvironment.MachineName,
                    StringComparison.OrdinalIgnoreCase))
                server = "localhost" + server.Substring(colon);

            mCredentials = credentials;
            mTransport = ClientTransport.Create(new SslSupportedByServer(),
                new CallContextMsgSupportByServer(), null, false,
                new ClientTransport.ClientSideNegotiateActiveDirectory(), new DnsResolveNameToIp(),
                0, null, new InUseConnections());
            PlasticServer plasticServer = new BuildPlasticServer().FromString(server);
            Replication = ProxyCreator.Create<IReplicationHandler>(plasticServer, this);
            Items = ProxyCreator.Create<IItemHandler>(plasticServer, this);
        }

        public readonly IReplicationHandler Replication;
        public readonly IItemHandler Items;

        void IInvokeMethod.Invoke(
            PlasticServer plasticServer, PlasticMethods method, INetworkMessage msg, INetworkMessage response)
        {
            mTransport.InvokeMethod(plasticServer, method, mCredentials, msg, response);
        }

        ulong IInvokeMethod.GetSentBytes()
        {
            return mTransport.GetSentBytes();
        }

        ulong IInvokeMethod.GetRecvBytes()
        {
            return mTransport.GetRecvBytes();
        }

        readonly Credentials mCredentials;
        readonly ClientTransport mTransport;
    }
}
