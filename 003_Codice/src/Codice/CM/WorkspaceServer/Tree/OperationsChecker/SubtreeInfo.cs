/*
 * Describes a workspace subtree by its root node and that root's cm path. SubtreesInfoBuilder
 * creates the one subtree for a mount from the workspace tree and throws a CmException when the
 * mount path has no node.
 */
using System.Collections.Generic;

using Codice.Client.Commands.WkTree;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Mount;

namespace Codice.CM.WorkspaceServer.Tree.OperationsChecker
{
    internal class SubtreeInfo
    {
        internal SubtreeInfo(string rootCmPath, WorkspaceTreeNode subTree)
        {
            mRoot = subTree;
            mCmPath = rootCmPath;
        }

        internal WorkspaceTreeNode Root
        {
            get{ return mRoot; }
        }

        internal string CmPath
        {
            get { return mCmPath; }
        }

        internal bool IsRootPath(string cmPath)
        {
            return PathHelper.IsSamePath(mCmPath, cmPath, '/');
        }

        internal bool IsRootItem(object itemId)
        {
            // Compares with the root's revision item id, also when the root is an xlink node.
            return itemId.Equals(NodeItemIdResolver.GetRootItemId(mRoot));
        }

        /// <summary>
        /// Only the root node is replaced; the cm path stays the same.
        /// </summary>
        internal void UpdateSubTree(WorkspaceTreeNode changedSubTree)
        {
            mRoot = changedSubTree;
        }

        internal string GetSubTreePath(string cmPath)
        {
            // Cuts exactly the length of the root path from the front, so "/sub/a" under "/sub"
            // gives "/a". The caller must pass a path that starts with the root path.
            return cmPath.Substring(mCmPath.Length);
        }

        WorkspaceTreeNode mRoot;
        string mCmPath;
    }

    internal static class SubtreesInfoBuilder
    {
        internal static List<SubtreeInfo> BuildSubtrees(
            MountPointWithPath mount,
            WorkspaceTree wkTree)
        {
            List<SubtreeInfo> result = new List<SubtreeInfo>();
            // The returned list always holds exactly one subtree, the one at the mount's path.
            result.Add(BuildSubtree(mount.MountPath, wkTree));
            return result;
        }

        static SubtreeInfo BuildSubtree(string cmPath, WorkspaceTree wkTree)
        {
            WorkspaceTreeNode node = wkTree.UnsafeGetInternalNodeFromCmPath(cmPath);

            // The exception carries the key "ISNOT_WK" and the path that was not found.
            if (node == null)
                throw new CmException("ISNOT_WK", cmPath);

            return new SubtreeInfo(cmPath, node);
        }
    }
}
