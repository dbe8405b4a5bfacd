/*
 * Declares the server side of replication between repositories. Long-running transfers begin with
 * StartGetPackage, StartImportPackage, StartFetch or StartPush, each returning a Guid, the same
 * type that GetStatus, Cancel and Finish take as trId, and package bytes move through
 * GetBigPackage and SendBigPackage by offset. The remaining methods answer lookups on object guids
 * and ids, changesets on a branch, branch heads and candidates, existing changesets, pushed files
 * and sync status. Most calls identify the caller by a SEID user, but the four methods that carry
 * a short clientVersion take Credentials instead.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;

namespace Codice.CM.Interfaces
{
    public interface IServerReplicationHandler
    {
        /// <summary>
        /// maxPackageVersionSupported is an int, the same type GetMaxPackageVersionSupported
        /// returns, and this call takes a whole RepositoryInfo where most other methods here take
        /// only a RepId.
        /// </summary>
        Guid StartGetPackage(
            uint orgId,
            RepositoryInfo repInfo,
            Guid branch,
            ReplicationParameters replicationParams,
            int maxPackageVersionSupported,
            Guid trId,
            Credentials credentials,
            string clientMachine,
            short clientVersion);

        int GetMaxPackageVersionSupported(
            uint orgId,
            Guid trId,
            SEID user,
            string clientMachine);

        Guid StartImportPackage(
            uint orgId,
            RepId repId,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Returns void and takes no Guid besides trId, unlike StartImportPackage which returns
        /// one; translationMode and translationTable appear together here as they do in StartFetch
        /// and StartPush.
        /// </summary>
        void ImportPackage(
            uint orgId,
            RepId repId,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            long timespan,
            Guid trId,
            Credentials credentials,
            string clientMachine,
            short clientVersion);

        /// <summary>
        /// Takes two Credentials values, srcAuth among the source arguments and credentials near
        /// the end; both have the same type, so swapping them still compiles.
        /// </summary>
        Guid StartFetch(
            uint orgId,
            RepositoryInfo srcRepInfo,
            BranchInfo srcBranchInfo,
            RepId dstRepId,
            Credentials srcAuth,
            FetchOptions options,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            Guid trId,
            Credentials credentials,
            string clientMachine,
            short clientVersion);

        /// <summary>
        /// bFetchAcLs and bCheckConflicts are adjacent bools, so a call with them swapped compiles
        /// without any warning.
        /// </summary>
        Guid StartPush(
            uint orgId,
            RepId srcRepId,
            BranchInfo srcBranchInfo,
            RepositoryInfo dstRepInfo,
            Credentials dstAuth,
            bool bFetchAcLs,
            bool bCheckConflicts,
            EnumReplicationSEIDTranslationMode translationMode,
            SEIDTranslationTable translationTable,
            Guid trId,
            Credentials credentials,
            string clientMachine,
            short clientVersion);

        PendingChangesets GetPendingChangesets(
            uint orgId,
            RepId srcRepId,
            Guid srcBranch,
            RepositoryInfo dstRepInfo,
            Credentials dstAuth,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// offset is a long while size is an int, so a package larger than int.MaxValue bytes can
        /// only be read across several calls at growing offsets.
        /// </summary>
        byte[] GetBigPackage(
            uint orgId,
            long offset,
            int size,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Mirrors GetBigPackage for writing but has no size argument; the byte array itself
        /// carries the chunk.
        /// </summary>
        void SendBigPackage(
            uint orgId,
            long offset,
            byte[] data,
            Guid trId,
            SEID user,
            string clientMachine);

        ReplicationStatus GetStatus(
            uint orgId,
            ReplicationStatus.RequestSource source,
            Guid trId,
            SEID user,
            string clientMachine);

        void Cancel(
            uint orgId,
            Guid trId,
            SEID user,
            string clientMachine);

        void Finish(
            uint orgId,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// The transaction argument is named tr here, as in GetPushedFileRevisions and
        /// GetPushedFiles, so callers using named arguments must write tr rather than trId.
        /// </summary>
        void ReplicationSetObjectData(
            uint orgId,
            RepId repId,
            DataPacket data,
            bool bCheckDataExists,
            Guid tr,
            SEID user,
            string clientMachine);

        Guid GetObjectGuid(
            uint orgId,
            RepId repId,
            long objId,
            Guid trId,
            SEID user,
            string clientMachine);

        List<long> GetObjectIdsFromGuids(
            uint orgId,
            RepId repId,
            List<Guid> guids,
            Guid trId,
            SEID user,
            string clientMachine);

        ReplicatedBranchChangesets GetChangesetsOnBranch(
            uint orgId,
            RepId repId,
            Guid brId,
            Guid trId,
            SEID user,
            string clientMachine);

        ReplicatedChangesetInfo ResolveChangeset(
            uint orgId,
            RepId repId,
            Guid csId,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// Uses the non-generic IList for both input and result, so element types are not checked
        /// at compile time and callers must cast each returned item.
        /// </summary>
        System.Collections.IList GetReplicationSourcesForObjects(
            uint orgId,
            RepId repId,
            System.Collections.IList objIds,
            Guid trId,
            SEID user,
            string clientMachine);

        List<RevisionInfo> GetPushedFileRevisions(
            uint orgId,
            Guid tr,
            SEID user,
            string clientMachine);

        List<BranchHead> GetBranchesHeads(
            uint orgId,
            RepId repId,
            BranchesFilter filter,
            Guid trId,
            SEID user,
            string clientMachine);

        List<Guid> GetExistingCsets(
            uint orgId,
            RepId repId,
            List<Guid> csGuids,
            Guid trId,
            SEID user,
            string clientMachine);

        /// <summary>
        /// excludedReplicationSource is a Guid sitting just before trId, another Guid, so the
        /// compiler cannot catch the two being passed in the wrong order.
        /// </summary>
        List<BranchCandidates> GetBranchesCandidates(
            uint orgId,
            RepId repId,
            List<Guid> branches,
            Guid excludedReplicationSource,
            Guid trId,
            SEID user,
            string clientMachine);

        List<BranchCandidates> FilterBranchesCandidates(
            uint orgId,
            RepId repId,
            List<BranchCandidates> branchesCandidates,
            Guid trId,
            SEID user,
            string clientMachine);

        SyncNewObjectsInfoResponse GetNewObjectsInfo(
            uint orgId,
            RepId repId,
            SyncNewObjectsInfoRequest request,
            Guid trId,
            SEID user,
            string clientMachine);

        ReplicationSyncStatus GetReplicationSyncStatus(
            uint orgId,
            RepositoryInfo repInfo,
            RepositoryInfo remoteRepInfo,
            Credentials remoteAuth,
            BranchesFilter filter,
            Guid trId,
            SEID user,
            string clientMachine);

        List<PushedFile> GetPushedFiles(
            uint orgId,
            System.Guid tr,
            SEID user,
            string clientMachine);

        void ContactServer(
            uint orgId,
            string server,
            System.Guid trId,
            SEID user,
            string clientMachine);
    }
}
