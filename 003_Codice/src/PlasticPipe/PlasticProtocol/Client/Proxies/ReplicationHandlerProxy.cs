/*
 * Client-side implementation of the replication handler that turns each interface call into a
 * remote invocation on one server. Most methods copy their arguments into a request message,
 * create an empty response message, and pass both with a method identifier and the stored server
 * to the injected invoker; the result is then read from the response, or a void response is used
 * when nothing comes back. Several methods catch a version-not-supported error and resend the same
 * request at an older message version. The only state is the server and invoker set in the
 * constructor, shared by every call.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Common.Replication;
using Codice.CM.Interfaces;

using PlasticPipe.PlasticProtocol.Client;
using PlasticPipe.PlasticProtocol.Messages;
using static PlasticPipe.PlasticProtocol.Messages.MethodVersion;

using PlasticGuid = System.Guid;

namespace PlasticPipe.PlasticProtocol.Client.Proxies
{
    /// <summary>
    /// Members are explicit interface implementations, so they are reachable only through an
    /// IReplicationHandler or IPlasticProtocolProxy reference, which is why internal calls cast
    /// this to the interface first.
    /// </summary>
    public class ReplicationHandlerProxy : IReplicationHandler, IPlasticProtocolProxy
    {
        /// <summary>
        /// Neither argument is checked here, so a null invoker or server only surfaces on the first
        /// remote call.
        /// </summary>
        public ReplicationHandlerProxy(
            PlasticServer server,
            IInvokeMethod invokeMethod)
        {
            mServer = server;
            mInvokeMethod = invokeMethod;
        }

        #region IReplicationHandler Members

        /// <summary>
        /// The transaction guid is the only payload; the void response just completes the exchange,
        /// and any failure comes back as an exception from the invoker.
        /// </summary>
        void IReplicationHandler.Cancel(Guid tr)
        {
            GuidMessage guidMsg = new GuidMessage();
            guidMsg.Guid = tr;

            VoidMessage voidMessage = new VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.Cancel, guidMsg, voidMessage);
        }

        /// <summary>
        /// Sends only the server string and expects no data back; success is signalled by the
        /// invoker returning without throwing.
        /// </summary>
        void IReplicationHandler.ContactServer(string server)
        {
            StringMessage stringMessage = new StringMessage();
            stringMessage.Str = server;

            VoidMessage voidMessage = new VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.ContactServer, stringMessage, voidMessage);
        }

        /// <summary>
        /// The caller gets the candidates decoded from the response, not the object passed in, so
        /// the server decides which entries survive the filter.
        /// </summary>
        SerializedBranchesCandidates IReplicationHandler.FilterBranchesCandidates(
            RepId repId, SerializedBranchesCandidates branchesCandidates)
        {
            FilterBranchesCandidatesMessage filterBranchesMessage = new
                FilterBranchesCandidatesMessage();

            filterBranchesMessage.RepId = repId;
            filterBranchesMessage.BranchesCandidates = branchesCandidates;

            SerializedBranchesCandidatesResponseMessage response = new SerializedBranchesCandidatesResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.FilterBranchesCandidates, filterBranchesMessage, response);

            return response.BranchesCandidates;
        }

        void IReplicationHandler.Finish(Guid tr)
        {
            GuidMessage guidMsg = new GuidMessage();
            guidMsg.Guid = tr;

            VoidMessage voidMessage = new VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.Finish, guidMsg, voidMessage);
        }

        /// <summary>
        /// The excluded replication source travels alongside the branch guids so that the server
        /// can leave out candidates tied to that source.
        /// </summary>
        SerializedBranchesCandidates IReplicationHandler.GetBranchesCandidates(
            RepId repId, SerializedGuids branches, Guid excludedReplicationSource)
        {
            GetBranchesCandidatesMessage getBranchesMessage = new GetBranchesCandidatesMessage();

            getBranchesMessage.RepId = repId;
            getBranchesMessage.Branches = branches;
            getBranchesMessage.ExcludedReplicationSource = excludedReplicationSource;

            SerializedBranchesCandidatesResponseMessage response = new SerializedBranchesCandidatesResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetBranchesCandidates, getBranchesMessage, response);

            return response.BranchesCandidates;
        }

        /// <summary>
        /// The filter object is forwarded unchanged, and the heads come from the response message
        /// after the invoker fills it.
        /// </summary>
        SerializedBranchesHeads IReplicationHandler.GetBranchesHeads(RepId repId, BranchesFilter filter)
        {
            GetBranchesHeadsMessage getBranchesHeadsMessage = new GetBranchesHeadsMessage();

            getBranchesHeadsMessage.RepId = repId;
            getBranchesHeadsMessage.Filter = filter;

            SerializedBranchesHeadsResponseMessage response = new SerializedBranchesHeadsResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetBranchesHeads, getBranchesHeadsMessage, response);

            return response.BranchesHeads;
        }

        ReplicatedBranchChangesets IReplicationHandler.GetChangesetsOnBranch(RepId repId, PlasticGuid brId)
        {
            GetChangesetsOnBranchMessage getChangesetsOnBranchMessage = new GetChangesetsOnBranchMessage();

            getChangesetsOnBranchMessage.RepId = repId;
            getChangesetsOnBranchMessage.Guid = brId;

            ReplicatedBranchChangesetsResponseMessage response = new ReplicatedBranchChangesetsResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetChangesetsOnBranch, getChangesetsOnBranchMessage, response);

            return response.BranchChangesets;
        }

        /// <summary>
        /// Sends a set of changeset guids and returns the guid set the server places in the
        /// response.
        /// </summary>
        SerializedGuids IReplicationHandler.GetExistingCsets(RepId repId, SerializedGuids csGuids)
        {
            GetExistingCsetsMessage getExistingCsetsMessage = new GetExistingCsetsMessage();

            getExistingCsetsMessage.RepId = repId;
            getExistingCsetsMessage.Guids = csGuids;

            SerializedGuidsResponseMessage response = new SerializedGuidsResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetExistingCsets, getExistingCsetsMessage, response);

            return response.Guids;
        }
        SerializedSyncNewObjectsInfoResponse IReplicationHandler.GetNewObjectsInfo(RepId repId, SerializedSyncNewObjectsInfoRequest request)
        {
            GetNewObjectsInfoMessage getNewObjectsInfoMessage = new GetNewObjectsInfoMessage();

            getNewObjectsInfoMessage.RepId = repId;
            getNewObjectsInfoMessage.ObjectsInfoRequest = request;

            SerializedSyncNewObjectsInfoResponseResponseMessage response = new SerializedSyncNewObjectsInfoResponseResponseMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetNewObjectsInfo, getNewObjectsInfoMessage, response);

            return response.ObjectsInfoResponse;
        }

        /// <summary>
        /// Reuses the guid message type as the response container, reading its Guid after the call.
        /// </summary>
        PlasticGuid IReplicationHandler.GetObjectGuid(RepId repId, long objId)
        {
            GetObjectGuidMessage getObjectGuidMessage = new GetObjectGuidMessage();

            getObjectGuidMessage.RepId = repId;
            getObjectGuidMessage.ObjId = objId;

            GuidMessage response = new GuidMessage();
            mInvokeMethod.Invoke(mServer, PlasticMethods.GetObjectGuid, getObjectGuidMessage, response);

            return response.Guid;
        }

        /// <summary>
        /// Wraps the single guid in a one-element list and goes through the list method, so it is
        /// sent as a version 0 request (see the count check there). It returns element 0; an empty
        /// result list would make that index throw.
        /// </summary>
        long IReplicationHandler.GetObjectId(RepId repId, PlasticGuid objGuid)
        {
            List<PlasticGuid> guids = new List<PlasticGuid>(1);
            guids.Add(objGuid);

            return ((IReplicationHandler)this).GetObjectIdsFromGuids(repId, guids)[0];
        }

        List<long> IReplicationHandler.GetObjectIdsFromGuids(RepId repId, List<PlasticGuid> objGuids)
        {
            GetObjectIdsFromGuidsMessage getObjectIdsFromGuidsMessage = new GetObjectIdsFromGuidsMessage();
            // A request holding exactly one guid is pinned to version 0; any other count keeps
            // whatever version the message constructor set. A null list throws here before
            // anything is sent.
            if (objGuids.Count == 1)
                getObjectIdsFromGuidsMessage.Version = 0;

            getObjectIdsFromGuidsMessage.RepId = repId;
            getObjectIdsFromGuidsMessage.Guids = objGuids;

            GetObjectIdsFromGuidsResponseMessage response = new GetObjectIdsFromGuidsResponseMessage();
            // The response is given the same version as the request, so the reply is read with the
            // layout matching what was sent, for example version 0 for the single-guid path.
            response.Version = getObjectIdsFromGuidsMessage.Version;

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetObjectIdsFromGuids, getObjectIdsFromGuidsMessage, response);

            return response.Ids;
        }

        /// <summary>
        /// Always throws; only the long-offset variant below is carried over this protocol.
        /// </summary>
        byte[] IReplicationHandler.GetPackage(Guid tr, int offset, int size)
        {
            throw new NotImplementedException(
                "GetPackage not supported from plasticprotocol. Use GetBigPackage instead.");
        }

        /// <summary>
        /// The offset is a long, so reads can start past the int range the older overload allowed.
        /// The request still goes out under the GetPackage method identifier, and the returned
        /// bytes are whatever the server placed in the response.
        /// </summary>
        byte[] IReplicationHandler.GetBigPackage(Guid tr, long offset, int size)
        {
            GetPackageMessage getPackageMsg = new GetPackageMessage();
            getPackageMsg.Guid = tr;
            getPackageMsg.Offset = offset;
            getPackageMsg.Size = size;

            ByteArrayMessage byteArrayMessage = new ByteArrayMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetPackage, getPackageMsg, byteArrayMessage);

            return byteArrayMessage.ByteArray;
        }

        /// <summary>
        /// Destination credentials are sent to the server with the request, so the server can reach
        /// the destination repository itself when comparing changesets.
        /// </summary>
        PendingChangesets IReplicationHandler.GetPendingChangesets(
            RepId srcRepId, PlasticGuid srcBranch, RepositoryInfo dstRepInfo, Credentials dstAuth)
        {
            GetPendingChangesetsMessage msg = new GetPendingChangesetsMessage();

            msg.SrcRepId = srcRepId;
            msg.SrcBranch = srcBranch;
            msg.DstRepInfo = dstRepInfo;
            msg.DstAuth = dstAuth;

            PendingChangesetsResponseMessage response = new PendingChangesetsResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetPendingChangesets, msg, response);

            return response.PendingChangesets;
        }

        List<RevisionInfo> IReplicationHandler.GetPushedFileRevisions(Guid tr)
        {
            GetPushedFileRevisionsMessage msg = new GetPushedFileRevisionsMessage();
            msg.TransactionId = tr;

            // The first attempt uses the message's default version. If the server rejects that
            // version, the catch sets the highest version it reported and resends exactly once,
            // using a new response object; a second failure of any kind propagates to the caller.
            try
            {
                RevisionInfoArrayResponseMessage response = new RevisionInfoArrayResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.GetPushedFileRevisions, msg, response);
                return response.RevisionInfos;
            }
            catch (MethodVersionNotSupportedException e)
            {
                msg.Version = e.MaxVersionSupported;
                RevisionInfoArrayResponseMessage response = new RevisionInfoArrayResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.GetPushedFileRevisions, msg, response);
                return response.RevisionInfos;
            }
        }

        /// <summary>
        /// Same single retry as the pushed-revisions call: a version rejection resets the request
        /// to the server's reported maximum and sends it again, and any other exception is not
        /// caught.
        /// </summary>
        List<PushedFile> IReplicationHandler.GetPushedFiles(Guid trId)
        {
            GetPushedFilesMessage msg = new GetPushedFilesMessage();
            msg.TransactionId = trId;

            try
            {
                PushedFileListResponseMessage response = new PushedFileListResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.GetPushedFiles, msg, response);
                return response.PushedFiles;
            }
            catch (MethodVersionNotSupportedException e)
            {
                msg.Version = e.MaxVersionSupported;
                PushedFileListResponseMessage response = new PushedFileListResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.GetPushedFiles, msg, response);
                return response.PushedFiles;
            }
        }

        /// <summary>
        /// Works with non-generic IList both ways, so element types are not checked on this side.
        /// </summary>
        IList IReplicationHandler.GetReplicationSourcesForObjects(RepId repId, IList objIds)
        {
            GetReplicationSourcesForObjectsMessage msg = new GetReplicationSourcesForObjectsMessage();

            msg.RepId = repId;
            msg.ObjIds = objIds;

            ReplicationSourceInfoListResponseMessage response = new ReplicationSourceInfoListResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetReplicationSourcesForObjects, msg, response);

            return response.ReplicationSourceList;
        }

        /// <summary>
        /// Both repositories, the remote credentials and the branch filter go in one request, and
        /// the server returns the whole sync status in its reply.
        /// </summary>
        SerializedReplicationSyncStatus IReplicationHandler.GetReplicationSyncStatus(RepositoryInfo repInfo, RepositoryInfo remoteRepInfo, Credentials remoteAuth, BranchesFilter filter)
        {
            GetReplicationSyncStatusMessage msg = new GetReplicationSyncStatusMessage();

            msg.RepInfo = repInfo;
            msg.RemoteRepInfo = remoteRepInfo;
            msg.RemoteAuth = remoteAuth;
            msg.Filter = filter;

            SerializedReplicationSyncStatusResponseMessage response = new SerializedReplicationSyncStatusResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetReplicationSyncStatus, msg, response);

            return response.ReplicationSyncStatus;
        }

        /// <summary>
        /// The request source is sent with the transaction guid, and the status object comes
        /// straight from the response.
        /// </summary>
        ReplicationStatus IReplicationHandler.GetStatus(PlasticGuid tr, ReplicationStatus.RequestSource source)
        {
            GetStatusMessage msg = new GetStatusMessage();

            msg.Guid = tr;
            msg.Source = source;

            ReplicationStatusResponseMessage response = new ReplicationStatusResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.GetStatus, msg, response);

            return response.ReplicationStatus;
        }

        /// <summary>
        /// All translation settings and the timespan are forwarded unchanged; completion is
        /// signalled only by the invoker returning without error.
        /// </summary>
        void IReplicationHandler.ImportPackage(
            RepId dstRepId, EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable, long timespan)
        {
            ImportPackageMessage msg = new ImportPackageMessage();

            msg.DstRepId = dstRepId;
            msg.TranslationMode = translationMode;
            msg.TranslationTable = translationTable;
            msg.Timespan = timespan;

            VoidMessage voidMessage = new VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.ImportPackage, msg, voidMessage);
        }

        /// <summary>
        /// The check flag is forwarded as is and lets the server act on data that already exists;
        /// nothing is returned.
        /// </summary>
        void IReplicationHandler.ReplicationSetObjectData(
            Guid tr, RepId repId, DataPacket data, bool bCheckDataExists)
        {
            ReplicationSetObjectDataMessage msg = new ReplicationSetObjectDataMessage();

            msg.Guid = tr;
            msg.RepId = repId;
            msg.Data = data;
            msg.CheckDataExists = bCheckDataExists;

            VoidMessage voidMessage = new VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.ReplicationSetObjectData, msg, voidMessage);
        }

        /// <summary>
        /// Resolves a changeset guid in the given repository and returns the changeset info the
        /// server sends back.
        /// </summary>
        ReplicatedChangesetInfo IReplicationHandler.ResolveChangeset(RepId repId, PlasticGuid csId)
        {
            ResolveChangesetMessage msg = new ResolveChangesetMessage();

            msg.RepId = repId;
            msg.Guid = csId;

            ReplicatedChangesetInfoResponseMessage response = new ReplicatedChangesetInfoResponseMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.ResolveChangeset, msg, response);

            return response.ChangesetInfo;
        }

        /// <summary>
        /// Always throws; callers must use the long-offset SendBigPackage.
        /// </summary>
        void IReplicationHandler.SendPackage(Guid tr, int offset, byte[] data)
        {
            throw new NotImplementedException(
                "SendPackage not supported from plasticprotocol. Use SendBigPackage instead.");
        }

        /// <summary>
        /// Uploads one chunk at a long offset under the SendPackage method identifier; the data
        /// array is attached to the message as it is passed in.
        /// </summary>
        void IReplicationHandler.SendBigPackage(Guid tr, long offset, byte[] data)
        {
            SendPackageMessage getPackageMsg = new SendPackageMessage();
            getPackageMsg.Guid = tr;
            getPackageMsg.Offset = offset;
            getPackageMsg.Data = data;

            VoidMessage voidMessage = new VoidMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.SendPackage, getPackageMsg, voidMessage);
        }

        /// <summary>
        /// Maps the boolean onto the options flags and forwards to the options overload: true
        /// becomes FetchAcls and false becomes None, so both overloads share the same version
        /// fallback.
        /// </summary>
        PlasticGuid IReplicationHandler.StartFetch(
            RepositoryInfo srcRepInfo, BranchInfo srcBranchInfo, RepId dstRepId,
            Credentials srcAuth, bool bFetchAcLs, EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable)
        {
            return ((IReplicationHandler)this).StartFetch(
                srcRepInfo, srcBranchInfo, dstRepId, srcAuth,
                bFetchAcLs ? FetchOptions.FetchAcls : FetchOptions.None,
                translationMode, translationTable);
        }

        PlasticGuid IReplicationHandler.StartFetch(
            RepositoryInfo srcRepInfo, BranchInfo srcBranchInfo, RepId dstRepId,
            Credentials srcAuth, FetchOptions options,
            EnumReplicationSEIDTranslationMode translationMode, SEIDTranslationTable translationTable)
        {
            StartFetchMessage msg = new StartFetchMessage();

            msg.SrcRepInfo = srcRepInfo;
            msg.SrcBranchInfo = srcBranchInfo;
            msg.DstRepId = dstRepId;
            msg.SrcAuth = srcAuth;
            msg.Options = options;
            msg.TranslationMode = translationMode;
            msg.TranslationTable = translationTable;

            // The first attempt uses the message's default version, which can carry the options
            // flags.
            try
            {
                GuidMessage response = new GuidMessage();

                mInvokeMethod.Invoke(mServer, PlasticMethods.StartFetch, msg, response);
                return response.Guid;
            }
            catch (MethodVersionNotSupportedException)
            {
                // Retry with previous version (removed options)
                if ((options & FetchOptions.Hydrate) == FetchOptions.Hydrate)
                    throw new CmException("HYDRATE_NOT_SUPPORTED", mServer.OriginalUrl);

                // A no-data fetch cannot be expressed at version 0 either, so it also fails with
                // an error rather than silently fetching data.
                if ((options & FetchOptions.NoData) == FetchOptions.NoData)
                    throw new CmException("FETCH_WITH_NO_DATA_NOT_SUPPORTED", mServer.OriginalUrl);

                // Unlike the other retries, this one drops to version 0 whatever maximum the
                // exception reports. Options with neither flag, such as FetchAcls alone, are
                // retried there.
                msg.Version = 0;

                GuidMessage response = new GuidMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.StartFetch, msg, response);
                return response.Guid;
            }
        }

        PlasticGuid IReplicationHandler.StartGetPackage(
            RepositoryInfo repInfo, PlasticGuid branch, ReplicationParameters replicationParameters,
            int maxPackageVersionSupported)
        {
            StartGetPackageMessage msg = new StartGetPackageMessage();

            msg.RepInfo = repInfo;
            msg.Branch = branch;
            msg.ReplicationParameters = replicationParameters;
            msg.MaxPackageVersionSupported = maxPackageVersionSupported;

            // A caller-supplied maximum of 0, as returned by GetMaxPackageVersionSupported when
            // the server lacks that method, pins the request to version 0 before the first
            // attempt.
            if (maxPackageVersionSupported == 0)
                msg.Version = 0;

            try
            {
                GuidMessage response = new GuidMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.StartGetPackage, msg, response);
                return response.Guid;
            }
            catch (MethodVersionNotSupportedException ex)
            {
                msg.Version = ex.MaxVersionSupported;
                GuidMessage response = new GuidMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.StartGetPackage, msg, response);
                return response.Guid;
            }
        }

        /// <summary>
        /// Asks the server for the highest package version it can produce, sending an empty void
        /// message as the request.
        /// </summary>
        int IReplicationHandler.GetMaxPackageVersionSupported()
        {
            VoidMessage msg = new VoidMessage();

            try
            {
                MaxPackageVersionSupportedResponseMessage response = new MaxPackageVersionSupportedResponseMessage();
                mInvokeMethod.Invoke(mServer, PlasticMethods.GetMaxPackageVersionSupported, msg, response);
                return response.MaxPackageVersion;
            }
            catch (MethodNotFoundException)
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns the guid the server assigns for the import; only the repository id is sent.
        /// </summary>
        PlasticGuid IReplicationHandler.StartImportPackage(RepId repId)
        {
            StartImportPackageMessage msg = new StartImportPackageMessage();

            msg.RepId = repId;

            GuidMessage response = new GuidMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.StartImportPackage, msg, response);

            return response.Guid;
        }

        /// <summary>
        /// Unlike StartFetch, this sends its two booleans directly and has no version fallback, so
        /// a version rejection reaches the caller.
        /// </summary>
        PlasticGuid IReplicationHandler.StartPush(
            RepId srcRepId, BranchInfo srcBranchInfo, RepositoryInfo dstRepInfo,
            Credentials dstAuth, bool bFetchAcLs, bool bCheckConflicts,
            EnumReplicationSEIDTranslationMode translationMode, SEIDTranslationTable translationTable)
        {
            StartPushMessage msg = new StartPushMessage();

            msg.SrcRepId = srcRepId;
            msg.SrcBranchInfo = srcBranchInfo;
            msg.DstRepInfo = dstRepInfo;
            msg.DstAuth = dstAuth;
            msg.FetchAcls = bFetchAcLs;
            msg.CheckConflicts = bCheckConflicts;
            msg.TranslationMode = translationMode;
            msg.TranslationTable = translationTable;

            GuidMessage response = new GuidMessage();

            mInvokeMethod.Invoke(mServer, PlasticMethods.StartPush, msg, response);

            return response.Guid;
        }
        #endregion

        /// <summary>
        /// Exposes the same invoker this proxy uses for all its calls.
        /// </summary>
        IInvokeMethod IPlasticProtocolProxy.GetInvokeMethod()
        {
            return mInvokeMethod;
        }

        /// <summary>
        /// Both fields are set only in the constructor and read by every remote call.
        /// </summary>
        PlasticServer mServer;
        IInvokeMethod mInvokeMethod;
    }
}
