/*
 * Tree node that records how an item changed in a workspace: a status, a checkout flag, optional
 * checkin data, an optional xlink and a link to the other half of a move. Its IsReachable override
 * hides deleted and moved-source nodes from TreeNode's name and item id lookups and from its
 * duplicate-name check, so a deleted entry can sit beside a new one with the same name.
 * CheckinItemData holds values that IsDirectory reads and that clone copies, and CheckinException
 * pairs an item id with an exception.
 */
using System;
using System.Diagnostics;

namespace Codice.CM.Common.Tree
{
    [Serializable]
    [DebuggerDisplay("Name={Name}, Status={Status}, CO={CheckedOut}, ItemId={ItemId}")]
    public class ChangedNode : TreeNode
    {
        public TreeNodeStatus Status
        {
            get { return mStatus; }
            set { mStatus = value; }
        }

        /// <summary>
        /// The xlink GUID takes priority over the revision's item id. With neither, the boxed int
        /// -1 is returned.
        /// </summary>
        public override object ItemId
        {
            get
            {
                if (Xlink != null)
                    return Xlink.GUID;

                if (RevInfo != null)
                    return RevInfo.ItemId;

                return -1;
            }
        }

        public bool CheckedOut = false;

        /// <summary>
        /// Moved covers both halves of a move, the source entry and the destination entry.
        /// </summary>
        public bool Moved { get { return MovedSrc || MovedDst; } }
        public bool MovedSrc { get { return Status == TreeNodeStatus.MovedSrc; } }
        public bool MovedDst { get { return Status == TreeNodeStatus.MovedDst; } }
        public bool Deleted { get { return Status == TreeNodeStatus.Deleted; } }
        public bool Copied { get { return Status == TreeNodeStatus.Copied; } }
        public bool Added { get { return Status == TreeNodeStatus.Added; } }
        public bool Normal { get { return Status == TreeNodeStatus.Normal; } }
        public bool Xlinked { get { return Xlink != null; } }

        public CheckinItemData CheckinData;
        public Xlink Xlink;

        public ChangedNode()
        {
        }

        public ChangedNode(string name, RevisionInfo revInfo, TreeNodeStatus status)
            : base(name, revInfo)
        {
            mStatus = status;
        }

        public ChangedNode(Xlink xlink)
            : this(string.Empty, null, TreeNodeStatus.Normal)
        {
            Xlink = xlink;
        }

        /// <summary>
        /// A checked-out node counts as changed without comparing revisions. Otherwise both nodes
        /// need a RevInfo, and a different revision id or a directory on the other side counts as a
        /// change, so only a non-directory with the same revision id is unchanged.
        /// </summary>
        public override bool NodeChanged(TreeNode node)
        {
            if (CheckedOut)
                return true;

            if (RevInfo.Id != node.RevInfo.Id)
                return true;

            if (node.RevInfo.Type == EnumRevisionType.enDirectory)
            {
                // no need to check children
                return true;
            }

            return false;
        }

        /// <summary>
        /// Falls back from RevInfo to CheckinData and then to the presence of children, so a node
        /// with neither reads as a directory once it has a child.
        /// </summary>
        public override bool IsDirectory()
        {
            if (RevInfo != null)
            {
                return RevInfo.Type == EnumRevisionType.enDirectory;
            }

            if (CheckinData != null)
            {
                return CheckinData.Type == EnumRevisionType.enDirectory;
            }

            return HasChildren;
        }

        /// <summary>
        /// Compares status, name and xlink state first, then identity. Xlinked nodes are compared
        /// by xlink GUID only; others by item id, revision id and repository id. Two non-xlinked
        /// nodes without RevInfo are equal once status and name match.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            ChangedNode node = obj as ChangedNode;
            if (node == null)
                return false;

            if (Status != node.Status)
                return false;

            if (Name != node.Name)
                return false;

            if (Xlinked != node.Xlinked)
                return false;

            if (Xlinked)
                return Xlink.GUID == node.Xlink.GUID;

            if (RevInfo == null || node.RevInfo == null)
                return RevInfo == node.RevInfo;

            if (RevInfo.ItemId != node.RevInfo.ItemId)
                return false;

            if (RevInfo.Id != node.RevInfo.Id)
                return false;

            return RevInfo.RepId.Equals(node.RevInfo.RepId);
        }

        /// <summary>
        /// The hash comes from TreeNode, which uses the revision id alone.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Dispatches on the runtime type of the target, so a ChangedNode target also receives the
        /// change fields. Any other TreeNode gets only the base fields.
        /// </summary>
        public override void CloneWithoutReferencesTo(TreeNode node)
        {
            if (node is ChangedNode)
            {
                CloneWithoutReferencesTo((ChangedNode)node);
                return;
            }

            base.CloneWithoutReferencesTo(node);
        }

        /// <summary>
        /// Copies field references, not objects, so the CheckinData and Xlink instances end up
        /// shared. The move reference and the children are not copied.
        /// </summary>
        public virtual void CloneWithoutReferencesTo(ChangedNode node)
        {
            node.CheckinData = CheckinData;
            node.CheckedOut = CheckedOut;
            node.Xlink = Xlink;
            node.Status = mStatus;

            base.CloneWithoutReferencesTo(node);
        }

        public ChangedNode GetMoveReference()
        {
            return mMoveReference;
        }

        public void SetMoveReference(ChangedNode reference)
        {
            mMoveReference = reference;
        }

        /// <summary>
        /// Returns the node to an unchanged state. CheckinData and Xlink are kept.
        /// </summary>
        public virtual void Reset()
        {
            mStatus = TreeNodeStatus.Normal;
            CheckedOut = false;
            mMoveReference = null;
        }

        /// <summary>
        /// Deleted and moved-source entries are skipped by lookups and by the duplicate-name check.
        /// </summary>
        protected override bool IsReachable()
        {
            return (mStatus != TreeNodeStatus.Deleted &&
                mStatus != TreeNodeStatus.MovedSrc);
        }

        protected TreeNodeStatus mStatus;
        /// <summary>
        /// Points to the node at the other end of a move. It is set and read only through
        /// SetMoveReference and GetMoveReference, and Reset clears it.
        /// </summary>
        protected ChangedNode mMoveReference;
    }

    [Serializable]
    public class CheckinItemData
    {
        public EnumRevisionType Type;
        /// <summary>
        /// NewId and ItemFSProtection start at -1 and Size starts at zero until the values are
        /// assigned.
        /// </summary>
        public long NewId = -1;
        public HashInfo Hash = HashInfo.Empty;
        public long Size = 0;
        public int ItemFSProtection = -1;
    }

    [Serializable]
    public class CheckinException
    {
        public CheckinException(object itemId, CmException ex)
        {
            ItemId = itemId;
            Exception = ex;
        }

        public object ItemId;
        public CmException Exception;
    }
}
