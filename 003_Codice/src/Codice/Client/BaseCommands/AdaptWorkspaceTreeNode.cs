/*
 * Adapts the client's in-memory workspace tree to the node-access interface that
 * ControlledChangesSearcher is generic over, so that searcher can work on WorkspaceTreeNode
 * objects. The adapter keeps no state of its own beyond the workspace and tree handler given to
 * the constructor. Each member either forwards to that handler, forwards to a SearchChanges or
 * XlinkWorkspaceTreeNode helper, or reads a property of the node it is given.
 */
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Commands.Tree;
using Codice.Client.Commands.WkTree;
using Codice.Client.Commands.Xlinks;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Mount;

namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// Every member is an explicit interface implementation, so it can be called only through a
    /// reference typed as IAdaptTreeNode, not through AdaptWorkspaceTreeNode itself.
    /// </summary>
    public class AdaptWorkspaceTreeNode : ControlledChangesSearcher<WorkspaceTreeNode>.IAdaptTreeNode
    {
        readonly IWorkspaceTreeHandler mTreeHandler;
        readonly WorkspaceInfo mWkInfo;

        public AdaptWorkspaceTreeNode(WorkspaceInfo wkInfo, IWorkspaceTreeHandler treeHandler)
        {
            mWkInfo = wkInfo;
            mTreeHandler = treeHandler;
        }

        TreeChangedNode ControlledChangesSearcher<WorkspaceTreeNode>.IAdaptTreeNode.GetChangedTreeForPath(string path)
        {
            return SearchChanges.GetTreeChangedNode(mWkInfo, path, mTreeHandler);
        }

        List<WorkspaceTreeNode> ControlledChangesSearcher<WorkspaceTreeNode>.IAdaptTreeNode.GetChildren(
            WorkspaceTreeNode node)
        {
            // Returns a new list filled from node.Children, so callers can change the list without
            // touching the node's own collection; a null node throws here.
            return new List<WorkspaceTreeNode>(node.Children);
        }

        FsNode ControlledChangesSearcher<WorkspaceTreeNode>.IAdaptTreeNode.GetFsNode(
            ChangeTypes changeTypes, WorkspaceTreeNode node)
        {
            // Returns FsNode.Missing for every node and change type; this adapter never reads the
            // disk to build an FsNode.
            return FsNode.Missing;
        }

        FileLocalInfo ControlledChangesSearcher<WorkspaceTreeNode>.IAdaptTreeNode.GetFileLocalInfo(
            WorkspaceTreeNode node)
        {
            // A null node yields null instead of throwing; GetName and GetChildren have no such
            // guard and dereference the node directly.
            if (node == null)
                return null;

            return node.LocalInfo;
        }

        MountPointWithPath ControlledChangesSearcher<WorkspaceTreeNode>.IAdaptTreeNode.GetMountPointForPath(
            string path, TreeChangedNode chgNode, WorkspaceTreeNode wkNode, MountPointWithPath parentMount)
        {
            // Mount point resolution is left entirely to SearchChanges, which gets both the
            // handler and the workspace so it can look beyond the given nodes.
            return SearchChanges.UnsafeWorkspaceGetMountPoint(path, chgNode, wkNode, parentMount, mTreeHandler, mWkInfo);
        }

        string ControlledChangesSearcher<WorkspaceTreeNode>.IAdaptTreeNode.GetName(WorkspaceTreeNode node)
        {
            return node.Name;
        }

        RevisionInfo ControlledChangesSearcher<WorkspaceTreeNode>.IAdaptTreeNode.GetRevisionInfo(
            WorkspaceTreeNode node)
        {
            if (node == null)
                return null;

            return node.RevInfo;
        }


        WorkspaceTreeNode ControlledChangesSearcher<WorkspaceTreeNode>.IAdaptTreeNode.GetTreeForPath(
            string path, bool bRecurse)
        {
            return mTreeHandler.UnsafeGetInternalWorkspaceTreeNode(mWkInfo, path);
        }

        ClientXlink ControlledChangesSearcher<WorkspaceTreeNode>.IAdaptTreeNode.GetXlink(
            WorkspaceTreeNode node)
        {
            return XlinkWorkspaceTreeNode.GetXlink(node);
        }

        bool ControlledChangesSearcher<WorkspaceTreeNode>.IAdaptTreeNode.HasChildren(
            WorkspaceTreeNode node)
        {
            return SearchChanges.HasChildren(node);
        }

        /// <summary>
        /// Takes the handler's reader lock for this workspace; each call needs a matching
        /// ReleaseReaderLock on the same adapter, because both use the same workspace info.
        /// </summary>
        void ControlledChangesSearcher<WorkspaceTreeNode>.IAdaptTreeNode.AcquireReaderLock()
        {
            mTreeHandler.AcquireReaderLock(mWkInfo);
        }

        void ControlledChangesSearcher<WorkspaceTreeNode>.IAdaptTreeNode.ReleaseReaderLock()
        {
            mTreeHandler.ReleaseReaderLock(mWkInfo);
        }
    }
}
