/*
 * Routes binary protocol requests for item, revision, changeset, tree, merge, diff, lock, bindings
 * and purge operations to an IServerItemHandler and wraps each result in a network response
 * message. ProcessMessage picks a private handler by method. Each handler deserializes its request
 * from the reader, calls finished.Notify, then calls the item handler. That call gets an
 * organization id resolved through IGetOrganizationId from CmCallContext.Current, plus the current
 * transaction, user and machine name from the same context. Many responses cap their Version to
 * the client's MaxResponseVersion and, below a per-message threshold, run a hash check tied to
 * that version. In an import context some handlers add flags to the request options before the
 * call.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Purge;
using Codice.Utils;
using Codice.CM.Interfaces;
using PlasticPipe.PlasticProtocol.Messages;
using PlasticPipe.PlasticProtocol.Messages.Serialization;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    /// <summary>
    /// The only state is the three fields assigned in the constructor, and nothing here reassigns
    /// them. Everything else a handler uses comes from its arguments or from CmCallContext.Current.
    /// Request data never lives longer than one ProcessMessage call.
    /// </summary>
    internal class ItemHandlerStub : IStub
    {
        /// <summary>
        /// Stores the item handler that does the real work and the resolver that turns the call
        /// context's organization into an id, then fixes the method range used by Handles. Neither
        /// argument is checked for null here. A null value would only fail later, inside a handler,
        /// on first use.
        /// </summary>
        internal ItemHandlerStub(
            IServerItemHandler handler,
            IGetOrganizationId getOrganizationId)
        {
            mItemHandler = handler;
            mGetOrganizationId = getOrganizationId;

            // The range is bounded by GetRevisionInfo and SetObjectsDataPacket. Handles consults
            // only this range, while ProcessMessage consults only its switch. A method added to
            // the switch therefore also has to fall inside these bounds for Handles to report it,
            // and a method inside the bounds with no case gets a null response.
            mMethodRange = new MethodRange();
            mMethodRange.Begin = PlasticMethods.GetRevisionInfo;
            mMethodRange.End = PlasticMethods.SetObjectsDataPacket;
        }

        /// <summary>
        /// Answers purely from the MethodRange built in the constructor, so what counts as handled
        /// depends on MethodRange.Contains and the two bounds. The switch in ProcessMessage plays
        /// no part in this answer.
        /// </summary>
        public bool Handles(PlasticMethods method)
        {
            return mMethodRange.Contains(method);
        }

        /// <summary>
        /// Dispatches one request to its handler, passing the reader and the read-finished callback
        /// through unchanged. The chosen handler owns the rest of the request: reading its body
        /// from the reader, signalling finished, calling the item handler and building the
        /// response. Exceptions from a handler are not caught here, so they reach the caller of
        /// ProcessMessage.
        /// </summary>
        public INetworkMessage ProcessMessage(
            PlasticMethods method, PlasticBinaryReader reader, IStubReadFinished finished)
        {
            // Most cases call a handler of the same name. The exceptions are LockItems, which goes
            // to LockExtendedItems, and the changeset lookups by number or guid, which go to
            // GetChangesetInfoByCsetNumber, GetChangesetsInfoByGuids and
            // GetChangesetsInfoByCsetNumber.
            switch(method)
            {
                case PlasticMethods.GetRevisionInfo: return GetRevisionInfo(reader, finished);
                case PlasticMethods.GetRevisionsInfo: return GetRevisionsInfo(reader, finished);

                case PlasticMethods.GetObjectData: return GetObjectData(reader, finished);
                case PlasticMethods.GetObjectsData: return GetObjectsData(reader, finished);
                case PlasticMethods.SetObjectData: return SetObjectData(reader, finished);
                case PlasticMethods.SetObjectsData: return SetObjectsData(reader, finished);
                case PlasticMethods.SetObjectsDataPacket: return SetObjectsDataPacket(reader, finished);

                case PlasticMethods.RemoveFilesData: return RemoveFilesData(reader, finished);

                case PlasticMethods.GetRevisionChildren: return GetRevisionChildren(reader, finished);

                case PlasticMethods.TryCheckIn: return TryCheckIn(reader, finished);
                case PlasticMethods.CheckIn: return CheckIn(reader, finished);
                case PlasticMethods.CheckInChangedTree: return CheckInChangedTree(reader, finished);

                case PlasticMethods.GetRevisionHistory: return GetRevisionHistory(reader, finished);
                case PlasticMethods.GetRevisionTree: return GetRevisionTree(reader, finished);

                case PlasticMethods.GetItemInfo: return GetItemInfo(reader, finished);
                case PlasticMethods.GetLastItemNames: return GetLastItemNames(reader, finished);

                case PlasticMethods.ChangeRevisionType: return ChangeRevisionType(reader, finished);

                case PlasticMethods.GetBranchExplorer: return GetBranchExplorer(reader, finished);

                case PlasticMethods.ExecuteSimpleQuery : return ExecuteSimpleQuery(reader, finished);
                case PlasticMethods.ExecuteSimpleQueries : return ExecuteSimpleQueries(reader, finished);
                case PlasticMethods.ExecuteQuery : return ExecuteQuery(reader, finished);

                case PlasticMethods.ResolveRevSpec : return ResolveRevSpec(reader, finished);

                case PlasticMethods.UpdateObject : return UpdateObject(reader, finished);

                case PlasticMethods.GetChangesetInfoByNumber: return GetChangesetInfoByCsetNumber(reader, finished);
                case PlasticMethods.GetChangesetInfoByGuid: return GetChangesetInfoByGuid(reader, finished);

                case PlasticMethods.CalculateMerge: return CalculateMerge(reader, finished);
                case PlasticMethods.MergeTo: return MergeTo(reader, finished);

                case PlasticMethods.GetAnnotate: return GetAnnotate(reader, finished);
                case PlasticMethods.GetAnnotateGraphForBranchDifferences: return GetAnnotateGraphForBranchDifferences(reader, finished);
                case PlasticMethods.GetAnnotateGraphForChangesetDifferences: return GetAnnotateGraphForChangesetDifferences(reader, finished);

                case PlasticMethods.ArchiveData: return ArchiveData(reader, finished);
                case PlasticMethods.UnarchiveData: return UnarchiveData(reader, finished);

                case PlasticMethods.GetFirstChangesetOnBranch: return GetFirstChangesetOnBranch(reader, finished);
                case PlasticMethods.GetParentChangesetForBranch: return GetParentChangesetForBranch(reader, finished);
                case PlasticMethods.GetLastChangesetOnBranch: return GetLastChangesetOnBranch(reader, finished);
                case PlasticMethods.GetNewestChangesetForRepository: return GetNewestChangesetForRepository(reader, finished);

                case PlasticMethods.GetChangesetTree: return GetChangesetTree(reader, finished);
                case PlasticMethods.GetChangesetCloakedTree: return GetChangesetCloakedTree(reader, finished);

                case PlasticMethods.GetLastChangesetTreeOnBranch: return GetLastChangesetTreeOnBranch(reader, finished);
                case PlasticMethods.GetLastChangesetCloakedTreeOnBranch: return GetLastChangesetCloakedTreeOnBranch(reader, finished);

                case PlasticMethods.GetChangesetTreeForRevision: return GetChangesetTreeForRevision(reader, finished);
                case PlasticMethods.GetChangesetTreeForRevisionByRevSpec: return GetChangesetTreeForRevisionByRevSpec(reader, finished);
                case PlasticMethods.GetChangesetCloakedTreeForRevisionByRevSpec: return GetChangesetCloakedTreeForRevisionByRevSpec(reader, finished);

                case PlasticMethods.GetPartialChangesetTree: return GetPartialChangesetTree(reader, finished);

                case PlasticMethods.GetNewRepositoryIds: return GetNewRepositoryIds(reader, finished);

                case PlasticMethods.Diff: return Diff(reader, finished);
                case PlasticMethods.DiffWithChanges: return DiffWithChanges(reader, finished);
                case PlasticMethods.SubtreeDiff: return SubtreeDiff(reader, finished);

                case PlasticMethods.MoveChangeset: return MoveChangeset(reader, finished);
                case PlasticMethods.DeleteChangeset: return DeleteChangeset(reader, finished);

                case PlasticMethods.ResetRepositoryDateIfEmpty: return ResetRepositoryDateIfEmpty(reader, finished);

                case PlasticMethods.GetChangesetsInfoByGuid: return GetChangesetsInfoByGuids(reader, finished);
                case PlasticMethods.GetChangesetsInfoByNumber: return GetChangesetsInfoByCsetNumber(reader, finished);

                case PlasticMethods.GetNotMergedHeadsOnBranch: return GetNotMergedHeadsOnBranch(reader, finished);
                case PlasticMethods.GetUnlinkedFromBaseChangesets: return GetUnlinkedFromBaseChangesets(reader, finished);
                case PlasticMethods.GetMergeLinks: return GetMergeLinks(reader, finished);

                case PlasticMethods.GetChangesetTreeForVirtualRevision: return GetChangesetTreeForVirtualRevision(reader, finished);

                case PlasticMethods.GetObjectGuids: return GetObjectGuids(reader, finished);

                case PlasticMethods.GetLockRule: return GetLockRule(reader, finished);
                case PlasticMethods.AddLockRule: return AddLockRule(reader, finished);

                case PlasticMethods.LockItems: return LockExtendedItems(reader, finished);
                case PlasticMethods.EditLockedItems: return EditLockedItems(reader, finished);

                case PlasticMethods.GetRevisionMerges: return GetRevisionMerges(reader, finished);

                case PlasticMethods.ListBindingsFiles: return ListBindingsFiles(reader, finished);
                case PlasticMethods.DownloadBindingsFiles: return DownloadBindingsFiles(reader, finished);
                case PlasticMethods.UploadBindingsFile: return UploadBindingsFile(reader, finished);

                case PlasticMethods.RegisterPurgeRequest: return RegisterPurgeRequest(reader, finished);
                case PlasticMethods.GetPurgeReport: return GetPurgeReport(reader, finished);
                case PlasticMethods.GetPurgeHistory: return GetPurgeHistory(reader, finished);
                case PlasticMethods.TryExecutePurge: return TryExecutePurge(reader, finished);
                case PlasticMethods.TryUnregisterPurgeRequest: return TryUnregisterPurgeRequest(reader, finished);
            }

            // Reached for any method without a case. In that path nothing is read from the reader
            // and finished.Notify is not called, so the request body stays unread.
            return null;
        }

        /// <summary>
        /// Shows the pattern most handlers follow. Deserialize the typed request, signal that
        /// reading is done, call the item handler with the organization and call-context values,
        /// and wrap the result. Then negotiate the response version down to what the client accepts
        /// and, for older versions, run the hash check.
        /// </summary>
        INetworkMessage GetRevisionInfo(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetRevisionInfoMessage message = new GetRevisionInfoMessage();
            message.Deserialize(reader);
            // Notify comes after Deserialize and before any handler work. The read-finished signal
            // is therefore raised as soon as the request bytes are consumed, even if the item
            // handler later runs long or throws.
            finished.Notify();

            // The organization id is resolved again on every call from
            // CmCallContext.Current.GetOrganization(), never cached in the stub. Transaction, user
            // and machine name likewise come from the per-call context, not from the request
            // message.
            RevisionInfo revisionInfo = mItemHandler.GetRevisionInfo(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.RevisionId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            RevisionInfoResponseMessage response = new RevisionInfoResponseMessage();
            // The response starts at whatever Version its constructor sets and is lowered to the
            // client's MaxResponseVersion, never raised. For example, if the response's own
            // version were 3 and the client sent 1, Math.Min gives 1. If the client sent 5, it
            // stays 3.
            response.Version = Math.Min(response.Version, message.MaxResponseVersion);
            response.RevisionInfo = revisionInfo;

            // Only negotiated versions below 3 are checked. Version 2 pairs with Xxhash128 and any
            // version below 2 with Sha1. For example, a client capped at 1 gets Sha1 passed to
            // AssertNoUnsupportedHash, while a version of 3 or more skips the check.
            if (response.Version < 3)
            {
                HashAlgorithmType expectedHash = response.Version >= 2 ?
                    HashAlgorithmType.Xxhash128 : HashAlgorithmType.Sha1;

                CheckHashesInResponse.AssertNoUnsupportedHash(response, expectedHash);
            }

            return response;
        }

        /// <summary>
        /// Batch form of GetRevisionInfo. It passes the request's list of revision ids in one call
        /// and returns the resulting list. Its version thresholds match the single-revision case:
        /// below 3 is checked, with 2 mapping to Xxhash128 and lower to Sha1.
        /// </summary>
        INetworkMessage GetRevisionsInfo(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetRevisionsInfoMessage message = new GetRevisionsInfoMessage();
            message.Deserialize(reader);
            finished.Notify();

            List<RevisionInfo> revisionInfos = mItemHandler.GetRevisionsInfo(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.RevisionIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            // The list from the item handler is stored in the response as is. No count or order
            // check against the requested ids is made here.
            RevisionInfoArrayResponseMessage response = new RevisionInfoArrayResponseMessage();
            response.Version = Math.Min(response.Version, message.MaxResponseVersion);
            response.RevisionInfos = revisionInfos;

            if (response.Version < 3)
            {
                HashAlgorithmType expectedHash = response.Version >= 2 ?
                    HashAlgorithmType.Xxhash128 : HashAlgorithmType.Sha1;

                CheckHashesInResponse.AssertNoUnsupportedHash(response, expectedHash);
            }

            return response;
        }

        /// <summary>
        /// Reads the data of one object: repository, object id, data type and segment go straight
        /// to the item handler. The returned DataPacket is wrapped without version negotiation or
        /// hash checking, since DataPacketMessage is given no Version here.
        /// </summary>
        INetworkMessage GetObjectData(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetObjectDataMessage message = new GetObjectDataMessage();
            message.Deserialize(reader);
            finished.Notify();

            DataPacket dataPacket = mItemHandler.GetObjectData(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.ObjId,
                message.DataType,
                message.Segment,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            DataPacketMessage response = new DataPacketMessage();
            response.DataPacket = dataPacket;
            return response;
        }

        /// <summary>
        /// Multi-object form of GetObjectData. RevIds, Types and Segments are separate collections
        /// passed as they arrive. The stub does not compare their lengths, so any pairing by
        /// position is left to the item handler.
        /// </summary>
        INetworkMessage GetObjectsData(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetObjectsDataMessage message = new GetObjectsDataMessage();
            message.Deserialize(reader);
            finished.Notify();

            DataPacket dataPacket = mItemHandler.GetObjectsData(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.RevIds,
                message.Types,
                message.Segments,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            // All requested objects come back in a single DataPacket rather than one response per
            // object.
            DataPacketMessage response = new DataPacketMessage();
            response.DataPacket = dataPacket;
            return response;
        }

        /// <summary>
        /// Writes one object's data and segment through the item handler. Success is reported only
        /// by returning a VoidMessage. A failure surfaces as an exception from the handler, which
        /// this method does not catch.
        /// </summary>
        INetworkMessage SetObjectData(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            SetObjectDataMessage message = new SetObjectDataMessage();
            message.Deserialize(reader);
            finished.Notify();

            mItemHandler.SetObjectData(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.ObjId,
                message.Data,
                message.Segment,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Multi-object form of SetObjectData. ObjIds, Data and Segments are forwarded together
        /// without any length check here, and the reply is a VoidMessage.
        /// </summary>
        INetworkMessage SetObjectsData(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            SetObjectsDataMessage message = new SetObjectsDataMessage();
            message.Deserialize(reader);
            finished.Notify();

            mItemHandler.SetObjectsData(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.ObjIds,
                message.Data,
                message.Segments,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Writes objects carried in a single Data payload. Unlike SetObjectsData there are no
        /// separate id or segment collections in the call, only the repository and the data.
        /// </summary>
        INetworkMessage SetObjectsDataPacket(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            SetObjectsDataPacketMessage message = new SetObjectsDataPacketMessage();
            message.Deserialize(reader);
            finished.Notify();

            mItemHandler.SetObjectsDataPacket(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.Data,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Removes stored data for the given object ids in a repository and answers with a
        /// VoidMessage. Nothing about which ids were actually removed comes back to the client.
        /// </summary>
        INetworkMessage RemoveFilesData(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            RemoveFilesDataMessage message = new RemoveFilesDataMessage();
            message.Deserialize(reader);
            finished.Notify();

            mItemHandler.RemoveFilesData(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.ObjIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Lists the children of one directory revision. The array from the item handler is placed
        /// in the response unchanged, with no version negotiation.
        /// </summary>
        INetworkMessage GetRevisionChildren(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetRevisionChildrenMessage message = new GetRevisionChildrenMessage();
            message.Deserialize(reader);
            finished.Notify();

            ChildItem[] childItems = mItemHandler.GetRevisionChildren(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.DirectoryRevisionId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            ChildItemArrayResponseMessage response = new ChildItemArrayResponseMessage();
            response.ChildItems = childItems;
            return response;
        }

        /// <summary>
        /// Runs a trial checkin and returns the exceptions the handler reports as an array, rather
        /// than throwing them. Which item handler method runs depends on the request's own Version,
        /// not on MaxResponseVersion.
        /// </summary>
        INetworkMessage TryCheckIn(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            TryCheckInMessage message = new TryCheckInMessage();
            message.Deserialize(reader);
            finished.Notify();

            // The choice depends on the request Version. For example, a request at version 2 goes
            // to TryCheckInLegacyHashSupport, while version 3 or higher goes to TryCheckIn. Both
            // receive the same arguments.
            CheckinException[] checkinExceptions = message.Version < 3 ?
                mItemHandler.TryCheckInLegacyHashSupport(
                    mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                    message.RepId,
                    message.BranchId,
                    message.ChangedTree,
                    message.TryCiSource,
                    message.Options,
                    CmCallContext.Current.GetCurrentTransaction(),
                    CmCallContext.Current.GetUser(),
                    CmCallContext.Current.GetMachineName()) :
                mItemHandler.TryCheckIn(
                    mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                    message.RepId,
                    message.BranchId,
                    message.ChangedTree,
                    message.TryCiSource,
                    message.Options,
                    CmCallContext.Current.GetCurrentTransaction(),
                    CmCallContext.Current.GetUser(),
                    CmCallContext.Current.GetMachineName());

            CheckInExceptionArrayResponseMessage response = new CheckInExceptionArrayResponseMessage();
            response.CheckInExceptionArray = checkinExceptions;
            return response;
        }

        /// <summary>
        /// Checks in from a root revision id and returns the CheckInResult. The author is taken
        /// from the call context, not from the request, and the response version is capped by the
        /// client's maximum.
        /// </summary>
        INetworkMessage CheckIn(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CheckInMessage message = new CheckInMessage();
            message.Deserialize(reader);
            finished.Notify();

            // In an import context the request options gain ForceUpdateHead and
            // SkipCheckMergeNeeded. The |= keeps every flag the client already set and only adds
            // these two, and the adjusted options are what the item handler receives.
            if (CmCallContext.Current.IsImportCtx())
            {
                message.Options |= CheckinOptions.ForceUpdateHead;
                message.Options |= CheckinOptions.SkipCheckMergeNeeded;
            }

            CheckInResult checkInResult = mItemHandler.CheckIn(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.BranchId,
                message.RootRevId,
                message.CiSource,
                message.Options,
                CmCallContext.Current.GetAuthor(),
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            CheckInResultResponseMessage response = new CheckInResultResponseMessage();
            response.Version = Math.Min(response.Version, message.MaxResponseVersion);
            response.CheckInResult = checkInResult;
            return response;
        }

        /// <summary>
        /// Checks in a changed tree sent by the client instead of a root revision id. It applies
        /// the same import-context flags as CheckIn before the call.
        /// </summary>
        INetworkMessage CheckInChangedTree(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CheckInChangedTreeMessage message = new CheckInChangedTreeMessage();
            message.Deserialize(reader);
            finished.Notify();

            if (CmCallContext.Current.IsImportCtx())
            {
                message.Options |= CheckinOptions.ForceUpdateHead;
                message.Options |= CheckinOptions.SkipCheckMergeNeeded;
            }

            // The legacy branch is chosen by MaxResponseVersion rather than by the request Version
            // as in TryCheckIn. For example, a client maximum of 1 selects
            // CheckInLegacyHashSupport, while 2 or more selects the CheckIn overload taking the
            // changed tree.
            CheckInResult checkInResult = message.MaxResponseVersion < 2 ?
                mItemHandler.CheckInLegacyHashSupport(
                    mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                    message.RepId,
                    message.BranchId,
                    message.ChangedTree,
                    message.CiSource,
                    message.Options,
                    CmCallContext.Current.GetAuthor(),
                    CmCallContext.Current.GetCurrentTransaction(),
                    CmCallContext.Current.GetUser(),
                    CmCallContext.Current.GetMachineName()) :
                mItemHandler.CheckIn(
                    mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                    message.RepId,
                    message.BranchId,
                    message.ChangedTree,
                    message.CiSource,
                    message.Options,
                    CmCallContext.Current.GetAuthor(),
                    CmCallContext.Current.GetCurrentTransaction(),
                    CmCallContext.Current.GetUser(),
                    CmCallContext.Current.GetMachineName());

            CheckInResultResponseMessage response = new CheckInResultResponseMessage();
            // Even after the legacy or current overload has been chosen, the response version is
            // still capped separately by the same MaxResponseVersion.
            response.Version = Math.Min(response.Version, message.MaxResponseVersion);
            response.CheckInResult = checkInResult;
            return response;
        }

        /// <summary>
        /// Returns the history entries of one item. It has its own version thresholds: responses
        /// below 4 are checked, with 3 mapping to Xxhash128 and lower versions to Sha1.
        /// </summary>
        INetworkMessage GetRevisionHistory(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetRevisionHistoryMessage message = new GetRevisionHistoryMessage();
            message.Deserialize(reader);
            finished.Notify();

            HistoryBase[] revisionHistory = mItemHandler.GetRevisionHistory(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.ItemId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            HistoryBaseArrayResponseMessage response = new HistoryBaseArrayResponseMessage();
            response.Version = Math.Min(response.Version, message.MaxResponseVersion);
            response.History = revisionHistory;

            // For example, a negotiated version of 2 passes Sha1 to AssertNoUnsupportedHash, 3
            // passes Xxhash128, and 4 or more skips the check.
            if (response.Version < 4)
            {
                HashAlgorithmType expectedHash = response.Version >= 3 ?
                    HashAlgorithmType.Xxhash128 : HashAlgorithmType.Sha1;

                CheckHashesInResponse.AssertNoUnsupportedHash(response, expectedHash);
            }

            return response;
        }

        /// <summary>
        /// The request is still fully deserialized and Notify is called before the throw. The
        /// reader is then left past this request's body and the read-finished signal is raised,
        /// just as for a successful call, and the client then receives the exception.
        /// </summary>
        INetworkMessage GetRevisionTree(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetRevisionTreeMessage message = new GetRevisionTreeMessage();
            message.Deserialize(reader);
            finished.Notify();

            throw new Exception("The revision tree operation is not available anymore.");
        }

        /// <summary>
        /// Looks up item information for one item id in a repository and wraps it in an
        /// ItemInfoResponseMessage, with no version negotiation.
        /// </summary>
        INetworkMessage GetItemInfo(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetItemInfoMessage message = new GetItemInfoMessage();
            message.Deserialize(reader);
            finished.Notify();

            ItemInfo itemHandler = mItemHandler.GetItemInfo(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.ItemId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            ItemInfoResponseMessage response = new ItemInfoResponseMessage();
            response.ItemInfo = itemHandler;
            return response;
        }

        /// <summary>
        /// Returns the last known name for each requested item id as a string array. Order and
        /// count of the array are whatever the item handler returns.
        /// </summary>
        INetworkMessage GetLastItemNames(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetLastItemNamesMessage message = new GetLastItemNamesMessage();
            message.Deserialize(reader);
            finished.Notify();

            string[] itemNames = mItemHandler.GetLastItemNames(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.ItemIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            StringArrayResponseMessage response = new StringArrayResponseMessage();
            response.Response = itemNames;
            return response;
        }

        /// <summary>
        /// Sets a new revision type for the given item through the item handler. It replies with a
        /// VoidMessage, so the client learns of failure only through an exception.
        /// </summary>
        INetworkMessage ChangeRevisionType(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            ChangeRevisionTypeMessage message = new ChangeRevisionTypeMessage();
            message.Deserialize(reader);
            finished.Notify();

            mItemHandler.ChangeRevisionType(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.ItemId,
                message.RevisionType,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Here the response is created and its version capped before the item handler is called,
        /// and the handler's result is assigned directly into it. The query window is given as
        /// start and end UTC ticks plus options, and no hash check is made.
        /// </summary>
        INetworkMessage GetBranchExplorer(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetBranchExplorerMessage message = new GetBranchExplorerMessage();
            message.Deserialize(reader);
            finished.Notify();

            BranchExplorerDataResponseMessage response = new BranchExplorerDataResponseMessage();
            response.Version = Math.Min(response.Version, message.MaxResponseVersion);
            response.BranchExplorerData = mItemHandler.GetBranchExplorer(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.UtcStartTicks,
                message.UtcEndTicks,
                message.Options,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return response;
        }

        /// <summary>
        /// Runs one query against one repository. The handler returns an untyped object, so the
        /// response also records the query's ObjectType next to the result.
        /// </summary>
        INetworkMessage ExecuteSimpleQuery(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            ExecuteSimpleQueryMessage message = new ExecuteSimpleQueryMessage();
            message.Deserialize(reader);
            finished.Notify();

            object response = mItemHandler.ExecuteSimpleQuery(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.Query,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            QueryResultResponseMessage result = new QueryResultResponseMessage();
            result.Version = Math.Min(result.Version, message.MaxResponseVersion);
            // The object type comes from the request's query, not from inspecting the returned
            // object. This way the response carries a type even when the result is null.
            result.QueryResultType = message.Query.ObjectType;
            result.QueryResult = response;

            // Thresholds for query results are higher than for most messages. Versions below 6 are
            // checked, version 5 maps to Xxhash128 and anything below 5 to Sha1, so a negotiated
            // version of 4 checks against Sha1.
            if (result.Version < 6)
            {
                HashAlgorithmType expectedHash = result.Version >= 5 ?
                    HashAlgorithmType.Xxhash128 : HashAlgorithmType.Sha1;

                CheckHashesInResponse.AssertNoUnsupportedHash(result, expectedHash);
            }

            return result;
        }

        /// <summary>
        /// Runs several queries across the given repository ids in one call to the item handler's
        /// ExecuteSimpleQuery overload taking collections. It returns all results together with one
        /// object type per result.
        /// </summary>
        INetworkMessage ExecuteSimpleQueries(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            ExecuteSimpleQueriesMessage message = new ExecuteSimpleQueriesMessage();
            message.Deserialize(reader);
            finished.Notify();
            object[] queryResults = mItemHandler.ExecuteSimpleQuery(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepIds,
                message.Queries,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            QueryResultArrayResponseMessage result = new QueryResultArrayResponseMessage();
            result.Version = Math.Min(result.Version, message.MaxResponseVersion);
            // The type array is sized by the number of results, and each entry is taken from the
            // query at the same index. For example, three results take their types from
            // Queries[0], Queries[1] and Queries[2]. Queries must hold at least as many entries as
            // there are results, or the indexing throws IndexOutOfRangeException.
            result.QueryResultTypes = new EnumQueryObjectType[queryResults.Length];

            for (int i = 0; i < result.QueryResultTypes.Length; i++)
            {
                result.QueryResultTypes[i] = message.Queries[i].ObjectType;
            }

            result.QueryResults = queryResults;

            // The same thresholds as ExecuteSimpleQuery apply: below 6 is checked, with 5 mapping
            // to Xxhash128 and lower versions to Sha1.
            if (result.Version < 6)
            {
                HashAlgorithmType expectedHash = result.Version >= 5 ?
                    HashAlgorithmType.Xxhash128 : HashAlgorithmType.Sha1;

                CheckHashesInResponse.AssertNoUnsupportedHash(result, expectedHash);
            }

            return result;
        }

        /// <summary>
        /// Passes the repository and query to the item handler's ExecuteQuery. It then returns a
        /// newly constructed ExecuteQueryResultResponseMessage without setting any of its members.
        /// </summary>
        INetworkMessage ExecuteQuery(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            ExecuteQueryMessage message = new ExecuteQueryMessage();
            message.Deserialize(reader);
            finished.Notify();

            mItemHandler.ExecuteQuery(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.Query,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            ExecuteQueryResultResponseMessage response = new ExecuteQueryResultResponseMessage();
            return response;
        }

        /// <summary>
        /// Resolves a revision specification to a RevisionInfo. The reply uses the same response
        /// type and the same version thresholds as GetRevisionInfo: below 3 is checked, with 2
        /// mapping to Xxhash128 and lower to Sha1.
        /// </summary>
        INetworkMessage ResolveRevSpec(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            ResolveRevSpecMessage message = new ResolveRevSpecMessage();
            message.Deserialize(reader);
            finished.Notify();

            RevisionInfo revInfo = mItemHandler.ResolveRevSpec(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.Spec,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            RevisionInfoResponseMessage response = new RevisionInfoResponseMessage();
            response.Version = Math.Min(response.Version, message.MaxResponseVersion);
            response.RevisionInfo = revInfo;

            if (response.Version < 3)
            {
                HashAlgorithmType expectedHash = response.Version >= 2 ?
                    HashAlgorithmType.Xxhash128 : HashAlgorithmType.Sha1;

                CheckHashesInResponse.AssertNoUnsupportedHash(response, expectedHash);
            }

            return response;
        }

        /// <summary>
        /// Sends the repository object info from the request to the item handler's UpdateObject and
        /// answers with a VoidMessage.
        /// </summary>
        INetworkMessage UpdateObject(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            UpdateObjectMessage message = new UpdateObjectMessage();
            message.Deserialize(reader);
            finished.Notify();

            mItemHandler.UpdateObject(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.RepObjectInfo,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Looks up a changeset by its number. It shares the item handler's GetChangesetInfo name
        /// with the guid lookup, and the compile-time type of CsetNumber decides which overload
        /// runs.
        /// </summary>
        INetworkMessage GetChangesetInfoByCsetNumber(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetChangesetInfoByCsetNumberMessage message = new GetChangesetInfoByCsetNumberMessage();
            message.Deserialize(reader);
            finished.Notify();

            ChangesetInfo changesetInfo = mItemHandler.GetChangesetInfo(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.CsetNumber,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            ChangesetInfoResponseMessage response = new ChangesetInfoResponseMessage();
            response.CsetInfo = changesetInfo;
            return response;
        }

        /// <summary>
        /// Looks up a changeset by its GUID through the GetChangesetInfo overload for that type.
        /// The reply is the same ChangesetInfoResponseMessage as the lookup by number.
        /// </summary>
        INetworkMessage GetChangesetInfoByGuid(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetChangesetInfoByGuidMessage message = new GetChangesetInfoByGuidMessage();
            message.Deserialize(reader);
            finished.Notify();

            ChangesetInfo changesetInfo = mItemHandler.GetChangesetInfo(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.GUID,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            ChangesetInfoResponseMessage response = new ChangesetInfoResponseMessage();
            response.CsetInfo = changesetInfo;
            return response;
        }

        /// <summary>
        /// Batch lookup by GUIDs. The handler returns an IList, but the response needs a List, so
        /// the result is cast.
        /// </summary>
        INetworkMessage GetChangesetsInfoByGuids(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetChangesetsInfoByGuidMessage message = new GetChangesetsInfoByGuidMessage();
            message.Deserialize(reader);
            finished.Notify();

            IList<ChangesetInfo> changesetsInfo = mItemHandler.GetChangesetsInfo(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.GUIDS,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            ChangesetInfoListResponseMessage response = new ChangesetInfoListResponseMessage();
            // The cast requires the item handler to return a List<ChangesetInfo> or null. Any
            // other IList implementation throws InvalidCastException here, after the handler has
            // already run.
            response.ChangesetsInfo = (List<ChangesetInfo>)changesetsInfo;
            return response;
        }

        /// <summary>
        /// Batch lookup by changeset numbers. It uses the same List cast as the GUID batch, so the
        /// same requirement on the handler's return type applies.
        /// </summary>
        INetworkMessage GetChangesetsInfoByCsetNumber(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetChangesetsInfoByCsetNumberMessage message = new GetChangesetsInfoByCsetNumberMessage();
            message.Deserialize(reader);
            finished.Notify();

            IList<ChangesetInfo> changesetsInfo = mItemHandler.GetChangesetsInfo(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.CsetNumbers,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            ChangesetInfoListResponseMessage response = new ChangesetInfoListResponseMessage();
            response.ChangesetsInfo = (List<ChangesetInfo>)changesetsInfo;
            return response;
        }

        /// <summary>
        /// Computes a merge from the request's merge source alone; no separate repository id is
        /// passed. Versions below 4 are checked, with 3 mapping to Xxhash128 and lower versions to
        /// Sha1.
        /// </summary>
        INetworkMessage CalculateMerge(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            CalculateMergeMessage message = new CalculateMergeMessage();
            message.Deserialize(reader);
            finished.Notify();

            MergeResult mergeResult = mItemHandler.CalculateMerge(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.MergeSource,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            MergeResultResponseMessage response = new MergeResultResponseMessage();
            response.Version = Math.Min(response.Version, message.MaxResponseVersion);
            response.MergeResult = mergeResult;

            if (response.Version < 4)
            {
                HashAlgorithmType expectedHash = response.Version >= 3 ?
                    HashAlgorithmType.Xxhash128 : HashAlgorithmType.Sha1;

                CheckHashesInResponse.AssertNoUnsupportedHash(response, expectedHash);
            }

            return response;
        }

        /// <summary>
        /// Performs a merge-to from the merge source, with a comment and a triggers guid taken from
        /// the request. Its thresholds are one step higher than CalculateMerge: below 5 is checked,
        /// 4 maps to Xxhash128 and lower to Sha1.
        /// </summary>
        INetworkMessage MergeTo(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            MergeToMessage message = new MergeToMessage();
            message.Deserialize(reader);
            finished.Notify();

            MergeToResult mergeToResult = mItemHandler.MergeTo(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.MergeSource,
                message.Comment,
                message.TriggersGuid,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            MergeToResultResponseMessage response = new MergeToResultResponseMessage();
            response.Version = Math.Min(response.Version, message.MaxResponseVersion);
            response.MergeToResult = mergeToResult;

            // For example, a client capped at 4 gets Xxhash128 passed to AssertNoUnsupportedHash,
            // one capped at 3 gets Sha1, and 5 or more skips the check.
            if (response.Version < 5)
            {
                HashAlgorithmType expectedHash = response.Version >= 4 ?
                    HashAlgorithmType.Xxhash128 : HashAlgorithmType.Sha1;

                CheckHashesInResponse.AssertNoUnsupportedHash(response, expectedHash);
            }

            return response;
        }

        /// <summary>
        /// Builds the annotate data for a revision identified by a full RevisionInfo in the request
        /// rather than by ids. The resulting node is returned with the usual below-3 hash check,
        /// where 2 maps to Xxhash128 and lower to Sha1.
        /// </summary>
        INetworkMessage GetAnnotate(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetAnnotateMessage message = new GetAnnotateMessage();
            message.Deserialize(reader);
            finished.Notify();

            AnnotateNode node = mItemHandler.GetAnnotate(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RevisionInfo,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            AnnotateNodeResponseMessage response = new AnnotateNodeResponseMessage();
            response.Version = Math.Min(response.Version, message.MaxResponseVersion);
            response.Node = node;

            if (response.Version < 3)
            {
                HashAlgorithmType expectedHash = response.Version >= 2 ?
                    HashAlgorithmType.Xxhash128 : HashAlgorithmType.Sha1;

                CheckHashesInResponse.AssertNoUnsupportedHash(response, expectedHash);
            }

            return response;
        }

        /// <summary>
        /// Annotate graph for an item's differences on a branch, keyed by repository, branch, item
        /// and revision ids. The response type and version thresholds match GetAnnotate.
        /// </summary>
        INetworkMessage GetAnnotateGraphForBranchDifferences(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetAnnotateGraphForBranchDifferencesMessage message =
                new GetAnnotateGraphForBranchDifferencesMessage();

            message.Deserialize(reader);
            finished.Notify();

            AnnotateNode node = mItemHandler.GetAnnotateGraphForBranchDifferences(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.BranchId,
                message.ItemId,
                message.RevId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            AnnotateNodeResponseMessage response = new AnnotateNodeResponseMessage();
            response.Version = Math.Min(response.Version, message.MaxResponseVersion);
            response.Node = node;

            if (response.Version < 3)
            {
                HashAlgorithmType expectedHash = response.Version >= 2 ?
                    HashAlgorithmType.Xxhash128 : HashAlgorithmType.Sha1;

                CheckHashesInResponse.AssertNoUnsupportedHash(response, expectedHash);
            }

            return response;
        }

        /// <summary>
        /// Same as the branch variant but scoped by a changeset id instead of a branch id, with
        /// identical response handling.
        /// </summary>
        INetworkMessage GetAnnotateGraphForChangesetDifferences(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetAnnotateGraphForChangesetDifferencesMessage message =
                new GetAnnotateGraphForChangesetDifferencesMessage();

            message.Deserialize(reader);
            finished.Notify();

            AnnotateNode node = mItemHandler.GetAnnotateGraphForChangesetDifferences(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.CsetId,
                message.ItemId,
                message.RevId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            AnnotateNodeResponseMessage response = new AnnotateNodeResponseMessage();
            response.Version = Math.Min(response.Version, message.MaxResponseVersion);
            response.Node = node;

            if (response.Version < 3)
            {
                HashAlgorithmType expectedHash = response.Version >= 2 ?
                    HashAlgorithmType.Xxhash128 : HashAlgorithmType.Sha1;

                CheckHashesInResponse.AssertNoUnsupportedHash(response, expectedHash);
            }

            return response;
        }

        /// <summary>
        /// Archives the given segments of a repository, passing volume, comment and base file name
        /// from the request unchanged. It replies with a VoidMessage.
        /// </summary>
        INetworkMessage ArchiveData(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            ArchiveDataMessage message = new ArchiveDataMessage();
            message.Deserialize(reader);
            finished.Notify();

            mItemHandler.ArchiveData(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.Segments,
                message.Volume,
                message.Comment,
                message.BaseFileName,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Restores archived data for the listed revision ids. As with ArchiveData, nothing but a
        /// VoidMessage comes back on success.
        /// </summary>
        INetworkMessage UnarchiveData(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            UnarchiveDataMessage message = new UnarchiveDataMessage();
            message.Deserialize(reader);
            finished.Notify();

            mItemHandler.UnarchiveData(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.RevIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Returns the first changeset on a branch as a ChangesetInfoResponseMessage, with no
        /// version negotiation.
        /// </summary>
        INetworkMessage GetFirstChangesetOnBranch(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetFirstChangesetOnBranchMessage message = new GetFirstChangesetOnBranchMessage();
            message.Deserialize(reader);
            finished.Notify();

            ChangesetInfo changesetInfo = mItemHandler.GetFirstChangesetOnBranch(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.BranchId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            ChangesetInfoResponseMessage response = new ChangesetInfoResponseMessage();
            response.CsetInfo = changesetInfo;
            return response;
        }

        /// <summary>
        /// Returns the changeset the branch is based on, in the same response type as the other
        /// single-changeset lookups.
        /// </summary>
        INetworkMessage GetParentChangesetForBranch(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetParentChangesetForBranchMessage message = new GetParentChangesetForBranchMessage();
            message.Deserialize(reader);
            finished.Notify();

            ChangesetInfo changesetInfo = mItemHandler.GetParentChangesetForBranch(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.BranchId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            ChangesetInfoResponseMessage response = new ChangesetInfoResponseMessage();
            response.CsetInfo = changesetInfo;
            return response;
        }

        /// <summary>
        /// Returns the last changeset on a branch, wrapped the same way as the first-changeset
        /// lookup.
        /// </summary>
        INetworkMessage GetLastChangesetOnBranch(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetLastChangesetOnBranchMessage message = new GetLastChangesetOnBranchMessage();
            message.Deserialize(reader);
            finished.Notify();

            ChangesetInfo changesetInfo = mItemHandler.GetLastChangesetOnBranch(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.BranchId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            ChangesetInfoResponseMessage response = new ChangesetInfoResponseMessage();
            response.CsetInfo = changesetInfo;
            return response;
        }

        /// <summary>
        /// Repository-wide lookup taking only the repository id. The response is built with an
        /// object initializer but is equivalent to the other changeset lookups.
        /// </summary>
        INetworkMessage GetNewestChangesetForRepository(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetNewestChangesetForRepositoryMessage message = new GetNewestChangesetForRepositoryMessage();
            message.Deserialize(reader);
            finished.Notify();

            ChangesetInfo changesetInfo = mItemHandler.GetNewestChangesetForRepository(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new ChangesetInfoResponseMessage { CsetInfo = changesetInfo };
        }

        /// <summary>
        /// Fetches the tree of a changeset number, limited to CmPath and shaped by TreeOptions. The
        /// result is returned as a serialized tree node with the usual below-3 hash check.
        /// </summary>
        INetworkMessage GetChangesetTree(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetChangesetTreeMessage message = new GetChangesetTreeMessage();
            message.Deserialize(reader);
            finished.Notify();

            // In an import context DontAllowPrune is added to the tree options, keeping any
            // options the client set. Only this handler and Diff make such an adjustment among the
            // tree and diff calls.
            if (CmCallContext.Current.IsImportCtx())
                message.TreeOptions |= TreeOptions.DontAllowPrune;

            TreeNode node = mItemHandler.GetChangesetTree(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.CsetNumber,
                message.CmPath,
                message.TreeOptions,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            SerializedTreeNodeResponseMessage response = new SerializedTreeNodeResponseMessage();
            response.Version = Math.Min(response.Version, message.MaxResponseVersion);
            response.TreeNode = node;

            if (response.Version < 3)
            {
                HashAlgorithmType expectedHash = response.Version >= 2 ?
                    HashAlgorithmType.Xxhash128 : HashAlgorithmType.Sha1;

                CheckHashesInResponse.AssertNoUnsupportedHash(response, expectedHash);
            }

            return response;
        }

        /// <summary>
        /// Cloaked form of GetChangesetTree, which also forwards cloaked rules, mount path and
        /// cloaked options. Unlike GetChangesetTree, it adds nothing to the tree options in an
        /// import context.
        /// </summary>
        INetworkMessage GetChangesetCloakedTree(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetChangesetCloakedTreeMessage message = new GetChangesetCloakedTreeMessage();
            message.Deserialize(reader);
            finished.Notify();

            TreeNode node = mItemHandler.GetChangesetCloakedTree(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.CsetNumber,
                message.CmPath,
                message.TreeOptions,
                message.CloakedRules,
                message.MountPath,
                message.CloakedOptions,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            SerializedTreeNodeResponseMessage response = new SerializedTreeNodeResponseMessage();
            response.Version = Math.Min(response.Version, message.MaxResponseVersion);
            response.TreeNode = node;

            if (response.Version < 3)
            {
                HashAlgorithmType expectedHash = response.Version >= 2 ?
                    HashAlgorithmType.Xxhash128 : HashAlgorithmType.Sha1;

                CheckHashesInResponse.AssertNoUnsupportedHash(response, expectedHash);
            }

            return response;
        }

        /// <summary>
        /// Fetches the tree of a branch's last changeset. The result comes back as SelectorContent
        /// in a SerializedSelectorContentResponseMessage rather than as a bare TreeNode, with the
        /// same below-3 check.
        /// </summary>
        INetworkMessage GetLastChangesetTreeOnBranch(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetLastChangesetTreeOnBranchMessage message = new GetLastChangesetTreeOnBranchMessage();
            message.Deserialize(reader);
            finished.Notify();

            SelectorContent content = mItemHandler.GetLastChangesetTreeOnBranch(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.BranchId,
                message.CmPath,
                message.TreeOptions,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            SerializedSelectorContentResponseMessage response =
                new SerializedSelectorContentResponseMessage();

            response.Version = Math.Min(response.Version, message.MaxResponseVersion);
            response.SelectorContent = content;

            if (response.Version < 3)
            {
                HashAlgorithmType expectedHash = response.Version >= 2 ?
                    HashAlgorithmType.Xxhash128 : HashAlgorithmType.Sha1;

                CheckHashesInResponse.AssertNoUnsupportedHash(response, expectedHash);
            }

            return response;
        }

        /// <summary>
        /// Cloaked form of GetLastChangesetTreeOnBranch, forwarding cloaked rules, mount path and
        /// cloaked options. The response type and thresholds are the same as the non-cloaked form.
        /// </summary>
        INetworkMessage GetLastChangesetCloakedTreeOnBranch(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetLastChangesetCloakedTreeOnBranchMessage message =
                new GetLastChangesetCloakedTreeOnBranchMessage();

            message.Deserialize(reader);
            finished.Notify();

            SelectorContent content = mItemHandler.GetLastChangesetCloakedTreeOnBranch(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.BranchId,
                message.CmPath,
                message.TreeOptions,
                message.CloakedRules,
                message.MountPath,
                message.CloakedOptions,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            SerializedSelectorContentResponseMessage response =
                new SerializedSelectorContentResponseMessage();

            response.Version = Math.Min(response.Version, message.MaxResponseVersion);
            response.SelectorContent = content;

            if (response.Version < 3)
            {
                HashAlgorithmType expectedHash = response.Version >= 2 ?
                    HashAlgorithmType.Xxhash128 : HashAlgorithmType.Sha1;

                CheckHashesInResponse.AssertNoUnsupportedHash(response, expectedHash);
            }

            return response;
        }

        /// <summary>
        /// Fetches the changeset tree associated with a revision id. Here the request's option
        /// field is named Options rather than TreeOptions and is passed unchanged.
        /// </summary>
        INetworkMessage GetChangesetTreeForRevision(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetChangesetTreeForRevisionMessage message = new GetChangesetTreeForRevisionMessage();
            message.Deserialize(reader);
            finished.Notify();

            TreeNode node = mItemHandler.GetChangesetTreeForRevision(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.RevId,
                message.Options,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            SerializedTreeNodeResponseMessage response = new SerializedTreeNodeResponseMessage();
            response.Version = Math.Min(response.Version, message.MaxResponseVersion);
            response.TreeNode = node;

            if (response.Version < 3)
            {
                HashAlgorithmType expectedHash = response.Version >= 2 ?
                    HashAlgorithmType.Xxhash128 : HashAlgorithmType.Sha1;

                CheckHashesInResponse.AssertNoUnsupportedHash(response, expectedHash);
            }

            return response;
        }

        /// <summary>
        /// Same as GetChangesetTreeForRevision but takes a revision specification instead of a
        /// numeric revision id.
        /// </summary>
        INetworkMessage GetChangesetTreeForRevisionByRevSpec(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetChangesetTreeForRevisionByRevSpecMessage message = 
                new GetChangesetTreeForRevisionByRevSpecMessage();

            message.Deserialize(reader);
            finished.Notify();

            TreeNode node = mItemHandler.GetChangesetTreeForRevisionByRevSpec(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.RevSpec,
                message.Options,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            SerializedTreeNodeResponseMessage response = new SerializedTreeNodeResponseMessage();
            response.Version = Math.Min(response.Version, message.MaxResponseVersion);
            response.TreeNode = node;

            if (response.Version < 3)
            {
                HashAlgorithmType expectedHash = response.Version >= 2 ?
                    HashAlgorithmType.Xxhash128 : HashAlgorithmType.Sha1;

                CheckHashesInResponse.AssertNoUnsupportedHash(response, expectedHash);
            }

            return response;
        }

        /// <summary>
        /// Cloaked tree for a revision specification. It is the only rev-spec tree call that also
        /// takes a CmPath and TreeOptions besides the cloaked rules, mount path and options.
        /// </summary>
        INetworkMessage GetChangesetCloakedTreeForRevisionByRevSpec(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetChangesetCloakedTreeForRevisionByRevSpecMessage message =
                new GetChangesetCloakedTreeForRevisionByRevSpecMessage();

            message.Deserialize(reader);
            finished.Notify();

            TreeNode node = mItemHandler.GetChangesetCloakedTreeForRevisionByRevSpec(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.RevSpec,
                message.CmPath,
                message.TreeOptions,
                message.CloakedRules,
                message.MountPath,
                message.CloakedOptions,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            SerializedTreeNodeResponseMessage response = new SerializedTreeNodeResponseMessage();
            response.Version = Math.Min(response.Version, message.MaxResponseVersion);
            response.TreeNode = node;

            if (response.Version < 3)
            {
                HashAlgorithmType expectedHash = response.Version >= 2 ?
                    HashAlgorithmType.Xxhash128 : HashAlgorithmType.Sha1;

                CheckHashesInResponse.AssertNoUnsupportedHash(response, expectedHash);
            }

            return response;
        }

        /// <summary>
        /// Fetches a partial tree for a changeset id with no path or options from the request,
        /// returned with the usual below-3 hash check.
        /// </summary>
        INetworkMessage GetPartialChangesetTree(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetPartialChangesetTreeMessage message = new GetPartialChangesetTreeMessage();
            message.Deserialize(reader);
            finished.Notify();

            TreeNode node = mItemHandler.GetPartialChangesetTree(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.CsetId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            SerializedTreeNodeResponseMessage response = new SerializedTreeNodeResponseMessage();
            response.Version = Math.Min(response.Version, message.MaxResponseVersion);
            response.TreeNode = node;

            if (response.Version < 3)
            {
                HashAlgorithmType expectedHash = response.Version >= 2 ?
                    HashAlgorithmType.Xxhash128 : HashAlgorithmType.Sha1;

                CheckHashesInResponse.AssertNoUnsupportedHash(response, expectedHash);
            }

            return response;
        }

        /// <summary>
        /// Obtains a batch of new ids for a repository, with the batch size taken from the
        /// request's Size. The list returned by the item handler is passed through without a count
        /// check.
        /// </summary>
        INetworkMessage GetNewRepositoryIds(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetNewRepositoryIdsMessage message = new GetNewRepositoryIdsMessage();
            message.Deserialize(reader);
            finished.Notify();

            List<long> ids = mItemHandler.GetNewRepositoryIds(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.Size,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            NewRepositoryIdsResponseMessage response = new NewRepositoryIdsResponseMessage();
            response.NewRepositoryIds = ids;
            return response;
        }

        /// <summary>
        /// Diffs two changesets by id using the request's flags. The result is returned in a
        /// DiffResultResponseMessage with the below-3 hash check, where 2 maps to Xxhash128 and
        /// lower to Sha1.
        /// </summary>
        INetworkMessage Diff(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            DiffMessage message = new DiffMessage();
            message.Deserialize(reader);
            finished.Notify();

            // In an import context DontAllowPrune is added to the diff flags while keeping the
            // client's own flags. DiffWithChanges and SubtreeDiff do not make this adjustment.
            if (CmCallContext.Current.IsImportCtx())
                message.Flags |= DiffModifiers.DontAllowPrune;

            DiffResult diffResult = mItemHandler.Diff(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.SrcCsetId,
                message.DstCsetId,
                message.Flags,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            DiffResultResponseMessage response = new DiffResultResponseMessage();
            response.Version = Math.Min(response.Version, message.MaxResponseVersion);
            response.DiffResult = diffResult;

            if (response.Version < 3)
            {
                HashAlgorithmType expectedHash = response.Version >= 2 ?
                    HashAlgorithmType.Xxhash128 : HashAlgorithmType.Sha1;

                CheckHashesInResponse.AssertNoUnsupportedHash(response, expectedHash);
            }

            return response;
        }

        /// <summary>
        /// Diffs two changesets while also taking a changed tree for each side and cloaked info
        /// into account. Response handling is the same as Diff, but the flags are passed without
        /// import-context changes.
        /// </summary>
        INetworkMessage DiffWithChanges(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            DiffWithChangesMessage message = new DiffWithChangesMessage();
            message.Deserialize(reader);
            finished.Notify();

            DiffResult diffResult = mItemHandler.DiffWithChanges(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.SrcCsetId,
                message.DstCsetId,
                message.SrcChangedTree,
                message.DstChangedTree,
                message.Flags,
                message.CloakedInfo,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            DiffResultResponseMessage response = new DiffResultResponseMessage();
            response.Version = Math.Min(response.Version, message.MaxResponseVersion);
            response.DiffResult = diffResult;

            if (response.Version < 3)
            {
                HashAlgorithmType expectedHash = response.Version >= 2 ?
                    HashAlgorithmType.Xxhash128 : HashAlgorithmType.Sha1;

                CheckHashesInResponse.AssertNoUnsupportedHash(response, expectedHash);
            }

            return response;
        }

        /// <summary>
        /// Diff restricted to the subtree at CmPath between two changesets. It uses the same
        /// response type and version thresholds as Diff.
        /// </summary>
        INetworkMessage SubtreeDiff(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            SubTreeDiffMessage message = new SubTreeDiffMessage();
            message.Deserialize(reader);
            finished.Notify();

            DiffResult diffResult = mItemHandler.SubtreeDiff(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.SrcCsetId,
                message.DstCsetId,
                message.CmPath,
                message.Flags,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            DiffResultResponseMessage response = new DiffResultResponseMessage();
            response.Version = Math.Min(response.Version, message.MaxResponseVersion);
            response.DiffResult = diffResult;

            if (response.Version < 3)
            {
                HashAlgorithmType expectedHash = response.Version >= 2 ?
                    HashAlgorithmType.Xxhash128 : HashAlgorithmType.Sha1;

                CheckHashesInResponse.AssertNoUnsupportedHash(response, expectedHash);
            }

            return response;
        }

        /// <summary>
        /// Moves a changeset to the branch id given in the request. It replies with a VoidMessage.
        /// </summary>
        INetworkMessage MoveChangeset(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            MoveChangesetMessage message = new MoveChangesetMessage();
            message.Deserialize(reader);
            finished.Notify();

            mItemHandler.MoveChangeset(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.ChangesetId,
                message.BranchId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Deletes a changeset and returns the item handler's boolean result in a
        /// BoolResponseMessage. A false result is sent back to the client rather than raised as an
        /// exception.
        /// </summary>
        INetworkMessage DeleteChangeset(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            DeleteChangesetMessage message = new DeleteChangesetMessage();
            message.Deserialize(reader);
            finished.Notify();

            bool response = mItemHandler.DeleteChangeset(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.ChangesetId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            BoolResponseMessage boolResponseMessage = new BoolResponseMessage();
            boolResponseMessage.Response = response;
            return boolResponseMessage;
        }

        /// <summary>
        /// Forwards a UTC tick value for the repository to the item handler's
        /// ResetRepositoryDateIfEmpty. It replies with a VoidMessage whether or not anything
        /// changed.
        /// </summary>
        INetworkMessage ResetRepositoryDateIfEmpty(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            ResetRepositoryDateIfEmptyMessage message = new ResetRepositoryDateIfEmptyMessage();
            message.Deserialize(reader);
            finished.Notify();

            mItemHandler.ResetRepositoryDateIfEmpty(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.UtcTimeTicks,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Lists the branch heads reported by the item handler. It needs the same List cast as the
        /// changeset batch lookups, so a non-List IList from the handler throws
        /// InvalidCastException.
        /// </summary>
        INetworkMessage GetNotMergedHeadsOnBranch(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetNotMergedHeadsOnBranchMessage message = new GetNotMergedHeadsOnBranchMessage();
            message.Deserialize(reader);
            finished.Notify();

            IList<ChangesetInfo> heads = mItemHandler.GetNotMergedHeadsOnBranch(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.BranchId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            ChangesetInfoListResponseMessage response = new ChangesetInfoListResponseMessage();
            response.ChangesetsInfo = (List<ChangesetInfo>)heads;
            return response;
        }

        /// <summary>
        /// Passes base changesets and heads from the request and returns the handler's list. The
        /// List cast rule of the other changeset list responses applies here too.
        /// </summary>
        INetworkMessage GetUnlinkedFromBaseChangesets(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetUnlinkedFromBaseChangesetMessage message = new GetUnlinkedFromBaseChangesetMessage();
            message.Deserialize(reader);
            finished.Notify();

            IList<ChangesetInfo> unlinked = mItemHandler.GetUnlinkedFromBaseChangesets(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.BaseCsets,
                message.Heads,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            ChangesetInfoListResponseMessage response = new ChangesetInfoListResponseMessage();
            response.ChangesetsInfo = (List<ChangesetInfo>)unlinked;
            return response;
        }

        /// <summary>
        /// Returns merge links starting from a UTC tick value. The handler's IList is assigned
        /// directly with no cast, unlike the changeset list responses.
        /// </summary>
        INetworkMessage GetMergeLinks(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetMergeLinksMessage message = new GetMergeLinksMessage();
            message.Deserialize(reader);
            finished.Notify();

            IList<MergeLink> mergeLinks = mItemHandler.GetMergeLinks(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.FromUtcTicks,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            MergeLinkListResponseMessage response = new MergeLinkListResponseMessage();
            response.MergeLinks = mergeLinks;
            return response;
        }

        /// <summary>
        /// Fetches the tree for a virtual revision defined by a merge source and an item id, rather
        /// than by a stored revision. It uses the serialized tree response and its below-3 check.
        /// </summary>
        INetworkMessage GetChangesetTreeForVirtualRevision(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetChangesetTreeForVirtualRevisionMessage message =
                new GetChangesetTreeForVirtualRevisionMessage();
            message.Deserialize(reader);
            finished.Notify();

            TreeNode node = mItemHandler.GetChangesetTreeForVirtualRevision(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.MergeSource,
                message.ItemId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            SerializedTreeNodeResponseMessage response = new SerializedTreeNodeResponseMessage();
            response.Version = Math.Min(response.Version, message.MaxResponseVersion);
            response.TreeNode = node;

            if (response.Version < 3)
            {
                HashAlgorithmType expectedHash = response.Version >= 2 ?
                    HashAlgorithmType.Xxhash128 : HashAlgorithmType.Sha1;

                CheckHashesInResponse.AssertNoUnsupportedHash(response, expectedHash);
            }

            return response;
        }

        /// <summary>
        /// Maps object ids to their GUIDs within a repository and returns the array as given by the
        /// item handler.
        /// </summary>
        INetworkMessage GetObjectGuids(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetObjectGuidsMessage message = new GetObjectGuidsMessage();
            message.Deserialize(reader);
            finished.Notify();

            Guid[] guids = mItemHandler.GetObjectGuids(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.ObjIds,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            GuidArrayResponseMessage response = new GuidArrayResponseMessage();
            response.GUIDs = guids;
            return response;
        }

        /// <summary>
        /// Looks up the lock rule by repository name rather than id. The response version is copied
        /// from the request's Version instead of being capped by a maximum, so the reply is built
        /// at exactly the version the client sent.
        /// </summary>
        INetworkMessage GetLockRule(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetLockRuleMessage message = new GetLockRuleMessage();
            message.Deserialize(reader);
            finished.Notify();

            LockRule lockRule = mItemHandler.GetLockRule(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepName,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            LockRuleResponseMessage response = new LockRuleResponseMessage();
            response.Version = message.Version;
            response.LockRule = lockRule;
            return response;
        }

        /// <summary>
        /// Adds a lock rule to a repository. The DryRun flag from the request is passed through,
        /// and the reply is a VoidMessage either way.
        /// </summary>
        INetworkMessage AddLockRule(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            AddLockRuleMessage message = new AddLockRuleMessage();
            message.Deserialize(reader);
            finished.Notify();

            mItemHandler.AddLockRule(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.NewRule,
                message.DryRun,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Reached through the LockItems method. It locks the items described by the lock source
        /// with the given options and replies with a VoidMessage.
        /// </summary>
        INetworkMessage LockExtendedItems(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            LockExtendedItemsMessage message = new LockExtendedItemsMessage();
            message.Deserialize(reader);
            finished.Notify();

            mItemHandler.LockExtendedItems(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.LockSource,
                message.Options,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Changes locked items on a branch for the given workspace guid and edit-lock type. The
        /// reply is a VoidMessage.
        /// </summary>
        INetworkMessage EditLockedItems(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            EditLockedItemsMessage message = new EditLockedItemsMessage();
            message.Deserialize(reader);
            finished.Notify();

            mItemHandler.EditLockedItems(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.BranchId,
                message.LockItems,
                message.WorkspaceGuid,
                message.EditLockType,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// The response object is created before the item handler runs and receives its result
        /// directly. There is no version negotiation or hash check for revision merges.
        /// </summary>
        INetworkMessage GetRevisionMerges(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetRevisionMergesMessage message = new GetRevisionMergesMessage();
            message.Deserialize(reader);
            finished.Notify();

            SerializedRevisionMergesResponseMessage response = new SerializedRevisionMergesResponseMessage();

            response.RevisionMerges = mItemHandler.GetRevisionMerges(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.ObjId,
                message.ObjectType,
                message.MergeChangeType,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return response;
        }

        /// <summary>
        /// Lists the bindings files of a repository with their sizes and returns the handler's list
        /// unchanged.
        /// </summary>
        INetworkMessage ListBindingsFiles(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            ListBindingFilesMessage message = new ListBindingFilesMessage();
            message.Deserialize(reader);
            finished.Notify();

            List<FileWithSize> bindingFiles = mItemHandler.ListBindingsFiles(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            FileWithSizeListResponseMessage response = new FileWithSizeListResponseMessage();
            response.FilesWithSize = bindingFiles;
            return response;
        }

        /// <summary>
        /// Stores one bindings file from the request in the repository and replies with a
        /// VoidMessage.
        /// </summary>
        INetworkMessage UploadBindingsFile(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            UploadBindingsFileMessage message = new UploadBindingsFileMessage();
            message.Deserialize(reader);
            finished.Notify();

            mItemHandler.UploadBindingsFile(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.File,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Fetches the named bindings files and returns their content as a single DataPacket, the
        /// same response type as GetObjectData.
        /// </summary>
        INetworkMessage DownloadBindingsFiles(
            PlasticBinaryReader reader, IStubReadFinished finished)
        {
            DownloadBindingsFilesMessage message = new DownloadBindingsFilesMessage();
            message.Deserialize(reader);
            finished.Notify();

            DataPacket dataPacket = mItemHandler.DownloadBindingsFiles(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.FileNames,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            DataPacketMessage response = new DataPacketMessage();
            response.DataPacket = dataPacket;
            return response;
        }

        /// <summary>
        /// Registers a purge for the given file types in a repository. The GUID from the item
        /// handler comes back in a GuidMessage, the same message type that
        /// TryUnregisterPurgeRequest and TryExecutePurge read as their request.
        /// </summary>
        INetworkMessage RegisterPurgeRequest(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            RegisterPurgeRequestMessage message = new RegisterPurgeRequestMessage();
            message.Deserialize(reader);
            finished.Notify();

            Guid response = mItemHandler.RegisterPurgeRequest(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.RepId,
                message.FileTypes,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            GuidMessage guidResult = new GuidMessage();
            guidResult.Guid = response;
            return guidResult;
        }

        /// <summary>
        /// The request body is a bare GuidMessage, so the purge is identified only by its guid,
        /// with no repository id. The handler's boolean outcome is returned rather than thrown.
        /// </summary>
        INetworkMessage TryUnregisterPurgeRequest(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GuidMessage message = new GuidMessage();
            message.Deserialize(reader);
            finished.Notify();

            bool response = mItemHandler.TryUnregisterPurgeRequest(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.Guid,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            BoolResponseMessage boolResponseMessage = new BoolResponseMessage();
            boolResponseMessage.Response = response;
            return boolResponseMessage;
        }

        /// <summary>
        /// Fetches the report for a purge id with the request's options. The result is wrapped in a
        /// PurgeReportMessage.
        /// </summary>
        INetworkMessage GetPurgeReport(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetPurgeReportMessage message = new GetPurgeReportMessage();
            message.Deserialize(reader);
            finished.Notify();

            PurgeReport response = mItemHandler.GetPurgeReport(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.PurgeId,
                message.Options,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            
            PurgeReportMessage purgeReportMessage = new PurgeReportMessage();
            purgeReportMessage.PurgeReport = response;
            
            return purgeReportMessage;
        }

        /// <summary>
        /// Pages through purge history using Start, Limit and Sort from the request. The values
        /// pass unchanged to the item handler, so any range checks happen there.
        /// </summary>
        INetworkMessage GetPurgeHistory(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GetPurgeHistoryMessage message = new GetPurgeHistoryMessage();
            message.Deserialize(reader);
            finished.Notify();

            PurgeHistoryResult response = mItemHandler.GetPurgeHistory(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.Start, 
                message.Limit, 
                message.Sort, 
                message.Options,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());
            
            PurgeHistoryResultMessage resultMessage = new PurgeHistoryResultMessage();
            resultMessage.HistoryResult = response;
            return resultMessage;
        }

        /// <summary>
        /// Like TryUnregisterPurgeRequest, it takes only a GuidMessage, and the handler's boolean
        /// outcome goes back in a BoolResponseMessage rather than as an exception.
        /// </summary>
        INetworkMessage TryExecutePurge(PlasticBinaryReader reader, IStubReadFinished finished)
        {
            GuidMessage message = new GuidMessage();
            message.Deserialize(reader);
            finished.Notify();

            bool response = mItemHandler.TryExecutePurge(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                message.Guid,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            BoolResponseMessage boolResponseMessage = new BoolResponseMessage();
            boolResponseMessage.Response = response;
            return boolResponseMessage;
        }

        /// <summary>
        /// The method bounds consulted by Handles. They are set once in the constructor.
        /// </summary>
        MethodRange mMethodRange;
        /// <summary>
        /// The component that performs every operation. The handlers only translate between wire
        /// messages and its calls.
        /// </summary>
        IServerItemHandler mItemHandler;
        /// <summary>
        /// Turns the organization from the call context into the id passed as the first argument of
        /// every item-handler call.
        /// </summary>
        IGetOrganizationId mGetOrganizationId;
    }
}
