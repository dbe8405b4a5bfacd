// STAND-IN: the repository server's ReplicationHandler (IServerReplicationHandler) for the stand-in repository server
// (stubs/RepositoryServer). Members that no job calls yet throw NotSupportedException naming
// the method; an area implements a member in its own partial file and drops it here.
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

namespace Stubs.RepositoryServer
{
    partial class ReplicationHandler : IServerReplicationHandler
    {
        public ReplicationHandler(Store store)
        {
            mStore = store;
        }

        /// <summary>
        /// Every call in this file throws NotSupportedException in this stub, while the real
        /// repository server answers it.
        /// </summary>
        public int GetMaxPackageVersionSupported(
            uint orgId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetMaxPackageVersionSupported");
        }

        public PendingChangesets GetPendingChangesets(
            uint orgId,
            RepId srcRepId,
            Guid srcBranch,
            RepositoryInfo dstRepInfo,
            Credentials dstAuth,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetPendingChangesets");
        }

        public Guid GetObjectGuid(
            uint orgId,
            RepId repId,
            long objId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetObjectGuid");
        }

        public List<long> GetObjectIdsFromGuids(
            uint orgId,
            RepId repId,
            List<Guid> guids,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetObjectIdsFromGuids");
        }

        public ReplicatedBranchChangesets GetChangesetsOnBranch(
            uint orgId,
            RepId repId,
            Guid brId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetChangesetsOnBranch");
        }

        public ReplicatedChangesetInfo ResolveChangeset(
            uint orgId,
            RepId repId,
            Guid csId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("ResolveChangeset");
        }

        public System.Collections.IList GetReplicationSourcesForObjects(
            uint orgId,
            RepId repId,
            System.Collections.IList objIds,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetReplicationSourcesForObjects");
        }

        public List<RevisionInfo> GetPushedFileRevisions(
            uint orgId,
            Guid tr,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetPushedFileRevisions");
        }

        public List<BranchHead> GetBranchesHeads(
            uint orgId,
            RepId repId,
            BranchesFilter filter,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetBranchesHeads");
        }

        public List<Guid> GetExistingCsets(
            uint orgId,
            RepId repId,
            List<Guid> csGuids,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetExistingCsets");
        }

        public List<BranchCandidates> GetBranchesCandidates(
            uint orgId,
            RepId repId,
            List<Guid> branches,
            Guid excludedReplicationSource,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetBranchesCandidates");
        }

        public List<BranchCandidates> FilterBranchesCandidates(
            uint orgId,
            RepId repId,
            List<BranchCandidates> branchesCandidates,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("FilterBranchesCandidates");
        }

        public SyncNewObjectsInfoResponse GetNewObjectsInfo(
            uint orgId,
            RepId repId,
            SyncNewObjectsInfoRequest request,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetNewObjectsInfo");
        }

        public ReplicationSyncStatus GetReplicationSyncStatus(
            uint orgId,
            RepositoryInfo repInfo,
            RepositoryInfo remoteRepInfo,
            Credentials remoteAuth,
            BranchesFilter filter,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetReplicationSyncStatus");
        }

        public List<PushedFile> GetPushedFiles(
            uint orgId,
            System.Guid tr,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetPushedFiles");
        }

        readonly Store mStore;
    }
}
