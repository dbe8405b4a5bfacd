/*
 * Declares the replication contract between repositories. It covers starting package export and
 * import, fetching and pushing a branch, moving package bytes in offset-addressed chunks, polling
 * status, and cancelling or finishing. The Start methods return a Guid, and the chunk, status,
 * Cancel and Finish methods each take a Guid named tr. Other members convert object ids to Guids
 * and back, and exchange serialized branch heads, changeset Guids, branch candidates and sync
 * status.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Serialization.Replication;
using Codice.CM.Common.Purge;

namespace Codice.CM.Interfaces
{
    public interface IReplicationHandler
    {
        Guid StartGetPackage(
            RepositoryInfo repInfo,
            Guid branch,
            ReplicationParameters replicationParameters,
            int maxPackageVersionSupported);

        /// <summary>
        /// Returns an int, the same type as StartGetPackage's maxPackageVersionSupported parameter.
        /// </summary>
        int GetMaxPackageVersionSupported();
        Guid StartImportPackage(RepId repId);

        /// <summary>
        /// Takes the destination RepId, the SEID translation mode and table, and a long timespan.
        /// It returns nothing.
        /// </summary>
        void ImportPackage(
            RepId dstRepId,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            long timespan);

        Guid StartFetch(
            RepositoryInfo srcRepInfo,
            BranchInfo srcBranchInfo,
            RepId dstRepId,
            Credentials srcAuth,
            bool bFetchAcLs,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable);

        /// <summary>
        /// The two StartFetch overloads differ only in one parameter: a bool bFetchAcLs here versus
        /// a FetchOptions object.
        /// </summary>
        Guid StartFetch(
            RepositoryInfo srcRepInfo,
            BranchInfo srcBranchInfo,
            RepId dstRepId,
            Credentials srcAuth,
            FetchOptions options,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable);

        /// <summary>
        /// The push direction: a source RepId and a destination RepositoryInfo with destination
        /// credentials, plus a bCheckConflicts flag.
        /// </summary>
        Guid StartPush(
            RepId srcRepId,
            BranchInfo srcBranchInfo,
            RepositoryInfo dstRepInfo,
            Credentials dstAuth,
            bool bFetchAcLs,
            bool bCheckConflicts,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable);

        PendingChangesets GetPendingChangesets(
            RepId srcRepId,
            Guid srcBranch,
            RepositoryInfo dstRepInfo,
            Credentials dstAuth);

        /// <summary>
        /// The plain transfer methods use an int offset, while the Big variants use a long offset.
        /// Offsets above int.MaxValue (2,147,483,647) can therefore only go through GetBigPackage
        /// and SendBigPackage.
        /// </summary>
        byte[] GetPackage(Guid tr, int offset, int size);
        byte[] GetBigPackage(Guid tr, long offset, int size);
        void SendPackage(Guid tr, int offset, byte[] data);
        void SendBigPackage(Guid tr, long offset, byte[] data);
        /// <summary>
        /// The caller passes a RequestSource, a type nested in ReplicationStatus.
        /// </summary>
        ReplicationStatus GetStatus(Guid tr, ReplicationStatus.RequestSource source);
        void Cancel(Guid tr);
        void Finish(Guid tr);

        /// <summary>
        /// The bCheckDataExists flag is passed along with the DataPacket.
        /// </summary>
        void ReplicationSetObjectData(
            Guid tr,
            RepId repId,
            DataPacket data,
            bool bCheckDataExists);

        /// <summary>
        /// GetObjectGuid and GetObjectId convert in opposite directions. GetObjectIdsFromGuids is
        /// the list form of GetObjectId.
        /// </summary>
        Guid GetObjectGuid(RepId repId, long objId);
        long GetObjectId(RepId repId, Guid objGuid);
        List<long> GetObjectIdsFromGuids(RepId repId, List<Guid> guids);

        ReplicatedBranchChangesets GetChangesetsOnBranch(
            RepId repId,
            Guid brId);

        ReplicatedChangesetInfo ResolveChangeset(RepId repId, Guid csId);

        /// <param name="objIds">list of long Ids, BigGuid items</param>
        IList GetReplicationSourcesForObjects(RepId repId, IList objIds);
        List<RevisionInfo> GetPushedFileRevisions(Guid tr);

        SerializedBranchesHeads GetBranchesHeads(
            RepId repId,
            BranchesFilter filter);

        /// <summary>
        /// Takes and returns SerializedGuids.
        /// </summary>
        SerializedGuids GetExistingCsets(
            RepId repId,
            SerializedGuids csGuids);

        SerializedBranchesCandidates GetBranchesCandidates(
            RepId repId,
            SerializedGuids branches,
            Guid excludedReplicationSource);

        /// <summary>
        /// Takes and returns SerializedBranchesCandidates, the type GetBranchesCandidates produces.
        /// </summary>
        SerializedBranchesCandidates FilterBranchesCandidates(
            RepId repId,
            SerializedBranchesCandidates branchesCandidates);

        SerializedSyncNewObjectsInfoResponse GetNewObjectsInfo(
            RepId repId,
            SerializedSyncNewObjectsInfoRequest request);

        /// <summary>
        /// Takes local and remote RepositoryInfo plus remote credentials, not a RepId.
        /// </summary>
        SerializedReplicationSyncStatus GetReplicationSyncStatus(
            RepositoryInfo repInfo,
            RepositoryInfo remoteRepInfo,
            Credentials remoteAuth,
            BranchesFilter filter);

        List<PushedFile> GetPushedFiles(Guid trId);

        /// <summary>
        /// Takes only a server string and returns nothing.
        /// </summary>
        void ContactServer(string server);
    }
}
