// STAND-IN: a checkin on the stand-in repository server (stubs/RepositoryServer): the tree of the
// new changeset, made from the branch head's tree and the changed tree that the client sent
// (added, changed, deleted, moved and copied items). A file gets a new revision when its content
// came with it; a directory when anything below it changes (its children's revisions). The result tree holds the nodes
// of the changed tree with their revisions, as the client applies it to its workspace.
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Stubs.RepositoryServer
{
    public partial class TreeCheckin
    {
        public TreeCheckin(
            RepositoryData rep, long headCset, long clientCset, long csetNumber, long branchId, SEID owner)
        {
            mRep = rep;
            mHead = headCset;
            mClientCset = clientCset;
            mCset = csetNumber;
            mBranchId = branchId;
            mOwner = owner;
        }

        public readonly List<RevisionInfo> NewRevisions = new List<RevisionInfo>();
        public readonly List<ItemInfo> NewItems = new List<ItemInfo>();
        // new revision id -> the revision whose data it has (copies that uploaded nothing).
        public readonly Dictionary<long, long> DataOf = new Dictionary<long, long>();
        // A file changed on a revision that is no longer the head's needs a merge (not for shelves
        // or imports).
        public bool CheckBaseRevisions;

        public TreeNode Apply(TreeNode head, ChangedNode changed, out TreeNode result)
        {
            TreeNode root = TreePaths.Copy(head, false);
            mRoot = root;
            Detach(changed, TreeNodeStatus.MovedSrc);
            Detach(changed, TreeNodeStatus.Deleted);

            bool bChanged;
            result = Place(null, changed, out bChanged);
            return root;
        }

        void Detach(ChangedNode changed, TreeNodeStatus status)
        {
            if (changed.Status == status)
            {
                TreeNode node, parent;
                if (!FindItem(changed.RevInfo.ItemId, out node, out parent))
                    throw MergeNeeded();

                parent.RemoveChildByReference(node);
                mTouched.Add(parent);
                if (status == TreeNodeStatus.MovedSrc)
                    mMoved[changed.RevInfo.ItemId] = node;
                return;
            }

            if (!changed.HasChildren)
                return;

            foreach (ChangedNode child in changed.Children)
                Detach(child, status);
        }

        TreeNode Place(TreeNode parent, ChangedNode changed, out bool bParentChanges)
        {
            if (changed.Xlink != null)
                return PlaceXlink(parent, changed, out bParentChanges);

            TreeNode node = PlaceNode(parent, changed);
            bParentChanges = changed.Status != TreeNodeStatus.Normal;

            if (changed.CheckinData != null && changed.CheckinData.ItemFSProtection != -1)
                node.ItemFSProtection = changed.CheckinData.ItemFSProtection;

            List<TreeNode> resultChildren = new List<TreeNode>();
            bool bChildrenChange = false;
            if (changed.HasChildren)
            {
                foreach (ChangedNode child in changed.Children)
                {
                    if (child.Deleted || child.MovedSrc)
                        continue;

                    bool bChildChanges;
                    resultChildren.Add(Place(node, child, out bChildChanges));
                    bChildrenChange |= bChildChanges;
                }
            }

            if (NeedsNewRevision(node, changed, bChildrenChange))
            {
                node.RevInfo = NewRevision(node.RevInfo, changed);
                bParentChanges = true;
            }

            TreeNode result = new TreeNode(changed.Name, node.RevInfo, node.ItemFSProtection);
            foreach (TreeNode child in resultChildren)
                result.AddChildWithoutChecks(child);
            return result;
        }

        TreeNode PlaceNode(TreeNode parent, ChangedNode changed)
        {
            if (parent == null)
                return mRoot;

            TreeNode node;
            switch (changed.Status)
            {
                case TreeNodeStatus.MovedDst:
                    if (!mMoved.TryGetValue(changed.RevInfo.ItemId, out node))
                        throw MergeNeeded();
                    node.Name = changed.Name;
                    parent.AddChild(node);
                    return node;

                case TreeNodeStatus.Added:
                    node = new TreeNode(changed.Name, null, changed.ItemFSProtection);
                    parent.AddChild(node);
                    return node;

                case TreeNodeStatus.Copied:
                    node = FindChild(parent, changed.RevInfo.ItemId);
                    if (node != null)
                        return node;
                    node = new TreeNode(changed.Name, changed.RevInfo, changed.ItemFSProtection);
                    parent.AddChild(node);
                    return node;

                default:
                    node = FindChild(parent, changed.RevInfo.ItemId);
                    if (node == null)
                        throw MergeNeeded();
                    if (CheckBaseRevisions && !changed.IsDirectory() && node.RevInfo.Id != changed.RevInfo.Id)
                        throw new CmMergeNeededException("cs:" + mHead, "cs:" + changed.RevInfo.Changeset);
                    return node;
            }
        }

        bool NeedsNewRevision(TreeNode node, ChangedNode changed, bool bChildrenChange)
        {
            if (changed.Added || changed.Copied)
                return true;

            if (changed.IsDirectory())
                return bChildrenChange || mTouched.Contains(node);

            return changed.CheckinData != null && changed.CheckinData.NewId >= 0;
        }

        RevisionInfo NewRevision(RevisionInfo previous, ChangedNode changed)
        {
            CheckinItemData data = changed.CheckinData;
            bool bUploaded = data != null && data.NewId >= 0;
            RevisionInfo source = changed.Copied ? changed.RevInfo : previous;

            RevisionInfo rev = new RevisionInfo();
            mRep.Init(rev, bUploaded ? data.NewId : mRep.NewObjectId(), Guid.NewGuid(), DateTime.UtcNow);
            rev.Owner = mOwner;
            rev.Changeset = mCset;
            rev.BranchId = mBranchId;
            rev.Type = data != null ? data.Type : changed.RevInfo.Type;
            rev.ItemId = changed.Added ? NewItem(changed, rev.Type) : changed.RevInfo.ItemId;
            rev.ParentId = previous != null && !changed.Added ? previous.Id : -1;

            if (bUploaded)
            {
                rev.Size = data.Size;
                rev.Hash = data.Hash;
            }
            else if (source != null && rev.Type != EnumRevisionType.enDirectory)
            {
                rev.Size = source.Size;
                rev.Hash = source.Hash;
                DataOf[rev.Id] = source.Id;
            }

            NewRevisions.Add(rev);
            return rev;
        }

        long NewItem(ChangedNode changed, EnumRevisionType type)
        {
            ItemInfo item = new ItemInfo(mRep.Info.Id, mRep.NewObjectId(), changed.Name,
                type == EnumRevisionType.enDirectory ? EnumItemType.enDirectory : EnumItemType.enFile,
                null);
            mRep.Init(item, item.Id, Guid.NewGuid(), DateTime.UtcNow);
            item.Owner = mOwner;
            NewItems.Add(item);
            return item.Id;
        }

        bool FindItem(long itemId, out TreeNode node, out TreeNode parent)
        {
            if (TreePaths.FindItem(mRoot, itemId, out node, out parent) != null && parent != null)
                return true;

            foreach (TreeNode moved in mMoved.Values)
            {
                if (TreePaths.FindItem(moved, itemId, out node, out parent) != null && parent != null)
                    return true;
            }
            return false;
        }

        static TreeNode FindChild(TreeNode parent, long itemId)
        {
            if (!parent.HasChildren)
                return null;

            foreach (TreeNode child in parent.Children)
            {
                if (child.RevInfo.ItemId == itemId)
                    return child;
            }
            return null;
        }

        // The client's tree is not based on the head of the branch.
        CmMergeNeededException MergeNeeded()
        {
            return new CmMergeNeededException("cs:" + mHead, "cs:" + mClientCset);
        }

        readonly RepositoryData mRep;
        readonly long mHead;
        readonly long mClientCset;
        readonly long mCset;
        readonly long mBranchId;
        readonly SEID mOwner;
        readonly Dictionary<long, TreeNode> mMoved = new Dictionary<long, TreeNode>();
        readonly HashSet<TreeNode> mTouched = new HashSet<TreeNode>(ReferenceEqualityComparer.Instance);
        TreeNode mRoot;
    }
}
