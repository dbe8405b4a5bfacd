// STAND-IN: the object calls of the stand-in repository server's ItemHandler
// (stubs/RepositoryServer): edit an object's comment, look up / move / delete changesets, the
// changeset a branch starts from, find queries (Store/FindQuery.cs) and the branch explorer data.
using System;
using System.Collections.Generic;

using Codice.CM.Common;

namespace Stubs.RepositoryServer
{
    partial class ItemHandler
    {
        public void UpdateObject(
            uint orgId, RepId repId, RepObjectInfo repObjInfo, Guid trId, SEID user, string clientMachine)
        {
            mStore.CheckWritable();
            lock (mStore)
            {
                RepObjectInfo obj = mStore.GetRepository(repId).FindObject(repObjInfo.Id);
                if (obj == null)
                    throw new CmException("CANT_LOCATE_OBJECT_IN_REP", repObjInfo.Id);
                obj.Comment = repObjInfo.Comment;
            }
        }

        public object ExecuteSimpleQuery(
            uint orgId, RepId repId, Query query, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
                return FindQuery.Execute(mStore.GetRepository(repId), query);
        }

        // Moves the changeset and the ones after it on its branch (with their revisions) to the
        // branch, which must have no changesets yet.
        public void MoveChangeset(
            uint orgId, RepId repId, long changesetId, long branchId,
            Guid trId, SEID user, string clientMachine)
        {
            mStore.CheckWritable();
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                ChangesetInfo cset = rep.FindChangeset(changesetId);
                BranchInfo dst = rep.FindBranch(branchId);
                if (cset == null)
                    throw new CmException("CANT_LOCATE_CHANGESET_TO_MOVE_IN_DATABASE", changesetId);
                if (dst == null)
                    throw new CmException("BR_NOT_FOUND", branchId);
                if (rep.Changesets.Exists(c => c.BranchId == branchId))
                    throw new CmException("CHANGESET_MOVE_DST_BRANCH_NOT_EMPTY");

                BranchInfo src = rep.FindBranch(cset.BranchId);
                foreach (ChangesetInfo moved in rep.Changesets.FindAll(
                    c => c.BranchId == src.Id && c.ChangesetId >= changesetId))
                {
                    moved.BranchId = dst.Id;
                    dst.Changeset = Math.Max(dst.Changeset, moved.ChangesetId);
                }
                foreach (RevisionInfo rev in rep.Revisions.Values)
                {
                    if (rev.BranchId == src.Id && rev.Changeset >= changesetId)
                        rev.BranchId = dst.Id;
                }
                src.Changeset = cset.ParentId;
            }
        }

        public bool DeleteChangeset(
            uint orgId, RepId repId, long changesetId, Guid trId, SEID user, string clientMachine)
        {
            mStore.CheckWritable();
            lock (mStore)
                DeleteChangeset(mStore.GetRepository(repId), changesetId);
            return true;
        }

        // Deletes a changeset that no changeset, branch or label depends on, and its revisions;
        // its branch's head goes back to its parent.
        internal static void DeleteChangeset(RepositoryData rep, long number)
        {
            if (number < 0)
            {
                rep.DeleteShelve(number);
                return;
            }
            ChangesetInfo cset = rep.FindChangeset(number);
            if (cset == null)
                throw new CmException("CANT_LOCATE_CHANGESET_TO_DELETE_IN_DATABASE", number);
            if (number == 0)
                throw new CmException("CANNOT_DELETE_CHANGESET_IS_CHANGESET_ZERO");
            ChangesetInfo child = rep.Changesets.Find(c => c.ParentId == number);
            if (child != null)
                throw new CmException("CANNOT_DELETE_CHANGESET_CHANGESET_DEPENDS_ON_IT",
                    number, child.ChangesetId);
            MarkerInfo label = rep.Labels.Find(l => l.Changeset == number);
            if (label != null)
                throw new CmException("CANNOT_DELETE_CHANGESET_LABEL_POINTS_TO_IT", number, label.Name);
            BranchInfo branch = rep.FindBranch(cset.BranchId);
            BranchInfo emptyBranch = rep.Branches.Find(
                b => b != branch && b.Changeset == number && !rep.Changesets.Exists(c => c.BranchId == b.Id));
            if (emptyBranch != null)
                throw new CmException("CANNOT_DELETE_CHANGESET_EMPTY_BRANCH_DEPENDS_ON_IT",
                    number, emptyBranch.Name);

            rep.Changesets.Remove(cset);
            foreach (RevisionInfo rev in new List<RevisionInfo>(rep.Revisions.Values))
            {
                if (rev.Changeset == number)
                    rep.Revisions.Remove(rev.Id);
            }
            rep.AttributeValues.RemoveAll(v => v.SourceObject.Id == cset.Id);
            branch.Changeset = cset.ParentId;
        }

