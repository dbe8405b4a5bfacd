// STAND-IN: a merge-to on the stand-in repository server (stubs/RepositoryServer): the tree of the
// new changeset of the destination branch, made from the destination head's tree and what the
// merge brings (adds, deletes, moves, files changed on the source, the client's results of the
// file conflicts). Changed files and the directories whose children change get new revisions in
// the new changeset.
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Stubs.RepositoryServer
{
    public class MergeToTree
    {
        public MergeToTree(RepositoryData rep, long csetNumber, long branchId, SEID owner)
        {
            mRep = rep;
            mCset = csetNumber;
            mBranchId = branchId;
            mOwner = owner;
        }

        public readonly List<RevisionInfo> NewRevisions = new List<RevisionInfo>();

        public TreeNode Apply(TreeNode head, MergeTreeResult merge, Dictionary<long, RevisionInfo> solved)
        {
            mRoot = TreePaths.Copy(head, false);

            foreach (DiffChanged delete in merge.DeletesToApply)
                Detach((long)delete.ItemId);

            foreach (DiffMoved move in merge.MovesToApply)
            {
                TreeNode node = Detach((long)move.ItemId);
                node.Name = move.DstPath.Substring(move.DstPath.LastIndexOf('/') + 1);
                Attach(move.DstParentItemId, node);
            }

            List<DiffChanged> adds = new List<DiffChanged>(merge.AddsToApply);
            adds.Sort((x, y) => x.Path.Length.CompareTo(y.Path.Length));
            foreach (DiffChanged add in adds)
            {
                Attach(add.ParentItemId, new TreeNode(
                    add.Path.Substring(add.Path.LastIndexOf('/') + 1), add.RevInfo, add.ItemFSProtection));
            }

            foreach (FileConflict changed in merge.FilesModifiedOnSource)
            {
                TreeNode node = Find((long)changed.Src.ItemId);
                node.RevInfo = NewRevision(changed.Src.RevInfo, node.RevInfo.Id);
                mTouched.Add(node);
            }

            foreach (RevisionInfo result in solved.Values)
            {
                TreeNode node = Find(result.ItemId);
                if (node.RevInfo.Id == result.Id)
                    continue;
                node.RevInfo = NewRevision(result, node.RevInfo.Id);
                mTouched.Add(node);
            }

            NewDirectoryRevisions(mRoot);
            return mRoot;
        }

        TreeNode Detach(long itemId)
        {
            TreeNode node, parent;
            TreePaths.FindItem(mRoot, itemId, out node, out parent);
            parent.RemoveChildByReference(node);
            mTouched.Add(parent);
            return node;
        }

        void Attach(long parentItemId, TreeNode node)
        {
            TreeNode parent = Find(parentItemId);
            parent.AddChild(node);
            mTouched.Add(parent);
        }

        TreeNode Find(long itemId)
        {
            TreeNode node, parent;
            if (TreePaths.FindItem(mRoot, itemId, out node, out parent) == null)
                throw new CmException("ITEM_NOT_FOUND", itemId.ToString());
            return node;
        }

        // A directory changes when something under it changed.
        bool NewDirectoryRevisions(TreeNode node)
        {
            bool bChanged = mTouched.Contains(node);
            if (node.HasChildren)
            {
                foreach (TreeNode child in node.Children)
                    bChanged |= NewDirectoryRevisions(child);
            }

            if (bChanged && node.RevInfo.Type == EnumRevisionType.enDirectory)
                node.RevInfo = NewRevision(node.RevInfo, node.RevInfo.Id);
            return bChanged;
        }

        RevisionInfo NewRevision(RevisionInfo content, long parentRevId)
        {
            RevisionInfo rev = new RevisionInfo();
            mRep.Init(rev, mRep.NewObjectId(), Guid.NewGuid(), DateTime.UtcNow);
            rev.Owner = mOwner;
            rev.Changeset = mCset;
            rev.BranchId = mBranchId;
            rev.Type = content.Type;
            rev.ItemId = content.ItemId;
            rev.ParentId = parentRevId;
            rev.Size = content.Size;
            rev.Hash = content.Hash;

            SortedDictionary<ulong, BaseObjectDataInfo> data;
            if (mRep.RevisionData.TryGetValue(content.Id, out data))
                mRep.RevisionData[rev.Id] = data;
            NewRevisions.Add(rev);
            return rev;
        }

        readonly RepositoryData mRep;
        readonly long mCset;
        readonly long mBranchId;
        readonly SEID mOwner;
        readonly HashSet<TreeNode> mTouched = new HashSet<TreeNode>(ReferenceEqualityComparer.Instance);
        TreeNode mRoot;
    }
}
