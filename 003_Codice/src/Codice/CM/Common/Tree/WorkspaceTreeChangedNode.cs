/*
 * Changed node that can remember the revision and file-system protection an item had before it was
 * replaced, so Reset can put them back. A stored revision is ignored on xlinked nodes. A saved
 * protection of -2 means nothing is saved, which keeps it apart from the -1 default of
 * ItemFSProtection.
 */
using Codice.CM.Common;

namespace Codice.CM.Common.Tree
{
    public class WorkspaceTreeChangedNode : ChangedNode
    {
        public const int NULL_ITEM_FS_PROTECTION = -2;

        public WorkspaceTreeChangedNode()
        {
        }

        public WorkspaceTreeChangedNode(string name, RevisionInfo revInfo, TreeNodeStatus status)
            : base(name, revInfo, status)
        {
        }

        public WorkspaceTreeChangedNode(Xlink xlink)
            : base(xlink)
        {
        }

        public RevisionInfo ReplacedRevInfo{ get { return mReplacedRevInfo; }}

        public int ReplacedFsProtection { get { return mReplacedItemFsProtection; } }

        /// <summary>
        /// Stays false on xlinked nodes, even when a previous revision was stored.
        /// </summary>
        public bool Replaced{
            get { return mReplacedRevInfo != null && !Xlinked; } }
        /// <summary>
        /// Replaced splits copied nodes into copies over an existing item and plain copies.
        /// </summary>
        public bool ReplaceCopied { get { return Status == TreeNodeStatus.Copied && Replaced; } }
        public bool SimpleCopied { get { return Status == TreeNodeStatus.Copied && !Replaced; } }
        public bool IsReplacedFsProtection { get { return mReplacedItemFsProtection != NULL_ITEM_FS_PROTECTION; } }

        public void SetAsReplaced(RevisionInfo prevRevInfo)
        {
            mReplacedRevInfo = prevRevInfo;
        }

        public void SetAsReplacedFsProtection(int prevItemFsProtection)
        {
            mReplacedItemFsProtection = prevItemFsProtection;
        }

        public void CleanReplacedFsProtection()
        {
            mReplacedItemFsProtection = NULL_ITEM_FS_PROTECTION;
        }

        /// <summary>
        /// Both inherited overloads route a WorkspaceTreeChangedNode target to the typed overload,
        /// so the saved revision and protection are copied too. Other targets fall back to
        /// ChangedNode's handling.
        /// </summary>
        public override void CloneWithoutReferencesTo(TreeNode node)
        {
            if (node is WorkspaceTreeChangedNode)
            {
                CloneWithoutReferencesTo((WorkspaceTreeChangedNode)node);
                return;
            }

            base.CloneWithoutReferencesTo(node);
        }

        public override void CloneWithoutReferencesTo(ChangedNode node)
        {
            if (node is WorkspaceTreeChangedNode)
            {
                CloneWithoutReferencesTo((WorkspaceTreeChangedNode)node);
                return;
            }

            base.CloneWithoutReferencesTo(node);
        }

        public virtual void CloneWithoutReferencesTo(WorkspaceTreeChangedNode node)
        {
            node.mReplacedRevInfo = mReplacedRevInfo;
            node.mReplacedItemFsProtection = mReplacedItemFsProtection;
            base.CloneWithoutReferencesTo(node);
        }

        /// <summary>
        /// Restores the saved protection and revision before clearing the markers, then lets
        /// ChangedNode reset the status, the checkout flag and the move reference. On an xlinked
        /// node a stored revision is kept, since Replaced is false.
        /// </summary>
        public override void Reset()
        {
            if (IsReplacedFsProtection)
            {
                ItemFSProtection = mReplacedItemFsProtection;
                mReplacedItemFsProtection = NULL_ITEM_FS_PROTECTION;
            }

            if (Replaced)
            {
                UpdateRevisionInfo(mReplacedRevInfo);
                mReplacedRevInfo = null;
            }

            base.Reset();
        }

        protected RevisionInfo mReplacedRevInfo;
        /// <summary>
        /// Starts at the sentinel, so a new node reports no saved protection.
        /// </summary>
        int mReplacedItemFsProtection = NULL_ITEM_FS_PROTECTION;
    }
}
