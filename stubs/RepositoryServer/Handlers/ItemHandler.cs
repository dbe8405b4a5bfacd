// STAND-IN: the repository server's ItemHandler (IServerItemHandler) for the stand-in repository server
// (stubs/RepositoryServer). Members that no job calls yet throw NotSupportedException naming
// the method; an area implements a member in its own partial file and drops it here.
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Interfaces;

namespace Stubs.RepositoryServer
{
    partial class ItemHandler : IServerItemHandler
    {
        public ItemHandler(Store store)
        {
            mStore = store;
        }

        public void SetObjectsDataPacket(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Codice.CM.Common.Serialization.DataPacket packet,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("SetObjectsDataPacket");
        }

        public Codice.CM.Common.CheckInResult CheckIn(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Int64 brId,
            Int64 rootRevId,
            Codice.CM.Common.CheckinSource ciSource,
            Codice.CM.Common.CheckinOptions options,
            Codice.CM.Common.SEID author,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            // Check-in is not available in this stub: the call always throws, whereas the real
            // server's CheckIn creates a new changeset from the given check-in source.
            throw new NotSupportedException("CheckIn");
        }

        public void ChangeRevisionType(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long itemId,
            Codice.CM.Common.EnumRevisionType type,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("ChangeRevisionType");
        }

        public Codice.CM.Common.QueryResultWithOffset ExecuteSimpleQueryWithOffsetResult(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Codice.CM.Common.Query query,
            Codice.CM.Common.EnumQueryDirection direction,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("ExecuteSimpleQueryWithOffsetResult");
        }

        public Object[] ExecuteSimpleQuery(
            uint orgId,
            Codice.CM.Common.RepId[] repIds,
            Codice.CM.Common.Query[] queries,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("ExecuteSimpleQuery");
        }

        public void ExecuteQuery(
            uint orgId,
            Codice.CM.Common.RepId repId,
            string query,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("ExecuteQuery");
        }

        public List<Codice.CM.Common.ChangesetInfo> GetChangesetsInfo(
            uint orgId,
            Codice.CM.Common.RepId repId,
            List<long> csNumbers,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetChangesetsInfo");
        }

        public Codice.CM.Common.Merge.CalculateMergeResult InternalCalculateMergeToForXlink(
            uint orgId,
            Codice.CM.Common.MergeSource mergeSource,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("InternalCalculateMergeToForXlink");
        }

        public Codice.CM.Common.MergeToResult InternalMergeToWithEncryption(
            uint orgId,
            Codice.CM.Common.MergeSource mergeSource,
            System.String comment,
            System.Guid triggersGuid,
            Codice.CM.Common.EncryptionSettings encryptionSettings,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("InternalMergeToWithEncryption");
        }

        public Codice.CM.Common.AnnotateNode GetAnnotateGraphForBranchDifferences(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long brId,
            long itemId,
            long revId,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetAnnotateGraphForBranchDifferences");
        }

        public Codice.CM.Common.AnnotateNode GetAnnotateGraphForChangesetDifferences(
            uint orgId,
            Codice.CM.Common.RepId repId,
            long csetId,
            long itemId,
            long revId,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetAnnotateGraphForChangesetDifferences");
        }

        public Codice.CM.Common.ChangesetInfo GetNewestChangesetForRepository(
            uint orgId,
            Codice.CM.Common.RepId repId,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetNewestChangesetForRepository");
        }

        public void ResetRepositoryDateIfEmpty(
            uint orgId,
            Codice.CM.Common.RepId repId,
            ulong utcTimeTicks,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("ResetRepositoryDateIfEmpty");
        }

        public IList<Codice.CM.Common.ChangesetInfo> GetChangesetsInfo(
            uint orgId,
            Codice.CM.Common.RepId repId,
            IList<Guid> csets,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetChangesetsInfo");
        }

        public Codice.CM.Common.ChangesetWalkResult GetUnlinkedFromBaseChangesets(
            uint orgId,
            Codice.CM.Common.RepId repId,
            IList<long> baseCsets,
            IList<long> heads,
            Codice.CM.Common.ChangesetWalkOptions options,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetUnlinkedFromBaseChangesets");
        }

        public Codice.CM.Common.Tree.TreeNode GetChangesetTreeForVirtualRevision(
            uint orgId,
            Codice.CM.Common.MergeSource mergeSource,
            long itemId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetChangesetTreeForVirtualRevision");
        }

        public void AddLockRule(
            uint orgId,
            Codice.CM.Common.RepId repId,
            string newRule,
            bool dryRun,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("AddLockRule");
        }

        public Codice.CM.Common.RevisionMerge[] GetRevisionMerges(
            uint orgId,
            Codice.CM.Common.RepId repId,
            Int64 objId,
            Codice.CM.Common.ObjectType type,
            Codice.CM.Common.MergeChangeType changeType,
            System.Guid trId,
            Codice.CM.Common.SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("GetRevisionMerges");
        }

        public List<FileWithSize> ListBindingsFiles(
            uint orgId,
            RepId repId,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("ListBindingsFiles");
        }

        public void UploadBindingsFile(
            uint orgId,
            RepId repId,
            ObjectDataInfoWithSize file,
            System.Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("UploadBindingsFile");
        }

        public DataPacket DownloadBindingsFiles(
            uint orgId,
            RepId repId,
            List<string> names,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            throw new NotSupportedException("DownloadBindingsFiles");
        }

        readonly Store mStore;
    }
}
