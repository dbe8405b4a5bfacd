/*
 * Turns incoming branch requests into calls on a server branch handler and wraps each result as a
 * network message. ProcessMessage picks a private method by its PlasticMethods value. Each method
 * reads its own request type from the reader, calls finished.Notify, tags logging with the
 * repository id, and then calls the handler. The handler gets an organization id resolved from the
 * current call context, plus that context's transaction, user and machine name. Results go back as
 * a BranchInfo, a list or array of them, a bool, or an empty VoidMessage, and the only state is
 * set once in the constructor.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;
using Codice.Utils;
using PlasticPipe.PlasticProtocol.Messages;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    /// <summary>
    /// Holds no per-request state: every field is readonly and set in the constructor. Each request
    /// draws its caller details from CmCallContext.Current at the moment it is processed.
    /// </summary>
    internal class BranchHandlerStub : IStub
    {
        internal BranchHandlerStub(
            IServerBranchHandler handler,
            IGetOrganizationId getOrganizationId)
        {
            mBranchHandler = handler;
            mGetOrganizationId = getOrganizationId;

            // The range bounds are the first and last cases of the switch in ProcessMessage, and
            // Handles answers from this range alone. If MethodRange.Contains admits a value
            // between the bounds that has no case below, ProcessMessage returns null for it.
            mMethodRange = new MethodRange();
            mMethodRange.Begin = PlasticMethods.CreateBranch;
            mMethodRange.End = PlasticMethods.UnhideBranches;
        }

        /// <summary>
        /// Decides whether this stub owns a method by consulting only mMethodRange, never the
        /// switch in ProcessMessage, so the two must be kept in step when methods are added.
        /// </summary>
        public bool Handles(PlasticMethods method)
        {
            return mMethodRange.Contains(method);
        }

        public INetworkMessage ProcessMessage(
            PlasticMethods method,
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            // Fifteen cases, one per private method below. Any other value falls through to the
            // final return null instead of throwing.
            switch (method)
            {
                case PlasticMethods.CreateBranch:
                    return CreateBranch(reader, finished);

                case PlasticMethods.CreateBranchWithUtcTicks:
                    return CreateBranchWithUtcTicks(reader, finished);

                case PlasticMethods.CheckBranchExists:
                    return CheckBranchExists(reader, finished);

                case PlasticMethods.DeleteBranch:
                    return DeleteBranch(reader, finished);

                case PlasticMethods.RenameBranch:
                    return RenameBranch(reader, finished);

                case PlasticMethods.GetBranchInfoByGuid:
                    return GetBranchInfoByGuid(reader, finished);

                case PlasticMethods.GetBranchInfoById:
                    return GetBranchInfoById(reader, finished);

                case PlasticMethods.GetBranchInfos:
                    return GetBranchInfos(reader, finished);

                case PlasticMethods.GetBranchInfoByName:
                    return GetBranchInfoByName(reader, finished);

                case PlasticMethods.GetBranchList:
                    return GetBranchList(reader, finished);

                case PlasticMethods.GetMainBranch:
                    return GetMainBranch(reader, finished);

                case PlasticMethods.UpdateBranchHead:
                    return UpdateBranchHead(reader, finished);

                case PlasticMethods.IsBranchEmpty:
                    return IsBranchEmpty(reader, finished);

                case PlasticMethods.HideBranches:
                    return HideBranches(reader, finished);

                case PlasticMethods.UnhideBranches:
                    return UnhideBranches(reader, finished);
            }

            return null;
        }

        /// <summary>
        /// The reference pattern for every method below: build an empty request, fill it from the
        /// reader, notify, set the log repository id, call the handler, and wrap its result.
        /// </summary>
        INetworkMessage CreateBranch(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            CreateBranchMessage request = new CreateBranchMessage();
            request.Deserialize(reader);

            // Notify comes right after Deserialize and before any handler work. From this point on
            // the method never touches the reader again.
            finished.Notify();

            // Here the repository id is read from the deserialized BranchInfo rather than a
            // separate field. A null BranchInfo after Deserialize would throw on this line before
            // the handler is reached.
            LogInit.SetRepId(request.BranchInfo.RepId);

            // The first argument, repeated in every method, maps the call context's organization
            // to an id through mGetOrganizationId. Only the create paths also pass the author, and
            // the handler's returned branch, not the request object, is sent back.
            BranchInfo branchInfo = mBranchHandler.CreateBranch(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.BranchInfo,
                CmCallContext.Current.GetAuthor(),
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            BranchInfoResponseMessage message_response = new BranchInfoResponseMessage();
            message_response.BranchInfo = branchInfo;

            return message_response;
        }

        /// <summary>
        /// Same flow as CreateBranch, but it uses a different request type and forwards
        /// request.UtcTimeTicks as the third argument to a CreateBranch overload that takes an
        /// explicit time value.
        /// </summary>
        INetworkMessage CreateBranchWithUtcTicks(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            CreateBranchWithUtcTimeTicksMessage request = new CreateBranchWithUtcTimeTicksMessage();
            request.Deserialize(reader);

            finished.Notify();

            LogInit.SetRepId(request.BranchInfo.RepId);

            BranchInfo branchInfo = mBranchHandler.CreateBranch(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.BranchInfo,
                request.UtcTimeTicks,
                CmCallContext.Current.GetAuthor(),
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            BranchInfoResponseMessage message_response = new BranchInfoResponseMessage();
            message_response.BranchInfo = branchInfo;

            return message_response;
        }

        /// <summary>
        /// Identifies the branch by a whole BranchInfo, as the create paths do, and returns only
        /// the handler's bool inside a BoolResponseMessage.
        /// </summary>
        INetworkMessage CheckBranchExists(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            CheckBranchExistsMessage request = new CheckBranchExistsMessage();
            request.Deserialize(reader);

            finished.Notify();

            LogInit.SetRepId(request.BranchInfo.RepId);

            bool exists = mBranchHandler.CheckBranchExists(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.BranchInfo,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            BoolResponseMessage message_response = new BoolResponseMessage();
            message_response.Response = exists;

            return message_response;
        }

        /// <summary>
        /// Unlike the BranchInfo-based requests, the repository and branch arrive as separate ids.
        /// request.Options is forwarded untouched, and an empty VoidMessage is returned whenever
        /// the handler call completes without throwing.
        /// </summary>
        INetworkMessage DeleteBranch(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            DeleteBranchMessage request = new DeleteBranchMessage();
            request.Deserialize(reader);

            finished.Notify();

            LogInit.SetRepId(request.RepId);

            mBranchHandler.DeleteBranch(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.RepId, request.BranchId, request.Options,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            VoidMessage message_response = new VoidMessage();

            return message_response;
        }

        /// <summary>
        /// Returns a VoidMessage, so the renamed branch is not echoed back. A caller that needs its
        /// updated info has to query again, for example through GetBranchInfoById.
        /// </summary>
        INetworkMessage RenameBranch(
            PlasticBinaryReader reader,
            IStubReadFinished finished
        )
        {
            RenameBranchMessage request = new RenameBranchMessage();
            request.Deserialize(reader);

            finished.Notify();

            LogInit.SetRepId(request.RepId);

            mBranchHandler.RenameBranch(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.RepId, request.BranchId, request.NewName,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            VoidMessage message_response = new VoidMessage();

            return message_response;
        }

        /// <summary>
        /// Calls one overload of mBranchHandler.GetBranchInfo. The compiler chooses it from the
        /// type of the third argument: request.GUID here, request.BranchId in GetBranchInfoById.
        /// </summary>
        INetworkMessage GetBranchInfoByGuid(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetBranchInfoByGuidMessage request = new GetBranchInfoByGuidMessage();
            request.Deserialize(reader);

            finished.Notify();

            LogInit.SetRepId(request.RepId);

            BranchInfo branchInfo = mBranchHandler.GetBranchInfo(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.RepId,
                request.GUID,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            // Whatever the handler returns, null included, is placed in the response unchanged.
            BranchInfoResponseMessage message_response = new BranchInfoResponseMessage();
            message_response.BranchInfo = branchInfo;

            return message_response;
        }

        /// <summary>
        /// Same shape as GetBranchInfoByGuid, but the branch is located by its numeric id within
        /// request.RepId.
        /// </summary>
        INetworkMessage GetBranchInfoById(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetBranchInfoByIdMessage request = new GetBranchInfoByIdMessage();
            request.Deserialize(reader);

            finished.Notify();

            LogInit.SetRepId(request.RepId);

            BranchInfo branchInfo = mBranchHandler.GetBranchInfo(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.RepId,
                request.BranchId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            BranchInfoResponseMessage message_response = new BranchInfoResponseMessage();
            message_response.BranchInfo = branchInfo;

            return message_response;
        }

        /// <summary>
        /// Batch lookup by request.BranchIds. The handler's List&lt;BranchInfo&gt; goes into a
        /// BranchInfoListResponseMessage, whereas GetBranchList below returns an array and uses a
        /// different response type.
        /// </summary>
        INetworkMessage GetBranchInfos(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetBranchInfosMessage request = new GetBranchInfosMessage();
            request.Deserialize(reader);

            finished.Notify();

            LogInit.SetRepId(request.RepId);

            List<BranchInfo> branchInfos = mBranchHandler.GetBranchInfos(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.RepId, request.BranchIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            BranchInfoListResponseMessage message_response = new BranchInfoListResponseMessage();
            message_response.BranchInfoList = branchInfos;

            return message_response;
        }

        /// <summary>
        /// The lookup is by request.BranchName within request.RepId. Any handling of an unknown
        /// name is left entirely to the handler.
        /// </summary>
        INetworkMessage GetBranchInfoByName(
           PlasticBinaryReader reader,
           IStubReadFinished finished)
        {
            GetBranchInfoByNameMessage request = new GetBranchInfoByNameMessage();
            request.Deserialize(reader);

            finished.Notify();

            LogInit.SetRepId(request.RepId);

            BranchInfo branchInfo = mBranchHandler.GetBranchInfoByName(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.RepId,
                request.BranchName,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            BranchInfoResponseMessage message_response = new BranchInfoResponseMessage();
            message_response.BranchInfo = branchInfo;

            return message_response;
        }

        /// <summary>
        /// Takes only the repository id from the request and returns the handler's array as it is,
        /// inside a BranchInfoArrayResponseMessage.
        /// </summary>
        INetworkMessage GetBranchList(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetBranchListMessage request = new GetBranchListMessage();
            request.Deserialize(reader);

            finished.Notify();

            LogInit.SetRepId(request.RepId);

            BranchInfo[] branches = mBranchHandler.GetBranchList(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.RepId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            BranchInfoArrayResponseMessage message_response = new BranchInfoArrayResponseMessage();
            message_response.BranchInfoArray = branches;

            return message_response;
        }

        /// <summary>
        /// Needs only the repository id. Which branch counts as main is decided by the handler, and
        /// the result is wrapped like the single-branch lookups.
        /// </summary>
        INetworkMessage GetMainBranch(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetMainBranchMessage request = new GetMainBranchMessage();
            request.Deserialize(reader);

            finished.Notify();

            LogInit.SetRepId(request.RepId);

            BranchInfo branchInfo = mBranchHandler.GetMainBranch(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.RepId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            BranchInfoResponseMessage message_response = new BranchInfoResponseMessage();
            message_response.BranchInfo = branchInfo;

            return message_response;
        }

        /// <summary>
        /// Repository, branch and changeset ids go straight to the handler, and the reply carries
        /// no data, so success is signalled only by getting a VoidMessage back.
        /// </summary>
        INetworkMessage UpdateBranchHead(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            UpdateBranchHeadMessage request = new UpdateBranchHeadMessage();
            request.Deserialize(reader);

            finished.Notify();

            LogInit.SetRepId(request.RepId);

            mBranchHandler.UpdateBranchHead(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.RepId, request.BranchId, request.ChangesetId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            VoidMessage message_response = new VoidMessage();

            return message_response;
        }

        /// <summary>
        /// The branch is named by repository and branch id, as in DeleteBranch, and the handler's
        /// answer travels back in a BoolResponseMessage.
        /// </summary>
        INetworkMessage IsBranchEmpty(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            IsBranchEmptyMessage request = new IsBranchEmptyMessage();
            request.Deserialize(reader);

            finished.Notify();

            LogInit.SetRepId(request.RepId);

            bool res = mBranchHandler.IsBranchEmpty(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.RepId, request.BranchId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            BoolResponseMessage message_response = new BoolResponseMessage();
            message_response.Response = res;

            return message_response;
        }

        /// <summary>
        /// Takes a repository id plus a collection of branch ids, like GetBranchInfos, and returns
        /// a fresh VoidMessage directly rather than through a local variable.
        /// </summary>
        INetworkMessage HideBranches(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            HideBranchesMessage request = new HideBranchesMessage();
            request.Deserialize(reader);

            finished.Notify();

            LogInit.SetRepId(request.RepId);

            mBranchHandler.HideBranches(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.RepId, request.BranchIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Mirror of HideBranches, with the same request shape and the same empty reply; only the
        /// handler method it calls differs.
        /// </summary>
        INetworkMessage UnhideBranches(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            UnhideBranchesMessage request = new UnhideBranchesMessage();
            request.Deserialize(reader);

            finished.Notify();

            LogInit.SetRepId(request.RepId);

            mBranchHandler.UnhideBranches(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                request.RepId, request.BranchIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Every request method uses both collaborators: this one performs the operation, and
        /// mGetOrganizationId supplies its first argument.
        /// </summary>
        readonly IServerBranchHandler mBranchHandler;
        readonly IGetOrganizationId mGetOrganizationId;

        readonly MethodRange mMethodRange;
    }
}
