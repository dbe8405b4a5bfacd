/*
 * Serves a single request, GetObjectsDataFromCacheHandler. It reads a server value, repository id,
 * revision ids, types and segments, passes them to an ICacheHandler, and returns the resulting
 * DataPacket in a DataPacketMessage. Unlike BranchHandlerStub, it sets no log repository id and
 * takes nothing from the call context.
 */
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using Codice.Utils;
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    internal class CacheHandlerStub : IStub
    {
        internal CacheHandlerStub(ICacheHandler handler)
        {
            mCacheHandler = handler;
        }

        public bool Handles(PlasticMethods method)
        {
            // Handles and the switch in ProcessMessage agree on exactly one method. Every other
            // value yields false here and null there.
            return PlasticMethods.GetObjectsDataFromCacheHandler == method;
        }

        public INetworkMessage ProcessMessage(
            PlasticMethods method,
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            switch (method)
            {
                case PlasticMethods.GetObjectsDataFromCacheHandler:
                    return GetObjectsData(reader, finished);
            }

            return null;
        }

        INetworkMessage GetObjectsData(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetObjectsDataFromCacheHandlerMessage request =
                new GetObjectsDataFromCacheHandlerMessage();
            request.Deserialize(reader);

            // Notify follows the full read and comes before the cache handler is called, matching
            // the order used in BranchHandlerStub.
            finished.Notify();

            Codice.CM.Common.Serialization.DataPacket data =
                mCacheHandler.GetObjectsData(request.Server,
                request.RepId, request.RevIds, request.Types, request.Segments);

            DataPacketMessage message_response = new DataPacketMessage();
            message_response.DataPacket = data;

            return message_response;
        }

        Codice.CM.Interfaces.ICacheHandler mCacheHandler;
    }
}
