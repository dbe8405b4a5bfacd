/*
 * Exposes marker operations on the server: an existence check, creation with or without a
 * client-supplied UTC time, deletion, renaming, attaching to a changeset, lookup by id or by name,
 * and listing per repository. ProcessMessage maps each code in the CheckMarkerExists–GetMarkerList
 * range to a private method. Each of these builds its request message, deserializes it from the
 * reader, calls finished.Notify(), and calls IServerMarkerHandler with the numeric organization id
 * and the transaction, user and machine name from CmCallContext.Current. Operations with no result
 * return VoidMessage; queries return a bool, a single MarkerInfo or a list.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    internal class MarkerHandlerStub : IStub
    {
        internal MarkerHandlerStub(
            IServerMarkerHandler handler,
            IGetOrganizationId getOrganizationId)
        {
            mMarkerHandler = handler;
            mGetOrganizationId = getOrganizationId;

            // Inclusive and based on enum order: any code declared between CheckMarkerExists and
            // GetMarkerList passes Handles, even if the switch below has no case for it.
            mMethodRange = new MethodRange();
            mMethodRange.Begin = PlasticMethods.CheckMarkerExists;
            mMethodRange.End = PlasticMethods.GetMarkerList;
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
                case PlasticMethods.CheckMarkerExists:
                    return CheckMarkerExists(reader, finished);

                case PlasticMethods.CreateMarker:
                    return CreateMarker(reader, finished);

                case PlasticMethods.CreateMarkerWithUtcTimeTicks:
                    return CreateMarkerWithUtcTimeTicks(reader, finished);

                case PlasticMethods.DeleteMarker:
                    return DeleteMarker(reader, finished);

                case PlasticMethods.RenameMarker:
                    return RenameMarker(reader, finished);

                case PlasticMethods.MarkChangeset:
                    return MarkChangeset(reader, finished);

                case PlasticMethods.GetMarkerInfo:
                    return GetMarkerInfo(reader, finished);

                case PlasticMethods.GetMarkerInfoByName:
                    return GetMarkerInfoByName(reader, finished);

                case PlasticMethods.GetMarkerList:
                    return GetMarkerList(reader, finished);
            }

            // Codes that pass Handles but match no case end here with null.
            return null;
        }

        INetworkMessage CheckMarkerExists(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CheckMarkerExistsMessage request = new CheckMarkerExistsMessage();
            request.Deserialize(reader);

            finished.Notify();

            // The check takes a whole MarkerInfo from the request, not an id, and the handler's
            // bool is sent back unchanged in a BoolResponseMessage.
            bool checked_ = mMarkerHandler.CheckMarkerExists(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.RepId,
                request.MarkerInfo,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            BoolResponseMessage response = new BoolResponseMessage();
            response.Response = checked_;

            return response;
        }

        INetworkMessage CreateMarker(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CreateMarkerMessage request = new CreateMarkerMessage();
            request.Deserialize(reader);

            finished.Notify();

            // Creation passes GetAuthor() from the call context as well as GetUser(), so author
            // and user reach the handler as separate arguments; the MarkerInfo the handler returns
            // is what the client gets back.
            var markerInfo = mMarkerHandler.CreateMarker(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.RepId,
                request.MarkerInfo,
                CmCallContext.Current.GetAuthor(),
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            MarkerInfoResponseMessage response = new MarkerInfoResponseMessage();
            response.MarkerInfo = markerInfo;

            return response;
        }

        INetworkMessage CreateMarkerWithUtcTimeTicks(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CreateMarkerWithUtcTimeTicksMessage request = new CreateMarkerWithUtcTimeTicksMessage();
            request.Deserialize(reader);

            finished.Notify();

            // Differs from CreateMarker only by calling the overload that takes
            // request.UtcTimeTicks, so the client supplies a time in UTC ticks with the request;
            // the reply type is the same.
            MarkerInfo markerInfo = mMarkerHandler.CreateMarker(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.RepId,
                request.MarkerInfo,
                request.UtcTimeTicks,
                CmCallContext.Current.GetAuthor(),
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            MarkerInfoResponseMessage response = new MarkerInfoResponseMessage();
            response.MarkerInfo = markerInfo;

            return response;
        }

        INetworkMessage DeleteMarker(
           PlasticBinaryReader reader, IStubReadFinished finished)
        {
            DeleteMarkerMessage request = new DeleteMarkerMessage();
            request.Deserialize(reader);

            finished.Notify();

            // Delete, rename and MarkChangeset identify the marker by MarkerId and reply with an
            // empty VoidMessage, so the client gets no marker data back.
            mMarkerHandler.DeleteMarker(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.RepId,
                request.MarkerId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage RenameMarker(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            RenameMarkerMessage request = new RenameMarkerMessage();
            request.Deserialize(reader);

            finished.Notify();

            // request.NewName is handed to the handler as received.
            mMarkerHandler.RenameMarker(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.RepId,
                request.MarkerId,
                request.NewName,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage MarkChangeset(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            MarkChangesetMessage request = new MarkChangesetMessage();
            request.Deserialize(reader);

            finished.Notify();

            // Both the marker id and the changeset id come from the request and are passed with
            // RepId.
            mMarkerHandler.MarkChangeset(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.RepId,
                request.MarkerId,
                request.CsetId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        INetworkMessage GetMarkerInfo(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetMarkerInfoMessage request = new GetMarkerInfoMessage();
            request.Deserialize(reader);

            finished.Notify();

            // Lookup by id and lookup by name both reply with MarkerInfoResponseMessage, so a
            // client reads the same reply type for either.
            var markerInfo = mMarkerHandler.GetMarkerInfo(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.RepId,
                request.MarkerId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            MarkerInfoResponseMessage response = new MarkerInfoResponseMessage();
            response.MarkerInfo = markerInfo;

            return response;
        }

        INetworkMessage GetMarkerInfoByName(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetMarkerInfoByNameMessage request = new GetMarkerInfoByNameMessage();
            request.Deserialize(reader);

            finished.Notify();

            // Same flow as GetMarkerInfo, with MarkerName in place of MarkerId.
            var markerInfo = mMarkerHandler.GetMarkerInfoByName(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.RepId,
                request.MarkerName,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            MarkerInfoResponseMessage response = new MarkerInfoResponseMessage();
            response.MarkerInfo = markerInfo;

            return response;
        }

        INetworkMessage GetMarkerList(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetMarkerListMessage request = new GetMarkerListMessage();
            request.Deserialize(reader);

            finished.Notify();

            var markerInfoList = mMarkerHandler.GetMarkerList(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.RepId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            // The handler's list for the repository goes back whole in one message.
            MarkerInfoListResponseMessage response = new MarkerInfoListResponseMessage();
            response.MarkerInfoList = markerInfoList;

            return response;
        }

        /// <summary>
        /// Set once in the constructor and shared by every request this stub processes.
        /// </summary>
        readonly IServerMarkerHandler mMarkerHandler;
        readonly IGetOrganizationId mGetOrganizationId;
        readonly MethodRange mMethodRange;
    }
}
