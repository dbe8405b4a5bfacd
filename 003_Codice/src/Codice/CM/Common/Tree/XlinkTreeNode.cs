/*
 * Tree node standing for an xlink: its item id is the xlink GUID, its name is kept equal to the
 * xlink's name, and it never reports as a directory.
 */
using System;

namespace Codice.CM.Common.Tree
{
    [Serializable]
    public class XlinkTreeNode : TreeNode
    {
        /// <summary>
        /// Leaves the xlink null, so ItemId and the Name setter need one to be set first.
        /// </summary>
        public XlinkTreeNode()
        {
        }

        public XlinkTreeNode(Xlink xlink, RevisionInfo revInfo, int itemfsprot)
            : base(xlink.Name, revInfo, itemfsprot)
        {
            mXlink = xlink;
        }

        /// <summary>
        /// Wraps an existing node, reusing its revision and protection and sharing its child list
        /// rather than copying it.
        /// </summary>
        public XlinkTreeNode(TreeNode node, Xlink xlink)
            : base(xlink.Name, node.RevInfo, node.ItemFSProtection)
        {
            ProtectedSetChildren(this, node, false);
            mXlink = xlink;
        }

        public Xlink Xlink
        {
            get { return mXlink; }
        }

        public override object ItemId
        {
            get { return mXlink.GUID; }
        }

        /// <summary>
        /// Setting the name also renames the xlink.
        /// </summary>
        public override string Name
        {
            get { return base.Name; }
            set { base.Name = value; mXlink.Name = value; }
        }

        public override bool IsDirectory()
        {
            return false;
        }

        /// <summary>
        /// Assigning Name after the swap writes the xlink's own name back into it, keeping the node
        /// and the xlink in step.
        /// </summary>
        public void UpdateXlink(Xlink xlink)
        {
            mXlink = xlink;
            Name = xlink.Name;
        }

        public static bool IsXlinkNode(TreeNode node)
        {
            return node is XlinkTreeNode;
        }

        public static Xlink GetXlink(TreeNode node)
        {
            XlinkTreeNode xlinkTreeNode = node as XlinkTreeNode;

            if (xlinkTreeNode == null)
                return null;

            return xlinkTreeNode.Xlink;
        }

        public override void CloneWithoutReferencesTo(TreeNode node)
        {
            if (node is XlinkTreeNode)
            {
                CloneWithoutReferencesTo((XlinkTreeNode)node);
                return;
            }

            base.CloneWithoutReferencesTo(node);
        }

        /// <summary>
        /// The xlink is shared with the target, not cloned.
        /// </summary>
        public void CloneWithoutReferencesTo(XlinkTreeNode node)
        {
            node.mXlink = mXlink;
            base.CloneWithoutReferencesTo(node);
        }

        Xlink mXlink;
    }
}
