/*
 * Thread-safe cache that records whether each server supports SSL, keyed by the server's
 * FullFormedUrl.
 */
using Codice.CM.Common;
using System.Collections.Generic;
using static PlasticPipe.PlasticProtocol.Client.ClientTransport;

namespace PlasticPipe.PlasticProtocol.Client
{
    public class SslSupportedByServer : ClientTransport.ISslSupportByServer
    {
        ClientTransport.SslSupportedByServer ClientTransport.ISslSupportByServer.Get(PlasticServer server)
        {
            lock (mLock)
            {
                ClientTransport.SslSupportedByServer support;
                // A server that was never recorded reports Unknown rather than a yes or no.
                if (mSupport.TryGetValue(server.FullFormedUrl, out support))
                    return support;

                return ClientTransport.SslSupportedByServer.Unknown;
            }
        }

        void ClientTransport.ISslSupportByServer.Set(PlasticServer server, ClientTransport.SslSupportedByServer support)
        {
            lock (mLock)
            {
                // Indexer assignment adds a new entry or overwrites an existing one, so a later
                // Set replaces the earlier answer for the same URL.
                mSupport[server.FullFormedUrl] = support;
            }
        }

        private Dictionary<string, ClientTransport.SslSupportedByServer> mSupport = new Dictionary<string, ClientTransport.SslSupportedByServer>();
        private object mLock = new object();
    }
}
