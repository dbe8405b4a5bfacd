/*
 * A tree of changed items, as carried by the checkin data, that adds a parent link to the
 * inherited node type. Each override that adds, removes or clears children also sets or clears the
 * child's Parent, and does so only for children that are TreeChangedNode themselves. GetCmPath and
 * GetClientPath rebuild a node's path by walking Parent up to the root, so their results depend on
 * those links.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.Client.Commands.Xlinks;

namespace Codice.Client.Commands.Tree
{
	[Serializable]
    [System.Diagnostics.DebuggerDisplay("{Name}: {mStatus}")]
    public class TreeChangedNode : WorkspaceTreeChangedNode
    {
        // Must be non-serializable so it doesn't cause a recursive serialization of the tree.
        [NonSerialized]
        protected TreeChangedNode mParent;

        public TreeChangedNode ()
            : base()
        {
        }

        public TreeChangedNode (string name, RevisionInfo revInfo, TreeNodeStatus status)
            : base (name, revInfo, status)
        {
        }

        public TreeChangedNode (ClientXlink xlink)
            : base (xlink)
        {
        }

        public ClientXlink ClientXLink { get { return Xlink as ClientXlink; } }

        /// <summary>
        /// True only after SetAsCheckedInXlink has stored a non-null RevInfo and the node is
        /// xlinked.
        /// </summary>
        public bool IsCheckedInXlink { get { return mReplacedRevInfo != null && Xlinked; } }

        public void SetAsCheckedInXlink()
        {
            mReplacedRevInfo = RevInfo;
        }

        public TreeChangedNode Parent { get { return mParent; } }

        /// <summary>
        /// The base call runs first, so if it throws, the child's Parent is never set.
        /// </summary>
        public override void AddChild(TreeNode node)
        {
            base.AddChild(node);

            TreeChangedNode changedChild = node as TreeChangedNode;
            if (changedChild == null)
                return;

            changedChild.mParent = this;
        }

        public override void AddChildWithoutChecks(TreeNode node)
        {
            base.AddChildWithoutChecks(node);

            TreeChangedNode changedChild = node as TreeChangedNode;
            if (changedChild == null)
                return;

            changedChild.mParent = this;
        }

        public override bool RemoveChild(TreeNode child)
        {
            // Parent is cleared whether or not the base removal reports success.
            bool removed = base.RemoveChild(child);

            TreeChangedNode changedChild = child as TreeChangedNode;
            if (changedChild != null)
                changedChild.mParent = null;

            return removed;
        }

        public override void RemoveChildByReference(TreeNode child)
        {
            if (!HasChildren)
                return;

            // Stops after the first matching entry, so a child listed twice keeps its later entry.
            for (int i = 0; i < mChildren.Count; ++i)
            {
                if (mChildren[i] != child)
                    continue;

                mChildren.RemoveAt(i);

                TreeChangedNode changedChild = child as TreeChangedNode;
                if (changedChild != null)
                    changedChild.mParent = null;

                return;
            }
        }

        /// <summary>
        /// Detaches every TreeChangedNode child and then drops the list itself rather than emptying
        /// it.
        /// </summary>
        public override void ClearChildren()
        {
            if (mChildren == null)
                return;

            foreach (TreeNode treeChild in mChildren)
            {
                TreeChangedNode child = treeChild as TreeChangedNode;
                if (child == null)
                    continue;

                child.mParent = null;
            }

            mChildren = null;
        }

        /// <summary>
        /// Example: for nodes named "", "src" and "a.cs" from the root down, the path grows as
        /// "a.cs", then "src/a.cs", then "/src/a.cs", because the empty root name still gets a
        /// separator. The root alone gives "", which becomes "/".
        /// </summary>
        public string GetCmPath ()
        {
            TreeChangedNode node = this;
            CmAssert.AssertIsNotNull(node);
            string path = node.Name;
            for (TreeChangedNode parent = node.Parent; parent != null; parent = parent.Parent)
                path = CombineCmPath (parent.Name, path);

            // Change empty root path to "/".
            if (path == String.Empty) path = "/";
            return path;
        }

        public string GetClientPath (string wkPath)
        {
            TreeChangedNode node = this;
            CmAssert.AssertIsNotNull(node);
            string path = node.Name;
            for (TreeChangedNode parent = node.Parent; parent != null; parent = parent.Parent)
            {
                // Unlike GetCmPath, this skips parents with empty names, so the root adds no
                // leading separator and Path.Combine can join the result to wkPath. For "", "src"
                // and "a.cs" on Windows with wkPath C:\wk, this gives C:\wk\src\a.cs.
                if (parent.Name.Length!=0)
                   path = CombineClientPath(parent.Name, path);
            }

            path = Path.Combine(wkPath, path);
            return path;
        }

        public TreeChangedNode GetChildAt(int index)
        {
            if (!HasChildren)
                return null;

            return mChildren[index] as TreeChangedNode;
        }

        /// <summary>
        /// Unlike ClearChildren, this keeps the list object and leaves each removed child's Parent
        /// pointing at this node.
        /// </summary>
        protected void CleanChildren()
        {
            if (!HasChildren)
                return;

            mChildren.Clear();
        }

        static string CombineCmPath (string path1, string path2)
        {
            return path1 + '/' + path2;
        }

        /// <summary>
        /// Copies the children into a new list sized to ChildrenCount, so callers may add or remove
        /// children of node while walking the copy.
        /// </summary>
        public static List<TreeNode> GetChildrenToContinueWalking(TreeNode node)
        {
            List<TreeNode> childrenToContinueWalking =
                new List<TreeNode>(node.ChildrenCount);

            foreach (TreeNode child in node.Children)
                childrenToContinueWalking.Add(child);

            return childrenToContinueWalking;
        }

        static string CombineClientPath (string path1, string path2)
        {
            return path1 + Path.DirectorySeparatorChar + path2;
        }
    }
}
