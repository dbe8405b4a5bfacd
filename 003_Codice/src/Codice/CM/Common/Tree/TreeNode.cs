/*
 * Base node of a repository tree, holding a name, a revision, a file-system protection value and a
 * child list that is allocated on the first add. Name lookups use the shared FSComparer unless the
 * caller passes a StringComparison, and every lookup skips children whose IsReachable returns
 * false. AddChild keeps names unique among reachable children, and the protected static helpers
 * let subclasses share, copy or patch another node's child list in place. Equality uses the name,
 * the protection and the revision id.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Codice.CM.Common.Tree
{
    [Serializable]
    public class TreeNode
    {
        public RevisionInfo RevInfo
        {
            get { return mRevInfo; }
            set { mRevInfo = value; }
        }

        public virtual string Name
        {
            get { return mName; }
            set { mName = value; }
        }

        /// <summary>
        /// Gives the boxed int -1 when there is no revision. XlinkTreeNode overrides this to return
        /// its xlink GUID.
        /// </summary>
        public virtual object ItemId
        {
            get
            {
                if (mRevInfo == null)
                    return -1;

                return mRevInfo.ItemId;
            }
        }

        public void UpdateRevisionInfo(RevisionInfo revInfo)
        {
            mRevInfo = revInfo;
        }

        /// <summary>
        /// A null list and an empty list both count as no children.
        /// </summary>
        public bool HasChildren
        {
            get
            {
                if (mChildren == null || mChildren.Count == 0)
                    return false;

                return true;
            }
        }

        public int ChildrenCount
        {
            get
            {
                return (mChildren == null) ? 0 : mChildren.Count;
            }
        }

        /// <summary>
        /// Returns the list itself, which is null before the first add and after ClearChildren, so
        /// callers check HasChildren or null before iterating.
        /// </summary>
        public IEnumerable Children
        {
            get { return mChildren; }
        }

        public TreeNode()
        {
        }

        public TreeNode(string name, RevisionInfo revInfo)
        {
            mName = name;
            mRevInfo = revInfo;
        }

        public TreeNode(string name, RevisionInfo revInfo, int itemfsprot)
            : this(name, revInfo)
        {
            ItemFSProtection = itemfsprot;
        }

        /// <summary>
        /// The duplicate-name check runs only when the new node is reachable, so a deleted or
        /// moved-source node can be added next to a live child with the same name. A clash throws
        /// before the list changes.
        /// </summary>
        public virtual void AddChild(TreeNode node)
        {
            if (node.IsReachable())
                CheckChildren(node);

            if (mChildren == null)
                mChildren = new List<TreeNode>();

            mChildren.Add(node);
        }

        /// <summary>
        /// Adds with no duplicate-name check, so uniqueness is up to the caller.
        /// </summary>
        public virtual void AddChildWithoutChecks(TreeNode node)
        {
            if (mChildren == null)
                mChildren = new List<TreeNode>();

            mChildren.Add(node);
        }

        /// <summary>
        /// There is no check beyond the list's own, so the index must be below ChildrenCount.
        /// </summary>
        public TreeNode GetChild(int index)
        {
            return mChildren[index];
        }

        /// <summary>
        /// Returns the first reachable child whose name matches under FSComparer, or null.
        /// </summary>
        public TreeNode GetChildByName(string name)
        {
            if (!HasChildren)
                return null;

            foreach (TreeNode child in Children)
            {
                if (!child.IsReachable())
                    continue;

                if (FSComparer.Get().IsSameName(child.mName, name))
                    return child;
            }

            return null;
        }

        public TreeNode GetChildByName(string name, StringComparison nameComparison)
        {
            return GetChildByName(name.AsSpan(), nameComparison);
        }

        /// <summary>
        /// Compares with the caller's StringComparison instead of FSComparer. The string overload
        /// only wraps the name as a span.
        /// </summary>
        public TreeNode GetChildByName(ReadOnlySpan<char> name, StringComparison nameComparison)
        {
            if (!HasChildren)
                return null;

            foreach (TreeNode child in Children)
            {
                if (!child.IsReachable())
                    continue;

                if (name.Equals(child.mName, nameComparison))
                    return child;
            }

            return null;
        }

        /// <summary>
        /// ItemId is boxed, so itemId must have the same boxed type: an int -1 never equals a long
        /// -1.
        /// </summary>
        public TreeNode GetChildByItemId(object itemId)
        {
            if (!HasChildren)
                return null;

            foreach (TreeNode child in Children)
            {
                if (!child.IsReachable())
                    continue;

                if (child.ItemId.Equals(itemId))
                    return child;
            }

            return null;
        }

        public virtual void RemoveChildAt(int index)
        {
            mChildren.RemoveAt(index);
        }

        /// <summary>
        /// List.Remove uses the overridden Equals, so this removes the first child equal by name,
        /// protection and revision id, which may be a different instance. RemoveChildByReference
        /// matches the exact object.
        /// </summary>
        public virtual bool RemoveChild(TreeNode child)
        {
            if (!HasChildren)
                return false;

            return mChildren.Remove(child);
        }

        public virtual void RemoveChildByReference(TreeNode child)
        {
            if (!HasChildren)
                return;

            for (int i = 0; i < mChildren.Count; i++)
            {
                if (mChildren[i] != child)
                    continue;

                mChildren.RemoveAt(i);
                return;
            }
        }

        /// <summary>
        /// Replaces any existing list with an empty one of the given capacity.
        /// </summary>
        public void InitChildrenWithKnownSize(int size)
        {
            mChildren = new List<TreeNode>(size);
        }

        public virtual void ClearChildren()
        {
            mChildren = null;
        }

        /// <summary>
        /// Makes a shallow copy, so the children themselves are shared. A list must exist, because
        /// the List constructor throws on null.
        /// </summary>
        public List<TreeNode> GetChildrenCopy()
        {
            return new List<TreeNode>(mChildren);
        }

        public override bool Equals(object obj)
        {
            if (this == obj)
                return true;

            TreeNode node = obj as TreeNode;
            if (node == null)
                return false;

            if (Name != node.Name)
                return false;

            if (ItemFSProtection != node.ItemFSProtection)
                return false;

            // When either side lacks RevInfo, the two are equal only if both lack it.
            if (RevInfo == null || node.RevInfo == null)
                return RevInfo == node.RevInfo;

            return node.RevInfo.Id == RevInfo.Id;
        }

        public override int GetHashCode()
        {
            // Truncates the revision id to int. A node without RevInfo hashes to -1.
            return (RevInfo == null) ? -1 : (int)RevInfo.Id;
        }

        /// <summary>
        /// Both nodes need a RevInfo. When the revision ids match but the runtime types differ, the
        /// question is handed to the other node, so a subclass rule such as ChangedNode's checkout
        /// check applies whichever side the call starts from.
        /// </summary>
        public virtual bool NodeChanged(TreeNode node)
        {
            if (RevInfo.Id != node.RevInfo.Id)
                return true;

            if (GetType() != node.GetType())
                return node.NodeChanged(this);

            return false;
        }

        public virtual bool IsDirectory()
        {
            return RevInfo != null && RevInfo.Type == EnumRevisionType.enDirectory;
        }

        public virtual bool IsSymlink()
        {
            return RevInfo != null && RevInfo.Type == EnumRevisionType.enSymLink;
        }

        /// <summary>
        /// Counts descendants, reachable or not, but not the node itself: a node with two children,
        /// one of which has three, gives 2 + 3 = 5.
        /// </summary>
        public int GetChildrenCountRecursive()
        {
            return GetNodeCountRecursive(this);
        }

        /// <summary>
        /// Copies the name, the revision reference and the protection. The target's children are
        /// left as they were.
        /// </summary>
        public virtual void CloneWithoutReferencesTo(TreeNode node)
        {
            node.Name = mName;
            node.RevInfo = mRevInfo;
            node.ItemFSProtection = ItemFSProtection;
        }

        public int ItemFSProtection = -1;

        /// <summary>
        /// Subclasses return false for entries that lookups and the duplicate-name check must skip.
        /// </summary>
        protected virtual bool IsReachable()
        {
            return true;
        }

        /// <summary>
        /// Only reachable existing children can clash. The CmException carries the new name and
        /// this node's name.
        /// </summary>
        protected void CheckChildren(TreeNode node)
        {
            if (mChildren == null)
                return;

            foreach (TreeNode child in mChildren)
            {
                if (!child.IsReachable())
                    continue;

                if (!FSComparer.Get().IsSameName(child.mName, node.mName))
                {
                    continue;
                }

                throw new CmException(
                    "TREE_CANT_ADD_DUPLICATED_NAME", new object[] { node.mName, mName });
            }
        }

        protected int GetNodeCountRecursive(TreeNode node)
        {
            int result = node.ChildrenCount;

            if (!node.HasChildren)
                return result;

            foreach (TreeNode child in node.Children)
            {
                result += child.GetChildrenCountRecursive();
            }

            return result;
        }

        /// <summary>
        /// With bCloneList false, the two nodes share one list object, so later adds or removes on
        /// either show in both. With true, the list is copied shallowly and a null list stays null.
        /// </summary>
        protected static void ProtectedSetChildren(
            TreeNode instance,
            TreeNode node,
            bool bCloneList)
        {
            if (!bCloneList)
            {
                instance.mChildren = node.mChildren;
                return;
            }

            instance.mChildren = (node.mChildren == null) ?
                null : new List<TreeNode>(node.mChildren);
        }

        protected static void ProtectedSetChildren(
            TreeNode instance,
            List<TreeNode> children)
        {
            instance.mChildren = children;
        }

        /// <summary>
        /// Replaces every child whose ItemId equals itemId, reachable or not, rather than stopping
        /// at the first.
        /// </summary>
        protected static void ProtectedReplaceChildByItemId(
            TreeNode instance,
            TreeNode newNode,
            object itemId)
        {
            if (!instance.HasChildren)
                return;

            for (int i = 0; i < instance.mChildren.Count; i++)
            {
                TreeNode item = instance.mChildren[i];
                if (!item.ItemId.Equals(itemId))
                    continue;

                instance.mChildren[i] = newNode;
            }
        }

        /// <summary>
        /// Matches by reference and replaces each occurrence of oldNode.
        /// </summary>
        protected static void ProtectedReplaceChildByReference(
            TreeNode instance,
            TreeNode newNode,
            TreeNode oldNode)
        {
            if (!instance.HasChildren)
                return;

            for (int i = 0; i < instance.mChildren.Count; i++)
            {
                if (instance.mChildren[i] != oldNode)
                    continue;

                instance.mChildren[i] = newNode;
            }
        }

        protected static void ProtectedUpdateChild(
            TreeNode instance,
            TreeNode newChild,
            int childIndex)
        {
            instance.mChildren[childIndex] = newChild;
        }

        protected string mName;
        /// <summary>
        /// mRevInfo is private, so subclasses change it through RevInfo or UpdateRevisionInfo.
        /// </summary>
        RevisionInfo mRevInfo;
        protected List<TreeNode> mChildren;
    }
}
