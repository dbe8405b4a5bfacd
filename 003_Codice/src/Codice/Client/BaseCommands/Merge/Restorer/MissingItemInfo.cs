/*
 * Holds one missing item: its server tree node, the workspace path where it belongs, and its
 * parent's item id, which the loader follows upward so that ancestors are restored first.
 */
using System.Diagnostics;

using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Merge.Restorer
{
    [DebuggerDisplay("Path: {mPath}")]
    public class MissingItemInfo
    {
        public TreeNode Node { get { return mNode; } }
        public object ParentItemId { get { return mParentItemId; } }
        public string Path { get { return mPath; } }

        internal MissingItemInfo(TreeNode node, string path, object parentItem)
        {
            mNode = node;
            mParentItemId = parentItem;
            mPath = path;
        }

        internal bool IsXlink()
        {
            return XlinkTreeNode.IsXlinkNode(mNode);
        }

        TreeNode mNode;
        object mParentItemId;
        string mPath;
    }
}
