/*
 * Client-side ICacheHandler that asks a PlasticServer, through the given IInvokeMethod, for the
 * data of a set of revisions and returns it as a DataPacket. If the server rejects the message
 * version, the same request is sent once more at version 0 with a new response object.
 */
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using PlasticPipe.PlasticProtocol.Client;
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    public class CacheHandlerProxy : ICacheHandler, IPlasticProtocolProxy
    {
        public CacheHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        DataPacket ICacheHandler.GetObjectsData(
            string server, Codice.CM.Common.RepId repId,
            long[] revIds, Codice.CM.Common.EnumDataType[] types, ulong[] segments)
        {
            GetObjectsDataFromCacheHandlerMessage requestMessage =
                new GetObjectsDataFromCacheHandlerMessage();
            // server is sent as a field of the message, while the call itself always goes to
            // mServer.
            requestMessage.Server = server;
            requestMessage.RepId = repId;
            requestMessage.RevIds = revIds;
            requestMessage.Types = types;
            requestMessage.Segments = segments;

            try
            {
                DataPacketMessage responseMessage = new DataPacketMessage();

                mInvokeMethod.Invoke(mServer, PlasticMethods.GetObjectsDataFromCacheHandler,
                    requestMessage, responseMessage);

                return responseMessage.DataPacket;
            }
            catch (MethodVersion.MethodVersionNotSupportedException)
            {
                DataPacketMessage responseMessage = new DataPacketMessage();

                // fall back to v0 for old servers
                requestMessage.Version = 0;

                mInvokeMethod.Invoke(mServer, PlasticMethods.GetObjectsDataFromCacheHandler,
                    requestMessage, responseMessage);

                return responseMessage.DataPacket;
            }
        }

        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        PlasticServer mServer;
        IInvokeMethod mInvokeMethod;
    }
}
