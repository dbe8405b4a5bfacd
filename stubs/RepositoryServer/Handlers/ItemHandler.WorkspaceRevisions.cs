// STAND-IN: the revision calls of the stand-in repository server (stubs/RepositoryServer) that
// revert, undelete, history, cat and the revision routes make: a revision by id or by spec (an
// item or a path, in a changeset, a label, a branch head or the head of /main), the tree of a
// revision in its changeset, an item and the history of an item.
using System;
using System.Collections.Generic;

using Codice.Client.Common.Cloaked;
using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Stubs.RepositoryServer
{
    partial class ItemHandler
    {
        public RevisionInfo GetRevisionInfo(
            uint orgId, RepId repId, long revisionId, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                RevisionInfo result;
                mStore.GetRepository(repId).Revisions.TryGetValue(revisionId, out result);
                return result;
            }
        }

        public List<RevisionInfo> GetRevisionsInfo(
            uint orgId, RepId repId, List<long> revisionIds, Guid trId, SEID user, string clientMachine)
        {
            List<RevisionInfo> result = new List<RevisionInfo>();
            foreach (long id in revisionIds)
                result.Add(GetRevisionInfo(orgId, repId, id, trId, user, clientMachine));
            return result;
        }

        public ItemInfo GetItemInfo(
            uint orgId, RepId repId, long itemId, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                ItemInfo result;
                mStore.GetRepository(repId).Items.TryGetValue(itemId, out result);
                return result;
            }
        }

        public RevisionInfo ResolveRevSpec(
            uint orgId, RepId repId, RevSpec spec, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                TreeNode node = FindNode(mStore.GetRepository(repId), spec);
                return node == null ? null : node.RevInfo;
            }
        }

        public TreeNode GetChangesetTreeForRevisionByRevSpec(
            uint orgId, RepId repId, RevSpec revSpec, TreeOptions options,
            Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                return TreePaths.Copy(FindNode(mStore.GetRepository(repId), revSpec),
                    (options & TreeOptions.OnlyDirectories) != 0);
            }
        }

        public TreeNode GetChangesetCloakedTreeForRevisionByRevSpec(
            uint orgId, RepId repId, RevSpec revSpec, string cmPath, TreeOptions treeOptions,
            List<string> cloakedRules, string mountPath, CloakedOptions cloakedOptions,
            Guid trId, SEID user, string clientMachine)
        {
            return TreeCloaker.CloakTree(cmPath,
                GetChangesetTreeForRevisionByRevSpec(
                    orgId, repId, revSpec, treeOptions, trId, user, clientMachine),
                mountPath, cloakedRules);
        }

        public TreeNode GetChangesetTreeForRevision(
            uint orgId, RepId repId, long revId, TreeOptions options,
            Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                RevisionInfo rev;
                if (!rep.Revisions.TryGetValue(revId, out rev))
                    return null;

                TreeNode node = FindItemNode(rep.GetTree(rev.Changeset), rev.ItemId);
                return TreePaths.Copy(node, (options & TreeOptions.OnlyDirectories) != 0);
            }
        }

        // Every revision of the item, oldest first, and the branches they are on.
        public HistoryBase[] GetRevisionHistory(
            uint orgId, RepId repId, long itemId, Guid trId, SEID user, string clientMachine)
        {
            lock (mStore)
            {
                RepositoryData rep = mStore.GetRepository(repId);
                List<RevisionInfo> revisions = new List<RevisionInfo>(rep.Revisions.Values)
                    .FindAll(r => r.ItemId == itemId);
                if (revisions.Count == 0)
                    return null;
                revisions.Sort((a, b) => a.Changeset.CompareTo(b.Changeset));

                List<HistoryBase> result = new List<HistoryBase>();
                HashSet<long> branches = new HashSet<long>();
                foreach (RevisionInfo rev in revisions)
                {
                    HistoryRevision history = new HistoryRevision();
                    rep.Init(history, rev.Id, rev.GUID, rev.UtcTimeStamp);
                    history.Owner = rev.Owner;
                    history.Name = ItemName(rep, rev);
                    history.ParentRevisionId = rev.ParentId;
                    history.BranchId = rev.BranchId;
                    history.ChangeSet = rev.Changeset;
                    history.Size = rev.Size;
                    history.Type = rev.Type;
                    history.Hash = rev.Hash;
                    history.Comment = rep.FindChangeset(rev.Changeset).Comment;
                    result.Add(history);
                    branches.Add(rev.BranchId);
                }

                foreach (long branchId in branches)
                {
                    BranchInfo branch = rep.FindBranch(branchId);
                    HistoryBranch history = new HistoryBranch();
                    rep.Init(history, branch.Id, branch.GUID, branch.UtcTimeStamp);
                    history.Owner = branch.Owner;
                    history.Name = branch.Name;
                    history.ParentBranchId = branch.ParentBranch;
                    result.Add(history);
                }
                return result.ToArray();
            }
        }

        static string ItemName(RepositoryData rep, RevisionInfo rev)
        {
            TreeNode node = FindItemNode(rep.GetTree(rev.Changeset), rev.ItemId);
            return node != null ? node.Name : rep.Items[rev.ItemId].Name;
        }

        // The node of a spec: its item or path in its changeset or label, else in its branch's
        // head, else in the head of /main.
        static TreeNode FindNode(RepositoryData rep, RevSpec spec)
        {
            long cset = spec.changesetNumber;
            if (cset == -1 && !string.IsNullOrEmpty(spec.lbName))
            {
                MarkerInfo label = rep.FindLabel(spec.lbName);
                if (label == null)
                    return null;
                cset = label.Changeset;
            }

            if (cset == -1)
            {
                BranchInfo branch = string.IsNullOrEmpty(spec.brName) ?
                    rep.MainBranch : rep.FindBranch(spec.brName);
                if (branch == null)
                    return null;
                cset = branch.Changeset;
            }

            TreeNode tree = rep.GetTree(cset);
            if (tree == null)
                return null;

            return spec.itemId != -1 ?
                FindItemNode(tree, spec.itemId) : TreePaths.Find(tree, spec.cmPath);
        }

        static TreeNode FindItemNode(TreeNode tree, long itemId)
        {
            TreeNode node, parent;
            return TreePaths.FindItem(tree, itemId, out node, out parent) == null ? null : node;
        }
    }
}
