// STAND-IN: the merge calls of the stand-in repository server (stubs/RepositoryServer): what a
// merge from a changeset (or shelve) into another brings, from the trees of the source, the
// destination and their common ancestor (parents and recorded merge links): items added, deleted
// and moved on the source, files changed on the source only, and files changed on both sides
// (file conflicts, which the client merges). A merge-to applies it on the server as a new
// changeset of the destination branch.
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;

namespace Stubs.RepositoryServer
{
    partial class ItemHandler
    {
        public MergeResult CalculateMerge(
            uint orgId, MergeSource mergeSource, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
                return CalculateMerge(mStore.GetRepository(mergeSource.repInfo.Id), mergeSource);
        }

        public MergeToResult MergeTo(
            uint orgId, MergeSource mergeSource, string comment, Guid triggersGuid,
            Guid trId, SEID user, string clientMachine)
        {
            mStore.CheckWritable();
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(mergeSource.repInfo.Id);
                BranchInfo branch = rep.FindBranch(mergeSource.dstBrId);
                if (branch == null)
                    throw new CmException("BR_NOT_FOUND", mergeSource.dstBrId.ToString());

                mergeSource.dstCsetId = branch.Changeset;
                MergeToResult result = new MergeToResult();
                result.CreatedChangesetId = -1;
                result.MergeResult = CalculateMerge(rep, mergeSource);
                if (result.MergeResult.ResultStatus != MergeResultStatus.AncestorCalculated ||
                    result.MergeResult.ResultConflicts.IsEmpty())
                    return result;
                // The client resolves file conflicts and sends their results (uploaded first).
                Dictionary<long, RevisionInfo> solved = new Dictionary<long, RevisionInfo>();
                if (mergeSource.PreviousSolvedConflicts != null)
                {
                    foreach (object conflict in mergeSource.PreviousSolvedConflicts)
                    {
                        IntermediateFileConflict fileConflict = conflict as IntermediateFileConflict;
                        if (fileConflict != null && fileConflict.ResultRevision != null)
                            solved[fileConflict.ResultRevision.ItemId] = fileConflict.ResultRevision;
                    }
                }
                foreach (FileConflict conflict in result.MergeResult.ResultConflicts.FileConflicts)
                {
                    if (!solved.ContainsKey(conflict.Dst.RevInfo.ItemId))
                        throw new CmException("MERGE_TO_FOUND_CONFLICTS", mergeSource.srcCsetId, branch.Name);
                }

                SEID owner = new SEID(user.Data, false);
                long number = rep.NewChangesetNumber();
                MergeToTree merge = new MergeToTree(rep, number, branch.Id, owner);
                TreeNode tree = merge.Apply(
                    rep.GetTree(branch.Changeset), result.MergeResult.ResultConflicts, solved);

                ChangesetInfo cset = new ChangesetInfo();
                rep.Init(cset, rep.NewObjectId(), Guid.NewGuid(), DateTime.UtcNow);
                cset.Owner = owner;
                cset.ChangesetId = number;
                cset.BranchId = branch.Id;
                cset.RootRevId = tree.RevInfo.Id;
                cset.ParentId = branch.Changeset;
                cset.Comment = comment;
                cset.bIsComplete = true;

                foreach (RevisionInfo rev in merge.NewRevisions)
                    rep.Revisions[rev.Id] = rev;
                rep.Changesets.Add(cset);
                rep.SetTree(number, tree);
                branch.Changeset = number;
                rep.AddMergeLinks(number, branch.Id, new SerializedPendingMergeLinks(new PendingMergeLink[] {
                    new PendingMergeLink(result.MergeResult.AncestorCsetIds[0],
                        mergeSource.srcCsetId, MergeTypeTranslator.GetMergeType(mergeSource)) }));

                result.CreatedChangesetId = number;
                return result;
            }
        }

