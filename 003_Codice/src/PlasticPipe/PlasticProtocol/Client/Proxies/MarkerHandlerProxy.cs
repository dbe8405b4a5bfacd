/*
 * Client-side marker handler that maps each marker operation to one Plastic protocol request, sent
 * through an injected invoker to a fixed server. Every method builds a request message carrying
 * the repository id plus the operation's arguments. It passes that message with a response object
 * to Invoke and returns whatever the response holds. Lookups and creation return MarkerInfo or an
 * array, and CheckMarkerExists returns a bool. Delete, rename and changeset marking use a
 * VoidMessage and return nothing. None of these calls retry on a version mismatch.
 */
using Codice.CM.Interfaces;
using Codice.CM.Common;

using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    public class MarkerHandlerProxy :
        IMarkerHandler,
        IPlasticProtocolProxy
    {
        public MarkerHandlerProxy(PlasticServer server, IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        /// <summary>
        /// Asks the server whether the described marker exists and returns the flag read from the
        /// BoolResponseMessage.
        /// </summary>
        bool IMarkerHandler.CheckMarkerExists(RepId repId, MarkerInfo mkInfo)
        {
            CheckMarkerExistsMessage message = new CheckMarkerExistsMessage();
            message.RepId = repId;
            message.MarkerInfo = mkInfo;

            BoolResponseMessage response = new BoolResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.CheckMarkerExists,
                message, response);

            return response.Response;
        }

        /// <summary>
        /// Returns the MarkerInfo read from the response, not the argument that was sent.
        /// </summary>
        MarkerInfo IMarkerHandler.CreateMarker(RepId repId, MarkerInfo mkInfo)
        {
            CreateMarkerMessage message = new CreateMarkerMessage();
            message.RepId = repId;
            message.MarkerInfo = mkInfo;

            MarkerInfoResponseMessage response = new MarkerInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.CreateMarker,
                message, response);

            return response.MarkerInfo;
        }

        /// <summary>
        /// Overload that also sends a creation time as UTC ticks; it goes through its own protocol
        /// method, CreateMarkerWithUtcTimeTicks, rather than the plain CreateMarker request.
        /// </summary>
        MarkerInfo IMarkerHandler.CreateMarker(
            RepId repId, MarkerInfo mkInfo, ulong utcTimeTicks)
        {
            CreateMarkerWithUtcTimeTicksMessage message = new CreateMarkerWithUtcTimeTicksMessage();
            message.RepId = repId;
            message.MarkerInfo = mkInfo;
            message.UtcTimeTicks = utcTimeTicks;

            MarkerInfoResponseMessage response = new MarkerInfoResponseMessage();

            mInvokeMethod.Invoke(
                mServer, PlasticMethods.CreateMarkerWithUtcTimeTicks,
                message, response);

            return response.MarkerInfo;
        }

        /// <summary>
        /// Deletion is addressed by numeric marker id, not by name; the VoidMessage response
        /// carries no result.
        /// </summary>
        void IMarkerHandler.DeleteMarker(RepId repId, long markerId)
        {
            DeleteMarkerMessage message = new DeleteMarkerMessage();
            message.RepId = repId;
            message.MarkerId = markerId;

            VoidMessage response = new VoidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.DeleteMarker, message, response);        
        }

        /// <summary>
        /// Renaming also goes by id, so the marker id stays the same and only the new name travels
        /// in the request.
        /// </summary>
        void IMarkerHandler.RenameMarker(RepId repId, long markerId, string newName)
        {
            RenameMarkerMessage message = new RenameMarkerMessage();
            message.RepId = repId;
            message.MarkerId = markerId;
            message.NewName = newName;

            VoidMessage response = new VoidMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.RenameMarker,
                message, response);        
        }

        /// <summary>
        /// Sends the marker id and the changeset id together in one MarkChangeset request; no
        /// result is read back.
        /// </summary>
        void IMarkerHandler.MarkChangeset(RepId repId, long markerId, long csetId)
        {
            MarkChangesetMessage message = new MarkChangesetMessage();
            message.RepId = repId;
            message.MarkerId = markerId;
            message.CsetId = csetId;

            VoidMessage response = new VoidMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.MarkChangeset,
                message, response);        
        }

        /// <summary>
        /// Lookup by id; GetMarkerInfoByName is the by-name counterpart and returns through the
        /// same response type.
        /// </summary>
        MarkerInfo IMarkerHandler.GetMarkerInfo(RepId repId, long markerId)
        {
            GetMarkerInfoMessage message = new GetMarkerInfoMessage();
            message.RepId = repId;
            message.MarkerId = markerId;

            MarkerInfoResponseMessage response = new MarkerInfoResponseMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetMarkerInfo,
                message, response);

            return response.MarkerInfo;
        }

        MarkerInfo IMarkerHandler.GetMarkerInfoByName(RepId repId, string markerName)
        {
            GetMarkerInfoByNameMessage message = new GetMarkerInfoByNameMessage();
            message.RepId = repId;
            message.MarkerName = markerName;

            MarkerInfoResponseMessage response = new MarkerInfoResponseMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetMarkerInfoByName,
                message, response);

            return response.MarkerInfo;
        }

        /// <summary>
        /// Returns the whole array held by the response for the given repository.
        /// </summary>
        MarkerInfo[] IMarkerHandler.GetMarkerList(RepId repId)
        {
            GetMarkerListMessage message = new GetMarkerListMessage();
            message.RepId = repId;

            MarkerInfoListResponseMessage response = new MarkerInfoListResponseMessage();
            mInvokeMethod.Invoke(
                mServer, PlasticMethods.GetMarkerList,
                message, response);

            return response.MarkerInfoList;
        }

        /// <summary>
        /// Exposes the invoker shared by all marker requests.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        PlasticServer mServer;
        IInvokeMethod mInvokeMethod;
    }
}
