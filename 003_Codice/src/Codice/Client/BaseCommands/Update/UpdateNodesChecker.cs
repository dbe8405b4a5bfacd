/*
 * Compares workspace tree entries with incoming tree nodes to decide whether an item needs
 * updating. It also reports items whose on-disk type conflicts with the revision. Nodes are
 * classified only as Normal or Xlink. AreDifferentNodes checks, in order, presence, revision id,
 * hash, repository, type and finally the xlink definition.
 */
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;
using Codice.Client.Commands;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Commands.WkTree;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands.Update
{
    internal static class UpdateNodesChecker
    {
        /// <summary>
        /// Returns true at the first check that differs. If id, hash and repository match but the
        /// workspace entry is an xlink and the tree node is normal, the nodes differ, except at the
        /// root of the update, where that pairing counts as equal. Two normal nodes that pass the
        /// earlier checks are equal, while two xlinks go on to IsDifferentXlink.
        /// </summary>
        internal static bool AreDifferentNodes(
            WorkspaceTreeNode wkNode,
            TreeNode treeNode,
            MountPoint mMountPoint,
            bool bIsRootUpdateNode)
        {
            if (wkNode == null || wkNode.RevInfo == null)
                return true;

            if (wkNode.RevInfo.Id != treeNode.RevInfo.Id)
                return true;

            if (!wkNode.RevInfo.Hash.Equals(treeNode.RevInfo.Hash))
                return true;

            if (!wkNode.RepSpec.Equals(mMountPoint.RepSpec))
                return true;

            NodeType wkType = GetType(wkNode);
            NodeType treeType = GetType(treeNode);

            if (bIsRootUpdateNode && MathchNodeTypesForPartialUpdate(wkType, treeType))
                return false;

            if (wkType != treeType)
                return true;

            if (wkType == NodeType.Normal)
                return false;

            return IsDifferentXlink(wkNode, treeNode);
        }

        internal static bool IsValidFsNodeType(RevisionInfo serverRev, FsNode fsNode)
        {
            return AreCompatibleTypes.RevisionAndFsNode(
                serverRev, fsNode, !SymlinkSupport.IsUnixOrEnabled());
        }

        /// <summary>
        /// The message key is chosen from bIsDirectory, and the same exception goes to both the
        /// message manager and the update report.
        /// </summary>
        internal static void AddNotValidFsNodeTypeError(
            string path, bool bIsDirectory, UpdateCommonData updData)
        {
            CmClientException exception = new CmClientException(
                bIsDirectory ?
                    "ITEM_ALREADY_EXISTS_ON_WK_WITH_DIFFERENT_TYPE_FILE" :
                    "ITEM_ALREADY_EXISTS_ON_WK_WITH_DIFFERENT_TYPE_DIR",
                path);

            updData.MessageManager.NotifyRawException(exception, path);
            updData.Report.AddErrorLine(
                BuildUpdateReport.ExceptionError(exception, path, !bIsDirectory));
        }

        /// <summary>
        /// Only the Normal/Xlink classification is compared; revision data is ignored.
        /// </summary>
        internal static bool AreDifferentFileNode(
            WorkspaceTreeNode wkNode, TreeNode treeNode)
        {
            NodeType wkType = GetType(wkNode);
            NodeType treeType = GetType(treeNode);

            return wkType != treeType;
        }

        static bool MathchNodeTypesForPartialUpdate(
            NodeType wkType, NodeType treeType)
        {
            if (treeType != NodeType.Normal)
                return false;

            return wkType == NodeType.Xlink;
        }

        /// <summary>
        /// An unresolved incoming xlink differs only from a resolved workspace one. A resolved
        /// incoming xlink always differs from an unresolved workspace one. Two resolved xlinks are
        /// compared field by field.
        /// </summary>
        static bool IsDifferentXlink(
            WorkspaceTreeNode wkTreeNode, TreeNode treeNode)
        {
            Xlink wkXlink = XlinkWorkspaceTreeNode.GetXlink(wkTreeNode);
            Xlink treeXlink = XlinkTreeNode.GetXlink(treeNode);

            if (ClientXlink.IsUnresolvedClientXlink(treeXlink))
                return !ClientXlink.IsUnresolvedClientXlink(wkXlink);

            if (ClientXlink.IsUnresolvedClientXlink(wkXlink))
                return true;

            return IsDifferentXlink(wkXlink, treeXlink);
        }

        static bool IsDifferentXlink(Xlink wkXlink, Xlink treeXlink)
        {
            if (wkXlink.GUID != treeXlink.GUID)
                return true;

            if (wkXlink.ChangesetGuid != treeXlink.ChangesetGuid)
                return true;

            if (wkXlink.Writable != treeXlink.Writable)
                return true;

            if (wkXlink.RelativeServer != treeXlink.RelativeServer)
                return true;

            if (wkXlink.RelativeRepository != treeXlink.RelativeRepository)
                return true;

            // The repository name is compared only when the xlink is not relative to the
            // repository.
            if (!wkXlink.RelativeRepository &&
                wkXlink.RepSpec.Name != treeXlink.RepSpec.Name)
            {
                return true;
            }

            // The server is compared through ServerLocator.AreSameServer rather than string
            // equality, and only for non-relative servers.
            if (!wkXlink.RelativeServer &&
                !ServerLocator.Get().AreSameServer(
                    wkXlink.RepSpec.Server, treeXlink.RepSpec.Server))
            {
                return true;
            }

            return false;
        }

        static NodeType GetType(WorkspaceTreeNode node)
        {
            if (XlinkWorkspaceTreeNode.IsXlinkWkNode(node))
                return NodeType.Xlink;

            return NodeType.Normal;
        }

        static NodeType GetType(TreeNode node)
        {
            if (XlinkTreeNode.IsXlinkNode(node))
                return NodeType.Xlink;

            return NodeType.Normal;
        }

        enum NodeType
        {
            Normal,
            Xlink,
        }
    }
}
