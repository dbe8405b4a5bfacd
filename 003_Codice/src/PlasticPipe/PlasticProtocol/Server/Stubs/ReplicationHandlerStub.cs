/*
 * Serves the replication calls of the server-side protocol: it claims a contiguous range of
 * PlasticMethods values, and ProcessMessage routes each one to a private method of the same shape.
 * Each such method deserializes its request message from the reader, calls finished.Notify(), and
 * then forwards the request fields to the IServerReplicationHandler. Along with the request fields
 * it passes the organization id, resolved through IGetOrganizationId from the current
 * CmCallContext, and caller details from that context. Results are wrapped in a response message
 * and returned; the only state kept between calls is the handler, the organization resolver and
 * the method range.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol;
using PlasticPipe.PlasticProtocol.Messages;
using PlasticPipe.Server;

namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    /// <summary>
    /// Implements IStub; the stub holds no per-request state, so one instance can serve every
    /// replication call routed to it.
    /// </summary>
    internal class ReplicationHandlerStub : IStub
    {
        /// <summary>
        /// Both collaborators are stored as given and used by every request method; nothing here
        /// checks them for null, so a null handler only fails once a request arrives.
        /// </summary>
        internal ReplicationHandlerStub(
            IServerReplicationHandler handler,
            IGetOrganizationId getOrganizationId)
        {
            mReplicationHandler = handler;
            mGetOrganizationId = getOrganizationId;

            // The claimed range is bounded by two enum members, so Handles depends on where the
            // replication methods sit in the PlasticMethods declaration order rather than on the
            // switch in ProcessMessage.
            mMethodRange = new MethodRange();
            mMethodRange.Begin = PlasticMethods.Cancel;
            mMethodRange.End = PlasticMethods.GetMaxPackageVersionSupported;
        }

        /// <summary>
        /// Lets the dispatcher ask whether this stub owns a method before calling ProcessMessage;
        /// the answer comes only from the range set in the constructor.
        /// </summary>
        public bool Handles(PlasticMethods method)
        {
            return mMethodRange.Contains(method);
        }

        /// <summary>
        /// Maps each method to a private method that reads the request, notifies the reader and
        /// calls the replication handler. Two protocol names differ from the handler names here:
        /// GetPackage goes to GetBigPackage and SendPackage goes to SendBigPackage.
        /// </summary>
        public INetworkMessage ProcessMessage(
            PlasticMethods method,
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            switch (method)
            {
                case PlasticMethods.Cancel:
                    return Cancel(
                        reader,
                        finished);
                case PlasticMethods.ContactServer:
                    return ContactServer(
                        reader,
                        finished);
                case PlasticMethods.FilterBranchesCandidates:
                    return FilterBranchesCandidates(
                        reader,
                        finished);
                case PlasticMethods.Finish:
                    return Finish(
                        reader,
                        finished);
                case PlasticMethods.GetBranchesCandidates:
                    return GetBranchesCandidates(
                        reader,
                        finished);
                case PlasticMethods.GetBranchesHeads:
                    return GetBranchesHeads(
                        reader,
                        finished);
                case PlasticMethods.GetChangesetsOnBranch:
                    return GetChangesetsOnBranch(
                        reader,
                        finished);
                case PlasticMethods.GetExistingCsets:
                    return GetExistingCsets(
                        reader,
                        finished);
                case PlasticMethods.GetNewObjectsInfo:
                    return GetNewObjectsInfo(
                        reader,
                        finished);
                case PlasticMethods.GetObjectGuid:
                    return GetObjectGuid(
                        reader,
                        finished);
                case PlasticMethods.GetPackage:
                    return GetBigPackage(
                        reader,
                        finished);
                case PlasticMethods.GetPendingChangesets:
                    return GetPendingChangesets(
                        reader,
                        finished);
                case PlasticMethods.GetPushedFileRevisions:
                    return GetPushedFileRevisions(
                        reader,
                        finished);
                case PlasticMethods.GetPushedFiles:
                    return GetPushedFiles(
                        reader,
                        finished);
                case PlasticMethods.GetReplicationSourcesForObjects:
                    return GetReplicationSourcesForObjects(
                        reader,
                        finished);
                case PlasticMethods.GetReplicationSyncStatus:
                    return GetReplicationSyncStatus(
                        reader,
                        finished);
                case PlasticMethods.GetStatus:
                    return GetStatus(
                        reader,
                        finished);
                case PlasticMethods.ImportPackage:
                    return ImportPackage(
                        reader,
                        finished);
                case PlasticMethods.KeepTransactionAlive:
                    return KeepTransactionAlive(
                        reader,
                        finished);
                case PlasticMethods.ReplicationSetObjectData:
                    return ReplicationSetObjectData(
                        reader,
                        finished);
                case PlasticMethods.ResolveChangeset:
                    return ResolveChangeset(
                        reader,
                        finished);
                case PlasticMethods.RestoreTransactionAlive:
                    return RestoreTransactionAlive(
                        reader,
                        finished);
                case PlasticMethods.SendPackage:
                    return SendBigPackage(
                        reader,
                        finished);
                case PlasticMethods.StartFetch:
                    return StartFetch(
                        reader,
                        finished);
                case PlasticMethods.StartGetPackage:
                    return StartGetPackage(
                        reader,
                        finished);
                case PlasticMethods.StartImportPackage:
                    return StartImportPackage(
                        reader,
                        finished);
                case PlasticMethods.StartPush:
                    return StartPush(
                        reader,
                        finished);
                case PlasticMethods.GetObjectIdsFromGuids:
                    return GetObjectIdsFromGuids(
                        reader,
                        finished);
                case PlasticMethods.GetMaxPackageVersionSupported:
                    return GetMaxPackageVersionSupported(
                        reader,
                        finished);
            }

            // Reached for any method value with no case above, including a value that lies inside
            // the claimed range but has no case; the caller then gets null instead of a message.
            return null;
        }

        /// <summary>
        /// Reads a guid naming the operation to cancel and forwards it with user and machine.
        /// Unlike most calls here it passes no transaction from the call context; the reply is an
        /// empty VoidMessage.
        /// </summary>
        INetworkMessage Cancel(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GuidMessage guidMsg = new GuidMessage();
            guidMsg.Deserialize(reader);

            // Called after the request is fully deserialized and before the handler runs, so it
            // marks the end of reading the request. Every request method keeps this same order:
            // deserialize, notify, then handle.
            finished.Notify();

            // The organization id is resolved anew on each call from the organization carried by
            // CmCallContext.Current, so every request is handled under the caller's own
            // organization.
            mReplicationHandler.Cancel(
                mGetOrganizationId.Get(
                    CmCallContext.Current.GetOrganization()),
                guidMsg.Guid,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            VoidMessage response = new VoidMessage();

            return response;
        }

        /// <summary>
        /// Forwards the single string carried by the request, together with the current transaction
        /// and the caller details; nothing from the handler comes back, so the reply is a
        /// VoidMessage.
        /// </summary>
        INetworkMessage ContactServer(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            StringMessage stringMsg = new StringMessage();
            stringMsg.Deserialize(reader);

            finished.Notify();

            mReplicationHandler.ContactServer(
                mGetOrganizationId.Get(
                    CmCallContext.Current.GetOrganization()),
                stringMsg.Str,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            VoidMessage response = new VoidMessage();

            return response;
        }

        /// <summary>
        /// Sends candidate branches for the given repository to the handler and returns the
        /// filtered list in the same serialized wrapper type that GetBranchesCandidates uses.
        /// </summary>
        INetworkMessage FilterBranchesCandidates(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            FilterBranchesCandidatesMessage
                filterBranchesCandidatesMsg = new FilterBranchesCandidatesMessage();
            filterBranchesCandidatesMsg.Deserialize(reader);

            finished.Notify();

            // A request with no candidate wrapper reaches the handler as a null list instead of
            // failing on the Data access, so the handler must accept null here.
            List<Codice.CM.Common.Replication.BranchCandidates> result =
                mReplicationHandler.FilterBranchesCandidates(
                    mGetOrganizationId.Get(
                        CmCallContext.Current.GetOrganization()),
                    filterBranchesCandidatesMsg.RepId,
                    filterBranchesCandidatesMsg.BranchesCandidates == null ?
                    null : filterBranchesCandidatesMsg.BranchesCandidates.Data,
                    CmCallContext.Current.GetCurrentTransaction(),
                    CmCallContext.Current.GetUser(),
                    CmCallContext.Current.GetMachineName());

            SerializedBranchesCandidatesResponseMessage response =
                new SerializedBranchesCandidatesResponseMessage();
            // A null result from the handler is sent back as a null wrapper, which keeps "no
            // result" apart from an empty list.
            response.BranchesCandidates = result == null ?
                null : new SerializedBranchesCandidates(result);

            return response;
        }

        /// <summary>
        /// Mirrors Cancel: it reads an operation guid and passes it with user and machine only,
        /// with no transaction, and replies with a VoidMessage.
        /// </summary>
        INetworkMessage Finish(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GuidMessage guidMsg = new GuidMessage();
            guidMsg.Deserialize(reader);

            finished.Notify();

            mReplicationHandler.Finish(
                mGetOrganizationId.Get(
                    CmCallContext.Current.GetOrganization()),
                guidMsg.Guid,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            VoidMessage response = new VoidMessage();

            return response;
        }

        /// <summary>
        /// Besides the repository and the branch list, it passes ExcludedReplicationSource, which
        /// lets the handler leave out candidates tied to that source. A null branch wrapper becomes
        /// a null list, and a null result becomes a null response wrapper.
        /// </summary>
        INetworkMessage GetBranchesCandidates(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetBranchesCandidatesMessage getBranchesCandidatesMsg =
                new GetBranchesCandidatesMessage();
            getBranchesCandidatesMsg.Deserialize(reader);

            finished.Notify();

            List<Codice.CM.Common.Replication.BranchCandidates> result =
                mReplicationHandler.GetBranchesCandidates(
                    mGetOrganizationId.Get(
                        CmCallContext.Current.GetOrganization()),
                    getBranchesCandidatesMsg.RepId,
                    getBranchesCandidatesMsg.Branches == null ?
                    null : getBranchesCandidatesMsg.Branches.Data,
                    getBranchesCandidatesMsg.ExcludedReplicationSource,
                    CmCallContext.Current.GetCurrentTransaction(),
                    CmCallContext.Current.GetUser(),
                    CmCallContext.Current.GetMachineName());

            SerializedBranchesCandidatesResponseMessage response =
                new SerializedBranchesCandidatesResponseMessage();
            response.BranchesCandidates = result == null ?
                null : new SerializedBranchesCandidates(result);

            return response;
        }

        /// <summary>
        /// The request filter is passed to the handler unchanged, and the list of heads that comes
        /// back is wrapped for serialization; a null list gives a null wrapper.
        /// </summary>
        INetworkMessage GetBranchesHeads(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetBranchesHeadsMessage getBranchesHeadsMsg =
                new GetBranchesHeadsMessage();
            getBranchesHeadsMsg.Deserialize(reader);

            finished.Notify();

            List<BranchHead> result =
                mReplicationHandler.GetBranchesHeads(
                    mGetOrganizationId.Get(
                        CmCallContext.Current.GetOrganization()),
                    getBranchesHeadsMsg.RepId,
                    getBranchesHeadsMsg.Filter,
                    CmCallContext.Current.GetCurrentTransaction(),
                    CmCallContext.Current.GetUser(),
                    CmCallContext.Current.GetMachineName());

            SerializedBranchesHeadsResponseMessage response =
                new SerializedBranchesHeadsResponseMessage();
            response.BranchesHeads = result == null ?
                null : new SerializedBranchesHeads(result);

            return response;
        }

        /// <summary>
        /// Looks up the changesets of the branch named by a guid within the given repository.
        /// </summary>
        INetworkMessage GetChangesetsOnBranch(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetChangesetsOnBranchMessage getChangesetsOnBranchMsg =
                new GetChangesetsOnBranchMessage();
            getChangesetsOnBranchMsg.Deserialize(reader);

            finished.Notify();

            ReplicatedBranchChangesets result =
                mReplicationHandler.GetChangesetsOnBranch(
                    mGetOrganizationId.Get(
                        CmCallContext.Current.GetOrganization()),
                    getChangesetsOnBranchMsg.RepId,
                    getChangesetsOnBranchMsg.Guid,
                    CmCallContext.Current.GetCurrentTransaction(),
                    CmCallContext.Current.GetUser(),
                    CmCallContext.Current.GetMachineName());

            ReplicatedBranchChangesetsResponseMessage response =
                new ReplicatedBranchChangesetsResponseMessage();
            // The handler result is put in the response as is, with no serialization wrapper and
            // no null check, so null is left to the response message to write.
            response.BranchChangesets = result;

            return response;
        }

        /// <summary>
        /// Sends a list of changeset guids for a repository and gets back a list of guids, which
        /// the handler may narrow to those that exist. Null travels both ways: a null request
        /// wrapper gives a null input, and a null result gives a null response wrapper.
        /// </summary>
        INetworkMessage GetExistingCsets(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetExistingCsetsMessage getExistingCsets =
                new GetExistingCsetsMessage();
            getExistingCsets.Deserialize(reader);

            finished.Notify();

            List<Guid> result =
                mReplicationHandler.GetExistingCsets(
                    mGetOrganizationId.Get(
                        CmCallContext.Current.GetOrganization()),
                    getExistingCsets.RepId,
                    getExistingCsets.Guids == null ?
                    null : getExistingCsets.Guids.Data,
                    CmCallContext.Current.GetCurrentTransaction(),
                    CmCallContext.Current.GetUser(),
                    CmCallContext.Current.GetMachineName());

            SerializedGuidsResponseMessage response =
                new SerializedGuidsResponseMessage();
            response.Guids = result == null ?
                null : new SerializedGuids(result);

            return response;
        }

        /// <summary>
        /// Unwraps the objects-info request, asks the handler for information on new objects in the
        /// repository and wraps the handler's response for serialization, with null kept as null in
        /// both directions.
        /// </summary>
        INetworkMessage GetNewObjectsInfo(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetNewObjectsInfoMessage getNewObjectsInfoMsg =
                new GetNewObjectsInfoMessage();
            getNewObjectsInfoMsg.Deserialize(reader);

            finished.Notify();

            SyncNewObjectsInfoResponse result =
                mReplicationHandler.GetNewObjectsInfo(
                    mGetOrganizationId.Get(
                        CmCallContext.Current.GetOrganization()),
                    getNewObjectsInfoMsg.RepId,
                    getNewObjectsInfoMsg.ObjectsInfoRequest == null ?
                    null : getNewObjectsInfoMsg.ObjectsInfoRequest.Data,
                    CmCallContext.Current.GetCurrentTransaction(),
                    CmCallContext.Current.GetUser(),
                    CmCallContext.Current.GetMachineName());

            SerializedSyncNewObjectsInfoResponseResponseMessage response =
                new SerializedSyncNewObjectsInfoResponseResponseMessage();
            response.ObjectsInfoResponse = result == null ?
                null : new SerializedSyncNewObjectsInfoResponse(result);

            return response;
        }

        /// <summary>
        /// Resolves an object id within a repository to its guid and returns it in a GuidMessage,
        /// the same reply type used by the Start methods.
        /// </summary>
        INetworkMessage GetObjectGuid(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetObjectGuidMessage getObjectGuidMsg =
                new GetObjectGuidMessage();
            getObjectGuidMsg.Deserialize(reader);

            finished.Notify();

            Guid result =
                mReplicationHandler.GetObjectGuid(
                    mGetOrganizationId.Get(
                        CmCallContext.Current.GetOrganization()),
                    getObjectGuidMsg.RepId,
                    getObjectGuidMsg.ObjId,
                    CmCallContext.Current.GetCurrentTransaction(),
                    CmCallContext.Current.GetUser(),
                    CmCallContext.Current.GetMachineName());

            GuidMessage response =
                new GuidMessage();
            response.Guid = result;

            return response;
        }

        /// <summary>
        /// Unlike most collection requests here, msg.Guids is passed straight through and not
        /// unwrapped from a serialized holder.
        /// </summary>
        INetworkMessage GetObjectIdsFromGuids(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetObjectIdsFromGuidsMessage msg =
                new GetObjectIdsFromGuidsMessage();
            msg.Deserialize(reader);

            finished.Notify();

            List<long> result = mReplicationHandler.GetObjectIdsFromGuids(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                msg.RepId,
                msg.Guids,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            GetObjectIdsFromGuidsResponseMessage response =
                new GetObjectIdsFromGuidsResponseMessage();
            // The reply carries the request's own version, so the response is written in the
            // format version the client used. For example, a client that sent version 1 gets a
            // version 1 response.
            response.Version = msg.Version;
            response.Ids = result;

            return response;
        }

        /// <summary>
        /// Serves one chunk of a package: Offset and Size select a byte range of the package named
        /// by the guid, and the client calls again with later offsets to read the rest. The
        /// handler's bytes go back in a ByteArrayMessage as returned.
        /// </summary>
        INetworkMessage GetBigPackage(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetPackageMessage getPackageMsg =
                new GetPackageMessage();
            getPackageMsg.Deserialize(reader);

            finished.Notify();

            byte[] result =
                mReplicationHandler.GetBigPackage(
                    mGetOrganizationId.Get(
                        CmCallContext.Current.GetOrganization()),
                    getPackageMsg.Offset,
                    getPackageMsg.Size,
                    getPackageMsg.Guid,
                    CmCallContext.Current.GetUser(),
                    CmCallContext.Current.GetMachineName());

            ByteArrayMessage response =
                new ByteArrayMessage();
            response.ByteArray = result;

            return response;
        }

        /// <summary>
        /// Sends the source repository and branch plus the destination repository and its auth
        /// data, so the handler can compare both sides. The PendingChangesets result is returned
        /// without a wrapper.
        /// </summary>
        INetworkMessage GetPendingChangesets(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetPendingChangesetsMessage getPendingChangesetsMsg =
                new GetPendingChangesetsMessage();
            getPendingChangesetsMsg.Deserialize(reader);

            finished.Notify();

            PendingChangesets result =
                mReplicationHandler.GetPendingChangesets(
                    mGetOrganizationId.Get(
                        CmCallContext.Current.GetOrganization()),
                    getPendingChangesetsMsg.SrcRepId,
                    getPendingChangesetsMsg.SrcBranch,
                    getPendingChangesetsMsg.DstRepInfo,
                    getPendingChangesetsMsg.DstAuth,
                    CmCallContext.Current.GetCurrentTransaction(),
                    CmCallContext.Current.GetUser(),
                    CmCallContext.Current.GetMachineName());

            PendingChangesetsResponseMessage response =
                new PendingChangesetsResponseMessage();
            response.PendingChangesets = result;

            return response;
        }

        /// <summary>
        /// Keyed by a transaction id from the request and not by repository, so it relies on a push
        /// already started in that transaction.
        /// </summary>
        INetworkMessage GetPushedFileRevisions(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetPushedFileRevisionsMessage getPushedFileRevsMsg =
                new GetPushedFileRevisionsMessage();
            getPushedFileRevsMsg.Deserialize(reader);

            finished.Notify();

            List<RevisionInfo> result =
                mReplicationHandler.GetPushedFileRevisions(
                    mGetOrganizationId.Get(
                        CmCallContext.Current.GetOrganization()),
                    getPushedFileRevsMsg.TransactionId,
                    CmCallContext.Current.GetUser(),
                    CmCallContext.Current.GetMachineName());

            RevisionInfoArrayResponseMessage response =
                new RevisionInfoArrayResponseMessage();

            // Caps the response format at the newest version the client says it can read. For
            // example, a response version of 3 with a client maximum of 2 gives 2, and a client
            // maximum of 5 leaves 3.
            response.Version = Math.Min(
                response.Version, getPushedFileRevsMsg.MaxResponseVersion);
            response.RevisionInfos = result;

            return response;
        }

        /// <summary>
        /// Like GetPushedFileRevisions, it takes a transaction id and returns the files pushed
        /// under it.
        /// </summary>
        INetworkMessage GetPushedFiles(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetPushedFilesMessage getPushedFilesMsg =
                new GetPushedFilesMessage();
            getPushedFilesMsg.Deserialize(reader);

            finished.Notify();

            List<PushedFile> result =
                mReplicationHandler.GetPushedFiles(
                    mGetOrganizationId.Get(
                        CmCallContext.Current.GetOrganization()),
                    getPushedFilesMsg.TransactionId,
                    CmCallContext.Current.GetUser(),
                    CmCallContext.Current.GetMachineName());

            PushedFileListResponseMessage response =
                new PushedFileListResponseMessage();

            // Uses the same version cap: the lower of the response's own version and the client's
            // MaxResponseVersion.
            response.Version = Math.Min(
                response.Version, getPushedFilesMsg.MaxResponseVersion);
            response.PushedFiles = result;

            return response;
        }

        /// <summary>
        /// The handler returns a non-generic IList, which is passed to the response unchanged; how
        /// its items are written depends on the response message.
        /// </summary>
        INetworkMessage GetReplicationSourcesForObjects(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetReplicationSourcesForObjectsMessage getReplicationSourcesMsg =
                new GetReplicationSourcesForObjectsMessage();
            getReplicationSourcesMsg.Deserialize(reader);

            finished.Notify();

            System.Collections.IList result =
                mReplicationHandler.GetReplicationSourcesForObjects(
                    mGetOrganizationId.Get(
                        CmCallContext.Current.GetOrganization()),
                    getReplicationSourcesMsg.RepId,
                    getReplicationSourcesMsg.ObjIds,
                    CmCallContext.Current.GetCurrentTransaction(),
                    CmCallContext.Current.GetUser(),
                    CmCallContext.Current.GetMachineName());

            ReplicationSourceInfoListResponseMessage response =
                new ReplicationSourceInfoListResponseMessage();
            response.ReplicationSourceList = result;

            return response;
        }

        /// <summary>
        /// Compares a local repository with a remote one, using the remote auth data and the
        /// request filter, and wraps the sync status for serialization; a null status is sent back
        /// as null.
        /// </summary>
        INetworkMessage GetReplicationSyncStatus(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetReplicationSyncStatusMessage getReplicationSyncStatusMsg =
                new GetReplicationSyncStatusMessage();
            getReplicationSyncStatusMsg.Deserialize(reader);

            finished.Notify();

            ReplicationSyncStatus result =
                mReplicationHandler.GetReplicationSyncStatus(
                    mGetOrganizationId.Get(
                        CmCallContext.Current.GetOrganization()),
                    getReplicationSyncStatusMsg.RepInfo,
                    getReplicationSyncStatusMsg.RemoteRepInfo,
                    getReplicationSyncStatusMsg.RemoteAuth,
                    getReplicationSyncStatusMsg.Filter,
                    CmCallContext.Current.GetCurrentTransaction(),
                    CmCallContext.Current.GetUser(),
                    CmCallContext.Current.GetMachineName());

            SerializedReplicationSyncStatusResponseMessage response =
                new SerializedReplicationSyncStatusResponseMessage();
            response.ReplicationSyncStatus = result == null ?
                null : new SerializedReplicationSyncStatus(result);

            return response;
        }

        /// <summary>
        /// Needs only a source and an operation guid plus the caller details, with no transaction.
        /// The ReplicationStatus is returned unwrapped, so a client can ask for progress by guid
        /// between other calls.
        /// </summary>
        INetworkMessage GetStatus(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            GetStatusMessage getStatusMsg =
                new GetStatusMessage();
            getStatusMsg.Deserialize(reader);

            finished.Notify();

            ReplicationStatus result =
                mReplicationHandler.GetStatus(
                    mGetOrganizationId.Get(
                        CmCallContext.Current.GetOrganization()),
                    getStatusMsg.Source,
                    getStatusMsg.Guid,
                    CmCallContext.Current.GetUser(),
                    CmCallContext.Current.GetMachineName());

            ReplicationStatusResponseMessage response =
                new ReplicationStatusResponseMessage();
            response.ReplicationStatus = result;

            return response;
        }

        /// <summary>
        /// Passes the destination repository, the translation mode and table, and the Timespan to
        /// the handler; nothing comes back, so the reply is a VoidMessage.
        /// </summary>
        INetworkMessage ImportPackage(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            ImportPackageMessage importPackageMsg = new ImportPackageMessage();
            importPackageMsg.Deserialize(reader);

            finished.Notify();

            // This call and the Start calls pass full credentials and the client's full version
            // from the call context, while most other calls pass only the user name.
            mReplicationHandler.ImportPackage(
                mGetOrganizationId.Get(
                    CmCallContext.Current.GetOrganization()),
                importPackageMsg.DstRepId,
                importPackageMsg.TranslationMode,
                importPackageMsg.TranslationTable,
                importPackageMsg.Timespan,
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetCredentials(),
                CmCallContext.Current.GetMachineName(),
                CmCallContext.Current.GetFullVersion());

            return new VoidMessage();
        }

        /// <summary>
        /// Answers without calling the replication handler: the request is read to keep the stream
        /// in step, and the reply form depends on the request version.
        /// </summary>
        INetworkMessage KeepTransactionAlive(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            KeepTransactionAliveMessage msg = new KeepTransactionAliveMessage();
            msg.Deserialize(reader);

            finished.Notify();

            // Version 0 clients get an empty reply. Any other version gets an Int32Message whose
            // value is always 0, so newer clients receive a concrete value to read.
            if (msg.Version == 0)
                return new VoidMessage();

            Int32Message response = new Int32Message();
            response.Int32 = 0;

            return response;
        }

        /// <summary>
        /// Carries object data for a repository, with a flag asking the handler to check whether
        /// the data already exists and a guid for the operation.
        /// </summary>
        INetworkMessage ReplicationSetObjectData(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            ReplicationSetObjectDataMessage replicationObjectDataMsg =
                new ReplicationSetObjectDataMessage();
            replicationObjectDataMsg.Deserialize(reader);

            finished.Notify();

            // The try/finally ties the release of the request data's buffer to this method,
            // whether the handler call returns or throws.
            try
            {
                mReplicationHandler.ReplicationSetObjectData(
                    mGetOrganizationId.Get(
                        CmCallContext.Current.GetOrganization()),
                    replicationObjectDataMsg.RepId,
                    replicationObjectDataMsg.Data,
                    replicationObjectDataMsg.CheckDataExists,
                    replicationObjectDataMsg.Guid,
                    CmCallContext.Current.GetUser(),
                    CmCallContext.Current.GetMachineName());

                return new VoidMessage();
            }
            finally
            {
                // Data can be null after deserialization, so the release is guarded; without the
                // finally block, a throwing handler would skip the release.
                if (replicationObjectDataMsg.Data != null)
                    replicationObjectDataMsg.Data.ReleaseBuffer();
            }
        }

        /// <summary>
        /// Resolves a changeset by repository and guid and returns its replicated info unwrapped in
        /// the response.
        /// </summary>
        INetworkMessage ResolveChangeset(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            ResolveChangesetMessage csetResolveMsg = new ResolveChangesetMessage();
            csetResolveMsg.Deserialize(reader);

            finished.Notify();

            ReplicatedChangesetInfo result =
                mReplicationHandler.ResolveChangeset(
                    mGetOrganizationId.Get(
                        CmCallContext.Current.GetOrganization()),
                    csetResolveMsg.RepId,
                    csetResolveMsg.Guid,
                    CmCallContext.Current.GetCurrentTransaction(),
                    CmCallContext.Current.GetUser(),
                    CmCallContext.Current.GetMachineName());

            ReplicatedChangesetInfoResponseMessage response =
                new ReplicatedChangesetInfoResponseMessage();
            response.ChangesetInfo = result;

            return response;
        }

        /// <summary>
        /// Reads and discards the request, then returns a VoidMessage; as with
        /// KeepTransactionAlive, the handler is not called.
        /// </summary>
        INetworkMessage RestoreTransactionAlive(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            RestoreTransactionAliveMessage msg = new RestoreTransactionAliveMessage();
            msg.Deserialize(reader);

            finished.Notify();

            return new VoidMessage();
        }

        /// <summary>
        /// The upload side of package transfer: each call writes one chunk at the given offset of
        /// the package named by the guid. No transaction is passed.
        /// </summary>
        INetworkMessage SendBigPackage(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            SendPackageMessage sendPackageMsg =
                new SendPackageMessage();
            sendPackageMsg.Deserialize(reader);

            finished.Notify();

            mReplicationHandler.SendBigPackage(
                mGetOrganizationId.Get(
                    CmCallContext.Current.GetOrganization()),
                sendPackageMsg.Offset,
                sendPackageMsg.Data,
                sendPackageMsg.Guid,
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            return new VoidMessage();
        }

        /// <summary>
        /// Begins a fetch from a source repository and branch into a destination repository, with
        /// options and id translation settings. The guid it returns identifies the operation in
        /// later Cancel, Finish, GetStatus and chunk calls.
        /// </summary>
        INetworkMessage StartFetch(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            StartFetchMessage startFetchMsg =
                new StartFetchMessage();
            startFetchMsg.Deserialize(reader);

            finished.Notify();

            Guid result =
                mReplicationHandler.StartFetch(
                    mGetOrganizationId.Get(
                        CmCallContext.Current.GetOrganization()),
                    startFetchMsg.SrcRepInfo,
                    startFetchMsg.SrcBranchInfo,
                    startFetchMsg.DstRepId,
                    startFetchMsg.SrcAuth,
                    startFetchMsg.Options,
                    startFetchMsg.TranslationMode,
                    startFetchMsg.TranslationTable,
                    CmCallContext.Current.GetCurrentTransaction(),
                    CmCallContext.Current.GetCredentials(),
                    CmCallContext.Current.GetMachineName(),
                    CmCallContext.Current.GetFullVersion());

            GuidMessage response =
                new GuidMessage();
            response.Guid = result;

            return response;
        }

        /// <summary>
        /// Passes the MaxPackageVersionSupported from the client, so the handler can build a
        /// package in a version the client reads. The returned guid names the package for the
        /// GetPackage chunk calls that follow.
        /// </summary>
        INetworkMessage StartGetPackage(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            StartGetPackageMessage startGetPackageMsg =
                new StartGetPackageMessage();
            startGetPackageMsg.Deserialize(reader);

            finished.Notify();

            Guid result =
                mReplicationHandler.StartGetPackage(
                    mGetOrganizationId.Get(
                        CmCallContext.Current.GetOrganization()),
                    startGetPackageMsg.RepInfo,
                    startGetPackageMsg.Branch,
                    startGetPackageMsg.ReplicationParameters,
                    startGetPackageMsg.MaxPackageVersionSupported,
                    CmCallContext.Current.GetCurrentTransaction(),
                    CmCallContext.Current.GetCredentials(),
                    CmCallContext.Current.GetMachineName(),
                    CmCallContext.Current.GetFullVersion());

            GuidMessage response =
                new GuidMessage();
            response.Guid = result;

            return response;
        }

        /// <summary>
        /// Takes no request fields, but still deserializes a VoidMessage so the reader is consumed
        /// the same way as in the other methods.
        /// </summary>
        INetworkMessage GetMaxPackageVersionSupported(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            VoidMessage msg = new VoidMessage();
            msg.Deserialize(reader);

            finished.Notify();

            int mpvs = mReplicationHandler.GetMaxPackageVersionSupported(
                mGetOrganizationId.Get(CmCallContext.Current.GetOrganization()),
                CmCallContext.Current.GetCurrentTransaction(),
                CmCallContext.Current.GetUser(),
                CmCallContext.Current.GetMachineName());

            MaxPackageVersionSupportedResponseMessage response =
                new MaxPackageVersionSupportedResponseMessage();
            response.MaxPackageVersion = mpvs;

            return response;
        }

        /// <summary>
        /// Opens an import into the given repository and returns a guid; it passes only the user
        /// name, unlike ImportPackage, which passes full credentials.
        /// </summary>
        INetworkMessage StartImportPackage(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            StartImportPackageMessage startImportPackageMsg =
                new StartImportPackageMessage();
            startImportPackageMsg.Deserialize(reader);

            finished.Notify();

            Guid result =
                mReplicationHandler.StartImportPackage(
                    mGetOrganizationId.Get(
                        CmCallContext.Current.GetOrganization()),
                    startImportPackageMsg.RepId,
                    CmCallContext.Current.GetCurrentTransaction(),
                    CmCallContext.Current.GetUser(),
                    CmCallContext.Current.GetMachineName());

            GuidMessage response =
                new GuidMessage();
            response.Guid = result;

            return response;
        }

        /// <summary>
        /// Starts a push from a source repository and branch to a destination, with flags for
        /// fetching ACLs and checking conflicts plus id translation settings. The returned guid
        /// names the push for later calls.
        /// </summary>
        INetworkMessage StartPush(
            PlasticBinaryReader reader,
            IStubReadFinished finished)
        {
            StartPushMessage startPushMsg =
                new StartPushMessage();
            startPushMsg.Deserialize(reader);

            finished.Notify();

            Guid result =
                mReplicationHandler.StartPush(
                    mGetOrganizationId.Get(
                        CmCallContext.Current.GetOrganization()),
                    startPushMsg.SrcRepId,
                    startPushMsg.SrcBranchInfo,
                    startPushMsg.DstRepInfo,
                    startPushMsg.DstAuth,
                    startPushMsg.FetchAcls,
                    startPushMsg.CheckConflicts,
                    startPushMsg.TranslationMode,
                    startPushMsg.TranslationTable,
                    CmCallContext.Current.GetCurrentTransaction(),
                    CmCallContext.Current.GetCredentials(),
                    CmCallContext.Current.GetMachineName(),
                    CmCallContext.Current.GetFullVersion());

            GuidMessage response =
                new GuidMessage();
            response.Guid = result;

            return response;
        }

        /// <summary>
        /// Assigned only in the constructor and read by Handles.
        /// </summary>
        MethodRange mMethodRange;
        /// <summary>
        /// The target of every replication call; the request methods are thin adapters around it.
        /// </summary>
        readonly Codice.CM.Interfaces.IServerReplicationHandler mReplicationHandler;
        /// <summary>
        /// Turns the organization in the call context into the id passed as the first argument of
        /// each handler call.
        /// </summary>
        readonly IGetOrganizationId mGetOrganizationId;
    }
}
