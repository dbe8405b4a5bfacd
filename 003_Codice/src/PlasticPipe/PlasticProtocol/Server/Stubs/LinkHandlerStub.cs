/*
 * Serves link queries on the server for the method codes from GetLinkInfo through GetLinkList.
 * Handles reports whether a code falls in that range, and ProcessMessage sends the code to one of
 * three private methods. Each of these methods deserializes its request message from the reader
 * and calls finished.Notify(). It then calls IServerLinkHandler with the numeric organization id
 * plus the transaction, user and machine name from CmCallContext.Current, and wraps the result in
 * a response message.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    internal class LinkHandlerStub : IStub
    {
        internal LinkHandlerStub(
            IServerLinkHandler handler,
            IGetOrganizationId getOrganizationId)
        {
            mLinkHandler = handler;
            mGetOrganizationId = getOrganizationId;

            // The range is inclusive and follows enum order, so every PlasticMethods value
            // declared between GetLinkInfo and GetLinkList counts as handled, not only the three
            // in the switch.
            mMethodRange = new MethodRange();
            mMethodRange.Begin = PlasticMethods.GetLinkInfo;
            mMethodRange.End = PlasticMethods.GetLinkList;
        }

        public bool Handles(PlasticMethods method)
        {
            return mMethodRange.Contains(method);
        }

        public INetworkMessage ProcessMessage(
            PlasticMethods method, PlasticBinaryReader reader, IStubReadFinished finished)
        {
            switch (method)
            {
                case PlasticMethods.GetLinkInfo:
                    return GetLinkInfo(reader, finished);

                case PlasticMethods.GetLinkInfoByName:
                    return GetLinkInfoByName(reader, finished);

                case PlasticMethods.GetLinkList:
                    return GetLinkList(reader, finished);
            }

            // Reached for any code without a case, including a code that Handles accepted because
            // it lies inside the range.
            return null;
        }

        INetworkMessage GetLinkInfo(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetLinkInfoMessage request = new GetLinkInfoMessage();
            request.Deserialize(reader);

            // Notify comes after the request is fully deserialized and before the handler runs;
            // the reader is not read again after this point.
            finished.Notify();

            // mGetOrganizationId turns the organization from the call context into its numeric id;
            // every method in this stub passes that id plus the same three context values.
            var info = mLinkHandler.GetLinkInfo(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.RepId,
                request.LinkId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            LinkInfoResponseMessage response = new LinkInfoResponseMessage();
            response.LinkInfo = info;
            return response;
        }

        /// <summary>
        /// Same flow as GetLinkInfo, but the link is found by LinkName instead of LinkId.
        /// </summary>
        INetworkMessage GetLinkInfoByName(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetLinkInfoByNameMessage request = new GetLinkInfoByNameMessage();
            request.Deserialize(reader);

            finished.Notify();

            var info = mLinkHandler.GetLinkInfoByName(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.RepId,
                request.LinkName,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            LinkInfoResponseMessage response = new LinkInfoResponseMessage();
            response.LinkInfo = info;
            return response;
        }

        INetworkMessage GetLinkList(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetLinkListMessage request = new GetLinkListMessage();
            request.Deserialize(reader);

            finished.Notify();

            var infos = mLinkHandler.GetLinkList(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.RepId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            // The whole list for the repository goes back in one array message.
            LinkInfoArrayResponseMessage response = new LinkInfoArrayResponseMessage();
            response.LinkInfoArray = infos;

            return response;
        }

        MethodRange mMethodRange;
        IGetOrganizationId mGetOrganizationId;
        IServerLinkHandler mLinkHandler;
    }
}