        public BranchExplorerData GetBranchExplorer(
            uint orgId, RepId repId, long utcStartTicks, long utcEndTicks,
            BranchExplorerOptions options, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                bool bIncludeHidden = (options & BranchExplorerOptions.IncludeHidden) != 0;
                BranchExplorerData result = new BranchExplorerData();
                result.Branches = new List<BranchExplorerData.Branch>();
                result.Changesets = new List<BranchExplorerData.Changeset>();
                // This list stays empty even when merge links have been recorded, so no merge
                // links come back. The real server fills it with the links between changesets.
                result.MergeLinks = new List<BranchExplorerData.MergeLink>();
                result.Labels = new List<BranchExplorerData.Label>();

                foreach (BranchInfo b in rep.Branches)
                {
                    if (rep.HiddenBranches.Contains(b.Id) && !bIncludeHidden)
                        continue;
                    BranchExplorerData.Branch branch = new BranchExplorerData.Branch();
                    SplitGuid(b.GUID, out branch.GuidHigh, out branch.GuidLow);
                    branch.BrId = b.Id;
                    branch.FullName = b.Name;
                    branch.TimeStamp = b.UtcTimeStamp;
                    branch.ParentBrId = b.ParentBranch;
                    branch.HeadCset = b.Changeset;
                    branch.Owner = b.Owner;
                    branch.IsHidden = rep.HiddenBranches.Contains(b.Id);
                    result.Branches.Add(branch);
                }

                foreach (ChangesetInfo c in rep.Changesets)
                {
                    long ticks = c.UtcTimeStamp.Ticks;
                    if (ticks < utcStartTicks || (utcEndTicks > 0 && ticks > utcEndTicks)
                        || !result.Branches.Exists(b => b.BrId == c.BranchId))
                        continue;
                    BranchExplorerData.Changeset cset = new BranchExplorerData.Changeset();
                    SplitGuid(c.GUID, out cset.GuidHigh, out cset.GuidLow);
                    cset.CsetId = c.ChangesetId;
                    cset.ObjectId = c.Id;
                    // The replication source is always empty in this stub. The real server names
                    // the source server and repository of a replicated changeset here.
                    cset.ReplicationSourceRepServer = string.Empty;
                    cset.ReplicationSourceRepName = string.Empty;
                    cset.TimeStamp = c.UtcTimeStamp;
                    cset.BrId = c.BranchId;
                    cset.ParentCsetId = c.ParentId;
                    cset.Owner = c.Owner;
                    result.Changesets.Add(cset);
                }

                foreach (MarkerInfo l in rep.Labels)
                {
                    BranchExplorerData.Label label = new BranchExplorerData.Label();
                    SplitGuid(l.GUID, out label.GuidHigh, out label.GuidLow);
                    label.LabelId = l.Id;
                    label.Name = l.Name;
                    label.BrId = rep.FindChangeset(l.Changeset).BranchId;
                    label.CsetId = l.Changeset;
                    label.Owner = l.Owner;
                    result.Labels.Add(label);
                }
                return result;
            }
        }

        // The two halves the branch explorer names a guid by (BrExDataBuilder.GetGuidFromLongs).
        static void SplitGuid(Guid guid, out long high, out long low)
        {
            byte[] bytes = guid.ToByteArray();
            high = BitConverter.ToInt64(bytes, 8);
            low = BitConverter.ToInt64(bytes, 0);
        }
    }
}