        static MergeResult CalculateMerge(RepositoryData rep, MergeSource source)
        {
            MergeResult result = new MergeResult();
            result.ResultConflicts = new MergeTreeResult();
            result.VirtualAncestors = new List<VirtualAncestor>();

            long ancestor = source.ancestorCsetId;
            bool bCherrypick = source.srcCsetId < 0 ||
                (source.mergeOptions & MergeOptions.Cherrypick) != 0;
            if (ancestor < 0 && bCherrypick)
            {
                ChangesetInfo src = rep.FindChangeset(source.srcCsetId);
                if (src == null)
                    throw new CmException("CHANGESET_DOESNTEXIST", source.srcCsetId.ToString());
                ancestor = src.ParentId;
            }
            else if (ancestor < 0)
            {
                if (rep.GetAncestors(source.dstCsetId).Contains(source.srcCsetId))
                {
                    result.ResultStatus = MergeResultStatus.MergeNotNeededAlreadyConnected;
                    result.AncestorCsetIds = new long[] { source.srcCsetId };
                    return result;
                }
                ancestor = rep.GetCommonAncestor(source.srcCsetId, source.dstCsetId);
            }

            result.AncestorCsetIds = new long[] { ancestor };
            if (ancestor < 0)
            {
                result.ResultStatus = MergeResultStatus.AncestorNotFound;
                return result;
            }

            result.ResultStatus = MergeResultStatus.AncestorCalculated;
            Classify(Entries(rep, ancestor), Entries(rep, source.srcCsetId),
                WithCheckouts(Entries(rep, source.dstCsetId), source.wkChanges), result.ResultConflicts);
            return result;
        }

        // Sorts the source's changes since the ancestor against the destination's.
        static void Classify(Dictionary<long, Entry> baseEntries, Dictionary<long, Entry> src,
            Dictionary<long, Entry> dst, MergeTreeResult result)
        {
            foreach (Entry s in src.Values)
            {
                Entry a, d;
                baseEntries.TryGetValue(s.ItemId, out a);
                dst.TryGetValue(s.ItemId, out d);
                // An item added on the source is applied whenever the destination has no item with
                // that id. Another item already at the same path on the destination goes
                // unreported here, unlike the real merge, which reports it as an evil twin
                // conflict.
                if (a == null)
                {
                    if (d == null)
                        result.AddsToApply.Add(Changed(s, Difference.DiffNodeStatus.Added, null));
                    continue;
                }
                if (d == null)
                    continue;

                // A move is applied only when the destination kept the ancestor path. When both
                // sides moved the item, nothing is applied or reported in this stub, while the
                // real merge reports a divergent move conflict.
                if (s.Path != a.Path && d.Path == a.Path)
                    result.MovesToApply.Add(new DiffMoved(d.Node.RevInfo, s.Node.RevInfo,
                        s.Node.ItemFSProtection, d.Path, d.ParentItemId, s.Path, s.ParentItemId));

                RevisionInfo srcRev = s.Node.RevInfo;
                if (srcRev.Type == EnumRevisionType.enDirectory || srcRev.Id == a.Node.RevInfo.Id ||
                    srcRev.Id == d.Node.RevInfo.Id)
                    continue;

                DiffChanged srcChange = Changed(s, Difference.DiffNodeStatus.Changed, a);
                if (d.Node.RevInfo.Id == a.Node.RevInfo.Id && !(d.Node is ChangedNode))
                {
                    result.FilesModifiedOnSource.Add(new FileConflict(srcChange, null));
                    continue;
                }
                result.FileConflicts.Add(new FileConflict(
                    srcChange, Changed(d, Difference.DiffNodeStatus.Changed, a)));
            }

            foreach (Entry a in baseEntries.Values)
            {
                Entry d;
                bool bParentDeleted = baseEntries.ContainsKey(a.ParentItemId) &&
                    !src.ContainsKey(a.ParentItemId);
                // A source delete is applied only when the destination still holds the ancestor
                // revision. If the destination changed the item, the delete is dropped without a
                // conflict, while the real merge reports a change/delete conflict.
                if (!src.ContainsKey(a.ItemId) && !bParentDeleted &&
                    dst.TryGetValue(a.ItemId, out d) && d.Node.RevInfo.Id == a.Node.RevInfo.Id)
                    result.DeletesToApply.Add(Changed(d, Difference.DiffNodeStatus.Deleted, null));
            }
        }

        static DiffChanged Changed(Entry entry, Difference.DiffNodeStatus status, Entry baseEntry)
        {
            if (baseEntry == null)
                return new DiffChanged(entry.Node.RevInfo, entry.Node.ItemFSProtection,
                    entry.Path, entry.ParentItemId, status);

            return new DiffChanged(entry.Node.RevInfo, entry.Node.ItemFSProtection, entry.Path,
                entry.ParentItemId, status, baseEntry.Node.RevInfo, baseEntry.Node.ItemFSProtection);
        }
    }
}
